/*
 * Runs the sheet-making commands end to end and checks what they leave in the drawing. Most tests
 * write a drawing from a line-based text description with t.File, run commands in one console
 * session through Run, read the saved file back with Acad.Read, and inspect layouts, viewports,
 * clip outlines and label texts. Others call the parsing and planning helpers directly and need no
 * session. Site and SheetSet are the shared fixtures, and Paper and Texts read results back by
 * layout name and layer.
 */
using System.Globalization;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Galrano.Acad.Sheets;
using Xunit;

namespace Galrano.Tests
{
    public class ZonesTests
    {
        /// <summary>A site in millimetres: a road across it, a water pipe in the north, a power
        /// duct in the south and a label.</summary>
        const string Site = @"DRAWING insunits=4
LINE layer=ROAD from=0,0 to=56000,100000
LWPOLYLINE layer=P-PIPE-1 v=5000,60000;50000,60000;50000,90000
LWPOLYLINE layer=E-POWR-CNDT-1 v=5000,5000;50000,5000;50000,40000
TEXT layer=TEXT at=20000,20000 height=800 text=B1
";

        /// <summary>Two detail sheets (main viewport at 1:250 and a small key-plan viewport top
        /// right) over 400 × 150 m of pipes, and an overview sheet at about 1:1111.</summary>
        static string SheetSet()
        {
            var s = "DRAWING insunits=4\n";
            // Adds 31 rows at y = 0, 5000 … 150000, each a polyline of 81 vertices at x = 0 …
            // 400000, so the pipes fill 400 × 150 m.
            for (int y = 0; y <= 150000; y += 5000)
                s += "LWPOLYLINE layer=PIPE v=" + string.Join(";", Enumerable.Range(0, 81).Select(i => $"{i * 5000},{y}")) + "\n";
            // Each sheet block starts with a viewport the size of the whole 841 × 594 sheet, so
            // the tests take ElementAt(1) as the main viewport.
            string Sheet(int n, string vps) => $"BLOCK name=*Paper_Space{n}\nVIEWPORT center=420.5,297 width=841 height=594 view=420.5,297 on=1\n" + vps;
            // At 0.004 a 700 mm viewport spans 175 m, so centres 100000 and 300000 cover x
            // 12500–187500 and 212500–387500, and 500 mm covers y 12500–137500. The second
            // viewport (100 × 70, no view) is the key-plan candidate.
            string Detail(int x) => $"VIEWPORT center=400,300 width=700 height=500 view={x},75000 scale=0.004 on=1\nVIEWPORT center=780,545 width=100 height=70 scale=0.001 on=1\n";
            // Sheet 01 labels its scale as TEXT "1:250" and sheet 02 as MTEXT "1 : 250", so a
            // relayout must rewrite both forms. Sheet 2 is the overview at 0.0009.
            s += Sheet(0, Detail(100000) + "TEXT at=400,40 height=5 text=1:250\n") + Sheet(1, Detail(300000) + "MTEXT at=400,40 height=5 text=\"1 : 250\"\n")
               + Sheet(2, "VIEWPORT center=420,297 width=780 height=540 view=200000,75000 scale=0.0009 on=1\nMTEXT at=400,20 height=5 text=1:1111\n");
            string Lay(string name, int n) => $"LAYOUT name={name} block=*Paper_Space{n} tab={n + 1} media=ISO_full_bleed_A1_(841.00_x_594.00_MM) window=0,0,841,594\n";
            return s + Lay("01", 0) + Lay("02", 1) + Lay("总图", 2);
        }

        internal static List<Entity> Paper(Database db, string layout)
        {
            using var tr = db.TransactionManager.StartTransaction();
            var lay = (Layout)tr.GetObject(((DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead)).GetAt(layout), OpenMode.ForRead);
            return Acad.Entities<Entity>(db, lay.BlockTableRecordId);
        }

        /// <summary>
        /// Keeps text content only; any other entity maps to null and OfType&lt;string&gt; drops
        /// it. The layer match is an exact string comparison, and results stay in entity order.
        /// </summary>
        static List<string> Texts(IEnumerable<Entity> es, string layer) =>
            es.Where(e => e.Layer == layer).Select(e => e is MText m ? m.Text : e is DBText t ? t.TextString : null).OfType<string>().ToList();

        /// <summary>
        /// Each option string becomes its own THLRUN command, in order, and QSAVE runs last so
        /// Acad.Read sees the result. For example, Run(t, dwg, "a", "b") passes --console, dwg,
        /// THLRUN, acad-sheets?a, THLRUN, acad-sheets?b, QSAVE.
        /// </summary>
        static string Run(Acad t, string dwg, params string[] args) =>
            t.Run(null, new[] { "--console", dwg }.Concat(args.SelectMany(a => new[] { "THLRUN", "acad-sheets?" + a })).Append("QSAVE").ToArray());

        [Fact]
        public void Zones_OneSheetPerZoneWithClipIndexLegendAndMatchLabels_ZonelayerMakesTheSameSheets()
        {
            using var t = new Acad();
            SheetsTests.Learn(t);
            // legend.txt maps layer patterns to legend names, one "pattern|name" per line.
            // P-PIPE-* covers the site's P-PIPE-1.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(t.Config, "settings")).FullName, "legend.txt"), "P-PIPE-*|给水管\nE-POWR-CNDT-1|强电排管\n");
            var dwg = t.File("site.dwg", Site);
            // North is a rectangle given as four numbers, and south a five-point polygon with
            // space-separated points. savezones=1 stores both outlines on Zones.Layer. The second
            // run rebuilds the zones from that layer alone.
            var o = Run(t, dwg, "zones=北区:0,50000,56000,100000|南区:0,0 56000,0 56000,50000 28000,52000 0,50000;savezones=1;zbase=;zscale=0;perzone=;legend=1;index=1;match=1",
                "zonelayer=GALRANO-分区");
            Assert.Contains("新建「南区 管线综合平面图」1:100", o);

            var db = Acad.Read(dwg);
            // The tags come in pairs: the first run's two sheets, then the same two zones again
            // from the zonelayer run.
            Assert.Equal(new[] { "北区", "南区", "北区", "南区" }, Sheets.TaggedLayouts(db).Values);
            var zones = Acad.Model<Entity>(db).Where(e => e.Layer == Zones.Layer).ToList();
            // A non-closed outline would yield 0 here, so this checks closure as well as 4 and 5
            // vertices.
            Assert.Equal(new[] { 4, 5 }, zones.OfType<Polyline>().Select(p => p.Closed ? p.NumberOfVertices : 0));
            Assert.Equal(new[] { "北区", "南区" }, zones.OfType<DBText>().Select(x => x.TextString));

            var north = Paper(db, "北区 管线综合平面图"); var south = Paper(db, "南区 管线综合平面图");
            // The north zone is a rectangle, so its main viewport needs no clip. The south polygon
            // is clipped by a polyline with its five vertices.
            Assert.False(north.OfType<Viewport>().ElementAt(1).NonRectClipOn);
            var clip = south.OfType<Viewport>().ElementAt(1);
            Assert.Equal(5, south.OfType<Polyline>().Single(p => p.ObjectId == clip.NonRectClipEntityId).NumberOfVertices);
            Assert.True(clip.NonRectClipOn);
            Assert.Equal(3, south.OfType<Viewport>().Count());   // overall, main and the index map
            Assert.Single(south.OfType<Hatch>());                  // this zone marked on the index map
            var aid = Texts(north, "GALRANO-出图辅助");
            // The pipe (y 60000–90000) and the road (0,0 to 56000,100000) reach the north zone.
            // The road has no legend entry, so it shows under its own layer name. The power duct
            // lies at y ≤ 40000, south only, and the TEXT layer is not listed.
            Assert.Contains("给水管", aid); Assert.Contains("ROAD", aid); Assert.DoesNotContain("强电排管", aid); Assert.DoesNotContain("TEXT", aid);
            Assert.Contains("强电排管", Texts(south, "GALRANO-出图辅助"));
            // Each zone sheet points to its neighbour on the match-label layer.
            Assert.Equal(new[] { "接 南区 图" }, Texts(north, "GALRANO-接图"));
            Assert.Equal(new[] { "接 北区 图" }, Texts(south, "GALRANO-接图"));
        }

        [Fact]
        public void Grid_MakesCellsOnlyWhereThereIsContent()
        {
            using var t = new Acad();
            SheetsTests.Learn(t);
            var dwg = t.File("big.dwg", "LINE from=0,0 to=600000,0\nLINE from=0,0 to=0,300000\nLINE from=20000,20000 to=250000,20000\nCIRCLE center=500000,250000 r=1000\n");
            // The content spans 600 × 300 m. At 1:500 with overlap 20 the run reports 3 × 2 cells,
            // of which only the 4 with content become sheets, named as tagged below.
            Assert.Contains("自动网格 3×2，有内容的 4 块", Run(t, dwg, "grid=1;gridscale=500;overlap=20"));
            Assert.Equal(new[] { "分块A1", "分块A3", "分块B1", "分块B2" }, Sheets.TaggedLayouts(Acad.Read(dwg)).Values);
        }

        [Fact]
        public void KeyPlan_ShowsAllMainViewportsAndMarksThisSheet_ASecondRunReplacesTheMarks()
        {
            using var t = new Acad();
            var dwg = t.File("set.dwg", SheetSet());
            // keyplan runs twice. The single polyline and single hatch found below show that the
            // second run replaced the marks instead of adding to them.
            var o = Run(t, dwg, "keyplan=1", "keyplan=1");
            Assert.Contains("关键图已更新 2 张", o);

            var db = Acad.Read(dwg);
            var p = Paper(db, "02");
            var key = p.OfType<Viewport>().Last();
            // 200000 is the midpoint of the two main views' x range, 12500–387500.
            Assert.Equal((200000.0, 75000.0, true), (key.ViewCenter.X, key.ViewCenter.Y, key.Locked));
            // That is 375000 × 1.1 = 412500 model units across the 100 mm key viewport, or 4125
            // per paper unit.
            Assert.Equal(100 / 412500.0, key.CustomScale, 12);   // the two views, 375 m together, and 5 % more each side
            var mark = p.OfType<Polyline>().Single(x => x.Layer == KeyPlan.Layer).GetPoint2dAt(0);   // model 212500,12500
            // The mark starts at sheet 02's lower-left view corner. x = 780 + (212500 − 200000) /
            // 4125 and y = 545 + (12500 − 75000) / 4125 about the key viewport's centre 780,545.
            Assert.Equal((Math.Round(780 + 12500 / 4125.0, 9), Math.Round(545 - 62500 / 4125.0, 9)), (Math.Round(mark.X, 9), Math.Round(mark.Y, 9)));
            Assert.Equal("ANSI31", p.OfType<Hatch>().Single(x => x.Layer == KeyPlan.Layer).PatternName);
            // The overview sheet has no key viewport of its own, so it gets no marks.
            Assert.DoesNotContain(Paper(db, "总图"), x => x.Layer == KeyPlan.Layer);
        }

        [Fact]
        public void RelayoutKeep_SetsTheScalesMovesTheViewLocksAndRewritesTheLabels()
        {
            using var t = new Acad();
            var dwg = t.File("set.dwg", SheetSet());
            // move is sheet|old centre|new centre. Sheet 02's main view is re-centred from
            // 300000,75000 to 280000,70000.
            var o = Run(t, dwg, "relayout=1;mode=keep;scale=300;move=02|300000,75000|280000,70000");
            Assert.Contains("统一比例完成：2 张详图 1:300", o);

            var db = Acad.Read(dwg);
            var main = Paper(db, "02").OfType<Viewport>().ElementAt(1);
            Assert.Equal((1 / 300.0, 280000.0, 70000.0, true), (main.CustomScale, main.ViewCenter.X, main.ViewCenter.Y, main.Locked));
            var ov = Paper(db, "总图");
            Assert.Equal(1 / 1250.0, ov.OfType<Viewport>().Last().CustomScale, 12);
            // The overview label follows its new scale. Both detail labels become "1:300" whatever
            // their original TEXT or MTEXT spacing.
            Assert.Equal(new[] { "1:1250" }, Texts(ov, "0"));
            Assert.Equal(new[] { "1:300" }, Texts(Paper(db, "01"), "0"));
            Assert.Equal(new[] { "1:300" }, Texts(Paper(db, "02"), "0"));
            // Sheet 01 carries key-plan entities after this run, though no keyplan option was
            // given.
            Assert.Contains(Paper(db, "01"), x => x.Layer == KeyPlan.Layer);
        }

        [Fact]
        public void RelayoutRun_RetilesTheDetailSheetsWithLinksAndIndexFrames()
        {
            using var t = new Acad();
            var dwg = t.File("set.dwg", SheetSet());
            // The first run demands 100000 points per sheet and is refused. The second uses
            // overlaps 10 and 30 and keeps minpts low enough to retile.
            var o = Run(t, dwg, "relayout=1;scale=300;minpts=100000", "relayout=1;scale=300;ovx=10;ovy=30;minpts=30");
            Assert.Contains("视口重排：没有一张够 100000 个点的图形", o);
            Assert.Contains("铺 2 列 × 2 行，有图形的 4 张", o);
            Assert.Contains("视口重排完成：4 张详图，统一 1:300", o);

            var db = Acad.Read(dwg);
            // The two new sheets are appended after the existing layouts in frame-template row
            // order.
            Assert.Equal(new[] { "01", "02", "总图", "3", "4" }, SheetsTests.Rows(db, new FrameTemplate()).Select(r => r.Layout));
            var s3 = Paper(db, "3");
            var main = s3.OfType<Viewport>().Single(v => v.NonRectClipOn);
            Assert.Equal((700.0, 500.0, 1 / 300.0), (main.Width, main.Height, main.CustomScale));
            // The retiled main viewport keeps 700 × 500 at 1:300 and is clipped by a six-vertex
            // outline instead of a plain rectangle.
            Assert.Equal(6, s3.OfType<Polyline>().Single(p => p.ObjectId == main.NonRectClipEntityId).NumberOfVertices);
            // Links name the neighbouring sheets with two-digit numbers, even though the layouts
            // are named 3 and 4.
            Assert.Equal(new[] { "接 01 / SEE SHEET 01", "接 04 / SEE SHEET 04" }, Texts(s3, Relayout.MarkLayer));
            var index = Paper(db, "总图");
            // The overview gets one frame and one number for each of the four detail sheets.
            Assert.Equal(new[] { "01", "02", "03", "04" }, Texts(index, Relayout.IndexLayer));
            Assert.Equal(4, index.OfType<Polyline>().Count(p => p.Layer == Relayout.IndexLayer));
        }

        [Fact]
        public void Legend_PutsTheLeftColumnScaledIntoTheBoxOnEverySheetWithAKeyPlan_Replacing()
        {
            using var t = new Acad();
            var dwg = t.File("set.dwg", SheetSet());
            // The closed frame spans −5..80 × 70..110 around the left line and text. The line and
            // text at x 500+ form a second column that must not be used.
            var leg = t.File("图例表.dwg", "LINE layer=P-PIPE-1 from=0,100 to=30,100\nTEXT at=40,98 height=5 text=给水管\n"
                + "LWPOLYLINE closed=1 v=-5,70;80,70;80,110;-5,110\nLINE from=500,100 to=530,100\nTEXT at=540,98 height=5 text=其他\n");
            // The two legend runs use different boxes. The Single check below shows the second
            // placement replaced the first.
            Run(t, dwg, "keyplan=1", $"legend={leg};legendbox=900,48,1031,736", $"legend={leg};legendbox=969,48,1031,736");

            var db = Acad.Read(dwg);
            var def = Acad.Entities<Entity>(db, Acad.Block(db, "GALRANO-图例-图例表"));
            Assert.Equal(new[] { "给水管" }, def.OfType<DBText>().Select(x => x.TextString));
            // The block holds only the left column: the line, the text and the frame.
            Assert.Equal(3, def.Count);
            foreach (var n in new[] { "01", "02" })
            {
                var e = Assert.Single(Paper(db, n), x => x.Layer == "GALRANO-图例").GeometricExtents;
                // The frame is 85 × 40, so fitting it to the box's 62 width gives a height of 40 ×
                // 62 / 85 under the box top at 736. The box's height does not limit it.
                Assert.Equal((969, Math.Round(736 - 40 * 62 / 85.0, 9), 1031, 736), (e.MinPoint.X, Math.Round(e.MinPoint.Y, 9), Math.Round(e.MaxPoint.X, 9), e.MaxPoint.Y));
            }
            // Only sheets with a key plan get a legend, and the overview has none.
            Assert.DoesNotContain(Paper(db, "总图"), x => x.Layer == "GALRANO-图例");
        }

        [Fact]
        public void Refusals_NoZonesNoMainViewportNoKeyPlanLayoutAndAnEmptyLegendDrawing()
        {
            using var t = new Acad();
            SheetsTests.Learn(t);
            var dwg = t.File("site.dwg", Site);
            // Each option is a separate run. zones= gives an empty list, the ROAD layer holds only
            // an open line, and Site has no viewports at all.
            var o = Run(t, dwg, "zones=", "zonelayer=ROAD", "keyplan=1", "relayout=1", $"legend={t.File("empty.dwg", "")}");
            // Counting the split pieces proves the no-zones message appeared exactly twice, once
            // for each of the first two runs.
            Assert.Equal(2, o.Split(new[] { "图集管理：\n没有分区。" }, StringSplitOptions.None).Length - 1);
            Assert.Contains("关键图：没有找到主视口。", o);
            Assert.Contains("视口重排：没找到带关键图的详图布局", o);
            Assert.Contains("图例：DWG 里没有图形。", o);
        }

        [Fact]
        public void LayersIn_CountsABlockOnLayer0InsideAnotherOnTheInnerReferencesLayer()
        {
            using var t = new Acad();
            var db = Acad.Read(t.File("n.dwg", "INSERT layer=OUTER block=outer at=100,100\nBLOCK name=outer\nINSERT layer=P-PIPE-1 block=inner\n"
                + "INSERT block=inner at=50,0\nBLOCK name=inner\nLINE from=0,0 to=10,10\n"));
            // The line and the second inner insert have no layer given, yet no other layer appears
            // among the keys. The keys are sorted because their order is not asserted.
            Assert.Equal(new[] { "OUTER", "P-PIPE-1" }, Zones.LayersIn(db, new List<Zone> { Zone.Rect("甲", 0, 0, 1000, 1000) })["甲"].Keys.OrderBy(k => k));
        }

        [Fact]
        public void Parse_ReadsRectanglesAndPolygonsNamesTheUnnamedAndSkipsBadItems()
        {
            // Items split on "|". ":1,2" and "坏:1,2,3" have too few or odd numbers and are skipped
            // along with the empty item. The last item, two corner points, becomes a rectangle.
            var z = Zones.Parse("北区:100,50,0,0| 200,0 300,0 250,80 |:1,2|坏:1,2,3||西:-10.5,0 10,0 10,20.25 -10.5,20.25|0,0 10,10");
            // Unnamed zones are numbered by their place among kept zones, so the seventh item
            // becomes 4.
            Assert.Equal(new[] { "北区", "分区2", "西", "分区4" }, z.Select(x => x.Name));
            // Corners given as 100,50,0,0 are normalised, so the outline starts at the minimum
            // corner.
            Assert.Equal(new Point2d(0, 0), z[0].Poly[0]);
            // The four-point 西 polygon is axis-aligned and counts as a rectangle. The triangle
            // does not.
            Assert.Equal((true, false, true, true), (z[0].IsRect, z[1].IsRect, z[2].IsRect, z[3].IsRect));
            Assert.Equal(new[] { 4, 3, 4, 4 }, z.Select(x => x.Poly.Count));
            Assert.Equal((-10.5, 20.25), (z[2].X0, z[2].Y1));
            Assert.Empty(Zones.Parse(null!));
        }

        [Fact]
        public void FromLayer_NamesEachClosedOutlineByTheNearestTextInsideOrByItsPlace()
        {
            using var t = new Acad();
            var db = Acad.Read(t.File("z.dwg", "LWPOLYLINE layer=Z closed=1 v=0,0;200,0;200,100;0,100\nMTEXT layer=Z at=150,50 height=5 text=丙\n"
                + "LWPOLYLINE layer=Z closed=1 v=100,100;200,100;200,200;100,200\nLWPOLYLINE layer=Z closed=1 v=0,100;100,100;100,200;0,200\n"
                + "TEXT layer=Z at=10,110 height=5 text=乙\nTEXT layer=Z at=50,150 height=5 text=甲\nTEXT layer=Z at=150,150 height=5 text=\" \"\n"
                + "LWPOLYLINE layer=Z v=0,0;50,0;50,50\nLWPOLYLINE layer=Y closed=1 v=0,0;9,0;9,9\nTEXT layer=Y at=150,150 height=5 text=丁\n"));
            // The lookup "z" matches layer Z regardless of case. The open polyline and layer Y are
            // ignored. The expected order is the upper row left to right, then the lower outline.
            // 甲 sits at the exact centre of its outline and wins over 乙. The outline holding only
            // a blank text is named by its place, 2.
            Assert.Equal(new[] { "甲", "分区2", "丙" }, Zones.FromLayer(db, "z").Select(z => z.Name));
        }

        [Fact]
        public void Plan_PicksTheScaleThatFitsUniformOrPerZoneAndSplitsPoorlyFilledZones()
        {
            using var t = new Acad();
            var db = Acad.Read(t.File("u.dwg", "DRAWING insunits=4\n"));
            var tpl = new FrameTemplate { X1 = 841, Y1 = 594, VX0 = 25, VY0 = 10, VX1 = 711, VY1 = 584 };   // usable 562 × 574 beside the side column
            var zones = new List<Zone> { Zone.Rect("甲", 0, 0, 50000, 50000), Zone.Rect("乙", 0, 0, 110000, 110000) };
            // Uniformly, 110000 / 200 = 550 fits the usable 562, so both sheets get 1:200.
            Assert.Equal(new[] { 200, 200 }, Zones.Plan(db, tpl, zones, new ZoneOpts(), null!, null).Select(p => p.Scale));
            // A fixed scale overrides per-zone choice.
            Assert.Equal(new[] { 300, 300 }, Zones.Plan(db, tpl, zones, new ZoneOpts { Scale = 300, PerZoneScale = true }, null!, null).Select(p => p.Scale));
            // Per zone, 50000 / 100 = 500 fits, so the small zone gets 1:100 while the large one
            // keeps 1:200.
            Assert.Equal(new[] { 100, 200 }, Zones.Plan(db, tpl, zones, new ZoneOpts { PerZoneScale = true }, null!, null).Select(p => p.Scale));

            var split = Zones.Plan(db, tpl, new List<Zone> { Zone.Rect("长", 0, 0, 100000, 20000), Zone.Rect("高", 0, 0, 20000, 100000) },
                new ZoneOpts { PerZoneScale = true }, null!, null);
            Assert.Equal(new[] { "长（一）", "长（二）", "高（一）", "高（二）" }, split.Select(p => p.Zone.Name));
            Assert.Equal(new[] { "长", "长", "高", "高" }, split.Select(p => p.SplitOf));
            Assert.All(split, p => Assert.Equal(100, p.Scale));
            // Each half gets 1000 of overlap beyond the midpoint: the long zone's first piece runs
            // 0–51000, and the tall zone's second piece 49000–100000. At 1:100, 51000 gives 510,
            // which fits.
            Assert.Equal((0.0, 51000.0), (split[0].Zone.X0, split[0].Zone.X1));
            Assert.Equal((49000.0, 100000.0), (split[2].Zone.Y0, split[2].Zone.Y1));
        }

        [Fact]
        public void NameOf_TakesTheFirstMatchingLineThenTheDescriptionThenTheBuiltInNames()
        {
            using var t = new Acad();
            // The public static File field is swapped through reflection and restored in finally,
            // so later loads see the original path.
            var file = typeof(LegendLib).GetField("File", BindingFlags.Public | BindingFlags.Static)!;
            var old = file.GetValue(null);
            file.SetValue(null, t.File("legend.txt", "# 注释\nP-PIPE-?|给水管\nE-POWR-*|强电排管\n*-TEXT|-\n没有竖线\n|空\n"));
            try
            {
                var lib = LegendLib.Load();
                string N(string layer, string? desc = null) => LegendLib.NameOf(layer, desc, lib);
                // ? matches one character, case-insensitively, so P-PIPE-12 falls through to a
                // built-in name. E-POWR lacks the hyphen that E-POWR-* needs. A description is
                // used trimmed when no pattern matches, and an unknown layer gives its own name.
                Assert.Equal(new[] { "给水管", "给排水管道", "强电排管", "电气", "-", "-", "风管 说明", "XYZ" },
                    new[] { N("p-pipe-1"), N("P-PIPE-12"), N("E-POWR-CNDT"), N("E-POWR"), N("A-TEXT"), N("GALRANO-X"), N("M-DUCT-1", " 风管 说明 "), N("XYZ") });
            }
            finally { file.SetValue(null, old); }
        }

        [Fact]
        public void KeyPlan_TakesTheSmallestSmallViewportOfASheetWithAnotherMain()
        {
            using var t = new Acad();
            const string Overall = "VIEWPORT center=420.5,297 width=841 height=594 view=420.5,297 on=1\n";
            // Sheet A has the full-sheet viewport, a 700 × 500 main viewport, a 150 × 100
            // viewport, a 100 × 70 viewport and a thin 20 × 60 one. Sheet B has only a small
            // viewport besides the full-sheet one, so it has no main viewport and is not counted.
            var dwg = t.File("k.dwg", "BLOCK name=*Paper_Space\n" + Overall + "VIEWPORT center=400,300 width=700 height=500 view=0,0 scale=0.01 on=1\n"
                + "VIEWPORT center=700,545 width=150 height=100 view=0,0 scale=0.01 on=1\nVIEWPORT center=780,545 width=100 height=70 scale=0.5 on=1\n"
                + "VIEWPORT center=800,400 width=20 height=60 scale=0.5 on=1\nBLOCK name=*Paper_Space0\n" + Overall + "VIEWPORT center=780,545 width=100 height=70 view=0,0 scale=0.01 on=1\n"
                + "LAYOUT name=A block=*Paper_Space tab=1 window=0,0,841,594\nLAYOUT name=B block=*Paper_Space0 tab=2 window=0,0,841,594\n");
            Assert.Contains("关键图已更新 1 张", Run(t, dwg, "keyplan=1"));
            var db = Acad.Read(dwg);
            var a = Paper(db, "A").OfType<Viewport>().ToList();
            // Only the 100 × 70 viewport becomes the locked key plan. The 150 × 100 and the 20 ×
            // 60 ones stay unlocked.
            Assert.Equal((true, false, false), (a[3].Locked, a[2].Locked, a[4].Locked));
            Assert.Equal(3, Paper(db, "A").OfType<Polyline>().Count(p => p.Layer == KeyPlan.Layer));   // the main, the 150 × 100 and the thin one
            Assert.False(Paper(db, "B").OfType<Viewport>().Last().Locked);
        }

        [Fact]
        public void ParseMoves_ReadsNameOldAndNewCentresAndDropsIncompleteItems()
        {
            // Items split on "/" and fields on "|". Names are trimmed, an item without a new
            // centre and the trailing empty item are dropped.
            var m = Relayout.Opts.ParseMoves("A|100,200|150,250/ B |1.5,2|3,4/bad|1,2/");
            Assert.Equal(new[] { ("A", new Point2d(100, 200), new Point2d(150, 250)), ("B", new Point2d(1.5, 2), new Point2d(3, 4)) }, m);
            Assert.Empty(Relayout.Opts.ParseMoves(null!));
            // A non-numeric coordinate raises FormatException instead of dropping the item.
            Assert.Throws<FormatException>(() => Relayout.Opts.ParseMoves("A|x,1|2,3"));
        }
    }
}
