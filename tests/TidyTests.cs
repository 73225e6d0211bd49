/*
 * Runs Tidy.Run on drawings built from the test harness's text format, then reads symbol table
 * records and model-space entities back to check what changed. Rec, Name and Dashes only read:
 * each opens its own open-close transaction and returns one value. The first test uses default
 * options; it checks the report lines, the log callback, the working database and the source file
 * on disk, and then the fonts, dash patterns, lines and purged layer. The second test uses option
 * text with layer rules and checks the layer and entity colours.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Galrano.Acad.Tidy;
using Xunit;

namespace Galrano.Tests
{
    /// <summary>Tidy.Run on side drawings, as the submission package runs it.</summary>
    public class TidyTests
    {
        /// <summary>
        /// Looks up the named record in the given symbol table and reads it, both inside one
        /// open-close transaction, and returns the record cast to T.
        /// </summary>
        static T Rec<T>(Database db, ObjectId table, string name) where T : DBObject
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            return (T)tr.GetObject(((SymbolTable)tr.GetObject(table, OpenMode.ForRead))[name], OpenMode.ForRead);
        }

        static string Name(Database db, ObjectId id)
        {
            using var tr = db.TransactionManager.StartOpenCloseTransaction();
            return ((SymbolTableRecord)tr.GetObject(id, OpenMode.ForRead)).Name;
        }

        /// <summary>
        /// Formats a linetype as its dash lengths joined by commas, then a space and the pattern
        /// length. For example, a linetype with dashes 12 and -6 gives "12,-6 18".
        /// </summary>
        static string Dashes(Database db, string name)
        {
            var lt = Rec<LinetypeTableRecord>(db, db.LinetypeTableId, name);
            return string.Join(",", Enumerable.Range(0, lt.NumDashes).Select(lt.DashLengthAt)) + " " + lt.PatternLength;
        }

        [Fact]
        public void Defaults_MendMissingFontsOutOfRangeDashesAndExactDuplicatesOnlyAndReportCounts()
        {
            using var t = new Acad();
            t.File("have.shx", "");
            var path = t.File("rvt.dwg", @"LTYPE name=LONG dashes=40,-20
LTYPE name=SHORT dashes=2,-1,0,-1
LTYPE name=FINE dashes=8,-4
LAYER name=UNUSED
STYLE name=S1 font=missing.shx
STYLE name=S2 font=have.shx bigfont=nobig.shx
STYLE name=S3 font=have.shx
LINE ltype=LONG from=0,0 to=10,0
LINE ltype=LONG from=10,0 to=0,0
LINE ltype=SHORT color=5 from=0,0.01 to=10,0.01
LINE ltype=FINE layer=B from=0,0 to=10,0
LINE from=5,5 to=5,5
MTEXT style=S1 text=A
TEXT style=S2 text=B
TEXT style=S3 text=C
");
            var text = File.ReadAllText(path);
            var db = Acad.Read(path);
            var before = HostApplicationServices.WorkingDatabase;
            var log = new List<string>();
            // An empty option text gives the defaults. log.Add receives each report line as it is
            // produced, so the log must equal the report split on newlines.
            var rep = Tidy.Run(db, TidyOptions.Parse(""), log.Add);
            Assert.Equal(new[]
            {
                "缺字体的文字样式：2 个换成 gbenor.shx / gbcbig.shx", "虚线周期按纸面 6–18 mm 重排：2 个线型",
                "删重叠的重复直线：1 条", "删零长度线：1 条", "清理没用到的块、图层、样式：1 项", "核查（AUDIT）并修复错误"
            }, rep.Split('\n'));
            Assert.Equal(rep.Split('\n'), log);
            // Tidy.Run must hand back the same working database it found.
            Assert.Same(before, HostApplicationServices.WorkingDatabase);
            // Only the in-memory database is changed; the drawing file on disk keeps its exact
            // text.
            Assert.Equal(text, File.ReadAllText(path));

            // S1 lacks its font, so it gets both replacements. S2 keeps its existing main font and
            // gets only the big font. S3 is untouched and keeps an empty big font. That makes two
            // styles, matching the report.
            Assert.Equal(new[] { "gbenor.shx gbcbig.shx", "have.shx gbcbig.shx", "have.shx " },
                new[] { "S1", "S2", "S3" }.Select(s => Rec<TextStyleTableRecord>(db, db.TextStyleTableId, s)).Select(s => s.FileName + " " + s.BigFontFileName));
            // LONG has period 40+20=60 and is scaled by 0.3 to 12,-6 with period 18. SHORT has
            // period 4 and is scaled by 1.5 to 3,-1.5,0,-1.5 with period 6. FINE already has
            // period 12, inside the range, so it is left alone and the report counts 2 linetypes.
            Assert.Equal("12,-6 18", Dashes(db, "LONG"));
            Assert.Equal("3,-1.5,0,-1.5 6", Dashes(db, "SHORT"));
            Assert.Equal("8,-4 12", Dashes(db, "FINE"));
            var lines = Acad.Model<Line>(db);
            // Three lines remain. The reversed copy of the first LONG line and the zero-length
            // line are gone. The SHORT line sits 0.01 off and has its own colour, so it is not an
            // exact duplicate and stays. The FINE line is on layer B.
            Assert.Equal(new[] { "0 0", "0 0.01", "B 0" }, lines.Select(l => l.Layer + " " + l.StartPoint.Y));
            Assert.Equal(5, lines[1].ColorIndex);
            // Default options add no background fill to multiline text; compare maskmtext=1 in the
            // second test.
            Assert.False(Acad.Model<MText>(db).Single().BackgroundFill);
            Assert.False(Acad.HasLayer(db, "UNUSED"));

            // Only LTSCALE=1 drawings have their dashes rearranged.
            var scaled = Acad.Read(t.File("scaled.dwg", "DRAWING ltscale=10\nLTYPE name=LONG dashes=40,-20\nLINE ltype=LONG to=1,0\n"));
            // With LTSCALE 10, and fonts, purge and audit switched off, nothing is done, so the
            // report is empty. A null log callback is accepted.
            Assert.Equal("", Tidy.Run(scaled, TidyOptions.Parse("fonts=0\npurge=0\naudit=0"), null));
            Assert.Equal("40,-20 60", Dashes(scaled, "LONG"));
        }

        [Fact]
        public void Layers_PaleDarkenedWithHueKeptFirstRuleWinsTextOnFadedLayersKeepsItsColour()
        {
            using var t = new Acad();
            var db = Acad.Read(t.File("plan.dwg", @"LTYPE name=DASH dashes=10,-5
LAYER name=PALE color=2
LAYER name=GREY color=9
LAYER name=Q-SITE color=1
LAYER name=ROAD color=1
LINE layer=PALE to=1,0
LINE layer=GREY to=1,0
LINE layer=Q-SITE to=1,0
TEXT layer=Q-SITE text=A
MTEXT layer=Q-SITE color=3 text=B
LINE layer=ROAD ltype=DASH color=5 lw=50 to=1,0
"));
            // Each layer rule reads pattern|colour|lineweight|linetype|plot. Q-SITE matches both
            // Q-* and *SITE; the first rule wins, giving colour 8, 0.13 mm, no linetype and no
            // plotting. ROAD matches RO* and gets only the DASH linetype. Hence one colour, one
            // lineweight, one linetype and one plot change across 2 layers.
            var rep = Tidy.Run(db, TidyOptions.Parse("bylayer=1\nmaskmtext=1\npurge=0\naudit=0\nlayer=Q-*|8|0.13||0\nlayer=*SITE|5|0.5|DASH|1\nlayer=RO*|||DASH|"), null);
            Assert.Equal(new[]
            {
                "浅色图层加深（色相不变）：1 个", "图层规则：2 个图层（颜色 1，线宽 1，线型 1，打印 1）",
                "淡显图层上的文字、标注保持原色：2 个", "对象颜色/线型/线宽改随层：2 个", "多行文字加背景遮罩：1 个"
            }, rep.Split('\n'));

            LayerTableRecord L(string n) => Rec<LayerTableRecord>(db, db.LayerTableId, n);
            var pale = L("PALE").Color.ColorValue;
            // The yellow PALE layer is darkened with its 60° hue kept. Its relative luminance,
            // using Rec. 709 weights, lands between 0.39 and 0.40.
            Assert.Equal(60, pale.GetHue(), 1);
            Assert.InRange((0.2126 * pale.R + 0.7152 * pale.G + 0.0722 * pale.B) / 255, 0.39, 0.40);
            // GREY (colour 9) is left as it was; the report counts one pale layer.
            Assert.Equal(9, L("GREY").Color.ColorIndex);
            var site = L("Q-SITE");
            // Q-SITE keeps Continuous because its winning rule leaves the linetype field empty.
            Assert.Equal("8 LineWeight013 False Continuous", $"{site.Color} {site.LineWeight} {site.IsPlottable} {Name(db, site.LinetypeObjectId)}");
            Assert.Equal("1 DASH", $"{L("ROAD").Color} {Name(db, L("ROAD").LinetypeObjectId)}");

            var ents = Acad.Model<Entity>(db).Where(e => e.Layer != "PALE" && e.Layer != "GREY").ToList();
            // In model order these are the Q-SITE line, text and multiline text, then the ROAD
            // line. The text and multiline text on the now faded Q-SITE layer are set explicitly
            // to colour 1, the layer's old colour. The lines read BYLAYER.
            Assert.Equal(new[] { "BYLAYER", "1", "1", "BYLAYER" }, ents.Select(e => e.Color.ToString()));
            // The ROAD line's own colour 5, DASH linetype and lineweight 50 are all reset to
            // ByLayer.
            Assert.Equal(("ByLayer", LineWeight.ByLayer), (ents[3].Linetype, ents[3].LineWeight));
            Assert.True(Acad.Model<MText>(db).Single().BackgroundFill);
        }
    }
}
