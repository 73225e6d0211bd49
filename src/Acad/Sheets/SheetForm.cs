/*
 * Runs the sheet-set dialog for one open drawing as a three-tab form: a grid with one row per
 * layout, an editor for the selected frame template's fields, and viewport and plot options.
 * Layout data comes from Sheets.Read into _rows and is shown by FillGrid. Cell edits and the
 * numbering and fill dialogs only change _rows and mark rows Dirty; nothing reaches the drawing
 * until WriteBack runs. The _st settings dictionary is loaded once, changed by controls and
 * dialogs, and saved on close or when a package is built. Database changes run under LockDocument,
 * and drawing prompts run inside StartUserInteraction so the editor can take input while the modal
 * form is open.
 */
using System.Diagnostics;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;

namespace Galrano.Acad.Sheets;

sealed partial class SheetForm : System.Windows.Forms.Form
{
    /// <summary>
    /// Target of every read, write, lock and prompt; fixed for the life of the form.
    /// </summary>
    readonly Document _doc;
    /// <summary>
    /// Persisted string settings. Keys such as tpl, scale, rule, g.&lt;field&gt; and pk.* are read
    /// when controls are built and written back by SaveUi, and by PackageDlg.
    /// </summary>
    readonly Dictionary<string, string> _st;
    /// <summary>
    /// All known templates, replaced on each LoadTemplates; _tpl is the selected one, or null when
    /// none exist, which NeedTpl uses to block actions that need a frame.
    /// </summary>
    List<FrameTemplate> _tpls = new();
    FrameTemplate? _tpl;
    /// <summary>
    /// In-memory model of the layouts in display order. WriteBack hands this list, in this order,
    /// to Sheets.Write, so Move and SortByNumber reorder this list rather than the grid rows.
    /// </summary>
    List<SheetRow> _rows = new();
    /// <summary>
    /// True while FillGrid repopulates the grid, so CellValueChanged does not treat programmatic
    /// values as user edits and mark rows Dirty.
    /// </summary>
    bool _filling;

    /// <summary>
    /// Items are FrameTemplate objects shown by their Name property.
    /// </summary>
    readonly System.Windows.Forms.ComboBox _cbTpl = new() { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 260 };
    /// <summary>
    /// Changing this writes into _tpl.Paper in memory only; the choice is persisted when
    /// SaveTemplate runs.
    /// </summary>
    readonly System.Windows.Forms.ComboBox _cbPaper = new() { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 70 };
    readonly System.Windows.Forms.TabControl _tabs = new() { Dock = System.Windows.Forms.DockStyle.Fill };

    /// <summary>
    /// Columns 0 to 3 hold the checkbox, a 1-based sequence number, the layout name and the scale.
    /// Every later column carries its field key in Tag, and that key is how edits and pastes find
    /// their target.
    /// </summary>
    readonly System.Windows.Forms.DataGridView _grid = NewGrid();
    /// <summary>
    /// Field editor for the current template; SaveTemplate reads its cells by index 0 to 8, so the
    /// column order set in BuildFramePage must stay as it is.
    /// </summary>
    readonly System.Windows.Forms.DataGridView _fields = NewGrid();
    readonly System.Windows.Forms.Label _status = new()
    { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 26, TextAlign = System.Drawing.ContentAlignment.MiddleLeft, ForeColor = System.Drawing.Color.DimGray, Padding = new System.Windows.Forms.Padding(8, 0, 0, 0) };

    readonly System.Windows.Forms.TextBox _tbFrame = new() { Width = 560 };
    readonly System.Windows.Forms.TextBox _tbTplName = new() { Width = 200 };
    readonly System.Windows.Forms.Label _lbFrameInfo = new() { AutoSize = false, Width = 1060, Height = 60, ForeColor = System.Drawing.Color.DimGray };
    /// <summary>
    /// Four boxes for the viewport area bounds VX0, VY0, VX1, VY1, in that order; ShowTemplate
    /// fills them and SaveTemplate parses them back.
    /// </summary>
    readonly System.Windows.Forms.TextBox[] _vpBox = Enumerable.Range(0, 4).Select(_ => new System.Windows.Forms.TextBox { Width = 90, TextAlign = System.Windows.Forms.HorizontalAlignment.Right }).ToArray();

    /// <summary>
    /// Left editable rather than DropDownList so any "1:n" can be typed; ScaleChoice parses
    /// whatever text is there.
    /// </summary>
    readonly System.Windows.Forms.ComboBox _cbScale = new() { Width = 110 };
    readonly System.Windows.Forms.CheckBox _ckLock = new() { Text = "锁定视口（防止误缩放）", AutoSize = true, Checked = true };
    /// <summary>
    /// Lists the drawing's non-dependent layers. Checked names go into NewOpts.FreezeLayers and are
    /// saved as one '|'-joined string.
    /// </summary>
    readonly System.Windows.Forms.CheckedListBox _lbFreeze = new() { Width = 360, Height = 300, CheckOnClick = true };
    /// <summary>
    /// Layout name rule; when blank, both Opts and WriteBack fall back to the same default pattern.
    /// </summary>
    readonly System.Windows.Forms.TextBox _tbRule = new() { Width = 260 };
    readonly System.Windows.Forms.ComboBox _cbDevice = new() { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 300 };
    readonly System.Windows.Forms.ComboBox _cbCtb = new() { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 300 };
    /// <summary>
    /// Output PDF path. FillOutputLists clears it at startup, so Pdf derives a default name unless
    /// one is typed.
    /// </summary>
    readonly System.Windows.Forms.TextBox _tbPdf = new() { Width = 520 };
    readonly System.Windows.Forms.ToolTip _tt = new();

    /// <summary>
    /// Builds the controls first, then loads templates and rows. LoadTemplates sets the template
    /// combo before the SelectedIndexChanged handler is attached, so the initial pick does not run
    /// that handler; Reload then builds the grid once for the chosen template.
    /// </summary>
    public SheetForm(Document doc)
    {
        _doc = doc;
        _st = Plugin.LoadSettings();
        Text = "eldaria · 图集管理 — " + Path.GetFileName(doc.Name);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Font = new System.Drawing.Font("Microsoft YaHei UI", 9f);
        // DPI scaling against a 96-dpi base lets the fixed pixel positions used throughout the
        // form grow on high-DPI screens.
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
        ClientSize = new System.Drawing.Size(1280, 760);
        MinimumSize = new System.Drawing.Size(900, 560);
        ShowInTaskbar = false;
        MinimizeBox = false;

        var bar = new System.Windows.Forms.FlowLayoutPanel
        { Dock = System.Windows.Forms.DockStyle.Top, Height = 40, Padding = new System.Windows.Forms.Padding(8, 8, 8, 0), WrapContents = false };
        bar.Controls.Add(new System.Windows.Forms.Label { Text = "图框模板", AutoSize = true, Margin = new System.Windows.Forms.Padding(0, 6, 4, 0) });
        bar.Controls.Add(_cbTpl);
        bar.Controls.Add(new System.Windows.Forms.Label { Text = "图幅", AutoSize = true, Margin = new System.Windows.Forms.Padding(16, 6, 4, 0) });
        _cbPaper.Items.AddRange(new object[] { "A0", "A1", "A2", "A3", "A4" });
        bar.Controls.Add(_cbPaper);
        bar.Controls.Add(new System.Windows.Forms.Label { Text = "图框按外部参照插入；图名、图号等写在叠在图框格子上的图签属性里。",
            AutoSize = true, ForeColor = System.Drawing.Color.DimGray, Margin = new System.Windows.Forms.Padding(16, 6, 0, 0) });

        _tabs.TabPages.Add(BuildSheetsPage());
        _tabs.TabPages.Add(BuildFramePage());
        _tabs.TabPages.Add(BuildOutputPage());
        // Docking is applied in reverse order of adding. The status label, added last, takes the
        // bottom edge first, then the bar takes the top, and the tab control fills what is left.
        Controls.Add(_tabs);
        Controls.Add(bar);
        Controls.Add(_status);

        // Restores the template used last time by name; when no name is saved, null makes
        // LoadTemplates fall back to the first template.
        LoadTemplates(_st.TryGetValue("tpl", out var t) ? t : null);
        _cbTpl.SelectedIndexChanged += (_, __) =>
        {
            _tpl = _cbTpl.SelectedItem as FrameTemplate;
            // Makes the paper combo follow the template. This fires the paper handler, which
            // writes the same value back into _tpl.Paper.
            if (_tpl != null) _cbPaper.SelectedItem = _tpl.Paper;
            // Switching templates changes the field set, so the field editor, the grid columns and
            // the row contents are all rebuilt.
            ShowTemplate(); RebuildColumns(); FillGrid();
        };
        // Only the in-memory template changes here; it is written to disk by SaveTemplate.
        _cbPaper.SelectedIndexChanged += (_, __) => { if (_tpl != null && _cbPaper.SelectedItem is string p) _tpl.Paper = p; };

        FillOutputLists();
        Reload();
        // SaveUi can prompt to write pending grid edits before the form goes away.
        FormClosing += (_, __) => SaveUi();

        // 调试：GALRANO_SNAP_DIR 里每个标签页截一张 PNG
        var snap = Environment.GetEnvironmentVariable("GALRANO_SNAP_DIR");
        // The snapshot handler is attached only when the environment variable names a folder. It
        // visits each tab, saves a PNG numbered from 1, and then returns to the first tab.
        if (!string.IsNullOrEmpty(snap)) Shown += (_, __) =>
        {
            for (int i = 0; i < _tabs.TabPages.Count; i++)
            {
                _tabs.SelectedIndex = i;
                // Pumping messages lets the newly selected tab lay out and paint before
                // DrawToBitmap captures the form.
                System.Windows.Forms.Application.DoEvents();
                try
                {
                    Directory.CreateDirectory(snap);
                    using var bmp = new System.Drawing.Bitmap(Width, Height);
                    DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, Width, Height));
                    // Capture errors are swallowed, so a failed snapshot never stops the form from
                    // opening.
                    bmp.Save(Path.Combine(snap, $"acad-sheets-{i + 1}.png"), System.Drawing.Imaging.ImageFormat.Png);
                }
                catch { }
            }
            _tabs.SelectedIndex = 0;
        };
    }

    /// <summary>
    /// Shows the text in the status bar and copies it to the plugin log. It is also passed as the
    /// progress callback to Sheets.Write, Sheets.PlotPdf and Package.Build.
    /// </summary>
    void Status(string s) { _status.Text = s; Plugin.Log(s); }

    // ---------- 页一：图纸列表 ----------

    System.Windows.Forms.TabPage BuildSheetsPage()
    {
        // Builds the first tab: a wrapping toolbar of action buttons above the sheet grid, plus a
        // hint line.
        var p = new System.Windows.Forms.TabPage("图纸列表");
        var bar = new System.Windows.Forms.FlowLayoutPanel
        { Dock = System.Windows.Forms.DockStyle.Top, Height = 84, Padding = new System.Windows.Forms.Padding(4), WrapContents = true };
        // Local button factory. A zero width makes the button autosize. The handler is wrapped so
        // any exception becomes status text, a full log entry and a warning box instead of
        // escaping the Click event. The button is returned so a caller can make its font bold.
        System.Windows.Forms.Button B(string text, string tip, EventHandler h, int w = 0)
        {
            var d = new System.Windows.Forms.Button { Text = text, AutoSize = w == 0, Width = w > 0 ? w : 80, Height = 30, Margin = new System.Windows.Forms.Padding(3) };
            d.Click += (s, e) => { try { h(s, e); } catch (Exception ex) { Status("出错：" + ex.Message); Plugin.Log(ex.ToString()); System.Windows.Forms.MessageBox.Show(this, ex.Message, "图集管理", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning); } };
            _tt.SetToolTip(d, tip);
            bar.Controls.Add(d);
            return d;
        }
        B("框选新建图纸", "到模型空间框选一个或多个范围（每框一次就是一张图，回车结束），按「出图设置」里的比例自动建布局、插图框、建视口。", (_, __) => PickNew());
        B("分区出图…", "大范围总图按楼栋 / 区域切成多张图：分区来自图层 GALRANO-分区 的闭合多段线（名称写在多段线里面），或现在到图上框选，或按图幅自动网格。每张图带图例（只列本张用到的图层）、分区索引图、接图标记。",
            (_, __) => ZoneDlg()).Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
        B("按命名视图新建", "模型空间里已经存的命名视图，每个视图建一张图纸。", (_, __) => ViewsNew());
        B("给选中布局加图框", "已有布局（自己画的视口）：插入当前模板的图框和图签，并设好打印。", (_, __) => AddFrame());
        B("上移", "调整图纸顺序（写入后布局选项卡、目录、PDF 都按这个顺序）。", (_, __) => Move(-1));
        B("下移", "", (_, __) => Move(1));
        B("按图号排序", "按图号自然顺序排列。", (_, __) => SortByNumber());
        B("批量编号…", "按规则给勾选的图纸编图号和张号，如 XM-JPS-PM-{n:000}、{i:00} OF {total:00}。", (_, __) => NumberDlg());
        B("统一填写…", "项目名称、设计、校对、审核、日期等全套相同的信息一次填到勾选的图纸。", (_, __) => FillAllDlg());
        B("生成目录", "新建/更新「图纸目录」布局：带图框，表格列出全部图纸。", (_, __) => MakeToc());
        B("写入图纸", "把表格里改过的内容写到各布局的图签，并按表格顺序排布局选项卡。", (_, __) => WriteBack()).Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
        B("打印 PDF…", "勾选的图纸按顺序打成一个 PDF（每页按各自图框的图幅；书签 = 布局名）。", (_, __) => Pdf());
        B("关键图", "报审图框右上角的关键图视口显示全场，并用红色标出本张图的范围（每张图各自标；可重复运行）。",
            (_, __) => { using (_doc.LockDocument()) Status(KeyPlan.Update(_doc)); _doc.Editor.Regen(); });
        B("升版…", "勾选的图纸版本号 +1，并在修订表里填一行（版次、说明、日期、修订人）。先预览，确认后备份原文件再写。", (_, __) => BumpDlg());
        B("报审包…", "目录（套你的 Excel 目录模板）+ 报审表 PDF + 图纸，合成一个 PDF，书签 = 图号 图名。", (_, __) => PackageDlg()).Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
        B("系统报审…", "报审图框（已套底图、视口排好）一个表单走完：换系统底图 → 统一比例 → 图例 → 图号图名版本修订表 → 报审包 PDF。",
            (_, __) => { using (var f = new SysPackForm(_doc, _st)) f.ShowDialog(this); Reload(); }).Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
        B("导出 Excel", "把图里每张图的图签（天河落图签、布局里的普通文字图签、模型空间的图框块属性）导出成表格，一行一张图。", (_, __) => ExportCsv());
        B("导入 Excel…", "读改好的表格，先预览「旧 → 新」，确认后备份原文件再批量替换图名、图号等和布局名。", (_, __) => ImportCsv());
        B("打开布局", "切换到选中行的布局。", (_, __) => GoTo());
        B("刷新", "重新读取图纸里的布局和图签。", (_, __) => Reload());

        _grid.CellValueChanged += (s, e) =>
        {
            // Header clicks and values set by FillGrid are ignored. Columns without a string Tag
            // (check, number, layout, scale) never reach row.Values.
            if (e.RowIndex < 0 || _filling) return;
            var row = (SheetRow)_grid.Rows[e.RowIndex].Tag!;
            if (_grid.Columns[e.ColumnIndex].Tag is string key)
            {
                // A null cell is stored as an empty string, so row.Values never holds null.
                row.Values[key] = Convert.ToString(_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value) ?? "";
                row.Dirty = true;
                // The pale yellow marks a pending edit. It is lost at the next FillGrid because
                // the rows are recreated, although the row stays Dirty.
                _grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Style.BackColor = System.Drawing.Color.FromArgb(255, 246, 214);
            }
        };
        // Checkbox cells commit at once. Otherwise a click only takes effect after leaving the
        // cell, and Checked() would miss a box that was just ticked.
        _grid.CurrentCellDirtyStateChanged += (_, __) =>
        { if (_grid.CurrentCell is System.Windows.Forms.DataGridViewCheckBoxCell) _grid.CommitEdit(System.Windows.Forms.DataGridViewDataErrorContexts.Commit); };
        // Mono: the V of a Ctrl+V taken by ProcessCmdKey begins the cell's edit on its release; it is
        // closed again, keeping the pasted value.
        _grid.KeyUp += (_, e) => { if (e.KeyCode == System.Windows.Forms.Keys.V && _grid.IsCurrentCellInEditMode) _grid.EndEdit(); };
        // Only a double-click on column 2, the layout name, jumps to that layout.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == 2) GoTo(); };

        var hint = new System.Windows.Forms.Label
        { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 22, ForeColor = System.Drawing.Color.DimGray,
          Text = "提示：可以从 Excel 复制多行多列直接 Ctrl+V 粘贴到表格；改过的格子标黄，点「写入图纸」才会写进 DWG。双击布局名跳到该布局。" };
        // Added in the order fill, bottom, top, so that the reverse docking order places the bar
        // and hint first and lets the grid take the rest.
        p.Controls.Add(_grid);
        p.Controls.Add(hint);
        p.Controls.Add(bar);
        return p;
    }

    /// <summary>
    /// Reloads every template through FrameTemplate.All and selects the one named, or the first
    /// one, or none. Example: a saved name that no longer exists selects the first template. Only
    /// the template view is refreshed here; callers rebuild the grid themselves.
    /// </summary>
    void LoadTemplates(string? select)
    {
        _tpls = FrameTemplate.All();
        _cbTpl.Items.Clear();
        foreach (var t in _tpls) _cbTpl.Items.Add(t);
        _cbTpl.DisplayMember = "Name";
        var pick = _tpls.FirstOrDefault(t => t.Name == select) ?? _tpls.FirstOrDefault();
        _tpl = pick;
        if (pick != null) { _cbTpl.SelectedItem = pick; _cbPaper.SelectedItem = pick.Paper; }
        ShowTemplate();
    }

    void Reload()
    {
        // Re-reads every layout from the database. This replaces _rows entirely, so any unwritten
        // Dirty edits are discarded.
        _rows = Sheets.Read(_doc.Database, _tpls);
        RebuildColumns();
        FillGrid();
        // A layout counts as stamped when its TitleRef is not null; unstamped rows are greyed out
        // by FillGrid.
        int stamped = _rows.Count(r => !r.TitleRef.IsNull);
        Status($"{_rows.Count} 个布局，其中 {stamped} 张带天河落图签。" + (_tpl == null ? "  还没有图框模板：到「图框模板」页学习一个。" : ""));
    }

    // ---------- 表格 ----------

    IEnumerable<string> FieldKeys()
    {
        // Collects the template's field keys in template order, then appends any extra keys found
        // in the rows. Six common keys that are present are moved to the front in a fixed order.
        // Example: template keys 设计, 图名, 日期 plus a row key 图号 give 图号, 图名, 日期, 设计.
        var keys = new List<string>();
        if (_tpl != null) keys.AddRange(_tpl.Fields.Select(f => f.Key));
        foreach (var r in _rows) foreach (var k in r.Values.Keys) if (!keys.Contains(k)) keys.Add(k);
        string[] first = { "图号", "图名", "比例", "张号", "版本", "日期" };
        return first.Where(keys.Contains).Concat(keys.Where(k => !first.Contains(k)));
    }

    void FillGrid()
    {
        // The flag is cleared in finally, so an exception during filling cannot leave later user
        // edits ignored.
        _filling = true;
        try
        {
            // Remembers the LayoutIds of rows that are checked now, so the checkmarks survive a
            // refill even after the rows were reordered.
            var keep = _grid.Rows.Cast<System.Windows.Forms.DataGridViewRow>()
                .Where(r => r.Tag is SheetRow && Equals(r.Cells[0].Value, true))
                .Select(r => ((SheetRow)r.Tag!).LayoutId).ToHashSet();
            _grid.Rows.Clear();
            int n = 1;
            foreach (var row in _rows)
            {
                // The value order must match the column order: the check state, a 1-based number,
                // the layout name, the scale, then one value per keyed column. When nothing was
                // checked, every stamped row is checked by default. A scale of 100 shows as
                // "1:100", 12.5 as "1:12.5", and 0 as an empty cell.
                var vals = new List<object?> { keep.Count == 0 ? !row.TitleRef.IsNull : keep.Contains(row.LayoutId), n++, row.Layout,
                    row.Scale > 0 ? "1:" + row.Scale.ToString("0.##") : "" };
                foreach (System.Windows.Forms.DataGridViewColumn c in _grid.Columns)
                    if (c.Tag is string key) vals.Add(row.V(key));
                int i = _grid.Rows.Add(vals.ToArray());
                var gr = _grid.Rows[i];
                gr.Tag = row;
                // Rows without a title block are greyed out and their field cells are read-only.
                // The untagged columns, including the checkbox, stay usable so these rows can
                // still be chosen for AddFrame or Pdf.
                if (row.TitleRef.IsNull)
                {
                    gr.DefaultCellStyle.ForeColor = System.Drawing.Color.Gray;
                    foreach (System.Windows.Forms.DataGridViewCell cell in gr.Cells)
                        if (cell.OwningColumn.Tag != null) cell.ReadOnly = true;
                }
            }
        }
        finally { _filling = false; }
    }

    /// <summary>
    /// Returns the checked rows in grid order, which matches the order of _rows because FillGrid
    /// writes them one to one.
    /// </summary>
    List<SheetRow> Checked() => _grid.Rows.Cast<System.Windows.Forms.DataGridViewRow>()
        .Where(r => Equals(r.Cells[0].Value, true)).Select(r => (SheetRow)r.Tag!).ToList();

    /// <summary>
    /// Ctrl+V on the grid is pasted here, before the grid sees the key: Mono's grid begins the
    /// cell's edit on that key press (its editor pastes the raw text) before its KeyDown runs, and
    /// that KeyDown may lack Control. On .NET this is the same paste, a step earlier.
    /// </summary>
    protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
    {
        var e = new System.Windows.Forms.KeyEventArgs(keyData);
        if (_grid.Focused) GridPaste(_grid, e);
        return e.Handled || base.ProcessCmdKey(ref msg, keyData);
    }

    void GridPaste(object? sender, System.Windows.Forms.KeyEventArgs e)
    {
        // Acts only on Ctrl+V with a current cell; any other key passes through to the grid
        // unchanged.
        if (!e.Control || e.KeyCode != System.Windows.Forms.Keys.V || _grid.CurrentCell == null) return;
        var text = System.Windows.Forms.Clipboard.GetText();
        if (string.IsNullOrEmpty(text)) return;
        // Carriage returns are stripped and trailing newlines dropped, so text copied from a
        // spreadsheet as "a\tb\r\n" becomes the single line "a\tb".
        var lines = text.Replace("\r", "").TrimEnd('\n').Split('\n');
        int r0 = _grid.CurrentCell.RowIndex, c0 = _grid.CurrentCell.ColumnIndex;
        // Pastes a block anchored at the current cell. For example, two lines of three cells
        // pasted at row 5, column 4 fill rows 5 to 6 and columns 4 to 6. Anything past the last
        // row or column is dropped.
        for (int i = 0; i < lines.Length && r0 + i < _grid.Rows.Count; i++)
        {
            var cells = lines[i].Split('\t');
            for (int j = 0; j < cells.Length && c0 + j < _grid.Columns.Count; j++)
            {
                var cell = _grid.Rows[r0 + i].Cells[c0 + j];
                // Read-only and untagged cells are skipped. Setting Value raises CellValueChanged,
                // which marks the row Dirty and tints the cell.
                if (!cell.ReadOnly && cell.OwningColumn.Tag is string) cell.Value = cells[j];
            }
        }
        // Marked as handled so the grid does not run its own paste or editing for the same
        // keystroke.
        e.Handled = true;
        Status($"已粘贴 {lines.Length} 行。点「写入图纸」保存到 DWG。");
    }

    // ---------- 新建图纸 ----------

    bool NeedTpl()
    {
        // Guard for actions that need a frame template; when there is none it explains why and
        // switches to the template tab, index 1.
        if (_tpl != null) return true;
        System.Windows.Forms.MessageBox.Show(this, "还没有图框模板。请先到「图框模板」页选择图框 DWG 并点「学习图框」。", "图集管理");
        _tabs.SelectedIndex = 1;
        return false;
    }

    /// <summary>
    /// Builds the options for new sheets from the output tab. The paper comes from the combo,
    /// otherwise from the template. The layout name rule falls back to a default pattern. The plot
    /// device and style override the defaults only when something is selected.
    /// </summary>
    Sheets.NewOpts Opts()
    {
        var o = new Sheets.NewOpts
        {
            Paper = (_cbPaper.SelectedItem as string) ?? _tpl?.Paper,
            LockVp = _ckLock.Checked,
            NameRule = _tbRule.Text.Trim().Length > 0 ? _tbRule.Text.Trim() : "{图号} {图名}",
            FreezeLayers = _lbFreeze.CheckedItems.Cast<string>().ToList(),
        };
        o.Plot.Device = _cbDevice.SelectedItem as string ?? o.Plot.Device;
        o.Plot.Ctb = _cbCtb.SelectedItem as string ?? o.Plot.Ctb;
        // Holds the first stamped row in list order, which supplies the current values of template
        // fields marked Global.
        var firstStamped = _rows.FirstOrDefault(r => !r.TitleRef.IsNull);
        // For each Global field, uses the value from that row, else the remembered "g.<key>"
        // setting, else nothing. Example: if 设计 is empty on the row but g.设计 is saved, the saved
        // value becomes the default.
        if (_tpl != null) foreach (var f in _tpl.Fields.Where(f => f.Global))
            {
                var v = firstStamped?.V(f.Key);
                if (string.IsNullOrEmpty(v) && _st.TryGetValue("g." + f.Key, out var g)) v = g;
                if (!string.IsNullOrEmpty(v)) o.Defaults[f.Key] = v!;
            }
        return o;
    }

    /// <summary>
    /// "1:200" and "200" both give 200; 自动 or any text that is not a number gives 0.
    /// </summary>
    int ScaleChoice() => int.TryParse((_cbScale.Text ?? "").Replace("1:", "").Trim(), out var s) ? s : 0;

    void PickNew()
    {
        if (!NeedTpl()) return;
        var ed = _doc.Editor;
        var picks = new List<Sheets.NewSheet>();
        // The interaction scope lets the editor take picks while this modal form is open. The
        // switch to model space needs its own short lock.
        using (ed.StartUserInteraction(Handle))
        {
            using (_doc.LockDocument())
            { if (LayoutManager.Current.CurrentLayout != "Model") LayoutManager.Current.CurrentLayout = "Model"; }
            // The scale is read once, so every sheet picked in one run shares it.
            int scale = ScaleChoice();
            while (true)
            {
                var p1 = ed.GetPoint(new PromptPointOptions($"\n第 {picks.Count + 1} 张图：框选范围的第一个角点（回车结束）") { AllowNone = true });
                // Enter or Esc at the first corner ends the loop. A cancel at the corner or the
                // title prompt ends it without adding that pick, but an empty title is accepted.
                if (p1.Status != PromptStatus.OK) break;
                var p2 = ed.GetCorner(new PromptCornerOptions("\n对角点", p1.Value));
                if (p2.Status != PromptStatus.OK) break;
                var pn = ed.GetString(new PromptStringOptions("\n图名（可回车先空着）") { AllowSpaces = true });
                if (pn.Status == PromptStatus.Cancel) break;
                Point3d a = p1.Value, b = p2.Value;
                // The corners are normalised so they can be picked in any order and Z is
                // flattened. Example: picks (100,50) and (20,80) give Min (20,50) and Max
                // (100,80).
                picks.Add(new Sheets.NewSheet
                {
                    Min = new Point3d(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), 0),
                    Max = new Point3d(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), 0),
                    Scale = scale,
                    Title = pn.StringResult?.Trim() ?? "",
                });
            }
        }
        // Creation starts only after the interaction scope has closed, so the form is active again
        // while it runs.
        CreateSheets(picks);
    }

    void CreateSheets(List<Sheets.NewSheet> picks)
    {
        // Options are computed once for the whole batch, and every sheet is created under one
        // document lock.
        if (picks.Count == 0) { Status("没有框选范围。"); return; }
        var o = Opts();
        var msgs = new List<string>();
        using (_doc.LockDocument())
            foreach (var pick in picks)
                Sheets.Create(_doc, _tpl!, pick, o, msgs.Add);
        _doc.Editor.Regen();
        Reload();
        // Only messages about a sheet not fitting, a failure or an unsaved result reach the status
        // line; the other collected messages are dropped.
        Status($"新建 {picks.Count} 张图纸。" + string.Join(" ", msgs.Where(m => m.Contains("放不下") || m.Contains("失败") || m.Contains("没保存"))));
    }

    void ZoneDlg()
    {
        if (!NeedTpl()) return;
        // Modal dialog laid out with a running y cursor. The choices come back only after OK, and
        // the zone base title and the scale text are remembered in _st.
        using var f = Ui.NewForm("分区出图（按楼栋 / 区域切图）", 620, 470);
        int y = 14;
        Ui.Label(f, "分区从哪来", 14, y); y += 26;
        var rbLayer = new System.Windows.Forms.RadioButton { Text = "图层「GALRANO-分区」上的闭合多段线（名称 = 多段线里面同图层的文字）", Left = 28, Top = y, AutoSize = true, Checked = true }; f.Controls.Add(rbLayer); y += 28;
        var rbPick = new System.Windows.Forms.RadioButton { Text = "现在到图上框选（每框一块、输名称，回车结束；可存到图层下次直接用）", Left = 28, Top = y, AutoSize = true }; f.Controls.Add(rbPick); y += 28;
        var rbGrid = new System.Windows.Forms.RadioButton { Text = "按图幅自动网格切块（比例用下面的统一比例，搭接 20mm，空块跳过）", Left = 28, Top = y, AutoSize = true }; f.Controls.Add(rbGrid); y += 36;
        Ui.Label(f, "图名 = 分区名 +", 14, y + 3);
        var tbBase = new System.Windows.Forms.TextBox { Left = 130, Top = y, Width = 260, Text = _st.TryGetValue("zbase", out var vb) ? vb : "管线综合平面图" }; f.Controls.Add(tbBase); y += 36;
        Ui.Label(f, "比例", 14, y + 3);
        var cbScale = new System.Windows.Forms.ComboBox { Left = 130, Top = y, Width = 160 };
        // Two special entries come first: one uniform automatic scale, or an automatic scale per
        // zone. Standard scales of 1:50 and larger follow.
        cbScale.Items.Add("统一·自动"); cbScale.Items.Add("各块各自自动");
        foreach (var s in Sheets.StdScales.Where(x => x >= 50)) cbScale.Items.Add("1:" + s);
        cbScale.Text = _st.TryGetValue("zscale", out var vs) ? vs : "统一·自动";
        f.Controls.Add(cbScale);
        Ui.Label(f, "统一·自动 = 全套同一比例（能放下最大那块）", 300, y + 3, color: System.Drawing.Color.DimGray); y += 38;
        var ckLegend = Ui.Check(f, "图例（只列本张图里实际出现的图层；文字在图例库 legend.txt 里改）", 28, y, true); y += 28;
        var ckIndex = Ui.Check(f, "分区索引图（总图缩略，当前块红框）", 28, y, true); y += 28;
        var ckMatch = Ui.Check(f, "接图标记（相邻分区在视口边写「接 XX」）", 28, y, true); y += 28;
        var ckSaveZones = Ui.Check(f, "框选的分区存到图层 GALRANO-分区（不打印）", 28, y, true); y += 36;
        // Loads the legend library before opening its file with the shell; a failure to open it is
        // ignored.
        Ui.Btn(f, "打开图例库", 14, y, 110).Click += (_, __) => { LegendLib.Load(null); try { Process.Start(new ProcessStartInfo(LegendLib.File) { UseShellExecute = true }); } catch { } };
        var ok = Ui.Btn(f, "开始出图", 410, y, 96); ok.DialogResult = System.Windows.Forms.DialogResult.OK; f.AcceptButton = ok;
        Ui.Btn(f, "取消", 514, y, 90).DialogResult = System.Windows.Forms.DialogResult.Cancel;
        if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        _st["zbase"] = tbBase.Text; _st["zscale"] = cbScale.Text;

        var o = new ZoneOpts { BaseTitle = tbBase.Text.Trim(), Legend = ckLegend.Checked, Index = ckIndex.Checked, MatchLabels = ckMatch.Checked };
        // "各块各自自动" sets PerZoneScale, and "1:500" sets Scale to 500. The uniform automatic entry
        // leaves Scale at its default.
        if (cbScale.Text == "各块各自自动") o.PerZoneScale = true;
        else if (cbScale.Text.StartsWith("1:") && int.TryParse(cbScale.Text[2..], out var sc)) o.Scale = sc;

        List<Zone>? zs = null;
        var msgs = new List<string>();
        if (rbLayer.Checked)
        {
            // Zones come from closed polylines on the fixed zone layer; when none are found it
            // explains how to draw them and stops.
            zs = Zones.FromLayer(_doc.Database, Zones.Layer);
            if (zs.Count == 0) { System.Windows.Forms.MessageBox.Show(this, "图层「GALRANO-分区」上没有闭合多段线。\n先在模型空间用 PLINE / RECTANG 在这个图层画出各楼栋的范围，并在每个范围里写上名称（如 1号楼），或选「现在到图上框选」。", "分区出图"); return; }
        }
        else if (rbPick.Checked)
        {
            zs = new List<Zone>();
            var ed = _doc.Editor;
            using (ed.StartUserInteraction(Handle))
            {
                using (_doc.LockDocument())
                { if (LayoutManager.Current.CurrentLayout != "Model") LayoutManager.Current.CurrentLayout = "Model"; }
                // Same pick loop as PickNew. A blank name becomes 分区 plus the 1-based zone count,
                // and Zone.Rect receives the raw corners.
                while (true)
                {
                    var p1 = ed.GetPoint(new PromptPointOptions($"\n第 {zs.Count + 1} 块：第一个角点（回车结束）") { AllowNone = true });
                    if (p1.Status != PromptStatus.OK) break;
                    var p2 = ed.GetCorner(new PromptCornerOptions("\n对角点", p1.Value));
                    if (p2.Status != PromptStatus.OK) break;
                    var pn = ed.GetString(new PromptStringOptions($"\n分区名称 <分区{zs.Count + 1}>") { AllowSpaces = true });
                    if (pn.Status == PromptStatus.Cancel) break;
                    string nm = string.IsNullOrWhiteSpace(pn.StringResult) ? "分区" + (zs.Count + 1) : pn.StringResult.Trim();
                    zs.Add(Zone.Rect(nm, p1.Value.X, p1.Value.Y, p2.Value.X, p2.Value.Y));
                }
            }
            // Picked zones are written back to the layer only when some exist and the box is
            // ticked, under a short lock.
            if (zs.Count > 0 && ckSaveZones.Checked) { using var l = _doc.LockDocument(); Zones.Save(_doc.Database, zs); }
        }
        else
        {
            var db = _doc.Database;
            // Automatic grid: the cell size is the template's viewport area in paper millimetres,
            // narrowed by o.SideW plus a 4 mm gap. It is converted to model units as mm × scale /
            // mmPerUnit. Example: 700 mm wide at 1:500 with 1000 mm per unit gives cells 350 units
            // wide, and the 20 mm overlap becomes 10 units.
            double mpu = Sheets.MmPerUnit(db);
            // When no fixed scale was chosen the grid uses 1:500, and o.Scale is then set to that
            // value so the sheets are created at the scale that sized the cells.
            int sc = o.Scale > 0 ? o.Scale : 500;
            var area = Sheets.Area(_tpl!, _tpl!.PaperScale(_cbPaper.SelectedItem as string));
            double ow = area.Item3 - area.Item1 - o.SideW - 4, oh = area.Item4 - area.Item2;
            var e = Plugin.ModelExtents(db);
            zs = Zones.Grid(db, e.MinPoint.X, e.MinPoint.Y, e.MaxPoint.X, e.MaxPoint.Y, ow * sc / mpu, oh * sc / mpu, 20 * sc / mpu, msgs.Add);
            o.Scale = sc;
        }
        if (zs == null || zs.Count == 0) { Status("没有分区。"); return; }

        // The wait cursor is restored in finally even if creation throws. Opts() supplies the same
        // per-sheet options used by PickNew.
        Cursor = System.Windows.Forms.Cursors.WaitCursor;
        try { using (_doc.LockDocument()) Zones.CreateSheets(_doc, _tpl!, zs, o, Opts(), msgs.Add); }
        finally { Cursor = System.Windows.Forms.Cursors.Default; }
        _doc.Editor.Regen();
        Reload();
        Status($"分区出图：{zs.Count} 张。" + string.Join(" ", msgs.Where(m => m.Contains("统一比例") || m.Contains("放不下") || m.Contains("图例"))));
    }

    void ExportCsv()
    {
        var msgs = new List<string>();
        // Collects the title-block data of every recognised sheet; when nothing is found there is
        // nothing to export.
        var rows = ExcelSync.Scan(_doc, _tpls, msgs.Add);
        if (rows.Count == 0) { System.Windows.Forms.MessageBox.Show(this, "这张图里没认出图签。", "图集管理"); return; }
        using var dlg = new System.Windows.Forms.SaveFileDialog
        { Filter = "Excel 可打开的 CSV（UTF-8）|*.csv", FileName = Path.GetFileNameWithoutExtension(_doc.Name) + "_图签.csv" };
        if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        Status(ExcelSync.Export(rows, dlg.FileName));
        // Opens the exported file with its shell association; a failure to launch is ignored.
        try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); } catch { }
    }

    void ImportCsv()
    {
        using var dlg = new System.Windows.Forms.OpenFileDialog { Filter = "CSV|*.csv", Title = "选择改好的图签表（导出的那份改完另存为 CSV UTF-8）" };
        if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        var msgs = new List<string>();
        // The drawing is scanned again just before the diff, so old values reflect the drawing as
        // it is now rather than when the form opened.
        var rows = ExcelSync.Scan(_doc, _tpls, msgs.Add);
        var changes = ExcelSync.Diff(rows, dlg.FileName);
        if (changes.Count == 0) { System.Windows.Forms.MessageBox.Show(this, "表格和图里一样，没有要改的。", "图集管理"); return; }
        using var preview = new Wizard.ImportPreviewForm(changes.Select(c => (c.Row.Locator, c.Field, c.Old, c.New)).ToList());
        if (preview.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        // Selected holds indexes into changes, so only the rows kept in the preview are applied.
        var sel = preview.Selected.Select(i => changes[i]).ToList();
        var res = ExcelSync.Apply(_doc, sel, msgs.Add);
        Reload();
        Status(res.Replace("\n", " "));
        // Up to ten messages beginning with 跳过 are listed under the result in the message box.
        System.Windows.Forms.MessageBox.Show(this, res + (msgs.Any(m => m.StartsWith("跳过")) ? "\n\n" + string.Join("\n", msgs.Where(m => m.StartsWith("跳过")).Take(10)) : ""), "图集管理");
    }

    // ---------- 升版：修订表加一行，版本号 +1 ----------

    void BumpDlg()
    {
        var msgs = new List<string>();
        var rows = ExcelSync.Scan(_doc, _tpls, msgs.Add);
        // When any grid rows are checked, the scan is narrowed to those layouts by name; with none
        // checked, every scanned row is bumped.
        var sel = new HashSet<string>(Checked().Select(r => r.Layout));
        if (sel.Count > 0) rows = rows.Where(r => sel.Contains(r.Layout)).ToList();
        if (rows.Count == 0) { System.Windows.Forms.MessageBox.Show(this, "没有认出图签（勾选要升版的图纸）。", "升版"); return; }

        using var f = Ui.NewForm($"升版（{rows.Count} 张）", 520, 250);
        Ui.Label(f, "新版本号", 16, 20); var tbNo = new System.Windows.Forms.TextBox { Left = 120, Top = 16, Width = 120 }; f.Controls.Add(tbNo);
        Ui.Label(f, "留空 = 每张在原版本上 +1（0→1、A→B）", 250, 20, color: System.Drawing.Color.DimGray);
        Ui.Label(f, "修订说明", 16, 58); var tbDesc = new System.Windows.Forms.TextBox { Left = 120, Top = 54, Width = 380, Text = _st.TryGetValue("revdesc", out var d) ? d : "RE-ISSUED FOR APPROVAL" }; f.Controls.Add(tbDesc);
        // The date uses the saved revdatefmt setting or a day-month-year default, formatted with
        // the invariant culture so month names do not follow the system language.
        Ui.Label(f, "日期", 16, 96); var tbDate = new System.Windows.Forms.TextBox { Left = 120, Top = 92, Width = 160, Text = DateTime.Today.ToString(_st.TryGetValue("revdatefmt", out var df) ? df : "dd-MMM-yyyy", CultureInfo.InvariantCulture) }; f.Controls.Add(tbDate);
        Ui.Label(f, "修订人", 16, 134); var tbBy = new System.Windows.Forms.TextBox { Left = 120, Top = 130, Width = 160 }; f.Controls.Add(tbBy);
        Ui.Label(f, "留空 = 沿用修订表上一行的修订人", 290, 134, color: System.Drawing.Color.DimGray);
        Ui.Btn(f, "预览…", 300, 200, 96).DialogResult = System.Windows.Forms.DialogResult.OK;
        Ui.Btn(f, "取消", 404, 200, 96).DialogResult = System.Windows.Forms.DialogResult.Cancel;
        if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        // The revision text is remembered in _st for the next run.
        _st["revdesc"] = tbDesc.Text;

        // Bump builds a change list from the chosen fields, which then goes through the same
        // preview-and-apply path as ImportCsv.
        var changes = ExcelSync.Bump(rows, tbNo.Text, tbDesc.Text, tbDate.Text, tbBy.Text);
        if (changes.Count == 0) { System.Windows.Forms.MessageBox.Show(this, "没有可以改的地方（图签里没认出「版本」或修订表）。", "升版"); return; }
        using var preview = new Wizard.ImportPreviewForm(changes.Select(c => (c.Row.Locator, c.Field, c.Old, c.New)).ToList());
        if (preview.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        var res = ExcelSync.Apply(_doc, preview.Selected.Select(i => changes[i]).ToList(), msgs.Add);
        Reload();
        Status(res.Replace("\n", " "));
        System.Windows.Forms.MessageBox.Show(this, res, "升版");
    }

    // ---------- 报审包 ----------

    void PackageDlg()
    {
        // Names of the checked layouts; an empty list means the package takes all stamped layouts.
        var sel = Checked().Select(r => r.Layout).ToList();
        using var f = Ui.NewForm("报审包：目录 + 报审表 + 图纸 → 一个 PDF", 720, 360);
        int y = 16;
        // Local row builder. It places a label and a text box at the running y, seeded from
        // _st[key] or def. The key is kept in Tag so every box is saved by one loop after OK. A
        // browse button is added only when asked for, and a narrower box leaves room for it.
        System.Windows.Forms.TextBox Row(string label, string key, string def, bool browse, string? filter, bool save = false)
        {
            Ui.Label(f, label, 16, y + 3);
            var tb = new System.Windows.Forms.TextBox { Left = 130, Top = y, Width = browse ? 470 : 570, Text = _st.TryGetValue(key, out var v) ? v : def, Tag = key };
            f.Controls.Add(tb);
            if (browse)
                Ui.Btn(f, "浏览…", 608, y - 2, 90).Click += (_, __) =>
                {
                    if (save) { using var dlg = new System.Windows.Forms.SaveFileDialog { Filter = filter, FileName = Path.GetFileName(tb.Text) }; if (dlg.ShowDialog(f) == System.Windows.Forms.DialogResult.OK) tb.Text = dlg.FileName; }
                    else { using var dlg = new System.Windows.Forms.OpenFileDialog { Filter = filter }; if (dlg.ShowDialog(f) == System.Windows.Forms.DialogResult.OK) tb.Text = dlg.FileName; }
                };
            y += 36;
            return tb;
        }
        var tbList = Row("目录 Excel 模板", "pk.list", "", true, "Excel|*.xlsx;*.xls");
        var tbForm = Row("报审表 PDF", "pk.form", "", true, "PDF|*.pdf");
        // Title, trade, submission number and revision are remembered per drawing name without
        // extension; the output path is remembered per name with extension.
        var tag = Path.GetFileNameWithoutExtension(_doc.Name);
        var tbTitle = Row("目录标题 Title", "pk.title_" + tag, "", false, null);
        var tbTrade = Row("专业 Trade", "pk.trade_" + tag, "", false, null);
        var tbSubNo = Row("报审编号", "pk.subno_" + tag, "", false, null);
        var tbRev = Row("报审版本", "pk.revno_" + tag, "0", false, null);
        // The default output sits next to the drawing file, or on the Desktop when no directory
        // comes back.
        var def = Path.Combine(Path.GetDirectoryName(_doc.Database.Filename) ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop), Path.GetFileNameWithoutExtension(_doc.Name) + "_报审.pdf");
        var tbOut = Row("输出 PDF", "pk.out_" + Path.GetFileName(_doc.Name), def, true, "PDF|*.pdf", true);
        Ui.Label(f, sel.Count > 0 ? $"出勾选的 {sel.Count} 张图（按列表顺序）" : "出全部带图签的布局（按选项卡顺序）", 130, y + 2, color: System.Drawing.Color.DimGray);
        Ui.Btn(f, "生成", 508, 316, 96).DialogResult = System.Windows.Forms.DialogResult.OK;
        Ui.Btn(f, "取消", 612, 316, 96).DialogResult = System.Windows.Forms.DialogResult.Cancel;
        if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        // Each tagged box is written to _st, and the settings are saved immediately rather than
        // waiting for the form to close.
        foreach (var tb in f.Controls.OfType<System.Windows.Forms.TextBox>())
            if (tb.Tag is string k) _st[k] = tb.Text;
        Plugin.SaveSettings(_st);

        var o = new PackageOpts
        {
            ListTemplate = tbList.Text.Trim(), FormPdf = tbForm.Text.Trim(), OutPdf = tbOut.Text.Trim(),
            Title = tbTitle.Text, Trade = tbTrade.Text, SubmissionNo = tbSubNo.Text, RevNo = tbRev.Text,
            Layouts = sel.Count > 0 ? sel : null,
        };
        string result;
        Cursor = System.Windows.Forms.Cursors.WaitCursor;
        // Any exception from the build becomes the result message, so the cursor is reset and the
        // status is still updated.
        try { using (_doc.Editor.StartUserInteraction(Handle)) result = Package.Build(_doc, o, Status); }
        catch (Exception e) { result = "报审包没做成：" + e.Message; }
        finally { Cursor = System.Windows.Forms.Cursors.Default; }
        Status(result);
        // The open prompt appears only when a file exists at the output path.
        if (System.IO.File.Exists(o.OutPdf) && System.Windows.Forms.MessageBox.Show(this, result + "\n\n现在打开吗？", "报审包", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            try { Process.Start(new ProcessStartInfo(o.OutPdf) { UseShellExecute = true }); } catch { }
    }

    void AddFrame()
    {
        if (!NeedTpl()) return;
        // Only checked rows without a title block qualify; stamped rows are left alone.
        var sel = Checked().Where(r => r.TitleRef.IsNull).ToList();
        if (sel.Count == 0) { System.Windows.Forms.MessageBox.Show(this, "请勾选还没有天河落图签的布局（灰色行）。", "图集管理"); return; }
        var msgs = new List<string>();
        using (_doc.LockDocument())
            foreach (var r in sel)
                Sheets.AddFrameToLayout(_doc, r.LayoutId, _tpl!, Opts().Plot, _cbPaper.SelectedItem as string, msgs.Add);
        Reload();
        Status($"给 {sel.Count} 个布局加了图框。图框按纸面 mm 放在原点，原有视口没动，可能需要自己挪到图框里。");
    }

    void Move(int d)
    {
        // Moves the current row up for -1 or down for +1 inside _rows; a move past either end does
        // nothing. Example: moving row 3 up puts it at index 2.
        int i = _grid.CurrentCell?.RowIndex ?? -1;
        if (i < 0) return;
        int j = i + d;
        if (j < 0 || j >= _rows.Count) return;
        var r = _rows[i]; _rows.RemoveAt(i); _rows.Insert(j, r);
        FillGrid();
        // After the refill the current cell goes to the row's new position, in a column of at
        // least 2 so it stays off the check and number columns.
        _grid.CurrentCell = _grid.Rows[j].Cells[Math.Max(2, _grid.CurrentCell?.ColumnIndex ?? 2)];
        Status("顺序已调整，点「写入图纸」生效。");
    }

    void SortByNumber()
    {
        // Stamped rows come first, then rows are ordered by natural drawing number. OrderBy is
        // stable, so unstamped rows keep their relative order.
        _rows = _rows.OrderBy(r => r.TitleRef.IsNull ? 1 : 0)
            .ThenBy(r => NatKey(r.V("图号")), StringComparer.Ordinal).ToList();
        FillGrid(); Status("已按图号排序，点「写入图纸」生效。");
    }

    /// <summary>
    /// Left-pads each run of digits to ten characters so an ordinal compare orders numbers by
    /// value. Example: "A-2" becomes "A-0000000002" and sorts before "A-0000000010" from "A-10".
    /// Runs already ten digits or longer are unchanged.
    /// </summary>
    static string NatKey(string? s) => System.Text.RegularExpressions.Regex.Replace(s ?? "", @"\d+", m => m.Value.PadLeft(10, '0'));

    void NumberDlg()
    {
        // Works on checked, stamped rows in grid order; a row's position i in that list is its
        // sequence index.
        var sel = Checked().Where(r => !r.TitleRef.IsNull).ToList();
        if (sel.Count == 0) { System.Windows.Forms.MessageBox.Show(this, "请先勾选要编号的图纸。", "图集管理"); return; }
        using var f = Ui.NewForm("批量编号", 560, 330);
        Ui.Label(f, $"按表格顺序给勾选的 {sel.Count} 张图纸编号。", 14, 12);
        // The default rule is the saved one. Without a saved rule it is empty when the template
        // has a note to follow, otherwise "{n:000}".
        Ui.Label(f, "图号规则", 14, 48); var tbRule = new System.Windows.Forms.TextBox { Left = 100, Top = 45, Width = 440, Text = _st.TryGetValue("numrule", out var nr) ? nr : (_tpl?.Note.Length > 0 ? "" : "{n:000}") }; f.Controls.Add(tbRule);
        Ui.Label(f, "起始号", 14, 84); var tbStart = Ui.Num(f, 1, 100, 84, 60);
        Ui.Label(f, "步长", 180, 84); var tbStep = Ui.Num(f, 1, 220, 84, 50);
        Ui.Label(f, "张号规则", 14, 120); var tbSheet = new System.Windows.Forms.TextBox { Left = 100, Top = 117, Width = 200, Text = _st.TryGetValue("sheetrule", out var sr) ? sr : "{i:00} OF {total:00}" }; f.Controls.Add(tbSheet);
        var ckSheet = Ui.Check(f, "同时编张号", 316, 118, true);
        Ui.Label(f, "{n} {n:000} = 起始号起递增（:000 = 补零到 3 位）；{i} {i:00} = 第几张；{total} = 共几张；{图名} 等 = 字段值。\n例：XM-JPS-PM-{n:000}、第{i}张 共{total}张", 14, 156, 530, color: System.Drawing.Color.DimGray).Height = 48;
        if (_tpl != null && _tpl.Note.Length > 0)
            Ui.Label(f, "图框里的图号说明：" + _tpl.Note.Replace("\n", " "), 14, 206, 530, color: System.Drawing.Color.SteelBlue).Height = 40;
        var preview = Ui.Label(f, "", 14, 250, 530, color: System.Drawing.Color.DarkGreen);
        // Shows at most the first three results. An unparsable start becomes 0 and a step of 0
        // becomes 1, the same as when the dialog is applied. Sheet numbers always use start 1 and
        // step 1.
        void UpdatePreview()
        {
            int.TryParse(tbStart.Text, out int s0); int.TryParse(tbStep.Text, out int st);
            preview.Text = "预览：" + string.Join("，", sel.Take(3).Select((r, i) => Sheets.Number(tbRule.Text, i, sel.Count, s0, st == 0 ? 1 : st, r) + (ckSheet.Checked ? " / " + Sheets.Number(tbSheet.Text, i, sel.Count, 1, 1, r) : "")))
                + (sel.Count > 3 ? " …" : "");
        }
        foreach (var c in new System.Windows.Forms.Control[] { tbRule, tbStart, tbStep, tbSheet }) c.TextChanged += (_, __) => UpdatePreview();
        ckSheet.CheckedChanged += (_, __) => UpdatePreview(); UpdatePreview();
        var ok = Ui.Btn(f, "编号", 350, 288, 90); ok.DialogResult = System.Windows.Forms.DialogResult.OK; f.AcceptButton = ok;
        Ui.Btn(f, "取消", 448, 288, 90).DialogResult = System.Windows.Forms.DialogResult.Cancel;
        if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        // Writes 图号, and 张号 when ticked, straight into row.Values and marks the rows Dirty.
        // Because FillGrid runs with _filling set, these cells are not tinted.
        int.TryParse(tbStart.Text, out int start); int.TryParse(tbStep.Text, out int step); if (step == 0) step = 1;
        for (int i = 0; i < sel.Count; i++)
        {
            sel[i].Values["图号"] = Sheets.Number(tbRule.Text, i, sel.Count, start, step, sel[i]);
            if (ckSheet.Checked) sel[i].Values["张号"] = Sheets.Number(tbSheet.Text, i, sel.Count, 1, 1, sel[i]);
            sel[i].Dirty = true;
        }
        // Both rules are remembered in _st for the next time the dialog opens.
        _st["numrule"] = tbRule.Text; _st["sheetrule"] = tbSheet.Text;
        FillGrid(); Status($"已编号 {sel.Count} 张，点「写入图纸」生效。");
    }

    void FillAllDlg()
    {
        var sel = Checked().Where(r => !r.TitleRef.IsNull).ToList();
        if (sel.Count == 0) { System.Windows.Forms.MessageBox.Show(this, "请先勾选图纸。", "图集管理"); return; }
        // Per-sheet fields (number, title, scale, sheet number) are excluded because one shared
        // value would be wrong for them.
        var keys = FieldKeys().Where(k => k != "图号" && k != "图名" && k != "比例" && k != "张号").ToList();
        var globals = _tpl?.Fields.Where(f => f.Global).Select(f => f.Key).ToHashSet() ?? new HashSet<string>();
        using var f = Ui.NewForm($"统一填写（{sel.Count} 张）", 560, 560);
        Ui.Label(f, "只填要改的格子；留空的字段不动。打勾的字段会记住，下次新建图纸自动带上。", 12, 10, 530, color: System.Drawing.Color.DimGray);
        var grid = new System.Windows.Forms.DataGridView
        { Left = 12, Top = 44, Width = 536, Height = 450, AllowUserToAddRows = false, RowHeadersVisible = false, BackgroundColor = System.Drawing.Color.White };
        grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = "字段", Width = 150, ReadOnly = true });
        grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = "值", Width = 300 });
        grid.Columns.Add(new System.Windows.Forms.DataGridViewCheckBoxColumn { HeaderText = "记住", Width = 60 });
        // Global fields are listed first and fields starting with 修订 last; ThenBy sorts only
        // within those groups.
        foreach (var k in keys.OrderBy(k => globals.Contains(k) ? 0 : 1).ThenBy(k => k.StartsWith("修订") ? 1 : 0))
        {
            // A field is prefilled only when every selected sheet holds the same value; otherwise
            // it starts blank.
            var cur = sel.Select(r => r.V(k)).Distinct().ToList();
            grid.Rows.Add(k, cur.Count == 1 ? cur[0] : "", globals.Contains(k));
        }
        f.Controls.Add(grid);
        var ok = Ui.Btn(f, "填入", 350, 512, 90); ok.DialogResult = System.Windows.Forms.DialogResult.OK;
        Ui.Btn(f, "取消", 448, 512, 90).DialogResult = System.Windows.Forms.DialogResult.Cancel;
        if (f.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        int touched = 0;
        foreach (System.Windows.Forms.DataGridViewRow row in grid.Rows)
        {
            var key = (string)row.Cells[0].Value!;
            var val = Convert.ToString(row.Cells[1].Value) ?? "";
            // A blank value is skipped, so this dialog can set fields but never clear them.
            if (val.Length == 0) continue;   // 留空 = 不动
            foreach (var r in sel)
                if (r.V(key) != val) { r.Values[key] = val; r.Dirty = true; touched++; }
            // The 记住 box saves the value as "g.<key>", which Opts later uses as the default for
            // new sheets.
            if (Equals(row.Cells[2].Value, true)) _st["g." + key] = val;
        }
        FillGrid();
        Status($"改了 {touched} 个格子，点「写入图纸」生效。");
    }

    void WriteBack()
    {
        // Commits a cell that is still being edited so its text reaches _rows before writing.
        _grid.EndEdit();
        // A rename rule is passed only when the renameOnWrite setting is "1"; otherwise an empty
        // string is passed.
        string renameTo = _st.TryGetValue("renameOnWrite", out var v) && v == "1"
            ? (_tbRule.Text.Trim().Length > 0 ? _tbRule.Text.Trim() : "{图号} {图名}") : "";
        int n = Sheets.Write(_doc, _rows, renameTo, Status);
        _doc.Editor.Regen();
        // Reload re-reads the drawing, so the Dirty flags and yellow tints clear once the write is
        // done.
        Reload();
        Status($"已写入 {n} 张图纸的图签，布局顺序已按表格排好。");
    }

    void MakeToc()
    {
        if (!NeedTpl()) return;
        // Pending edits are written first so the contents table lists current values.
        if (_rows.Any(r => r.Dirty)) WriteBack();
        // The contents layout itself, named 图纸目录, is left out of its own list.
        var sheets = _rows.Where(r => !r.TitleRef.IsNull && r.Layout != "图纸目录").ToList();
        var msgs = new List<string>();
        using (_doc.LockDocument())
        {
            Sheets.Toc(_doc, _tpl!, sheets, Opts(), "图纸目录", _st.TryGetValue("tocno", out var tn) ? tn : "", msgs.Add);
        }
        Reload();
        Status(msgs.LastOrDefault() ?? "目录已生成。");
    }

    void GoTo()
    {
        if (_grid.CurrentRow?.Tag is not SheetRow r) return;
        // Switching the current layout needs the document lock.
        using (_doc.LockDocument()) LayoutManager.Current.CurrentLayout = r.Layout;
        Status($"已切换到布局「{r.Layout}」。");
    }

    void Pdf()
    {
        var sel = Checked();
        if (sel.Count == 0) { System.Windows.Forms.MessageBox.Show(this, "请先勾选要打印的图纸。", "图集管理"); return; }
        // Pending edits are written first so the PDF shows the current title blocks.
        if (_rows.Any(r => r.Dirty)) WriteBack();
        var outFile = _tbPdf.Text.Trim();
        if (outFile.Length == 0)
        {
            // When the path box is empty, the file goes to the drawing's folder, or the Desktop
            // when that folder is missing, named after the drawing.
            var dir = Path.GetDirectoryName(_doc.Database.Filename);
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) dir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            outFile = Path.Combine(dir, Path.GetFileNameWithoutExtension(_doc.Name) + "_图集.pdf");
        }
        // Any other extension gets .pdf appended. Example: "set.dwf" becomes "set.dwf.pdf".
        if (!Path.GetExtension(outFile).Equals(".pdf", StringComparison.OrdinalIgnoreCase)) outFile += ".pdf";
        // A device or style left unselected is passed as null.
        var plot = new PlotOpts { Device = _cbDevice.SelectedItem as string, Ctb = _cbCtb.SelectedItem as string };
        string result;
        using (_doc.Editor.StartUserInteraction(Handle))
        {
            // Maps each checked row to its entry in _rows by LayoutId, keeping the checked order.
            var picked = sel.Select(r => _rows.First(x => x.LayoutId == r.LayoutId)).ToList();
            result = Sheets.PlotPdf(_doc, picked, outFile, plot, Status);
        }
        Status(result);
        if (File.Exists(outFile) && System.Windows.Forms.MessageBox.Show(this, result + "\n\n现在打开吗？", "图集管理", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            try { Process.Start(new ProcessStartInfo(outFile) { UseShellExecute = true }); } catch { }
    }

    // ---------- 页二：图框模板 ----------

    System.Windows.Forms.TabPage BuildFramePage()
    {
        var p = new System.Windows.Forms.TabPage("图框模板");
        var top = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = 150 };
        Ui.Label(top, "图框 DWG", 10, 14);
        // Fixed pixel positions; the form's DPI scaling adjusts them.
        _tbFrame.Left = 86; _tbFrame.Top = 10; top.Controls.Add(_tbFrame);
        Ui.Btn(top, "浏览…", 656, 8, 70).Click += (_, __) =>
        {
            using var dlg = new System.Windows.Forms.OpenFileDialog { Filter = "图框 DWG|*.dwg", Title = "选择图框 DWG（会复制一份去掉示例值的干净图框，不改原文件）" };
            if (dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
            {
                _tbFrame.Text = dlg.FileName;
                // The template name is filled from the DWG file name only when the box is still
                // empty.
                if (_tbTplName.Text.Trim().Length == 0) _tbTplName.Text = Path.GetFileNameWithoutExtension(dlg.FileName);
            }
        };
        Ui.Label(top, "模板名", 740, 14);
        _tbTplName.Left = 794; _tbTplName.Top = 10; top.Controls.Add(_tbTplName);
        var btnLearn = Ui.Btn(top, "学习图框", 1004, 8, 110);
        btnLearn.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
        btnLearn.Click += (_, __) => Learn();

        _lbFrameInfo.Left = 10; _lbFrameInfo.Top = 46; top.Controls.Add(_lbFrameInfo);
        Ui.Label(top, "视口可用区（图框坐标）  左下 X", 10, 116);
        int xx = 200; string[] lbl = { "", "Y", "右上 X", "Y" };
        for (int i = 0; i < 4; i++)
        {
            // Places each viewport bound box after its label; the spacing is estimated at 9 px per
            // label character plus 14.
            if (i > 0) { Ui.Label(top, lbl[i], xx, 116); xx += lbl[i].Length * 9 + 14; }
            _vpBox[i].Left = xx; _vpBox[i].Top = 112; top.Controls.Add(_vpBox[i]); xx += 100;
        }
        Ui.Btn(top, "保存模板", 1004, 108, 110).Click += (_, __) => SaveTemplate();

        var note = new System.Windows.Forms.Label
        {
            Dock = System.Windows.Forms.DockStyle.Bottom, Height = 40, ForeColor = System.Drawing.Color.DimGray,
            Text = "学习规则：按标签（图号/DRAWING NO、图名/TITLE、比例/SCALE、设计、校对、审核、日期……）找格子，格子里原来的示例文字 → 字段（位置、字高、对齐照抄），干净图框里删掉示例值。\n识别不准的可以直接改表格里的 X / Y / 字高 / 对齐（BL 左下、MC 正中、TL 左上…），「全套相同」打勾的字段新建图纸时自动沿用。"
        };

        _fields.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = "字段（属性标记）", Width = 150 });
        _fields.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = "图框上的标签", Width = 150, ReadOnly = true });
        _fields.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = "示例值", Width = 260, ReadOnly = true });
        foreach (var h in new[] { "X", "Y", "字高" }) _fields.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = h, Width = 90 });
        _fields.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = "对齐", Width = 50 });
        _fields.Columns.Add(new System.Windows.Forms.DataGridViewCheckBoxColumn { HeaderText = "多行", Width = 50 });
        _fields.Columns.Add(new System.Windows.Forms.DataGridViewCheckBoxColumn { HeaderText = "全套相同", Width = 70 });
        // Rows may be deleted to drop fields; each row carries its FieldDef in Tag, so SaveTemplate
        // keeps every remaining field's own label, layer and cell.
        _fields.AllowUserToDeleteRows = true;
        p.Controls.Add(_fields);
        p.Controls.Add(note);
        p.Controls.Add(top);
        return p;
    }

    void ShowTemplate()
    {
        // Clears the editor. With no template selected it shows a hint and leaves the other boxes
        // as they were.
        _fields.Rows.Clear();
        if (_tpl == null) { _lbFrameInfo.Text = "还没有模板：选择图框 DWG，点「学习图框」。"; return; }
        _tbFrame.Text = _tpl.SourceDwg;
        _tbTplName.Text = _tpl.Name;
        // PaperScale(null) converts frame units to millimetres, so the viewport area in mm is the
        // span times ps. Example: a span of 800 units at scale 1 gives 800 mm.
        double ps = _tpl.PaperScale(null);
        _lbFrameInfo.Text = $"外框 {_tpl.W:0.##} × {_tpl.H:0.##}（图框单位）→ {_tpl.Paper} {_tpl.PaperMm().Item1:0}×{_tpl.PaperMm().Item2:0} mm，缩放 {ps:0.####}；"
            + $"视口可用区 {(_tpl.VX1 - _tpl.VX0) * ps:0} × {(_tpl.VY1 - _tpl.VY0) * ps:0} mm。字段 {_tpl.Fields.Count} 个。\n干净图框：{_tpl.CleanDwg}"
            + (_tpl.Note.Length > 0 ? "\n图框外的说明：" + _tpl.Note.Replace("\n", " ") : "");
        double[] vp = { _tpl.VX0, _tpl.VY0, _tpl.VX1, _tpl.VY1 };
        // Numbers use the invariant culture so SaveTemplate's invariant parse reads them back
        // exactly.
        for (int i = 0; i < 4; i++) _vpBox[i].Text = vp[i].ToString("0.###", CultureInfo.InvariantCulture);
        foreach (var f in _tpl.Fields)
            _fields.Rows[_fields.Rows.Add(f.Key, f.Label.Replace("\n", " "), f.Sample.Replace("\n", " ⏎ "),
                f.X.ToString("0.###", CultureInfo.InvariantCulture), f.Y.ToString("0.###", CultureInfo.InvariantCulture),
                f.H.ToString("0.###", CultureInfo.InvariantCulture), f.Just, f.Multi, f.Global)].Tag = f;
    }

    void Learn()
    {
        var path = _tbFrame.Text.Trim();
        // Needs an existing DWG; a missing name defaults to the file name.
        if (!File.Exists(path)) { System.Windows.Forms.MessageBox.Show(this, "请选择图框 DWG。", "图集管理"); return; }
        var name = _tbTplName.Text.Trim();
        if (name.Length == 0) name = Path.GetFileNameWithoutExtension(path);
        var msgs = new List<string>();
        Cursor = System.Windows.Forms.Cursors.WaitCursor;
        FrameTemplate t;
        // After learning, LoadTemplates selects the new template by name, and the grid is rebuilt
        // for its fields.
        try { t = FrameLearner.Learn(path, name, msgs.Add); LoadTemplates(t.Name); RebuildColumns(); FillGrid(); }
        finally { Cursor = System.Windows.Forms.Cursors.Default; }
        Status("学习完成：" + string.Join("；", msgs.Take(3)));
    }

    void SaveTemplate()
    {
        if (_tpl == null) return;
        // Commits the cell still being edited so its text is included.
        _fields.EndEdit();
        // Parses with the invariant culture and keeps the previous value when the text is invalid.
        double P(string s, double def) => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;
        var order = new List<FieldDef>();
        for (int i = 0; i < _fields.Rows.Count; i++)
        {
            var row = _fields.Rows[i];
            // 标签、示例值沿用原来学到的，表格里只改字段名、坐标、字高、对齐
            var fd = row.Tag as FieldDef ?? new FieldDef();
            fd.Key = Convert.ToString(row.Cells[0].Value)?.Trim() ?? fd.Key;
            fd.X = P(Convert.ToString(row.Cells[3].Value) ?? "", fd.X);
            fd.Y = P(Convert.ToString(row.Cells[4].Value) ?? "", fd.Y);
            fd.H = P(Convert.ToString(row.Cells[5].Value) ?? "", fd.H);
            // The alignment code is upper-cased, so "mc" is stored as "MC"; a cleared cell gives BL.
            fd.Just = Convert.ToString(row.Cells[6].Value).Trim() is { Length: > 0 } just ? just.ToUpperInvariant() : "BL";
            fd.Multi = Equals(row.Cells[7].Value, true);
            fd.Global = Equals(row.Cells[8].Value, true);
            // Rows whose key is empty are dropped from the template.
            if (fd.Key.Length > 0) order.Add(fd);
        }
        _tpl.Fields = order;
        _tpl.VX0 = P(_vpBox[0].Text, _tpl.VX0); _tpl.VY0 = P(_vpBox[1].Text, _tpl.VY0);
        _tpl.VX1 = P(_vpBox[2].Text, _tpl.VX1); _tpl.VY1 = P(_vpBox[3].Text, _tpl.VY1);
        if (_cbPaper.SelectedItem is string ps) _tpl.Paper = ps;
        // Saves the template file. If the drawing already holds the title block definition for
        // this template (fixed prefix plus SafeName), EnsureTitleDef updates it in one transaction
        // under lock.
        _tpl.Save();
        using (_doc.LockDocument())
            using (var tr = _doc.Database.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)tr.GetObject(_doc.Database.BlockTableId, OpenMode.ForRead);
                if (bt.Has(Sheets.TitlePrefix + FrameTemplate.SafeName(_tpl.Name))) Sheets.EnsureTitleDef(_doc.Database, tr, _tpl);
                tr.Commit();
            }
        ShowTemplate();
        Reload();
        Status("模板已保存：" + _tpl.File);
    }

    // ---------- 页三：出图设置 ----------

    System.Windows.Forms.TabPage BuildOutputPage()
    {
        var p = new System.Windows.Forms.TabPage("出图设置");
        var c = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, AutoScroll = true };
        int y = 14;
        Ui.Label(c, "视口", 12, y).Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold); y += 30;
        Ui.Label(c, "比例 1:", 24, y + 3);
        _cbScale.Left = 84; _cbScale.Top = y; c.Controls.Add(_cbScale);
        _cbScale.Items.Add("自动");
        // Standard scales from 1:20 up; the first entry, 自动, parses to 0 in ScaleChoice.
        foreach (var s in Sheets.StdScales.Where(s => s >= 20)) _cbScale.Items.Add("1:" + s);
        // Restores the last scale text, defaulting to 1:100.
        _cbScale.Text = _st.TryGetValue("scale", out var sc) ? sc : "1:100";
        Ui.Label(c, "自动 = 框选范围能放进图框可用区的最小标准比例。模型单位按图纸的 INSUNITS（mm / m）换算。",
            210, y + 3, color: System.Drawing.Color.DimGray);
        y += 34;
        // Viewport locking is on when nothing is saved or the saved value is "1".
        _ckLock.Left = 24; _ckLock.Top = y; _ckLock.Checked = !_st.TryGetValue("lock", out var lk) || lk == "1"; c.Controls.Add(_ckLock);
        y += 32;
        Ui.Label(c, "布局名规则", 24, y + 3);
        _tbRule.Left = 110; _tbRule.Top = y; _tbRule.Text = _st.TryGetValue("rule", out var rl) ? rl : "{图号} {图名}"; c.Controls.Add(_tbRule);
        var ckRen = Ui.Check(c, "写入图纸时按规则改布局名（PDF 书签 = 布局名）", 390, y + 2, _st.TryGetValue("renameOnWrite", out var rr) && rr == "1");
        // Writes the setting at once; WriteBack reads it from _st rather than from the checkbox.
        ckRen.CheckedChanged += (_, __) => _st["renameOnWrite"] = ckRen.Checked ? "1" : "0";
        y += 36;
        Ui.Label(c, "新视口里冻结这些图层（如底图、辅助线）：", 24, y); y += 24;
        _lbFreeze.Left = 24; _lbFreeze.Top = y; c.Controls.Add(_lbFreeze);
        // The right-hand plot column starts level with the freeze-list label.
        int plotTop = y - 24;
        Ui.Label(c, "打印", 430, plotTop - 4).Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
        plotTop += 26;
        Ui.Label(c, "打印机", 442, plotTop + 3);
        _cbDevice.Left = 520; _cbDevice.Top = plotTop; c.Controls.Add(_cbDevice);
        plotTop += 36;
        Ui.Label(c, "打印样式", 442, plotTop + 3);
        _cbCtb.Left = 520; _cbCtb.Top = plotTop; c.Controls.Add(_cbCtb);
        plotTop += 36;
        Ui.Label(c, "PDF 文件", 442, plotTop + 3);
        _tbPdf.Left = 520; _tbPdf.Top = plotTop; _tbPdf.Width = 440; c.Controls.Add(_tbPdf);
        Ui.Btn(c, "浏览…", 968, plotTop - 2, 70).Click += (_, __) =>
        {
            using var dlg = new System.Windows.Forms.SaveFileDialog { Filter = "PDF|*.pdf", FileName = Path.GetFileNameWithoutExtension(_doc.Name) + "_图集.pdf" };
            if (dlg.ShowDialog(this) == System.Windows.Forms.DialogResult.OK) _tbPdf.Text = dlg.FileName;
        };
        plotTop += 34;
        Ui.Label(c, "留空 = 图纸同文件夹「<图名>_图集.pdf」。勾选的图纸按列表顺序合成一个 PDF；每页用各布局的图幅（图框建图时已设好：\n窗口 = 图框外框、1:1、居中）。打印机 / 样式在这里改了会覆盖布局里的设置；新建图纸也用这里的打印机和样式。",
            442, plotTop, 600, color: System.Drawing.Color.DimGray).Height = 90;
        p.Controls.Add(c);
        return p;
    }

    void FillOutputLists()
    {
        try
        {
            // Fills the device and style lists from the plot settings validator; any failure
            // leaves them empty and the form still opens.
            var pv = PlotSettingsValidator.Current;
            foreach (var d in pv.GetPlotDeviceList()) _cbDevice.Items.Add(d);
            foreach (var s in pv.GetPlotStyleSheetList()) _cbCtb.Items.Add(s);
        }
        catch { }
        // Prefers the saved device and style, then the listed PDF-oriented defaults.
        SelectPreferred(_cbDevice, "device", "DWG To PDF.pc3", "AutoCAD PDF (General Documentation).pc3");
        SelectPreferred(_cbCtb, "ctb", "monochrome.ctb", "acad.ctb");
        _tbPdf.Text = "";

        // A read-only open/close transaction is enough to list the layers.
        using var t = _doc.Database.TransactionManager.StartOpenCloseTransaction();
        var lt = (LayerTable)t.GetObject(_doc.Database.LayerTableId, OpenMode.ForRead);
        var frozen = _st.TryGetValue("freeze", out var fz) ? fz.Split('|').ToHashSet() : new HashSet<string>();
        foreach (ObjectId id in lt)
        {
            var lr = (LayerTableRecord)t.GetObject(id, OpenMode.ForRead);
            // Layers dependent on external references are left out. A layer is checked when it
            // appears in the saved '|'-joined freeze list.
            if (!lr.IsDependent) _lbFreeze.Items.Add(lr.Name, frozen.Contains(lr.Name));
        }
        t.Commit();
    }

    void SaveUi()
    {
        // Settings are saved before the write-back prompt, so they persist whether or not the
        // pending edits are written.
        if (_tpl != null) _st["tpl"] = _tpl.Name;
        _st["scale"] = _cbScale.Text;
        _st["lock"] = _ckLock.Checked ? "1" : "0";
        _st["rule"] = _tbRule.Text;
        if (_cbDevice.SelectedItem is string dv) _st["device"] = dv;
        if (_cbCtb.SelectedItem is string cb) _st["ctb"] = cb;
        _st["freeze"] = string.Join("|", _lbFreeze.CheckedItems.Cast<string>());
        Plugin.SaveSettings(_st);
        // Offers a final write only when some row is still Dirty.
        if (_rows.Any(r => r.Dirty) && System.Windows.Forms.MessageBox.Show(this, "表格里有改动还没写入图纸，现在写入吗？", "图集管理",
            System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
            WriteBack();
    }

    // ---------- 小工具 ----------

    static System.Windows.Forms.DataGridView NewGrid() => new()
    {
        Dock = System.Windows.Forms.DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false,
        RowHeadersWidth = 28, SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.CellSelect,
        BackgroundColor = System.Drawing.Color.White, BorderStyle = System.Windows.Forms.BorderStyle.None,
        AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.None,
        ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize,
        EditMode = System.Windows.Forms.DataGridViewEditMode.EditOnKeystrokeOrF2,
    };

    Sheets.NewSheet ToNewSheet((string, Point3d, Point3d) v) => new()
    { Min = v.Item2, Max = v.Item3, Scale = ScaleChoice(), Title = v.Item1 };

    SheetRow FindRow(SheetRow r) => _rows.First(x => x.LayoutId == r.LayoutId);

    void SelectPreferred(System.Windows.Forms.ComboBox cb, string key, params string[] prefs)
    {
        // Tries the saved value first, then each preference, matching names without regard to
        // case. With no match the first item is chosen, and an empty list stays unselected.
        IEnumerable<string> want = _st.TryGetValue(key, out var set) ? new[] { set }.Concat(prefs) : prefs;
        foreach (var w in want)
        {
            var hit = cb.Items.Cast<string>().FirstOrDefault(i => i.Equals(w, StringComparison.OrdinalIgnoreCase));
            if (hit != null) { cb.SelectedItem = hit; return; }
        }
        if (cb.Items.Count > 0) cb.SelectedIndex = 0;
    }

    /// <summary>
    /// The grid's columns: checkbox, sequence, layout and scale (no Tag), then one text column per
    /// field key with Tag = the key. Only the field columns are rebuilt, so the rows keep their
    /// ticks for FillGrid to carry over.
    /// </summary>
    void RebuildColumns()
    {
        if (_grid.Columns.Count == 0)
        {
            _grid.Columns.Add(new System.Windows.Forms.DataGridViewCheckBoxColumn { HeaderText = "", Width = 30 });
            _grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = "序", Width = 40, ReadOnly = true });
            _grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = "布局", Width = 160, ReadOnly = true });
            _grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = "比例", Width = 70, ReadOnly = true });
        }
        foreach (var c in _grid.Columns.Cast<System.Windows.Forms.DataGridViewColumn>().Where(c => c.Tag is string).ToList()) _grid.Columns.Remove(c);
        foreach (var k in FieldKeys())
            _grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = k, Tag = k, Width = k == "图名" ? 220 : 110 });
    }

    /// <summary>按命名视图新建：模型空间里存的每个视图（中心 ± 宽高的一半）建一张图纸。</summary>
    void ViewsNew()
    {
        if (!NeedTpl()) return;
        var picks = new List<Sheets.NewSheet>();
        using (var tr = _doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            foreach (ObjectId id in (ViewTable)tr.GetObject(_doc.Database.ViewTableId, OpenMode.ForRead))
            {
                var v = (ViewTableRecord)tr.GetObject(id, OpenMode.ForRead);
                if (v.IsPaperspaceView) continue;
                var c = v.CenterPoint;
                picks.Add(ToNewSheet((v.Name, new Point3d(c.X - v.Width / 2, c.Y - v.Height / 2, 0), new Point3d(c.X + v.Width / 2, c.Y + v.Height / 2, 0))));
            }
            tr.Commit();
        }
        CreateSheets(picks);
    }
}
