using System.Numerics;
using System.Runtime.InteropServices;

namespace Clap.Core;

/// Pauses recorded on one clock, and the mapping from that clock to a
/// timeline with the paused spans removed.
public record struct PauseTimeline : IEquatable<PauseTimeline>
{
    public ValueArray<(double Start, double? End)> Pauses { readonly get; private set; } = [];

    public PauseTimeline() { }

    /// <summary>
    /// True only when the last pause has no End. Only the final pause can be open.
    /// </summary>
    public readonly bool IsPaused => Pauses is [.., { End: null }];
    public readonly double? PausedSince => IsPaused ? Pauses[^1].Start : null;

    public void Pause(double t)
    {
        if (IsPaused) return;
        // Clamp to the previous End so pauses never overlap.
        Pauses = Pauses.Add((Math.Max(t, Pauses is [.., (_, { } prev)] ? prev : t), null));
    }

    public void Resume(double t)
    {
        if (!IsPaused) return;
        double start = Pauses[^1].Start;
        // The End is clamped to at least Start, so a pause never has negative length.
        Pauses = Pauses.SetItem(Pauses.Count - 1, (start, Math.Max(t, start)));
    }

    /// Total paused time up to — but not including — `t`.
    public readonly double PausedBefore(double t)
    {
        double total = 0;
        foreach (var (start, end) in Pauses)
        {
            // An open pause counts up to t. For example, with pauses (2, 4) and (6, null),
            // PausedBefore(7) is 2 + 1 = 3.
            total += Math.Max(0, Math.Min(end ?? t, t) - start);
        }
        return total;
    }

    public readonly bool Contains(double t)
    {
        foreach (var (start, end) in Pauses)
        {
            // Half-open: the start instant is inside a pause, and the end instant is not.
            if (t >= start && t < (end ?? double.PositiveInfinity)) return true;
        }
        return false;
    }

    /// `t` with the accumulated pauses removed; null while inside one.
    public readonly double? Shifted(double t) => Contains(t) ? null : t - PausedBefore(t);

    /// Whether any pause window intersects `[t, end)`.
    public readonly bool Overlaps(double t, double end)
    {
        foreach (var (s, e) in Pauses)
        {
            if (s < end && (e ?? double.PositiveInfinity) > t) return true;
        }
        return false;
    }

    /// Unpaused time up to `t`, stopping at the start of a pause still open.
    public readonly double Stop(double t)
    {
        // While paused, the time is frozen at the pause start. For example, with an open pause
        // from 10 and no earlier pauses, Stop(15) is 10.
        double actual = PausedSince is { } ps ? Math.Min(ps, t) : t;
        return actual - PausedBefore(actual);
    }

    /// What `Shifted` subtracts for a sample: the pause time accumulated
    /// before its presentation, or null when the sample must be dropped —
    /// non-finite, inside a pause window, or spanning several frames that
    /// reach into one.
    public readonly double? Offset(SampleTiming sample)
    {
        double t = sample.Presentation;
        if (!double.IsFinite(t) || Contains(t)) return null;
        if (sample.Count > 1)
        {
            // A NaN duration makes the end non-finite, so the overlap check is skipped.
            double last = t + sample.Duration;
            if (double.IsFinite(last) && Overlaps(t, last)) return null;
        }
        double offset = PausedBefore(t);
        // Never negative. A sample at or before the first pause gets 0, and Shifted returns it
        // unchanged.
        return offset > 0 ? offset : 0;
    }

    /// Sample timing minus the pause time accumulated before it, or null when
    /// the sample must be dropped. Units are the timeline's; see `ShiftedTicks`.
    public readonly SampleTiming? Shifted(SampleTiming sample) => Offset(sample) is { } offset
        ? offset == 0 ? sample : sample with { Presentation = sample.Presentation - offset }
        : null;

    /// `Shifted` for a tick count: converted to seconds, shifted, and
    /// converted back.
    public readonly long? ShiftedTicks(long ticks)
    {
        double seconds = ticks / (double)TimeSpan.TicksPerSecond;
        if (Shifted(seconds) is not { } shifted) return null;
        double removed = seconds - shifted;
        // Only the removed part goes through double and Round, so ticks with no pause before them
        // come back exactly.
        return removed > 0 ? ticks - (long)Math.Round(removed * TimeSpan.TicksPerSecond) : ticks;
    }

    /// A sample's presentation time, duration and frame count, in the
    /// timeline's units.
    public readonly record struct SampleTiming(
        double Presentation,
        double Duration = double.NaN,
        int Count = 1);
}
