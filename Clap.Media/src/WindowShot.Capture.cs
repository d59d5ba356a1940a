using System.Numerics;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;
using Clap.Core;
using Clap.Core.Imaging;
using Clap.Platform;
using Vortice.Mathematics;

namespace Clap.Media;

/// <summary>
/// A window captured as an asset: its own pixels with straight alpha, the corners cut to the
/// platform's radius, and either a shadow drawn around it or a crop to a viewport.
/// </summary>
public static class WindowShot
{
    /// <summary>
    /// A viewport always wins over the shadow: with one, the corners are cut but no shadow is
    /// drawn, and without one the shadow follows the flag alone.
    /// </summary>
    public static (bool Cut, WindowCrop? Crop) Plan(bool noShadow, CGRect? viewportInWindow, CGSize windowSize)
    {
        if (viewportInWindow is not { } v) return (!noShadow, null);
        return (false, new WindowCrop(v, windowSize));
    }

    /// <summary>Captures the window as Windows drew it and composes the asset: the corner radius
    /// the platform reports, and its shadow unless the options turn it off or ask for a viewport.</summary>
    public static async Task<WindowShotImage> CaptureAsync(nint hwnd, WindowShotOptions options,
        CancellationToken cancel = default)
    {
        var h = Handle(hwnd);
        double scale = PInvoke.GetDpiForWindow(h) / 96.0;
        // A window that reports no DPI would give a zero scale, which would zero every scaled
        // radius and margin, so it falls back to 1.
        if (scale <= 0) scale = 1;
        CGRect frame = Frame(h);
        var item = ScreenCapture.ForWindow(hwnd);

        // The window's own image as the capture delivers it.
        BgraImage raw = await ScreenCapture.GrabAsync(item, false, null, null, cancel).ConfigureAwait(false);
        // The platform's radius in points, scaled to device pixels.
        double radius = WindowCorners.RadiusPoints(hwnd) * scale;
        // An explicit option decides the shadow style; otherwise the window counts as active only
        // while it is the foreground window.
        bool active = options.Active ?? PInvoke.GetForegroundWindow() == h;

        // A viewport is taken relative to the window's frame and replaces the shadow.
        CGRect? crop = options.Viewport is { } vp
            ? new CGRect(vp.X - frame.X, vp.Y - frame.Y, vp.Width, vp.Height)
            : null;
        var (cut, clip) = Plan(options.NoShadow, crop, new CGSize(frame.Width, frame.Height));

        // With a viewport, `cut` is false, so no shadow is passed and `Compose` crops instead.
        BgraImage image = Compose(raw, radius,
            cut ? (active ? WindowShadow.Active : WindowShadow.Inactive) : null, scale, clip);
        Log.Info("capture", $"window shot {image.Width}×{image.Height} " +
            $"(window {raw.Width}×{raw.Height}, corners {radius / scale:0} pt, " +
            $"{(clip != null ? "viewport" : !cut ? "no shadow" : active ? "active shadow" : "inactive shadow")})");
        // The scale goes with the image so the caller can record its density.
        return new WindowShotImage(image, scale);
    }

    /// <summary>Straightens the capture's alpha and cuts its corners, then either crops it to a
    /// viewport or lays it over its shadow.</summary>
    public static BgraImage Compose(BgraImage raw, double radius, IReadOnlyList<ShadowLayer>? shadow,
        double scale, WindowCrop? crop = null)
    {
        BgraImage window = Unpremultiplied(raw);
        // Corners that already arrive transparent get a nominal radius of 8 logical pixels.
        if (radius <= 0 && CornersCut(window)) radius = 8 * scale;
        if (radius > 0) CutCorners(window, radius);
        if (crop is { } c) // a viewport: the corners were cut at the window edge, where the box ends
        {
            CGRect area = c.Pixels(window.Width, window.Height);
            // An empty or null crop area returns the whole window rather than a zero-sized image.
            return area.IsNull || area.IsEmpty
                ? window : window.Crop((int)area.X, (int)area.Y, (int)area.Width, (int)area.Height);
        }
        if (shadow == null) return window;
        var (left, top, right, bottom) = WindowShadow.Margins(shadow, scale);
        int w = window.Width + left + right, h = window.Height + top + bottom;
        // The shadow covers the padded canvas; the window is placed at the left and top margins.
        float[] alpha = WindowShadow.Render(w, h,
            new CGRect(left, top, window.Width, window.Height), radius, shadow, scale);
        var output = new BgraImage(w, h);
        Parallel.For(0, h, y =>
        {
            Span<byte> row = output.Row(y);
            for (int x = 0; x < w; x++)
            {
                float dc = alpha[y * w + x];
                int sx = x - left, sy = y - top;
                byte r = 0, g = 0, b = 0;
                float aw = 0;
                // The unsigned compare treats negative offsets as out of range, so margin pixels
                // take shadow alone.
                if ((uint)sx < (uint)window.Width && (uint)sy < (uint)window.Height)
                {
                    int at = sy * window.Stride + sx * 4;
                    b = window.Pixels[at]; g = window.Pixels[at + 1]; r = window.Pixels[at + 2];
                    aw = window.Pixels[at + 3] / 255f;
                }
                // Source-over of the window on the shadow: colour is scaled by aw / a so the
                // result stays straight alpha. Example: aw 0.5 over dc 0.5 gives a 0.75 and f 2/3.
                float a = aw + dc * (1 - aw), f = aw / a;
                int o = x * 4;
                // Where neither window nor shadow covers the pixel, a is 0 and f would divide by
                // zero, so the pixel is left fully transparent.
                if (a <= 0) row[o] = row[o + 1] = row[o + 2] = row[o + 3] = 0;
                else
                {
                    row[o] = (byte)Math.Round(b * f);
                    row[o + 1] = (byte)Math.Round(g * f);
                    row[o + 2] = (byte)Math.Round(r * f);
                    row[o + 3] = (byte)Math.Round(a * 255);
                }
            }
        });
        return output;
    }

    /// <summary>WGC frames are premultiplied BGRA; this returns them with straight alpha.</summary>
    public static BgraImage Unpremultiplied(BgraImage raw)
    {
        var straight = new BgraImage(raw.Width, raw.Height);
        for (int y = 0; y < raw.Height; y++)
        {
            var src = raw.Row(y);
            var dst = straight.Row(y);
            for (int x = 0; x < src.Length; x += 4)
            {
                byte a = src[x + 3];
                dst[x + 3] = a;
                // Opaque pixels copy as they are; fully transparent ones get black colour, since
                // there is nothing to divide by.
                if (a == 255 || a == 0) { dst[x] = a == 0 ? (byte)0 : src[x]; dst[x + 1] = a == 0 ? (byte)0 : src[x + 1]; dst[x + 2] = a == 0 ? (byte)0 : src[x + 2]; continue; }
                // Rounded division; a premultiplied channel above its alpha would exceed 255,
                // hence the clamp. Example: 100 at alpha 128 gives 199.
                dst[x] = (byte)Math.Min(255, (src[x] * 255 + a / 2) / a);
                dst[x + 1] = (byte)Math.Min(255, (src[x + 1] * 255 + a / 2) / a);
                dst[x + 2] = (byte)Math.Min(255, (src[x + 2] * 255 + a / 2) / a);
            }
        }
        return straight;
    }

    /// <summary>
    /// All four corner pixels must be under half alpha; images of 2 pixels or less in a side never
    /// count.
    /// </summary>
    public static bool CornersCut(BgraImage image) =>
        image.Width > 2 && image.Height > 2 &&
        image.At(0, 0).A < 128 && image.At(image.Width - 1, 0).A < 128 &&
        image.At(0, image.Height - 1).A < 128 && image.At(image.Width - 1, image.Height - 1).A < 128;

    /// <summary>Cuts the four corners with an anti-aliased rounded-rect coverage, never raising the
    /// alpha that is already there.</summary>
    public static void CutCorners(BgraImage image, double radius)
    {
        // The radius is capped at half the shorter side so the four corner arcs never overlap.
        radius = Math.Min(radius, Math.Min(image.Width, image.Height) / 2.0);
        int reach = (int)Math.Ceiling(radius);
        var area = new CGRect(0, 0, image.Width, image.Height);
        for (int y = 0; y < reach; y++)
            for (int x = 0; x < reach; x++)
            {
                // One pass over a reach×reach square touches the same offset in all four corners
                // by mirroring.
                foreach (var (cx, cy) in new[] { (x, y), (image.Width - 1 - x, y),
                        (x, image.Height - 1 - y), (image.Width - 1 - x, image.Height - 1 - y) })
                {
                    double coverage = WindowShadow.Coverage(cx + 0.5, cy + 0.5, area, radius);
                    int at = cy * image.Stride + cx * 4;
                    // Min keeps existing transparency, so cutting twice or over a corner already
                    // cut never makes it more opaque.
                    byte a = (byte)Math.Min(image.Pixels[at + 3], Math.Round(coverage * 255));
                    image.Pixels[at + 3] = a;
                    // A fully cut pixel keeps none of the window's color.
                    if (a == 0) image.Pixels[at] = image.Pixels[at + 1] = image.Pixels[at + 2] = 0;
                }
            }
    }

    private static unsafe HWND Handle(nint hwnd) => new((void*)hwnd);

    /// <summary>The window's extended frame bounds, or its window rect where DWM cannot say.</summary>
    private static unsafe CGRect Frame(HWND h)
    {
        RECT bounds;
        if (PInvoke.DwmGetWindowAttribute(h, DWMWINDOWATTRIBUTE.DWMWA_EXTENDED_FRAME_BOUNDS,
                &bounds, (uint)sizeof(RECT))
            .Failed)
            PInvoke.GetWindowRect(h, out bounds);
        return new CGRect(bounds.left, bounds.top, bounds.right - bounds.left, bounds.bottom - bounds.top);
    }
}
