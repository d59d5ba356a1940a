using Clap.Core;
using Clap.Media;
using Clap.Platform;
using Vortice;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using Vortice.WIC;
using Vortice.DXGI;
using SharpGen.Runtime;

namespace Clap.Overlay.Scratch;

/// <summary>
/// Items through the Direct2D renderer into a picture, and pictures up to the GPU.
/// </summary>
public static class ScratchPictureRenderer
{
    static readonly Vortice.DCommon.PixelFormat Premultiplied = new(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied);

    /// <summary>
    /// How far beyond an item's bounds its drawing is taken to reach when
    /// deciding which tiles it touches.
    /// </summary>
    const double ShadowMargin = 64;

    /// <summary>
    /// Upload staging is capped at 4 MiB per strip; at 4 bytes a pixel and width 4096 that is 256
    /// rows.
    /// </summary>
    const int StripBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Where the renderer stops working through a picture in one piece and draws
    /// it tile by tile instead. A tile never exceeds 8192 pixels or the device's
    /// bitmap limit in either direction. Settable so a test can drive the tiled
    /// path with a small picture.
    /// </summary>
    internal static int TileSize { get; set; } = 4096;

    public static unsafe BgraImage Render(IReadOnlyList<ScratchItem> items, CGRect area, double scale, ScratchColor? background, bool dark, IScratchFonts fonts, Func<ScratchItem, ID2D1Bitmap?> picture, bool exactInk = false)
    {
        var (width, height) = ScratchRenderer.PixelSize(area, scale);
        var image = new BgraImage(width, height);
        // Absent a background, marks are drawn against fully transparent black.
        var clear = background ?? new ScratchColor(0x00000000, 0);
        var drawn = new List<(ScratchItem item, ScratchDrawing drawing, CGRect bounds)>();
        foreach (var item in items)
        {
            var bounds = item.Bounds;
            // Only items whose bounds, grown by 40 points, meet the area are drawn.
            if (!bounds.InsetBy(-40, -40).Intersects(area)) continue;
            drawn.Add((item, new ScratchDrawing(item, dark, fonts, background ?? clear, exactInk), bounds.InsetBy(-ShadowMargin, -ShadowMargin)));
        }
        // A picture is asked for at most once, whatever its tiles overlap.
        var images = new ID2D1Bitmap?[drawn.Count];
        var asked = new bool[drawn.Count];

        // A context of its own per call, so Render shares no target with other callers.
        using var dc = OverlayGraphics.D2DDevice.CreateDeviceContext();
        dc.Dpi = new Size(96, 96);

        // One target, panned to each tile; one staging bitmap the GPU copies a
        // tile into and the CPU reads back. Both are tile-sized, so a picture of
        // any size is rendered in the memory of one tile.
        var tile = (int)Math.Max(1, Math.Min(Math.Min(TileSize, 8192), (long)dc.MaximumBitmapSize));
        // A picture smaller than one tile gets buffers of just its own size.
        int tileWidth = Math.Min(tile, width), tileHeight = Math.Min(tile, height);
        using var backdrop = dc.CreateBitmap(new SizeI(tileWidth, tileHeight), IntPtr.Zero, 0, new BitmapProperties1(Premultiplied, 96, 96, BitmapOptions.Target));
        using var staging = dc.CreateBitmap(new SizeI(tileWidth, tileHeight), IntPtr.Zero, 0, new BitmapProperties1(Premultiplied, 96, 96, BitmapOptions.CpuRead | BitmapOptions.CannotDraw));
        using var wash = dc.CreateSolidColorBrush(new Color4(0, 0, 0, 0));

        // The per-tile pan below is applied as a further transform on top of the
        // world-to-picture map.
        var map = D2DScratchCanvas.M(ScratchRenderer.WorldToPicture(area, scale));
        try
        {
        for (int top = 0; top < height; top += tile)
        for (int left = 0; left < width; left += tile)
        {
            int w = Math.Min(tile, width - left), h = Math.Min(tile, height - top);
            // A tile's pixel extent in overlay points; 512 pixels at scale 2 span 256 points.
            var tileArea = new CGRect(area.MinX + left / scale, area.MinY + top / scale, w / scale, h / scale);

            dc.Target = backdrop;
            dc.BeginDraw();
            // Clear and wash are done untransformed, in tile pixels.
            dc.Transform = System.Numerics.Matrix3x2.Identity;
            dc.Clear(new Color4(0, 0, 0, 0));
            if (background is { A: > 0 } wash_color)
            {
                wash.Color = new Color4((float)wash_color.R, (float)wash_color.G, (float)wash_color.B, (float)wash_color.A);
                // Only the tile's own w×h is washed; an edge tile leaves the rest of the buffer
                // unused.
                dc.FillRectangle(new RawRectF(0, 0, w, h), wash);
            }

            // Pan so this tile's own pixel (0,0) sits at the tile origin.
            var canvas = new D2DScratchCanvas(dc, map * System.Numerics.Matrix3x2.CreateTranslation(-left, -top), (float)scale);
            for (int index = 0; index < drawn.Count; index++)
            {
                // The shadow-grown bounds decide which tiles an item is drawn in.
                if (!drawn[index].bounds.Intersects(tileArea)) continue;
                int k = index;
                // The picture callback runs only when the drawing needs it, and at most once per
                // item.
                canvas.DrawDrawing(drawn[index].drawing, () =>
                {
                    if (!asked[k])
                    {
                        images[k] = picture(drawn[k].item);
                        asked[k] = true;
                    }
                    return images[k];
                });
            }
            // Any failure reported at end of drawing throws here.
            dc.EndDraw().CheckError();
            // Detached before the copy so the GPU reads a finished tile.
            dc.Target = null;

            // The GPU writes the tile's pixels premultiplied; the picture is not.
            staging.CopyFromBitmap(new System.Drawing.Point(0, 0), backdrop, new System.Drawing.Rectangle(0, 0, w, h)).CheckError();
            // Rows are read at the mapped pitch, which may exceed w×4.
            var mapped = staging.Map(MapOptions.Read);
            try
            {
                for (int y = 0; y < h; y++)
                    Unpremultiply(new ReadOnlySpan<byte>((void*)(mapped.Bits + (nint)y * (nint)mapped.Pitch), w * 4), image.Row(top + y).Slice(left * 4, w * 4));
            }
            finally { staging.Unmap(); }
        }
        }
        finally { dc.Target = null; }
        return image;
    }

    // Serializes every use of the shared resource context.
    static readonly Lock ResourceGate = new();

    /// <summary>
    /// Uploads share one device context instead of building their own.
    /// </summary>
    static readonly Lazy<ID2D1DeviceContext> ResourceContext = new(() => OverlayGraphics.D2DDevice.CreateDeviceContext());

    static readonly Lazy<IWICImagingFactory> Wic = new(() => new());

    /// <summary>
    /// A straight-alpha image as a premultiplied GPU bitmap, scaled down to fit
    /// when it exceeds the device's bitmap limit.
    /// </summary>
    public static ID2D1Bitmap1 CreateBitmap(BgraImage image)
    {
        // The shared context is used by one upload at a time.
        using var scope = ResourceGate.EnterScope();
        var context = ResourceContext.Value;
        int max = (int)context.MaximumBitmapSize;
        // Width and height are at least 1 so the size test below never sees zero.
        int width = Math.Max(1, image.Width), height = Math.Max(1, image.Height);
        // An empty image becomes an empty 1×1 bitmap.
        if (image.Width < 1 || image.Height < 1)
            return context.CreateBitmap(new SizeI(1, 1), IntPtr.Zero, 0, new BitmapProperties1(Premultiplied, 96, 96, BitmapOptions.None));
        // An image within the limit is uploaded at full size.
        if (width <= max && height <= max) return Upload(context, image);

        // GPU bitmaps stop at the device's limit, so a larger image is drawn
        // from a copy that fits.
        return UploadScaled(context, image, max);
    }

    static ID2D1Bitmap1 Upload(ID2D1DeviceContext dc, BgraImage image)
    {
        int width = image.Width, height = image.Height;
        var bitmap = dc.CreateBitmap(new SizeI(width, height), IntPtr.Zero, 0, new BitmapProperties1(Premultiplied, 96, 96, BitmapOptions.None));
        try
        {
            // Premultiplied staging sized for one strip, not the whole picture.
            int rows = Math.Max(1, Math.Min(height, StripBytes / (width * 4)));
            var staging = new byte[rows * width * 4];
            for (int top = 0; top < height; top += rows)
            {
                int count = Math.Min(rows, height - top);
                for (int y = 0; y < count; y++)
                    Premultiply(image.Row(top + y), staging.AsSpan(y * width * 4, width * 4));
                // Each strip is written at its own rows of the bitmap.
                bitmap.CopyFromMemory(new System.Drawing.Rectangle(0, top, width, count), staging, (uint)(width * 4)).CheckError();
            }
            return bitmap;
        }
        catch { bitmap.Dispose(); throw; }
    }

    static unsafe ID2D1Bitmap1 UploadScaled(ID2D1DeviceContext dc, BgraImage image, int max)
    {
        int width = image.Width, height = image.Height;
        // The tighter axis sets the factor; 10000×5000 with max 8192 gives 0.8192, so 8192×4096.
        double scale = Math.Min((double)max / width, (double)max / height);
        // Clamped so rounding never gives 0 or exceeds the limit.
        int outWidth = Math.Clamp((int)Math.Floor(width * scale), 1, max);
        int outHeight = Math.Clamp((int)Math.Floor(height * scale), 1, max);
        Log.Info("scratch", $"a {width}×{height} picture is drawn from a {outWidth}×{outHeight} copy (the GPU's bitmaps stop at {max})");

        var factory = Wic.Value;
        fixed (byte* pixels = image.Pixels)
        using (var source = factory.CreateBitmapFromMemory((uint)width, (uint)height, Vortice.WIC.PixelFormat.Format32bppBGRA, (uint)image.Stride, (uint)image.Pixels.Length, (IntPtr)pixels))
        using (var convert = factory.CreateFormatConverter())
        {
            // WIC premultiplies before scaling, so the bitmap gets premultiplied pixels.
            convert.Initialize(source, Vortice.WIC.PixelFormat.Format32bppPBGRA);
            using var scaler = factory.CreateBitmapScaler();
            scaler.Initialize(convert, (uint)outWidth, (uint)outHeight, Vortice.WIC.BitmapInterpolationMode.Fant);
            var bitmap = dc.CreateBitmap(new SizeI(outWidth, outHeight), IntPtr.Zero, 0, new BitmapProperties1(Premultiplied, 96, 96, BitmapOptions.None));
            try
            {
                int rows = Math.Max(1, Math.Min(outHeight, StripBytes / (outWidth * 4)));
                var staging = new byte[rows * outWidth * 4];
                for (int top = 0; top < outHeight; top += rows)
                {
                    int count = Math.Min(rows, outHeight - top);
                    // Pinned only around each copy from the scaler.
                    fixed (byte* strip = staging)
                        scaler.CopyPixels(new RectI(0, top, outWidth, count), (uint)(outWidth * 4), (uint)(count * outWidth * 4), (IntPtr)strip);
                    bitmap.CopyFromMemory(new System.Drawing.Rectangle(0, top, outWidth, count), staging, (uint)(outWidth * 4)).CheckError();
                }
                return bitmap;
            }
            catch { bitmap.Dispose(); throw; }
        }
    }

    internal static void Premultiply(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        for (int i = 0; i + 3 < src.Length; i += 4)
        {
            byte a = src[i + 3];
            // Fully opaque pixels copy through unchanged.
            if (a == 255)
            {
                dst[i] = src[i]; dst[i + 1] = src[i + 1]; dst[i + 2] = src[i + 2]; dst[i + 3] = 255;
                continue;
            }
            // Rounds to nearest: 200 at alpha 128 gives (25600+127)/255 = 100.
            dst[i] = (byte)((src[i] * a + 127) / 255);
            dst[i + 1] = (byte)((src[i + 1] * a + 127) / 255);
            dst[i + 2] = (byte)((src[i + 2] * a + 127) / 255);
            dst[i + 3] = a;
        }
    }

    /// <summary>The GPU gives back premultiplied pixels; a picture on disk is straight.</summary>
    internal static void Unpremultiply(ReadOnlySpan<byte> src, Span<byte> dst)
    {
        for (int i = 0; i + 3 < src.Length; i += 4)
        {
            byte a = src[i + 3];
            if (a == 255)
            {
                dst[i] = src[i]; dst[i + 1] = src[i + 1]; dst[i + 2] = src[i + 2]; dst[i + 3] = 255;
                continue;
            }
            // A transparent pixel's colour cannot be recovered, so it becomes zero.
            if (a == 0) { dst[i] = 0; dst[i + 1] = 0; dst[i + 2] = 0; dst[i + 3] = 0; continue; }
            // Rounded and capped at 255 in case a channel exceeds alpha: 100 at alpha 128 gives
            // 199.
            dst[i] = (byte)Math.Min(255, (src[i] * 255 + a / 2) / a);
            dst[i + 1] = (byte)Math.Min(255, (src[i + 1] * 255 + a / 2) / a);
            dst[i + 2] = (byte)Math.Min(255, (src[i + 2] * 255 + a / 2) / a);
            dst[i + 3] = a;
        }
    }
}
