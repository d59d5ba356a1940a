namespace Clap.Core;

/// <summary>
/// The waits used when driving native scrolling: how long a notch takes to settle,
/// and the quiet windows and timeouts for steps and repaints, in seconds.
/// </summary>
public sealed record NativeScrollTimings
{
    /// <summary>Settle window for a notch's motion, seconds.</summary>
    public double MotionTimeout { get; init; } = 0.6;

    /// <summary>Quiet window that counts a step as finished, seconds.</summary>
    public double StepQuiet { get; init; } = 0.1;

    /// <summary>Step wait timeout, seconds.</summary>
    public double StepTimeout { get; init; } = 2;

    /// <summary>Wait before looking for a repaint, seconds.</summary>
    public double RepaintWait { get; init; } = 0.22;

    /// <summary>Quiet window that counts a repaint as finished, seconds.</summary>
    public double RepaintQuiet { get; init; } = 0.1;

    /// <summary>Repaint wait timeout, seconds.</summary>
    public double RepaintTimeout { get; init; } = 1;

    /// <summary>Number of looks taken while waiting for quiet.</summary>
    public int Looks { get; init; } = 4;

    /// <summary>Quiet window per look when scrolling to a target, seconds.</summary>
    public double ScrollToQuiet { get; init; } = 0.12;

    /// <summary>Wait timeout per look when scrolling to a target, seconds.</summary>
    public double ScrollToTimeout { get; init; } = 2;
}
