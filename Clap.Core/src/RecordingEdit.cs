/*
 * Converts a recording's edit between JSON and memory, repairs it against a recording length, and
 * edits its clip list and zooms in place. FromJson accepts documents up to CurrentVersion, fills
 * any missing section with its default, and stamps the result with CurrentVersion. ToJson and
 * Encoded write it back with sorted keys, and Decode reverses Encoded. Clamped works on a copy: it
 * orders the zooms and slow-motion spans, removes overlaps between them, and keeps spans inside
 * the recording. Split, RemoveClip, DuplicateClip, MoveClip and SetClipEdge all find clips by Guid
 * and replace Clips with a new array.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>
/// A recording's edit document: kept clips, zoom framings, slow-motion spans, pointer and
/// frame styling, crop, webcam overlay, sound levels and marks.
/// </summary>
[JsonConverter(typeof(SwiftCodableConverter<RecordingEdit>))]
public record struct RecordingEdit : ISwiftCodable<RecordingEdit>, IEquatable<RecordingEdit>
{
    /// <summary>
    /// FromJson refuses any document above this version, and every edit it returns carries this
    /// version whatever the document said.
    /// </summary>
    public const int CurrentVersion = 7;

    public int Version { readonly get; set; }
    public ValueArray<Clip> Clips { readonly get; set; }
    public ValueArray<ZoomSegment> Zooms { readonly get; set; }
    public ValueArray<SlowMo> SlowMos { readonly get; set; }
    public PointerStyle Pointer { readonly get; set; }
    public FrameSettings Frame { readonly get; set; }
    public double MotionBlur { readonly get; set; }
    public bool ZoomsSuggested { readonly get; set; }
    public VideoShape Shape { readonly get; set; }
    public CGRect? Crop { readonly get; set; }
    public WebcamOverlay? Webcam { readonly get; set; }
    public SoundLevels? Sound { readonly get; set; }
    public ValueArray<VideoMark> Marks { readonly get; set; }

    /// <summary>
    /// Starts with no clips, so Sequence and Length have nothing to play until clips are assigned.
    /// </summary>
    public RecordingEdit()
    {
        Version = CurrentVersion;
        Zooms = ValueArray.Create<ZoomSegment>(ReadOnlySpan<ZoomSegment>.Empty);
        SlowMos = ValueArray.Create<SlowMo>(ReadOnlySpan<SlowMo>.Empty);
        Pointer = new PointerStyle();
        Frame = new FrameSettings();
        MotionBlur = 0.5;
        ZoomsSuggested = false;
        Shape = VideoShape.Original;
        Crop = null;
        Webcam = null;
        Sound = null;
        Marks = ValueArray.Create<VideoMark>(ReadOnlySpan<VideoMark>.Empty);
        Clips = ValueArray.Create<Clip>(ReadOnlySpan<Clip>.Empty);
    }

    /// <summary>
    /// Chains to the default constructor and then replaces the empty clip list with one clip from 0
    /// to duration. A null pointer or frame becomes a fresh default.
    /// </summary>
    public RecordingEdit(double duration, PointerStyle? pointer = null, FrameSettings? frame = null, double motionBlur = 0.5)
        : this()
    {
        Clips = ValueArray.Create<Clip>(new Clip(0, duration));
        Pointer = pointer ?? new PointerStyle();
        Frame = frame ?? new FrameSettings();
        MotionBlur = motionBlur;
    }

    /// <summary>
    /// Throws Failure before reading anything else when the version is too new. Every optional key
    /// that is missing gets the same default the parameterless constructor uses.
    /// </summary>
    public static RecordingEdit FromJson(JsonNode node)
    {
        var o = RecordingJson.Keyed(node, nameof(RecordingEdit));
        var version = RecordingJson.DecodeInt(o, "version");
        if (version > CurrentVersion) throw new Failure(version);

        ValueArray<Clip> clips;
        if (RecordingJson.Present(o, "clips") is { } clipsNode)
        {
            clips = RecordingJson.DecodeArray<Clip>(clipsNode, "clips", Clip.FromJson);
        }
        else
        {
            // Documents without "clips" must carry a "trim" object, and its start and end become
            // the single clip. When both keys are missing, a JsonException is thrown.
            var trim = RecordingJson.Keyed(RecordingJson.Present(o, "trim")
                ?? throw new JsonException("No value associated with key \"trim\"."), "trim");
            clips = ValueArray.Create<Clip>(new Clip(RecordingJson.DecodeDouble(trim, "start"), RecordingJson.DecodeDouble(trim, "end")));
        }

        // Version is overwritten, so a version 3 document comes back marked 7. Motion blur is
        // clamped, so 1.7 reads as 1. An unknown shape string falls back to Original. Crop is kept
        // only when x, y, width and height all read as numbers; otherwise it is null.
        var edit = new RecordingEdit
        {
            Version = CurrentVersion,
            Clips = clips,
            Zooms = RecordingJson.Present(o, "zooms") is { } zoomsNode
                ? RecordingJson.DecodeArray<ZoomSegment>(zoomsNode, "zooms", ZoomSegment.FromJson)
                : ValueArray.Create<ZoomSegment>(ReadOnlySpan<ZoomSegment>.Empty),
            SlowMos = RecordingJson.Present(o, "slowMos") is { } slowMosNode
                ? RecordingJson.DecodeArray<SlowMo>(slowMosNode, "slowMos", SlowMo.FromJson)
                : ValueArray.Create<SlowMo>(ReadOnlySpan<SlowMo>.Empty),
            Pointer = RecordingJson.Present(o, "pointer") is { } pointerNode
                ? PointerStyle.FromJson(pointerNode) : new PointerStyle(),
            Frame = RecordingJson.Present(o, "frame") is { } frameNode
                ? FrameSettings.FromJson(frameNode) : new FrameSettings(),
            MotionBlur = CGMath.Clamp(RecordingJson.DoubleIfPresent(o, "motionBlur") ?? 0.5, 0, 1),
            ZoomsSuggested = RecordingJson.BoolIfPresent(o, "zoomsSuggested") ?? false,
            Shape = RecordingJson.TryString(o, "shape") is { } raw
                ? VideoShapes.FromRaw(raw) ?? VideoShape.Original : VideoShape.Original,
            Crop = RecordingJson.Present(o, "crop") is JsonObject co
                && RecordingJson.TryAsDouble(RecordingJson.Present(co, "x"), out var cropX)
                && RecordingJson.TryAsDouble(RecordingJson.Present(co, "y"), out var cropY)
                && RecordingJson.TryAsDouble(RecordingJson.Present(co, "width"), out var cropW)
                && RecordingJson.TryAsDouble(RecordingJson.Present(co, "height"), out var cropH)
                ? new CGRect(cropX, cropY, cropW, cropH) : (CGRect?)null,
            Webcam = RecordingJson.TryValue(() => RecordingJson.Present(o, "webcam") is { } nodeStrict ? WebcamOverlay.FromJson(nodeStrict) : (WebcamOverlay?)null),
            Sound = RecordingJson.TryValue(() => RecordingJson.Present(o, "sound") is { } nodeStrict ? SoundLevels.FromJson(nodeStrict) : (SoundLevels?)null),
            Marks = RecordingJson.TryValue(() => RecordingJson.Present(o, "marks") is { } nodeStrict ? RecordingJson.DecodeArray(nodeStrict, "marks", VideoMark.FromJson) : (ValueArray<VideoMark>?)null) ?? ValueArray.Create<VideoMark>(ReadOnlySpan<VideoMark>.Empty)
        };
        return edit;
    }

    /// <summary>
    /// The core keys are always written. Crop, webcam and sound are written only when set, and
    /// marks only when there are any; FromJson reads each missing one back as null or empty.
    /// </summary>
    public readonly JsonNode ToJson()
    {
        var o = new JsonObject
        {
            ["version"] = Version,
            ["clips"] = RecordingJson.ToArray(Clips, static (Clip c) => c.ToJson()),
            ["zooms"] = RecordingJson.ToArray(Zooms, static (ZoomSegment z) => z.ToJson()),
            ["slowMos"] = RecordingJson.ToArray(SlowMos, static (SlowMo s) => s.ToJson()),
            ["pointer"] = Pointer.ToJson(),
            ["frame"] = Frame.ToJson(),
            ["motionBlur"] = MotionBlur,
            ["zoomsSuggested"] = ZoomsSuggested,
            ["shape"] = VideoShapes.RawValue(Shape)
        };
        if (Crop is { } crop) o["crop"] = new JsonObject { ["x"] = crop.MinX, ["y"] = crop.MinY, ["width"] = crop.Width, ["height"] = crop.Height };
        if (Webcam is { } webcam) o["webcam"] = webcam.ToJson();
        if (Sound is { } sound) o["sound"] = sound.ToJson();
        if (Marks.Count > 0) o["marks"] = RecordingJson.ToArray(Marks, static (VideoMark m) => m.ToJson());
        return o;
    }

    /// <summary>
    /// Sorted keys give the same edit the same key order on every write, and the text is
    /// pretty-printed UTF-8.
    /// </summary>
    public readonly byte[] Encoded() => Encoding.UTF8.GetBytes(SwiftJson.Write(ToJson(), SwiftJsonFormatting.SortedKeys | SwiftJsonFormatting.PrettyPrinted));

    /// <summary>
    /// Goes through FromJson, so the same version check and defaults apply.
    /// </summary>
    public static RecordingEdit Decode(ReadOnlySpan<byte> data) => FromJson(RecordingJson.Parse(data));

    /// <summary>The timeline the clips make up.</summary>
    public readonly EditSequence Sequence => new(Clips, SlowMos);

    /// <summary>What of the picture survives the crop, or the whole picture when there is
    /// no crop.</summary>
    public readonly CGRect Picture(CGSize size) => CropBox.Kept(Crop, size) ?? new CGRect(CGPoint.Zero, size);

    /// <summary>The size of the finished video — the kept picture grown by the frame chrome.</summary>
    public readonly CGSize Framed(CGSize picture, double pixelsPerPoint)
    {
        // With the frame off, the finished size is just the kept picture.
        if (!Frame.Enabled) return picture;
        var (top, right, bottom, left) = new ShowcaseGeometry(Frame.Showcase).Insets(picture, pixelsPerPoint);
        // Padding surrounds the picture on both sides, hence the doubling. For example, padding 10
        // at 2 pixels per point adds 40 to each dimension on top of the showcase insets.
        double pad = 2 * Frame.Padding * pixelsPerPoint;
        return new CGSize(picture.Width + left + right + pad, picture.Height + top + bottom + pad);
    }

    /// <summary>The kept video's length.</summary>
    public readonly double Length => Sequence.Duration;

    /// <summary>Clean edit data: every span inside the recording, zooms and slow-motion
    /// spans ordered with nothing overlapping. At least one clip survives — an edit never
    /// deletes the whole video.</summary>
    public readonly RecordingEdit Clamped(double duration)
    {
        // The struct is copied here, so this instance is left unchanged and the repaired copy is
        // returned.
        var edit = this;
        // A negative duration counts as zero, so nothing below is clamped to a negative length.
        double length = Math.Max(duration, 0);
        // The minimum clip is 0.2 s, or the whole recording when it is shorter. At length 0.1 the
        // minimum is 0.1.
        double minimum = Math.Min(0.2, length);
        var clips = new List<Clip>();
        foreach (var raw in edit.Clips)
        {
            var clip = raw;
            // The start stays low enough to leave room for a minimum clip. At length 10 a start of
            // 9.95 becomes 9.8.
            clip.Start = Math.Min(Math.Max(clip.Start, 0), Math.Max(0, length - minimum));
            // The end is pushed to at least one minimum past the start and held at the recording's
            // end. With start 9.8, an end of 9.9 becomes 10.
            clip.End = Math.Min(Math.Max(clip.End, clip.Start + minimum), length);
            // A NaN or infinite speed becomes 1 before it is held inside Clip.Speeds.
            clip.Speed = Math.Min(Math.Max(double.IsFinite(clip.Speed) ? clip.Speed : 1, Clip.Speeds.Item1), Clip.Speeds.Item2);
            // A clip is dropped unless it spans the minimum, allowing for rounding, and has a
            // positive length. At length 0 every clip is dropped.
            if (clip.End - clip.Start >= minimum - 1e-9 && clip.End > clip.Start) clips.Add(clip);
        }
        // If every clip was dropped, one clip covering the whole recording replaces them, so an
        // edit never ends with no clips.
        edit.Clips = clips.Count > 0 ? ValueArray.Create(clips.ToArray())
            : ValueArray.Create<Clip>(new Clip(0, length));

        var zooms = new List<ZoomSegment>();
        // Zooms are taken in start order, and each start is pushed to the previous kept zoom's
        // end. For example, [1,3] and [2,5] become [1,3] and [3,5]. A zoom that becomes shorter
        // than ZoomSegment.MinimumLength is dropped.
        foreach (var zoom in edit.Zooms.OrderBy(static z => z.Start))
        {
            var placed = zoom;
            placed.Start = Math.Max(Math.Max(placed.Start, zooms.Count > 0 ? zooms[^1].End : 0), 0);
            placed.End = Math.Min(placed.End, length);
            placed.Scale = Math.Min(Math.Max(placed.Scale, ZoomSegment.Scales.Item1), ZoomSegment.Scales.Item2);
            if (placed.End - placed.Start >= ZoomSegment.MinimumLength - 1e-9) zooms.Add(placed);
        }
        edit.Zooms = ValueArray.Create(zooms.ToArray());

        var slowMos = new List<SlowMo>();
        // Spans with a non-finite edge are discarded before sorting. The rest follow the same
        // no-overlap placement as zooms, and a non-finite speed defaults to 0.5.
        foreach (var slow in edit.SlowMos.Where(static s => double.IsFinite(s.Start) && double.IsFinite(s.End)).OrderBy(static s => s.Start))
        {
            var placed = slow;
            placed.Start = Math.Max(Math.Max(placed.Start, slowMos.Count > 0 ? slowMos[^1].End : 0), 0);
            placed.End = Math.Min(placed.End, length);
            placed.Speed = Math.Min(Math.Max(double.IsFinite(placed.Speed) ? placed.Speed : 0.5, SlowMo.Speeds.Item1), SlowMo.Speeds.Item2);
            if (placed.End - placed.Start >= SlowMo.MinimumLength - 1e-9) slowMos.Add(placed);
        }
        edit.SlowMos = ValueArray.Create(slowMos.ToArray());
        edit.MotionBlur = Math.Min(Math.Max(edit.MotionBlur, 0), 1);
        // Marks are fitted to the length by VideoMark.Fitted.
        edit.Marks = VideoMark.Fitted(edit.Marks, length);
        return edit;
    }

    /// <summary>Split the clips at the video time <paramref name="t"/>: the head keeps the
    /// clip's id, the tail gets a fresh one, which is returned. Null when
    /// <paramref name="t"/> is out of range, or a half would fall under the minimum
    /// length.</summary>
    public Guid? Split(double t)
    {
        var sequence = Sequence;
        // t is video time and must lie strictly inside the timeline, so a NaN fails this test. The
        // index of the clip playing at t comes from the sequence.
        if (!(t > 0 && t < sequence.Duration) || sequence.Index(t) is not int index) return null;
        var placed = sequence.Placed[index];
        // The video time is converted to the clip's source time. Both halves must keep at least
        // 0.2 s of source; in a clip from 2 to 6, a split at source 2.1 returns null.
        double s = placed.SourceTime(t);
        if (!(s - placed.Clip.Start >= 0.2 - 1e-9)
            || !(placed.Clip.End - s >= 0.2 - 1e-9)) return null;
        // Both halves are copies of the clip, so the tail keeps its speed and other settings and
        // differs only in its start and id.
        var head = placed.Clip;
        var tail = placed.Clip;
        head.End = s;
        tail.Start = s;
        tail.Id = Guid.NewGuid();
        // The head replaces the original clip and the tail goes right after it, so playback order
        // does not change.
        var clips = Clips.ToList();
        clips[index] = head;
        clips.Insert(index + 1, tail);
        Clips = ValueArray.Create(clips.ToArray());
        return tail.Id;
    }

    /// <summary>
    /// Linear scan that returns the first match, or -1 when no clip has the id.
    /// </summary>
    private readonly int IndexOfClip(Guid id)
    {
        for (int i = 0; i < Clips.Count; i++)
        {
            if (Clips[i].Id == id) return i;
        }
        return -1;
    }

    /// <summary>Remove the clip with <paramref name="id"/>, ripple, when it exists and the
    /// video would keep at least one clip.</summary>
    public bool RemoveClip(Guid id)
    {
        int index = IndexOfClip(id);
        // Refuses to remove the only clip, which keeps at least one clip in the edit.
        if (Clips.Count <= 1 || index < 0) return false;
        Clips = Clips.RemoveAt(index);
        return true;
    }

    /// <summary>A copy of the clip with a fresh id, placed right after the original; its
    /// id when there is one.</summary>
    public Guid? DuplicateClip(Guid id)
    {
        int index = IndexOfClip(id);
        if (index < 0) return null;
        var copy = Clips[index];
        copy.Id = Guid.NewGuid();
        // The copy is placed right after the original, so the same source span plays twice in a
        // row.
        Clips = Clips.Insert(index + 1, copy);
        return copy.Id;
    }

    /// <summary>Move the clip to <paramref name="index"/> in the kept order.</summary>
    public void MoveClip(Guid id, int index)
    {
        int from = IndexOfClip(id);
        if (from < 0) return;
        var clip = Clips[from];
        var rest = Clips.RemoveAt(from);
        // The target index is clamped against the list with the clip already removed. With three
        // clips, moving the first clip to index 5 puts it at index 2, the end.
        Clips = rest.Insert(Math.Min(Math.Max(index, 0), rest.Count), clip);
    }

    /// <summary>Place the zoom at the source times <paramref name="start"/> to <paramref name="end"/>.</summary>
    public void MoveZoom(Guid id, double start, double end)
    {
        // Start and end are taken as given, with no ordering, overlap or range check; Clamped
        // restores those rules.
        for (int i = 0; i < Zooms.Count; i++)
        {
            if (Zooms[i].Id != id) continue;
            var zoom = Zooms[i];
            zoom.Start = start;
            zoom.End = end;
            Zooms = Zooms.SetItem(i, zoom);
            return;
        }
    }

    /// <summary>Move one edge of the zoom to <paramref name="to"/>, held at or inside
    /// <paramref name="limit"/> (the room on that side); the other edge stays put.</summary>
    public void ResizeZoom(Guid id, double to, double limit, bool left)
    {
        for (int i = 0; i < Zooms.Count; i++)
        {
            if (Zooms[i].Id != id) continue;
            var zoom = Zooms[i];
            // The left edge cannot go before the limit and the right edge cannot go past it. An
            // unknown id changes nothing.
            if (left) zoom.Start = Math.Max(to, limit);
            else zoom.End = Math.Min(to, limit);
            Zooms = Zooms.SetItem(i, zoom);
            return;
        }
    }

    /// <summary>Set one edge of the clip to the source time <paramref name="s"/>, leaving
    /// the other edge put and the duration at least the minimum length.</summary>
    public void SetClipEdge(Guid id, bool start, double s, double duration)
    {
        int index = IndexOfClip(id);
        if (index < 0) return;
        var clip = Clips[index];
        // A new start is held at 0 or later and at least 0.2 before the end. A new end is held at
        // duration or earlier, but never less than 0.2 after the start; with start 2, s of 2.1
        // gives an end of 2.2.
        if (start) clip.Start = Math.Min(Math.Max(s, 0), clip.End - 0.2);
        else clip.End = Math.Max(Math.Min(s, duration), clip.Start + 0.2);
        Clips = Clips.SetItem(index, clip);
    }

    /// <summary>Thrown when an edit document is newer than this build can read.</summary>
    public sealed class Failure : Exception
    {
        /// <summary>
        /// The message and NewerVersion both carry the version the document declared.
        /// </summary>
        public Failure(int newerVersion) : base($"The edit was saved by a newer Clap (version {newerVersion}).")
            => NewerVersion = newerVersion;
        /// <summary>The document's version.</summary>
        public int NewerVersion { get; }
    }
}
