using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.Marshalling;
using System.Threading;
using System.Threading.Tasks;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;

using ID3D11Resource = Vortice.Direct3D11.ID3D11Resource;

namespace Clap.Media;

/// <summary>Captures windows and monitors with Windows.Graphics.Capture, reading the frame back as BGRA.</summary>
public static partial class ScreenCapture
{
    /// <summary>
    /// Interface IDs used when asking COM and WinRT objects for these interfaces; each string must
    /// match its interface exactly or the cast fails.
    /// </summary>
    private static readonly Guid IidGraphicsCaptureItem = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid IidInterop = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid IidDxgiAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
    private static readonly Guid IidTexture2D = new("6f15aaf2-d208-4e89-9ab4-489535d34f9c");

    /// <summary>Whether the capture API works on this build (Windows 10, version 1903 and later).</summary>
    public static bool IsSupported => GraphicsCaptureSession.IsSupported();

    /// <summary>Captures one titled window (its movable chrome and shadow come along).</summary>
    public static GraphicsCaptureItem ForWindow(nint hwnd) => CreateItem(hwnd, false);

    /// <summary>Captures a whole monitor, using its physical pixel bounds.</summary>
    public static GraphicsCaptureItem ForMonitor(nint hmonitor) => CreateItem(hmonitor, true);

    /// <summary>
    /// Grabs one frame. <paramref name="crop"/> is in the content's pixels; the frame can come back at the
    /// window's last display size, so the crop is clamped to what the frame holds.
    /// </summary>
    public static async Task<BgraImage> GrabAsync(GraphicsCaptureItem item, bool cursor = false,
        RectI? crop = null, TimeSpan? timeout = null, CancellationToken cancel = default)
    {
        var device = GraphicsDevice.Shared;
        var size = item.Size;

        // The non-free-threaded pool needs us on a dispatcher queue and free-threaded still delivers
        // FrameArrived on a pool thread, so this is safe from any thread.
        using var pool = Direct3D11CaptureFramePool.CreateFreeThreaded(device.WinRTDevice,
            DirectXPixelFormat.B8G8R8A8UIntNormalized, numberOfBuffers: 1, size);

        using var session = pool.CreateCaptureSession(item);
        TrySet(() => session.IsBorderRequired = false);    // Windows 11 paints a capture border otherwise
        TrySet(() => session.IsCursorCaptureEnabled = cursor);

        // Continuations run asynchronously, so the awaiting code never resumes inline on the
        // capture thread that delivered the frame.
        var got = new TaskCompletionSource<BgraImage>(TaskCreationOptions.RunContinuationsAsynchronously);
        pool.FrameArrived += (p, _) =>
        {
            using var frame = p.TryGetNextFrame();
            // Only the first frame counts; later frames are dropped, and disposing them hands the
            // single buffer back to the pool.
            if (frame is null || got.Task.IsCompleted) return;
            try
            {
                using var texture = Texture(frame.Surface);
                var content = frame.ContentSize;
                var r = crop ?? new RectI(0, 0, content.Width, content.Height);
                // Each edge is clamped into the content, and right and bottom never fall below
                // left and top. A crop of (-5, 10, 900, 700) on 800x600 content becomes (0, 10,
                // 800, 600), and a crop wholly outside gives an empty box instead of a negative
                // one.
                int x = Math.Clamp(r.Left, 0, content.Width), y = Math.Clamp(r.Top, 0, content.Height);
                int right = Math.Clamp(r.Right, x, content.Width), bottom = Math.Clamp(r.Bottom, y, content.Height);
                // The box's z range 0..1 selects the texture's single depth slice.
                got.TrySetResult(device.ReadBack(texture, new Box(x, y, 0, right, bottom, 1)));
            }
            catch (Exception ex) { got.TrySetException(ex); }
        };

        // The handler is attached before the capture starts, so the first frame cannot arrive
        // unobserved.
        session.StartCapture();
        // With no frame by the timeout, default 3 seconds, this throws TimeoutException; disposing
        // the session and pool then ends the capture.
        return await got.Task.WaitAsync(timeout ?? TimeSpan.FromSeconds(3), cancel).ConfigureAwait(false);
    }

    private static void TrySet(Action set)
    {
        // Some builds do not expose the property; it is a nicety, not a requirement.
        try { set(); }
        catch (Exception e) when (e is not OutOfMemoryException) { }
    }
}
