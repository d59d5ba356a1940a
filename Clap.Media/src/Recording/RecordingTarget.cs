using System;
using Clap.Core;
using Clap.Platform;
using Windows.Graphics.Capture;

namespace Clap.Media.Recording;

/// <summary>
/// The thing that can be recorded: a display (whole, or a region of one) or a single window.
/// </summary>
public abstract record RecordingTarget
{
    /// <summary>
    /// A null Region means the whole monitor.
    /// </summary>
    public sealed record Display(MonitorInfo Monitor, CGRect? Region = null) : RecordingTarget;
    /// <summary>
    /// When Viewport is set, only that part of Frame is recorded, and Frame is reported as
    /// WindowStart.
    /// </summary>
    public sealed record Window(nint Hwnd, CGRect Frame, MonitorInfo Monitor, CGRect? Viewport = null) : RecordingTarget;


    /// <summary>The display the target is on.</summary>
    public MonitorInfo Screen => this switch
    {
        Display d => d.Monitor,
        Window w => w.Monitor,
        _ => throw new InvalidOperationException()
    };

    /// <summary>The region the caller asked for, when the target has one.</summary>
    public CGRect? FramedRegion => (this as Display)?.Region;

    /// <summary>A short label for the kind of target.</summary>
    public string Kind => this switch
    {
        Display d => d.Region != null ? "region" : "screen",
        _ => "window",
    };

    /// <summary>
    /// What this target hands to <see cref="RecordingRules.Fit"/>: the size of the region or
    /// monitor for a display, and of the viewport or frame for a window.
    /// </summary>
    public CGSize SourceSize => this switch
    {
        Display d => (d.Region ?? d.Monitor.Bounds).Size,
        Window w => (w.Viewport ?? w.Frame).Size,
        _ => CGSize.Zero
    };

    /// <summary>The frame size the recorder will produce for <paramref name="quality"/>.</summary>
    public (int Width, int Height) ExpectedSize(VideoQuality quality) =>
        RecordingRules.Fit((int)Math.Round(SourceSize.Width), (int)Math.Round(SourceSize.Height),
            quality.MaxSize());

    /// <summary>The refresh rate of the target's display.</summary>
    public int DisplayRate => Screen.RefreshHz;

    /// <summary>
    /// Constructs geometry. <paramref name="videoWidth"/> and <paramref name="videoHeight"/>
    /// are the encoded frame size.
    /// This is the recorded surface's size, which differs from the captured territory size by the display's scale.
    /// </summary>
    public RecordingGeometry Geometry(int videoWidth, int videoHeight) => this switch
    {
        Display d => new RecordingGeometry
        {
            Kind = RecordingGeometry.GeometryKind.Display,
            Area = d.Region ?? d.Monitor.Bounds,
            VideoWidth  = videoWidth,
            VideoHeight = videoHeight,
            BackingScale = d.Monitor.Scale,
            Coords = "win-px"
        },
        Window w => new RecordingGeometry
        {
            Kind = RecordingGeometry.GeometryKind.Window,
            Area = w.Viewport ?? w.Frame,
            VideoWidth  = videoWidth,
            VideoHeight = videoHeight,
            BackingScale = w.Monitor.Scale,
            WindowStart = w.Viewport is not null ? w.Frame : null,
            Coords = "win-px"
        },
        _ => throw new InvalidOperationException()
    };

    /// <summary>
    /// A display is captured through its monitor handle and a window through its hwnd. Any other
    /// subtype throws.
    /// </summary>
    public GraphicsCaptureItem CaptureItem() => this switch
    {
        Display d => ScreenCapture.ForMonitor(d.Monitor.Handle),
        Window w  => ScreenCapture.ForWindow(w.Hwnd),
        _ => throw new InvalidOperationException()
    };

    /// <summary>
    /// The part of the captured content to keep, as a crop box. Without a region or viewport the box is the whole content.
    /// </summary>
    public Vortice.Mathematics.RectI Crop(int contentWidth, int contentHeight)
    {
        // The region or viewport is moved into content-relative coordinates. A region is offset by
        // the monitor's origin, and a viewport by the window frame's origin. Example: region
        // x=2000 on a monitor at x=1920 gives a local x of 80.
        var local = this switch
        {
            Display { Region: { } r, Monitor: var m } => r.OffsetBy(-m.Bounds.X, -m.Bounds.Y),
            Window { Viewport: { } v, Frame: var f } => v.OffsetBy(-f.X, -f.Y),
            _ => new CGRect(0, 0, contentWidth, contentHeight)
        };
        // Clamping the origin to at most size-1 keeps the box inside the content even when the
        // region lies outside it. The Math.Max(0, ...) guard keeps the upper bound from going
        // negative on zero-sized content.
        var x = (int)Math.Clamp(Math.Round(local.MinX), 0, Math.Max(0, contentWidth - 1));
        var y = (int)Math.Clamp(Math.Round(local.MinY), 0, Math.Max(0, contentHeight - 1));
        // The far edge is clamped to at least x+1, so the box is always one pixel wide or more.
        // Example: a region from 1920 to 2000 on 1920-wide content gives x=1919 and r2=1920, a
        // width of 1.
        var r2 = (int)Math.Clamp(Math.Round(local.MaxX), x + 1, Math.Max(x + 1, contentWidth));
        var b2 = (int)Math.Clamp(Math.Round(local.MaxY), y + 1, Math.Max(y + 1, contentHeight));
        // RectI takes a width and height, not a right and bottom edge, so the edges are turned
        // back into sizes here.
        return new Vortice.Mathematics.RectI(x, y, r2 - x, b2 - y);
    }
}
