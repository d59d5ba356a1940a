using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Clap.Core;

// A contiguous run of the cursor's path rendered at one magnification.

/// <summary>
/// What a zoom segment's magnification is anchored on.
/// </summary>
public readonly record struct ZoomFocus
{
    /// <summary>
    /// A default-initialised instance has IsPoint false, which is what makes Auto equal to default
    /// and the constructor's default focus mean Auto.
    /// </summary>
    private readonly bool point;
    private readonly double x;
    private readonly double y;

    /// <summary>
    /// Follow the cursor path inside the segment.
    /// </summary>
    public static readonly ZoomFocus Auto = default;

    /// <summary>
    /// Gets or initialises whether the focus is a fixed point.
    /// </summary>
    public bool IsPoint { get => point; init => point = value; }

    /// <summary>
    /// Gets or initialises the horizontal focus, in normalised coordinates.
    /// </summary>
    public double X { get => x; init => x = value; }

    /// <summary>
    /// Gets or initialises the vertical focus, in normalised coordinates.
    /// </summary>
    public double Y { get => y; init => y = value; }

    /// <summary>
    /// Anchors the zoom on a fixed point, in normalised coordinates.
    /// </summary>
    /// <param name="x">The horizontal focus.</param>
    /// <param name="y">The vertical focus.</param>
    /// <returns>The created value.</returns>
    public static ZoomFocus Point(double x, double y) => new() { IsPoint = true, X = x, Y = y };

    /// <summary>
    /// Creates an instance from Swift-compatible JSON.
    /// </summary>
    /// <param name="node">The JSON node to read.</param>
    /// <returns>The decoded value.</returns>
    internal static ZoomFocus FromJson(JsonNode node)
    {
        // The JSON form is an object with exactly one key naming the case, so zero keys or two
        // keys are rejected before any case is tried.
        var keyed = RecordingJson.Keyed(node, "Focus");
        if (keyed.Count != 1)
        {
            throw new JsonException("Focus: invalid number of keys found, expected one.");
        }

        if (keyed.ContainsKey("auto"))
        {
            // The "auto" case must still hold an object, even though it carries no fields;
            // anything else fails here rather than being ignored.
            _ = RecordingJson.Keyed(RecordingJson.Present(keyed, "auto"), "auto");
            return Auto;
        }

        if (keyed.ContainsKey("point"))
        {
            var point = RecordingJson.Keyed(RecordingJson.Present(keyed, "point"), "point");
            // Point coordinates are taken as stored, with no clamping to the normalised range.
            return Point(RecordingJson.DecodeDouble(point, "x"), RecordingJson.DecodeDouble(point, "y"));
        }

        // Reached when the single key is neither "auto" nor "point".
        throw new JsonException("Focus: unknown case");
    }

    /// <summary>
    /// Converts the value to Swift-compatible JSON.
    /// </summary>
    /// <returns>The encoded JSON node.</returns>
    internal JsonNode ToJson() => IsPoint
        ? new JsonObject
        {
            ["point"] = new JsonObject { ["x"] = X, ["y"] = Y },
        }
        : new JsonObject { ["auto"] = new JsonObject() };
}

/// <summary>
/// A contiguous zoom interval in the recording timeline.
/// </summary>
[JsonConverter(typeof(SwiftCodableConverter<ZoomSegment>))]
public record struct ZoomSegment : ISwiftCodable<ZoomSegment>
{
    /// <summary>
    /// Shortest allowed segment length in seconds, and the scale range a segment may use; neither
    /// is applied by the constructor or by FromJson.
    /// </summary>
    public const double MinimumLength = 0.5;
    public static readonly (double Lowest, double Highest) Scales = (1.25, 4.0);

    /// <summary>
    /// Gets or sets the stable segment identity.
    /// </summary>
    public Guid Id { get; set; }
    /// <summary>
    /// Gets or sets the inclusive start time in seconds.
    /// </summary>
    public double Start { get; set; }
    /// <summary>
    /// Gets or sets the exclusive end time in seconds.
    /// </summary>
    public double End { get; set; }
    /// <summary>
    /// Gets or sets the zoom scale multiplier.
    /// </summary>
    public double Scale { get; set; }
    /// <summary>
    /// Gets or sets the zoom focal point.
    /// </summary>
    public ZoomFocus Focus { get; set; }
    /// <summary>
    /// Gets or sets whether the focal point follows the pointer.
    /// </summary>
    public bool FollowsPointer { get; set; }

    /// <summary>
    /// Creates a zoom segment with a stable identity.
    /// </summary>
    /// <param name="start">The inclusive start time in seconds.</param>
    /// <param name="end">The exclusive end time in seconds.</param>
    /// <param name="scale">The zoom scale multiplier.</param>
    /// <param name="focus">The zoom focal point.</param>
    /// <param name="followsPointer">Whether the focal point follows the pointer.</param>
    /// <param name="id">An existing segment identity, or <see langword="null"/> to create one.</param>
    public ZoomSegment(
        double start,
        double end,
        double scale = 2.0,
        ZoomFocus focus = default,
        bool followsPointer = true,
        Guid? id = null)
    {
        // Passing an id keeps identity across a decode and re-encode; omitting it gives a fresh
        // one each call.
        Id = id ?? Guid.NewGuid();
        Start = start;
        End = end;
        Scale = scale;
        Focus = focus;
        FollowsPointer = followsPointer;
    }

    /// <summary>
    /// Not clamped: a segment with End before Start gives a negative length.
    /// </summary>
    public readonly double Length => End - Start;
    /// <summary>
    /// Half-open interval, so a time equal to End belongs to the next segment, not this one; for
    /// Start 2 and End 5, Contains(5) is false.
    /// </summary>
    public readonly bool Contains(double t) => t >= Start && t < End;

    /// <summary>
    /// Creates a zoom segment from Swift-compatible JSON.
    /// </summary>
    /// <param name="node">The JSON node to read.</param>
    /// <returns>The decoded segment.</returns>
    public static ZoomSegment FromJson(JsonNode node)
    {
        // Unlike PointerStyle, every field here is required; a missing key fails the decode rather
        // than falling back to a default.
        var obj = RecordingJson.Keyed(node, nameof(ZoomSegment));
        return new(
            RecordingJson.DecodeDouble(obj, "start"),
            RecordingJson.DecodeDouble(obj, "end"),
            RecordingJson.DecodeDouble(obj, "scale"),
            RecordingJson.DecodeWith(obj, "focus", ZoomFocus.FromJson),
            RecordingJson.DecodeBool(obj, "followsPointer"),
            RecordingJson.DecodeUuid(obj, "id"));
    }

    /// <summary>
    /// Converts the segment to Swift-compatible JSON.
    /// </summary>
    /// <returns>The encoded JSON node.</returns>
    public readonly JsonNode ToJson() => new JsonObject
    {
        ["id"] = Id.ToString("D").ToUpperInvariant(),
        ["start"] = Start,
        ["end"] = End,
        ["scale"] = Scale,
        ["focus"] = Focus.ToJson(),
        ["followsPointer"] = FollowsPointer,
    };
}
