using System;
using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// <summary>
/// The order clips play in, and how speed games fall onto them.
/// </summary>
public sealed record EditSequence
{
    public ValueArray<PlacedClip> Placed { get; }
    public double Duration { get; }

    public EditSequence(IReadOnlyList<Clip> clips, IReadOnlyList<SlowMo>? slowMos = null)
    {
        // One game at a time along the edit, so stacked ones don't fight over speed.
        var games = new List<SlowMo>();
        foreach (var g in (slowMos ?? Array.Empty<SlowMo>()).OrderBy(s => s.Start))
        {
            var placed = g;
            // Pushes a game's start up to the end of the last kept one, so overlapping games are
            // trimmed rather than dropped. A game left empty after the trim, or with a zero,
            // negative or non-finite speed, is skipped.
            placed.Start = Math.Max(placed.Start, games.Count > 0 ? games[^1].End : placed.Start);
            if (placed.End > placed.Start && placed.Speed > 0 && double.IsFinite(placed.Speed))
            {
                games.Add(placed);
            }
        }

        var cursor = 0.0;
        var arr = new PlacedClip[clips.Count];
        for (var i = 0; i < arr.Length; i++)
        {
            // Each clip starts where the previous one ended on the edit, so Duration is the sum of
            // the stretched clip lengths.
            arr[i] = new PlacedClip(clips[i], cursor, games);
            cursor = arr[i].End;
        }
        Placed = ValueArray<PlacedClip>.Own(arr);
        Duration = cursor;
    }

    // ───── Queries ─────

    /// <summary>Clip under edit time t. At a boundary, the one that's about to play.</summary>
    public int? Index(double t)
    {
        if (Placed.IsEmpty)
        {
            return null;
        }
        var x = CGMath.Clamp(t, 0, Duration);
        for (var i = Placed.Count - 1; i >= 0; i--)
        {
            // Walks from the last clip back so that at a shared boundary the later clip wins. The
            // 1e-9 slack keeps rounding in Start from handing a boundary back to the earlier clip.
            if (Placed[i].Start <= x + 1e-9)
            {
                return i;
            }
        }
        // Only reached if no Start passes the check; the first clip starts at 0, so this should
        // not normally happen.
        return 0;
    }

    /// <summary>Source time at edit time t.</summary>
    public double? SourceTime(double t) => Index(t) is { } i ? Placed[i].SourceTime(t) : null;

    /// <summary>
    /// Start of the run of clips that join end to end here.
    /// </summary>
    public double ContinuousStart(int i)
    {
        if (i < 0 || i >= Placed.Count)
        {
            return 0;
        }
        var start = i;
        // Clips join when one's source end meets the next one's source start within 1e-6, e.g.
        // source 0..5 then 5..8 returns 0 for index 1.
        while (start > 0 && Math.Abs(Placed[start - 1].Clip.End - Placed[start].Clip.Start) < 1e-6)
        {
            start--;
        }
        return Placed[start].Clip.Start;
    }

    /// <summary>Where source time s shows up, in every clip that carries it.</summary>
    public List<double> OutputTimes(double s) => Placed
        .Where(p => p.ContainsSource(s))
        .Select(p => p.OutputTime(s))
        .ToList();

    /// <summary>
    /// The edited parts that carry a source range, one piece per clip.
    /// Asking where just 0..10 survives finds all of it, not a clip's worth.
    /// </summary>
    public List<Piece> Pieces(double sourceStart, double sourceEnd)
    {
        var pieces = new List<Piece>();
        for (var i = 0; i < Placed.Count; i++)
        {
            var p = Placed[i];
            var s = Math.Max(sourceStart, p.Clip.Start);
            var e = Math.Min(sourceEnd, p.Clip.End);
            // A clip that only touches the range at one point yields no piece. HasStart and HasEnd
            // tell whether the asked range's own ends fall inside this clip.
            if (e > s + 1e-9)
            {
                pieces.Add(new Piece(i, p.OutputTime(s), p.OutputTime(e),
                    sourceStart >= p.Clip.Start - 1e-9, sourceEnd <= p.Clip.End + 1e-9));
            }
        }
        return pieces;
    }

    public readonly record struct Span(
        double SourceStart, double SourceEnd, double Speed,
        double OutputStart, double OutputEnd, bool Muted, bool Smooth)
    {
        public double Length => OutputEnd - OutputStart;
    }

    /// <summary>
    /// One clip on the edit. Each speed game it meets becomes stretches
    /// of their own speed.
    /// </summary>
    public sealed record PlacedClip
    {
        public Clip Clip { get; }
        public double Start { get; }
        public double End { get; }
        public ValueArray<Span> Spans { get; }
        public double Length => End - Start;

        public PlacedClip(Clip clip, double start, IReadOnlyList<SlowMo>? slowMos = null)
        {
            Clip = clip;
            Start = start;
            var pieces = new List<(double s, double e, double speed, bool muted, bool smooth)>();
            var at = clip.Start;
            void Add(double a, double b, double speed, bool muted, bool smooth)
            {
                // Clamping to `at` keeps stretches from overlapping or going backwards, and
                // clamping to clip.End keeps them inside the clip.
                a = Math.Max(a, at);
                b = Math.Min(b, clip.End);
                if (!(b > a + 1e-12))
                {
                    return;
                }
                // Neighbours with the same speed, mute and smooth flags are merged into one
                // stretch, so the span count stays small.
                if (pieces.Count > 0 && Math.Abs(pieces[^1].speed - speed) < 1e-12
                    && pieces[^1].muted == muted && pieces[^1].smooth == smooth)
                {
                    pieces[^1] = pieces[^1] with { e = b };
                }
                else
                {
                    pieces.Add((a, b, speed, muted, smooth));
                }
                at = b;
            }
            foreach (var g in slowMos ?? Array.Empty<SlowMo>())
            {
                if (!(g.End > clip.Start && g.Start < clip.End))
                {
                    continue;
                }
                // Fills the gap before the game at the clip's own speed. A game that started
                // before `at` adds nothing here.
                Add(at, g.Start, clip.Speed, clip.Muted, false);
                foreach (var (s, e, m) in g.Profile(clip.Speed))
                {
                    // Smooth applies only to stretches slower than normal speed; a stretch that
                    // merely plays muted or fast is not smoothed.
                    Add(s, e, m, clip.Muted || g.Muted, g.Smooth && m < 1 - 1e-9);
                }
            }
            // Covers whatever is left after the last game at the clip's own speed.
            Add(at, clip.End, clip.Speed, clip.Muted, false);

            var put = start;
            var arr = new Span[pieces.Count];
            for (var i = 0; i < arr.Length; i++)
            {
                var (s, e, speed, muted, smooth) = pieces[i];
                var output = put;
                // Edit length is source length over speed: 2s of source at speed 0.5 takes 4s of
                // edit.
                put += (e - s) / speed;
                arr[i] = new Span(s, e, speed, output, put, muted, smooth);
            }
            Spans = ValueArray<Span>.Own(arr);
            End = put;
        }

        public Span? SpanAt(double t)
        {
            if (Spans.IsEmpty)
            {
                return null;
            }
            var low = 0;
            var high = Spans.Count - 1;
            while (low < high)
            {
                // Rounding mid up keeps `low = mid` moving forward. The result is the last span
                // starting at or before t, or the first span when t is earlier than all of them.
                var mid = (low + high + 1) / 2;
                if (Spans[mid].OutputStart <= t)
                {
                    low = mid;
                }
                else
                {
                    high = mid - 1;
                }
            }
            return Spans[low];
        }

        public Span? SpanAtSource(double s)
        {
            if (Spans.IsEmpty)
            {
                return null;
            }
            var low = 0;
            var high = Spans.Count - 1;
            while (low < high)
            {
                var mid = (low + high + 1) / 2;
                if (Spans[mid].SourceStart <= s)
                {
                    low = mid;
                }
                else
                {
                    high = mid - 1;
                }
            }
            return Spans[low];
        }

        /// <summary>Source time at edit time t, held to this clip.</summary>
        public double SourceTime(double t)
        {
            // Written as !(t > Start) so a NaN t also maps to the clip start.
            if (!(t > Start))
            {
                return Clip.Start;
            }
            if (!(t < End))
            {
                return Clip.End;
            }
            var span = SpanAt(t) ?? (Span?)null;
            // Clamping to the span keeps rounding from stepping into the next span's source range.
            return span is { } sp ? CGMath.Clamp(sp.SourceStart + (t - sp.OutputStart) * sp.Speed, sp.SourceStart, sp.SourceEnd) : Clip.Start;
        }

        /// <summary>Source time at t, extended past the ends at the end clips' speeds.</summary>
        public double SourceTimeExtrapolating(double t)
        {
            if (t <= Start)
            {
                return Clip.Start + (t - Start) * (Spans.IsEmpty ? Clip.Speed : Spans[0].Speed);
            }
            if (t >= End)
            {
                return Clip.End + (t - End) * (Spans.IsEmpty ? Clip.Speed : Spans[^1].Speed);
            }
            return SourceTime(t);
        }

        /// <summary>Where source time s lands on the edit.</summary>
        public double OutputTime(double s)
        {
            if (s <= Clip.Start)
            {
                // Outside the clip the mapping goes on at the speed of the nearest end span, so a
                // source time just before the clip gets an edit time just before Start.
                return Start + (s - Clip.Start) / (Spans.IsEmpty ? Clip.Speed : Spans[0].Speed);
            }
            if (s >= Clip.End)
            {
                return End + (s - Clip.End) / (Spans.IsEmpty ? Clip.Speed : (Spans[^1]).Speed);
            }
            if (SpanAtSource(s) is not { } sp)
            {
                return Start;
            }
            return sp.OutputStart + (s - sp.SourceStart) / sp.Speed;
        }

        /// <summary>The speed at a source time.</summary>
        public double SpeedAtSource(double s) => SpanAtSource(s) is { } sp ? sp.Speed : Clip.Speed;

        /// <summary>
        /// Half-open, so a source time on the boundary of two joined clips belongs to the later one
        /// only.
        /// </summary>
        public bool ContainsSource(double s) => s >= Clip.Start && s < Clip.End;
    }

    /// <summary>A stretch of one clip that reaches the edit.</summary>
    public readonly record struct Piece(int ClipIndex, double Start, double End, bool HasStart, bool HasEnd);
}
