/*
 * Checks the individual rules of the slimming passes: joining, dropping small items, cleaning
 * wells and merging duplicate blocks. Each test builds a drawing from text, runs Slim.Process with
 * options parsed from a "key=value;..." string, and asserts on what remains in the written output
 * file. Options not given are left to Process's defaults; for example, the dedupe test passes only
 * join=0.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Galrano.DwgSlim;
using Xunit;

namespace Galrano.Tests
{
    /// <summary>The rules that Slim's passes rest on, run through Slim.Process.</summary>
    public class SlimRuleTests
    {
        static Database Slim_(Acad t, string drawing, string opts)
        {
            var db = Acad.Read(t.File("in.dwg", drawing));
            // Splits "join=1;dedupe=0;tol=0.5" into three key/value pairs. Each pair needs its '='
            // and a value at index 1, and a repeated key makes ToDictionary throw.
            var o = opts.Split(';').Select(kv => kv.Split('=')).ToDictionary(kv => kv[0], kv => kv[1]);
            Slim.Process(db, o, t.Path_("out.dwg"), null);
            // The result is read from the saved out.dwg, not from db, so the assertions see only
            // what was written.
            return Acad.Read(t.Path_("out.dwg"));
        }

        /// <summary>
        /// Renders the vertices as "x,y" pairs joined by spaces, so a whole polyline is compared in
        /// one string.
        /// </summary>
        static string Verts(Polyline p) => string.Join(" ", Enumerable.Range(0, p.NumberOfVertices).Select(i => p.GetPoint2dAt(i).X + "," + p.GetPoint2dAt(i).Y));

        [Fact]
        public void Join_StopsAtJunctionsClosesRingsKeepsBendsAndStylesApart()
        {
            using var t = new Acad();
            // There are four groups. The first is three lines meeting at 10,0, which is a
            // junction. The second is a square of four lines. The third is two touching lines on
            // layers L1 and L2. The fourth is a two-segment bend through 310,1.
            var db = Slim_(t, @"LINE from=0,0 to=10,0
LINE from=10,0 to=20,0
LINE from=10,0 to=10,10
LINE from=100,0 to=110,0
LINE from=110,0 to=110,10
LINE from=110,10 to=100,10
LINE from=100,10 to=100,0
LINE layer=L1 from=200,0 to=210,0
LINE layer=L2 from=210,0 to=220,0
LINE from=300,0 to=310,1
LINE from=310,1 to=320,0
", "join=1;dedupe=0;tol=0.5");
            // The three junction lines and the two lines on different layers stay as lines: 3 + 2
            // = 5.
            Assert.Equal(5, Acad.Model<Line>(db).Count);
            var pls = Acad.Model<Polyline>(db);
            Assert.Equal(2, pls.Count);
            // The square becomes one closed polyline without a repeated first vertex.
            Assert.Contains(pls, p => p.Closed && Verts(p) == "100,0 110,0 110,10 100,10");
            // The bend is joined but keeps its middle vertex 310,1. It is only 1 unit off the
            // straight line, yet still outside tol=0.5.
            Assert.Contains(pls, p => !p.Closed && Verts(p) == "300,0 310,1 320,0");
        }

        [Fact]
        public void DropTiny_KeepsCurvesAtTheThresholdAndReachesIntoBlocks()
        {
            using var t = new Acad();
            // The first line is exactly 5 long (3-4-5). The second is √(2.9² + 4²) ≈ 4.94. Block B
            // holds a radius-1 circle and a 30-long line.
            var db = Slim_(t, @"LINE from=0,0 to=3,4
LINE from=10,0 to=12.9,4
INSERT block=B at=50,50
BLOCK name=B
CIRCLE r=1
LINE from=0,0 to=30,0
", "join=0;dedupe=0;minsize=5");
            // Only the line at the threshold survives, which shows the limit is inclusive: its end
            // X is 3.
            Assert.Equal("3", Assert.Single(Acad.Model<Line>(db)).EndPoint.X.ToString());
            // Inside block B the circle is dropped and the line remains, so the pass also works on
            // block definitions.
            Assert.IsType<Line>(Assert.Single(Acad.Entities<Entity>(db, Acad.Block(db, "B"))));
        }

        /// <summary>
        /// Two nested squares, then a short line and a small circle inside them.
        /// </summary>
        const string Rings = @"LWPOLYLINE closed=1 v=0,0;1000,0;1000,1000;0,1000
LWPOLYLINE closed=1 v=100,100;900,100;900,900;100,900
LINE from=300,300 to=300,450
CIRCLE center=500,500 r=20
";

        [Fact]
        public void WellClean_KeepsTheRingsOfWellBlocksAndModelSpaceWells()
        {
            using var t = new Acad();
            // MANHOLE-7, 排管井-2 and DOOR each define Rings. A model-space copy of Rings on layer
            // A-GENM-井 is added too.
            var db = Slim_(t, "INSERT block=MANHOLE-7\nINSERT block=排管井-2 at=5000,0\nINSERT block=DOOR at=9000,0\n"
                + Rings.Replace("LWPOLYLINE", "LWPOLYLINE layer=A-GENM-井").Replace("LINE from", "LINE layer=A-GENM-井 from").Replace("CIRCLE", "CIRCLE layer=A-GENM-井")
                + "BLOCK name=MANHOLE-7\n" + Rings + "BLOCK name=排管井-2\n" + Rings + "BLOCK name=DOOR\n" + Rings,
                "join=0;dedupe=0;wells=1");
            // MANHOLE-7 keeps only its two squares.
            Assert.Equal(2, Acad.Entities<Curve>(db, Acad.Block(db, "MANHOLE-7")).Count);
            // 排管井-2 and DOOR keep all four curves.
            Assert.Equal(4, Acad.Entities<Curve>(db, Acad.Block(db, "排管井-2")).Count);
            Assert.Equal(4, Acad.Entities<Curve>(db, Acad.Block(db, "DOOR")).Count);
            // The model-space copy on the A-GENM-井 layer is also cut to its two squares.
            Assert.Equal(2, Acad.Model<Curve>(db).Count);
        }

        [Fact]
        public void Dedupe_MergesEqualGeometryOnOneLayerAndGivesEachReferenceItsLayer()
        {
            using var t = new Acad();
            // X and Y hold equal geometry on different layers. Z differs only in the circle radius
            // (4 against 3).
            var db = Slim_(t, @"INSERT block=X at=0,0
INSERT block=Y at=100,0
INSERT block=Z at=200,0
BLOCK name=X
LINE layer=P1 from=0,0 to=10,0
CIRCLE layer=P1 r=3
BLOCK name=Y
LINE layer=P2 from=0,0 to=10,0
CIRCLE layer=P2 r=3
BLOCK name=Z
LINE layer=P2 from=0,0 to=10,0
CIRCLE layer=P2 r=4
", "join=0");
            // Y is merged into X and its definition removed.
            Assert.True(Acad.Block(db, "Y").IsNull);
            // The merged definition's entities move to layer 0.
            Assert.All(Acad.Entities<Entity>(db, Acad.Block(db, "X")), e => Assert.Equal("0", e.Layer));
            // Each former reference to X or Y now points to X and takes the layer its content used
            // to have, P1 or P2. Z stays separate on its reference layer 0.
            Assert.Equal(new[] { "X P1", "X P2", "Z 0" }, Acad.Model<BlockReference>(db).Select(b => b.Name + " " + b.Layer));
        }
    }
}
