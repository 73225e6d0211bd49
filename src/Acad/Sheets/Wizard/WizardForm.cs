/*
 * Runs a five-page wizard that gathers plotting choices and hands the actual drawing work to an
 * IWizardBackend. All pages are built once in the constructor and then shown or hidden by GoTo.
 * Next copies the current page's controls into shared state (_s, _zones, _plans), throws UserError
 * if a page is incomplete, and then advances. Entering page 1 loads zones once, and every entry to
 * page 3 rebuilds the sheet plans. Leaving page 3 runs generation synchronously on the UI thread,
 * with Application.DoEvents keeping the window responsive. Preferences are loaded at construction
 * and written back after each run and when the form closes.
 */
using System.Globalization;

namespace Galrano.Acad.Sheets.Wizard;

/// <summary>
/// 一键出图向导：准备图纸 → 分区 → 图框与方案 → 预览 → 生成。
/// 纯 WinForms，代码布局；Snap 可以把界面截成 PNG。
/// </summary>
public sealed partial class WizardForm : Form
{
    /// <summary>
    /// Every read or change to the drawing goes through this backend; the form itself only moves
    /// values between controls and the backend.
    /// </summary>
    private readonly IWizardBackend _b;
    /// <summary>
    /// The one settings object passed to Plan, GridZones, Prepare and Generate; ReadScheme
    /// refreshes it from the controls before those calls, but Slim and Tidy are set only in Next on
    /// page 0.
    /// </summary>
    private readonly WizardSettings _s = new();
    /// <summary>
    /// Preference dictionary owned by the backend; keys carry a "w." prefix, and SavePrefs updates
    /// it in place before handing it back.
    /// </summary>
    private readonly Dictionary<string, string> _prefs;

    /// <summary>
    /// Row i of _zg shows _zones[i]; deleting rows and ReadZones both rely on the two staying in
    /// the same order.
    /// </summary>
    private List<ZoneInfo> _zones = new();
    /// <summary>
    /// Row i of the preview grid shows _plans[i]; ReadPreview copies edits back by that index.
    /// </summary>
    private List<SheetPlan> _plans = new();
    /// <summary>
    /// Drawing extents as minX, minY, maxX, maxY; the unit square default gives Thumb a non-empty
    /// box before SetZones fetches real extents.
    /// </summary>
    private double[] _ext = { 0, 0, 1, 1 };
    private int _page;
    /// <summary>
    /// _running blocks closing and page changes during generation; _cancel is returned by the
    /// cancel callback that Generate polls.
    /// </summary>
    private bool _cancel, _running;
    /// <summary>
    /// Set after the first successful Prepare, so a second run in the same wizard does not slim or
    /// tidy the drawing again.
    /// </summary>
    private bool _prepared;          // 瘦身 / 美化 / 图框学习 是否已经在当前模型上做过（防止重复执行）

    private static readonly string[] StepNames = { "① 准备图纸", "② 分区", "③ 图框与方案", "④ 预览", "⑤ 生成" };
    private readonly Panel[] _pages = new Panel[5];
    private readonly Label[] _steps = new Label[5];
    private readonly Button _back = new() { Text = "上一步", Width = 100, Height = 34 },
        _next = new() { Text = "下一步", Width = 120, Height = 34 },
        _close = new() { Text = "关闭", Width = 90, Height = 34 },
        _settings = new() { Text = "设置…", Width = 90, Height = 34 },
        _list = new() { Text = "图纸列表…", Width = 100, Height = 34, Visible = false };
    private readonly Label _hint = new() { AutoSize = false, Height = 34, ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft };

    // 准备图纸页
    private readonly CheckBox _ckSlim = new() { AutoSize = true, Text = "先瘦身：去掉导入的 CAD 底图、连短线、删碎图形、井只留三圈、合并相同块" };
    private readonly CheckBox _ckTidy = new() { AutoSize = true, Text = "出图美化：补缺字体、虚线按纸面长度、删重复线、浅色加深、底图淡显（规则在「设置 → 美化」）" };
    private readonly Label _docInfo = new() { AutoSize = false, Width = 900, Height = 70 };
    // 分区页
    private readonly DataGridView _zg = Grid();
    private readonly Label _zoneHint = new() { AutoSize = false, Width = 920, Height = 46, ForeColor = Color.FromArgb(160, 90, 0) };
    // 方案页
    private readonly ComboBox _cbTpl = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
    private readonly ComboBox _cbPaper = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 70 };
    private readonly Label _tplInfo = new() { AutoSize = false, Width = 600, Height = 40, ForeColor = Color.DimGray };
    private readonly RadioButton _rEach = new() { AutoSize = true, Text = "每张自动选比例（太空的长条楼栋自动拆成 2~3 张）" };
    private readonly RadioButton _rUni = new() { AutoSize = true, Text = "全套统一比例（自动取能放下最大那块的）" };
    private readonly RadioButton _rFix = new() { AutoSize = true, Text = "全套指定比例 1:" };
    private readonly ComboBox _cbFix = new() { Width = 80 };
    private readonly NumericUpDown _nFill = new() { Minimum = 0, Maximum = 95, Increment = 5, Width = 60 };
    private readonly CheckBox _ckLegend = new() { AutoSize = true, Text = "图例（只列本张图用到的图层）" },
        _ckIndex = new() { AutoSize = true, Text = "分区索引图" },
        _ckMatch = new() { AutoSize = true, Text = "接图标记" },
        _ckToc = new() { AutoSize = true, Text = "图纸目录" },
        _ckPdf = new() { AutoSize = true, Text = "合成一个 PDF" };
    private readonly TextBox _tbPrefix = new() { Width = 220 };
    private readonly NumericUpDown _nDigits = new() { Minimum = 1, Maximum = 5, Width = 50 }, _nStart = new() { Minimum = 0, Maximum = 9999, Width = 70 };
    private readonly TextBox _tbBase = new() { Width = 220 };
    private readonly Label _numPreview = new() { AutoSize = true, ForeColor = Color.DarkGreen };
    // 预览页
    private readonly DataGridView _pg = Grid();
    private readonly Label _sum = new() { AutoSize = false, Width = 740, Height = 24, AutoEllipsis = true };
    // 生成页
    private readonly ProgressBar _bar = new() { Width = 920, Height = 22 };
    private readonly TextBox _log = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 920, Height = 340, BackColor = Color.White };
    private readonly Button _openPdf = new() { Text = "打开 PDF", Width = 110, Height = 32, Visible = false }, _openDir = new() { Text = "打开文件夹", Width = 110, Height = 32, Visible = false };
    private string? _resultPdf, _resultDwg;
    /// <summary>
    /// Set through the OpenList property, which also shows or hides the sheet-list button.
    /// </summary>
    private Action<IWin32Window>? _openList;

    /// <summary>
    /// Shared grid factory for the zone and preview tables; EditOnEnter lets one click start
    /// editing a name, number or title cell. Mono begins that edit as the first row is added,
    /// before its values are set, so the editor holds an empty name (or an unticked box) that
    /// leaving the cell would commit. After each fill RefreshEdit reloads the editor from the
    /// cell; the preview's first cell is a tick box, which has no editor to reload (Mono's
    /// RefreshEdit throws), so its edit is cancelled instead. On .NET no edit has begun there and
    /// neither call changes anything.
    /// </summary>
    private static DataGridView Grid() => new()
    {
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false,
        BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
        ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
        EditMode = DataGridViewEditMode.EditOnEnter,
    };

    /// <summary>
    /// Order matters: panels are added to the form before the Build methods run, so their labels
    /// can find the form font; LoadPrefs fills the built controls; FitDpi scales everything
    /// afterwards; GoTo(0) comes last.
    /// </summary>
    public WizardForm(IWizardBackend backend)
    {
        _b = backend;
        _prefs = _b.LoadPrefs();
        Text = "eldaria · 一键出图 — " + _b.DocName;
        Font = new Font("Microsoft YaHei UI", 9.5f);
        // Turned off because all coordinates here are 96-DPI pixels and FitDpi scales them once.
        AutoScaleMode = AutoScaleMode.None;
        ClientSize = new Size(980, 680);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;

        var head = new Panel { Left = 0, Top = 0, Width = 980, Height = 54, BackColor = Color.FromArgb(246, 247, 250) };
        for (int i = 0; i < 5; i++)
        {
            _steps[i] = new Label { Text = StepNames[i], Left = 20 + i * 190, Top = 14, Width = 180, Height = 26, TextAlign = ContentAlignment.MiddleCenter };
            head.Controls.Add(_steps[i]);
        }
        Controls.Add(head);

        for (int i = 0; i < 5; i++)
        {
            _pages[i] = new Panel { Left = 20, Top = 66, Width = 940, Height = 540, Visible = false };
            Controls.Add(_pages[i]);
        }
        BuildPrepare(_pages[0]);
        BuildZones(_pages[1]);
        BuildScheme(_pages[2]);
        BuildPreview(_pages[3]);
        BuildRun(_pages[4]);

        _settings.Left = 20; _settings.Top = 626;
        _list.Left = 116; _list.Top = 626;
        _hint.Left = 226; _hint.Top = 626; _hint.Width = 330;
        _back.Left = 560; _back.Top = 626;
        _next.Left = 670; _next.Top = 626;
        _close.Left = 800; _close.Top = 626;
        Controls.AddRange(new Control[] { _settings, _list, _hint, _back, _next, _close });

        _list.Click += (_, __) => Safe(() => _openList?.Invoke(this));

        _back.Click += (_, __) => Safe(() => GoTo(_page - 1));
        _next.Click += (_, __) => Safe(Next);
        // While generating, this button acts as Cancel: it only raises the flag, and generation
        // stops the next time it polls.
        _close.Click += (_, __) => { if (_running) _cancel = true; else Close(); };
        _settings.Click += (_, __) => Safe(() =>
        {
            using var f = new SettingsForm(_b, _s.Template);
            f.ShowDialog(this);
        });

        // Pressing Enter triggers Next on every page.
        AcceptButton = _next;
        FormClosing += (_, e) =>
        {
            // Closing during a run is refused and turned into a cancel request; otherwise the
            // current choices are saved.
            if (_running) { e.Cancel = true; _cancel = true; return; }
            SavePrefs();
        };

        LoadPrefs();
        FitDpi(this);
        GoTo(0);
    }

    /// <summary>按系统 DPI 放大控件里的像素尺寸（包括表格的列宽和行高）。</summary>
    internal static void FitDpi(Form f)
    {
        // At 144 DPI k = 1.5, and a 260 px column becomes 390 px; below about 1.01 nothing is
        // changed. Mono's Windows Forms has no DeviceDpi (calling it throws MissingMethodException),
        // so it is read by name and taken as 96 where it is missing.
        float k = (f.GetType().GetProperty("DeviceDpi")?.GetValue(f) as int? ?? 96) / 96f;
        if (k < 1.01f) return;
        // Scale resizes the controls; Walk then multiplies every grid's column widths and
        // row-template height by the same factor.
        f.Scale(new SizeF(k, k));
        void Walk(Control c)
        {
            if (c is DataGridView g)
            {
                foreach (DataGridViewColumn col in g.Columns) col.Width = (int)(col.Width * k);
                g.RowTemplate.Height = (int)(g.RowTemplate.Height * k);
            }
            foreach (Control x in c.Controls) Walk(x);
        }
        Walk(f);
    }

    /// <summary>
    /// Wraps every event handler: a UserError appears as a plain notice, and any other exception as
    /// a warning that shows the settings folder path. Nothing is rethrown, so a failed step leaves
    /// the wizard on the same page.
    /// </summary>
    void Safe(Action a)
    {
        try { a(); }
        catch (UserError e) { MessageBox.Show(this, e.Message, "一键出图", MessageBoxButtons.OK, MessageBoxIcon.Information); }
        catch (Exception e)
        {
            MessageBox.Show(this, "出了点问题，没有完成这一步：\n" + e.Message +
                "\n\n图纸没有被改坏（出图都在另存的「_出图」文件里进行）。可以再试一次；还不行请把日志发给我们：\n" + _b.SettingsFolder,
                "一键出图", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ---------------- 页面 ----------------
    public void GoTo(int i)
    {
        // Out-of-range indexes are ignored, so Back on page 0 and Next past page 4 do nothing
        // here.
        if (i < 0 || i > 4) return;
        _page = i;
        for (int k = 0; k < 5; k++)
        {
            _pages[k].Visible = k == i;
            _steps[k].BackColor = k == i ? Color.FromArgb(37, 99, 235) : Color.Transparent;
            _steps[k].ForeColor = k == i ? Color.White : k < i ? Color.FromArgb(37, 99, 235) : Color.Gray;
            _steps[k].Font = new Font(Font, k == i ? FontStyle.Bold : FontStyle.Regular);
        }
        // Back is disabled on the result page, but Run's finally re-enables it when a run ends.
        _back.Enabled = i > 0 && i < 4;
        _next.Text = i == 4 ? "完成" : i == 3 ? "生成" : "下一步";
        // Next is disabled only when page 4 is entered while a run is still in progress.
        _next.Enabled = !(i == 4 && _running);
        _hint.Text = new[]
        {
            "原图不会被改：处理和出图都在另存的「_出图.dwg」里。",
            "每个分区出一张（或几张）图。名称可以直接改。",
            "上次的选择已经记住了，不用每次都选。",
            "可以改图名、比例，勾掉不要的图。",
            "",
        }[i];

        // Zones are read from the layer only on the first visit while the list is empty, so names
        // edited earlier survive going back and forth.
        if (i == 1 && _zones.Count == 0) Safe(() => SetZones(_b.ZonesFromLayer(), true));  // 第一次进去先读图层
        // Every entry to the preview recomputes the plans, so edits made in an earlier preview are
        // replaced.
        if (i == 3) Safe(Replan);
    }

    /// <summary>
    /// Each case copies the page into state, throws UserError when something required is missing
    /// (Safe shows it and the page stays), and then moves on.
    /// </summary>
    void Next()
    {
        switch (_page)
        {
            case 0:  // 准备图纸：这里只记下选择，瘦身 / 美化在生成时做
                _s.Slim = _ckSlim.Checked; _s.Tidy = _ckTidy.Checked;
                GoTo(1); break;
            case 1:
                // Read before the count check so blank names already hold their default values.
                ReadZones();
                if (_zones.Count == 0) throw new UserError("还没有分区。点上面三个按钮之一：在图上框选、按网格自动分块，或整张图出一张。");
                GoTo(2); break;
            case 2:
                ReadScheme();
                if (string.IsNullOrEmpty(_s.Template)) throw new UserError("还没有图框。点「学习新图框…」选一个图框 DWG（比如设计院给的图框），插件会自动认出图名、图号等格子。");
                GoTo(3); break;
            case 3:
                ReadPreview();
                if (!_plans.Any(p => p.On)) throw new UserError("一张图都没勾选。");
                // GoTo(4) comes first so the progress page is visible while Run blocks inside this
                // click handler.
                GoTo(4); Run(); break;
            case 4:
                Close(); break;
        }
    }

    // ---------------- 第 0 页：出图前准备 ----------------
    static Label L(Control parent, string text, int x, int y, bool bold = false, Color? color = null)
    {
        var l = new Label { Text = text, Left = x, Top = y, AutoSize = true };
        l.ForeColor = color ?? SystemColors.ControlText;
        if (bold) l.Font = new Font(parent.FindForm()?.Font ?? SystemFonts.DefaultFont, FontStyle.Bold);
        parent.Controls.Add(l);
        return l;
    }
    static Button B(Control parent, string text, int x, int y, int w, EventHandler h)
    {
        var b = new Button { Text = text, Left = x, Top = y, Width = w, Height = 32 };
        b.Click += h;
        parent.Controls.Add(b);
        return b;
    }

    /// <summary>
    /// Only collects the two prepare options; the slimming and tidying run later, inside Run.
    /// </summary>
    void BuildPrepare(Panel p)
    {
        L(p, "这张图", 0, 0, true);
        _docInfo.Left = 0; _docInfo.Top = 26; p.Controls.Add(_docInfo);

        L(p, "出图前先处理一下（推荐都勾上）", 0, 110, true);
        _ckSlim.Left = 10; _ckSlim.Top = 140; p.Controls.Add(_ckSlim);
        _ckTidy.Left = 10; _ckTidy.Top = 172; p.Controls.Add(_ckTidy);

        L(p, "两样都只在另存的「原名_出图.dwg」里做，原图不动。已经处理过的图再跑一遍也没关系（不会重复处理出问题）。", 30, 212, false, Color.DimGray);
        L(p, "处理完接着在同一个文件里出图。下一步选分区。", 30, 240, false, Color.DimGray);
    }

    // ---------------- 第 1 页：分区 ----------------
    void BuildZones(Panel p)
    {
        L(p, "分区（每块出一张图；太长的楼栋在预览里会自动拆成几张）", 0, 0, true);
        // Reading the layer replaces the whole zone list.
        B(p, "读图层「GALRANO-分区」", 0, 30, 170, (_, __) => Safe(() => SetZones(_b.ZonesFromLayer(), true)));
        B(p, "到图上框选…", 180, 30, 130, (_, __) => Safe(() =>
        {
            var zs = _b.PickZones(this);
            // Picked zones are appended after the names typed in the grid are read back; an empty
            // result, such as a cancelled pick, leaves the list unchanged.
            if (zs.Count > 0) { ReadZones(); SetZones(_zones.Concat(zs).ToList(), false); }
        }));
        // ReadScheme runs first so GridZones sees the paper and scale currently chosen on page 2.
        B(p, "按网格自动分块", 320, 30, 140, (_, __) => Safe(() => { ReadScheme(); SetZones(_b.GridZones(_s), false); }));
        B(p, "整张图一张", 470, 30, 110, (_, __) => Safe(() => SetZones(_b.WholeDrawing(), false)));
        B(p, "删除选中", 590, 30, 100, (_, __) =>
        {
            // Each selected row is removed from both _zones and the grid at the same index, and
            // ReadZones then resynchronises the names.
            foreach (DataGridViewRow r in _zg.SelectedRows)
            {
                if (r.Index >= 0 && r.Index < _zones.Count) _zones.RemoveAt(r.Index);
                _zg.Rows.Remove(r);
            }
            ReadZones();
        });

        _zoneHint.Left = 0; _zoneHint.Top = 70; p.Controls.Add(_zoneHint);
        _zg.Left = 0; _zg.Top = 120; _zg.Width = 600; _zg.Height = 410;
        _zg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "分区名称（可改）", Width = 260 });
        _zg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "来源", Width = 100, ReadOnly = true });
        _zg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "范围（m）", Width = 220, ReadOnly = true });
        p.Controls.Add(_zg);

        var pic = new PictureBox { Left = 615, Top = 120, Width = 320, Height = 410, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White };
        p.Controls.Add(pic);
        // The preview is redrawn when the selection moves and again whenever the page becomes
        // visible.
        // The replaced picture is disposed each time.
        _zg.SelectionChanged += (_, __) => { pic.Image?.Dispose(); pic.Image = Thumb(pic.Width, pic.Height, _zg.CurrentRow?.Index ?? -1, _zones); };
        p.VisibleChanged += (_, __) => { if (p.Visible) { pic.Image?.Dispose(); pic.Image = Thumb(pic.Width, pic.Height, _zg.CurrentRow?.Index ?? -1, _zones); } };
    }
    /// <summary>
    /// Replaces the zone list and rebuilds the grid. The size column divides by 1000, so a 120000 ×
    /// 45000 zone shows as "120 × 45". Drawing extents are fetched again on every call.
    /// </summary>
    void SetZones(List<ZoneInfo> zs, bool fromLayer)
    {
        _zones = zs; _zg.Rows.Clear();
        foreach (var z in zs) _zg.Rows.Add(z.Name, z.Source, $"{(z.X1 - z.X0) / 1000d:0} × {(z.Y1 - z.Y0) / 1000d:0}");
        _zg.RefreshEdit();   // Mono: see Grid()
        _zoneHint.Text = zs.Count > 0
            ? (fromLayer ? $"从图层「GALRANO-分区」读到 {zs.Count} 块。名称在 CAD 里改（多段线里面的文字），或直接在下面表格里改。" : $"{zs.Count} 块。")
            : "图里还没有分区。三选一：① 点「到图上框选」，一框一块、输名称（会存到 GALRANO-分区 图层，下次直接用）；② 在 CAD 里用多段线在图层 GALRANO-分区 上画出楼栋范围、里面写名称，再点「读图层」；③ 点「按网格自动分块」。";
        _ext = _b.Extents();
    }
    /// <summary>
    /// Copies edited names back into the zones. A blank name becomes the default prefix plus the
    /// 1-based row number, and the list is cut to the shorter of the grid and _zones.
    /// </summary>
    void ReadZones()
    {
        var list = new List<ZoneInfo>();
        for (int i = 0; i < _zg.Rows.Count && i < _zones.Count; i++)
        {
            string? n = Convert.ToString(_zg.Rows[i].Cells[0].Value)?.Trim();
            _zones[i].Name = string.IsNullOrEmpty(n) ? "分区" + (i + 1) : n;
            list.Add(_zones[i]);
        }
        _zones = list;
    }

    /// <summary>把全图和各分区画成缩略图：图纸坐标 → 图片坐标（等比缩放、居中）。
    /// 可以额外高亮某块范围（拆分预览用）。</summary>
    Image Thumb(int w, int h, int cur, List<ZoneInfo> zones, List<double[]>? highlight = null)
    {
        var bmp = new Bitmap(w, h);
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var ext = _ext ?? new[] { 0d, 0d, 1, 1 };
        // The box is widened to include every zone, so zones outside the drawing extents still fit
        // in the image.
        if (zones.Count > 0) ext = new[] { Math.Min(ext[0], zones.Min(z => z.X0)), Math.Min(ext[1], zones.Min(z => z.Y0)),
                                           Math.Max(ext[2], zones.Max(z => z.X1)), Math.Max(ext[3], zones.Max(z => z.Y1)) };
        // Example: w=320, h=410 and extents 100000×50000 give sc = min(304/100000, 394/50000) =
        // 0.00304; the 1e-9 floor prevents division by zero on a degenerate box.
        double sc = Math.Min((w - 16) / Math.Max(1e-9, ext[2] - ext[0]), (h - 16) / Math.Max(1e-9, ext[3] - ext[1]));
        // Continuing the example, the drawn height is 152 px, so oy = 8 + (394 − 152)/2 = 129
        // centres it vertically.
        double ox = 8 + (w - 16 - (ext[2] - ext[0]) * sc) / 2, oy = 8 + (h - 16 - (ext[3] - ext[1]) * sc) / 2;
        // Y is flipped because drawing Y grows upward while image Y grows downward.
        PointF P(double[] q) => new((float)(ox + (q[0] - ext[0]) * sc), (float)(h - oy - (q[1] - ext[1]) * sc));

        using (var gray = new Pen(Color.Gainsboro) { Width = 1 })
            g.DrawRectangle(gray, (float)ox, (float)(h - oy - (ext[3] - ext[1]) * sc), (float)((ext[2] - ext[0]) * sc), (float)((ext[3] - ext[1]) * sc));
        using var f = new Font("Microsoft YaHei UI", 7.5f);
        for (int i = 0; i < zones.Count; i++)
        {
            var pts = zones[i].Poly.Select(P).ToArray();
            // Outlines with fewer than three points cannot be filled or drawn as polygons, so they
            // are skipped.
            if (pts.Length < 3) continue;
            if (i == cur) using (var fill = new SolidBrush(Color.FromArgb(110, 220, 38, 38))) g.FillPolygon(fill, pts);
            using (var pen = new Pen(i == cur ? Color.FromArgb(220, 38, 38) : Color.FromArgb(120, 120, 120), i == cur ? 2 : 1))
                g.DrawPolygon(pen, pts);
            var c = new PointF(pts.Average(q => q.X), pts.Average(q => q.Y));
            // 文字宽度超过分区本身就不硬塞了
            var sz = g.MeasureString(zones[i].Name, f); float dw = pts.Max(q => q.X) - pts.Min(q => q.X);
            // A label is drawn only when it is narrower than 1.1 times the zone's on-screen width,
            // but the selected zone's label is always drawn.
            if (sz.Width < dw * 1.1 || i == cur) g.DrawString(zones[i].Name, f, i == cur ? Brushes.DarkRed : Brushes.DimGray, c.X - sz.Width / 2, c.Y - sz.Height / 2);
        }
        // The optional outline, such as one plan's part of a split zone, is drawn last so it sits
        // on top of all zones.
        if (highlight != null && highlight.Count >= 3)
        {
            var pts = highlight.Select(P).ToArray();
            using (var hl = new SolidBrush(Color.FromArgb(130, 220, 38, 38))) g.FillPolygon(hl, pts);
            using var hp = new Pen(Color.FromArgb(220, 38, 38), 2); g.DrawPolygon(hp, pts);
        }
        return bmp;
    }

    // ---------------- 第 2 页：图框与方案 ----------------
    void BuildScheme(Panel p)
    {
        int y = 0;
        L(p, "图框", 0, y + 4, true);
        _cbTpl.Left = 60; _cbTpl.Top = y; p.Controls.Add(_cbTpl);
        L(p, "图幅", 375, y + 4);
        _cbPaper.Left = 415; _cbPaper.Top = y; _cbPaper.Items.AddRange(new object[] { "A0", "A1", "A2", "A3" }); p.Controls.Add(_cbPaper);
        B(p, "学习新图框…", 500, y - 2, 120, (_, __) => Safe(LearnFrame));
        _tplInfo.Left = 60; _tplInfo.Top = y + 32; p.Controls.Add(_tplInfo);
        // Each template selection asks the backend for a one-line description of that template.
        _cbTpl.SelectedIndexChanged += (_, __) => _tplInfo.Text = _cbTpl.SelectedItem is string n ? _b.TemplateInfo(n) : "";
        y += 84;

        L(p, "比例", 0, y, true);
        _rEach.Left = 60; _rEach.Top = y - 2;
        _rUni.Left = 60; _rUni.Top = y + 26;
        _rFix.Left = 60; _rFix.Top = y + 54;
        _cbFix.Left = 200; _cbFix.Top = y + 52;
        // _cbFix keeps the default editable style, so a typed value is also accepted and parsed in
        // ReadScheme.
        foreach (int s in new[] { 100, 150, 200, 250, 300, 400, 500, 600, 750, 800, 1000, 1500, 2000 }) _cbFix.Items.Add(s.ToString());
        p.Controls.AddRange(new Control[] { _rEach, _rUni, _rFix, _cbFix });
        L(p, "主图占图框可用区不到", 470, y);
        _nFill.Left = 615; _nFill.Top = y - 3; p.Controls.Add(_nFill);
        L(p, "% 就拆成几张", 680, y);
        y += 96;

        L(p, "图上加", 0, y, true);
        _ckLegend.Left = 60; _ckLegend.Top = y - 2;
        _ckIndex.Left = 300; _ckIndex.Top = y - 2;
        _ckMatch.Left = 420; _ckMatch.Top = y - 2;
        _ckToc.Left = 540; _ckToc.Top = y - 2;
        _ckPdf.Left = 650; _ckPdf.Top = y - 2;
        p.Controls.AddRange(new Control[] { _ckLegend, _ckIndex, _ckMatch, _ckToc, _ckPdf });
        y += 50;

        L(p, "图名", 0, y + 3, true);
        L(p, "分区名 +", 60, y + 3);
        _tbBase.Left = 125; _tbBase.Top = y; p.Controls.Add(_tbBase);
        y += 40;
        L(p, "图号", 0, y + 3, true);
        L(p, "前缀", 60, y + 3);
        _tbPrefix.Left = 100; _tbPrefix.Top = y; p.Controls.Add(_tbPrefix);
        L(p, "位数", 335, y + 3);
        _nDigits.Left = 370; _nDigits.Top = y; p.Controls.Add(_nDigits);
        L(p, "起始", 435, y + 3);
        _nStart.Left = 470; _nStart.Top = y; p.Controls.Add(_nStart);
        _numPreview.Left = 560; _numPreview.Top = y + 3; p.Controls.Add(_numPreview);
        // Any change to the numbering controls re-reads the whole scheme and shows the first two
        // numbers as an example.
        EventHandler upd = (_, __) => { ReadScheme(); _numPreview.Text = "例：" + _s.Number(0) + "、" + _s.Number(1) + " …"; };
        _tbPrefix.TextChanged += upd; _nDigits.ValueChanged += upd; _nStart.ValueChanged += upd;
        L(p, "图号规则参考：报审图号一般是「项目-专业-图类-序号」，例如 XM-JPS-PM-001。前缀写到序号前一位为止。", 60, y + 36, false, Color.DimGray);
        L(p, "这一页的选择会记住，下次打开就是这些。图例中文名、美化规则、方案导入导出在左下角「设置…」。", 0, 500, false, Color.DimGray);
    }

    /// <summary>
    /// The file name is the proposed template id, but the backend's returned id is the one selected
    /// afterwards. Exceptions reach Safe, and the finally block always restores the cursor.
    /// </summary>
    void LearnFrame()
    {
        using var d = new OpenFileDialog { Filter = "图框 DWG|*.dwg", Title = "选择图框 DWG（只读取，不改原文件）" };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        string id = Path.GetFileNameWithoutExtension(d.FileName);
        var msgs = new List<string>();
        Cursor = Cursors.WaitCursor;
        try { id = _b.LearnTemplate(d.FileName, id, msgs.Add); }
        finally { Cursor = Cursors.Default; }
        FillTemplates(id);
        MessageBox.Show(this, "图框学好了：\n" + string.Join("\n", msgs.Take(6)), "学习图框");
    }

    /// <summary>
    /// Reloads the template list and selects the requested id, or the first item if that id is
    /// absent; with no templates nothing is selected, and page 2 then refuses to continue.
    /// </summary>
    void FillTemplates(string select)
    {
        _cbTpl.Items.Clear();
        foreach (string t in _b.Templates()) _cbTpl.Items.Add(t);
        string? want = _cbTpl.Items.Cast<string>().FirstOrDefault(t => t == select) ?? _cbTpl.Items.Cast<string>().FirstOrDefault();
        if (want != null) _cbTpl.SelectedItem = want;
    }

    /// <summary>
    /// Fills the settings with defaults for unset controls: paper A1, scale mode "each" when no
    /// radio button is checked, and fixed scale 500 unless the text, with any "1:" removed, is a
    /// positive integer.
    /// </summary>
    void ReadScheme()
    {
        _s.Template = _cbTpl.SelectedItem as string ?? "";
        _s.Paper = _cbPaper.SelectedItem as string ?? "A1";
        _s.ScaleMode = _rFix.Checked ? "fixed" : (_rUni.Checked ? "uniform" : "each");
        _s.FixedScale = int.TryParse(_cbFix.Text.Replace("1:", ""), out var fs) && fs > 0 ? fs : 500;
        // A value of 70 becomes 0.7; 0 turns splitting off.
        _s.MinFill = (double)_nFill.Value / 100;
        _s.Split = _nFill.Value > 0;
        _s.Legend = _ckLegend.Checked; _s.Index = _ckIndex.Checked; _s.Match = _ckMatch.Checked;
        _s.Toc = _ckToc.Checked; _s.Pdf = _ckPdf.Checked;
        _s.NumPrefix = _tbPrefix.Text;
        _s.NumDigits = (int)_nDigits.Value;
        _s.NumStart = (int)_nStart.Value;
        _s.BaseTitle = _tbBase.Text.Trim();
    }

    // ---------------- 第 3 页：预览（拆成几张图、图号、图名可改） ----------------
    void Replan()
    {
        ReadScheme();
        var msgs = new List<string>();
        _plans = _b.Plan(_zones, _s, msgs.Add);
        for (int i = 0; i < _plans.Count; i++)
        {
            _plans[i].Number = _s.Number(i);
            _plans[i].Title = _s.Title(_plans[i].Zone);
        }
        _pg.Rows.Clear();
        // Relies on column 4 being a combo column bound to a List<string>; any plan scale not in
        // that list is added so the cell value stays valid.
        var scales = (List<string>)((DataGridViewComboBoxColumn)_pg.Columns[4]).DataSource!;
        foreach (var pl in _plans)
        {
            string sc = pl.Scale.ToString(CultureInfo.InvariantCulture);
            if (!scales.Contains(sc)) scales.Add(sc);
            // A plan split from a zone is labelled with its source; otherwise it gets a low-fill
            // warning when its fill is below MinFill.
            string note = pl.SplitOf.Length > 0 ? "由「" + pl.SplitOf + "」拆出" : (pl.Fill < _s.MinFill ? "图偏小，可改小比例数" : "");
            _pg.Rows.Add(pl.On, Thumb(_pg.Columns[1].Width - 4, _pg.RowTemplate.Height - 4, -1, _zones, pl.Poly),
                pl.Number, pl.Title, sc, pl.Fill.ToString("P0"), note);
        }
        _pg.CancelEdit();   // Mono: see Grid()
        // At most three backend messages are appended to the summary line.
        _sum.Text = $"共 {_plans.Count} 张，图框「{_s.Template}」{_s.Paper}。" +
            (msgs.Count > 0 ? "  " + string.Join("；", msgs.Take(3)) : "");
    }

    /// <summary>
    /// EndEdit commits a cell still being edited; a scale cell that is not a positive integer
    /// leaves the plan's scale unchanged.
    /// </summary>
    void ReadPreview()
    {
        _pg.EndEdit();
        for (int i = 0; i < _plans.Count && i < _pg.Rows.Count; i++)
        {
            var r = _pg.Rows[i];
            _plans[i].On = Equals(r.Cells[0].Value, true);
            _plans[i].Number = Convert.ToString(r.Cells[2].Value) ?? "";
            _plans[i].Title = Convert.ToString(r.Cells[3].Value) ?? "";
            if (int.TryParse(Convert.ToString(r.Cells[4].Value), out var sc) && sc > 0) _plans[i].Scale = sc;
        }
    }

    void BuildRun(Panel p)
    {
        _bar.Left = 0; _bar.Top = 0; p.Controls.Add(_bar);
        _log.Left = 0; _log.Top = 34; p.Controls.Add(_log);
        _openPdf.Left = 0; _openPdf.Top = 386; _openDir.Left = 120; _openDir.Top = 386;
        _openPdf.Click += (_, __) => { if (_resultPdf != null) _b.Open(_resultPdf); };
        // Opens the PDF's folder when there is one, otherwise the DWG's folder.
        _openDir.Click += (_, __) => { var file = _resultPdf ?? _resultDwg; if (file != null) _b.Open(Path.GetDirectoryName(file)); };
        p.Controls.Add(_openPdf); p.Controls.Add(_openDir);
        L(p, "生成中可以点「取消」：已经建好的图纸保留，下次再点会更新而不是重复新建。", 0, 430, false, Color.DimGray);
    }

    /// <summary>
    /// DoEvents after each line repaints the log and processes clicks such as Cancel while the
    /// synchronous run continues.
    /// </summary>
    void Log(string s) { _log.AppendText(s.Replace("\n", Environment.NewLine) + Environment.NewLine); Application.DoEvents(); }

    void Run()
    {
        // Locks navigation and turns the close button into Cancel for the length of the run.
        _running = true; _cancel = false; _close.Text = "取消"; _next.Enabled = false; _back.Enabled = false; _settings.Enabled = false;
        _log.Clear(); _openPdf.Visible = _openDir.Visible = false; _resultPdf = _resultDwg = null;
        try
        {
            // Prepare runs only when a cleanup option is on and has not already succeeded in this
            // wizard session.
            if ((_s.Slim || _s.Tidy) && !_prepared)
            {
                _bar.Style = ProgressBarStyle.Marquee;
                Log("准备图纸（瘦身 / 美化）…");
                Log(_b.Prepare(_s, (i, m) => Log("  " + m)));
                _prepared = true;
            }
            _bar.Style = ProgressBarStyle.Continuous;
            // One step per enabled sheet plus two; five enabled sheets give a maximum of 7, and
            // backend progress values are clamped to it.
            _bar.Maximum = Math.Max(1, _plans.Count(p => p.On) + 2);
            _bar.Value = 0;
            // The cancel callback pumps pending messages before returning the flag, so a Cancel
            // click made during generation can be seen.
            string done = _b.Generate(_plans, _zones, _s, (i, m) => { _bar.Value = Math.Min(_bar.Maximum, i); Log(m); }, () => { Application.DoEvents(); return _cancel; });
            _bar.Value = _bar.Maximum;
            Log(done);
            // 抓结果路径
            foreach (var line in done.Split('\n'))
            {
                if (line.Contains(".pdf")) _resultPdf = ExtractPath(line, ".pdf");
                if (line.Contains(".dwg")) _resultDwg = ExtractPath(line, ".dwg");
            }
            _openPdf.Visible = _resultPdf != null;
            _openDir.Visible = _resultPdf != null || _resultDwg != null;
        }
        catch (UserError e) { Log("没有完成：" + e.Message); }
        catch (Exception e)
        {
            Log("出了点问题，没有完成：" + e.Message + Environment.NewLine + "原图没有被改（出图在「_出图.dwg」里进行）。再点一次「生成」可以接着做。");
        }
        finally
        {
            // Always restores the buttons and saves preferences, whether the run succeeded, was
            // cancelled or failed.
            _running = false; _close.Text = "关闭"; _next.Enabled = true; _settings.Enabled = true; _back.Enabled = true;
            SavePrefs();
        }
    }

    /// <summary>
    /// Takes the path ending at the first match of ext, starting one character before the last
    /// ASCII colon that precedes it. For "saved D:\out\a.pdf" it returns "D:\out\a.pdf"; with no
    /// colon, or a colon at position 0, it returns null.
    /// </summary>
    static string? ExtractPath(string line, string ext)
    {
        int i = line.IndexOf(ext, StringComparison.OrdinalIgnoreCase);
        int s = line.LastIndexOf(':', i) - 1;  // 从驱动器冒号退到盘符
        if (s < 0) return null;
        return line.Substring(s, i + ext.Length - s).Trim();
    }

    // ---------------- 记住选择 ----------------
    void LoadPrefs()
    {
        string P(string k, string d) => _prefs.TryGetValue("w." + k, out var v) && v.Length > 0 ? v : d;
        bool PB(string k, bool d) => _prefs.TryGetValue("w." + k, out var v) ? v == "1" : d;
        _docInfo.Text = _b.DocName + "　" + _b.FileMB.ToString("0.0") + " MB" + (_b.HasCadUnderlay ? "　·　里面带着导入的 CAD 底图（建议瘦身）" : "") + "\n" + _b.DocPath;
        // Slimming defaults to on for files over 20 MB or drawings that carry an imported CAD
        // underlay.
        _ckSlim.Checked = PB("slim", _b.FileMB > 20 || _b.HasCadUnderlay);
        _ckTidy.Checked = PB("tidy", true);
        // Uses the saved template, then the "tplFallback" key, then the first template available.
        FillTemplates(P("tpl", P("tplFallback", "")));
        _cbPaper.SelectedItem = P("paper", "A1");
        string sm = P("scale", "each");
        // An unknown saved mode leaves all three radio buttons unchecked, which ReadScheme treats
        // as "each".
        _rEach.Checked = sm == "each"; _rUni.Checked = sm == "uniform"; _rFix.Checked = sm == "fixed";
        _cbFix.Text = P("fixed", "500");
        _nFill.Value = Math.Max(0, Math.Min(95, (int.TryParse(P("fill", "70"), out var f) ? f : 70)));
        _ckLegend.Checked = PB("legend", true); _ckIndex.Checked = PB("index", true); _ckMatch.Checked = PB("match", true);
        _ckToc.Checked = PB("toc", true); _ckPdf.Checked = PB("pdf", true);
        _tbPrefix.Text = P("prefix", "");
        _nDigits.Value = (int.TryParse(P("digits", "3"), out var dg) ? Math.Max(1, Math.Min(5, dg)) : 3);
        _nStart.Value = (int.TryParse(P("start", "1"), out var st) ? Math.Max(0, st) : 1);
        _tbBase.Text = P("base", "管线综合平面图");
        // Synchronises _s with the loaded controls so the numbering example and later backend
        // calls agree with what is shown.
        ReadScheme();
        _numPreview.Text = "例：" + _s.Number(0) + "、" + _s.Number(1) + " …";
    }

    /// <summary>
    /// Re-reads the controls so the saved values match the screen; booleans are stored as "1" or
    /// "0" and fill as a rounded whole percent. Save errors are swallowed so they never block
    /// closing or a run.
    /// </summary>
    void SavePrefs()
    {
        void S(string k, string v) => _prefs["w." + k] = v ?? "";
        ReadScheme();
        S("slim", _ckSlim.Checked ? "1" : "0"); S("tidy", _ckTidy.Checked ? "1" : "0");
        S("tpl", _s.Template); S("paper", _s.Paper); S("scale", _s.ScaleMode); S("fixed", _s.FixedScale.ToString());
        S("fill", ((int)Math.Round(_s.MinFill * 100)).ToString());
        S("legend", _s.Legend ? "1" : "0"); S("index", _s.Index ? "1" : "0"); S("match", _s.Match ? "1" : "0");
        S("toc", _s.Toc ? "1" : "0"); S("pdf", _s.Pdf ? "1" : "0");
        S("prefix", _s.NumPrefix); S("digits", _s.NumDigits.ToString()); S("start", _s.NumStart.ToString()); S("base", _s.BaseTitle);
        try { _b.SavePrefs(_prefs); } catch { }
    }

    // ---------------- 界面截图 ----------------
    public void Snap(string path)
    {
        Application.DoEvents();
        using var bmp = new Bitmap(Width, Height);
        DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
    }
    /// <summary>
    /// Calls Next without Safe, so a UserError reaches the caller.
    /// </summary>
    public void TestNext() => Next();

    /// <summary>
    /// The sheet-list button is visible only while an action is assigned.
    /// </summary>
    public Action<IWin32Window>? OpenList { set { _openList = value; _list.Visible = value != null; } }
    public IReadOnlyList<SheetPlan> Plans => _plans;

    /// <summary>
    /// The preview grid: on/off, thumbnail, number, title, scale (a combo over a list of scale
    /// texts that Replan extends), fill and note; the summary line goes under it.
    /// </summary>
    void BuildPreview(Panel p)
    {
        L(p, "预览（勾掉不要的图；图号、图名、比例可以直接改）", 0, 0, true);
        _pg.Left = 0; _pg.Top = 30; _pg.Width = 940; _pg.Height = 470;
        _pg.RowTemplate.Height = 64;
        _pg.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "出图", Width = 50 });
        _pg.Columns.Add(new DataGridViewImageColumn { HeaderText = "位置", Width = 110, ReadOnly = true, ImageLayout = DataGridViewImageCellLayout.Zoom });
        _pg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "图号", Width = 150 });
        _pg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "图名", Width = 280 });
        _pg.Columns.Add(new DataGridViewComboBoxColumn
        {
            HeaderText = "比例 1:", Width = 90, FlatStyle = FlatStyle.Flat,
            DataSource = _cbFix.Items.Cast<string>().ToList(),   // the scheme page's scales; built before this page
        });
        _pg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "填充", Width = 60, ReadOnly = true });
        _pg.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "说明", Width = 150, ReadOnly = true });
        // A plain list does not tell the combo column when Replan adds a scale; a value it has
        // not picked up yet is not an error.
        _pg.DataError += (_, e) => e.ThrowException = false;
        p.Controls.Add(_pg);
        _sum.Left = 0; _sum.Top = 508; p.Controls.Add(_sum);
    }
}
