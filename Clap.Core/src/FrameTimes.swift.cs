using System;
using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// When frames reach the screen, as an ascending grid of presentation times.
public sealed class FrameTimes
{
    /// The grid as movie presentation stamps, the write path's unit. Ascending, duplicates removed.
    public IReadOnlyList<MediaTime> Stamps { get; }

    /// The stamps in seconds, the read path's unit. `Stamps[i].Seconds` one for one.
    public IReadOnlyList<double> Times { get; }

    /// One refresh, the median spacing of `Times`, never zero, or `1/60` on an empty grid so a decode clock
    /// still ticks through a stream that sent nothing.
    public double Interval { get; }

    /// The refresh rate, from the tenth percentile spacing, or `60` on an empty grid.
    public double Rate { get; }

    public FrameTimes(IEnumerable<MediaTime> stamps)
    {
        // Stamps that are not numeric are dropped before sorting, since they have no place on the
        // grid.
        var sorted = stamps.Where(s => s.IsNumeric).OrderBy(s => s).ToList();
        var ordered = new List<MediaTime>(sorted.Count);
        for (var i = 0; i < sorted.Count; i++)
        {
            // Sorted input puts equal stamps side by side, so comparing with the previous one
            // drops every duplicate.
            if (i == 0 || sorted[i - 1] != sorted[i]) ordered.Add(sorted[i]);
        }
        Stamps = ordered;

        var seconds = ordered.Select(s => s.Seconds).ToArray();
        Times = seconds;

        // One gap fewer than stamps, and none for zero or one stamp, which sends both Interval and
        // Rate to their fallbacks.
        var gaps = new double[Math.Max(0, seconds.Length - 1)];
        for (var i = 0; i + 1 < seconds.Length; i++)
        {
            gaps[i] = seconds[i + 1] - seconds[i];
        }
        Array.Sort(gaps);
        // The median gap, floored at 0.0001 so a dividing caller never sees zero; gaps 1/60, 1/60,
        // 1/30 give 1/60.
        Interval = gaps.Length == 0 ? 1 / 60.0 : Math.Max(gaps[gaps.Length / 2], 0.0001);
        // The tenth percentile picks a short gap, so dropped frames do not pull the rate down; the
        // 0.001 floor caps the rate at 1000.
        Rate = gaps.Length == 0 ? 60 : 1 / Math.Max(gaps[gaps.Length / 10], 0.001);
    }

    /// A grid laid over a range, at a rate, `60` when the rate is not above one.
    /// The timescale is the rate times a thousand, so every tick bound here is an exact integer.
    public static FrameTimes Grid(double rate, MediaTimeRange range)
    {
        // A rate of one or below, zero or negative included, falls back to 60.
        var hertz = rate > 1 ? rate : 60;
        // At least one frame, even for a zero or negative duration; 0.5 s at 30 Hz gives 15
        // frames.
        var count = Math.Max(1, (int)Math.Ceiling(range.Duration.Seconds * hertz));
        // At 30 Hz the scale is 30000, so frame i sits at i*1000/30000 s, exactly i/30 s.
        var scale = (int)(hertz * 1000);
        return new FrameTimes(Enumerable.Range(0, count)
            .Select(i => range.Start + new MediaTime(i * 1000L, scale)));
    }

    /// The timeline a track plays: what lands inside an edit plays where that edit puts it, and a track with
    /// nothing inside any edit falls back to a grid at its nominal rate.
    public static FrameTimes FromSampleTable(
        IEnumerable<MediaTime> presentationStamps,
        IReadOnlyList<(MediaTimeRange Movie, MediaTimeRange Media)> edits,
        double nominalRate,
        MediaTimeRange trackRange)
    {
        var played = new List<MediaTime>();
        foreach (var t in presentationStamps)
        {
            var hit = false;
            var at = default((MediaTimeRange Movie, MediaTimeRange Media));
            foreach (var e in edits)
            {
                // The first edit whose movie range holds the stamp wins; a stamp in no edit is
                // skipped below.
                if (e.Movie.Contains(t)) { at = e; hit = true; break; }
            }
            if (!hit) continue;

            // Equal durations shift the stamp with no rescaling, keeping its exact timescale.
            if (at.Movie.Duration == at.Media.Duration)
            {
                played.Add(at.Media.Start + (t - at.Movie.Start));
            }
            else
            {
                // A stretched or squeezed edit scales the offset; the 1e-12 floor keeps a
                // zero-length movie range from dividing by zero.
                var scaled = at.Media.Duration.Seconds / Math.Max(at.Movie.Duration.Seconds, 1e-12);
                // Rescaled times are rounded to a 600000 timescale, so they may no longer be
                // exact.
                played.Add(at.Media.Start + MediaTime.FromSeconds((t - at.Movie.Start).Seconds * scaled, 600000));
            }
        }
        // Only when no stamp landed in any edit does the track fall back to the nominal-rate grid.
        return played.Count != 0 ? new FrameTimes(played) : Grid(nominalRate, trackRange);
    }

    public int Count => Times.Count;

    /// Which frame is showing a second: the last at or before it, the first when it lands before any.
    /// A binary search, `O(log n)` per call.
    public int IndexAtOrBefore(double s)
    {
        var lo = 0;
        var hi = Times.Count - 1;
        // An empty grid also returns 0, which is not a valid index, so callers must check Count
        // first.
        if (hi < 0 || s < Times[0]) return 0;
        while (lo < hi)
        {
            // Rounding mid up lets lo = mid always move forward, so the loop ends.
            var mid = (lo + hi + 1) / 2;
            if (Times[mid] <= s) lo = mid; else hi = mid - 1;
        }
        return lo;
    }

    /// How far a second has travelled from frame `k` toward frame `k + 1`, `0` on the last frame, where the
    /// decode clock pauses rather than extrapolating past anything the grid knows.
    public double Phase(double s, int k)
    {
        // The last frame, or a k outside the grid, has no next frame to move toward.
        if (k < 0 || k >= Times.Count || k + 1 >= Times.Count) return 0;
        var upper = Times[k + 1];
        // The span is clipped to at most one Interval before the next frame, so a long gap is
        // crossed only in its last refresh.
        var lower = Math.Max(Times[k], upper - Interval);
        // Clamped to 0..1; a zero-width span gives 0.
        return upper > lower ? Math.Min(Math.Max((s - lower) / (upper - lower), 0), 1) : 0;
    }
}
