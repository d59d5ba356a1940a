namespace Clap.Core;

/// <summary>The recording window's whole storage contract: everything the window reads or
/// writes about a recording, behind names instead of file paths. The live master rides with
/// it — the window never invents one, because until it has read the file on File&gt;Open it
/// doesn't know which recording it just asked to see. UI-free.</summary>
public sealed record RecordingDocument(
    string File,
    string? Original,
    RecordingProject? Project,
    PointerTrack? Track,
    string? Master,
    double Duration,
    CGSize Size,
    RecordingEdit? SavedEdit,
    bool OriginalMissing)
{
    /// <summary>Where the recording was placed by the user, when that differs from the file
    /// it is read from.</summary>
    public string? Placed { get; set; }
    public RecordingProject? Project { get; set; } = Project;

    /// <summary>The root new packages go into. Tests point it at a temporary folder.</summary>
    public static string CapturesFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), "Clap");

    /// <summary>Where new exports go: the folder the recording is already in when that
    /// folder will take a file, otherwise Captures — the project directory is never where
    /// an export belongs.</summary>
    public string Folder
    {
        get
        {
            var folder = Path.GetDirectoryName(Placed ?? Original ?? File) ?? ".";
            return IsWritable(folder) ? folder : CapturesFolder;
        }
    }

    static bool CanWrite(string folder)
    {
        try
        {
            if (!Directory.Exists(folder)) return false;
            using var probe = System.IO.File.Create(Path.Combine(
                folder, $".snappy-{Guid.NewGuid():N}.probe"), 1, FileOptions.DeleteOnClose);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { return false; }
    }
    public static Func<string, bool> IsWritable { get; set; } = CanWrite;

    public static RecordingDocument Open(string file, IRecordingMedia media, string? root = null)
    {
        RecordingProject? project = null;
        var path = file;
        var missing = false;
        Guid? linkedID = null;
        string? placed = null;
        // A stamped file resolves through its project id; an unstamped file gets a project matched
        // to its path instead.
        if (media.ReadLink(file) is var (id, wasExport))
        {
            project = RecordingProject.Existing(id, root);
            // A plain recording whose project is gone keeps its stamped id, so a project created
            // later reuses it rather than minting a new one.
            if (project is null && !wasExport) linkedID = id;
            // Only a project that still holds a screen decides placement: an export points back at
            // the recorded original, a recording at the file the user opened.
            placed = project is { HasScreen: true } linked
                ? (wasExport ? linked.ReadInfo()?.Original : file) : null;
            if (project?.HasScreen == true) path = project.ScreenPath;
            if (wasExport)
            {
                var original = project?.ReadInfo()?.Original;
                // The export still has its rendered master to show. Never guess another
                // recording from the stamp — two can share one.
                if (project?.HasScreen != true)
                {
                    // The stamp check stops an unrelated file that now sits at the stored path
                    // from being opened as this recording.
                    if (original is not null && System.IO.File.Exists(original) && Belongs(original, id, media))
                        path = original;
                    else if (project?.HasMaster == true) path = null;
                    else { project = null; missing = true; }
                }
            }
        }
        else
            project = RecordingProject.Unlinked(file, root);
        // Info is read after the branches above, so it always comes from the project that survived
        // them and never from one set to null.
        var info = project?.ReadInfo();
        // A drawn-pointer patch counts only when the info names it and the patch file is present;
        // either alone gives none.
        var pointerDrawnPatch = info?.PointerDrawn is not null && project?.HasPointerPatch == true
            ? project.PointerPatchPath : null;
        var pointerFree = info?.PointerFree == true || pointerDrawnPatch is not null;
        // A cached master wins; failing that, a pointer-free recording is its own master,
        // otherwise there is none.
        var master = project is { HasMaster: true } cached ? cached.MasterPath
            : pointerFree ? path : null;
        // An unreadable track is the same as none: the recording still opens without one.
        PointerTrack? track = null;
        try { track = project?.ReadTrack(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or PointerTrack.Failure) { }
        // Both can be null only when an export's project had no screen and no master was cached;
        // that is the one path that fails here.
        var act = path ?? master ?? throw Failure.Unreadable(file);
        var video = media.ReadVideo(act);
        // Zero or negative size or duration is treated as unreadable, since every later size and
        // clamp divides or spans by these.
        if (video is null || video.NaturalSize.Width <= 0 || video.NaturalSize.Height <= 0 || video.Duration <= 0)
            throw Failure.Unreadable(file);
        // A named codec gives the user a specific message; without a name the generic one is used.
        if (!video.IsDecodable)
            throw video.CodecName is { } name ? Failure.CodecFailure(file, name) : Failure.Unreadable(file);
        var orientation = OrientationOf(video.PreferredTransform ?? CGAffineTransform.Identity);
        // Files that report no frame rate fall back to 60.
        var frameRate = video.Frames?.Rate ?? 60.0;
        // Geometry arrives as file pixels with a rotation; everything below the window works
        // with what the viewer shows.
        var natural = video.NaturalSize;
        // Left, right and their mirrors swap width and height, so a 1920×1080 file turned right
        // becomes 1080×1920.
        var size = ImageOrientations.IsSideways(orientation)
            ? new CGSize(natural.Height, natural.Width) : natural;
        // A saved edit may outlast a shortened file, so it is clamped to the duration just read.
        var savedEdit = project?.ReadEdit() is { } e ? e.Clamped(video.Duration) : (RecordingEdit?)null;
        var webcamFile = project is { HasWebcam: true } webcamLinked ? webcamLinked.WebcamPath : null;
        // The patch and its stored rect travel together; a patch file without a stored rect yields
        // no patch.
        var webcamPatch = project is { HasPatch: true } patched
            ? info?.Webcam?.Beneath is { } stored ? (patched.PatchPath, stored.Rect) : ((string, CGRect)?)null
            : null;
        var webcamLength = 0.0;
        if (webcamFile is not null) webcamLength = media.Duration(webcamFile);
        // A webcam file that reports zero or negative length is dropped, so the recording still
        // opens without picture-in-picture.
        if (webcamLength <= 0) webcamFile = null;
        return new RecordingDocument(file, path, project, track, master, video.Duration, size, savedEdit, missing)
        {
            Placed = placed, LinkedID = linkedID, Orientation = orientation, FrameRate = frameRate,
            Webcam = webcamFile,
            WebcamOffset = info?.Webcam?.Offset ?? 0,
            WebcamDuration = webcamLength,
            Sounds = info?.Sounds?.ToList(),
            Burned = webcamPatch is not null ? info?.Webcam?.Burned : null,
            Beneath = webcamPatch,
            PointerPatch = pointerDrawnPatch,
        };
    }

    /// <summary>What rotation an export stamp planted into its frames, as the transform
    /// reading the file back gives: only the eight right-angle placements carry one.</summary>
    public static ImageOrientation OrientationOf(CGAffineTransform t)
    {
        // Noise from the matrix arithmetic has to read as right.
        bool Near(double v, double w) => Math.Abs(v - w) < 1e-3;
        // Compares only the 2×2 part; translation plays no role in orientation.
        bool Is(double a, double b, double c, double d) =>
            Near(t.A, a) && Near(t.B, b) && Near(t.C, c) && Near(t.D, d);
        if (Is(0, 1, -1, 0)) return ImageOrientation.Right;
        if (Is(0, -1, 1, 0)) return ImageOrientation.Left;
        if (Is(-1, 0, 0, -1)) return ImageOrientation.Down;
        if (Is(-1, 0, 0, 1)) return ImageOrientation.UpMirrored;
        if (Is(1, 0, 0, -1)) return ImageOrientation.DownMirrored;
        if (Is(0, 1, 1, 0)) return ImageOrientation.LeftMirrored;
        if (Is(0, -1, -1, 0)) return ImageOrientation.RightMirrored;
        // Any transform that is not one of the seven right-angle cases, identity included, reads
        // as upright.
        return ImageOrientation.Up;
    }

    /// <summary>Whether a recording's own stamp still names this recording: true when it
    /// carries none, or when the one it carries names the same recording.</summary>
    public static bool Belongs(string path, Guid id, IRecordingMedia media)
        => media.ReadLink(path) is not var (other, wasExport) || (other == id && !wasExport);

    /// <summary>Whether this file carries a stamp that names recording id as a recording
    /// rather than as an export of it.</summary>
    public static bool IsRecording(string path, Guid id, IRecordingMedia media)
        => media.ReadLink(path) is var (other, wasExport) && other == id && !wasExport;

    /// <summary>What a recording opens with: its own saved edit when it has one, or, for a
    /// fresh one, whatever the settings are asking for.</summary>
    public RecordingEdit InitialEdit(PointerStyle pointer, FrameSettings frame, double motionBlur,
        VideoShape shape = VideoShape.Original, WebcamStyle? webcam = null)
    {
        // A saved edit is returned as stored; settings, webcam style and zoom suggestions apply
        // only to a fresh edit.
        if (SavedEdit is { } saved) return saved;
        // A burnt-in webcam keeps the style it was baked with; otherwise the settings give one.
        var fresh = new RecordingEdit(Duration, pointer, frame, motionBlur) { Shape = shape };
        // The style burnt in at capture takes precedence over the settings, and a default style
        // applies when neither is given.
        if (Webcam is not null) fresh.Webcam = (Burned ?? webcam ?? new WebcamStyle()).Overlay;
        if (HasTwoSounds) fresh.Sound = new SoundLevels();
        // Automatic zooms come only from a recording's own track, to a fresh edit, once.
        if (Track is not null)
        {
            // Suggestions run only here, so reopening a recording with a saved edit never adds
            // zooms again.
            fresh.Zooms = ZoomPlanner.Suggest(Track);
            fresh.ZoomsSuggested = true;
        }
        return fresh.Clamped(Duration);
    }

    /// <summary>
    /// The master is exported only when a track exists to pair with it; otherwise the original, or
    /// the opened file, is used.
    /// </summary>
    public (string File, bool IsMaster) Source => Master is { } master && Track is not null
        ? (master, true)
        : (Original ?? File, false);

    /// <summary>"Title (edited)" for the title bar and the save panel's suggestion — the
    /// name the original didn't keep when its master is the source.</summary>
    public string EditedName
    {
        get
        {
            var current = Placed ?? Original;
            // Without a placed or original file the plain title is used, with no "(edited)"
            // suffix.
            if (current is null) return Path.GetFileNameWithoutExtension(File);
            return Path.GetFileNameWithoutExtension(current) + " (edited)";
        }
    }

    public string Title => Path.GetFileNameWithoutExtension(Placed ?? Original ?? File);

    /// <summary>The recording's project, created on first need under the identity the file
    /// was already linked to, or a new one.</summary>
    public RecordingProject EnsureProject(string? root = null)
    {
        if (Project is { } existing) return existing;
        // Reusing the stamped id keeps the file and its new project linked under one identity.
        var created = RecordingProject.Create(LinkedID ?? Guid.NewGuid(), root);
        // The info starts out holding only the original path, or the opened file when no original
        // is known.
        created.Write(new RecordingProject.Info(null, Original ?? File, null, null, null, null, null, null));
        Project = created;
        return created;
    }

    /// <summary>Everything an export of this recording with <paramref name="edit"/> needs,
    /// creating its project first when it has none.</summary>
    public RecordingExporter.Job ExportJob(RecordingEdit edit, VideoQuality quality,
        IReadOnlyDictionary<int, PointerImage> cursors, CameraPath? camera = null, string? root = null,
        bool interpolates = false, CGSize? output = null)
    {
        // Export always needs a project id, so one is created here when missing.
        var project = EnsureProject(root);
        var source = Source;
        var paths = new RecordingPaths(edit, Track, Size, Duration, source.IsMaster, camera);
        var outputSize = output
            ?? RecordingExporter.OutputSize(edit, edit.Picture(Size).Size, PixelsPerPoint, quality);
        IReadOnlyList<PointerTrack.Click> clicks = Track?.VisibleClicks ?? ValueArray<PointerTrack.Click>.Empty;
        var plan = new RecordingRenderPlan(edit, paths.Camera, paths.Pointer, cursors, Size, outputSize,
            PixelsPerPoint, true, 8, clicks, Orientation, null, interpolates, Webcam is not null,
            WebcamSpan, BeneathForSource?.Item2, RecordingRenderPlan.MarkDrawing.All, 0,
            PointerPixelsPerPoint);
        // The earlier edited file is passed only when an original exists.
        var edited = Original is not null ? project.ReadInfo()?.Edited : null;
        var job = new RecordingExporter.Job(source.File, Original, plan, edit.Clips, Folder, EditedName,
            edited, project.Id, quality.Bitrate())
        {
            SlowMos = edit.SlowMos,
            // A hidden webcam in the edit sends no webcam file to the exporter, even if one is
            // present.
            Webcam = edit.Webcam is { Visible: true } ? Webcam : null,
            WebcamOffset = WebcamOffset,
            Sounds = Sounds,
            Levels = edit.Sound,
            Beneath = BeneathForSource?.Item1,
            PointerPatch = PointerPatchForSource,
        };
        return job;
    }

    /// <summary>Removes a project that holds neither a track nor a saved edit.</summary>
    public void DiscardUnsavedProject()
    {
        // Kept whenever a track exists or an edit file has been written, so only empty projects
        // are removed.
        if (Project is not { } project || project.HasTrack || System.IO.File.Exists(project.EditPath)) return;
        project.Remove();
        Project = null;
    }

    public void KeepEdit(RecordingEdit edit) => Project?.Write(edit);

    /// <summary>Records a finished save: the edit, where the original now is, and the file
    /// the edit was saved to.</summary>
    public void Saved(RecordingEdit edit, string editedFile)
    {
        if (Project is not { } project) return;
        project.Write(edit);
        // Missing info is recreated empty rather than skipping the save.
        var info = project.ReadInfo() ?? new RecordingProject.Info();
        var current = Placed ?? Original;
        // The original is updated only to a path that still exists, so a moved-away file never
        // overwrites the last good one.
        if (current is not null && System.IO.File.Exists(current)) info.Original = current;
        info.Edited = editedFile;
        project.Write(info);
    }

    /// <summary>The identity the file was stamped with when no project was found for it.</summary>
    public Guid? LinkedID { get; set; }
    public ImageOrientation Orientation { get; set; } = ImageOrientation.Up;
    public double FrameRate { get; set; } = 60;

    /// <summary>The movement webcam video, once it has finished playing: the link to it,
    /// when it exists. None were ever recorded, or only a blink before it stopped is — and
    /// opening one that won't play must succeed too, quietly without picture-in-picture.</summary>
    public string? Webcam { get; set; }
    /// <summary>How far the webcam video starts behind the screen recording's frame zero.
    /// It only begins receiving frames once the first movement arrives; everything in time
    /// that reads this clip is shifted by this amount.</summary>
    public double WebcamOffset { get; set; }
    public double WebcamDuration { get; set; }
    /// <summary>The saved video's audio streams, in export order. One on the editor's end:
    /// the scratchpad's request and the mute toggle act on this track, or on its position.
    /// A recording that had none to speak of saves as none at all — the shared tracks are
    /// cut with no banner, which is what the declined scratchpad looked like until now.</summary>
    public IReadOnlyList<string>? Sounds { get; set; }
    /// <summary>Whether <see cref="Webcam"/> is already burnt into the video rather than a
    /// composited overlay, and if so as which style — fixed at capture, recovered here with
    /// the patch it belongs to. Absent alongside a burnt patch means a style the stamp named
    /// that this build no longer has; it keeps its picture half even unlinked, but none of
    /// the style's other pixels are its anymore.</summary>
    public WebcamStyle? Burned { get; set; }
    /// <summary>The wall under a burnt Speaker patch, with the same style named beside it:
    /// what was behind the band when the picture was cut in, for a layout that once showed
    /// less.</summary>
    public (string, CGRect)? Beneath { get; set; }
    /// <summary>The span of the video on the recording's own timeline — one movement clip
    /// is exactly one webcam video, so this is <c>Webcam</c>'s <c>WebcamOffset</c> again;
    /// what overlap consumers match across recordings (the bake-free half of picture in
    /// picture) reads through this.</summary>
    public (double Start, double End)? WebcamSpan => Webcam is null ? null
        : (WebcamOffset, WebcamOffset + Math.Max(WebcamDuration, 0.001));
    /// <summary>The wall under the picture — only for the source it was measured against:
    /// the exporter knows nothing of geometry, and the picture was never measured against
    /// the original's wall, so a drifted master renders plain.</summary>
    public (string, CGRect)? BeneathForSource =>
        Source.IsMaster && Source.File != Original ? null : Beneath;

    /// <summary>The canvas-space patch behind a pointer-free link's drawn-over render, if
    /// there is one: a per-click render that drew the pointer over this recording's own
    /// pixels.</summary>
    public string? PointerPatch { get; set; }

    /// <summary>The patch an export may use: only when the master being exported is the
    /// original itself.</summary>
    public string? PointerPatchForSource => Source.IsMaster && Source.File == Original ? PointerPatch : null;

    /// <summary>Whether the saved editor can keep both audio procedures without losing either.</summary>
    public bool HasTwoSounds => Sounds is { Count: > 1 } && Original is not null;

    /// <summary>Everything keeping the window from offering to draw a pointer over this
    /// recording, as the reason the menu item names while disabled. Two different promises
    /// bind here: the drawing has to reach the file being shown, and the cursor has to be
    /// what it was — its rows wrong for any other source's pixels.</summary>
    public Limitation? Limits
    {
        get
        {
            // A missing track is reported before a missing master when both apply.
            if (Track is null) return Limitation.NoTrack;
            return Master is null ? Limitation.NoMaster : (Limitation?)null;
        }
    }
    public bool CanDrawPointer => Limits is null;

    /// <summary>Why a recording can't be given a cursor over its own pixels — and the most
    /// the HUD's explanation can say about why the cursor won't move. Two different promises
    /// bind here: the drawing must reach the file being shown, and the cursor drawn must be
    /// the one the recording was made with.</summary>
    public enum Limitation
    {
        /// <summary>No usable track: the cursor would be invented rather than repositioned.</summary>
        NoTrack,
        /// <summary>No master of its own, so the drawing couldn't reach the file being
        /// shown — and the cursor's image isn't its.</summary>
        NoMaster,
    }

    /// <summary>The scale the track was recorded at: how much of a recorded point's
    /// motion one of the file's columns carries. 2 for a full-resolution Retina capture,
    /// 1 where the cap held the frame back.</summary>
    public double PixelsPerPoint => Track?.Geometry.ScaleX ?? 2.0;

    /// <summary>The scale the pointer actually moves at: a frame-rate cap raises the movement
    /// past the track's own scale, and a cursor sprite only spans the track's points by that
    /// much — scaled past those, for a path-edited recording's path.</summary>
    public double PointerPixelsPerPoint => Track?.Geometry.PixelsPerPoint ?? PixelsPerPoint;

    /// <summary>A readable failure from opening one: which recording and what is wrong.</summary>
    public sealed class Failure : Exception
    {
        public string Path { get; }
        public string? Codec { get; }

        Failure(string path, string? codec, string message) : base(message)
        {
            Path = path;
            Codec = codec;
        }

        public static Failure Unreadable(string path)
            => new(path, null, $"“{System.IO.Path.GetFileName(path)}” isn’t a video Clap can read.");
        public static Failure CodecFailure(string path, string name)
            => new(path, name, $"“{System.IO.Path.GetFileName(path)}” is {name} video, which this PC can’t play.");
    }
}
