/*
 * Learns a reusable sheet-frame template from a frame drawing and writes a cleaned copy of it.
 * Learn opens the drawing through SideDb and uses PickSpace to choose the space that holds the
 * title block. It then calls Analyze, which fills the FrameTemplate with the frame bounds,
 * viewport area, keepout boxes, revision-table fields and label/value fields, and which collects
 * the ids of value texts to delete. Learn erases those ids in the same transaction, copies
 * referenced images in a second transaction, and only then saves the clean drawing and the
 * template. All cell lookups use the horizontal and vertical segment list from Analyze's first
 * pass, so that pass must run before any CellOf call.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System.IO;
using System.Text.RegularExpressions;

namespace Galrano.Acad.Sheets;

/// <summary>
/// 从一张图框 dwg 学出模板：外框/内框/视口区、标签和值字段、修订表；另存一份删掉值文字的干净图框。
/// </summary>
internal static class FrameLearner
{
    /// <summary>
    /// Uppercases the text and strips whitespace, colons, periods and commas in both ASCII and
    /// full-width forms, so "Drawn by:" becomes "DRAWNBY"; null gives an empty string.
    /// </summary>
    public static string Norm(string s) => Regex.Replace((s ?? "").ToUpperInvariant(), @"[\s:：\.。,，]", "");
    /// <summary>
    /// Each entry maps normalized key texts to one canonical label, which also becomes the field
    /// key. Global is copied onto every field made for that label. A text matches only when its
    /// Norm form equals a key exactly.
    /// </summary>
    static readonly (string Label, bool Global, string[] Keys)[] Dict =
    {
        ("项目名称", true,  new[]{"PROJECT","工程名称","项目名称","项目"}),
        ("图名",     false, new[]{"TITLE","DRAWINGTITLE","图名","图纸名称"}),
        ("图号",     false, new[]{"DRAWINGNO","DWGNO","图号","图纸编号"}),
        ("版本",     true,  new[]{"REV","REVISION","版本","版次","版本号"}),
        ("设计",     true,  new[]{"DESIGNED","DESIGNEDBY","设计","设计人"}),
        ("制图",     true,  new[]{"DRAWN","DRAWNBY","制图","绘图","制图人"}),
        ("比例",     false, new[]{"SCALE","比例"}),
        ("日期",     true,  new[]{"STARTDATE","DATE","日期","出图日期"}),
        ("工程编号", true,  new[]{"PROJECTNO","JOBNO","工程编号","项目编号","工程号"}),
        ("校对",     true,  new[]{"CHECKED","CHECKEDBY","校对","校核"}),
        ("审核",     true,  new[]{"APPROVED","APPROVEDBY","审核"}),
        ("审定",     true,  new[]{"审定","批准"}),
        ("阶段",     true,  new[]{"PROJECTPHASE","PHASE","设计阶段","阶段"}),
        ("张号",     false, new[]{"SHEETNO","SHEET","张号","页码"}),
        ("专业",     true,  new[]{"DISCIPLINE","专业"}),
        ("项目负责人", true, new[]{"项目负责人","工程负责人"}),
        ("专业负责人", true, new[]{"专业负责人"}),
    };
    /// <summary>
    /// A revision-table header is found only through these description texts, and the text must not
    /// already carry a Dict label. The other column headers are picked up later by their Y
    /// position.
    /// </summary>
    static readonly string[] RevHeaderDesc = { "DESCRIPTION", "修改内容", "修改说明", "变更内容", "说明" };
    /// <summary>修订表列头 → 列名</summary>
    static readonly Dictionary<string, string> RevCols = new()
    {
        ["REV"] = "版次",
        ["NO"] = "版次",
        ["版次"] = "版次",
        ["序号"] = "版次",
        ["DESCRIPTION"] = "说明",
        ["修改内容"] = "说明",
        ["修改说明"] = "说明",
        ["变更内容"] = "说明",
        ["说明"] = "说明",
        ["DATE"] = "日期",
        ["日期"] = "日期",
        ["BY"] = "修订人",
        ["修改人"] = "修订人",
        ["签名"] = "修订人",
    };

    /// <summary>
    /// The clean drawing goes into the template directory under SafeName(name).dwg. CleanDwg is set
    /// and the template is saved only after SaveAs has written that file.
    /// </summary>
    public static FrameTemplate Learn(string frameDwg, string name, Action<string>? log)
    {
        var t = new FrameTemplate { Name = name, SourceDwg = frameDwg };
        Directory.CreateDirectory(t.Dir);
        var clean = Path.Combine(t.Dir, FrameTemplate.SafeName(name) + ".dwg");

        using (var sdb = new SideDb(frameDwg, readOnly: true))   // 入库的图框文件别改它，clone 一份
        {
            var db = sdb.Db;
            // The same id can be added to erase more than once (for example, outside text and a
            // matched value), so the list is deduplicated before erasing.
            var erase = new List<ObjectId>();

            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Analysis and erasing share one transaction, so a failure in Analyze commits
                // nothing.
                var space = PickSpace(db, tr);
                Analyze(db, tr, space, t, erase, log);
                foreach (var id in erase.Distinct()) tr.GetObject(id, OpenMode.ForWrite).Erase();
                tr.Commit();
            }

            // 图框带的图片（logo 之类）：真复制文件，不只存路径——路径上那台电脑不一定有
            CopyImages(db, frameDwg, t.Dir, log);
            db.SaveAs(clean, DwgVersion.AC1027);
        }
        t.CleanDwg = clean;
        t.Paper = "A1";                 // 默认，用的时候再问
        t.Save();
        log?.Invoke($"干净图框：{clean}");
        return t;
    }

    /// <summary>分析图框：外框、内框、视口区和其中的小框；认出标签、值文字和修订表，生成字段；要删的文字放进 erase</summary>
    public static void Analyze(Database db, Transaction tr, BlockTableRecord space, FrameTemplate t,
        List<ObjectId> erase, Action<string>? log)
    {
        // The first pass keeps three things: text with its placement and extents, axis-aligned
        // straight segments, and the extents of closed polylines with at least four vertices.
        // Those extents serve as candidate rectangles.
        var closed = new List<Extents3d>();
        var txts = new List<Txt>();
        var segs = new List<Seg>();
        foreach (ObjectId id in space)
        {
            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (ent == null) continue;
            if (ent is DBText dt)
            {
                var tx = new Txt
                {
                    Id = id,
                    S = dt.TextString,
                    H = dt.Height,
                    Wf = dt.WidthFactor,
                    Layer = dt.Layer,
                    Style = dt.TextStyleId
                };
                // 左下对齐的文字 Position 才是基点；其他对齐方式看 AlignmentPoint
                bool byPosition = dt.HorizontalMode == TextHorizontalMode.TextLeft && dt.VerticalMode == TextVerticalMode.TextBase
                    || dt.HorizontalMode == TextHorizontalMode.TextAlign
                    || dt.HorizontalMode == TextHorizontalMode.TextFit;
                // Left-baseline, Align and Fit text is placed by Position, so it is stored as
                // "BL". Every other justification stores AlignmentPoint together with its own
                // justification code.
                var p = byPosition ? dt.Position : dt.AlignmentPoint;
                tx.X = p.X;
                tx.Y = p.Y;
                tx.Just = byPosition ? "BL" : JustOf(dt.HorizontalMode, dt.VerticalMode);
                // GeometricExtents can throw for some text. The fallback is a zero-size box at the
                // insertion point, so CX and CY still resolve to that point.
                try { tx.Ext = dt.GeometricExtents; } catch { tx.Ext = new Extents3d(p, p); }
                txts.Add(tx);
            }
            else if (ent is MText mt)
            {
                // Line breaks are normalized to "\n" because FromText decides Multi by looking for
                // "\n", and Short replaces it for logging.
                var tx = new Txt
                {
                    Id = id,
                    S = (mt.Text ?? "").Replace("\r\n", "\n").Replace("\r", "\n"),
                    H = mt.TextHeight,
                    Layer = mt.Layer,
                    Style = mt.TextStyleId,
                    MText = true,
                    MW = mt.Width,
                    X = mt.Location.X,
                    Y = mt.Location.Y,
                    Just = JustOf(mt.Attachment)
                };
                try { tx.Ext = mt.GeometricExtents; }
                catch { tx.Ext = new Extents3d(mt.Location, mt.Location); }
                txts.Add(tx);
            }
            else if (ent is Polyline pl)
            {
                // An open polyline with n vertices has n−1 segments and a closed one has n. Arc
                // segments are skipped.
                for (int i = 0; i < pl.NumberOfVertices - (pl.Closed ? 0 : 1); i++)
                    if (pl.GetSegmentType(i) == SegmentType.Line)
                    {
                        var s = pl.GetLineSegment2dAt(i);
                        AddSeg(segs, s.StartPoint.X, s.StartPoint.Y, s.EndPoint.X, s.EndPoint.Y);
                    }
                if (pl.Closed && pl.NumberOfVertices >= 4)
                    try { closed.Add(pl.GeometricExtents); } catch { }
            }
            else if (ent is Line ln)
            {
                AddSeg(segs, ln.StartPoint.X, ln.StartPoint.Y, ln.EndPoint.X, ln.EndPoint.Y);
            }
        }

        // 外框 = 面积最大的闭合矩形（没有闭合框就用所有线段的外接框）
        Extents3d outerE;
        // The outer frame is the largest closed box by area. The fallback rebuilds each segment's
        // endpoints from its Seg encoding and takes their bounding box.
        if (closed.Count > 0)
            outerE = closed.OrderByDescending(Area).First();
        else
        {
            outerE = new Extents3d();
            // For a vertical Seg the x is C and the y runs from A to B. For a horizontal Seg the y
            // is C and the x runs from A to B.
            foreach (var s in segs) { outerE.AddPoint(s.V ? new Point3d(s.C, s.A, 0) : new Point3d(s.A, s.C, 0)); outerE.AddPoint(s.V ? new Point3d(s.C, s.B, 0) : new Point3d(s.B, s.C, 0)); }
        }
        t.X0 = outerE.MinPoint.X; t.Y0 = outerE.MinPoint.Y;
        t.X1 = outerE.MaxPoint.X; t.Y1 = outerE.MaxPoint.Y;
        // 内框 = 落在外框里、面积在外框 80%–99.9% 之间的最大闭合框；没有就用外框
        var inner = closed.Where(r => Area(r) < Area(outerE) * 0.999 && Area(r) > Area(outerE) * 0.8 && Inside(r, outerE))
                     .OrderByDescending(Area).FirstOrDefault();
        // When no closed box is inside the outer frame with 80% to 99.9% of its area,
        // FirstOrDefault yields a zero-area value and the outer frame is used instead.
        if (Area(inner) <= 0) inner = outerE;
        log?.Invoke($"外框 {t.W:0.##} × {t.H:0.##}（图框单位），内框 {inner.MaxPoint.X - inner.MinPoint.X:0.##} × {inner.MaxPoint.Y - inner.MinPoint.Y:0.##}");

        double ih = inner.MaxPoint.Y - inner.MinPoint.Y, iw = inner.MaxPoint.X - inner.MinPoint.X;
        // 视口右界：找横跨内框 90% 以上的竖线，用其中最左者（别被刻度和短棍带远）
        double vx1 = inner.MaxPoint.X;
        // Candidate lines are vertical, lie in the right half of the inner frame and stay out of
        // its last 1%. They are bucketed by rounding C to steps of 0.2% of the inner width; with
        // iw 800, x 600.2 and 600.6 both fall in bucket 375. A bucket counts when its pieces,
        // clipped to the inner frame, cover at least 90% of its height. For example, with ih 500,
        // pieces 0–200 and 190–480 cover 480, which is at least 450.
        foreach (var g in from s in segs where s.V && s.C > inner.MinPoint.X + iw * 0.5 && s.C < inner.MaxPoint.X - iw * 0.01
                          group s by Math.Round(s.C / (iw * 0.002)))
            if (Cover(g.Select(s => (Math.Max(s.A, inner.MinPoint.Y), Math.Min(s.B, inner.MaxPoint.Y)))) >= ih * 0.9)
                vx1 = Math.Min(vx1, g.Average(s => s.C));
        // The viewport takes the inner frame's left, bottom and top edges, and its right edge from
        // vx1.
        t.VX0 = inner.MinPoint.X; t.VY0 = inner.MinPoint.Y; t.VX1 = vx1; t.VY1 = inner.MaxPoint.Y;

        // 视口区里的小框（SMALL BOX——出图章之类）记下来，出图时别盖住
        double vArea = (t.VX1 - t.VX0) * (t.VY1 - t.VY0);
        // Keepouts are closed boxes smaller than a tenth of the viewport area that lie fully
        // inside the viewport, within 1e-6.
        var keepouts = closed.Where(r => Area(r) < vArea * 0.1 && Area(r) > 0
                           && r.MinPoint.X >= t.VX0 - 1e-6 && r.MaxPoint.X <= t.VX1 + 1e-6
                           && r.MinPoint.Y >= t.VY0 - 1e-6 && r.MaxPoint.Y <= t.VY1 + 1e-6).ToList();
        // 合并重叠的（一个小框常有两三条框线）
        var merged = new List<double[]>();
        // A box that touches or overlaps an already merged box, within 0.2% of the sheet width
        // (about 1.7 for width 841), grows that box. Otherwise it starts a new one. Each box is
        // tested against the merged list in one pass.
        foreach (var k in keepouts)
        {
            var b = new double[] { k.MinPoint.X, k.MinPoint.Y, k.MaxPoint.X, k.MaxPoint.Y };
            double tol = t.W * 0.002;
            var hit = merged.FirstOrDefault(m => b[0] <= m[2] + tol && b[2] >= m[0] - tol && b[1] <= m[3] + tol && b[3] >= m[1] - tol);
            if (hit == null) merged.Add(b); else { hit[0] = Math.Min(hit[0], b[0]); hit[1] = Math.Min(hit[1], b[1]); hit[2] = Math.Max(hit[2], b[2]); hit[3] = Math.Max(hit[3], b[3]); }
        }
        t.Keepouts = merged; if (merged.Count > 0) log?.Invoke($"视口区里有 {merged.Count} 个图框自带的小框（如出图章），出图时避开");

        var notes = new List<string>();
        // The second pass covers every entity, not only text. Anything that sticks out past the
        // outer frame by more than 1% of the sheet width is erased, and its text, if any, goes
        // into Note. Entities without extents are kept.
        foreach (ObjectId id in space)
        {
            var ent = tr.GetObject(id, OpenMode.ForRead) as Entity;
            if (ent == null) continue;
            Extents3d e;
            try { e = ent.GeometricExtents; } catch { continue; }
            // 图框外面的东西一律删，外面的文字记进备注
            double margin = t.W * 0.01;   // 文字可能顶出去一点点
            if (e.MinPoint.X < t.X0 - margin || e.MaxPoint.X > t.X1 + margin
             || e.MinPoint.Y < t.Y0 - margin || e.MaxPoint.Y > t.Y1 + margin)
            {
                erase.Add(id);
                var tx = txts.FirstOrDefault(x => x.Id == id);
                if (tx != null && tx.S.Trim().Length > 0) notes.Add(tx.S.Trim());
            }
        }
        t.Note = string.Join("\n", notes);

        // Only text that stays inside the frame takes part in label, value and revision matching.
        var rest = txts.Where(x => !erase.Contains(x.Id)).ToList();

        // Only normalized texts of 1 to 16 characters are tested. The first Dict entry with an
        // equal key sets the label.
        foreach (var l in rest)
        {
            var k = Norm(l.S);
            if (k.Length == 0 || k.Length > 16) continue;
            foreach (var d in Dict)
                if (d.Keys.Contains(k))
                { l.Label = d.Label; break; }
        }

        // 修订表：认定"修改内容"（Description）那行的列头；再按列头切
        var revHeader = rest.FirstOrDefault(x => RevHeaderDesc.Contains(Norm(x.S)) && x.Label == null);
        var used = new HashSet<ObjectId>();
        var fields = new List<FieldDef>();
        if (revHeader != null)
        {
            // The header row is every text whose center is within 0.6 header heights of the
            // header's center and whose Norm form is a RevCols key, sorted left to right. The
            // description header itself is included.
            var row = rest.Where(x => Math.Abs(x.CY - revHeader.CY) < revHeader.H * 0.6
                                   && RevCols.ContainsKey(Norm(x.S))).OrderBy(x => x.CX).ToList();
            // 行矩形：含列头的最小那个小框
            var rect = closed.Where(r => r.MinPoint.X <= revHeader.CX && r.MaxPoint.X >= revHeader.CX
                                     && r.MinPoint.Y <= revHeader.CY && r.MaxPoint.Y >= revHeader.CY
                                     && r.MaxPoint.Y > revHeader.CY + revHeader.H * 2 && Area(r) < Area(outerE) * 0.2)
                             .OrderBy(Area).FirstOrDefault();
            // 表边界：有小框就用它；没有就用列头所在的格，上沿取横跨整排列头的最近横线
            (double, double, double, double) tableBox;
            // The rect candidate is the smallest closed box that contains the header center,
            // reaches more than two header heights above it and is under 20% of the outer area.
            // Without one, the header's cell is used and its top is replaced below.
            if (Area(rect) > 0) tableBox = (rect.MinPoint.X, rect.MinPoint.Y, rect.MaxPoint.X, rect.MaxPoint.Y);
            else tableBox = CellOf(segs, revHeader.CX, revHeader.CY, t);
            if (Area(rect) <= 0)
            {
                // The new top is the nearest horizontal line above header+2H that spans the whole
                // header row from its leftmost to its rightmost extent. If there is none, it stays
                // at the outer frame's top.
                double x0 = row.Min(h => h.Ext.MinPoint.X), x1 = row.Max(h => h.Ext.MaxPoint.X), yT = t.Y1;
                foreach (var s in segs) if (!s.V && s.A <= x0 && s.B >= x1 && s.C > revHeader.CY + revHeader.H * 2 && s.C < yT) yT = s.C;
                tableBox = (tableBox.Item1, tableBox.Item2, tableBox.Item3, yT);
            }
            // 表体：列头以上、表边界以内的文字
            var body = rest.Where(x => x.CY > revHeader.CY + revHeader.H * 0.5 && x.CX > tableBox.Item1 && x.CX < tableBox.Item3
                                   && x.CY < tableBox.Item4 && !row.Contains(x)).ToList();
            // 行距：表体文字按 Y 聚成行
            var ys = Cluster(body.Select(v => v.CY), revHeader.H * 0.4);
            // The table body is text above the header center+0.5H that lies inside the table
            // bounds, with the header row excluded. Its centers are clustered into rows with
            // tolerance 0.4H, and pitch is their mean spacing: rows 110, 116, 122 give 6. With
            // fewer than two rows, pitch is 2.3 header heights.
            double pitch = ys.Count >= 2 ? (ys.Last() - ys.First()) / (ys.Count - 1) : revHeader.H * 2.3;
            // Header texts become "#rev", which overrides any Dict label such as DATE→日期. This
            // keeps them out of the later label and value matching.
            foreach (var h in row) { used.Add(h.Id); h.Label = "#rev"; }
            int n = ys.Count;
            // Row 0 sits at the lowest sample row, or one pitch above the header. Rows are added
            // while the next center stays below top−0.4·pitch, up to 8. With y 110, pitch 6, top
            // 140 and 3 sample rows, rows 4 and 5 fit (128 and 134 are below 137.6) and row 6
            // (140) does not, giving 5.
            double y = ys.Count > 0 ? ys[0] : revHeader.CY + pitch;
            while (y + n * pitch < tableBox.Item4 - pitch * .4 && n < 8) n++;
            // One global field is made per row and column, keyed 修订{row}-{column name}, so every
            // revision row gets a slot even when it is empty.
            for (int r = 0; r < n; r++)
            {
                double cy = y + r * pitch;
                foreach (var h in row)
                {
                    var colName = RevCols[Norm(h.S)];
                    // The value is a body text within 0.4 pitch of the row center, the closest one
                    // in X to this header whose own nearest header is this one. This stops a
                    // neighbouring column from taking a wide description.
                    var cell = body.Where(v => Math.Abs(v.CY - cy) < pitch * 0.4)
                                .OrderBy(v => Math.Abs(v.CX - h.CX))
                                .FirstOrDefault(v => Nearest(row, v) == h);
                    var f = new FieldDef { Key = $"修订{r + 1}-{colName}", Label = h.S.Trim() + $"（第{r + 1}行）", Global = true };
                    // A matched value is marked used so label matching skips it, and it is erased
                    // from the clean frame.
                    if (cell != null) { FromText(f, cell); used.Add(cell.Id); erase.Add(cell.Id); }
                    else
                    {
                        // 这一行这一列没有值：照本列的样例文字定位，内容留空
                        var samp = body.FirstOrDefault(v => Nearest(row, v) == h) ?? h;
                        // An empty cell copies its placement from any body text in the column, or
                        // from the header, shifted to the row center. With sample Y 108, CY 110
                        // and row center 122, Y becomes 120.
                        FromText(f, samp);
                        f.SourceId = ObjectId.Null; f.Sample = ""; f.Y = samp.Y + (cy - samp.CY); f.Multi = false;
                    }
                    fields.Add(f);
                }
            }
            log?.Invoke($"修订表：{row.Count} 列 × {n} 行（示例 {ys.Count} 行）");
        }
        // Only Dict-labelled texts own values. Revision headers are excluded by their "#rev" mark.
        var keep = rest.Where(x => x.Label != null && x.Label != "#rev").ToList();
        // 值 = 落在标签同一格里、不比标签高出太多、不在标签左边界以左的文字，归最近的标签；多行按 Y 排序各成一个字段
        var cellOf = keep.ToDictionary(l => l, l => CellOf(segs, l.CX, l.CY, t));
        var groups = new Dictionary<Txt, List<Txt>>();   // 标签 → 它的值文字
        // A free text joins the label whose cell contains its center, that is not lower than it by
        // more than 0.6 label heights, and whose left edge is not right of it. The lowest
        // |dx|+3|dy| wins, favouring the same line. For a value at (140,50), a label at (100,50)
        // scores 40 and one at (130,44) scores 28.
        foreach (var x in rest.Where(x => x.Label == null && !used.Contains(x.Id)))
        {
            Txt? bestLabel = null; double best = double.MaxValue;
            foreach (var l in keep)
            {
                var c = cellOf[l];
                if (x.CX < c.Item1 || x.CX > c.Item3 || x.CY < c.Item2 || x.CY > c.Item4) continue;
                if (l.CY < x.CY - l.H * .6) continue;               // 只接下面的行
                if (l.Ext.MinPoint.X > x.CX) continue;              // 格子不能反
                double d = Math.Abs(x.CX - l.CX) + 3 * Math.Abs(x.CY - l.CY);
                if (d < best) { best = d; bestLabel = l; }
            }
            if (bestLabel != null) { if (!groups.TryGetValue(bestLabel, out var lst)) groups[bestLabel] = lst = new List<Txt>(); lst.Add(x); }
        }
        // owner maps each grouped value, and each label itself, to its label. Span caches CellOf
        // per text because the anchor search below queries it repeatedly.
        var cellOfTxt = new Dictionary<Txt, (double, double, double, double)>();
        var owner = new Dictionary<Txt, Txt>();     // 文字 → 它所属的标签
        foreach (var kv in groups) foreach (var v in kv.Value) owner[v] = kv.Key;
        foreach (var l in keep) owner[l] = l;
        (double, double, double, double) Span(Txt x)
        {
            if (!cellOfTxt.TryGetValue(x, out var c)) cellOfTxt[x] = c = CellOf(segs, x.CX, x.CY, t);
            return c;
        }
        // 同一行、所在格紧挨着已归属文字所在格右边的文字，也归那个标签
        foreach (var v in rest.Where(x => x.Label == null && !used.Contains(x.Id) && !owner.ContainsKey(x)).OrderBy(x => x.CX).ToList())
        {
            var s = Span(v);
            if (s.Item3 - s.Item1 > t.W * .25) continue;            // more than a quarter of the sheet → probably not a value
            var tol = Math.Max(v.H * .3, t.W * 0.0001);             // tolerance must be positive
            var anchor = owner.Keys.Where(o => Math.Abs(o.CY - v.CY) < Math.Max(o.H, v.H) * .6
                                               && o.CX < v.CX && Math.Abs(Span(o).Item3 - s.Item1) < tol)
                                   .OrderByDescending(o => o.CX).FirstOrDefault();
            if (anchor == null) continue;
            var lbl = owner[anchor];
            if (!groups.TryGetValue(lbl, out var lst)) groups[lbl] = lst = new List<Txt>();
            lst.Add(v);
            owner[v] = lbl;
        }

        // Labels are numbered top to bottom and then left to right, so a repeated 设计 gives keys 设计
        // and 设计2.
        var labelSeen = new Dictionary<string, int>();
        foreach (var l in keep.OrderByDescending(l => l.CY).ThenBy(l => l.CX))
        {
            labelSeen.TryGetValue(l.Label!, out int n); labelSeen[l.Label!] = ++n;
            string key = n == 1 ? l.Label! : l.Label! + n;
            bool gl = Dict.First(d => d.Label == l.Label).Global;
            // Values are ordered by line (Y rounded in label heights, top first) and then by X.
            // The extra lines get keys such as 设计-2 and 设计-3.
            var vals = groups.TryGetValue(l, out var vs)
                ? vs.OrderByDescending(v => Math.Round(v.CY / l.H)).ThenBy(v => v.CX).ToList()
                : new List<Txt>();
            if (vals.Count == 0)   // 生造的空标签：落点没有值也写（往返稳定），形状和文字高度都照着搬
            {
                var c = cellOf[l];
                var f = new FieldDef { Key = key, Label = l.S.Trim(), Global = gl, H = l.H * 1.25, Layer = l.Layer, WidthFactor = l.Wf, Just = "ML" };
                // If the cell is taller than 3.2 label heights, the field goes under the label;
                // otherwise it goes one label height to its right at the label's center. With H
                // 2.5 and cell height 10 (more than 8), X = left+1.25 and Y = bottom−3.5.
                if (c.Item4 - c.Item2 > l.H * 3.2) { f.X = l.Ext.MinPoint.X + l.H * 0.5; f.Y = l.Ext.MinPoint.Y - l.H * 1.4; }
                else { f.X = l.Ext.MaxPoint.X + l.H; f.Y = l.CY; }
                fields.Add(f); continue;
            }
            for (int i = 0; i < vals.Count; i++)
            {
                var f = new FieldDef { Key = i == 0 ? key : key + "-" + (i + 1), Label = l.S.Trim(), Global = gl };
                // Each value becomes its own field and is erased from the clean frame.
                FromText(f, vals[i]); fields.Add(f); erase.Add(vals[i].Id);
            }
        }
        // The stable sort keeps the original order and moves the revision fields after all the
        // others.
        t.Fields = fields.OrderBy(f => f.Key.StartsWith("修订") ? 1 : 0).ToList();
        // 单行字段：记下所在格的左右边界（格子不超过半张图宽才算）
        foreach (var f in t.Fields) if (!f.Multi)
        {
            // 按对齐方式把插入点往文字里挪一点，再查它所在的格
            char va = f.Just.Length > 0 ? f.Just[0] : 'B', ha = f.Just.Length > 1 ? f.Just[1] : 'L';
            // The insertion point is moved into the text, half a height vertically and 0.3H
            // horizontally, before the cell is looked up. "BL" at (100,50) with H 3 probes
            // (100.9,51.5). The cell's X bounds are kept only when the cell is narrower than half
            // the sheet.
            double cy = f.Y + (va == 'T' ? -f.H * .5 : va == 'M' ? 0 : f.H * .5);
            double px = ha == 'L' ? f.X + f.H * .3 : ha == 'R' ? f.X - f.H * .3 : f.X;
            var c = CellOf(segs, px, cy, t);
            if (c.Item3 - c.Item1 < t.W * .5) { f.CellX0 = c.Item1; f.CellX1 = c.Item3; }
        }

        // The style comes from the first remaining text that is being erased, which is a value, or
        // from the drawing's current text style.
        var sty = rest.FirstOrDefault(x => erase.Contains(x.Id))?.Style ?? db.Textstyle;
        // An SHX font with no big font is given gbcbig.shx, and a non-positive XScale is stored as
        // 1.
        if (!sty.IsNull && tr.GetObject(sty, OpenMode.ForRead) is TextStyleTableRecord tsr)
        { t.StyleFont = tsr.FileName ?? ""; t.StyleBigFont = string.IsNullOrEmpty(tsr.BigFontFileName) && (tsr.FileName ?? "").EndsWith(".shx", StringComparison.OrdinalIgnoreCase) ? "gbcbig.shx" : tsr.BigFontFileName ?? ""; t.StyleFace = tsr.Font.TypeFace ?? ""; t.StyleWidth = tsr.XScale > 0 ? tsr.XScale : 1; }
        log?.Invoke($"字段 {t.Fields.Count} 个：" + string.Join("、", t.Fields.Where(f => !f.Key.StartsWith("修订")).Select(f => f.Key + (f.Sample.Length > 0 ? "=" + Short(f.Sample) : ""))));
    }

    /// <summary>
    /// Newlines become spaces and the text is cut to 18 characters plus "…".
    /// </summary>
    static string Short(string s) { s = s.Replace("\n", " "); return s.Length > 18 ? s[..18] + "…" : s; }

    /// <summary>
    /// Model space is the default. A paper layout replaces the current pick only when it has more
    /// than twice its text count and more than 10. With model 8 and layouts of 25 and 40 texts, the
    /// 25 is picked and the 40 does not beat 50.
    /// </summary>
    static BlockTableRecord PickSpace(Database db, Transaction tr)
    {
        var model = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        var pick = model; int best = TextCount(model);
        foreach (DBDictionaryEntry e in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
        {
            var lay = (Layout)tr.GetObject(e.Value, OpenMode.ForRead);
            if (lay.ModelType) continue;
            var b = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead);
            int n = TextCount(b);
            if (n > best * 2 && n > 10) { pick = b; best = n; }
        }
        return pick;
    }
    /// <summary>
    /// Counts by DXF class name straight from the ids, without opening the objects.
    /// </summary>
    internal static int TextCount(BlockTableRecord b) => b.Cast<ObjectId>().Count(i => i.ObjectClass.DxfName == "TEXT" || i.ObjectClass.DxfName == "MTEXT");

    /// <summary>
    /// 图框里的图片：找得到源文件的复制到模板目录，引用改成只有文件名；
    /// 找不到的就把引用它的图片实体全删掉。
    /// </summary>
    static void CopyImages(Database db, string srcDwg, string dir, Action<string>? log)
    {
        // Any exception is logged and the transaction is disposed uncommitted, so the database
        // changes from this pass are dropped. Files already copied stay on disk.
        try
        {
            using var tr = db.TransactionManager.StartTransaction();
            var dict = RasterImageDef.GetImageDictionary(db);
            // With no image dictionary there are no image definitions to handle.
            if (dict.IsNull) { tr.Commit(); return; }
            foreach (DBDictionaryEntry e in (DBDictionary)tr.GetObject(dict, OpenMode.ForRead))
            {
                if (tr.GetObject(e.Value, OpenMode.ForWrite) is not RasterImageDef rid) continue;
                string name = rid.SourceFileName ?? "";
                // The candidates are tried in order: the stored path as written, the stored path
                // under the drawing's folder (an absolute stored path stays as it is there), and
                // the bare file name in the drawing's folder.
                string? found = new[] { name, Path.Combine(Path.GetDirectoryName(srcDwg) ?? "", name),
                    Path.Combine(Path.GetDirectoryName(srcDwg) ?? "", Path.GetFileName(name)) }.FirstOrDefault(c => c.Length > 0 && File.Exists(c));
                if (found == null)
                {
                    // 源文件找不到：删掉引用它的图片，免得图上只剩一个文件路径
                    int n = 0;
                    // Every block record is walked, not only the chosen space, so every IMAGE that
                    // uses this definition is erased. The definition itself stays.
                    foreach (ObjectId bid in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
                    foreach (ObjectId oid in (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead))
                    {
                        if (oid.ObjectClass.DxfName != "IMAGE") continue;
                        var ri = (RasterImage)tr.GetObject(oid, OpenMode.ForRead);
                        if (ri.ImageDefId == rid.ObjectId) { ri.UpgradeOpen(); ri.Erase(); n++; }
                    }
                    log?.Invoke($"图框里有 {n} 处图片找不到文件，已从干净图框里删掉（不然图上会显示文件路径）。需要 logo 时把图片放到模板目录：{dir}");
                    continue;
                }
                // 复制到模板目录，引用改成只有文件名
                string dst = Path.Combine(dir, Path.GetFileName(found));
                File.Copy(found, dst, overwrite: true);
                // The reference is reduced to the file name, which matches the copy placed beside
                // the clean drawing.
                rid.SourceFileName = Path.GetFileName(found);
            }
            tr.Commit();
        }
        catch (System.Exception ex) { log?.Invoke("复制图框图片失败：" + ex.Message); }
    }

    /// <summary>
    /// X and Y hold the insertion or alignment point used to re-place a field, while Ext drives
    /// centers and cell lookups. Label is a Dict label, "#rev" for revision headers, or null for
    /// value candidates.
    /// </summary>
    class Txt
    {
        public ObjectId Id; public string S = ""; public double X, Y, H, Wf = 1; public string Just = "BL";
        public Extents3d Ext; public string Layer = ""; public bool MText; public double MW;
        public ObjectId Style; public double CX => (Ext.MinPoint.X + Ext.MaxPoint.X) / 2; public double CY => (Ext.MinPoint.Y + Ext.MaxPoint.Y) / 2; public string? Label;
    }
    /// <summary>
    /// V marks a vertical segment. C is its fixed coordinate, and A ≤ B give its span along the
    /// other axis.
    /// </summary>
    struct Seg { public bool V; public double C, A, B; }

    /// <summary>
    /// Multi is set only for MText that contains a line break. MaxW is the larger of the MText
    /// width and the actual extents width, and 0 for single-line text.
    /// </summary>
    static void FromText(FieldDef f, Txt x)
    {
        f.SourceId = x.Id; f.Sample = x.S; f.X = x.X; f.Y = x.Y; f.H = x.H; f.Just = x.Just;
        f.WidthFactor = x.Wf; f.Layer = x.Layer; f.Multi = x.MText && x.S.Contains("\n");
        f.MaxW = x.MText ? Math.Max(x.MW, x.Ext.MaxPoint.X - x.Ext.MinPoint.X) : 0;
    }
    /// <summary>
    /// On equal distance the earlier header wins, which is the left one since the row is sorted by
    /// X.
    /// </summary>
    static Txt Nearest(List<Txt> row, Txt v) => row.OrderBy(h => Math.Abs(h.CX - v.CX)).First();
    /// <summary>
    /// Values are sorted, and a new cluster starts when a value exceeds the last cluster's first
    /// value by more than tol. With tol 1, the values 10, 10.8 and 11.5 give 10 and 11.5.
    /// </summary>
    static List<double> Cluster(IEnumerable<double> ys, double tol)
    {
        var r = new List<double>();
        foreach (var y in ys.OrderBy(y => y)) if (r.Count == 0 || y - r[^1] > tol) r.Add(y);
        return r;
    }
    /// <summary>把一堆 (lo,hi) 区间铺到数轴上算覆盖了多长</summary>
    static double Cover(IEnumerable<(double, double)> iv)
    {
        // Empty and reversed intervals are dropped. The rest are merged in order and their lengths
        // summed: (0,200), (190,480) and (600,650) give 480+50 = 530.
        double sum = 0, lo = double.NaN, hi = double.NaN;
        foreach (var (a, b) in iv.Where(i => i.Item2 > i.Item1).OrderBy(i => i.Item1))
        {
            if (double.IsNaN(lo) || a > hi) { if (!double.IsNaN(lo)) sum += hi - lo; lo = a; hi = b; }
            else hi = Math.Max(hi, b);
        }
        if (!double.IsNaN(lo)) sum += hi - lo;
        return sum;
    }
    static void AddSeg(List<Seg> segs, double x1, double y1, double x2, double y2)
    {
        // Zero-length pieces are dropped. A piece counts as vertical or horizontal when its drift
        // on the other axis is under 0.1% of its length (0.05 over 100 qualifies); diagonal pieces
        // are dropped.
        double len = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
        if (len < 1e-9) return;
        if (Math.Abs(x2 - x1) < len * 0.001) segs.Add(new Seg { V = true, C = (x1 + x2) / 2, A = Math.Min(y1, y2), B = Math.Max(y1, y2) });
        else if (Math.Abs(y2 - y1) < len * 0.001) segs.Add(new Seg { V = false, C = (y1 + y2) / 2, A = Math.Min(x1, x2), B = Math.Max(x1, x2) });
    }
    /// <summary>点所在的格：左右上下最近的线（没有线就到外框）</summary>
    static (double x0, double y0, double x1, double y1) CellOf(List<Seg> segs, double x, double y, FrameTemplate t)
    {
        // The bounds start at the outer frame. Every vertical segment whose span covers y pulls
        // the left or right bound in to the nearest line on that side, and horizontal segments
        // covering x do the same for bottom and top. A line exactly through the point moves
        // neither bound.
        double lo = t.X0, hi = t.X1, bo = t.Y0, up = t.Y1;
        double eps = 1e-6;
        foreach (var s in segs)
        {
            if (s.V && s.A - eps <= y && s.B + eps >= y) { if (s.C < x && s.C > lo) lo = s.C; else if (s.C > x && s.C < hi) hi = s.C; }
            else if (!s.V && s.A - eps <= x && s.B + eps >= x) { if (s.C < y && s.C > bo) bo = s.C; else if (s.C > y && s.C < up) up = s.C; }
        }
        return (lo, bo, hi, up);
    }
    /// <summary>
    /// Inverted extents clamp to zero, so a default Extents3d counts as empty.
    /// </summary>
    static double Area(Extents3d e) => Math.Max(0, e.MaxPoint.X - e.MinPoint.X) * Math.Max(0, e.MaxPoint.Y - e.MinPoint.Y);
    /// <summary>
    /// True when a lies within b, allowing 1e-6 on every side.
    /// </summary>
    static bool Inside(Extents3d a, Extents3d b) => a.MinPoint.X >= b.MinPoint.X - 1e-6 && a.MinPoint.Y >= b.MinPoint.Y - 1e-6
                                                  && a.MaxPoint.X <= b.MaxPoint.X + 1e-6 && a.MaxPoint.Y <= b.MaxPoint.Y + 1e-6;
    public static string JustOf(TextHorizontalMode h, TextVerticalMode v)
    {
        // Returns the vertical letter followed by the horizontal letter; for example Right with
        // Top gives "TR". Align and Fit count as left, Mid forces "MC", and Baseline and Bottom
        // both give B.
        char a = h == TextHorizontalMode.TextLeft || h == TextHorizontalMode.TextAlign || h == TextHorizontalMode.TextFit ? 'L'
               : h == TextHorizontalMode.TextRight ? 'R' : 'C';
        char b = h == TextHorizontalMode.TextMid ? 'M'
               : v == TextVerticalMode.TextTop ? 'T' : v == TextVerticalMode.TextVerticalMid ? 'M' : 'B';
        return string.Concat(b, a);
    }
    /// <summary>
    /// TopLeft, and any value not listed, maps to "TL".
    /// </summary>
    public static string JustOf(AttachmentPoint a) => a switch
    {
        AttachmentPoint.TopCenter => "TC", AttachmentPoint.TopRight => "TR",
        AttachmentPoint.MiddleLeft => "ML", AttachmentPoint.MiddleCenter => "MC", AttachmentPoint.MiddleRight => "MR",
        AttachmentPoint.BottomLeft => "BL", AttachmentPoint.BottomCenter => "BC", AttachmentPoint.BottomRight => "BR",
        _ => "TL",
    };
}
