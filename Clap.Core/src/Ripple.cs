namespace Clap.Core;

/// <summary>One click's ripple: a ring that grows and fades out.</summary>
public static class Ripple
{
    public const double Duration = 0.45;
    public const double StartRadius = 4;
    public const double EndRadius = 26;

    /// <summary>The ripple's front edge and the strength of its colour, at an age, or none if it's over.</summary>
    public static (double Radius, double Opacity)? At(double age)
    {
        // Written as negations so that NaN ages count as over too.
        if (!(age >= 0) || !(age < Duration)) return null;
        // An ease-out.
        var f = age / Duration;
        // For example halfway through, f of 0.5 gives a radius of 20.5 and an opacity of 0.225.
        var eased = 1 - (1 - f) * (1 - f);
        return (StartRadius + (EndRadius - StartRadius) * eased, 0.9 * (1 - f) * (1 - f));
    }

    public const double Side = 256;
    public const double RingRadius = 0.45;
    public const double DarkLineWidth = 0.075;
    public const double LightLineWidth = 0.045;
    public const double DarkOpacity = 0.35;
}
