/*
 * Makes the editor's arrow-pointer and click-ripple sprites and hands out the image shown for a
 * pointer. Each built-in sprite is drawn with Direct2D into a GPU texture, read back, and
 * un-premultiplied to straight alpha. A Lazy makes sure each one is built once, on first use.
 * Custom cursor files are decoded the first time they are asked for and kept by path. Drawing
 * happens under the shared device's context lock, and the readback runs after that lock is
 * released.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Platform;
using Vortice.DCommon;
using Vortice.Direct2D1;
using Vortice.Direct2D1.Effects;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using V2 = System.Numerics.Vector2;
using V4 = System.Numerics.Vector4;
using AlphaMode = Vortice.DCommon.AlphaMode;

namespace Clap.Media.Editing;

/// <summary>The pointer's and the ripple's shapes as sprites — drawn once through the shared Direct2D device,
/// then reused for every composite.</summary>
public static class EditorSprites
{
    static readonly Lazy<BgraImage> ArrowLazy = new(MakeArrow);
    static readonly Lazy<BgraImage> RippleLazy = new(MakeRipple);
    /// <summary>
    /// Paths match regardless of case. A file that fails to decode is stored as null, so it is not
    /// tried again, and every later request falls back to Arrow.
    /// </summary>
    static readonly ConcurrentDictionary<string, BgraImage> Cursors = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The classic black arrow, white-stroked with a soft shadow, over a transparent square.</summary>
    public static BgraImage Arrow => ArrowLazy.Value;

    public static BgraImage? Image(PointerImage pointer) => pointer.File is null ? Arrow
        : Cursors.GetOrAdd(pointer.File, f =>
            {
                try { return ImageCodec.Decode(f).Image; }
                // one broken file doesn't take the program down: it's logged, and the arrow stands in for it
                catch (Exception e) when (e is IOException or UnauthorizedAccessException or COMException or InvalidDataException or ArgumentException)
                { Log.Warn("editor", $"cursor shape {Path.GetFileName(f)}: {e.Message}"); return null; }
            })
          ?? Arrow;

    /// <summary>The click ripple's ring at its final size.</summary>
    public static BgraImage RippleRing => RippleLazy.Value;

    /// <summary>
    /// Outline points are scaled by 8 into the 136×200 canvas, so an outline point at (2, 3) lands
    /// at pixel (16, 24).
    /// </summary>
    static BgraImage MakeArrow() => Draw(136, 200, static (dc, factory) =>
    {
        using var geometry = factory.CreatePathGeometry();
        using (var sink = geometry.Open())
        {
            var outline = PointerImage.ArrowShape.Outline;
            sink.BeginFigure(new((float)(outline[0].X * 8),
                (float)(outline[0].Y * 8)), FigureBegin.Filled);
            for (var i = 1; i < outline.Count; i++)
                sink.AddLine(new((float)(outline[i].X * 8),
                    (float)(outline[i].Y * 8)));
            sink.EndFigure(FigureEnd.Closed);
            sink.Close();
        }
        // round joins and caps all around the outline
        using var stroke = factory.CreateStrokeStyle(new()
        {
            LineJoin = Vortice.Direct2D1.LineJoin.Round,
            StartCap = Vortice.Direct2D1.CapStyle.Round, EndCap = Vortice.Direct2D1.CapStyle.Round
        });

        const float strokeWidth = 19.2f;
        // The white stroke is recorded into a command list so the Shadow effect can blur it as an
        // image input. The context's target is swapped to the list for recording and then
        // restored.
        using var commands = dc.CreateCommandList();
        var target = dc.Target;
        dc.Target = commands;
        using (var white = dc.CreateSolidColorBrush(new(1, 1, 1, 1)))
            dc.DrawGeometry(geometry, white, strokeWidth, stroke);
        dc.Target = target;
        commands.Close();

        // The shadow is drawn first, shifted up by the shape's shadow offset. The white stroke and
        // black fill then go over it, and the fill covers the stroke's inner half, which leaves a
        // 9.6 px white border outside the outline.
        using var shadow = new Shadow(dc) { BlurStandardDeviation = 0.8f, Color = new V4(0, 0, 0, 0.35f) };
        shadow.SetInput(0, commands, true);
        using (var output = shadow.Output)
            dc.DrawImage(output, new V2(0, (float)(-PointerImage.ArrowShape.ShadowOffset.Height)),
                interpolationMode: InterpolationMode.Linear);

        using (var white = dc.CreateSolidColorBrush(new(1, 1, 1, 1)))
            dc.DrawGeometry(geometry, white, strokeWidth, stroke);
        using (var black = dc.CreateSolidColorBrush(new(0, 0, 0, 1)))
            dc.FillGeometry(geometry, black);
        target?.Dispose();
    });

    // a translucent dark ring under a white one
    static BgraImage MakeRipple() => Draw(256, 256, static (dc, factory) =>
    {
        // The 115.2 radius plus half the 19.2 dark stroke reaches 124.8, which stays inside the
        // 128 half-side. The 11.52 white stroke on the same circle leaves 3.84 px of dark showing
        // on each side of it.
        var center = new V2(128, 128);
        const float radius = 115.2f;
        var ellipse = new Ellipse(center, radius, radius);
        using (var shadow = dc.CreateSolidColorBrush(new(0, 0, 0, 0.35f)))
            dc.DrawEllipse(ellipse, shadow, 19.2f);
        using var white = dc.CreateSolidColorBrush(new(1, 1, 1, 1));
        dc.DrawEllipse(ellipse, white, 11.52f);
    });

    /// <summary>
    /// The callback receives a pixel-unit context already cleared to transparent, plus the factory
    /// for geometry. Its drawing is checked at EndDraw, and the returned image holds straight-alpha
    /// BGRA.
    /// </summary>
    static BgraImage Draw(int w, int h, Action<ID2D1DeviceContext, ID2D1Factory1> draw)
    {
        var device = GraphicsDevice.Shared;
        // Direct2D draws premultiplied into this B8G8R8A8 texture; the sprite is read back straight, like a
        // decoded cursor image
        using var texture = device.Device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)w,
            Height = (uint)h,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new(1, 0),
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource
        });
        using (device.ContextLock.EnterScope())
        using (var dc = VideoCompositor.Device2D.CreateDeviceContext(DeviceContextOptions.None))
        {
            // With pixel units and 96 DPI, the callbacks' coordinates map one-to-one onto texture
            // pixels.
            dc.UnitMode = UnitMode.Pixels;
            using var surface = texture.QueryInterface<IDXGISurface>();
            using var target = dc.CreateBitmapFromDxgiSurface(surface, new BitmapProperties1(
                new(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied), 96, 96, BitmapOptions.Target | BitmapOptions.CannotDraw));
            dc.Target = target;
            dc.BeginDraw();
            dc.Clear(new(0, 0, 0, 0));
            dc.AntialiasMode = AntialiasMode.PerPrimitive;
            draw(dc, VideoCompositor.Factory);
            dc.EndDraw().CheckError();
            dc.Target = null;
        }
        var sprite = device.ReadBack(texture);
        for (var y = 0; y < h; y++)
        {
            var row = sprite.Row(y);
            // undo the premultiplication where a pixel is partly covered
            for (var x = 0; x < row.Length; x += 4)
            {
                var a = row[x + 3];
                // Alpha 0 is skipped to avoid dividing by zero, and alpha 255 is skipped because
                // those pixels are already straight.
                if (a is 0 or 255) continue;
                // Rounded division by alpha. For example, with a = 128 and a stored 64, (64·255 +
                // 64) / 128 = 128. The Min keeps a channel that exceeds its alpha from wrapping
                // past 255.
                row[x] = (byte)Math.Min(255, (row[x] * 255 + a / 2) / a);
                row[x + 1] = (byte)Math.Min(255, (row[x + 1] * 255 + a / 2) / a);
                row[x + 2] = (byte)Math.Min(255, (row[x + 2] * 255 + a / 2) / a);
            }
        }
        return sprite;
    }
}
