namespace Clap.Core;

/// <summary>
/// One webcam overlay's part of the composite: where its bubble lands in the output frame
/// (y-up), how the camera image is scaled into it (<c>MaskTransform</c>), and where its
/// shadow layer is placed.
/// <para>
/// An overlay that is hidden, or whose rect is smaller than two pixels either way, has no
/// layer at all.
/// </para>
/// </summary>
public sealed record WebcamLayer
{
    /// <summary>The opacity the shadow is painted at.</summary>
    public const double ShadowOpacity = 0.38;
    /// <summary>The opacity the ring is painted at.</summary>
    public const double RingOpacity = 0.9;

    /// <summary>The bubble's rect in the output frame, y-up. Never smaller than two pixels
    /// either way: <see cref="Make(WebcamOverlay,CGRect,CGSize,CGSize?)"/> declines such a rect.</summary>
    public CGRect Rect { get; init; }
    /// <summary>The outline both the cut and the drawn ring follow.</summary>
    public WebcamShape Shape { get; init; }
    /// <summary>Whether a ring is drawn around the outline.</summary>
    public bool Border { get; init; }
    /// <summary>Whether the bubble casts a shadow.</summary>
    public bool Shadow { get; init; }
    /// <summary>Whether the camera image is mirrored.</summary>
    public bool Mirrored { get; init; }
    /// <summary>How a person cut out of the camera's background pops out of the bubble;
    /// <c>null</c> when the image stays inside the outline.</summary>
    public WebcamPopOut? PopOut { get; init; }
    /// <summary>The camera image as drawn: the given drawn size rounded to whole pixels (at
    /// least 2 each way), or the rect's own size when none is given.</summary>
    public CGSize DrawnSize { get; init; }
    /// <summary>How far the shadow layer extends past the drawn image on each side: one and a
    /// half times the shadow blur plus its drop, rounded up. Zero without a shadow.</summary>
    public double Pad { get; init; }
    /// <summary>Maps an image of <c>DrawnSize</c> onto <c>Rect</c>, y-up: scale (none when the
    /// sizes already match), then translate to the rect's origin.</summary>
    public CGAffineTransform MaskTransform { get; init; }
    /// <summary>As <c>MaskTransform</c> but for the shadow layer, which is grown by <c>Pad</c>
    /// on every side, so its origin sits the scaled pad below and left of the rect's.</summary>
    public CGAffineTransform ShadowTransform { get; init; }

    /// <summary>The stroke width of the ring for a bubble whose shorter drawn side is
    /// <paramref name="side"/>: 1.4% of it, rounded to half pixels, never under 1.5.</summary>
    public static double RingWidth(double side) => Math.Max(1.5, CGMath.Rounded(side * 0.014 * 2) / 2);


    /// <summary>
    /// The shadow's blur for a bubble whose shorter drawn side is <paramref name="side"/>:
    /// a tenth of it.
    /// </summary>
    public static double ShadowBlur(double side) => side * 0.1;


    /// <summary>
    /// The shadow's drop for a bubble whose shorter drawn side is <paramref name="side"/>:
    /// a quarter of its blur.
    /// </summary>
    public static double ShadowDrop(double side) => side * 0.025;


    /// <summary>
    /// The margin the shadow layer needs on each side. For a 200-pixel shorter side: ceil(20 * 1.5
    /// + 5) = 35.
    /// </summary>
    public static double ShadowPad(CGSize drawn, bool shadow)
    {
        if (!shadow)
            return 0;

        double side = Math.Min(drawn.Width, drawn.Height);
        // 1.5x the blur, plus the drop, so the blurred edge and the drop both fit.
        return Math.Ceiling(ShadowBlur(side) * 1.5 + ShadowDrop(side));
    }

    /// <summary>An overlay's layer for an output of the given size, from the overlay's
    /// top-left rect. Nothing for a hidden overlay or an empty output.</summary>
    public static WebcamLayer? Make(WebcamOverlay overlay, CGSize output)
    {
        // An output with no area gives no layer before the rect is worked out.
        return overlay.Visible && output.Width > 0 && output.Height > 0
            ? Make(overlay, overlay.Rect(output), output) : null;
    }


    /// <summary>
    /// The layer from an explicit top-left rect, with an optional drawn image size that can differ
    /// from the rect. Null when the overlay is hidden or the rect is under two pixels either way.
    /// </summary>
    public static WebcamLayer? Make(WebcamOverlay overlay, CGRect top, CGSize output, CGSize? drawn = null)
    {
        // The negated comparisons also reject NaN sizes, which fail every comparison.
        if (!overlay.Visible || !(top.Width >= 2) || !(top.Height >= 2))
            return null;

        // Flips into y-up space. On a 1080-high output, a rect with top 100 and height 200 gets
        // MinY 780.
        var rect = new CGRect(top.MinX, output.Height - top.MaxY, top.Width, top.Height); // top-left → y-up
        // A given drawn size is rounded and kept at 2 or more, so the scale below never divides by
        // zero.
        var d = drawn is { } given ? new CGSize(Math.Max(2, CGMath.Rounded(given.Width)), Math.Max(2, CGMath.Rounded(given.Height))) : rect.Size;
        // The pad is measured in drawn pixels. The shadow's offset below is scaled by sx and sy to
        // match the rect.
        double pad = ShadowPad(d, overlay.Shadow);
        double sx = rect.Width / d.Width, sy = rect.Height / d.Height;
        // Matching sizes keep the exact identity transform and not a unit scale.
        var mask = sx == 1 && sy == 1 ? CGAffineTransform.Identity : CGAffineTransform.MakeScale(sx, sy);

        return new WebcamLayer
        {
            Rect = rect, Shape = overlay.Shape, Border = overlay.Border, Shadow = overlay.Shadow, Mirrored = overlay.Mirrored, PopOut = overlay.PopOut, DrawnSize = d, Pad = pad,
            MaskTransform = mask.Concatenating(CGAffineTransform.MakeTranslation(rect.MinX, rect.MinY)),
            ShadowTransform = mask.Concatenating(CGAffineTransform.MakeTranslation(rect.MinX - pad * sx, rect.MinY - pad * sy))
        };
    }

    /// <summary>The shadow's blur and drop for this bubble: a tenth and a fortieth of the
    /// shorter drawn side.</summary>
    public (double BlurSigma, double Drop) ShadowParameters
    {
        // Uses the same side and the same helpers as ShadowPad, so the pad always matches the blur
        // that is painted.
        get
        {
            double side = Math.Min(DrawnSize.Width, DrawnSize.Height);
            return (ShadowBlur(side), ShadowDrop(side));
        }
    }
    /// <summary>The ring's stroke width for this bubble - <see cref="RingWidth"/> of its
    /// shorter drawn side.</summary>
    public double RingLineWidth => RingWidth(Math.Min(DrawnSize.Width, DrawnSize.Height));

    /// <summary>Where a camera frame of size <paramref name="frame"/> lands against this bubble:
    /// the frame is scaled by the returned factor, then moved by the returned placement.
    /// <para>
    /// Without a pop-out the frame fills the rect and is centered on it, mirrored about that
    /// center when the bubble is mirrored. With a pop-out, its placement gives the scale and
    /// origin, and a mirrored frame is flipped within its own width first.
    /// </para></summary>
    public (double Scale, CGAffineTransform Placement) CameraPlacement(CGSize frame)
    {
        var popped = PopOut?.Placement(frame, Rect, Mirrored);
        // Without a pop-out the larger of the two ratios fills the whole rect, cropping the
        // overflow. For a 1920x1080 frame in a 300x300 rect the scale is 300/1080, about 0.278.
        double scale = popped?.scale ?? Math.Max(Rect.Width / frame.Width, Rect.Height / frame.Height);
        var size = new CGSize(frame.Width * scale, frame.Height * scale);
        CGAffineTransform placement;
        if (popped.HasValue)
        {
            var p = popped.Value;
            // The flip is about x = 0 and then moves back by the scaled width, so the mirrored
            // frame keeps its place before the pop-out origin is applied.
            placement = Mirrored
                ? CGAffineTransform.MakeScale(-1, 1).Concatenating(CGAffineTransform.MakeTranslation(size.Width, 0))
                : CGAffineTransform.Identity;
            placement = placement.Concatenating(CGAffineTransform.MakeTranslation(p.origin.X, p.origin.Y));
        }
        else
        {
            // Centering first means the mirror below flips about the frame's own center, and not
            // about the output's origin.
            placement = CGAffineTransform.MakeTranslation(-size.Width / 2, -size.Height / 2);
            if (Mirrored) placement = placement.Concatenating(CGAffineTransform.MakeScale(-1, 1));
            placement = placement.Concatenating(CGAffineTransform.MakeTranslation(Rect.MidX, Rect.MidY));
        }

        return (scale, placement);
    }


    /// <summary>
    /// The full frame-to-output transform: scale first, then the placement, which CameraPlacement
    /// expects to be applied after its scale.
    /// </summary>
    public CGAffineTransform CameraTransform(CGSize frame)
    {
        var (scale, placement) = CameraPlacement(frame);
        return CGAffineTransform.MakeScale(scale, scale).Concatenating(placement);
    }

    /// <summary>The region the person pass isolates when the bubble has a pop-out: from the
    /// bubble's vertical center up past its top edge by one and a half heights (y-up),
    /// across the bubble's horizontal span. Null without a pop-out.</summary>
    public CGRect? PersonRegion
    {
        get
        {
            if (PopOut is null) return null;

            // The floor keeps the region's bottom on a whole pixel at or below the bubble's
            // center.
            double bot = Math.Floor(Rect.MidY);
            // Height runs from the center to the top edge, plus 1.5 bubble heights. For a rect
            // with y from 0 to 200 the region spans 100 to 500.
            var region = new CGRect(Rect.MinX, bot, Rect.Width, Rect.MaxY - bot + Rect.Height * 1.5);
            // Integral grows the region out to whole pixels, so it never loses a partly covered
            // pixel.
            return region.Integral;
        }
    }

    /// <summary>The bubble outline for this layer's shape in its rect.</summary>
    public BubbleShape.Path Outline => BubbleShape.Make(Shape, Rect);
}
