/*
 * Drives the sheet-set command end to end through the test host and reads the saved drawings back
 * for assertions. Frame and Site are drawing text that the Acad helper turns into DWG files. Learn
 * has to run before any sheet is made, because new= is refused while no template exists. Later
 * tests read every layout with Sheets.Read and compare the rows in tab order. The tests at the end
 * call the static helpers of Sheets directly, with no command run. Each test that runs commands
 * creates and disposes its own Acad, so settings and files do not carry over between tests.
 */
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Galrano.Acad.Sheets;
using Xunit;

namespace Galrano.Tests
{
    public class SheetsTests
    {
        /// <summary>An A1 frame in millimetres: outer and inner frame, a title strip of labels
        /// with their values, a revision table with one filled row and a keep-out box.</summary>
        internal const string Frame = @"LWPOLYLINE closed=1 v=0,0;841,0;841,594;0,594
LWPOLYLINE closed=1 v=25,10;831,10;831,584;25,584
LINE from=711,10 to=711,584
LINE from=741,10 to=741,140
LINE from=741,200 to=741,220
LINE from=711,30 to=831,30
LINE from=711,50 to=831,50
LINE from=711,70 to=831,70
LINE from=711,90 to=831,90
LINE from=711,110 to=831,110
LINE from=711,220 to=831,220
LWPOLYLINE closed=1 v=711,140;831,140;831,200;711,200
LWPOLYLINE closed=1 v=600,20;700,20;700,60;600,60
TEXT at=713,18 height=3 text=版本
TEXT at=713,38 height=3 text=日期
TEXT at=713,58 height=3 text=设计
TEXT at=713,78 height=3 text=比例
TEXT at=713,98 height=3 text=图号
TEXT at=713,123 height=3 text=图名
TEXT at=713,208 height=3 text=张号
TEXT layer=VAL at=745,18 height=3.5 text=A
TEXT layer=VAL at=745,38 height=3.5 text=2026-11-01
TEXT layer=VAL at=745,58 height=3.5 text=张三
TEXT layer=VAL at=745,78 height=3.5 text=1:100
TEXT layer=VAL at=745,98 height=3.5 text=XM-001
TEXT layer=VAL at=745,123 height=4 text=一层平面图
TEXT layer=VAL at=745,208 height=3.5 text=""01 OF 01""
TEXT at=713,145 height=2.5 text=REV
TEXT at=730,145 height=2.5 text=DESCRIPTION
TEXT at=790,145 height=2.5 text=DATE
TEXT at=815,145 height=2.5 text=BY
TEXT layer=VAL at=713,152 height=2.5 text=0
TEXT layer=VAL at=730,152 height=2.5 text=""FIRST ISSUE""
TEXT layer=VAL at=790,152 height=2.5 text=01-Nov-26
TEXT layer=VAL at=815,152 height=2.5 text=LW
";

        /// <summary>A site plan, 100 × 60 in its units, with roads and labels.</summary>
        internal static string Site(int insunits, double k) => $@"DRAWING insunits={insunits}
LINE layer=ROAD from=0,0 to={100000 * k},{60000 * k}
LINE layer=ROAD from=0,{30000 * k} to={100000 * k},{30000 * k}
TEXT layer=TEXT at={5000 * k},{5000 * k} height={800 * k} text=B1
";

        /// <summary>Learns the frame as 「A1框」 in the run's settings folder.</summary>
        internal static FrameTemplate Learn(Acad t)
        {
            // Writes Frame to frame.dwg and runs the learn action under the template name. The
            // template is written below the run's Config folder, and the Load path two lines down
            // must match that layout: sheet-frames, then the name, then template.txt.
            var o = t.Run(null, "--console", "THLRUN", $"acad-sheets?learn={t.File("frame.dwg", Frame)};tplname=A1框");
            // The console output must mention the cleaned frame. Checking it here stops a failed
            // learn before Load reads a file that is not there.
            Assert.Contains("干净图框", o);
            return FrameTemplate.Load(Path.Combine(t.Config, "sheet-frames", "A1框", "template.txt"));
        }

        /// <summary>
        /// Reads every layout with only the learned template. In these tests the first row is the
        /// default Layout1, which has no title block, so callers often Skip(1).
        /// </summary>
        internal static List<SheetRow> Rows(Database db, FrameTemplate tpl) => Sheets.Read(db, new List<FrameTemplate> { tpl });

        /// <summary>
        /// Opens one object read-only for assertions. Callers only read properties of the result
        /// after the open-close transaction has been disposed.
        /// </summary>
        internal static T Open<T>(Database db, ObjectId id) where T : DBObject
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            return (T)tr.GetObject(id, OpenMode.ForRead);
        }

        [Fact]
        public void Learn_SavesTheCleanFrameAndATemplateWithItsFieldsAreaAndKeepout()
        {
            using var t = new Acad();
            var tpl = Learn(t);
            // Besides the seven labelled title cells, keys for revision-table cells are expected.
            // They are built as 修订, then the row number, a dash and the column. This includes row
            // 2, although Frame fills only row 1.
            foreach (var k in new[] { "图名", "图号", "比例", "设计", "日期", "版本", "张号", "修订1-说明", "修订2-日期" })
                Assert.Contains(tpl.Fields, f => f.Key == k);
            // The sample is the VAL text on the label's line: 图名 sits at y=123, and the value
            // 一层平面图 is at 745,123.
            Assert.Equal("一层平面图", tpl.Fields.First(f => f.Key == "图名").Sample);
            // The viewport area is the inner frame (25,10 to 831,584) cut back on the right to the
            // title strip's divider at x=711.
            Assert.Equal(new[] { 25.0, 10, 711, 584 }, new[] { tpl.VX0, tpl.VY0, tpl.VX1, tpl.VY1 });
            // The only free-standing closed box, 600,20 to 700,60, becomes the single keep-out,
            // stored as x0, y0, x1, y1.
            Assert.Equal(new[] { 600.0, 20, 700, 60 }, Assert.Single(tpl.Keepouts));
            // The clean frame keeps the label texts and drops the values, so the template can be
            // stamped with other values.
            var clean = Acad.Model<DBText>(Acad.Read(tpl.CleanDwg)).Select(x => x.TextString).ToList();
            Assert.Contains("图名", clean);
            Assert.DoesNotContain("一层平面图", clean);
        }

        [Fact]
        public void New_MakesOneLayoutPerAreaWithFrameTitleBlockViewportAndPlotSettings()
        {
            using var t = new Acad();
            var tpl = Learn(t);
            var dwg = t.File("site.dwg", Site(4, 1));
            // Areas are separated by | and given as x0,y0,x1,y1, then an optional scale and name.
            // The second area has neither, so its scale is chosen and its layout gets the default
            // name. freeze= freezes layers in the new viewports, all.<field> sets a field on every
            // sheet, and ctb= sets the plot style table.
            var o = t.Run(null, "--console", dwg, "THLRUN",
                "acad-sheets?new=0,0,40000,30000,100,总图|0,0,90000,60000|50000,0,100000,40000,50,细部;freeze=TEXT;all.设计=李四;ctb=acad.ctb", "QSAVE");
            // 细部 covers 50000 × 40000 mm, which at 1:50 is 1000 × 800 mm of paper. The usable area
            // is only 686 × 574 (711−25 by 584−10), so a warning is printed, but the scale is kept
            // (see the 50 below).
            Assert.Contains("「细部」1:50 放不下", o);

            var db = Acad.Read(dwg);
            var rows = Rows(db, tpl);
            Assert.Equal(new[] { "Layout1", "总图", "图纸", "细部" }, rows.Select(r => r.Layout));
            // Layout1 has no viewport, so its scale is 0. The unnamed 90000 × 60000 area gets 150:
            // at 1:100 it would need 900 mm of width, more than 686, while at 1:150 it needs 600 ×
            // 400.
            Assert.Equal(new[] { 0.0, 100, 150, 50 }, rows.Select(r => r.Scale));
            var r0 = rows[1];
            // The title comes from the area name, the scale is written as 1:100, and 设计 comes from
            // the all. option rather than the frame's sample value.
            Assert.Equal(new[] { "总图", "1:100", "李四" }, new[] { r0.V("图名"), r0.V("比例"), r0.V("设计") });
            Assert.Equal("A1框", r0.Template);

            var lay = Open<Layout>(db, r0.LayoutId);
            Assert.Equal(("DWG To PDF.pc3", "acad.ctb", PlotType.Window), (lay.PlotConfigurationName, lay.CurrentStyleSheet, lay.PlotType));
            // The media size follows the frame's outer polyline, 841 × 594.
            Assert.Contains("841.00_x_594.00", lay.CanonicalMediaName);
            var paper = Acad.Entities<Entity>(db, lay.BlockTableRecordId);
            // The frame is placed as an external reference at the origin, so paper coordinates
            // equal the template's own coordinates.
            var frame = paper.OfType<BlockReference>().Single(b => Open<BlockTableRecord>(db, b.BlockTableRecord).IsFromExternalReference);
            Assert.Equal(Point3d.Origin, frame.Position);
            // The sheet viewport is taken as the last viewport in the paper block.
            var vp = paper.OfType<Viewport>().Last();
            // The scale is 1/100 = 0.01. The centre is the middle of 0..40000 × 0..30000. The size
            // is 40000/100 by 30000/100 = 400 × 300 mm, and the viewport is locked.
            Assert.Equal((0.01, 20000.0, 15000.0, 400.0, 300.0, true), (vp.CustomScale, vp.ViewCenter.X, vp.ViewCenter.Y, vp.Width, vp.Height, vp.Locked));
            Assert.Equal(new[] { "TEXT" }, vp.GetFrozenLayers().Cast<ObjectId>().Select(i => Open<LayerTableRecord>(db, i).Name));
        }

        [Fact]
        public void New_InAMetreDrawingPicksTheScaleInPaperMillimetres()
        {
            using var t = new Acad();
            var tpl = Learn(t);
            var dwg = t.File("site.dwg", Site(6, 0.001));
            // Site(6, 0.001) is the same site in metres. The area 90 × 60 m equals the 90000 ×
            // 60000 mm area above, so the expected scale is again 150.
            t.Run(null, "--console", dwg, "THLRUN", "acad-sheets?new=0,0,90,60", "QSAVE");
            var row = Rows(Acad.Read(dwg), tpl).Last();
            Assert.Equal(150, row.Scale);
            // CustomScale is paper millimetres per drawing unit: 1000 mm per metre / 150 ≈ 6.667,
            // which is checked to 9 digits.
            Assert.Equal(1000.0 / 150, Acad.Entities<Viewport>(Acad.Read(dwg), Open<Layout>(Acad.Read(dwg), row.LayoutId).BlockTableRecordId).Last().CustomScale, 9);
        }

        [Fact]
        public void Numbering_WritesTheTitleBlocksInTabOrderAndRenamesUniquely_KeptAfterReopening()
        {
            using var t = new Acad();
            var tpl = Learn(t);
            var dwg = t.File("site.dwg", Site(4, 1));
            // The third area repeats the name 甲, so the rename step has a duplicate to resolve.
            t.Run(null, "--console", dwg, "THLRUN", "acad-sheets?new=0,0,1000,1000,100,甲|0,0,1000,1000,100,乙|0,0,1000,1000,100,甲", "QSAVE");
            // {n:000} counts from start=5 in steps of 2, giving 5, 7, 9. {i} is the 1-based
            // position and {total} the count. rename= renames each layout from its 图名 value.
            var o = t.Run(null, "--console", dwg, "THLRUN",
                "acad-sheets?number=XM-{n:000};start=5;step=2;sheetno={i:00} OF {total:00};rename={图名}", "QSAVE");
            Assert.Contains("写入图签 3 张", o);

            // The values are read from the saved file after a fresh open, so they must have been
            // written into the drawing and not only held in memory.
            var rows = Rows(Acad.Read(dwg), tpl).Skip(1).ToList();
            // The second 甲 gets the suffix " (2)", because layout names must be unique.
            Assert.Equal(new[] { "甲", "乙", "甲 (2)" }, rows.Select(r => r.Layout));
            Assert.Equal(new[] { "XM-005", "XM-007", "XM-009" }, rows.Select(r => r.V("图号")));
            Assert.Equal(new[] { "01 OF 03", "02 OF 03", "03 OF 03" }, rows.Select(r => r.V("张号")));
        }

        [Fact]
        public void Toc_ListsTheStampedSheetsButNotItselfAndIsReplacedOnTheNextRun()
        {
            using var t = new Acad();
            var tpl = Learn(t);
            var dwg = t.File("site.dwg", Site(4, 1));
            t.Run(null, "--console", dwg, "THLRUN", "acad-sheets?new=0,0,1000,1000,100,甲|0,0,1000,1000,100,乙;number=A-{n:00}", "QSAVE");
            // Two toc runs in one session. The Single assertion below then requires the second run
            // to replace the first table of contents.
            t.Run(null, "--console", dwg, "THLRUN", "acad-sheets?toc=1;tocno=A-00", "THLRUN", "acad-sheets?toc=1;tocno=A-00", "QSAVE");

            var db = Acad.Read(dwg);
            var toc = Assert.Single(Rows(db, tpl), r => r.Layout == "图纸目录");
            Assert.Equal("A-00", toc.V("图号"));
            var texts = Acad.Entities<DBText>(db, Open<Layout>(db, toc.LayoutId).BlockTableRecordId).Select(x => x.TextString).ToList();
            // Only the header and one number-and-title line per stamped sheet are expected. The
            // contents layout itself and Layout1, which has no title block, are left out.
            Assert.Equal(new[] { "序号", "图号", "图名", "1", "A-01", "甲", "2", "A-02", "乙" }, texts);
        }

        [Fact]
        public void Refusals_NoTemplateYetAndNoArgumentsInTheConsole()
        {
            using var t = new Acad();
            var dwg = t.File("site.dwg", Site(4, 1));
            // new= with no learned template is refused with a message instead of making layouts.
            Assert.Contains("图集管理：还没有图框模板（先用 learn=<图框.dwg>）", t.Run(null, "--console", dwg, "THLRUN", "acad-sheets?new=0,0,10,10"));
            // In the console, the bare command has no dialog to fall back on, so it asks for
            // arguments.
            Assert.Contains("一键出图：无界面运行时需要参数（THLRUN acad-sheets?...）", t.Run(null, "--console", dwg, "THLRUN", "acad-sheets"));
        }

        [Fact]
        public void Number_ExpandsTheCounterIndexTotalAndFields()
        {
            // The row carries only 图名, so any other {field} in a pattern has no value.
            var row = new SheetRow { Values = { ["图名"] = "总图" } };
            // The expected text fits index 2 (0-based), total 5, start 5 and step 2. n = 5 + 2×2 =
            // 9 is padded to 009, i = 3, total is padded to 05, and {图名} is replaced by the row
            // value.
            Assert.Equal("XM-009 3/05 总图", Sheets.Number("XM-{n:000} {i}/{total:00} {图名}", 2, 5, 5, 2, row));
            // With start 1 and step 1, {i} is still 3. The unknown {没有} is replaced by nothing,
            // which leaves the trailing space.
            Assert.Equal("第3张 共5张 ", Sheets.Number("第{i}张 共{total}张 {没有}", 2, 5, 1, 1, row));
        }

        [Fact]
        public void TagOf_AndSafeLayoutName_DropCharactersTheDrawingRefuses()
        {
            Assert.Equal("修订1-说明", Sheets.TagOf("修订1-说明"));
            // The outer spaces are trimmed, and the inner space and the colon become underscores
            // in upper case: " dwg no: " → "DWG_NO_".
            Assert.Equal("DWG_NO_", Sheets.TagOf(" dwg no: "));
            // The characters < > : | are removed and the ends are trimmed. Names are capped at 255
            // characters.
            Assert.Equal("A-1 总图", Sheets.SafeLayoutName(" A-1 <总图>:| "));
            Assert.Equal(255, Sheets.SafeLayoutName(new string('x', 300)).Length);
        }

        [Fact]
        public void AreaAndAvoid_GiveTheUsableRectangleClearOfKeepouts()
        {
            // X0,Y0 is the frame's insertion offset, so the viewport and keep-out coordinates are
            // taken relative to 100,50.
            var t = new FrameTemplate { X0 = 100, Y0 = 50, VX0 = 125, VY0 = 60, VX1 = 811, VY1 = 634, Keepouts = { new[] { 700.0, 70, 800, 110 } } };
            var area = Sheets.Area(t, 1);
            // 125−100 = 25, 60−50 = 10, 811−100 = 711, 634−50 = 584.
            Assert.Equal((25.0, 10.0, 711.0, 584.0), area);
            // The keep-out, relative to the offset, is 600,20 to 700,60. It cuts across the bottom
            // strip, so the bottom rises from 10 to the keep-out's top at 60.
            Assert.Equal((25.0, 60.0, 711.0, 584.0), Sheets.Avoid(t, 1, area));
            // A frame scale of 0.5 halves every coordinate: 25→12.5, 711→355.5.
            Assert.Equal((12.5, 5.0, 355.5, 292.0), Sheets.Area(t, 0.5));
        }

        /// <summary>
        /// These are INSUNITS codes: 4 mm, 5 cm, 6 m, 1 inch, 2 feet. The unitless 0 is treated as
        /// millimetres.
        /// </summary>
        [Theory]
        [InlineData("insunits=4", 1.0)]
        [InlineData("insunits=5", 10.0)]
        [InlineData("insunits=6", 1000.0)]
        [InlineData("insunits=1", 25.4)]
        [InlineData("insunits=2", 304.8)]
        [InlineData("insunits=0", 1.0)]
        public void MmPerUnit_FollowsInsunits(string header, double mm)
        {
            using var t = new Acad();
            Assert.Equal(mm, Sheets.MmPerUnit(Acad.Read(t.File("u.dwg", "DRAWING " + header + "\n"))));
        }

        [Fact]
        public void Write_PutsTheListsLayoutsInItsOrderAndLeavesTheOthersInPlace()
        {
            using var t = new Acad();
            // Four layouts in tab order A, X, B, C, each with its own paper-space block.
            var db = Acad.Read(t.File("d.dwg", "LAYOUT name=A block=*Paper_Space tab=1\nLAYOUT name=X block=*Paper_Space0 tab=2\nLAYOUT name=B block=*Paper_Space1 tab=3\nLAYOUT name=C block=*Paper_Space2 tab=4\n"));
            HostApplicationServices.WorkingDatabase = db;
            // Write takes a Document, so one is built over db through the class's non-public
            // (Database, name) constructor.
            var doc = (Document)Activator.CreateInstance(typeof(Document), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { db, "d.dwg" }, null)!;
            var rows = Sheets.Read(db, new List<FrameTemplate>());
            // The list is C, A, B, and X is left out.
            var list = new List<SheetRow> { rows[3], rows[0], rows[2] };
            Sheets.Write(doc, list, "", null);
            // The listed layouts fill the tab slots of the listed layouts (1, 3, 4) in list order.
            // X, which is not listed, keeps slot 2: C, X, A, B.
            Assert.Equal(new[] { "C", "X", "A", "B" }, Sheets.Read(db, new List<FrameTemplate>()).Select(r => r.Layout));
        }
    }
}
