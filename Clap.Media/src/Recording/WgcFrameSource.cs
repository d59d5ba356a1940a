/*
 * Wraps a CaptureStream as a frame source: captured frames go from the stream straight to onFrame,
 * and the stream's Closed is passed on as this source's own.
 */
using Windows.Graphics.Capture;
using Vortice.Mathematics;

namespace Clap.Media.Recording;

/// <summary>Frames from Windows.Graphics.Capture, through a <see cref="CaptureStream"/>.</summary>
public sealed class WgcFrameSource : IFrameSource
{
    private readonly CaptureStream _stream;
    public WgcFrameSource(GraphicsCaptureItem item, bool pointer, int frameRate, Action<CapturedFrame> onFrame)
    {
        _stream = new CaptureStream(item, pointer, frameRate, onFrame);
        // The handler is read when the stream closes, so subscribers added after construction are
        // still called.
        _stream.Closed += () =>
        {
            Closed?.Invoke();
        };
    }
    public int FramesDelivered => _stream.FramesDelivered;
    public event Action? Closed;
    public void Start() => _stream.Start();
    public void Dispose() => _stream.Dispose();

    /// <summary>
    /// The target's capture item is asked for at each call of the factory, not when For runs.
    /// </summary>
    public static FrameSourceFactory For(RecordingTarget target) => (pointer, rate, onFrame) =>
        new WgcFrameSource(target.CaptureItem(), pointer, rate, onFrame);
}
