using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Vortice;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using Clap.Core;
using Clap.Media;
using Clap.Overlay;
using D2DColor = Vortice.Mathematics.Color4;
using Matrix3x2 = System.Numerics.Matrix3x2;
namespace Clap.Overlay.Scratch;

/// <summary>The scratch canvas over Direct2D: the background and grid, the drawing's items, then
/// the editing overlays (selections, outlines, handles, marquee, copy target, lasso, eraser
/// stroke, guides, the laser, crop shade and handles, flashes).</summary>
public static class ScratchCanvasRenderer
{
    /// <summary>Whether items draw from their cached picture realisations; off while the zoom
    /// glides.</summary>
    public static bool UseRealizations { get; set; } = true;

    /// <summary>Whether <see cref="Draw"/> lays its dot grid.</summary>
    public static bool DrawsGrid { get; set; } = true;

    /// <summary>One frame: on an opaque canvas the background and the grid, then the items and
    /// the editing overlay.</summary>
    public static void Draw(ID2D1DeviceContext dc, ScratchCanvas canvas, double scale, double now, bool grid = true) {
        var size = canvas.Size;
        if (canvas.Board.CanvasIsOpaque) {
            using (var background = ((ID2D1RenderTarget)dc).CreateSolidColorBrush(C(canvas.Background)))
                ((ID2D1RenderTarget)dc).FillRectangle(new Rect(0, 0, (float)size.Width, (float)size.Height), background);
            if (grid && DrawsGrid) DrawGrid(dc, canvas, scale);
        }
        DrawItems(dc, canvas, now);
        DrawOverlay(dc, canvas, now);
    }

    private static D2DColor C(ScratchColor c, double alpha = 1) =>
        new((float)c.R, (float)c.G, (float)c.B, (float)(c.A * alpha));

    /// <summary>The world-to-view transform: the canvas zoom about its origin.</summary>
    public static Matrix3x2 WorldToView(ScratchCanvas c) =>
        new((float)c.Zoom, 0, 0, (float)c.Zoom, (float)(-c.Origin.X * c.Zoom), (float)(-c.Origin.Y * c.Zoom));

    /// <summary>The grid as a tiled bitmap brush: the dot spacing doubles or halves to stay within
    /// a band on screen, the finer dots fading in as the spacing grows. The cell is a cached
    /// bitmap keyed by every input that changes it, and the brush's transform carries the pan
    /// and the tile scale.</summary>
    public static void DrawGrid(ID2D1DeviceContext dc, ScratchCanvas canvas, double scale) {
        var zoom = canvas.Zoom;
        var origin = canvas.Origin;
        var onScreen = 24.0;
        while (onScreen * zoom < 12) onScreen *= 2;
        while (onScreen * zoom >= 24 && onScreen > 24) onScreen /= 2;
        var spacing = onScreen * zoom;
        var tile = onScreen * 2 * zoom;
        // The fine dots fade in over the first 8 px of the band. At a 12 px step fade is 0, and
        // from 20 px up it is 1. For example, a 16 px step gives fade 0.5.
        var denseness = spacing - 12;
        var fade = CGMath.Clamp(denseness / 8, 0, 1);
        var band = onScreen * 2;
        // The first tile corner at or before the view's left edge, in view pixels. Snapping the
        // origin down to a multiple of the two-step band keeps the tile pattern fixed to the world
        // while panning. For example, origin.X 70 with band 48 gives (48 - 70) * zoom.
        var firstX = (Math.Floor(origin.X / band) * band - origin.X) * zoom;
        var firstY = (Math.Floor(origin.Y / band) * band - origin.Y) * zoom;
        var colour = ScratchPalette.Grid(canvas.Dark);
        // The tile is drawn at whole device pixels, never under 2. `ratio` then stretches the
        // brush so one tile covers exactly `tile` view units, and `spacing / ratio` is the dot
        // step inside that pixel-snapped bitmap.
        var diameter = Math.Max(2, (int)Math.Ceiling(tile * scale));
        var pass = diameter / scale;
        var ratio = tile / pass;
        // The fade is quantised to 1/64 steps in the key, so a slow zoom rebuilds the cell only
        // when the fade visibly changes. The other fields cover everything else that alters the
        // bitmap.
        var key = (diameter, (int)Math.Round(fade * 64), colour.Hex, colour.A, scale);
        if (_cell == null || !_cellKey.Equals(key)) {
            _cell?.Dispose();
            _cell = MakeCell(diameter, scale, spacing / ratio, fade, colour);
            _cellKey = key;
        }
        // The cell puts its first dot half a step in from its corner. Shifting the brush back by
        // half a step puts that dot on the band-aligned world position.
        var correction = spacing / 2;
        using var brush = dc.CreateBitmapBrush(_cell, new BitmapBrushProperties1
        {
            ExtendModeX = ExtendMode.Wrap, ExtendModeY = ExtendMode.Wrap,
            InterpolationMode = InterpolationMode.Linear
        });
        brush.Transform = Matrix3x2.CreateScale((float)ratio) * Matrix3x2.CreateTranslation(
            (float)(firstX - correction), (float)(firstY - correction));
        // The grid starts 4 px above the top inset, clamped at 0, and leaves the area above it
        // bare.
        var bandTop = (float)Math.Max(0, canvas.TopInset - 4);
        dc.FillRectangle(new Rect(0, bandTop, (float)canvas.Size.Width,
            (float)canvas.Size.Height - bandTop), brush);
    }

    /// <summary>The grid's cell, cached with the inputs it was drawn from.</summary>
    private static ID2D1Bitmap1? _cell;
    private static (int, int, string, double, double)? _cellKey;
    private static string? _dimKey;
    private static ID2D1Geometry? _dim;

    /// <summary>Draws the grid's cell once: a dot at its corner and, while fading in, the finer
    /// dots beside it.</summary>
    private static ID2D1Bitmap1 MakeCell(int n, double scale, double fine, double fade,
        ScratchColor colour) {
        // The cell is rendered on a shared resource context by temporarily swapping its target.
        // The previous target is put back afterwards, and this method then releases its own
        // reference to it.
        var dc = Clap.Overlay.Drawer.PadBitmaps.Resources;
        var dpi = (float)(96 * scale);
        var target = dc.CreateBitmap(new SizeI(n, n), IntPtr.Zero, 0, new BitmapProperties1(
            new Vortice.DCommon.PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied),
            dpi, dpi, BitmapOptions.Target));
        var old = dc.Target;
        dc.Target = target;
        ((ID2D1RenderTarget)dc).Dpi = new Size(dpi, dpi);
        ((ID2D1RenderTarget)dc).BeginDraw();
        ((ID2D1RenderTarget)dc).Clear(new D2DColor(0, 0, 0, 0));
        using (var fill = ((ID2D1RenderTarget)dc).CreateSolidColorBrush(C(colour))) {
            var c = fine / 2;
            static Ellipse E(double x, double y) => new(new Vector2((float)x, (float)y), 0.8f, 0.8f);
            ((ID2D1RenderTarget)dc).FillEllipse(E(c, c), fill);
            // Below a fade of 0.01 the fine dots would be invisible, so only the corner dot is
            // drawn. Each fade level still gets its own cached cell through the key.
            if (fade > 0.01) {
                fill.Opacity = (float)fade;
                ((ID2D1RenderTarget)dc).FillEllipse(E(c + fine, c), fill);
                ((ID2D1RenderTarget)dc).FillEllipse(E(c, c + fine), fill);
                ((ID2D1RenderTarget)dc).FillEllipse(E(c + fine, c + fine), fill);
            }
        }
        ((ID2D1RenderTarget)dc).EndDraw();
        dc.Target = old;
        old?.Dispose();
        return target;
    }

    /// <summary>Every item in z-order, each faded by its arrival, shifted by its offset and drawn
    /// through an opacity layer when not fully shown; the item being text-edited draws from its
    /// working copy. The dim draws just before the last dim item, and a board clip path masks the
    /// whole pass.</summary>
    public static void DrawItems(ID2D1DeviceContext dc, ScratchCanvas canvas, double now) {
        var saved = dc.Transform;
        var worldToTarget = WorldToView(canvas);
        // Items draw with the world-to-view transform composed onto whatever transform the caller
        // already set. The same composition is used for the clip layer, and the caller's transform
        // is restored at the end.
        var c = new D2DScratchCanvas(dc, worldToTarget * saved, (float)canvas.Zoom) {
            UseRealizations = UseRealizations && !canvas.IsZoomGliding
        };
        var clipping = canvas.Board.ClipPath is { IsEmpty: false };
        if (clipping) {
            dc.Transform = worldToTarget * saved;
            // The clip layer's content bounds span the whole float range so the geometric mask
            // alone decides what shows. The same transform must be current at Push and at Pop.
            dc.PushLayer(new LayerParameters1 {
                ContentBounds = new RawRectF(float.MinValue, float.MinValue, float.MaxValue, float.MaxValue),
                GeometricMask = ScratchGeometries.Cached(canvas.Board.ClipPath!, false),
                MaskAntialiasMode = AntialiasMode.PerPrimitive,
                MaskTransform = Matrix3x2.Identity,
                Opacity = 1
            }, null);
        }
        var text = canvas.Board.Text.EditingId;
        var items = canvas.InOrder;
        // Only the last spotlight in z-order triggers the dim. It is drawn before that item, and
        // even when that item is culled or faded out, so later items sit above the shade. With no
        // spotlight, dimmer stays -1 and no dim is drawn.
        var dimmer = -1;
        for (var j = items.Count - 1; j >= 0; j--) {
            if (items[j].Item.Kind == ScratchKind.Spotlight) { dimmer = j; break; }
        }
        for (var i = 0; i < items.Count; i++) {
            if (i == dimmer) DrawDim(dc, canvas, worldToTarget * saved);
            var visual = items[i];
            if (visual.Culled) continue;
            var shown = visual.Faint * visual.Arrival.Value(now);
            // Items at or below 0.002 visibility are skipped outright. Items at 0.998 or above
            // draw without a transparency layer, which saves an offscreen pass for fully shown
            // items.
            if (shown <= 0.002) continue;
            c.SaveState();
            var drawing = visual.Drawing;
            // The item under text edit draws from its working copy and ignores its shift offset.
            // Every other item is translated by its shift.
            if (visual.Id == text && canvas.Board.Text.Untexted is { } working)
                drawing = new ScratchDrawing(working, canvas.Dark, canvas.Editor.Fonts, canvas.Background,
                    canvas.ExactInk);
            else if (visual.Shift != CGPoint.Zero)
                c.Concatenate(CGAffineTransform.MakeTranslation(visual.Shift.X, visual.Shift.Y));
            var opaque = shown >= 0.998;
            if (!opaque) c.BeginTransparencyLayer(shown);
            c.DrawDrawing(drawing, () => visual.Picture, visual.Item.Kind.IsRedaction);
            if (!opaque) c.EndTransparencyLayer();
            c.RestoreState();
        }
        if (clipping) {
            dc.Transform = worldToTarget * saved;
            dc.PopLayer();
        }
        dc.Transform = saved;
    }

    /// <summary>The dim: a translucent black over the dim area with its holes cut out, through
    /// the board's dim mask bitmap when there is one.</summary>
    public static void DrawDim(ID2D1DeviceContext dc, ScratchCanvas canvas, Matrix3x2 worldToTarget) {
        // Nothing is drawn unless there is a dim area and the hole list is non-null. An empty hole
        // list still shades the full area.
        if (canvas.Board.DimArea is not { } area) return;
        if (ScratchPicture.DimHoles(canvas.Editor.Items) is not { } holes) return;
        var mask = DimGeometry(area, holes);
        var previous = ((ID2D1RenderTarget)dc).Transform;
        ((ID2D1RenderTarget)dc).Transform = worldToTarget;
        using var colour = ((ID2D1RenderTarget)dc).CreateSolidColorBrush(new Color4(0f, 0f, 0f, 0.55f));
        // When a mask bitmap and its area both exist, the bitmap is stretched from its pixel size
        // onto that world rectangle and used as an opacity brush. The shade then follows the
        // bitmap's alpha.
        if (canvas.Board.DimMask is { } bitmap && canvas.Board.DimMaskArea is { } bitmapArea) {
            using var picture = dc.CreateBitmapBrush(bitmap, new BitmapBrushProperties1 { InterpolationMode = InterpolationMode.Linear });
            var size = bitmap.Size;
            picture.Transform = Matrix3x2.CreateScale((float)(bitmapArea.Width / size.Width), (float)(bitmapArea.Height / size.Height))
                * Matrix3x2.CreateTranslation((float)bitmapArea.MinX, (float)bitmapArea.MinY);
            ((ID2D1RenderTarget)dc).FillGeometry(mask, colour, picture);
        }
        else ((ID2D1RenderTarget)dc).FillGeometry(mask, colour);
        ((ID2D1RenderTarget)dc).Transform = previous;
    }

    // The dim's region: the area with every rounded hole cut out, cached against the area and
    // the holes.
    private static ID2D1Geometry DimGeometry(CGRect area, IReadOnlyList<(CGRect, double)> holes) {
        // The cache key is the area followed by every hole as text. Any change in position, size
        // or radius rebuilds the geometry, and the same list reuses the previous one.
        var key = string.Join(";", holes.Select(h =>
            $"{h.Item1.MinX},{h.Item1.MinY},{h.Item1.Width},{h.Item1.Height},{h.Item2}")
        .Prepend($"{area.MinX},{area.MinY},{area.Width},{area.Height}"));
        if (_dim != null && _dimKey == key) return _dim;
        var factory = OverlayGraphics.Factory;
        ID2D1Geometry geometry = factory.CreateRectangleGeometry(new RawRectF(
            (float)area.MinX, (float)area.MinY, (float)area.MaxX, (float)area.MaxY));
        foreach (var (rect, radius) in holes) {
            using var hole = factory.CreateRoundedRectangleGeometry(
                new RoundedRectangle(new System.Drawing.RectangleF((float)rect.MinX, (float)rect.MinY, (float)rect.Width, (float)rect.Height), (float)radius, (float)radius));
            var next = factory.CreatePathGeometry();
            using (var sink = next.Open()) {
                // Each hole is subtracted from the running geometry into a fresh path, and the
                // previous geometry is then disposed. The cached result is owned here and freed
                // only when it is replaced.
                geometry.CombineWithGeometry(hole, CombineMode.Exclude, Matrix3x2.Identity, 0.02f, sink);
                sink.Close();
            }
            geometry.Dispose();
            geometry = next;
        }
        _dim?.Dispose();
        _dim = geometry;
        _dimKey = key;
        return geometry;
    }

    // This module's strokes and fills.
    private static ID2D1PathGeometry Geo(ScratchPath p, bool evenOdd = false) => ScratchGeometries.Create(p, evenOdd);
    private static void Stroke(ID2D1DeviceContext dc, ScratchPath p, Color4 colour, float width,
        ID2D1StrokeStyle? style = null) {
        if (p.IsEmpty) return;
        using (var geometry = Geo(p)) {
            using var brush = ((ID2D1RenderTarget)dc).CreateSolidColorBrush(colour);
            ((ID2D1RenderTarget)dc).DrawGeometry(geometry, brush, width, style);
        }
    }
    private static void Fill(ID2D1DeviceContext dc, ScratchPath p, Color4 colour, bool evenOdd = false) {
        if (p.IsEmpty) return;
        using (var geometry = Geo(p, evenOdd)) {
            using var brush = ((ID2D1RenderTarget)dc).CreateSolidColorBrush(colour);
            ((ID2D1RenderTarget)dc).FillGeometry(geometry, brush);
        }
    }
    private static ID2D1StrokeStyle? _round, _dashed;
    /// <summary>
    /// Both stroke styles are created once, on first use, from the shared factory and kept for the
    /// life of the process.
    /// </summary>
    private static ID2D1StrokeStyle Round => _round ??= OverlayGraphics.Factory.CreateStrokeStyle(
        new StrokeStyleProperties { StartCap = CapStyle.Round, EndCap = CapStyle.Round, LineJoin = LineJoin.Round });
    private static ID2D1StrokeStyle Dashed => _dashed ??= OverlayGraphics.Factory.CreateStrokeStyle(
        new StrokeStyleProperties { DashStyle = DashStyle.Custom, LineJoin = LineJoin.Miter, MiterLimit = 10 },
        [4, 3]);

    /// <summary>The editing overlay, drawn in view space: the drop target, the hover and bind
    /// outlines, the selections' boxes and handles, the marquee, the lasso (dashed), the copy
    /// target, the guides, the eraser's swept path, the laser, the crop and the flashes. The
    /// hover outline and the selection hide while drawing or editing text.</summary>
    private static void DrawOverlay(ID2D1DeviceContext dc, ScratchCanvas c, double now) {
        var accent = c.Accent;
        // The hover outline, the selection box and the handles are hidden while a stroke is being
        // drawn or a text item is being edited.
        var showsCopyTarget = !c.IsDrawing && c.Board.Text.EditingId == null;
        if (c.DropTarget is { } dropId && c.Editor.Item(dropId) is { } drop) {
            var fade = c.DropFade.Value(now);
            var region = c.InsidePath(drop);
            Fill(dc, region, PadColors.WithAlpha(accent, 0.07 * fade));
            using var outline = Geo(region);
            using var stroke = ((ID2D1RenderTarget)dc).CreateSolidColorBrush(PadColors.WithAlpha(accent, fade));
            ((ID2D1RenderTarget)dc).DrawGeometry(outline, stroke, 2, Round);
        }
        var hover = new ScratchPath();
        if (c.Hovered is { } hoverId && !c.Editor.Selection.Contains(hoverId) &&
            c.Editor.Item(hoverId) is { } hovered && showsCopyTarget)
            hover.AddPath(c.OutlinePath(hovered));
        if (c.BindTarget is { } bindId && c.Editor.Item(bindId) is { } bindee)
            hover.AddPath(c.OutlinePath(bindee));
        Stroke(dc, hover, accent, 1.5f);
        var selected = c.Editor.Selected;
        if (selected.Count > 0 && showsCopyTarget) {
            var box = new ScratchPath();
            if (selected.Count == 1) {
                var single = selected[0];
                if (single.Kind.IsTwoPoint) {
                    // A single two-point item gets a selection outline only when it is locked.
                    // Otherwise its end handles alone mark it.
                    if (single.Locked) box.AddPath(c.OutlinePath(single));
                } else if (single.Kind.HasBox) {
                    box.AddLines(single.SelectionCorners.Select(c.ToView).ToArray());
                    box.CloseSubpath();
                } else {
                    var rect = c.ToView(single.BoundsAt(c.MarkScale));
                    // The single-box bounds are snapped to whole pixels and inset by half a pixel,
                    // so the 1 px stroke lands crisp on pixel centres.
                    box.AddRect(rect.Integral.InsetBy(0.5, 0.5));
                }
            } else {
                foreach (var s in selected) box.AddPath(c.OutlinePath(s));
                if (c.SelectionBox is { } union) {
                    var rect = c.ToView(union);
                    box.AddRect(rect.InsetBy(-0.5, -0.5));
                }
            }
            Stroke(dc, box, accent, 1);
            // If any selected item is locked, no handles are drawn for the whole selection.
            if (!selected.Any(i => i.Locked)) {
                var knobs = new ScratchPath();
                foreach (var (handle, point) in c.HandlePoints()) {
                    if (handle is ScratchHandle.LineStart or ScratchHandle.LineEnd)
                        knobs.AddEllipse(new CGRect(point.X - 6, point.Y - 6, 12, 12));
                    else if (handle is ScratchHandle.Bend)
                        knobs.AddEllipse(new CGRect(point.X - 4, point.Y - 4, 8, 8));
                    else
                        knobs.AddRoundedRect(new CGRect(point.X - 4, point.Y - 4, 8, 8), 1.5, 1.5);
                }
                Fill(dc, knobs, new Color4(1f, 1f, 1f, 1f));
                Stroke(dc, knobs, accent, 1.25f);
            }
        }
        var marks = new ScratchPath();
        if (c.Marquee is { } marquee) {
            var rect = c.ToView(marquee);
            marks.AddRect(rect.InsetBy(0.5, 0.5));
        }
        // A lasso needs at least two points before it shows. It is also the only mark drawn
        // dashed.
        var open = c.Lasso.Count > 1;
        if (open) {
            marks.AddLines(c.Lasso.Select(c.ToView).ToArray());
            marks.CloseSubpath();
        }
        if (c.CopyArea?.Item2 is { } copied) {
            var rect = c.ToView(copied);
            marks.AddRect(rect.InsetBy(0.5, 0.5));
        }
        if (!marks.IsEmpty) {
            Fill(dc, marks, PadColors.WithAlpha(accent, 0.08));
            using var geometry = Geo(marks);
            using var line = ((ID2D1RenderTarget)dc).CreateSolidColorBrush(PadColors.WithAlpha(accent, 0.85));
            ((ID2D1RenderTarget)dc).DrawGeometry(geometry, line, 1, open ? Dashed : null);
        }
        // Alignment guides: a pixel-aligned line with a cross at each end.
        if (c.Guides.Count > 0) {
            var lines = new ScratchPath();
            foreach (var guide in c.Guides) {
                var a = c.ToView(guide.From);
                var b = c.ToView(guide.To);
                // The guide line's ends are rounded to whole pixels plus 0.5 so the 1 px line
                // stays sharp. The end crosses use the unrounded points.
                lines.MoveTo(new CGPoint(CGMath.Rounded(a.X) + 0.5, CGMath.Rounded(a.Y) + 0.5));
                lines.AddLine(new CGPoint(CGMath.Rounded(b.X) + 0.5, CGMath.Rounded(b.Y) + 0.5));
                foreach (var mark in new[] { a, b }) {
                    lines.MoveTo(new CGPoint(mark.X - 3, mark.Y - 3));
                    lines.AddLine(new CGPoint(mark.X + 3, mark.Y + 3));
                    lines.MoveTo(new CGPoint(mark.X - 3, mark.Y + 3));
                    lines.AddLine(new CGPoint(mark.X + 3, mark.Y - 3));
                }
            }
            Stroke(dc, lines, ScratchCanvas.GuideColor, 1);
        }
        // The eraser's recent swept path as a faint wide stroke; a single point is a dot.
        if (c.EraserPath.Count > 0) {
            // Only the last 24 eraser points are drawn. A lone point becomes a tiny ellipse, so
            // the round-capped 14 px stroke still shows a dot.
            var points = c.EraserPath.Skip(Math.Max(0, c.EraserPath.Count - 24)).Select(c.ToView).ToArray();
            ScratchPath stroke = new();
            if (points.Length == 1) stroke.AddEllipse(new CGRect(points[0].X - 0.01, points[0].Y - 0.01, 0.02, 0.02));
            else stroke.AddLines(points);
            using var geometry = Geo(stroke);
            using var line = ((ID2D1RenderTarget)dc).CreateSolidColorBrush(c.Dark
                ? new Color4(1f, 1f, 1f, 0.1f) : new Color4(0f, 0f, 0f, 0.08f));
            ((ID2D1RenderTarget)dc).DrawGeometry(geometry, line, 14, Round);
        }
        DrawLaser(dc, c, now);
        DrawCrop(dc, c);
        // Flashes: an accent rounded rect, held for a quarter second, then fading out; spent
        // ones are pruned.
        c.Flashes.RemoveAll(f => now - f.Item2 > 0.7);
        foreach (var (rect, at) in c.Flashes) {
            var age = now - at;
            var fade = age < 0.25 ? 1 : 1 - TimingCurve.EaseIn.Evaluate((age - 0.25) / 0.45);
            var path = ScratchPath.RoundedRect(c.ToView(rect).InsetBy(0.5, 0.5), 8, 8);
            Fill(dc, path, PadColors.WithAlpha(accent, 0.07 * fade));
            Stroke(dc, path, PadColors.WithAlpha(accent, 0.9 * fade), 1.5f);
        }
    }

    /// <summary>The laser trail: line segments each faded by their older end over 0.7 s, and
    /// while the laser gesture runs a glowing dot at its head.</summary>
    private static void DrawLaser(ID2D1DeviceContext dc, ScratchCanvas c, double now) {
        if (c.Laser.Count == 0) return;
        var points = c.Laser.Select(l => (point: c.ToView(l.Item1), age: now - l.Item2)).ToList();
        using var red = ((ID2D1RenderTarget)dc).CreateSolidColorBrush(new Color4(1f, 0.18f, 0.2f, 1f));
        for (var j = 0; j + 1 < points.Count; j++) {
            // Each segment fades by its older end and is gone at 0.7 s. Its width narrows from 6
            // to 2 as it fades.
            var fade = (float)Math.Max(0, 1 - Math.Max(points[j].age, points[j + 1].age) / 0.7);
            // The small glow is drawn under the newest segment's end, before that segment itself,
            // so the line sits on top of it.
            if (j == points.Count - 2) Glow(dc, points[j + 1].point, 6, 0.9f);
            red.Color = new Color4(1f, 0.18f, 0.2f, fade);
            ((ID2D1RenderTarget)dc).DrawLine(V(points[j].point), V(points[j + 1].point), red,
                2 + 4 * fade, Round);
        }
        if (c.Gesture is CanvasGesture.Laser) {
            // Count is at least 1 here because of the early return, so the head index is valid.
            var head = points[^1].point;
            Glow(dc, head, 8, 1f);
            red.Color = new Color4(1f, 0.25f, 0.25f, 1f);
            ((ID2D1RenderTarget)dc).FillEllipse(new Ellipse(V(head), 4, 4), red);
        }
    }

    /// <summary>A red radial glow at <paramref name="p"/>.</summary>
    private static void Glow(ID2D1DeviceContext dc, CGPoint p, double r, float opacity) {
        using var stops = ((ID2D1RenderTarget)dc).CreateGradientStopCollection([
            new GradientStop { Position = 0, Color = new Color4(1f, 0.23f, 0.19f, 0.55f * opacity) },
            new GradientStop { Position = 1, Color = new Color4(1f, 0.23f, 0.19f, 0f) }
        ]);
        using var brush = ((ID2D1RenderTarget)dc).CreateRadialGradientBrush(
            new RadialGradientBrushProperties { Center = V(p), RadiusX = (float)(r * 1.6), RadiusY = (float)(r * 1.6) }, stops);
        ((ID2D1RenderTarget)dc).FillEllipse(new Ellipse(V(p), (float)(r * 1.6), (float)(r * 1.6)), brush);
    }

    private static Vector2 V(CGPoint p) => new((float)p.X, (float)p.Y);

    /// <summary>The crop: a shade over the full polygon with the draft polygon cut out, then the
    /// draft's outline and its handles.</summary>
    private static void DrawCrop(ID2D1DeviceContext dc, ScratchCanvas c) {
        if (c.Crop is not { } crop) return;
        var outside = new ScratchPath();
        outside.AddLines(c.CropPolygon(crop.Full));
        outside.CloseSubpath();
        // With even-odd filling, the draft polygon inside the full polygon becomes a hole. Only
        // the area outside the draft gets shaded.
        outside.AddLines(c.CropPolygon(crop.Draft));
        outside.CloseSubpath();
        Fill(dc, outside, c.Dark
            ? new Color4(0.04f, 0.04f, 0.04f, 0.62f)
            : new Color4(0.97f, 0.97f, 0.97f, 0.7f), evenOdd: true);
        ScratchPath tip = new();
        tip.AddLines(c.CropPolygon(crop.Draft));
        tip.CloseSubpath();
        var knobs = new ScratchPath();
        foreach (var (_, point) in c.CropHandles())
            knobs.AddRoundedRect(new CGRect(point.X - 4, point.Y - 4, 8, 8), 1.5, 1.5);
        Fill(dc, knobs, new Color4(1f, 1f, 1f, 1f));
        tip.AddPath(knobs);
        Stroke(dc, tip, c.Accent, 1.25f);
    }
}
