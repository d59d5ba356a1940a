using Clap.Core;
using Clap.Overlay.Cards;
using Vortice.DirectWrite;

namespace Clap.Overlay.Notices;

/// <summary>
/// The notice's layout: the panel size, its corner radius, the title and detail
/// frames, and the wrapped detail field capped at three lines
/// </summary>
public static class NoticeLayout
{
    /// <summary>The panel's widest width in points</summary>
    public const double MaxWidth = 420;

    /// <summary>The inset around the content in points</summary>
    public const double Padding = 18;

    /// <summary>The height of one detail line in points</summary>
    public const double LineHeight = 16;

    /// <summary>The wrapped detail is capped at three lines, the rest truncated
    /// with an ellipsis by <see cref="Wrapped"/></summary>
    public const int MaxLines = 3;

    /// <summary>
    /// The panel's size: the wider of title and detail plus the inset, capped at
    /// <see cref="MaxWidth"/>; taller by the detail's height when there is one
    /// </summary>
    public static CGSize Size(double titleWidth, double? detailWidth, double detailHeight = LineHeight)
        => new CGSize(Math.Min(MaxWidth, Math.Max(titleWidth, detailWidth ?? 0) + 36),
            detailWidth is null ? 38 : 38 + detailHeight);

    /// <summary>
    /// The panel radius in points: a pill up to a height of 40, a fixed radius above
    /// </summary>
    public static double CornerRadius(double height) => height / 2 > 20
        ? 14
        : height / 2;

    /// <summary>
    /// The title and detail frames, laid out from the panel's bottom edge
    /// </summary>
    public static (CGRect Title, CGRect Detail) TextFrames(CGSize size, bool hasDetail, double detailHeight = LineHeight)
        => (new CGRect(Padding, size.Height - (hasDetail ? 12 + detailHeight : 10) - Padding,
                size.Width - 2 * Padding, Padding),
            new CGRect(Padding, size.Height - 10 - detailHeight,
                size.Width - 2 * Padding, detailHeight));

    /// <summary>
    /// The width to wrap a line of width <paramref name="one"/> at: the line
    /// itself when it fits, otherwise evened out over the lines it needs, never
    /// under <paramref name="atLeast"/> nor over <paramref name="width"/>
    /// </summary>
    public static double WrapWidth(double one, double width, double atLeast = 0)
    {
        // A line that fits keeps its natural width and is never widened to atLeast.
        if (one <= width) return one;
        // For example, one = 900 and width = 400 need 3 lines, giving ceil(900 / 3) + 16 = 316,
        // kept between atLeast and 400.
        var lines = Math.Ceiling(one / width);
        return Math.Min(width, Math.Max(atLeast, Math.Ceiling(one / lines) + 16));
    }

    /// <summary>
    /// The detail field's size: one line when it fits, otherwise the wrapped
    /// layout's width and the height of at most three lines
    /// </summary>
    public static (double Width, double Height) DetailField(string detail, IDWriteTextFormat format, double width, double atLeast = 0)
    {
        double one = CardGraphics.LabelSize(detail, format).Width;
        double maxWidth = WrapWidth(one, width, atLeast);
        // One line suffices whenever the wrap width is at least the natural width.
        if (maxWidth >= one) return (
         one,
         LineHeight);
        using var layout = Wrapped(detail, format, maxWidth)!;
        return (
			maxWidth,
			// Wrapped caps the layout at three lines: the height is three
			// lines, not what the extra lines would have measured
			Math.Ceiling(layout.LineMetrics.Take(MaxLines).Sum(l => (double)l.Height)));
    }


    /// <summary>
    /// The wrapped detail layout: the field's own width less its inset, wrapped
    /// at words, capped at three lines with an ellipsis</summary>
    public static IDWriteTextLayout? Wrapped(string detail, IDWriteTextFormat format, double fieldWidth)
    {
        var layout = OverlayGraphics.Write.CreateTextLayout(detail, format,
            (float)Math.Max(1, fieldWidth - 4), 10_000)!;
        layout.WordWrapping = WordWrapping.Wrap;
        var lines = layout.LineMetrics;
        // Trimming is only set up when wrapping yields more than three lines; shorter text is
        // returned untrimmed.
        if (lines.Length > MaxLines)
        {
            // Cap the height at three lines and ellipsise the rest
            layout.MaxHeight = lines.Take(MaxLines).Sum(kernel => kernel.Height);
            using var ellipsis = OverlayGraphics.Write.CreateEllipsisTrimmingSign(format)!;
            layout.SetTrimming(new Trimming
            {
                Granularity = TrimmingGranularity.Word,
            }, ellipsis);
        }
        return layout;
    }
}
