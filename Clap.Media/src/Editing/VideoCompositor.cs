/*
 * Composites one video frame on the GPU. It draws the recipe's background, its source moments
 * (each through its own transform with redaction and dim marks), its sprites and an optional
 * camera bubble into a BGRA texture that other code can read directly. All drawing goes through
 * one Direct2D device context built over the process-wide shared D3D11 device. Bitmaps over camera
 * textures and over CPU images are cached across frames, and the owner must release the texture
 * bitmaps with ForgetSource or ForgetSources when the textures are handed back. When a frame has
 * more than one moment, the moments are first summed into an fp16 accumulator, weighted by alpha,
 * and the result is then drawn onto the output.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using Clap.Core;
using SharpGen.Runtime;
using Vortice.Direct2D1;
using Vortice.Direct2D1.Effects;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using static Vortice.Direct3D11.D3D11;
using static Vortice.DXGI.DXGI;
using DxFormat = Vortice.DXGI.Format;
using Matrix5x4 = Vortice.Mathematics.Matrix5x4;
using PixelFormat = Vortice.DCommon.PixelFormat;
using InterpolationMode = Vortice.Direct2D1.InterpolationMode;
using FillMode = Vortice.Direct2D1.FillMode;

namespace Clap.Media.Editing;

/// <summary>
/// Draws a <c>FrameRecipe</c> into one BGRA texture: moments through their transforms with
/// their marks, then sprites, and the camera bubble on top.
/// Direct2D over the texture the encoder reads, with no readback and no frame copies.
/// </summary>
public sealed class VideoCompositor : IDisposable
{
    /// <summary>
    /// One multithreaded Direct2D factory for the process, created on first use and shared by every
    /// compositor and by the static geometry helpers.
    /// </summary>
    static readonly Lazy<ID2D1Factory1> FactoryLazy = new(
        () => D2D1.D2D1CreateFactory<ID2D1Factory1>(FactoryType.MultiThreaded, DebugLevel.None));

    /// <summary>
    /// The Direct2D device wraps the shared D3D11 device through its DXGI interface, so Direct2D
    /// draws into the same textures the rest of the pipeline uses. It is created once, on first
    /// access.
    /// </summary>
    static readonly Lazy<ID2D1Device> DeviceLazy = new(() =>
    {
        using IDXGIDevice dxgi = GraphicsDevice.Shared.Device.QueryInterface<IDXGIDevice>();
        return FactoryLazy.Value.CreateDevice(dxgi);
    });

    public static ID2D1Factory1 Factory => FactoryLazy.Value;
    public static ID2D1Device Device2D => DeviceLazy.Value;

    readonly ID2D1DeviceContext _dc;
    /// <summary>
    /// The output texture seen as a Direct2D bitmap. It is created with CannotDraw, so it can only
    /// be drawn into and is never used as an image source.
    /// </summary>
    readonly ID2D1Bitmap1 _target;
    /// <summary>
    /// These are plain Target bitmaps, so they can be rendered into and then drawn as images. The
    /// scratch bitmap holds one moment at a time, and the accumulator holds the running weighted
    /// sum.
    /// </summary>
    readonly ID2D1Bitmap1 _accumulator, _scratch;       // fp16, the same size as the frame
    /// <summary>
    /// Keyed by the texture's native pointer, so the same COM texture reached through different
    /// wrapper objects maps to one bitmap.
    /// </summary>
    readonly Dictionary<nint, ID2D1Bitmap1> _sources = [];
    /// <summary>
    /// Weak keys: an entry goes away with its BgraImage, and the bitmap is uploaded only once for
    /// each image instance.
    /// </summary>
    readonly ConditionalWeakTable<BgraImage, ID2D1Bitmap1> _images = new();

    public int Width { get; }
    public int Height { get; }

    /// <summary>The output texture, for the device's encoder.</summary>
    public ID3D11Texture2D Output { get; }

    /// <summary>
    /// Width and height must match every recipe passed to Render. The fp16 bitmaps are allocated at
    /// this size once, not for each frame.
    /// </summary>
    public VideoCompositor(int width, int height)
    {
        Width = width;
        Height = height;
        GraphicsDevice gpu = GraphicsDevice.Shared;
        // Render-target binding lets Direct2D draw into the texture, and shader-resource binding
        // lets other GPU code read it without a copy.
        Output = gpu.Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)width,
            Height = (uint)height,
            MipLevels = 1,
            ArraySize = 1,
            Format = DxFormat.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
        });
        _dc = DeviceLazy.Value.CreateDeviceContext(DeviceContextOptions.None);
        // Pixel units make every Rect, transform and effect offset below a count of output pixels
        // rather than DIPs.
        _dc.UnitMode = UnitMode.Pixels;
        using IDXGISurface surface = Output.QueryInterface<IDXGISurface>();
        // 96 DPI makes one DIP equal one pixel, which agrees with the pixel unit mode.
        _target = _dc.CreateBitmapFromDxgiSurface(surface, new BitmapProperties1(new PixelFormat(DxFormat.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied),
            96f, 96f, BitmapOptions.Target | BitmapOptions.CannotDraw));

        // Float16 targets, so the moments of a dissolve stack on the same scale.
        var wide = new BitmapProperties1(new PixelFormat(DxFormat.R16G16B16A16_Float, Vortice.DCommon.AlphaMode.Premultiplied),
            96f, 96f, BitmapOptions.Target);
        _accumulator = _dc.CreateBitmap(new SizeI(width, height), IntPtr.Zero, 0, wide);
        _scratch = _dc.CreateBitmap(new SizeI(width, height), IntPtr.Zero, 0, wide);
    }

    /// <summary>
    /// Draws in this order: a dissolve pass when needed, then clear, background or layer, a content
    /// shadow, content clipped or masked, the moments, the recipe sprites, and finally the bubble
    /// outside the clip. With no moments, only the background, sprites and bubble appear.
    /// </summary>
    public void Render(FrameRecipe recipe)
    {
        // The accumulator, the scratch bitmap and the output are all sized at construction, so a
        // recipe of another size cannot be composited.
        if (recipe.Width != Width || recipe.Height != Height)
            throw new ArgumentException("recipe size differs from the compositor's");

        // Every Direct2D call in the frame runs under the shared device's context lock.
        using (GraphicsDevice.Shared.ContextLock.EnterScope())
        {
            var content = new Rect((float)recipe.Content.X, (float)recipe.Content.Y,
                (float)recipe.Content.Width, (float)recipe.Content.Height);

            // Dissolve. Each moment is drawn on its own, clipped to the content, and added
            // into an fp16 accumulator through a matrix that weights its alpha.
            //
            // Single moments go straight to the target.
            bool blend = recipe.Moments.Count > 1;

            if (blend)
            {
                // The accumulator is cleared in its own draw pass so that each moment can be added
                // into it with the Plus mode.
                _dc.Target = _accumulator;
                _dc.BeginDraw();
                _dc.Clear(new Color4(0, 0, 0, 0));
                _dc.EndDraw().CheckError();

                // For each moment: draw it fully opaque into the cleared scratch bitmap, clipped
                // to the content, then add the scratch into the accumulator, scaled by the
                // moment's weight. For example, two moments weighted 0.3 and 0.7 contribute 30%
                // and 70% of their premultiplied values.
                foreach (var m in recipe.Moments)
                {
                    _dc.Target = _scratch;
                    _dc.BeginDraw();
                    _dc.Clear(new Color4(0, 0, 0, 0));
                    // The clip keeps transformed edges and sprites inside the content rectangle,
                    // so nothing spills into the margin that is later added into the accumulator.
                    _dc.PushAxisAlignedClip(content, AntialiasMode.Aliased);
                    DrawMoment(m, recipe.HighQuality, CompositeMode.SourceOver, 1f);
                    foreach (var s in m.Sprites ?? [])
                        DrawSprite(s);
                    _dc.PopAxisAlignedClip();
                    _dc.EndDraw().CheckError();

                    _dc.Target = _accumulator;
                    _dc.BeginDraw();
                    // Plus adds premultiplied channels. Nearest-neighbour sampling with no
                    // transform copies pixels one to one.
                    using (var weighted = Weighting((float)m.Weight))
                    {
                        weighted.SetInput(0, _scratch, true);
                        using (var output = weighted.Output)
                            _dc.DrawImage(output, Vector2.Zero, null, InterpolationMode.NearestNeighbor, CompositeMode.Plus);
                    }
                    _dc.EndDraw().CheckError();
                }
            }

            _dc.Target = _target;
            _dc.BeginDraw();
            // The moment and sprite draws reset the transform to identity when they finish, but it
            // is set here as well so the background and shadow are drawn in plain pixel space.
            _dc.Transform = Matrix3x2.Identity;
            _dc.Clear(recipe.Clear);

            // With a layer, its background bitmap replaces both the fill and the content shadow,
            // and its mask replaces the rounded content clip.
            if (recipe.Layer is { } layer)
            {
                // The layer's own background fills the frame.
                _dc.DrawBitmap(Cached(layer.Background), new Rect(0, 0, Width, Height), 1,
                    InterpolationMode.NearestNeighbor, null, null);
            }
            else
            {
                if (recipe.Background is { } fill)
                    FillBackground(fill);
                if (recipe.ContentShadow is { } cS)
                    DrawShadow(recipe.Content, recipe.ContentRadius, cS, false);
            }

            // This is either the layer's opacity mask or the content rectangle with its corner
            // radius. Everything drawn up to the explicit Dispose is confined to it.
            using var clip = recipe.Layer is { } masked ? PushMask(masked.Mask)
                : PushClip(recipe.Content, recipe.ContentRadius, false);
            // The accumulator already holds clipped, weighted content, so it is drawn once with
            // SourceOver at its origin.
            if (blend)
                _dc.DrawImage(_accumulator, Vector2.Zero, null, InterpolationMode.NearestNeighbor, CompositeMode.SourceOver);
            else if (recipe.Moments.Count == 1)
            {
                // A single moment takes the same clip-and-draw path as in the dissolve, but
                // straight onto the target with no weighting pass.
                _dc.PushAxisAlignedClip(content, AntialiasMode.Aliased);
                DrawMoment(recipe.Moments[0], recipe.HighQuality, CompositeMode.SourceOver, 1f);
                foreach (var s in recipe.Moments[0].Sprites ?? [])
                    DrawSprite(s);
                _dc.PopAxisAlignedClip();
            }
            // Recipe-level sprites are drawn after the moments, inside the same clip or mask.
            foreach (var s in recipe.Sprites)
                DrawSprite(s);
            _dc.Transform = Matrix3x2.Identity;
            // Popped here so that the bubble is not clipped to the content. ClipScope ignores a
            // second Dispose, so the using declaration does nothing more when it disposes it again
            // at the end of the block.
            clip.Dispose();

            if (recipe.Bubble is { } bubble)
                DrawBubble(bubble);

            _dc.EndDraw().CheckError();
            // Detaching the target releases the context's reference to the output bitmap between
            // frames.
            _dc.Target = null;
        }
    }

    /// <summary>
    /// In premultiplied mode the effect unpremultiplies, applies the matrix and premultiplies
    /// again. A weight of 0.4 therefore turns a pixel of (R, G, B, 1) into (0.4R, 0.4G, 0.4B, 0.4).
    /// </summary>
    ColorMatrix Weighting(float weight) => new(_dc)
    {
        // Only alpha is weighted; in premultiplied mode the colour follows it.
        Matrix = new Matrix5x4(1, 0, 0, 0,
                               0, 1, 0, 0,
                               0, 0, 1, 0,
                               0, 0, 0, weight,
                               0, 0, 0, 0),
        AlphaMode = ColorMatrixAlphaMode.Premultiplied,
    };

    // A texture is one camera until it is released, so the bitmap wrapping it lives as
    // long as the recording does.
    ID2D1Bitmap1 SourceBitmap(ID3D11Texture2D texture)
    {
        // A texture already seen returns its existing bitmap, with no new interop for each frame.
        if (_sources.TryGetValue(texture.NativePointer, out var cached)) return cached;
        using var surface = texture.QueryInterface<IDXGISurface>();
        var bitmap = _dc.CreateBitmapFromDxgiSurface(surface, new BitmapProperties1(
            new PixelFormat(DxFormat.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied),
            96f, 96f, BitmapOptions.None));
        // The cache owns the bitmap until ForgetSource, ForgetSources or Dispose releases it.
        _sources[texture.NativePointer] = bitmap;
        return bitmap;
    }
    /// <summary>
    /// Frees the bitmaps over the device's textures. Called at the end of a take, when
    /// those textures go back to the pool: a bitmap still wrapping a texture the pool
    /// reuses is a bitmap of something else.
    /// </summary>
    public void ForgetSources()
    {
        // Every cached wrapper is released, so the next frame that uses a texture wraps it again.
        foreach (var bitmap in _sources.Values) bitmap.Dispose();
        _sources.Clear();
    }

    /// <summary>Frees one texture's bitmap, when the pipeline lets that texture go.</summary>
    public void ForgetSource(ID3D11Texture2D texture)
    {
        // Does nothing when the texture was never wrapped.
        if (_sources.Remove(texture.NativePointer, out var bitmap))
            bitmap.Dispose();
    }

    /// <summary>
    /// Draws the moment's picture through its transform and then its marks. A weight other than 1
    /// inserts an alpha-weighting pass, and a weight of 1 draws the bordered picture directly.
    /// </summary>
    void DrawMoment(SourceMoment m, bool highQuality, CompositeMode mode, float weight)
    {
        // The border effect extends the edge pixels outward. When a transform samples beyond the
        // picture, the edges repeat instead of fading to transparent.
        var source = SourceBitmap(m.Texture);
        // A border filter, so the picture's edges clamp.
        using var border = new Vortice.Direct2D1.Effects.Border(_dc)
        {
            EdgeModeX = BorderEdgeMode.Clamp,
            EdgeModeY = BorderEdgeMode.Clamp,
        };
        border.SetInput(0, source, true);
        using var weighted = Weighting(weight);
        Vortice.Direct2D1.ID2D1Image image;
        // The tolerance treats values such as 0.9999999 as full weight and skips the extra effect.
        if (Math.Abs(weight - 1f) > 1e-6)
        {
            using (var bordered = border.Output)
                weighted.SetInput(0, bordered, true);
            image = weighted.Output;
        }
        else
            image = border.Output;
        _dc.Transform = m.Transform;
        // The square root of the absolute determinant is the geometric mean of the two scale
        // factors. For example, uniform 0.5 gives a determinant of 0.25 and a scale of 0.5, and a
        // pure rotation gives 1.
        double scale = Math.Sqrt(Math.Abs(m.Transform.M11 * m.Transform.M22 - m.Transform.M12 * m.Transform.M21));
        // Cubic sampling is used only when high quality is requested and the picture is actually
        // resized. At scale 1, linear sampling of aligned pixels is already exact.
        Vortice.Direct2D1.InterpolationMode interpolation = highQuality
            && Math.Abs(scale - 1) > 1e-6
            ? InterpolationMode.HighQualityCubic
            : InterpolationMode.Linear;
        _dc.DrawImage(image, Vector2.Zero, null, interpolation, mode);
        image.Dispose();

        // The marks reuse the interpolation chosen for the picture, so the redacted regions
        // resample the same way as the pixels around them.
        if (m.Redactions.Count > 0 || m.Dims.Count > 0)
            DrawMarks(m, source, interpolation);

        // The transform is left at identity so that later draws do not inherit the moment's
        // transform.
        _dc.Transform = Matrix3x2.Identity;
    }

    // Each region is sampled out of the source itself, exactly its own size, blurred or
    // stepped up in pixels, clipped back to the region, and drawn over the same transform.
    void DrawMarks(SourceMoment m, ID2D1Bitmap1 source, Vortice.Direct2D1.InterpolationMode interpolation)
    {
        // The marks are drawn in their own space. Their rectangles below are in coordinates of the
        // upright source, not of the output frame.
        _dc.Transform = m.MarkSpace;

        // The source turned upright once for all the marks, so crops and blurs happen in
        // the marks' own space.
        using var upright = m.Upright.IsIdentity ? null : new AffineTransform2D(_dc)
        {
            TransformMatrix = m.Upright,
            InterPolationMode = AffineTransform2DInterpolationMode.NearestNeighbor,
        };
        if (upright != null) upright.SetInput(0, source, true);
        // With no rotation needed, the raw source bitmap is sampled directly, which avoids an
        // extra effect.
        using var frame = upright == null ? null : (Vortice.Direct2D1.ID2D1Image)upright.Output;

        foreach (var r in m.Redactions)
        {
            // Only the read rectangle of the source is used, so a blur cannot pull in pixels from
            // beyond it.
            using var crop = new Crop(_dc) { Rectangle = Vec(r.Reads) };
            crop.SetInput(0, frame ?? source, true);
            using var cropped = crop.Output;
            // The read area is clamped out past its edges, then cropped back to the region.
            using var widened = new Vortice.Direct2D1.Effects.Border(_dc)
            {
                EdgeModeX = BorderEdgeMode.Clamp,
                EdgeModeY = BorderEdgeMode.Clamp,
            }; widened.SetInput(0, cropped, true);
            // The border clamps the crop out to infinity. A blur near the read edge then averages
            // repeated edge pixels instead of transparent ones.
            using var wide = widened.Output;
            // The final crop trims the effect result back to the mark's own rectangle before it is
            // drawn.
            using var region = new Crop(_dc) { Rectangle = Vec(r.Rect) };

            if (r.Pixelate)
            {
                // A strength below 2 still yields 2-pixel cells.
                double px = Math.Max(2, r.Strength);    // cell size
                // Both scaling passes are anchored at (MinX, MaxY) of the region, so the cell grid
                // starts at that corner.
                float sx = (float)r.Rect.MinX, sy = (float)r.Rect.MaxY;
                // Scale about the region's corner, so the mosaic lines up with the region.
                using var shrink = new AffineTransform2D(_dc)
                {
                    TransformMatrix = Matrix3x2.CreateTranslation(-sx, -sy) * Matrix3x2.CreateScale(1 / (float)px),
                    InterPolationMode = AffineTransform2DInterpolationMode.Linear,
                };
                // Shrinking by 1/px with linear sampling averages each cell. With px 8, a
                // 96-pixel-wide region becomes 12 samples across.
                shrink.SetInput(0, wide, true);
                using var shrunk = shrink.Output;
                // Enlarging by px with nearest-neighbour sampling turns each averaged sample back
                // into a flat px-by-px block at the original position, because the transform first
                // scales and then translates back by (sx, sy).
                using var up = new AffineTransform2D(_dc)
                {
                    TransformMatrix = Matrix3x2.CreateScale((float)px) * Matrix3x2.CreateTranslation(sx, sy),
                    InterPolationMode = AffineTransform2DInterpolationMode.NearestNeighbor,
                };
                up.SetInput(0, shrunk, true);
                using var grown = up.Output;
                region.SetInput(0, grown, true);
            }
            else
            {
                // The strength is the blur's standard deviation. A hard border keeps the blur from
                // spreading outside its input rectangle.
                using var gaussian = new GaussianBlur(_dc)
                {
                    StandardDeviation = (float)r.Strength,
                    BorderMode = BorderMode.Hard,
                };
                gaussian.SetInput(0, wide, true);
                using var blurred = gaussian.Output;
                region.SetInput(0, blurred, true);
            }

            using var output = region.Output;
            _dc.DrawImage(output, Vector2.Zero, null, interpolation, CompositeMode.SourceOver);
        }

        // A dim darkens its whole area except the hole. Alternate fill makes the overlap of the
        // rectangle and the inner rounded hole unfilled.
        foreach (var d in m.Dims)
        {
            using var whole = FactoryLazy.Value.CreateRectangleGeometry(
                new Rect((float)d.Area.X, (float)d.Area.Y, (float)d.Area.Width, (float)d.Area.Height));
            using var hole = Shape(d.Hole, d.Radius, false);
            using var cut = FactoryLazy.Value.CreateGeometryGroup(FillMode.Alternate, [whole, hole]);
            // A dim opacity of 1 gives 55% black, and 0 gives none.
            using var brush = _dc.CreateSolidColorBrush(new Color4(0, 0, 0, (float)(0.55 * d.Opacity)));
            _dc.FillGeometry(cut, brush);
        }
    }

    /// <summary>
    /// Draws a cached image through the sprite's transform, then restores identity.
    /// </summary>
    void DrawSprite(Sprite s)
    {
        _dc.Transform = s.Transform;
        // The determinant again gives the overall scale, and cubic sampling is used only for
        // smooth sprites shrunk below 99%. Enlarged or unscaled sprites use linear sampling.
        double scale = Math.Sqrt(Math.Abs(s.Transform.M11 * s.Transform.M22 - s.Transform.M12 * s.Transform.M21));
        var interpolation = s.Smooth && scale < 0.99
            ? Vortice.Direct2D1.InterpolationMode.HighQualityCubic
            : Vortice.Direct2D1.InterpolationMode.Linear;
        _dc.DrawBitmap(Cached(s.Image), null, (float)s.Opacity, interpolation, null, null);
        _dc.Transform = Matrix3x2.Identity;
    }

    /// <summary>
    /// Wraps an image's pixels in a bitmap Direct2D owns, once, cached against the image
    /// so the copy to the device happens when the image is made, not every frame it is
    /// drawn. Premultiplied, because Direct2D composites premultiplied.
    /// </summary>
    ID2D1Bitmap1 Cached(BgraImage image)
    {
        // On a miss, the bitmap is uploaded and stored under the image, so later frames reuse the
        // same GPU bitmap.
        if (!_images.TryGetValue(image, out var bitmap))
            _images.AddOrUpdate(image, bitmap = Bitmap(image));
        return bitmap;
    }

    // The mask's alpha as the layer's opacity brush.
    ClipScope PushMask(BgraImage mask)
    {
        // Clamp extend keeps the mask's edge values outside its bounds, and nearest-neighbour
        // sampling keeps its pixels hard at 1:1.
        var brush = _dc.CreateBitmapBrush(Cached(mask), new BitmapBrushProperties1
        {
            ExtendModeX = Vortice.Direct2D1.ExtendMode.Clamp,
            ExtendModeY = Vortice.Direct2D1.ExtendMode.Clamp,
            InterpolationMode = InterpolationMode.NearestNeighbor,
        });
        var layer = _dc.CreateLayer(null);
        _dc.PushLayer(new LayerParameters1
        {
            ContentBounds = new Rect(0, 0, Width, Height),
            OpacityBrush = brush,
            MaskAntialiasMode = AntialiasMode.PerPrimitive,
            MaskTransform = Matrix3x2.Identity,
            Opacity = 1,
        }, layer);
        // The ClipScope pops the layer and releases both the layer and the brush when it is
        // disposed.
        return new ClipScope(_dc, true, null, layer, brush);
    }

    /// <summary>
    /// Copies a straight-alpha BGRA image into a premultiplied Direct2D bitmap, row by row.
    /// </summary>
    ID2D1Bitmap1 Bitmap(BgraImage image)
    {
        var bytes = new byte[image.Width * 4 * image.Height];
        // Each row is written at y × Width × 4 in a tightly packed buffer, so the stride passed
        // below is Width × 4.
        for (int y = 0; y < image.Height; y++)
        {
            var row = image.Row(y);
            var destination = bytes.AsSpan(y * image.Width * 4, image.Width * 4);
            for (int x = 0; x < row.Length; x += 4)
            {
                byte a = row[x + 3];
                // Rounding, not truncating.
                destination[x] = (byte)((row[x] * a + 127) / 255);
                // With rounding, a channel of 1 at alpha 128 gives (128 + 127) / 255 = 1. Plain
                // division would give 0.
                destination[x + 1] = (byte)((row[x + 1] * a + 127) / 255);
                destination[x + 2] = (byte)((row[x + 2] * a + 127) / 255);
                destination[x + 3] = a;
            }
        }
        unsafe
        {
            // Pinning keeps the buffer fixed in memory while Direct2D copies it into the new
            // bitmap.
            fixed (byte* p = bytes)
                return _dc.CreateBitmap(new SizeI(image.Width, image.Height), (IntPtr)p, (uint)(image.Width * 4),
                    new BitmapProperties1(new PixelFormat(DxFormat.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied),
                        96f, 96f, BitmapOptions.None));
        }
    }

    /// <summary>
    /// Fills the whole frame with a solid colour, a linear gradient or an aspect-filled picture. A
    /// fill of any other kind draws nothing.
    /// </summary>
    void FillBackground(BackgroundFill fill)
    {
        var frame = new Rect(0, 0, Width, Height);
        switch (fill)
        {
            case BackgroundFill.Solid solid:
                using (var brush = _dc.CreateSolidColorBrush(solid.Colour))
                    _dc.FillRectangle(frame, brush);
                break;
            case BackgroundFill.Gradient gradient:
                // Each tuple supplies a position along the gradient axis and the colour at that
                // position.
                var stops = gradient.Stops.Select(x => new GradientStop { Position = x.Item1, Color = x.Item2 }).ToArray();
                using (var collection = _dc.CreateGradientStopCollection(stops))
                {
                    // Y is negated because the frame's y axis points down, so 90 degrees runs from
                    // bottom to top. At 0 degrees the axis is (1, 0), the reach is Width / 2, and
                    // the gradient runs from the left edge to the right edge.
                    double radians = gradient.AngleDegrees * Math.PI / 180;
                    var axis = new Vector2((float)Math.Cos(radians), (float)-Math.Sin(radians));
                    // Far enough that the corners sit at the ends of the axis.
                    float reach = (Math.Abs(axis.X) * Width + Math.Abs(axis.Y) * Height) / 2;
                    // At 45 degrees in a 1920×1080 frame, the reach is about 0.707 × 1500, or
                    // 1060.7. This equals the projection of a corner such as (960, −540) onto the
                    // axis, so the stops span the frame exactly from corner to corner.
                    var centre = new Vector2(Width / 2f, Height / 2f);
                    using var brush = _dc.CreateLinearGradientBrush(
                        new LinearGradientBrushProperties { StartPoint = centre - axis * reach, EndPoint = centre + axis * reach },
                        collection);
                    _dc.FillRectangle(frame, brush);
                }
                break;
            case BackgroundFill.Picture picture:
                // Pictures use the same weak image cache as sprites, so a background is uploaded
                // only once.
                if (!_images.TryGetValue(picture.Image, out var bitmap))
                    _images.AddOrUpdate(picture.Image, bitmap = Bitmap(picture.Image));
                // Aspect-filled: covers the frame, and the overflow is cropped rather than
                // squashed.
                double scale = Math.Max((double)Width / picture.Image.Width, (double)Height / picture.Image.Height);
                // For a 1000×1000 picture in a 1920×1080 frame, the scale is max(1.92, 1.08) =
                // 1.92. The crop is 1000×562.5, taken from y = 218.75, which centres the visible
                // band.
                double cropW = Width / scale, cropH = Height / scale;
                var source = new Rect(
                    (float)((picture.Image.Width - cropW) / 2), (float)((picture.Image.Height - cropH) / 2),
                    (float)cropW, (float)cropH);
                _dc.DrawBitmap(bitmap, frame, 1, InterpolationMode.HighQualityCubic, source, null);
                break;
        }
    }

    /// <summary>
    /// A circle becomes the ellipse inscribed in the rectangle. Otherwise the rectangle is rounded
    /// with the same radius in x and y, and a radius of 0 gives square corners.
    /// </summary>
    static ID2D1Geometry Shape(CGRect r, double radius, bool circle)
        => circle
            ? FactoryLazy.Value.CreateEllipseGeometry(new Ellipse(new Vector2((float)r.MidX, (float)r.MidY),
                (float)(r.Width / 2), (float)(r.Height / 2)))
            : FactoryLazy.Value.CreateRoundedRectangleGeometry(new RoundedRectangle(
                new System.Drawing.RectangleF((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height),
                (float)radius, (float)radius));

    /// <summary>
    /// A <see cref="BubbleShape.Path"/> as an ID2D1PathGeometry.
    /// </summary>
    public static ID2D1PathGeometry Geometry(BubbleShape.Path path)
    {
        // The caller owns the returned geometry. Every figure is filled and closed.
        var g = FactoryLazy.Value.CreatePathGeometry();
        using var sink = g.Open();
        bool open = false;
        foreach (var e in path.Elements)
            switch (e.Kind)
            {
                case BubbleShape.ElementKind.MoveTo:
                    // A MoveTo while a figure is open first closes that figure, because a sink
                    // requires each BeginFigure to be matched by an EndFigure.
                    if (open) sink.EndFigure(FigureEnd.Closed);
                    sink.BeginFigure(new Vector2((float)e.P1.X, (float)e.P1.Y), FigureBegin.Filled);
                    open = true;
                    break;
                case BubbleShape.ElementKind.LineTo:
                    sink.AddLine(new Vector2((float)e.P1.X, (float)e.P1.Y));
                    break;
                case BubbleShape.ElementKind.CurveTo:
                    sink.AddBezier(new BezierSegment
                    {
                        Point1 = new Vector2((float)e.P1.X, (float)e.P1.Y),
                        Point2 = new Vector2((float)e.P2.X, (float)e.P2.Y),
                        Point3 = new Vector2((float)e.P3.X, (float)e.P3.Y),
                    });
                    break;
                case BubbleShape.ElementKind.Close:
                    if (open) sink.EndFigure(FigureEnd.Closed);
                    open = false;
                    break;
            }
        // A path that ends without Close still has its last figure closed before the sink is
        // finalised.
        if (open) sink.EndFigure(FigureEnd.Closed);
        sink.Close();
        return g;
    }

    // The shape's curve when it has one, else the rounded rectangle or circle.
    static ID2D1Geometry BubbleGeometry(CameraBubble b, CGRect r, double inset)
        => b.Shape is { } shape
            ? Geometry(BubbleShape.Make(shape, r.InsetBy(inset, inset)))
            : Shape(r.InsetBy(inset, inset),
                Math.Max(0, b.CornerRadius - inset), b.Circle);

    /// <summary>A blurred silhouette of the shape: black, offset, faded.</summary>
    void DrawShadow(CGRect r, double radius, ShadowSpec s, bool circle, ID2D1Geometry shape = null, bool outsideOnly = false)
    {
        // Spread enlarges the silhouette on every side. With spread 4, a 100×100 rectangle of
        // radius 10 becomes 108×108 with radius 14.
        var frame = r.InsetBy(-s.Spread, -s.Spread);
        // The silhouette is recorded into a command list by swapping the target, so the shadow
        // effect can take it as an input image.
        using var list = _dc.CreateCommandList();
        var previous = _dc.Target;
        _dc.Target = list;
        using (var geometry = shape == null ? Shape(frame, radius + s.Spread, circle) : null)
        using (var brush = _dc.CreateSolidColorBrush(new Color4(0, 0, 0, 1)))
        {
            _dc.FillGeometry(shape ?? geometry, brush);
        }
        _dc.Target = previous;
        // The list has to be closed before it can be used as an effect input.
        list.Close();

        // Blur radius is halved into a standard deviation. The effect recolours the silhouette to
        // black at the spec's opacity.
        using var shadow = new Vortice.Direct2D1.Effects.Shadow(_dc)
        {
            BlurStandardDeviation = (float)(s.BlurRadius / 2),
            Color = new Vector4(0, 0, 0, (float)s.Opacity),
        };
        shadow.SetInput(0, list, true);

        // Stroke shadow: only outside the silhouette, so it halos the ring without sitting under a translucent one.
        ID2D1Layer maskLayer = null;
        ID2D1Geometry maskGeometry = null;
        // Outside-only works only with a supplied shape. The mask is a rectangle three frames wide
        // with the shape cut out, so the shadow shows everywhere except under the shape.
        if (outsideOnly && shape != null)
        {
            using var world = FactoryLazy.Value.CreateRectangleGeometry(new Rect(-Width, -Height, Width * 3, Height * 3));
            var path = FactoryLazy.Value.CreatePathGeometry();
            using (var sink = path.Open())
            {
                // The shape is cut out of the rectangle, with curves flattened at a tolerance of
                // 0.25 pixels.
                world.CombineWithGeometry(shape, Vortice.Direct2D1.CombineMode.Exclude, null, 0.25f, sink);
                sink.Close();
            }
            maskGeometry = path;
            maskLayer = _dc.CreateLayer(null);
            _dc.PushLayer(new LayerParameters1
            {
                ContentBounds = new Rect(0, 0, Width, Height),
                GeometricMask = maskGeometry,
                MaskAntialiasMode = AntialiasMode.PerPrimitive,
                MaskTransform = Matrix3x2.Identity,
                Opacity = 1,
            }, maskLayer);
        }

        // The offset moves the blurred silhouette as a whole, in pixels.
        using (var shadowOutput = shadow.Output)
            _dc.DrawImage(shadowOutput, new Vector2((float)s.Offset.X, (float)s.Offset.Y), null,
                InterpolationMode.Linear, CompositeMode.SourceOver);
        if (maskLayer != null)
        {
            _dc.PopLayer();
            maskLayer.Dispose();
        }
        maskGeometry?.Dispose();
        previous?.Dispose();
    }

    ClipScope PushClip(CGRect r, double radius, bool circle, ID2D1Geometry shape = null)
    {
        // Plain rectangles use an axis-aligned clip, which costs less than a layer. Rounded,
        // circular and custom shapes use a geometric-mask layer.
        if (shape == null && !circle && radius <= 0)
        {
            _dc.PushAxisAlignedClip(new Rect((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height), AntialiasMode.Aliased);
            return new ClipScope(_dc, false, null, null);
        }
        // Only a geometry created here is handed to the ClipScope for release. A shape passed in
        // stays owned by the caller.
        var geometry = shape == null ? Shape(r, radius, circle) : null;
        var layer = _dc.CreateLayer(null);
        _dc.PushLayer(new LayerParameters1
        {
            ContentBounds = new Rect((float)r.X, (float)r.Y, (float)r.Width, (float)r.Height),
            GeometricMask = shape ?? geometry,
            MaskAntialiasMode = AntialiasMode.PerPrimitive,
            MaskTransform = Matrix3x2.Identity,
            Opacity = 1,
        }, layer);
        return new ClipScope(_dc, true, geometry, layer);
    }

    /// <summary>
    /// Draws the shadow, then the camera clipped to the bubble's shape, then the ring, and finally
    /// the person cut-out on top.
    /// </summary>
    void DrawBubble(CameraBubble b)
    {
        using var shape = BubbleGeometry(b, b.Rect, 0);

        // Ahead of the camera, clipped to nothing: the card lifts off whatever is under it.
        if (b.Shadow is { } s)
        {
            // The bubble's opacity also fades its shadow. For example, shadow 0.5 on a bubble at
            // 0.6 gives 0.3.
            var spec = s with { Opacity = s.Opacity * b.Opacity };
            DrawShadow(b.Rect, b.CornerRadius, spec, b.Circle,
                b.Shape != null ? shape : null, b.ShadowOutsideOnly);
        }

        var source = SourceBitmap(b.Texture);
        var dip = source.PixelSize;
        double fit;
        Matrix3x2 transform;
        // A transform supplied by the caller takes priority over the computed fill and mirror.
        if (b.CameraTransform is { } given) transform = given;
        else
        {
            // Aspect fill: with a 200×200 bubble and a 1280×720 camera, fit = max(0.156, 0.278) =
            // 0.278. The picture becomes about 356×200 and is centred, so the sides overflow and
            // are clipped.
            fit = Math.Max(b.Rect.Width / dip.Width, b.Rect.Height / dip.Height);
            double w = dip.Width * fit, h = dip.Height * fit;
            transform = Matrix3x2.CreateScale((float)fit) *
                        Matrix3x2.CreateTranslation((float)(b.Rect.MidX - w / 2), (float)(b.Rect.MidY - h / 2));
            // Mirroring flips x about the bubble's centre after the fill, so the picture stays
            // centred in the bubble.
            if (b.Mirrored)
                transform *= Matrix3x2.CreateScale(-1, 1, new Vector2((float)b.Rect.MidX, (float)b.Rect.MidY));
        }

        // A clamping border filter under the camera, as for the moments.
        using (var clip = PushClip(b.Rect, b.CornerRadius, b.Circle, shape))
        using (var border = new Vortice.Direct2D1.Effects.Border(_dc)
        {
            EdgeModeX = BorderEdgeMode.Clamp,
            EdgeModeY = BorderEdgeMode.Clamp,
        })
        {
            border.SetInput(0, source, true);
            using var image = border.Output;
            _dc.Transform = transform;
            // Below 0.999 the picture goes through the alpha-weighting effect. Otherwise it is
            // drawn directly, with no extra pass.
            if (b.Opacity < 0.999)
            {
                using var weighted = Weighting((float)b.Opacity);
                weighted.SetInput(0, image, true);
                using var weightedImage = weighted.Output;
                _dc.DrawImage(weightedImage, Vector2.Zero, null, InterpolationMode.HighQualityCubic, CompositeMode.SourceOver);
            }
            else
                _dc.DrawImage(image, Vector2.Zero, null, InterpolationMode.HighQualityCubic, CompositeMode.SourceOver);
            _dc.Transform = Matrix3x2.Identity;
        }

        // The ring last, on top of the picture, inset by half the stroke so it lies inside the edge.
        if (b.RingWidth > 0)
        {
            // Inset by half the width, the ring's corner radius shrinks by that amount as well,
            // never below 0.
            using var ring = BubbleGeometry(b, b.Rect, b.RingWidth / 2);
            using var brush = _dc.CreateSolidColorBrush(new Color4(
                b.RingColour.R, b.RingColour.G, b.RingColour.B, b.RingColour.A * (float)b.Opacity));
            _dc.DrawGeometry(ring, brush, (float)b.RingWidth);
        }

        // The person over the picture, clipped to the person's region: the mask texture
        // is the same frame and the same size, so both share the transform.
        if (b.PersonMask is { } person && b.PersonRegion is { } region)
        {
            // The mask texture goes through the same texture cache as the camera, so it must be
            // released in the same way.
            var a = SourceBitmap(person);
            // The camera's colour under the mask's alpha.
            using var masked = new Vortice.Direct2D1.Effects.AlphaMask(_dc);
            // The alpha-mask effect keeps the camera's colour and multiplies it by the mask's
            // alpha, which leaves only the person.
            masked.SetInput(0, source, true);
            masked.SetInput(1, a, true);
            using var output = masked.Output;
            // The region clip is in frame pixels and is set before the camera transform, so it is
            // not moved by that transform.
            _dc.PushAxisAlignedClip(new Rect((float)region.X, (float)region.Y, (float)region.Width, (float)region.Height),
                AntialiasMode.Aliased);
            _dc.Transform = transform;
            _dc.DrawImage(output, Vector2.Zero, null, InterpolationMode.HighQualityCubic, CompositeMode.SourceOver);
            _dc.Transform = Matrix3x2.Identity;
            _dc.PopAxisAlignedClip();
        }
    }

    /// <summary>
    /// Cached texture bitmaps are released first, then the bitmaps the context created, then the
    /// context, and then the texture under the target bitmap.
    /// </summary>
    public void Dispose()
    {
        ForgetSources();
        _scratch.Dispose();
        _accumulator.Dispose();
        _target.Dispose();
        _dc.Dispose();
        Output.Dispose();
    }

    /// <summary>
    /// Owns whatever a push created and undoes it on Dispose. It pops a layer or an axis-aligned
    /// clip, depending on the flag.
    /// </summary>
    sealed class ClipScope(ID2D1DeviceContext dc, bool layer, ID2D1Geometry geometry,
        ID2D1Layer l, ID2D1Brush brush = null) : IDisposable
    {
        bool _done;
        public void Dispose()
        {
            // Repeated Dispose calls do nothing, so disposing explicitly and then through using
            // pops only once.
            if (_done) return;
            _done = true;
            if (layer) dc.PopLayer(); else dc.PopAxisAlignedClip();
            l?.Dispose();
            geometry?.Dispose();
            brush?.Dispose();
        }
    }

    // A rectangle as left, top, right and bottom, for the crop effect.
    internal static Vector4 Vec(CGRect c) => new((float)c.MinX, (float)c.MinY, (float)c.MaxX, (float)c.MaxY);
}
