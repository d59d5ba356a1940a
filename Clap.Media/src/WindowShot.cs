using System;
using Clap.Core;

namespace Clap.Media;

/// <summary>
/// Options for a window shot: <see cref="NoShadow"/> corrects a captured shadow away (see
/// <see cref="WindowShadow"/>); <see cref="Viewport"/> is the window area in screen points;
/// <see cref="Active"/> picks the corrected shadow's strength.
/// </summary>
public sealed record WindowShotOptions
{
    public bool NoShadow { get; init; }
    public CGRect? Viewport { get; init; }
    public bool? Active { get; init; }
}

/// <summary>
/// A window shot's pixels and the factor (content pixels per logical point) the snapshot carries.
/// </summary>
public sealed record WindowShotImage(BgraImage Image, double Scale);

/// <summary>
/// A crop rect in a window's points, together with the window's size, mapped onto an image of any pixel size.
/// </summary>
public readonly record struct WindowCrop(CGRect Rect, CGSize Window)
{
    /// <summary>The crop in the image's pixels, rounded and clipped to the image.</summary>
    public CGRect Pixels(int width, int height)
    {
        // Max(1, ...) avoids dividing by zero for a zero-sized window. The image may be scaled
        // differently on each axis, so x and y get separate factors.
        double sx = width / Math.Max(1, Window.Width);
        double sy = height / Math.Max(1, Window.Height);
        // Position and size are rounded separately, so the right edge can land one pixel away from
        // where rounding the max corner would put it.
        var rect = new CGRect(CGMath.Rounded(Rect.MinX * sx), CGMath.Rounded(Rect.MinY * sy),
            CGMath.Rounded(Rect.Width * sx), CGMath.Rounded(Rect.Height * sy));
        // A crop that lies wholly off the image gives an empty intersection.
        return rect.Intersection(new CGRect(0, 0, width, height));
    }
}
