/*
 * Connects the open drawing to the wizard's steps: reading document facts, choosing a frame
 * template, building zones, planning sheets, preparing and generating output, and managing legend,
 * tidy-rule and scheme files. Zones come from the zone layer, from corners picked by the user,
 * from a grid, or from the whole drawing. Plan and Generate both build their options with Opts, so
 * the preview matches the output. Prepare and Generate both go through EnsureTarget, which saves
 * the copy once and caches its path in _target. Database edits run inside a document lock, and the
 * screen regen and PDF plotting run after it is released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Galrano.Acad.Sheets.Wizard;

/// <summary>把现有的实现接成向导界面要的样子。</summary>
internal sealed class Backend : IWizardBackend
{
    /// <summary>
    /// Every call works on this one document, and Db reads its database fresh each time.
    /// </summary>
    private readonly Document _doc;
    /// <summary>
    /// Null until EnsureTarget first runs. Nothing shown clears it, so later Prepare and Generate
    /// calls reuse the same output path.
    /// </summary>
    private string? _target;
    private Database Db => _doc.Database;

    /// <summary>
    /// Root for the settings files that export and import work with; ImportScheme refuses to write
    /// anywhere outside it.
    /// </summary>
    private static readonly string SettingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Gartafen", "AutoCAD");
    /// <summary>
    /// Paths relative to SettingsDir; backslashes become forward slashes inside the zip and are
    /// turned back on import.
    /// </summary>
    private static readonly string[] SchemeFiles = { @"settings\acad-sheets.txt", @"settings\legend.txt", @"settings\dwg-tidy.txt" };

    public Backend(Document doc) => _doc = doc;
    public string SettingsFolder => SettingsDir;

    public string DocName => Path.GetFileName(_doc.Name);
    public string DocPath => Saved ? Db.Filename : "（还没保存过）";
    /// <summary>
    /// A drawing counts as saved only with a non-empty name, an existing file, a .dwg extension and
    /// a file name not starting with "Drawing", so a default-named drawing is treated as unsaved
    /// even if that file exists.
    /// </summary>
    private bool Saved => !string.IsNullOrEmpty(Db.Filename) && File.Exists(Db.Filename) && Db.Filename.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase)
                          && !Path.GetFileName(Db.Filename).StartsWith("Drawing", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Converts bytes to MiB, e.g. 5,242,880 bytes gives 5.0; an unsaved drawing reports 0.
    /// </summary>
    public double FileMB => Saved ? new FileInfo(Db.Filename).Length / 1048576.0 : 0;

    public bool HasCadUnderlay
    {
        get
        {
            // Block names containing a pattern such as "_dwg-3-" mark an attached CAD underlay.
            var hit = new Regex(@"_(dwg|dxf|dgn)-\d+-", RegexOptions.IgnoreCase);
            // Read-only open-close transaction with no commit; the getter returns on the first
            // matching block that still has at least one reference.
            using (var tr = Db.TransactionManager.StartOpenCloseTransaction())
                foreach (ObjectId id in (BlockTable)tr.GetObject(Db.BlockTableId, OpenMode.ForRead))
                {
                    var b = (BlockTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    if (hit.IsMatch(b.Name) && b.GetBlockReferenceIds(true, false).Count > 0) return true;
                }
            return false;
        }
    }

    // ③ 图框与方案
    public Dictionary<string, string> LoadPrefs() => Plugin.LoadSettings();
    public void SavePrefs(Dictionary<string, string> p) => Plugin.SaveSettings(p);
    public List<string> Templates() => new(FrameTemplate.All().Select(t => t.Name));
    /// <summary>
    /// Exact-name lookup; the first match wins, and an unknown name throws a UserError that points
    /// the user back to the frame step.
    /// </summary>
    private FrameTemplate Tpl(string name) => FrameTemplate.All().FirstOrDefault(t => t.Name == name)
        ?? throw new UserError($"找不到图框「{name}」。请在「③ 图框与方案」里重新选，或点「学习新图框…」。");

    public string LearnTemplate(string dwg, string name, Action<string> log)
    {
        // Only AutoCAD runtime errors are turned into a UserError that shows their ErrorStatus;
        // any other exception passes through unchanged.
        try { return FrameLearner.Learn(dwg, name, log).Name; }
        catch (Autodesk.AutoCAD.Runtime.Exception e) { throw new UserError($"读不了这个图框文件（{e.ErrorStatus}）。可能是更高版本 AutoCAD 存的，或正被别人打开。另存一份再试。"); }
    }

    public string TemplateInfo(string name)
    {
        // Unlike Tpl, an unknown name gives an empty string rather than an error, and the usable
        // area is measured at the template's default paper scale.
        var t = FrameTemplate.All().FirstOrDefault(x => x.Name == name);
        if (t == null) return "";
        double ps = t.PaperScale();
        var (x1, y1, x2, y2) = Sheets.Area(t, ps);
        return $"{t.Fields.Count} 个图签格子（图名、图号、比例、设计…）；视口可用区 {x2 - x1:0} × {y2 - y1:0} mm（{t.Paper}）";
    }

    // ② 分区 + ④ 预览
    private static ZoneInfo ToZoneInfo(Zone z, string src) => new() { Name = z.Name, Source = src, Poly = z.Poly.Select(p => new[] { p.X, p.Y }).ToList() };
    /// <summary>
    /// Reverses ToZoneInfo's point conversion; the Source label is dropped.
    /// </summary>
    private static Zone ToZone(ZoneInfo z) => new() { Name = z.Name, Poly = z.Poly.Select(p => new Point2d(p[0], p[1])).ToList() };

    /// <summary>
    /// Each zone read from the plugin's zone layer is labelled with the source "图层".
    /// </summary>
    public List<ZoneInfo> ZonesFromLayer() => new(Zones.FromLayer(Db, Zones.Layer).Select(z => ToZoneInfo(z, "图层")));

    /// <summary>
    /// 逐块框选，是这张表里唯一一个"在等用户在绘图区动手"的地方；取点期间用 StartUserInteraction 让向导窗口暂时让开。
    /// </summary>
    public List<ZoneInfo> PickZones(IWin32Window owner)
    {
        var zones = new List<Zone>();
        Editor ed = _doc.Editor;

        // The wizard window stays out of the way until this scope is disposed, which covers every
        // prompt below.
        using (ed.StartUserInteraction(owner.Handle))
        {
            // 取点要在模型空间里做。
            using (_doc.LockDocument())
            {
                // Switching layouts changes document state, so it happens under a lock that is
                // released before the prompts start.
                if (LayoutManager.Current.CurrentLayout != "Model") LayoutManager.Current.CurrentLayout = "Model";
            }
            // Default names continue after the zones already on the layer, e.g. with 3 there and 1
            // picked, the next default is 分区5.
            int have = ZonesFromLayer().Count;

            while (true)
            {
                // AllowNone lets Enter return a non-OK status, which ends the loop normally.
                var a = ed.GetPoint(new PromptPointOptions($"\n第 {zones.Count + 1} 块：第一个角点（回车结束）") { AllowNone = true });
                if (a.Status != PromptStatus.OK) break;
                var b = ed.GetCorner(new PromptCornerOptions("\n对角点", a.Value));
                // Cancelling at the second corner discards only that half-finished zone; earlier
                // zones are kept.
                if (b.Status != PromptStatus.OK) break;
                var nm = ed.GetString(new PromptStringOptions($"\n名称（如 1号楼）<分区{have + zones.Count + 1}>") { AllowSpaces = true });
                // Only Cancel stops here; an empty answer falls back to the default name.
                if (nm.Status == PromptStatus.Cancel) break;
                string name = string.IsNullOrWhiteSpace(nm.StringResult) ? "分区" + (have + zones.Count + 1) : nm.StringResult.Trim();
                zones.Add(Zone.Rect(name, a.Value.X, a.Value.Y, b.Value.X, b.Value.Y));
            }
        }

        // Nothing is written when no zones were picked, and an empty list is returned.
        if (zones.Count > 0) using (_doc.LockDocument()) Zones.Save(Db, zones);
        return new List<ZoneInfo>(zones.Select(z => ToZoneInfo(z, "框选")));
    }

    public List<ZoneInfo> GridZones(WizardSettings s)
    {
        // The usable area is the template area reduced by Avoid at the chosen paper's scale.
        var t = Tpl(s.Template);
        double ps = t.PaperScale(s.Paper);
        var (x1, y1, x2, y2) = Sheets.Avoid(t, ps, Sheets.Area(t, ps));
        // Modes other than "fixed" assume 1:500 to size the grid.
        int scale = s.ScaleMode == "fixed" ? s.FixedScale : 500;
        double mp = Sheets.MmPerUnit(Db);
        // 124 paper mm of width is reserved when a legend or index is wanted.
        double w = (s.Legend || s.Index) ? 124 : 0;                                     // 按前面的选择给说明栏让宽度
        var e = Plugin.ModelExtents(Db);
        // Paper mm become drawing units through scale divided by mm per unit, e.g. an area 800 mm
        // wide minus 124, at 1:500 and 1 mm per unit, gives cells 338,000 units wide; the last
        // argument, 20 paper mm, becomes 10,000 units.
        return new List<ZoneInfo>(
            Zones.Grid(Db, e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y, (x2 - x1 - w) * scale / mp, (y2 - y1) * scale / mp, 20.0 * scale / mp).Select(z => ToZoneInfo(z, "网格")));
    }

    public List<ZoneInfo> WholeDrawing()
    {
        var e = Plugin.ModelExtents(Db);                                              // 与 GridZones 同源
        // Uses the same model extents as GridZones, so a single zone covers everything.
        return new List<ZoneInfo> { ZoneInfo.Rect("总图", e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y, "整张图") };
    }
    /// <summary>
    /// The order is min X, min Y, max X, max Y.
    /// </summary>
    public double[] Extents() { var e = Plugin.ModelExtents(Db); return new[] { e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y }; }

    /// <summary>给④预览和⑤出图共用的那一份「出图参数」。</summary>
    private ZoneOpts Opts(WizardSettings s) => new()
    {
        BaseTitle = s.BaseTitle,
        PerZoneScale = s.ScaleMode == "each",
        Scale = s.ScaleMode == "fixed" ? s.FixedScale : 0,
        MinFill = s.Split ? s.MinFill : 0,
        Legend = s.Legend,
        Index = s.Index,
        MatchLabels = s.Match,
    };

    public List<SheetPlan> Plan(List<ZoneInfo> zones, WizardSettings s, Action<string>? log)
    {
        // Fails before any work when no zones exist.
        if (zones.Count == 0) throw new UserError("还没有分区。");
        var t = Tpl(s.Template);
        // The options come from Opts: "each" turns on per-zone scale, a fixed scale otherwise
        // becomes 0, and MinFill is 0 when splitting is off.
        var planned = Zones.Plan(Db, t, zones.ConvertAll(ToZone), Opts(s), s.Paper, log);
        // A null SplitOf becomes an empty string for the wizard.
        return new List<SheetPlan>(planned.Select(p => new SheetPlan
        {
            Zone = p.Zone.Name, Scale = p.Scale, Fill = p.Fill, SplitOf = p.SplitOf ?? "", Poly = p.Zone.Poly.Select(q => new[] { q.X, q.Y }).ToList()
        }));
    }

    // ⑤ 出图（原图不动：另存为 _出图.dwg）
    private string EnsureTarget(System.Text.StringBuilder sb)
    {
        // Once a target is chosen, later steps write to the same copy without saving again.
        if (_target != null) return _target;                                          // 前面几步（瘦身、美化）已经选定了
        if (!Saved) throw new UserError("这张图还没保存过。先保存一下（Ctrl+S），出图结果会放在它旁边。");
        string orig = Db.Filename;
        // A file already ending in _出图 is its own target; otherwise plan.dwg gets a sibling target
        // plan_出图.dwg.
        _target = Path.GetFileNameWithoutExtension(orig).EndsWith("_出图") ? orig : Path.Combine(Path.GetDirectoryName(orig)!, Path.GetFileNameWithoutExtension(orig) + "_出图.dwg");
        // The copy is saved only when the target differs from the current file, and the log gets a
        // line saying the original was left untouched.
        if (!string.Equals(_target, orig, StringComparison.OrdinalIgnoreCase))
        { using (_doc.LockDocument()) Db.SaveAs(_target, DwgVersion.Current); sb?.AppendLine($"原图不动，另存为：{_target}"); }
        return _target;
    }

    /// <summary>
    /// The target is fixed before any editing, so both slimming and tidying write their results to
    /// the copy.
    /// </summary>
    public string Prepare(WizardSettings s, Action<int, string>? progress)
    {
        var log = new System.Text.StringBuilder();
        string target = EnsureTarget(log);
        using (_doc.LockDocument())
        {
            if (s.Slim)
            {
                progress?.Invoke(0, "瘦身…");
                // Fixed slimming options are used, and the target path is passed in so the slimmer
                // saves to the copy.
                Galrano.DwgSlim.Slim.Process(Db, new Dictionary<string, string>
                {
                    ["nocad"] = "1",
                    ["wells"] = "1",
                    ["join"] = "1",
                    ["dedupe"] = "1",
                    ["minsize"] = "50", ["tol"] = "0.5",
                }, target, m => progress?.Invoke(0, m));
                log.AppendLine("瘦身完成");
            }
            if (s.Tidy)
            {
                progress?.Invoke(0, "出图美化…");
                Galrano.Acad.Tidy.Tidy.Run(Db, Galrano.Acad.Tidy.TidyOptions.Load(), m => progress?.Invoke(0, m));
                log.AppendLine("出图美化完成");
                // Tidying does not save by itself, so the result is written to the target here
                // while still locked; as in Generate, when the target is the database's own file
                // the overload with backup renaming saves there.
                if (string.Equals(Db.Filename, target, StringComparison.OrdinalIgnoreCase)) Db.SaveAs(target, true, DwgVersion.Current, Db.SecurityParameters);   // 明确存一次
                else Db.SaveAs(target, DwgVersion.Current);
            }
        }
        // 刷新屏幕放在解锁之后
        try { _doc.Editor.Regen(); } catch { }
        // The log may be empty when neither step ran and no copy was made.
        return log.ToString().TrimEnd();
    }

    public string Generate(List<SheetPlan> plans, List<ZoneInfo> zones, WizardSettings s, Action<int, string>? progress, Func<bool>? cancel)
    {
        // Counts the enabled sheets plus one final step for the PDF.
        int total() => plans.Count(p => p.On) + 1;                                  // 最后一步：PDF
        FrameTemplate t = Tpl(s.Template);

        var o = Opts(s);
        // The NameRule builds each layout name from the number and title fields.
        var no = new Sheets.NewOpts { Paper = s.Paper, NameRule = "{图号} {图名}" };
        var cfg = Plugin.LoadSettings();                                              // 打印设备/笔型表从设置里取
        // The plot device comes from settings, and the pen table falls back to acad.ctb when none
        // is set.
        no.Plot.Device = cfg.TryGetValue("device", out var dev) ? dev : no.Plot.Device;
        no.Plot.Ctb = cfg.TryGetValue("ctb", out var ctb) ? ctb : "acad.ctb";
        // 本工程的常用值做成图框的"默认值"，只用在本次新建的图纸。
        foreach (FieldDef f in t.Fields.Where(f => f.Global))
            if (cfg.TryGetValue("g." + f.Key, out string? dv) && dv.Length > 0) no.Defaults[f.Key] = dv;

        // Collects every helper message; only those matching the filter at the end reach the
        // returned log.
        var msgs = new List<string>();
        var log = new System.Text.StringBuilder();
        string target = EnsureTarget(log);

        using (_doc.LockDocument())
        {
            // Progress index i+1 keeps 0 for setup messages, and the sheet number is added only
            // while i is within the enabled sheets.
            void step(int i, string m) => progress?.Invoke(i + 1, i < plans.Count(q => q.On) ? $"第 {i+1} 张：{m}" : m);

            // "更新"模式：先删掉上次生成的（带标记的）布局再重建，用户自己加的布局一概不碰。
            var lm = LayoutManager.Current;
            // Switches to Model before the tagged layouts are deleted.
            lm.CurrentLayout = "Model";
            // Only layouts tagged by earlier runs are removed; a layout that fails to delete is
            // kept and the run carries on.
            var stale = Sheets.TaggedLayouts(Db).Keys.ToList();
            foreach (string name in stale)
                try { lm.DeleteLayout(name); } catch { /* 删不掉的就先留着 */ }
            if (stale.Count > 0) progress?.Invoke(0, $"更新：删掉上次生成的 {stale.Count} 张，重新生成");

            // Rebuilds the planner's records from the wizard rows, carrying over edited titles,
            // numbers and the On flag.
            var planned = new List<Zones.Planned>();
            foreach (SheetPlan p in plans)
            {
                planned.Add(new Zones.Planned { Zone = new Zone { Name = p.Zone, Poly = p.Poly.Select(q => new Point2d(q[0], q[1])).ToList() }, Scale = p.Scale, Fill = p.Fill, SplitOf = p.SplitOf, Title = p.Title, Number = p.Number, On = p.On });
            }
            var names = Zones.CreateFromPlan(_doc, t, planned, o, no,
                msgs.Add, step, cancel);
            log.AppendLine($"生成 {names.Count} 张图纸");

            // 按当前张数把张号刷成 NN OF NN。
            var rows = Sheets.Read(Db, FrameTemplate.All()).Where(r => !r.TitleRef.IsNull && names.Contains(r.Layout)).ToList();
            // Sheets are numbered in read order among the layouts just created, e.g. three rows
            // give "01 OF 03" to "03 OF 03"; nothing is set if the template has no 张号 field.
            for (int i = 0; i < rows.Count; i++)
                if (t.Fields.Any(f => f.Key == "张号"))
                { rows[i].Values["张号"] = $"{i + 1:00} OF {rows.Count:00}"; rows[i].Dirty = true; }
            // Title blocks are written only when at least one row was changed.
            if (rows.Any(r => r.Dirty)) Sheets.Write(_doc, rows, "", msgs.Add);
            // The contents number pattern is the prefix plus at least one zero, e.g. "A-" with 3
            // digits gives "A-000". The page is tagged so the next run deletes it with the other
            // stale layouts.
            if (s.Toc && names.Count > 0 && (cancel == null || !cancel()))
            { progress?.Invoke(names.Count + 1, "图纸目录"); Sheets.Toc(_doc, t, rows, no, "图纸目录", s.NumPrefix + new string('0', Math.Max(1, s.NumDigits)), msgs.Add); Sheets.TagLayout(Db, "图纸目录", "#目录"); }
        }

        // 存盘 + 出 PDF（在解锁之后）
        try
        {
            // When the target is already the current file, the overload with backup renaming is
            // used; otherwise a plain SaveAs runs. Any failure only adds a log line telling the
            // user to save by hand.
            using (_doc.LockDocument())
            {
                // 目标就是当前文件时，用带备份改名的那个重载
                if (string.Equals(Db.Filename, target, StringComparison.OrdinalIgnoreCase)) Db.SaveAs(target, true, DwgVersion.Current, Db.SecurityParameters);
                else Db.SaveAs(target, DwgVersion.Current);
            }
            log.AppendLine($"图纸：{target}");
        }
        catch { log.AppendLine($"图纸没能自动保存（文件可能被占用），请用「另存为」存成：{target}"); }

        // A cancel request skips the PDF after the sheets are built.
        if (s.Pdf && (cancel == null || !cancel()))
        {
            progress?.Invoke(total(), "打印 PDF…");
            // Without an explicit path, plan_出图.dwg gives plan_图集.pdf beside it; Replace removes
            // every "_出图" in the name.
            string pdf = !string.IsNullOrEmpty(s.PdfPath) ? s.PdfPath : Path.Combine(Path.GetDirectoryName(target)!, Path.GetFileNameWithoutExtension(target).Replace("_出图", "") + "_图集.pdf");
            var tagged = Sheets.TaggedLayouts(Db);
            // Every tagged layout with a readable title block is plotted, including the contents
            // page.
            var pr = Sheets.Read(Db, FrameTemplate.All()).Where(r => tagged.ContainsKey(r.Layout)).ToList();
            // A plotting failure is written to the log instead of being thrown, so the sheets that
            // were saved are still reported.
            try { string done = Sheets.PlotPdf(_doc, pr, pdf, null, msgs.Add); log.AppendLine(done.Replace("PDF 已生成", "PDF")); }
            catch (System.Exception e) { log.AppendLine($"PDF 没打出来：{e.Message}（可能 PDF 正在别的软件里打开着，关掉再点一次「生成」）"); }
        }

        // Only messages about sheets that didn't fit, were split or failed, and a cancel, are
        // passed on to the user.
        foreach (string l in msgs.Where(x => x.Contains("放不下") || x.Contains("拆成") || x.Contains("失败") || x.Contains("已取消"))) log.AppendLine(l);
        return log.ToString().TrimEnd();
    }

    /// <summary>
    /// Opens the file with its associated program and ignores any failure.
    /// </summary>
    public void Open(string path) { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); } catch { } }

    // 图例：legend.txt 现读现写
    public List<LegendRow> LegendRows()
    {
        var e = Plugin.ModelExtents(Db);
        // Extents are padded by one unit on every side so that entities on the boundary are still
        // counted.
        var zs = Zone.Rect("_all", e.MinPoint.X - 1, e.MinPoint.Y - 1, e.MaxPoint.X + 1, e.MaxPoint.Y + 1);
        // Entity counts per layer for the single zone, looked up by its name.
        var cnt = Zones.LayersIn(Db, new List<Zone> { zs })["_all"];
        var rules = LegendLib.Load();
        var rows = new List<LegendRow>();
        using (var tr = Db.TransactionManager.StartOpenCloseTransaction())
        {
            var lt = (LayerTable)tr.GetObject(Db.LayerTableId, OpenMode.ForRead);
            foreach (var kv in cnt.OrderByDescending(k => k.Value))
            {
                // Skips counted layers missing from the layer table and layers with the plugin's
                // own prefix.
                if (!lt.Has(kv.Key) || kv.Key.StartsWith("GALRANO-")) continue;          // 自己插件产生的层不进图例
                var ltr = (LayerTableRecord)tr.GetObject(lt[kv.Key], OpenMode.ForRead);
                // A name of "-" from the rules means hidden: the row gets an empty name and Show
                // is false.
                string n = LegendLib.NameOf(kv.Key, ltr.Description, rules);
                var c = ltr.Color.ColorValue;
                // Packs the layer colour as 0xRRGGBB, e.g. R 255, G 128, B 0 gives 0xFF8000.
                rows.Add(new LegendRow { Layer = kv.Key, Count = kv.Value, Name = n == "-" ? "" : n, Show = n != "-", Rgb = (c.R << 16) | (c.G << 8) | c.B });
            }
            tr.Commit();
        }
        return rows;
    }

    /// <summary>
    /// Only layer, name and show flag are stored; counts and colours are worked out again on each
    /// read.
    /// </summary>
    public void SaveLegend(List<LegendRow> rows) => LegendLib.SaveRows(rows.Select(r => (r.Layer, r.Name, r.Show)));

    // ── 出图美化规则表
    private static TidyConfig ToCfg(Galrano.Acad.Tidy.TidyOptions o) => new()
    {
        Fonts = o.Fonts, Linetypes = o.Linetypes, Duplicates = o.Duplicates, DarkenPale = o.DarkenPale,
        ByLayer = o.ByLayer, MaskMText = o.MaskMText, KeepText = o.KeepText, Purge = o.Purge,
        ShxFont = o.ShxFont, BigFont = o.BigFont,
        Rules = new List<TidyRule>(o.Rules.Select(r => new TidyRule
        {
            Pattern = r.Raw, Color = r.Color ?? "", Lw = r.Lw >= 0 ? r.Lw.ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
            Linetype = r.Linetype ?? "", Plot = r.Plot < 0 ? "" : r.Plot.ToString()
        })),
    };
    /// <summary>
    /// In the conversion, a negative Lw or Plot becomes an empty string, and Lw is written with
    /// invariant culture so it always uses a decimal point.
    /// </summary>
    public TidyConfig LoadTidy() => ToCfg(Galrano.Acad.Tidy.TidyOptions.Load());
    /// <summary>
    /// Parses the built-in default text without reading or changing the saved file.
    /// </summary>
    public TidyConfig DefaultTidy() => ToCfg(Galrano.Acad.Tidy.TidyOptions.Parse(Galrano.Acad.Tidy.TidyOptions.DefaultText));
    /// <summary>
    /// Rewrites the whole rules file as key=value lines, with flags written as 1 or 0.
    /// </summary>
    public void SaveTidy(TidyConfig c)
    {
        var sb = new System.Text.StringBuilder();
        void B(string k, bool v) => sb.AppendLine(k + "=" + (v ? "1" : "0"));
        sb.AppendLine("# eldaria · 出图美化 规则表（在「设置 → 出图美化规则」里改最方便）");
        B("fonts", c.Fonts);
        sb.AppendLine("shx=" + c.ShxFont); sb.AppendLine("bigfont=" + c.BigFont);
        B("linetypes", c.Linetypes);
        // Dash limits are always written as 6 and 18, because the config carries no values for
        // them.
        sb.AppendLine("dashmin=6"); sb.AppendLine("dashmax=18");
        B("duplicates", c.Duplicates);
        B("darkenpale", c.DarkenPale); B("bylayer", c.ByLayer); B("maskmtext", c.MaskMText); B("keeptext", c.KeepText);
        B("purge", c.Purge);
        // One pipe-separated line per rule, e.g. pattern WALL*, colour 7, width 0.3 gives
        // "layer=WALL*|7|0.3||".
        foreach (var r in c.Rules) sb.AppendLine($"layer={r.Pattern}|{r.Color}|{r.Lw}|{r.Linetype}|{r.Plot}");
        Directory.CreateDirectory(Path.GetDirectoryName(Galrano.Acad.Tidy.TidyOptions.File)!);
        // Written as UTF-8 with a byte-order mark.
        File.WriteAllText(Galrano.Acad.Tidy.TidyOptions.File, sb.ToString(), new System.Text.UTF8Encoding(true));
    }

    // 方案导出/导入（一个 zip，装设置文件和图框）
    public string ExportScheme(string zipPath, string template)
    {
        // Create mode can't open an existing file, so an old zip at that path is deleted first.
        if (File.Exists(zipPath)) File.Delete(zipPath);
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
        // Settings files that don't exist are left out.
        foreach (string f in SchemeFiles) { string p = Path.Combine(SettingsDir, f); if (File.Exists(p)) zip.CreateEntryFromFile(p, f.Replace('\\', '/')); }
        if (!string.IsNullOrEmpty(template))
        {
            string root = Path.Combine(FrameTemplate.Root, FrameTemplate.SafeName(template));
            // Only the template folder's top-level files are added, under sheet-frames/<safe
            // name>/.
            if (Directory.Exists(root)) foreach (string p in Directory.GetFiles(root)) zip.CreateEntryFromFile(p, "sheet-frames/" + FrameTemplate.SafeName(template) + "/" + Path.GetFileName(p));
        }
        return $"已导出方案：{zipPath}";
    }
    public string ImportScheme(string zipPath)
    {
        int n = 0;
        using (var zip = ZipFile.OpenRead(zipPath))
            foreach (var e in zip.Entries)
            {
                // Skips folder entries and any name containing "..".
                if (e.FullName.EndsWith("/") || e.FullName.Contains("..")) continue;
                string dest = Path.Combine(SettingsDir, e.FullName.Replace('/', '\\'));
                // Entries that would resolve outside the settings folder are skipped.
                if (!dest.StartsWith(SettingsDir, StringComparison.OrdinalIgnoreCase)) continue;   // 只许落在设置文件夹里
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Each import overwrites the previous backup, so only the state before the latest
                // import is kept.
                if (File.Exists(dest)) File.Copy(dest, dest + ".导入前备份", true);               // 原来的设置留个备份，万一要退回去
                // The count includes only files that were actually extracted.
                e.ExtractToFile(dest, true); n++;
            }
        return $"已导入方案（{n} 个文件；原来的设置备份成 *.导入前备份）";
    }
}
