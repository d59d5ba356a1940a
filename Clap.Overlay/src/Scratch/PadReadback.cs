using System;
using Clap.Media;
using Vortice.Direct2D1;
using Vortice.DXGI;
using Vortice.Mathematics;
using Format = Vortice.DXGI.Format;

namespace Clap.Overlay.Scratch;

/// <summary>
/// Reads a rendered Direct2D bitmap back into memory as a straight-alpha BGRA image.
///
/// <b>Copied, not aliased.</b> The target is copied into a CPU-readable bitmap and every row
/// is copied out of the mapping into a new image.
/// </summary>
public static class PadReadback
{
    /// <summary><paramref name="target"/> is assumed RENDERED at full canvas bounds.</summary>
    public static unsafe BgraImage Read(ID2D1DeviceContext dc, ID2D1Bitmap1 target, int w, int h)
    {
        var dpi = target.Dpi;
        using var staging = dc.CreateBitmap(new SizeI(w, h), default, 0, new BitmapProperties1(
                new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied),
                dpi.Width, dpi.Height,
                Vortice.Direct2D1.BitmapOptions.CpuRead | Vortice.Direct2D1.BitmapOptions.CannotDraw));
        // The render target cannot be mapped, so it is copied into a CPU-readable staging bitmap
        // first.
        staging.CopyFromBitmap(target);
        var map = staging.Map(Vortice.Direct2D1.MapOptions.Read);
        var dst = new BgraImage(w, h);
        try
        {
            for (var y = 0; y < h; y++)
            {
                // Rows are read at the mapping's pitch, which can exceed w * 4; only the first w *
                // 4 bytes of each row are pixels.
                var src = new ReadOnlySpan<byte>((void*)(map.Bits + y * (long)map.Pitch), w * 4);
                var dstRow = dst.Row(y);
                // Un-premultiply each pixel. A pixel with alpha 0 stays all zero instead of
                // being divided by zero.
                for (var x = 0; x < w * 4; x += 4)
                {
                    var a = src[x + 3];
                    if (a == 0)
                    {
                        dstRow[x] = dstRow[x + 1] = dstRow[x + 2] = dstRow[x + 3] = 0;
                        continue;
                    }
                    // Rounded division back to straight alpha, capped at 255; colour 64 at alpha
                    // 128 gives (16320 + 64) / 128 = 128.
                    dstRow[x] = (byte)Math.Min(255, (src[x] * 255 + a / 2) / a);
                    dstRow[x + 1] = (byte)Math.Min(255, (src[x + 1] * 255 + a / 2) / a);
                    dstRow[x + 2] = (byte)Math.Min(255, (src[x + 2] * 255 + a / 2) / a);
                    dstRow[x + 3] = a;
                }
            }
        }
        finally { staging.Unmap(); }
        return dst;
    }
}
