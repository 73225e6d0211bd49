/*
 * Tests the underlay commands and their alignment code using one random plan of 32 segments. The
 * same plan is written into an original drawing (inside imported-CAD blocks placed by X), into an
 * underlay file (drawn under U) and into host drawings, and each is run through THLRUN in a
 * console session. After each run, AssertCarries checks that the placed reference's block
 * transform maps the plan, as drawn in its file, onto where the original placed it. The last three
 * tests call Aligner.Solve, Aligner.TwoPoint and Dingwei.Find directly.
 */
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Galrano.Acad.Underlay;
using Xunit;

namespace Galrano.Tests
{
    public class UnderlayTests
    {
        /// <summary>A plan of walls with varied lengths and some slanted lines, in the imported
        /// block's own coordinates.</summary>
        static readonly List<(Point3d A, Point3d B)> Plan = MakePlan();

        /// <summary>
        /// Seed 7 makes the plan the same on every run. It has 12 vertical walls with rising x, 10
        /// horizontal walls with rising y, and 10 slanted segments at an angle between 0 and π with
        /// length 200–1500. That is 32 segments, the count checked in several tests below.
        /// </summary>
        static List<(Point3d, Point3d)> MakePlan()
        {
            var r = new Random(7); var l = new List<(Point3d, Point3d)>();
            double x = 0, y = 0;
            for (int i = 0; i < 12; i++) { x += 300 + 600 * r.NextDouble(); l.Add((new Point3d(x, 0, 0), new Point3d(x, 3000 + 3000 * r.NextDouble(), 0))); }
            for (int i = 0; i < 10; i++) { y += 300 + 400 * r.NextDouble(); l.Add((new Point3d(0, y, 0), new Point3d(4000 + 5000 * r.NextDouble(), y, 0))); }
            for (int i = 0; i < 10; i++)
            {
                double a = Math.PI * r.NextDouble(), len = 200 + 1300 * r.NextDouble(); var c = new Point3d(8000 * r.NextDouble(), 5000 * r.NextDouble(), 0);
                l.Add((c, c + new Vector3d(len * Math.Cos(a), len * Math.Sin(a), 0)));
            }
            return l;
        }

        /// <summary>
        /// Applied to a point, this scales first, then rotates about the origin, then shifts. M(0,
        /// 1, dx, dy) is a pure shift.
        /// </summary>
        static Matrix3d M(double rot, double scale, double dx, double dy) =>
            Matrix3d.Displacement(new Vector3d(dx, dy, 0)) * Matrix3d.Rotation(rot, Vector3d.ZAxis, Point3d.Origin) * Matrix3d.Scaling(scale, Point3d.Origin);

        /// <summary>Where the imported block sits in the original; the underlay's own frame; a
        /// copy of the placed plan only shifted.</summary>
        static readonly Matrix3d X = M(0.3, 1, 5000, 2000), U = M(-0.7, 0.5, -300, 800), Shift = M(0, 1, -1000, 500) * X;

        /// <summary>
        /// Round-trip format with the invariant culture, so coordinates written into drawing text
        /// read back exactly and always use a '.' decimal point.
        /// </summary>
        static string N(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        /// <summary>
        /// Writes every plan segment, transformed by m, as one LINE record on the given layer.
        /// </summary>
        static string Lines(Matrix3d m, string layer = "0") => string.Concat(Plan.Select(p =>
        { var a = p.A.TransformBy(m); var b = p.B.TransformBy(m); return $"LINE layer={layer} from={N(a.X)},{N(a.Y)} to={N(b.X)},{N(b.Y)}\n"; }));

        const string Pipes = "LAYER name=PIPE color=1\nLINE layer=PIPE from=0,0 to=20000,0\n";

        /// <summary>
        /// The original holds two imported blocks. The architectural one is on A-底图, placed as X
        /// places it, with the whole plan. The structural one is on S-底图, at the origin, with a
        /// single line. The restore tests expect files named after these blocks with the
        /// _dwg-n-view tail dropped.
        /// </summary>
        static string Orig(Acad t) => t.File("plan.dwg", Pipes + "LAYER name=A-底图 color=4\n"
            + "INSERT layer=A-底图 block=建筑底图-x_dwg-12-平面 at=5000,2000 rotation=0.3\nINSERT layer=S-底图 block=结构-y_dwg-13-平面\n"
            + "BLOCK name=建筑底图-x_dwg-12-平面\n" + Lines(Matrix3d.Identity) + "BLOCK name=结构-y_dwg-13-平面\nLINE from=0,0 to=100,100\n");

        static string Host(Acad t, string extra = "") => t.File("plan_瘦身.dwg", Pipes + extra);
        static string Underlay(Acad t) => t.File("建筑底图-x.dwg", Lines(U));

        /// <summary>
        /// Appends QSAVE so the host file on disk holds the result; returns the console output.
        /// </summary>
        static string Run(Acad t, string host, params string[] inputs) => t.Run(null, new[] { "--console", host }.Concat(inputs).Concat(new[] { "QSAVE" }).ToArray());

        /// <summary>
        /// Single fails unless exactly one reference sits on that layer.
        /// </summary>
        static BlockReference Placed(Database db, string layer) => Acad.Model<BlockReference>(db).Single(b => b.Layer == layer);

        static LayerTableRecord Layer(Database db, string name)
        {
            using var tr = db.TransactionManager.StartTransaction();
            return (LayerTableRecord)tr.GetObject(((LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))[name], OpenMode.ForRead);
        }

        /// <summary>The placed reference carries the plan, as drawn in its file's frame, onto
        /// the plan as placed in the original.</summary>
        static void AssertCarries(BlockReference br, Matrix3d fileFrame, Matrix3d target)
        {
            // Only the start point of each segment is checked, with a tolerance of 0.01: file
            // frame, then block transform, must equal target.
            foreach (var (a, _) in Plan)
                Assert.True(a.TransformBy(fileFrame).TransformBy(br.BlockTransform).DistanceTo(a.TransformBy(target)) < 0.01);
        }

        [Fact]
        public void Restore_AsXrefPlacesEachImportedBlockAtItsOriginalTransformAtTheBottom()
        {
            using var t = new Acad();
            var host = Host(t); var orig = Orig(t);
            var o = Run(t, host, "THLRUN", $"dwg-underlay?mode=restore;orig={orig}");
            Assert.Contains("套图完成（按原图位置", o);
            // The structural block is also written to a file of its own, in the 底图 folder beside
            // the host.
            Assert.True(File.Exists(t.Path_("底图/结构-y.dwg")));
            var db = Acad.Read(host);
            var br = Placed(db, "A-底图");
            // The restored file holds the block's own coordinates, so the file frame is the
            // identity and the reference must reproduce X.
            AssertCarries(br, Matrix3d.Identity, X);
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                Assert.True(btr.IsFromExternalReference);
                Assert.Equal(t.Path_("底图/建筑底图-x.dwg"), btr.PathName);
                // All 32 plan segments are in the external file.
                Assert.Equal(32, btr.Cast<ObjectId>().Count());
                var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
                var order = ((DrawOrderTable)tr.GetObject(ms.DrawOrderTableId, OpenMode.ForRead)).GetFullDrawOrder(0);
                // The first two entries in model-space draw order are the two references, S-底图
                // before A-底图, so both lie under the pipes.
                Assert.Equal(new[] { "S-底图", "A-底图" }, Enumerable.Range(0, 2).Select(i => ((Entity)tr.GetObject(order[i], OpenMode.ForRead)).Layer));
            }
            // Restore keeps the original layer colour 4 and locks the layer unless lock=0 is
            // given.
            Assert.True(Layer(db, "A-底图").IsLocked);
            Assert.Equal(4, Layer(db, "A-底图").Color.ColorIndex);
        }

        [Fact]
        public void Restore_AsBlockPicksGraysUnlocksAndSavesAs()
        {
            using var t = new Acad();
            var saved = t.Path_("saved.dwg");
            // as=block inserts a block instead of an external reference, and pick=建筑 restores only
            // the matching block. gray=1 gives colour 8, lock=0 leaves the layer unlocked, and
            // saveas writes the result to another file.
            Run(t, Host(t), "THLRUN", $"dwg-underlay?mode=restore;orig={Orig(t)};as=block;pick=建筑;gray=1;lock=0;saveas={saved}");
            var db = Acad.Read(saved);
            var br = Assert.Single(Acad.Model<BlockReference>(db));
            Assert.Equal("建筑底图-x", br.Name);
            AssertCarries(br, Matrix3d.Identity, X);
            Assert.Equal(32, Acad.Entities<Line>(db, br.BlockTableRecord).Count);
            Assert.False(Layer(db, "A-底图").IsLocked);
            Assert.Equal(8, Layer(db, "A-底图").Color.ColorIndex);
        }

        [Fact]
        public void Restore_TwoViewsOfOneFileEachKeepTheirOwnFile()
        {
            using var t = new Acad();
            var host = Host(t);
            // Both blocks come from one source name with different view tails; the second file
            // gets a _2 suffix instead of overwriting the first.
            var orig = t.File("two.dwg", "INSERT layer=A block=底图_dwg-1-平面\nINSERT layer=B block=底图_dwg-1-三维 at=5,5\n"
                + "BLOCK name=底图_dwg-1-平面\nLINE from=0,0 to=10,0\nBLOCK name=底图_dwg-1-三维\nCIRCLE center=0,0 r=5\n");
            Run(t, host, "THLRUN", $"dwg-underlay?mode=restore;orig={orig}");
            var db = Acad.Read(host);
            using (var tr = db.TransactionManager.StartTransaction())
                Assert.Equal(new[] { t.Path_("底图/底图.dwg"), t.Path_("底图/底图_2.dwg") },
                    new[] { "A", "B" }.Select(l => ((BlockTableRecord)tr.GetObject(Placed(db, l).BlockTableRecord, OpenMode.ForRead)).PathName));
            Assert.Single(Acad.Model<Line>(Acad.Read(t.Path_("底图/底图.dwg"))));
            Assert.Single(Acad.Model<Circle>(Acad.Read(t.Path_("底图/底图_2.dwg"))));
        }

        [Fact]
        public void Restore_RefusesAMissingOriginalAndOneWithoutImportedBlocks()
        {
            using var t = new Acad();
            // Two runs in one session produce one message each: the first for the missing
            // original, the second for an original that holds only pipes.
            var o = Run(t, Host(t), "THLRUN", $"dwg-underlay?mode=restore;orig={t.Path_("nope.dwg")}",
                "THLRUN", $"dwg-underlay?mode=restore;orig={t.File("other.dwg", Pipes)}");
            Assert.Contains("套图：找不到原图 " + t.Path_("nope.dwg"), o);
            Assert.Contains("套图：原图里没有找到导入的 CAD 底图块", o);
        }

        [Fact]
        public void Attach_WithoutAlignmentOverlaysTheFileOnALockedGrayLayer()
        {
            using var t = new Acad();
            var host = Host(t);
            // With align=none the reference keeps the underlay file's own coordinates, so passing
            // U as both frames means the block transform leaves the plan points where they are.
            Run(t, host, "THLRUN", $"dwg-underlay?mode=attach;file={Underlay(t)};align=none");
            var db = Acad.Read(host);
            AssertCarries(Placed(db, "GALRANO-底图"), U, U);
            // A new layer is created for attached underlays, locked and grey (colour 8) by
            // default.
            Assert.True(Layer(db, "GALRANO-底图").IsLocked);
            Assert.Equal(8, Layer(db, "GALRANO-底图").Color.ColorIndex);
        }

        [Fact]
        public void Attach_AlignsOnTheOriginalsBlockWithAndWithoutRefpick()
        {
            using var t = new Acad();
            var host = Host(t); var orig = Orig(t); var file = Underlay(t);
            // The first run aligns on the original's imported block with the layer left unlocked.
            // The second names the block with refpick. Both references must carry the U-drawn plan
            // onto X.
            var o = Run(t, host, "THLRUN", $"dwg-underlay?mode=attach;file={file};align=ref;ref={orig};lock=0",
                "THLRUN", $"dwg-underlay?mode=attach;file={file};align=ref;ref={orig};refpick=x_dwg");
            Assert.Contains("自动对位（参照原图里的底图）", o);
            var refs = Acad.Model<BlockReference>(Acad.Read(host));
            Assert.Equal(2, refs.Count);
            foreach (var br in refs) AssertCarries(br, U, X);
        }

        [Fact]
        public void Attach_AlignsOnTheGridLayersOfTheDrawing()
        {
            using var t = new Acad();
            // The host holds the plan drawn at X on layer GRID, which align=layers uses as the
            // target.
            var host = Host(t, Lines(X, "GRID"));
            Run(t, host, "THLRUN", $"dwg-underlay?mode=attach;file={Underlay(t)};align=layers;layers=GRID");
            AssertCarries(Placed(Acad.Read(host), "GALRANO-底图"), U, X);
        }

        [Fact]
        public void Attach_AlignsOnTwoGivenOrPickedPointPairs()
        {
            using var t = new Acad();
            var host = Host(t); var file = Underlay(t);
            Point3d P(int i, Matrix3d m) => Plan[i].A.TransformBy(m);
            string S(Point3d p) => N(p.X) + "," + N(p.Y);
            // The first run passes both point pairs as options. The second answers the prompts in
            // the order p1, q1, p2, q2. Points 0 and 20 are the start of a vertical wall and the
            // start of a horizontal wall, so they are far apart.
            var o = Run(t, host, "THLRUN", $"dwg-underlay?mode=attach;file={file};align=points;p1={S(P(0, U))};p2={S(P(20, U))};q1={S(P(0, X))};q2={S(P(20, X))}",
                "THLRUN", $"dwg-underlay?mode=attach;file={file};align=points", S(P(0, U)), S(P(0, X)), S(P(20, U)), S(P(20, X)));
            Assert.Contains("套图完成（两点对位）", o);
            var refs = Acad.Model<BlockReference>(Acad.Read(host));
            Assert.Equal(2, refs.Count);
            foreach (var br in refs) AssertCarries(br, U, X);
            Assert.True(Layer(Acad.Read(host), "GALRANO-底图").IsLocked);
        }

        [Fact]
        public void Attach_CancelledPointPickingRemovesTheTemporaryReference()
        {
            using var t = new Acad();
            var host = Host(t);
            // The third answer, "x", is not a point, so picking stops after one pair. The
            // temporary reference and its block definition must then both be gone.
            var o = Run(t, host, "THLRUN", $"dwg-underlay?mode=attach;file={Underlay(t)};align=points", "0,0", "1,1", "x");
            Assert.Contains("套图：已取消两点对位。", o);
            var db = Acad.Read(host);
            Assert.Empty(Acad.Model<BlockReference>(db));
            Assert.True(Acad.Block(db, "建筑底图-x").IsNull);
        }

        [Fact]
        public void Attach_AlignsOnTheDingweiLineOrSaysItIsMissing()
        {
            using var t = new Acad();
            // The host holds one wall of the plan, as placed by X, on the 定位 layer. The underlay
            // is drawn at Shift, so the alignment has to undo the extra shift.
            var a = Plan[3].A.TransformBy(X); var b = Plan[3].B.TransformBy(X);
            var host = Host(t, $"LINE layer=定位 from={N(a.X)},{N(a.Y)} to={N(b.X)},{N(b.Y)}\n");
            var file = t.File("shifted.dwg", Lines(Shift));
            var o = Run(t, host, "THLRUN", $"dwg-underlay?mode=attach;file={file};align=dingwei");
            Assert.Contains("按「定位」线自动对位", o);
            AssertCarries(Placed(Acad.Read(host), "GALRANO-底图"), Shift, X);
            // A host without such a line gives a message naming the missing layer.
            Assert.Contains("套图：当前图的模型空间里没找到「定位」图层上的直线", Run(t, Host(t), "THLRUN", $"dwg-underlay?mode=attach;file={file};align=dingwei"));
        }

        [Fact]
        public void Attach_RefusesAMissingFileAndAnUnreliableMatch()
        {
            using var t = new Acad();
            var host = Host(t);
            var o = Run(t, host, "THLRUN", $"dwg-underlay?mode=attach;file={t.Path_("nope.dwg")}",
                "THLRUN", $"dwg-underlay?mode=attach;file={Underlay(t)};align=ref;ref={Orig(t)};scale=0");
            Assert.Contains("套图：找不到底图 " + t.Path_("nope.dwg"), o);
            Assert.Contains("套图：自动对位没有找到可靠的解（", o);
            Assert.Empty(Acad.Model<BlockReference>(Acad.Read(host)));
        }

        [Fact]
        public void Thlrun_SlimsARestoredDrawingFromMemory()
        {
            using var t = new Acad();
            var host = Host(t);
            // No QSAVE follows the restore, so dwg-slim works on an in-memory copy. It writes
            // plan_瘦身_瘦身.dwg with both references, while the host file on disk still has none.
            var o = t.Run(null, "--console", host, "THLRUN", $"dwg-underlay?mode=restore;orig={Orig(t)}", "THLRUN", "dwg-slim?current=1");
            Assert.Contains("（有未保存的改动：复制一份内存副本处理）", o);
            Assert.Equal(2, Acad.Model<BlockReference>(Acad.Read(t.Path_("plan_瘦身_瘦身.dwg"))).Count);
            Assert.Empty(Acad.Model<BlockReference>(Acad.Read(host)));
        }

        [Fact]
        public void Thlrun_WithoutArgumentsOpensTheDialogThatChecksAndRuns()
        {
            using var t = new Acad();
            var host = Host(t); var orig = Orig(t); var file = Underlay(t);
            var said = new List<string>();
            // Fills the first text box with the original. When a file is given, it also clicks the
            // ② option before filling the second box.
            void Texts(System.Windows.Forms.Form f, string orig, string? file_ = null)
            {
                var boxes = f.Controls.OfType<System.Windows.Forms.TextBox>().ToList();
                boxes[0].Text = orig;
                if (file_ != null) { Dialogs.Find<System.Windows.Forms.RadioButton>(f, "②").PerformClick(); boxes[1].Text = file_; }
            }
            // Mono closes each dialog after its message (see README), so every check has its run.
            Dialogs.Run(t, new[]
            {
                Dialogs.Click("dwg-underlay", "套图", f => Texts(f, "")),
                Dialogs.Close("套图", said),
                Dialogs.Click("dwg-underlay", "套图", f => Texts(f, orig, "")),
                Dialogs.Close("套图", said),
                Dialogs.Click("dwg-underlay", "套图", f => Texts(f, "", file)),
                Dialogs.Close("套图", said),
                Dialogs.Click("dwg-underlay", "套图"),
                Dialogs.Close("eldaria · 套图", said),
            }, new[] { host }.Concat(Enumerable.Repeat(new[] { "THLRUN", "dwg-underlay" }, 4).SelectMany(x => x)).Concat(new[] { "QSAVE" }).ToArray());
            Assert.Equal(new[] { "请选择瘦身前的原图。", "请选择建筑底图 DWG。", "自动对位要参照原图：请在上面选择原图。" }, said.Take(3));
            Assert.StartsWith("套图完成（按原图位置", said[3]);
            AssertCarries(Placed(Acad.Read(host), "A-底图"), Matrix3d.Identity, X);
        }

        [Fact]
        public void Aligner_SolvesAKnownTransformAndFailsOnTooFewSegments()
        {
            List<Seg> Segs(Matrix3d m) => Plan.Select(p => { var a = p.A.TransformBy(m); var b = p.B.TransformBy(m); return new Seg(a.X, a.Y, b.X, b.Y); }).ToList();
            // U maps onto X, so the angle is 0.3 - (-0.7) = 1.0 and the scale is 1 / 0.5 = 2. All
            // 32 segments match.
            var r = Aligner.Solve(Segs(U), Segs(X), true, null)!;
            Assert.Equal(1.0, r.Theta, 6);
            Assert.Equal(2.0, r.Scale, 6);
            Assert.Equal(32, r.Matched);
            var (x, y) = r.Apply(100, 0);
            // Apply must send a point through U's inverse and then X, the same as X * U.Inverse().
            var q = new Point3d(100, 0, 0).TransformBy(X * U.Inverse());
            Assert.Equal(q.X, x, 6); Assert.Equal(q.Y, y, 6);
            // Three segments are too few, so Solve returns null.
            Assert.Null(Aligner.Solve(Segs(U).Take(3).ToList(), Segs(X), true, null));
        }

        [Fact]
        public void Aligner_TwoPointTurnsScalesAndKeepsScaleOneForCoincidentPoints()
        {
            // The vector from (0,0) to (10,0) must become the vector from (5,5) to (5,25). Its
            // length doubles from 10 to 20 and it turns π/2, so (10,0) maps to (5,25).
            var r = Aligner.TwoPoint(0, 0, 10, 0, 5, 5, 5, 25, true);
            Assert.Equal(Math.PI / 2, r.Theta, 9);
            Assert.Equal(2, r.Scale, 9);
            var (x, y) = r.Apply(10, 0);
            Assert.Equal(5, x, 9); Assert.Equal(25, y, 9);
            // Coincident first points give a zero-length vector, and the scale stays 1 instead of
            // dividing by zero.
            Assert.Equal(1, Aligner.TwoPoint(1, 1, 1, 1, 0, 0, 3, 4, true).Scale);
        }

        [Fact]
        public void Dingwei_FindsPairsWithinToleranceBestFirst()
        {
            using var t = new Acad();
            var db = Acad.Read(t.File("pts.dwg", "LINE from=10,5 to=110.1,5\nCIRCLE center=500,500 r=1\nPOINT at=600,500.05\nPOINT at=50,50\nINSERT block=B at=1000,0\nBLOCK name=B\nLINE from=0,0 to=100,0.3\n"));
            // Pairs of features 100 apart, within 0.2, are sought. The circle centre and the point
            // give an error of 0.05 in y; the loose line's ends, 100.1 apart, give 0.1. Results
            // are ordered by error, and Dx is the x shift from the found point to 0,0.
            var hits = Dingwei.Find(db, new Point2d(0, 0), new Point2d(100, 0), 0.2, null!);
            Assert.Equal(new[] { "500,500", "10,5" }, hits.Select(h => h.P.X + "," + h.P.Y));
            Assert.Equal(-500, hits[0].Dx); Assert.Equal(0.05, hits[0].Err, 9);
        }
    }
}
