/*
 * Turns a Windows cursor handle into a BGRA bitmap with a logical size and hotspot. Render reads
 * the cursor's pixel size and hotspot with Info, then either redraws the cursor from its resource
 * at a larger size or keeps the native image, and passes the chosen handle to Draw. Draw paints
 * the cursor twice through the GDI Render overload, once over black and once over white. Combine
 * then recovers color, alpha and inverting pixels from the two results.
 */
using Clap.Core;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.WindowsAndMessaging;
using ICONINFOEXW = Windows.Win32.UI.WindowsAndMessaging.ICONINFOEXW;

namespace Clap.Media.Recording;

/// <summary>
/// The system cursor as a bitmap: the cursor is drawn by DrawIconEx on black
/// and white backdrops and solved per pixel for color and alpha. Inverting
/// pixels become black with a white outline so they stay visible.
/// </summary>
public static class CursorImages
{
    public static unsafe CursorShape? Render(HCURSOR cursor, double monitorScale)
    {
        // If the handle cannot be queried, no shape is returned. Logical size is native pixels
        // divided by the monitor scale, so a 32x32 cursor at scale 1.5 is about 21.33 units wide.
        if (Info(cursor) is not (var nativeWidth, var nativeHeight, var nativeHotspotX, var nativeHotspotY)) return null;
        var size = new CGSize(nativeWidth / monitorScale, nativeHeight / monitorScale);
        // Redraw the cursor from its resource at eight times its logical size
        // and let the composite filter downsample that. The redraw is only
        // used if exactly the requested size comes back; otherwise the native
        // image is drawn.
        var targetWidth = (int)Math.Round(size.Width * 8);
        var targetHeight = (int)Math.Round(size.Height * 8);
        // A redraw is tried only when it would be larger than the native image. In the example
        // above the target is round(21.33 * 8) = 171, which is larger than 32.
        if (targetWidth > nativeWidth && targetHeight > nativeHeight)
        {
            var stretched = PInvoke.CopyImage(new HANDLE(cursor.Value), GDI_IMAGE_TYPE.IMAGE_CURSOR,
                targetWidth, targetHeight, IMAGE_FLAGS.LR_COPYFROMRESOURCE);
            if (!stretched.IsNull)
            {
                // The copy is destroyed in every case, even on success, because Draw has already
                // copied its pixels into a managed array.
                try
                {
                    var requested = new HCURSOR(stretched.Value);
                    // The last CursorShape argument is pixels per logical unit. Here 171 / 21.33
                    // is about 8.02 rather than exactly 8, because the target size was rounded.
                    if (Info(requested) is (var w, var h, _, _) && w == targetWidth && h == targetHeight
                        && Draw(requested, targetWidth, targetHeight) is { } stretchedImage)
                        return new CursorShape(cursor.Value, size.Width, size.Height,
                            nativeHotspotX / monitorScale, nativeHotspotY / monitorScale,
                            targetWidth / size.Width, stretchedImage);
                }
                finally { PInvoke.DestroyCursor(new HCURSOR(stretched.Value)); }
            }
        }
        // In the fallback, pixels per logical unit equal the monitor scale.
        var image = Draw(cursor, nativeWidth, nativeHeight);
        if (image is null) return null;
        return new CursorShape(cursor.Value, size.Width, size.Height,
            nativeHotspotX / monitorScale, nativeHotspotY / monitorScale, monitorScale, image);
    }

    private static unsafe (int width, int height, int hotspotX, int hotspotY)? Info(HCURSOR cursor)
    {
        var icon = new ICONINFOEXW { cbSize = (uint)sizeof(ICONINFOEXW) };
        if (!PInvoke.GetIconInfoEx(new HICON(cursor.Value), &icon)) return null;
        try
        {
            BITMAP bitmap;
            // A monochrome cursor has no color bitmap. Its mask bitmap stacks the AND mask over
            // the XOR mask, so the height below is halved.
            if (PInvoke.GetObject(icon.hbmColor.IsNull ? icon.hbmMask : icon.hbmColor, sizeof(BITMAP), &bitmap) == 0) return null;
            int height = icon.hbmColor.IsNull ? bitmap.bmHeight / 2 : bitmap.bmHeight;
            return (bitmap.bmWidth, height, (int)icon.xHotspot, (int)icon.yHotspot);
        }
        finally
        {
            // GetIconInfoEx returns bitmaps the caller must delete, so both are freed even when
            // GetObject fails.
            if (!icon.hbmColor.IsNull) PInvoke.DeleteObject(icon.hbmColor);
            if (!icon.hbmMask.IsNull) PInvoke.DeleteObject(icon.hbmMask);
        }
    }

    public static BgraImage? Draw(HCURSOR cursor, int w, int h)
    {
        // Empty sizes and sizes over 1024 are rejected before two w*h*4 buffers are allocated.
        if (w <= 0 || h <= 0 || w > 1024 || h > 1024) return null;
        var black = Render(cursor, w, h, 0x00);
        var white = Render(cursor, w, h, 0xFF);
        if (black is null || white is null) return null;
        return Combine(black, white, w, h);
    }

    public static BgraImage Combine(byte[] onBlack, byte[] onWhite, int w, int h)
    {
        BgraImage image = new(w, h);
        bool[] opaque = new bool[w * h];
        byte[] pixels = image.Pixels;
        int i, j, p, r;
        double alpha;
        byte v;
        // A pixel with alpha a reads 255 - a higher on white than on black in each channel, and p
        // sums that gap over three channels. For example, color 200 at alpha 128 reads about 100
        // on black and 227 on white. That gives p = 381, alpha = 128, and a color of 100 * 255 /
        // 128 ≈ 199.
        for (i = 0; i < w * h; i++)
        {
            j = i * 4;
            p = 0; r = 0;
            for (int c = 0; c < 3; c++)
            {
                int d = onBlack[j + c], lit = onWhite[j + c];
                p += lit - d;
                // An inverting pixel turns the black backdrop light and the white backdrop dark. A
                // channel counts when its black reading exceeds its white reading by more than 64,
                // and two of the three channels must count.
                if (d > lit + 64) r++;
            }
            if (r >= 2)
            {
                opaque[i] = true;
                pixels[j] = pixels[j + 1] = pixels[j + 2] = v = 0; pixels[j + 3] = 255;
            }
            else
            {
                alpha = Math.Clamp(255 - p / 3d, 0, 255);
                // Near-zero alpha leaves the pixel untouched, which also avoids dividing by almost
                // nothing.
                if (alpha < 1.0) continue;
                for (int c = 0; c < 3; c++)
                    pixels[j + c] = (byte)Math.Clamp(Math.Round(onBlack[j + c] * 255 / alpha), 0, 255);
                pixels[j + 3] = (byte)Math.Round(alpha);
            }
        }
        // Transparent pixels next to an inverting pixel become opaque white.
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                int k = y * w + x;
                if (pixels[k * 4 + 3] != 0) continue;
                // The opaque flags come only from the first pass, so white outline pixels written
                // here do not spread the outline further.
                if ((x > 0 && opaque[k - 1]) || (x < w - 1 && opaque[k + 1])
                    || (y > 0 && opaque[k - w]) || (y < h - 1 && opaque[k + w]))
                {
                    pixels[k * 4] = pixels[k * 4 + 1] = pixels[k * 4 + 2] = 255;
                    pixels[k * 4 + 3] = 255;
                }
            }
        }
        return image;
    }

    private static unsafe byte[]? Render(HCURSOR cursor, int w, int h, byte background)
    {
        var screen = PInvoke.GetDC(HWND.Null);
        var dc = PInvoke.CreateCompatibleDC(screen);
        PInvoke.ReleaseDC(HWND.Null, screen);
        try
        {
            BITMAPINFO info = default;
            info.bmiHeader.biSize = (uint)sizeof(BITMAPINFOHEADER);
            info.bmiHeader.biWidth = w;
            info.bmiHeader.biHeight = -h; // top-down
            info.bmiHeader.biPlanes = 1;
            info.bmiHeader.biBitCount = 32;
            void* bits;
            var dib = PInvoke.CreateDIBSection(dc, &info, DIB_USAGE.DIB_RGB_COLORS, &bits, HANDLE.Null, 0);
            if (dib.IsNull) return null;
            try
            {
                var previous = PInvoke.SelectObject(dc, dib);
                var span = new Span<byte>(bits, w * h * 4);
                // Every byte of the DIB, including the fourth byte of each pixel, is filled with
                // the backdrop value.
                span.Fill(background);
                var drawn = PInvoke.DrawIconEx(dc, 0, 0, new HICON(cursor.Value), w, h, 0, HBRUSH.Null, DI_FLAGS.DI_IMAGE | DI_FLAGS.DI_MASK);
                // GdiFlush makes GDI finish writing before the bits are copied. The old bitmap is
                // then selected back so the DIB can be deleted.
                PInvoke.GdiFlush();
                PInvoke.SelectObject(dc, previous);
                return drawn ? span.ToArray() : null;
            }
            finally { PInvoke.DeleteObject(dib); }
        }
        finally { PInvoke.DeleteDC(dc); }
    }
}
