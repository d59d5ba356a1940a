using Clap.Core;
using Clap.Media;
using Clap.Overlay;
using Clap.Platform;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using static Windows.Win32.UI.WindowsAndMessaging.WINDOW_LONG_PTR_INDEX;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Clap.App.Frame;

/// <summary>One per monitor, showing that monitor's freeze. The overlay the owner holds as active also draws the
/// loupe; where the loupe goes is up to the owner.</summary>
public sealed class EyedropperOverlay : OverlayWindow
{
    /// <summary>
    /// Pointer, button, wheel, key and deactivation events all go to this owner, which also decides
    /// which overlay is active.
    /// </summary>
    private readonly Eyedropper _owner;
    private BgraImage? _frozen;
    private ID2D1Bitmap1? _bitmap;

    public MonitorInfo Monitor { get; }
    public int FrozenWidth { get; }
    public int FrozenHeight { get; }
    public bool NeedsDrawing { get; set; }

    internal ID2D1Bitmap1? FrozenBitmap => _bitmap;

    public EyedropperOverlay(Eyedropper owner, MonitorInfo monitor, BgraImage frozen)
        : base(monitor.Bounds, OverlayStyle.ExcludeFromCapture, "Clap Eyedropper")
    {
        _owner = owner; Monitor = monitor; _frozen = frozen;
        FrozenWidth = frozen.Width; FrozenHeight = frozen.Height;
    }

    /// <summary>The colour under a screen pixel, read from the frozen copy of this monitor.</summary>
    public SrgbColor? ColourAt(EyedropperLoupe.Pixel p)
    {
        // Read into a local once, so a Dispose that clears the field cannot leave a null image
        // between the check and the read.
        var frozen = _frozen;
        if (frozen is null) return null;
        // The pixel is in screen coordinates and the frozen image starts at this overlay's frame,
        // so the frame origin is subtracted first.
        int x = p.X - (int)Frame.X, y = p.Y - (int)Frame.Y;
        // A pixel off this monitor has no colour here and gives null rather than a clamped edge
        // colour.
        if (x < 0 || y < 0 || x >= frozen.Width || y >= frozen.Height) return null;
        var (r, g, b, _) = frozen.At(x, y);
        // Channels are scaled from 0–255 to 0–1, so 255 gives 1.0 and 128 gives about 0.502; alpha
        // is always 1 whatever the frozen alpha was.
        return new SrgbColor(r / 255.0, g / 255.0, b / 255.0, 1);
    }

    protected override void Draw(ID2D1DeviceContext dc)
    {
        var frozen = _frozen;
        if (frozen is null) return;
        // The GPU bitmap is made on the first draw and kept until Dispose.
        _bitmap ??= Clap.Overlay.Draw.Bitmap(dc, frozen);
        // The freeze is in pixels and the context in points, so it is drawn at its size in points: one of its
        // pixels per pixel of the screen.
        dc.DrawBitmap(_bitmap!, new Rect(0, 0, (float)(frozen.Width / Scale), (float)(frozen.Height / Scale)), 1f, BitmapInterpolationMode.NearestNeighbor, null);
        // Only the overlay the owner holds as active draws the loupe, so it shows on one monitor
        // at a time.
        if (ReferenceEquals(_owner.Active, this)) _owner.DrawLoupe(dc, this, _bitmap!);
    }

    protected override void OnMouseMove(OverlayMouse m) => _owner.PointerMoved(m.Screen);
    protected override void OnMouseDown(OverlayMouse m) => _owner.Pressed(m.Button, m.Screen);
    protected override void OnMouseUp(OverlayMouse m) => _owner.Released(m.Button, m.Screen);
    protected override void OnMouseWheel(OverlayMouse m) => _owner.Wheel(m.WheelDelta);
    protected override void OnKeyDown(uint vk, bool repeat) => _owner.Key(vk);

    protected override void OnDeactivated() => _owner.Deactivated();

    public override void Dispose()
    {
        // The bitmap is released and both references are cleared before the base dispose, so later
        // draws and colour reads return early.
        _bitmap?.Dispose(); _bitmap = null; _frozen = null!;
        base.Dispose();
    }
}
