using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;
using Clap.Core;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Clap.Overlay.Drawer;

/// <summary>Geometry and soft shadows. Stroke styles are cached, and built once.</summary>
public static class Shapes
{
    /// <summary>A soft, dark shadow behind a rect, drawn under it.</summary>
    public static void Shadow(ID2D1DeviceContext dc, CGRect rect, double radius,
        double blur, double opacity, CGPoint offset)
    {
        // A shadow that would be invisible, or has no blur to spread, draws nothing at all.
        if (opacity <= 0.001 || blur <= 0) return;

        CGRect moved = rect.OffsetBy(offset.X, offset.Y);
        using var brush = dc.CreateSolidColorBrush(new Color4(0, 0, 0, 1));

        // Build the blur from nested rounded rects, fading from the most
        // blurred to the sharpest, so the edge is soft and the falloff smooth.
        const int steps = 8;
        double lastAlpha = 0;
        // Drawn from the widest ring inwards; each ring adds only the alpha the curve gains over
        // the previous one, so the overlapping rings stack up to the curve's value rather than
        // past it.
        for (int i = steps; i >= 1; i--)
        {
            double t = i / (double)steps;
            // Half the rings sit outside the rect and half inside: with 8 steps, t runs 1 to 0.125
            // and expand runs from blur/2 down to -3/8 of the blur.
            double expand = (t - 0.5) * blur;
            double a = ColourFade.Blurred((t - 0.5) * 6);
            double alpha = a - lastAlpha;
            lastAlpha = a;
            // Rings that would add next to no alpha are skipped, but lastAlpha has already moved
            // on, so later rings still add only their own share.
            if (alpha <= 0.0005) continue;

            brush.Color = new Color4(0, 0, 0, (float)(opacity * alpha));
            CGRect grown = moved.InsetBy(-expand, -expand);
            // The corner grows with the blur too, so the corners do not bunch
            // up into sharp wedges once the blur is large.
            double cornerRadius = Math.Max(0, radius + expand);
            dc.FillRoundedRectangle(
                new RoundedRectangle(Draw.RF(grown), (float)cornerRadius, (float)cornerRadius),
                brush);
        }
    }

    public static Vector2 V(CGPoint p) => new((float)p.X, (float)p.Y);

    /// <summary>
    /// Geometry for a set of polygon rings, as one geometry.
    /// </summary>
    public static ID2D1PathGeometry Polygons(
        IEnumerable<(IReadOnlyList<CGPoint> Points, bool Closed)> figures,
        FillMode fill = FillMode.Winding)
    {
        var geometry = OverlayGraphics.Factory.CreatePathGeometry();
        using var sink = geometry.Open();
        sink.SetFillMode(fill);

        foreach (var (points, closed) in figures)
        {
            // An empty ring has no start point for BeginFigure, so it is left out.
            if (points.Count == 0) continue;
            sink.BeginFigure(V(points[0]), FigureBegin.Filled);
            for (int i = 1; i < points.Count; i++) sink.AddLine(V(points[i]));
            sink.EndFigure(closed ? FigureEnd.Closed : FigureEnd.Open);
        }
        // The sink must be closed before the geometry can be drawn; the caller owns and disposes
        // the returned geometry.
        sink.Close();
        return geometry;
    }

    // --- Stroke styles ------------------------------------------------------

    private static readonly Dictionary<(CapStyle, LineJoin, DashStyle), ID2D1StrokeStyle> Styles = new();

    /// <summary>
    /// The cached styles are shared by every caller and live for the process, so callers must not
    /// dispose them.
    /// </summary>
    public static ID2D1StrokeStyle Stroke(
        CapStyle cap = CapStyle.Round,
        LineJoin join = LineJoin.Round,
        DashStyle dash = DashStyle.Solid)
    {
        var key = (cap, join, dash);
        if (Styles.TryGetValue(key, out var cached)) return cached;

        var style = OverlayGraphics.Factory.CreateStrokeStyle(new StrokeStyleProperties
        {
            StartCap = cap, EndCap = cap, DashCap = cap,
            LineJoin = join, DashStyle = dash, MiterLimit = 10,
        });
        Styles[key] = style;
        return style;
    }

    /// <summary>A custom-dashed stroke. Built fresh each time, so it is not cached.</summary>
    public static ID2D1StrokeStyle Dashed(float[] dashes, CapStyle cap = CapStyle.Flat) =>
        OverlayGraphics.Factory.CreateStrokeStyle(
            new StrokeStyleProperties
            {
                StartCap = cap,
                EndCap = cap,
                DashCap = cap,
                LineJoin = LineJoin.Round,
                DashStyle = DashStyle.Custom,
                MiterLimit = 10
            },
            dashes);
}
