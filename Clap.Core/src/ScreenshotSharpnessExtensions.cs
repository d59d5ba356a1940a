using System.Globalization;

namespace Clap.Core;

/// <summary>
/// Display and parsing helpers for <see cref="ScreenshotSharpness"/>.
/// </summary>
public static class ScreenshotSharpnessExtensions
{
    /// <summary>
    /// Order runs from lowest to highest multiplier, matching the numeric values 2, 3 and 4 behind
    /// each case.
    /// </summary>
    public static readonly IReadOnlyList<ScreenshotSharpness> AllCases =
        new[] { ScreenshotSharpness.Standard, ScreenshotSharpness.X3, ScreenshotSharpness.Ultra };

    /// <summary>Human-readable label.</summary>
    public static string Label(this ScreenshotSharpness s) => s switch
    {
        ScreenshotSharpness.Standard => "2× (Standard)",
        ScreenshotSharpness.X3       => "3×",
        _                            => "4× (Ultra Sharp)",
    };

    /// <summary>
    /// Short form: just the multiplier (e.g. "2×").
    /// </summary>
    public static string Short(this ScreenshotSharpness s) => $"{(int)s}×";

    /// <summary>
    /// Whether this sharpness value is above the standard scale (3x and 4x).
    /// </summary>
    public static bool Redraws(this ScreenshotSharpness s) => (int)s > (int)ScreenshotSharpness.Standard;

    /// <summary>Parse from a stored int; values outside 2–4 give null.</summary>
    public static ScreenshotSharpness? FromRawValue(int? n) => n is 2 or 3 or 4 ? (ScreenshotSharpness)n.Value : null;

    /// <summary>
    /// Pulls a sharpness out of a JSON value: a String (if parseable as an int) or a Number.
    /// </summary>
    public static ScreenshotSharpness? From(System.Text.Json.Nodes.JsonNode? value)
    {
        switch (value)
        {
            // A string such as "3" or "+4" is accepted; whitespace, decimals and thousands
            // separators fail to parse and give null.
            case System.Text.Json.Nodes.JsonValue v when v.GetValueKind() == System.Text.Json.JsonValueKind.String:
                if (!int.TryParse(v.GetValue<string>(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var asInt)) return null;
                return FromRawValue(asInt);
            // Fractional numbers are truncated by the int cast, so 3.9 yields 3× and 4.5 yields
            // 4×.
            case System.Text.Json.Nodes.JsonValue v when v.GetValueKind() == System.Text.Json.JsonValueKind.Number:
                var num = JsonBridging.Number(v);
                return num is double d
                    ? FromRawValue((int)d)
                    : null;
            // Booleans, null, objects and arrays all give null rather than a default sharpness.
            default:
                return null;
        }
    }
}
