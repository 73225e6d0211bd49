/*
 * Routes the sheet-set command either to a window or to a parameter-driven batch run, and provides
 * the shared logging, settings storage and model-extent helpers that both paths use. Execute picks
 * the path from the argument dictionary. Headless then walks a fixed sequence of optional stages
 * keyed by argument names, sending every message both to a returned text buffer and to the log
 * file. Several stages end the run early unless keys for later stages are also present, so the
 * order of the blocks decides which argument combinations run together. The sheet-creation block
 * runs inside a document lock, and PDF plotting runs after that lock is released.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Galrano.Acad.Sheets
{
    /// <summary>图集管理：向导、图纸表格与无界面批量出图。</summary>
    public class Plugin
    {
        /// <summary>
        /// Lives under the roaming application-data folder; LoadSettings and SaveSettings both use
        /// this path, and SaveSettings creates the folder when it is missing.
        /// </summary>
        internal static readonly string SettingsFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Gartafen", "AutoCAD", "settings", "acad-sheets.txt");
        /// <summary>
        /// Log creates this folder on every write, so deleting it between runs does no harm.
        /// </summary>
        internal static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Gartafen", "AutoCAD", "logs", "acad-sheets.log");

        /// <summary>日志：总是写（向导没启动就什么都看不见了）。GALRANO_TRACE=1 才是细节。</summary>
        internal static void Log(string s)
        {
            // Failures while creating the folder or appending are swallowed, so Log never throws
            // and is safe to call from catch blocks. The timestamp has month, day and time but no
            // year.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                File.AppendAllText(LogFile, $"{DateTime.Now:MM-dd HH:mm:ss} {s}\n");
            }
            catch { /* 日志写失败不能影响出图 */ }
        }
        internal static void Trace(string s)
        {
            // Only the exact value "1" turns on detail lines; they go through Log with a leading
            // dot, into the same file.
            if (Environment.GetEnvironmentVariable("GALRANO_TRACE") == "1") Log("· " + s);
        }

        internal static Dictionary<string, string> LoadSettings()
        {
            // Stays empty when the file is absent or unreadable, so callers always get a usable
            // map and fall back to their own defaults.
            var d = new Dictionary<string, string>();
            try
            {
                if (File.Exists(SettingsFile))
                    foreach (var line in File.ReadAllLines(SettingsFile, Encoding.UTF8))
                    {
                        // Splits at the first '=', so keys cannot contain '=' but values can.
                        // Lines with no '=', or with '=' first, are skipped, and a repeated key
                        // keeps its last value. A backslash-n in a value becomes a line break and
                        // a doubled backslash one backslash, the reverse of the escaping in
                        // SaveSettings, read left to right so C:\\new stays C:\new.
                        int i = line.IndexOf('=');
                        if (i > 0) d[line.Substring(0, i)] = System.Text.RegularExpressions.Regex.Replace(line.Substring(i + 1), @"\\([\\n])", m => m.Groups[1].Value == "n" ? "\n" : "\\");
                    }
            }
            catch { /* 设置文件坏了照常用默认值 */ }
            return d;
        }
        internal static void SaveSettings(Dictionary<string, string> d)
        {
            try
            {
                // Each value loses its carriage returns and has its backslashes doubled and its line
                // feeds escaped, so every entry stays on one line. A null value is written as
                // empty. Example: "a\r\nb" is stored as a, backslash-n, b, and loads back as a line
                // break between a and b.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);
                // utf-8 带 BOM。
                File.WriteAllLines(SettingsFile,
                    d.Select(kv => kv.Key + "=" + (kv.Value ?? "").Replace("\r", "").Replace("\\", "\\\\").Replace("\n", "\\n")).ToList(),
                    new UTF8Encoding(true));
            }
            catch { /* 存不下就下次重填 */ }
        }

        /// <summary>
        /// 模型空间图形的包络——规划号图的范围用。
        /// 用模型空间实体而不是整个 Extents，分区层上的图形不算。
        /// </summary>
        internal static Extents3d ModelExtents(Database db)
        {
            // any tracks whether ext holds a real box. The first bounds are assigned rather than
            // added, so the default starting value never joins the union. When no entity
            // qualifies, the default-constructed Extents3d is returned unchanged.
            var ext = new Extents3d();
            bool any = false;
            using (var tr = db.TransactionManager.StartOpenCloseTransaction())
            {
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                // The layer test is an exact string match. Entities whose Bounds is null, such as
                // ones without geometry extents, are skipped.
                foreach (ObjectId id in ms)
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity e && e.Layer != Zones.Layer
                        && e.Bounds is { } b)
                    { if (!any) { ext = b; any = true; } else ext.AddExtents(b); }
                tr.Commit();
            }
            return ext;
        }

        /// <summary>
        /// THLRUN 入口。ui=list → 图纸表格；
        /// 带参数（ui 之外）→ 无界面按参数跑一遍；其余 → 向导。
        /// </summary>
        public string Execute(Document doc, IDictionary<string, string>? args)
        {
            // Nothing can run without a document, so a message is returned instead of throwing.
            if (doc == null) return "图集管理：请先打开一张图纸。";
            try
            {
                // ui=list takes priority over every other argument and opens only the table.
                if (args != null && args.TryGetValue("ui", out var u) && u == "list")
                {
                    using (var f = new SheetForm(doc)) Ui.Show(f, "acad-sheets");
                    return null!;
                }
                // Any argument set without a ui key goes to batch mode. A ui key with any value
                // other than list falls through to the wizard, even when other arguments are
                // present.
                if (args != null && args.Count > 0 && !args.ContainsKey("ui"))
                    return Headless(doc, args);
                // With no window available and no parameters, there is nothing to run, so the user
                // is told that parameters are required.
                if (Ui.IsConsole)
                    return "一键出图：无界面运行时需要参数（THLRUN acad-sheets?...）。";

                // 向导 → 分析/准备/出图（同一个 Backend）。
                // 「当前列表」：窗口透传成父窗口，给模态表格用。
                using (var w = new Wizard.WizardForm(new Wizard.Backend(doc)))
                {
                    // The wizard's list button builds a new SheetForm each time. It is shown
                    // modally with the window passed in as its owner and disposed when it closes.
                    w.OpenList = owner =>
                    {
                        using var sf = new SheetForm(doc);
                        Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(owner, sf, false);
                    };
                    // GALRANO_SNAP_DIR：真实 CAD 里跑一遍向导后把四页截下来。
                    // 不设这个环境变量就完全不碰磁盘。
                    var snap = Environment.GetEnvironmentVariable("GALRANO_SNAP_DIR");
                    // The snapshot handler is attached only when the variable is set, and it runs
                    // once the wizard is first shown. Any failure is logged and does not stop the
                    // wizard.
                    if (!string.IsNullOrEmpty(snap))
                        w.Shown += (_, _) =>
                        {
                            try
                            {
                                Directory.CreateDirectory(snap);
                                // Pages 0 to 3 are opened in order and each is saved as a PNG
                                // numbered from 1.
                                for (int k = 0; k < 4; k++)
                                {
                                    w.GoTo(k);
                                    w.Snap(Path.Combine(snap, $"v3_acad_向导{k + 1}.png"));
                                }
                                // 设置弹窗：按页截。
                                using var s = new Wizard.SettingsForm(new Wizard.Backend(doc),
                                    FrameTemplate.All().FirstOrDefault()?.Name ?? "");
                                // The settings form is shown non-modally over the wizard so its
                                // three tabs can be switched and captured; then it is closed. It
                                // has its own Backend and the first template name, or an empty
                                // name.
                                s.Show(w);
                                for (int k = 0; k < 3; k++)
                                {
                                    s.ShowTab(k);
                                    s.Snap(Path.Combine(snap, $"v3_acad_设置{k + 1}.png"));
                                }
                                s.Close();
                            }
                            catch (Exception ex) { Log("向导截图失败 " + ex); }
                        };
                    Ui.Show(w, "wizard");
                }
                // After a window run there is no command-line text, so null is returned.
                return null!;
            }
            catch (Exception ex)
            {
                // Exceptions from both the window path and the batch path end here.
                Log("出错 " + ex);
                // 最后一道防线：哪怕弹窗都没起来，用户也会看到这行。
                return "图集管理出错：" + ex.Message;
            }
        }

        /// <summary>命令行参数版：截图 / 批量出图。</summary>
        private static string Headless(Document doc, IDictionary<string, string> a)
        {
            // log appends each message to sb, which becomes the returned text, and also writes it
            // to the log file.
            var sb = new StringBuilder();
            Action<string> log = s => { sb.AppendLine(s); Log(s); };
            var settings = LoadSettings();

            // tpl stays null until the learn step or the template lookup inside the locked block
            // sets it.
            FrameTemplate? tpl = null;
            // 一键出图：规划 +（可选）铺设 + 生成，无交互；向导按钮和此处走同一个 Backend。
            if (Args.B(a, "wizard"))
            {
                var w = new Wizard.Backend(doc);
                var s = new Wizard.WizardSettings
                {
                    Template = Args.S(a, "tpl", FrameTemplate.All().FirstOrDefault()?.Name ?? ""),
                    Slim = Args.B(a, "slim"), Tidy = Args.B(a, "tidy", true),
                    NumPrefix = Args.S(a, "prefix", "TEST-"), Pdf = Args.B(a, "pdf", true),
                    Toc = true
                };
                // 先把指定的分区盒画到 GALRANO-分区（就地），模拟设计院画好分区。
                if (a.TryGetValue("zones", out var zreg))
                    using (doc.LockDocument())
                        Zones.Save(doc.Database, Zones.Parse(zreg));
                // Zones are read back from the layer after the optional save above, so zones
                // passed as arguments and zones already drawn go through the same path.
                var zones = w.ZonesFromLayer();
                log($"读到分区 {zones.Count} 块：{string.Join("、", zones.Select(z => z.Name))}");
                // 铺设：同一份逻辑
                if (s.Slim || s.Tidy)
                {
                    // Preparation runs only when Slim or Tidy is on and noprep is absent. The
                    // progress index is ignored and only the message is logged.
                    if (!Args.B(a, "noprep"))
                        log(w.Prepare(s, (i, m) => log("  " + m)));
                }
                // Plan decides which sheets exist. The loop after it overwrites each number by
                // position and each title from its zone, so three planned sheets get s.Number(0)
                // to s.Number(2).
                var plan = w.Plan(zones, s, log);
                // 编号按本次实际分区数取。
                for (int k = 0; k < plan.Count; k++)
                { plan[k].Number = s.Number(k); plan[k].Title = s.Title(plan[k].Zone); }
                log($"预览 {plan.Count} 张：" + string.Join("，",
                    plan.Select(p => $"{p.Zone} 1:{p.Scale} {p.Fill:P0}")));
                // The cancel callback always returns false, so a batch run never stops partway.
                log(w.Generate(plan, zones, s, (i, m) => log("  " + m), () => false));
                // 生成后再读一遍布局核对。
                log("布局：" + string.Join("、", Sheets.TaggedLayouts(doc.Database).Keys));
                return "一键出图（测试）：\n" + sb.ToString().TrimEnd();
            }
            if (a.TryGetValue("sysformsnap", out var snapPng))
            {
                // 把表单渲染成图。
                // 设置值用 | 分段传进来。
                var baseName = Path.GetFileNameWithoutExtension(doc.Name);
                // snapst entries are key=value pairs split by '|'. In keys, {f} becomes the
                // drawing's file name without extension: for B2.dwg, "{f}.out=x" sets
                // settings["B2.out"] to "x". Entries without '=', or starting with it, are
                // ignored. These changes are never saved.
                foreach (var kv in Args.S(a, "snapst", "").Split('|'))
                {
                    int i = kv.IndexOf('=');
                    if (i > 0) settings[kv[..i].Replace("{f}", baseName)] = kv[(i + 1)..];
                }
                using (var f = new SysPackForm(doc, settings))
                {
                    // 离屏显示（负坐标，不进任务栏）。
                    f.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                    // Placed far off-screen, almost transparent and kept out of the taskbar, so it
                    // can be drawn without flashing on the user's display.
                    f.Location = new System.Drawing.Point(-6000, 0);
                    f.ShowInTaskbar = false;
                    f.Opacity = 0.01;
                    f.Show();
                    // DoEvents lets the form process pending layout and paint messages before
                    // capture. Opacity goes back to 1 so the bitmap is not drawn faint.
                    System.Windows.Forms.Application.DoEvents();
                    f.Opacity = 1;
                    using (var bmp = new System.Drawing.Bitmap(f.Width, f.Height))
                    {
                        f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, f.Width, f.Height));
                        bmp.Save(snapPng);
                    }
                }
                return "表单截图：" + snapPng;
            }
            if (Args.B(a, "syspack"))
            {
                // Scale is truncated to int. The default date is today in day-abbreviated
                // month-four-digit year form, using the invariant culture so month names are
                // always English.
                var opts = new SysOpts
                {
                    SysDwg = Args.S(a, "sys", ""), LegendDwg = Args.S(a, "legend", ""),
                    Scale = (int)Args.D(a, "scale", 400),
                    Moves = Args.S(a, "move", ""), SubNo = Args.S(a, "subno", ""),
                    // 片区名默认留空。
                    ListTitle = Args.S(a, "ptitle", ""), Trade = Args.S(a, "trade", ""),
                    RevNo = Args.S(a, "revno", ""),
                    Date = Args.S(a, "date", DateTime.Today.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)),
                    Desc = Args.S(a, "desc", "RE-ISSUED FOR APPROVAL"),
                    By = Args.S(a, "by", ""),
                    ListTpl = Args.S(a, "listtpl", ""), FormPdf = Args.S(a, "form", ""),
                    OutPdf = Args.S(a, "out", ""), HistCsv = Args.S(a, "hist", ""),
                    DoPackage = Args.B(a, "package", true), DoScale = Args.B(a, "doscale", true),
                    Tidy = Args.B(a, "tidy", true)
                };
                opts.Sheets = SysPack.ReadSheets(doc, log);
                // 只处理勾选的图纸。
                var picked = opts.Sheets.Where(x => x.On).ToList();
                // names=|号分隔的图名。
                var names = Args.S(a, "names", "").Split('|');
                var stTpl = Args.S(a, "sheettitle", "");          // 图名模板，{name} 替换
                var revs = Args.S(a, "revs", "");                 // 逐张新版本号，或 bump
                // k counts only the checked sheets, so names, revs and auto-numbers line up with
                // the checked order, not with every sheet.
                for (int k = 0; k < picked.Count; k++)
                {
                    // Example: sheettitle "{name} PLAN" with names "A|B" retitles the first two
                    // checked sheets "A PLAN" and "B PLAN". Empty or missing names leave the title
                    // as it is.
                    if (stTpl.Length > 0 && k < names.Length && names[k].Length > 0)
                        picked[k].Title = stTpl.Replace("{name}", names[k]);
                    // 自动图号：子项号-序号。
                    if (Args.B(a, "autonum") && opts.SubNo.Length > 0)
                        picked[k].Number = $"{opts.SubNo}-{k + 1}";
                    // "bump" derives each new revision from the current one. Otherwise a comma
                    // list is applied by position, and sheets beyond the list keep their NewRev.
                    if (revs == "bump")     // 升版
                        picked[k].NewRev = ExcelSync.NextRev(picked[k].CurRev);
                    else if (revs.Length > 0)
                    {
                        var rv = revs.Split(',');
                        if (k < rv.Length) picked[k].NewRev = rv[k].Trim();
                    }
                }
                log($"出 {picked.Count} 张：" + string.Join("、",
                    picked.Select(x => $"{x.Layout}={x.Number} v{x.CurRev}→{x.NewRev}")));
                log(SysPack.Run(doc, opts, log));
                return "图集管理：\n" + sb.ToString().TrimEnd();
            }
            if (Args.B(a, "relayout"))
            {
                // ovx and ovy are multiplied by 1000 before use. scale and minpts are truncated to
                // int.
                var ro = new Relayout.Opts
                {
                    Scale = (int)Args.D(a, "scale", 300),
                    OvX = Args.D(a, "ovx", 10) * 1000, OvY = Args.D(a, "ovy", 30) * 1000,
                    MinPts = (int)Args.D(a, "minpts", 30),
                    Moves = Relayout.Opts.ParseMoves(Args.S(a, "move", ""))
                };
                // mode=keep selects Relayout.Keep; any other value runs Relayout.Run.
                log(Args.S(a,"mode","")=="keep" ? Relayout.Keep(doc, ro, log) : Relayout.Run(doc, ro, log));
            }
            if (a.TryGetValue("legend", out var leg) && leg.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
            {
                // 图例表 dwg：导入到 legendbox 指定的范围。
                var bx = Args.S(a, "legendbox", "969,48,1031,736").Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                // legendbox takes four comma-separated numbers parsed in the invariant culture,
                // passed in order as the Extents2d corners. The legend block runs only when the
                // legend value ends in .dwg, in any letter case.
                log(Relayout.Legend(doc, leg, new Extents2d(bx[0], bx[1], bx[2], bx[3]), log));
            }
            // A legend .dwg ends the run here, as relayout does, unless package, bump, import or pdf
            // also asks for a later stage; legend=1 is the zone sheets' switch and goes on.
            if (Args.B(a, "relayout") || leg?.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase) == true)
            { if (!a.ContainsKey("package") && !a.ContainsKey("bump") && !a.ContainsKey("import") && !a.ContainsKey("pdf")) return "图集管理：\n" + sb.ToString().TrimEnd(); }
            if (Args.B(a, "keyplan"))
            {
                log(KeyPlan.Update(doc, log));
            }
            if (Args.B(a, "bump"))
            {
                // 升版
                var rows = ExcelSync.Scan(doc, FrameTemplate.All(), log);
                // Bump works on the rows from a fresh scan against every template. The revision,
                // description, date and author fall back to defaults when they are absent.
                var cur = Args.S(a, "rev", "");
                var desc = Args.S(a, "revdesc", "RE-ISSUED FOR APPROVAL");
                var chg = ExcelSync.Bump(rows, cur, desc,
                    Args.S(a, "revdate", DateTime.Today.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture)),
                    Args.S(a, "revby", ""));
                log($"升版：{chg.Count} 处改动");
                foreach (var x in chg.Take(20)) log("  " + x);
                // Only the first 20 changes are logged. Unlike import, this passes true as the
                // third argument for apply.
                if (Args.B(a, "apply", true)) log(ExcelSync.Apply(doc, chg, log));
            }
            if (Args.B(a, "package"))
            {
                // 打包：出图表 + 签字表 PDF。
                var popts = new PackageOpts
                {
                    ListTemplate = Args.S(a, "listtpl", ""),       // 出图表模板
                    FormPdf = Args.S(a, "form", ""),               // 签字表 PDF
                    OutPdf = Args.S(a, "out", ""), Title = Args.S(a, "ptitle", ""),
                    Trade = Args.S(a, "trade", ""), SubmissionNo = Args.S(a, "subno", ""),
                    RevNo = Args.S(a, "revno", ""), HistCsv = Args.S(a, "hist", ""),
                    Layouts = a.TryGetValue("layouts", out var ly) && ly.Length > 0
                        ? ly.Split(',').Select(x => x.Trim()).ToList() : null
                };
                // Layouts stays null when the layouts key is absent or empty; otherwise it holds
                // the trimmed comma-separated names.
                log(Package.Build(doc, popts, log));
            }
            // Key plan, bump and package runs stop here unless an export, import, learn, new,
            // zone-sheet or PDF stage is also requested.
            if (Args.B(a, "keyplan") || Args.B(a, "bump") || Args.B(a, "package"))
            { if (!a.ContainsKey("export") && !a.ContainsKey("import") && !a.ContainsKey("learn") && !a.ContainsKey("new") && !a.ContainsKey("zones")
                  && !a.ContainsKey("zonelayer") && !a.ContainsKey("grid") && !a.ContainsKey("pdf")) return "图集管理：\n" + sb.ToString().TrimEnd(); }
            // The || stops at the first TryGetValue that succeeds. TryGetValue leaves xlsx null
            // when export is absent, which is what the next null check relies on.
            if (a.TryGetValue("export", out var xlsx) || a.TryGetValue("import", out _))
            {
                var rows0 = ExcelSync.Scan(doc, FrameTemplate.All(), log);
                if (xlsx != null) log(ExcelSync.Export(rows0, xlsx));
                if (a.TryGetValue("import", out var imp))
                {
                    // Only the first 60 changes are previewed. They are written only when apply is
                    // also given.
                    var chg = ExcelSync.Diff(rows0, imp);
                    log($"预览 {chg.Count} 处改动：");
                    foreach (var x in chg.Take(60)) log("  " + x);
                    if (Args.B(a, "apply")) log(ExcelSync.Apply(doc, chg, log));
                }
                // After export or import, the run continues only if a sheet-creation or PDF stage
                // is also requested.
                if (!a.ContainsKey("learn") && !a.ContainsKey("new") && !a.ContainsKey("zones")
                    && !a.ContainsKey("zonelayer") && !a.ContainsKey("grid") && !a.ContainsKey("pdf"))
                    return "图集管理：\n" + sb.ToString().TrimEnd();
            }

            // Learning, sheet creation, zone sheets, title-block writes and the index all change
            // the drawing, so they run under one lock.
            using (doc.LockDocument())
            {
                if (a.TryGetValue("learn", out var learnDwg))
                {
                    var name = Args.S(a, "tplname", Path.GetFileNameWithoutExtension(learnDwg));
                    tpl = FrameLearner.Learn(learnDwg, name, log);
                }
                var all = FrameTemplate.All();
                // The template name comes from tpl, then from the newly learned template, then
                // from the saved tpl setting, then from an empty string. The next line falls back
                // to the first template when no name matches.
                var tn = Args.S(a, "tpl", tpl?.Name ?? (settings.TryGetValue("tpl", out var s) ? s : ""));
                tpl ??= all.FirstOrDefault(z => z.Name == tn) ?? all.FirstOrDefault();
                if (tpl == null) return "图集管理：还没有图框模板（先用 learn=<图框.dwg>）。";
                // paper changes the chosen template object itself, and nopts below copies it.
                if (a.TryGetValue("paper", out var pz)) tpl.Paper = pz;

                // 批量新建
                var nopts = new Sheets.NewOpts { Paper = tpl.Paper, NameRule = Args.S(a, "rule", "{图号} {图名}") };
                // Device and ctb keep the NewOpts values when they are absent.
                nopts.Plot.Device = Args.S(a, "device", nopts.Plot.Device);
                nopts.Plot.Ctb = Args.S(a, "ctb", nopts.Plot.Ctb);
                // all.<字段>=值：所有图签统一填这个值。
                foreach (var kv in a.Where(kv => kv.Key.StartsWith("all.")))
                    nopts.Defaults[kv.Key.Substring(4)] = kv.Value;
                // Layer names are split on '|', and empty entries are dropped.
                if (a.TryGetValue("freeze", out var fz))
                    nopts.FreezeLayers = fz.Split('|').Where(s => s.Length > 0).ToList();
                // Each '|' segment is x1,y1,x2,y2[,scale[,title]]. The corners are sorted into Min
                // and Max, and the title re-joins the remaining parts with commas. Example:
                // "10,20,0,5,100,A,B" gives Min (0,5), Max (10,20), scale 100 and title "A,B". A
                // missing scale gives 0.
                if (a.TryGetValue("new", out var news))
                    foreach (var seg in news.Split('|').Where(s => s.Trim().Length > 0))
                    {
                        var p = seg.Split(',');
                        double D(int i) => double.Parse(p[i], CultureInfo.InvariantCulture);
                        var ns = new Sheets.NewSheet
                        {
                            Min = new Point3d(Math.Min(D(0), D(2)), Math.Min(D(1), D(3)), 0),
                            Max = new Point3d(Math.Max(D(0), D(2)), Math.Max(D(1), D(3)), 0),
                            Scale = p.Length > 4 ? int.Parse(p[4]) : 0,
                            Title = p.Length > 5 ? string.Join(",", p.Skip(5)) : ""
                        };
                        Sheets.Create(doc, tpl, ns, nopts, log);
                    }

                // 分区 + 批量建图
                List<Zone>? zones = null;
                // Only one zone source is used: zones first, then zonelayer, then grid.
                if (a.TryGetValue("zones", out var zr))
                    zones = Zones.Parse(zr);
                else if (a.TryGetValue("zonelayer", out var zl))
                    zones = Zones.FromLayer(doc.Database, zl);
                else if (Args.B(a, "grid"))
                {
                    var db0 = doc.Database;
                    // Cell sizes are in drawing units: paper millimetres times gridscale divided
                    // by millimetres per unit. Example: gl 0, gr 1124, gridscale 500 and 1 mm per
                    // unit give a width of (1124-0-124)*500 = 500000. An overlap of 20 gives
                    // 10000.
                    double mmpu = Sheets.MmPerUnit(db0);
                    int gsc = (int)Args.D(a, "gridscale", 500);
                    double ps = tpl.PaperScale();
                    var (gl, gb, gr, gt) = Sheets.Area(tpl, ps);
                    // 可用宽度：图框宽度扣掉 124mm；高度取整个图框高度（mm，图纸尺寸）
                    double cutX = 124.0;
                    double overlap = Args.D(a, "overlap", 20);
                    // 模型空间图形的包络（不含分区层）。
                    var e = Plugin.ModelExtents(db0);
                    zones = Zones.Grid(db0, e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y,
                                       (gr - gl - cutX) * gsc / mmpu, (gt - gb) * gsc / mmpu,
                                       overlap * gsc / mmpu, log);
                }
                if (zones != null)
                {
                    if (zones.Count == 0) log("没有分区。");
                    else
                    {
                        // savezones draws the zones onto the layer before sheets are made, so
                        // later runs can read them back with zonelayer.
                        if (Args.B(a, "savezones")) Zones.Save(doc.Database, zones);
                        // A zscale of 0 is passed as is when none is given.
                        var so = new ZoneOpts
                        {
                            BaseTitle = Args.S(a, "zbase", "管线综合平面图"),
                            Scale = (int)Args.D(a, "zscale", 0),
                            PerZoneScale = Args.B(a, "perzone"),
                            Legend = Args.B(a, "legend", true),
                            Index = Args.B(a, "index", true),
                            MatchLabels = Args.B(a, "match", true)
                        };
                        Zones.CreateSheets(doc, tpl, zones, so, nopts, log);
                    }
                }

                // 批量改内容 / 图号
                var rows = Sheets.Read(doc.Database, FrameTemplate.All()).Where(r => !r.TitleRef.IsNull).ToList();
                // Every all.X default is also written to every existing sheet with a title block,
                // not only to new ones, and each row is marked dirty.
                foreach (var kv in nopts.Defaults)
                    foreach (var r in rows) { r.Values[kv.Key] = kv.Value; r.Dirty = true; }
                // number is a pattern applied by position in the read order, starting at start and
                // advancing by step. sheetno does the same into 张号, always from 1 by 1.
                if (a.TryGetValue("number", out var np))
                {
                    var nf = Args.S(a, "numfield", "图号");
                    int start = (int)Args.D(a, "start", 1), step = (int)Args.D(a, "step", 1);
                    for (int i = 0; i < rows.Count; i++)
                    { rows[i].Values[nf] = Sheets.Number(np, i, rows.Count, start, step, rows[i]); rows[i].Dirty = true; }
                }
                if (a.TryGetValue("sheetno", out var sp))
                    for (int i = 0; i < rows.Count; i++)
                    { rows[i].Values["张号"] = Sheets.Number(sp, i, rows.Count, 1, 1, rows[i]); rows[i].Dirty = true; }
                // Writes happen only when some row changed or a rename rule is given; the count
                // returned is logged.
                if (rows.Any(r => r.Dirty) || a.ContainsKey("rename"))
                    log($"写入图签 {Sheets.Write(doc, rows, Args.S(a, "rename", ""), log)} 张");

                // 图纸目录
                if (Args.B(a, "toc"))
                {
                    // Rows are read again after the writes so the index shows the new numbers. The
                    // 图纸目录 layout is excluded so the index never lists itself.
                    rows = Sheets.Read(doc.Database, FrameTemplate.All())
                        .Where(r => !r.TitleRef.IsNull && r.Layout != "图纸目录").ToList();
                    Sheets.Toc(doc, tpl, rows, nopts, "图纸目录", Args.S(a, "tocno", ""), log);
                }
            }

            // PDF
            if (a.TryGetValue("pdf", out var pdf))
            {
                // Without pdfall, only layouts with a title block are plotted.
                var rows = Sheets.Read(doc.Database, FrameTemplate.All())
                    .Where(r => Args.B(a, "pdfall") || !r.TitleRef.IsNull).ToList();
                // pdfctb gives a PlotOpts with a null Device and that ctb; otherwise null is
                // passed.
                log(Sheets.PlotPdf(doc, rows, pdf, a.TryGetValue("pdfctb", out var ctb)
                    ? new PlotOpts { Device = null, Ctb = ctb } : null, log));
            }
            if (Args.B(a, "ui")) using (var f = new SheetForm(doc)) Ui.Show(f, "acad-sheets");
            // The text returned to the caller is every message logged during the run, in order.
            return "图集管理：\n" + sb.ToString().TrimEnd();
        }
    }
}
