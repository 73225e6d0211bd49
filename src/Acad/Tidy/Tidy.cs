/*
 * The tidy engine: applies TidyOptions to a drawing database (the working one or a side database)
 * and returns its report, one line per kind of change with its count. One transaction holds the
 * edits to styles, linetypes, layers and entities; purge and audit follow it. It does not save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Color = Autodesk.AutoCAD.Colors.Color;

namespace Galrano.Acad.Tidy
{
    internal static class Tidy
    {
        /// <summary>坐标差在这以内算同一点（判重复线、零长度线）。</summary>
        const double Tol = 1e-6;

        public static string Run(Database db, TidyOptions o, Action<string>? log)
        {
            var rep = new List<string>();
            // Each line has {0} where its count goes; kinds with nothing changed are left out.
            void Say(int n, string line) { if (n == 0) return; rep.Add(string.Format(line, n)); log?.Invoke(rep[rep.Count - 1]); }
            // Some calls act on the working database, so a side database is made the working one
            // for the run.
            using (new WorkingDbScope(db))
            {
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    if (o.Fonts) Say(Fonts(db, tr, o), $"缺字体的文字样式：{{0}} 个换成 {o.ShxFont} / {o.BigFont}");
                    // Revit exports have LTSCALE=1, so a pattern's length is its length on paper.
                    if (o.Linetypes && db.Ltscale == 1) Say(Dashes(db, tr, o), $"虚线周期按纸面 {o.DashMin}–{o.DashMax} mm 重排：{{0}} 个线型");
                    var faded = new Dictionary<ObjectId, Color>();   // 规则改了颜色的图层 → 原来的颜色
                    Layers(db, tr, o, faded, Say);
                    Entities(db, tr, o, faded, Say);
                    tr.Commit();
                }
                if (o.Purge) Say(Galrano.DwgSlim.Slim.PurgeAll(db), "清理没用到的块、图层、样式：{0} 项");
                if (o.Audit) { db.Audit(true, false); Say(1, "核查（AUDIT）并修复错误"); }
            }
            return string.Join("\n", rep);
        }

        /// <summary>Styles whose font file cannot be found take ShxFont; a missing big font, or none
        /// beside a replaced font, takes BigFont.</summary>
        static int Fonts(Database db, Transaction tr, TidyOptions o)
        {
            bool missing(string f)
            {
                try { HostApplicationServices.Current.FindFile(f, db, FindFileHint.FontFile); return false; }
                catch { return true; }
            }
            int n = 0;
            foreach (ObjectId id in (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead))
            {
                var s = (TextStyleTableRecord)tr.GetObject(id, OpenMode.ForRead);
                bool font = s.FileName.Length > 0 && missing(s.FileName);
                bool big = s.BigFontFileName.Length > 0 ? missing(s.BigFontFileName) : font;
                if (!font && !big) continue;
                s.UpgradeOpen();
                if (font) s.FileName = o.ShxFont;
                if (big) s.BigFontFileName = o.BigFont;
                n++;
            }
            return n;
        }

        /// <summary>Scales each dash pattern whose period lies outside DashMin..DashMax to the
        /// nearer limit.</summary>
        static int Dashes(Database db, Transaction tr, TidyOptions o)
        {
            int n = 0;
            foreach (ObjectId id in (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead))
            {
                var lt = (LinetypeTableRecord)tr.GetObject(id, OpenMode.ForRead);
                double p = lt.PatternLength, to = Math.Max(o.DashMin, Math.Min(o.DashMax, p));
                if (lt.NumDashes == 0 || p <= 0 || to == p) continue;
                lt.UpgradeOpen();
                for (int i = 0; i < lt.NumDashes; i++) lt.SetDashLengthAt(i, lt.DashLengthAt(i) * to / p);
                lt.PatternLength = to;
                n++;
            }
            return n;
        }

        /// <summary>Darkens pale layers, then gives each layer its first matching rule; the layers
        /// whose colour a rule changed go into faded with their colour before it.</summary>
        static void Layers(Database db, Transaction tr, TidyOptions o, Dictionary<ObjectId, Color> faded, Action<int, string> say)
        {
            var lts = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
            int dark = 0, hit = 0, col = 0, lw = 0, ltype = 0, plot = 0;
            foreach (ObjectId id in (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead))
            {
                var l = (LayerTableRecord)tr.GetObject(id, OpenMode.ForWrite);
                if (o.DarkenPale && Galrano.Acad.Sheets.SysPack.Darker(l.Color, o.PaleL, o.TargetL) is { } d) { l.Color = d; dark++; }
                var r = o.Rules.FirstOrDefault(x => x.Pattern.IsMatch(l.Name));
                if (r == null) continue;
                int before = col + lw + ltype + plot;
                if (r.Color != null && ColorOf(r.Color) is { } c && !Same(c, l.Color)) { faded[id] = l.Color; l.Color = c; col++; }
                if (r.Lw >= 0 && l.LineWeight != Weight(r.Lw)) { l.LineWeight = Weight(r.Lw); lw++; }
                if (r.Linetype != null && lts.Has(r.Linetype) && l.LinetypeObjectId != lts[r.Linetype]) { l.LinetypeObjectId = lts[r.Linetype]; ltype++; }
                if (r.Plot >= 0 && l.IsPlottable != (r.Plot == 1)) { l.IsPlottable = r.Plot == 1; plot++; }
                if (col + lw + ltype + plot > before) hit++;
            }
            say(dark, "浅色图层加深（色相不变）：{0} 个");
            say(hit, $"图层规则：{{0}} 个图层（颜色 {col}，线宽 {lw}，线型 {ltype}，打印 {plot}）");
        }

        /// <summary>One pass over the entities of every own block: duplicate and zero-length lines,
        /// ByLayer, MText masks, and the colour of text on faded layers.</summary>
        static void Entities(Database db, Transaction tr, TidyOptions o, Dictionary<ObjectId, Color> faded, Action<int, string> say)
        {
            var byLayer = ((LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead))["ByLayer"];
            int dup = 0, zero = 0, forced = 0, masked = 0, kept = 0;
            void each(Entity e)
            {
                bool bl = o.ByLayer && (e.Color.ColorMethod != ColorMethod.ByLayer || e.LinetypeId != byLayer || e.LineWeight != LineWeight.ByLayer);
                bool keep = o.KeepText && e is DBText or MText or Dimension && faded.ContainsKey(e.LayerId) && (bl || e.Color.ColorMethod == ColorMethod.ByLayer);
                bool mask = o.MaskMText && e is MText { BackgroundFill: false };
                if (!bl && !keep && !mask) return;
                e.UpgradeOpen();
                if (bl) { e.Color = Color.FromColorIndex(ColorMethod.ByLayer, 256); e.LinetypeId = byLayer; e.LineWeight = LineWeight.ByLayer; forced++; }
                if (keep) { e.Color = faded[e.LayerId]; kept++; }
                if (e is MText m && mask) { m.BackgroundFill = true; m.UseBackgroundColor = true; masked++; }
            }
            foreach (var owner in Galrano.DwgSlim.Slim.AllOwners(db, tr))
            {
                var seen = new HashSet<string>();
                foreach (ObjectId id in owner)
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    if (o.Duplicates && e is Line line)
                    {
                        // Ends in either order: a line drawn backwards over another is the same line.
                        var ends = new[] { Key(line.StartPoint), Key(line.EndPoint) }.OrderBy(k => k, StringComparer.Ordinal).ToArray();
                        bool isZero = line.Length < Tol;
                        if (isZero || !seen.Add(line.LayerId + " " + ends[0] + " " + ends[1]))
                        {
                            line.UpgradeOpen(); line.Erase();
                            if (isZero) zero++; else dup++;
                            continue;
                        }
                    }
                    each(e);
                    if (e is BlockReference br)
                        foreach (ObjectId a in br.AttributeCollection) each((Entity)tr.GetObject(a, OpenMode.ForRead));
                }
            }
            say(dup, "删重叠的重复直线：{0} 条");
            say(zero, "删零长度线：{0} 条");
            say(kept, "淡显图层上的文字、标注保持原色：{0} 个");
            say(forced, "对象颜色/线型/线宽改随层：{0} 个");
            say(masked, "多行文字加背景遮罩：{0} 个");
        }

        static string Key(Autodesk.AutoCAD.Geometry.Point3d p) => $"{Math.Round(p.X / Tol)},{Math.Round(p.Y / Tol)},{Math.Round(p.Z / Tol)}";

        /// <summary>"8" (ACI 1–255) or "R,G,B"; null when unreadable.</summary>
        static Color? ColorOf(string s)
        {
            var t = s.Split(',');
            if (t.Length == 3 && byte.TryParse(t[0].Trim(), out var r) && byte.TryParse(t[1].Trim(), out var g) && byte.TryParse(t[2].Trim(), out var b)) return Color.FromRgb(r, g, b);
            return t.Length == 1 && short.TryParse(s, out var i) && i >= 1 && i <= 255 ? Color.FromColorIndex(ColorMethod.ByAci, i) : null;
        }

        static bool Same(Color a, Color b) => a.ColorMethod == b.ColorMethod && a.ColorIndex == b.ColorIndex && a.ColorValue.ToArgb() == b.ColorValue.ToArgb();

        /// <summary>The standard lineweight nearest to mm.</summary>
        static LineWeight Weight(double mm) =>
            Enum.GetValues(typeof(LineWeight)).Cast<LineWeight>().Where(w => w >= 0).OrderBy(w => Math.Abs((int)w - mm * 100)).First();
    }
}
