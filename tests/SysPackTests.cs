/*
 * Tests the system-submission workflow, which stamps a sheet set, lays a system underlay under it
 * and builds a PDF package. SheetSet makes a two-sheet set from a learned template and aims
 * key-plan viewports. Form writes an empty one-page PDF to use as the form. The console test runs
 * the whole workflow, then reruns it to check reuse, underlay switching and skipped steps. The
 * window test drives SysPackForm by keys and clicks. WriteTitles and Check are also tested
 * directly on a layout with a full revision table. InOrder checks that the messages come in order,
 * and Doc builds Document objects for the direct calls.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Galrano.Acad.Sheets;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Galrano.Tests
{
    public class SysPackTests
    {
        /// <summary>A system underlay as Revit exports it: pale layers, a style whose font is
        /// missing, a duplicate line, layers the default rules fade, and the points that match
        /// the sheet set's 「定位」 line 5000,5000 lower left.</summary>
        const string Sys = @"LAYER name=E-POWR color=2
LAYER name=C-TOPO-1 color=3
LAYER name=建筑底图 color=4
STYLE name=RVT font=missing.shx
LINE layer=E-POWR from=5000,5000 to=55000,5000
LINE layer=E-POWR from=5000,5000 to=55000,5000
LINE layer=C-TOPO-1 from=0,0 to=60000,30000
LINE layer=建筑底图 from=0,30000 to=60000,0
TEXT layer=E-POWR style=RVT at=6000,6000 height=500 text=11KV
";

        /// <summary>
        /// The first line uses the underlay's layer E-POWR and sits with its label inside the
        /// closed box from -5,70 to 80,110. The line at x=500 and its label are outside the box on
        /// the default layer.
        /// </summary>
        const string Legend = "LINE layer=E-POWR from=0,100 to=30,100\nTEXT at=40,98 height=5 text=11KV电缆\n"
            + "LWPOLYLINE closed=1 v=-5,70;80,70;80,110;-5,110\nLINE from=500,100 to=530,100\nTEXT at=540,98 height=5 text=其他\n";

        /// <summary>A saved sheet set: sheets 甲 and 乙 at 1:100, numbered S-01, S-02, version A
        /// with its first revision row, each with a small key-plan viewport (drawn by hand, as
        /// MVIEW would) that keyplan=1 aims; a 「定位」 line in model space.</summary>
        static (FrameTemplate Tpl, string Dwg) SheetSet(Acad t)
        {
            var tpl = SheetsTests.Learn(t);
            // The 定位 line starts at 10000,10000, while the underlay's matching points start at
            // 5000,5000. Aligning them means placing the underlay at 5000,5000 (10000 − 5000),
            // which is checked later.
            var dwg = t.File("set.dwg", SheetsTests.Site(4, 1) + "LINE layer=定位 from=10000,10000 to=60000,10000\n");
            // Two 50000 × 30000 areas at 1:100, numbered S-01 and S-02, with version A and
            // revision row 1 filled on every sheet.
            t.Run(null, "--console", dwg, "THLRUN", "acad-sheets?new=0,0,50000,30000,100,甲|50000,0,100000,30000,100,乙;number=S-{n:00};all.版本=A;all.修订1-版次=A;all.修订1-说明=FIRST", "QSAVE");
            // The saved drawing is text in this host. A second VIEWPORT (1:1000, 100 × 70 at
            // 770,400) is added right after each sheet's viewport on layer GALRANO-视口.
            File.WriteAllText(dwg, Regex.Replace(File.ReadAllText(dwg), "VIEWPORT .*layer=GALRANO-视口 .*\n", m => m.Value + "VIEWPORT center=770,400 width=100 height=70 scale=0.001 on=1\n"));
            // keyplan=1 must find and aim the added viewport on both sheets.
            Assert.Contains("关键图已更新 2 张", t.Run(null, "--console", dwg, "THLRUN", "acad-sheets?keyplan=1", "QSAVE"));
            return (tpl, dwg);
        }

        static string Form(Acad t)
        {
            var form = t.Path_("form.pdf");
            // The PDF is saved and disposed before its path is returned, so the workflow can read
            // it.
            using (var f = new PdfDocument()) { f.AddPage(); f.Save(form); }
            return form;
        }

        /// <summary>Each text appears in the log after the one before it.</summary>
        static void InOrder(string log, params string[] texts)
        {
            int at = 0;
            // Each search starts where the previous text was found. A text that is not found gives
            // -1 and fails with the missing text in the message.
            foreach (var s in texts) { at = log.IndexOf(s, at, StringComparison.Ordinal); Assert.True(at >= 0, "missing after its predecessor: " + s); }
        }

        /// <summary>
        /// Builds a Document for an already-read database through the non-public (Database, name)
        /// constructor, named after the database's file.
        /// </summary>
        static Document Doc(Database db) =>
            (Document)Activator.CreateInstance(typeof(Document), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { db, db.Filename }, null)!;

        [Fact]
        public void Syspack_TidiesAttachesScalesPlacesTheLegendWritesTheTitlesAndPacks_ThenReusesSwitchesAndSkips()
        {
            using var t = new Acad();
            var (tpl, dwg) = SheetSet(t);
            string sys = t.File("sys.dwg", Sys), lv = t.File("lv.dwg", "LAYER name=E-LV color=2\nLINE layer=E-LV from=5000,5000 to=55000,5000\n"), pdf = t.Path_("pack/S1.pdf");
            // scale=400 sets the new viewport scale. subno with autonum numbers the sheets S1-1
            // and S1-2. names gives each sheet its {name} in sheettitle. hist is a CSV ledger that
            // has only its header line.
            var args = $"acad-sheets?syspack=1;sys={sys};legend={t.File("legend.dwg", Legend)};form={Form(t)};out={pdf};hist={t.File("hist.csv", "图号,版本,日期\n")};scale=400;"
                + "subno=S1;ptitle=一期;trade=ELE;revno=04;date=01-Dec-2026;desc=RE-ISSUED;by=ZS;autonum=1;names=北|南;sheettitle={name} PLAN";
            var before = File.ReadAllText(dwg);
            // The first run points sys= at a file that does not exist, so it must stop before
            // touching anything.
            var o = t.Run(null, "--console", dwg, "THLRUN", args.Replace(sys, t.Path_("none.dwg")), "QSAVE");
            Assert.Contains("没开始，先处理这些：\n- 系统底图 DWG 找不到：", o);
            // The check runs before any change, so even with QSAVE the drawing file is byte for
            // byte the same.
            Assert.Equal(before, File.ReadAllText(dwg));
            // revs=bump raises every sheet from version A to B.
            o = t.Run(null, "--console", dwg, "THLRUN", args + ";revs=bump", "QSAVE");
            InOrder(o, "出 2 张：甲=S1-1 vA→B、乙=S1-2 vA→B", "出图美化：sys.dwg", "  缺字体的文字样式：1 个", "  删重叠的重复直线：1 条", "  → sys_出图.dwg",
                "图框里还没有底图", "套图完成（按「定位」线自动对位", "布局「甲」1:100 → 1:400", "图例已放 2 张", "已改 16 处", "报审包已生成（3 页", "系统报审完成");

            var db = Acad.Read(dwg);
            var rows = SheetsTests.Rows(db, tpl).Skip(1).ToList();
            // Sheet 甲 gets the new number, the title from names, and 张号 1 of 2. Revision row 1
            // keeps A, and row 2 holds the new issue: B with the given description, date and
            // initials.
            Assert.Equal(new[] { "S1-1", "北 PLAN", "01 OF 02", "B", "A", "B", "RE-ISSUED", "01-Dec-2026", "ZS" },
                new[] { "图号", "图名", "张号", "版本", "修订1-版次", "修订2-版次", "修订2-说明", "修订2-日期", "修订2-修订人" }.Select(rows[0].V));
            Assert.Equal("02 OF 02", rows[1].V("张号"));
            var under = Acad.Model<BlockReference>(db).Single(b => b.Layer == "GALRANO-底图");
            // The underlay is an xref on GALRANO-底图 at 5000,5000, pointing to the tidied copy
            // sys_出图.dwg beside sys.dwg rather than to sys.dwg.
            Assert.Equal((5000.0, 5000.0, sys.Replace("sys.dwg", "sys_出图.dwg")), (under.Position.X, under.Position.Y, SheetsTests.Open<BlockTableRecord>(db, under.BlockTableRecord).PathName));
            var sheet = ZonesTests.Paper(db, "甲");
            // The second viewport on 甲 is the main sheet viewport; after scaling it is 1/400.
            Assert.Equal(1 / 400.0, sheet.OfType<Viewport>().ElementAt(1).CustomScale, 12);
            Assert.Single(sheet, e => e.Layer == "GALRANO-图例");
            // The package written to out= has three pages.
            using (var d = PdfReader.Open(pdf, PdfDocumentOpenMode.Import)) Assert.Equal(3, d.PageCount);

            // The same arguments run again, then a run with lv.dwg. That second run turns off
            // tidying, packaging and rescaling, so its scale=200 should not apply.
            o = t.Run(null, "--console", dwg, "THLRUN", args, "THLRUN", $"acad-sheets?syspack=1;sys={lv};tidy=0;package=0;doscale=0;scale=200", "QSAVE");
            // The tidied copy is reused because it is newer than its source. The titles are
            // already at B, so nothing is written. The underlay then switches to lv.dwg.
            InOrder(o, "出图美化：用已有的 sys_出图.dwg（比原图新）", "图签：没有要改的", "报审包已生成", "底图换成：lv.dwg", "底图里 1 个浅色图层", "系统报审完成");
            Assert.DoesNotContain("出图美化：lv.dwg", o);
            // Only the first run rescales, because the second has doscale=0.
            Assert.Single(Regex.Matches(o, "统一比例完成"));
            db = Acad.Read(dwg);
            // The underlay block keeps the name sys_出图 but now points to lv.dwg.
            Assert.Equal(lv, SheetsTests.Open<BlockTableRecord>(db, Acad.Block(db, "sys_出图")).PathName);
            // 乙 keeps 1:400 from the earlier run, not the 1:200 of the last one.
            Assert.Equal(1 / 400.0, ZonesTests.Paper(db, "乙").OfType<Viewport>().ElementAt(1).CustomScale, 12);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                // The xref layer is reached through its dependent name, sys_出图|E-LV.
                var c = ((LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))["sys_出图|E-LV"], OpenMode.ForRead)).Color;
                // The layer's ACI colour 2 is replaced by the RGB value 140,140,0.
                Assert.Equal((140, 140, 0), (c.ColorValue.R, c.ColorValue.G, c.ColorValue.B));
            }
        }

        [Fact]
        public void SysFormSnap_WritesTheWindowAsAPngOfItsSize()
        {
            using var t = new Acad();
            var dwg = t.File("set.dwg", SheetsTests.Site(4, 1));
            var png = t.Path_("form.png");
            // This run is not in console mode. The doubled braces send a literal {f} in each
            // preset key of snapst.
            Assert.Contains("表单截图：" + png, t.Run(null, dwg, "THLRUN", $"acad-sheets?sysformsnap={png};snapst=sp.subno_{{f}}=S1|sp.title_{{f}}=一期"));
            using var bmp = new System.Drawing.Bitmap(png);
            Assert.True(bmp.Width >= 1000 && bmp.Height >= 830);
            // Presets given by snapst do not create the sheets settings file.
            Assert.False(File.Exists(Path.Combine(t.Config, "settings", "acad-sheets.txt")));
        }

        [Fact]
        public void Window_FromTheSheetTable_NumbersRefusesFixesTheDrawingAndPacks()
        {
            using var t = new Acad();
            var (tpl, dwg) = SheetSet(t);
            string sys = t.File("sys.dwg", Sys), form = Form(t), pdf = t.Path_("pack/S1.pdf");
            var said = new List<string>();
            var listed = new List<string>();
            // All lists every control at any depth, each parent before its children.
            static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
            // The text boxes are found by their Tag key, the same key used for the saved settings
            // checked at the end.
            static TextBox Box(Form f, string key) => All(f).OfType<TextBox>().Single(x => Equals(x.Tag, key));
            static DataGridView Grid(Form f) => All(f).OfType<DataGridView>().Single();
            // Adds one line per grid row, with the cell values joined by spaces, so each snapshot
            // can be compared as text.
            void Rows(Form f) => listed.AddRange(Grid(f).Rows.Cast<DataGridViewRow>().Select(r => string.Join(" ", r.Cells.Cast<DataGridViewCell>().Select(c => c.Value))));
            // Also records whether a grid cell is still in edit mode, as the "False" entries in
            // the expected list.
            void Edit(Form f) { Rows(f); listed.Add($"{Grid(f).IsCurrentCellInEditMode}"); }
            Func<Form, bool> Do(Action<Form> act, string button) => f =>
            {
                if (f is not SysPackForm) return false;
                act(f);
                var b = Dialogs.Find<Button>(f, button);
                // The click is posted with BeginInvoke, so it runs from the form's message loop
                // after this handler has returned true.
                f.BeginInvoke(new Action(b.PerformClick));
                return true;
            };
            Dialogs.Run(t, new[]
            {
                Dialogs.Click("acad-sheets", "系统报审"),
                // Keys as a person presses them, before any message box: Mono under a bare X server
                // gives the grid no keys once a box has closed.
                Dialogs.Type(f => f is SysPackForm ? Grid(f) : null, 2, 0, "P-1\t北 PLAN\tZ\tC\nP-2\t南 PLAN\tZ\tC\n", "key ctrl+v", f =>
                {
                    Rows(f);
                    Box(f, "sp.subno_set").Text = "S1"; Dialogs.Find<Button>(f, "按报审编号编图号").PerformClick(); Rows(f);
                }),
                Dialogs.Type(f => f is SysPackForm ? Grid(f) : null, 3, 1, " PLAN", "key N ctrl+v Return", Edit),
                Do(f => { Edit(f); Box(f, "sp.subno_set").Text = ""; }, "按报审编号编图号"),
                Dialogs.Close("系统报审", said),
                Do(f => { Box(f, "sp.subno_set").Text = "S1"; Box(f, "sp.sys_set").Text = t.Path_("none.dwg"); }, "只改图纸"),
                Dialogs.Close("系统报审", said),
                Do(f =>
                {
                    Box(f, "sp.sys_set").Text = sys; Box(f, "pk.form").Text = form; Box(f, "sp.out_set").Text = pdf;
                    Dialogs.Find<Button>(f, "版本全部").PerformClick();
                }, "只改图纸"),
                Dialogs.Close("系统报审 · 完成", said),
                Do(_ => { }, "生成报审包"),
                f => { if (f.Text != "系统报审") return false; said.Add(Dialogs.Message(f)); f.DialogResult = DialogResult.Yes; return true; },
                Dialogs.Close("系统报审 · 完成", said),
                Do(_ => { }, "关闭"),
                f => { if (f.Name != "acad-sheets") return false; f.Close(); return true; },
            }, dwg, "THLRUN", "acad-sheets?ui=list");
            // listed holds the grid snapshots in order: the original S numbers, then the S1
            // numbers, then the pasted P numbers and titles. The last snapshot shows the typed N
            // PLAN only in the second row. The Z is not kept in any of them.
            Assert.Equal(new[] { "True 甲 S-01 甲 A A", "True 乙 S-02 乙 A A", "True 甲 S1-1 甲 A A", "True 乙 S1-2 乙 A A", "True 甲 P-1 北 PLAN A C", "True 乙 P-2 南 PLAN A C", "False",
                "True 甲 P-1 北 PLAN A C", "True 乙 P-2 N PLAN A C", "False" }, listed);
            // Numbering with an empty submission number is refused, so P-1 and P-2 survive to the
            // end.
            Assert.Equal("先填报审编号。", said[0]);
            // Only the missing underlay stops 只改图纸. The message lists each problem as a bullet.
            Assert.StartsWith("还不能开始，先处理这些：\n\n• 系统底图 DWG 找不到：", said[1]);
            Assert.StartsWith("系统报审完成", said[2]);
            // Packaging asks first and warns that no contents Excel was chosen. The script answers
            // Yes.
            Assert.Contains("\n• 没选目录 Excel：报审包不带目录页。\n", said[3]);
            Assert.StartsWith("系统报审完成", said[4]);
            using (var d = PdfReader.Open(pdf, PdfDocumentOpenMode.Import)) Assert.Equal(3, d.PageCount);
            var rows = SheetsTests.Rows(Acad.Read(dwg), tpl).Skip(1).ToList();
            // 版本全部 raised both sheets to B, and the typed title is stored in the drawing.
            Assert.Equal(new[] { "P-1 北 PLAN B", "P-2 N PLAN B" }, rows.Select(r => $"{r.V("图号")} {r.V("图名")} {r.V("版本")}"));
            var st = Plugin.LoadSettings();
            // The submission number and underlay path from the last edits are saved in the plugin
            // settings.
            Assert.Equal(("S1", sys), (st["sp.subno_set"], st["sp.sys_set"]));
        }

        /// <summary>A layout's title block with three revision rows, all filled.</summary>
        const string Titled = @"BLOCK name=*Paper_Space
INSERT block=THL图签_T
ATTRIB tag=图号 text=N-1
ATTRIB tag=图名 text=甲
ATTRIB tag=张号
ATTRIB tag=日期3
ATTRIB tag=日期3-2
ATTRIB tag=版本 text=C
ATTRIB tag=修订1-版次 text=A
ATTRIB tag=修订1-说明 text=FIRST
ATTRIB tag=修订1-日期 text=01-Jan-2026
ATTRIB tag=修订1-修订人 text=LW
ATTRIB tag=修订2-版次 text=B
ATTRIB tag=修订2-说明 text=SECOND
ATTRIB tag=修订2-日期 text=01-Feb-2026
ATTRIB tag=修订2-修订人 text=LW
ATTRIB tag=修订3-版次 text=C
ATTRIB tag=修订3-说明 text=THIRD
ATTRIB tag=修订3-日期 text=01-Mar-2026
ATTRIB tag=修订3-修订人 text=ZS
LAYOUT name=甲 block=*Paper_Space tab=1
";

        [Fact]
        public void WriteTitles_AddsTheRevisionRowPushingTheEarliestIntoTheLedgerOnce()
        {
            using var t = new Acad();
            var db = Acad.Read(t.File("sheet.dwg", Titled));
            HostApplicationServices.WorkingDatabase = db;
            var doc = Doc(db);
            // One sheet gets revision D. Titled already fills all three revision rows, so the
            // earliest must make room.
            var o = new SysOpts { Date = "1-Dec-2026", Desc = "REISSUE", Sheets = { new SysSheet { Layout = "甲", Number = "N-1", Title = "甲", NewRev = "D" } } };
            SysPack.WriteTitles(doc, o, SysPack.HistoryPath(db), _ => { });
            var r = ExcelSync.Scan(doc, new List<FrameTemplate>(), null).Single().Values;
            // The rows shift up, so A leaves and B, C, D remain, with D taking the new description
            // and date. 张号 is 1 of 1. The date is split into a two-digit day in 日期3 and a month
            // name in 日期3-2.
            Assert.Equal(new[] { "01 OF 01", "01", "Dec", "D", "B", "C", "D", "REISSUE", "01-Dec-2026", "ZS" },
                new[] { "张号", "日期3", "日期3-2", "版本", "修订1-版次", "修订2-版次", "修订3-版次", "修订3-说明", "修订3-日期", "修订3-修订人" }.Select(k => r[k]));
            // A second call finds D already written and changes nothing.
            Assert.Equal("图签：没有要改的", SysPack.WriteTitles(doc, o, SysPack.HistoryPath(db), _ => { }));
            // The shifted-out row A is written once to the ledger beside the drawing, and not
            // again on the second call.
            Assert.Equal(new[] { "N-1,A,01-Jan-2026" }, File.ReadAllLines(t.Path_("sheet.修订历史.csv")));
        }

        [Fact]
        public void Check_RefusesWithEachReasonAndWarnsOfAMissingLegend()
        {
            using var t = new Acad();
            var doc = Doc(Acad.Read(t.File("sheet.dwg", Titled)));
            // Keeps each message only up to its first '（', '：' or '，', so the reasons can be
            // compared without their details.
            List<string> Bad(Document d, SysOpts o) => SysPack.Check(d, o, out _).Select(x => x.Split('（', '：', '，')[0]).ToList();
            // "X" and "X " count as the same number once the trailing space is ignored.
            var two = new List<SysSheet> { new() { Layout = "甲", Number = "X" }, new() { Layout = "乙", Number = "X " } };
            // The reasons are listed in order: no underlay, unreadable date, duplicate numbers, no
            // submission number, no output PDF.
            Assert.Equal(new[] { "还没选「系统底图 DWG」", "出图日期「2026/12/01」看不懂", "图号重复", "「报审编号」没填", "「输出 PDF」没填。" },
                Bad(doc, new SysOpts { Date = "2026/12/01", Sheets = two }));
            var o = new SysOpts { SysDwg = t.Path_("none.dwg"), LegendDwg = t.Path_("none-legend.dwg"), SubNo = "S", OutPdf = t.Path_("o.pdf"), Sheets = { new() { On = false } } };
            // A missing underlay file and a table with nothing ticked are reasons to refuse. A
            // missing legend is not.
            Assert.Equal(new[] { "系统底图 DWG 找不到", "图纸表里一张都没勾" }, Bad(doc, o));
            // After the missing legend, Check turns legend placing off rather than refusing.
            Assert.False(o.DoLegend);
            Assert.Equal(new[] { "这张图还没保存过", "还没选「系统底图 DWG」", "没认出图签", "「输出 PDF」没填。" },
                Bad(Doc(new Database(true, false)), new SysOpts { SubNo = "S", Sheets = two.Take(1).ToList() }));
            // A drawing read from a .dwt template file counts as not yet saved.
            Assert.Equal("这张图还没保存过", Bad(Doc(Acad.Read(t.File("acad.dwt", Titled))), new SysOpts { SubNo = "S", OutPdf = t.Path_("o.pdf"), Sheets = two.Take(1).ToList() })[0]);
        }
    }
}
