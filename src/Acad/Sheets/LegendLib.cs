/*
 * Turns a set of drawing layers, each with an entity count, into a legend box in paper space. Load
 * reads the rules file, writing a default one first if it is absent, into ordered wildcard regexes
 * and appends the built-in hide patterns last. NameOf and Draw both take the first matching rule,
 * then fall back to the layer description, then to the built-in names. SaveRows rewrites the file
 * from the settings table and carries over wildcard and unlisted entries. Draw filters and merges
 * the layers, then lays the rows out column by column inside the given rectangle.
 */
using System.Text;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Galrano.Acad.Sheets;

/// <summary>
/// 图例库：一行一条——图层名（可用 * ? 通配）|图例文字；
/// "-" = 该图层不进图例。首次使用自动生成默认文件。
/// </summary>
internal static class LegendLib
{
    public static readonly string File = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Gartafen", "AutoCAD", "settings", "legend.txt");

    // 这些不进图例（不可打印 / 文字 / 图框 / 定位 / 中心线之类）
    private static readonly string[] DefaultHide =
    {
        "0", "Defpoints", "GALRANO-*", "*TEXT*", "*DIM*", "*ANNO*", "*TAG*", "*IDEN*",
        "*NOTE*", "*文字*", "*标注*", "*轴号*", "*AXIS*", "*图框*", "*TITLE*", "*VIEWPORT*", "*视口*", "*-CNTR*", "*CENTER*", "*中心线*",
    };

    /// <summary>
    /// If the file cannot be read, the error goes to log and only the built-in hide rules are
    /// returned; a null log means the error is not reported.
    /// </summary>
    public static List<(Regex Pat, string Text)> Load(Action<string>? log = null)
    {
        var list = new List<(Regex Pat, string Text)>();
        try
        {
            if (!System.IO.File.Exists(File))
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File)!);
                // The default file is written with a byte-order mark and hides the base-map
                // prefixes, so those layers appear only after the user deletes the matching lines.
                System.IO.File.WriteAllText(File,
"""
# 天河落图集管理 · 图例库。一行一条：图层名（可用 * ? 通配）|图例文字；文字写 - 表示这个图层不进图例。
# 例：
# E-POWR-CNDT|电力排管
# P-PROT-PIPE|消防给水管
# *-TEXT|-
# 管综出图默认：建筑 / 结构 / 场地 / 地形这些底图图层不进图例（要进就删掉对应行）
A-*|-
S-*|-
C-*|-
L-*|-
Q-*|-
G-*|-
# 中文显示名（按自己项目的系统改；同名同色自动合成一行）：
# P-PIPE-1|给水管
# P-PIPE-3|消防管
# E-POWR-CNDT-1|强电排管

""", new UTF8Encoding(true));
            }
            foreach (var raw in System.IO.File.ReadAllLines(File, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var cut = line.IndexOf('|');
                // Because cut must be greater than zero, lines with no bar or with an empty
                // pattern are dropped; an empty text after the bar is still kept.
                if (cut > 0)
                    list.Add((Wild(line[..cut].Trim()), line[(cut + 1)..].Trim()));
            }
        }
        catch (Exception ex) { log?.Invoke("读图例库失败：" + ex.Message); }
        foreach (var h in DefaultHide) list.Add((Wild(h), "-"));   // 追加在最后 → 库里没写到的图层才按这些隐藏
        return list;
    }

    private static readonly (string Pat, string Text)[] DefaultNames =
    { // 中文显示名兜底
        ("P-PROT-*","消防管道"), ("P-SANR-*","污水管道"), ("P-STRM-*","雨水管道"),
        ("P-DOMW-*","给水管道"), ("P-PIPE*","给排水管道"), ("P-EQPM*","给排水设备"), ("P-FIXT*","卫生器具"),
        ("E-POWR-CNDT*","电力排管"), ("E-POWR-WIRE*","电力电缆"), ("E-POWR-EQPM*","电力设备"),
        ("E-LITE-EQPM*","照明设备"), ("E-LITE*","照明"), ("E-ELEC-EQPM*","电气设备"),
        ("E-COMM*","通信"), ("E-CTRL*","弱电"), ("E-CABL*","电缆桥架"), ("E-*","电气"),
        ("M-DUCT*","风管"), ("M-HVAC*","暖通"), ("M-PIPE*","暖通水管"), ("M-EQPM*","暖通设备"), ("M-*","暖通"),
        ("A-GENM*","常规模型（井、构筑物等）"), ("S-BEAM*","结构框架"), ("S-COLS*","结构柱"), ("S-FNDN*","基础"),
        ("C-TOPO*","地形"), ("L-SITE*","场地"), };

    public static string NameOf(string layer, string? description, List<(Regex Pat, string Text)>? lib)
    {
        // A null lib or no match yields the default tuple, whose Text is null, so the lookup moves
        // on to the description.
        var hit = lib?.FirstOrDefault(x => x.Pat.IsMatch(layer)) ?? default;
        if (hit.Text != null) return hit.Text;
        if (!string.IsNullOrWhiteSpace(description)) return description.Trim();
        // DefaultNames is searched in order, so specific patterns must stay above broad ones:
        // E-POWR-CNDT-2 hits E-POWR-CNDT* and gives 电力排管 before E-* could give 电气; with no match
        // the raw layer name is returned.
        return DefaultNames.FirstOrDefault(d => Wild(d.Pat).IsMatch(layer)).Text ?? layer;
    }

    /// <summary>把"设置 → 图例"表格落盘：勾选的图层 → 图层|显示名；没勾的 → -（不进图例）。
    /// 保留原文件里的通配规则和不在表格里的条目。</summary>
    public static void SaveRows(IEnumerable<(string Pattern, string DisplayText, bool On)> rows)
    {
        // Patterns are compared without regard to case, so an old line that differs from a table
        // row only in case is replaced rather than duplicated.
        var layers = new HashSet<string>(rows.Select(r => r.Pattern), StringComparer.OrdinalIgnoreCase);
        // 原文件里：通配规则（带 * ? 的）+ 不在表格里的老条目 → 原样保留
        var keep = new List<string>();
        if (System.IO.File.Exists(File))
            foreach (var raw in System.IO.File.ReadAllLines(File, Encoding.UTF8))
            {
                var line = raw.Trim();
                if (line.StartsWith("#") || line.Length == 0) continue;
                var cut = line.IndexOf('|');
                if (cut <= 0) continue;
                var pat = line[..cut].Trim();
                // Comment lines are not carried over; only the header and the separator written
                // below survive a save.
                if (pat.Contains('*') || pat.Contains('?') || !layers.Contains(pat)) keep.Add(line);
            }
        var sb = new StringBuilder();
        sb.AppendLine("# 天河落图集管理 · 图例库（在「设置 → 图例」表格里改最方便）。一行一条：图层名（可用 * ? 通配）|图例文字；文字写 - 表示不进图例。");
        foreach (var (pattern, text, on) in rows)
            sb.AppendLine(pattern + "|" + (on ? (string.IsNullOrWhiteSpace(text) ? pattern : text.Trim()) : "-"));
        sb.AppendLine("# ---- 通配规则");
        foreach (var k in keep) sb.AppendLine(k);
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File)!);
        System.IO.File.WriteAllText(File, sb.ToString(), new UTF8Encoding(true));
    }

    private static bool SameColor(LayerTableRecord l, Autodesk.AutoCAD.Colors.Color c)
    {
        var a = l.Color.ColorValue; var b = c.ColorValue;
        return a.R == b.R && a.G == b.G && a.B == b.B;
    }

    /// <summary>
    /// Regex.Escape turns * and ? into \* and \?, which are then swapped for .* and .; the pattern
    /// is anchored and ignores case, so P-PIPE* becomes ^P-PIPE.*$ and matches whole names only.
    /// </summary>
    private static Regex Wild(string w) =>
        new("^" + Regex.Escape(w).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);

    /// <summary>在图幅空白处画一个自适应图例框。lib = 图例库（图层=图例 / -=隐藏）。</summary>
    public static void Draw(Database db, Transaction tr, BlockTableRecord ps,
                            Dictionary<string, int> layers, List<(Regex Pat, string Text)>? lib,
                            double x0, double y0, double x1, double y1,
                            string frameLayer, ObjectId style, Action<string>? log)
    {
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        var items = new List<(string Layer, string Text)>();
        foreach (var kv in layers.OrderByDescending(kv => kv.Value))   // 按图元数从多到少
        {
            if (!lt.Has(kv.Key)) continue;
            var lr = (LayerTableRecord)tr.GetObject(lt[kv.Key], OpenMode.ForRead);
            // Dependent, off and frozen layers never get a row, even when they hold entities.
            if (lr.IsDependent || lr.IsOff || lr.IsFrozen) continue;
            // 先查图例库，再用图层说明，最后用默认显示名
            var libRow = lib?.FirstOrDefault(x => x.Pat.IsMatch(kv.Key)) ?? default;
            // A - rule hides the layer before the description or the built-in names are checked.
            if (libRow.Text == "-") continue;
            string? text = libRow.Text;
            if (text == null && !string.IsNullOrWhiteSpace(lr.Description)) text = lr.Description.Trim();
            text ??= DefaultNames.FirstOrDefault(d => Wild(d.Pat).IsMatch(kv.Key)).Text ?? kv.Key;
            // 同名同色（如双语层）→ 合成一行；同名不同色 → 编号区分
            var color = lr.Color;
            // A layer whose name, numbered or not, and RGB colour match an earlier row is skipped,
            // so the earlier, busier layer supplies the sample line.
            if (items.Any(r => (r.Text == text || r.Text.StartsWith(text + "（")) && SameColor((LayerTableRecord)tr.GetObject(lt[r.Layer], OpenMode.ForRead), color))) continue;
            // Counts the rows that already carry this name or a numbered form of it: a second 给水管
            // in another colour finds 1 and becomes 给水管（2）, and a third finds 2 and becomes
            // 给水管（3）.
            var dupN = items.Count(r => r.Text == text || r.Text.StartsWith(text + "（"));
            if (dupN > 0) text += "（" + (dupN + 1) + "）";
            items.Add((kv.Key, text));
        }
        var rowH = 7.5; var headH = 11.0;                   // 行高 / 表头高（mm）
        // Rows that fit below the header with a 2 mm margin, never fewer than one: a box 100 mm
        // tall gives floor((100 - 11 - 2) / 7.5) = 11.
        var rowsPer = Math.Max(1, (int)Math.Floor(((y1 - y0) - headH - 2) / rowH));
        var cols = (x1 - x0) >= 160 ? 2 : 1;
        var capacity = rowsPer * cols;

        // 边框
        var pl = new Polyline();
        pl.SetDatabaseDefaults(db);
        pl.AddVertexAt(0, new Point2d(x0, y0), 0, 0, 0);
        pl.AddVertexAt(1, new Point2d(x1, y0), 0, 0, 0);
        pl.AddVertexAt(2, new Point2d(x1, y1), 0, 0, 0);
        pl.AddVertexAt(3, new Point2d(x0, y1), 0, 0, 0);
        pl.Closed = true;
        pl.Layer = frameLayer;
        ps.AppendEntity(pl);
        tr.AddNewlyCreatedDBObject(pl, true);
        // 表头
        var head = new DBText();
        head.SetDatabaseDefaults(db);
        head.TextString = "图  例";
        head.Height = 5;
        head.Layer = frameLayer;
        head.TextStyleId = style;
        head.Position = new Point3d(x0 + 3, y1 - 7.5, 0);
        ps.AppendEntity(head);
        tr.AddNewlyCreatedDBObject(head, true);

        var colW = (x1 - x0) / cols;
        for (int i = 0; i < Math.Min(items.Count, capacity); i++)
        {
            // Rows fill one column top to bottom before the next starts; with 11 rows per column,
            // item index 13 goes to the second column, third row.
            var c = i / rowsPer;
            var r = i % rowsPer;
            var ox = x0 + c * colW + 3;
            var oy = y1 - headH - 4 - r * rowH;
            // 样例线：用该图层
            var sample = new Polyline();
            sample.SetDatabaseDefaults(db);
            // A 16 mm stroke of width 0.8 on the item's own layer, so it shows that layer's colour
            // and linetype.
            sample.AddVertexAt(0, new Point2d(ox, oy), 0, .8, .8);
            sample.AddVertexAt(1, new Point2d(ox + 16, oy), 0, .8, .8);
            sample.Layer = items[i].Layer;
            ps.AppendEntity(sample);
            tr.AddNewlyCreatedDBObject(sample, true);
            // 文字（自动缩到挤得下，免得图例里名称被截断）
            var t = new DBText();
            t.SetDatabaseDefaults(db);
            t.TextString = items[i].Text;
            t.Height = 3.5;
            t.Layer = frameLayer;
            t.TextStyleId = style;
            // The baseline is lowered by half of the 3.5 text height so the text is centred on the
            // sample line.
            t.Position = new Point3d(ox + 19, oy - 1.75, 0);
            // The width left after the 3 mm indent and the 19 mm text offset, less a 2 mm margin.
            var maxW = colW - 24;
            ps.AppendEntity(t);
            tr.AddNewlyCreatedDBObject(t, true);
            try
            {
                // Extents are read only after the text is in the database; if they cannot be
                // computed, the text keeps its full width.
                var ext = t.GeometricExtents;
                var w = ext.MaxPoint.X - ext.MinPoint.X;
                // The text is squeezed horizontally but never below a factor of 0.4: 80 mm of text
                // in a 56 mm slot gets 0.7.
                if (w > maxW) t.WidthFactor = Math.Max(0.4, maxW / w);
            }
            catch { }
        }
        // Items past capacity are not drawn; because of the sort, these are the layers with the
        // fewest entities.
        if (items.Count > capacity)
            log?.Invoke($"图例 {items.Count} 项，放得下 {capacity} 项（其余在图例库里写 - 隐藏，或加大右侧栏）");
    }
}
