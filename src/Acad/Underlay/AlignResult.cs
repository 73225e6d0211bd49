/*
 * A similarity transform found by the aligner and how well it fits: a point is scaled, then
 * turned about the origin by Theta, then shifted by (Dx, Dy), the same order as the plugin's
 * ToMatrix. Matched of Tested probe segments landed on a base segment, with Rms their residual.
 */
namespace Galrano.Acad.Underlay;

internal sealed class AlignResult
{
    public double Theta, Scale = 1, Dx, Dy, Rms;
    public int Matched, Tested;

    /// <summary>Share of the tested probe segments that matched; 0 when none was tested.</summary>
    public double Ratio => Tested > 0 ? (double)Matched / Tested : 0;

    public (double X, double Y) Apply(double x, double y)
    {
        double c = Math.Cos(Theta) * Scale, s = Math.Sin(Theta) * Scale;
        return (x * c - y * s + Dx, x * s + y * c + Dy);
    }

    /// <summary>One line for the log and the result message.</summary>
    public string Describe() =>
        $"旋转 {Theta * 180 / Math.PI:0.####}°，比例 {Scale:0.######}，平移 ({Dx:0.###}, {Dy:0.###})，匹配 {Matched}/{Tested}，RMS {Rms:0.###}";
}
