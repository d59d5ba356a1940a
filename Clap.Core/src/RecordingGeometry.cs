using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>
/// Mapping from global screen coordinates to video pixel coordinates.
/// </summary>
public sealed record RecordingGeometry
{
    public const string WindowsPixels = "win-px";

    [JsonConverter(typeof(JsonStringEnumConverter<GeometryKind>))]
    public enum GeometryKind
    {
        [JsonStringEnumMemberName("display")] Display,
        [JsonStringEnumMemberName("window")] Window,
    }

    public required GeometryKind Kind { get; init; }

    /// <summary>Recorded area at save time, in the convention named by <see cref="Coords"/>.</summary>
    public required CGRect Area { get; init; }

    public required int VideoWidth { get; init; }
    public required int VideoHeight { get; init; }

    /// <summary>
    /// HiDPI multiplier; only the win-px path uses it (Swift's
    /// <c>backingScale</c>). Captured at save time, never refreshed.
    /// </summary>
    public required double BackingScale { get; init; }

    /// <summary>Window frame at recording save; null means constant geometry.</summary>
    public CGRect? WindowStart { get; init; }

    /// <summary>
    /// Coordinate convention of <see cref="Area"/> (<see cref="WindowsPixels"/> = top-left
    /// Y-down physical pixels). Null or empty = apple-space/points.
    /// </summary>
    public string Coords { get; init; }

    [JsonIgnore] public bool IsYDown => Coords == WindowsPixels;
    /// <summary>
    /// Max(1, ...) keeps an empty or sub-unit area from dividing by zero or inflating the scale; an
    /// area 0.5 wide scales as if 1 wide.
    /// </summary>
    [JsonIgnore] public double ScaleX => VideoWidth / Math.Max(1, Area.Width);
    [JsonIgnore] public double ScaleY => VideoHeight / Math.Max(1, Area.Height);

    /// <summary>Source pixels per recorded unit along X (<see cref="ScaleX"/>, times
    /// <see cref="BackingScale"/> for Y-down pixel geometry).</summary>
    [JsonIgnore] public double PixelsPerPoint => IsYDown && BackingScale > 0 ? ScaleX * BackingScale : ScaleX;

    /// <param name="windowFrame">
    /// The recorded window's CURRENT frame; null = use the recorded area.
    /// An unmoved window maps exactly as the recorded area.
    /// </param>
    public CGPoint VideoPoint(CGPoint p, CGRect? windowFrame = null)
    {
        var a = Kind == GeometryKind.Window ? MovedArea(windowFrame) : Area;
        // Apple-space points are Y-up, so the row is measured down from the area's top edge
        // (MaxY); win-px is already Y-down and measures from MinY. Example: Area y 100..500 and
        // video height 800 give ScaleY 2, and p.Y 400 maps to row (500-400)*2 = 200.
        return IsYDown ? new((p.X - a.MinX) * ScaleX, (p.Y - a.MinY) * ScaleY)
            : new((p.X - a.MinX) * ScaleX, (a.MaxY - p.Y) * ScaleY);
    }

    /// <summary>
    /// The area with the recorded origin shifted by how far the window has
    /// moved (X and Y always shift together); null frame = Area, no recorded
    /// start frame = the current frame.
    /// </summary>
    internal CGRect MovedArea(CGRect? windowFrame)
    {
        if (windowFrame is not { } now) return Area;
        // With no start frame there is nothing to diff against, so the current frame itself
        // becomes the area.
        if (WindowStart is not { } then) return now;
        // Only the origin follows the window; the recorded size is kept. The Y-up path tracks the
        // top edge (MaxY), so a window that grows downward in Y-up space still anchors at its top.
        return IsYDown ? Area.OffsetBy(now.MinX - then.MinX, now.MinY - then.MinY)
            : Area.OffsetBy(now.MinX - then.MinX, now.MaxY - then.MaxY);
    }

    /// <summary>
    /// Half-open bounds: a point exactly at VideoWidth or VideoHeight lies past the last pixel.
    /// </summary>
    public bool Contains(CGPoint v) => v.X >= 0 && v.Y >= 0 && v.X < VideoWidth && v.Y < VideoHeight;
}
