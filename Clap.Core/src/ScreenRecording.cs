/*
 * Declares the enums and one record struct used for recording, scrolling, the timeline, viewports
 * and the webcam. ScrollVideoSpeed and VideoQuality give each member a JSON name for string enum
 * conversion, and the other enums declare none.
 */
namespace Clap.Core;

using System.Text.Json.Serialization;

/// <summary>
/// Numbering starts at 2, so default(ScreenshotSharpness), which is 0, names no member.
/// </summary>
public enum ScreenshotSharpness
{
    Standard = 2,
    X3 = 3,
    Ultra = 4,
}

public enum ScrollTargetProblem
{
    NoScrollArea = 0,
    CantScroll = 1,
    ClapsOwn = 2,
}

public enum ScrollVideoSpeed
{
    [JsonStringEnumMemberName("slow")]
    Slow = 0,
    [JsonStringEnumMemberName("medium")]
    Medium = 1,
    [JsonStringEnumMemberName("normal")]
    Normal = 2,
}

public enum TimelineCursor
{
    Arrow = 0,
    ResizeLeftRight = 1,
    OpenHand = 2,
    ClosedHand = 3,
    ResizeUpDown = 4,
}

public enum VideoQuality
{
    /// <summary>
    /// The names 1080p and 4k begin with a digit and can't be C# identifiers, so the JSON names
    /// carry them while the members are P1080 and K4.
    /// </summary>
    [JsonStringEnumMemberName("1080p")]
    P1080 = 0,
    [JsonStringEnumMemberName("4k")]
    K4 = 1,
}

public enum VideoShape
{
    Original = 0,
    Wide = 1,
    Square = 2,
    Vertical = 3,
    Classic = 4,
}

public enum ViewportRole
{
    Other = 0,
    ScrollArea = 1,
    WebArea = 2,
    Group = 3,
}

/// <summary>One accessibility node as the viewport rules see it: its role and its frame on screen.</summary>
public readonly record struct ViewportNode(ViewportRole Role, CGRect Frame);

public enum WebcamCorner
{
    TopLeft = 0,
    TopRight = 1,
    BottomLeft = 2,
    BottomRight = 3,
}

public enum WebcamShape
{
    Circle = 0,
    Squircle = 1,
    Portrait = 2,
    Landscape = 3,
}
