using System.Text.Json;
using System.Text.Json.Nodes;

namespace Clap.Core;

/// <summary>
/// One drawn mark on a recording: a scratch item shown over the source span Start..End
/// (source seconds), fading in and out at its edges.
/// </summary>
public readonly record struct VideoMark(ScratchItem Item, double Start, double End)
{
    /// <summary>How long a new mark lasts, in seconds.</summary>
    public const double NewLength = 3;
    /// <summary>The shortest span a mark keeps.</summary>
    public const double MinLength = 0.1;
    /// <summary>How long a mark takes to fade in and out.</summary>
    public const double Fade = 0.15;

    public Guid Id => Item.Id;

    /// <summary>True while the mark is on screen at source time s.</summary>
    public bool Shows(double s) => s >= Start && s < End;

    /// <summary>0 outside the span, rising to 1 over the fade at the start and falling at the end;
    /// a span shorter than two fades reaches its peak in the middle.</summary>
    public double Opacity(double s)
    {
        if (!Shows(s)) return 0;
        double fade = Math.Min(Fade, (End - Start) / 2);
        if (fade <= 0) return 1;
        return Math.Clamp(Math.Min(s - Start, End - s) / fade, 0, 1);
    }

    /// <summary>A new mark's span: starts at s (pulled back so at least the shortest span fits)
    /// and lasts NewLength, cut at the recording's length.</summary>
    public static (double Start, double End) NewSpan(double s, double length) =>
        CopySpan((0, NewLength), s, length);

    /// <summary>A pasted mark's span: the source's length placed at s, moved back so it ends
    /// within the recording, and cut when it is longer than the recording.</summary>
    public static (double Start, double End) CopySpan((double Start, double End) source, double s, double length)
    {
        length = Math.Max(length, 0);
        double span = Math.Max(source.End - source.Start, MinLength);
        double start = Math.Max(0, Math.Min(s, length - span));
        double end = Math.Min(start + span, length);
        return (start, end);
    }

    /// <summary>The marks held inside the recording: spans clamped to 0..length with at least
    /// MinLength each (less only when the recording is shorter); non-finite spans are dropped.</summary>
    public static ValueArray<VideoMark> Fitted(ValueArray<VideoMark> marks, double length)
    {
        length = Math.Max(length, 0);
        double minimum = Math.Min(MinLength, length);
        var kept = new List<VideoMark>(marks.Count);
        foreach (var m in marks)
        {
            if (!double.IsFinite(m.Start) || !double.IsFinite(m.End)) continue;
            double start = Math.Min(Math.Max(m.Start, 0), Math.Max(0, length - minimum));
            double end = Math.Min(Math.Max(m.End, start + minimum), length);
            if (end <= start) continue;
            kept.Add(start == m.Start && end == m.End ? m : m with { Start = start, End = end });
        }
        return kept.Count == marks.Count && kept.SequenceEqual(marks) ? marks : ValueArray<VideoMark>.Own([.. kept]);
    }

    /// <summary>The marks in the order they appear: by start, then end; ties keep their order.</summary>
    public static List<VideoMark> Ordered(IEnumerable<VideoMark> marks) =>
        marks.OrderBy(m => m.Start).ThenBy(m => m.End).ToList();

    /// <summary>Numbers the step items 1, 2, 3… in the order of the list.</summary>
    public static void NumberSteps(List<VideoMark> marks)
    {
        var items = marks.Select(m => m.Item).ToArray();
        if (!ScratchSteps.Renumber(items)) return;
        for (int i = 0; i < marks.Count; i++) marks[i] = marks[i] with { Item = items[i] };
    }

    public static VideoMark FromJson(JsonNode? node)
    {
        var o = RecordingJson.Keyed(node ?? throw new JsonException("VideoMark: expected a dictionary"), nameof(VideoMark));
        var itemNode = RecordingJson.Present(o, "item") ?? throw new JsonException("No value associated with key \"item\".");
        using var doc = JsonDocument.Parse(itemNode.ToJsonString());
        return new VideoMark(ScratchItemJsonConverter.FromJson(doc.RootElement),
            RecordingJson.DecodeDouble(o, "start"), RecordingJson.DecodeDouble(o, "end"));
    }

    public JsonNode ToJson()
    {
        var buffer = new System.Buffers.ArrayBufferWriter<byte>();
        using (var w = new Utf8JsonWriter(buffer)) ScratchItemJsonConverter.WriteTo(w, Item);
        return new JsonObject
        {
            ["item"] = JsonNode.Parse(buffer.WrittenSpan),
            ["start"] = Start,
            ["end"] = End,
        };
    }
}

/// <summary>
/// Lays marks out in lanes on the timeline so that marks whose spans overlap never share a lane.
/// Lane 0 is the bottom lane.
/// </summary>
public static class VideoMarkLanes
{
    /// <summary>Where a mark would like to go when the lanes are settled.</summary>
    public abstract record Wish
    {
        /// <summary>No lane held yet: the lowest free lane.</summary>
        public static readonly Wish Fresh = new FreshWish();
        /// <summary>Unchanged since it was last laid out: keeps its lane when it is still free.</summary>
        public sealed record Kept(int Lane) : Wish;
        /// <summary>Asks for a lane; when it is taken, the nearest free one, above first when LeanUp.</summary>
        public sealed record Wants(int Lane, bool LeanUp) : Wish;
        /// <summary>Stays in its lane whatever else is there.</summary>
        public sealed record Pinned(int Lane) : Wish;
        private sealed record FreshWish : Wish;
    }

    /// <summary>The spans each lane holds.</summary>
    public sealed class Occupancy
    {
        private readonly List<List<(double Start, double End)>> _lanes = [];

        public Occupancy Copy()
        {
            var copy = new Occupancy();
            foreach (var lane in _lanes) copy._lanes.Add([.. lane]);
            return copy;
        }

        public void Insert(int lane, (double Start, double End) span)
        {
            while (_lanes.Count <= lane) _lanes.Add([]);
            _lanes[lane].Add(span);
        }

        public bool IsFree(int lane, (double Start, double End) span) =>
            lane < 0 ? false : lane >= _lanes.Count || !_lanes[lane].Any(o => span.Start < o.End && o.Start < span.End);

        /// <summary>The free lane nearest to <paramref name="lane"/>; at equal distance the one
        /// above when <paramref name="leanUp"/>, else the one below.</summary>
        public int NearestFree(int lane, (double Start, double End) span, bool leanUp)
        {
            lane = Math.Max(lane, 0);
            for (int d = 0; ; d++)
            {
                int first = leanUp ? lane + d : lane - d, second = leanUp ? lane - d : lane + d;
                if (IsFree(first, span)) return first;
                if (IsFree(second, span)) return second;
            }
        }
    }

    /// <summary>
    /// A lane for each span. Pinned marks are placed first, then the dropped ones in the order
    /// given, then kept and wanted lanes, then fresh marks in start order at the lowest free
    /// lane. With <paramref name="compact"/>, lanes left empty are closed up.
    /// </summary>
    public static int[] Settle(IReadOnlyList<(double Start, double End)> spans, IReadOnlyList<Wish> wishes,
        IReadOnlyList<int>? dropped, bool compact)
    {
        var lanes = new int[spans.Count];
        var placed = new bool[spans.Count];
        var occupancy = new Occupancy();
        void Place(int i, int lane) { lanes[i] = lane; placed[i] = true; occupancy.Insert(lane, spans[i]); }
        void Wished(int i)
        {
            switch (wishes[i])
            {
                case Wish.Kept k: Place(i, occupancy.NearestFree(k.Lane, spans[i], false)); break;
                case Wish.Wants w: Place(i, occupancy.NearestFree(w.Lane, spans[i], w.LeanUp)); break;
            }
        }

        for (int i = 0; i < spans.Count; i++)
            if (wishes[i] is Wish.Pinned p) Place(i, Math.Max(p.Lane, 0));
        foreach (var i in dropped ?? [])
            if (i >= 0 && i < spans.Count && !placed[i]) Wished(i);
        for (int i = 0; i < spans.Count; i++)
            if (!placed[i] && wishes[i] is Wish.Kept) Wished(i);
        for (int i = 0; i < spans.Count; i++)
            if (!placed[i] && wishes[i] is Wish.Wants) Wished(i);
        foreach (var i in Enumerable.Range(0, spans.Count).Where(i => !placed[i]).OrderBy(i => spans[i].Start))
            Place(i, occupancy.NearestFree(0, spans[i], true));

        if (compact)
        {
            var used = lanes.Distinct().Order().ToList();
            for (int i = 0; i < lanes.Length; i++) lanes[i] = used.IndexOf(lanes[i]);
        }
        return lanes;
    }
}
