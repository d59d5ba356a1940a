namespace Clap.Core;

/// <summary>Composes a recording for export: the same picture as the preview, at whatever size they chose.</summary>
public static class RecordingExporter
{
    /// <summary>What it takes to make one export.</summary>
    public sealed record Job(string Video, string Audio, RecordingRenderPlan Plan,
        IReadOnlyList<Clip> Clips, string Folder, string Name, string? Replacing, Guid? ProjectID, int Bitrate)
    {
        /// <summary>The slow-motion ranges; none by default.</summary>
        public IReadOnlyList<SlowMo> SlowMos { get; init; } = [];

        /// <summary>The webcam film, or null for anything shot without one.</summary>
        public string? Webcam { get; init; }
        /// <summary>How far the webcam film starts from the capture.</summary>
        public double WebcamOffset { get; init; }
        /// <summary>One per sound track, or null when nothing was recorded.</summary>
        public IReadOnlyList<string>? Sounds { get; init; }
        /// <summary>Each track’s level, or null when there are none.</summary>
        public SoundLevels? Levels { get; init; }
        /// <summary>
        /// Extra files and switches for the compositor; none is read by the code here.
        /// </summary>
        public string? Beneath { get; init; }
        public string? PointerPatch { get; init; }
        /// <summary>
        /// Defaults to 60 when the job leaves it unset.
        /// </summary>
        public int FrameRate { get; init; } = 60;

        public bool IsRecording { get; init; }

        public bool CopiesPicture { get; init; }

        /// <summary>Where the finished file goes instead, when set; returns the path it ended at.</summary>
        public Func<string, string>? Place { get; init; }

        /// <summary>The edit sequence over the clips and their slow-mos.</summary>
        public EditSequence Sequence => new(Clips, SlowMos);

        /// <summary>The GIF settings, or null.</summary>
        public GifOptions? Gif { get; init; }
    }

    /// <summary>How a recording becomes a GIF: its frame rate.</summary>
    public sealed record GifOptions(int FrameRate)
    {
        /// <summary>
        /// The rates the picker offers; Valid maps anything else to the default's 15.
        /// </summary>
        public static readonly IReadOnlyList<int> FrameRates = [10, 15, 24];
        public static readonly GifOptions Default = new(15);

        /// <summary>The given <paramref name="frameRate"/> when <see cref="FrameRates"/> holds it, the default’s otherwise.</summary>
        public static GifOptions Valid(double? frameRate)
        {
            // The rate is truncated before the check, so 15.9 counts as 15, while null or 12 falls
            // back to 15.
            int fr = frameRate is { } v && FrameRates.Contains((int)v) ? (int)v : Default.FrameRate;
            return new GifOptions(fr);
        }

        /// <summary>The picker’s words for a rate: the ends of <see cref="FrameRates"/> say what they buy, any other rate
        /// gives the bare count.</summary>
        public static string FrameRateLabel(int fps) => fps switch
        {
            10 => "10 frames a second: smallest file",
            24 => "24 frames a second: smoothest",
            _ => $"{fps} frames a second",
        };

        /// <summary>
        /// Short form for a menu item, like "15 fps".
        /// </summary>
        public string Title => $"{FrameRate} fps";
    }

    /// <summary>
    /// The only failure exports raise; Kind tells a cancel from a read or write error, and Detail
    /// keeps the underlying message.
    /// </summary>
    public sealed class Failure : Exception
    {
        public enum FailureKind { Cancelled, Read, Write }
        public FailureKind Kind { get; }
        public string? Detail { get; }
        private Failure(FailureKind kind, string? detail, string message) : base(message)
        {
            (Kind, Detail) = (kind, detail);
        }
        public static Failure Cancelled() => new(FailureKind.Cancelled, null, "Cancelled.");
        public static Failure ReadFailure(string s) =>
            new(FailureKind.Read, s, $"Couldn’t read the recording ({s}).");
        public static Failure WriteFailure(string s) =>
            new(FailureKind.Write, s, $"Couldn’t write the edited video ({s}).");
    }

    /// <summary>The GIF’s size: the 1080p export size, scaled down by however much it is larger than the framed picture.</summary>
    public static CGSize GifSize(RecordingEdit edit, CGSize picture, double pixelsPerPoint)
    {
        // The 1080p size is the ceiling; the GIF is never larger than it.
        CGSize max = OutputSize(edit, picture, pixelsPerPoint, VideoQuality.P1080);
        CGSize framed = edit.Framed(picture, pixelsPerPoint);
        // Guards against a zero-sized frame. For example, a 1920x1080 cap over a 960x540 frame
        // gives fit 2, so the GIF comes out 960x540.
        double fit = Math.Min(max.Width / Math.Max(framed.Width, 1), max.Height / Math.Max(framed.Height, 1));
        // A frame as large as the cap or larger, or a non-finite ratio, keeps the cap as it is.
        if (!double.IsFinite(fit) || fit <= 1) return max;
        return new CGSize(
            Math.Clamp(CGMath.Rounded(max.Width / fit), 1, 65535),
            Math.Clamp(CGMath.Rounded(max.Height / fit), 1, 65535));
    }

    /// <summary>Moves a written GIF into the job’s folder under the job’s name.</summary>
    public static string PlaceGif(string written, Job job)
    {
        // IO and access errors become a write failure, so callers catch one exception type.
        try { return CaptureFiles.MoveIntoPlace(written, Path.Combine(job.Folder, job.Name + ".gif")); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw Failure.WriteFailure(e.Message); }
    }

    /// <summary>
    /// Anything up to 1920x1080 pixels gets the 1080p bitrate, and larger frames get the 4K one.
    /// </summary>
    public static int Bitrate(int width, int height) => width * height <= 1920 * 1080
        ? VideoQuality.P1080.Bitrate() : VideoQuality.K4.Bitrate();

    /// <summary>A recording’s picture at the size it would be exported: framed when its shape is the original one, then
    /// fitted to the quality’s cap and rounded to even numbers.</summary>
    public static CGSize OutputSize(RecordingEdit edit, CGSize picture, double pixelsPerPoint, VideoQuality quality) =>
        OutputSize(edit.Shape == VideoShape.Original ? edit.Framed(picture, pixelsPerPoint) : picture, quality, edit.Shape);

    /// <summary>What <paramref name="source"/> comes out at when its shape is <paramref name="shape"/>: the shape’s own aspect
    /// ratio (the image’s, for <see cref="VideoShape.Original"/>), then the quality’s cap and even-rounding.</summary>
    public static CGSize OutputSize(CGSize source, VideoQuality quality, VideoShape shape = VideoShape.Original)
    {
        // A fixed shape gives only an aspect ratio, so its size is built at a height of 1000; only
        // Original uses the picture's own size.
        CGSize size = VideoShapes.Ratio(shape) is { } r ? new CGSize(r * 1000, 1000) : source;
        (int w, int h) = quality.MaxSize();
        CGSize target = new(w, h);
        // Portrait pictures swap the cap, so a 1920x1080 cap becomes 1080x1920.
        if (size.Height > size.Width) target = new CGSize(target.Height, target.Width);
        double scale = Math.Min(target.Width / Math.Max(size.Width, 1), target.Height / Math.Max(size.Height, 1));
        // Rounds to even numbers, never below 2. For example, 1001 at scale 1 gives 1002, which
        // line 179 then holds to the cap.
        double Even(double v) => Math.Max(2, CGMath.Rounded(v * scale / 2) * 2);
        return new CGSize(Math.Min(Even(size.Width), target.Width), Math.Min(Even(size.Height), target.Height));
    }

    /// <summary>Which audio tracks to mix, and at what volume: one per track whose level is above zero. A track without a
    /// level is heard at full.</summary>
    public static List<(int Index, float Volume)> MixedTracks(int audioTracks, IReadOnlyList<string>? sounds, SoundLevels? levels)
    {
        List<(int Index, float Volume)> tracks = [];
        for (int i = 0; i < audioTracks; i++)
        {
            // A level applies only when both levels and a matching sound exist for the index;
            // otherwise the track plays at 1.
            double level = levels is { } l && sounds is { } s && i < s.Count ? l.Level(s[i]) : 1;
            // Muted tracks are left out, so the list can come back empty.
            if (level > 0) tracks.Add((i, (float)level));
        }
        return tracks;
    }

    /// <summary>Whether any span of a placed clip is smoothed, and so needs its frames re-sampled.</summary>
    public static bool NeedsFrames(EditSequence sequence) => sequence.Placed.Any(p => p.Spans.Any(s => s.Smooth));

    /// <summary><paramref name="path"/> when it exists and its link names <paramref name="id"/> as complete; null otherwise,
    /// so someone else’s file at that name is never overwritten.</summary>
    public static string? StillOurs(string? path, Guid? id, Func<string, (Guid Id, bool Complete)?> readLink) =>
        path is { } p && id is { } o && File.Exists(p) && readLink(p) is var l && l is { } link
            && link.Id == o && link.Complete ? p : null;

    /// <summary>Moves a finished export into place: wherever <see cref="Job.Place"/> puts it when set, over
    /// <paramref name="replacing"/> when that file exists, and into the job’s folder otherwise.</summary>
    public static string PlaceFinished(string written, Job job, string? replacing)
    {
        // Every placement path maps IO and access errors to a write failure.
        try
        {
            // A custom placer takes precedence over both the replace path and the folder path.
            if (job.Place is { } place) return place(written);
            // When the replaced file has gone, the export falls through to the job's folder
            // instead.
            if (replacing is { } given && File.Exists(given))
            {
                File.Replace(written, given, null);     // Over the file it replaces, not next to it
                return given;
            }
            return CaptureFiles.MoveIntoPlace(written, Path.Combine(job.Folder, job.Name + ".mp4"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw Failure.WriteFailure(e.Message);
        }
    }
}
