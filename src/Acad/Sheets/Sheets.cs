/*
 * The sheet-set core that the table, the wizard, the zone planner and the batch run share: one
 * layout per sheet with the frame drawing inserted as an external reference at the paper origin
 * (in paper millimetres), the title block "THL图签_<template>" laid over the frame's cells with one
 * attribute per template field, the main viewport in the frame's usable area and the plot
 * settings (window = the frame, 1:1, centred). Read turns the layouts back into rows in tab order,
 * Write puts edited rows back into their attributes, Toc draws the contents sheet, and the layouts
 * a generator made carry a tag (XData on the Layout) so that a later run can find them again.
 * PlotPdf plots the sheets, one page each in list order, into one PDF.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;

namespace Galrano.Acad.Sheets;

/// <summary>
/// Shared by creation, reading, writing, plotting and the contents sheet, so a block name, tag or
/// XData format changed here must stay the same in every method that builds or looks for it.
/// </summary>
internal static class Sheets
{
    /// <summary>
    /// TitlePrefix and FramePrefix are joined to FrameTemplate.SafeName of the template name to
    /// name the title-block definition and the frame xref block. TagApp is the registered
    /// application name for the layout tag XData, and main viewports go on VpLayer.
    /// </summary>
    internal const string TitlePrefix = "THL图签_", FramePrefix = "THL图框_", TagApp = "GALRANO", VpLayer = "GALRANO-视口";

    /// <summary>新建图纸的公共选项。</summary>
    public sealed class NewOpts
    {
        /// <summary>null = 模板自己的图幅。</summary>
        public string? Paper;
        /// <summary>
        /// Expanded by Number against the new sheet's field values, so the default rule gives the
        /// drawing number, a space, then the title.
        /// </summary>
        public string NameRule = "{图号} {图名}";
        /// <summary>
        /// Copied into Viewport.Locked on the main viewport of each new sheet.
        /// </summary>
        public bool LockVp = true;
        /// <summary>
        /// Layer names frozen in the new viewport only; names the drawing lacks are logged and
        /// skipped.
        /// </summary>
        public List<string> FreezeLayers = new();
        public PlotOpts Plot = new();
        /// <summary>字段默认值（all.字段=值、全套相同的常用值）。</summary>
        public Dictionary<string, string> Defaults = new();
    }

    /// <summary>一张新图：模型窗口、比例（0 = 自动）、图名图号；分区出图时还有分区和侧栏内容。</summary>
    public sealed class NewSheet
    {
        /// <summary>
        /// Corners of the model window in drawing units; Create multiplies their span by MmPerUnit
        /// before comparing it with paper millimetres.
        /// </summary>
        public Point3d Min, Max;
        /// <summary>
        /// 0 lets Create pick the scale; any positive value is used as the denominator as given.
        /// </summary>
        public int Scale;
        public string Title = "", Number = "";
        /// <summary>
        /// The zone fields below are read only when Zone is non-null, for clipping and the side
        /// column.
        /// </summary>
        public Zone? Zone;
        public List<Zone>? AllZones;
        public ZoneOpts? ZoneOpts;
        public Dictionary<string, int>? Layers;
        public List<(Regex Pat, string Text)>? Legend;
    }

    /// <summary>标准比例分母，从小到大：自动比例取第一个放得下的。</summary>
    public static readonly int[] StdScales = { 1, 2, 5, 10, 20, 25, 50, 100, 150, 200, 250, 300, 400, 500, 600, 750, 800, 1000, 1250, 1500, 2000, 2500, 3000, 4000, 5000 };

    /// <summary>
    /// Typed view of a dictionary's entries, used to walk the layout dictionary with LINQ.
    /// </summary>
    public static IEnumerable<DBDictionaryEntry> Entries(DBDictionary d) => d.Cast<DBDictionaryEntry>();

    /// <summary>字段名 → 属性标记：大写，空白和标记里不许有的字符换成 _。</summary>
    public static string TagOf(string fieldKey) => Regex.Replace(fieldKey.Trim().ToUpperInvariant(), @"[\s<>/\\"":;?*|,=`!]", "_");

    /// <summary>布局名里不许有的字符去掉，最长 255。</summary>
    public static string SafeLayoutName(string name)
    {
        // A null name becomes empty, and line breaks are removed along with the listed characters.
        var s = Regex.Replace(name ?? "", @"[<>/\\"":;?*|,=`\r\n]", "").Trim();
        // Trims again after cutting, so a space at the cut point does not end the name.
        return s.Length > 255 ? s.Substring(0, 255).Trim() : s;
    }

    /// <summary>改属性文字，不动位置/字高/旋转；多行属性保留原格式段。</summary>
    public static void SetAtt(Database db, AttributeReference ar, string text)
    {
        // The changed MText object must be assigned back and UpdateMTextAttribute called, or the
        // attribute keeps its old contents.
        if (ar.IsMTextAttribute)
        {
            var mt = ar.MTextAttribute;
            mt.Contents = ExcelSync.KeepFormat(mt.Contents, text);
            ar.MTextAttribute = mt;
            ar.UpdateMTextAttribute();
            return;
        }
        // Single-line attributes cannot hold line breaks, so each newline becomes a space.
        ar.TextString = text.Replace("\n", " ");
        // For any justification other than left/baseline, AdjustAlignment recomputes the position
        // from the alignment point; it needs this database as the working database, hence the
        // scope.
        if (ar.HorizontalMode != TextHorizontalMode.TextLeft || ar.VerticalMode != TextVerticalMode.TextBase)
            using (new WorkingDbScope(db)) ar.AdjustAlignment(db);
    }

    /// <summary>每个图纸空间布局一行（按选项卡顺序）：图签块、模板名、字段值、主视口比例。</summary>
    public static List<SheetRow> Read(Database db, List<FrameTemplate> tpls)
    {
        var rows = new List<SheetRow>();
        // Create stores CustomScale = mm per unit / scale, so the scale is recovered as mpu /
        // CustomScale, e.g. metres (mpu 1000) with CustomScale 10 gives 100, that is 1:100.
        double mpu = MmPerUnit(db);
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        // The model layout is skipped and rows follow TabOrder, so row order matches the tabs.
        foreach (var lay in Entries((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
                     .Select(e => (Layout)tr.GetObject(e.Value, OpenMode.ForRead)).Where(l => !l.ModelType).OrderBy(l => l.TabOrder))
        {
            var row = new SheetRow { LayoutId = lay.ObjectId, Layout = lay.LayoutName, Tab = lay.TabOrder };
            var ps = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead);
            // The first viewport of a layout is the paper-space viewport itself; the biggest of
            // the others is the main one.
            var vps = ps.Cast<ObjectId>().Where(i => i.ObjectClass.DxfName == "VIEWPORT").Skip(1)
                .Select(i => (Viewport)tr.GetObject(i, OpenMode.ForRead)).Where(v => v.CustomScale > 0).ToList();
            // Rounding to 6 decimals removes floating noise; with no viewport of positive scale,
            // row.Scale keeps its default.
            if (vps.Count > 0) row.Scale = Math.Round(mpu / vps.OrderByDescending(v => v.Width * v.Height).First().CustomScale, 6);
            foreach (ObjectId id in ps)
            {
                // Checking the DXF class name first avoids opening every entity in the layout.
                if (id.ObjectClass.DxfName != "INSERT") continue;
                var br = (BlockReference)tr.GetObject(id, OpenMode.ForRead);
                var bd = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                // Only the first insert whose block name has the title prefix counts; the break
                // below stops the search there.
                if (!bd.Name.StartsWith(TitlePrefix, StringComparison.OrdinalIgnoreCase)) continue;
                // The template is matched by its SafeName against the block-name suffix; with no
                // match, the raw suffix becomes the template name.
                var tpl = tpls.FirstOrDefault(t => FrameTemplate.SafeName(t.Name) == bd.Name.Substring(TitlePrefix.Length));
                row.TitleRef = id;
                row.Template = tpl?.Name ?? bd.Name.Substring(TitlePrefix.Length);
                foreach (ObjectId aid in br.AttributeCollection)
                {
                    var ar = (AttributeReference)tr.GetObject(aid, OpenMode.ForRead);
                    // Tags map back to field keys through TagOf, comparing upper-cased; with no
                    // template or no matching field, the tag itself is the key.
                    var key = tpl?.Fields.FirstOrDefault(f => TagOf(f.Key) == ar.Tag.ToUpperInvariant())?.Key ?? ar.Tag;
                    // For MText attributes, Text gives the plain text without formatting codes.
                    row.Values[key] = ar.IsMTextAttribute ? ar.MTextAttribute.Text : ar.TextString;
                }
                break;
            }
            rows.Add(row);
        }
        tr.Commit();
        return rows;
    }

    /// <summary>
    /// 按列表顺序每个布局一页，打成一份 PDF（调用方不锁文档）。plot 里不为 null 的设备、
    /// 笔型表、图幅盖过布局自己的设置。
    /// </summary>
    public static string PlotPdf(Document doc, List<SheetRow> rows, string pdfPath, PlotOpts? plot, Action<string>? log)
    {
        // Problems come back as a message string instead of an exception.
        if (rows.Count == 0) return "没有要打印的图纸。";
        // The publish engine cannot start while another plot is running in the process.
        if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting) return "正在打印别的图，等它打完再打 PDF。";
        var db = doc.Database;
        // The absolute path goes both to BeginDocument and into the returned message.
        var full = System.IO.Path.GetFullPath(pdfPath);
        // The document is locked here, which is why callers must not lock it.
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        using (var pe = PlotFactory.CreatePublishEngine())
        {
            // The engine needs this order: BeginPlot, one BeginDocument, then BeginPage to EndPage
            // for each page, then EndDocument and EndPlot.
            pe.BeginPlot(null, null);
            for (int i = 0; i < rows.Count; i++)
            {
                var lay = (Layout)tr.GetObject(rows[i].LayoutId, OpenMode.ForRead);
                // Settings are copied from the layout into a new object, so overrides affect this
                // plot only and not the layout.
                var ps = new PlotSettings(lay.ModelType);
                ps.CopyFrom(lay);
                var v = PlotSettingsValidator.Current;
                if (plot?.Device != null) v.SetPlotConfigurationName(ps, plot.Device, null);
                if (plot?.Paper != null)
                {
                    var (a, b) = FrameTemplate.PaperSize(plot.Paper);
                    // A portrait current sheet (taller than wide) gets the paper size pair passed
                    // swapped, keeping the layout's orientation.
                    bool portrait = ps.PlotPaperSize.Y > ps.PlotPaperSize.X;
                    // If the device has no media of that size, the paper override is dropped
                    // without a message.
                    if (MediaFor(v, ps, portrait ? b : a, portrait ? a : b) is { } media) v.SetPlotConfigurationName(ps, ps.PlotConfigurationName, media);
                }
                if (plot?.Ctb != null) v.SetCurrentStyleSheet(ps, plot.Ctb);
                var info = new PlotInfo { Layout = lay.ObjectId, OverrideSettings = ps };
                new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }.Validate(info);
                // Started once, on the first page, with the drawing name without its extension,
                // one copy, plot to file, and the full path.
                if (i == 0) pe.BeginDocument(info, System.IO.Path.GetFileNameWithoutExtension(doc.Name), null, 1, true, full);
                // The flag is true only on the last page, which tells the engine the document ends
                // there.
                pe.BeginPage(new PlotPageInfo(), info, i == rows.Count - 1, null);
                // The empty begin/end pair is where the engine produces the page graphics.
                pe.BeginGenerateGraphics(null);
                pe.EndGenerateGraphics(null);
                pe.EndPage(null);
                log?.Invoke($"打印 {i + 1}/{rows.Count}：{lay.LayoutName}");
            }
            pe.EndDocument(null);
            pe.EndPlot(null);
            tr.Commit();
        }
        return $"PDF 已生成（{rows.Count} 张）：{full}";
    }

    /// <summary>带标记的布局：布局名 → 标记（生成器建的布局才有）。</summary>
    public static Dictionary<string, string> TaggedLayouts(Database db)
    {
        // Case-insensitive, like layout names.
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        foreach (var e in Entries((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead)))
        {
            var lay = (Layout)tr.GetObject(e.Value, OpenMode.ForRead);
            // TagLayout writes the app name first and the tag string second, so the tag is element
            // 1.
            var x = lay.GetXDataForApplication(TagApp)?.AsArray();
            // A second value that is not a string is stored as an empty tag.
            if (x != null && x.Length > 1) d[lay.LayoutName] = x[1].Value as string ?? "";
        }
        tr.Commit();
        return d;
    }

    public static void TagLayout(Database db, string layoutName, string tag)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        // An unknown layout name returns before the commit, leaving the drawing unchanged.
        if (!dict.Contains(layoutName)) return;
        var apps = (RegAppTable)tr.GetObject(db.RegAppTableId, OpenMode.ForRead);
        // The application must be registered before XData can name it.
        if (!apps.Has(TagApp))
        {
            apps.UpgradeOpen();
            var app = new RegAppTableRecord { Name = TagApp };
            apps.Add(app);
            tr.AddNewlyCreatedDBObject(app, true);
        }
        var lay = tr.GetObject(dict.GetAt(layoutName), OpenMode.ForWrite);
        lay.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, TagApp), new TypedValue((int)DxfCode.ExtendedDataAsciiString, tag));
        tr.Commit();
    }

    /// <summary>
    /// 新建一张图纸（调用方已锁文档），返回布局名。比例 0 = 窗口能放进可用区的最小标准比例；
    /// 固定比例放不下时照样建，日志说「放不下」。
    /// </summary>
    public static string Create(Document doc, FrameTemplate tpl, NewSheet s, NewOpts o, Action<string>? log)
    {
        var db = doc.Database;
        // The options' paper overrides the template's own paper.
        string? paper = o.Paper ?? tpl.Paper;
        // ps turns template units into paper mm for that paper; mpu turns drawing units into mm.
        double ps = tpl.PaperScale(paper), mpu = MmPerUnit(db);
        // The viewport may use only the largest part of the usable area that is clear of keep-out
        // boxes.
        var area = Avoid(tpl, ps, Area(tpl, ps));
        // A zone without options gets default ZoneOpts; with no zone, zo stays null.
        var zo = s.Zone != null ? s.ZoneOpts ?? new ZoneOpts() : null;
        // When a legend or index is shown, its column width plus 4 mm is kept free at the right
        // edge.
        double side = zo != null && (zo.Legend || zo.Index) ? zo.SideW + 4 : 0;
        double mw = area.x1 - area.x0 - side, mh = area.y1 - area.y0;
        // Model window size in mm, before scaling.
        double ww = (s.Max.X - s.Min.X) * mpu, wh = (s.Max.Y - s.Min.Y) * mpu;
        // Example: a 84000 × 59400 mm window into 400 × 280 mm fails at 1:200 (420 > 400) and fits
        // at 1:250 (336, 237.6). If no standard scale fits, the rounded-up ratio is used, which
        // always fits.
        int scale = s.Scale > 0 ? s.Scale
            : StdScales.Where(sc => ww / sc <= mw && wh / sc <= mh).DefaultIfEmpty((int)Math.Ceiling(Math.Max(ww / mw, wh / mh))).First();

        // These three entries overwrite any defaults with the same key.
        var values = new Dictionary<string, string>(o.Defaults) { ["图号"] = s.Number, ["图名"] = s.Title, ["比例"] = "1:" + scale };
        // Expanded as sheet 1 of 1 with start 1 and step 1, so {n}, {i} and {total} all give 1.
        var name = UniqueLayoutName(db, SafeLayoutName(Number(o.NameRule, 0, 1, 1, 1, new SheetRow { Values = values })), null);
        // Only a fixed scale can overflow, since the automatic one always fits; the tolerance
        // keeps exact fits from being reported.
        if (ww / scale > mw + 1e-6 || wh / scale > mh + 1e-6)
            log?.Invoke($"「{name}」1:{scale} 放不下：窗口 {ww / scale:0} × {wh / scale:0} mm，可用区 {mw:0} × {mh:0} mm");

        ObjectId layId;
        // LayoutManager works on the working database, hence the scope.
        using (new WorkingDbScope(db)) layId = LayoutManager.Current.CreateLayout(name);
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var lay = (Layout)tr.GetObject(layId, OpenMode.ForWrite);
            // Stamp returns the title block's text style, which Decorate uses for the side column.
            var style = Stamp(db, tr, lay, tpl, paper, o.Plot, values, log);
            var space = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
            Zones.EnsureLayer(db, tr, VpLayer, 8, false);
            // Paper mm per drawing unit, e.g. metres at 1:100 give 1000 / 100 = 10.
            double cs = mpu / scale;
            var viewCenter = new Point2d((s.Min.X + s.Max.X) / 2, (s.Min.Y + s.Max.Y) / 2);
            var vp = new Viewport();
            vp.SetDatabaseDefaults(db);
            // Centred in the usable area minus the side column.
            vp.CenterPoint = new Point3d((area.x0 + area.x1 - side) / 2, (area.y0 + area.y1) / 2, 0);
            // A window smaller than the area gives a smaller viewport; a window that does not fit
            // is cut to the area.
            vp.Width = Math.Min(mw, ww / scale);
            vp.Height = Math.Min(mh, wh / scale);
            vp.Layer = VpLayer;
            // The view settings and On below are set only after the viewport is appended to the
            // layout and the transaction.
            space.AppendEntity(vp);
            tr.AddNewlyCreatedDBObject(vp, true);
            vp.ViewDirection = Vector3d.ZAxis;
            vp.ViewTarget = Point3d.Origin;
            vp.TwistAngle = 0;
            vp.ViewCenter = viewCenter;
            vp.CustomScale = cs;
            vp.On = true;
            vp.Locked = o.LockVp;
            if (o.FreezeLayers.Count > 0)
            {
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                var freeze = o.FreezeLayers.Where(lt.Has).Select(n => lt[n]).ToList();
                foreach (var miss in o.FreezeLayers.Where(n => !lt.Has(n))) log?.Invoke($"「{name}」没有图层 {miss}，不用冻结");
                // Only layers that exist are passed, as an enumerator of their ids.
                if (freeze.Count > 0) vp.FreezeLayersInViewport(freeze.GetEnumerator());
            }
            if (s.Zone != null)
            {
                Zones.ClipViewport(db, tr, space, vp, s.Zone, viewCenter, cs);
                // The side column runs from SideW left of the area's right edge to that edge, so
                // the 4 mm gap lies between it and the viewport.
                Zones.Decorate(db, tr, space, s, vp, (area.x1 - zo!.SideW, area.y0, area.x1, area.y1), style, log);
            }
            tr.Commit();
        }
        log?.Invoke($"新建「{name}」1:{scale}");
        return name;
    }

    /// <summary>已有布局加图框和图签（原点、纸面 mm），设打印；原有视口不动。</summary>
    public static void AddFrameToLayout(Document doc, ObjectId layoutId, FrameTemplate tpl, PlotOpts plot, string? paper, Action<string>? log)
    {
        var db = doc.Database;
        using var tr = db.TransactionManager.StartTransaction();
        var lay = (Layout)tr.GetObject(layoutId, OpenMode.ForWrite);
        // No field values are given, so the new attributes stay empty; the layout's existing
        // viewports are not touched.
        Stamp(db, tr, lay, tpl, paper ?? tpl.Paper, plot, new Dictionary<string, string>(), log);
        tr.Commit();
        log?.Invoke($"「{lay.LayoutName}」加了图框");
    }

    /// <summary>
    /// 图框外部参照和图签块放到布局的原点（图框左下角对齐纸面原点，按纸面 mm 缩放），
    /// 再设打印。返回图签的文字样式。
    /// </summary>
    static ObjectId Stamp(Database db, Transaction tr, Layout lay, FrameTemplate tpl, string? paper, PlotOpts plot, Dictionary<string, string> values, Action<string>? log)
    {
        double ps = tpl.PaperScale(paper);
        var space = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
        // Offsets the template's frame corner (X0, Y0) so the frame's lower-left lands on the
        // paper origin; e.g. X0 = 10 at scale 1 inserts at x = -10.
        var at = new Point3d(-tpl.X0 * ps, -tpl.Y0 * ps, 0);
        var frame = FrameXref(db, tr, tpl, log);
        // With no frame file, only the title block is placed.
        if (!frame.IsNull)
        {
            var fr = new BlockReference(at, frame) { ScaleFactors = new Scale3d(ps) };
            fr.SetDatabaseDefaults(db);
            fr.Layer = "0";
            space.AppendEntity(fr);
            tr.AddNewlyCreatedDBObject(fr, true);
        }
        var def = EnsureTitleDef(db, tr, tpl);
        var br = new BlockReference(at, def) { ScaleFactors = new Scale3d(ps) };
        br.SetDatabaseDefaults(db);
        br.Layer = "0";
        space.AppendEntity(br);
        tr.AddNewlyCreatedDBObject(br, true);
        // Values are re-keyed by tag; if two keys give the same tag, the later one wins.
        var byTag = values.GroupBy(kv => TagOf(kv.Key)).ToDictionary(g => g.Key, g => g.Last().Value);
        // Starts with the current text style and ends as the style of the last non-constant
        // attribute definition.
        ObjectId style = db.Textstyle;
        foreach (ObjectId id in (BlockTableRecord)tr.GetObject(def, OpenMode.ForRead))
        {
            // Constant attributes get no reference on the insert.
            if (tr.GetObject(id, OpenMode.ForRead) is not AttributeDefinition ad || ad.Constant) continue;
            style = ad.TextStyleId;
            var ar = new AttributeReference();
            // The block transform places each reference at the insert's position and scale.
            ar.SetAttributeFromBlock(ad, br.BlockTransform);
            br.AttributeCollection.AppendAttribute(ar);
            tr.AddNewlyCreatedDBObject(ar, true);
            // Empty values are skipped, so those attributes keep the empty text set in the
            // definition.
            if (byTag.TryGetValue(ad.Tag, out var v) && v.Length > 0) SetAtt(db, ar, v);
        }
        SetPlot(lay, tpl, paper, plot, log);
        return style;
    }

    /// <summary>模板的干净图框按外部参照进图，已经有同一文件的参照就直接用。</summary>
    static ObjectId FrameXref(Database db, Transaction tr, FrameTemplate tpl, Action<string>? log)
    {
        // Reuses an xref whose path resolves to the same full path as the template's drawing,
        // ignoring case.
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        foreach (ObjectId id in bt)
            if (tr.GetObject(id, OpenMode.ForRead) is BlockTableRecord { IsFromExternalReference: true } x
                && string.Equals(System.IO.Path.GetFullPath(x.PathName), System.IO.Path.GetFullPath(tpl.CleanDwg), StringComparison.OrdinalIgnoreCase))
                return id;
        if (!System.IO.File.Exists(tpl.CleanDwg)) { log?.Invoke($"图框文件找不到：{tpl.CleanDwg}（只放了图签）"); return ObjectId.Null; }
        var name = FramePrefix + FrameTemplate.SafeName(tpl.Name);
        // If the name is taken by another block, _2, _3 and so on are appended until it is free.
        for (int k = 2; bt.Has(name); k++) name = FramePrefix + FrameTemplate.SafeName(tpl.Name) + "_" + k;
        // Attached as an overlay, so drawings that attach this one do not pull in the frame.
        return db.OverlayXref(tpl.CleanDwg, name);
    }

    /// <summary>打印设置：设备、笔型表、图幅（按图框方向）、窗口 = 图框、1:1、居中。</summary>
    static void SetPlot(Layout lay, FrameTemplate tpl, string? paper, PlotOpts plot, Action<string>? log)
    {
        // Any failure is logged and the layout is kept without complete plot settings.
        try
        {
            var v = PlotSettingsValidator.Current;
            var (pw, ph) = tpl.PaperMm(paper);
            double ps = tpl.PaperScale(paper);
            // The device is set first with no media, so the media list read next belongs to this
            // device.
            v.SetPlotConfigurationName(lay, plot.Device, null);
            var media = MediaFor(v, lay, pw, ph);
            if (media != null) v.SetPlotConfigurationName(lay, plot.Device, media);
            else log?.Invoke($"打印设备 {plot.Device} 没有 {pw:0} × {ph:0} mm 的图纸，图幅没设");
            v.SetPlotPaperUnits(lay, PlotPaperUnit.Millimeters);
            // The window spans from the paper origin to the frame's width and height in paper mm,
            // matching where Stamp put the frame.
            v.SetPlotWindowArea(lay, new Extents2d(0, 0, tpl.W * ps, tpl.H * ps));
            v.SetPlotType(lay, PlotType.Window);
            v.SetUseStandardScale(lay, true);
            v.SetStdScaleType(lay, StdScaleType.StdScale1To1);
            v.SetPlotCentered(lay, true);
            v.SetCurrentStyleSheet(lay, plot.Ctb);
        }
        catch (Exception ex) { log?.Invoke($"「{lay.LayoutName}」打印设置失败：{ex.Message}"); }
    }

    /// <summary>设备的图纸里宽 × 高（mm）对得上的那张。</summary>
    static string? MediaFor(PlotSettingsValidator v, PlotSettings ps, double w, double h)
    {
        // Without the refresh, the media list can still be the one for the previous device.
        v.RefreshLists(ps);
        return v.GetCanonicalMediaNameList(ps).Cast<string>().FirstOrDefault(m =>
        {
            // Width must match the first number and height the second, each within 1 mm; e.g. a
            // name containing 420.00_x_297.00_MM matches (420, 297) but not (297, 420).
            var n = Regex.Match(m, @"([\d.]+)_x_([\d.]+)_MM", RegexOptions.IgnoreCase);
            return n.Success && Math.Abs(double.Parse(n.Groups[1].Value, CultureInfo.InvariantCulture) - w) < 1
                             && Math.Abs(double.Parse(n.Groups[2].Value, CultureInfo.InvariantCulture) - h) < 1;
        });
    }

    /// <summary>
    /// 图签块定义 THL图签_模板名：每个字段一个属性定义（标记、位置、字高、对齐、宽度系数、
    /// 图层、多行），文字样式按模板。已有就按模板重建属性定义。
    /// </summary>
    public static ObjectId EnsureTitleDef(Database db, Transaction tr, FrameTemplate tpl)
    {
        var name = TitlePrefix + FrameTemplate.SafeName(tpl.Name);
        var bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        BlockTableRecord def;
        // Only attribute definitions are erased and rebuilt; other entities in the block stay.
        // Inserts already placed keep their attribute references.
        if (bt.Has(name))
        {
            def = (BlockTableRecord)tr.GetObject(bt[name], OpenMode.ForWrite);
            foreach (ObjectId id in def)
                if (tr.GetObject(id, OpenMode.ForRead) is AttributeDefinition old) { old.UpgradeOpen(); old.Erase(); }
        }
        else
        {
            bt.UpgradeOpen();
            def = new BlockTableRecord { Name = name };
            bt.Add(def);
            tr.AddNewlyCreatedDBObject(def, true);
        }
        // The text style gets the same name as the block.
        var style = EnsureStyle(db, tr, tpl, name);
        foreach (var f in tpl.Fields)
        {
            var ad = new AttributeDefinition();
            ad.SetDatabaseDefaults(db);
            // The same TagOf mapping is used by Read, Write and Stamp, so the tags match.
            ad.Tag = TagOf(f.Key);
            ad.Prompt = f.Label.Length > 0 ? f.Label : f.Key;
            ad.TextString = "";
            ad.Height = f.H;
            ad.WidthFactor = f.WidthFactor > 0 ? f.WidthFactor : 1;
            ad.TextStyleId = style;
            // The field's layer is created if it is missing.
            if (f.Layer.Length > 0) { Zones.EnsureLayer(db, tr, f.Layer, 7, true); ad.Layer = f.Layer; }
            var p = new Point3d(f.X, f.Y, 0);
            // The first letter is the vertical code and the second the horizontal one; null means
            // "BL", and a single letter is padded with L, so "T" becomes "TL".
            var just = (f.Just ?? "BL").ToUpperInvariant().PadRight(2, 'L');
            ad.Position = p;
            ad.HorizontalMode = just[1] == 'R' ? TextHorizontalMode.TextRight : just[1] == 'C' ? TextHorizontalMode.TextCenter : TextHorizontalMode.TextLeft;
            ad.VerticalMode = just[0] == 'T' ? TextVerticalMode.TextTop : just[0] == 'M' ? TextVerticalMode.TextVerticalMid : TextVerticalMode.TextBase;
            // Every justification except BL needs an alignment point; BL uses Position alone.
            bool aligned = just != "BL";
            if (aligned) ad.AlignmentPoint = p;
            def.AppendEntity(ad);
            tr.AddNewlyCreatedDBObject(ad, true);
            // AdjustAlignment runs after the append and needs this database as the working
            // database.
            if (aligned) using (new WorkingDbScope(db)) ad.AdjustAlignment(db);
            if (f.Multi)
            {
                ad.IsMTextAttributeDefinition = true;
                var mt = ad.MTextAttributeDefinition;
                mt.Location = p;
                mt.Width = f.MaxW;
                mt.TextHeight = f.H;
                // "TL" and any unknown code end in TopLeft.
                mt.Attachment = just switch
                {
                    "TC" => AttachmentPoint.TopCenter, "TR" => AttachmentPoint.TopRight, "ML" => AttachmentPoint.MiddleLeft,
                    "MC" => AttachmentPoint.MiddleCenter, "MR" => AttachmentPoint.MiddleRight, "BL" => AttachmentPoint.BottomLeft,
                    "BC" => AttachmentPoint.BottomCenter, "BR" => AttachmentPoint.BottomRight, _ => AttachmentPoint.TopLeft,
                };
                ad.MTextAttributeDefinition = mt;
                ad.UpdateMTextAttributeDefinition();
            }
        }
        return def.ObjectId;
    }

    /// <summary>图签文字样式：模板记下的字体；模板没有字体时用图里的当前样式。</summary>
    static ObjectId EnsureStyle(Database db, Transaction tr, FrameTemplate tpl, string name)
    {
        // With no font and no face, the current style is used and no record is made.
        if (tpl.StyleFont.Length == 0 && tpl.StyleFace.Length == 0) return db.Textstyle;
        var st = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        TextStyleTableRecord rec;
        // An existing style of this name is overwritten with the template's settings.
        if (st.Has(name)) rec = (TextStyleTableRecord)tr.GetObject(st[name], OpenMode.ForWrite);
        else
        {
            st.UpgradeOpen();
            rec = new TextStyleTableRecord { Name = name };
            st.Add(rec);
            tr.AddNewlyCreatedDBObject(rec, true);
        }
        rec.FileName = tpl.StyleFont;
        rec.BigFontFileName = tpl.StyleBigFont;
        // A face name sets a font by descriptor (not bold, not italic).
        if (tpl.StyleFace.Length > 0) rec.Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(tpl.StyleFace, false, false, 0, 0);
        rec.XScale = tpl.StyleWidth > 0 ? tpl.StyleWidth : 1;
        return rec.ObjectId;
    }

    /// <summary>INSUNITS 换成每单位多少毫米；无单位按 mm。</summary>
    public static double MmPerUnit(Database db) => db.Insunits switch
    {
        UnitsValue.Centimeters => 10, UnitsValue.Meters => 1000, UnitsValue.Inches => 25.4, UnitsValue.Feet => 304.8, _ => 1,
    };

    /// <summary>视口可用区，纸面 mm，图框左下角为原点。</summary>
    public static (double x0, double y0, double x1, double y1) Area(FrameTemplate t, double paperScale) =>
        ((t.VX0 - t.X0) * paperScale, (t.VY0 - t.Y0) * paperScale, (t.VX1 - t.X0) * paperScale, (t.VY1 - t.Y0) * paperScale);

    /// <summary>可用区里避开图框自带小框（出图章之类）的最大矩形。</summary>
    public static (double x0, double y0, double x1, double y1) Avoid(FrameTemplate t, double paperScale, (double x0, double y0, double x1, double y1) area)
    {
        // Keep-outs with fewer than four numbers are ignored; the rest are turned into paper mm,
        // and only boxes overlapping the area are kept.
        var boxes = t.Keepouts.Where(k => k.Length >= 4)
            .Select(k => (x0: (k[0] - t.X0) * paperScale, y0: (k[1] - t.Y0) * paperScale, x1: (k[2] - t.X0) * paperScale, y1: (k[3] - t.Y0) * paperScale))
            .Where(k => k.x0 < area.x1 && k.x1 > area.x0 && k.y0 < area.y1 && k.y1 > area.y0).ToList();
        if (boxes.Count == 0) return area;
        // Candidate edges are the box edges inside the area plus the area's own edges.
        var xs = boxes.SelectMany(k => new[] { k.x0, k.x1 }).Append(area.x0).Append(area.x1).Where(x => x >= area.x0 && x <= area.x1).Distinct().OrderBy(x => x).ToList();
        var ys = boxes.SelectMany(k => new[] { k.y0, k.y1 }).Append(area.y0).Append(area.y1).Where(y => y >= area.y0 && y <= area.y1).Distinct().OrderBy(y => y).ToList();
        // Starts as an empty rectangle, so any clear candidate beats it.
        var best = (x0: area.x0, y0: area.y0, x1: area.x0, y1: area.y0);
        // Tries every pair of x and y edges and keeps the largest rectangle that overlaps no box;
        // touching edges are allowed. E.g. area 400 × 280 with a box at 340–400 × 0–40: 400 × 240
        // (96000) beats 340 × 280 (95200).
        foreach (var x0 in xs) foreach (var x1 in xs.Where(x => x > x0))
        foreach (var y0 in ys) foreach (var y1 in ys.Where(y => y > y0))
            if ((x1 - x0) * (y1 - y0) > (best.x1 - best.x0) * (best.y1 - best.y0)
                && !boxes.Any(k => k.x0 < x1 && k.x1 > x0 && k.y0 < y1 && k.y1 > y0))
                best = (x0, y0, x1, y1);
        return best;
    }

    /// <summary>
    /// 编号规则：{n}/{n:000} = start + i·step，{i}/{i:00} = i+1，{total}/{total:00} = 总张数，
    /// {字段} = 这一行的字段值。
    /// </summary>
    public static string Number(string rule, int i, int total, int start, int step, SheetRow row) =>
        Regex.Replace(rule ?? "", @"\{([^{}:]+)(?::([^{}]*))?\}", m =>
        {
            // Text after the colon is the .NET number format; e.g. "A-{n:000}" with i = 2, start
            // 1, step 1 gives "A-003".
            string fmt = m.Groups[2].Success ? m.Groups[2].Value : "";
            return m.Groups[1].Value switch
            {
                "n" => (start + i * step).ToString(fmt, CultureInfo.InvariantCulture),
                "i" => (i + 1).ToString(fmt, CultureInfo.InvariantCulture),
                "total" => total.ToString(fmt, CultureInfo.InvariantCulture),
                var k => row.V(k),
            };
        });

    /// <summary>
    /// 改过的行写回图签属性；布局选项卡按列表顺序排；给了改名规则就按规则改布局名（去掉非法字符、
    /// 不重名）。返回写了几张图签。
    /// </summary>
    public static int Write(Document doc, List<SheetRow> rows, string renameRule, Action<string>? log)
    {
        var db = doc.Database;
        int n = 0;
        using (doc.LockDocument())
        {
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Only edited rows that have a title block are written.
                foreach (var r in rows.Where(r => r.Dirty && !r.TitleRef.IsNull))
                {
                    var br = (BlockReference)tr.GetObject(r.TitleRef, OpenMode.ForRead);
                    // Tags are upper-cased to compare with TagOf.
                    var byTag = new Dictionary<string, AttributeReference>();
                    foreach (ObjectId aid in br.AttributeCollection)
                        if (tr.GetObject(aid, OpenMode.ForRead) is AttributeReference ar) byTag[ar.Tag.ToUpperInvariant()] = ar;
                    foreach (var kv in r.Values)
                        if (byTag.TryGetValue(TagOf(kv.Key), out var ar) && (ar.IsMTextAttribute ? ar.MTextAttribute.Text : ar.TextString) != kv.Value)
                        { ar.UpgradeOpen(); SetAtt(db, ar, kv.Value); }
                    // Each such row is counted even if none of its attributes changed.
                    r.Dirty = false;
                    n++;
                }
                // The rows' layouts take the tab positions they hold now, in list order; other
                // layouts keep their places.
                var all = Entries((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
                    .Select(e => (Layout)tr.GetObject(e.Value, OpenMode.ForRead)).Where(l => !l.ModelType).OrderBy(l => l.TabOrder).ToList();
                var mine = rows.Select(r => r.LayoutId).ToList();
                var queue = new Queue<ObjectId>(mine);
                // E.g. tabs A, B, C, D with rows listed C, A: A's slot takes C, C's slot takes A,
                // giving C, B, A, D.
                var order = all.Select(l => mine.Contains(l.ObjectId) ? queue.Dequeue() : l.ObjectId).ToList();
                for (int k = 0; k < order.Count; k++)
                {
                    var lay = (Layout)tr.GetObject(order[k], OpenMode.ForRead);
                    // Tab numbers start at 1 because the model tab holds 0.
                    if (lay.TabOrder != k + 1) { lay.UpgradeOpen(); lay.TabOrder = k + 1; }
                }
                // Rows pick up the new tab numbers.
                foreach (var r in rows) r.Tab = ((Layout)tr.GetObject(r.LayoutId, OpenMode.ForRead)).TabOrder;
                tr.Commit();
            }
            // Renaming runs after the commit, through LayoutManager, on the working database.
            if (!string.IsNullOrWhiteSpace(renameRule))
                using (new WorkingDbScope(db))
                    for (int i = 0; i < rows.Count; i++)
                    {
                        var r = rows[i];
                        // With start 1 and step 1, {n} and {i} both give the row's position plus
                        // one.
                        var name = SafeLayoutName(Number(renameRule, i, rows.Count, 1, 1, r));
                        if (name.Length == 0 || name == r.Layout) continue;
                        // Passing the current name lets a layout take its own name again with
                        // different case.
                        name = UniqueLayoutName(db, name, r.Layout);
                        // A failed rename is logged and the loop goes on to the next row.
                        try { LayoutManager.Current.RenameLayout(r.Layout, name); log?.Invoke($"布局「{r.Layout}」改名为「{name}」"); r.Layout = name; }
                        catch (Exception ex) { log?.Invoke($"布局「{r.Layout}」改名失败：{ex.Message}"); }
                    }
        }
        return n;
    }

    /// <summary>name 已被别的布局用了就加 (2)、(3)…；self 是正在改名的布局自己。</summary>
    static string UniqueLayoutName(Database db, string name, string? self)
    {
        // An empty name falls back to a fixed default.
        if (name.Length == 0) name = "图纸";
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var dict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
        bool taken(string n) => dict.Contains(n) && !string.Equals(n, self, StringComparison.OrdinalIgnoreCase);
        var u = name;
        // E.g. if "A" is taken, "A (2)" is tried, then "A (3)".
        for (int k = 2; taken(u); k++) u = $"{name} ({k})";
        tr.Commit();
        return u;
    }

    /// <summary>
    /// 图纸目录：建（或重建）布局 layoutName，放图框和图签（图号 = tocNumber），
    /// 视口区里画一张 序号 / 图号 / 图名 的表。
    /// </summary>
    public static void Toc(Document doc, FrameTemplate tpl, List<SheetRow> rows, NewOpts o, string layoutName, string tocNumber, Action<string>? log)
    {
        var db = doc.Database;
        string? paper = o.Paper ?? tpl.Paper;
        double ps = tpl.PaperScale(paper);
        ObjectId layId;
        using (new WorkingDbScope(db))
        {
            var lm = LayoutManager.Current;
            // An existing contents layout is deleted and rebuilt; if it is current, Model is made
            // current first.
            if (lm.LayoutExists(layoutName))
            {
                if (string.Equals(lm.CurrentLayout, layoutName, StringComparison.OrdinalIgnoreCase)) lm.CurrentLayout = "Model";
                lm.DeleteLayout(layoutName);
            }
            layId = lm.CreateLayout(layoutName);
        }
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var lay = (Layout)tr.GetObject(layId, OpenMode.ForWrite);
            // The contents sheet's title is its layout name.
            var values = new Dictionary<string, string>(o.Defaults) { ["图号"] = tocNumber, ["图名"] = layoutName };
            var style = Stamp(db, tr, lay, tpl, paper, o.Plot, values, log);
            var space = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForWrite);
            Zones.EnsureLayer(db, tr, "GALRANO-出图辅助", 7, true);
            // Uses the plain usable area, so keep-out boxes are not avoided here.
            var (ax0, ay0, ax1, ay1) = Area(tpl, ps);
            // Rows are at most 8 mm and shrink to fit the header and rows into the height less 20
            // mm; text is 45% of a row, at least 1.5. E.g. 260 mm with 40 rows gives 240 / 41 ≈
            // 5.85 mm rows and 2.63 mm text.
            double rowH = Math.Min(8, (ay1 - ay0 - 20) / (rows.Count + 1)), th = Math.Max(1.5, rowH * 0.45);
            // The table is at most 240 mm wide, with 10 mm margins at the left and top.
            double tw = Math.Min(ax1 - ax0 - 20, 240), x0 = ax0 + 10, top = ay1 - 10;
            // Column edges at 0, 12%, 42% and 100% of the table width.
            double[] cols = { x0, x0 + tw * 0.12, x0 + tw * 0.42, x0 + tw };
            string[] heads = { "序号", "图号", "图名" };
            void line(double xa, double ya, double xb, double yb)
            {
                var l = new Line(new Point3d(xa, ya, 0), new Point3d(xb, yb, 0));
                l.SetDatabaseDefaults(db);
                l.Layer = "GALRANO-出图辅助";
                space.AppendEntity(l);
                tr.AddNewlyCreatedDBObject(l, true);
            }
            void text(string s, double x, double y)
            {
                var t = new DBText();
                t.SetDatabaseDefaults(db);
                t.TextString = s;
                t.Height = th;
                t.TextStyleId = style;
                t.Layer = "GALRANO-出图辅助";
                // Inset 0.6 text heights from the column edge, with the baseline half a text
                // height below the row's middle.
                t.Position = new Point3d(x + th * 0.6, y - rowH / 2 - th / 2, 0);
                space.AppendEntity(t);
                tr.AddNewlyCreatedDBObject(t, true);
            }
            // k = 0 is the header; k = 1 onward are the sheets, numbered from 1. Each pass draws
            // the line at that row's top.
            for (int k = 0; k <= rows.Count; k++)
            {
                double y = top - k * rowH;
                string[] cells = k == 0 ? heads : new[] { k.ToString(), rows[k - 1].V("图号"), rows[k - 1].V("图名") };
                for (int c = 0; c < 3; c++) text(cells[c], cols[c], y);
                line(cols[0], y, cols[3], y);
            }
            // The closing bottom line and the four vertical edges finish the grid.
            double bottom = top - (rows.Count + 1) * rowH;
            line(cols[0], bottom, cols[3], bottom);
            foreach (var x in cols) line(x, top, x, bottom);
            tr.Commit();
        }
        log?.Invoke($"图纸目录「{layoutName}」：{rows.Count} 张");
    }
}
