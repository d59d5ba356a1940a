/*
 * Models each display stage as a nested record, so states compare by value and carry only
 * stage-specific data.
 */
namespace Clap.Overlay.Chrome;

public abstract record HudState
{
    public sealed record Starting : HudState;

    public sealed record Capturing(double Fraction) : HudState;

    /// <summary>
    /// Elapsed and Total travel with Fraction, so one state holds both progress and timing.
    /// </summary>
    public sealed record Recording(double Fraction, double Elapsed, double Total) : HudState;

    public sealed record Saving : HudState;

    public sealed record Done : HudState;

    public sealed record Cancelled : HudState;

    public sealed record Failed(string Message) : HudState;
}
