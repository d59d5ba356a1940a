using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// Where Clap keeps the project it is currently editing.
///
/// A project is mutable working state: one folder per recording, holding the captured
/// movies, the pointer track, the cursor images and the edit.
public sealed record RecordingProject
{
    /// Replaceable so the tests can recreate the recorder's structure somewhere
    /// disposable.
    public static string Root { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Clap", "Projects");

    public Guid Id { get; }

    public string Folder { get; }

    public RecordingProject(Guid id, string? root = null)
    {
        Id = id;
        // The folder name is the id in upper-case hyphenated form, the same form the scans parse
        // back.
        Folder = Path.Combine(root ?? Root, id.ToString("D").ToUpperInvariant());
    }

    public static RecordingProject Create(Guid? id = null, string? root = null)
    {
        var project = new RecordingProject(id ?? Guid.NewGuid(), root);
        // Creating the cursors folder creates the project folder with it.
        Directory.CreateDirectory(project.CursorsFolder);
        return project;
    }

    /// null when the folder is gone. Callers must be prepared for that.
    public static RecordingProject? Existing(Guid id, string? root = null)
    { var project = new RecordingProject(id, root); return Path.Exists(project.Folder) ? project : null; }

    /// The project of `id` as it is on disk, or made afresh when its folder is gone, for a
    /// recording now `duration` seconds long: a saved edit is clamped to that, so it never runs
    /// past the end. Its metadata is given `version`; a negative one keeps the version it has.
    public static RecordingProject OpenOrCreate(Guid id, double duration, int version, string? root = null)
    {
        var project = Existing(id, root) ?? Create(id, root);
        if (project.ReadEdit() is { } edit) project.Write(edit.Clamped(duration));
        if (version >= 0 && project.ReadInfo() is { } info && info.Version != version)
        {
            info.Version = version;
            project.Write(info);
        }
        return project;
    }

    /// The recording the project stands for, where it was placed: the file its metadata
    /// names. Null when there is none.
    public string? OutputPath => ReadInfo()?.Original;

    /// The recording's name, as a person knows it: its file's, or the folder's before it has one.
    public string Name => Path.GetFileNameWithoutExtension(OutputPath ?? Folder);

    /// Whether the recording is still where the metadata says; throws when it isn't.
    public void CheckName()
    {
        var output = OutputPath;
        if (output is null || !File.Exists(output))
            throw new FileNotFoundException("The recording isn't where its project says it is.", output);
    }

    /// What finishing produces: the folder joined as one editable movie. It only exists
    /// once the take is finished.
    public string MasterPath => Path.Combine(Folder, "master.mp4");

    /// Written while still recording.
    public string PartialMasterPath => Path.Combine(Folder, "master-partial.mp4");

    public string ScreenPath => Path.Combine(Folder, "screen.mp4");
    public bool HasScreen => Path.Exists(ScreenPath);

    public string WebcamPath => Path.Combine(Folder, "webcam.mp4");
    public string PartialWebcamPath => Path.Combine(Folder, "webcam-partial.mp4");

    public string TrackPath => Path.Combine(Folder, "track.json");
    public string InfoPath => Path.Combine(Folder, "project.json");

    /// Where the edit of the recording is saved.
    public string EditPath => Path.Combine(Folder, "edit.json");

    /// Copies of the pointer's shape, one file per cursor the recording used.
    public string CursorsFolder => Path.Combine(Folder, "cursors");

    public bool HasMaster => Path.Exists(MasterPath);
    public bool HasTrack => Path.Exists(TrackPath);
    public bool HasWebcam => Path.Exists(WebcamPath);
    public string PatchPath => Path.Combine(Folder, "beneath-webcam.mp4");
    public string PartialPatchPath => Path.Combine(Folder, "beneath-webcam-partial.mp4");
    public bool HasPatch => Path.Exists(PatchPath);

    public string PointerPatchPath => Path.Combine(Folder, "beneath-pointer.mp4");
    public string PartialPointerPatchPath => Path.Combine(Folder, "beneath-pointer-partial.mp4");
    public bool HasPointerPatch => Path.Exists(PointerPatchPath);

    public void Write(PointerTrack track) => RecordingJson.WriteAtomically(TrackPath, track.Encoded());
    public PointerTrack ReadTrack() => PointerTrack.Decode(File.ReadAllBytes(TrackPath));

    public void Write(RecordingEdit edit) => RecordingJson.WriteAtomically(EditPath, edit.Encoded());

    public RecordingEdit? ReadEdit()
    {
        // A missing, unreadable or malformed edit reads as no edit at all, so the editor can start
        // fresh instead of failing.
        try { return RecordingEdit.Decode(File.ReadAllBytes(EditPath)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException or RecordingEdit.Failure) { return null; }
    }

    /// The folder whose metadata names `path`, for recovering the lost halves of a take
    /// the app was quit out of.
    public static RecordingProject? Unlinked(string path, string? root = null)
    {
        foreach (var entry in Items(root ?? Root))
        {
            // Only entries named by a GUID are projects; anything else in the root is ignored here
            // and in the other scans.
            if (!RecordingJson.TryParseUuid(Path.GetFileName(entry), out var id)) continue;
            var project = new RecordingProject(id, root);
            // A folder that already holds a track belongs to a take that got past capture, so it
            // is not the lost half being looked for.
            if (project.HasTrack) continue;
            // The match is an exact, case-sensitive string comparison with the path stored in the
            // metadata.
            if (project.ReadInfo()?.Original == path) return project;
        }
        return null;
    }

    static List<string> Items(string root)
    {
        try
        {
            // Names starting with a dot and entries with the hidden attribute are left out, so
            // system files in the root never look like projects.
            return Directory.EnumerateFileSystemEntries(root)
                .Where(p => !Path.GetFileName(p).StartsWith('.')
                            && (File.GetAttributes(p) & FileAttributes.Hidden) == 0).ToList();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return new(); }
    }

    public Info? ReadInfo()
    {
        // Same rule as the edit: metadata that cannot be read or parsed reads as null.
        try { return Info.FromJson(RecordingJson.Parse(File.ReadAllBytes(InfoPath))); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Keys are written sorted and indented, so the same metadata always gives the same bytes.
    /// </summary>
    public void Write(Info info) => RecordingJson.WriteAtomically(InfoPath,
        Encoding.UTF8.GetBytes(SwiftJson.Write(info.ToJson(), SwiftJsonFormatting.SortedKeys | SwiftJsonFormatting.PrettyPrinted)));

    /// Forget the recovery point once the movie is whole: clears `unfinished` in the
    /// metadata and leaves the rest as it was.
    public void MarkFinished()
    {
        // Nothing is written when there is no metadata or it is already finished, so a finished
        // project's file is left untouched.
        if (ReadInfo() is not { Unfinished: not null } info) return;
        info.Unfinished = null;
        // A failed write leaves the recovery point in place; the take will be offered for recovery
        // again.
        try { Write(info); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    public void Remove()
    {
        try { Directory.Delete(Folder, recursive: true); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// Every folder for a recording that did not finish, oldest first; the order the
    /// launch-time recovery walks them in.
    public static List<RecordingProject> Unfinished(string? root = null)
    {
        var found = new List<(RecordingProject project, DateTime created)>();
        foreach (var path in Items(root ?? Root))
        {
            if (!RecordingJson.TryParseUuid(Path.GetFileName(path), out var id)) continue;
            var project = new RecordingProject(id, root);
            // A folder whose metadata is missing or unreadable is not listed as unfinished.
            if (project.ReadInfo() is { Unfinished: not null } info) found.Add((project, info.Created));
        }
        // Ordered by the creation time in the metadata rather than by the folder's time stamp,
        // which later writes would change.
        return found.OrderBy(x => x.created).Select(x => x.project).ToList();
    }

    /// Delete everything under `root` whose recording has no future in the edit.
    ///
    /// A folder goes when its newest write, measured across everything under it, is more
    /// than `olderThan` seconds ago. A folder with neither a track nor `project.json`
    /// that has sat still for longer than `brokenAge` seconds goes too. Ids in `keep` are
    /// never touched. The paths removed are returned.
    public static List<string> Sweep(string? root, double? olderThan, double brokenAge = 6 * 3600,
        IReadOnlySet<Guid>? keep = null, DateTime? now = null)
    {
        root ??= Root;
        // Comparisons are done in UTC; a local now passed in is converted first so the age does
        // not shift by the time zone offset.
        var current = (now ?? DateTime.UtcNow).ToUniversalTime();
        var removed = new List<string>();
        if (!Directory.Exists(root)) return removed;
        foreach (var path in Items(root))
        {
            if (!RecordingJson.TryParseUuid(Path.GetFileName(path), out var id)) continue;
            // Kept ids are checked before any stat or delete, so a project open in the editor is
            // never touched even when it looks stale.
            if (keep != null && keep.Contains(id)) continue;
            var project = new RecordingProject(id, root);
            var writes = new List<DateTime>();
            // The folder's own time is counted as well, so an empty folder still has an age.
            if (Modified(path) is { } own) writes.Add(own);
            try
            {
                if (Directory.Exists(path))
                {
                    foreach (var entry in Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories))
                    {
                        if (Modified(entry) is { } written) writes.Add(written);
                    }
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
            // A path that vanished or could not be read between listing and stat has no write
            // times; it is skipped rather than treated as infinitely old.
            if (writes.Count == 0) continue;
            // The age is measured from the newest write anywhere under the folder, so one recently
            // touched file keeps the whole recording. For example, with now at 10:00, a folder
            // written at 03:00 and a file inside it written at 09:30, the age is 1800 seconds.
            var age = (current - writes.Max()).TotalSeconds;
            // A null olderThan turns off the age sweep entirely; only broken folders are removed
            // then.
            var stale = olderThan is { } limit && age > limit;
            // A folder counts as broken only when it has neither the pointer track nor
            // project.json, and only after brokenAge has passed, so a take still being set up is
            // not removed.
            var broken = !project.HasTrack && !Path.Exists(project.InfoPath) && age > brokenAge;
            if (!stale && !broken) continue;
            try
            {
                // Stray files named like an id sit at the top level too; they are deleted as files
                // rather than directories.
                if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
                else File.Delete(path);
                removed.Add(path);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
        return removed;
    }
    private static DateTime? Modified(string path)
    {
        try
        {
            if (Directory.Exists(path)) { return Directory.GetLastWriteTimeUtc(path); }
            if (File.Exists(path)) { return File.GetLastWriteTimeUtc(path); }
            return null;
        }
        catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { return null; }
    }

    /// The project's metadata, kept in `project.json`. Carries a version of its own.
    [JsonConverter(typeof(SwiftCodableConverter<Info>))]
    public record struct Info : ISwiftCodable<Info>, IEquatable<Info>
    {
        public Info() : this(null) { }

        public Info(DateTime? created = null, string? original = null, string? edited = null,
            WebcamInfo? webcam = null, ValueArray<string>? sounds = null, bool? pointerFree = null,
            PointerDrawnInfo? pointerDrawn = null, UnfinishedInfo? unfinished = null)
        {
            // Created is always stored in UTC; a local time passed in is converted.
            Created = (created ?? DateTime.UtcNow).ToUniversalTime();
            Original = original;
            Edited = edited;
            Webcam = webcam;
            Sounds = sounds;
            PointerFree = pointerFree;
            PointerDrawn = pointerDrawn;
            Unfinished = unfinished;
        }

        /// <summary>
        /// The metadata version starts at 1 for new metadata; a decoded file keeps the version it
        /// was written with.
        /// </summary>
        public int Version { get; set; } = 1;
        public DateTime Created { get; set; }

        /// The path of the file the recording was made from.
        public string? Original { get; set; }
        public string? Edited { get; set; }

        /// Where the camera stream began inside the capture, if it was recorded.
        public WebcamInfo? Webcam { get; set; }
        public ValueArray<string>? Sounds { get; set; }

        public const string System = "system";
        public const string Microphone = "microphone";

        /// Whether the pointer is redrawn rather than baked into the frames. Absent on
        /// recordings from before it, which read as baked in.
        public bool? PointerFree { get; set; }

        /// How far the pointer was drawn, if it was; omitted otherwise.
        public PointerDrawnInfo? PointerDrawn { get; set; }
        public UnfinishedInfo? Unfinished { get; set; }

        public static Info FromJson(JsonNode node)
        {
            var o = RecordingJson.Keyed(node, nameof(Info));
            return new Info
            {
                Version = RecordingJson.DecodeInt(o, "version"),
                Created = RecordingJson.DecodeWith(o, "created", n => RecordingJson.AsIso8601(n, "created")),
                Original = RecordingJson.StringIfPresent(o, "original"),
                Edited = RecordingJson.StringIfPresent(o, "edited"),
                Webcam = RecordingJson.Present(o, "webcam") is { } webcam ? WebcamInfo.FromJson(webcam) : (WebcamInfo?)null,
                Sounds = RecordingJson.Present(o, "sounds") is { } sounds
                    ? RecordingJson.DecodeArray(sounds, "sounds", n => RecordingJson.AsString(n, "sounds")) : (ValueArray<string>?)null,
                // an absent flag stays absent rather than falling to false
                PointerFree = RecordingJson.BoolIfPresent(o, "pointerFree"),
                PointerDrawn = RecordingJson.Present(o, "pointerDrawn") is { } drawn
                    ? PointerDrawnInfo.FromJson(drawn) : (PointerDrawnInfo?)null,
                Unfinished = RecordingJson.Present(o, "unfinished") is { } unfinished
                    ? UnfinishedInfo.FromJson(unfinished) : (UnfinishedInfo?)null,
            };
        }

        public readonly JsonNode ToJson()
        {
            var o = new JsonObject { ["version"] = Version, ["created"] = SwiftJson.ToIso8601(Created) };
            if (Original != null) o["original"] = Original;
            if (Edited != null) o["edited"] = Edited;
            if (Webcam is { } webcam) o["webcam"] = webcam.ToJson();
            if (Sounds is { } sounds) o["sounds"] = RecordingJson.ToArray(sounds, s => JsonValue.Create(s)!);
            if (PointerFree is { } pointerFree) o["pointerFree"] = pointerFree;
            if (PointerDrawn is { } drawn) o["pointerDrawn"] = drawn.ToJson();
            if (Unfinished is { } unfinished) o["unfinished"] = unfinished.ToJson();
            return o;
        }

        /// `unfinished` is how the editor finds a recording that was closed
        /// mid-take. `keepsCapture` is the choice made while recording, so recovery need
        /// not ask again.
        public record struct UnfinishedInfo : IEquatable<UnfinishedInfo>
        {
            /// <summary>
            /// keepsCapture defaults to true; the numeric fields default to zero.
            /// </summary>
            public UnfinishedInfo(int width = 0, int height = 0, int frameRate = 0, int bitrate = 0,
                bool indexOnly = false, double? pointerFrom = null, WebcamStyle? webcamStyle = null,
                double? webcamOffset = null, bool keepsCapture = true)
            {
                Width = width;
                Height = height;
                FrameRate = frameRate;
                Bitrate = bitrate;
                IndexOnly = indexOnly;
                PointerFrom = pointerFrom;
                WebcamStyle = webcamStyle;
                WebcamOffset = webcamOffset;
                KeepsCapture = keepsCapture;
            }

            public int Width { get; set; }
            public int Height { get; set; }
            public int FrameRate { get; set; }
            public int Bitrate { get; set; }
            public bool IndexOnly { get; set; }
            public double? PointerFrom { get; set; }
            public WebcamStyle? WebcamStyle { get; set; }
            public double? WebcamOffset { get; set; }
            public bool KeepsCapture { get; set; }

            internal static UnfinishedInfo FromJson(JsonNode node)
            {
                var o = RecordingJson.Keyed(node, "Unfinished");
                return new UnfinishedInfo(
                    RecordingJson.DecodeInt(o, "width"),
                    RecordingJson.DecodeInt(o, "height"),
                    RecordingJson.DecodeInt(o, "frameRate"),
                    RecordingJson.DecodeInt(o, "bitrate"),
                    RecordingJson.DecodeBool(o, "indexOnly"),
                    RecordingJson.DoubleIfPresent(o, "pointerFrom"),
                    RecordingJson.Present(o, "webcamStyle") is { } webcamStyle ? Clap.Core.WebcamStyle.FromJson(webcamStyle) : (WebcamStyle?)null,
                    RecordingJson.DoubleIfPresent(o, "webcamOffset"),
                    RecordingJson.DecodeBool(o, "keepsCapture"));
            }
            internal readonly JsonNode ToJson()
            {
                var o = new JsonObject
                {
                    ["width"] = Width, ["height"] = Height, ["frameRate"] = FrameRate,
                    ["bitrate"] = Bitrate, ["indexOnly"] = IndexOnly,
                    ["keepsCapture"] = KeepsCapture,
                };
                // Optional values are left out of the JSON when absent, so reading back gives null
                // rather than zero.
                if (PointerFrom is { } pointerFrom) o["pointerFrom"] = pointerFrom;
                if (WebcamStyle is { } webcamStyle) o["webcamStyle"] = webcamStyle.ToJson();
                if (WebcamOffset is { } webcamOffset) o["webcamOffset"] = webcamOffset;
                return o;
            }
        }

        /// The camera recording: when it started, its latency, and how it was laid over
        /// the capture.
        public record struct WebcamInfo : IEquatable<WebcamInfo>
        {
            public WebcamInfo(double start = 0, double latency = 0, string? camera = null,
                WebcamStyle? burned = null, Area? beneath = null)
            {
                Start = start;
                Latency = latency;
                Camera = camera;
                Burned = burned;
                Beneath = beneath;
            }

            public double Start { get; set; }
            public double Latency { get; set; }
            public string? Camera { get; set; }
            public WebcamStyle? Burned { get; set; }
            public Area? Beneath { get; set; }
            /// <summary>
            /// Where the camera stream starts in capture time once its latency is taken off; a
            /// start of 2.5 with a latency of 0.3 gives 2.2.
            /// </summary>
            public readonly double Offset => Start - Latency;

            /// A rectangle of the joined capture.
            public readonly record struct Area(double X, double Y, double Width, double Height) : IEquatable<Area>
            {
                public Area(CGRect r) : this(r.MinX, r.MinY, r.Width, r.Height) { }
                public CGRect Rect => new(X, Y, Width, Height);
            }

            internal static WebcamInfo FromJson(JsonNode node)
            {
                var o = RecordingJson.Keyed(node, "Webcam");
                return new WebcamInfo
                {
                    Start = RecordingJson.DecodeDouble(o, "start"),
                    Latency = RecordingJson.DecodeDouble(o, "latency"),
                    Camera = RecordingJson.StringIfPresent(o, "camera"),
                    Burned = RecordingJson.Present(o, "burned") is { } burned
                        ? WebcamStyle.FromJson(burned) : (WebcamStyle?)null,
                    Beneath = RecordingJson.Present(o, "beneath") is { } beneath
                        ? AreaFromJson(beneath) : (Area?)null,
                };
            }

            static Area AreaFromJson(JsonNode node)
            {
                var o = RecordingJson.Keyed(node, nameof(Area));
                return new Area(
                    RecordingJson.DecodeDouble(o, "x"), RecordingJson.DecodeDouble(o, "y"),
                    RecordingJson.DecodeDouble(o, "width"), RecordingJson.DecodeDouble(o, "height"));
            }

            internal readonly JsonNode ToJson()
            {
                var o = new JsonObject { ["start"] = Start, ["latency"] = Latency };
                if (Camera is { } name) o["camera"] = name;
                if (Burned is { } burned) o["burned"] = burned.ToJson();
                if (Beneath is { } beneath) o["beneath"] = new JsonObject
                {
                    ["x"] = beneath.X, ["y"] = beneath.Y, ["width"] = beneath.Width, ["height"] = beneath.Height,
                };
                return o;
            }
        }

        public record struct PointerDrawnInfo : IEquatable<PointerDrawnInfo>
        {
            public PointerDrawnInfo(double? until = null) { Until = until; }

            public double? Until { get; set; }

            internal static PointerDrawnInfo FromJson(JsonNode node)
            { var o = RecordingJson.Keyed(node, "PointerDrawn"); return new PointerDrawnInfo(
                RecordingJson.DoubleIfPresent(o, "until")); }

            internal readonly JsonNode ToJson()
            { var o = new JsonObject(); if (Until is { } u) o["until"] = u; return o; }
        }
    }
}
