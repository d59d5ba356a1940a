// =====================================================================
// SEQUENCE COMPOSITION — an edit sequence, as a set of composition tracks.
// Every span becomes a time range of the main video, in order, at its
// output time. Webcam, patches, the shifted layer and sound follow the
// same spans on tracks of their own.
//
// TIME ARITHMETIC
// Source time is real seconds; tracks run at Timescale, so
// ticks = floor(seconds × Timescale).
//
// For a span with source [s0, s1) and output [o0, o1):
//   ts = floor(s0·T)  te = floor(s1·T)   (te = ts + 1 if empty)
//   to = floor(o0·T)  length = floor(o1·T) − to
// Against a label [V0, V1): wl = max(ts, V0), wr = min(te, V1).
// If wr > wl: [wl, wr) is inserted at to; what the span reaches before
// or after the label is covered by stretching a hold of at most
// HoldTicks at that end.
// Otherwise: the main video inserts an empty range of te − ts; the other
// video layers hold the nearest edge of the label, stretched to te − ts.
// Finally, if te − ts ≠ length, the range is scaled to length.
// =====================================================================

namespace Clap.Core;

public static class SequenceComposition
{
    public const int Timescale = 60_000;

    public const int MainID = 1;
    public const int NextID = 2;
    public const int WebcamID = 3;
    public const int BeneathID = 4;
    public const int PointerPatchID = 5;
    public const int NextPointerPatchID = 6;
    public const int FirstSoundID = 10;

    // Consecutive sound spans shorter than this are glued together
    public const double ShortSpan = 0.1;

    // A tenth of a 24 fps frame period
    public static readonly long HoldTicks = Time(1d / 240);

    /// <summary>
    /// Uses floor rather than rounding, so both ends of a span round down together. For example,
    /// 1/240 s gives 250 ticks.
    /// </summary>
    public static long Time(double s) => MediaTime.FromSeconds(s, Timescale).Value;

    /// <summary>
    /// Rescales to the track timescale, so labels and span ticks are compared in the same units.
    /// </summary>
    public static long Ticks(MediaTime t) => t.ConvertScale(Timescale).Value;

    // Places a secondary video source along the given spans, its source
    // time shifted by `shift`. Overlap with the source's range is inserted
    // as is; a span wholly outside the range holds the nearest edge.
    internal static void PlaceHeld(
        MediaTimeRange source, CompositionTrack track,
        IEnumerable<EditSequence.Span> stretches, double shift = 0)
    {
        var label = (ts: Ticks(source.Start), te: Ticks(source.End));

        foreach (var p in stretches)
        {
            var to = Time(p.OutputStart);
            var t = Time(p.OutputEnd) - to;
            if (t <= 0) continue;

            var ts = Time(p.SourceStart + shift);
            var te = Time(p.SourceEnd + shift);
            // Forces at least one tick, so a zero-length or reversed source span still places a
            // single frame rather than nothing.
            if (te - ts <= 0) te = ts + 1;

            // The hold cannot be longer than the label itself. An empty or inverted label gives
            // hold ≤ 0, and every span is then skipped, so the track stays empty.
            var hold = Math.Min(HoldTicks, label.te - label.ts);
            if (hold <= 0) continue;

            var wl = Math.Max(ts, label.ts);
            var wr = Math.Min(te, label.te);
            if (wr - wl > 0)
            {
                track.InsertTimeRange(wl, wr - wl, to);
                var wu = Math.Min(hold, wr - wl);
                var xs = wl - ts;
                var acc = te - wr;
                if (xs > 0)
                    track.ScaleTimeRange(to, wu, wu + xs);
                if (acc > 0)
                    track.ScaleTimeRange(to + xs + (wr - wl) - wu, wu, wu + acc);
            }
            else
            {
                // A span wholly before the label holds its first frames, and a span wholly after
                // it holds its last hold ticks.
                var inLabel = te <= label.ts ? label.ts : label.te - hold;
                track.InsertTimeRange(inLabel, hold, to);
                track.ScaleTimeRange(to, hold, te - ts);
            }

            // The last step maps the source length to the output length, so speed changes apply
            // after the edge holds are in place. Skipping a span with t ≤ 0 earlier keeps this
            // from scaling to zero.
            if (te - ts != t)
                track.ScaleTimeRange(to, te - ts, t);
        }
    }

    // ===================================================================
    // PLAN & COMPOSITION
    //
    // Each layer gets a track of its own. A sound source is kept as a
    // track only when some unmuted piece overlaps its range.
    // ===================================================================

    public sealed record Plan(
        CompositionTrack Main, CompositionTrack? Next, CompositionTrack? Webcam,
        CompositionTrack? Beneath, IReadOnlyList<CompositionTrack> Sounds,
        CompositionTrack? PointerPatch = null, CompositionTrack? NextPointerPatch = null)
    {
        public double Duration => (double)Main.End / Timescale;
    }

    // Builds every track of the sequence, each placed along the same spans.
    public static Plan Make(
        EditSequence sequence, MediaTimeRange video,
        IReadOnlyList<MediaTimeRange>? sounds = null,
        FrameTimes? frames = null,
        MediaTimeRange? webcam = null, double webcamOffset = 0,
        MediaTimeRange? beneath = null, MediaTimeRange? pointerPatch = null)
    {
        // Main video — sequential placement
        var main = new CompositionTrack(MainID);
        var videoRange = (ts: Ticks(video.Start), te: Ticks(video.End));

        var placed = sequence.Placed.SelectMany(p => p.Spans).ToList();

        // Sound layer — one track per source, created only when some span
        // is audible.
        var soundSources = new List<(CompositionTrack track, (long ts, long te) label)>();
        // If every span is muted, no sound track is created at all, even when sources are given.
        if (placed.Any(s => !s.Muted))
        {
            var id = 0;
            foreach (var source in sounds ?? [])
            {
                // Track ids follow the order of sounds, starting at FirstSoundID. AudioMix depends
                // on this when it recovers the index.
                soundSources.Add((new(FirstSoundID + id), (Ticks(source.Start), Ticks(source.End))));
                id++;
            }
        }

        // Places one span on a track at output tick sy, clipped against the main recording's
        // range. The span is then scaled to length, so a shifted track lines up tick for tick with
        // the main one.
        void Place(double from, double to, CompositionTrack track, long sy, long length)
        {
            var tt = Time(from);
            var tx = Time(to);
            if (tx - tt <= 0) tx = tt + 1;

            // Clips the span to the recording. ty and wl are the left and right edges of the
            // overlap, and xs and acc are how far the span reaches past each edge.
            var ty = Math.Max(tt, videoRange.ts);
            var wl = Math.Min(tx, videoRange.te);
            if (wl - ty > 0)
            {
                track.InsertTimeRange(ty, wl - ty, sy);
                var wu = Math.Min(HoldTicks, wl - ty);
                var xs = ty - tt;
                var acc = tx - wl;
                if (xs > 0)
                    track.ScaleTimeRange(sy, wu, wu + xs);
                if (acc > 0)
                    track.ScaleTimeRange(sy + xs + (wl - ty) - wu, wu, wu + acc);
            }
            else
            {
                // On the main track a span outside the recording becomes a gap of te − ts rather
                // than a held frame. It is scaled like any other range below.
                track.InsertEmptyTimeRange(sy, tx - tt);
            }

            if (tx - tt != length)
                track.ScaleTimeRange(sy, tx - tt, length);
        }

        foreach (var p in placed)
        {
            var at = Time(p.OutputStart);
            var length = Time(p.OutputEnd) - at;
            if (length <= 0) continue;

            Place(p.SourceStart, p.SourceEnd, main, at, length);
        }

        // Beneath layer — freeze-frame placement identical to the main video
        CompositionTrack? beneathTrack = null;
        if (beneath is { } bv)
        {
            beneathTrack = new CompositionTrack(BeneathID);
            PlaceHeld(bv, beneathTrack, placed);
        }

        // Pointer patch layer — freeze-frame placement identical to the main video
        CompositionTrack? pointerPatchTrack = null;
        if (pointerPatch is { } pp)
        {
            pointerPatchTrack = new CompositionTrack(PointerPatchID);
            PlaceHeld(pp, pointerPatchTrack, placed);
        }

        // Shifted-media layer — smooth spans placed as on the main track,
        // their source shifted by one frame interval.
        CompositionTrack? next = null;
        CompositionTrack? nextPointerPatchTrack = null;
        if (frames is not null && placed.Any(s => s.Smooth))
        {
            next = new CompositionTrack(NextID);
            foreach (var p in placed.Where(s => s.Smooth))
            {
                var at = Time(p.OutputStart);
                var length = Time(p.OutputEnd) - at;
                if (length <= 0) continue;

                // Uses the same output times as the main track, with the source one frame interval
                // later. Only smooth spans get this layer.
                Place(p.SourceStart + frames.Interval, p.SourceEnd + frames.Interval, next, at, length);
            }

            if (pointerPatch is { } npp)
            {
                nextPointerPatchTrack = new CompositionTrack(NextPointerPatchID);
                // The shifted pointer patch receives only smooth spans, with the same interval, so
                // it stays aligned with the next track.
                PlaceHeld(npp, nextPointerPatchTrack, placed.Where(s => s.Smooth), frames.Interval);
            }
        }

        // Webcam layer — placed like the main video, its source shifted back
        // by the webcam offset and held at the edges of its range.
        CompositionTrack? webcamTrack = null;
        if (webcam is { } wv)
        {
            webcamTrack = new CompositionTrack(WebcamID);
            var label = (ts: Ticks(wv.Start), te: Ticks(wv.End));
            foreach (var p in placed)
            {
                var at = Time(p.OutputStart);
                var length = Time(p.OutputEnd) - at;
                if (length <= 0)
                    continue;

                // Webcam source time runs webcamOffset seconds behind sequence source time. For
                // example, with an offset of 2, source 5 s reads webcam 3 s.
                var ts = Time(p.SourceStart - webcamOffset);
                var te = Time(p.SourceEnd - webcamOffset);
                if (te - ts <= 0)
                    te = ts + 1;

                var wl = Math.Max(ts, label.ts);
                var wr = Math.Min(te, label.te);
                if (wr - wl > 0)
                {
                    webcamTrack.InsertTimeRange(wl, wr - wl, at);
                    var hold = Math.Min(HoldTicks, wr - wl);
                    var xs = wl - ts;
                    var acc = te - wr;
                    if (xs > 0)
                        webcamTrack.ScaleTimeRange(at, hold, hold + xs);
                    if (acc > 0)
                        webcamTrack.ScaleTimeRange(at + xs + (wr - wl) - hold, hold, hold + acc);
                }
                else
                {
                    // Unlike the overlap branch, this hold is limited by the label length. An
                    // empty webcam range skips the span altogether.
                    var length2 = Math.Min(HoldTicks, label.te - label.ts);
                    if (length2 <= 0) continue;

                    var inLabel = te <= label.ts
                        ? label.ts
                        : label.te - length2;
                    webcamTrack.InsertTimeRange(inLabel, length2, at);
                    webcamTrack.ScaleTimeRange(at, length2, te - ts);
                }

                if (te - ts != length)
                    webcamTrack.ScaleTimeRange(at, te - ts, length);
            }
        }

        // Sound tracks: each source gets the unmuted pieces that overlap its
        // range. Sources left without content drop out as whole tracks.
        var soundTracks = new List<CompositionTrack>();
        foreach (var (track, label) in soundSources)
        {
            foreach (var piece in SoundPieces(placed).Where(p => !p.Muted))
            {
                var at = Time(piece.OutputStart);
                var length = Time(piece.OutputEnd) - at;
                var mp = Time(piece.SourceStart);
                var me = Time(piece.SourceEnd);
                var ms = Math.Max(mp, label.ts);
                var mr = Math.Min(me, label.te);
                if (length <= 0 || mr - ms <= 0) continue;

                // Inserts at the output point matching the clipped start, so the sound is not
                // shifted when the source begins after the piece. The output start plus (ms − mp)
                // keeps the source-to-output offset.
                track.InsertTimeRange(ms, mr - ms, at + (ms - mp));
                // The scale uses the unclipped source length me − mp, starting at at. This assumes
                // a one-to-one offset before any speed change.
                if (me - mp != length)
                    track.ScaleTimeRange(at, me - mp, length);
            }

            // A source whose range no audible piece touches is dropped. The remaining tracks keep
            // their ids, so the ids can have gaps.
            if (track.Segments.Any(s => !s.IsEmpty)) soundTracks.Add(track);
        }

        return new Plan(main, next, webcamTrack, beneathTrack, soundTracks,
            pointerPatchTrack, nextPointerPatchTrack);
    }

    // The gain of every sound track: track k plays sounds[k], at the level
    // the levels give for that name. Null when there is nothing to mix.
    public static IReadOnlyDictionary<int, float>? AudioMix(
        IEnumerable<CompositionTrack> soundTracks,
        IReadOnlyList<string>? sounds, SoundLevels? levels)
    {
        // Returns null when levels equal the default SoundLevels, because then there is nothing to
        // mix.
        if (sounds is null || levels is null || levels.Value == new SoundLevels()) return null;

        var mix = new Dictionary<int, float>();
        foreach (var track in soundTracks)
        {
            // Inverts the id rule used in Make. Ids outside the list of sounds get no entry.
            var index = track.TrackId - FirstSoundID;
            if (index >= 0 && index < sounds.Count)
                mix[track.TrackId] = (float)levels.Value.Level(sounds[index]);
        }
        return mix;
    }

    // ===================================================================
    // SOUND PIECES
    // The spans as sound: a short span that directly follows another short
    // span, contiguous in source and output and with the same muting, is
    // merged into the previous piece.
    // =====================================================================

    public record struct SoundPiece(
        double SourceStart, double SourceEnd, double OutputStart, double OutputEnd, bool Muted);

    public static List<SoundPiece> SoundPieces(IEnumerable<EditSequence.Span> spans)
    {
        var pieces = new List<SoundPiece>();
        var lastGlued = false; // whether the previous span was short

        foreach (var s in spans)
        {
            // A span is short when its source length is under ShortSpan (0.1 s). Only a short span
            // that follows a short span can merge.
            var glue = s.SourceEnd - s.SourceStart < ShortSpan;
            if (glue && lastGlued && pieces.Count > 0)
            {
                var last = pieces[^1];
                if (last.Muted == s.Muted &&
                    Math.Abs(last.SourceEnd - s.SourceStart) < 1e-9 &&
                    last.OutputEnd == s.OutputStart)
                {
                    pieces[^1] = last with
                    {
                        SourceEnd = s.SourceEnd,
                        OutputEnd = s.OutputEnd
                    };
                    // After a merge the piece counts as short again, so a run of short spans keeps
                    // joining into one piece even after it grows past 0.1 s.
                    lastGlued = glue;
                    continue;
                }
            }

            pieces.Add(new SoundPiece
            {
                SourceStart = s.SourceStart,
                SourceEnd = s.SourceEnd,
                OutputStart = s.OutputStart,
                OutputEnd = s.OutputEnd,
                Muted = s.Muted
            });
            lastGlued = glue;
        }

        return pieces;
    }
}

public record struct CompositionSegment(
    long TargetStart, long TargetDuration, long SourceStart, long SourceDuration, bool IsEmpty)
{
    public long TargetEnd => TargetStart + TargetDuration;
    public long SourceEnd => SourceStart + SourceDuration;
}
