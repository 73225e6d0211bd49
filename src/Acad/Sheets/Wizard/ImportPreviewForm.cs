/*
 * Shows a modal, checkable list of proposed field changes and reports which ones the user kept.
 * Each input tuple becomes one row, in input order, and every row starts ticked. After the dialog
 * closes with OK, the caller reads Selected to get the zero-based indices of rows still ticked.
 * Those indices map straight back to positions in the list it passed in. Snap saves an image of
 * the window.
 */
namespace Galrano.Acad.Sheets.Wizard;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

/// <summary>导入前预览：先知道会改什么。
/// 列出每一处改动，预填新值；可逐条取消；确认后才写。</summary>
public sealed class ImportPreviewForm : Form
{
    private readonly ListView _lv;
    /// <summary>
    /// Items are added in the same order as rows, so a ListView index equals the rows index;
    /// Selected depends on this. Newlines become spaces only in the displayed text, so multi-line
    /// values fit on one row.
    /// </summary>
    public ImportPreviewForm(IList<(string Where, string Field, string Old, string New)> rows)
    {
        Text = $"导入预览：{rows.Count} 处改动";
        Font = new Font("Microsoft YaHei UI", 9.5f); AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(780, 540); FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        Controls.Add(new Label { Text = "确认后会先把原文件（最近一次保存的版本）复制成「原名.THL备份-时间.dwg」，再写入勾选的改动：", Left = 12, Top = 10, Width = 756, Height = 24, ForeColor = Color.DimGray });
        _lv = new ListView { View = View.Details, Left = 12, Top = 40, Width = 756, Height = 440, FullRowSelect = true, CheckBoxes = true, GridLines = true };
        _lv.Columns.Add("位置", 230); _lv.Columns.Add("字段", 100); _lv.Columns.Add("旧", 200); _lv.Columns.Add("新", 200);
        foreach (var r in rows)
            _lv.Items.Add(new ListViewItem(new[] { r.Where, r.Field, r.Old.Replace("\n", " "), r.New.Replace("\n", " ") }) { Checked = true });
        Controls.Add(_lv);
        var all = new Button { Text = "全选 / 全不选", Left = 12, Top = 494, Width = 130, Height = 32 };
        // If any row is unticked, every row is ticked; otherwise every row is unticked. For
        // example, with 3 of 5 ticked, one click ticks all 5 and the next click clears them all.
        all.Click += (_, __) => { var any = _lv.Items.Cast<ListViewItem>().Any(i => !i.Checked); foreach (ListViewItem i in _lv.Items) i.Checked = any; };
        // Both buttons carry a DialogResult, so a click closes the modal dialog without any
        // handler. AcceptButton and CancelButton below also bind Enter and Escape to them.
        var go = new Button { Text = "写入勾选的改动", Left = 540, Top = 494, Width = 130, Height = 32, DialogResult = DialogResult.OK };
        var no = new Button { Text = "取消", Left = 678, Top = 494, Width = 90, Height = 32, DialogResult = DialogResult.Cancel };
        Controls.AddRange(new[] { all, go, no }); AcceptButton = go; CancelButton = no;
        WizardForm.FitDpi(this);
    }
    /// <summary>被勾上的行号（基于 0）。</summary>
    public List<int> Selected => _lv.Items.Cast<ListViewItem>().Where(i => i.Checked).Select(i => i.Index).ToList();

    /// <summary>
    /// DoEvents lets pending layout and paint messages run first. The bitmap covers the whole
    /// window, border included, and is disposed after the PNG is written.
    /// </summary>
    public void Snap(string path)
    {
        Application.DoEvents();
        using var bmp = new Bitmap(Width, Height);
        DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }
}
