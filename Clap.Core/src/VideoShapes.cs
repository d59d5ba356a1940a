/*
 * Maps each VideoShape to a width-over-height ratio, a display label and a stored string, and
 * parses stored strings back. In the forward maps, any value not named in a switch arm falls to
 * the 4:3 case.
 */
using System.Collections.Generic;

namespace Clap.Core;

/// <summary>
/// The frame shape. Ratio is width over height; null lets the frame follow
/// the clip's own shape.
/// </summary>
public static class VideoShapes
{
    /// <summary>
    /// Wide gives 16/9 ≈ 1.778, so a frame 1080 tall is 1920 wide.
    /// </summary>
    public static double? Ratio(this VideoShape s) => s switch
    {
        VideoShape.Original => null,
        VideoShape.Wide => 16.0 / 9.0,
        VideoShape.Square => 1,
        VideoShape.Vertical => 9.0 / 16.0,
        _ => 4.0 / 3.0,
    };

    public static string Label(this VideoShape s) => s switch
    {
        VideoShape.Original => "Original Shape",
        VideoShape.Wide => "Wide 16:9",
        VideoShape.Square => "Square 1:1",
        VideoShape.Vertical => "Vertical 9:16",
        _ => "Classic 4:3",
    };

    public static string RawValue(this VideoShape s) => s switch
    {
        VideoShape.Original => "original",
        VideoShape.Wide => "16:9",
        VideoShape.Square => "1:1",
        VideoShape.Vertical => "9:16",
        _ => "4:3",
    };

    /// <summary>
    /// Reverses RawValue for its five strings exactly; any other text, even with different case or
    /// spacing, gives null rather than a default.
    /// </summary>
    public static VideoShape? FromRaw(string raw) => raw switch
    {
        "original" => VideoShape.Original,
        "16:9" => VideoShape.Wide,
        "1:1" => VideoShape.Square,
        "9:16" => VideoShape.Vertical,
        "4:3" => VideoShape.Classic,
        _ => null,
    };

    public static readonly IReadOnlyList<VideoShape> AllCases =
    [
        VideoShape.Original, VideoShape.Wide, VideoShape.Square,
        VideoShape.Vertical, VideoShape.Classic,
    ];
}
