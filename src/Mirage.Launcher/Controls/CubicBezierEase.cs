using System.Windows.Media.Animation;

namespace Mirage.Launcher.Controls;

/// <summary>A CSS cubic-bezier(x1, y1, x2, y2) timing curve; the default eases in and out.</summary>
public sealed class CubicBezierEase : IEasingFunction
{
    public double X1 { get; init; } = 0.42;
    public double Y1 { get; init; }
    public double X2 { get; init; } = 0.58;
    public double Y2 { get; init; } = 1;

    public double Ease(double normalizedTime)
    {
        double x = Math.Clamp(normalizedTime, 0, 1);
        // Solves bezier_x(s) = x by bisection (x is monotonic in s for 0 ≤ x1, x2 ≤ 1), then reads y.
        double lo = 0, hi = 1, s = x;
        for (int i = 0; i < 32; i++)
        {
            s = (lo + hi) / 2;
            if (Bezier(s, X1, X2) < x) lo = s; else hi = s;
        }
        return Bezier(s, Y1, Y2);
    }

    private static double Bezier(double s, double p1, double p2)
    {
        double u = 1 - s;
        return 3 * u * u * s * p1 + 3 * u * s * s * p2 + s * s * s;
    }
}
