/*
 * Drives the sheet table window end to end, in the test process, through its own buttons and grid.
 * Each step is a predicate over a shown form that acts and returns true only for the form it
 * expects; Do, Press and In match the sheet window or a dialog by name or caption, and Yes, Close
 * and FileName answer message boxes and file dialogs. Private controls such as _grid, _status and
 * _tabs are reached by reflection, and the plug-in's static folder fields are pointed at the run's
 * settings folder for the window's lifetime. Inputs left after the steps answer the host's prompts
 * for points and names. Assertions then read the drawing the window left, the settings file or the
 * written PDFs.
 */
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Galrano.Acad.Sheets;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;
using App = Autodesk.AutoCAD.ApplicationServices.Application;

namespace Galrano.Tests
{
    /// <summary>The sheet table window as THLRUN "acad-sheets?ui=list" opens it, driven through
    /// its own buttons; message boxes and dialogs are answered from the test.</summary>
    public class SheetFormTests
    {
        /// <summary>Opens the window in the test process on the drawing; the inputs after it
        /// answer its prompts. The plug-in's folders were fixed when first read in this process,
        /// so they are pointed at this run's settings folder. Returns the drawing as left.</summary>
        static Database Window(Acad t, string dwg, IEnumerable<Func<Form, bool>> steps, params string[] inputs)
        {
            // Each tuple is a type, a static field holding a folder or file path, and where that
            // path should point under t.Config; the binding flags find the field whether it is
            // public or not.
            var homes = new[] { (typeof(FrameTemplate), "Root", "sheet-frames"), (typeof(Plugin), "SettingsFile", "settings/acad-sheets.txt"),
                (typeof(Plugin), "LogFile", "logs/acad-sheets.log"), (typeof(LegendLib), "File", "settings/legend.txt") }
                .Select(h => (Field: h.Item1.GetField(h.Item2, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!, Path: Path.Combine(t.Config, h.Item3))).ToList();
            // Old values are kept so the finally block can put every field back, even when a step
            // throws.
            var old = homes.Select(h => h.Field.GetValue(null)).ToList();
            homes.ForEach(h => h.Field.SetValue(null, h.Path));
            // The window opens on the drawing through THLRUN with ui=list; the extra inputs follow
            // it in order.
            try { Dialogs.Run(t, steps, new[] { dwg, "THLRUN", "acad-sheets?ui=list" }.Concat(inputs).ToArray()); }
            finally { for (int i = 0; i < homes.Count; i++) homes[i].Field.SetValue(null, old[i]); }
            // The active document's database is returned as the window left it, so edits can be
            // checked without a QSAVE.
            return App.DocumentManager.MdiActiveDocument!.Database;
        }

        /// <summary>A learned template and a site with the unstamped Layout1 and the sheets 甲 乙 丙.</summary>
        static (FrameTemplate, string) Three(Acad t)
        {
            var tpl = SheetsTests.Learn(t);
            var dwg = t.File("site.dwg", SheetsTests.Site(4, 1));
            // Unlike the exchange tests, no numbers or versions are stamped; only 设计 is filled,
            // with 李四, on each new sheet.
            t.Run(null, "--console", dwg, "THLRUN", "acad-sheets?new=0,0,1000,1000,100,甲|0,0,1000,1000,100,乙|0,0,1000,1000,100,丙;all.设计=李四", "QSAVE");
            return (tpl, dwg);
        }

        /// <summary>A step on the sheet window itself.</summary>
        static Func<Form, bool> Do(Action<Form> a) => f => { if (f.Name != "acad-sheets") return false; a(f); return true; };
        /// <summary>
        /// Close is posted with BeginInvoke so it runs after the step returns, letting the close
        /// prompt be answered by a later step.
        /// </summary>
        static readonly Func<Form, bool> Shut = Do(f => f.BeginInvoke(new Action(f.Close)));
        /// <summary>
        /// Clicks the named button on the sheet window after the optional setup has run on it.
        /// </summary>
        static Func<Form, bool> Press(string button, Action<Form>? first = null) => Dialogs.Click("acad-sheets", button, first);
        /// <summary>Clicks a button of the dialog whose caption starts so.</summary>
        static Func<Form, bool> In(string caption, string button, Action<Form>? first = null) => f => f.Text.StartsWith(caption) && Dialogs.Click(f.Name, button, first)(f);
        /// <summary>Answers a message box with 「Yes」.</summary>
        static Func<Form, bool> Yes(string caption, List<string> said) => f => f.Text == caption && Dialogs.Click(f.Name, "Yes", x => said.Add(Dialogs.Message(x)))(f);
        /// <summary>Answers Mono's file dialog as a person would: the home folder (Mono checks that
        /// the folder shown exists), then the full path in the file name box.</summary>
        static Func<Form, bool> FileName(string path) => f => f.GetType().Name == "DialogForm" &&
            Dialogs.Click(f.Name, f.Text == "Save As" ? "Save" : "Open", x =>
            {
                // Calls the protected OnClick of the Personal control, as a mouse click would, so
                // the shown folder is the home folder.
                typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Dialogs.Find<Control>(x, "Personal"), new object[] { EventArgs.Empty });
                // The match is on the exact ComboBox type, so subclasses are skipped; the last
                // such box is the file name box.
                x.Controls.OfType<ComboBox>().Last(c => c.GetType() == typeof(ComboBox)).Text = path;
            })(f);

        /// <summary>
        /// Reads a private instance field of the window by name; the cast throws if its type
        /// differs.
        /// </summary>
        static T Get<T>(Form f, string field) => (T)f.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(f)!;
        static DataGridView Grid(Form f) => Get<DataGridView>(f, "_grid");
        static string Status(Form f) => Get<Label>(f, "_status").Text;
        static void Click(Form f, string button) => Dialogs.Find<Button>(f, button).PerformClick();
        /// <summary>
        /// Joins one column over all rows, found by header text. With a repeated header, as 比例 is,
        /// First picks the earliest: the untagged scale column.
        /// </summary>
        static string Col(Form f, string header) =>
            string.Join(",", Grid(f).Rows.Cast<DataGridViewRow>().Select(r => r.Cells[Grid(f).Columns.Cast<DataGridViewColumn>().First(c => c.HeaderText == header).Index].Value));
        static void Set(Form f, int row, string header, string v) => Grid(f).Rows[row].Cells[Grid(f).Columns.Cast<DataGridViewColumn>().First(c => c.HeaderText == header).Index].Value = v;
        /// <summary>
        /// Column 0 is the check column; a row is ticked only when its index is listed, so calling
        /// it with no rows unticks all.
        /// </summary>
        static void Tick(Form f, params int[] rows) { foreach (DataGridViewRow r in Grid(f).Rows) r.Cells[0].Value = rows.Contains(r.Index); }
        /// <summary>
        /// Types into the sheet grid at the given column and row, with the given clipboard text and
        /// key sequence.
        /// </summary>
        static Func<Form, bool> Type(int col, int row, string clip, string keys, Action<Form>? first = null) =>
            Dialogs.Type(f => f.Name == "acad-sheets" ? Grid(f) : null, col, row, clip, keys, first);
        /// <summary>Calls a protected handler of the grid the way the key or mouse does.</summary>
        static void Raise(Control c, string handler, EventArgs e) => typeof(DataGridView).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null)!.Invoke(c, new object[] { e });

        static List<string> Settings(Acad t) => File.ReadAllLines(Path.Combine(t.Config, "settings", "acad-sheets.txt")).ToList();
        static T Open<T>(Database db, ObjectId id) where T : DBObject { using var tr = db.TransactionManager.StartOpenCloseTransaction(); return (T)tr.GetObject(id, OpenMode.ForRead); }
        static List<string> Bookmarks(string pdf) { using var d = PdfReader.Open(pdf, PdfDocumentOpenMode.Import); return d.Outlines.Select(x => x.Title).ToList(); }

        [Fact]
        public void Table_ListsPastesSortsMovesWritesInItsOrder_RefreshDropsEdits_ClosingAsksToWrite()
        {
            using var t = new Acad();
            var (tpl, dwg) = Three(t);
            var seen = new List<string>(); var said = new List<string>();
            var db = Window(t, dwg, new[]
            {
                Type(4, 1, "A-10\r\nA-2\r\nA-1\r\n", "key ctrl+v", f => seen.Add(Col(f, "布局") + " " + string.Join(",", Grid(f).Rows.Cast<DataGridViewRow>().Select(r => r.DefaultCellStyle.ForeColor.Name)))),
                Type(8, 3, "B", "key F2 End ctrl+v Return", f => seen.Add(Col(f, "图号") + " " + Grid(f).IsCurrentCellInEditMode + " " + Status(f))),
                Do(f =>
                {
                    var g = Grid(f);
                    seen.Add(Col(f, "版本"));
                    Set(f, 2, "图名", "乙改");
                    // Natural sort by number gives A-1, A-2, A-10, with the number-less Layout1
                    // last.
                    Click(f, "按图号排序"); seen.Add(Col(f, "布局"));
                    // Row 0, 丙, moves down one place below 乙.
                    g.CurrentCell = g.Rows[0].Cells[2]; Click(f, "下移"); seen.Add(Col(f, "布局"));
                    // Ticking this makes Write rename layouts by the rule; it is kept as
                    // renameOnWrite=1, checked at the end.
                    Dialogs.Find<CheckBox>(f, "写入图纸时按规则改布局名").Checked = true;
                    // Layouts come back named from number and title, e.g. A-2 乙改, still in the
                    // list order.
                    Click(f, "写入图纸"); seen.Add(Col(f, "布局"));
                    // Refresh drops the unwritten 设计 edit, so every stamped row is back to 李四, but
                    // the ticks stay on rows 0 and 2.
                    Tick(f, 0, 2); Set(f, 0, "设计", "不留"); Click(f, "刷新"); seen.Add(Col(f, "设计"));
                    seen.Add(string.Join(",", g.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value)));
                    // Double-clicking row 2, A-10 甲, makes that layout current.
                    g.CurrentCell = g.Rows[2].Cells[2]; Raise(g, "OnCellDoubleClick", new DataGridViewCellEventArgs(2, 2)); seen.Add(LayoutManager.Current.CurrentLayout);
                    // This edit is left unwritten, so closing asks whether to write it, and the
                    // Yes step writes 王五 onto A-2 乙改.
                    Set(f, 0, "设计", "王五");
                }),
                Shut,
                Yes("图集管理", said),
            });
            Assert.Equal(new[] { "Layout1,甲,乙,丙 Gray,0,0,0", ",A-10,A-2,A-1 False 已粘贴 3 行。点「写入图纸」保存到 DWG。", ",,,B", "丙,乙,甲,Layout1", "乙,丙,甲,Layout1", "A-2 乙改,A-1 丙,A-10 甲,Layout1", "李四,李四,李四,", "True,False,True,False", "A-10 甲" }, seen);
            Assert.Equal("表格里有改动还没写入图纸，现在写入吗？", Assert.Single(said));
            var rows = SheetsTests.Rows(db, tpl);
            Assert.Equal(new[] { "A-2 乙改", "A-1 丙", "A-10 甲", "Layout1" }, rows.Select(r => r.Layout));
            Assert.Equal(new[] { "A-2|乙改|王五", "A-1|丙|李四", "A-10|甲|李四", "||" }, rows.Select(r => r.V("图号") + "|" + r.V("图名") + "|" + r.V("设计")));
            Assert.Contains("renameOnWrite=1", Settings(t));
        }

        [Fact]
        public void NewSheets_PickedFromTheHostsInputAndOnePerModelView_FrameOnATickedGreyRow()
        {
            using var t = new Acad();
            var tpl = SheetsTests.Learn(t);
            // Two model views and one paper view (paper=1); only the two model views become
            // sheets, and Layout1 gets two existing viewports.
            var dwg = t.File("site.dwg", SheetsTests.Site(4, 1) + @"VIEW name=东区 center=20000,15000 width=40000 height=30000
VIEW name=西区 center=70000,30000 width=30000 height=20000
VIEW name=纸面 center=400,300 width=800 height=600 paper=1
BLOCK name=*Paper_Space
VIEWPORT center=210,148.5 width=420 height=297 view=210,148.5 on=1
VIEWPORT center=200,150 width=300 height=200 view=5000,5000 scale=0.01 on=1
LAYOUT name=Layout1 block=*Paper_Space tab=1
");
            var seen = new List<string>(); var said = new List<string>();
            // The first pick takes 0,0 to 40000,30000 and the name 总图; the second gets an empty
            // input, so nothing is picked. Framing with nothing ticked gives a message, then
            // framing the ticked grey Layout1 works.
            var db = Window(t, dwg, new[]
            {
                Press("框选新建图纸"), Do(f => seen.Add(Status(f))),
                Press("框选新建图纸"), Do(f => seen.Add(Status(f))),
                Press("按命名视图新建"),
                Press("给选中布局加图框"), Dialogs.Close("图集管理", said),
                Press("给选中布局加图框", f => Tick(f, 0)), Do(f => seen.Add(Status(f))),
                Shut,
            }, "0,0", "40000,30000", "总图", "");
            Assert.Equal(new[] { "新建 1 张图纸。", "没有框选范围。", "给 1 个布局加了图框。图框按纸面 mm 放在原点，原有视口没动，可能需要自己挪到图框里。" }, seen);
            Assert.Equal("请勾选还没有天河落图签的布局（灰色行）。", Assert.Single(said));

            var rows = SheetsTests.Rows(db, tpl);
            Assert.Equal(new[] { "Layout1", "总图", "东区", "西区" }, rows.Select(r => r.Layout));
            Assert.All(rows, r => Assert.Equal("A1框", r.Template));
            // 总图 and Layout1 are skipped. Each view sheet's viewport centres on its named view at
            // the view's size divided by 100, e.g. 40000×30000 → 400×300.
            var views = rows.Skip(2).Select(r => Acad.Entities<Viewport>(db, Open<Layout>(db, r.LayoutId).BlockTableRecordId).Last());
            Assert.Equal(new[] { (20000.0, 15000.0, 400.0, 300.0), (70000.0, 30000.0, 300.0, 200.0) }, views.Select(v => (v.ViewCenter.X, v.ViewCenter.Y, v.Width, v.Height)));

            // The framed Layout1 plots by window on A1 media; its frame block sits at the origin
            // and both existing viewports keep their places.
            var lay = Open<Layout>(db, rows[0].LayoutId);
            Assert.Equal(PlotType.Window, lay.PlotType);
            Assert.Contains("841.00_x_594.00", lay.CanonicalMediaName);
            var paper = Acad.Entities<Entity>(db, lay.BlockTableRecordId);
            Assert.Equal(new[] { Point3d.Origin, Point3d.Origin }, paper.OfType<BlockReference>().Select(b => b.Position));
            Assert.Equal(new[] { (210.0, 148.5, 420.0), (200.0, 150.0, 300.0) }, paper.OfType<Viewport>().Select(v => (v.CenterPoint.X, v.CenterPoint.Y, v.Width)));
        }

        [Fact]
        public void WithoutATemplate_TheNewSheetJobsSendToTheTemplateTab()
        {
            using var t = new Acad();
            var dwg = t.File("site.dwg", SheetsTests.Site(4, 1));
            var said = new List<string>(); var tabs = new List<int>();
            // Each of the four buttons is pressed from tab 0; with no learned template, each shows
            // the same message and switches to tab 1.
            var steps = new[] { "框选新建图纸", "分区出图…", "按命名视图新建", "给选中布局加图框" }.SelectMany(b => new[]
            {
                Press(b, f => Get<TabControl>(f, "_tabs").SelectedIndex = 0), Dialogs.Close("图集管理", said), Do(f => tabs.Add(Get<TabControl>(f, "_tabs").SelectedIndex)),
            });
            Window(t, dwg, steps.Append(Shut));
            Assert.Equal(4, said.Count(s => s == "还没有图框模板。请先到「图框模板」页选择图框 DWG 并点「学习图框」。"));
            Assert.Equal(new[] { 1, 1, 1, 1 }, tabs);
        }

        [Fact]
        public void Zones_FromTheLayerByGridAndPicked_KeyPlan_LegendLibrary()
        {
            using var t = new Acad();
            var tpl = SheetsTests.Learn(t);
            // Two closed zones on layer GALRANO-分区, each with a label text inside naming it.
            var dwg = t.File("site.dwg", SheetsTests.Site(4, 1) + @"LWPOLYLINE layer=GALRANO-分区 closed=1 v=0,0;50000,0;50000,60000;0,60000
TEXT layer=GALRANO-分区 at=20000,30000 height=1000 text=西区
LWPOLYLINE layer=GALRANO-分区 closed=1 v=50000,0;100000,0;100000,60000;50000,60000
TEXT layer=GALRANO-分区 at=70000,30000 height=1000 text=东区
");
            var seen = new List<string>();
            // Base picks the zone-source radio button, if one is named, and types the title suffix
            // into the first text box.
            void Base(Form f, string radio, string title)
            {
                if (radio.Length > 0) Dialogs.Find<RadioButton>(f, radio).PerformClick();
                f.Controls.OfType<TextBox>().First().Text = title;
            }
            // Runs: the zones from the layer, also opening the legend library, which creates
            // legend.txt; an automatic grid by paper size; and a pick using the inputs, named 北块.
            // Then a key plan over all 4 zone sheets.
            var db = Window(t, dwg, new[]
            {
                Press("分区出图…"), In("分区出图（", "开始出图", f => { Click(f, "打开图例库"); Base(f, "", "平面"); }), Do(f => seen.Add(Status(f))),
                Press("分区出图…"), In("分区出图（", "开始出图", f => Base(f, "按图幅自动网格", "网格")), Do(f => seen.Add(Status(f))),
                Press("分区出图…"), In("分区出图（", "开始出图", f => Base(f, "现在到图上框选", "框选")), Do(f => seen.Add(Status(f))),
                Press("关键图"), Do(f => seen.Add(Status(f))),
                Shut,
            }, "0,0", "30000,20000", "北块", "");
            Assert.True(File.Exists(Path.Combine(t.Config, "settings", "legend.txt")));
            var titles = SheetsTests.Rows(db, tpl).Select(r => r.V("图名")).ToList();
            Assert.Equal(new[] { "", "西区 平面", "东区 平面" }, titles.Take(3));
            Assert.Contains("北块 框选", titles);
            Assert.Contains(titles, x => x.EndsWith(" 网格"));
            // The picked zone is added to the layer as a third polyline.
            Assert.Equal(3, Acad.Model<Polyline>(db).Count(p => p.Layer == "GALRANO-分区"));
            // Statuses are compared up to their first 。 only.
            Assert.Equal(new[] { "分区出图：2 张。", "分区出图：1 张。", "分区出图：1 张。", "关键图已更新 4 张" }, seen.Select(x => x.Split('。')[0] + (x.Contains('。') ? "。" : "")));
        }

        [Fact]
        public void NumberFillTocAndPdf_OnTheTickedSheetsInListOrder()
        {
            using var t = new Acad();
            var (tpl, dwg) = Three(t);
            var seen = new List<string>(); var said = new List<string>();
            // Tick(f) unticks all, so numbering and then printing each refuse; the unticked state
            // carries over to the second press.
            var db = Window(t, dwg, new[]
            {
                Press("批量编号…", f => Tick(f)), Dialogs.Close("图集管理", said),
                Press("打印 PDF…"), Dialogs.Close("图集管理", said),
                Press("批量编号…", f => { Tick(f, 1, 2, 3); Set(f, 2, "版本", "B"); }),
                In("批量编号", "编号", f =>
                {
                    // {n:00} numbers the ticked sheets in list order; the 张号 column gets "01 OF
                    // 03" and so on.
                    f.Controls.OfType<TextBox>().First().Text = "XM-{n:00}";
                    seen.Add(f.Controls.OfType<Label>().Single(l => l.Text.StartsWith("预览：")).Text);
                }),
                Do(f => seen.Add(Col(f, "图号") + " " + Col(f, "张号"))),
                Press("统一填写…"),
                In("统一填写", "填入", f =>
                {
                    var g = Dialogs.Find<DataGridView>(f, "");
                    var rows = g.Rows.Cast<DataGridViewRow>().ToDictionary(r => (string)r.Cells[0].Value, r => r);
                    seen.Add($"{rows["设计"].Cells[1].Value}|{rows["版本"].Cells[1].Value}");
                    // The value column gets 王五 and the apply box in column 2 is ticked; the fill
                    // is kept as g.设计=王五.
                    rows["设计"].Cells[1].Value = "王五"; rows["设计"].Cells[2].Value = true;
                }),
                Press("生成目录"),
                Do(f =>
                {
                    var tabs = Get<TabControl>(f, "_tabs");
                    tabs.SelectedIndex = 2;
                    // The browse click is posted so the step returns before the modal file dialog
                    // opens; FileName then answers it.
                    f.BeginInvoke(new Action(Dialogs.Find<Button>(tabs.TabPages[2], "浏览…").PerformClick));
                }),
                FileName(t.Path_("set.pdf")),
                Press("打印 PDF…", f =>
                {
                    Get<TabControl>(f, "_tabs").SelectedIndex = 0;
                    Tick(f, 1, 2, 3);
                    // Moving 丙, row 3, up makes the print order 甲, 丙, 乙, and the bookmarks follow
                    // it.
                    Grid(f).CurrentCell = Grid(f).Rows[3].Cells[2]; Click(f, "上移");
                }),
                Dialogs.Close("图集管理", said),
                Press("打印 PDF…", f => { Get<TextBox>(f, "_tbPdf").Text = ""; Tick(f, 2, 3); }),
                Dialogs.Close("图集管理", said),
                Shut,
            });
            Assert.Equal(new[] { "请先勾选要编号的图纸。", "请先勾选要打印的图纸。" }, said.Take(2));
            Assert.StartsWith("PDF 已生成（3 张）", said[2]);
            Assert.EndsWith("现在打开吗？", said[3]);
            Assert.Equal(new[] { "预览：XM-01 / 01 OF 03，XM-02 / 02 OF 03，XM-03 / 03 OF 03", ",XM-01,XM-02,XM-03 ,01 OF 03,02 OF 03,03 OF 03", "李四|" }, seen);
            var rows = SheetsTests.Rows(db, tpl);
            Assert.Equal(new[] { "Layout1", "甲", "乙", "丙", "图纸目录" }, rows.Select(r => r.Layout));
            Assert.Equal(new[] { "XM-01|王五|", "XM-02|王五|B", "XM-03|王五|" }, rows.Skip(1).Take(3).Select(r => r.V("图号") + "|" + r.V("设计") + "|" + r.V("版本")));
            Assert.Equal(new[] { "甲", "丙", "乙" }, Bookmarks(t.Path_("set.pdf")));
            Assert.Equal(new[] { "丙", "乙" }, Bookmarks(t.Path_("site_图集.pdf")));
            Assert.Contains("g.设计=王五", Settings(t));
        }

        [Fact]
        public void BumpPackageAndSysPack_FromTheirDialogs()
        {
            using var t = new Acad();
            var (tpl, dwg) = Three(t);
            var form = t.Path_("form.pdf");
            using (var d = new PdfDocument()) { d.AddPage(); d.Save(form); }
            var seen = new List<string>(); var said = new List<string>();
            // Text boxes of the package dialog are found by their Tag, which is their settings
            // key.
            void Box(Form f, string key, string v) => f.Controls.OfType<TextBox>().Single(b => (string?)b.Tag == key).Text = v;
            var db = Window(t, dwg, new[]
            {
                Press("升版…"), In("升版（", "预览…", f => f.Controls.OfType<TextBox>().Last().Text = "ZS"),
                In("导入预览", "写入勾选的改动", f => seen.Add(f.Text)), Dialogs.Close("升版", said),
                Press("报审包…"), In("报审包：", "生成", f => { Box(f, "pk.form", form); Box(f, "pk.title_site", "一期"); Box(f, "pk.out_site.dwg", t.Path_("pack.pdf")); }),
                Dialogs.Close("报审包", said),
                Press("系统报审…"), f => { if (!f.Text.StartsWith("天河落 · 系统报审")) return false; f.Close(); return true; },
                Do(f => seen.Add(Status(f))),
                Shut,
            });
            Assert.Equal(new[] { "导入预览：15 处改动", "4 个布局，其中 3 张带天河落图签。" }, seen);
            Assert.StartsWith("已改 15 处。\n原文件备份：", said[0]);
            Assert.StartsWith("报审包已生成（", said[1]);
            // Versions were empty, so the bump gives 0 to each sheet.
            Assert.Equal(new[] { "0", "0", "0" }, SheetsTests.Rows(db, tpl).Skip(1).Select(r => r.V("版本")));
            Assert.Single(Directory.GetFiles(t.Dir, "site.THL备份-*.dwg"));
            Assert.Contains("pk.title_site=一期", Settings(t));
            Assert.Equal(4, Bookmarks(t.Path_("pack.pdf")).Count);
        }

        [Fact]
        public void Excel_ExportThenImportOnlyTheChangesKeptInThePreview()
        {
            using var t = new Acad();
            var (tpl, dwg) = Three(t);
            var csv = t.Path_("list.csv");
            var said = new List<string>();
            var db = Window(t, dwg, new[]
            {
                Press("导出 Excel"), FileName(csv),
                Do(f => { said.Add(Status(f)); File.WriteAllText(csv, File.ReadAllText(csv).Replace("李四", "赵六")); }),
                Press("导入 Excel…"), FileName(csv),
                In("导入预览", "写入勾选的改动", f =>
                {
                    said.Add(f.Text);
                    // The toggle leaves every change unticked, then only item 1, 乙's 设计, is
                    // ticked, so one change is written.
                    Click(f, "全选 / 全不选");
                    Dialogs.Find<ListView>(f, "").Items[1].Checked = true;
                }),
                Dialogs.Close("图集管理", said),
                Shut,
            });
            Assert.Equal(new[] { "已导出 3 张图、39 个字段：" + csv, "导入预览：3 处改动" }, said.Take(2));
            Assert.StartsWith("已改 1 处。", said[2]);
            Assert.Equal(new[] { "李四", "赵六", "李四" }, SheetsTests.Rows(db, tpl).Skip(1).Select(r => r.V("设计")));
        }

        [Fact]
        public void TemplateTab_LearnsFromTheBrowsedFrame_SavesEditsAfterADeletedRow_ReopensEachFieldAsSaved()
        {
            using var t = new Acad();
            var (_, dwg) = Three(t);
            var frame = t.File("A1框.dwg", SheetsTests.Frame);
            var seen = new List<string>(); var before = new List<string>(); var after = new List<string>();
            static List<string> Fields(Form f) => Get<DataGridView>(f, "_fields").Rows.Cast<DataGridViewRow>().Select(r => $"{r.Cells[0].Value}|{r.Cells[1].Value}|{((FieldDef)r.Tag!).Layer}").ToList();
            var db = Window(t, dwg, new[]
            {
                Press("浏览…", f => { Get<TabControl>(f, "_tabs").SelectedIndex = 1; Get<TextBox>(f, "_tbTplName").Text = ""; }), FileName(frame),
                Press("学习图框"),
                Do(f =>
                {
                    seen.Add(Get<TextBox>(f, "_tbTplName").Text + " " + Status(f).Split('：')[0]);
                    before.AddRange(Fields(f));
                    var g = Get<DataGridView>(f, "_fields");
                    // Deletes the 图号 field row, moves field 1's X to 750, sets the first viewport
                    // box to 30 and the paper to A2.
                    g.Rows.RemoveAt(2);
                    g.Rows[1].Cells[3].Value = "750";
                    Get<TextBox[]>(f, "_vpBox")[0].Text = "30";
                    Get<ComboBox>(f, "_cbPaper").SelectedItem = "A2";
                }),
                Press("保存模板"),
                Shut,
                Do(f => { after.AddRange(Fields(f)); seen.Add(Get<TextBox[]>(f, "_vpBox")[0].Text + " " + Get<ComboBox>(f, "_cbPaper").SelectedItem); }),
                Shut,
            }, "THLRUN", "acad-sheets?ui=list");
            Assert.Equal(new[] { "A1框 学习完成", "30 A2" }, seen);
            Assert.Equal("图号|图号|VAL", before[2]);
            Assert.Equal(before.Where((_, i) => i != 2), after);
            var tpl = FrameTemplate.Load(Path.Combine(t.Config, "sheet-frames", "A1框", "template.txt"));
            Assert.Equal((30.0, "A2", 750.0), (tpl.VX0, tpl.Paper, tpl.Fields[1].X));
            var defs = Acad.Entities<AttributeDefinition>(db, Acad.Block(db, "THL图签_A1框"));
            // Saving also rewrites the drawing's THL图签_A1框 block: one attribute per field in
            // order, on layer VAL.
            Assert.Equal(tpl.Fields.Select(x => $"{x.Key}|{x.Label}|VAL"), defs.Select(d => $"{d.Tag}|{d.Prompt}|{d.Layer}"));
            Assert.Equal(750, defs[1].Position.X);
        }

        [Fact]
        public void OutputTab_IsKeptInTheSettingsAndUsedByTheNextNewSheet()
        {
            using var t = new Acad();
            var tpl = SheetsTests.Learn(t);
            var dwg = t.File("site.dwg", SheetsTests.Site(4, 1));
            var seen = new List<string>();
            var db = Window(t, dwg, new[]
            {
                Do(f =>
                {
                    // Tab 2 holds the output options; the values set here are saved on close and
                    // fill the next window.
                    Get<TabControl>(f, "_tabs").SelectedIndex = 2;
                    Get<ComboBox>(f, "_cbScale").Text = "1:200";
                    Get<CheckBox>(f, "_ckLock").Checked = false;
                    Get<TextBox>(f, "_tbRule").Text = "图-{图名}";
                    var lb = Get<CheckedListBox>(f, "_lbFreeze"); lb.SetItemChecked(lb.Items.IndexOf("TEXT"), true);
                    Get<ComboBox>(f, "_cbDevice").SelectedItem = "None";
                    Get<ComboBox>(f, "_cbCtb").SelectedItem = "Grayscale.ctb";
                }),
                Shut,
                Press("框选新建图纸", f => seen.Add(string.Join(" ", Get<ComboBox>(f, "_cbScale").Text, Get<CheckBox>(f, "_ckLock").Checked, Get<TextBox>(f, "_tbRule").Text,
                    Get<CheckedListBox>(f, "_lbFreeze").CheckedItems.Cast<string>().Single(), Get<ComboBox>(f, "_cbDevice").SelectedItem, Get<ComboBox>(f, "_cbCtb").SelectedItem))),
                Shut,
            }, "THLRUN", "acad-sheets?ui=list", "0,0", "40000,30000", "总图", "");
            Assert.Equal("1:200 False 图-{图名} TEXT None Grayscale.ctb", Assert.Single(seen));
            Assert.Superset(new HashSet<string> { "scale=1:200", "lock=0", "rule=图-{图名}", "freeze=TEXT", "device=None", "ctb=Grayscale.ctb" }, Settings(t).ToHashSet());
            var row = SheetsTests.Rows(db, tpl).Last();
            // The rule 图-{图名} names the layout 图-总图, and 1:200 sets the sheet scale to 200.
            Assert.Equal(("图-总图", 200.0), (row.Layout, row.Scale));
            var lay = Open<Layout>(db, row.LayoutId);
            Assert.Equal(("None", "Grayscale.ctb"), (lay.PlotConfigurationName, lay.CurrentStyleSheet));
            var vp = Acad.Entities<Viewport>(db, lay.BlockTableRecordId).Last();
            // 1:200 gives a viewport scale of 1/200 = 0.005; the viewport is unlocked and freezes
            // only TEXT.
            Assert.Equal((0.005, false), (vp.CustomScale, vp.Locked));
            Assert.Equal(new[] { "TEXT" }, vp.GetFrozenLayers().Cast<ObjectId>().Select(i => Open<LayerTableRecord>(db, i).Name));
        }

        [Fact]
        public void SnapDir_OnePngPerTab()
        {
            using var t = new Acad();
            var dwg = t.File("site.dwg", SheetsTests.Site(4, 1));
            // With this variable set, the window saves one PNG per tab, three in all; it is
            // cleared in finally.
            Environment.SetEnvironmentVariable("GALRANO_SNAP_DIR", t.Path_("snap"));
            try { Window(t, dwg, new[] { Shut }); }
            finally { Environment.SetEnvironmentVariable("GALRANO_SNAP_DIR", null); }
            Assert.Equal(new[] { "acad-sheets-1.png", "acad-sheets-2.png", "acad-sheets-3.png" }, Directory.GetFiles(t.Path_("snap")).Select(Path.GetFileName).OrderBy(x => x));
        }

        [Fact]
        public void Columns_CheckNumberLayoutScaleUntagged_ThenOnePerFieldTaggedWithItsKey()
        {
            using var t = new Acad();
            var (tpl, dwg) = Three(t);
            var cols = new List<string>();
            Window(t, dwg, new[] { Do(f => cols.AddRange(Grid(f).Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText + "=" + c.Tag))), Shut });
            // Column 0 is the tick box, then index, layout and scale with no tag, then one column
            // per template field tagged with its key; 比例 appears twice.
            Assert.Equal(new[] { "=", "序=", "布局=", "比例=", "图号=图号", "图名=图名", "比例=比例", "张号=张号", "版本=版本", "日期=日期", "设计=设计", "修订1-版次=修订1-版次" }, cols.Take(12));
            Assert.Equal(4 + tpl.Fields.Count, cols.Count);
        }

        [Fact]
        public void NatKey_OrdersEachRunOfDigitsByValue()
        {
            var key = typeof(Plugin).Assembly.GetType("Galrano.Acad.Sheets.SheetForm")!.GetMethod("NatKey", BindingFlags.Static | BindingFlags.NonPublic)!;
            var nos = new[] { "A-10", "B-1", "A-2-10", "", "A-2", "A-2-9", "a-3" };
            // Runs of digits compare by value (A-2-9 before A-2-10, A-2 before A-10); the rest is
            // ordinal, so "" comes first and lower-case a-3 last.
            Assert.Equal(new[] { "", "A-2", "A-2-9", "A-2-10", "A-10", "B-1", "a-3" }, nos.OrderBy(n => (string)key.Invoke(null, new object[] { n })!, StringComparer.Ordinal));
        }
    }
}
