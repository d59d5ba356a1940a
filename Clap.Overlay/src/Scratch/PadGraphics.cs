using Vortice.Direct2D1;

namespace Clap.Overlay.Scratch;

/// The per-frame drawing context handed through the whole view tree: the
/// D2D device context, whether the pass draws for the dark appearance, and
/// the device-pixel scale.
public sealed class PadGraphics(ID2D1DeviceContext context,
                                bool dark, double scale, double? now = null)
{
    public ID2D1DeviceContext Context { get; } = context;
    public bool Dark { get; } = dark;
    public double Scale { get; } = scale;
    /// The frame's single clock reading, so every view animates on one
    /// timeline. A test passes a fixed instant so an animating frame draws the
    /// same every run.
    public double Now { get; } = now ?? FrameClock.Now;
}
