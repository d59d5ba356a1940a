using Clap.Core;
using Clap.Core.Imaging;
using Clap.Scroll;

namespace Clap.Media.ScrollCapture;

/// <summary>
/// Registers frames against what has already been assembled and turns the result into the tall
/// image.
/// </summary>
public sealed class StitchPipeline : IScrollStitch<PixelFrame>, IDisposable
{
    private readonly TileLayout _layout;
    private readonly ScrollCompositor _compositor;
    private readonly int _width;
    private readonly int _height;
    private FrameFeatures _last;

    public int Height => _compositor.Height;
    public int Frames => _compositor.FrameCount;

    /// <summary>The frame and its features, kept until the caller says whether it was taken.</summary>
    private (PixelFrame Frame, FrameFeatures Features)? _pending;

    public StitchPipeline(PixelFrame first, double scale, string scratch)
    {
        _layout = new TileLayout(first.Width, scale);
        _width = first.Width;
        _height = first.Height;
        var features = new FrameFeatures(first, _layout);
        _compositor = new ScrollCompositor(first, features, scratch);
        _last = features;
    }

    public int? Register(PixelFrame frame, int? expected)
    {
        // A frame of a different size is dropped and clears any pending one, so a later `Add` does
        // nothing.
        if (frame.Width != _width || frame.Height != _height)
        {   // A window that resized mid-scroll has nothing comparable behind it.
            _pending = null;
            return null;
        }
        var features = new FrameFeatures(frame, _layout);
        _pending = (frame, features);
        // Frames are registered against the last frame actually added, not the last one offered.
        var result = Registrar.Register(_last, features, new RegistrationOptions(expected, null));
        return result.Outcome switch
        {
            RegistrationOutcome.Matched => result.Offset,
            RegistrationOutcome.NoMotion => 0,
            _ => null,
        };
    }

    public void Add(int offset)
    {
        // Without a pending frame from `Register`, `Add` does nothing, so each registration is
        // added at most once.
        if (_pending is not var (frame, features)) return;
        _compositor.Add(frame, features, offset);
        _last = features;
        _pending = null;
    }

    public ScrollImage Finish() => _compositor.Finish();

    public void Dispose() => _compositor.Dispose();
}
