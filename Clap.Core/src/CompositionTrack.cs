/*
 * Keeps an ordered, gap-free list of segments that map stretches of a target timeline onto
 * stretches of source material, or onto nothing for empty segments. Insert and ScaleTimeRange
 * first cut segments at the edit boundaries with Split, so that no segment straddles an edit
 * point, and then shift or rescale target starts. SourceTime walks the list to turn a target tick
 * back into a source time.
 */
namespace Clap.Core;

public sealed class CompositionTrack
{
    private readonly List<CompositionSegment> _segments;
    public CompositionTrack(int trackId)
    {
        TrackId = trackId;
        _segments = [];
    }
    public int TrackId { get; }
    public IReadOnlyList<CompositionSegment> Segments => _segments;
    /// <summary>
    /// Relies on segments staying sorted and contiguous, so the last segment's end is the track
    /// length; an empty track has length 0.
    /// </summary>
    public long End => _segments.Count == 0 ? 0 : _segments[^1].TargetEnd;
    public void InsertTimeRange(long sourceStart, long duration, long at)
        => Insert(new CompositionSegment(at, duration, sourceStart, duration, false));

    public void InsertEmptyTimeRange(long at, long duration)
        => Insert(new CompositionSegment(at, duration, 0, duration, true));

    private void Insert(CompositionSegment segment)
    {
        if (segment.TargetDuration <= 0) return;
        var at = segment.TargetStart;
        // Inserting past the end first fills the gap with an empty segment; e.g. with End 100 and
        // at 150, an empty 100..150 goes in before the new segment.
        if (at > End)
        {
            if (End < at) _segments.Add(new CompositionSegment(End, at - End, 0, at - End, true));
            _segments.Add(segment);
            return;
        }
        // After the cut, everything from index on is pushed later by the inserted duration; e.g.
        // 0..100 split at 40 leaves 40..100, which moves to 50..110.
        Split(at);
        var index = _segments.FindIndex(s => s.TargetStart >= at);
        if (index < 0) index = _segments.Count;
        for (var i = index; i < _segments.Count; i++)
        {
            var s = _segments[i];
            s.TargetStart += segment.TargetDuration;
            _segments[i] = s;
        }
        _segments.Insert(index, segment);
    }

    public void ScaleTimeRange(long start, long duration, long toDuration)
    {
        if (duration <= 0 || toDuration <= 0 || duration == toDuration) return;
        var end = start + duration;
        Split(start);
        Split(end);
        // Linear remap inside the range; e.g. start 10, duration 20, toDuration 40 sends 20 to 30.
        // Source ranges are left unchanged, so only the target length of the segment changes.
        long Map(long t) => start + (long)CGMath.Rounded((double)(t - start) * toDuration / duration);
        for (var i = 0; i < _segments.Count; i++)
        {
            var s = _segments[i];
            if (s.TargetStart >= end)
            {
                s.TargetStart += toDuration - duration;
                _segments[i] = s;
            }
            else if (s.TargetStart >= start)
            {
                var mapped = Map(s.TargetStart);
                var mappedEnd = Map(s.TargetEnd);
                s.TargetStart = mapped;
                s.TargetDuration = mappedEnd - mapped;
                _segments[i] = s;
            }
        }
        // Rounding in Map can shrink very short segments to zero length, and such segments are
        // dropped.
        _segments.RemoveAll(s => s.TargetDuration <= 0);
    }

    private void Split(long at)
    {
        var index = _segments.FindIndex(s => s.TargetStart < at && at < s.TargetEnd);
        if (index < 0) return;
        var s = _segments[index];
        var targetDelta = at - s.TargetStart;
        // The source is split in proportion and rounded; e.g. target 0..100 over source 0..50
        // split at 40 gives source lengths 20 and 30.
        var sourceDelta = s.IsEmpty ? targetDelta :
            (long)CGMath.Rounded((double)targetDelta * s.SourceDuration / s.TargetDuration);
        _segments[index] = new(s.TargetStart, targetDelta, s.SourceStart, sourceDelta, s.IsEmpty);
        _segments.Insert(index + 1, new(at, s.TargetDuration - targetDelta,
            s.SourceStart + sourceDelta, s.SourceDuration - sourceDelta, s.IsEmpty));
    }

    /// <summary>
    /// Interpolates within the segment that holds the tick, and returns null in empty segments and
    /// past the track.
    /// </summary>
    public double? SourceTime(long ticks)
    {
        foreach (var segment in _segments)
        {
            if (ticks < segment.TargetStart || ticks >= segment.TargetEnd) continue;
            if (segment.IsEmpty) return null;
            var fraction = (double)(ticks - segment.TargetStart) / segment.TargetDuration;
            var sourceTicks = segment.SourceStart + fraction * segment.SourceDuration;
            return sourceTicks / 60000.0;
        }
        return null;
    }
    public double? SourceTime(double seconds) => SourceTime(SequenceComposition.Time(seconds));
}
