/*
 * Edits the legend names and the tidy configuration, and exports or imports a scheme, through the
 * backend. The constructor builds three tabs, each filled from the backend's current values.
 * Nothing is persisted until "保存并关闭" runs SaveAll, which reads the grids and checkboxes back and
 * calls SaveLegend and then SaveTidy. Scheme export and import act at once through the backend.
 * The checkbox dictionary _sw is shared by key between TidyPage, the reset button and SaveAll.
 */
namespace Galrano.Acad.Sheets.Wizard;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>出图设置：图例中文名、美化规则、方案导入导出。</summary>
public sealed class SettingsForm : Form
{
    private readonly IWizardBackend _b;
    private readonly string _tpl;
    // 美化规则表用 DataGridView：最下面一行空行就是"新增"，选中行可删
    private readonly DataGridView _lg = NewGrid(), _rg = NewGrid();
    public void ShowTab(int i) => _tabs.SelectedIndex = i;   // 手册能直接指到「方案」页
    /// <summary>
    /// The keys here must match those used in Get and SaveAll. A missing key in SaveAll throws, and
    /// that surfaces as a failed save; Get's default arm returns Purge for any unmatched key.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _sw = new();
    private readonly TextBox _shx = new() { Width = 140 }, _big = new() { Width = 140 };
    /// <summary>
    /// Used for non-modal messages: a legend load failure, the export and import results, and the
    /// reset notice.
    /// </summary>
    private readonly Label _status = new() { Left = 12, Top = 584, Width = 640, Height = 24, ForeColor = Color.DimGray };
    private readonly TabControl _tabs = new() { Left = 10, Top = 10, Width = 900, Height = 560 };
    private static DataGridView NewGrid() => new() { AllowUserToDeleteRows = true, RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize, EditMode = DataGridViewEditMode.EditOnEnter };

    public SettingsForm(IWizardBackend b, string currentTemplate)
    {
        _b = b; _tpl = currentTemplate;
        Text = "青松 · 出图设置";
        Font = new Font("Microsoft YaHei UI", 9.5f); AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(920, 620); FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;

        Controls.Add(_tabs);
        Controls.Add(_status);
        var ok = new Button { Text = "保存并关闭", Left = 680, Top = 578, Width = 120, Height = 32 };
        var no = new Button { Text = "取消", Left = 810, Top = 578, Width = 100, Height = 32, DialogResult = DialogResult.Cancel };
        // ok has no DialogResult, so a failed SaveAll keeps the form open with the edits intact;
        // only success sets OK and closes.
        ok.Click += (_, __) => { if (SaveAll()) { DialogResult = DialogResult.OK; Close(); } };
        Controls.Add(ok); Controls.Add(no); CancelButton = no;

        // This order fixes the tab indices used by ShowTab: 0 legend, 1 tidy, 2 scheme.
        _tabs.TabPages.Add(LegendPage());
        _tabs.TabPages.Add(TidyPage());
        _tabs.TabPages.Add(SchemePage());
        // DataGridView 默认把第一行整行高亮，看起来像"选中第一行"；打开时清掉。
        WizardForm.FitDpi(this);
        Shown += (_, __) => { _lg.ClearSelection(); _rg.ClearSelection(); };
    }

    private TabPage LegendPage()
    {
        var p = new TabPage("图例中文名");
        p.Controls.Add(new Label { Text = "下面是这张图里出现的图层（按对象数排）。填上报审要显示的名字（如 给水管、消防管、强电排管）；不想进图例的去掉「进图例」。同名同色的会合成一行。", Left = 8, Top = 8, Width = 870, Height = 40 });
        // Legend rows come only from the backend. Deleting rows is still allowed, and deleted
        // layers are simply absent from what SaveAll passes on.
        _lg.Left = 8; _lg.Top = 52; _lg.Width = 876; _lg.Height = 470; _lg.AllowUserToAddRows = false;
        _lg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "颜色", Width = 50, ReadOnly = true });
        _lg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "图层", Width = 240, ReadOnly = true });
        _lg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "对象数", Width = 80, ReadOnly = true });
        _lg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "图例显示名（填这里）", Width = 340 });
        _lg.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "进图例", Width = 70 });
        // On failure the grid stays empty. SaveAll then skips SaveLegend because it has no rows,
        // so a failed read cannot replace the stored legend with an empty list.
        try
        {
            foreach (var r in _b.LegendRows())
            {
                // The column order is swatch (empty text), layer, count, name, show. SaveAll reads
                // cells 1, 3 and 4 by index, so a column change must be mirrored there.
                var i = _lg.Rows.Add("", r.Layer, r.Count, r.Name, r.Show);
                // Color.FromArgb(int) takes alpha from the top byte, so forcing alpha to 255 keeps
                // a packed value such as 0xFF0000 opaque red instead of transparent.
                _lg.Rows[i].Cells[0].Style.BackColor = Color.FromArgb(255, Color.FromArgb(r.Rgb));
            }
        }
        catch (Exception ex) { _status.Text = "读图层失败：" + ex.Message; }
        p.Controls.Add(_lg);
        return p;
    }

    private TabPage TidyPage()
    {
        var p = new TabPage("出图美化规则");
        var cfg = _b.LoadTidy();
        // y is the running top edge. Add captures it and moves it down 26 px after each checkbox.
        int y = 8;
        void Add(string key, string text, bool v) { var c = new CheckBox { Text = text, Left = 8, Top = y, AutoSize = true, Checked = v }; p.Controls.Add(c); _sw[key] = c; y += 26; }
        Add("fonts", "补缺字体（修「?」乱码），换成", cfg.Fonts);
        // After the first Add, y is 34, so y - 28 = 6 puts both font boxes on the fonts checkbox's
        // row, which sits at top 8.
        _shx.Left = 330; _shx.Top = y - 28; _shx.Text = cfg.ShxFont; _big.Left = 480; _big.Top = y - 28; _big.Text = cfg.BigFont;
        p.Controls.Add(_shx); p.Controls.Add(_big);
        Add("linetypes", "虚线 / 点划线按纸面长度重排（只对 Revit 导出的图）", cfg.Linetypes);
        Add("duplicates", "删重叠的重复直线、零长度线", cfg.Duplicates);
        Add("darkenpale", "浅色（屏幕亮、白纸上看不清）加深", cfg.DarkenPale);
        Add("keeptext", "淡显的图层上，文字 / 标高 / 标注保持原色（只淡显线条）", cfg.KeepText);
        Add("bylayer", "对象颜色 / 线型 / 线宽强制随层（有意的单独颜色会丢，慎用）", cfg.ByLayer);
        Add("maskmtext", "多行文字加背景遮罩", cfg.MaskMText);
        Add("purge", "清理没用到的块、图层、样式（PURGE）", cfg.Purge);
        p.Controls.Add(new Label { Text = "图层规则（从上往下第一条命中的生效；图层名可用 * 通配；颜色写 ACI 号如 8，或 R,G,B；线宽写 mm；打印写 0 = 不打印）：", Left = 8, Top = y + 6, Width = 870, Height = 22 });
        // After eight checkboxes y is 216, so the grid sits at top 246 with height 500 - 252 = 248
        // and ends at 494.
        _rg.Left = 8; _rg.Top = y + 30; _rg.Width = 876; _rg.Height = 500 - (y + 36);
        _rg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "图层名（通配）", Width = 260 });
        _rg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "颜色", Width = 110 });
        _rg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "线宽 mm", Width = 90 });
        _rg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "线型", Width = 150 });
        _rg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "打印（1/0）", Width = 90 });
        Fill(cfg);
        p.Controls.Add(_rg);
        var reset = new Button { Text = "恢复默认", Left = 770, Top = 8, Width = 110, Height = 30 };
        // This only refills the controls. The defaults are saved only through "保存并关闭", and Cancel
        // discards them.
        reset.Click += (_, __) => { var d = _b.DefaultTidy(); Fill(d); foreach (var kv in _sw) kv.Value.Checked = Get(d, kv.Key); _shx.Text = d.ShxFont; _big.Text = d.BigFont; _status.Text = "已恢复默认（点「保存并关闭」生效）"; };
        p.Controls.Add(reset);
        return p;
    }
    /// <summary>
    /// The cell order is pattern, color, lw, linetype, plot, which is not the TidyRule field order;
    /// SaveAll reads the cells back in this same order.
    /// </summary>
    private void Fill(TidyConfig c)
    {
        _rg.Rows.Clear();
        foreach (var r in c.Rules) _rg.Rows.Add(r.Pattern, r.Color, r.Lw, r.Linetype, r.Plot);
        _rg.RefreshEdit();   // Mono: reloads the editor begun empty as the first row was added (see WizardForm.Grid)
    }
    private static bool Get(TidyConfig c, string k) => k switch
    { "fonts" => c.Fonts, "linetypes" => c.Linetypes, "duplicates" => c.Duplicates, "darkenpale" => c.DarkenPale, "keeptext" => c.KeepText, "bylayer" => c.ByLayer, "maskmtext" => c.MaskMText, _ => c.Purge };

    private TabPage SchemePage()
    {
        var p = new TabPage("方案（导入导出）");
        p.Controls.Add(new Label { Text = "「方案」= 当前图框模板 + 图例中文名 + 美化规则 + 向导里的选择。导出成一个文件发给同事，对方导入后出的图和你一样。", Left = 8, Top = 10, Width = 870, Height = 40 });
        var ex = new Button { Text = "导出方案…", Left = 8, Top = 60, Width = 140, Height = 34 };
        var im = new Button { Text = "导入方案…", Left = 160, Top = 60, Width = 140, Height = 34 };
        var op = new Button { Text = "打开设置文件夹", Left = 312, Top = 60, Width = 160, Height = 34 };
        ex.Click += (_, __) =>
        {
            // Without a current template the fallback name is used; otherwise the file is named
            // after the template.
            using var dlg = new SaveFileDialog { Filter = "青松出图方案|*.thlscheme", FileName = (string.IsNullOrEmpty(_tpl) ? "出图方案" : _tpl) + ".thlscheme" };
            if (dlg.ShowDialog(this) == DialogResult.OK) Try(() => _status.Text = _b.ExportScheme(dlg.FileName, _tpl));
        };
        im.Click += (_, __) =>
        {
            using var dlg = new OpenFileDialog { Filter = "青松出图方案|*.thlscheme" };
            // After an import the legend names, the switches and the rules are read back from the
            // imported files, so 保存并关闭 keeps them instead of writing the old values over them.
            if (dlg.ShowDialog(this) == DialogResult.OK) Try(() =>
            {
                _status.Text = _b.ImportScheme(dlg.FileName);
                var rows = _b.LegendRows().ToDictionary(r => r.Layer);
                foreach (DataGridViewRow row in _lg.Rows)
                    if (rows.TryGetValue(Convert.ToString(row.Cells[1].Value), out var r)) { row.Cells[3].Value = r.Name; row.Cells[4].Value = r.Show; }
                _lg.RefreshEdit();   // a cell being edited shows its new name, so SaveAll's EndEdit keeps it
                var d = _b.LoadTidy(); Fill(d); foreach (var kv in _sw) kv.Value.Checked = Get(d, kv.Key); _shx.Text = d.ShxFont; _big.Text = d.BigFont;
                MessageBox.Show(this, _status.Text + "\n重新打开向导后生效。", "导入方案");
            });
        };
        op.Click += (_, __) => Try(() => _b.Open(_b.SettingsFolder));
        p.Controls.AddRange(new Control[] { ex, im, op });
        p.Controls.Add(new Label { Text = "设置都存在：" + _b.SettingsFolder + "\n（一般不用去那里改，界面里都能改。）", Left = 8, Top = 110, Width = 870, Height = 44, ForeColor = Color.DimGray });
        return p;
    }
    private void Try(Action a)
    {
        // UserError text is shown unchanged; any other exception gets a prefix. Either way nothing
        // escapes the click handler.
        try { a(); } catch (UserError ex) { MessageBox.Show(this, ex.Message, "出图设置"); } catch (Exception ex) { MessageBox.Show(this, "没有完成：" + ex.Message, "出图设置"); }
    }

    private bool SaveAll()
    {
        try
        {
            // Grids use EditOnEnter, so a cell may still be in edit mode. EndEdit commits its
            // typed text into Value before the rows are read.
            _lg.EndEdit(); _rg.EndEdit();
            // Equals(value, true) treats an unset (null) checkbox as false, and a null name
            // becomes "".
            var legend = _lg.Rows.Cast<DataGridViewRow>().Select(r => new LegendRow { Layer = Convert.ToString(r.Cells[1].Value)!, Name = Convert.ToString(r.Cells[3].Value) ?? "", Show = Equals(r.Cells[4].Value, true) }).ToList();
            if (legend.Count > 0) _b.SaveLegend(legend);
            var cfg = new TidyConfig
            {
                Fonts = _sw["fonts"].Checked, Linetypes = _sw["linetypes"].Checked, Duplicates = _sw["duplicates"].Checked,
                DarkenPale = _sw["darkenpale"].Checked, KeepText = _sw["keeptext"].Checked, ByLayer = _sw["bylayer"].Checked,
                MaskMText = _sw["maskmtext"].Checked, Purge = _sw["purge"].Checked, ShxFont = _shx.Text.Trim(), BigFont = _big.Text.Trim()
            };
            // 尾部空行（用户没输任何东西时 IsNewRow=true）不算规则；其它行按列读。
            foreach (DataGridViewRow row in _rg.Rows)
            {
                // Rows are kept in grid order, which is the first-match priority. A row with a
                // blank pattern is dropped even if its other cells are filled.
                if (row.IsNewRow) continue;
                var pat = Convert.ToString(row.Cells[0].Value)?.Trim();
                if (string.IsNullOrEmpty(pat)) continue;
                cfg.Rules.Add(new TidyRule
                {
                    Pattern = pat!,
                    Color = Convert.ToString(row.Cells[1].Value)?.Trim() ?? "",
                    Lw = Convert.ToString(row.Cells[2].Value)?.Trim() ?? "",
                    Linetype = Convert.ToString(row.Cells[3].Value)?.Trim() ?? "",
                    Plot = Convert.ToString(row.Cells[4].Value)?.Trim() ?? "",
                });
            }
            // If this throws after SaveLegend succeeded, the legend stays saved, false is returned
            // and the dialog stays open.
            _b.SaveTidy(cfg);
            return true;
        }
        catch (Exception ex) { MessageBox.Show(this, "保存没成功：" + ex.Message, "出图设置"); return false; }
    }

    /// <summary>
    /// Same capture as in the import preview: pending messages are processed, then the whole window
    /// is drawn to a PNG.
    /// </summary>
    public void Snap(string path)
    {
        Application.DoEvents();
        using var bmp = new Bitmap(Width, Height);
        DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }
}
