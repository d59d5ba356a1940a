using System.Diagnostics;
using Clap.Core;
using Clap.Media.Recording;
using Clap.Scroll;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Foundation;

namespace Clap.Media.ScrollCapture;

/// <summary>
/// Frames of a window from one open WGC subscription. The latest frame is kept as plain bytes
/// under a lock and handed out as `PixelFrame`s, together with a count of the frames whose
/// content changed.
/// </summary>
public sealed partial class FrameSource : IScrollFrames<PixelFrame>, IDisposable
{
    private readonly nint _hwnd;
    private readonly RectI _source;
    private CaptureStream? _stream;
    private ID3D11Texture2D? _staging;
    private int _stagingW;
    private int _stagingH;
    private byte[]? _latest;
    private byte[]? _back;
    private int _w;
    private int _h;
    private byte[]? _thumb;
    private double _lastChange;
    private int _changes;
    private int _frames;

    public string? Failure { get; private set; }

    private readonly System.Threading.Lock _lock = new();

    public FrameSource(nint hwnd, CGRect sourceRect)
    {
        _hwnd = hwnd;
        // Rounded to whole pixels before truncating, so the source box has integer edges.
        CGRect r = sourceRect.Integral;
        _source = new RectI((int)r.X, (int)r.Y, (int)r.Width, (int)r.Height);
    }

    public int PixelWidth => _source.Width;
    public int PixelHeight => _source.Height;

    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    public static double Now => Clock.Elapsed.TotalSeconds;

    /// <summary>
    /// Opens the window's capture stream and waits up to 1.5 s for a first frame. Not getting one
    /// in time does not stop the stream: the frame may still arrive a moment later.
    /// </summary>
    public async Task StartAsync()
    {
        var stream = new CaptureStream(ScreenCapture.ForWindow(_hwnd), false, 60, OnFrame);
        // The message is shown when the window's capture item closes, such as when the window goes
        // away.
        stream.Closed += () => Failure = "That window is no longer available";
        _stream = stream;
        stream.Start();
        await WaitForFrameAsync(1.5).ConfigureAwait(false);
    }

    public void Stop()
    {
        CaptureStream? stream = _stream;
        _stream = null;
        // Before the readback texture: `CaptureStream` callbacks never outlive it.
        stream?.Dispose();
        // Buffers and texture are cleared under the lock so `CurrentFrame` never sees
        // half-released state.
        lock (_lock) { _latest = _back = null; _staging?.Dispose(); _staging = null; }
    }

    public void Dispose() => Stop();

    public (double At, int Changed, int Count) Motion { get { lock (_lock) return (_lastChange, _changes, _frames); } }
    public int MotionCount => Motion.Changed;

    public PixelFrame? CurrentFrame()
    {
        lock (_lock)
        {
            if (_latest is not { } bytes) return null;
            // The frame wraps the shared buffer, not a copy, and holds exactly `_w * _h * 4` bytes
            // even if the buffer is larger.
            return new PixelFrame(_w, _h, bytes.AsSpan(0, _w * _h * 4), _w * 4);
        }
    }

    /// <summary>
    /// Copies the source rectangle of a captured frame into the readback texture and keeps its
    /// bytes as the latest frame; a frame whose motion thumbnail moved from the last counts as
    /// a change.
    /// </summary>
    private void OnFrame(CapturedFrame frame)
    {
        var gfx = GraphicsDevice.Shared;
        // The rectangle is clipped to what the frame holds: the window may have shrunk.
        int left = Math.Clamp(_source.Left, 0, frame.ContentSize.Width), top = Math.Clamp(_source.Top, 0, frame.ContentSize.Height);
        int w = Math.Clamp(_source.Right, left, frame.ContentSize.Width) - left;
        int h = Math.Clamp(_source.Bottom, top, frame.ContentSize.Height) - top;
        if (w <= 0 || h <= 0) return;
        lock (_lock)
        {
            if (_staging is null || _stagingW != w || _stagingH != h)
            {
                _staging?.Dispose();
                _staging = gfx.Device.CreateTexture2D(new Texture2DDescription
                {
                    Width = (uint)w, Height = (uint)h, MipLevels = 1, ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
                    Usage = ResourceUsage.Staging, CPUAccessFlags = CpuAccessFlags.Read,
                });
                (_stagingW, _stagingH) = (w, h);
            }
            byte[] back = _back is { } b && b.Length >= w * h * 4 ? b : new byte[w * h * 4];
            using (gfx.ContextLock.EnterScope())
            {
                gfx.Context.CopySubresourceRegion(_staging, 0, 0, 0, 0, frame.Texture, 0, new Box(left, top, 0, left + w, top + h, 1));
                var mapped = gfx.Context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
                try
                {
                    for (int y = 0; y < h; y++)
                        System.Runtime.InteropServices.Marshal.Copy(mapped.DataPointer + y * (nint)mapped.RowPitch, back, y * w * 4, w * 4);
                }
                finally { gfx.Context.Unmap(_staging, 0); }
            }
            byte[] thumb = FrameMotion.Thumbnail(back, w, h, w * 4);
            _frames++;
            if (_thumb is null || _w != w || _h != h || FrameMotion.Changed(_thumb, thumb))
            {
                _changes++;
                _lastChange = Now;
            }
            _thumb = thumb;
            // The buffers swap: the one handed out last becomes the next to fill.
            _back = _latest;
            _latest = back;
            (_w, _h) = (w, h);
        }
    }

    private async Task<bool> WaitForFrameAsync(double timeout)
    {
        double end = Now + timeout;
        while (Now < end)
        {
            lock (_lock) if (_latest != null) return true;
            await Task.Delay(10).ConfigureAwait(false);
        }
        return false;
    }

    /// <summary>Returns true as soon as the count of changed frames passes `after`. Polled rather
    /// than signalled: a `TaskCompletionSource` per settle, fired from the capture callback, is going
    /// to be resumed synchronously on that callback unless every wait remembers to detach its
    /// members.</summary>
    public async Task<bool> WaitForMotionAsync(int after, double timeout)
    {
        double end = Now + timeout;
        while (Now < end)
        {
            if (MotionCount > after) return true;
            await Task.Delay(4).ConfigureAwait(false);
        }
        return false;
    }

    /// <summary>
    /// The frame once `quiet` seconds have passed with no content change — or the newest frame at
    /// `timeout`.
    /// </summary>
    public async Task<PixelFrame?> SettledFrameAsync(double quiet, double timeout)
    {
        double start = Now;
        while (Now - start < timeout)
        {
            // Returns once no change has been seen for `quiet` seconds, or the timeout elapses,
            // whichever comes first.
            if (Now - Motion.At >= quiet) break;
            await Task.Delay(6).ConfigureAwait(false);
        }
        return CurrentFrame();
    }
}
