using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Clap.Core;

/// The auto-suggestion pass: click bursts plus keyboard activity to the zoom segments they'd earn.
/// Deliberately simple — the author corrects these.
public static class ZoomPlanner
{
    public const double BurstGap = 3;
    public const double BurstReach = 0.4;
    public const double Lead = 0.8;
    public const double Hold = 1.5;
    public const double MinimumLength = 1.2;
    public const double MergeGap = 0.8;
    public const double DefaultScale = 2;
    /// The narrowest the zoomed view is wanted to get, in capture points, before the scale is walked back.
    public const double MinimumViewWidth = 640;

    /// The deepest zoom a recording of this width has the pixels for: no deeper than the segment maximum, nor than leaves <see cref="MinimumViewWidth"/> in view.
    public static double MaxScale(int videoWidth) => Math.Min(ZoomSegment.Scales.Item2, videoWidth / MinimumViewWidth);

    /// The suggestion for a track's visible clicks and keys.
    public static List<ZoomSegment> Suggest(PointerTrack track)
        => Suggest(track.VisibleClicks, track.Keys, track.Duration, track.Geometry.VideoWidth, track.Geometry.VideoHeight);

    /// The whole pass over a track's in-range clicks and keys.
    public static List<ZoomSegment> Suggest(IReadOnlyList<PointerTrack.Click> clicks, IReadOnlyList<double> keys, double duration, int videoWidth, int videoHeight)
    {
        // A 1280-wide capture caps the scale at 2; one 960 wide falls to 1.5.
        var scale = Math.Min(DefaultScale, MaxScale(videoWidth));
        // The negated comparisons also return nothing when scale or duration is NaN, not just when
        // they are too small.
        if (!(scale >= ZoomSegment.Scales.Item1) || !(duration > 0)) return new();

        double w = videoWidth, h = videoHeight;
        var bursts = new List<List<PointerTrack.Click>>();
        foreach (var click in clicks.OrderBy(c => c.T))
        {
            // A click joins the last burst only if it comes within 3 s of that burst's last click
            // and lies within 40% of the frame's width and height of the burst's average position.
            if (bursts.Count > 0 && bursts[^1] is { Count: > 0 } last
                && click.T - last[^1].T <= BurstGap
                && Math.Abs(click.X - last.Average(c => c.X)) <= BurstReach * w
                && Math.Abs(click.Y - last.Average(c => c.Y)) <= BurstReach * h) last.Add(click);
            else bursts.Add([click]);
        }
        var sortedKeys = keys.Order().ToArray();
        var segments = bursts.Select(b =>
        {
            var from = b[0].T;
            var to = b[^1].T + Hold;
            // Keys are visited in ascending order, so each one that extends the end can bring the
            // next key into range: keys typed steadily keep the zoom held.
            foreach (var k in sortedKeys) if (k > from && k <= to) to = Math.Max(to, k + Hold);
            var start = from - Lead;
            // A click at 10 s gives 9.2 to 11.5, already 2.3 s long; the 1.2 s floor only applies
            // once clamping or other constants change.
            if (to - start < MinimumLength) to = start + MinimumLength;
            return (Math.Max(0d, start), Math.Min(duration, to));
        })
        .Where(s => s.Item2 - s.Item1 >= 0.5)
        .ToList();
        var merged = new List<(double, double)>();
        foreach (var s in segments)
        {
            // Segments come from bursts in time order, so only the last merged one can overlap or
            // nearly touch the next; gaps under 0.8 s are joined.
            if (merged.Count > 0 && s.Item1 - merged[^1].Item2 < MergeGap) merged[^1] = (merged[^1].Item1, Math.Max(merged[^1].Item2, s.Item2));
            else merged.Add(s);
        }
        return merged.Select((s, i) => new ZoomSegment(R3(s.Item1), R3(s.Item2), scale, ZoomFocus.Auto, true,
            // A seeded id, not a random one: re-running the suggester over the same clicks makes the same ids.
            SuggestionId(i))).ToList();
    }

    /// The seeded id a suggested segment gets, from its index.
    internal static Guid SuggestionId(int i) => Guid.Parse(string.Create(CultureInfo.InvariantCulture, $"5A000000-0000-4000-8000-{i:D12}"));

    private static double R3(double v) => CGMath.Rounded(v * 1000) / 1000;
}
