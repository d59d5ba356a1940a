namespace Clap.Core;

/// Watches frame brightness and reports once the camera's auto-exposure has stopped moving.
public sealed class ExposureSettling
{
    /// Seconds to wait at least, whatever the brightness does.
    public const double Minimum = 0.4;
    /// Seconds back the current brightness is compared against.
    public const double Window = 1.0 / 3.0;
    /// Smallest allowed change, in brightness levels.
    public const double Levels = 3;
    /// Allowed change as a share of the current brightness.
    public const double Share = 0.06;

    private double? _first;
    private readonly List<(double T, double Brightness)> _samples = new();

    public bool IsSettled { get; private set; }

    public bool Add(double brightness, double t)
    {
        // Once settled it stays settled; later samples are ignored.
        if (IsSettled) return true;

        var first = _first ??= t;
        _samples.Add((t, brightness));
        // Keeps a little more than one window of history so a reference at least a window old can
        // still be found.
        _samples.RemoveAll(s => s.T < t - Window - 0.2);
        // Never settles before the minimum time since the first sample, even if brightness is
        // steady.
        if (t - first < Minimum) return false;

        // The newest sample at least a window old.
        (double T, double Brightness)? reference = null;
        for (var i = _samples.Count - 1; i >= 0; i--)
        {
            // The small tolerance keeps a sample exactly one window back from being missed through
            // floating-point error.
            if (_samples[i].T <= t - Window + 1e-6)
            {
                reference = _samples[i];
                break;
            }
        }
        // No sample is old enough yet, so settling can't be judged on this call.
        if (reference is not { } r) return false;

        // Settled once the change over the last window is within the larger of 3 levels or 6% of
        // current brightness; e.g. at brightness 200 the bound is 12, at 30 it is 3.
        IsSettled = Math.Abs(brightness - r.Brightness) <= Math.Max(Levels, Share * brightness);
        return IsSettled;
    }
}
