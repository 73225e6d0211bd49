/*
 * Tests the plug-in's exchange and output commands by running THLRUN "acad-sheets?..." queries on
 * drawings built from text listings: CSV export and import with preview, apply and backup, version
 * bump, PDF plotting, and the submission package. Most tests stamp three sheets with Stamped, run
 * one or more queries in one host session, then read the saved drawing back through
 * SheetsTests.Rows or open the produced PDFs with PdfSharp. The last three tests call the
 * ExcelSync helpers directly on strings or in-memory rows.
 */
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using Galrano.Acad.Sheets;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Galrano.Tests
{
    public class ExchangeTests
    {
        /// <summary>Title blocks that are not the plug-in's own: an attribute block on a layout,
        /// plain texts beside labels on another, and a frame block in model space.</summary>
        const string Foreign = @"BLOCK name=TB
ATTDEF tag=DWGNO at=5,5 height=3
ATTDEF tag=TITLE at=5,15 height=3
BLOCK name=FRAME
ATTDEF tag=图号 at=5,5 height=3
ATTDEF tag=图名 at=5,15 height=3
BLOCK name=*Model_Space
INSERT block=FRAME at=0,0
ATTRIB tag=图号 text=M-01 at=5,5 height=3
ATTRIB tag=图名 text=模型图一 at=5,15 height=3
BLOCK name=*Paper_Space
INSERT block=TB at=700,20
ATTRIB tag=DWGNO text=F-101 at=705,25 height=3
ATTRIB tag=TITLE text=外来图签 at=705,35 height=3
BLOCK name=*Paper_Space0
LWPOLYLINE closed=1 v=0,0;420,0;420,297;0,297
LWPOLYLINE closed=1 v=10,10;410,10;410,287;10,287
LINE from=300,10 to=300,287
LINE from=300,30 to=410,30
LINE from=300,50 to=410,50
LINE from=300,70 to=410,70
TEXT at=302,18 height=3 text=图号
TEXT at=330,18 height=3 text=T-201
TEXT at=302,38 height=3 text=图名
TEXT at=330,38 height=3 text=文字图签
TEXT at=302,58 height=3 text=版本
TEXT at=330,58 height=3 text=A
LAYOUT name=属性块 block=*Paper_Space tab=1
LAYOUT name=文字 block=*Paper_Space0 tab=2
";

        /// <summary>Three stamped A1 sheets 甲, 乙, 丙 numbered S-01…, version A with its first
        /// revision row, after the layout Layout1, which plots to PDF on A3.</summary>
        static (FrameTemplate Tpl, string Dwg) Stamped(Acad t)
        {
            var tpl = SheetsTests.Learn(t);
            // The Replace puts an existing Layout1 right after the DRAWING header, so tab order is
            // Layout1, 甲, 乙, 丙 and Layout1 stays unstamped; its plot device is what gives the A3
            // page in the pdfall test.
            var dwg = t.File("site.dwg", SheetsTests.Site(4, 1).Replace("DRAWING insunits=4", "DRAWING insunits=4\nLAYOUT name=Layout1 block=*Paper_Space tab=1 device=\"DWG To PDF.pc3\""));
            // Each new= entry is one sheet, and entries are split by '|'; number=S-{n:00} yields
            // S-01, S-02, S-03 in creation order. The all.* pairs fill every new sheet, so each
            // starts at version A with revision row 1 used. QSAVE is needed because later steps
            // reopen the file from disk.
            t.Run(null, "--console", dwg, "THLRUN",
                "acad-sheets?new=0,0,1000,1000,100,甲|0,0,1000,1000,100,乙|0,0,1000,1000,100,丙;number=S-{n:00};all.版本=A;all.修订1-版次=A;all.修订1-说明=FIRST", "QSAVE");
            return (tpl, dwg);
        }

        /// <summary>
        /// Rows become arrays so a test can edit cells in place and write them back out.
        /// </summary>
        static List<string[]> Csv(string path) => ExcelSync.ReadCsv(path).Select(r => r.ToArray()).ToList();

        [Fact]
        public void Export_WritesOneRowPerRecognisedTitleBlockOfEachKind()
        {
            using var t = new Acad();
            var csv = t.Path_("t.csv");
            // Three title blocks of three kinds are recognised: the paper-space attribute block,
            // the text-and-label layout and the model-space frame block.
            Assert.Contains("已导出 3 张图", t.Run(null, "--console", t.File("f.dwg", Foreign), "THLRUN", $"acad-sheets?export={csv}"));
            // The export starts with the UTF-8 byte order mark.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(csv).Take(3));
            var rows = Csv(csv);
            // Attribute tags that are not 图号, 图名 or 版本 get their own columns, here DWGNO and
            // TITLE, after the shared ones.
            Assert.Equal(new[] { "序号", "类型", "定位（勿改）", "布局名", "图号", "图名", "版本", "DWGNO", "TITLE" }, rows[0]);
            // A foreign attribute block fills only the columns of its own tags; its locator equals
            // its layout name.
            Assert.Equal(new[] { "1", "布局图签块", "属性块", "属性块", "", "", "", "F-101", "外来图签" }, rows[1]);
            Assert.Equal(new[] { "2", "布局文字", "文字", "文字", "T-201", "文字图签", "A", "", "" }, rows[2]);
            // Only the kind, layout name and the two model values are compared; the model-space
            // row has an empty layout name.
            Assert.Equal(new[] { "模型图框块", "", "M-01", "模型图一" }, new[] { rows[3][1], rows[3][3], rows[3][4], rows[3][5] });
        }

        [Fact]
        public void Import_PreviewsThenWritesWithABackup_GbkReadsTheSame()
        {
            using var t = new Acad();
            var (tpl, dwg) = Stamped(t);
            var csv = t.Path_("t.csv");
            t.Run(null, "--console", dwg, "THLRUN", $"acad-sheets?export={csv}");
            // Re-importing an unchanged export must report zero changes.
            Assert.Contains("预览 0 处改动", t.Run(null, "--console", dwg, "THLRUN", $"acad-sheets?import={csv}"));
            var rows = Csv(csv);
            // The title column is found by header, while index 3 is the layout-name column; data
            // row 1 is 甲 and row 2 is 乙, because the unstamped Layout1 is not exported.
            int title = Array.IndexOf(rows[0], "图名");
            rows[1][title] = "总平面图";
            rows[2][3] = "乙-新";
            var gbk = t.Path_("gbk.csv");
            // Rewritten as GBK (code page 936), joined with CRLF and without quoting, so the
            // import has to read this encoding to the same values.
            File.WriteAllText(gbk, string.Join("\r\n", rows.Select(r => string.Join(",", r))), Encoding.GetEncoding(936));

            // Without apply=1 the import only previews, even with QSAVE after it: two changes, one
            // title and one layout rename, and the drawing still says 甲.
            var preview = t.Run(null, "--console", dwg, "THLRUN", $"acad-sheets?import={gbk}", "QSAVE");
            Assert.Contains("预览 2 处改动", preview);
            Assert.Equal("甲", SheetsTests.Rows(Acad.Read(dwg), tpl)[1].V("图名"));

            // apply=1 writes the changes and leaves exactly one backup copy next to the drawing.
            t.Run(null, "--console", dwg, "THLRUN", $"acad-sheets?import={gbk};apply=1", "QSAVE");
            Assert.Single(Directory.GetFiles(t.Dir, "site.THL备份-*.dwg"));
            var after = SheetsTests.Rows(Acad.Read(dwg), tpl);
            // The 乙-新 edit in the layout-name column renames the layout.
            Assert.Equal(new[] { "Layout1", "甲", "乙-新", "丙" }, after.Select(r => r.Layout));
            Assert.Equal("总平面图", after[1].V("图名"));
        }

        [Fact]
        public void Bump_TakesTheNextVersionAndFillsTheFirstEmptyRevisionRow()
        {
            using var t = new Acad();
            var (tpl, dwg) = Stamped(t);
            // apply=0 is a dry run: the report shows A→B but the saved drawing keeps A.
            var dry = t.Run(null, "--console", dwg, "THLRUN", "acad-sheets?bump=1;apply=0", "QSAVE");
            Assert.Contains("版本：「A」→「B」", dry);
            Assert.Equal("A", SheetsTests.Rows(Acad.Read(dwg), tpl)[1].V("版本"));

            // Revision row 1 already holds A from Stamped, so the bump writes B and the given
            // description, date and reviser into row 2.
            t.Run(null, "--console", dwg, "THLRUN", "acad-sheets?bump=1;revdesc=REISSUE;revdate=01-Dec-2026;revby=ZS", "QSAVE");
            var r = SheetsTests.Rows(Acad.Read(dwg), tpl)[2];
            Assert.Equal(new[] { "B", "A", "B", "REISSUE", "01-Dec-2026", "ZS" },
                new[] { r.V("版本"), r.V("修订1-版次"), r.V("修订2-版次"), r.V("修订2-说明"), r.V("修订2-日期"), r.V("修订2-修订人") });
        }

        [Fact]
        public void Pdf_OnePagePerSheetInTabOrderAtItsPaperSizeWithBookmarks()
        {
            using var t = new Acad();
            var (_, dwg) = Stamped(t);
            string pdf = t.Path_("out/set.pdf"), all = t.Path_("all.pdf");
            // Three queries in one session: the stamped sheets with a plot style, every layout via
            // pdfall=1, and a dry-run bump, which still writes its PDF.
            var o = t.Run(null, "--console", dwg, "THLRUN", $"acad-sheets?pdf={pdf};pdfctb=monochrome.ctb", "THLRUN", $"acad-sheets?pdf={all};pdfall=1",
                "THLRUN", $"acad-sheets?bump=1;apply=0;pdf={t.Path_("bump.pdf")}");
            Assert.Contains("PDF 已生成（3 张）：" + pdf, o);
            Assert.Contains("PDF 已生成（3 张）：" + t.Path_("bump.pdf"), o);
            using (var d = PdfReader.Open(pdf, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(new[] { "甲", "乙", "丙" }, d.Outlines.Select(x => x.Title));
                // Every stamped sheet is plotted at 841×594 mm, A1 landscape.
                Assert.All(d.Pages.Cast<PdfPage>(), p => Assert.Equal((841, 594), ((int)Math.Round(p.Width.Millimeter), (int)Math.Round(p.Height.Millimeter))));
            }
            using (var d = PdfReader.Open(all, PdfDocumentOpenMode.Import))
            {
                // pdfall adds the unstamped Layout1 first in tab order, plotted at its own 420 mm
                // wide A3 page.
                Assert.Equal(new[] { "Layout1", "甲", "乙", "丙" }, d.Outlines.Select(x => x.Title));
                Assert.Equal(420, (int)Math.Round(d.Pages[0].Width.Millimeter));
            }
        }

        [Fact]
        public void Package_FormPagesThenTheDrawings_WithEarlyRevisionDatesFromTheHistory()
        {
            using var t = new Acad();
            var (_, dwg) = Stamped(t);
            var form = t.Path_("form.pdf");
            // A one-page blank PDF serves as the submission form.
            using (var f = new PdfDocument()) { f.AddPage(); f.Save(form); }
            // Only S-01 and S-03 belong to the set; S-09 matches no sheet, so two early dates are
            // filled.
            var hist = t.File("hist.csv", "图号,版本,日期\nS-01,1,01-Jan-2026\nS-03,2,05-Jan-2026\nS-09,1,05-Jan-2026\n");
            string outPdf = t.Path_("pack.pdf");
            // Four runs: a full package limited to 甲 and 丙; one without out=; one whose form file
            // is missing; and one without a form, whose relative out path lands in the test
            // folder.
            var o = t.Run(null, "--console", dwg, "THLRUN", $"acad-sheets?package=1;form={form};out={outPdf};ptitle=一期;subno=S;revno=1;hist={hist};layouts=甲,丙",
                "THLRUN", $"acad-sheets?package=1;form={form}", "THLRUN", $"acad-sheets?package=1;form={t.Path_("none.pdf")};out={outPdf}",
                "THLRUN", "acad-sheets?package=1;out=bare.pdf");
            Assert.Contains("历史版本表补了 2 个早期版本日期", o);
            Assert.Contains("报审包已生成（3 页", o);
            Assert.Contains("没有指定报审 PDF 的保存位置。", o);
            Assert.Contains("找不到报审表 PDF：", o);
            Assert.Contains("报审包已生成（3 页：目录无、报审表无、图纸 3 张）：bare.pdf", o);
            Assert.True(File.Exists(t.Path_("bare.pdf")));
            using var d = PdfReader.Open(outPdf, PdfDocumentOpenMode.Import);
            Assert.Equal(3, d.PageCount);
            // The first page is 595 pt wide, the width of the A4 page PdfSharp adds by default, so
            // the form comes first.
            Assert.Equal(595, (int)Math.Round(d.Pages[0].Width.Point));
            // Bookmarks can be nested, so top-level items and their children are searched
            // together.
            Assert.Contains(d.Outlines.SelectMany(x => x.Outlines.Append(x)).Select(x => x.Title), x => x.Contains("丙"));
        }

        [Fact]
        public void KeepFormat_KeepsTheLeadingCodesUnderlineIncludedAndPutsTheNewText()
        {
            // Leading MText codes such as {\H2.5;\L and \O are kept with the new text, braces in
            // the new text are escaped as \{ \}, and plain text is just replaced.
            Assert.Equal((@"{\H2.5;\LNew}", @"\ON\{1\}", "New"),
                (ExcelSync.KeepFormat(@"{\H2.5;\LOld}", "New"), ExcelSync.KeepFormat(@"\OOld", "N{1}"), ExcelSync.KeepFormat("Old", "New")));
        }

        [Fact]
        public void NextRev_CountsNumbersLettersAndPrefixedRevisions()
        {
            // Empty gives 0, digits count up (9→10), a letter steps (A→B), Z goes on as Z1, and a
            // prefix keeps its number counting (R2→R3).
            Assert.Equal(new[] { "0", "1", "10", "B", "Z1", "R3" }, new[] { "", "0", "9", "A", "Z", "R2" }.Select(ExcelSync.NextRev));
        }

        [Fact]
        public void Diff_MatchesRowsByLocatorAndOffersRenamesOnlyForLayouts()
        {
            using var t = new Acad();
            // The second row stands for a title block with no layout, such as one in model space.
            var rows = new List<TitleRow>
            {
                new() { Locator = "A", Layout = "A", Values = { ["图号"] = "1" } },
                new() { Locator = "1F", Layout = "", Values = { ["图号"] = "2" } },
            };
            // The CSV row order differs from the list and rows match by locator: 1F's layout-name
            // edit is dropped because that row has no layout, A's rename to B is offered, and ZZ
            // matches nothing.
            var csv = t.File("d.csv", "序号,类型,定位（勿改）,布局名,图号\n1,x,1F,新,2b\n2,x,A,B,1\n3,x,ZZ,C,9\n");
            var ch = ExcelSync.Diff(rows, csv);
            // Sorting makes the check independent of the order Diff returns changes in.
            Assert.Equal(new[] { "1F 图号 2b", "A 布局名 B" }, ch.Select(c => c.Row.Locator + " " + c.Field + " " + c.New).OrderBy(x => x));
        }
    }
}
