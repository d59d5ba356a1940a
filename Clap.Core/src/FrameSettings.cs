using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// Visual framing applied post-recording. Stored on the project (like the watermark and closing),
/// never baked into its own file, so the editor can show the bare recording beneath a live preview
/// and the export can decide.
[JsonConverter(typeof(SwiftCodableConverter<FrameSettings>))]
public record struct FrameSettings : ISwiftCodable<FrameSettings>, IEquatable<FrameSettings>
{
    public bool Enabled { get; set; }
    /// -1=custom colour, -2=custom image.
    public int Background { get; set; }
    /// The user's own background colour (RGBA), used when `background == -1`.
    public ValueArray<double> Custom { get; set; }
    public double Padding { get; set; }
    public double Radius { get; set; }
    public double ShadowOpacity { get; set; }
    public double ShadowBlur { get; set; }
    public double ShadowSpread { get; set; }
    public double ShadowDistance { get; set; }
    public double ShadowAngle { get; set; }
    public ShowcaseKind Showcase { get; set; }
    public bool ShowcaseDark { get; set; }
    public bool ShowcaseCamera { get; set; }
    public string Address { get; set; }
    public string? CustomImage { get; set; }

    public const int CustomColorTag = -1;
    public const int CustomImageTag = -2;

    /// <summary>
    /// These strings are the stored JSON form and must stay in step with ShowcaseFromRaw.
    /// </summary>
    public static string RawValue(ShowcaseKind s) => s switch
    {
        ShowcaseKind.None => "none",
        ShowcaseKind.Window => "window",
        ShowcaseKind.Browser => "browser",
        ShowcaseKind.Macbook => "macbook",
        ShowcaseKind.Imac => "imac",
        ShowcaseKind.Ipad => "ipad",
        ShowcaseKind.Iphone => "iphone",
        _ => "android",
    };

    /// <summary>
    /// Returns null for an unrecognised string so decoding can fall back to the default.
    /// </summary>
    public static ShowcaseKind? ShowcaseFromRaw(string raw) => raw switch
    {
        "none" => ShowcaseKind.None,
        "window" => ShowcaseKind.Window,
        "browser" => ShowcaseKind.Browser,
        "macbook" => ShowcaseKind.Macbook,
        "imac" => ShowcaseKind.Imac,
        "ipad" => ShowcaseKind.Ipad,
        "iphone" => ShowcaseKind.Iphone,
        "android" => ShowcaseKind.Android,
        _ => null,
    };

    public enum ShowcaseKind
    {
        None, Window, Browser, Macbook, Imac, Ipad, Iphone, Android,
    }

    public static readonly IReadOnlyList<ShowcaseKind> AllShowcases = [
        ShowcaseKind.None, ShowcaseKind.Window, ShowcaseKind.Browser,
        ShowcaseKind.Macbook, ShowcaseKind.Imac,
        ShowcaseKind.Ipad, ShowcaseKind.Iphone, ShowcaseKind.Android,
    ];

    /// What the picker offers — Mac is one entry now. The enum keeps `Imac`: settings a kept
    /// version wrote must still decode, and decode maps them onto `Macbook`.
    public static readonly IReadOnlyList<ShowcaseKind> OfferedShowcases =
        AllShowcases.Where(s => s != ShowcaseKind.Imac).ToList();

    public FrameSettings()
    {
        Enabled = false;
        // Non-negative values pick a built-in background; only -1 and -2 are custom.
        Background = 2;
        Custom = [0.18, 0.2, 0.26, 1.0];
        Padding = 48;
        Radius = 12;
        ShadowOpacity = 0.35;
        ShadowBlur = 30;
        ShadowSpread = 0;
        ShadowDistance = 14;
        ShadowAngle = 180;
        Showcase = ShowcaseKind.None;
        ShowcaseDark = true;
        ShowcaseCamera = true;
        Address = "";
        CustomImage = null;
    }

    /// Look is left out of the printed members: it is a FrameSettings itself, so printing it would
    /// never end.
    private readonly bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append($"Enabled = {Enabled}, Background = {Background}, Custom = {Custom}, Padding = {Padding}, Radius = {Radius}, ");
        builder.Append($"Shadow = ({ShadowOpacity}, {ShadowBlur}, {ShadowSpread}, {ShadowDistance}, {ShadowAngle}), ");
        builder.Append($"Showcase = {Showcase}, ShowcaseDark = {ShowcaseDark}, ShowcaseCamera = {ShowcaseCamera}, Address = {Address}, CustomImage = {CustomImage}");
        return true;
    }

    /// Every knob that shapes the image; settings that draw nothing are reset to their defaults.
    /// Compare these instead of the structs for "still this preset?".
    public readonly FrameSettings Look
    {
        get
        {
            var defaults = new FrameSettings();
            // A disabled frame compares equal to every other disabled frame, whatever its stored
            // values.
            if (!Enabled) return defaults;  // off, everything else is moot

            var l = this;
            // Fields that the chosen background or showcase doesn't draw are reset so they can't
            // make two identical-looking settings differ.
            if (Background != CustomColorTag) l.Custom = defaults.Custom;
            if (Background != CustomImageTag) l.CustomImage = null;
            if (Showcase == ShowcaseKind.None) l.ShowcaseDark = defaults.ShowcaseDark;
            if (Showcase != ShowcaseKind.Iphone && Showcase != ShowcaseKind.Android)
                l.ShowcaseCamera = defaults.ShowcaseCamera;  // draws nothing elsewhere
            if (Showcase != ShowcaseKind.Browser) l.Address = defaults.Address;  // draws nothing elsewhere
            return l;
        }
    }

    /// <summary>
    /// Compares only what is drawn, so hidden leftovers don't stop settings matching a preset.
    /// </summary>
    public readonly bool LooksLike(FrameSettings other) => Look == other.Look;

    /// The settings with this preset adopted, everything else untouched.
    public readonly FrameSettings Adopting(FrameSettings preset)
    {
        var s = this;
        // Always taken: a preset that is off must turn the framing off too.
        s.Enabled = preset.Enabled;
        // A disabled preset carries no look, so the user's other values are kept for when framing
        // is turned back on.
        if (!preset.Enabled) return s;  // everything else goes unconsidered while off
        s.Background = preset.Background;
        // Custom colour and image are only taken when the preset uses them, so adopting a preset
        // never wipes the user's own choice.
        if (preset.Background == CustomColorTag) s.Custom = preset.Custom;
        if (preset.Background == CustomImageTag) s.CustomImage = preset.CustomImage;
        s.Padding = preset.Padding;
        s.Radius = preset.Radius;
        s.ShadowOpacity = preset.ShadowOpacity;
        s.ShadowBlur = preset.ShadowBlur;
        s.ShadowSpread = preset.ShadowSpread;
        s.ShadowDistance = preset.ShadowDistance;
        s.ShadowAngle = preset.ShadowAngle;
        s.Showcase = preset.Showcase;
        // Showcase-specific options are copied only where that showcase draws them, mirroring what
        // Look resets.
        if (preset.Showcase != ShowcaseKind.None) s.ShowcaseDark = preset.ShowcaseDark;
        if (preset.Showcase == ShowcaseKind.Iphone || preset.Showcase == ShowcaseKind.Android)
            s.ShowcaseCamera = preset.ShowcaseCamera;
        if (preset.Showcase == ShowcaseKind.Browser) s.Address = preset.Address;
        return s;
    }

    /// The shadow offset the renderer applies, from angle + distance.
    public readonly CGSize ShadowOffset
    {
        get
        {
            // Angle is in degrees, with 0 giving a purely vertical offset; e.g. angle 180 and
            // distance 14 give about (0, -14).
            var radians = ShadowAngle * Math.PI / 180.0;
            return new CGSize(Math.Sin(radians) * ShadowDistance, Math.Cos(radians) * ShadowDistance);
        }
    }

    /// {"FrameSettings":{…}} tolerant | {…} migration
    public static FrameSettings FromJson(JsonNode? node)
    {
        // Accepts either the keyed wrapper or a bare object; missing or absent fields fall back to
        // the defaults below.
        var o = RecordingJson.Keyed(node, "FrameSettings");
        // Defaults for every missing key, so older files lacking newer fields still decode.
        var d = new FrameSettings();  // shape-default
        return new FrameSettings
        {
            Enabled = RecordingJson.BoolIfPresent(o, "enabled") ?? d.Enabled,
            Background = RecordingJson.IntIfPresent(o, "background") ?? d.Background,
            Custom = RecordingJson.Present(o, "custom") is { } c
                ? RecordingJson.DecodeArray(c, "custom", n => RecordingJson.AsDouble(n, "custom"))
                : d.Custom,
            Padding = CGMath.Rounded(RecordingJson.DoubleIfPresent(o, "padding") ?? d.Padding),
            Radius = RecordingJson.DoubleIfPresent(o, "radius") ?? d.Radius,
            ShadowOpacity = RecordingJson.DoubleIfPresent(o, "shadowOpacity") ?? d.ShadowOpacity,
            ShadowBlur = RecordingJson.DoubleIfPresent(o, "shadowBlur") ?? d.ShadowBlur,
            ShadowSpread = RecordingJson.DoubleIfPresent(o, "shadowSpread") ?? d.ShadowSpread,
            ShadowDistance = RecordingJson.DoubleIfPresent(o, "shadowDistance") ?? d.ShadowDistance,
            ShadowAngle = RecordingJson.DoubleIfPresent(o, "shadowAngle") ?? d.ShadowAngle,
            Showcase = RecordingJson.TryString(o, "showcase") is { } raw ? ShowcaseFromRaw(raw) switch
            {
                // An unknown value falls back to the default.
                null => d.Showcase,
                // Old settings may say iMac; the picker no longer offers it.
                ShowcaseKind s => s == ShowcaseKind.Imac ? ShowcaseKind.Macbook : s,
            } : d.Showcase,
            ShowcaseDark = RecordingJson.BoolIfPresent(o, "showcaseDark") ?? d.ShowcaseDark,
            ShowcaseCamera = RecordingJson.BoolIfPresent(o, "showcaseCamera") ?? d.ShowcaseCamera,
            Address = RecordingJson.StringIfPresent(o, "address") ?? d.Address,
            CustomImage = RecordingJson.TryString(o, "customImage") is { } img
                          && BackgroundImageName.IsValid(img) ? img : null,
        };
    }

    public readonly JsonNode ToJson()
    {
        var o = new JsonObject
        {
            ["enabled"] = Enabled,
            ["background"] = Background,
            ["custom"] = RecordingJson.ToArray(Custom, v => (JsonNode)JsonValue.Create(v)!),
            ["padding"] = Padding,
            ["radius"] = Radius,
            ["shadowOpacity"] = ShadowOpacity,
            ["shadowBlur"] = ShadowBlur,
            ["shadowSpread"] = ShadowSpread,
            ["shadowDistance"] = ShadowDistance,
            ["shadowAngle"] = ShadowAngle,
            ["showcase"] = RawValue(Showcase),
            ["showcaseDark"] = ShowcaseDark,
            ["showcaseCamera"] = ShowcaseCamera,
            ["address"] = Address,
        };
        // The key is omitted when there is no image, and FromJson treats a missing or invalid name
        // as null.
        if (CustomImage is not null) o["customImage"] = CustomImage;
        return o;
    }
}
