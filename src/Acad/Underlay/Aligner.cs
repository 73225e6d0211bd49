/*
 * Finds the rotation, scale and shift that carry one segment list, the probe, onto another, the
 * base, using geometry only. Solve keeps the longest segments and correlates their angle
 * histograms to get candidate rotations. It optionally correlates log-length histograms to get
 * candidate scales. For every rotation and scale it votes on a shift grid, scores each guess by
 * matched segments, and refines the winner by least squares. Pairs is the shared matcher behind
 * Score and Refine, and all three look base segments up in angle buckets that Solve builds before
 * any candidate is tested.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Galrano.Acad.Underlay;

/// <summary>
/// 图形自动对位。
/// 这里不假设任何图层/符号，只看几何：①取最长的直线段
/// ②角度直方图互相关得旋转 ③长度直方图互相关得比例 ④空间直方图投票得平移 ⑤再用最小二乘精修。
/// </summary>
internal static class Aligner
{
    /// <summary>
    /// The bins cover half a turn, since the histogram folds a direction and its reverse together,
    /// so one bin is 0.05°.
    /// </summary>
    private const int AngBins = 3600;          // 0.05°
    /// <summary>
    /// This is the bin width on the natural-log length axis, so one step is a length ratio of about
    /// 1.002.
    /// </summary>
    private const double LnStep = 0.002;       // ln 长度分辨 0.2%

    /// <summary>
    /// 取最长的 n 条线段用于直方图。
    /// </summary>
    private static List<Seg> Longest(List<Seg> s, int n)
    {
        return s.OrderByDescending(x => x.Len).Take(n).ToList();
    }

    /// <summary>角度直方图：每条线按长度投到所在方向的格上，并向两侧邻格各分一半；结果归一化。</summary>
    private static double[] AngleHist(List<Seg> s)
    {
        var h = new double[AngBins];
        foreach (var q in s)
        {
            // The % folds the angle modulo half a turn; for example, π/4 lands in bin 900 and 5π/4
            // lands there too.
            double a = q.Ang / Math.PI * AngBins % AngBins;
            int i = (int)a % AngBins;
            // The centre bin gets the full length and each neighbour half of it; wrapping with %
            // keeps bins 0 and 3599 adjacent.
            h[i] += q.Len;                          // 两侧邻格各加一半
            h[(i + 1) % AngBins] += q.Len * 0.5;
            h[(i + AngBins - 1) % AngBins] += q.Len * 0.5;
        }
        double sum = h.Sum();
        // Normalising to a total of 1 lets sets of different size correlate on the same scale, and
        // an empty list stays all zero.
        if (sum > 0) for (int i = 0; i < AngBins; i++) h[i] /= sum;
        return h;
    }

    /// <summary>找直方图的前 k 个峰，峰与峰的循环距离不小于 sep。</summary>
    private static List<double> TopPeaks(double[] score, int k, int sep, Func<int, double> toValue)
    {
        var order = Enumerable.Range(0, score.Length).OrderByDescending(i => score[i]).ToList();
        var chosen = new List<double>();
        var used = new List<int>();
        foreach (int i in order)
        {
            // This is a greedy pick in score order: an index within sep bins of one already taken,
            // measured around the wrap, is skipped. Fewer than k values come back if the array
            // runs out.
            if (used.Any(u => Math.Min(Math.Abs(u - i), score.Length - Math.Abs(u - i)) < sep)) continue;
            used.Add(i);
            chosen.Add(toValue(i));
            if (chosen.Count >= k) break;
        }
        return chosen;
    }

    /// <summary>
    /// 求变换：probe → base（probe 是被移动的那个）。
    /// </summary>
    public static AlignResult? Solve(List<Seg> A, List<Seg> B, bool allowScale, Action<string>? log)
    {
        var A1 = Longest(A, 3000);
        var B1 = Longest(B, 6000);
        // Fewer than four segments on either side gives no result.
        if (A1.Count < 4 || B1.Count < 4) return null;

        var ha = AngleHist(A1);
        var hb = AngleHist(B1);

        // ---- ② 旋转：角度直方图循环互相关；θ 与 θ+180° 都要试 -------------
        var corr = new double[AngBins];
        for (int sh = 0; sh < AngBins; sh++)
        {
            double s = 0;
            for (int i = 0; i < AngBins; i++)
                if (ha[i] > 0) s += ha[i] * hb[(i + sh) % AngBins];
            corr[sh] = s;
        }
        // Peak index k becomes k·π/3600 radians. Because the histogram cannot tell θ from θ+π,
        // both are kept, giving up to six rotations.
        var thetas = TopPeaks(corr, 3, 20, k => k * Math.PI / AngBins).SelectMany(t => new[] { t, t + Math.PI }).ToList();

        // ---- ③ 比例：长度直方图（对数）互相关 -----------------------------
        var scales = new List<double> { 1.0 };
        if (allowScale)
        {
            double lo = Math.Log(Math.Max(1e-9, Math.Min(A1.Min(x => x.Len), B1.Min(x => x.Len))));
            // lo is the log of the shortest length in either set, floored at 1e-9, and nb reaches
            // past the longest length by slack bins, so the (int) indices below stay in range.
            int nb = (int)((Math.Log(Math.Max(A1.Max(x => x.Len), B1.Max(x => x.Len))) - lo) / LnStep) + 3;
            var ha2 = new double[nb];
            var hb2 = new double[nb];
            foreach (var q in A1) ha2[(int)((Math.Log(q.Len) - lo) / LnStep)]++;
            foreach (var q in B1) hb2[(int)((Math.Log(q.Len) - lo) / LnStep)]++;
            int maxShift = nb;
            var corrL = new double[2 * maxShift + 1];
            for (int sh = -maxShift; sh <= maxShift; sh++)
            {
                double s = 0;
                for (int i = Math.Max(0, -sh); i < nb && i + sh < nb; i++)
                    if (ha2[i] > 0) { int j = i + sh; s += ha2[i] * (hb2[j] + 0.5 * ((j > 0 ? hb2[j - 1] : 0) + (j < nb - 1 ? hb2[j + 1] : 0))); }
                corrL[sh + maxShift] = s;
            }
            // Shift sh sits at index sh+maxShift and means base lengths are exp(sh·LnStep) times
            // probe lengths; for example, sh=347 gives about 2.0.
            scales = TopPeaks(corrL, 4, 10, i => Math.Exp((i - maxShift) * LnStep));
            // Scale 1 is added when no peak lies within LnStep of it.
            if (!scales.Any(s => Math.Abs(s - 1.0) < LnStep)) scales.Add(1.0);
        }

        // ---- ④ 平移：给定 θ、s，候选线段互相重合处票数最多 ---------------
        var cx0 = B1.Min(x => x.Mx);
        var cy0 = B1.Min(x => x.My);
        var cx1 = B1.Max(x => x.Mx);
        var cy1 = B1.Max(x => x.My);
        double diag = Math.Sqrt((cx1 - cx0) * (cx1 - cx0) + (cy1 - cy0) * (cy1 - cy0));
        // The tolerance is 0.02% of the diagonal of the base Mx/My spread; a diagonal of 10000
        // gives 2, and 1e-6 is the floor.
        double tol = Math.Max(diag * 2e-4, 1e-6);

        var byAng = new List<Seg>[1800];            // 按角度分桶底图线段
        for (int i = 0; i < 1800; i++) byAng[i] = new List<Seg>();
        // There are 1800 buckets of 0.1° over half a turn, and every lookup also reads the two
        // neighbouring buckets to cover bucket edges.
        foreach (var q in B1) byAng[(int)(q.Ang / Math.PI * 1800) % 1800].Add(q);

        AlignResult? best = null;
        // A1 is sorted longest first, so voting and scoring use the 1500 longest probe segments.
        var probe = A1.Take(1500).ToList();
        foreach (double th in thetas)
            foreach (double s in scales)
            {
                double c = Math.Cos(th) * s, sn = Math.Sin(th) * s;
                // 候选：probe 的每个（角度，长度）模式对应到 base 上一个桶，投位移票
                var votes = new Dictionary<(long, long), int>();
                var cand = new List<(double x, double y)>();
                foreach (var p in probe)
                {
                    double px = p.Mx * c - p.My * sn, py = p.Mx * sn + p.My * c;
                    // The probe point is turned and scaled about the origin, and its angle is
                    // turned by th and folded back into [0, π).
                    double ra = (p.Ang + th) % Math.PI;
                    if (ra < 0) ra += Math.PI;
                    double len = p.Len * s;
                    int ai = (int)(ra / Math.PI * 1800) % 1800;
                    for (int k = -1; k <= 1; k++)
                        foreach (var b in byAng[(ai + k + 1800) % 1800])
                        {
                            // Only base segments within 1% of the scaled length vote, and each one
                            // votes for the shift cell, tol wide, that would bring the two
                            // together.
                            if (Math.Abs(b.Len - len) > 0.01 * b.Len) continue;
                            double dx = b.Mx - px, dy = b.My - py;
                            var key = ((long)Math.Floor(dx / tol), (long)Math.Floor(dy / tol));
                            votes.TryGetValue(key, out int v);
                            votes[key] = v + 1;
                            cand.Add((dx, dy));
                        }
                }
                if (votes.Count == 0) continue;
                // 取 3×3 邻域合计票最多的格，再对落在格附近的位移求均值
                (long, long) bk = default;
                int bv = -1;
                // Cells with a single vote are ignored unless there are fewer than 50 cells in
                // all. If every cell is filtered out, bv stays -1 and this θ and s pair is
                // skipped.
                foreach (var kv in votes.Where(kv => kv.Value >= 2 || votes.Count < 50))
                {
                    int sum = 0;
                    for (int a = -1; a <= 1; a++)
                        for (int b = -1; b <= 1; b++)
                            if (votes.TryGetValue((kv.Key.Item1 + a, kv.Key.Item2 + b), out int v2)) sum += v2;
                    if (sum > bv) { bv = sum; bk = kv.Key; }
                }
                if (bv < 0) continue;
                // This is the centre of the winning cell; candidate shifts within 2·tol of it on
                // both axes are averaged.
                double wdx = (bk.Item1 + 0.5) * tol, wdy = (bk.Item2 + 0.5) * tol;
                var fit = cand.Where(d => Math.Abs(d.x - wdx) <= 2 * tol && Math.Abs(d.y - wdy) <= 2 * tol).ToList();
                if (fit.Count == 0) continue;

                var r = new AlignResult
                {
                    Theta = th,
                    Scale = s,
                    Dx = fit.Average(d => d.x),
                    Dy = fit.Average(d => d.y),
                };
                Score(r, probe, byAng, tol);

                // Candidates are ranked by matched count alone, and on a tie the earlier one
                // stays.
                if (best == null || r.Matched > best.Matched) best = r;
            }

        if (best == null) return null;

        // ---- ⑤ 精修：最近点配对 + 最小二乘 ------------------------------
        Refine(best, probe, byAng, tol, allowScale);
        // Refine rewrites Theta, Scale and the shift, so Score runs again to report the refined
        // fit.
        Score(best, probe, byAng, tol);

        best.Theta %= 2 * Math.PI;
        log?.Invoke($"自动对位：{best.Describe()}（容差 {tol:0.##}）");
        return best;
    }

    /// <summary>probe 经 r 变换后落在底图某条线上的对。</summary>
    private static IEnumerable<(Seg p, Seg b)> Pairs(AlignResult r, List<Seg> probe, List<Seg>[] byAng, double tol)
    {
        foreach (var p in probe)
        {
            var (mx, my) = r.Apply(p.Mx, p.My);
            double ra = (p.Ang + r.Theta) % Math.PI;
            if (ra < 0) ra += Math.PI;
            double len = p.Len * r.Scale;
            int ai = (int)(ra / Math.PI * 1800) % 1800;
            Seg? best = null;
            double bd = double.MaxValue;
            for (int k = -1; k <= 1; k++)
                foreach (var b in byAng[(ai + k + 1800) % 1800])
                {
                    // Pairing is looser than voting: length may differ by 2% plus tol. The nearest
                    // base point in the three buckets counts only within 3·tol.
                    if (Math.Abs(b.Len - len) > 0.02 * b.Len + tol) continue;
                    double d = (b.Mx - mx) * (b.Mx - mx) + (b.My - my) * (b.My - my);
                    if (d < bd) { bd = d; best = b; }
                }
            if (best != null && Math.Sqrt(bd) <= tol * 3) yield return (p, best.Value);
        }
    }

    private static void Score(AlignResult r, List<Seg> probe, List<Seg>[] byAng, double tol)
    {
        int n = 0;
        double se = 0;
        foreach (var (p, b) in Pairs(r, probe, byAng, tol))
        {
            var (mx, my) = r.Apply(p.Mx, p.My);
            se += (b.Mx - mx) * (b.Mx - mx) + (b.My - my) * (b.My - my);
            n++;
        }
        r.Matched = n;
        r.Tested = probe.Count;
        // Rms is NaN when nothing matched.
        r.Rms = n > 0 ? Math.Sqrt(se / n) : double.NaN;
    }

    private static void Refine(AlignResult r, List<Seg> probe, List<Seg>[] byAng, double tol, bool allowScale)
    {
        var pairs = Pairs(r, probe, byAng, tol).ToList();
        // With fewer than three pairs, r keeps its voted values.
        if (pairs.Count < 3) return;
        // 以 probe 中心为原点做最小二乘求 θ（和 s）
        double qcx = pairs.Average(p => p.p.Mx), qcy = pairs.Average(p => p.p.My);
        double bcx = pairs.Average(p => p.b.Mx), bcy = pairs.Average(p => p.b.My);
        double m00 = 0, m01 = 0, m11 = 0;
        foreach (var (p, b) in pairs)
        {
            double px = p.Mx - qcx, py = p.My - qcy;
            double bx = b.Mx - bcx, by = b.My - bcy;
            m00 += px * bx + py * by;
            m01 += px * by - py * bx;
            // In these centred sums, m00 adds dot products, m01 adds cross products and m11 the
            // probe spread. If b is 2·p turned 90°, then m00 = 0 and m01 = 2·m11, giving θ = 90°
            // and s = 2.
            m11 += px * px + py * py;
        }
        double th = Math.Atan2(m01, m00);
        double s = allowScale && m11 > 0 ? Math.Sqrt(m00 * m00 + m01 * m01) / m11 : 1.0;
        r.Theta = th;
        r.Scale = s;
        double c = Math.Cos(th) * s, sn = Math.Sin(th) * s;
        // The shift carries the turned and scaled probe centroid onto the base centroid.
        r.Dx = bcx - (qcx * c - qcy * sn);
        r.Dy = bcy - (qcx * sn + qcy * c);
    }

    /// <summary>两点匹配：p1→q1、p2→q2 直接求变换。</summary>
    public static AlignResult TwoPoint(double p1x, double p1y, double p2x, double p2y,
        double q1x, double q1y, double q2x, double q2y, bool allowScale)
    {
        double th = Math.Atan2(q2y - q1y, q2x - q1x) - Math.Atan2(p2y - p1y, p2x - p1x);
        double lp = Math.Sqrt((p2x - p1x) * (p2x - p1x) + (p2y - p1y) * (p2y - p1y));
        double lq = Math.Sqrt((q2x - q1x) * (q2x - q1x) + (q2y - q1y) * (q2y - q1y));
        // Scale falls back to 1 when the two probe points coincide.
        double s = allowScale && lp > 1e-9 ? lq / lp : 1.0;
        double c = Math.Cos(th) * s, sn = Math.Sin(th) * s;
        // 中点对中点（中点处误差最均衡）
        double ax = (p1x + p2x) / 2, ay = (p1y + p2y) / 2;
        double bx = (q1x + q2x) / 2, by = (q1y + q2y) / 2;
        return new AlignResult
        {
            Theta = th,
            Scale = s,
            Dx = bx - (ax * c - ay * sn),
            Dy = by - (ax * sn + ay * c),
            Matched = 2,
            Tested = 2,
            Rms = 0,
        };
    }
}
