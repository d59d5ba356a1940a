using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Threading;
using Clap.Core;
using Vortice;
using Vortice.Direct2D1;
using Vortice.Direct2D1.Effects;
using Vortice.Mathematics;
using ComObject = SharpGen.Runtime.ComObject;

namespace Clap.Overlay.Scratch;

/// <summary>The Direct2D concretion of the scratch canvas, drawing directly into the live target of a device
/// context inside the overlay's swapchain pass. Geometry and strokes are converted from the Foundation value
/// types once per draw; saved states remember their layer depth so restoring pops any layers begun inside.</summary>
public sealed class D2DScratchCanvas : IScratchCanvas<ID2D1Bitmap>
{
    static readonly ConditionalWeakTable<ScratchDrawing.Picture, ScratchPath> Clips = new();
    // Bounds in the drawing's local space, computed once per retained drawing; bounded by
    // the interned drawings it keys (about what the geometry cache already holds).
    static readonly ConditionalWeakTable<ScratchDrawing, StrongBox<CGRect>> Extents = new();
    // Per-device-context resources, lazily created and owned by the weak table so they cannot leak.
    static readonly ConditionalWeakTable<ID2D1DeviceContext, ContextResources> PerContext = new();
    // A layer content bound covering the whole device: D2D clamps the layer to its current target, which a
    // small tile (the clipped window capture) would otherwise cut the filter down to.
    static readonly RawRectF Infinite = new(float.MinValue, float.MinValue, float.MaxValue, float.MaxValue);

    readonly ID2D1DeviceContext _dc;
    readonly Matrix3x2 _base;
    readonly float _shadowScale;
    readonly ContextResources _res;
    Matrix3x2 _current;
    int _layers;
    RawRectF? _nextLayerBounds;
    readonly Stack<(Matrix3x2 Transform, int Layers)> _states = new();

    public InterpolationMode ImageInterpolation { get; set; } = InterpolationMode.HighQualityCubic;

    public D2DScratchCanvas(ID2D1DeviceContext dc, Matrix3x2 baseTransform, float shadowScale)
    {
        _dc = dc;
        _base = baseTransform;
        _current = baseTransform;
        _shadowScale = shadowScale;
        // Resources are shared by all canvases on the same context and created on first use.
        _res = PerContext.GetValue(dc, c => new ContextResources(c));
    }

    /// <summary>Whether strokes are dispatched as cached <see cref="ID2D1RealizationDrawingContext"/>
    /// realizations (volumetric), rather than issued directly through
    /// <see cref="ID2D1RenderTarget.DrawGeometry(ID2D1Geometry, ID2D1Brush, float, ID2D1StrokeStyle)"/>
    /// (GPU). Used to A/B the two on a real drawing.</summary>
    public bool UseRealizations { get; set; }

    public void SaveState() => _states.Push((_current, _layers));

    public void RestoreState()
    {
        // Only the most recent saved state is popped (the loop always breaks); an empty stack
        // leaves the transform and layers untouched.
        while (_states.TryPop(out var s))
        {
            // Pops every layer pushed since the matching SaveState, including ones never ended
            // explicitly, so a restore always leaves the layer count where the save found it.
            while (_layers > s.Layers)
            {
                _dc.PopLayer();
                _layers--;
            }
            _current = s.Transform;
            _dc.Transform = _current;
            break;
        }
    }

    public void Concatenate(CGAffineTransform transform) => _current = M(transform) * _current;

    public void BeginTransparencyLayer(double alpha)
    {
        // Layer content defaults to the whole device; the caller's clip still bounds the drawing, and loose
        // bounds cost only memory.
        var parameters = new LayerParameters1
        {
            ContentBounds = _nextLayerBounds ?? Infinite,
            MaskAntialiasMode = AntialiasMode.PerPrimitive,
            MaskTransform = Matrix3x2.Identity,
            Opacity = (float)Math.Clamp(alpha, 0, 1)
        };
        // Explicit layer bounds are in target space, so the layer is pushed under the identity transform.
        _dc.Transform = _nextLayerBounds is not null ? Matrix3x2.Identity : _current;
        // The layer is pushed under whichever transform was just set; the device transform is put
        // back to the current one right after so later draws are not left in target space.
        _dc.PushLayer(parameters, null);
        _dc.Transform = _current;
        _layers++;
    }

    public void EndTransparencyLayer()
    {
        // Never pops below the layer depth recorded by the innermost saved state, so an unmatched
        // End cannot close a layer owned by an enclosing save.
        if (_layers <= (_states.TryPeek(out var s) ? s.Layers : 0)) return;
        _dc.PopLayer();
        _layers--;
    }

    public void FillRect(CGRect rect, ScratchColor color)
    {
        // Written as a negated comparison so a NaN alpha is skipped too.
        if (!(color.A > 0)) return;
        _dc.Transform = _current;
        _res.Brush.Color = C(color);
        _dc.FillRectangle(R(rect), _res.Brush);
    }

    public void FillPath(ScratchPath path, ScratchColor color, bool evenOdd, ScratchDrawing.Shadow? shadow)
    {
        if (path.IsEmpty || !(color.A > 0)) return;
        var geometry = ScratchGeometries.Cached(path, evenOdd);
        if (shadow is { Color.A: > 0 } s) DrawShadow(s, color.A, (dc, brush) => dc.FillGeometry(geometry, brush));
        _dc.Transform = _current;
        _res.Brush.Color = C(color);
        if (UseRealizations && _res.Context1 is { } ctx1)
            ctx1.DrawGeometryRealization(ScratchRealizations.Filled(ctx1, path, evenOdd, geometry, Tolerance()), _res.Brush);
        else
            _dc.FillGeometry(geometry, _res.Brush);
    }

    public void StrokePath(ScratchPath path, ScratchColor color, double lineWidth, ScratchLineCap cap,
        ScratchLineJoin join, IReadOnlyList<double> dash, ScratchDrawing.Shadow? shadow)
    {
        if (path.IsEmpty || !(color.A > 0) || !(lineWidth > 0)) return;
        var geometry = ScratchGeometries.Cached(path, false);
        var style = StrokeStyles.Get(cap, join, dash, lineWidth);
        float width = (float)lineWidth;
        if (shadow is { Color.A: > 0 } s)
            DrawShadow(s, color.A, (dc, brush) => dc.DrawGeometry(geometry, brush, width, style.Style));

        _dc.Transform = _current;
        _res.Brush.Color = C(color);
        if (UseRealizations && _res.Context1 is { } ctx1)
            ctx1.DrawGeometryRealization(ScratchRealizations.Stroked(ctx1, path, geometry, width, style, Tolerance()), _res.Brush);
        else
            _dc.DrawGeometry(geometry, _res.Brush, width, style.Style);
    }

    public void DrawImage(ID2D1Bitmap image, ScratchPath clip, CGRect rect)
        => DrawImage(image, clip, rect, null);

    /// <summary>Draws <paramref name="image"/> into <paramref name="rect"/>, restricted to
    /// <paramref name="clip"/>, with <paramref name="interpolation"/> overriding
    /// <see cref="ImageInterpolation"/> for this one draw (null keeps the canvas's mode). Redaction
    /// picks nearest-neighbour so the captured tile is not smoothed.</summary>
    public void DrawImage(ID2D1Bitmap image, ScratchPath clip, CGRect rect, InterpolationMode? interpolation)
    {
        var clipBounds = clip.BoundingBox;
        // A null clip box means no clip bound, so the whole rect is drawn; otherwise only the
        // overlap is drawn, to avoid sampling outside the clip.
        var drawn = clipBounds.IsNull ? rect : rect.Intersection(clipBounds);
        // Zero or negative sizes return early, which also keeps the scale factors below from
        // dividing by zero.
        if (drawn.IsNull || !(drawn.Width > 0) || !(drawn.Height > 0) || !(rect.Width > 0) || !(rect.Height > 0)) return;
        var pixels = image.Size;
        // Source pixels per local unit, e.g. a 200-pixel-wide bitmap in a 100-unit rect gives sx =
        // 2, so a drawn region starting 10 units in reads from pixel 20.
        double sx = pixels.Width / rect.Width, sy = pixels.Height / rect.Height;
        var source = new RawRectF(
            (float)((drawn.MinX - rect.MinX) * sx), (float)((drawn.MinY - rect.MinY) * sy),
            (float)((drawn.MaxX - rect.MinX) * sx), (float)((drawn.MaxY - rect.MinY) * sy));

        _dc.Transform = _current;
        // An axis-aligned clip is only exact when the clip is a plain rectangle and the transform
        // keeps it axis-aligned (scale, or a 90-degree swap); anything else needs a geometric-mask
        // layer.
        bool rectClip = IsRect(clip) && IsAxisAligned(_current);
        if (rectClip)
            _dc.PushAxisAlignedClip(R(clipBounds), AntialiasMode.PerPrimitive);
        else
            _dc.PushLayer(new LayerParameters1
            {
                ContentBounds = R(clipBounds),
                GeometricMask = ScratchGeometries.Cached(clip, false),
                MaskAntialiasMode = AntialiasMode.PerPrimitive,
                MaskTransform = Matrix3x2.Identity,
                Opacity = 1
            }, null);
        _dc.DrawBitmap(image, R(drawn), 1, interpolation ?? ImageInterpolation, source);
        // The pop must match whichever push was chosen above.
        if (rectClip) _dc.PopAxisAlignedClip();
        else _dc.PopLayer();
    }

    public void DrawDrawing(ScratchDrawing drawing, Func<ID2D1Bitmap?> picture, bool redaction = false)
    {
        SaveState();
        Concatenate(drawing.Transform);
        // Group opacity as a real transparency layer: everything composites as a group, isolated from the
        // backdrop blend, and any filters (e.g. monochrome) apply once across the group.
        bool group = drawing.Opacity < 1;
        if (group)
        {
            // Bounds are consumed by the next BeginTransparencyLayer only and cleared straight
            // after, so a later caller-begun layer falls back to the whole device.
            _nextLayerBounds = LayerBounds(drawing);
            BeginTransparencyLayer(drawing.Opacity);
            _nextLayerBounds = null;
        }
        foreach (var element in drawing.Elements)
        {
            switch (element)
            {
                case ScratchDrawing.Part part:
                {
                    if (part.Fill is { } fill) FillPath(part.Path, fill, part.EvenOdd, part.Shadow);
                    // Only a visible stroke with positive width is drawn; the part's shadow goes
                    // to the stroke only when there is no fill, so one element never casts two
                    // shadows.
                    if (part.Stroke is { } stroke and { A: > 0 } && part.LineWidth > 0)
                        StrokePath(part.Path, stroke, part.LineWidth, part.Cap, part.Join, part.Dash,
                            part.Fill is null ? part.Shadow : null);
                    break;
                }
                case ScratchDrawing.Picture p:
                {
                    if (picture() is { } image)
                    {
                        // The rounded-rect clip is built once per picture and kept for the
                        // picture's lifetime, which lets the geometry cache reuse the same path.
                        var clip = Clips.GetValue(p, q => ScratchPath.RoundedRect(q.Rect, q.Radius, q.Radius));
                        if (p.Shadow is { } shadow)
                            FillPath(clip, new ScratchColor(0, 0, 0, 1), false, shadow);
                        DrawImage(image, clip, ScratchRenderer.PictureRect(p),
                            redaction ? InterpolationMode.NearestNeighbor : null);
                    }
                    else if (redaction)
                        // No captured image under a redaction description: a mid-gray panel hides whatever the
                        // drawing would have shown.
                        FillPath(ScratchPath.Rect(p.Rect), new ScratchColor(0.5, 0.5, 0.5, 1), false, null);
                    break;
                }
            }
        }
        if (group) EndTransparencyLayer();
        RestoreState();
    }

    // Where a layer's filter can reach, in the target space: the drawing's extent through the current (base)
    // transform, grown by its shadow reach and an edge margin; null when empty. Layers are clipped to this so a
    // localized filter analyses region content rather than stretching a default-grey surface across the whole
    // screen; superset-safe, so the shadow halo is never clipped.
    RawRectF? LayerBounds(ScratchDrawing drawing)
    {
        var extent = Extents.GetValue(drawing, d => new(DrawingExtent(d))).Value;
        if (extent.IsNull) return null;
        float inf = float.MaxValue, minX = inf, minY = inf, maxX = float.MinValue, maxY = float.MinValue;
        Vector2[] corners =
        {
            new((float)extent.MinX, (float)extent.MinY), new((float)extent.MaxX, (float)extent.MinY),
            new((float)extent.MaxX, (float)extent.MaxY), new((float)extent.MinX, (float)extent.MaxY)
        };
        foreach (var c in corners)
        {
            // The extent is in local space, so all four corners are transformed to get a box that
            // still contains it under rotation or skew.
            var v = Vector2.Transform(c, _current);
            minX = Math.Min(minX, v.X); minY = Math.Min(minY, v.Y);
            maxX = Math.Max(maxX, v.X); maxY = Math.Max(maxY, v.Y);
        }
        // The extra 2 units cover antialiasing at the layer edge; a negative shadow scale
        // contributes no reach.
        float margin = (float)(ShadowReach(drawing) * Math.Max(_shadowScale, 0f)) + 2;
        return new RawRectF(minX - margin, minY - margin, maxX + margin, maxY + margin);
    }

    static CGRect DrawingExtent(ScratchDrawing drawing)
    {
        var extent = CGRect.Null;
        foreach (var element in drawing.Elements)
        {
            CGRect rect;
            if (element is ScratchDrawing.Part part)
            {
                var b = part.Path.BoundingBox;
                if (b.IsNull) continue;
                // Miter joins can spike past the stroke width, so they are given five times the
                // width; other joins use one width. This is the full width, a superset of the half
                // that overhangs.
                double stroke = part.Stroke is not null && part.LineWidth > 0
                    ? part.LineWidth * (part.Join == ScratchLineJoin.Miter ? 5 : 1) : 0;
                rect = b.InsetBy(-stroke, -stroke);
            }
            else if (element is ScratchDrawing.Picture p) rect = p.Rect;
            else continue;
            extent = extent.IsNull ? rect : extent.Union(rect);
        }
        return extent;
    }

    static double ShadowReach(ScratchDrawing drawing)
    {
        double reach = 0;
        foreach (var element in drawing.Elements)
        {
            var shadow = element switch { ScratchDrawing.Part p => p.Shadow, ScratchDrawing.Picture p => p.Shadow, _ => null };
            if (shadow is { } s)
                reach = Math.Max(reach, Math.Sqrt(s.Offset.Width * s.Offset.Width + s.Offset.Height * s.Offset.Height) + s.Blur * 1.5);
        }
        return reach;
    }

    void DrawShadow(ScratchDrawing.Shadow shadow, double alpha, Action<ID2D1DeviceContext, ID2D1Brush> draw)
    {
        // Offsets map through the base transform; the blur radius scales with the shadow scale.
        var offset = Vector2.TransformNormal(new Vector2((float)shadow.Offset.Width, (float)shadow.Offset.Height), _base);
        // Half the blur value is used as the standard deviation, scaled to target pixels and
        // clamped to 0 through 250.
        float blur = (float)Math.Clamp(shadow.Blur / 2 * _shadowScale, 0, 250);

        ID2D1CommandList commands;
        // The recorder context is shared by every canvas in the process, so recording is
        // serialised; the command list is created and its target detached under the same lock.
        lock (Recorder.Gate)
        {
            var recorder = Recorder.Shared;
            commands = recorder.Context.CreateCommandList();
            recorder.Context.Target = commands;
            recorder.Context.Dpi = _dc.Dpi;
            recorder.Context.BeginDraw();
            recorder.Context.Transform = _current;
            // The shape is recorded in black at the fill's own alpha, so a translucent fill casts
            // a lighter shadow; the shadow effect supplies the final colour.
            recorder.Brush.Color = new Color4(0, 0, 0, (float)alpha);
            draw(recorder.Context, recorder.Brush);
            recorder.Context.EndDraw();
            recorder.Context.Target = null;
        }
        using (commands)
        {
            commands.Close();
            var effect = _res.Shadow;
            effect.BlurStandardDeviation = blur;
            effect.Color = new Vector4((float)shadow.Color.R, (float)shadow.Color.G, (float)shadow.Color.B, (float)shadow.Color.A);
            effect.SetInput(0, commands, true);

            using (var output = effect.Output)
            {
                // The recorded commands already carry the current transform, so the output is
                // drawn under the identity with the offset already mapped into target space.
                _dc.Transform = Matrix3x2.Identity;
                _dc.DrawImage(output, offset, null, InterpolationMode.Linear, CompositeMode.SourceOver);
                _dc.Transform = _current;
            }
            // Releases the effect's hold on the command list so the cached per-context effect does
            // not keep it alive past this draw.
            effect.SetInput(0, null, false);
        }
    }

    /// <summary>Stroke flattening tolerance in local space for the current transform: the largest stretch of
    /// the affine's linear part, taken to target pixels and quantised to a power of two.</summary>
    float Tolerance()
    {
        var m = _current;
        double a = m.M11, b = m.M12, c = m.M21, d = m.M22;
        // half and det give the singular values of the 2x2 part in closed form: sqrt(half ±
        // sqrt(half² − det²)); the Max guards rounding that would make the inner value slightly
        // negative.
        double half = (a * a + b * b + c * c + d * d) / 2;
        double det = a * d - b * c;
        // Largest singular value of the linear part.
        double scale = Math.Sqrt(half + Math.Sqrt(Math.Max(0, half * half - det * det)));
        // Quantised to a power-of-two reciprocal so the flattened geometry is stable across zooms: Direct2D
        // caches realisations by (mesh, transform, tolerance), so any tolerance that varies continuously with
        // the affine scale would invalidate every cached mesh on each zoom level.
        double dpiScale = Math.Max(_dc.Dpi.Width, 1) / 96.0;
        // A scale of 3 at 96 DPI gives step = ceil(log2 3) = 2 and a tolerance of 0.25 / 4 =
        // 0.0625; a scale of 1 gives 0.25. The clamp keeps degenerate or huge transforms finite.
        double step = Math.Clamp(Math.Ceiling(Math.Log2(Math.Max(scale * dpiScale, 1e-6))), -10, 16);
        return (float)(0.25 / Math.Pow(2, step));
    }

    internal static Matrix3x2 M(CGAffineTransform t) => new((float)t.A, (float)t.B, (float)t.C, (float)t.D, (float)t.Tx, (float)t.Ty);
    static Color4 C(ScratchColor c) => new((float)c.R, (float)c.G, (float)c.B, (float)c.A);
    static RawRectF R(CGRect r) => new((float)r.MinX, (float)r.MinY, (float)r.MaxX, (float)r.MaxY);
    /// <summary>
    /// Also accepts a 90-degree rotation or axis swap, where the diagonal is zero.
    /// </summary>
    static bool IsAxisAligned(Matrix3x2 m) => (m.M12 == 0 && m.M21 == 0) || (m.M11 == 0 && m.M22 == 0);

    static bool IsRect(ScratchPath path)
    {
        // A rect as ScratchPath.Rect builds it (moveTo + three lineTos + close).
        var elements = path.Elements;
        // Only the exact five-element shape counts; any other path takes the layer route, which is
        // always correct, just costlier.
        if (elements.Count != 5 || elements[0].Type != ScratchPathElementType.MoveToPoint ||
            elements[4].Type != ScratchPathElementType.CloseSubpath) return false;
        // Corners must lie on bounding-box edges, and each side must run along one axis.
        var bounds = path.BoundingBox;
        for (int i = 0; i < 4; i++)
        {
            if (i > 0 && elements[i].Type != ScratchPathElementType.AddLineToPoint) return false;
            var point = elements[i].Point0;
            if ((point.X != bounds.MinX && point.X != bounds.MaxX) ||
                (point.Y != bounds.MinY && point.Y != bounds.MaxY)) return false;
        }
        for (int i = 0; i < 4; i++)
        {
            var from = elements[i].Point0;
            var to = elements[(i + 1) % 4].Point0;
            // Each consecutive corner pair, including the wrap from the fourth back to the first,
            // must share an X or a Y.
            if (from.X != to.X && from.Y != to.Y) return false;
        }
        return true;
    }

    /// <summary>One offline recorder per process that records shadow casts into command lists, lazily
    /// created so runs that never see a shadow never touch it.</summary>
    sealed class Recorder
    {
        static Recorder? _shared;
        /// <summary>
        /// Creation is not under the gate, so this relies on first use happening while Gate is
        /// held, as DrawShadow does.
        /// </summary>
        public static Recorder Shared => _shared ??= new Recorder();

        public readonly ID2D1DeviceContext Context = OverlayGraphics.D2DDevice.CreateDeviceContext(DeviceContextOptions.None);
        public readonly ID2D1SolidColorBrush Brush;
        Recorder() => Brush = Context.CreateSolidColorBrush(new Color4(0, 0, 0, 1));

        public static readonly Lock Gate = new();
    }

    /// <summary>Per-context resources, so one shared brush is not mutated by another canvas between its own
    /// setup and its draw calls.</summary>
    sealed class ContextResources
    {
        readonly ID2D1DeviceContext _dc;
        Vortice.Direct2D1.Effects.Shadow? _shadow;
        public readonly ID2D1SolidColorBrush Brush;
        public readonly ID2D1DeviceContext1? Context1;
        /// <summary>
        /// Created on first shadow, on this canvas's context, since an effect belongs to the
        /// context that made it.
        /// </summary>
        public Vortice.Direct2D1.Effects.Shadow Shadow => _shadow ??= new Vortice.Direct2D1.Effects.Shadow(_dc) { Optimization = ShadowOptimization.Balanced };

        public ContextResources(ID2D1DeviceContext dc)
        {
            _dc = dc;
            Brush = dc.CreateSolidColorBrush(new Color4(0, 0, 0, 1));
            // Null when the context lacks the newer interface; realizations then fall back to
            // direct geometry draws.
            Context1 = ((ComObject)dc).QueryInterfaceOrNull<ID2D1DeviceContext1>();
        }

        /// <summary>
        /// The weak table owns these; they are released when their context is collected, so nothing
        /// here should be disposed by a canvas.
        /// </summary>
        ~ContextResources()
        {
            _shadow?.Dispose();
            Brush.Dispose();
            Context1?.Dispose();
        }
    }
}
