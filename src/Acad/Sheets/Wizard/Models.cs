/*
 * Plain mutable data passed between the wizard and the settings dialogs. ZoneInfo holds a
 * millimetre polygon with bounding-box properties, and SheetPlan holds one planned sheet.
 * WizardSettings holds every wizard choice and formats sheet numbers and titles from them.
 * LegendRow, TidyConfig and TidyRule carry what SettingsForm shows and saves. UserError marks
 * aborts whose message goes to the user as-is.
 */
namespace Galrano.Acad.Sheets.Wizard;

using System;
using System.Collections.Generic;

/// <summary>一个分区：名称 + 去重后的多边形，单位 mm。</summary>
public sealed class ZoneInfo
{
    public string Name = "";
    public List<double[]> Poly = new();          // [x,y]
    public string Source = "";                   // 「图层」「框选」「网格」「整张图」
    /// <summary>
    /// Each bound is recomputed on every read by scanning all points, and each point must have at
    /// least two elements. With an empty Poly, X0 stays double.MaxValue and X1 stays
    /// double.MinValue, so X0 &gt; X1.
    /// </summary>
    public double X0 { get { var v = double.MaxValue; foreach (var p in Poly) v = Math.Min(v, p[0]); return v; } }
    public double X1 { get { var v = double.MinValue; foreach (var p in Poly) v = Math.Max(v, p[0]); return v; } }
    public double Y0 { get { var v = double.MaxValue; foreach (var p in Poly) v = Math.Min(v, p[1]); return v; } }
    public double Y1 { get { var v = double.MinValue; foreach (var p in Poly) v = Math.Max(v, p[1]); return v; } }
    /// <summary>
    /// Corners are added in the order (x0,y0), (x1,y0), (x1,y1), (x0,y1), and the arguments are not
    /// sorted. X0..Y1 still return the true min and max even if the caller swaps x0 and x1.
    /// </summary>
    public static ZoneInfo Rect(string name, double x0, double y0, double x1, double y1, string src)
    {
        var z = new ZoneInfo { Name = name, Source = src };
        z.Poly.Add(new[] { x0, y0 }); z.Poly.Add(new[] { x1, y0 }); z.Poly.Add(new[] { x1, y1 }); z.Poly.Add(new[] { x0, y1 });
        return z;
    }
}

/// <summary>一张拟出的图（或一联图的一张）。</summary>
public sealed class SheetPlan
{
    public string Zone = "", Title = "", Number = "";
    public int Scale;                                   // 比例尺分母，1:Scale
    public double Fill;                                 // 覆盖率
    public List<double[]> Poly = new();                 // 视口 = 区域，拼图时各自相邻不重叠
    public string SplitOf = "";                         // 联图号（来源区域的标识号）
    public bool On = true;                              // 向导里是否勾选出这一张
}

/// <summary>向导的全部决定。</summary>
public sealed class WizardSettings
{
    public string Template = "";     // empty = 自动识别
    public string Paper = "A1";
    public bool Slim;                 // 先瘦身（Prepare 里做）
    public string ScaleMode = "each"; // each | uniform | fixed
    public int FixedScale = 500;
    public double MinFill = 0.70;
    public bool Split = true;
    public bool Legend = true, Index = true, Match = true, Toc = true, Tidy = true, Pdf = true;

    // 编号 / 图名（向导里能改；用户方案里也能预填）
    public string NumPrefix = "";          // 「专业号」留空则不用前缀
    public int NumDigits = 3, NumStart = 1;
    public string BaseTitle = "管线综合平面图";
    public string TitleRule = "{分区} {图名}";   // {分区} {图名}
    public string PdfPath = "";

    /// <summary>
    /// The format is NumDigits zeros, which pads but never truncates. With an empty prefix,
    /// NumStart 1 and NumDigits 3: i=0 gives "001" and i=11 gives "012", while 1234 stays "1234". A
    /// NumDigits below 1 is treated as 1.
    /// </summary>
    public string Number(int i) => NumPrefix + (NumStart + i).ToString(new string('0', Math.Max(1, NumDigits)));
    /// <summary>
    /// The zone is inserted first, then the base title, then the ends are trimmed. Zone "A" gives
    /// "A 管线综合平面图"; an empty zone with the default rule gives just the base title, without the
    /// leading space.
    /// </summary>
    public string Title(string zone) => TitleRule.Replace("{分区}", zone).Replace("{图名}", BaseTitle).Trim();
}

/// <summary>图例里一行 = 一个图层 ∪ 一种颜色（同名同色合并）。</summary>
public sealed class LegendRow
{
    public string Layer = "";   // 图层（显示为左列）
    public string Name = "";    // 可编辑的中文名
    public bool Show = true;
    public int Count;          // 图上有多少个实体（供识别）
    public int Rgb;            // 显示用颜色
}

/// <summary>美化的全部开关；值可以从用户方案覆盖。</summary>
public sealed class TidyConfig
{
    /// <summary>
    /// Only ByLayer and MaskMText default to off. SettingsForm maps its checkbox keys onto these
    /// fields one by one.
    /// </summary>
    public bool Fonts = true, Linetypes = true, Duplicates = true, DarkenPale = true,
                KeepText = true, Purge = true, ByLayer = false, MaskMText = false;
    public string ShxFont = "gbenor.shx", BigFont = "gbcbig.shx";
    /// <summary>图层规则：按顺序匹配，第一条命中的生效；Pattern 支持 * 通配。</summary>
    public List<TidyRule> Rules = new();
}
/// <summary>
/// Every field is free text, stored trimmed exactly as typed in the settings grid, with no parsing
/// or range check there; an empty string means the property is left alone.
/// </summary>
public sealed class TidyRule
{
    public string Pattern = "";   // 图层名，* 通配
    public string Color = "";     // ACI 号或 R,G,B，空 = 不管
    public string Linetype = "";
    public string Plot = "";      // 1 打印 / 0 不打印
    public string Lw = "";        // 线宽 mm，空 = 不管
}

/// <summary>向用户显示的、导致整步中止的条件（对话框 / 弹窗取消 / 非应答）。
/// 和内部错误区分开：内部错误要截断显示 + 中文化 + 提示，用户意图不用。</summary>
public sealed class UserError(string msg) : Exception(msg) { }
