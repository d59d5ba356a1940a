namespace Clap.Core;

/// UIA's vertical "percent scrolled", 0-100, is a proportion rather than a
/// pixel count - and NotScrollable is -1.
public static class ScrollPatternMaths
{
    /// <summary>
    /// The value reported for an axis that cannot scroll, which Value maps to null.
    /// </summary>
    public const double NoScroll = -1;

    /// The proportion 0-1, or null when UIA reports no scrollable proportion.
    public static double? Value(double percent) =>
        percent < 0 || double.IsNaN(percent)
            ? null : CGMath.Clamp(percent / 100, 0, 1);

    /// For a proportion only. The arithmetic is linear, so it says nothing
    /// about a pixel offset, which is what the request carries.
    public static double Percent(double value) => CGMath.Clamp(value, 0, 1) * 100;

    /// The scrolling element's own scrollable height, recovered from its
    /// visible height and the percentage of the content that view covers.
    /// Null where either reading is unusable.
    public static double? ContentHeight(double viewHeight, double viewSize) =>
        !(viewSize > 0 && viewSize < 100 && viewHeight > 0)
            ? null : viewHeight * 100 / viewSize;

    /// The scroll offset the reading asked for, in the document's own scale,
    /// clamped to the scrollable range.
    public static double? Offset(double percent, double viewHeight, double viewSize)
    {
        if (Value(percent) is not { } value || ContentHeight(viewHeight, viewSize) is not { } height)
            return null;
        // The scrollable range is content minus view: 50% of 2000 content with a 500 view is 750.
        return value * Math.Max(0, height - viewHeight);
    }
}
