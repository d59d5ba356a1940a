using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>The look of a webcam bubble: its size, shape, border, shadow, mirroring and corner.</summary>
[JsonConverter(typeof(SwiftCodableConverter<WebcamStyle>))]
public record struct WebcamStyle : ISwiftCodable<WebcamStyle>
{
    public double Size { get; set; }
    public WebcamShape Shape { get; set; }
    public bool Border { get; set; }
    public bool Shadow { get; set; }
    public bool Mirrored { get; set; }
    public WebcamCorner? Corner { get; set; }

    /// <summary>
    /// Every parameter has a default, so a call that names only some of them keeps the rest at the
    /// bubble's usual look: 0.24 size, a circle, border, shadow, mirrored, bottom-right.
    /// </summary>
    public WebcamStyle(double size = WebcamOverlay.DefaultSize, WebcamShape shape = WebcamShape.Circle, bool border = true, bool shadow = true, bool mirrored = true, WebcamCorner? corner = WebcamCorner.BottomRight)
        => (Size, Shape, Border, Shadow, Mirrored, Corner) = (size, shape, border, shadow, mirrored, corner);

    /// <summary>
    /// A parameterless record struct constructor would otherwise zero every field; chaining here
    /// gives `new WebcamStyle()` the same defaults as the full constructor.
    /// </summary>
    public WebcamStyle() : this(WebcamOverlay.DefaultSize) { }

    /// <summary>A style read the way a <see cref="WebcamOverlay"/> is read; a node without a <c>corner</c> key leaves <see cref="Corner"/> null.</summary>
    public static WebcamStyle FromJson(JsonNode? node)
    {
        var overlay = WebcamOverlay.FromJson(node);
        var keyed = RecordingJson.Keyed(node, "WebcamStyle");
        // A missing corner key stays null here, so a style read back keeps "no corner" apart from
        // "bottom-right".
        return new(overlay.Size, overlay.Shape, overlay.Border, overlay.Shadow, overlay.Mirrored, RecordingJson.Contains(keyed, "corner") ? overlay.Corner : null);
    }
    public readonly JsonNode ToJson()
    {
        var o = new JsonObject { ["size"] = Size, ["shape"] = WebcamShapes.RawValue(Shape), ["border"] = Border, ["shadow"] = Shadow, ["mirrored"] = Mirrored };
        // A null corner writes no key at all, which is what makes FromJson read it back as null.
        if (Corner is { } c) o["corner"] = WebcamCorners.RawValue(c);
        return o;
    }

    /// <summary>An overlay carrying this style.</summary>
    public readonly WebcamOverlay Overlay => new() { Style = this };
}

/// <summary>Per-track sound volumes, each 0…1. <see cref="Voice"/> is the microphone and <see cref="System"/> every other track.</summary>
[JsonConverter(typeof(SwiftCodableConverter<SoundLevels>))]
public record struct SoundLevels : ISwiftCodable<SoundLevels>
{
    public double Voice { get; set; }
    public double System { get; set; }

    public SoundLevels(double voice = 1, double system = 1)
    {
        Voice = voice;
        System = system;
    }

    public SoundLevels() : this(1, 1) { }

    /// <summary>
    /// Both levels are clamped to this range on read; a value of 1.7 loads as 1, and -0.2 as 0.
    /// </summary>
    public static readonly (double Min, double Max) Range = (0, 1);
    public static SoundLevels FromJson(JsonNode? node)
    {
        var o = RecordingJson.Keyed(node, "SoundLevels");
        // A missing or non-numeric level reads as 1, full volume, before the clamp.
        double Lvl(string k) => CGMath.Clamp(RecordingJson.TryDouble(o, k) ?? 1, Range.Item1, Range.Item2);
        return new(Lvl("voice"), Lvl("system"));
    }
    public readonly JsonNode ToJson() => new JsonObject { ["voice"] = Voice, ["system"] = System };

    /// <summary>The level for a track by its wire name: <c>microphone</c> gets <see cref="Voice"/>, any other name <see cref="System"/>.</summary>
    public readonly double Level(string name) => name == "microphone" ? Voice : System;
}
