using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.UI;

using Clap.Core;
using Clap.Media;

namespace Clap.App.Editor;

/// <summary>Draw-time image context for mark rendering.</summary>
public sealed class MarkContext
{
    public required Mapping M { get; init; }
    public RedactionCache? Redactions { get; init; }
    public CGSize ImageSize { get; init; }
    /// <summary>Optional image whose alpha limits the spotlight dim; null when there is none.</summary>
    public ICanvasImage? AlphaMask { get; init; }
    /// <summary>Scale for the measure mark's unit; 1 at draw.</summary>
    public double DisplayScale { get; init; } = 1;
    /// <summary>Scale for the text shadow's blur and offset; 1 at draw.</summary>
    public double ShadowScale { get; init; } = 1;
    /// <summary>Device-pixel size of one image pixel for the redaction placeholder; 1 at draw.</summary>
    public double PixelScale { get; init; } = 1;
}

/// <summary>Mark renderer: arrow, rectangle, spotlight, highlight, redaction, freehand, measure and text drawn the same way on
/// every surface that uses it.</summary>
public static class MarkRenderer
{
    /// <summary>Opacity of the single spotlight dim layer, so overlapping cutouts do not stack darkness.</summary>
    private const double DimAlpha = 0.55;

    /// <summary>Draw the marks in paint order: redactions (including the current being-drawn one), then one spotlight dim over
    /// the union of all spotlight cutouts, then every other mark.</summary>
    public static void DrawAll(CanvasDrawingSession ds, IEnumerable<Annotation> list, Annotation? current, MarkContext ctx)
    {
        // Copied once so the in-progress mark can be appended without touching the caller's
        // sequence, and the three passes below don't re-enumerate it.
        List<Annotation> all = [.. list];
        if (current is Annotation cur)
        {
            all.Add(cur);
        }

        // Redactions paint first, so the dim and every other mark land on top of them.
        foreach (Annotation a in all.Where(a => a.Tool is AnnotationTool.Pixelate or AnnotationTool.Blur))
        {
            Draw(ds, a, ctx);
        }

        // Spotlights with zero width or height are ignored. With none left, no dim is drawn at
        // all.
        List<Annotation> spots = [.. all.Where(a => a.Tool == AnnotationTool.Spotlight && a.Box.Width > 0 && a.Box.Height > 0)];
        if (spots.Count > 0)
        {
            DrawSpotlightDim(ds, spots, ctx);
        }

        // Spotlights are excluded because they exist only as dim cutouts, and redactions because
        // they were already drawn.
        foreach (Annotation a in all.Where(a => a.Tool is not (AnnotationTool.Spotlight or AnnotationTool.Pixelate or AnnotationTool.Blur)))
        {
            Draw(ds, a, ctx);
        }
    }

    /// <summary>DrawAll's spotlight dim over the boxes of the given spotlight marks.</summary>
    private static void DrawSpotlightDim(CanvasDrawingSession ds, List<Annotation> spots, MarkContext ctx) =>
        DrawSpotlightDim(ds, [.. spots.Select(s => s.Box)], ctx);

    /// <summary>Fill the whole image with one dim layer, leaving the rounded <paramref name="spots"/> cutouts clear. When
    /// <paramref name="ctx"/>.AlphaMask is set, the dim is limited by its alpha.</summary>
    public static void DrawSpotlightDim(CanvasDrawingSession ds, IReadOnlyList<CGRect> spots, MarkContext ctx)
    {
        Mapping m = ctx.M;
        // Union of the rounded cutouts, so overlapping spotlights share one hole.
        CanvasGeometry? cutouts = null;
        foreach (CGRect spot in spots)
        {
            // The corner radius comes from the image-space box and is mapped to device units like
            // the rect.
            double r = Annotation.SpotlightRadius(spot);
            CanvasGeometry clip = CanvasGeometry.CreateRoundedRectangle(ds, m.R(spot), m.L(r), m.L(r));
            // The first cutout seeds the union, and each later one is merged into it.
            cutouts = cutouts is null ? clip : cutouts.CombineWith(clip, System.Numerics.Matrix3x2.Identity, CanvasGeometryCombine.Union);
        }

        CanvasGeometry area = CanvasGeometry.CreateRectangle(ds, m.R(new CGRect(CGPoint.Zero, ctx.ImageSize)));
        // With no cutouts the whole image is dimmed.
        CanvasGeometry cut = cutouts is null ? area : area.CombineWith(cutouts, System.Numerics.Matrix3x2.Identity, CanvasGeometryCombine.Exclude);
        // One image-wide dim with the cutouts exempted.
        Windows.UI.Color dim = Ink.C(SrgbColor.Black, DimAlpha);
        if (ctx.AlphaMask is { } alpha)
        {
            using CanvasImageBrush brush = new(ds, alpha) { SourceRectangle = m.R(new CGRect(CGPoint.Zero, ctx.ImageSize)) };
            // The layer uses the mask's alpha as opacity, so the dim shows only where the mask is
            // opaque.
            using (ds.CreateLayer(brush))
            {
                ds.FillGeometry(cut, dim);
            }
        }
        else
        {
            ds.FillGeometry(cut, dim);
        }
    }

    public static void Draw(CanvasDrawingSession ds, Annotation a, MarkContext ctx)
    {
        Mapping m = ctx.M;
        double unit = Annotation.MeasureUnit(ctx.DisplayScale);
        Windows.UI.Color c = Ink.C(a.Color);
        switch (a.Tool)
        {
            case AnnotationTool.Box:
                // The corner radius equals the stroke width, so thicker outlines get rounder
                // corners.
                ds.DrawRoundedRectangle(m.R(a.Box), m.L(a.LineWidth), m.L(a.LineWidth), c, m.L(a.LineWidth));
                break;
            case AnnotationTool.Highlight:
                // Highlights are always 38% of the mark colour with a fixed 2-unit corner,
                // whatever LineWidth is.
                ds.FillRoundedRectangle(m.R(a.Box), m.L(2), m.L(2), Ink.C(a.Color, 0.38));
                break;
            case AnnotationTool.Blur:
            case AnnotationTool.Pixelate:
                // Nearest-neighbour keeps the effect's pixel grid crisp; a gray block stands in when no effect is available.
                (CanvasBitmap Effect, CGRect Px)? red = ctx.Redactions?.Effect(ds, a.Tool, a.Box);
                if (red is { } r)
                {
                    // The destination is the pixel-aligned rect the cache returned, not the raw
                    // box, so bitmap pixels line up with image pixels.
                    ds.DrawImage(r.Effect, m.R(r.Px), r.Effect.Bounds, 1f, CanvasImageInterpolation.NearestNeighbor);
                }
                else
                {
                    // Used when there is no cache or the box covers no whole source pixel.
                    ds.FillRectangle(m.R(Redaction.PixelAligned(a.Box, ctx.PixelScale)), Ink.Gray(0.5, 1));
                }

                break;
            case AnnotationTool.Measure:
                if (a.Points.Count == 0)
                {
                    break;
                }

                foreach (CGRect bar in a.MeasureBars(unit))
                {
                    ds.FillRectangle(m.R(bar), c);
                }

                CGRect pill = a.MeasureLabelRect(unit);
                ds.FillRoundedRectangle(m.R(pill), m.L(pill.Height / 2), m.L(pill.Height / 2), c);
                // Measured in image units with the Label role, while the format below uses the
                // same role at device size. This keeps the centring in step with the drawn glyphs.
                CGSize num = Annotation.Measurer.LabelSize(a.MeasureLabelText, a.MeasureLabelFontSize(unit));
                using (CanvasTextFormat fmt = MarkFonts.Format(a.MeasureLabelFontSize(unit) * m.Scale, MarkFonts.Kind.Label))
                {
                    // Image-space y grows upward, so the top-left of a label centred in the pill
                    // is (MidX − w/2, MidY + h/2).
                    System.Numerics.Vector2 pos = m.P(pill.MidX - num.Width / 2, pill.MidY + num.Height / 2);
                    ds.DrawText(a.MeasureLabelText, pos, Ink.C(a.MeasureLabelInk), fmt);
                }

                break;
            case AnnotationTool.Arrow:
                // A mark with no arrow shape draws nothing.
                if (a.Arrow is not ArrowShape g)
                {
                    break;
                }

                // The shaft draws first and the head is painted over its end.
                ds.DrawLine(m.P(g.ShaftStart), m.P(g.ShaftEnd), c, m.L(g.ShaftWidth), Ink.Round);
                using (CanvasPathBuilder head = new(ds))
                {
                    head.BeginFigure(m.P(g.Tip));
                    head.AddLine(m.P(g.Left));
                    head.AddLine(m.P(g.Right));
                    head.EndFigure(CanvasFigureLoop.Closed);
                    using CanvasGeometry headGeo = CanvasGeometry.CreatePath(head);
                    // Head is filled and stroked with round joins.
                    ds.FillGeometry(headGeo, c);
                    // Stroking the filled triangle with round joins rounds its corners and grows
                    // it by half the stroke width.
                    ds.DrawGeometry(headGeo, c, m.L(g.HeadStrokeWidth), Ink.RoundJoin);
                }

                break;
            case AnnotationTool.Pen:
                if (a.Points.Count == 0)
                {
                    break;
                }

                using (CanvasPathBuilder path = new(ds))
                {
                    path.BeginFigure(m.P(a.Points[0]));
                    for (int i = 1; i < a.Points.Count; i++)
                    {
                        path.AddLine(m.P(a.Points[i]));
                    }

                    path.EndFigure(CanvasFigureLoop.Open);
                    using CanvasGeometry geo = CanvasGeometry.CreatePath(path);
                    ds.DrawGeometry(geo, c, m.L(a.LineWidth), Ink.Round);
                }

                break;
            case AnnotationTool.Text:
                if (a.Points.Count == 0)
                {
                    break;
                }

                DrawText(ds, a, m, ctx.ShadowScale);
                break;
        }
    }

    private static void DrawText(CanvasDrawingSession ds, Annotation a, Mapping m, double shadowScale)
    {
        // The height comes from the shared measurer in image units. Points[0] is the bottom-left
        // anchor, and y grows upward, so the top edge is anchor.Y + height.
        CGSize textSize = Annotation.Measurer.TextSize(a.Text, a.EffectiveFontSize);
        using CanvasTextFormat fmt = MarkFonts.Format(a.EffectiveFontSize * m.Scale, MarkFonts.Kind.Text);
        CGPoint anchor = a.Points[0];
        System.Numerics.Vector2 pos = m.P(anchor.X, anchor.Y + textSize.Height);

        // Soft blurred shadow drawn under the text, then the text itself.
        using CanvasTextLayout layout = new(ds, a.Text, fmt, 0, 0);
        using CanvasCommandList shape = new(ds);
        // Text is recorded into a command list so the same drawing feeds both the shadow and the
        // final pass.
        using (CanvasDrawingSession s = shape.CreateDrawingSession())
        {
            s.DrawTextLayout(layout, pos, Ink.C(a.Color));
        }
        using ShadowEffect shadow = new()
        {
            Source = shape,
            // 45% black shadow, blur and downward offset scaled by shadowScale.
            BlurAmount = (float)FrameGeometry.Sigma(2 * shadowScale),
            ShadowColor = Ink.C(SrgbColor.Black, 0.45),
            Optimization = EffectOptimization.Quality,
        };
        // The shadow draws before the text so the text sits on top, shifted down by shadowScale
        // device pixels.
        ds.DrawImage(shadow, new System.Numerics.Vector2(0f, (float)(1 * shadowScale)));
        ds.DrawImage(shape);
    }
}

/// <summary>Redaction compositor: pixelated or Gaussian-blurred source pixels for the covered region. Bitmaps are cached per
/// tool, aligned pixel rect and device (the oldest of more than 48 is evicted), under a lock.</summary>
public sealed class RedactionCache
{
    /// <summary>
    /// The device is part of the key because a Win2D bitmap belongs to the device that created it.
    /// </summary>
    private readonly Dictionary<(AnnotationTool Tool, int X, int Y, int W, int H, CanvasDevice? Device), CanvasBitmap> _cache = [];
    /// <summary>
    /// This list holds insertion order for first-in, first-out eviction.
    /// </summary>
    private readonly List<(AnnotationTool Tool, int X, int Y, int W, int H, CanvasDevice? Device)> _order = [];
    private readonly Lock _lock = new();
    private SourceImage _source;

    public RedactionCache(SourceImage source) => _source = source;

    /// <summary>Effect bitmap for <paramref name="box"/> and the rect it covers in points, or null when the box covers no whole
    /// pixel of the source.</summary>
    public (CanvasBitmap Effect, CGRect Px)? Effect(ICanvasResourceCreator creator, AnnotationTool tool, CGRect box)
    {
        double scale = _source.PixelScale;
        // Aligned on the whole-pixel grid; null when the mark is too small.
        if (Redaction.PixelRect(box, scale, _source.Width, _source.Height) is not CGRect px)
        {
            return null;
        }

        CanvasDevice? device = creator.Device;
        (AnnotationTool, int, int, int, int, CanvasDevice? Device) key = (tool, (int)px.MinX, (int)px.MinY, (int)px.Width, (int)px.Height, device);
        CGRect output = Redaction.PointRect(px, scale);
        lock (_lock)
        {
            if (_cache.TryGetValue(key, out CanvasBitmap? hit))
            {
                return (hit, output);
            }
        }

        // The effect is built outside the lock so other lookups are not held up by slow work.
        // Concurrent misses on one key may both build it.
        CanvasBitmap effect = tool == AnnotationTool.Pixelate ? Pixelate(device, px, box) : Blur(device, px, box);
        lock (_lock)
        {
            _cache[key] = effect;
            _order.Add(key);
            // More than 48 entries drops the oldest insertion.
            if (_order.Count > 48) // bounds the memory held by cached effects
            {
                _cache.Remove(_order[0]);
                _order.RemoveAt(0);
            }
        }

        return (effect, output);
    }

    /// <summary>Pixelated blocks by <see cref="Redaction.Pixellate"/> over the source pixels, premultiplied and uploaded as
    /// BGRA.</summary>
    private CanvasBitmap Pixelate(CanvasDevice device, CGRect px, CGRect box)
    {
        BgraImage image = _source.Pixels;
        byte[] blocks = Redaction.Pixellate(image.Pixels, image.Width, image.Height, image.Stride, px, Redaction.PixellateScale(box, _source.PixelScale));
        // The bitmap is created premultiplied, so the blocks are premultiplied first.
        int w = (int)px.Width, hh = (int)px.Height;
        // The bitmap is created with premultiplied alpha, so straight values would render too
        // bright where alpha is below 255.
        Premultiply(blocks);
        return CanvasBitmap.CreateFromBytes(device, blocks, w, hh,
            Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 96, CanvasAlphaMode.Premultiplied);
    }

    /// <summary>Gaussian blur of a padded source region with clamped edges, cropped to <paramref name="px"/>.</summary>
    private CanvasBitmap Blur(CanvasDevice? device, CGRect px, CGRect box)
    {
        double radius = Redaction.BlurRadius(box, _source.PixelScale);
        CGRect source = Redaction.BlurSource(px, radius, _source.Width, _source.Height);
        int sx = (int)source.MinX, sw = (int)source.Width, sh = (int)source.Height;
        // The source rect is y-up, while pixel rows run top-down. For example, Height 100 and MaxY
        // 80 give a first row of 20.
        int sy = _source.Height - (int)source.MaxY; // top-down
        using CanvasBitmap input = CanvasBitmap.CreateFromBytes(device, _source.Premultiplied(sx, sy, sw, sh),
            sw, sh, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, 96, CanvasAlphaMode.Premultiplied);
        using BorderEffect pad = new() { Source = input, ExtendX = CanvasEdgeBehavior.Clamp, ExtendY = CanvasEdgeBehavior.Clamp };
        // Blur amount capped at 250, with a hard border over the clamped padding.
        using GaussianBlurEffect gaussian = new()
        {
            Source = pad,
            BlurAmount = (float)Math.Min(250, radius),
            BorderMode = EffectBorderMode.Hard,
            Optimization = EffectOptimization.Quality,
        };
        int w = (int)px.Width, h = (int)px.Height;
        // Rendered at 96 DPI so the result is in pixels.
        CanvasRenderTarget result = new(device, w, h, 96, Windows.Graphics.DirectX.DirectXPixelFormat.B8G8R8A8UIntNormalized, CanvasAlphaMode.Premultiplied);
        using CanvasDrawingSession s = result.CreateDrawingSession();
        s.Clear(Windows.UI.Color.FromArgb(0, 0, 0, 0));
        // This shifts the padded blur so px's top-left lands at the origin. In y-up space the top
        // padding is source.MaxY − px.MaxY; for example, 80 − 70 shifts the image up 10.
        System.Numerics.Vector2 offset = new(-(float)(px.MinX - source.MinX), -(float)(source.MaxY - px.MaxY));
        s.DrawImage(gaussian, offset);
        return result;
    }

    /// <summary>Premultiplies BGRA pixels in place.</summary>
    public static void Premultiply(byte[] bgra)
    {
        for (int i = 0; i < bgra.Length; i += 4)
        {
            byte a = bgra[i + 3];
            // Opaque pixels are unchanged by premultiplying, so they are skipped.
            if (a != 255)
            {
                // Adding 127 rounds to nearest. For example, channel 200 at alpha 128 gives (25600
                // + 127) / 255 = 100.
                bgra[i] = (byte)((bgra[i] * a + 127) / 255);
                bgra[i + 1] = (byte)((bgra[i + 1] * a + 127) / 255);
                bgra[i + 2] = (byte)((bgra[i + 2] * a + 127) / 255);
            }
        }
    }

    /// <summary>Inverse of <see cref="Premultiply"/>; fully transparent pixels become zero.</summary>
    public static void Unpremultiply(Span<byte> bgra)
    {
        for (int i = 0; i < bgra.Length; i += 4)
        {
            byte a = bgra[i + 3];
            if (a != 255)
            {
                // Zero alpha would divide by zero, and the colour is undefined there anyway.
                if (a == 0)
                {
                    bgra[i + 2] = bgra[i + 1] = bgra[i] = 0;
                }
                else
                {
                    // Adding a/2 rounds, and the clamp covers channels above alpha. For example,
                    // 100 at alpha 128 gives (25500 + 64) / 128 = 199.
                    bgra[i] = (byte)Math.Min(255, (bgra[i] * 255 + a / 2) / a);
                    bgra[i + 1] = (byte)Math.Min(255, (bgra[i + 1] * 255 + a / 2) / a);
                    bgra[i + 2] = (byte)Math.Min(255, (bgra[i + 2] * 255 + a / 2) / a);
                }
            }
        }
    }
}
