namespace Clap.Core;

/// <summary>The geometry an export is drawn with: the kept slice, its frame and its showcase.</summary>
/// <remarks>
/// Every pixel a subsystem needs - window buttons, watermark text, the destination canvas - is
/// derived from the same few numbers. Keeping them together here is the difference between
/// <c>Frame.ToImage</c>, <c>SourceDocument.Encode</c> and every component agreeing about where a
/// button goes instead of three copies of the same sums quietly drifting apart.
/// </remarks>
public sealed record ExportLayout
{
    public required double PixelScale { get; init; }

    /// <summary>The crop, in source pixels.</summary>
    public required CGRect KeptPixels { get; init; }

    /// <summary>The crop, in points - what <c>CropRect</c> means everywhere else.</summary>
    public required CGRect Kept { get; init; }

    public required double PaddingPixels { get; init; }

    /// <summary>The showcase padding, in source pixels, as an inset of the kept slice.</summary>
    public required (double Top, double Left, double Bottom, double Right) AroundPixels { get; init; }

    public required bool Framed { get; init; }

    /// <summary>True when there is an actual backdrop to fall back on, not just an enabled toggle.</summary>
    public required bool Showcase { get; init; }

    /// <summary>The finished canvas, in pixels.</summary>
    public required int Width { get; init; }

    public required int Height { get; init; }

    /// <summary>The kept pixels' place on the finished canvas - where annotations are drawn, in points.</summary>
    public required CGRect ImageRect { get; init; }

    /// <summary>The untouched padding, in points, the way <see cref="FrameSettings.Padding" /> stores it.</summary>
    /// <remarks>Everything that cares about <i>how large</i> a frame is already works in this unit.</remarks>
    public double Padding => PaddingPixels / PixelScale;

    /// <summary>Everything the file holds, in points - the region Divider bands and rulers draw across.</summary>
    public CGRect Whole => new(0, 0, Width / PixelScale, Height / PixelScale);

    /// <summary>
    /// Makes the layout that both <c>Frame.ToImage</c> and the encoders use, so the kept pixels and
    /// the padding are guaranteed to be the same numbers in both. Preview and export therefore
    /// cannot disagree.
    /// </summary>
    /// <remarks>
    /// The kept slice is the pixel intersection of the crop, deliberately kept in whole pixels:
    /// genuinely cropping a bitmap has to round to pixels, and doing the crop in whole pixels on
    /// both the mask and the layout is what keeps the frame's side exactly equal to the crop there.
    /// </remarks>
    public static ExportLayout Make(int pixelWidth, int pixelHeight, CGSize imageSize,
                                    FrameSettings frame, CGRect? crop)
    {
        // Points to pixels, taken from the width alone; a 1600-pixel bitmap of an 800-point image
        // gives 2. A zero-width image size divides by zero here.
        double scale = pixelWidth / imageSize.Width;
        CGRect whole = new(0, 0, pixelWidth, pixelHeight);
        CGRect keptPixels = whole;
        if (crop is { } c)
        {
            // Each edge is rounded on its own and the size is taken as the difference, so two
            // crops that share an edge also share its pixel. For example, at scale 2 a crop from
            // 10.3 to 20.6 points becomes 21 to 41, a 20-pixel width.
            CGRect pixels = new CGRect(CGMath.Rounded(c.MinX * scale), CGMath.Rounded(c.MinY * scale),
                                CGMath.Rounded(c.MaxX * scale) - CGMath.Rounded(c.MinX * scale),
                                CGMath.Rounded(c.MaxY * scale) - CGMath.Rounded(c.MinY * scale))
                .Intersection(whole);
            // A crop lying entirely outside the bitmap, or one that rounds to nothing, falls back
            // to the whole bitmap, so the export is never zero-sized.
            if (!pixels.IsEmpty)
            {
                keptPixels = pixels;
            }
        }
        // The kept slice converted back to points, so Kept always lands on whole pixels, even when
        // the crop that was asked for did not.
        CGRect kept = new(keptPixels.MinX / scale, keptPixels.MinY / scale,
                          keptPixels.Width / scale, keptPixels.Height / scale);
        // Padding is rounded to whole pixels before anything uses it, so the canvas sums and
        // ImageRect agree. A disabled frame has no padding at all, whatever the stored value is.
        double padding = frame.Enabled ? CGMath.Rounded(frame.Padding * scale) : 0;
        double paddingPoints = padding / scale;
        // A showcase needs both the frame toggle and an actual backdrop choice.
        bool showcase = frame.Enabled && frame.Showcase != FrameSettings.ShowcaseKind.None;
        (double top, double left, double bottom, double right) around = showcase
            ? new ShowcaseGeometry(frame.Showcase).Insets(kept.Size, 1)
            : (0, 0, 0, 0);
        (double aroundTop, double aroundLeft, double aroundBottom, double aroundRight) pixelsAround = (
            CGMath.Rounded(around.top * scale), CGMath.Rounded(around.left * scale),
            CGMath.Rounded(around.bottom * scale), CGMath.Rounded(around.right * scale));

        // Padding is counted once for each side. For example, a kept width of 400 with 24 and 24
        // showcase inset and 16 padding gives 400 + 48 + 32 = 480.
        int outWidth = (int)(keptPixels.Width + pixelsAround.aroundLeft + pixelsAround.aroundRight)
            + (int)(padding) * 2;
        int outHeight = (int)(keptPixels.Height + pixelsAround.aroundTop + pixelsAround.aroundBottom)
            + (int)(padding) * 2;

        return new ExportLayout
        {
            PixelScale = scale,
            KeptPixels = keptPixels,
            Kept = kept,
            PaddingPixels = padding,
            AroundPixels = pixelsAround,
            Framed = frame.Enabled,
            Showcase = showcase,
            Width = outWidth,
            Height = outHeight,
            ImageRect = new CGRect(paddingPoints + pixelsAround.aroundLeft / scale,
                                   paddingPoints + pixelsAround.aroundBottom / scale,
                                   kept.Width, kept.Height)
        };
    }

    /// <summary>The PNG marker, spoken for both layouts.</summary>
    public const string FramedMarker = "Snappy (framed)";

    /// <summary>
    /// Whether the exported PNG is labelled <see cref="FramedMarker" /> - the chunk the All-Captures
    /// grid keys on to find frames among the contents of the save folder.
    /// </summary>
    /// <remarks>
    /// True when this export is drawn with a frame, or when the source itself already carries one:
    /// re-exporting a framed file with the frame's own checkbox off must not turn it into a plain PNG
    /// as far as the library is concerned - the pixels still have a frame.
    /// </remarks>
    public static bool TagsFramed(FrameSettings frame, bool sourceFramed) => frame.Enabled || sourceFramed;
}
