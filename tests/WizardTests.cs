/*
 * Tests the sheet-set wizard in three ways. One test is a batch run driven by an option string.
 * Others are window runs, each in its own application domain, where Dialogs.Run fires each step
 * once a form with the given name or caption is ready. The rest call WizardSettings, Plugin
 * settings and Backend.Plan directly. Window steps read the forms' private fields by reflection
 * through F and post their actions with BeginInvoke. Results are gathered in a said list and
 * checked in order after the session ends.
 */
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Galrano.Acad.Sheets;
using Galrano.Acad.Sheets.Wizard;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Galrano.Tests
{
    public class WizardTests
    {
        /// <summary>A saved plan in millimetres: a road, a pipe and a duct over 200 × 60 m, with
        /// SlimTests' imported-CAD block, well block and doors.</summary>
        static string Plan(Acad t, string more = "") => t.File("plan.dwg", @"DRAWING insunits=4
LINE layer=ROAD from=0,0 to=200000,60000
LWPOLYLINE layer=P-PIPE-1 v=5000,50000;90000,50000;90000,10000
LWPOLYLINE layer=E-POWR v=110000,5000;190000,5000;190000,55000
TEXT layer=TEXT at=20000,20000 height=800 text=B1
" + more + SlimTests.Plan);

        /// <summary>Runs a test in an application domain of its own: the plug-in keeps its
        /// settings paths in static fields, set once per domain.</summary>
        static void Fresh(CrossAppDomainDelegate body)
        {
            // The new domain copies the current setup. body runs there, and any failure comes back
            // as text in the domain's "error" slot. The domain is unloaded even if the callback
            // throws.
            var d = AppDomain.CreateDomain("wizard", null, AppDomain.CurrentDomain.SetupInformation);
            string? error = null;
            try { d.DoCallBack(body); error = (string?)d.GetData("error"); }
            finally { AppDomain.Unload(d); }
            Assert.True(error == null, error);
        }

        /// <summary>The test's body, its failure handed back as text.</summary>
        static void Body(Action<Acad> a)
        {
            var t = new Acad();
            // Points the settings folder at a cfg folder under the test's own directory, so each
            // run starts from empty settings.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(t.Dir, "cfg"));
            // An exception cannot fail the test from inside the domain, so its text is stored for
            // Fresh to assert on.
            try { a(t); } catch (Exception e) { AppDomain.CurrentDomain.SetData("error", e.ToString()); }
            finally { t.Dispose(); }
        }

        static T F<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(o)!;
        static void Click(Control f, string text) => Dialogs.Find<Button>(f, text).PerformClick();
        static string Cells(DataGridView g, int c) => string.Join(",", g.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[c].Value)));
        /// <summary>
        /// True once the form is on page 4 and not generating, so a step using it waits until a
        /// generation run has ended.
        /// </summary>
        static bool Idle(Form f) => F<int>(f, "_page") == 4 && !F<bool>(f, "_running");

        /// <summary>Moves to the first title, whose edit begins there, and sets the boxes.</summary>
        static void Tick(DataGridView g, params bool[] on)
        {
            // Making row 0's title cell current starts an edit there; a later step types into
            // g.EditingControl and relies on this.
            g.CurrentCell = g.Rows[0].Cells[3];
            for (int i = 0; i < on.Length; i++) g.Rows[i].Cells[0].Value = on[i];
        }

        /// <summary>A step on the form named or captioned so, once ready; it acts later, outside
        /// the timer's tick (a click may open a modal box).</summary>
        static Func<Form, bool> On(string form, Action<Form> a, Func<Form, bool>? ready = null) => f =>
        {
            // Returning false leaves the step pending, so Dialogs retries it on later forms or
            // ticks.
            if ((f.Name != form && f.Text != form) || (ready != null && !ready(f))) return false;
            f.BeginInvoke(new Action(() => a(f)));
            return true;
        };

        /// <summary>Answers a file dialog (Mono draws it as a form): the path in its file name
        /// box, then its Open or Save button.</summary>
        static Func<Form, bool> FileDialog(string path) => f =>
        {
            if (f.GetType().Name != "DialogForm") return false;
            // The exact type check skips ComboBox subclasses; the last plain one is the file name
            // box.
            f.Controls.OfType<ComboBox>().Last(c => c.GetType() == typeof(ComboBox)).Text = path;
            f.BeginInvoke(new Action(() => f.Controls.OfType<Button>().First(b => b.Text is "Open" or "Save").PerformClick()));
            return true;
        };

        [Fact]
        public void Batch_ZonesCopySlimTidyPlanSheetsTocAndPdf_ASecondRunReplacesOnlyItsLayouts()
        {
            using var t = new Acad();
            SheetsTests.Learn(t);
            var dwg = Plan(t, "LAYOUT name=我的 block=*Paper_Space tab=1\n");
            var before = File.ReadAllText(dwg);
            // Zones are written as name:x1,y1,x2,y2 and separated by |. The 200000 × 20000 north
            // strip fills only 8 % of one sheet, so it is split into three. The south zone is
            // 56000 × 40000.
            var o = t.Run(null, "--console", dwg, "THLRUN", "acad-sheets?wizard=1;zones=北区:0,0,200000,20000|南区:0,20000,56000,60000;tpl=A1框;slim=1;tidy=1;prefix=XM-;pdf=1");
            Assert.Contains("\n一键出图（测试）：\n", o);
            Assert.Contains("瘦身完成", o); Assert.Contains("出图美化完成", o);
            Assert.Contains("「北区」主图只占可用区 8 %，拆成 3 张", o);
            Assert.Contains("布局：XM-001 南区 管线综合平面图、XM-002 北区（一） 管线综合平面图、XM-003 北区（二） 管线综合平面图、XM-004 北区（三） 管线综合平面图、图纸目录", o);
            // The source drawing is not changed; the work is done on the plan_出图.dwg copy.
            Assert.Equal(before, File.ReadAllText(dwg));

            var copy = t.Path_("plan_出图.dwg");
            var db = Acad.Read(copy);
            var tpl = FrameTemplate.Load(Path.Combine(t.Config, "sheet-frames", "A1框", "template.txt"));
            var rows = SheetsTests.Rows(db, tpl).Where(r => r.Layout.StartsWith("XM-")).ToList();
            // The south zone gets 1:100; the three north parts get 1:150.
            Assert.Equal(new[] { 100.0, 150, 150, 150 }, rows.Select(r => r.Scale));
            Assert.Equal(new[] { "01 OF 04", "02 OF 04", "03 OF 04", "04 OF 04" }, rows.Select(r => r.V("张号")));
            // Slimming removed the imported CAD block from the copy.
            Assert.True(Acad.Block(db, "建筑底图-x_dwg-12-平面").IsNull);
            // One outline per zone is drawn on Zones.Layer.
            Assert.Equal(2, Acad.Model<Polyline>(db).Count(p => p.Layer == Zones.Layer));
            using (var pdf = PdfReader.Open(t.Path_("plan_图集.pdf"), PdfDocumentOpenMode.Import))
                Assert.Equal(5, pdf.Outlines.Count);

            File.Delete(t.Path_("plan_图集.pdf"));
            // noprep=1 skips slimming even though slim=1 is given. The second run deletes the five
            // generated layouts, keeps the user's layout 我的 first and numbers with the new prefix.
            // pdf=0 writes no PDF.
            o = t.Run(null, "--console", copy, "THLRUN", "acad-sheets?wizard=1;noprep=1;pdf=0;slim=1;prefix=A-");
            Assert.DoesNotContain("瘦身", o);
            Assert.Contains("更新：删掉上次生成的 5 张", o);
            Assert.Equal(new[] { "我的", "A-001 南区 管线综合平面图" }, SheetsTests.Rows(Acad.Read(copy), tpl).Take(2).Select(r => r.Layout));
            Assert.False(File.Exists(t.Path_("plan_图集.pdf")));
            // A drawing with no zones stops with an error.
            Assert.Contains("图集管理出错：还没有分区。", t.Run(null, "--console", t.File("site.dwg", SheetsTests.Site(4, 1)), "THLRUN", "acad-sheets?wizard=1"));
        }

        [Fact]
        public void Window_PicksZonesPlansPreviewsGeneratesAndCancels_KeepsItsChoices() => Fresh(() => Body(t =>
        {
            SheetsTests.Learn(t);
            var dwg = Plan(t);
            var before = File.ReadAllText(dwg);
            var said = new List<string>();
            void Say(string s) => said.Add(s);
            bool cancel = false;
            Dialogs.Run(t, new[]
            {
                On("wizard", f => { Say(F<int>(f, "_page") + " " + F<CheckBox>(f, "_ckSlim").Checked); Click(f, "下一步"); }),
                On("wizard", f => Click(f, "下一步")),
                Dialogs.Close("一键出图", said),
                On("wizard", f => Click(f, "到图上框选")),
                On("wizard", f =>
                {
                    var g = F<DataGridView>(f, "_zg");
                    g.CurrentCell = g.Rows[1].Cells[0];
                    // Records the two picked zones, then replaces them with grid blocks.
                    Say(Cells(g, 0)); Click(f, "按网格自动分块");
                }),
                On("wizard", f => { Say(Cells(F<DataGridView>(f, "_zg"), 0)); Click(f, "整张图一张"); }),
                On("wizard", f => { Say(Cells(F<DataGridView>(f, "_zg"), 0)); Click(f, "读图层"); }),
                On("wizard", f =>
                {
                    var g = F<DataGridView>(f, "_zg");
                    g.CurrentCell = g.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == "南区").Cells[1];
                    Click(f, "删除选中");
                }),
                On("wizard", f => { Say(Cells(F<DataGridView>(f, "_zg"), 0)); Click(f, "下一步"); }),
                On("wizard", f =>
                {
                    F<TextBox>(f, "_tbPrefix").Text = "XM-"; F<NumericUpDown>(f, "_nFill").Value = 57;
                    // The preview label shows example numbers built from the prefix.
                    Say(F<Label>(f, "_numPreview").Text);
                    Click(f, "下一步");
                }),
                On("wizard", f =>
                {
                    var g = F<DataGridView>(f, "_pg");
                    g.CurrentCell = g.Rows[1].Cells[3];
                    // Columns are tick, thumbnail image, number, title and scale. The three north
                    // parts are listed at 1:150, each with a thumbnail.
                    Say(Cells(g, 0) + "|" + Cells(g, 2) + "|" + Cells(g, 3) + "|" + Cells(g, 4) + "|" + g.Rows.Cast<DataGridViewRow>().Count(r => r.Cells[1].Value is System.Drawing.Image));
                    Say(F<Label>(f, "_sum").Text);
                    Tick(g, true, true, true);
                    var log = F<TextBox>(f, "_log");
                    cancel = true;
                    // Cancels once, when the log first mentions sheet 1; clearing cancel keeps
                    // later log changes from clicking again.
                    log.TextChanged += (_, _) => { if (cancel && log.Text.Contains("第 1 张")) { cancel = false; Click(f, "取消"); } };
                    Click(f, "生成");
                }),
                On("wizard", f => { Say(F<TextBox>(f, "_log").Text); Click(f, "上一步"); }, Idle),
                On("wizard", f =>
                {
                    var g = F<DataGridView>(f, "_pg");
                    Tick(g, true, true, false);
                    // Leaves the third part unticked, types 北段 into the title cell being edited,
                    // and sets the second part to 1:300. The run then replaces the one cancelled
                    // sheet and builds 2 sheets plus contents.
                    g.EditingControl.Text = "北段"; g.Rows[1].Cells[4].Value = "300";
                    Click(f, "生成");
                }),
                On("wizard", f => { Say(F<TextBox>(f, "_log").Text); Click(f, "完成"); }, Idle),
                On("wizard", f => { Say(F<TextBox>(f, "_tbPrefix").Text + " " + F<NumericUpDown>(f, "_nFill").Value); Click(f, "图纸列表"); }),
                On("eldaria · 图集管理 — plan.dwg", f => f.Close()),
                On("wizard", f => Click(f, "关闭")),
            }, dwg, "THLRUN", "acad-sheets", "0,0", "200000,20000", "北区", "0,20000", "100000,60000", "南区", "", "THLRUN", "acad-sheets");

            Assert.Equal("0 True", said[0]);
            Assert.StartsWith("还没有分区。", said[1]);
            Assert.Equal(new[] { "北区,南区", "分块A1", "总图", "北区", "例：XM-001、XM-002 …" }, said.Skip(2).Take(5));
            Assert.Equal("True,True,True|XM-001,XM-002,XM-003|北区（一） 管线综合平面图,北区（二） 管线综合平面图,北区（三） 管线综合平面图|150,150,150|3", said[7]);
            Assert.Equal("共 3 张，图框「A1框」A1。  「北区」主图只占可用区 8 %，拆成 3 张（每张约 21 %）", said[8]);
            Assert.Contains("瘦身完成", said[9]);
            Assert.Contains("已取消：建了 1 张", said[9]);
            Assert.Contains("更新：删掉上次生成的 1 张", said[10]);
            Assert.Contains("生成 2 张图纸", said[10]);
            Assert.Contains("PDF（3 张）：" + t.Path_("plan_图集.pdf"), said[10]);
            Assert.Equal("XM- 57", said[11]);

            var tpl = FrameTemplate.Load(Path.Combine(t.Config, "sheet-frames", "A1框", "template.txt"));
            // Rows after the first are the generated layouts, in order.
            var rows = SheetsTests.Rows(Acad.Read(t.Path_("plan_出图.dwg")), tpl).Skip(1).ToList();
            Assert.Equal(new[] { "XM-001 北段", "XM-002 北区（二） 管线综合平面图", "图纸目录" }, rows.Select(r => r.Layout));
            Assert.Equal(new[] { "1:150", "1:300" }, rows.Take(2).Select(r => r.V("比例")));
            Assert.Equal(before, File.ReadAllText(dwg));
        }));

        [Fact]
        public void Window_ChecksZonesTemplateTicksAndAnUnsavedDrawing_LearnsAFrame() => Fresh(() => Body(t =>
        {
            // THLRUN runs without a drawing path here, so the wizard works on a drawing that was
            // never saved.
            var frame = t.File("frame.dwg", SheetsTests.Frame);
            var said = new List<string>();
            Dialogs.Run(t, new[]
            {
                On("wizard", f => Click(f, "下一步")),
                On("wizard", f => Click(f, "到图上框选")),
                On("wizard", f =>
                {
                    var g = F<DataGridView>(f, "_zg");
                    // Renames 甲 to 乙 before picking again, so the list shows 乙 and then the new 丙.
                    g.CurrentCell = g.Rows[0].Cells[1]; g.Rows[0].Cells[0].Value = "乙";
                    Click(f, "到图上框选");
                }),
                On("wizard", f => { said.Add(Cells(F<DataGridView>(f, "_zg"), 0)); Click(f, "下一步"); }),
                On("wizard", f => Click(f, "下一步")),
                Dialogs.Close("一键出图", said),
                On("wizard", f => Click(f, "学习新图框")),
                FileDialog(frame),
                Dialogs.Close("学习图框", said),
                On("wizard", f => { said.Add((string)F<ComboBox>(f, "_cbTpl").SelectedItem); Click(f, "下一步"); }),
                On("wizard", f => { Tick(F<DataGridView>(f, "_pg"), false, false); Click(f, "生成"); }),
                Dialogs.Close("一键出图", said),
                On("wizard", f => { Tick(F<DataGridView>(f, "_pg"), true); Click(f, "生成"); }),
                On("wizard", f => { said.Add(F<TextBox>(f, "_log").Text); Click(f, "关闭"); }, Idle),
            }, "THLRUN", "acad-sheets", "0,0", "1000,1000", "甲", "", "2000,0", "3000,1000", "丙", "");
            Assert.Equal("乙,丙", said[0]);
            Assert.StartsWith("还没有图框。点「学习新图框…」", said[1]);
            Assert.StartsWith("图框学好了：", said[2]);
            Assert.Equal("frame", said[3]);
            Assert.Equal("一张图都没勾选。", said[4]);
            Assert.Contains("没有完成：这张图还没保存过。", said[5]);
            Assert.True(File.Exists(Path.Combine(t.Config, "sheet-frames", "frame", "template.txt")));
        }));

        [Fact]
        public void Settings_LegendNamesTidyRulesAndSchemeExportImport_TidyReadsTheRules() => Fresh(() => Body(t =>
        {
            SheetsTests.Learn(t);
            var dwg = Plan(t);
            var set = Directory.CreateDirectory(Path.Combine(t.Config, "settings")).FullName;
            // The legend maps layer patterns to display names, one pattern|name per line.
            File.WriteAllText(Path.Combine(set, "legend.txt"), "P-PIPE-*|给水管\nE-POWR|强电\n");
            string out_ = t.Path_("方案.thlscheme"), in_ = t.Path_("in.thlscheme");
            // The scheme archive to import has one real entry and two whose names climb out of the
            // folder with "..". None of these may be written outside the config folder.
            using (var z = ZipFile.Open(in_, ZipArchiveMode.Create))
                foreach (var e in new[] { "settings/legend.txt", "../evil.txt", "sheet-frames/../../evil.txt" })
                    using (var w = new StreamWriter(z.CreateEntry(e).Open())) w.Write("ROAD|新路");
            var said = new List<string>();
            Dialogs.Run(t, new[]
            {
                On("wizard", f => Click(f, "设置")),
                On("青松 · 出图设置", f =>
                {
                    var g = F<DataGridView>(f, "_lg");
                    var rows = g.Rows.Cast<DataGridViewRow>().ToList();
                    // Each legend row gives layer, colour, name, shown flag and the ARGB of the
                    // swatch cell.
                    said.Add(string.Join(" ", rows.Select(r => $"{r.Cells[1].Value}:{r.Cells[2].Value}:{r.Cells[3].Value}:{r.Cells[4].Value}:{r.Cells[0].Style.BackColor.ToArgb():X}")));
                    // Hides the TEXT layer and renames ROAD to 道路; both changes show up later in
                    // the backup legend.
                    rows.First(r => (string)r.Cells[1].Value == "TEXT").Cells[4].Value = false;
                    g.CurrentCell = rows.First(r => (string)r.Cells[1].Value == "ROAD").Cells[3];
                    g.EditingControl.Text = "道路";
                    var sw = F<Dictionary<string, CheckBox>>(f, "_sw");
                    F<TabControl>(f, "_tabs").SelectedIndex = 1;
                    sw["purge"].Checked = false; F<DataGridView>(f, "_rg").Rows.Clear();
                    // Purge is cleared and the rules are emptied before Restore defaults, so
                    // said[1] shows the defaults coming back: purge on and the default rule
                    // patterns.
                    Click(f, "恢复默认");
                    F<DataGridView>(f, "_rg").CurrentCell = F<DataGridView>(f, "_rg").Rows[1].Cells[1];
                    said.Add(sw["purge"].Checked + " " + Cells(F<DataGridView>(f, "_rg"), 0));
                    // Purge is cleared again and a ROAD rule added, so the later batch run applies
                    // two layer rules and does not purge.
                    sw["purge"].Checked = false; F<DataGridView>(f, "_rg").Rows.Add("ROAD", "3", "0.5", "", "");
                    Click(f, "保存并关闭");
                }),
                On("wizard", f => Click(f, "设置")),
                On("青松 · 出图设置", f => { F<TabControl>(f, "_tabs").SelectedIndex = 2; Click(f, "导出方案"); }),
                FileDialog(out_),
                On("青松 · 出图设置", f => { said.Add(F<Label>(f, "_status").Text); Click(f, "导入方案"); }),
                FileDialog(in_),
                Dialogs.Close("导入方案", said),
                On("青松 · 出图设置", f => { said.Add(File.ReadAllText(Path.Combine(set, "legend.txt"))); Click(f, "保存并关闭"); }),
                On("wizard", f => Click(f, "关闭")),
            }, dwg, "THLRUN", "acad-sheets");

            Assert.Contains("PIPE:8:PIPE:True:FFFF0000", said[0]);
            Assert.Contains("P-PIPE-1:1:给水管:True:", said[0]);
            Assert.Contains("E-POWR:1:强电:True:", said[0]);
            Assert.Equal("True C-TOPO*,L-SITE*,Q-*,*底图*,*_dwg-*,A-ANNO-DIMS*,", said[1]);
            Assert.Equal("已导出方案：" + out_, said[2]);
            Assert.StartsWith("已导入方案（1 个文件；", said[3]);
            var legend = File.ReadAllLines(Path.Combine(set, "legend.txt.导入前备份"));
            Assert.Contains("ROAD|道路", legend); Assert.Contains("TEXT|-", legend); Assert.Contains("E-POWR|强电", legend); Assert.Contains("P-PIPE-*|给水管", legend);
            Assert.Equal("ROAD|新路", said[4]);
            Assert.Contains("ROAD|新路", File.ReadAllLines(Path.Combine(set, "legend.txt")));
            Assert.Contains("layer=C-TOPO*|", File.ReadAllText(Path.Combine(set, "dwg-tidy.txt")));
            Assert.False(File.Exists(Path.Combine(t.Config, "evil.txt")) || File.Exists(Path.Combine(t.Config, "..", "evil.txt")));
            using (var z = ZipFile.OpenRead(out_))
                Assert.Equal(new[] { "settings/legend.txt", "settings/dwg-tidy.txt", "sheet-frames/A1框/A1框.dwg", "sheet-frames/A1框/template.txt" },
                    z.Entries.Select(e => e.FullName).Where(n => !n.EndsWith("acad-sheets.txt")).OrderBy(n => n.StartsWith("sheet")).ThenBy(n => n.Contains("tidy")));

            var o = t.Run(null, "--console", dwg, "THLRUN", "acad-sheets?wizard=1;zones=A:0,0,200000,60000;pdf=0");
            // The tidy step in the wizard uses the saved rules: ROAD plus the default *底图* rule.
            Assert.Contains("图层规则：2 个图层（颜色 2，线宽 2", o);   // ROAD and the default *底图*
            Assert.DoesNotContain("清理没用到的块", o);
        }));

        [Fact]
        public void Snapshots_TheFourPagesAndTheThreeSettingsTabs() => Fresh(() => Body(t =>
        {
            SheetsTests.Learn(t);
            // A closed outline with a label on the zone layer gives the wizard a zone, so every
            // page can be reached.
            var dwg = Plan(t, "LWPOLYLINE layer=GALRANO-分区 closed=1 v=0,0;200000,0;200000,60000;0,60000\nTEXT layer=GALRANO-分区 at=100000,30000 height=4000 text=全区\n");
            var snap = t.Path_("snap");
            Environment.SetEnvironmentVariable("GALRANO_SNAP_DIR", snap);
            // Setting GALRANO_SNAP_DIR makes the plug-in write snapshots. The close step waits
            // until all seven images exist, and the variable is cleared even if the run throws.
            try { Dialogs.Run(t, new[] { On("wizard", f => Click(f, "关闭"), f => Directory.Exists(snap) && Directory.GetFiles(snap).Length == 7) }, dwg, "THLRUN", "acad-sheets"); }
            finally { Environment.SetEnvironmentVariable("GALRANO_SNAP_DIR", null); }
            Assert.Equal(new[] { "v3_acad_向导1.png", "v3_acad_向导2.png", "v3_acad_向导3.png", "v3_acad_向导4.png", "v3_acad_设置1.png", "v3_acad_设置2.png", "v3_acad_设置3.png" },
                Directory.GetFiles(snap).Select(Path.GetFileName).OrderBy(x => x));
        }));

        [Fact]
        public void Prefs_KeepAWindowsPathAndALineBreak() => Fresh(() => Body(t =>
        {
            // A backslash path and a CRLF value are saved and then loaded back; the line break
            // comes back as a single LF.
            Plugin.SaveSettings(new Dictionary<string, string> { ["sp.out_set"] = @"D:\new\S1.pdf", ["sp.desc"] = "a\r\nb" });
            var p = Plugin.LoadSettings();
            Assert.Equal((@"D:\new\S1.pdf", "a\nb"), (p["sp.out_set"], p["sp.desc"]));
        }));

        [Fact]
        public void Settings_NumberPadsWithoutCuttingAndTitleDropsAnEmptyZone()
        {
            var s = new WizardSettings { NumPrefix = "XM-", NumStart = 998 };
            // Numbers are padded but never cut: 998 + 2 gives XM-1000, not a trimmed value.
            Assert.Equal(new[] { "XM-998", "XM-1000" }, new[] { s.Number(0), s.Number(2) });
            // NumDigits 0 turns padding off.
            Assert.Equal("7", new WizardSettings { NumDigits = 0, NumStart = 7 }.Number(0));
            // An empty zone drops both the zone and its separating space from the title.
            Assert.Equal(("北区 管线综合平面图", "管线综合平面图"), (s.Title("北区"), s.Title("")));
            Assert.Equal("总图（A）", new WizardSettings { TitleRule = "{图名}（{分区}）", BaseTitle = "总图" }.Title("A"));
        }

        [Fact]
        public void Backend_PlanKeepsEachOutlineAndNamesTheSplitParts() => Fresh(() => Body(t =>
        {
            SheetsTests.Learn(t);
            var db = Acad.Read(Plan(t));
            // Document has no public constructor for a loose database, so one is built by
            // reflection from the database and a file name.
            var doc = (Document)Activator.CreateInstance(typeof(Document), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { db, "plan.dwg" }, null)!;
            // The south zone is a five-point outline that is not a rectangle. Its points must come
            // back unchanged.
            var south = new ZoneInfo { Name = "南区", Poly = { new[] { 0.0, 20000 }, new[] { 56000.0, 20000 }, new[] { 56000.0, 60000 }, new[] { 28000.0, 62000 }, new[] { 0.0, 60000 } } };
            // The long north rectangle is split into parts named 一, 二 and 三. Each part records the
            // zone it came from, and the south zone keeps an empty SplitOf.
            var plans = new Backend(doc).Plan(new List<ZoneInfo> { ZoneInfo.Rect("北区", 0, 0, 200000, 20000, ""), south }, new WizardSettings { Template = "A1框" }, null);
            Assert.Equal(new[] { "北区（一）", "北区（二）", "北区（三）", "南区" }, plans.Select(p => p.Zone));
            Assert.Equal(new[] { "北区", "北区", "北区", "" }, plans.Select(p => p.SplitOf));
            Assert.Equal(south.Poly.SelectMany(p => p), plans[3].Poly.SelectMany(p => p));
            Assert.Equal(new[] { 150, 150, 150, 100 }, plans.Select(p => p.Scale));
            // The south zone fills more than 70 % of its sheet; each north part fills less than 30
            // %.
            Assert.True(plans[3].Fill > 0.7 && plans[0].Fill < 0.3);
        }));
    }
}
