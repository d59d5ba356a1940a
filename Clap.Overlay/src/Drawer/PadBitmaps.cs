using Vortice.Direct2D1;

namespace Clap.Overlay.Drawer;

/// <summary>A device context of our own for the pad's bitmaps, separate from the overlay's
/// render targets, created on first use.</summary>
public static class PadBitmaps
{
    private static ID2D1DeviceContext? _resources;

    /// <summary>
    /// Built on the shared device, so its bitmaps can be drawn by the overlay's own contexts too.
    /// </summary>
    public static ID2D1DeviceContext Resources =>
        _resources ??= OverlayGraphics.D2DDevice.CreateDeviceContext(DeviceContextOptions.None);
}
