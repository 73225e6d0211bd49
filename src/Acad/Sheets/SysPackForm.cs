/*
 * Builds the dialog that gathers the inputs for a system submission run on the open drawing and
 * passes them to SysPack. A local Row helper creates each text box, registers it in _tb under its
 * settings key and prefills it from the shared _st dictionary. Many keys end with the drawing's
 * file name, so each drawing keeps its own values. The grid lists the sheets from
 * SysPack.ReadSheets and can be renumbered, given new revisions or filled by a Ctrl+V paste. Go
 * saves the inputs back to _st, builds a SysOpts, runs SysPack.Check and then SysPack.Run, streams
 * progress into the log box, and rereads the sheets afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

namespace Galrano.Acad.Sheets;
internal sealed class SysPackForm : Form
{
    /// <summary>
    /// User guide shown by the help button next to the banner; it is not used anywhere else.
    /// </summary>
    const string Help =
"系统报审：一个系统（如 11KV）的平面图报审包，一个窗口做完。\n\n" +
"准备（每个项目做一次）\n" +
"  • 报审图框 DWG：图框 + 各布局视口已经排好、模型空间有一条「定位」图层的对位线。建议每个系统另存一份（11KV 一份、LV 一份……）。\n" +
"  • 图签模板：第一次用先在「图集管理」里「学习图框」，教它图号、图名、版本、修订表在哪。\n" +
"  • 目录 Excel 模板、报审表 PDF：以前报审用的那两份，选一次就记住。\n\n" +
"每次报审\n" +
"  1. Revit 里按系统导出平面 DWG（共享坐标）；图例视图也导一个 DWG。\n" +
"  2. 打开这个系统的报审图框 DWG → 天河落 → 图集管理 → 系统报审。\n" +
"  3. 选系统底图 DWG、图例 DWG（选一次记住）。\n" +
"  4. 填报审编号、目录标题、报审版本；表格里点「按报审编号编图号」「版本全部 +1」，再改个别图名。\n" +
"     也可以从 Excel 复制几行，点表格格子后 Ctrl+V 粘贴。\n" +
"  5. 点「生成报审包」。约 1~3 分钟，下面日志里一步步显示。\n\n" +
"它会做什么\n" +
"  • 出图美化：Revit 原图另存「原名_出图.dwg」（修问号字体、虚线、重复线、浅色），原图不动。\n" +
"  • 套底图：图框里还没底图，按「定位」线自动对位套进去；已有底图就换成这个系统，不用重新对位。\n" +
"  • 统一比例：每个视口位置、大小不动，只把比例统一（默认 1:400，总图取标准比例），关键图跟着更新。\n" +
"  • 图例：只取图例 DWG 最左一栏，放在视口和图签栏之间。\n" +
"  • 图签：图号、图名、张号（01 OF 10）、版本、日期章、修订表加一行（满了往上挤，挤掉的早期版本记在图纸旁边「修订历史.csv」，目录里照样有）。\n" +
"  • 报审包：目录 Excel（另存一份）+ 报审表 + 图纸 → 一个 PDF，带书签。\n\n" +
"做错了？\n" +
"  • 不满意就不保存、关掉图纸重开（勾了「完成后保存图纸」会自动保存，可先另存一份再做）。\n" +
"  • 缺文件、PDF 正被打开、日期格式不对等，开始前会列出来，不会做一半。";

    /// <summary>
    /// Drawing name without its extension. It is appended to per-drawing keys such as "sp.sys_" and
    /// "sp.subno_", so two frame drawings never share those values. Keys without it, such as
    /// "sp.scale" and "pk.list", are shared across all drawings.
    /// </summary>
    private string FKey => Path.GetFileNameWithoutExtension(_doc.Name);
    /// <summary>
    /// Only a stored "1" counts as on. Any other stored value counts as off, and the default
    /// applies only when the key is absent.
    /// </summary>
    private bool SettingOn(string k, bool def) => _st.TryGetValue(k, out var v) ? v == "1" : def;
    /// <summary>
    /// Resolves a path relative to the drawing's folder. If the name ends in "_出图" and the
    /// plain-named file exists beside it, the plain name is returned instead, so the field shows
    /// the unprocessed source. For example, "D:\\p\\A_出图.dwg" becomes "D:\\p\\A.dwg" when that file
    /// exists. Any path error returns the input unchanged.
    /// </summary>
    string StripTidy(string p)
    {
        if (string.IsNullOrEmpty(p)) return "";
        try
        {
            var f = Path.GetFullPath(Path.IsPathRooted(p) ? p : Path.Combine(Path.GetDirectoryName(_doc.Database.Filename) ?? "", p));
            var n = Path.GetFileNameWithoutExtension(f);
            if (n.EndsWith("_出图", StringComparison.OrdinalIgnoreCase))
            {
                // The suffix "_出图" is three characters long, which is why exactly three are cut
                // from the end of the name.
                var orig = Path.Combine(Path.GetDirectoryName(f)!, n.Substring(0, n.Length - 3) + ".dwg");
                if (File.Exists(orig)) return orig;
            }
            return f;
        }
        catch { return p; }
    }

    public SysPackForm(Document doc, Dictionary<string, string> st)
    {
        _doc = doc;
        _st = st;
        Text = "天河落 · 系统报审（出图美化 → 套底图 → 统一比例 → 图例 → 图签 → 报审包）";
        Font = new Font("Microsoft YaHei UI", 9f);
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new SizeF(96, 96);
        ClientSize = new Size(1000, 830);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false; ShowInTaskbar = false;

        // The second item of the underlay tuple serves as the default for the system DWG field,
        // after StripTidy maps it back to the source file.
        var curUnder = SysPack.Underlay(doc.Database).Item2;
        int y = 10;
        var info = new Label
        {
            Left = 12, Top = y, Width = 870, Height = 40,
            BackColor = Color.FromArgb(235, 244, 255), ForeColor = Color.FromArgb(20, 60, 120),
            Padding = new Padding(6, 4, 6, 4),
            Text = "第一次用：① 先打开报审图框 DWG（视口已排好的那份，建议每个系统另存一份）　② 下面选 Revit 导出的系统 DWG 和图例 DWG\n" +
                   "③ 填报审编号，核对表格里的图号 / 图名 / 新版本　④ 点「生成报审包」。缺什么会先提示，不会改坏图（不满意不保存关掉即可）。"
        };
        Controls.Add(info);
        Ui.Btn(this, "详细说明", 890, y + 6, 98).Click += (_, __) => MessageBox.Show(this, Help, "系统报审 · 使用说明");
        y += 48;

        // Each call adds a group box at the running y and then moves y below it with an 8-pixel
        // gap, so groups stack in call order.
        GroupBox Grp(string t, int h) { var g = new GroupBox { Text = t, Left = 12, Top = y, Width = 976, Height = h }; Controls.Add(g); y += h + 8; return g; }

        var g0 = Grp("", 156);
        // The box's Tag holds its settings key, which Go uses to decide what to save. A stored
        // value wins only when it is non-empty; otherwise def is used. When a browse filter is
        // given, the box is made 78 pixels narrower to fit the button.
        TextBox Row(Control p, string label, string key, string def, int x, int yy, int w, string? browse = null, bool save = false, string? tip = null)
        {
            Ui.Label(p, label, x, yy + 3);
            int lx = x + 92;
            var tb = new TextBox { Left = lx, Top = yy, Width = w - (browse != null ? 78 : 0), Text = _st.TryGetValue(key, out var v) && v.Length > 0 ? v : def, Tag = key };
            p.Controls.Add(tb); _tb[key] = tb;
            if (tip != null) _tt.SetToolTip(tb, tip);
            if (browse != null)
                Ui.Btn(p, "浏览…", lx + w - 72, yy - 2, 72).Click += (_, __) =>
                {
                    if (save)
                    {
                        using var d = new SaveFileDialog { Filter = browse, FileName = Path.GetFileName(tb.Text) };
                        if (d.ShowDialog(this) == DialogResult.OK) tb.Text = d.FileName;
                    }
                    else
                    {
                        using var d = new OpenFileDialog { Filter = browse };
                        if (d.ShowDialog(this) == DialogResult.OK) tb.Text = d.FileName;
                    }
                };
            return tb;
        }
        // The output file is named after the trimmed submission number, or after the drawing name
        // when that is blank. It goes in a "报审包" folder beside the drawing. For example, "S-01"
        // gives <drawing folder>\\报审包\\S-01.pdf.
        string DefaultOutPdf(string sub) => Path.Combine(Path.GetDirectoryName(doc.Database.Filename) ?? "", "报审包", (sub.Trim().Length > 0 ? sub.Trim() : FKey) + ".pdf");
        Row(g0, "系统底图 DWG", "sp.sys_" + FKey, StripTidy(curUnder), 12, 24, 860, "DWG|*.dwg", false,
            "Revit 导出的这个系统的平面 DWG（用共享坐标导出）。\n图框里还没底图会按「定位」线自动套进去；已有底图就换成这个，位置不用重新对。");
        // When this drawing has no stored legend path, the last legend used with any drawing is
        // offered.
        Row(g0, "图例 DWG", "sp.legend_" + FKey, _st.TryGetValue("sp.legend_last", out var lg) ? lg : "", 12, 58, 860, "DWG|*.dwg", false,
            "Revit 里的图例视图导出的 DWG。只取最左边一栏（右边的井类型表不要），放在视口和图签栏之间。不放图例就空着。");
        Ui.Label(g0, "统一比例  1:", 12, 95);
        // Row is given an empty label, so the box is moved right to sit just after the "1:" label
        // placed above.
        var tbScale = Row(g0, "", "sp.scale", "400", 6, 92, 70); tbScale.Left = 104;
        _cScale = Ui.Check(g0, "统一比例（每个视口位置、大小、中心不动）", 200, 94, true);
        _cLegend = Ui.Check(g0, "放图例", 500, 94, true);
        // This check box has no field of its own. Go finds it again by its "darken" Tag.
        Ui.Check(g0, "底图浅色加深（黄色字白纸上看不清）", 600, 94, true).Tag = "darken";
        _cTidy = Ui.Check(g0, "先出图美化（推荐：修字体问号、虚线、重复线、浅色；另存「原名_出图.dwg」，原图不动）", 12, 124, SettingOn("sp.tidy", true));
        _cSave = Ui.Check(g0, "完成后保存图纸", 760, 124, SettingOn("sp.save", true));
        _tt.SetToolTip(_cTidy, "Revit 导出的原图直接套会有：缺字体显示问号、虚线太密、重复叠线、黄色字白纸看不清。\n已经美化过（文件名带 _出图、且比原图新）会直接用，不重复处理。");

        var g1 = Grp("", 128);
        Row(g1, "报审编号", "sp.subno_" + FKey, "", 12, 24, 330);
        Row(g1, "目录标题", "sp.title_" + FKey, "", 456, 24, 400);
        Row(g1, "专业 Trade", "sp.trade_" + FKey, "ELE", 12, 58, 110);
        // Moved left from Row's default offset so the short revision box sits closer to its label.
        var tbRev = Row(g1, "报审版本", "sp.revno_" + FKey, "", 236, 58, 60); tbRev.Left = 300;
        Row(g1, "出图日期", "sp.date", DateTime.Today.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture), 456, 58, 120);
        Row(g1, "修订人", "sp.by", "", 700, 58, 90);
        Row(g1, "本版说明", "sp.desc", "RE-ISSUED FOR APPROVAL", 12, 92, 330);
        Row(g1, "首版说明", "sp.firstdesc", "ISSUED FOR APPROVAL", 456, 92, 330);

        var g2 = Grp("", 98);
        Row(g2, "目录 Excel", "pk.list", "", 12, 24, 380, "Excel|*.xlsx;*.xls");
        Row(g2, "报审表 PDF", "pk.form", "", 500, 24, 380, "PDF|*.pdf");
        var tbSubRef = _tb["sp.subno_" + FKey]; var tbOutRef = Row(g2, "输出 PDF", "sp.out_" + FKey, DefaultOutPdf(tbSubRef.Text), 12, 58, 868, "PDF|*.pdf", true, "报审包 PDF 存到哪。默认 = 图纸旁边「报审包」文件夹，文件名 = 报审编号；目录 Excel 也存在同一处。");

        // 报审编号变时，输出文件名跟着变直到用户手动改过
        string lastDef = DefaultOutPdf(tbSubRef.Text);
        // The output path follows the submission number only while it still equals the previous
        // default or is empty. Once the user types a different path, it stays fixed.
        tbSubRef.TextChanged += (_, __) => { var d = DefaultOutPdf(tbSubRef.Text); if (string.Equals(tbOutRef.Text, lastDef, StringComparison.OrdinalIgnoreCase) || tbOutRef.Text.Trim().Length == 0) tbOutRef.Text = d; lastDef = d; };
        _tt.SetToolTip(tbSubRef, "例：ABC-XX01-ELE-L0-101-SD-001。「按报审编号编图号」会编成 编号-1、编号-2 …");
        _tt.SetToolTip(_tb["pk.list"], "目录 Excel 模板（DLS 那种表，按标签找格子填）。要装 Excel。空着 = 不要目录页。");
        _tt.SetToolTip(_tb["pk.form"], "报审表（Shop Drawing 插页）PDF，原样放在目录后面。空着 = 不要。");
        _tt.SetToolTip(_tb["sp.date"], "写成 01-Dec-2026 这样，默认今天。图签日期章、修订表、目录都用它。");
        _tb["sp.date"].Text = DateTime.Today.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture);
        // Without a string Tag, Go skips this box when saving, so the date is never persisted.
        _tb["sp.date"].Tag = null;    // 默认今天；以前保存过的旧值会在打开时被清掉
        _tt.SetToolTip(_tb["sp.revno_" + FKey], "这次报审的版本号，例如 04（目录表头 Rev No）。");

        Ui.Label(this, "④ 图纸（勾选的进报审包；可从 Excel 粘贴多行；图号可一键按报审编号编）", 12, y + 2);
        Ui.Btn(this, "按报审编号编图号", 548, y - 2, 140).Click += (_, __) => AutoNumber();
        Ui.Btn(this, "版本全部 +1", 694, y - 2, 100).Click += (_, __) => BumpAll();
        Ui.Btn(this, "重读图纸", 800, y - 2, 90).Click += (_, __) => Fill(SysPack.ReadSheets(_doc));
        y += 30;
        _grid = new DataGridView
        {
            AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
            BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
            SelectionMode = DataGridViewSelectionMode.CellSelect, EditMode = DataGridViewEditMode.EditOnKeystroke
        };
        _grid.SetBounds(12, y, 976, 210); Controls.Add(_grid);
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "出", Width = 34 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "布局", Width = 60, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "图号", Width = 290 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "图名", Width = 430 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "当前版本", Width = 70, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "新版本", Width = 70 });
        // Commits a check box click at once, so AutoNumber, BumpAll and Rows see the new tick
        // without the cell losing focus first.
        _grid.CurrentCellDirtyStateChanged += (_, __) => { if (_grid.CurrentCell is DataGridViewCheckBoxCell) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        // Mono: the V of a Ctrl+V taken by ProcessCmdKey begins the cell's edit on its release; it is
        // closed again, keeping the pasted value.
        _grid.KeyUp += (_, e) => { if (e.KeyCode == Keys.V && _grid.IsCurrentCellInEditMode) _grid.EndEdit(); };
        y += 218;
        _cTitles = Ui.Check(this, "写图签", 12, y + 4, true);
        _cPack = Ui.Check(this, "出报审包", 96, y + 4, true);
        var bFix = Ui.Btn(this, "只改图纸", 680, y, 100); _tt.SetToolTip(bFix, "换底图、统一比例、图例、图签写进 DWG，不出 PDF。");
        var bGo = Ui.Btn(this, "生成报审包", 786, y, 110); bGo.Font = new Font(Font, FontStyle.Bold);
        Ui.Btn(this, "关闭", 902, y, 86).Click += (_, __) => Close();
        bFix.Click += (_, __) => Go(false); bGo.Click += (_, __) => Go(true);
        y += 36;
        // The log fills the remaining client height, leaving a 10-pixel margin.
        _log = new TextBox { Multiline = true, ReadOnly = true, Left = 12, Top = y, Width = 976, Height = ClientSize.Height - y - 10, ScrollBars = ScrollBars.Vertical, BackColor = Color.White };
        Controls.Add(_log);
        Fill(SysPack.ReadSheets(doc));
    }

    /// <summary>
    /// Rebuilds every row, so unsaved grid edits are replaced by what the sheet list holds.
    /// </summary>
    void Fill(List<SysSheet> list)
    {
        _grid.Rows.Clear();
        foreach (var r in list) _grid.Rows.Add(new object[] { r.On, r.Layout, r.Number, r.Title, r.CurRev, r.NewRev });
    }
    /// <summary>
    /// A row counts as ticked only when the cell holds a boxed true. A null or unset value counts
    /// as unticked.
    /// </summary>
    List<SysSheet> Rows() => _grid.Rows.Cast<DataGridViewRow>().Select(r => new SysSheet
    {
        On = Equals(r.Cells[0].Value, true), Layout = Convert.ToString(r.Cells[1].Value)!,
        Number = Convert.ToString(r.Cells[2].Value) ?? "", Title = Convert.ToString(r.Cells[3].Value) ?? "",
        CurRev = Convert.ToString(r.Cells[4].Value) ?? "", NewRev = Convert.ToString(r.Cells[5].Value) ?? ""
    }).ToList();

    /// <summary>
    /// Numbers only ticked rows, consecutively and in grid order. For example, "S" with rows 1 and
    /// 3 ticked gives S-1 and S-2; unticked rows keep their numbers.
    /// </summary>
    void AutoNumber()
    {
        var sub = _tb["sp.subno_" + FKey].Text.Trim();
        if (sub.Length == 0) { MessageBox.Show(this, "先填报审编号。", "系统报审"); return; }
        int n = 0;
        foreach (DataGridViewRow r in _grid.Rows)
            if (Equals(r.Cells[0].Value, true)) r.Cells[2].Value = $"{sub}-{++n}";
    }
    /// <summary>
    /// Each ticked row's new revision is derived from its current revision through
    /// ExcelSync.NextRev. Unticked rows are left alone.
    /// </summary>
    void BumpAll()
    {
        foreach (DataGridViewRow r in _grid.Rows)
            if (Equals(r.Cells[0].Value, true)) r.Cells[5].Value = ExcelSync.NextRev(Convert.ToString(r.Cells[4].Value));
    }
    /// <summary>
    /// Ctrl+V on the grid is pasted here, before the grid sees the key: Mono's grid begins the
    /// cell's edit on that key press (its editor pastes the raw text) before its KeyDown runs, and
    /// that KeyDown may lack Control. On .NET this is the same paste, a step earlier.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Every key pressed while the grid has focus reaches Paste. Paste marks only Ctrl+V as
        // handled, and only a handled key skips the base processing.
        var e = new KeyEventArgs(keyData);
        if (_grid.Focused) Paste(_grid, e);
        return e.Handled || base.ProcessCmdKey(ref msg, keyData);
    }
    void Paste(object? sender, KeyEventArgs e)
    {
        if (!e.Control || e.KeyCode != Keys.V || _grid.CurrentCell == null) return;
        // Line endings are normalised and trailing newlines trimmed. Without the trim, the final
        // newline of a copied block would give an empty line that blanks the first cell of the
        // next row.
        var lines = (Clipboard.GetText() ?? "").Replace("\r", "").TrimEnd('\n').Split('\n');
        int row = _grid.CurrentCell.RowIndex, col = _grid.CurrentCell.ColumnIndex;
        // Lines past the last row are dropped; no rows are added.
        for (int i = 0; i < lines.Length && row + i < _grid.Rows.Count; i++)
        {
            var cells = lines[i].Split('\t');
            for (int j = 0; j < cells.Length && col + j < _grid.Columns.Count; j++)
            {
                // Read-only columns still use up their position, so pasted column j always lands
                // in grid column col+j. Pasting four cells from the 图号 column fills 图号, 图名 and
                // 新版本, and skips 当前版本.
                if (_grid.Columns[col + j].ReadOnly) continue;
                // In the tick column, any text other than blank or "0" means ticked.
                _grid.Rows[row + i].Cells[col + j].Value = (col + j == 0) ? (cells[j].Trim() != "" && cells[j].Trim() != "0") : cells[j];
            }
        }
        e.Handled = true;
    }

    /// <summary>
    /// DoEvents lets the log repaint between the steps of the long Run call.
    /// </summary>
    void Say(string s) { _log.AppendText(s + Environment.NewLine); System.Windows.Forms.Application.DoEvents(); }
    /// <summary>
    /// Settings are saved before Check, so the inputs are kept even when the run is refused.
    /// </summary>
    void Go(bool package)
    {
        // 保存输入
        foreach (var kv in _tb)
            if (kv.Value.Tag is string k) _st[k] = kv.Value.Text;
        if (_tb["sp.legend_" + FKey].Text.Trim().Length > 0) _st["sp.legend_last"] = _tb["sp.legend_" + FKey].Text.Trim();
        _st["sp.tidy"] = _cTidy.Checked ? "1" : "0"; _st["sp.save"] = _cSave.Checked ? "1" : "0";
        Plugin.SaveSettings(_st);

        string T(string o) => _tb.TryGetValue(o, out var t) ? t.Text.Trim() : "";
        var opt = new SysOpts
        {
            SysDwg = T("sp.sys_" + FKey),
            LegendDwg = _cLegend.Checked ? T("sp.legend_" + FKey) : "",
            Scale = int.TryParse(T("sp.scale"), out var sc) && sc > 0 ? sc : 400,
            SubNo = T("sp.subno_" + FKey), ListTitle = T("sp.title_" + FKey), Trade = T("sp.trade_" + FKey), RevNo = T("sp.revno_" + FKey),
            Date = T("sp.date"), Desc = T("sp.desc"), FirstDesc = T("sp.firstdesc"), By = T("sp.by"),
            ListTpl = T("pk.list"), FormPdf = T("pk.form"), OutPdf = T("sp.out_" + FKey),
            DoScale = _cScale.Checked, DoLegend = _cLegend.Checked, DoTitles = _cTitles.Checked, DoPackage = package && _cPack.Checked,
            Darken = Controls.OfType<GroupBox>().SelectMany(g => g.Controls.OfType<CheckBox>()).FirstOrDefault(c => Equals(c.Tag, "darken"))?.Checked ?? true,
            Tidy = _cTidy.Checked,
            Sheets = Rows()
        };
        _grid.EndEdit();
        var probs = SysPack.Check(_doc, opt, out var warns);
        // Problems stop the run outright. Warnings only need a Yes to go on.
        if (probs.Count > 0) { MessageBox.Show(this, "还不能开始，先处理这些：\n\n• " + string.Join("\n• ", probs), "系统报审", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        if (warns.Count > 0 && MessageBox.Show(this, "注意：\n\n• " + string.Join("\n• ", warns) + "\n\n继续吗？", "系统报审", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;

        // A failure here is ignored; SysPack.Run is left to deal with the missing folder.
        if (opt.DoPackage) { try { Directory.CreateDirectory(Path.GetDirectoryName(opt.OutPdf)!); } catch { } }

        _log.Clear();
        // The form is disabled so the user cannot start a second run or edit inputs while Run
        // executes inside the click handler.
        Cursor = Cursors.WaitCursor; Enabled = false;
        bool ok = false;
        string msg;
        try
        {
            using (_doc.Editor.StartUserInteraction(Handle))
                msg = SysPack.Run(_doc, opt, Say);
            // Success is judged only by the message prefix Run returns.
            ok = msg.StartsWith("系统报审完成");
        }
        catch (Exception ex) { msg = "出错：" + ex.Message + "\n（详细记录在 " + Plugin.LogFile + "）"; Plugin.Log(ex.ToString()); }
        finally { Cursor = Cursors.Default; Enabled = true; }
        Say(msg);
        try { _doc.Editor.Regen(); } catch { }
        // Rereading shows the revisions and numbers now written in the drawing.
        Fill(SysPack.ReadSheets(_doc));
        if (ok && _cSave.Checked)
        {
            // The save is queued as a command rather than run at once, which is why the log says
            // it happens after the window closes.
            try { _doc.SendStringToExecute("_.QSAVE ", true, false, false); Say("图纸会在关掉这个窗口后自动保存。"); } catch { }
        }
        if (!ok) { MessageBox.Show(this, msg, "系统报审", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // The open-or-folder choice appears only when a package was requested and the PDF exists.
        // Otherwise a plain completion message is shown.
        if (opt.DoPackage && File.Exists(opt.OutPdf))
        {
            var r = MessageBox.Show(this, msg + "\n\n" + opt.OutPdf + "\n\n「是」打开 PDF，「否」打开所在文件夹。", "系统报审 · 完成", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information);
            try
            {
                if (r == DialogResult.Yes) Process.Start(new ProcessStartInfo(opt.OutPdf) { UseShellExecute = true });
                else if (r == DialogResult.No) Process.Start("explorer.exe", "/select,\"" + opt.OutPdf + "\"");
            }
            catch { }
        }
        else MessageBox.Show(this, msg, "系统报审 · 完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// _st is the caller's dictionary; Go writes into it and saves it through Plugin.SaveSettings.
    /// _tb maps each settings key to its text box.
    /// </summary>
    Dictionary<string, string> _st; DataGridView _grid; TextBox _log; ToolTip _tt = new ToolTip();
    Dictionary<string, TextBox> _tb = new Dictionary<string, TextBox>(); CheckBox _cScale, _cLegend, _cTitles, _cPack, _cTidy, _cSave;
    Document _doc;
}
