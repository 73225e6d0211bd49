/*
 * Turns zone definitions into print sheets. Zones come from a command-line string, from an
 * automatic grid over the drawing's content, or from closed polylines read back from the zone
 * layer, and Save writes them to that layer, replacing any with the same names. Plan gives each
 * zone a standard scale, or one common scale, and splits zones that fill the sheet poorly along
 * their long side. CreateFromPlan walks the enabled plan entries, counting each zone's layers when
 * a legend is wanted, and hands each entry to Sheets.Create. ClipViewport and Decorate work in
 * paper space around a main viewport, adding the polygon clip, index map, legend and neighbour
 * labels.
 */
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Color = Autodesk.AutoCAD.Colors.Color;
using Autodesk.AutoCAD.ApplicationServices;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Galrano.Acad.Sheets;

/// <summary>分区：图纸集与出图的基本单元。
/// <para>一个分区有一个名称（如 A1）和一个范围（矩形或任意边形）。出图时每个分区出一张。</para>
/// <para>存储：保存进当前图纸一个名为「GALRANO-分区」的图层，每个分区是一条带宽度的闭合
/// 多段线，中心一个名称文字，带宽度让它在屏幕上一眼能看见。重复保存会先擦掉同名的旧分区再写
/// 新的。</para></summary>
internal static class Zones
{
    /// <summary>
    /// Shared by writing and reading. Save creates this layer as non-plottable, so zone outlines
    /// never print, and LayersIn skips entities on it.
    /// </summary>
    public const string Layer = "GALRANO-分区";

    /// <summary>从命令行参数解析分区。格式：名称:x0,y0,x1,y1|名称:x0,y0,x1,y1|...
    /// 任意边形给顶点，各点用空格隔开：名称:x1,y1 x2,y2 x3,y3 ...（按顺序连线，自动闭合）。
    /// 名称和冒号可以省略，按顺序命名。</summary>
    public static List<Zone> Parse(string s)
    {
        var list = new List<Zone>();
        // Null input gives an empty list, and blank segments between bars are dropped.
        var items = (s ?? "").Split('|').Select(x => x.Trim()).Where(x => x.Length > 0);
        foreach (var item in items)
        {
            int c = item.LastIndexOf(':');
            // The name is everything before the last colon, and c > 0 needs at least one character
            // there. The automatic number counts zones already accepted, so an unparsable item
            // does not use up a number.
            string name = c > 0 ? item[..c].Trim() : "分区" + (list.Count + 1);
            string body = c > 0 ? item[(c + 1)..] : item;
            // Only digit runs with an optional minus sign and fractional part are taken as
            // numbers; commas, spaces and any other characters only separate them.
            var nums = Regex.Matches(body, @"-?\d+(\.\d+)?")
                .Cast<Match>().Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();
            // A polygon needs a space in the body and at least six numbers, so three vertices. An
            // odd trailing number is dropped by the i + 1 < Count test. "0,0 10,10" has a space
            // but only four numbers, so it becomes a rectangle. Items matching neither branch are
            // silently skipped.
            if (body.Contains(" ") && nums.Count >= 6)
            {
                var z = new Zone { Name = name };
                for (int i = 0; i + 1 < nums.Count; i += 2)
                    z.Poly.Add(new Point2d(nums[i], nums[i + 1]));
                list.Add(z);
            }
            else if (nums.Count == 4)
                list.Add(Zone.Rect(name, nums[0], nums[1], nums[2], nums[3]));
        }
        return list;
    }

    /// <summary>从图纸的分区图层读回分区。每条闭合多段线是一个分区，落在它里面、
    /// 离中心最近的文字就是它的名称；没有文字就按从上到下、从左到右的顺序编号。</summary>
    public static List<Zone> FromLayer(Database db, string layer)
    {
        var list = new List<Zone>();
        var texts = new List<(Point2d P, string V)>();
        // Read-only pass, so an open-close transaction is enough.
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                // Filters by DXF class name before opening, so only lightweight polylines and
                // single- or multi-line text are ever opened. The layer test ignores case.
                string cls = id.ObjectClass.DxfName;
                if (cls != "LWPOLYLINE" && cls != "TEXT" && cls != "MTEXT") continue;
                var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                if (!string.Equals(e.Layer, layer, StringComparison.OrdinalIgnoreCase)) continue;
                // Only closed polylines with three or more vertices become zones, and bulges are
                // ignored. Source keeps the entity id so Save can erase the old outline later.
                if (e is Polyline pl && pl.Closed && pl.NumberOfVertices >= 3)
                {
                    var z = new Zone { Source = id };
                    for (int i = 0; i < pl.NumberOfVertices; i++) z.Poly.Add(pl.GetPoint2dAt(i));
                    list.Add(z);
                }
                else if (e is DBText t) texts.Add((new Point2d(t.Position.X, t.Position.Y), t.TextString.Trim()));
                else if (e is MText mt) texts.Add((new Point2d(mt.Location.X, mt.Location.Y), mt.Text.Trim()));
            }
            tr.Commit();
        }
        int k = 1;
        // Zones are visited top edge first, then left edge. A zone takes the non-empty text inside
        // it nearest its centre. When there is none, the default tuple leaves V null and the zone
        // gets its position number. k advances for every zone, so an unlabelled third zone becomes
        // 分区3 even when the first two are named. A text inside two overlapping zones names both.
        foreach (var z in list.OrderByDescending(z => z.Y1).ThenBy(z => z.X0))
        {
            var pick = texts.Where(t => t.V.Length > 0 && z.Contains(t.P))
                .OrderBy(t => t.P.GetDistanceTo(z.Center)).FirstOrDefault();
            z.Name = pick.V ?? "";
            if (z.Name.Length == 0) z.Name = "分区" + k;
            k++;
        }
        return list.OrderByDescending(z => z.Y1).ThenBy(z => z.X0).ToList();
    }

    /// <summary>把分区（及名称文字）写进图纸；同名的旧分区先擦掉再重建。</summary>
    public static void Save(Database db, List<Zone> zones)
    {
        // A full transaction, because this creates the layer and erases and appends entities.
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!lt.Has(Layer))
            {
                lt.UpgradeOpen();
                // Created only when missing: non-plottable, ACI colour 6. An existing layer keeps
                // its settings.
                var rec = new LayerTableRecord { Name = Layer, IsPlottable = false, Color = Color.FromColorIndex(ColorMethod.ByAci, 6) };
                lt.Add(rec);
                tr.AddNewlyCreatedDBObject(rec, true);
            }
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
            // Only stored zones whose read-back name equals an incoming name are replaced. All
            // other stored zones are left alone.
            var names = new HashSet<string>(zones.Select(z => z.Name));
            // 重新存就先删掉旧的，避免坐标改了出现两份
            foreach (var z in FromLayer(db, Layer).Where(z => names.Contains(z.Name)))
            {
                // Erases the old outline, then scans all of model space for single-line TEXT on
                // the zone layer with the same name inside that outline. MText labels are not
                // removed here.
                tr.GetObject(z.Source, OpenMode.ForWrite).Erase();
                foreach (ObjectId id in ms)
                {
                    if (id.ObjectClass.DxfName != "TEXT") continue;
                    var e = (DBText)tr.GetObject(id, OpenMode.ForRead);
                    if (e.Layer == Layer && e.TextString.Trim() == z.Name
                        && z.Contains(new Point2d(e.Position.X, e.Position.Y)))
                    {
                        e.UpgradeOpen(); e.Erase();
                    }
                }
            }
            foreach (var z in zones)
            {
                var p = new Polyline();
                p.SetDatabaseDefaults(db);
                // Vertices get zero bulge and zero width; ConstantWidth below then gives the whole
                // outline its line width.
                for (int i = 0; i < z.Poly.Count; i++) p.AddVertexAt(i, z.Poly[i], 0, 0, 0);
                p.Closed = true;
                p.Layer = Layer;
                // Sizes scale with the larger bounding-box side. A 50000 × 30000 zone gets an
                // outline width of 200 and a label height of 2000.
                double size = Math.Max(z.X1 - z.X0, z.Y1 - z.Y0);
                p.ConstantWidth = size * 0.004;
                ms.AppendEntity(p);
                tr.AddNewlyCreatedDBObject(p, true);
                var t = new DBText { TextString = z.Name, Height = size * 0.04, Layer = Layer };
                // SetDatabaseDefaults assigns the database's current layer, so Layer is set again
                // afterwards. Height is also repeated.
                t.SetDatabaseDefaults(db);
                t.Layer = Layer;
                t.Height = size * 0.04;
                t.HorizontalMode = TextHorizontalMode.TextCenter;
                t.VerticalMode = TextVerticalMode.TextVerticalMid;
                t.AlignmentPoint = new Point3d(z.Center.X, z.Center.Y, 0);
                // Middle-centre text is placed by AlignmentPoint. Position gets the same value
                // until AdjustAlignment recomputes it once the text is in the database.
                t.Position = t.AlignmentPoint;
                ms.AppendEntity(t);
                tr.AddNewlyCreatedDBObject(t, true);
                using (new WorkingDbScope(db))
                    t.AdjustAlignment(db);
                // The caller's Zone now points to the new outline, so a later Save in the same
                // session erases this one.
                z.Source = p.ObjectId;
            }
            tr.Commit();
        }
    }

    /// <summary>统计各分区用到的图层（按分区）。模型空间对象的包围盒中心或两个角点落在
    /// 分区内就计入该分区；图块按块内用到的图层算，0 层上的对象随图块所在层走。</summary>
    public static Dictionary<string, Dictionary<string, int>> LayersIn(Database db, List<Zone> zones, Action<string>? log = null)
    {
        // One case-insensitive layer counter per zone name. Zone names must be unique, or
        // ToDictionary throws.
        var map = zones.ToDictionary(z => z.Name, z => new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase));
        var blockLayers = new Dictionary<ObjectId, HashSet<string>>();
        int seen = 0;
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            // The result is cached per block definition, and the empty set is stored before
            // recursing. A block that contains itself, directly or indirectly, therefore gets back
            // the partial set instead of looping. External references and nesting deeper than four
            // levels add no layers.
            HashSet<string> LayersOfBlock(ObjectId btrId, int depth)
            {
                if (blockLayers.TryGetValue(btrId, out var layers)) return layers;  // 图块用到的所有图层，递归展开
                layers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                blockLayers[btrId] = layers;
                var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                if (btr.IsFromExternalReference || depth > 4) return layers;
                foreach (ObjectId id in btr)
                {
                    // Skips non-entities and attribute definitions.
                    if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || e is AttributeDefinition) continue;  // 属性定义不渲染
                    if (e is BlockReference br)
                    {
                        foreach (var lay in LayersOfBlock(br.BlockTableRecord, depth + 1))
                            layers.Add(lay == "0" ? br.Layer : lay); // 0 层上的图块随图块放置层走
                        continue;
                    }
                    layers.Add(e.Layer);
                }
                return layers;
            }
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                // Zone outlines and their labels are never counted.
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e || e.Layer == Layer) continue;
                Extents3d b;
                // An entity whose Bounds throws is skipped. A null result becomes default extents
                // at the origin, which the next line then skips.
                try { b = e.Bounds ?? default; } catch { continue; }
                if (b.MinPoint == b.MaxPoint && b.MinPoint == Point3d.Origin) continue;
                var center = new Point2d((b.MinPoint.X + b.MaxPoint.X) / 2, (b.MinPoint.Y + b.MaxPoint.Y) / 2);
                IEnumerable<string>? used = null;
                foreach (var z in zones)
                {
                    // A cheap bounding-box rejection comes first. An entity is then counted only
                    // when its box centre or one of its two corners lies inside the zone, so a
                    // long line whose centre and ends are all outside is not counted.
                    if (b.MaxPoint.X < z.X0 || b.MinPoint.X > z.X1 || b.MaxPoint.Y < z.Y0 || b.MinPoint.Y > z.Y1) continue;
                    if (!z.Contains(center) && !z.Contains(new Point2d(b.MinPoint.X, b.MinPoint.Y))
                        && !z.Contains(new Point2d(b.MaxPoint.X, b.MaxPoint.Y))) continue;
                    // The layer list is built once per entity, on its first matching zone, and
                    // reused for the others.
                    if (used == null)
                    {
                        if (e is BlockReference br)
                            used = LayersOfBlock(br.BlockTableRecord, 0).Select(l => l == "0" ? br.Layer : l)
                                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                        else
                            used = new[] { e.Layer };
                    }
                    var counts = map[z.Name];
                    foreach (var lay in used)
                    {
                        counts.TryGetValue(lay, out int v);
                        // Each count is the number of entities touching the zone that use the
                        // layer; a block reference adds one per distinct layer it brings.
                        counts[lay] = v + 1;
                    }
                }
                // Counts every entity with usable bounds off the zone layer, whether or not any
                // zone matched it.
                seen++;
            }
            tr.Commit();
        }
        log?.Invoke($"扫描模型空间 {seen} 个对象，统计各分区用到的图层");
        return map;
    }

    /// <summary>按固定大小的格子把范围切成若干分区，相邻格子重叠 overlap；
    /// 只保留有对象中心落在里面的格子。行号按字母从上往下，列号按数字从左往右。</summary>
    public static List<Zone> Grid(Database db, double x0, double y0, double x1, double y1, double tileW, double tileH, double overlap, Action<string>? log = null)
    {
        var zones = new List<Zone>();
        // The overlap must be smaller than the tile sizes, or the steps are zero or negative.
        double stepX = tileW - overlap;
        double stepY = tileH - overlap;
        // Fewest tiles so that n·step + overlap covers the range, with at least one. For range
        // 0..1000, tile 420 and overlap 20: step 400, nx = ceil(980/400) = 3, covering 1220.
        int nx = Math.Max(1, (int)Math.Ceiling((x1 - x0 - overlap) / stepX));
        int ny = Math.Max(1, (int)Math.Ceiling((y1 - y0 - overlap) / stepY));
        // The excess is split evenly on both sides. In the example, 220 extra gives ox = −110, so
        // the tiles are −110..310, 290..710 and 690..1110.
        double ox = x0 - (nx * stepX + overlap - (x1 - x0)) / 2;
        double oy = y0 - (ny * stepY + overlap - (y1 - y0)) / 2;
        var hit = new bool[nx, ny];
        using (var tr = db.TransactionManager.StartOpenCloseTransaction())
        {
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            foreach (ObjectId id in ms)
            {
                if (tr.GetObject(id, OpenMode.ForRead) is not Entity e) continue;
                Extents3d b;
                try { b = e.Bounds ?? default; } catch { continue; }
                double cx = (b.MinPoint.X + b.MaxPoint.X) / 2;
                double cy = (b.MinPoint.Y + b.MaxPoint.Y) / 2;
                // Each entity marks exactly one cell, the one its bounding-box centre floors into.
                // Content in an overlap strip therefore marks only the lower or left tile, and
                // centres outside the grid mark nothing.
                int i = (int)Math.Floor((cx - ox) / stepX);
                int j = (int)Math.Floor((cy - oy) / stepY);
                if (i >= 0 && i < nx && j >= 0 && j < ny) hit[i, j] = true;
            }
            tr.Commit();
        }
        // Rows run from the top: row ny−1 gets letter A. Letters wrap after 26 rows, so names can
        // repeat. Columns count from 1 at the left. In a 3 × 2 grid the top row is A1..A3 and the
        // bottom row is B1..B3.
        for (int j = ny - 1; j >= 0; j--)
            for (int i = 0; i < nx; i++)
            {
                if (!hit[i, j]) continue;
                string tag = (char)('A' + (ny - 1 - j) % 26) + (i + 1).ToString();
                zones.Add(Zone.Rect("分块" + tag, ox + i * stepX, oy + j * stepY, ox + i * stepX + tileW, oy + j * stepY + tileH));
            }
        log?.Invoke($"自动网格 {nx}×{ny}，有内容的 {zones.Count} 块");
        return zones;
    }

    /// <summary>给每个分区定出图比例：能放进图框可用区的最大标准比例。按分区定比例时，
    /// 主图占可用区太少的分区会试着拆成 2 或 3 张；否则全部统一成能放下最大那块的比例。</summary>
    public static List<Planned> Plan(Database db, FrameTemplate t, List<Zone> zones, ZoneOpts zo, string paper, Action<string>? log)
    {
        // ps is the paper scale factor and mpu is millimetres per drawing unit. area is read as
        // x0, y0, x1, y1 on the sheet.
        double ps = t.PaperScale(paper ?? t.Paper);
        double mpu = Sheets.MmPerUnit(db);
        var area = Sheets.Avoid(t, ps, Sheets.Area(t, ps));
        // When a legend or index is wanted, a side column of SideW plus a 4 gap is taken off the
        // main drawing width.
        double side = zo.Legend || zo.Index ? zo.SideW + 4 : 0;
        double mw = area.Item3 - area.Item1 - side;
        double mh = area.Item4 - area.Item2;

        // Returns the first entry of Sheets.StdScales at which the zone fits, so the list's order
        // decides the winner. With no fit it returns the non-standard ceiling ratio. A 60000 ×
        // 30000 zone with mpu 1 and a 400 × 270 area gives max(150, 111.1) → 150.
        int ScaleFor(Zone z)
        {
            foreach (int sc in Sheets.StdScales)
                if ((z.X1 - z.X0) * mpu / sc <= mw && (z.Y1 - z.Y0) * mpu / sc <= mh) return sc;
            return (int)Math.Ceiling(Math.Max((z.X1 - z.X0) * mpu / mw, (z.Y1 - z.Y0) * mpu / mh));
        }

        // The share of the usable area covered, with each side clamped to it. A 40000 × 20000 zone
        // at 1:100 with mpu 1 fills 400 × 200 of 400 × 270, about 0.74.
        double FillOf(Zone q, int sc)
        {
            double w = Math.Min(mw, (q.X1 - q.X0) * mpu / sc);
            double h = Math.Min(mh, (q.Y1 - q.Y0) * mpu / sc);
            return w * h / (mw * mh);
        }

        var plan = new List<Planned>();
        // A fixed scale always overrides per-zone scaling.
        bool perZone = zo.PerZoneScale && zo.Scale <= 0;
        foreach (var z in zones)
        {
            if (perZone && zo.MinFill > 0)
            {
                double fill = FillOf(z, ScaleFor(z));
                if (fill < zo.MinFill)
                {
                    List<Zone>? best = null;
                    double bestFill = fill;
                    // Tries 2 and then 3 parts, overlapping by 2% of the long side, and scores a
                    // split by its worst part's fill. A split must beat the current best by more
                    // than 0.1. With a fill of 0.3, two parts at 0.35 are rejected and three parts
                    // at 0.55 are taken.
                    for (int k = 2; k <= 3; k++)
                    {
                        var parts = Split(z, k, Math.Max(z.X1 - z.X0, z.Y1 - z.Y0) * 0.02);
                        double f = parts.Min(q => FillOf(q, ScaleFor(q)));
                        if (f > bestFill + 0.1)
                        {
                            bestFill = f;
                            best = parts;
                        }
                    }
                    if (best != null)
                    {
                        log?.Invoke($"「{z.Name}」主图只占可用区 {fill:P0}，拆成 {best.Count} 张（每张约 {bestFill:P0}）");
                        foreach (var s in best)
                            plan.Add(new Planned { Zone = s, Scale = ScaleFor(s), Fill = FillOf(s, ScaleFor(s)), SplitOf = z.Name });
                        continue;
                    }
                }
            }
            // In uniform mode the scale stays 0 until the block below sets it.
            plan.Add(new Planned { Zone = z, Scale = perZone ? ScaleFor(z) : 0 });
        }
        if (!perZone)
        {
            // Without a fixed scale, the largest per-entry scale is used, meaning the largest
            // denominator, so every entry, including the biggest zone, fits.
            int sc = zo.Scale > 0 ? zo.Scale : plan.Max(p => ScaleFor(p.Zone));
            foreach (var p in plan) p.Scale = sc;
            if (zo.Scale <= 0) log?.Invoke($"统一比例 1:{sc}（能放下最大那块的标准比例）");
        }
        // Fill is recomputed for every entry once the scales are final, including uniform ones.
        foreach (var p in plan) p.Fill = FillOf(p.Zone, p.Scale);
        return plan;
    }

    /// <summary>
    /// Plans and builds in one call, with no progress reporting or cancel.
    /// </summary>
    public static List<string> CreateSheets(Document doc, FrameTemplate t, List<Zone> zones, ZoneOpts zo, Sheets.NewOpts o, Action<string>? log)
    {
        return CreateFromPlan(doc, t, Plan(doc.Database, t, zones, zo, o.Paper, log), zo, o, log, null, null);
    }

    /// <summary>按规划逐张建布局，每张一个分区；可以中途取消。</summary>
    public static List<string> CreateFromPlan(Document doc, FrameTemplate t, List<Planned> plan, ZoneOpts zo, Sheets.NewOpts o,
        Action<string>? log, Action<int, string>? progress, Func<bool>? cancel)
    {
        var db = doc.Database;
        // Disabled entries are left out of the sheets, the legend counts and AllZones, so index
        // maps and neighbour labels show only enabled zones.
        var on = plan.Where(p => p.On).ToList();
        var zones = on.Select(p => p.Zone).ToList();
        // Layer usage and the legend library are loaded once for all sheets, not per sheet.
        var layers = zo.Legend ? LayersIn(db, zones, log) : null;
        var legend = zo.Legend ? LegendLib.Load(log) : null;
        var names = new List<string>();
        for (int i = 0; i < on.Count; i++)
        {
            // Checked before each sheet; layouts already created stay in the drawing.
            if (cancel != null && cancel())
            {
                log?.Invoke($"已取消：建了 {names.Count} 张");
                break;
            }
            var p = on[i];
            var z = p.Zone;
            progress?.Invoke(i, z.Name);
            var sheet = new Sheets.NewSheet
            {
                Min = new Point3d(z.X0, z.Y0, 0),
                Max = new Point3d(z.X1, z.Y1, 0),
                Scale = p.Scale,
                Title = string.IsNullOrEmpty(p.Title) ? (z.Name + " " + zo.BaseTitle).Trim() : p.Title,
                Number = p.Number ?? "",
                Zone = z,
                AllZones = zones,
                ZoneOpts = zo,
                Layers = layers != null && layers.TryGetValue(z.Name, out var used) ? used : null,
                Legend = legend
            };
            string name = Sheets.Create(doc, t, sheet, o, log);
            // The layout name returned by Create is passed with the zone name.
            Sheets.TagLayout(db, name, z.Name);
            names.Add(name);
        }
        // The final progress call reports the planned count even after a cancel.
        progress?.Invoke(on.Count, "完成");
        return names;
    }

    /// <summary>沿长边把分区等分成 k 份，相邻两份重叠 overlap；任意边形按多边形裁切。</summary>
    private static List<Zone> Split(Zone z, int k, double overlap)
    {
        string[] nums = { "一", "二", "三", "四" };
        // A square zone counts as vertical and is cut across Y.
        bool vertical = z.Y1 - z.Y0 >= z.X1 - z.X0;
        var parts = new List<Zone>();
        double start = vertical ? z.Y0 : z.X0;
        double step = ((vertical ? z.Y1 : z.X1) - start) / k;
        for (int i = 0; i < k; i++)
        {
            // Only inner edges are widened by half the overlap, so outer edges stay put and
            // neighbours share the full overlap. Y 0..900, k = 3 and overlap 18 give bands 0..309,
            // 291..609 and 591..900.
            double lo = start + i * step - (i > 0 ? overlap / 2 : 0);
            double hi = start + (i + 1) * step + (i < k - 1 ? overlap / 2 : 0);
            // Vertical parts are numbered from the top, so the bottom band gets the last numeral;
            // horizontal parts are numbered from the left. The numeral table covers up to four
            // parts.
            int idx = vertical ? k - 1 - i : i;
            string name = z.Name + "（" + nums[idx] + "）";
            // Only polygon zones are clipped. If clipping leaves fewer than three points, the band
            // of the bounding box is used instead.
            var poly = z.IsRect ? null : ClipPoly(z.Poly, vertical, lo, hi);
            Zone part;
            if (poly == null || poly.Count < 3)
                part = vertical ? Zone.Rect(name, z.X0, lo, z.X1, hi) : Zone.Rect(name, lo, z.Y0, hi, z.Y1);
            else
                part = new Zone { Name = name, Poly = poly };
            parts.Add(part);
        }
        if (!vertical) return parts;
        // Puts vertical parts top first, matching their numbering.
        return parts.OrderByDescending(q => q.Y1).ToList();
    }

    /// <summary>把多边形裁到 lo..hi 之间的一条带（vertical 时按 Y，否则按 X）。</summary>
    private static List<Point2d> ClipPoly(List<Point2d> poly, bool vertical, double lo, double hi)
    {
        // One Sutherland–Hodgman pass against the line f = c. It keeps the points on the kept side
        // and adds the crossing point of every edge that changes side. The side test makes f(a)
        // differ from f(b) whenever t is computed, so it never divides by zero.
        List<Point2d> Clip(List<Point2d> pts, Func<Point2d, double> f, double c, bool keepAbove)
        {
            var res = new List<Point2d>();
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                bool inA = keepAbove ? f(a) >= c : f(a) <= c;
                bool inB = keepAbove ? f(b) >= c : f(b) <= c;
                if (inA) res.Add(a);
                if (inA != inB)
                {
                    double t = (c - f(a)) / (f(b) - f(a));
                    res.Add(new Point2d(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
                }
            }
            return res;
        }
        Func<Point2d, double> axis = vertical ? p => p.Y : p => p.X;
        var above = Clip(poly, axis, lo, true);
        // The upper limit is applied only when the lower cut left a polygon.
        if (above.Count >= 3) return Clip(above, axis, hi, false);
        return above;
    }

    /// <summary>
    /// Model to paper: offset from the view centre, times the viewport scale, plus the viewport
    /// centre. View centre (1000,500), viewport centre (200,150), cs 0.01 and point (1500,500) give
    /// (205,150).
    /// </summary>
    internal static Point3d ToPaper(Point2d m, Point2d viewCenter, Point3d vpCenter, double cs)
    {
        return new Point3d(vpCenter.X + (m.X - viewCenter.X) * cs, vpCenter.Y + (m.Y - viewCenter.Y) * cs, 0);
    }

    internal static ObjectId EnsureLayer(Database db, Transaction tr, string name, short aci, bool plot)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // An existing layer is returned unchanged; colour and plot flag apply only when the layer
        // is created.
        if (lt.Has(name)) return lt[name];
        lt.UpgradeOpen();
        var rec = new LayerTableRecord { Name = name, IsPlottable = plot, Color = Color.FromColorIndex(ColorMethod.ByAci, aci) };
        var id = lt.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
        return id;
    }

    private static DBText Text(Database db, BlockTableRecord ps, Transaction tr, string s, Point3d p, double h, string layer,
        TextHorizontalMode hm = TextHorizontalMode.TextLeft, TextVerticalMode vm = TextVerticalMode.TextBase, ObjectId style = default)
    {
        var t = new DBText();
        t.SetDatabaseDefaults(db);
        t.TextString = s;
        t.Height = h;
        t.Layer = layer;
        if (!style.IsNull) t.TextStyleId = style;
        t.HorizontalMode = hm;
        t.VerticalMode = vm;
        t.Position = p;
        // Any mode other than left/baseline is placed by AlignmentPoint, and AdjustAlignment runs
        // only after the text is appended to the block.
        bool aligned = hm != TextHorizontalMode.TextLeft || vm != TextVerticalMode.TextBase;
        if (aligned) t.AlignmentPoint = p;
        ps.AppendEntity(t);
        tr.AddNewlyCreatedDBObject(t, true);
        if (aligned)
        {
            using (new WorkingDbScope(db))
                t.AdjustAlignment(db);
        }
        return t;
    }

    private static Polyline Rect(Database db, BlockTableRecord ps, Transaction tr, double x0, double y0, double x1, double y1, string layer, double width = 0)
    {
        var pl = new Polyline();
        pl.SetDatabaseDefaults(db);
        // Every vertex gets the same start and end width, so the border has one even width.
        pl.AddVertexAt(0, new Point2d(x0, y0), 0, width, width);
        pl.AddVertexAt(1, new Point2d(x1, y0), 0, width, width);
        pl.AddVertexAt(2, new Point2d(x1, y1), 0, width, width);
        pl.AddVertexAt(3, new Point2d(x0, y1), 0, width, width);
        pl.Closed = true;
        pl.Layer = layer;
        ps.AppendEntity(pl);
        tr.AddNewlyCreatedDBObject(pl, true);
        return pl;
    }

    /// <summary>任意边形分区：按分区轮廓给主视口加非矩形裁剪。</summary>
    internal static void ClipViewport(Database db, Transaction tr, BlockTableRecord ps, Viewport vp, Zone z, Point2d viewCenter, double cs)
    {
        // Rectangular zones keep the viewport's own rectangle.
        if (z == null || z.IsRect) return;
        var pl = new Polyline();
        pl.SetDatabaseDefaults(db);
        for (int i = 0; i < z.Poly.Count; i++)
        {
            // The outline uses the same mapping as the viewport, so viewCenter and cs must be the
            // main viewport's own.
            var p = ToPaper(z.Poly[i], viewCenter, vp.CenterPoint, cs);
            pl.AddVertexAt(i, new Point2d(p.X, p.Y), 0, 0, 0);
        }
        pl.Closed = true;
        pl.Layer = Sheets.VpLayer;
        ps.AppendEntity(pl);
        tr.AddNewlyCreatedDBObject(pl, true);
        vp.NonRectClipEntityId = pl.ObjectId;
        vp.NonRectClipOn = true;
    }

    /// <summary>在图纸空间加分区索引小图、图例和「接 某某 图」标注。</summary>
    internal static void Decorate(Database db, Transaction tr, BlockTableRecord ps, Sheets.NewSheet s, Viewport main,
        (double, double, double, double) side, ObjectId style, Action<string>? log)
    {
        // Missing options fall back to a default ZoneOpts.
        var zo = s.ZoneOpts ?? new ZoneOpts();
        EnsureLayer(db, tr, "GALRANO-出图辅助", 7, true);
        EnsureLayer(db, tr, Relayout.MarkLayer, 1, true);
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        ((LayerTableRecord)tr.GetObject(lt[Relayout.MarkLayer], OpenMode.ForWrite)).LineWeight = LineWeight.LineWeight035;
        if (style.IsNull) style = db.Textstyle;
        double gap = 4;
        // side is read as x0, y0, x1, y1. The index takes the bottom IndexH, and the legend fills
        // the space above it up to the top, after a 4 gap.
        double top = side.Item4;
        double bottom = side.Item2;
        if (zo.Index && s.AllZones != null && s.AllZones.Count > 0)
        {
            double x0 = side.Item1;
            double x1 = side.Item3;
            double y0 = side.Item2;
            double y1 = side.Item2 + zo.IndexH;
            bottom = y1 + gap;
            Rect(db, ps, tr, x0, y0, x1, y1, "GALRANO-出图辅助");
            Text(db, ps, tr, "分区索引", new Point3d(x0 + 2, y1 - 6, 0), 3.5, "GALRANO-出图辅助", style: style);
            // Inner map box: 3 margin on each side, plus 9 at the top for the title.
            double ix0 = x0 + 3, iy0 = y0 + 3, ix1 = x1 - 3, iy1 = y1 - 9;
            double mx0 = s.AllZones.Min(z => z.X0);
            double mx1 = s.AllZones.Max(z => z.X1);
            double my0 = s.AllZones.Min(z => z.Y0);
            double my1 = s.AllZones.Max(z => z.Y1);
            double pad = Math.Max(mx1 - mx0, my1 - my0) * 0.04;
            mx0 -= pad;
            mx1 += pad;
            my0 -= pad;
            my1 += pad;
            // One scale fits the padded extents of all zones into the inner box. The viewport gets
            // the extents times this scale, so it is centred and may be narrower than the box in
            // one direction.
            double cs = Math.Min((ix1 - ix0) / (mx1 - mx0), (iy1 - iy0) / (my1 - my0));
            var viewCenter = new Point2d((mx0 + mx1) / 2, (my0 + my1) / 2);
            var vpCenter = new Point3d((ix0 + ix1) / 2, (iy0 + iy1) / 2, 0);
            var vp = new Viewport();
            vp.SetDatabaseDefaults(db);
            vp.CenterPoint = vpCenter;
            vp.Width = (mx1 - mx0) * cs;
            vp.Height = (my1 - my0) * cs;
            vp.Layer = Sheets.VpLayer;
            ps.AppendEntity(vp);
            tr.AddNewlyCreatedDBObject(vp, true);
            vp.ViewDirection = Vector3d.ZAxis;
            vp.ViewTarget = Point3d.Origin;
            vp.TwistAngle = 0;
            vp.ViewCenter = viewCenter;
            vp.CustomScale = cs;
            vp.On = true;
            vp.Locked = true;
            // 索引小图里不要文字和标注
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            var freeze = new List<ObjectId>();
            foreach (ObjectId id in layers)
            {
                var name = ((LayerTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
                // Any layer whose name contains one of these words, in any case, is frozen in the
                // index viewport only.
                if (Regex.IsMatch(name, "TEXT|DIM|ANNO|TAG|文字|标注|说明|IDEN|NOTE", RegexOptions.IgnoreCase))
                    freeze.Add(id);
            }
            if (freeze.Count > 0) vp.FreezeLayersInViewport(freeze.GetEnumerator());
            foreach (var q in s.AllZones)
            {
                // Found by reference, so s.Zone must be the same object that is in AllZones, as
                // CreateFromPlan supplies.
                bool cur = ReferenceEquals(q, s.Zone);
                var pl = new Polyline();
                pl.SetDatabaseDefaults(db);
                for (int i = 0; i < q.Poly.Count; i++)
                {
                    var p = ToPaper(q.Poly[i], viewCenter, vpCenter, cs);
                    pl.AddVertexAt(i, new Point2d(p.X, p.Y), 0, cur ? 0.7 : 0.3, cur ? 0.7 : 0.3);
                }
                pl.Closed = true;
                pl.Layer = "GALRANO-出图辅助";
                pl.ColorIndex = cur ? 1 : 250;
                ps.AppendEntity(pl);
                tr.AddNewlyCreatedDBObject(pl, true);
                if (cur)
                {
                    // The hatch is appended before it gets its loop, and uses the just-appended
                    // outline as its boundary.
                    var hatch = new Hatch();
                    hatch.SetDatabaseDefaults(db);
                    ps.AppendEntity(hatch);
                    tr.AddNewlyCreatedDBObject(hatch, true);
                    hatch.SetHatchPattern(HatchPatternType.PreDefined, "SOLID");
                    hatch.Layer = "GALRANO-出图辅助";
                    hatch.ColorIndex = 1;
                    hatch.Transparency = new Transparency(114);
                    var loop = new ObjectIdCollection();
                    loop.Add(pl.ObjectId);
                    hatch.AppendLoop(HatchLoopTypes.Outermost, loop);
                    hatch.EvaluateHatch(true);
                }
                double w = (q.X1 - q.X0) * cs;
                double h = (q.Y1 - q.Y0) * cs;
                string label = q.Name;
                // The height is capped at 4.5 for the current zone and 3.2 for others, and also at
                // 90% of the width per character and 45% of the height. Other labels under 1.6 are
                // dropped, and any drawn label is at least 2 high. A 6-wide zone with a
                // five-character name gives 1.08 and gets no label.
                double th = Math.Min(cur ? 4.5 : 3.2, Math.Min(w * 0.9 / Math.Max(1, label.Length), h * 0.45));
                if (!(th < 1.6) || cur)
                    Text(db, ps, tr, label, ToPaper(q.Center, viewCenter, vpCenter, cs), Math.Max(th, 2), "GALRANO-出图辅助",
                        TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, style).ColorIndex = cur ? 1 : 250;
            }
        }
        // The legend uses the column from above the index, or from its bottom when there is no
        // index, up to the top.
        if (zo.Legend && s.Layers != null)
            LegendLib.Draw(db, tr, ps, s.Layers, s.Legend, side.Item1, bottom, side.Item3, top, "GALRANO-出图辅助", style, log);
        if (zo.MatchLabels && s.Zone != null && s.AllZones != null)
        {
            var z = s.Zone;
            // A neighbour is any zone whose bounding box lies within 3% of this zone's long side.
            double near = Math.Max(z.X1 - z.X0, z.Y1 - z.Y0) * 0.03;
            // Edges of the main viewport on paper.
            double vl = main.CenterPoint.X - main.Width / 2;
            double vr = main.CenterPoint.X + main.Width / 2;
            double vb = main.CenterPoint.Y - main.Height / 2;
            double vt = main.CenterPoint.Y + main.Height / 2;
            double scale = main.CustomScale;
            var vc = main.ViewCenter;
            foreach (var n in s.AllZones.Where(q => !ReferenceEquals(q, z)))
            {
                if (n.X0 > z.X1 + near || n.X1 < z.X0 - near || n.Y0 > z.Y1 + near || n.Y1 < z.Y0 - near) continue;
                double ox0 = Math.Max(n.X0, z.X0);
                double ox1 = Math.Min(n.X1, z.X1);
                double oy0 = Math.Max(n.Y0, z.Y0);
                double oy1 = Math.Min(n.Y1, z.Y1);
                double dx = n.Center.X - z.Center.X;
                double dy = n.Center.Y - z.Center.Y;
                // Compares |dx|/width with |dy|/height by cross-multiplying. A 100 × 50 zone with
                // a neighbour at dx 100, dy 10 gives 5000 > 1000, so the neighbour is treated as
                // sideways.
                bool sideways = Math.Abs(dx) * (z.Y1 - z.Y0) > Math.Abs(dy) * (z.X1 - z.X0);
                Point3d at;
                TextHorizontalMode hm;
                TextVerticalMode vm;
                if (sideways)
                {
                    // The label goes at the middle of the shared Y range, kept 6 inside the
                    // viewport's top and bottom.
                    double y = ToPaper(new Point2d(0, (Math.Max(oy0, z.Y0) + Math.Min(oy1, z.Y1)) / 2), vc, main.CenterPoint, scale).Y;
                    y = Math.Max(vb + 6, Math.Min(vt - 6, y));
                    at = new Point3d(dx > 0 ? vr - 2 : vl + 2, y, 0);
                    hm = dx > 0 ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft;
                    vm = TextVerticalMode.TextVerticalMid;
                }
                else
                {
                    // Kept 20 inside the viewport's left and right edges.
                    double x = ToPaper(new Point2d((Math.Max(ox0, z.X0) + Math.Min(ox1, z.X1)) / 2, 0), vc, main.CenterPoint, scale).X;
                    x = Math.Max(vl + 20, Math.Min(vr - 20, x));
                    at = new Point3d(x, dy > 0 ? vt - 3 : vb + 3, 0);
                    hm = TextHorizontalMode.TextCenter;
                    vm = dy > 0 ? TextVerticalMode.TextTop : TextVerticalMode.TextBottom;
                }
                var text = Text(db, ps, tr, "接 " + n.Name + " 图", at, 6, Relayout.MarkLayer, hm, vm, style);
                var dir = sideways ? new Vector2d(dx > 0 ? 1 : -1, 0) : new Vector2d(0, dy > 0 ? 1 : -1);
                var tip = sideways ? new Point2d(dx > 0 ? vr : vl, at.Y) : new Point2d(at.X, dy > 0 ? vt : vb);
                // The arrow ends on the viewport edge: a 0.7-wide shaft starts 14 back, then a
                // head from width 3 at 4 back tapers to 0 at the tip.
                var tail = tip - dir * 14;
                // 箭头：一段粗线加一个三角头，指向相邻分区那一侧
                var arrow = new Polyline();
                arrow.SetDatabaseDefaults(db);
                arrow.AddVertexAt(0, tail, 0, 0.7, 0.7);
                arrow.AddVertexAt(1, tip - dir * 4, 0, 3, 0);
                arrow.AddVertexAt(2, tip, 0, 0, 0);
                arrow.Layer = Relayout.MarkLayer;
                ps.AppendEntity(arrow);
                tr.AddNewlyCreatedDBObject(arrow, true);
                // at only fixes the arrow's position. The text is re-aligned here to the tip plus
                // this offset, beside the arrow, which replaces the alignment given when it was
                // created.
                var off = sideways ? new Vector3d(-dir.X * 16, 5, 0) : new Vector3d(14, -dir.Y * 2, 0);
                text.HorizontalMode = sideways
                    ? (dx > 0 ? TextHorizontalMode.TextRight : TextHorizontalMode.TextLeft)
                    : TextHorizontalMode.TextLeft;
                text.VerticalMode = TextVerticalMode.TextVerticalMid;
                text.AlignmentPoint = new Point3d(tip.X, tip.Y, 0) + off;
                using (new WorkingDbScope(db))
                    text.AdjustAlignment(db);
            }
        }
    }

    /// <summary>出图规划里的一张：分区、比例、主图占可用区的比例，拆分来源。</summary>
    public sealed class Planned
    {
        /// <summary>
        /// Scale is 0 until Plan sets it. SplitOf is null unless the entry came from a split. Title
        /// and Number, when set, override the defaults in CreateFromPlan. Entries with On false are
        /// skipped when sheets are built.
        /// </summary>
        public Zone Zone;
        public int Scale;
        public double Fill;
        public string SplitOf;
        public string Title;
        public string Number;
        public bool On = true;
    }
}
