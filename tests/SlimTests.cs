/*
 * Runs the DWG slimming commands through the console host and through a scripted dialog, all on
 * the Plan drawing. THLSLIM reads its options from the first Run argument and writes to out= with
 * a log. THLRUN dwg-slim works on the current drawing or a list of files and writes
 * "<name>_瘦身.dwg" beside the source or into outdir=. The tests check the slimmed content, the log
 * and console messages, the refusals when arguments are missing, and the dialog's saved settings.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Galrano.DwgSlim;
using Xunit;

namespace Galrano.Tests
{
    public class SlimTests
    {
        /// <summary>Imported-CAD block, a chain of short lines, a tiny line and arc, a well
        /// block with clutter, two identical doors and unreferenced symbols.</summary>
        internal const string Plan = @"LAYER name=PIPE color=1
LAYER name=UNUSED
LINE layer=PIPE from=0,0 to=10,0.1
LINE layer=PIPE from=10,0.1 to=20,0
LINE layer=PIPE from=20,0 to=30,0.1
LINE layer=PIPE from=30,0.1 to=40,0
LINE layer=PIPE from=40,0 to=40,10
LINE layer=PIPE from=40,10 to=40,20
LINE layer=PIPE from=100,100 to=100.3,100.4
ARC layer=PIPE center=200,200 r=1 start=0 end=1.5
INSERT layer=建筑底图 block=建筑底图-x_dwg-12-平面 at=5000,0 rotation=0.3
INSERT layer=WELL block=污水井-1 at=3000,3000
INSERT block=DOOR-A at=0,500
INSERT block=DOOR-B at=0,900
BLOCK name=建筑底图-x_dwg-12-平面
LINE from=0,0 to=10000,0
BLOCK name=污水井-1
LWPOLYLINE closed=1 v=0,0;1200,0;1200,1200;0,1200
LWPOLYLINE closed=1 v=100,100;1100,100;1100,1100;100,1100
LWPOLYLINE closed=1 v=350,350;850,350;850,850;350,850
LINE from=150,400 to=150,600
CIRCLE center=600,600 r=30
TEXT at=500,200 height=60 text=W
BLOCK name=DOOR-A
LINE from=0,0 to=900,0
ARC r=900 end=1.5707963267948966
BLOCK name=DOOR-B
LINE from=0,0 to=900,0
ARC r=900 end=1.5707963267948966
BLOCK name=ORPHAN
CIRCLE layer=UNUSED r=5
";

        [Fact]
        public void Thlslim_SlimsTheActiveDrawingOnceAndSavesToOut()
        {
            using var t = new Acad();
            var src = t.File("plan.dwg", Plan);
            string outP = t.Path_("out.dwg"), log = t.Path_("slim.log");
            // THLSLIM is issued twice in the same session; the log check below expects only one
            // run to start.
            t.Run($"out={outP};log={log};nocad=1;wells=1;minsize=5", "--console", src, "THLSLIM", "THLSLIM");

            var db = Acad.Read(outP);
            // With nocad=1, the imported-CAD block is expected to be gone.
            Assert.True(Acad.Block(db, "建筑底图-x_dwg-12-平面").IsNull);
            var pl = Assert.Single(Acad.Model<Polyline>(db));
            // The PIPE chain 0,0 → 10,0.1 → … → 40,0 → 40,10 → 40,20 becomes three vertices. The
            // 0.1 zig-zags and the collinear point 40,10 are dropped, and the corner at 40,0 is
            // kept.
            Assert.Equal(new[] { "0,0", "40,0", "40,20" }, Enumerable.Range(0, pl.NumberOfVertices).Select(i => pl.GetPoint2dAt(i).X + "," + pl.GetPoint2dAt(i).Y));
            // With minsize=5, the 0.5-long line and the 1.5-long arc are gone, which leaves no
            // other curves.
            Assert.Empty(Acad.Model<Curve>(db).Where(c => c is not Polyline));
            var well = Acad.Entities<Entity>(db, Acad.Block(db, "污水井-1"));
            // wells=1 keeps the well's three squares and its text and drops the short line and the
            // circle: 4 of the 6 entities.
            Assert.Equal(3, well.OfType<Polyline>().Count());
            Assert.Single(well.OfType<DBText>());
            Assert.Equal(4, well.Count);
            // DOOR-B has the same content as DOOR-A, so it is merged and every DOOR reference
            // points to DOOR-A.
            Assert.True(Acad.Block(db, "DOOR-B").IsNull);
            Assert.All(Acad.Model<BlockReference>(db).Where(b => b.Name.StartsWith("DOOR")), b => Assert.Equal("DOOR-A", b.Name));
            // ORPHAN is never inserted and is purged. UNUSED was used only inside it, so the layer
            // goes too.
            Assert.True(Acad.Block(db, "ORPHAN").IsNull);
            Assert.False(Acad.HasLayer(db, "UNUSED"));
            var text = File.ReadAllText(log);
            // One start line in the log shows the second THLSLIM did not process the drawing
            // again.
            Assert.Single(text.Split('\n'), l => l.Contains("开始"));
            Assert.Contains("完成：" + outP, text);
        }

        [Fact]
        public void Thlslim_WithoutOutLogsTheMissingPath()
        {
            using var t = new Acad();
            var log = t.Path_("slim.log");
            t.Run($"log={log}", "--console", t.File("plan.dwg", Plan), "THLSLIM");
            // Without out=, the failure is written to the log as an ArgumentException, not shown
            // in the console.
            Assert.Contains("失败：System.ArgumentException: 缺少 out= 输出路径", File.ReadAllText(log));
        }

        [Fact]
        public void Thlrun_SlimsTheSavedCurrentDrawingFromItsFile()
        {
            using var t = new Acad();
            var src = t.File("plan.dwg", Plan);
            // A saved drawing with no changes is processed from a copy read from its file.
            var o = t.Run(null, "--console", src, "THLRUN", "dwg-slim?current=1;wells=0");
            Assert.Contains("（从已保存的文件读一份副本处理）", o);
            Assert.Contains("DWG 瘦身完成 1/1", o);
            var db = Acad.Read(t.Path_("plan_瘦身.dwg"));
            // With wells=0, the well block keeps all six entities.
            Assert.Equal(6, Acad.Entities<Entity>(db, Acad.Block(db, "污水井-1")).Count);
            // The source file text is unchanged, so the output goes only to plan_瘦身.dwg.
            Assert.Equal(Plan, File.ReadAllText(src));
        }

        [Fact]
        public void Thlrun_SlimsAnUnsavedDrawingFromMemory()
        {
            using var t = new Acad();
            // No file is opened, so the current drawing is an unsaved Drawing1 and is copied from
            // memory instead.
            var o = t.Run(null, "--console", "THLRUN", "dwg-slim?current=1");
            Assert.Contains("（有未保存的改动：复制一份内存副本处理）", o);
            Assert.True(File.Exists(t.Path_("Drawing1_瘦身.dwg")));
        }

        [Fact]
        public void Thlrun_SlimsListedFilesIntoOutdir()
        {
            using var t = new Acad();
            // The output folder's name contains '=', and the files below are expected in that
            // folder, so the option value is used whole past its first '='.
            string a = t.File("a.dwg", Plan), b = t.File("b.dwg", "LINE from=0,0 to=1,1\n"), dir = t.Path_("out=1");
            // The spaces around the | separators are trimmed, and the missing third file is
            // reported and counted in the total.
            var o = t.Run(null, "--console", "THLRUN", $"dwg-slim?files={a}| {b} |{t.Path_("nope.dwg")};outdir={dir}");
            Assert.Contains("DWG 瘦身完成 2/3", o);
            Assert.Contains("找不到：" + t.Path_("nope.dwg"), o);
            // Sizes are written in MB with one decimal, before and after.
            Assert.Contains("a.dwg：0.0 MB → 0.0 MB", o);
            Assert.True(File.Exists(Path.Combine(dir, "a_瘦身.dwg")) && File.Exists(Path.Combine(dir, "b_瘦身.dwg")));
        }

        [Fact]
        public void Thlrun_InTheConsoleWithoutArgumentsAsksForThem()
        {
            using var t = new Acad();
            // Without a dialog in the console, the command names the two ways to choose input.
            Assert.Contains("DWG 瘦身：无界面运行时需要参数（current=1 或 files=...）。", t.Run(null, "--console", "THLRUN", "dwg-slim"));
        }

        [Fact]
        public void Thlrun_WithoutArgumentsOpensTheDialogThatChecksAndRuns()
        {
            using var t = new Acad();
            var src = t.File("plan.dwg", Plan);
            // said collects the text of each message box the script closes, in order.
            var said = new List<string>();
            // Mono closes a modal form as soon as a button sets its DialogResult, so the first
            // dialog ends after its message although the handler asks to stay open.
            Dialogs.Run(t, new[]
            {
                Dialogs.Click("dwg-slim", "批量"),
                Dialogs.Click("dwg-slim", "开始瘦身"),
                Dialogs.Close("DWG 瘦身", said),
                Dialogs.Click("dwg-slim", "开始瘦身", f => Dialogs.Find<System.Windows.Forms.CheckBox>(f, "井只留").Checked = false),
                Dialogs.Close("eldaria · DWG 瘦身", said),
            }, src, "THLRUN", "dwg-slim", "THLRUN", "dwg-slim");
            // The first start, after 批量 and with no files added, is refused with a request to add
            // DWGs.
            Assert.Equal("请先「添加…」要瘦身的 DWG。", said[0]);
            // The second dialog, with the 井只留 box cleared, runs on the current drawing and reports
            // 1 of 1 done.
            Assert.StartsWith("DWG 瘦身完成 1/1", said[1]);
            // The cleared box is saved as wells=0 in the dialog's settings file.
            Assert.Contains("wells=0", File.ReadAllLines(Path.Combine(t.Config, "settings", "dwg-slim.txt")));
            Assert.True(File.Exists(t.Path_("plan_瘦身.dwg")));
        }
    }
}
