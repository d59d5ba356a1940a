/*
 * Turns one ScratchItem into a flat list of drawable elements: path parts that are filled and/or
 * stroked, and picture placeholders, with the item's transform and opacity kept next to them. The
 * constructor settles the background colour, and MakeElements then branches on the item's kind,
 * handing lines, step badges, measurements and styled text to helpers that build paths from shapes
 * and text layouts and derive colours from the ink. Public static helpers such as
 * MeasureLabelRect, StepDiameter, PillPadding, TextLookReach, StickyPadding and LineLabelLayout
 * give other code the same geometry without building elements. Inside each list, fills come before
 * strokes and text comes last.
 */
namespace Clap.Core;

public sealed class ScratchDrawing
{
    /// <summary>
    /// When no background is given, the palette background for the dark or light mode is used.
    /// exactInk keeps the style colour as stored rather than the mode-adjusted ink. markScale
    /// reaches only the Measure kind.
    /// </summary>
    public ScratchDrawing(ScratchItem item, bool dark, IScratchFonts fonts, ScratchColor? background = null, bool exactInk = false, double markScale = 1)
    {
        Transform = item.Transform;
        Opacity = item.Style.Opacity;
        Elements = MakeElements(item, dark, fonts, background ?? ScratchPalette.Background(dark), exactInk, markScale);
    }

    public abstract record Element;

    public readonly record struct Shadow(ScratchColor Color, CGSize Offset, double Blur);

    /// <summary>
    /// A path painted with an optional fill and an optional stroke. LineWidth matters only when
    /// Stroke is set. By default there is no dash and caps and joins are round.
    /// </summary>
    public sealed record Part(
        ScratchPath Path,
        ScratchColor? Fill = null,
        ScratchColor? Stroke = null,
        double LineWidth = 0)
        : Element
    {
        public IReadOnlyList<double> Dash { get; init; } = [];
        public ScratchLineCap Cap { get; init; } = ScratchLineCap.Round;
        public ScratchLineJoin Join { get; init; } = ScratchLineJoin.Round;
        public Shadow? Shadow { get; init; }
        public bool EvenOdd { get; init; }
    }

    /// <summary>
    /// Crop is passed as (0,0,1,1) wherever the whole image is meant, and Radius is 0 for pixelate
    /// and blur regions.
    /// </summary>
    public sealed record Picture(CGRect Rect, double Radius, CGRect Crop, Shadow? Shadow) : Element;

    public IReadOnlyList<Element> Elements { get; }
    public CGAffineTransform Transform { get; }
    public double Opacity { get; }

    public static IScratchFonts SharedFonts { get; set; } = FixedAdvanceScratchFonts.Shared;

    private static readonly double[] StepDiameters = [20, 26, 34, 44];
    /// <summary>
    /// Indexes the table by size.Index, so an index outside 0..3 throws IndexOutOfRangeException.
    /// </summary>
    public static double StepDiameter(ScratchSize size) => StepDiameters[size.Index];

    /// <summary>
    /// The factor is 1, 2 and 3 for S, M and L, and 5 for any other size. Scale comes back as the
    /// passed scale and serves as bar thickness. Example: M at scale 1 gives Reach 6, Gap 13 (the
    /// font size) and Offset (6, 2.5).
    /// </summary>
    public static (double Scale, double Reach, double Gap, CGSize Offset) MeasureMetrics(ScratchSize size, double scale = 1)
    {
        var factor = size switch { ScratchSize.S => 1.0, ScratchSize.M => 2, ScratchSize.L => 3, _ => 5 };
        return (scale, (3 + factor * 1.5) * scale, (9 + factor * 2) * scale, new((4 + factor) * scale, (1.5 + factor * 0.5) * scale));
    }

    /// <summary>
    /// The label is centred on the segment's midpoint unless the segment is too short to hold the
    /// pill plus both end ticks. Then it moves above a horizontal segment or to the right of a
    /// vertical one, by Reach + 3·scale. Example, M at scale 1 with text 40 wide: width is 52, and
    /// a 60-long horizontal segment is under 52 + 12, so the pill sits above.
    /// </summary>
    public static CGRect MeasureLabelRect(ScratchItem item, IScratchFonts fonts, double scale = 1)
    {
        // The font is sized from unscaled metrics, and the result is multiplied by scale
        // afterwards. Measure draws the text the same way, so the text and the pill stay in step.
        var size = MeasureMetrics(item.Style.Size);
        var metrics = MeasureMetrics(item.Style.Size, scale);
        var text = fonts.Font(ScratchFont.Sans, size.Gap, ScratchFontWeight.Semibold);
        var layout = ScratchTextLayout.Make(MeasureText(item), text);
        var width = (layout.Size.Width + size.Offset.Width * 2) * scale;
        var height = (layout.Size.Height + size.Offset.Height * 2) * scale;
        var start = item.LineStart;
        var end = item.LineEnd;
        var middle = new CGPoint((start.X + end.X) / 2, (start.Y + end.Y) / 2);
        // Equal extents count as horizontal. Length is the larger axis extent, not the
        // straight-line distance.
        var horizontal = Math.Abs(end.X - start.X) >= Math.Abs(end.Y - start.Y);
        var length = Math.Max(Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
        var clear = metrics.Reach + 3 * scale;
        if (horizontal && length < width + metrics.Reach * 2) return new(middle.X - width / 2, middle.Y - clear - height, width, height);
        if (!horizontal && length < height + metrics.Reach * 2) return new(middle.X + clear, middle.Y - height / 2, width, height);
        return new(middle.X - width / 2, middle.Y - height / 2, width, height);
    }

    public static string MeasureText(ScratchItem item)
    {
        // Without text, the label is the straight-line distance rounded to a whole number, for
        // example "142 px".
        return string.IsNullOrEmpty(item.Text) ? $"{(int)CGMath.Rounded(item.LineStart.DistanceTo(item.LineEnd))} px" : item.Text;
    }

    internal static ScratchColor Ink(ScratchItem item, bool dark) => item.Style.Color.Shown(dark);

    private static List<Element> MakeElements(ScratchItem item, bool dark, IScratchFonts fonts, ScratchColor background, bool exactInk, double markScale = 1)
    {
        var style = item.Style;
        // exactInk bypasses the dark/light adjustment done by Ink.
        var ink = exactInk ? item.Style.Color : Ink(item, dark);
        switch (item.Kind)
        {
            case ScratchKind.Pen:
                {
                    var path = StrokeOutline.Path(item.Points, StrokeOutline.Options.Pen(style.Size.Pen, item.Pressure));
                    return [new Part(path, ink)];
                }
            case ScratchKind.Marker:
                {
                    var path = StrokeOutline.Path(item.Points, StrokeOutline.Options.Marker(style.Size.Marker));
                    // Multiplies the ink's own alpha, so a half-transparent ink becomes fainter
                    // still (×0.42 in dark mode, ×0.38 in light).
                    return [new Part(path, ink.WithAlpha(ink.A * (dark ? 0.42 : 0.38)))];
                }
            case ScratchKind.Rectangle:
            case ScratchKind.Ellipse:
            case ScratchKind.Diamond:
            case ScratchKind.Triangle:
            case ScratchKind.Star:
            case ScratchKind.Bubble:
                {
                    var lineWidth = style.Size.Line;
                    var path = ScratchPaths.Shape(item.Kind, item.Box, style.Radius);
                    var parts = new List<Element>();
                    // Only Tint and Solid add a fill part, placed before the outline. Any other
                    // fill value leaves just the stroke.
                    switch (style.Fill)
                    {
                        case ScratchFill.Tint:
                            parts.Add(new Part(path, Tint(ink, background, dark)));
                            break;
                        case ScratchFill.Solid:
                            parts.Add(new Part(path, ink));
                            break;
                    }
                    // Dashed outlines use butt caps, because round caps would extend past each
                    // dash end and close the gaps.
                    parts.Add(new Part(path, Stroke: ink, LineWidth: lineWidth)
                    {
                        Dash = ScratchPaths.Dashes(style.Dash, lineWidth),
                        Cap = style.Dash == ScratchDash.Dashed ? ScratchLineCap.Butt : ScratchLineCap.Round,
                    });
                    if (!string.IsNullOrEmpty(item.Text))
                    {
                        // On a solid fill, the label must contrast with the ink. Near-black is
                        // used above luminance 0.6 and white otherwise, the same rule as Contrast.
                        // Without a solid fill, the label uses the ink.
                        var labelColor = style.Fill == ScratchFill.Solid ? (ink.Luminance > 0.6 ? new ScratchColor(0x1D1D1F) : new ScratchColor(0xFFFFFF)) : ink;
                        parts.Add(Label(item.Text!, item.Box, style, fonts, labelColor));
                    }
                    return parts;
                }
            case ScratchKind.Line:
                return Line(item, ink, fonts, background);
            case ScratchKind.Text:
                {
                    var size = style.FontSize ?? style.Size.Text;
                    var font = fonts.Font(style.Font, size, ScratchFontWeight.Semibold);
                    // With a fixed width, text wraps at the box width and starts at MinX.
                    // Otherwise it is laid out unwrapped and placed by AlignedX inside the box.
                    var layout = ScratchTextLayout.Make(item.Text!, font, item.FixedWidth ? item.Box.Width : null, style.Align);
                    var x = item.FixedWidth ? item.Box.MinX : AlignedX(layout.Size.Width, item.Box, style.Align);
                    var path = layout.Path.Applying(CGAffineTransform.MakeTranslation(x, item.Box.MinY));
                    return TextLook(path, item.Box, size, style.TextLook, ink);
                }
            case ScratchKind.Sticky:
                {
                    var paper = StickyPaper(style.Color);
                    // The paper is a rounded rectangle with radius 4 and a shadow that is darker
                    // in dark mode. The text colour is a fixed near-black, whatever the ink.
                    List<Element> parts = [new Part(ScratchPath.RoundedRect(item.Box, 4, 4), paper) { Shadow = new(new(0x000000, dark ? 0.45 : 0.16), new(0, 3), 10) }];
                    if (!string.IsNullOrEmpty(item.Text))
                    {
                        // The wrap width leaves padding on both sides, and the text starts one
                        // padding in from the top-left corner.
                        var padding = StickyPadding(item.Box);
                        var font = fonts.Font(style.Font, style.FontSize ?? style.Size.Sticky, ScratchFontWeight.Medium);
                        var path = ScratchTextLayout.Make(item.Text!, font, item.Box.Width - padding * 2, style.Align)
                            .Path.Applying(CGAffineTransform.MakeTranslation(item.Box.MinX + padding, item.Box.MinY + padding));
                        parts.Add(new Part(path, new ScratchColor(0x1D1D1F, 0.92)));
                    }
                    return parts;
                }
            case ScratchKind.Step:
                return Step(item, ink, fonts);
            case ScratchKind.Highlight:
                // A radius-2 rectangle at 38% of the ink's alpha.
                return [new Part(ScratchPath.RoundedRect(item.Box, 2, 2), ink.WithAlpha(ink.A * 0.38))];
            case ScratchKind.Spotlight:
                // Spotlight produces no elements.
                return [];
            case ScratchKind.Pixelate:
            case ScratchKind.Blur:
                // Pixelate and blur regions become a full-crop Picture over the box, with no
                // rounding or shadow.
                return [new Picture(item.Box, 0, new(0, 0, 1, 1), null)];
            case ScratchKind.Measure:
                return Measure(item, ink, fonts, markScale);
            default:
                // Any other kind is drawn as an image. The optional drop shadow is stronger in
                // dark mode.
                Shadow? shadow = style.Shadow ? new(new(0x000000, dark ? 0.55 : 0.28), new(0, 8), 28) : null;
                // Corner radius is a sixth of the shorter side, capped at 12. For example, a 48×30
                // box gets 5.
                var radius = style.Rounded ? Math.Min(12, Math.Min(item.Box.Width, item.Box.Height) / 6) : 0;
                return [new Picture(item.Box, radius, item.Crop ?? new(0, 0, 1, 1), shadow)];
        }
    }

    private static List<Element> Step(ScratchItem item, ScratchColor color, IScratchFonts fonts)
    {
        // The badge is a circle on the shorter side of the box, centred in it, with the fill
        // forced opaque.
        var diameter = Math.Min(item.Box.Width, item.Box.Height);
        var circle = new CGRect(item.Box.MidX - diameter / 2, item.Box.MidY - diameter / 2, diameter, diameter);
        List<Element> result =
        [
            new Part(ScratchPath.Ellipse(circle), color.WithAlpha(1))
            { Shadow = new(new(0x000000, 0.32), new(0, 1), 3) },
        ];
        // Empty text shows "1". The font ratio shrinks as digits grow: 0.56 for one, 0.5 for two,
        // 0.42 for three or more. A 34-wide badge with "12" gets a 17-point font.
        var digits = string.IsNullOrEmpty(item.Text) ? "1" : item.Text!;
        var ratio = digits.Length > 2 ? 0.42 : digits.Length > 1 ? 0.5 : 0.56;
        var digitFont = fonts.Font(ScratchFont.Rounded, CGMath.Rounded(diameter * ratio), ScratchFontWeight.Bold);
        var layout = ScratchTextLayout.Make(digits, digitFont);
        result.Add(new Part(layout.Path.Applying(CGAffineTransform.MakeTranslation(
            circle.MidX - layout.Size.Width / 2, circle.MidY - layout.Size.Height / 2)), Contrast(color)));
        return result;
    }

    private static List<Element> Measure(ScratchItem item, ScratchColor color, IScratchFonts fonts, double scale = 1)
    {
        // metrics.Scale is the bar and tick thickness, and Reach is half the tick length.
        var metrics = MeasureMetrics(item.Style.Size, scale);
        var start = item.LineStart;
        var end = item.LineEnd;
        var horizontal = Math.Abs(end.X - start.X) >= Math.Abs(end.Y - start.Y);
        var path = new ScratchPath();
        if (horizontal)
        {
            var minX = Math.Min(start.X, end.X);
            var maxX = Math.Max(start.X, end.X);
            // The bar runs at start.Y only, so a slight vertical difference between the ends is
            // ignored.
            var y = start.Y;
            path.AddRect(new CGRect(minX, y - metrics.Scale / 2, maxX - minX, metrics.Scale));
            path.AddRect(new CGRect(minX, y - metrics.Reach, metrics.Scale, metrics.Reach * 2));
            path.AddRect(new CGRect(maxX - metrics.Scale, y - metrics.Reach, metrics.Scale, metrics.Reach * 2));
        }
        else
        {
            var minY = Math.Min(start.Y, end.Y);
            var maxY = Math.Max(start.Y, end.Y);
            var x = start.X;
            path.AddRect(new CGRect(x - metrics.Scale / 2, minY, metrics.Scale, maxY - minY));
            path.AddRect(new CGRect(x - metrics.Reach, minY, metrics.Reach * 2, metrics.Scale));
            path.AddRect(new CGRect(x - metrics.Reach, maxY - metrics.Scale, metrics.Reach * 2, metrics.Scale));
        }
        // The capsule goes into the same path as the bar and ticks, so they all fill as one shape.
        // Half-height corners make its ends round.
        var rect = MeasureLabelRect(item, fonts, scale);
        path.AddRoundedRect(rect, rect.Height / 2, rect.Height / 2);
        var font = fonts.Font(ScratchFont.Sans, MeasureMetrics(item.Style.Size).Gap, ScratchFontWeight.Semibold);
        var layout = ScratchTextLayout.Make(MeasureText(item), font);
        var textColor = color.Luminance > 0.6 ? new ScratchColor(0x000000) : new ScratchColor(0xFFFFFF);
        // The text is centred at the origin, then scaled, then moved to the capsule centre. The
        // unscaled glyphs thus grow to match the scaled rectangle.
        var textPath = layout.Path.Applying(CGAffineTransform.MakeTranslation(-layout.Size.Width / 2, -layout.Size.Height / 2).Concatenating(CGAffineTransform.MakeScale(scale, scale)).Concatenating(CGAffineTransform.MakeTranslation(rect.MidX, rect.MidY)));
        return [new Part(path, color), new Part(textPath, textColor)];
    }

    /// <summary>
    /// Horizontal padding is 42% of the size and vertical padding 22%, rounded. Size 24 gives (10,
    /// 5).
    /// </summary>
    public static CGSize PillPadding(double size) => new(CGMath.Rounded(size * 0.42), CGMath.Rounded(size * 0.22));

    /// <summary>
    /// How far a text look spreads beyond the glyphs. Outline and any unlisted look fall to the
    /// default branch and use the outline width.
    /// </summary>
    public static double TextLookReach(ScratchTextLook look, double size)
    {
        return look switch
        {
            ScratchTextLook.Plain => 0,
            ScratchTextLook.Shadow => 3,
            ScratchTextLook.Pill => PillPadding(size).Width,
            _ => OutlineWidth(size),
        };
    }

    /// <summary>
    /// 16% of the font size with a floor of 2. Size 30 gives 4.8.
    /// </summary>
    private static double OutlineWidth(double size) => Math.Max(2, size * 0.16);

    public static ScratchColor Contrast(ScratchColor color) => color.Luminance > 0.6 ? new(0x1D1D1F) : new(0xFFFFFF);

    private static List<Element> TextLook(ScratchPath path, CGRect box, double size, ScratchTextLook look, ScratchColor color)
    {
        switch (look)
        {
            case ScratchTextLook.Shadow:
                // Shadow offset and blur grow with the font size and never fall below 1 and 2.
                return [new Part(path, color) { Shadow = new(new(0x000000, 0.45), new(0, Math.Max(1, size / 24)), Math.Max(2, size / 12)) }];
            case ScratchTextLook.Pill:
                var padding = PillPadding(size);
                // Negative insets grow the box by the pill padding. The corner radius is capped at
                // half the height, which yields a capsule.
                var rect = box.InsetBy(-padding.Width, -padding.Height);
                var radius = Math.Min(rect.Height / 2, size * 0.5);
                return [
                    new Part(ScratchPath.RoundedRect(rect, radius, radius), color.WithAlpha(1)) { Shadow = new(new(0x000000, 0.22), new(0, 1), 3) },
                    new Part(path, Contrast(color)),
                ];
            case ScratchTextLook.Outline:
                // The stroke is listed before the fill. Drawn in list order, the fill covers the
                // stroke's inner half, so only an outer rim in the contrast colour remains.
                return [
                    new Part(path, Stroke: Contrast(color), LineWidth: OutlineWidth(size)) { Join = ScratchLineJoin.Round },
                    new Part(path, color),
                ];
            default:
                return [new Part(path, color)];
        }
    }

    internal static ScratchColor Tint(ScratchColor color, ScratchColor background, bool dark)
    {
        // With a fully transparent background, the tint is the ink at low alpha. Otherwise the ink
        // is mixed into the background and made opaque.
        if (background.A <= 0) return color.WithAlpha(dark ? 0.22 : 0.16);
        return background.Mixed(color.WithAlpha(1), dark ? 0.22 : 0.16).WithAlpha(1);
    }

    public static ScratchColor StickyPaper(ScratchColor color)
    {
        // Near-grey colours give fixed paper: light grey when the colour is dark, white when it is
        // light. Other colours are mixed 55% toward white and made opaque.
        if (color.Saturation < 0.2) return color.Luminance < 0.5 ? new ScratchColor(0xE9E9EB) : new ScratchColor(0xFFFFFF);
        return color.Mixed(new ScratchColor(0xFFFFFF), 0.55).WithAlpha(1);
    }

    /// <summary>
    /// 9% of the shorter side, clamped to 6..16 and rounded. A 120-wide square gives 11.
    /// </summary>
    public static double StickyPadding(CGRect box) => CGMath.Rounded(Math.Min(16, Math.Max(6, Math.Min(box.Width, box.Height) * 0.09)));

    internal static double AlignedX(double width, CGRect box, ScratchAlign align)
    {
        return align switch
        {
            ScratchAlign.Center => box.MidX - width / 2,
            ScratchAlign.Right => box.MaxX - width,
            _ => box.MinX,
        };
    }

    internal static Part Label(string text, CGRect box, ScratchStyle s, IScratchFonts fonts, ScratchColor color)
    {
        var font = fonts.Font(s.Font, s.FontSize ?? s.Size.Text * 0.75, ScratchFontWeight.Semibold);
        // Text wraps at the box width minus 10 on each side, with a floor of 10. It is centred
        // vertically and starts 10 in from the left edge. The font is 75% of the size preset's
        // text size unless FontSize is set.
        var layout = ScratchTextLayout.Make(text, font, Math.Max(box.Width - 20, 10));
        var y = box.MidY - layout.Size.Height / 2;
        return new Part(layout.Path.Applying(CGAffineTransform.MakeTranslation(box.MinX + 10, y)), color);
    }

    public static ScratchTextLayout LineLabelLayout(string text, ScratchStyle s, IScratchFonts fonts)
    {
        var font = fonts.Font(s.Font, s.FontSize ?? s.Size.Text * 0.7, ScratchFontWeight.Semibold);
        return ScratchTextLayout.Make(text, font);
    }

    private static List<Element> Line(ScratchItem item, ScratchColor color, IScratchFonts fonts, ScratchColor background)
    {
        var style = item.Style;
        var lineWidth = style.Size.Line;
        var start = item.LineStart;
        var end = item.LineEnd;
        var control = item.LineControl;
        // Any nonzero bend curves the line through the control point. Heads then aim from that
        // point instead of from the far end.
        var curved = item.Bend != 0;
        List<Element> parts = [];
        var headFrom = curved ? control : start;
        var tailFrom = curved ? control : end;
        // Head size is a fraction of the straight end-to-end distance: 40% when both ends have
        // heads, 45% otherwise.
        var headSize = start.DistanceTo(end) * (style.StartHead != ScratchHead.None && style.EndHead != ScratchHead.None ? 0.4 : 0.45);
        var endHead = ScratchPaths.Head(style.EndHead, end, headFrom, lineWidth, headSize);
        var startHead = ScratchPaths.Head(style.StartHead, start, tailFrom, lineWidth, headSize);
        // Moves the tip q along toward the target, so the shaft stops at the head's base. Example:
        // tip (0,0), target (10,0), q 3 gives (3,0). When q is not positive or reaches the
        // distance, the tip is unchanged.
        CGPoint Pulled(CGPoint tip, CGPoint toward, double q)
        {
            var vector = toward - tip; var length = vector.Length;
            return length > q && q > 0 ? tip + vector * (q / length) : tip;
        }
        var shaftStart = Pulled(start, tailFrom, startHead?.Length ?? 0);
        var shaftEnd = Pulled(end, headFrom, endHead?.Length ?? 0);
        parts.Add(new Part(ScratchPaths.Curve(shaftStart, shaftEnd, control, curved), Stroke: color, LineWidth: lineWidth)
        {
            Dash = ScratchPaths.Dashes(style.Dash, lineWidth),
            Cap = style.Dash == ScratchDash.Dashed ? ScratchLineCap.Butt : ScratchLineCap.Round,
        });
        foreach (var head in new[] { startHead, endHead })
        {
            // Missing heads are skipped. A filled head gets a fill, plus a stroke of its own width
            // when that width is positive. An open head is stroked at the line width.
            if (head is not { } shape) continue;
            var (path, filled, _, width) = shape;
            parts.Add(filled
                ? new Part(path, color, width > 0 ? color : null, width)
                : new Part(path, Stroke: color, LineWidth: lineWidth));
        }
        if (!string.IsNullOrEmpty(item.Text))
        {
            var label = LineLabelLayout(item.Text!, style, fonts);
            var middle = item.LineMiddle;
            var pill = new CGRect(middle.X - label.Size.Width / 2 - 6, middle.Y - label.Size.Height / 2 - 2, label.Size.Width + 12, label.Size.Height + 4);
            // The backdrop pill has 6 points of padding at the sides and 2 at top and bottom. It
            // is added only when the background is not fully transparent, and it is listed before
            // the text.
            if (background.A > 0) parts.Add(new Part(ScratchPath.RoundedRect(pill, 6, 6), background));
            var path = label.Path.Applying(CGAffineTransform.MakeTranslation(middle.X - label.Size.Width / 2, middle.Y - label.Size.Height / 2));
            parts.Add(new Part(path, color));
        }
        return parts;
    }
}
