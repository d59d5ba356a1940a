using Clap.Core;
using Clap.Platform;
using Vortice.Direct2D1;
using Vortice.Mathematics;

namespace Clap.Overlay.Recording;

/// <summary>
/// The red rounded frame drawn around a recording region: a window of its own,
/// sized past the region by the inset, that takes no clicks and stays out of
/// screen capture so the recording does not film its own frame
/// </summary>
public sealed class RegionFrame : OverlayWindow
{
    /// <summary>The inset past the region on each side, the line width and the
    /// corner radius, in points</summary>
    public const double Inset = 2;
    public const double LineWidth = 2;
    public const double Radius = 2;

    public static readonly Color4 Colour = Overlay.Draw.Rgba(0xff, 0x3b, 0x30);

    /// <summary>The region the frame surrounds, in global points</summary>
    public CGRect Region { get; }

    /// <summary>The backing scale is the one of the monitor the frame sits on</summary>
    public RegionFrame(CGRect region, double scale)
        : base(region.InsetBy(-Inset * scale, -Inset * scale).Integral, OverlayStyle.NoActivate | OverlayStyle.ClickThrough | OverlayStyle.ExcludeFromCapture, "Clap recording frame")
    {
        Region = region;
    }

    /// <summary>A frame around the region, scaled for the monitor under the
    /// region's center and shown unless <paramref name="shown"/> is false</summary>
    public static RegionFrame Around(CGRect region, bool shown = true)
    {
        // The scale is taken from the monitor under the region's center; a region spanning
        // monitors uses that one scale.
        var monitor = Monitors.At((int)region.MidX, (int)region.MidY);
        var frame = new RegionFrame(region, monitor.Scale);
        if (shown) frame.Show();
        return frame;
    }

    /// <summary>
    /// The frame never takes a hit, on top of being click-through.
    /// </summary>
    protected override bool HitTest(CGPoint p) => false;

    protected override void Draw(ID2D1DeviceContext dc)
    {
        var size = SizeInPoints;
        // Inset by one point, half the 2-point line width, so the whole stroke stays inside the
        // window.
        var rect = new CGRect(1, 1, size.Width - 2, size.Height - 2);
        Overlay.Draw.Stroke(dc, rect, Radius, Colour, (float)LineWidth);
    }
}
