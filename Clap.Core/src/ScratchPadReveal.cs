using System;

namespace Clap.Core;

/// <summary>
/// The touchpad's reveal: where the mask's incoming edge stands as the pad rises,
/// a straight sweep across the rect with smoothstepped bends at either end.
/// </summary>
public static class ScratchPadReveal
{
    /// <summary>How far the strip fades in at its incoming edge.</summary>
    public const double FadesIn = 60;

    /// <summary>
    /// Where the mask's incoming edge stands at progress <paramref name="q"/>: a straight run from
    /// <paramref name="edge"/> across the rect's <paramref name="height"/>, bent at each end over a knee
    /// set by <paramref name="reach"/>.
    ///
    /// <paramref name="hidden"/> pulls the edge that far upwards at rest, easing off over the first knee.
    /// </summary>
    /// <param name="q">progress across the reveal.</param>
    public static double EdgeMiddle(double q, double edge, double reach, double height, double hidden = 0)
    {
        double Smooth(double x) { double c = CGMath.Clamp(x, 0, 1); return c * c * (3 - 2 * c); }
        // The floor of 1 keeps the knee division from hitting zero when the height is at or below
        // the edge.
        double dir = Math.Max(height - edge, 1);
        double spline = edge + q * dir;
        // The knee is capped at 0.45 so the two bends never overlap across the middle.
        double knee = Math.Min(2 * reach / dir, 0.45);
        // The sag is the full -hidden at q = 0 and gone once q reaches the knee.
        double sag = knee == 0 ? (q > 0 ? 0 : -hidden) : -hidden * (1 - Smooth(q / knee));
        // The end bend adds up to reach over the last knee of progress, so at q = 1 the edge
        // stands at height + reach.
        double sine = knee == 0 ? 0 : reach * Smooth((q - (1 - knee)) / knee);
        return spline + sag + sine;
    }
}
