namespace Clap.Core;

/// <summary>
/// Scalar helpers with CoreGraphics / Swift semantics, shared by all parts.
/// </summary>
public static class CGMath
{
    /// <summary>
    /// Swift's rounded(): halves go away from zero, so 2.5 gives 3 and -2.5 gives -3 (Math.Round
    /// alone would give 2, banker's rounding).
    /// </summary>
    public static double Rounded(double value) => Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// min(max(value, lower), upper). Unlike Math.Clamp it never throws: when the limits cross
    /// (lower &gt; upper) the upper limit wins.
    /// </summary>
    public static double Clamp(double value, double lower, double upper) => Math.Min(Math.Max(value, lower), upper);
}
