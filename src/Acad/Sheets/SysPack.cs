/*
 * Prepares the current drawing for a system submission in one pass. Run first calls Check, which
 * collects blocking problems and warnings, and may switch off the legend step. If any blocking
 * problem exists, Run stops there. Otherwise it can swap in a tidied copy of the chosen underlay
 * DWG, finds or attaches the external-reference underlay, repoints and reloads it, and can darken
 * its light layers. It then runs rescaling, legend, title blocks and package in that fixed order.
 * ReadSheets builds the sheet rows the options carry. WriteTitles gathers field changes into one
 * list and applies them at the end, appending revisions pushed out of full revision tables to the
 * ledger CSV whose path HistoryPath derives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Galrano.Acad.Sheets
{
    /// <summary>
    /// 系统报审，一步做完：
    ///   换系统底图 DWG（可先出图美化、加深浅色图层）→ 比例 → 图例 → 图签和修订表 → 报审包。
    ///   开始前检查：
    ///     ① 系统底图 DWG
    ///     ② 图纸表里勾了要出的图、图号不重复
    ///     ③ 报审编号
    ///     ④ 新版本（不填就保持当前版本和修订表不动）
    /// </summary>
    static class SysPack
    {
        /// <summary>
        /// Layer that marks the preferred underlay: Underlay returns a reference on this layer
        /// before any other external reference.
        /// </summary>
        public const string UnderlayLayer = "GALRANO-底图";

        /// <summary>在当前图里找底图引用（先找图层是「GALRANO-底图」的那个）。</summary>
        public static (ObjectId id, string path) Underlay(Database db)
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
            // Fallback is the first external reference found in model-space order. It is returned
            // only when none sits on the underlay layer, and stays (Null, "") when model space
            // holds none, which callers test with IsNull.
            var any = (ObjectId.Null, "");
            foreach (ObjectId oid in ms)
            {
                var br = tr.GetObject(oid, OpenMode.ForRead) as BlockReference;
                if (br == null) continue;
                var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                if (!btr.IsFromExternalReference) continue;
                // Returns the referenced block definition's id, not the reference's, and its
                // stored path, which may be relative (see Resolve).
                if (br.Layer == UnderlayLayer) return (btr.ObjectId, btr.PathName);
                if (any.Item1.IsNull) any = (btr.ObjectId, btr.PathName);
            }
            return any;
        }

        /// <summary>当前图的布局 + 哪些要出报审表（视口 ≥ 3 个的算）。</summary>
        public static List<SysSheet> ReadSheets(Document doc, Action<string>? log = null)
        {
            // Only title rows tied to a layout count. CurRev and NewRev both start from the same
            // 版本 value, so a sheet counts as unchanged until NewRev is edited.
            var rows = ExcelSync.Scan(doc, FrameTemplate.All(), log).Where(r => r.Layout.Length > 0).ToList();
            var list = new List<SysSheet>();
            foreach (var r in rows)
                list.Add(new SysSheet { Layout = r.Layout, Number = field(r, "图号"), Title = field(r, "图名"), CurRev = field(r, "版本"), NewRev = field(r, "版本") });

            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var dict = (DBDictionary)tr.GetObject(doc.Database.LayoutDictionaryId, OpenMode.ForRead);
                // Maps paper-space layout names to tab order; a sheet whose layout is missing from
                // this map sorts last via 999.
                var order = Sheets.Entries(dict)
                    .Select(e => (Layout)tr.GetObject(e.Value, OpenMode.ForRead))
                    .Where(l => !l.ModelType)
                    .ToDictionary(l => l.LayoutName, l => l.TabOrder);
                list = list.OrderBy(s => order.TryGetValue(s.Layout, out var t) ? t : 999).ToList();
                foreach (var s in list)
                {
                    var lay = (Layout)tr.GetObject(dict.GetAt(s.Layout), OpenMode.ForRead);
                    // Counts viewport entities in the layout's block by DXF class name, without
                    // opening each one.
                    int n = ((BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead))
                        .Cast<ObjectId>().Count(i => i.ObjectClass.DxfName == "VIEWPORT");
                    // A layout with fewer than three viewports is left unticked, e.g. two
                    // viewports gives On = false.
                    s.On = n >= 3;
                }
                tr.Commit();
            }
            return list;

            // Flattens line breaks to spaces and trims; a missing key gives "".
            string field(TitleRow r, string k) => r.Values.TryGetValue(k, out var v) ? (v ?? "").Replace("\n", " ").Trim() : "";
        }

        /// <summary>
        /// 这张图的修订历史账本：跟图同目录的「图名.修订历史.csv」；
        /// 图还没存过就是空。
        /// </summary>
        public static string HistoryPath(Database db)
        {
            // A drawing saved as plan.dwg gives plan.修订历史.csv in the same folder. An unsaved
            // drawing has no Filename and gets "", which makes WriteTitles skip the ledger.
            return string.IsNullOrEmpty(db.Filename)
                ? ""
                : Path.Combine(Path.GetDirectoryName(db.Filename)!, Path.GetFileNameWithoutExtension(db.Filename) + ".修订历史.csv");
        }

        // ================================================================ 跑
        public static string Run(Document doc, SysOpts o, Action<string> log)
        {
            Database db = doc.Database;
            var sw = System.Diagnostics.Stopwatch.StartNew();

            // Check must run first: besides reporting, it can clear o.DoLegend, which the legend
            // step reads later.
            var bad = Check(doc, o, out var warn);
            foreach (var w in warn)
                log("提示：" + w);
            // Warnings were already logged above, so they show even when nothing runs.
            if (bad.Count > 0)
                return "没开始，先处理这些：\n- " + string.Join("\n- ", bad);

            // 1 底图
            if (o.SysDwg.Length > 0)
            {
                // 「出图美化」：优先用同目录的「…_出图.dwg」，没有或比原图旧就现做一份。
                if (o.Tidy) o.SysDwg = TidyCopy(o.SysDwg, log);

                // Looked up after TidyCopy so the path comparison below uses the tidied file.
                var (ub, cur) = Underlay(db);
                if (ub.IsNull)
                {
                    log("图框里还没有底图：按「定位」线自动对位套入…");
                    // With no underlay present, the underlay plugin attaches the file using its
                    // alignment mode. Its return value is only a message, so the reference is
                    // looked up again.
                    var rt = new Galrano.Acad.Underlay.Plugin().Execute(doc,
                        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["mode"] = "attach", ["file"] = o.SysDwg, ["align"] = "dingwei" });
                    (ub, cur) = Underlay(db);
                    // Still no underlay: return the plugin's message with a hint, and skip every
                    // later step.
                    if (ub.IsNull)
                        return rt + "\n→ 可以先用「eldaria → 套图」两点对位套一次（只要做一次），以后换系统在这里换就行。";
                    log(rt.Split('\n')[0]);
                }
                // 底图改成这次选的那个文件——路径本来就对时不改路径，只重载。
                using (doc.LockDocument())
                {
                    // Compares full paths without regard to case, resolving a relative stored path
                    // against the host drawing's folder. If they are equal, only the reload below
                    // happens.
                    if (!string.Equals(Path.GetFullPath(o.SysDwg), Resolve(db, cur), StringComparison.OrdinalIgnoreCase))
                    {
                        using (var tr = db.TransactionManager.StartTransaction())
                        {
                            ((BlockTableRecord)tr.GetObject(ub, OpenMode.ForWrite)).PathName = o.SysDwg;
                            tr.Commit();
                        }
                        log("底图换成：" + Path.GetFileName(o.SysDwg));
                    }
                    // Always reloads, so edits to the same source file show up even when the path
                    // is unchanged.
                    db.ReloadXrefs(new ObjectIdCollection { ub });

                    // Runs after the reload so the layers checked are the freshly loaded ones.
                    if (o.Darken)
                        log(DarkenXrefLayers(db, ub));
                }
            }

            // 2 比例
            if (o.DoScale)
                log(Relayout.Keep(doc, new Relayout.Opts { Scale = o.Scale, Moves = Relayout.Opts.ParseMoves(o.Moves) }, log));

            // 3 图例
            if (o.DoLegend && o.LegendDwg.Length > 0)
                log(Relayout.Legend(doc, o.LegendDwg, new Extents2d(969, 48, 1031, 736), log));

            // An explicit HistCsv overrides the default beside the drawing. The same path goes to
            // both titles and package, so they share one ledger.
            string hist = o.HistCsv.Length > 0 ? o.HistCsv : HistoryPath(db);
            // 4 图签
            if (o.DoTitles)
                log(WriteTitles(doc, o, hist, log));

            // 5 报审包：报审表 + 勾了「出」的图纸 + 目录 Excel
            if (o.DoPackage)
            {
                // Only ticked sheets' layouts go into the package, in their list order.
                var po = new PackageOpts
                {
                    ListTemplate = o.ListTpl,
                    FormPdf = o.FormPdf,
                    OutPdf = o.OutPdf,
                    Title = o.ListTitle,
                    Trade = o.Trade,
                    SubmissionNo = o.SubNo,
                    RevNo = o.RevNo,
                    HistCsv = hist,
                    Layouts = o.Sheets.Where(s => s.On).Select(s => s.Layout).ToList(),
                };
                log(Package.Build(doc, po, log));
            }

            // Elapsed time is rounded to whole seconds.
            return $"系统报审完成（{sw.Elapsed.TotalSeconds:0} 秒）";
        }

        // ================================================================ 检查
        public static List<string> Check(Document doc, SysOpts o, out List<string> warn)
        {
            var bad = new List<string>();
            warn = new List<string>();
            Database db = doc.Database;

            // An empty Filename also fails File.Exists, and a new drawing's Filename is its
            // template (.dwt), so unsaved drawings are blocked.
            if (!File.Exists(db.Filename) || !db.Filename.EndsWith(".dwg", StringComparison.OrdinalIgnoreCase))
                bad.Add("这张图还没保存过：先 Ctrl+S 存到一个文件夹（修订历史、输出 PDF 默认都放在它旁边）。");

            // An empty SysDwg is allowed only when an underlay reference already exists; Run then
            // skips the underlay step.
            if (o.SysDwg.Length == 0 && Underlay(db).id.IsNull)
                bad.Add("还没选「系统底图 DWG」（Revit 导出的这个系统的平面图）。");
            else if (o.SysDwg.Length > 0 && !File.Exists(o.SysDwg))
                bad.Add("系统底图 DWG 找不到：" + o.SysDwg);

            // 图例 DWG 不存在不拦报审：这次不放图例就是了
            if (o.DoLegend && o.LegendDwg.Length > 0 && !File.Exists(o.LegendDwg))
            {
                warn.Add("图例 DWG 找不到，这次不放图例：" + o.LegendDwg);
                // Changes the caller's options, so the later legend step is skipped without
                // stopping the run.
                o.DoLegend = false;
            }

            var on = o.Sheets.Where(s => s.On).ToList();
            if (on.Count == 0)
                bad.Add("图纸表里一张都没勾（「出」那一列）。");

            if (o.DoTitles || o.DoPackage)
            {
                // Passes a null log to keep the check silent.
                var rows = ExcelSync.Scan(doc, FrameTemplate.All(), null).Where(r => r.Layout.Length > 0);
                if (!rows.Any())
                    bad.Add("没认出图签（图号、图名那些格子）：先在「图集管理」里用「学习图框」教一次这个图框。");
            }

            if (o.DoTitles)
            {
                // Accepts the same formats Fmt reads, e.g. 1-Dec-2026 or 2026-12-01 pass, while
                // 2026/12/01 fails.
                if (!TryDate(o.Date, out _))
                    bad.Add("出图日期「" + o.Date + "」看不懂，写成 01-Dec-2026 这样。");

                // Compares numbers after trimming and leaves out blanks, which are only warned
                // about below.
                var dupe = on.Where(s => s.Number.Trim().Length > 0)
                             .GroupBy(s => s.Number.Trim()).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
                if (dupe.Count > 0) bad.Add("图号重复：" + string.Join("、", dupe));

                var blankNum = on.Where(s => s.Number.Trim().Length == 0).Select(s => s.Layout).ToList();
                if (blankNum.Count > 0) warn.Add("布局 " + string.Join("、", blankNum) + " 没填图号（可点「按报审编号编图号」）。");

                // If any ticked sheet lacks a new version, the "all versions unchanged" warning is
                // not shown.
                var noRev = on.Where(s => string.IsNullOrWhiteSpace(s.NewRev)).Select(s => s.Layout).ToList();
                if (noRev.Count > 0)
                    warn.Add("布局 " + string.Join("、", noRev) + " 没填新版本：这几张的版本和修订表不改。");
                else if (on.Count > 0 && on.All(s => s.NewRev.Trim() == s.CurRev.Trim()))
                    warn.Add("新版本和当前版本都一样：修订表不会加新行（要升版就点「版本全部 +1」）。");
            }

            if (o.DoPackage)
            {
                if (o.SubNo.Length == 0) bad.Add("「报审编号」没填（目录和 PDF 文件名要用）。");
                if (o.OutPdf.Length == 0) bad.Add("「输出 PDF」没填。");
                else
                {
                    if (Locked(o.OutPdf)) bad.Add("输出 PDF 正在被别的程序打开（PDF 阅读器？），先关掉：" + o.OutPdf);
                    // The listing spreadsheet sits next to the output PDF with the template's
                    // extension, or .xlsx without a template; e.g. out.pdf with list.xlsm gives
                    // out.xlsm.
                    string xls = Path.ChangeExtension(o.OutPdf, Path.GetExtension(o.ListTpl.Length > 0 ? o.ListTpl : ".xlsx"));
                    if (Locked(xls)) bad.Add("目录 Excel 正在被打开，先关掉：" + xls);
                }
                if (o.ListTpl.Length == 0)
                    warn.Add("没选目录 Excel：报审包不带目录页。");
                else if (!File.Exists(o.ListTpl)) bad.Add("目录 Excel 模板找不到：" + o.ListTpl);
                else if (Type.GetTypeFromProgID("Excel.Application") == null)
                    bad.Add("这台电脑没装 Excel，做不了目录页：把「目录 Excel」清空，就只出报审表 + 图纸。");

                if (o.FormPdf.Length == 0)
                    warn.Add("没选报审表 PDF：报审包不带报审表。");
                else if (!File.Exists(o.FormPdf))
                    bad.Add("报审表 PDF 找不到：" + o.FormPdf);
            }
            return bad;
        }

        /// <summary>
        /// Tests locking by opening the file exclusively. A missing file is not locked, an
        /// IOException such as a sharing violation counts as locked, and any other failure counts
        /// as not locked.
        /// </summary>
        static bool Locked(string f)
        {
            if (!File.Exists(f)) return false;
            try { using (File.Open(f, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { return false; } }
            catch (IOException) { return true; } catch { return false; }
        }

        /// <summary>
        /// Null-safe and trimmed. Invariant culture means MMM expects English month abbreviations
        /// such as Dec.
        /// </summary>
        public static bool TryDate(string s, out DateTime d) => DateTime.TryParseExact((s ?? "").Trim(),
            new[] { "dd-MMM-yyyy", "d-MMM-yyyy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd" },
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out d);

        /// <summary>
        /// 「出图美化」后的副本：原图名 加 _出图.dwg。
        /// 已有副本且比原图新就直接用（美化要花一两分钟）；没有/原图改过就现做一份，
        /// 做不出来就用旧副本，没有旧副本就用原图。
        /// </summary>
        static string TidyCopy(string src, Action<string> log)
        {
            string nm = Path.GetFileNameWithoutExtension(src);
            // A file already named _出图 is used as is, never tidied again.
            if (nm.EndsWith("_出图", StringComparison.OrdinalIgnoreCase)) return src;   // 选的就是美化过的
            string tgt = Path.Combine(Path.GetDirectoryName(src)!, nm + "_出图.dwg");
            // The copy is reused only when its UTC write time is strictly later than the source's;
            // an equal time rebuilds it.
            if (File.Exists(tgt) && File.GetLastWriteTimeUtc(tgt) > File.GetLastWriteTimeUtc(src))
            {
                log("出图美化：用已有的 " + Path.GetFileName(tgt) + "（比原图新）");
                return tgt;
            }
            log("出图美化：" + Path.GetFileName(src) + " …（大图要一两分钟）");
            try
            {
                using (var sdb = new SideDb(src, true))                                   // 旁开（不抢着前台的图）
                {
                    // Tidy runs on the side database with loaded default options; the result is
                    // saved as the _出图 copy beside the source.
                    string report = Galrano.Acad.Tidy.Tidy.Run(sdb.Db, Galrano.Acad.Tidy.TidyOptions.Load(null), null);
                    sdb.Db.SaveAs(tgt, DwgVersion.Current);
                    // Logs at most the first eight non-blank lines of the tidy report.
                    var hit = report.Split('\n').Where(x => x.Trim().Length > 0).Take(8);
                    foreach (string l in hit) log("  " + l.Trim());
                }
                log("  → " + Path.GetFileName(tgt));
                return tgt;
            }
            catch (Exception ex)
            {
                // 存不出来但已有一份，用那份也比没法报审强：
                if (File.Exists(tgt)) { log("出图美化没成功（" + ex.Message + "），用旧的 " + Path.GetFileName(tgt)); return tgt; }
                // Neither tidying nor an old copy worked, so the untidied source is used and the
                // run goes on.
                log("出图美化没成功（" + ex.Message + "），直接用原图");
                return src;
            }
        }

        /// <summary>参考底图 PathName → 完整路径（相对路径按宿主图目录解）。供「同一份就不改路径」的判别用。</summary>
        static string Resolve(Database db, string p)
        {
            try
            {
                // If path handling throws, the raw stored path is returned. It then usually
                // differs from the chosen file, so Run rewrites the path.
                return Path.GetFullPath(Path.IsPathRooted(p) ? p : Path.Combine(Path.GetDirectoryName(db.Filename) ?? "", p));
            }
            catch { return p; }
        }

        /// <summary>
        /// 把底图参考进来的浅色图层（黄色等，白纸上看不清）在本图里加深显示。
        /// 只改本图里这份外部参照的图层；同时打开 VISRETAIN，
        /// 避免下一次重载时被源图刷回浅色。
        /// </summary>
        static string DarkenXrefLayers(Database db, ObjectId xrefBtr)
        {
            int n = 0;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // Layers brought in by the reference are named with the block name and a bar
                // prefix, so the prefix limits changes to this one reference.
                string pre = ((SymbolTableRecord)tr.GetObject(xrefBtr, OpenMode.ForRead)).Name + "|";
                var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                foreach (ObjectId id in lt)
                {
                    var ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    if (!ltr.Name.StartsWith(pre, StringComparison.OrdinalIgnoreCase)) continue;
                    // Brightness ≥ 0.6 is scaled to about 0.51 (0.6 × 0.85). Pure yellow 255,255,0
                    // has lum 0.928 and k ≈ 0.55, giving 140,140,0.
                    var c = Darker(ltr.Color, 0.6, 0.6 * 0.85);                          // ≥0.6 = 白纸上看不清
                    if (c == null) continue;
                    ltr.UpgradeOpen();
                    ltr.Color = c;
                    n++;
                }
                // Set alongside the colour changes so a later reload keeps them instead of taking
                // the source's colours again.
                db.Visretain = true;
                tr.Commit();
            }
            return n > 0 ? $"底图里 {n} 个浅色图层（黄色等）在本图里加深显示" : "底图没有白纸上看不清的浅色图层";
        }

        /// <summary>
        /// A colour at least <paramref name="pale"/> bright, scaled to brightness
        /// <paramref name="target"/> with its hue kept; null for a colour that stays.
        /// </summary>
        internal static Autodesk.AutoCAD.Colors.Color? Darker(Autodesk.AutoCAD.Colors.Color c, double pale, double target)
        {
            System.Drawing.Color d;
            if (c.IsByAci)
            {
                // Skips ACI 7, 0 (ByBlock) and everything above 249, which covers the
                // 250–255 greys and also 256 (ByLayer).
                if (c.ColorIndex == 7 || c.ColorIndex == 0 || c.ColorIndex > 249) return null;  // 白/黑、ByBlock、灰阶
                // Converts the index to RGB through the standard palette so it can be
                // measured like a true colour.
                d = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, c.ColorIndex).ColorValue;
            }
            else
            {
                // Any other method, e.g. ByLayer or ByBlock, carries no RGB to measure, so
                // the colour is left alone.
                if (!c.IsByColor) return null;
                d = c.ColorValue;
            }
            // Rec. 709 relative luminance scaled to 0–1.
            double lum = (0.2126 * d.R + 0.7152 * d.G + 0.0722 * d.B) / 255;
            int mx = Math.Max(d.R, Math.Max(d.G, d.B)), mn = Math.Min(d.R, Math.Min(d.G, d.B));
            // A channel spread under 40 counts as grey and stays unchanged even when
            // bright.
            if (lum < pale || mx - mn < 40) return null;                             // 本来就深，或是灰色
            // With target below pale, k < 1, so channels cannot overflow a byte.
            double k = target / lum;
            return Autodesk.AutoCAD.Colors.Color.FromRgb((byte)(d.R * k), (byte)(d.G * k), (byte)(d.B * k));
        }

        // ================================================================ 图签
        // 出图日期按几种写法解析，再按 fmt 输出；看不懂就原样返回
        static string Fmt(string date, string fmt) => DateTime.TryParseExact(date.Trim(),
                new[] { "dd-MMM-yyyy", "d-MMM-yyyy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd" },
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d.ToString(fmt, System.Globalization.CultureInfo.InvariantCulture) : date;

        /// <summary>
        /// 写图签，并收集「修订表装不下」的版本。
        /// histCsv：账本，图号,版次,日期（目录 Excel 读，拼「修订、版本、修订历史」列）。
        /// </summary>
        public static string WriteTitles(Document doc, SysOpts o, string histCsv, Action<string> log)
        {
            var rows = ExcelSync.Scan(doc, FrameTemplate.All(), null).Where(r => r.Layout.Length > 0).ToList();
            var on = o.Sheets.Where(s => s.On).ToList();
            var chs = new List<ExcelSync.Change>();
            var hist = new List<string>();      // 挤掉的版次：图号,版次,日期

            // Returns null when the title block has no such field and "" when it exists but is
            // blank; revision rows are found by this difference.
            string Rv(TitleRow r, string k) => r.Values.TryGetValue(k, out var v) ? (v ?? "").Trim() : null;
            bool HasTgt(TitleRow r, string k) => r.Targets.ContainsKey(k) || r.Empty.ContainsKey(k);
            // Records a change only for fields that exist and have a write target, and only when
            // the new text differs from the old text with its line breaks flattened.
            void Put(TitleRow r, string k, string nv)
            {
                string old = Rv(r, k);
                if (old == null || !HasTgt(r, k)) return;
                if (old.Replace("\n", " ") == (nv ?? "")) return;       // 没变就不写
                chs.Add(new ExcelSync.Change { Row = r, Field = k, Old = old, New = nv ?? "" });
            }

            // i counts ticked sheets only, so the third of five ticked sheets gets 03 OF 05. A
            // ticked sheet with no title row still uses up a number.
            for (int i = 0; i < on.Count; i++)
            {
                var s = on[i];
                var r = rows.FirstOrDefault(x => x.Layout == s.Layout);
                if (r == null) continue;
                Put(r, "图号", s.Number);
                Put(r, "图名", s.Title);
                Put(r, "张号", $"{i + 1:00} OF {on.Count:00}");
                Put(r, "日期3", Fmt(o.Date, "dd"));
                Put(r, "日期3-2", Fmt(o.Date, "MMM"));
                Put(r, "日期3-3", Fmt(o.Date, "yyyy"));

                if (string.IsNullOrWhiteSpace(s.NewRev)) continue;      // 没指定版本 → 版本和修订表都不动
                Put(r, "版本", s.NewRev);

                int cap = 0;
                while (Rv(r, $"修订{cap + 1}-版次") != null) cap++;     // 这个图框有几行修订
                if (cap == 0) continue;

                // 当前这张图里已经有的修订行（按顺序）
                var cur = new List<string[]>();
                // Blank rows are skipped, so gaps close up when the rows are written back.
                for (int k = 1; k <= cap; k++)
                    if (Rv(r, $"修订{k}-版次").Length > 0)
                        cur.Add(new[] { Rv(r, $"修订{k}-版次"), Rv(r, $"修订{k}-说明"),
                                        Rv(r, $"修订{k}-日期"), Rv(r, $"修订{k}-修订人") });

                // Running again with the same version adds no second row.
                bool had = cur.Any(x => x[0] == s.NewRev.Trim());
                if (!had)
                {
                    // The first row of an empty table gets FirstDesc. The reviser falls back to
                    // the latest row's reviser when By is empty.
                    cur.Add(new[] { s.NewRev.Trim(), cur.Count == 0 ? o.FirstDesc : o.Desc,
                                    Fmt(o.Date, "dd-MMM-yyyy"), o.By.Length > 0 ? o.By : (cur.LastOrDefault()?[3] ?? "") });
                }
                // Example: capacity 3 holding A, B, C plus new D drops A and logs number,A,its
                // date to the ledger.
                while (cur.Count > cap)     // 装不下：挤掉最早一版 → 记账本
                {
                    var dropped = cur[0];
                    hist.Add($"{s.Number},{dropped[0]},{dropped[2]}");
                    cur.RemoveAt(0);
                }
                for (int k = 1; k <= cap; k++)
                {
                    // Rows past the kept revisions are blanked, so any stale entries are cleared.
                    var v = k <= cur.Count ? cur[k - 1] : new[] { "", "", "", "" };
                    Put(r, $"修订{k}-版次", v[0]);
                    Put(r, $"修订{k}-说明", v[1]);
                    Put(r, $"修订{k}-日期", v[2]);
                    Put(r, $"修订{k}-修订人", v[3]);
                }
            }

            // The ledger is written only when a path exists. Lines already in the file are not
            // added again, and existing order is kept.
            if (hist.Count > 0 && histCsv.Length > 0)
            {
                var all = File.Exists(histCsv) ? File.ReadAllLines(histCsv).ToList() : new List<string>();
                foreach (string h in hist) if (!all.Contains(h)) all.Add(h);
                File.WriteAllLines(histCsv, all);
                log?.Invoke($"修订表放不下的 {hist.Count} 个早期版本记到：{Path.GetFileName(histCsv)}（目录 Excel 会用到）");
            }

            // All collected changes go through ExcelSync.Apply in a single call.
            if (chs.Count == 0) return "图签：没有要改的";
            return ExcelSync.Apply(doc, chs, log);
        }
    }
}
