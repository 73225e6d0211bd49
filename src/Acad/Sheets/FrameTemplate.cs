/*
 * Keeps a drawing-sheet frame template as plain fields, writes it to a line-based key=value text
 * file in its own folder under the roaming profile, and reads it back. Save and Load mirror each
 * other. Esc and F produce text that Unesc and invariant-culture parsing turn back into the same
 * values. Field rows use '|' as the separator, which Esc never leaves bare. All scans every
 * subfolder of Root and loads each template.txt it finds. PaperSize, PaperScale and PaperMm fit
 * the frame rectangle to an ISO sheet, turned portrait when the frame is taller than wide.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Galrano.Acad.Sheets;

/// <summary>
/// 图框（标题栏）模板。
///
/// 模板存于 Root 下以名称命名的子目录：
///   template.txt  — 字段位置、字高、对齐、宽度系数 等
///   clean.dwg     — 图框的小 DWG
/// </summary>

internal sealed class FrameTemplate
{
    /// <summary>
    /// Dir is derived from Name through SafeName, so changing Name before Save writes to a
    /// different folder.
    /// </summary>
    public string Name = "";
    public string SourceDwg = "";      // 原始 DWG 路径
    public string CleanDwg = "";
    public string Paper = "A1";
    public string StyleFont = "";      // 文字样式
    public string StyleBigFont = "";
    public string StyleFace = "";
    public double StyleWidth = 1;      // 宽度比例
    public List<FieldDef> Fields = [];
    public string Note = "";

    public static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Gartafen", "AutoCAD", "sheet-frames");

    // ── 图框矩形
    public double X0, Y0, X1, Y1; // 框外缘
    public double VX0, VY0, VX1, VY1; // 视口区
    /// <summary>
    /// Each entry is meant to hold four numbers, but Load keeps whatever count the keepout line
    /// holds.
    /// </summary>
    public List<double[]> Keepouts = []; // 禁布矩形 x0,y0,x1,y1

    public double W => X1 - X0;
    public double H => Y1 - Y0;
    /// <summary>
    /// A square frame counts as landscape.
    /// </summary>
    public bool Portrait => H > W;

    public string Dir => Path.Combine(Root, SafeName(Name));
    public string File => Path.Combine(Dir, "template.txt");

    public override string ToString() => Name;

    /// <summary>
    /// On Windows, "A/B" and "A:B" both become "A_B", so such names share one folder.
    /// </summary>
    public static string SafeName(string s)
    {
        foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
        return s.Trim();
    }

    public void Save()
    {
        // The folder must exist before WriteAllText can create template.txt in it.
        Directory.CreateDirectory(Dir);
        var sb = new StringBuilder();
        sb.AppendLine("# 天河落 图框模板（acad-sheets）。可以手改：字段行 = 标记|标签|示例|X|Y|字高|对齐|宽度系数|多行宽|多行|图层|全套相同");
        sb.AppendLine("name=" + Esc(Name));
        sb.AppendLine("source=" + Esc(SourceDwg));
        sb.AppendLine("clean=" + Esc(CleanDwg));
        // F uses round-trip format with invariant culture, so a comma always separates numbers and
        // never appears as a decimal mark.
        sb.AppendLine($"frame={F(X0)},{F(Y0)},{F(X1)},{F(Y1)}");
        sb.AppendLine($"viewport={F(VX0)},{F(VY0)},{F(VX1)},{F(VY1)}");
        // Paper is written without escaping, and Load trims it.
        sb.AppendLine("paper=" + Paper);
        sb.AppendLine($"style={Esc(StyleFont)}|{Esc(StyleBigFont)}|{Esc(StyleFace)}|{F(StyleWidth)}");
        sb.AppendLine("note=" + Esc(Note));
        if (Keepouts.Count > 0)
            sb.AppendLine("keepout=" + string.Join(";", Keepouts.Select(k => string.Join(",", k.Select(F)))));
        foreach (var fd in Fields)
            sb.AppendLine("field=" + string.Join("|", new[] { Esc(fd.Key), Esc(fd.Label), Esc(fd.Sample),
                F(fd.X), F(fd.Y), F(fd.H), fd.Just, F(fd.WidthFactor), F(fd.MaxW), fd.Multi ? "1" : "0", Esc(fd.Layer),
                fd.Global ? "1" : "0",
                F(fd.CellX0), F(fd.CellX1) }));
        // Writes UTF-8 with a byte-order mark, which Load's ReadAllLines with UTF8 skips.
        System.IO.File.WriteAllText(File, sb.ToString(), new UTF8Encoding(true));
    }

    public static FrameTemplate Load(string file)
    {
        var t = new FrameTemplate();
        foreach (string line in System.IO.File.ReadAllLines(file, Encoding.UTF8))
        {
            // Comment lines and lines without '=' are skipped, and keys the switch does not know
            // are ignored.
            if (line.StartsWith("#") || !line.Contains("=")) continue;
            // Splits at the first '=' only, so a value may itself contain '='.
            string k = line[..line.IndexOf('=')], v = line[(k.Length + 1)..];
            // Parses only when a numeric key calls it. A non-numeric item throws, and a frame or
            // viewport line with fewer than four numbers fails on indexing.
            double[] N() => v.Split(',').Select(x => double.Parse(x, IC)).ToArray();
            switch (k)
            {
                case "name": t.Name = Unesc(v); break;
                case "source": t.SourceDwg = Unesc(v); break;
                case "clean": t.CleanDwg = Unesc(v); break;
                case "frame": { var n = N(); t.X0 = n[0]; t.Y0 = n[1]; t.X1 = n[2]; t.Y1 = n[3]; } break;
                case "viewport": { var n = N(); t.VX0 = n[0]; t.VY0 = n[1]; t.VX1 = n[2]; t.VY1 = n[3]; } break;
                case "paper": t.Paper = v.Trim(); break;
                case "style":
                    {
                        var a = v.Split('|');
                        t.StyleFont = Unesc(a[0]); t.StyleBigFont = Unesc(a[1]);
                        t.StyleFace = Unesc(a[2]); t.StyleWidth = double.Parse(a[3], IC);
                    }
                    break;
                case "note": t.Note = Unesc(v); break;
                // Empty pieces from a trailing ';' are dropped before parsing.
                case "keepout": t.Keepouts = v.Split(';').Where(x => x.Length > 0).Select(x => x.Split(',').Select(n => double.Parse(n, IC)).ToArray()).ToList(); break;
                case "field":
                    {
                        // 全套相同（第 12 位）与单元格范围（第 13、14 位）缺失时按 0 处理。
                        string[] fp = v.Split('|');
                        t.Fields.Add(new FieldDef
                        {
                            Key = Unesc(fp[0]), Label = Unesc(fp[1]), Sample = Unesc(fp[2]),
                            X = double.Parse(fp[3], IC), Y = double.Parse(fp[4], IC), H = double.Parse(fp[5], IC), Just = fp[6],
                            WidthFactor = double.Parse(fp[7], IC), MaxW = double.Parse(fp[8], IC), Multi = fp[9] == "1", Layer = Unesc(fp[10]),
                            Global = fp.Length > 11 && fp[11] == "1",
                            CellX0 = fp.Length > 13 ? double.Parse(fp[12], IC) : 0,
                            CellX1 = fp.Length > 13 ? double.Parse(fp[13], IC) : 0
                        });
                    }
                    break;
            }
        }
        // Without a name line, the template takes the name of its folder.
        if (string.IsNullOrEmpty(t.Name)) t.Name = Path.GetFileName(Path.GetDirectoryName(file)!);
        // If the stored clean path does not exist, a file named SafeName(Name) with a .dwg
        // extension beside template.txt is used, but only when that file exists.
        if (!System.IO.File.Exists(t.CleanDwg))
        {
            string sib = Path.Combine(Path.GetDirectoryName(file)!, SafeName(t.Name) + ".dwg");
            if (System.IO.File.Exists(sib)) t.CleanDwg = sib;
        }
        return t;
    }

    public static List<FrameTemplate> All()
    {
        var list = new List<FrameTemplate>();
        if (!Directory.Exists(Root)) return list;
        foreach (var d in Directory.GetDirectories(Root))
        {
            string f = Path.Combine(d, "template.txt");
            // Any exception from Load leaves that template out of the list without notice.
            if (System.IO.File.Exists(f)) { try { list.Add(Load(f)); } catch { } }
        }
        return list.OrderBy(t => t.Name, StringComparer.CurrentCulture).ToList();
    }

    // ── 纸张
    public static (double a, double b) PaperSize(string? p) => (p ?? "A1").ToUpperInvariant() switch
    {
        "A0" => (1189, 841),
        "A2" => (594, 420),
        "A3" => (420, 297),
        "A4" => (297, 210),
        _ => (841, 594),
    };
    /// <summary>
    /// For example, an A1 landscape frame 84100 by 59400 gives min(841/84100, 594/59400) = 0.01.
    /// </summary>
    public double PaperScale(string? paper = null)
    {
        var (l, s) = PaperSize(paper ?? Paper);
        double pw = Portrait ? s : l, ph = Portrait ? l : s;
        return Math.Min(pw / W, ph / H);
    }
    /// <summary>
    /// Returns the sheet size in the frame's orientation. For example, a portrait frame on A3 gives
    /// (297, 420).
    /// </summary>
    public (double w, double h) PaperMm(string? paper = null)
    {
        var (l, s) = PaperSize(paper ?? Paper);
        return Portrait ? (s, l) : (l, s);
    }

    private static readonly CultureInfo IC = CultureInfo.InvariantCulture;
    private static string F(double v) => v.ToString("R", IC);
    /// <summary>
    /// Carriage returns are dropped, and backslashes are doubled first so the \n and \p added
    /// afterwards are not doubled again.
    /// </summary>
    private static string Esc(string s) => (s ?? "").Replace("\r", "").Replace("\\", "\\\\").Replace("\n", "\\n").Replace("|", "\\p");
    /// <summary>
    /// For example, "a\pb" becomes "a|b" and "\\" becomes "\". A lone backslash at the end is kept.
    /// </summary>
    private static string Unesc(string s)
    {
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
            if (s[i] == '\\' && i + 1 < s.Length)
            {
                char c = s[++i];
                sb.Append(c == 'p' ? '|' : c == 'n' ? '\n' : c);
            }
            else sb.Append(s[i]);
        return sb.ToString();
    }
}

internal sealed class FieldDef
{
    public string Key = "";
    public string Label = "";
    public string Sample = "";
    public double X, Y;
    public double H = 2.5;
    public string Just = "BL";
    public double WidthFactor = 1;
    public double MaxW;
    public bool Multi;
    public string Layer = "";
    /// <summary>全套相同。</summary>
    public bool Global;
    public double CellX0, CellX1;
    /// <summary>
    /// Save never writes this, so after Load it holds its default value.
    /// </summary>
    public Autodesk.AutoCAD.DatabaseServices.ObjectId SourceId;
}
