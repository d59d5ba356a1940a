using System;
using System.Collections.Generic;
using System.Threading;
using Clap.Platform;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using WinCapture = Windows.Graphics.Capture.GraphicsCaptureItem;

namespace Clap.Media.Recording;

/// <summary>
/// One window's video stream: a <see cref="Direct3D11CaptureFramePool"/> + session delivering
/// BGRA 8-bit frames on thread-pool threads. A window's stream delivers frames when its content
/// changes (<c>MinUpdateInterval</c> caps the rate, dirty rects say which part changed).
/// </summary>
public sealed class CaptureStream : IDisposable
{
    private readonly WinCapture _item;
    private readonly Action<CapturedFrame> _onFrame;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _session;
    private readonly Lock _gate = new();
    private SizeInt32 _poolSize;
    private bool _stopped;

    /// <summary>The capture item went away — the source window closed, was destroyed, etc.</summary>
    public event Action? Closed;

    public CaptureStream(WinCapture item, bool cursor, int maxFramesPerSecond, Action<CapturedFrame> onFrame)
    {
        _item = item;
        _onFrame = onFrame;
        // The pool starts at the item's size; OnFrameArrived compares each frame's ContentSize
        // against this to detect a resize.
        _poolSize = item.Size;
        // Free-threaded, not *Pool.Create (which needs a DispatcherQueue off the UI thread):
        // frames arrive on thread-pool threads — the encoder's threads.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            GraphicsDevice.Shared.WinRTDevice,
            DirectXPixelFormat.B8G8R8A8UIntNormalized,
            3,
            _poolSize);
        _pool.FrameArrived += OnFrameArrived;
        _session = _pool.CreateCaptureSession(item);
        // Best-effort knobs (each one guards a mode the platform doesn't have).
        Try(() => _session.IsBorderRequired = false);
        Try(() => _session.IsCursorCaptureEnabled = cursor);
        // 10% headroom so a 60 fps arrival doesn't straddle the ticks and land one short.
        Try(() => _session.MinUpdateInterval = TimeSpan.FromSeconds(0.9 / maxFramesPerSecond));
        Try(() => _session.DirtyRegionMode = GraphicsCaptureDirtyRegionMode.ReportOnly);
        // Raised on whatever thread the item signals; subscribers must not assume the UI thread.
        _item.Closed += (_, _) => Closed?.Invoke();
    }

    public int FramesDelivered { get; private set; }

    public void Start() => _session!.StartCapture();

    private void OnFrameArrived(Direct3D11CaptureFramePool pool, object a)
    {
        // Take the next frame, hand it on, detach from the pool promptly
        // (Dispose returns the buffer — a forgotten frame leaks a GPU surface).
        using var frame = pool.TryGetNextFrame();
        // Null when the pool has nothing queued, e.g. a second FrameArrived raced this one to the
        // last frame.
        if (frame is null) return;
        // Serialises delivery with Dispose, so no frame reaches the handler after _stopped is set.
        lock (_gate)
        {
            if (_stopped) return;
            // The window resized: the pool's buffers are stale — recreate them at the new size.
            var size = frame.ContentSize;
            if (size.Width != _poolSize.Width || size.Height != _poolSize.Height)
            {
                _poolSize = size;
                // The current frame still holds its old buffer; the new size takes effect on later
                // frames.
                pool.Recreate(GraphicsDevice.Shared.WinRTDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 3, size);
            }
            using var texture = ScreenCapture.Texture(frame.Surface);
            // Counts frames handed on, including ones whose handler then throws.
            FramesDelivered++;
            try
            {
                IReadOnlyList<RectInt32>? dirty = null;
                Try(() => dirty = frame.DirtyRegions); // newer Windows — else "everything changed"
                // The texture is disposed when this method returns, so the handler must copy or
                // finish with it before returning.
                _onFrame(new CapturedFrame(texture, frame.SystemRelativeTime, size, dirty));
            }
            catch (Exception ex) { Log.Error("capture", "frame handler failed", ex); }
        }
    }

    private static void Try(Action a)
    {
        try { a(); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            // Set under the lock first, so a frame already waiting on the gate sees it and returns
            // instead of touching the disposed pool.
            _stopped = true;
            _session?.Dispose();
            _session = null;
            if (_pool is { } pool)
            {
                pool.FrameArrived -= OnFrameArrived;
                pool.Dispose();
                _pool = null;
            }
        }
    }
}
