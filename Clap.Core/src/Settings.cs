using System.Globalization;
using System.Text.Json.Nodes;

namespace Clap.Core;

/// <summary>
/// Everything Clap keeps between runs. The original reads it out of UserDefaults; here
/// it is a small JSON document. The keys are kept verbatim so that the preferences of a
/// Mac that already has Clap move to Windows unchanged.
///
/// The raw store is deliberately loose: values are clamped and defaulted when read,
/// exactly as the UserDefaults reads in the Swift do — a value typed by hand in the settings
/// file must come out strictly within what the product understands.
/// </summary>
public sealed class Settings
{
    public Settings(ISettingsStore store) => Store = store;

    public ISettingsStore Store { get; }

    public static class Key
    {
        public const string Flash = "flashScreen";
        public const string Sound = "playSound";
        public const string WindowShadow = "windowShadow";
        public const string Video = "videoQuality";
        public const string FrameRate = "recordingFrameRate";
        public const string Audio = "audioSource";
        public const string Microphone = "microphoneDevice";
        public const string Camera = "recordCamera";
        public const string CameraDevice = "cameraDevice";
        public const string Limit = "recordingLimit";
        public const string ScrollSpeed = "scrollVideoSpeed";
        public const string Sharpness = "screenshotSharpness";
        public const string ChromeShortcuts = "chromeExtensionShortcuts";
        public const string AnnotationSize = "annotationSize";
        public const string FramePanel = "framePanelVisible";
        public const string Frame = "frameSettings";
        public const string DefaultPreset = "defaultLookPreset";
        public const string ProjectRetention = "keepRecordingsEditable";
        public const string RecordingPointer = "recordingPointer";
        public const string RecordingMotionBlur = "recordingMotionBlur";
        public const string RecordingWebcam = "recordingWebcamStyle";
        public const string RecordingLoops = "recordingLoops";
        public const string RecordingInspectorTab = "recordingInspectorTab";
        public const string RecordingMarksRowHeight = "recordingMarksRowHeight";
        public const string RecordingExportQuality = "recordingExportQuality";
        public const string RecordingExportsGif = "recordingExportsGif"; // Boolean
        public const string RecordingGifFrameRate = "recordingGifFrameRate";
        public const string EditorToolStyles = "editorToolStyles";
        public const string DeviceID = "clapDeviceID";
        public const string CloudLinks = "cloudLinks";
        public const string Welcomed = "welcomed";
        public const string LaunchedBefore = "launchedBefore";
        public const string OpenedMenu = "openedMenu";
        public const string TookCapture = "tookCapture";
        public const string TrialEndingSaidFor = "trialEndingSaidFor";   // unix seconds
        public const string TrialEndedSaidFor = "trialEndedSaidFor";     // unix seconds
        public const string ShareEveryCapture = "shareEveryCapture";
        public const string AdoptedEarlier = "adoptedSnappyPreferences";
        public const string SharesUsageData = "sharesUsageData";
        public const string AnalyticsInstallID = "analyticsInstallID";
        public const string AnalyticsAccount = "analyticsAccount";
        public const string Shortcuts = "shortcuts";
    }

    // ----------------------------------------------------------------------
    // The typed settings.
    // ----------------------------------------------------------------------

    public bool FlashScreen { get => Bool(Key.Flash, true); set => Store.Set(Key.Flash, value); }
    public bool PlaySound { get => Bool(Key.Sound, true); set => Store.Set(Key.Sound, value); }
    public bool WindowShadow { get => Bool(Key.WindowShadow, true); set => Store.Set(Key.WindowShadow, value); }

    public VideoQuality VideoQuality
    {
        get => SwiftRawValue.Parse<VideoQuality>(String(Key.Video)) ?? default;
        set => Store.Set(Key.Video, SwiftRawValue.Of(value));
    }

    public RecordingFrameRate RecordingFrameRate
    {
        get => SwiftRawValue.Parse<RecordingFrameRate>(String(Key.FrameRate)) ?? default;
        set => Store.Set(Key.FrameRate, SwiftRawValue.Of(value));
    }

    public AudioSource AudioSource
    {
        get => SwiftRawValue.Parse<AudioSource>(String(Key.Audio)) ?? default;
        set => Store.Set(Key.Audio, SwiftRawValue.Of(value));
    }

    public string MicrophoneDevice { get => String(Key.Microphone) ?? ""; set => Store.Set(Key.Microphone, value); }
    public bool RecordsCamera { get => Bool(Key.Camera, false); set => Store.Set(Key.Camera, value); }

    /// <summary>
    /// Which camera to show in the small "camera" effect. Empty is the system
    /// default; a facing name of the form "facing:front"/"facing:back"/"facing:external"
    /// asks for any camera of that facing; anything else is the camera's id, falling back
    /// to the first available (and then the default) when it is no longer there.
    /// </summary>
    public string CameraDevice { get => String(Key.CameraDevice) ?? ""; set => Store.Set(Key.CameraDevice, value); }

    public RecordingLimit RecordingLimit
    {
        // A missing or unrecognised value reads as a 60-minute limit rather than the enum's
        // default.
        get => SwiftRawValue.Parse<RecordingLimit>(String(Key.Limit)) ?? RecordingLimit.Minutes60;
        set => Store.Set(Key.Limit, SwiftRawValue.Of(value));
    }

    public ScrollVideoSpeed ScrollVideoSpeed
    {
        get => SwiftRawValue.Parse<ScrollVideoSpeed>(String(Key.ScrollSpeed)) ?? ScrollVideoSpeed.Medium;
        set => Store.Set(Key.ScrollSpeed, SwiftRawValue.Of(value));
    }

    public ScreenshotSharpness ScreenshotSharpness
    {
        // The sharpness is stored as its integer value, not a Swift raw string; an unknown integer
        // or a non-whole number falls back to Standard.
        get => ScreenshotSharpnessExtensions.FromRawValue(Int(Key.Sharpness)) ?? ScreenshotSharpness.Standard;
        set => Store.Set(Key.Sharpness, (int)value);
    }

    /// <summary>Chrome command name → keyboard shortcut string.</summary>
    public IReadOnlyDictionary<string, string> ChromeShortcuts
    {
        get => StringDictionary(Key.ChromeShortcuts);
        set => Store.Set(Key.ChromeShortcuts, StringDictionaryNode(value));
    }

    public int AnnotationSize { get => Int(Key.AnnotationSize) ?? 1; set => Store.Set(Key.AnnotationSize, value); }
    public bool FramePanelVisible { get => Bool(Key.FramePanel, true); set => Store.Set(Key.FramePanel, value); }

    /// <summary>
    /// The preset a fresh capture starts from. It is stored upper-cased; Guid.ToString gives
    /// it lower-cased.
    /// </summary>
    public Guid? DefaultPreset
    {
        // Parsing the "D" form accepts either case, so a lower-cased id typed by hand still reads;
        // anything else, including an empty string, reads as no preset.
        get => Guid.TryParseExact(String(Key.DefaultPreset), "D", out var g) ? g : null;
        set => Store.Set(Key.DefaultPreset, value?.ToString("D").ToUpperInvariant());
    }

    public ProjectRetention ProjectRetention
    {
        get => SwiftRawValue.Parse<ProjectRetention>(String(Key.ProjectRetention)) ?? ProjectRetention.Days30;
        set => Store.Set(Key.ProjectRetention, SwiftRawValue.Of(value));
    }

    /// <summary>The strength of the motion blur, 0…1 — 0.5 where it has never been set.</summary>
    public double RecordingMotionBlur
    {
        // A stored value outside 0…1 is pulled back into range when read, so a hand-edited 3 reads
        // as 1 and -2 as 0; only a missing or non-numeric value gives 0.5.
        get => CGMath.Clamp(JsonRead.Number(Store.Get(Key.RecordingMotionBlur)) ?? 0.5, 0, 1);
        set => Store.Set(Key.RecordingMotionBlur, value);
    }

    public VideoQuality RecordingExportQuality
    {
        get => SwiftRawValue.Parse<VideoQuality>(String(Key.RecordingExportQuality)) ?? default;
        set => Store.Set(Key.RecordingExportQuality, SwiftRawValue.Of(value));
    }

    /// <summary>
    /// Export as an animated GIF rather than an MP4, and the frame rate of a GIF video: out of
    /// range values are dropped so the default shows rather than a broken choice stored.
    /// </summary>
    public bool RecordingExportsGif
    {
        get => Bool(Key.RecordingExportsGif, false);
        set => Store.Set(Key.RecordingExportsGif, value);
    }

    public RecordingExporter.GifOptions RecordingGif
    {
        // Validation happens on read, so a stored frame rate out of range gives the default
        // options instead of an unusable choice.
        get => RecordingExporter.GifOptions.Valid(JsonRead.Number(Store.Get(Key.RecordingGifFrameRate)));
        set => Store.Set(Key.RecordingGifFrameRate, value.FrameRate);
    }

    /// <summary>The annotation tools' last-used styles.</summary>
    public JsonNode? EditorToolStyles { get => Store.Get(Key.EditorToolStyles); set => Store.Set(Key.EditorToolStyles, value); }

    /// <summary>Whether a rendered video plays in a loop.</summary>
    public bool RecordingLoops { get => Bool(Key.RecordingLoops, false); set => Store.Set(Key.RecordingLoops, value); }

    /// <summary>
    /// The height of a row in the video editor's frame, in points — at least 34. Nothing where
    /// it hasn't been changed.
    /// </summary>
    public double? RecordingMarksRowHeight
    {
        // Zero, negative, infinite and NaN heights read as nothing rather than being clamped, so
        // the default row height shows; a stored 20 reads as 34, a stored 50 stays 50.
        get => JsonRead.Number(Store.Get(Key.RecordingMarksRowHeight)) is { } n && n > 0 && double.IsFinite(n) ? Math.Max(n, 34) : null;
        // Setting null writes null under the key, so the getter reads nothing again and the
        // default height comes back.
        set => Store.Set(Key.RecordingMarksRowHeight, value is { } n ? JsonValue.Create(n) : null);
    }

    /// <summary>The screen the inspector was showing, so that it opens where it was left.</summary>
    public int RecordingInspectorTab
    {
        get => Int(Key.RecordingInspectorTab) ?? 0;
        set => Store.Set(Key.RecordingInspectorTab, value);
    }

    /// <summary>
    /// Every capture is shared at once, just as though it had Upload pressed on it.
    /// </summary>
    public bool ShareEveryCapture { get => Bool(Key.ShareEveryCapture, false); set => Store.Set(Key.ShareEveryCapture, value); }

    /// <summary>
    /// Whether the Welcome window has been seen, and so whether it is shown on launch.
    /// </summary>
    public bool Welcomed { get => Bool(Key.Welcomed, false); set => Store.Set(Key.Welcomed, value); }
    public bool LaunchedBefore { get => Bool(Key.LaunchedBefore, false); set => Store.Set(Key.LaunchedBefore, value); }
    public bool OpenedMenu { get => Bool(Key.OpenedMenu, false); set => Store.Set(Key.OpenedMenu, value); }
    public bool TookCapture { get => Bool(Key.TookCapture, false); set => Store.Set(Key.TookCapture, value); }

    /// <summary>
    /// Marks the app as launched. A first launch after the Welcome window was already seen
    /// counts the menu as opened and a capture as taken.
    /// </summary>
    /// <returns>Whether this launch was the first and the Welcome window has not been seen.</returns>
    public bool NoteLaunch()
    {
        // LaunchedBefore has to be read before it is set below, otherwise every launch would look
        // like a repeat one.
        var first = !LaunchedBefore;
        // Someone who has already seen Welcome but never launched before is treated as past the
        // first steps, so those hints are skipped.
        if (first && Welcomed)
        {
            OpenedMenu = true;
            TookCapture = true;
        }

        LaunchedBefore = true;
        // Welcomed is unchanged by this method, so the result is true only on a genuine first
        // launch with Welcome still unseen.
        return first && !Welcomed;
    }

    /// <summary>The trial day the "ending soon" toast was last shown for.</summary>
    public DateTime? TrialEndingSaidFor
    {
        get => UnixDate(Key.TrialEndingSaidFor);
        // The date is written as fractional seconds since 1970, the same shape UnixDate reads
        // back, so a stored value round-trips.
        set => Store.Set(Key.TrialEndingSaidFor, value is { } d ? JsonValue.Create((d - DateTime.UnixEpoch).TotalSeconds) : null);
    }

    /// <summary>The trial day the "ended" toast was last shown for.</summary>
    public DateTime? TrialEndedSaidFor
    {
        get => UnixDate(Key.TrialEndedSaidFor);
        set => Store.Set(Key.TrialEndedSaidFor, value is { } d ? JsonValue.Create((d - DateTime.UnixEpoch).TotalSeconds) : null);
    }

    // The same shape the original wrote: interval seconds since 1970 under a number-valued key.

    DateTime? UnixDate(string key) =>
        JsonRead.Number(Store.Get(key)) is { } s && double.IsFinite(s) && Math.Abs(s) < 1e11
            ? DateTime.UnixEpoch.AddSeconds(s) : null;

    /// <summary>The cloud links.</summary>
    public IReadOnlyDictionary<string, string> CloudLinks
    {
        get => StringDictionary(Key.CloudLinks);
        set => Store.Set(Key.CloudLinks, StringDictionaryNode(value));
    }

    /// <summary>
    /// Whether usage data is shared. On by default.
    /// </summary>
    public bool SharesUsageData { get => JsonRead.Bool(Store.Get(Key.SharesUsageData)) ?? true; set => Store.Set(Key.SharesUsageData, value); }

    /// <summary>The installation's identifier for analytics, created on first read.</summary>
    public string AnalyticsInstallID
    {
        get
        {
            // An id that does not parse as a "D" uuid is replaced, not repaired, and the
            // replacement is stored at once so every later read returns the same id.
            if (String(Key.AnalyticsInstallID) is { } id && Guid.TryParseExact(id, "D", out _)) return id;

            // A well-formed 36-character upper-cased uuid, the shape the Mac generates.
            var fresh = Guid.NewGuid().ToString("D").ToUpperInvariant();
            Store.Set(Key.AnalyticsInstallID, fresh);
            return fresh;
        }
        set => Store.Set(Key.AnalyticsInstallID, value);
    }

    /// <summary>The signed-in account, if any.</summary>
    public string? AnalyticsAccount { get => String(Key.AnalyticsAccount); set => Store.Set(Key.AnalyticsAccount, value); }

    /// <summary>
    /// This device's identifier: derived from the machine id where there is one, otherwise
    /// a stored uuid, created on first use.
    /// </summary>
    public string DeviceIdFrom(string? machineId)
    {
        // A machine id, when present, always wins over the stored uuid and nothing is written to
        // the store on that path.
        if (!string.IsNullOrEmpty(machineId))
            return DeviceID.From(machineId);

        if (String(Key.DeviceID) is { } id && Guid.TryParseExact(id, "D", out _))
            return id;

        // Unlike the analytics id this one is stored lower-cased, as Guid.ToString gives it.
        var fresh = Guid.NewGuid().ToString("D");
        Store.Set(Key.DeviceID, fresh);
        return fresh;
    }

    // ----------------------------------------------------------------------
    // The raw value readers — defaulted where no value is present, and loose
    // as UserDefaults is about how a stored value is expressed: numbers are
    // accepted as strings, booleans as numbers. Swift's
    // object(forKey:) as? Double is absent for a key that holds a Boolean
    // (true bridges to 1, never to 1.0), so a Boolean where a number was
    // expected reads as nothing, not as 1.
    // ----------------------------------------------------------------------

    bool Bool(string key, bool defaultValue)
    {
        var v = Store.Get(key);
        if (v is null) return defaultValue;

        // A real Boolean is checked first; a number reads as true when non-zero, so 0.0 is false
        // and 0.5 is true.
        if (JsonRead.Bool(v) is { } b) return b;
        if (JsonRead.Number(v) is { } n) return n != 0;
        if (JsonRead.String(v) is { } s)
        {
            var t = s.Trim();
            // Text is accepted in the loose forms UserDefaults accepts: "true", "yes" or a
            // non-zero integer, any case and surrounding space; "1.5" and "no" are false.
            return t.Equals("true", StringComparison.OrdinalIgnoreCase)
                || t.Equals("yes", StringComparison.OrdinalIgnoreCase)
                || (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) && i != 0);
        }

        // A value that is present but of no usable kind, such as an object or array, reads as
        // false, not as the default.
        return false;
    }

    string? String(string key)
    {
        var v = Store.Get(key);
        if (JsonRead.String(v) is { } s) return s;

        // Swift's string(forKey:) also gives a number as its string representation
        if (v is JsonValue jv && jv.GetValueKind() == System.Text.Json.JsonValueKind.Number)
            return jv.ToJsonString();

        return null;
    }

    int? Int(string key)
    {
        // an Int reads a Double too, if it holds a whole number
        return JsonRead.Integer(Store.Get(key)) is { } i and >= int.MinValue and <= int.MaxValue ? (int)i : null;
    }

    Dictionary<string, string> StringDictionary(string key)
    {
        // A missing key or a value that is not an object gives an empty dictionary.
        if (Store.Get(key) is not JsonObject o) return [];

        var result = new Dictionary<string, string>();
        foreach (var (k, v) in o)
        {
            // Swift's dictionary(forKey:) as? [String: String] is a hard cast: one
            // value that is not a string fails the whole dictionary, not just the entry
            if (JsonRead.String(v) is not { } s) return [];
            result[k] = s;
        }

        return result;
    }

    /// <summary>
    /// Every value is written as a JSON string, so what this writes always reads back through
    /// StringDictionary.
    /// </summary>
    static JsonObject StringDictionaryNode(IReadOnlyDictionary<string, string> d) =>
        new(d.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)JsonValue.Create(kv.Value))));
}

/// <summary>The values and labels behind the settings' choices.</summary>
public static class SettingsValueExtensions
{
    /// <summary>
    /// Any value other than Fps60 is taken as 120, so a new enum case would silently report 120.
    /// </summary>
    public static int Value(this RecordingFrameRate r) => r == RecordingFrameRate.Fps60 ? 60 : 120;

    public static string Label(this RecordingFrameRate r) =>
        r == RecordingFrameRate.Fps60 ? "60 fps" : "120 fps (120 Hz displays, up to 1080p)";

    /// <summary>
    /// An empty list of display rates gives false.
    /// </summary>
    public static bool CanRecord120(IEnumerable<int> displayRates) => displayRates.Any(r => r >= 120);

    /// <summary>
    /// Null means there is no limit; a value such as 900 is 15 × 60 seconds.
    /// </summary>
    public static double? Seconds(this RecordingLimit l) => l switch
    {
        RecordingLimit.Minutes5 => 300,
        RecordingLimit.Minutes15 => 900,
        RecordingLimit.Minutes30 => 1800,
        RecordingLimit.Minutes60 => 3600,
        RecordingLimit.Hours2 => 7200,
        _ => null,
    };

    public static string Label(this RecordingLimit l) => l switch
    {
        RecordingLimit.Minutes5 => "5 min",
        RecordingLimit.Minutes15 => "15 min",
        RecordingLimit.Minutes30 => "30 min",
        RecordingLimit.Minutes60 => "60 min",
        RecordingLimit.Hours2 => "2 hours",
        _ => "No Limit",
    };

    /// <summary>
    /// 604800 is 7 × 86400 and 2592000 is 30 × 86400; null keeps projects forever.
    /// </summary>
    public static double? Seconds(this ProjectRetention r) => r switch
    {
        ProjectRetention.Days7 => 604800,
        ProjectRetention.Days30 => 2592000,
        _ => null,
    };

    public static string Label(this ProjectRetention r) => r switch
    {
        ProjectRetention.Days7 => "7 Days",
        ProjectRetention.Days30 => "30 Days",
        _ => "Forever",
    };

    public static string Label(this ScrollVideoSpeed s) => s switch
    {
        ScrollVideoSpeed.Slow => "Slow",
        ScrollVideoSpeed.Medium => "Medium",
        _ => "Normal",
    };

    /// <summary>
    /// The last arm covers every speed other than Slow and Medium, matching "Normal" in Label.
    /// </summary>
    public static double PointsPerSecond(this ScrollVideoSpeed s) => s switch
    {
        ScrollVideoSpeed.Slow => 240,
        ScrollVideoSpeed.Medium => 480,
        _ => 720,
    };
}
