/*
 * One straight segment as the aligner sees it: its length, its direction folded into [0, π) so
 * that a segment and its reverse fall into the same histogram bin, and its midpoint.
 */
namespace Galrano.Acad.Underlay;

internal readonly struct Seg
{
    public readonly double Len, Ang, Mx, My;

    public Seg(double x1, double y1, double x2, double y2)
    {
        double dx = x2 - x1, dy = y2 - y1;
        Len = Math.Sqrt(dx * dx + dy * dy);
        // Atan2 gives (−π, π]; adding π to a negative angle and wrapping π itself to 0 folds the
        // reverse direction onto the same value.
        double a = Math.Atan2(dy, dx);
        if (a < 0) a += Math.PI;
        Ang = a >= Math.PI ? a - Math.PI : a;
        Mx = (x1 + x2) / 2;
        My = (y1 + y2) / 2;
    }
}
