/*
 * Renders a framed document with Win2D: a background (a bitmap cropped to cover, or a colour or
 * two-stop gradient fill), then content clipped to a rounded rectangle with a blurred drop shadow.
 * Rects, lengths and points in document units are converted with Mapping's R, L and P before any
 * Win2D call; the shadow offset is not. The showcase path reuses Draw with a zero radius and no
 * shape shadow, and draws device items inside the content callback, so they share the same clip
 * and shadow. Geometry and ScreenClip return new CanvasGeometry objects that the caller must
 * dispose.
 */
using System;
using System.Collections.Generic;
using Clap.App.Editor;
using Clap.Core;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Brushes;
using Microsoft.Graphics.Canvas.Effects;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.Text;
using Windows.Foundation;
using Windows.UI;

namespace Clap.App.Frame;

/// <summary>
/// Draws the framed document: background, then the image inside a rounded clip,
/// with its shadow. The geometry is <see cref="FrameGeometry"/>'s, settings are in
/// document units, and the shape is mapped through a <see cref="Mapping"/>.
/// </summary>
public static class FrameDrawing
{
    public static void Draw(CanvasDrawingSession ds, BackgroundLibrary backgrounds, FrameSettings s,
        CGRect imageRect, double unit, double shadowScale, Mapping m, bool shapeShadow = true,
        CGRect? background = null, Action<CanvasDrawingSession>? content = null)
    {
        // A caller-supplied background rect takes precedence; otherwise the rect comes from
        // FrameGeometry.Document.
        var rect = background ?? FrameGeometry.Document(s, imageRect, unit);
        DrawBackground(ds, backgrounds, m, rect, s);

        var radius = FrameGeometry.CornerRadius(s, imageRect, unit);
        var off = FrameGeometry.ShadowOffset(s, shadowScale);
        // The vertical offset is negated here and passed to DrawImage without going through the
        // mapping.
        var offset = new System.Numerics.Vector2((float)off.Width, (float)-off.Height);
        // The blur amount is capped at 250 whatever the settings and scale give.
        var sigma = (float)Math.Min(250d, FrameGeometry.ShadowSigma(s, shadowScale));
        var ink = Ink.C(SrgbColor.Black, s.ShadowOpacity);
        // The clip is created outside a using block, so the finally below disposes it on both the
        // early return and the normal exit.
        var clip = CanvasGeometry.CreateRoundedRectangle(ds, m.R(imageRect), m.L(radius), m.L(radius));
        try
        {
            if (shapeShadow)
            {
                // The shadow is cast from a separate rounded shape, not from the content. If
                // ShadowShape returns null, no shadow is drawn.
                var shape = FrameGeometry.ShadowShape(s, imageRect, unit);
                if (shape is { } g)
                {
                    using var cast = new CanvasCommandList(ds);
                    using (var sd = cast.CreateDrawingSession())
                        sd.FillRoundedRectangle(m.R(g.Item1), m.L(g.Item2), m.L(g.Item2), Color.FromArgb(255, 0, 0, 0));
                    using var shadow = new ShadowEffect { Source = cast, BlurAmount = sigma, ShadowColor = ink,
                        Optimization = EffectOptimization.Quality };
                    ds.DrawImage(shadow, offset);
                }

                // The layer confines the content to the rounded image rect until it is disposed
                // when the method returns.
                using var layer = ds.CreateLayer(1f, clip);
                content?.Invoke(ds);
                return;
            }

            // Without a shape shadow, the clipped content is recorded once. That one list serves
            // as both the shadow source and the image drawn on top.
            using var list = new CanvasCommandList(ds);
            using (var sd = list.CreateDrawingSession())
            using (sd.CreateLayer(1f, clip))
                content?.Invoke(sd);
            // Unlike the shape branch, this one skips the effect when the opacity is zero.
            if (s.ShadowOpacity > 0)
            {
                using var shadow = new ShadowEffect { Source = list, BlurAmount = sigma,
                    ShadowColor = ink, Optimization = EffectOptimization.Quality };
                ds.DrawImage(shadow, offset);
            }

            // The content is drawn after the shadow so that the shadow lies behind it.
            ds.DrawImage(list);
        }
        finally
        {
            clip.Dispose();
        }
    }

    /// <summary>The background bitmap, cropped to cover the rect, or else the colour fill.</summary>
    public static void DrawBackground(CanvasDrawingSession ds, BackgroundLibrary backgrounds, Mapping m, CGRect rect, FrameSettings s)
    {
        var tile = backgrounds.Bitmap(ds.Device, s);
        if (tile is not null)
        {
            // The cover rect is computed in mapped coordinates, so it is already in canvas units.
            var r = m.R(rect);
            var cover = FrameGeometry.AspectFill(
                new CGSize(tile.SizeInPixels.Width, tile.SizeInPixels.Height),
                new CGRect(r.X, r.Y, r.Width, r.Height));
            // The cover rect can extend past r on one axis; the layer clips that overflow.
            using (ds.CreateLayer(1f, r))
            {
                ds.DrawImage(tile, new Rect(cover.X, cover.Y, cover.Width, cover.Height), tile.Bounds, 1f,
                    CanvasImageInterpolation.HighQualityCubic);
            }

            return;
        }

        Fill(ds, m, rect, FrameBackground.Colors(s));
    }

    public static void Fill(CanvasDrawingSession ds, Mapping m, CGRect rect, IReadOnlyList<SrgbColor> colors)
    {
        // With two or more colours, only the first and last become gradient stops. An empty list
        // falls through to a white fill.
        if (colors.Count > 1)
        {
            // The gradient line is at -45 degrees across the rect.
            var (a, b) = FrameGeometry.GradientLine(rect, -45);
            using var brush = new CanvasLinearGradientBrush(ds, Ink.C(colors[0]), Ink.C(colors[^1]))
            {
                StartPoint = m.P(a),
                EndPoint = m.P(b),
            };
            ds.FillRectangle(m.R(rect), brush);
        }
        else
        {
            ds.FillRectangle(m.R(rect), Ink.C(colors.Count > 0 ? colors[0] : SrgbColor.White));
        }
    }

    /// <summary>
    /// One device around the content, drawn as the frame's image with square corners
    /// and no shape shadow.
    /// </summary>
    public static void DrawShowcase(CanvasDrawingSession ds, BackgroundLibrary backgrounds, FrameSettings s,
        CGRect background, CGRect content, double unit, double shadowScale, Mapping m)
    {
        // Items are laid out inside the outer rect before drawing and then drawn through the
        // content callback, so they inherit Draw's clip and content-derived shadow.
        var outer = new ShowcaseGeometry(s.Showcase).OuterRect(content, unit);
        var squared = s;
        // With Radius set to 0, the clip in Draw has square corners.
        squared.Radius = 0;
        var items = ShowcaseLayout.Device(s, outer, content, unit);
        Draw(ds, backgrounds, squared, outer, unit, shadowScale, m, shapeShadow: false, background: background,
            content: cds =>
            {
                foreach (var item in items)
                    DrawItem(cds, item, m);
            });
    }

    public static CanvasGeometry ScreenClip(ICanvasResourceCreator rc, FrameSettings s, CGRect content, double unit,
        Mapping m) => Geometry(rc, ShowcaseLayout.ScreenPath(s, content, unit), m);

    private static void DrawItem(CanvasDrawingSession ds, ShowcaseItem item, Mapping m)
    {
        switch (item)
        {
            case ShowcaseItem.Fill f:
                using (var g = Geometry(ds, f.Path, m))
                    ds.FillGeometry(g, Ink.C(f.Color));
                break;
            case ShowcaseItem.Gradient g:
                using (var geom = Geometry(ds, g.Path, m))
                {
                    var (a, b) = FrameGeometry.GradientLine(g.Path.Bounds, g.Angle);
                    using var brush = new CanvasLinearGradientBrush(ds, Ink.C(g.Start), Ink.C(g.End))
                    {
                        StartPoint = m.P(a),
                        EndPoint = m.P(b),
                    };
                    ds.FillGeometry(geom, brush);
                }
                break;
            case ShowcaseItem.Stroke s:
                using (var g = Geometry(ds, s.Path, m))
                    ds.DrawGeometry(g, Ink.C(s.Color), m.L(s.Width));
                break;
            case ShowcaseItem.Address a:
                using (var format = MarkFonts.Format(a.FontSize * m.Scale, MarkFonts.Kind.Regular))
                using (var layout = new CanvasTextLayout(ds, a.Text, format, 0, 0))
                {
                    var text = layout.LayoutBoundsIncludingTrailingWhitespace;
                    var pill = m.R(a.Pill);
                    var room = m.R(a.Room);
                    // The text is centred on the pill but never starts left of the room. For
                    // example, pill X 100, width 80 and text width 40 give max(room.X, 120).
                    var left = Math.Max(room.X, pill.X + pill.Width / 2 - text.Width / 2);
                    // The nudge is scaled like the font and moves the text up in canvas space.
                    var top = pill.Y + pill.Height / 2 - text.Height / 2 - a.Nudge * m.Scale;
                    // Text wider than the room is laid out again with the room's width and trimmed
                    // with an ellipsis.
                    if (text.Width <= room.Width)
                        ds.DrawTextLayout(layout, (float)left, (float)top, Ink.C(a.Color));
                    else
                    {
                        format.TrimmingGranularity = CanvasTextTrimmingGranularity.Character;
                        // This layout keeps the measured height, so the trimmed text stays on a
                        // single line.
                        using var fit = new CanvasTextLayout(ds, a.Text, format, (float)room.Width, (float)text.Height)
                        {
                            TrimmingSign = CanvasTrimmingSign.Ellipsis,
                        };
                        ds.DrawTextLayout(fit, (float)left, (float)top, Ink.C(a.Color));
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Any other path type yields an empty rectangle geometry rather than an exception.
    /// </summary>
    public static CanvasGeometry Geometry(ICanvasResourceCreator rc, ShowcasePath path, Mapping m) => path switch
    {
        ShowcasePath.Rect r => CanvasGeometry.CreateRectangle(rc, m.R(r.R)),
        ShowcasePath.RoundedRect r => CanvasGeometry.CreateRoundedRectangle(rc, m.R(r.R),
            m.L(Math.Max(0, Math.Min(r.Radius, Math.Min(r.R.Width / 2, r.R.Height / 2)))),
            m.L(Math.Max(0, Math.Min(r.Radius, Math.Min(r.R.Width / 2, r.R.Height / 2))))),
        ShowcasePath.Oval o => CanvasGeometry.CreateEllipse(rc, m.P(o.R.MidX, o.R.MidY), m.L(o.R.Width / 2),
            m.L(o.R.Height / 2)),
        ShowcasePath.RoundedTop t => Squared(rc, t.R, t.Radius, m, squareBottom: true),
        ShowcasePath.RoundedBottom b => Squared(rc, b.R, b.Radius, m, squareBottom: false),
        ShowcasePath.WithHole h => Cut(rc, h, m),
        _ => CanvasGeometry.CreateRectangle(rc, new Rect()),
    };

    private static CanvasGeometry Cut(ICanvasResourceCreator rc, ShowcasePath.WithHole h, Mapping m)
    {
        using var outer = Geometry(rc, h.Outer, m);
        using var hole = Geometry(rc, h.Hole, m);
        // Excluding the hole from the outer shape creates a new geometry, so the two inputs can be
        // disposed on return.
        return outer.CombineWith(hole, System.Numerics.Matrix3x2.Identity, CanvasGeometryCombine.Exclude);
    }

    private static CanvasGeometry Squared(ICanvasResourceCreator rc, CGRect r, double radius, Mapping m,
        bool squareBottom)
    {
        // Only one pair of corners is rounded, so the radius may reach the full height but only
        // half the width. For example, a 30x8 rect with radius 12 gives min(12, min(15, 8)) = 8.
        var cr = Math.Max(0, Math.Min(radius, Math.Min(r.Width / 2, r.Height)));
        var rd = new Size(m.L(cr), m.L(cr));
        using var path = new CanvasPathBuilder(rc);
        // When squareBottom is true, the corners at MinY stay square and the two at MaxY are
        // rounded.
        if (squareBottom)
        {
            path.BeginFigure(m.P(r.MinX, r.MinY));
            path.AddLine(m.P(r.MaxX, r.MinY));
            path.AddLine(m.P(r.MaxX, r.MaxY - cr));
            // Each arc ends where the next straight edge begins, giving a quarter-turn of radius
            // cr.
            path.AddArc(m.P(r.MaxX - cr, r.MaxY), (float)rd.Width, (float)rd.Height, 0,
                CanvasSweepDirection.CounterClockwise, CanvasArcSize.Small);
            path.AddLine(m.P(r.MinX + cr, r.MaxY));
            path.AddArc(m.P(r.MinX, r.MaxY - cr), (float)rd.Width, (float)rd.Height, 0,
                CanvasSweepDirection.CounterClockwise, CanvasArcSize.Small);
        }
        else
        {
            // This branch traces the mirror-image figure, which rounds the MinY corners. Its arcs
            // sweep the opposite way because the outline turns the other way.
            path.BeginFigure(m.P(r.MinX, r.MaxY));
            path.AddLine(m.P(r.MaxX, r.MaxY));
            path.AddLine(m.P(r.MaxX, r.MinY + cr));
            path.AddArc(m.P(r.MaxX - cr, r.MinY), (float)rd.Width, (float)rd.Height, 0,
                CanvasSweepDirection.Clockwise, CanvasArcSize.Small);
            path.AddLine(m.P(r.MinX + cr, r.MinY));
            path.AddArc(m.P(r.MinX, r.MinY + cr), (float)rd.Width, (float)rd.Height, 0,
                CanvasSweepDirection.Clockwise, CanvasArcSize.Small);
        }

        // Closing the figure draws the final left edge back to the start point.
        path.EndFigure(CanvasFigureLoop.Closed);
        return CanvasGeometry.CreatePath(path);
    }
}
