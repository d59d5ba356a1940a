using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>How the cursor is drawn over the video.</summary>
[JsonConverter(typeof(SwiftCodableConverter<PointerStyle>))]
public record struct PointerStyle : ISwiftCodable<PointerStyle>
{
    // Valid range of PointerStyle.size (pointer scale multiplier).
    public static readonly (double Smallest, double Largest) Sizes = (1.0, 3.0);

    /// <summary>
    /// Gets or sets the pointer size multiplier.
    /// </summary>
    public double Size { get; set; }
    /// <summary>
    /// Gets or sets the pointer path smoothing amount.
    /// </summary>
    public double Smoothing { get; set; }
    /// <summary>
    /// Gets or sets whether the pointer hides when idle.
    /// </summary>
    public bool HidesWhenIdle { get; set; }
    /// <summary>
    /// Gets or sets whether click effects are drawn.
    /// </summary>
    public bool ClickEffect { get; set; }
    /// <summary>
    /// Gets or sets whether click ripples are drawn.
    /// </summary>
    public bool ClickRipple { get; set; }
    /// <summary>
    /// Gets or sets whether the pointer is always drawn as an arrow.
    /// </summary>
    public bool AlwaysArrow { get; set; }
    /// <summary>
    /// Gets or sets whether the pointer is hidden.
    /// </summary>
    public bool Hidden { get; set; }

    /// <summary>
    /// Creates the default pointer style.
    /// </summary>
    public PointerStyle()
    {
        // These defaults also fill any key missing from JSON in FromJson, so changing one changes
        // how older files decode.
        Size = 1.5;
        Smoothing = 0.5;
        HidesWhenIdle = false;
        ClickEffect = true;
        ClickRipple = true;
        AlwaysArrow = false;
        Hidden = false;
    }

    /// <summary>
    /// The pointer drawn as recorded, not stylised.
    /// </summary>
    public static PointerStyle AsRecorded(bool ripples) => new()
    {
        Size = 1.0,
        Smoothing = 0.0,
        HidesWhenIdle = false,
        ClickEffect = false,
        ClickRipple = ripples,
        AlwaysArrow = false,
    };

    /// <summary>
    /// Missing keys fall back to the defaults, and size and smoothing are clamped, so an
    /// out-of-range stored value is corrected on load; a size of 5 reads back as 3.
    /// </summary>
    public static PointerStyle FromJson(JsonNode node)
    {
        var keyed = RecordingJson.Keyed(node, nameof(PointerStyle));
        // A fresh instance supplies the fallback for each absent key.
        var defaults = new PointerStyle();
        var style = new PointerStyle
        {
            Size = CGMath.Clamp(RecordingJson.DoubleIfPresent(keyed, "size") ?? defaults.Size, Sizes.Smallest, Sizes.Largest),
            Smoothing = CGMath.Clamp(RecordingJson.DoubleIfPresent(keyed, "smoothing") ?? defaults.Smoothing, 0.0, 1.0),
            HidesWhenIdle = RecordingJson.BoolIfPresent(keyed, "hidesWhenIdle") ?? defaults.HidesWhenIdle,
            ClickEffect = RecordingJson.BoolIfPresent(keyed, "clickEffect") ?? defaults.ClickEffect,
            ClickRipple = RecordingJson.BoolIfPresent(keyed, "clickRipple") ?? defaults.ClickRipple,
            AlwaysArrow = RecordingJson.BoolIfPresent(keyed, "alwaysArrow") ?? defaults.AlwaysArrow,
            Hidden = RecordingJson.BoolIfPresent(keyed, "hidden") ?? defaults.Hidden,
        };
        // A "kind" of "recorded" discards every decoded field except the ripple flag and returns
        // the as-recorded style.
        return RecordingJson.TryString(keyed, "kind") == "recorded" ? AsRecorded(style.ClickRipple) : style;
    }

    /// <summary>
    /// The "kind" key is never written, so a style loaded as recorded is saved as its plain field
    /// values.
    /// </summary>
    public readonly JsonNode ToJson()
    {
        var keyed = new JsonObject
        {
            ["size"] = Size,
            ["smoothing"] = Smoothing,
            ["hidesWhenIdle"] = HidesWhenIdle,
            ["clickEffect"] = ClickEffect,
            ["clickRipple"] = ClickRipple,
            ["alwaysArrow"] = AlwaysArrow,
        };
        // Written only when set, which keeps the key absent otherwise; reading an absent key gives
        // false, so both forms decode the same.
        if (Hidden)
        {
            keyed["hidden"] = true;
        }
        return keyed;
    }
}

/// <summary>
/// A stretch of source time played back at one speed, optionally muted.
/// </summary>
[JsonConverter(typeof(SwiftCodableConverter<Clip>))]
public record struct Clip : ISwiftCodable<Clip>
{
    /// <summary>
    /// Shortest allowed clip in seconds, the speed range, and the preset speeds; none of these are
    /// enforced by the constructor or FromJson.
    /// </summary>
    public const double MinimumLength = 0.2;
    public static readonly (double Minimum, double Maximum) Speeds = (0.25, 8.0);
    public static readonly IReadOnlyList<double> SpeedChoices = [0.5, 1.0, 1.5, 2.0, 3.0, 4.0, 8.0];

    /// <summary>
    /// Gets or sets the stable clip identity.
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// Gets or sets the inclusive source start time in seconds.
    /// </summary>
    public double Start { get; set; }
    /// <summary>
    /// Gets or sets the exclusive source end time in seconds.
    /// </summary>
    public double End { get; set; }
    /// <summary>
    /// Gets or sets the clip playback speed.
    /// </summary>
    public double Speed { get; set; }
    /// <summary>
    /// Gets or sets whether the clip audio is muted.
    /// </summary>
    public bool Muted { get; set; }

    /// <summary>
    /// Creates a clip with a stable identity.
    /// </summary>
    /// <param name="start">The inclusive source start time in seconds.</param>
    /// <param name="end">The exclusive source end time in seconds.</param>
    /// <param name="speed">The clip playback speed.</param>
    /// <param name="muted">Whether the clip audio is muted.</param>
    /// <param name="id">An existing clip identity, or <see langword="null"/> to create one.</param>
    public Clip(double start, double end, double speed = 1.0, bool muted = false, Guid? id = null)
    {
        // Passing an id keeps identity across a decode and re-encode; omitting it gives a fresh
        // one each call.
        Id = id ?? Guid.NewGuid();
        Start = start;
        End = end;
        Speed = speed;
        Muted = muted;
    }

    /// <summary>
    /// Length of source media covered, independent of speed.
    /// </summary>
    public readonly double SourceLength => End - Start;

    /// <summary>Its duration on the output — how much output it adds.</summary>
    public readonly double Length => (End - Start) / Speed;

    /// <summary>
    /// Creates a clip from Swift-compatible JSON.
    /// </summary>
    /// <param name="node">The JSON node to read.</param>
    /// <returns>The decoded clip.</returns>
    public static Clip FromJson(JsonNode node)
    {
        // Every field is required, including speed; a zero speed decodes without error and makes
        // Length infinite or not a number.
        var obj = RecordingJson.Keyed(node, nameof(Clip));
        return new(
            RecordingJson.DecodeDouble(obj, "start"),
            RecordingJson.DecodeDouble(obj, "end"),
            RecordingJson.DecodeDouble(obj, "speed"),
            RecordingJson.DecodeBool(obj, "muted"),
            RecordingJson.DecodeUuid(obj, "id"));
    }

    /// <summary>
    /// Converts the clip to Swift-compatible JSON.
    /// </summary>
    /// <returns>The encoded JSON node.</returns>
    public readonly JsonNode ToJson() => new JsonObject
    {
        ["id"] = Id.ToString("D").ToUpperInvariant(),
        ["start"] = Start,
        ["end"] = End,
        ["speed"] = Speed,
        ["muted"] = Muted,
    };
}
