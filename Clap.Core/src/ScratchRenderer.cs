namespace Clap.Core;

/// <summary>
/// Rasterises scratch items through <see cref="ScratchDrawing"/>'s instruction
/// list. The drawing IS the model: shapes appear directly as stroked /
/// filled paths, pictures as clipped images, text as a positioned block.
/// Platform canvases translate the list with one method per instruction,
/// so a new shape kind is drawn everywhere by construction.
/// </summary>
public static class ScratchRenderer
{
    /// <summary>
    /// Rounds each side to whole pixels and never returns less than one, so an empty or tiny area
    /// still yields a 1×1 canvas; e.g. a 10.4 × 0.2 area at scale 2 gives 21 × 1.
    /// </summary>
    public static (int width, int height) PixelSize(CGRect area, double scale)
    {
        return (
            Math.Max(1, (int)CGMath.Rounded(area.Width * scale)),
            Math.Max(1, (int)CGMath.Rounded(area.Height * scale)));
    }

    /// <summary>World→picture transform for a canvas covering
    /// <paramref name="area"/> at <paramref name="scale"/>.</summary>
    public static CGAffineTransform WorldToPicture(CGRect area, double scale)
    {
        // Scales, then shifts so the area's top-left corner lands on the picture origin; e.g. area
        // MinX 100 at scale 2 maps world x 100 to 0 and x 110 to 20.
        return new CGAffineTransform(
            scale, 0, 0, scale,
            -area.MinX * scale,
            -area.MinY * scale);
    }

    /// <summary>
    /// Fills the optional background, then draws every item whose
    /// padded bounds intersect <paramref name="area"/>.
    /// </summary>
    public static void Render<TImage>(
        IReadOnlyList<ScratchItem> items,
        CGRect area,
        double scale,
        ScratchColor? background,
        bool dark,
        IScratchFonts fonts,
        Func<ScratchItem, TImage?> picture,
        IScratchCanvas<TImage> canvas,
        bool exactInk = false) where TImage : class
    {
        var (width, height) = PixelSize(area, scale);
        // The fill runs before the world transform is applied, so it is given in pixel coordinates
        // and covers the whole canvas.
        if (background is { } bg)
        {
            canvas.FillRect(new CGRect(0, 0, width, height), bg);
        }
        canvas.Concatenate(WorldToPicture(area, scale));
        foreach (var item in items)
        {
            // The 40-unit pad keeps items whose strokes, shadows or arrowheads reach past their
            // bounds from being culled at the area's edge.
            var drawBounds = item.Bounds.InsetBy(-40, -40);
            if (drawBounds.Intersects(area))
            {
                Draw(item, canvas, dark, fonts, background, picture, exactInk);
            }
        }
    }

    /// <summary>Draws one item through its drawing instructions,
    /// composited as a whole at the item's opacity.</summary>
    public static void Draw<TImage>(
        ScratchItem item,
        IScratchCanvas<TImage> canvas,
        bool dark,
        IScratchFonts fonts,
        ScratchColor? background,
        Func<ScratchItem, TImage?> picture,
        bool exactInk = false) where TImage : class
    {
        // With no background, a fully transparent colour is passed so the drawing always receives
        // a value.
        var drawing = new ScratchDrawing(
            item, dark, fonts,
            background: background ?? new ScratchColor(0, 0d), exactInk);
        // Save and restore bracket the item's own transform, so it never leaks into the next item.
        canvas.SaveState();
        canvas.Concatenate(drawing.Transform);
        bool needsLayer = drawing.Opacity < 1;
        if (needsLayer)
        {
            // Opacity composites the whole item — body plus strokes — so
            // overlapping parts of one shape can't show through each other.
            canvas.BeginTransparencyLayer(drawing.Opacity);
        }
        foreach (var element in drawing.Elements)
        {
            switch (element)
            {
                case ScratchDrawing.Part part:
                    Draw(part, canvas);
                    break;
                case ScratchDrawing.Picture pic:
                    // A picture whose image is not available yet is skipped, while the item's
                    // other parts still draw.
                    if (picture(item) is { } image)
                    {
                        Draw(pic, image, canvas);
                    }
                    break;
            }
        }
        if (needsLayer)
        {
            canvas.EndTransparencyLayer();
        }
        canvas.RestoreState();
    }

    private static void Draw<TImage>(ScratchDrawing.Part p, IScratchCanvas<TImage> canvas)
    {
        // Fill comes before stroke so the outline sits on top of the body.
        if (p.Fill is { } fill)
        {
            canvas.FillPath(p.Path, fill, p.EvenOdd, p.Shadow);
        }
        if (p.Stroke is { } stroke && p.LineWidth > 0)
        {
            canvas.StrokePath(
                p.Path, stroke, p.LineWidth, p.Cap, p.Join, p.Dash,
                // The fill already drew the shadow; stacking a line shadow
                // over it renders the shape's edges twice as dark.
                p.Fill != null ? null : p.Shadow);
        }
    }

    private static void Draw<TImage>(
        ScratchDrawing.Picture pic, TImage image, IScratchCanvas<TImage> canvas)
    {
        // The same rounded rect serves both as the shadow shape and as the image clip, so the
        // shadow matches the visible corners.
        var clip = ScratchPath.RoundedRect(pic.Rect, pic.Radius, pic.Radius);
        if (pic.Shadow is { } shadow)
        {
            // An opaque black fill only casts the shadow; the image drawn next covers the fill
            // itself.
            canvas.FillPath(
                clip, new ScratchColor(0, 0, 0, 1), false, shadow);
        }
        canvas.DrawImage(image, clip, PictureRect(pic));
    }

    /// <summary>Full-image rect: the picture's rect expanded by its crop,
    /// so the cropped part lands exactly on the visible rect.</summary>
    public static CGRect PictureRect(ScratchDrawing.Picture pic)
    {
        // Crop is a fraction of the full image; e.g. crop x 0.25, width 0.5 on a 100-wide rect
        // gives a full image 200 wide starting 50 left of the rect. A zero crop width or height
        // divides by zero.
        var rect = pic.Rect;
        var c = pic.Crop;
        return new CGRect(
            rect.MinX - c.MinX / c.Width * rect.Width,
            rect.MinY - c.MinY / c.Height * rect.Height,
            rect.Width / c.Width, rect.Height / c.Height);
    }
}
