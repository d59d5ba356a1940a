using Clap.Core;
using Clap.Platform;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Clap.Media;

/// <summary>
/// A screen region as the picker hands it over: no window, so no shadow and no cut corners.
/// </summary>
public static class RegionShot
{
    /// <summary>Captures the rectangle off the monitor that holds its center, as an opaque image.</summary>
    public static async Task<BgraImage> CaptureAsync(CGRect rect, CancellationToken cancel = default)
    {
        // The monitor under the rect's center; the source area is taken relative to it.
        var monitor = Monitors.At((int)rect.MidX, (int)rect.MidY);
        // Coordinates are truncated to whole pixels, relative to the chosen monitor; a rect
        // spanning monitors is clipped to that one.
        var source = new RectI(
            (int)(rect.X - monitor.Bounds.X), (int)(rect.Y - monitor.Bounds.Y),
            (int)rect.Width, (int)rect.Height);
        // Windows Graphics Capture, not BitBlt: a blit comes back black over
        // hardware-accelerated surfaces.
        var item = ScreenCapture.ForMonitor(monitor.Handle);
        BgraImage image = await ScreenCapture.GrabAsync(item, false, source, null, cancel).ConfigureAwait(false);
        // Screen pixels are treated as fully opaque, whatever alpha the capture left in them.
        image.MakeOpaque();
        return image;
    }
}
