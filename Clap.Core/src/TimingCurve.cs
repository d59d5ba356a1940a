using System;

namespace Clap.Core;

/// <summary>
/// A cubic Bézier timing curve with control points (X1, Y1) and (X2, Y2) - what
/// Core Animation expresses as a timing function.
/// </summary>
public readonly record struct TimingCurve(double X1, double Y1, double X2, double Y2)
{
    public static readonly TimingCurve Linear = new TimingCurve(0, 0, 1, 1);
    public static readonly TimingCurve EaseIn = new TimingCurve(0.42, 0, 1, 1);
    public static readonly TimingCurve EaseOut = new TimingCurve(0, 0, 0.58, 1);
    public static readonly TimingCurve EaseInEaseOut = new TimingCurve(0.42, 0, 0.58, 1);

    private static double Bezier(double t, double p1, double p2)
    {
        double s = 1 - t;
        // This is the Bézier coordinate with the end points fixed at 0 and 1.
        return 3 * s * s * t * p1 + 3 * s * t * t * p2 + t * t * t;
    }

    /// <summary>
    /// This is the derivative of Bezier with respect to t, used for the Newton steps.
    /// </summary>
    private static double Slope(double t, double p1, double p2)
    {
        double s = 1 - t;
        return 3 * s * s * p1 + 6 * s * t * (p2 - p1) + 3 * t * t * (1 - p2);
    }

    /// <summary>The curve's value at progress x - Newton steps from the matching parameter, bisection (monotone on the curve as a function of time) as the fallback.</summary>
    public double Evaluate(double x)
    {
        x = CGMath.Clamp(x, 0, 1);
        // The ends return at once, with no search.
        if (x == 0 || x == 1) return x;
        double t = x;
        for (int i = 0; i < 8; i++)
        {
            double error = Bezier(t, X1, X2) - x;
            if (Math.Abs(error) < 1e-7) return Bezier(t, Y1, Y2);
            double slope = Slope(t, X1, X2);
            // A near-flat slope would make the Newton step blow up, so the search moves to
            // bisection.
            if (Math.Abs(slope) < 1e-6) break;
            t -= error / slope;
        }
        double lo = 0, hi = 1;
        t = x;
        // Bisection assumes the X coordinate rises with t, which holds when X1 and X2 lie in [0,
        // 1].
        for (int i = 0; i < 60; i++)
        {
            double error = Bezier(t, X1, X2);
            if (Math.Abs(error - x) < 1e-9) break;
            if (error < x) lo = t; else hi = t;
            t = (lo + hi) / 2;
        }
        return Bezier(t, Y1, Y2);
    }
}
