/*
 * Builds the tidy settings from a user-editable text file. Load writes the built-in table to disk
 * on first use, then reads the file back through Parse. If anything fails, it parses the built-in
 * table instead. Parse starts from the field defaults and lets each key=value line overwrite one
 * setting, while layer lines append rules in file order. Override is applied to an already-loaded
 * instance, so command-line switches win over the file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Galrano.Acad.Tidy
{
    /// <summary>
    /// 一条图层规则：图层名（通配）→ 颜色 / 线宽 / 线型 / 打印。
    /// 空字段表示"这条规则不动该项"。
    /// </summary>
    sealed class LayerRule
    {
        /// <summary>
        /// Built by Wild as an anchored, case-insensitive pattern, so it must match the whole layer
        /// name.
        /// </summary>
        public Regex Pattern;
        public string Raw = "";
        public string Color;            // "8" 或 "16,24,28"
        /// <summary>
        /// If the lineweight field is empty or not a number, the value stays -1.
        /// </summary>
        public double Lw = -1;          // <0 不动
        public string Linetype;
        /// <summary>
        /// Parse stores 0 only for the literal "0"; any other non-empty text becomes 1.
        /// </summary>
        public int Plot = -1;           // -1 不动；0 关 1 开
    }

    /// <summary>
    /// 出图美化选项。默认参数针对"甲方若不自修、原样出图"的场景；
    /// 对象随层（ByLayer）和多行文字遮罩默认关，
    /// 因为国内设计院图纸里分专业/重点用颜色是有意设计，强制 ByLayer
    /// 会抹掉设计意图。
    /// 图层规则表在 %APPDATA%\Gartafen\AutoCAD\settings\dwg-tidy.txt，
    /// 没有就用自带的默认表（首次运行自动生成）。
    /// </summary>
    sealed class TidyOptions
    {
        public bool Fonts = true;
        public string ShxFont = "gbenor.shx";
        public string BigFont = "gbcbig.shx";

        public bool Linetypes = true;        // 虚线/点划线周期按纸面长度重排（只动 LTSCALE=1 的图）
        /// <summary>
        /// These give the accepted dash period range in paper millimetres.
        /// </summary>
        public double DashMin = 6, DashMax = 18;  // 纸面周期范围（mm）

        public bool Duplicates = true;       // 删重叠重复线、零长度线
        public bool DarkenPale = true;       // 淡色图层加深
        public double PaleL = 0.62, TargetL = 0.40;

        public bool ByLayer = false;         // 对象颜色/线型/线宽随层
        public bool MaskMText = false;       // 白底遮罩挡管线
        public bool KeepText = true;         // 层规则淡显时，图层上的字、标高、标注保持原样

        public bool Purge = true;
        public bool Audit = true;

        /// <summary>按顺序匹配，先命中的规则生效；之后的规则再碰到同一层不覆盖。</summary>
        public List<LayerRule> Rules = new List<LayerRule>();

        /// <summary>
        /// This fixed per-user path is used both for creating the file and for reading it.
        /// </summary>
        public static readonly string File = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Gartafen", "AutoCAD", "settings", "dwg-tidy.txt");

        /// <summary>整套规则可以从命令行覆盖一部分（布尔开关的 键=0/1）。</summary>
        public void Override(IDictionary<string, string> o)
        {
            // Only the exact value "1" turns a switch on. Any other value that is present, even
            // "true", turns it off, and keys that are absent keep their loaded value.
            if (o == null) return;
            Fonts = G("fonts", Fonts); Linetypes = G("linetypes", Linetypes);
            Duplicates = G("duplicates", Duplicates); DarkenPale = G("darkenpale", DarkenPale);
            ByLayer = G("bylayer", ByLayer); MaskMText = G("maskmtext", MaskMText); KeepText = G("keeptext", KeepText);
            Purge = G("purge", Purge); Audit = G("audit", Audit);

            bool G(string k, bool d)
            {
                return o.TryGetValue(k, out var v) ? v == "1" : d;
            }
        }

        // 用户可编辑的默认规则表。默认把场地、地形、空间、导入底图淡显变细，
        // 让它们退到管线后面。
        const string Default =
@"# eldaria · 出图美化 规则表（改完保存，下次运行生效）
# ---- 开关（1 开 / 0 关）
fonts=1            # 缺字体的文字样式换成下面的字体（修「?」和乱码）
shx=gbenor.shx
bigfont=gbcbig.shx
linetypes=1        # 虚线/点划线周期太长或太短的，按纸面长度重排（只对 LTSCALE=1 的图，即 Revit 导出）
dashmin=6
dashmax=18
duplicates=1       # 删重叠的重复直线、零长度线
darkenpale=1       # 屏幕上很亮、白纸上看不清的浅色图层加深（色相不变）
bylayer=0          # 对象颜色/线型/线宽强制随层（设计院图里有意的灰色底图会变，默认不开）
maskmtext=0        # 多行文字加背景遮罩，压在管线上的字更清楚
keeptext=1         # 图层按下面的规则淡显时，图层上的文字、标高、标注保持原来的颜色（只淡显线条）
purge=1
audit=1
# ---- 图层规则：图层名通配|颜色|线宽mm|线型|打印(1/0)   留空 = 不改；颜色写 ACI 号或 R,G,B
# 越靠上越优先。默认把场地、地形、空间、导入的 CAD 底图淡显变细：
layer=C-TOPO*|8|0.13||
layer=L-SITE*|8|0.13||
layer=Q-*|8|0.13||
layer=*底图*|8|0.13||
layer=*_dwg-*|8|0.13||
layer=A-ANNO-DIMS*|7|0.18||
# 例：主管线加粗  layer=P-PIPE-*||0.35||
# 例：不打印的辅助线  layer=*辅助*||||0
";

        /// <summary>
        /// Gives callers the same text that Load writes to disk.
        /// </summary>
        public static string DefaultText => Default;

        /// <summary>
        /// 读规则表；没有就用默认表并写出一份可编辑的文件。
        /// 读失败退回默认表，不阻断出图。
        /// </summary>
        public static TidyOptions Load(Action<string>? log = null)
        {
            try
            {
                // The file is created only when it is missing, so a user's edits are never
                // overwritten. UTF8Encoding(true) writes a byte order mark.
                if (!System.IO.File.Exists(File))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(File));
                    System.IO.File.WriteAllText(File, Default, new UTF8Encoding(true));
                }
                return Parse(System.IO.File.ReadAllText(File, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                // The log callback may be null. Either way, the built-in table is used so the run
                // is not blocked.
                if (log != null) log("读规则表失败，用默认规则：" + ex.Message);
                return Parse(Default);
            }
        }

        public static TidyOptions Parse(string text)
        {
            // A new instance starts from the field defaults, so any key missing from the file
            // keeps its default.
            var o = new TidyOptions();
            // Removing carriage returns lets files with CRLF and with LF line endings parse the
            // same way.
            foreach (var lineRaw in text.Replace("\r", "").Split('\n'))
            {
                var s = lineRaw;
                // Everything after the first '#' is a comment, so a '#' can never be part of a
                // value or a layer pattern.
                int cut = s.IndexOf('#');
                if (cut >= 0) s = s.Substring(0, cut);
                s = s.Trim();
                if (s.Length == 0) continue;
                int eq = s.IndexOf('=');
                // Lines with no '=' or with an empty key (a leading '=') are skipped.
                if (eq <= 0) continue;
                string key = s.Substring(0, eq).Trim().ToLowerInvariant();
                string val = s.Substring(eq + 1).Trim();
                // Accepts "1" or "true" in any case; any other text, such as "yes", turns the
                // switch off.
                bool b() { return val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase); }
                // Uses invariant culture, so "6.5" parses the same under any locale; unparseable
                // text keeps the previous value.
                double dbl(double d) => double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ? x : d;

                // Unknown keys are ignored. A repeated switch key takes its last value, while
                // layer lines accumulate.
                switch (key)
                {
                    case "fonts": o.Fonts = b(); break;
                    case "shx": o.ShxFont = val; break;
                    case "bigfont": o.BigFont = val; break;
                    case "linetypes": o.Linetypes = b(); break;
                    case "dashmin": o.DashMin = dbl(o.DashMin); break;
                    case "dashmax": o.DashMax = dbl(o.DashMax); break;
                    case "duplicates": o.Duplicates = b(); break;
                    case "darkenpale": o.DarkenPale = b(); break;
                    case "bylayer": o.ByLayer = b(); break;
                    case "maskmtext": o.MaskMText = b(); break;
                    case "keeptext": o.KeepText = b(); break;
                    case "purge": o.Purge = b(); break;
                    case "audit": o.Audit = b(); break;
                    case "layer":
                        {
                            // For example, "C-TOPO*|8|0.13||" splits into five fields and gives
                            // Color "8", Lw 0.13, no Linetype and Plot -1. Missing trailing fields
                            // are allowed.
                            var p = val.Split('|');
                            var r = new LayerRule { Raw = p[0].Trim(), Pattern = Wild(p[0].Trim()) };
                            if (p.Length > 1 && p[1].Trim().Length > 0) r.Color = p[1].Trim();
                            if (p.Length > 2 && double.TryParse(p[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var lw)) r.Lw = lw;
                            if (p.Length > 3 && p[3].Trim().Length > 0) r.Linetype = p[3].Trim();
                            if (p.Length > 4 && p[4].Trim().Length > 0) r.Plot = p[4].Trim() == "0" ? 0 : 1;
                            o.Rules.Add(r);
                            break;
                        }
                }
            }
            return o;
        }

        static Regex Wild(string w)
        {
            // Escapes the text, then turns the escaped '*' and '?' back into wildcards. For
            // example, "Q-*" becomes "^Q-.*$", which matches "q-room" as well.
            var p = "^" + Regex.Escape(w).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return new Regex(p, RegexOptions.IgnoreCase);
        }
    }
}
