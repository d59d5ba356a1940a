/*
 * Builds the pad's toolbar icons as PadIcon values (font glyphs, text samples, or Drawn callbacks
 * that stroke and fill Direct2D geometry laid out around the origin) and turns any of them into
 * pixels. Drawn callbacks receive a device context and a brush in the caller's colour. Some icons
 * change that brush colour or the context transform while drawing, and Fill, Shadow, Svg and Head
 * put them back before returning. Outline, corner, head, hand and laser geometry is built on each
 * draw and disposed straight after, while the Svg icons parse their path strings once, on first
 * draw, and keep them. Every round-ended stroke shares one lazily created stroke style, and Pixels
 * renders an icon offscreen, centred, then reads it back into a byte array.
 */
using System;
using System.Drawing;
using System.Numerics;
using Clap.Core;
using Clap.Overlay.Cards;
using Vortice.Direct2D1;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using Arc = Vortice.Direct2D1.ArcSegment;

namespace Clap.Overlay.Scratch;

// The pad's icons: font glyphs and small filled or stroked paths, drawn through a D2D context
// and exported as pixels for the shell.
public static class PadIcons
{
    /// <summary>
    /// Backing field for Round: null until the first round stroke is drawn, then created once from
    /// the shared factory and reused afterwards.
    /// </summary>
    private static ID2D1StrokeStyle? _round;
    private static ID2D1StrokeStyle Round => _round ??= OverlayGraphics.Factory.CreateStrokeStyle(new()
    {
        StartCap = CapStyle.Round, EndCap = CapStyle.Round,
        LineJoin = LineJoin.Round, DashCap = CapStyle.Round
    });

    /// <summary>
    /// Returns a new path geometry whose figures come from build. The sink is closed before
    /// returning because a path geometry is not usable while its sink is open. Callers own the
    /// result and dispose it after drawing.
    /// </summary>
    private static ID2D1PathGeometry Path(System.Action<ID2D1GeometrySink> build, bool closed = true)
    {
        var geo = OverlayGraphics.Factory.CreatePathGeometry();
        using var sink = geo.Open();
        build(sink);
        sink.Close();
        return geo;
    }

    /// <summary>
    /// Adds one figure that starts at p[0] and runs a line through each later point in order, so p
    /// needs at least one element. Closed figures are marked filled and joined back to the start.
    /// Open ones are hollow, so FillGeometry paints nothing for them.
    /// </summary>
    private static void Poly(ID2D1GeometrySink s, bool closed, params Vector2[] p)
    {
        s.BeginFigure(p[0], closed ? FigureBegin.Filled : FigureBegin.Hollow);
        for (int i = 1; i < p.Length; i++) s.AddLine(p[i]);
        s.EndFigure(closed ? FigureEnd.Closed : FigureEnd.Open);
    }

    /// <summary>
    /// Wraps a sink builder as an icon that rebuilds its geometry on every draw, strokes it at the
    /// given width with round caps and joins, and then disposes it.
    /// </summary>
    private static PadIcon Outline(string name, float width, System.Action<ID2D1GeometrySink> build) =>
        new PadIcon.Drawn(name, (dc, b) =>
        {
            using var geo = Path(build);
            dc.DrawGeometry(geo, b, width, Round);
        });

    // The tool row: glyphs for the freehand tools, drawn outlines for the shapes, path art for
    // the image tools, and the laser for anything else.
    public static PadIcon Tool(ScratchTool t) => t switch
    {
        ScratchTool.Select => new PadIcon.Glyph('\uE8B0', 16),
        ScratchTool.Hand => Hand,                                           // pan — a raised palm
        ScratchTool.Pen => new PadIcon.Glyph('\uE70F', 16),                 // Pen
        ScratchTool.Marker => new PadIcon.Glyph('\uED64', 16),              // highlighter
        ScratchTool.Eraser => new PadIcon.Glyph('\uE75C', 16),              // eraser
        ScratchTool.Rectangle =>
            new PadIcon.Drawn("rect", (dc, b) => // rx 2.5 outline 16×12
                dc.DrawRoundedRectangle(
                    new RoundedRectangle(new(-8, -6, 16, 12), 2.5f, 2.5f), b, 1.5f)),
        ScratchTool.Ellipse =>
            new PadIcon.Drawn("circle", (dc, b) => // circle outline
                dc.DrawEllipse(new(Vector2.Zero, 7.5f, 7.5f), b, 1.5f)),
        ScratchTool.Diamond =>
            Outline("diamond", 1.5f, s => // a square turned 45°
                Poly(s, true, new(0, -8), new(8, 0), new(0, 8), new(-8, 0))),
        ScratchTool.Triangle =>
            Outline("triangle", 1.5f, s => // an upward triangle
                Poly(s, true, new(0, -7), new(8, 7), new(-8, 7))),
        ScratchTool.Star => new PadIcon.Glyph('\uE734', 16),                 // Star
        ScratchTool.Bubble => new PadIcon.Glyph('\uED0D', 16),               // speech bubble
        ScratchTool.Line =>
            new PadIcon.Drawn("line", (dc, b) => // (-6.5,6.5)→(6.5,-6.5)
                dc.DrawLine(new(-6.5f, 6.5f), new(6.5f, -6.5f), b, 1.6f, Round)),
        ScratchTool.Arrow =>
            Outline("arrow", 1.6f, s => // a diagonal stem and an open head
            {                                // (-6.5,6.5)→(6.5,-6.5) · (-1.5,-6.5)→(6.5,-6.5)→(6.5,1.5)
                // Two open figures share one geometry: the stem, then the head as a corner whose
                // vertex (6.5,-6.5) lies on the stem's end, so the round joins meet in one point.
                Poly(s, false, new(-6.5f, 6.5f), new(6.5f, -6.5f));
                Poly(s, false, new(-1.5f, -6.5f), new(6.5f, -6.5f), new(6.5f, 1.5f));
            }),
        ScratchTool.Text => new PadIcon.Letters("Aa",
            Draw.Format(14, FontWeight.SemiBold, "Segoe UI Variable Text", TextAlignment.Leading)),
        ScratchTool.Sticky => new PadIcon.Glyph('\uE70B', 16),
        ScratchTool.Step => Step,                                            // a circled 1
        ScratchTool.Highlight => Svg("highlight",
            "M10.5,2.75 L15.25,7.5 L9,13.75 L5.75,13.75 L4.25,12.25 L4.25,9 Z M7,6.25 L11.75,11 M2.75,15.75 L9.5,15.75"),
        ScratchTool.Spotlight => Svg("spotlight", // rounded frame + subject window
            "M4,3.5 H14 A1.5,1.5 0 0 1 15.5,5 V13 A1.5,1.5 0 0 1 14,14.5 H4 A1.5,1.5 0 0 1 2.5,13 V5 A1.5,1.5 0 0 1 4,3.5 Z",
            "M5.5,6.5 H12.5 V11.5 H5.5 Z"),
        ScratchTool.Pixelate => Svg("pixelate", // a mosaic block
            "M4,3.5 H14 A1.5,1.5 0 0 1 15.5,5 V13 A1.5,1.5 0 0 1 14,14.5 H4 A1.5,1.5 0 0 1 2.5,13 V5 A1.5,1.5 0 0 1 4,3.5 Z",
            "M2.5,5 A1.5,1.5 0 0 1 4,3.5 H6.75 V6.25 H2.5 Z M9,3.5 H11.25 V6.25 H9 Z M6.75,6.25 H9 V9 H6.75 Z M11.25,6.25 H15.5 V9 H11.25 Z M2.5,9 H6.75 V11.75 H2.5 Z M9,9 H11.25 V11.75 H9 Z M6.75,11.75 H9 V14.5 H6.75 Z M11.25,11.75 H15.5 V13 A1.5,1.5 0 0 1 14,14.5 H11.25 Z"),
        ScratchTool.Blur => Svg("blur", // a droplet, left half solid
            "M9,2.25 C9,2.25 3.75,8 3.75,11.25 A5.25,5.25 0 0 0 14.25,11.25 C14.25,8 9,2.25 9,2.25 Z",
            "M9,2.25 C9,2.25 3.75,8 3.75,11.25 A5.25,5.25 0 0 0 9,16.5 Z", up: 0.5f),
        ScratchTool.Measure => Svg("measure", // a ruler set square
            "M6.75,15.25 L6.75,13.25 M10.25,15.25 L10.25,13.25 M2.75,7.75 L4.75,7.75 M2.75,11.25 L4.75,11.25 M14.586,15.25 L3.75,15.25 C3.198,15.25 2.75,14.802 2.75,14.25 L2.75,3.41403 C2.75,2.52303 3.827,2.077 4.457,2.707 L15.293,13.5431 C15.923,14.173 15.477,15.25 14.586,15.25 Z"),
        _ => Laser,
    };

    // Path art in an 18pt box: the optional fill, then the stroke at 1.4pt, both in the brush's
    // colour and centred on the origin. `up` raises the art by that much. Geometries are built
    // on first use.
    private static PadIcon Svg(string name, string stroke, string? fill = null, float up = 0)
    {
        // Each call to Svg makes its own lazies. Icons returned by Tool therefore parse their
        // strings on the first draw of that icon instance, while the static Redact and CropPicture
        // parse only once.
        var strokeGeometry = new Lazy<ID2D1PathGeometry>(() => SvgPath.Geometry(stroke));
        var fillGeometry = fill == null ? null : new Lazy<ID2D1PathGeometry>(() => SvgPath.Geometry(fill));
        return new PadIcon.Drawn(name, (dc, brush) =>
        {
            var transform = dc.Transform;
            // Prepending the translation maps the 18pt box centre (9,9) to the origin in the
            // caller's space. With up = 0.5, as Blur uses, the centre lands at (0,-0.5), half a
            // point higher.
            dc.Transform = Matrix3x2.CreateTranslation(-9, -9 - up) * transform;
            // The fill goes first so the stroke is drawn over its edges.
            if (fillGeometry != null)
            {
                dc.FillGeometry(fillGeometry.Value, brush);
            }
            dc.DrawGeometry(strokeGeometry.Value, brush, 1.4f, Round);
            // Restoring the transform keeps later drawing on the same context in the caller's
            // space.
            dc.Transform = transform;
        });
    }

    // A 2pt diagonal stroke: solid, dashed (flat caps) or dotted (zero-length round dashes)
    public static PadIcon Dash(ScratchDash d) => new PadIcon.Drawn($"dash-{d}", (dc, b) =>
    {
        // Only the dashed style uses flat caps, so dash ends stay square; solid and dotted use
        // round caps.
        var cap = d == ScratchDash.Dashed ? CapStyle.Flat : CapStyle.Round;
        // A new stroke style is made for each draw and disposed when the callback returns. Custom
        // dash lengths are multiples of the stroke width. At width 2 the dashed pattern is 4 on
        // and 2.6 off. The dotted pattern has zero-length dashes whose round caps make dots 2
        // across, spaced 3.6 apart centre to centre.
        using var strokeStyle = d switch
        {
            ScratchDash.Solid => OverlayGraphics.Factory.CreateStrokeStyle(new()
            {
                StartCap = cap, EndCap = cap,
            }),
            ScratchDash.Dashed => OverlayGraphics.Factory.CreateStrokeStyle(new()
            {
                StartCap = cap, EndCap = cap, DashCap = cap, DashStyle = Vortice.Direct2D1.DashStyle.Custom,
            }, [2, 1.3f]),
            _ => OverlayGraphics.Factory.CreateStrokeStyle(new()
            {
                StartCap = cap, EndCap = cap, DashCap = CapStyle.Round, DashStyle = Vortice.Direct2D1.DashStyle.Custom,
            }, [0, 1.8f]),
        };
        // This is the same diagonal as the line and arrow tool icons.
        dc.DrawLine(new(-6.5f, 6.5f), new(6.5f, -6.5f), b, 2, strokeStyle);
    });

    // A 12pt rounded tile: outlined, with a translucent fill, or solid
    public static PadIcon Fill(ScratchFill f) => new PadIcon.Drawn($"fill-{f}", (dc, b) =>
    {
        // A 12×12 square centred on the origin, with a 3pt corner radius.
        var rect = new RoundedRectangle(new(-6, -6, 12, 12), 3, 3);
        // The caller's colour is kept so the tint can be undone.
        var c = b.Color;
        if (f == ScratchFill.Tint)
        {
            // Tint fills at 30% of the brush alpha and then puts the colour back, because the same
            // brush draws the outline next and belongs to the caller.
            b.Color = new Color4(c.R, c.G, c.B, c.A * 0.3f);
            dc.FillRoundedRectangle(rect, b);
            b.Color = c;
        }
        if (f == ScratchFill.Solid) dc.FillRoundedRectangle(rect, b);
        // Every choice gets the outline; for the outlined choice it is the only thing drawn.
        dc.DrawRoundedRectangle(rect, b, 1.5f);
    });

    // One corner, rounded with a 5.5pt radius or square
    public static PadIcon Corners(bool rounded) => new PadIcon.Drawn($"corners-{rounded}", (dc, b) =>
    {
        using var g = Path(s =>
        {
            // Starts at the bottom of the left edge, hollow because the corner is only stroked.
            s.BeginFigure(new(-5.5f, 6), FigureBegin.Hollow);
            if (rounded)
            {
                s.AddLine(new(-5.5f, 0));
                // A 5.5pt-radius arc from (-5.5,0) to (0,-5.5) is a quarter circle centred on the
                // origin, bending clockwise into the top edge.
                s.AddArc(new(new(0, -5.5f), new Vortice.Mathematics.Size(5.5f, 5.5f), 0, SweepDirection.Clockwise, ArcSize.Small));
            }
            else s.AddLine(new(-5.5f, -5.5f));
            // Both variants end the top edge at x 6, matching the y 6 where the left edge starts.
            s.AddLine(new(6, -5.5f));
            s.EndFigure(FigureEnd.Open);
        });
        dc.DrawGeometry(g, b, 1.6f, Round);
    });

    // A stem with the chosen head at its end; the start head is the same icon mirrored.
    public static PadIcon Head(ScratchHead h, bool start) =>
        new PadIcon.Drawn($"head-{h}-{start}", (dc, b) =>
        {
            var t = dc.Transform;
            if (start)
            {
                // Prepending a horizontal flip mirrors the whole icon about the vertical axis
                // through the origin, so the start head points left.
                dc.Transform = Matrix3x2.CreateScale(-1, 1) * t;
            }
            // The finally block restores the transform even if a draw call throws.
            try
            {
                // For Arrow the stem runs to 7, where the open chevron's tip meets it; for the
                // other heads it stops at 3. Bar example: the round-capped stem reaches 3.8 and
                // the bar's left edge is 5 − 0.9 = 4.1, leaving a 0.3 gap. Any other head value
                // draws only this stem.
                dc.DrawLine(new(-7, 0), new(h == ScratchHead.Arrow ? 7 : 3, 0), b, 1.6f, Round);
                switch (h)
                {
                    case ScratchHead.Arrow:
                        using (var g = Path(s => Poly(s, false, new(2, -4.5f), new(7, 0), new(2, 4.5f))))
                        {
                            dc.DrawGeometry(g, b, 1.6f, Round);
                        }
                        break;
                    case ScratchHead.Triangle:
                        // The filled triangle spans x 1.5 to 7.5, so it overlaps the stem's end at
                        // 3.
                        using (var g = Path(s => Poly(s, true, new(1.5f, -4.5f), new(7.5f, 0), new(1.5f, 4.5f))))
                        {
                            dc.FillGeometry(g, b);
                        }
                        break;
                    case ScratchHead.Dot:
                        // The dot spans x 2 to 9, so it covers the stem's end.
                        dc.FillEllipse(new(new(5.5f, 0), 3.5f, 3.5f), b);
                        break;
                    case ScratchHead.Bar:
                        dc.DrawLine(new(5, -5), new(5, 5), b, 1.8f, Round);
                        break;
                }
                // Arrow: nothing beyond the stem.
            }
            finally
            {
                dc.Transform = t;
            }
        });

    // "Aa" in the font itself
    public static PadIcon Font(ScratchFont f) =>
        new PadIcon.Letters("Aa", DWriteScratchFonts.Shared.TextFormat(f, 13, ScratchFontWeight.Semibold));

    // A bold "A" in the chosen look: plain, with a drop shadow, on a chip, or outlined
    public static PadIcon TextLook(ScratchTextLook look)
        => new PadIcon.Drawn($"textLook-{look}", (dc, b) =>
        {
            // Pill uses the smaller 11pt letter so it fits inside the 11pt-high chip; every other
            // look uses 13.5.
            var font = DWriteScratchFonts.Shared.Font(
                ScratchFont.Sans, look == ScratchTextLook.Pill ? 11 : 13.5,
                ScratchFontWeight.Bold);
            var layout = ScratchTextLayout.Make("A", font);
            // The outline of the laid-out "A" is shifted by half its layout size to centre it on
            // the origin, then moved 0.5 down.
            var path = ScratchGeometries.Cached(
                layout.Path.Applying(CGAffineTransform.MakeTranslation(
                    -layout.Size.Width / 2, -layout.Size.Height / 2 + 0.5)));
            // The colour is only read here: Shadow and Pill make their own brushes rather than
            // changing b.
            var color = b.Color;
            switch (look)
            {
                case ScratchTextLook.Shadow:
                    // a translucent copy offset down-right under the letter
                    using (var shadow = dc.CreateSolidColorBrush(new Color4(color.R, color.G, color.B, color.A * 0.35f)))
                    {
                        var t0 = dc.Transform;
                        // The shadow copy is drawn first, offset by (1.2,1.6) at 35% alpha. The
                        // transform is then restored and the letter filled on top at full
                        // strength.
                        dc.Transform = Matrix3x2.CreateTranslation(1.2f, 1.6f) * t0;
                        dc.FillGeometry(path, shadow);
                        dc.Transform = t0;
                        dc.FillGeometry(path, b);
                    }
                    break;
                case ScratchTextLook.Pill:
                    // dark letters on a light chip, light on a dark one
                    dc.FillRoundedRectangle(new(new(-8, -5.5f, 16, 11), 5.5f, 5.5f), b);
                    // Rec. 709 luma weights, applied to the raw colour components, choose the ink
                    // colour. Pure yellow (1,1,0) gives 0.9278 > 0.5, so the letters are black;
                    // pure blue gives 0.0722, so they are white. The ink keeps the brush alpha.
                    var inverse = 0.2126f * color.R + 0.7152f * color.G
                        + 0.0722f * color.B > 0.5f;
                    using (var ink = dc.CreateSolidColorBrush(inverse
                        ? new Color4(0, 0, 0, color.A) : new Color4(1, 1, 1, color.A)))
                    {
                        dc.FillGeometry(path, ink);
                    }
                    break;
                case ScratchTextLook.Outline:
                    // Stroked only, so the letter's interior stays clear.
                    dc.DrawGeometry(path, b, 1.2f, Round);
                    break;
                default:
                    dc.FillGeometry(path, b);
                    break;
            }
        });

    /// <summary>
    /// Two stroked lines, drawn over a filled rounded bar and a small star, all in the brush
    /// colour.
    /// </summary>
    public static readonly PadIcon Redact = Svg("redact",
        "M2.75,4.75 H9.75 M2.75,14.25 H12.75",
        "M3.75,8 H14.25 A1.5,1.5 0 0 1 14.25,11 H3.75 A1.5,1.5 0 0 1 3.75,8 Z M14.25,1.5 L14.9,3.35 L16.75,4 L14.9,4.65 L14.25,6.5 L13.6,4.65 L11.75,4 L13.6,3.35 Z");

    // A crop path, stroked
    public static readonly PadIcon CropPicture = Svg("crop",
        "M5,1.75 V13 H16.25 M1.75,5 H13 V16.25");

    // A circled step number — the gallery's step icon.
    private static readonly PadIcon Step = new PadIcon.Drawn("step", (dc, b) =>
    {
        // A ring of radius 7.5, with the numeral centred inside and nudged 0.25 down.
        dc.DrawEllipse(new(Vector2.Zero, 7.5f, 7.5f), b, 1.4f);
        var font = DWriteScratchFonts.Shared.Font(ScratchFont.Rounded, 10.5, ScratchFontWeight.Bold);
        var layout = ScratchTextLayout.Make("1", font);
        var path = ScratchGeometries.Cached(
            layout.Path.Applying(CGAffineTransform.MakeTranslation(
                -layout.Size.Width / 2, -layout.Size.Height / 2 + 0.25)));
        dc.FillGeometry(path, b);
    });

    // A raised hand: four fingers over an open palm, shifted to sit centred
    private static readonly PadIcon Hand = new PadIcon.Drawn("hand", (dc, b) =>
    {
        // Prepends a (1,-0.25) offset, shifting the art right and slightly up in the caller's
        // space.
        dc.Transform = Matrix3x2.CreateTranslation(1, -0.25f) * dc.Transform;
        using var g = Path(s =>
        {
            // Each finger is an open U: up the left side from y 2, a semicircle of radius 1.2
            // across its 2.4 width, then down the right side to y 1.
            static void Finger(ID2D1GeometrySink s, float x, float top) // fingers up
            {
                s.BeginFigure(new(x, 2), FigureBegin.Hollow);
                s.AddLine(new(x, top + 1.2f));
                s.AddArc(new(new(x + 2.4f, top + 1.2f), new Vortice.Mathematics.Size(1.2f, 1.2f), 0,
                    SweepDirection.Clockwise, ArcSize.Small));
                s.AddLine(new(x + 2.4f, 1));
                s.EndFigure(FigureEnd.Open);
            }
            // The fingers are 2.4 wide and 2.4 apart, so neighbouring sides coincide. The middle
            // two reach highest, at -7.5.
            Finger(s, -4.6f, -5.5f);
            Finger(s, -2.2f, -7.5f);
            Finger(s, 0.2f, -7.5f);
            Finger(s, 2.6f, -6);

            // The palm and thumb
            s.BeginFigure(new(5, -1), FigureBegin.Hollow);
            s.AddLine(new(5, 2.5f));
            // An arc of radius 5.5 rounds the palm's lower right, from (5,2.5) to (0,8).
            s.AddArc(new(new(0, 8), new Vortice.Mathematics.Size(5.5f, 5.5f), 0, SweepDirection.Clockwise, ArcSize.Small));
            s.AddLine(new(-1.5f, 8));
            // The thumb runs diagonally up and left, then a small arc turns it back toward the
            // first finger's base at x -4.6.
            s.AddLine(new(-6.5f, 2.5f));
            s.AddArc(new(new(-5, 0.6f), new Vortice.Mathematics.Size(1.1f, 1.1f), 0, SweepDirection.Clockwise, ArcSize.Small));
            s.AddLine(new(-4.6f, 1.5f));
            s.EndFigure(FigureEnd.Open);
        });
        dc.DrawGeometry(g, b, 1.4f, Round);
    });

    private static readonly PadIcon Laser = new PadIcon.Drawn("laser", (dc, b) =>
    {
        // A pointer with five rays around its tip, shifted to sit centred
        dc.Transform = Matrix3x2.CreateTranslation(1.5f, 0) * dc.Transform;
        // A closed seven-point polygon with its tip at (-2,-2). The five rays drawn next each
        // start just clear of that tip and point away from it.
        using var g = Path(s => Poly(s, true, new(-2, -2), new(-2, 8), new(0.6f, 5.4f),
            new(2.6f, 9), new(4.2f, 8.2f), new(2.3f, 4.6f), new(5.8f, 4.4f)));
        dc.DrawGeometry(g, b, 1.3f, Round);
        dc.DrawLine(new(-4.5f, -4.5f), new(-6.5f, -6.5f), b, 1.4f, Round);
        dc.DrawLine(new(-2, -5.5f), new(-2, -8.5f), b, 1.4f, Round);
        dc.DrawLine(new(-5.5f, -2), new(-8.5f, -2), b, 1.4f, Round);
        dc.DrawLine(new(1.5f, -4.5f), new(3.5f, -6.5f), b, 1.4f, Round);
        dc.DrawLine(new(-4.5f, 1.5f), new(-6.5f, 3.5f), b, 1.4f, Round);
    });

    public static readonly PadIcon Undo = new PadIcon.Glyph('\uE7A7', 14);
    public static readonly PadIcon Redo = new PadIcon.Glyph('\uE7A6', 14);
    public static readonly PadIcon Ellipsis = new PadIcon.Glyph('\uE712', 12);
    public static readonly PadIcon Close = new PadIcon.Glyph('\uE711', 11);
    public static readonly PadIcon Crop = new PadIcon.Glyph('\uE7A8', 13);
    public static readonly PadIcon Opacity = new PadIcon.Glyph('\uE7A1', 13);
    public static readonly PadIcon AlignLeft = new PadIcon.Glyph('\uE8E4', 13);
    public static readonly PadIcon AlignCenter = new PadIcon.Glyph('\uE8E3', 13);
    public static readonly PadIcon AlignRight = new PadIcon.Glyph('\uE8E2', 13);

    // A circle with a centre dot and four ticks.
    public static readonly PadIcon Scope = new PadIcon.Drawn("scope", (dc, b) =>
    {
        // A ring of radius 6. Each tick runs from radius 4 to 8.5, crossing the ring and reaching
        // 2.5 past it.
        dc.DrawEllipse(new(System.Numerics.Vector2.Zero, 6, 6), b, 1.4f);
        dc.FillEllipse(new(System.Numerics.Vector2.Zero, 1.6f, 1.6f), b);
        dc.DrawLine(new(0, -8.5f), new(0, -4f), b, 1.4f, Round);
        dc.DrawLine(new(0, 4f), new(0, 8.5f), b, 1.4f, Round);
        dc.DrawLine(new(-8.5f, 0), new(-4, 0), b, 1.4f, Round);
        dc.DrawLine(new(4, 0), new(8.5f, 0), b, 1.4f, Round);
    });

    // A translucent back square under an outlined front one.
    public static readonly PadIcon Shadow = new PadIcon.Drawn("shadow", (dc, b) =>
    {
        var c = b.Color;
        // The back square is filled at 40% alpha, and the brush colour is restored before the
        // front outline is drawn.
        b.Color = new Color4(c.R, c.G, c.B, c.A * 0.4f);
        dc.FillRoundedRectangle(new RoundedRectangle(new RectangleF(-4, -4, 11, 11), 2, 2), b);
        b.Color = c;
        // The front square is the back one moved 2.5 up and 2.5 left, from (-4,-4) to (-6.5,-6.5);
        // both are 11 wide.
        dc.DrawRoundedRectangle(new RoundedRectangle(new RectangleF(-6.5f, -6.5f, 11, 11), 2, 2), b, 1.4f);
    });

    // A filled dot at one of four stroke sizes
    public static PadIcon Size(int i)
    {
        // Dot diameters in points. i is clamped to 0..3, so -1 draws the 4pt dot and 7 the 12pt
        // one, while the icon name keeps the unclamped i.
        float[] steps = [4, 6.5f, 9, 12];
        var d = steps[Math.Clamp(i, 0, 3)];
        return new PadIcon.Drawn($"size-{i}", (dc, b) => dc.FillEllipse(new(Vector2.Zero, d / 2, d / 2), b));
    }

    // Renders an icon into a square premultiplied BGRA buffer of side × scale pixels, zoomed
    // about its centre; null when drawing fails.
    public static unsafe (byte[] Data, int Side)? Pixels(PadIcon icon, double side, double scale, double zoom, Color4 colour)
    {
        try
        {
            // The pixel side is side × scale rounded up, with a minimum of 1. For example, side 18
            // at scale 1.25 gives ceil(22.5) = 23.
            var px = Math.Max(1, (int)Math.Ceiling(side * scale));
            // Setting the DPI to 96 × scale makes the context draw in device-independent units, so
            // icon coordinates keep their size at every scale.
            var dpi = (float)(96 * scale);
            var format = new Vortice.DCommon.PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied);
            using var dc = OverlayGraphics.D2DDevice.CreateDeviceContext(DeviceContextOptions.None);
            using var target = dc.CreateBitmap(new SizeI(px, px), IntPtr.Zero, 0,
                new BitmapProperties1(format, dpi, dpi, BitmapOptions.Target));
            dc.Target = target;
            dc.SetDpi(dpi, dpi);
            dc.BeginDraw();
            dc.Clear(new Color4(0, 0, 0, 0));
            // The centre is half the pixel side in points, so after rounding up it can sit
            // slightly past side/2. For example, 23 / 1.25 / 2 = 9.2 rather than 9.
            var centre = new Vector2((float)(px / scale / 2), (float)(px / scale / 2));
            // Zoom scales about that centre, which itself stays fixed.
            dc.Transform = Matrix3x2.CreateScale((float)zoom, (float)zoom, centre);
            icon.Draw(dc, new CGPoint(centre.X, centre.Y), colour);
            // CheckError throws if drawing failed, and the catch block turns that into a null
            // result.
            dc.EndDraw().CheckError();
            dc.Target = null;

            // A render-target bitmap cannot be mapped. Its contents are therefore copied into a
            // CPU-readable bitmap, which in turn cannot be drawn to.
            using var readback = dc.CreateBitmap(new SizeI(px, px), IntPtr.Zero, 0,
                new BitmapProperties1(format, dpi, dpi, BitmapOptions.CannotDraw | BitmapOptions.CpuRead));
            readback.CopyFromBitmap(target).CheckError();
            var mapped = readback.Map(MapOptions.Read);
            var data = new byte[px * px * 4];
            try
            {
                // Rows are copied one at a time because the mapped pitch can be wider than px × 4.
                // The row offset is computed in long so that row × pitch cannot overflow int.
                var rowBytes = px * 4;
                for (int row = 0; row < px; row++)
                {
                    var source = new ReadOnlySpan<byte>((void*)(mapped.Bits + (nint)(row * (long)mapped.Pitch)), rowBytes);
                    source.CopyTo(data.AsSpan(row * rowBytes, rowBytes));
                }
            }
            finally
            {
                // Unmap runs even if a row copy throws.
                readback.Unmap();
            }
            return (data, px);
        }
        catch (Exception e)
        {
            // Any failure, whether from device calls or CheckError, is logged under "pad" and
            // gives a null result.
            Clap.Platform.Log.Warn("pad", "icon pixels: " + e.Message);
            return null;
        }
    }
}
