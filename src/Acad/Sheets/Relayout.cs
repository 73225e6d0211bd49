/*
 * Rescales and rebuilds the paper-space layouts of the open drawing. Keep walks every paper layout
 * in tab order, takes the smallest qualifying viewport as a key plan, sets all other viewports to
 * the detail scale or to an overview scale, and rewrites scale labels. Legend copies the leftmost
 * column of a separate drawing into a block and inserts it on every layout carrying key-plan
 * entities. Run finds the model area covered by the old detail viewports, counts model-space
 * points on a coarse grid, and tiles the dense part into overlapping sheets at Opts.Scale. It then
 * rebuilds the detail layouts from the first one and draws numbered frames on the overview layout;
 * Keep and Run call KeyPlan.Update only after their own transactions commit.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Galrano.Acad.Sheets;

internal static class Relayout {
	/// <summary>
	/// Options shared by Keep and Run; Run raises OvY in place, so the same instance carries the
	/// raised value into later calls.
	/// </summary>
	public sealed class Opts {
		/// <summary>
		/// Denominator of the common detail scale; Run also multiplies the drawing-area size in
		/// paper mm by it to get the model extent of one sheet.
		/// </summary>
		public int Scale = 300;
		/// <summary>
		/// Minimum overlap between neighbouring sheets in model units; Paginate keeps the actual
		/// overlap at least this large.
		/// </summary>
		public double OvX = 10000, OvY = 30000;
		/// <summary>
		/// A tile whose grid cells hold fewer points than this is treated as blank and gets no
		/// layout.
		/// </summary>
		public int MinPts = 30;
		/// <summary>
		/// Searched from the front: Keep takes the first entry not below the current scale, Run the
		/// first whose frame fits, so the list must stay ascending for "first" to mean "smallest".
		/// </summary>
		public int[] OverviewScales = [1000, 1250, 1500, 2000, 2500, 3000, 4000, 5000];
		/// <summary>
		/// Applied only by Keep, to viewports of the named layout whose view centre lies within 50
		/// units of Old.
		/// </summary>
		public List<(string Name, Point2d Old, Point2d New)> Moves = [];
		/// <summary>
		/// Entries are separated by '/', each "name|x,y|x,y" with invariant-culture numbers, e.g.
		/// "A|100,200|150,250" moves a view of layout A from (100,200) to (150,250); entries
		/// without exactly three parts are dropped, a bad number throws from double.Parse, and null
		/// gives an empty list.
		/// </summary>
		public static List<(string, Point2d, Point2d)> ParseMoves(string s) {
			Point2d P(string xy) { var t = xy.Split(','); return new(double.Parse(t[0], CultureInfo.InvariantCulture), double.Parse(t[1], CultureInfo.InvariantCulture)); }
			var r = new List<(string, Point2d, Point2d)>();
			foreach (var item in (s ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries)) {
				var p = item.Split('|'); if (p.Length == 3) r.Add((p[0].Trim(), P(p[1]), P(p[2])));
			}
			return r;
		}
	}
	/// <summary>
	/// One sheet rectangle in model coordinates; Row 0 is the top row, Col 0 the leftmost, No the
	/// zero-based index among kept tiles and Layout the layout that shows it.
	/// </summary>
	private sealed class Tile { public double X0, Y0, X1, Y1; public int Row, Col, Pts, No; public string Layout; }
	/// <summary>
	/// Run erases everything on these two layers before redrawing them and skips them when counting
	/// model points.
	/// </summary>
	public const string MarkLayer = "GALRANO-接图", IndexLayer = "GALRANO-索引";
	private const string Tag = "GALRANO_RELAYOUT";

	// 不算详图的视口：布局里的第一个（图纸空间本身），或 1:1 且几乎铺满画幅的
	private static bool IsOverall(Viewport v, int idx, double sheetArea)
		=> idx == 0 || (Math.Abs(v.CustomScale - 1) < 1e-9 && v.Width * v.Height > sheetArea * 0.9);
	// 统一比例：只改视口比例（按 Moves 挪视图中心），视口位置和排法不动
	public static string Keep(Document doc, Opts o, Action<string> log) {
		// A layout with a key plan gets Opts.Scale and one without gets a scale from
		// OverviewScales; only viewport scales, view centres and scale labels change, all in one
		// transaction, and log lines are written after commit.
		var db = doc.Database; int n = 0;
		var lst = new List<string>();
		using (doc.LockDocument())
		using (var tr = db.TransactionManager.StartTransaction()) {
			var lays = Sheets.Entries((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
				.Select(e => (Layout)tr.GetObject(e.Value, OpenMode.ForRead))
				.Where(l => !l.ModelType).OrderBy(l => l.TabOrder).ToList();
			foreach (var lo in lays) {
				var vps = ((BlockTableRecord)tr.GetObject(lo.BlockTableRecordId, OpenMode.ForRead))
					.Cast<ObjectId>().Where(i => i.ObjectClass.DxfName == "VIEWPORT")
					.Select(i => (Viewport)tr.GetObject(i, OpenMode.ForRead)).ToList();
				// The sheet area comes from the plot window, or from the limits when no window is
				// set, and is at least 1 so the percentage tests never compare against zero.
				var win = lo.PlotWindowArea;
				double vw = win.MaxPoint.X - win.MinPoint.X, vh = win.MaxPoint.Y - win.MinPoint.Y;
				if (vw <= 0 || vh <= 0) { var lm = lo.Limits; vw = lm.MaxPoint.X - lm.MinPoint.X; vh = lm.MaxPoint.Y - lm.MinPoint.Y; }
				double sheetArea = Math.Max(1, vw * vh);
				// The index passed to IsOverall is the position in this layout's viewport list, so
				// the first viewport is always excluded; viewports with a non-positive scale are
				// ignored too.
				var all = vps.Where((v, i) => !IsOverall(v, i, sheetArea) && v.CustomScale > 0).ToList();
				if (all.Count == 0) continue;
				// 关键图：面积 <6% 画幅、宽 >20、高 >15 的视口里面积最小的那个
				var keyVp = all.Count > 1 ? all.Where(v => v.Width * v.Height < sheetArea * 0.06 && v.Width > 20 && v.Height > 15)
					.OrderBy(v => v.Width * v.Height).FirstOrDefault() : null;
				// With a single remaining viewport there is never a key plan, so that layout is
				// handled as an overview.
				var det = all.Where(v => keyVp == null || v.ObjectId != keyVp.ObjectId).ToList();
				int r;
				if (keyVp == null) {
					// 没有关键图的是总图布局：取不小于原比例的第一个总图比例
					double orig = 1.0 / det.Min(v => v.CustomScale);
					// orig is the largest current denominator; the 2% slack keeps e.g. 1:1010 at
					// 1000 (threshold 989.8) instead of 1250, and when no entry is large enough
					// the last one is used.
					r = o.OverviewScales.Where(s => s >= orig * 0.98).DefaultIfEmpty(o.OverviewScales.Last()).First();
				} else { r = o.Scale; n++; }
				var parts = new List<string>();
				foreach (var v in det) {
					parts.Add("1:" + Math.Round(1 / v.CustomScale));
					v.UpgradeOpen();
					// Every detail viewport ends up locked, whatever its lock state was before.
					v.Locked = false;
					v.CustomScale = 1.0 / r;
					// Each matching move is compared against the view centre as already updated by
					// earlier moves.
					foreach (var mv in o.Moves.Where(m => m.Name == lo.LayoutName))
						if (Math.Abs(v.ViewCenter.X - mv.Old.X) < 50 && Math.Abs(v.ViewCenter.Y - mv.Old.Y) < 50)
							{ v.ViewCenter = mv.New; lst.Add($"布局「{lo.LayoutName}」视口中心 ({mv.Old.X:0},{mv.Old.Y:0}) → ({mv.New.X:0},{mv.New.Y:0})"); }
					v.Locked = true;
				}
				lst.Add($"布局「{lo.LayoutName}」{string.Join("/", parts)} → 1:{r}");
				// A label counts when its whole trimmed text matches ScaleText; for MText the
				// plain text is replaced inside the formatted contents so surrounding formatting
				// stays.
				foreach (ObjectId id in (BlockTableRecord)tr.GetObject(lo.BlockTableRecordId, OpenMode.ForRead)) {
					var e = tr.GetObject(id, OpenMode.ForRead);
					if (e is MText mt && ScaleText.IsMatch(mt.Text.Trim())) {
						mt.UpgradeOpen();
						mt.Contents = mt.Contents.Replace(mt.Text.Trim(), "1:" + r);
					}
					else if (e is DBText txt && ScaleText.IsMatch(txt.TextString.Trim())) {
						txt.UpgradeOpen();
						txt.TextString = "1:" + r;
					}
				}
			}
			tr.Commit();
		}
		foreach (var l in lst) log(l);
		KeyPlan.Update(doc, log);
		return $"统一比例完成：{n} 张详图 1:{o.Scale}，视口位置和排法不变";
	}

	// 图例：取 DWG 模型空间最左边一栏图形做成块，等比缩放进 box，放到每张带关键图的布局
	public static string Legend(Document doc, string dwg, Extents2d box, Action<string> log) {
		// Reads the given drawing into a side database, picks its leftmost column of graphics and
		// copies it into a block named after the file; box is in paper units and its top-left
		// corner is the insertion point.
		var db = doc.Database;
		string legend = "GALRANO-图例-" + Path.GetFileNameWithoutExtension(dwg);
		var items = new List<(ObjectId id, Extents3d e, bool text)>();
		// CloseInput(true) reads everything in and releases the file before cloning.
		using (var src = new Database(false, true)) {
			src.ReadDwgFile(dwg, FileShare.ReadWrite, true, null);
			src.CloseInput(true);
			using (var tr = src.TransactionManager.StartOpenCloseTransaction()) {
				foreach (ObjectId id in (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(src), OpenMode.ForRead)) {
					if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
					// Entities whose extents cannot be computed throw and are left out; text is
					// flagged because it does not take part in finding the column gap.
					try { items.Add((id, e.GeometricExtents, e is DBText || e is MText)); } catch { }
				}
				tr.Commit();
			}
			if (items.Count == 0) return "图例：DWG 里没有图形。";
			// 最左一栏：非文字图形按 X 排，遇到超过总宽 0.3% 的空隙就切开
			double x0 = items.Min(i => i.e.MinPoint.X), x1 = items.Max(i => i.e.MaxPoint.X);
			var all = items.Where(i => !i.text).OrderBy(i => i.e.MinPoint.X).ToList();
			double cut = x1, rt = double.MinValue, tol = (x1 - x0) * 0.003;
			// Non-text entities are scanned left to right while tracking the furthest right edge
			// rt. Example: total width 100000 gives tol 300, so a shape starting at 20500 after a
			// right edge of 20000 sets cut to 20000; with no such gap everything is taken.
			foreach (var it in all) { if (rt > double.MinValue && it.e.MinPoint.X > rt + tol) { cut = rt; break; } rt = Math.Max(rt, it.e.MaxPoint.X); }
			// Shapes must end by cut, but text only has to start left of it, so labels running
			// past the column edge still belong to the legend.
			var sel = items.Where(i => i.text ? i.e.MinPoint.X < cut : i.e.MaxPoint.X <= cut + 1e-6).ToList();
			int n = sel.Count;
			double left = sel.Min(i => i.e.MinPoint.X), right = sel.Max(i => i.e.MaxPoint.X);
			double bottom = sel.Min(i => i.e.MinPoint.Y), top = sel.Max(i => i.e.MaxPoint.Y);
			double w = right - left, h = top - bottom;
			using (doc.LockDocument()) {
				ObjectId bn;
				using (var tr = db.TransactionManager.StartTransaction()) {
					var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
					BlockTableRecord br;
					// An existing block is emptied and refilled rather than replaced, so its
					// ObjectId and the references already placed stay valid.
					if (bt.Has(legend)) {
						br = (BlockTableRecord)tr.GetObject(bt[legend], OpenMode.ForWrite);
						foreach (ObjectId c in br) tr.GetObject(c, OpenMode.ForWrite).Erase();
					}
					else {
						bt.UpgradeOpen();
						br = new BlockTableRecord { Name = legend };
						bt.Add(br); tr.AddNewlyCreatedDBObject(br, true);
					}
					// The origin is the selection's top-left corner, matching the insertion at the
					// top-left corner of box.
					br.Origin = new Point3d(left, top, 0);
					bn = br.ObjectId;
					tr.Commit();
				}
				var mp = new IdMapping();
				// Runs after the block transaction committed, with the block as owner; records
				// already present in this drawing are kept as they are.
				src.WblockCloneObjects(new ObjectIdCollection(sel.Select(i => i.id).ToArray()), bn, mp,
					DuplicateRecordCloning.Ignore, false);
				// 按 box 的宽高等比缩放
				double s = Math.Min((box.MaxPoint.X - box.MinPoint.X) / w, (box.MaxPoint.Y - box.MinPoint.Y) / h);
				// s comes from the tighter side: a 100×60 box and a 5000×2000 selection give
				// min(0.02, 0.03) = 0.02, a legend of 100×40.
				int done = 0;
				using (var tr = db.TransactionManager.StartTransaction()) {
					Zones.EnsureLayer(db, tr, "GALRANO-图例", 7, true);
					foreach (var ent in Sheets.Entries((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))) {
						var lo = (Layout)tr.GetObject(ent.Value, OpenMode.ForRead);
						if (lo.ModelType) continue;
						var bl = (BlockTableRecord)tr.GetObject(lo.BlockTableRecordId, OpenMode.ForWrite);
						// 先擦掉上一轮的图例
						bool hasKeyPlan = bl.Cast<ObjectId>().Any(i => tr.GetObject(i, OpenMode.ForRead) is Entity e && e.Layer == KeyPlan.Layer);
						// The key-plan test runs before erasing; old legends go from every paper
						// layout, and a new reference is placed only where key-plan-layer entities
						// exist.
						foreach (ObjectId c in bl)
							if (tr.GetObject(c, OpenMode.ForRead) is Entity e && e.Layer == "GALRANO-图例") { e.UpgradeOpen(); e.Erase(); }
						if (!hasKeyPlan) continue;  // 没有关键图的布局不放图例
						var br = new BlockReference(new Point3d(box.MinPoint.X, box.MaxPoint.Y, 0), bn) { ScaleFactors = new Scale3d(s) };
						br.SetDatabaseDefaults(db); br.Layer = "GALRANO-图例";
						bl.AppendEntity(br); tr.AddNewlyCreatedDBObject(br, true); done++;
					}
					tr.Commit();
				}
				log?.Invoke($"图例：取了最左边一栏 {n} 个图形，缩放到 {w * s:0}×{h * s:0} mm，放进 {done} 张详图");
				return $"图例已放 {done} 张";
			}
		}
	}

	/// <summary>
	/// Works in phases: a read-only scan finds template, overview and detail area; a point census
	/// fixes the site extent; tiling decides the sheets; then old detail viewports are removed,
	/// layouts are added or deleted to match the tile count, and each sheet and the overview are
	/// rebuilt.
	/// </summary>
	public static string Run(Document doc, Opts o, Action<string> log) {
		var db = doc.Database;
		// 图纸 mm 对模型单位
		const double unit = 1.0;
		// 统计图形点用的方格边长
		const double cell = 10000;
		// template is the first layout in tab order with a key plan; its detail area becomes every
		// new sheet's drawing area and its key-plan rectangle both the clip cut-out and the test
		// for which viewport survives.
		string template = null, overall = null, vpLayer = "0";
		Extents2d frame = default, key = default; bool hasKey = false;
		var detailLayouts = new List<string>();
		var pts = new List<Point2d>();
		double frameArea = 0;
		using (doc.LockDocument())
		using (var tr = db.TransactionManager.StartTransaction()) {
			var lays = Sheets.Entries((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
				.Select(e => (Layout)tr.GetObject(e.Value, OpenMode.ForRead))
				.Where(l => !l.ModelType).OrderBy(l => l.TabOrder).ToList();
			// minAll holds the smallest CustomScale among layouts without a key plan, so the
			// overview is the one at the coarsest scale.
			double minAll = double.MaxValue;
			foreach (var lo in lays) {
				var vps = ((BlockTableRecord)tr.GetObject(lo.BlockTableRecordId, OpenMode.ForRead))
					.Cast<ObjectId>().Where(i => i.ObjectClass.DxfName == "VIEWPORT")
					.Select(i => (Viewport)tr.GetObject(i, OpenMode.ForRead)).ToList();
				var win = lo.PlotWindowArea;
				double vw = win.MaxPoint.X - win.MinPoint.X, vh = win.MaxPoint.Y - win.MinPoint.Y;
				if (vw <= 0 || vh <= 0) { var lm = lo.Limits; vw = lm.MaxPoint.X - lm.MinPoint.X; vh = lm.MaxPoint.Y - lm.MinPoint.Y; }
				double sheetArea = Math.Max(1, vw * vh);
				// The largest sheet area seen is reused for all later IsOverall checks.
				frameArea = Math.Max(frameArea, sheetArea);
				var all = vps.Where((v, i) => !IsOverall(v, i, sheetArea) && v.CustomScale > 0).ToList();
				if (all.Count == 0) continue;
				var keyVp = all.Count > 1 ? all.Where(v => v.Width * v.Height < sheetArea * 0.06 && v.Width > 20 && v.Height > 15)
					.OrderBy(v => v.Width * v.Height).FirstOrDefault() : null;
				var det = all.Where(v => keyVp == null || v.ObjectId != keyVp.ObjectId).ToList();
				if (keyVp == null) {
					// 没有关键图的布局当总图：取比例最小的那张
					double mn = det.Min(v => v.CustomScale);
					if (mn < minAll) { minAll = mn; overall = lo.LayoutName; }
					continue;
				}
				detailLayouts.Add(lo.LayoutName);
				// 详图视口矩形的两个角换算到模型坐标
				foreach (var v in det) {
					// Paper corner to model: ViewCenter plus the paper offset from the viewport
					// centre divided by the scale; centre x 200, width 400, scale 1/500 and
					// ViewCenter x 10000 give a left edge at 10000 + (−200)·500 = −90000.
					double sc = v.CustomScale; Point3d c = v.CenterPoint;
					var vc = v.ViewCenter;
					double hw = v.Width / 2, hh = v.Height / 2;
					foreach (var (x, y) in new[] { (c.X - hw, c.Y - hh), (c.X + hw, c.Y + hh) })
						pts.Add(new Point2d(vc.X + (x - c.X) / sc, vc.Y + (y - c.Y) / sc));
				}
				if (template == null) {
					template = lo.LayoutName;
					// Several old viewports merge into one drawing area, the bounding box in paper
					// units of all template detail viewports.
					frame = new Extents2d(det.Min(v => v.CenterPoint.X - v.Width / 2), det.Min(v => v.CenterPoint.Y - v.Height / 2),
						det.Max(v => v.CenterPoint.X + v.Width / 2), det.Max(v => v.CenterPoint.Y + v.Height / 2));
					key = new(keyVp.CenterPoint.X - keyVp.Width / 2, keyVp.CenterPoint.Y - keyVp.Height / 2,
						keyVp.CenterPoint.X + keyVp.Width / 2, keyVp.CenterPoint.Y + keyVp.Height / 2);
					hasKey = true;
					vpLayer = det[0].Layer;
				}
			}
			tr.Commit();
		}
#pragma warning disable CA1416  // Windows 专用（插件本身只跑在 Windows 的 AutoCAD 里）
		// Nothing has been changed yet when this returns.
		if (template == null) return "视口重排：没找到带关键图的详图布局（右上角小视口），不知道画图区在哪。";
		double tw = frame.MaxPoint.X - frame.MinPoint.X, th = frame.MaxPoint.Y - frame.MinPoint.Y;
		log($"模板布局「{template}」：画图区 {tw:0}×{th:0} mm，关键图 {key.MaxPoint.X - key.MinPoint.X:0}×{key.MaxPoint.Y - key.MinPoint.Y:0} mm；原详图布局 {detailLayouts.Count} 张，总图布局「{overall ?? "无"}」");

		// 原详图视口范围外扩 3%，在里面按方格统计模型空间图形的点数
		double rx0 = pts.Min(p => p.X), rx1 = pts.Max(p => p.X);
		double ry0 = pts.Min(p => p.Y), ry1 = pts.Max(p => p.Y);
		// The union of old detail views is widened on every side by 3% of its larger span.
		double margin = Math.Max(rx1 - rx0, ry1 - ry0) * 0.03;
		rx0 -= margin; rx1 += margin; ry0 -= margin; ry1 += margin;
		var grid = new Dictionary<(int, int), int>(); int total = 0;

		// Cells are indexed from the widened lower-left corner; the dictionary holds only cells
		// that received points.
		int CellX(double x) => (int)Math.Floor((x - rx0) / cell);
		int CellY(double y) => (int)Math.Floor((y - ry0) / cell);
		// total counts every accepted point, including those in cells later treated as noise.
		void AddPt(Point3d q, Matrix3d xf) {
			var p = q.TransformBy(xf);
			if (p.X < rx0 || p.X > rx1 || p.Y < ry0 || p.Y > ry1) return;
			var k = (CellX(p.X), CellY(p.Y));
			grid.TryGetValue(k, out int cnt);
			grid[k] = cnt + 1;
			total++;
		}
		// 块参照往里最多看两层，每个块定义最多 20000 个图元
		void CrawlPts(Entity e, Matrix3d xf, int depth, Transaction tr) {
			// Vertices for lines and polylines, one anchor for curves and text, nothing for other
			// types; a block reference adds its position and, while depth is below 2, its
			// definition's contents under the combined transform.
			switch (e) {
				case Line ln: AddPt(ln.StartPoint, xf); AddPt(ln.EndPoint, xf); break;
				case Polyline pl: for (int k = 0; k < pl.NumberOfVertices; k++) AddPt(pl.GetPoint3dAt(k), xf); break;
				case Circle ci: AddPt(ci.Center, xf); break;
				case Arc arc: AddPt(arc.Center, xf); break;
				case DBText tx: AddPt(tx.Position, xf); break;
				case MText mt: AddPt(mt.Location, xf); break;
				case BlockReference br:
					AddPt(br.Position, xf);
					if (depth < 2) {
						var def = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
						var inner = xf * br.BlockTransform;
						int m = 0;
						foreach (ObjectId id in def) {
							// Past 20000 entities the call for this reference returns, skipping
							// the rest of the definition.
							if (++m > 20000) return;
							if (tr.GetObject(id, OpenMode.ForRead) is Entity sub) CrawlPts(sub, inner, depth + 1, tr);
						}
					}
					break;
			}
		}

		using (var tr2 = db.TransactionManager.StartOpenCloseTransaction()) {
			foreach (ObjectId id in (BlockTableRecord)tr2.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)) {
				if (tr2.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
				if (e.Layer is "定位" or MarkLayer or IndexLayer or KeyPlan.Layer or Zones.Layer) continue;
				CrawlPts(e, Matrix3d.Identity, 0, tr2);
			}
			tr2.Commit();
		}
		// Single-point cells are noise; if no cell has two or more, the run stops before touching
		// any layout.
		var keep = grid.Where(kv => kv.Value >= 2).Select(kv => kv.Key).ToList();
		if (keep.Count == 0) return "视口重排：原视口范围里没有图形（外部参照没加载？）。";
		// 四边各去掉总点数 0.3% 的零星图形再定界
		var core = grid.Where(kv => kv.Value >= 2).ToList();
		int xlo = CoreEdge(core.GroupBy(g => g.Key.Item1), true, total), xhi = CoreEdge(core.GroupBy(g => g.Key.Item1), false, total);
		int ylo = CoreEdge(core.GroupBy(g => g.Key.Item2), true, total), yhi = CoreEdge(core.GroupBy(g => g.Key.Item2), false, total);
		// The high edges add one cell so the last cell is fully covered: xlo 2 and xhi 7 give a
		// span of 60000.
		double gx0 = rx0 + xlo * cell, gx1 = rx0 + (xhi + 1) * cell, gy0 = ry0 + ylo * cell, gy1 = ry0 + (yhi + 1) * cell;
		log($"场地图形范围 {(gx1 - gx0) / 1000:0}×{(gy1 - gy0) / 1000:0} m（{total} 个点）");

		// `o.Scale` 是图纸比例（分母）：画图区尺寸乘上它就是每张看到的模型范围
		double sw = tw * o.Scale / unit, sh = th * o.Scale / unit;
		// 关键图压住画图区顶部的那一截：纵向重叠至少留这么多（再加 2 m），场地顶部也加高这么多
		double extra = hasKey ? Math.Max(0, frame.MaxPoint.Y - key.MinPoint.Y) * o.Scale / unit + 2000 : 0;
		// At 1:300 a key plan reaching 40 mm below the top of the drawing area gives 40·300 + 2000
		// = 14000, so rows overlap at least that much and the strip hidden under a key plan is
		// covered by the sheet above.
		o.OvY = Math.Max(o.OvY, extra);
		gy1 += extra;
		var cols = Paginate(gx1 - gx0, sw, o.OvX); var rows = Paginate(gy1 - gy0, sh, o.OvY);
		// 只有一列/一行时居中，否则从左缘/上缘排起
		double startX = cols.N == 1 ? (gx0 + gx1 - sw) / 2 : gx0;
		// startY is the top edge of row 0; otherwise tiles start at the left or top edge and Step
		// makes the last one end on the opposite edge.
		double startY = rows.N == 1 ? (gy0 + gy1 + sh) / 2 : gy1;
		var tiles = new List<Tile>();
		for (int r = 0; r < rows.N; r++)
			for (int c = 0; c < cols.N; c++) {
				var t = new Tile { Row = r, Col = c,
					X0 = startX + c * cols.Step, Y1 = startY - r * rows.Step };
				t.X1 = t.X0 + sw; t.Y0 = t.Y1 - sh;
				// Sums every cell, single-point ones included, whose centre lies strictly inside
				// the tile.
				t.Pts = grid.Where(kv => {
						double x = rx0 + (kv.Key.Item1 + 0.5) * cell, y = ry0 + (kv.Key.Item2 + 0.5) * cell;
						return x > t.X0 && x < t.X1 && y > t.Y0 && y < t.Y1;
					}).Sum(kv => kv.Value); tiles.Add(t);
			}
		var keepTiles = tiles.Where(t => t.Pts >= o.MinPts).ToList();
		log($"1:{o.Scale} 每张看 {sw / 1000:0}×{sh / 1000:0} m，铺 {cols.N} 列 × {rows.N} 行，有图形的 {keepTiles.Count} 张（跳过 {tiles.Count - keepTiles.Count} 张空白）");
		// With no tile kept the run stops here too, before any layout is touched.
		if (keepTiles.Count == 0) return $"视口重排：没有一张够 {o.MinPts} 个点的图形（minpts 调小一点？）。";
		// Numbers follow row-major order over kept tiles, so blank tiles leave no gaps.
		for (int i = 0; i < keepTiles.Count; i++) keepTiles[i].No = i;
		// Null when the neighbour is off the grid or blank; a row offset of −1 means the sheet
		// above.
		Tile Near(Tile t, int dr, int dc) => keepTiles.FirstOrDefault(k => k.Row == t.Row + dr && k.Col == t.Col + dc);

		var mgr = LayoutManager.Current;
		using (doc.LockDocument()) {
			// 原详图布局：删掉关键图以外的详图视口（连同裁剪边界），以及接图注释和关键图层上的图形
			using (var tr = db.TransactionManager.StartTransaction()) {
				var lts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
				foreach (string ln in detailLayouts) {
					var lo = (Layout)tr.GetObject(lts.GetAt(ln), OpenMode.ForRead);
					var ps = (BlockTableRecord)tr.GetObject(lo.BlockTableRecordId, OpenMode.ForWrite);
					foreach (var (v, idx) in ps.Cast<ObjectId>().Where(i => i.ObjectClass.DxfName == "VIEWPORT")
						.Select(i => (Viewport)tr.GetObject(i, OpenMode.ForRead)).ToList().Select((x, i) => (x, i))) {
						if (IsOverall(v, idx, frameArea)) continue;
						var c = v.CenterPoint;
						// Only a viewport centred within 1 unit of the template's key-plan centre
						// is kept.
						if (Math.Abs(c.X - (key.MinPoint.X + key.MaxPoint.X) / 2) < 1 &&
							Math.Abs(c.Y - (key.MinPoint.Y + key.MaxPoint.Y) / 2) < 1) continue;  // 关键图视口本身
						// The clip id is read before erasing; the outline is opened even if erased
						// and erased only when still alive.
						var clip = v.NonRectClipOn ? v.NonRectClipEntityId : ObjectId.Null;
						v.UpgradeOpen(); v.Locked = false; v.Erase();
						if (!clip.IsNull) { var ce = tr.GetObject(clip, OpenMode.ForWrite, true); if (!ce.IsErased) ce.Erase(); }
					}
					foreach (ObjectId id in ps) {
						if (tr.GetObject(id, OpenMode.ForRead) is not Entity e2) continue;
						if (e2.Layer == MarkLayer || e2.Layer == KeyPlan.Layer) { e2.UpgradeOpen(); e2.Erase(); }
					}
				}
				tr.Commit();
			}
			// 布局不够时按数字起新名字
			var lays = new List<string>(detailLayouts);
			using (var tr = db.TransactionManager.StartOpenCloseTransaction()) {
				var names = ((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
					.Cast<DBDictionaryEntry>().Select(e => e.Key).ToList();
				int next = 1;
				// Names count on from the old layout count and skip taken ones: 5 old layouts and
				// 8 tiles give 6, 7 and 8 if free.
				string Free() { for (; ; ) { string nm = (detailLayouts.Count + next++).ToString(CultureInfo.InvariantCulture); if (!names.Contains(nm) && !lays.Contains(nm)) return nm; } }
				while (lays.Count < keepTiles.Count) lays.Add(Free());
				tr.Commit();
			}
			// 新布局从模板克隆，排到最后；多出来的布局删掉
			int tno;
			using (var tr = db.TransactionManager.StartOpenCloseTransaction()) {
				// Clones go after the highest existing tab position, in the order of lays.
				tno = Sheets.Entries((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead)).Max(e => ((Layout)tr.GetObject(e.Value, OpenMode.ForRead)).TabOrder);
				tr.Commit();
			}
			foreach (var nm in lays.Skip(detailLayouts.Count)) mgr.CloneLayout(template, nm, ++tno);
			// With fewer tiles than old layouts the surplus at the end, the last old layouts in
			// tab order, are deleted.
			foreach (var nm in lays.Skip(keepTiles.Count).ToList()) { mgr.DeleteLayout(nm); lays.Remove(nm); }
			// The first kept tile goes to the first old detail layout.
			for (int i = 0; i < keepTiles.Count; i++) keepTiles[i].Layout = lays[i];
			if (lays.Count != detailLayouts.Count) log($"布局：原 {detailLayouts.Count} 张 → 现 {lays.Count} 张");
			foreach (var t in keepTiles) {
				mgr.CurrentLayout = t.Layout;
				using var tr = db.TransactionManager.StartTransaction();
				var lts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
				var lo = (Layout)tr.GetObject(lts.GetAt(t.Layout), OpenMode.ForRead);
				var ps = (BlockTableRecord)tr.GetObject(lo.BlockTableRecordId, OpenMode.ForWrite);
				Zones.EnsureLayer(db, tr, MarkLayer, 1, true);
				// 新详图视口：占满画图区，看本格中心
				var vp = new Viewport();
				vp.SetDatabaseDefaults(db);
				vp.CenterPoint = new Point3d((frame.MinPoint.X + frame.MaxPoint.X) / 2, (frame.MinPoint.Y + frame.MaxPoint.Y) / 2, 0);
				vp.Width = tw; vp.Height = th; vp.Layer = vpLayer;
				ps.AppendEntity(vp); tr.AddNewlyCreatedDBObject(vp, true);
				vp.ViewDirection = Vector3d.ZAxis; vp.ViewTarget = Point3d.Origin; vp.TwistAngle = 0;
				vp.ViewCenter = new Point2d((t.X0 + t.X1) / 2, (t.Y0 + t.Y1) / 2);
				// unit is 1, so one paper mm shows Scale model units.
				vp.CustomScale = unit / o.Scale;
				// A failure to switch the viewport on is ignored.
				try { vp.On = true; } catch { }
				// 关键图压在画图区里时，用多段线把关键图那一角裁掉（留 2 mm）
				if (hasKey && key.MinPoint.X < frame.MaxPoint.X && key.MinPoint.Y < frame.MaxPoint.Y) {
					// Drawn only when the key plan's lower-left corner lies inside the drawing
					// area; the six vertices run counter-clockwise around the frame with the
					// key-plan corner cut out 2 mm clear.
					var outer = new Polyline();
					outer.SetDatabaseDefaults(db);
					var p = new[] { (frame.MinPoint.X, frame.MinPoint.Y), (frame.MaxPoint.X, frame.MinPoint.Y), (frame.MaxPoint.X, key.MinPoint.Y - 2), (key.MinPoint.X - 2, key.MinPoint.Y - 2), (key.MinPoint.X - 2, frame.MaxPoint.Y), (frame.MinPoint.X, frame.MaxPoint.Y) };
					for (int i = 0; i < p.Length; i++) outer.AddVertexAt(i, new Point2d(p[i].Item1, p[i].Item2), 0, 0, 0);
					outer.Closed = true;
					outer.Layer = vpLayer;
					ps.AppendEntity(outer); tr.AddNewlyCreatedDBObject(outer, true);
					vp.NonRectClipEntityId = outer.ObjectId;
					vp.NonRectClipOn = true;
				}
				vp.Locked = true;
				// 四边的接图注释：指向上、下、左、右相邻的那张
				var fcx = (frame.MinPoint.X + frame.MaxPoint.X) / 2; var fcy = (frame.MinPoint.Y + frame.MaxPoint.Y) / 2;
				// Each text sits 3 mm inside an edge at its midpoint; side texts are rotated to
				// run along the edge.
				AddLink(Near(t, -1, 0), fcx, frame.MaxPoint.Y - 3, 0, AttachmentPoint.TopCenter, db, tr, ps);
				AddLink(Near(t, 1, 0), fcx, frame.MinPoint.Y + 3, 0, AttachmentPoint.BottomCenter, db, tr, ps);
				AddLink(Near(t, 0, -1), frame.MinPoint.X + 3, fcy, Math.PI / 2, AttachmentPoint.TopCenter, db, tr, ps);
				AddLink(Near(t, 0, 1), frame.MaxPoint.X - 3, fcy, -Math.PI / 2, AttachmentPoint.TopCenter, db, tr, ps);
				foreach (ObjectId id in ps) {
					var e = tr.GetObject(id, OpenMode.ForRead);
					if (e is MText m && ScaleText.IsMatch(m.Text.Trim())) {
						m.UpgradeOpen();
						m.Contents = m.Contents.Replace(m.Text.Trim(), "1:" + o.Scale);
					}
					else if (e is DBText txt && ScaleText.IsMatch(txt.TextString.Trim())) {
						txt.UpgradeOpen();
						txt.TextString = "1:" + o.Scale;
					}
				}
				tr.Commit();
			}
			// 总图：视口对准所有详图的范围，选能装下的总图比例，画索引框和图号
			if (overall != null) {
				mgr.CurrentLayout = overall;
				using var tr = db.TransactionManager.StartTransaction();
				var lts = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
				var lo = (Layout)tr.GetObject(lts.GetAt(overall), OpenMode.ForRead);
				var ps = (BlockTableRecord)tr.GetObject(lo.BlockTableRecordId, OpenMode.ForWrite);
				var ovVps = ((BlockTableRecord)tr.GetObject(lo.BlockTableRecordId, OpenMode.ForRead))
					.Cast<ObjectId>().Where(i => i.ObjectClass.DxfName == "VIEWPORT")
					.Select(i => (Viewport)tr.GetObject(i, OpenMode.ForRead)).ToList();
				// The overview viewport is the one with the smallest CustomScale; without one, the
				// index is neither cleared nor redrawn.
				var ov = ovVps.Where((v, i) => !IsOverall(v, i, frameArea) && v.CustomScale > 0)
					// 比例最小的那个
					.OrderBy(v => v.CustomScale).FirstOrDefault();
				if (ov != null) {
					// 旧索引先擦掉
					foreach (ObjectId id in ps) {
						if (tr.GetObject(id, OpenMode.ForRead) is Entity e && e.Layer == IndexLayer) { e.UpgradeOpen(); e.Erase(); }
					}
					double frx0 = keepTiles.Min(k => k.X0), frx1 = keepTiles.Max(k => k.X1);
					double fry0 = keepTiles.Min(k => k.Y0), fry1 = keepTiles.Max(k => k.Y1);
					// 0 from FirstOrDefault means nothing fits and the last entry is used.
					// Example: 600000×400000 in a 500×350 viewport skips 1000 (600 > 485) and
					// takes 1250 (480 and 320).
					int s = o.OverviewScales.FirstOrDefault(sc => (frx1 - frx0) / sc <= ov.Width * 0.97 && (fry1 - fry0) / sc <= ov.Height * 0.97);
					if (s == 0) s = o.OverviewScales.Last();
					ov.UpgradeOpen(); ov.Locked = false;
					ov.ViewDirection = Vector3d.ZAxis; ov.ViewTarget = Point3d.Origin; ov.TwistAngle = 0;
					var c2 = new Point2d((frx0 + frx1) / 2, (fry0 + fry1) / 2);
					ov.ViewCenter = c2; ov.CustomScale = 1.0 / s;
					ov.Locked = true;
					Zones.EnsureLayer(db, tr, IndexLayer, 1, true);
					// W inverts the scan mapping: viewport centre plus the offset from the view
					// centre divided by the denominator.
					var cen = ov.CenterPoint;
					// 模型坐标 → 图纸坐标
					Point2d W(double x, double y) => new(cen.X + (x - c2.X) / s, cen.Y + (y - c2.Y) / s);
					// The two-digit number matches the one the neighbour references use.
					foreach (var t in keepTiles) {
						var pl = new Polyline();
						pl.SetDatabaseDefaults(db);
						var a = W(t.X0, t.Y0); var b = W(t.X1, t.Y1);
						pl.AddVertexAt(0, a, 0, 0.5, 0.5);
						pl.AddVertexAt(1, new Point2d(b.X, a.Y), 0, 0.5, 0.5);
						pl.AddVertexAt(2, b, 0, 0.5, 0.5);
						pl.AddVertexAt(3, new Point2d(a.X, b.Y), 0, 0.5, 0.5);
						pl.Closed = true;
						pl.Layer = IndexLayer;
						pl.ColorIndex = 256;
						ps.AppendEntity(pl); tr.AddNewlyCreatedDBObject(pl, true);
						var mt = new MText();
						mt.SetDatabaseDefaults(db);
						mt.Contents = $"{t.No + 1:00}";
						mt.TextHeight = 8;
						mt.Location = new Point3d(a.X + 3, b.Y - 3, 0);
						mt.Attachment = AttachmentPoint.TopLeft;
						mt.Layer = IndexLayer;
						mt.ColorIndex = 256;
						mt.BackgroundFill = true;
						mt.UseBackgroundColor = true;
						ps.AppendEntity(mt); tr.AddNewlyCreatedDBObject(mt, true);
					}
					// Only MText labels are rewritten here, to the overview ratio.
					foreach (ObjectId id in ps) {
						if (tr.GetObject(id, OpenMode.ForRead) is MText m && ScaleText.IsMatch(m.Text.Trim())) {
							m.UpgradeOpen();
							m.Contents = m.Contents.Replace(m.Text.Trim(), "1:" + s);
						}
					}
					log($"总图「{overall}」：1:{s}，画了 {keepTiles.Count} 个索引框");
				}
				tr.Commit();
			}
		}
#pragma warning restore CA1416
		KeyPlan.Update(doc, log);
		return $"视口重排完成：{keepTiles.Count} 张详图，统一 1:{o.Scale}";
	}

	// 接图注释：“接 NN / SEE SHEET NN”，没有相邻的就不画
	private static void AddLink(Tile nb, double x, double y, double rot, AttachmentPoint ap, Database db, Transaction tr, BlockTableRecord ps) {
		// Sheet numbers are No plus one, e.g. No 4 gives 05; the background mask is 1.2 times the
		// text extent.
		if (nb == null) return;
		var mt = new MText();
		mt.SetDatabaseDefaults(db);
		mt.Contents = $"接 {nb.No + 1:00} / SEE SHEET {nb.No + 1:00}";
		mt.TextHeight = 3.5;
		mt.Location = new Point3d(x, y, 0);
		mt.Attachment = ap;
		mt.Rotation = rot;
		mt.Layer = MarkLayer;
		mt.ColorIndex = 256;
		mt.BackgroundFill = true;
		mt.UseBackgroundColor = true;
		mt.BackgroundScaleFactor = 1.2;
		ps.AppendEntity(mt);
		tr.AddNewlyCreatedDBObject(mt, true);
	}

	/// <summary>
	/// Matches a whole trimmed label such as "1:300", "1 : 300", "AS SHOWN" or "AS SHOW", in any
	/// case.
	/// </summary>
	private static readonly Regex ScaleText = new(@"^(AS SHOWN?|1\s*:\s*\d+)$", RegexOptions.IgnoreCase);
	/// <summary>
	/// A length that fits gives one sheet and step 0. Otherwise the first sheet starts at 0 and the
	/// last ends at len: len 250000, tile 120000, ov 30000 give n = ceil(2.44) = 3 and step 65000,
	/// an actual overlap of 55000.
	/// </summary>
	internal static (int N, double Step) Paginate(double len, double tile, double ov) {
		if (len <= tile) return (1, 0);
		int n = (int)Math.Ceiling((len - ov) / (tile - ov));
		return (n, (len - tile) / (n - 1));
	}
	// 从一侧累计点数，超过总数 0.3% 的那一格作为边缘
	static int CoreEdge(IEnumerable<IGrouping<int, KeyValuePair<(int, int), int>>> groups, bool fromLow, int total) {
		// Groups are columns or rows of cells with two or more points. Total 10000 gives a limit
		// of 30, so outer groups of 12 and 10 are dropped and the next with 15 is returned; if the
		// limit is never passed, the far end is returned.
		var g = fromLow ? groups.OrderBy(x => x.Key).ToList() : groups.OrderByDescending(x => x.Key).ToList();
		long acc = 0; long lim = (long)(total * 0.003);
		foreach (var grp in g) { acc += grp.Sum(kv => kv.Value); if (acc > lim) return grp.Key; }
		return g.Last().Key;
	}
}
