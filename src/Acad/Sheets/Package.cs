/*
 * Assembles one submission PDF from a drawing. Build first gets the sheet list: ReadSheets takes
 * the title-block fields of each paper-space layout in tab order, and MergeHistory adds earlier
 * revision dates from an optional CSV. Build then plots those layouts, can fill a copy of an Excel
 * list template through COM (FillList) and export it, and merges list, form and drawings with
 * bookmarks. The order of the PackSheet list is shared by the plot plan, the list rows and the
 * drawing bookmarks, so all three must stay in step. Intermediate PDFs go into a per-run temp
 * folder that is removed at the end.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Galrano.Acad.Sheets
{
    /// <summary>报审包：图纸目录 + 报审表 + 图纸，合成一份 PDF。</summary>
    internal static class Package
    {
        /// <summary>图纸清单：标题栏的图号/图名/版本/日期 + 每张图的全部修订。
        /// 清单来自标题栏本身；标题栏没带出来的图由调用方自己指定。</summary>
        public static List<PackSheet> ReadSheets(Document doc, List<string> only, Action<string> log)
        {
            // Scan results not tied to a layout have an empty Layout and are dropped here.
            var scan = ExcelSync.Scan(doc, FrameTemplate.All(), log).Where(r => r.Layout.Length > 0).ToList();
            var sheets = new List<PackSheet>();

            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                var dict = (DBDictionary)tr.GetObject(doc.Database.LayoutDictionaryId, OpenMode.ForRead);
                // order by tab order, not alphabetically
                var layouts = Sheets.Entries(dict).Select(e => (Layout)tr.GetObject(e.Value, OpenMode.ForRead))
                              .Where(l => !l.ModelType).OrderBy(l => l.TabOrder).ToList();
                foreach (var lo in layouts)
                {
                    // A null list means every layout; otherwise layouts not named in it are
                    // skipped.
                    if (only != null && !only.Contains(lo.LayoutName)) continue;
                    // Only the first scan result for a layout name is used.
                    var r = scan.FirstOrDefault(x => x.Layout == lo.LayoutName);
                    if (r == null) // 没有图签 —— 手工指定的页也得带上，页数必须和真实 PDF 一致
                    {
                        if (only == null) continue; // 自动清单只收有图签的布局
                        // Number stays empty, so this page's bookmark later trims down to just the
                        // layout name.
                        sheets.Add(new PackSheet { Layout = lo.LayoutName, LayoutId = lo.ObjectId, Title = lo.LayoutName });
                        continue;
                    }

                    // Missing keys and null values both read as "", so every later comparison
                    // works on strings.
                    Func<string, string> field = k => r.Values.TryGetValue(k, out var v) ? (v ?? "").Replace("\n", " ").Trim() : ""; // multi-line text cell into one line
                    var rev = field("版本"); var dt = "";
                    // Revision slots 1-8 are scanned and the last slot whose version equals the
                    // current one wins. If slots 2 and 5 both say "B" and Rev is "B", Date comes
                    // from slot 5. An empty Rev leaves Date empty.
                    for (int k = 1; k <= 8; k++) if (field($"修订{k}-版次") == rev && rev.Length > 0) dt = field($"修订{k}-日期");
                    var sheet = new PackSheet
                    {
                        Layout = lo.LayoutName, LayoutId = lo.ObjectId,
                        Number = field("图号"), Title = field("图名"), Rev = field("版本"), Date = dt,
                    };
                    // Revs is keyed by RevNo, so "B" and "1" both land on key 1. Slots with an
                    // unreadable version or empty date are skipped, and a later slot overwrites an
                    // earlier one with the same number.
                    for (int k = 1; k <= 8; k++) { var no = RevNo(field($"修订{k}-版次")); var d = field($"修订{k}-日期"); if (no >= 0 && d.Length > 0) sheet.Revs[no] = d; }
                    sheets.Add(sheet);
                }
                tr.Commit();
            }
            return sheets;
        }

        /// <summary>版本号可以是数字（"0"、"1"…）也可以是字母（标题栏的"A"…）。
        /// A=0。</summary>
        internal static int RevNo(string s)
        {
            // Null and surrounding spaces are tolerated before parsing.
            s = (s ?? "").Trim();
            // Any integer is taken as is. A negative one still comes back below zero, and callers
            // treat that as invalid.
            if (int.TryParse(s, out int n)) return n;
            // A single letter maps case-insensitively: "b" gives 1. Anything else, such as "AB" or
            // "", gives -1.
            return s.Length == 1 && char.IsLetter(s[0]) ? char.ToUpperInvariant(s[0]) - 'A' : -1;
        }

        /// <summary>合并历史版本表（csv：图号,版本,日期）。只补缺的早期版本 —— 不覆盖
        /// 图里已有的修订数据。</summary>
        private static void MergeHistory(List<PackSheet> sheets, string csv, Action<string> log)
        {
            if (string.IsNullOrEmpty(csv) || !File.Exists(csv)) return;
            int added = 0;
            foreach (var line in File.ReadAllLines(csv))
            {
                // Plain comma split. Columns after the third are ignored and shorter lines are
                // skipped.
                var p = line.Split(',');
                if (p.Length < 3) continue;
                // Rows match the first sheet with the same drawing number, ignoring case.
                var s = sheets.FirstOrDefault(x => string.Equals(x.Number, p[0].Trim(), StringComparison.OrdinalIgnoreCase));
                int n = RevNo(p[1]);
                // A header line falls out here when its version column is neither a number nor a
                // single letter. Keys already present are never overwritten.
                if (s == null || n < 0 || s.Revs.ContainsKey(n)) continue;
                s.Revs[n] = p[2].Trim(); added++;
            }
            log?.Invoke($"历史版本表补了 {added} 个早期版本日期");
        }

        private static DateTime? ParseDate(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Only these exact patterns under the invariant culture are accepted; anything else
            // gives null.
            var fmts = new[] { "dd-MMM-yyyy", "d-MMM-yyyy", "dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "yyyy-M-d", "dd.MM.yyyy", "yyyy/MM/dd" };
            return DateTime.TryParseExact(s.Trim(), fmts, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : (DateTime?)null;
        }

        public static string Build(Document doc, PackageOpts o, Action<string> log)
        {
            if (string.IsNullOrWhiteSpace(o.OutPdf))
                throw new InvalidOperationException("没有指定报审 PDF 的保存位置。");
            // The output folder is created before any plotting, so a bad path fails early.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(o.OutPdf)));

            // A random eight-character suffix keeps concurrent runs from sharing temp files.
            var tmp = Path.Combine(Path.GetTempPath(), "galrano_pack_" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(tmp);
            // The temp folder goes in the finally, so a run that fails on the way leaves none
            // behind; cleanup errors are swallowed.
            try
            {
                var sheets = ReadSheets(doc, o.Layouts, log);
                MergeHistory(sheets, o.HistCsv, log);
                // The check comes after the merge, but the CSV cannot add sheets, so this is the same
                // as checking ReadSheets.
                if (sheets.Count == 0) throw new InvalidOperationException("图里没有找到带图签的布局。");
                log?.Invoke($"图纸 {sheets.Count} 张");

                // ---- 1) 整合 PDF（复用现有出图功能）----
                var pdfDrawings = Path.Combine(tmp, "drawings.pdf");
                var rows = Sheets.Read(doc.Database, FrameTemplate.All());
                // The plan keeps the sheets order, so plotted pages follow it. First throws if no row
                // has a sheet's LayoutId.
                var plan = sheets.Select(s => rows.First(r => r.LayoutId == s.LayoutId)).ToList();
                var plotMsg = Sheets.PlotPdf(doc, plan, pdfDrawings, null, log);
                log?.Invoke(plotMsg);

                // ---- 2) 图纸目录 Excel（报审表是现成整张单，不用 Excel 画）----
                string pdfList = null;
                if (!string.IsNullOrWhiteSpace(o.ListTemplate))
                {
                    if (!File.Exists(o.ListTemplate))
                        throw new InvalidOperationException("找不到目录模板：" + o.ListTemplate);
                    // The filled workbook sits beside the output PDF under its base name with the
                    // template's extension: out\pack.pdf plus a .xlsx template gives out\pack.xlsx.
                    var xlsxOut = Path.Combine(Path.GetDirectoryName(o.OutPdf), Path.GetFileNameWithoutExtension(o.OutPdf)) + Path.GetExtension(o.ListTemplate);
                    pdfList = Path.Combine(tmp, "list.pdf");
                    FillList(o.ListTemplate, xlsxOut, pdfList, o, sheets, log);
                    log?.Invoke("目录 Excel：" + xlsxOut);
                }

                // The form path is checked only after the list has been filled, so a missing form
                // still leaves the list workbook behind.
                if (!string.IsNullOrWhiteSpace(o.FormPdf) && !File.Exists(o.FormPdf))
                    throw new InvalidOperationException("找不到报审表 PDF：" + o.FormPdf);

                // ---- 3) 合并：目录 → 报审表 → 图纸，每段书签，图纸按图号 ----
                var outDoc = new PdfDocument();
                int pages = 0;
                // Imports every page of a source and counts it. A page gets a bookmark only when mark
                // returns non-empty text for its index.
                void Append(string path, Func<int, string> mark)
                {
                    using (var src = PdfReader.Open(path, PdfDocumentOpenMode.Import))
                        for (int i = 0; i < src.PageCount; i++)
                        {
                            var p = outDoc.AddPage(src.Pages[i]);
                            pages++;
                            var m = mark(i);
                            if (!string.IsNullOrEmpty(m)) outDoc.Outlines.Add(m, p, true);
                        }
                }
                // Builds a marker that bookmarks only a section's first page.
                Func<int, string> first(string s) => i => i == 0 ? s : null;
                if (pdfList != null) Append(pdfList, first("图纸目录 Drawing List"));
                if (!string.IsNullOrWhiteSpace(o.FormPdf)) Append(o.FormPdf, first("报审表 Submission Form"));
                // Assumes drawing page i is sheet i. Pages beyond the sheet count get no bookmark.
                Append(pdfDrawings, i => i < sheets.Count ? (sheets[i].Number + " " + sheets[i].Title).Trim() : null);

                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(o.OutPdf)));
                outDoc.Save(o.OutPdf);

                // "无" marks a section that was left out.
                return $"报审包已生成（{pages} 页：目录{(pdfList != null ? "" : "无")}、报审表{(string.IsNullOrWhiteSpace(o.FormPdf) ? "无" : "")}、图纸 {sheets.Count} 张）：{o.OutPdf}";
            }
            finally { try { Directory.Delete(tmp, true); } catch { } }
        }

        // ---------------- Excel：图纸目录 ----------------
        private static void FillList(string template, string xlsxOut, string pdfOut,
                                     PackageOpts o, List<PackSheet> sheets, Action<string> log)
        {
            var xlT = Type.GetTypeFromProgID("Excel.Application");
            // Checked before the template is copied, so no workbook is left behind when Excel is
            // absent.
            if (xlT == null) throw new InvalidOperationException("这台电脑没装 Excel，做不了目录页。可以先不选目录模板，只合并报审表和图纸。");
            // An existing workbook at that path is overwritten.
            File.Copy(template, xlsxOut, true);

            dynamic xl = null, wb = null;
            try
            {
                xl = Activator.CreateInstance(xlT);
                // Hidden with no prompts, so Excel cannot block waiting on a dialog.
                xl.Visible = false; xl.DisplayAlerts = false; xl.ScreenUpdating = false;
                wb = xl.Workbooks.Open(xlsxOut);
                dynamic ws = wb.Worksheets[1]; // 第一张工作表

                // Numbers come back from Value2 as doubles, and the invariant conversion keeps the
                // later double.TryParse checks culture-independent.
                string Cell(int r, int c) { var v = ws.Cells[r, c].Value2; return v == null ? "" : Convert.ToString(v, CultureInfo.InvariantCulture).Trim(); }

                // 找表头行
                int headRow = 0, colSeq = 0, colNo = 0, colTitle = 0, colRev = 0, colNote = 0;
                // The header row is the first cell within rows 1-40 and columns 1-30 reading NO,
                // in any case, or 序号. That cell also fixes the sequence column.
                for (int r = 1; r <= 40 && headRow == 0; r++)
                    for (int c = 1; c <= 30; c++)
                    { var t = Cell(r, c).ToUpperInvariant(); if (t == "NO" || t == "序号") { headRow = r; colSeq = c; break; } }
                if (headRow == 0) throw new InvalidOperationException("目录模板里没找到表头（第一列写 No 或 序号 的那一行）。");

                // The else-if chain lets a cell fill at most one column, and the first matching
                // cell wins. A cell containing both "DRAWING NO" and "TITLE" becomes the number
                // column.
                for (int c = 1; c <= 40; c++)
                {
                    var t = Cell(headRow, c).ToUpperInvariant();
                    if (colNo == 0 && (t.Contains("REFERENCE") || t.Contains("DRAWING NO") || t == "图号")) colNo = c;
                    else if (colTitle == 0 && (t.Contains("DESCRIPTION") || t.Contains("TITLE") || t == "图名")) colTitle = c;
                    else if (colRev == 0 && (t.Contains("REVISION") || t == "版本")) colRev = c + 1; // 表头常跨两格，数据在第二格
                    else if (colNote == 0 && (t.Contains("REMARK") || t == "备注")) colNote = c;
                }
                if (colNo == 0 || colTitle == 0) throw new InvalidOperationException("目录模板表头里没找到「Drawing Reference Number / 图号」或「Drawing Description / 图名」。");

                // 表头下一行是第一条记录（模板里常带一行示例，会占掉 1 行）
                int first = headRow + 1;
                // Skips up to nine non-numeric rows, such as a sample line, below the header. If
                // none is numeric, data starts right under the header.
                for (; first < headRow + 10 && !double.TryParse(Cell(first, colSeq), out _); first++) { }
                if (!double.TryParse(Cell(first, colSeq), out _)) first = headRow + 1;

                // 模板里已有几行记录
                int last = first;
                while (double.TryParse(Cell(last + 1, colSeq), out _) || Cell(last + 1, colNo).Length > 0) last++;
                int have = last - first + 1;

                // 行数对不上就增删，不要填进下一行的底线
                for (int i = have; i < sheets.Count; i++) { ws.Rows[last].Copy(); ws.Rows[last + 1].Insert(); last++; }
                // Surplus template rows are deleted. Build rejects an empty list, so at least one
                // row always remains.
                if (have > sheets.Count && sheets.Count > 0)
                {
                    ws.Range[ws.Rows[first + sheets.Count], ws.Rows[last]].Delete();
                    last = first + sheets.Count - 1;
                }

                for (int i = 0; i < sheets.Count; i++)
                {
                    int r = first + i; var s = sheets[i];
                    ws.Cells[r, colSeq].Value2 = i + 1;
                    ws.Cells[r, colNo].Value2 = s.Number;
                    ws.Cells[r, colTitle].Value2 = s.Title;
                    if (colRev > 0)
                    {
                        // Revision cells colRev to colRev+4 hold revisions 0-4 and are cleared
                        // first.
                        for (int k = 0; k <= 4; k++) ws.Cells[r, colRev + k].Value2 = "";
                        // "F" gives 5 and is capped at 4. An unreadable Rev gives -1 and becomes
                        // 0.
                        int rev = Math.Max(0, Math.Min(4, RevNo(s.Rev))); // 编号栏 0-4
                        // This writes into the shared PackSheet.
                        if (!s.Revs.ContainsKey(rev)) s.Revs[rev] = s.Date; // 兜底: 标题栏 Rev/Date
                        // Every known revision up to the current one is written; later keys are
                        // ignored.
                        foreach (var kv in s.Revs.Where(x => x.Key >= 0 && x.Key <= rev))
                        {
                            var dd = ParseDate(kv.Value) ??
                                     (kv.Key == rev ? (DateTime?)DateTime.Today : null); // 当前版本没填日期→今天
                            if (dd.HasValue)
                            {
                                // Text format keeps Excel from turning the string back into a date
                                // value.
                                ws.Cells[r, colRev + kv.Key].NumberFormat = "@"; // 文本格式，避免写入后被 Excel 自动转日期
                                ws.Cells[r, colRev + kv.Key].Value2 = dd.Value.ToString(o.DateFormat, CultureInfo.InvariantCulture);
                            }
                        }
                    }
                }

                // 表头上方的标签格：值写在标签（含合并区域）右边那一格
                void Put(string[] labels, string value)
                {
                    // Empty option values leave the label cell untouched.
                    if (string.IsNullOrEmpty(value)) return;
                    for (int r = 1; r < headRow; r++)
                        for (int c = 1; c <= 30; c++)
                        {
                            // Trailing ASCII or full-width colons are stripped before matching.
                            var t = Cell(r, c).TrimEnd(':', '：').Trim().ToUpperInvariant();
                            if (!labels.Contains(t)) continue;
                            dynamic area = ws.Cells[r, c].MergeArea;
                            // A label merged over C2:E2 starts at column 3 and spans 3, so the
                            // value goes to column 6, F.
                            int col = (int)area.Column + (int)area.Columns.Count;
                            ws.Cells[r, col].NumberFormat = "@";
                            ws.Cells[r, col].Value2 = value;
                            // Only the first matching label is filled.
                            return;
                        }
                }
                Put(new[] { "TITLE", "标题", "图集名称" }, o.Title);
                Put(new[] { "TRADE", "专业" }, o.Trade);
                Put(new[] { "SUBMISSION NO", "报审编号", "提交编号" }, o.SubmissionNo);
                Put(new[] { "REV NO", "REV", "版本号" }, o.RevNo);

                // The print area runs to the later of the column after remarks and the column
                // after the five revision cells. With colRev 6 that is column 11, K.
                ws.PageSetup.PrintArea = "$A$1:$" + ColName(Math.Max(colNote + 1, colRev + 5)) + "$" + last;
                wb.Save();
                // xlTypePDF=0
                wb.ExportAsFixedFormat(0, pdfOut);
            }
            finally
            {
                // Closed without saving because Save already ran. Errors are ignored so Quit and
                // release still happen.
                try { wb?.Close(false); } catch { }
                try { xl?.Quit(); } catch { }
                // Releasing the COM references lets the Excel process end.
                if (wb != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(wb);
                if (xl != null) System.Runtime.InteropServices.Marshal.ReleaseComObject(xl);
            }
        }

        private static string ColName(int c)
        {
            string s = "";
            // Works in base 26 with no zero digit. For 28, (27 % 26) = 1 gives "B", then c = 1
            // gives "A", so the result is "AB".
            while (c > 0) { int r = (c - 1) % 26; s = (char)('A' + r) + s; c = (c - 1) / 26; }
            return s;
        }
    }
}
