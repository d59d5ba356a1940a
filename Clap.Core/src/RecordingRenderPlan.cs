namespace Clap.Core;

using System.Linq;

/// <summary>What a rendered recording is made of.</summary>
public sealed class RecordingRenderPlan
{
    /// <summary>How many pixels one curve unit is, when given none.</summary>
    public const double DefaultPixelsPerPoint = 2;

    /// <summary>Blur samples for the export.</summary>
    public const int ExportBlurSamples = 8;

    /// <summary>Blur samples for the preview.</summary>
    public const int PreviewBlurSamples = 4;

    /// <summary>The recording's picture, in its source pixels.</summary>
    public CGSize SourceSize { get; }

    /// <summary>The kept part of that picture.</summary>
    public CGRect Picture { get; }
    /// <summary>How the recording is sped up and cut.</summary>
    public EditSequence Sequence { get; }

    /// <summary>The video's size.</summary>
    public CGSize OutputSize { get; }

    /// <summary>Where that picture sits in the video.</summary>
    public CGRect Content { get; }

    /// <summary>Output pixels per curve unit.</summary>
    public double Unit { get; }
    /// <summary>The camera's path.</summary>
    public CameraPath Camera { get; }
    /// <summary>The cursor's path; none when the cursor is hidden.</summary>
    public PointerPath Pointer { get; }
    /// <summary>The picture for every shape the cursor draws as.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<int, PointerImage> Cursors { get; }

    /// <summary>How one curve unit is scaled into source pixels.</summary>
    public double PixelsPerPoint { get; }

    /// <summary>How one curve unit is scaled for the cursor's drawing.</summary>
    public double PointerPixelsPerPoint { get; }
    /// <summary>A frame around the video; none if it asked for none.</summary>
    public FrameSettings? Frame { get; }

    /// <summary>Left mouse down clicks, in time order; none with no click ripple.</summary>
    public System.Collections.Generic.IReadOnlyList<PointerTrack.Click> Ripples { get; }
    /// <summary>The cursor's size, for the ripple drawn on it.</summary>
    public double RippleSize { get; }
    /// <summary>How strongly the video smears with movement; none off.</summary>
    public double MotionBlur { get; }

    /// <summary>The most frames each smeared frame is built from.</summary>
    public int MaxBlurSamples { get; }

    /// <summary>Whether to use the better render method, for a fullsize export.</summary>
    public bool HighQuality { get; }
    /// <summary>The marks timed to the recording, in order of rank.</summary>
    public System.Collections.Generic.IReadOnlyList<VideoMark> Marks { get;  }
    /// <summary>The webcam overlay, if any, where it stays in place.</summary>
    public WebcamLayer Webcam { get; }

    /// <summary>The webcam overlay, where its position moves.</summary>
    public WebcamOverlay? MovingWebcam { get; }

    /// <summary>Whether the plan's camera bubble pops the person out of it, so the camera
    /// frames need the person's matte.</summary>
    public bool WantsPerson => Webcam?.PopOut is not null || MovingWebcam?.PopOut is not null;

    /// <summary>When the camera was captured, in source seconds; none where that isn't known.</summary>
    public (double From, double To)? WebcamSpan { get; }
    /// <summary>What's drawn beneath the picture, in bottom-up pixels; none if there's nothing.</summary>
    public CGRect? Beneath { get; }

    /// <summary>Where the cursor's paths begin, in source seconds.</summary>
    public double PointerFrom { get; }

    /// <summary>How the source's pictures are turned.</summary>
    public ImageOrientation Orientation { get; }

    /// <summary>The times of the source's frames.</summary>
    public FrameTimes? Frames { get; private set; }

    /// <summary>Whether a sample's gap widens smears.</summary>
    public bool Interpolates { get; }

    /// <summary>
    /// Builds the plan once from an edit; the sizes, unit and content rect are fixed here, and only
    /// the frame times can be replaced later through Use.
    /// </summary>
    public RecordingRenderPlan(
        RecordingEdit edit,
        CameraPath camera,
        PointerPath? pointer,
        System.Collections.Generic.IReadOnlyDictionary<int, PointerImage> cursors,
        CGSize sourceSize,
        CGSize outputSize,
        double pixelsPerPoint,
        bool highQuality,
        int maxBlurSamples = ExportBlurSamples,
        System.Collections.Generic.IReadOnlyList<PointerTrack.Click>? clicks = null,
        ImageOrientation orientation = ImageOrientation.Up,
        FrameTimes? frames = null,
        bool interpolates = false,
        bool webcam = false,
        (double From, double To)? webcamSpan = null,
        CGRect? beneath = null,
        MarkDrawing marks = MarkDrawing.All,
        double pointerFrom = 0,
        double? pointerPixelsPerPoint = null)
    {
        Picture = edit.Picture(sourceSize);
        SourceSize = sourceSize;
        Orientation = orientation;
        Interpolates = interpolates;
        Sequence = edit.Sequence;
        OutputSize = outputSize;
        Camera = camera;
        // A hidden cursor drops the path even when one is given, so nothing downstream draws it.
        Pointer = edit.Pointer.Hidden ? null : pointer;
        PointerFrom = pointerFrom;
        // Reads the path passed in, not Pointer, so a hidden cursor still gets its style's size;
        // with no path at all the size is 1.
        RippleSize = pointer?.Style.Size ?? 1;
        Cursors = cursors;
        PixelsPerPoint = pixelsPerPoint;
        // The cursor follows the picture's scale unless the caller gives it its own.
        PointerPixelsPerPoint = pointerPixelsPerPoint ?? pixelsPerPoint;
        // Only button 0 is kept, sorted by time; a null click list gives no ripples, not an error.
        Ripples = edit.Pointer.ClickRipple
            ? [.. (clicks ?? [])
                .Where(static c => c.Button == 0)
                .OrderBy(static c => c.T)]
            : [];
        // Clamped to 0 to 1, so a value of 1.7 smears as 1 and a negative one turns blur off.
        MotionBlur = System.Math.Min(System.Math.Max(edit.MotionBlur, 0), 1);
        // At least two samples, since one sample can't be blended into a smear.
        MaxBlurSamples = System.Math.Max(2, maxBlurSamples);
        HighQuality = highQuality;

        var unframed = Picture.Size;
        // The unit fits the framed size, padding included, into the output; for example a framed
        // 1000×500 in a 1920×1080 output at 2 pixels per point gives 2 × min(1.92, 2.16) = 3.84.
        var framed = edit.Framed(unframed, pixelsPerPoint);
        Unit = pixelsPerPoint * System.Math.Min(
            outputSize.Width / System.Math.Max(framed.Width, 1),
            outputSize.Height / System.Math.Max(framed.Height, 1));

        // Padding is in curve units, so it's scaled by the unit and rounded to whole output
        // pixels.
        var inset = edit.Frame.Enabled
            ? CGMath.Rounded(edit.Frame.Padding * Unit)
            : 0;
        // A showcase layout applies only when the frame is on; otherwise the picture is centred
        // inside the inset.
        Content = edit.Frame.Enabled && edit.Frame.Showcase != FrameSettings.ShowcaseKind.None
            ? new ShowcaseGeometry(edit.Frame.Showcase).ContentRect(
                outputSize, unframed, inset, Unit)
            : RecordingLayout.ContentRect(outputSize, unframed, inset);
        Frame = edit.Frame.Enabled ? edit.Frame : null;

        // Without the webcam flag neither overlay is made, whatever the edit asks for.
        var shown = webcam ? edit.Webcam : null;
        Webcam = shown is { Visible: true, Moves: false }
            ? WebcamLayer.Make(shown.Value, outputSize)
            : null;
        MovingWebcam = shown is { Visible: true, Moves: true }
            ? shown
            : null;
        WebcamSpan = webcamSpan;
        // The window tool counts from its top; the picture is drawn from its bottom.
        Beneath = beneath is { } rect
            ? new CGRect(rect.MinX, sourceSize.Height - rect.MaxY, rect.Width, rect.Height)
            : null;
        // Marks are sorted by kind's rank so they draw in a fixed stacking order, whatever order
        // the edit holds them in.
        Marks = marks == MarkDrawing.None
            ? []
            : [.. edit.Marks.Where(m => marks == MarkDrawing.All || m.Item.Kind.IsRedaction)
                .OrderBy(m => ScratchPicture.Rank(m.Item.Kind))];
        Use(frames);
    }

    /// <summary>Which marks are drawn.</summary>
    public enum MarkDrawing
    {
        All = 0,
        RedactionsOnly = 1,
        None = 2,
    }

    /// <summary>The move that carries a sample onto what is beneath; none if there is nothing beneath.</summary>
    public CGAffineTransform? BeneathPlacement(CGRect pictureExtent)
    {
        // The picture's extent is moved so its corner lands on the corner of what is beneath.
        if (Beneath is not { } rect) return null;
        return CGAffineTransform.MakeTranslation(rect.MinX - pictureExtent.MinX, rect.MinY - pictureExtent.MinY);
    }

    /// <summary>Whether the camera overlay is shown at a given output time.</summary>
    public bool ShowsWebcam(double t)
    {
        // With no overlay there is nothing to show, whatever the span says.
        if (Webcam == null && MovingWebcam == null) return false;
        // Where the span or the source time is unknown, the overlay is shown rather than hidden.
        if (WebcamSpan is not { } span || Sequence.SourceTime(t) is not { } s) return true;
        return CameraCovers(span, s);
    }

    /// <summary>Whether a source time falls in the camera's span.</summary>
    public static bool CameraCovers((double From, double To) span, double s) =>
        s >= span.From - 1e-6 && s <= span.To + 1e-6;

    /// <summary>The overlay as it should be drawn at an output time.</summary>
    public WebcamLayer? WebcamLayerAt(double t)
    {
        // A fixed overlay ignores time.
        if (Webcam != null) return Webcam;
        if (MovingWebcam is not { } track) return null;
        // A time outside every kept span falls back to the output time itself.
        var s = Sequence.SourceTime(t) ?? t;
        // When no move is under way, or the move has no end, the bubble is drawn where it stands.
        if (track.Motion(s) is not { } motion || motion.Item2 is not { } to)
            return WebcamLayer.Make(track.Placed(s, OutputSize), OutputSize);
        var from = track.At(motion.Item1).BubbleSize(OutputSize);
        var target = track.At(to).BubbleSize(OutputSize);
        // During a move the larger of the two bubble sizes is used, so the bubble never has to be
        // drawn larger than the size given.
        return WebcamLayer.Make(
            track.At(to), track.Rect(OutputSize, s), OutputSize,
            from.Width >= target.Width ? from : target);
    }

    /// <summary>Sets the frame times.</summary>
    public void Use(FrameTimes? frames) => Frames = frames;

    /// <summary>The real frames to blend, and the blend between them, at a kept time; none where the span isn't smooth.</summary>
    public (int Before, int After, double Blend)? SmoothFrame(long ticks)
    {
        // Ticks are sixtieths of a thousandth of a second, so 60000 ticks make one second.
        var t = ticks / 60000.0;
        if (Frames == null || Frames.Count <= 1 || Sequence.Index(t) is not { } j) return null;
        var placed = Sequence.Placed[j];
        if (placed.SpanAt(t) is not { } span || !span.Smooth) return null;
        var source = placed.SourceTime(t);
        // A two-tick allowance keeps a source time that lands just short of a frame from picking
        // the frame before it.
        var epsilon = 2 / 60000.0;
        var before = Frames.IndexAtOrBefore(source + epsilon);
        var after = Frames.IndexAtOrBefore(source + Frames.Interval + epsilon);
        // Both times landing on the same frame, as at the last frame, leaves nothing to blend.
        if (after <= before) return null;
        // The phase is divided by the frame gap, so a jump of two frames still yields a blend from
        // 0 to 1.
        return (before, after, Frames.Phase(source, before) / (after - before));
    }

    /// <summary>
    /// Rounds to whole ticks so nearby times land on the same frames.
    /// </summary>
    public (int Before, int After, double Blend)? SmoothFrame(double t) =>
        SmoothFrame((long)CGMath.Rounded(t * 60000));

    /// <summary>How stored pixels turn upright.</summary>
    public CGAffineTransform UprightTransform
    {
        get
        {
            // Sideways orientations store width and height swapped, so the stored size is flipped
            // before it's turned.
            var stored = ImageOrientations.IsSideways(Orientation)
                ? new CGSize(SourceSize.Height, SourceSize.Width)
                : SourceSize;
            return ImageOrientations.UprightTransform(Orientation, stored, true);
        }
    }
}
