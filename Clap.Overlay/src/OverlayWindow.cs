using System.Runtime.InteropServices;
using System.Collections.Immutable;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using Windows.Win32.UI.WindowsAndMessaging;
using Clap.Core;
using Clap.Platform;
using GDI = Windows.Win32.Graphics.Gdi;
using Microsoft.Win32.SafeHandles;
using Clap.Media;
using DComp = Vortice.DirectComposition;
using Clap.Media.Editing;
using DW = Vortice.DirectWrite;
using DXGI = Vortice.DXGI;
using D2D = Vortice.Direct2D1;
using WM = Windows.Win32.PInvoke;

namespace Clap.Overlay;

/// <summary>A borderless, topmost tool window drawn with Direct2D into a DirectComposition swap chain.
/// Subclasses draw by overriding <see cref="Draw"/> and receive mouse and keyboard callbacks. The window
/// has no taskbar entry and, unless its style says otherwise, never activates. <see cref="Frame"/> is in
/// screen coordinates; <see cref="Scale"/> is the window's DPI scale.</summary>
public abstract class OverlayWindow : IDisposable
{
    /// <summary>
    /// Kept in a static field so the delegate handed to RegisterClassEx stays alive for as long as
    /// the class can call it.
    /// </summary>
    static WNDPROC? _proc;
    const uint WM_APP_FRAME = WM.WM_APP + 70;   // the frame-latency wait fired (posted — no work in the wait's thread)
    static readonly string ClassName = $"ClapOverlay-{Environment.ProcessId}";
    /// <summary>
    /// Maps a window handle to its object. Messages sent during CreateWindowEx arrive before the
    /// entry exists and fall through to DefWindowProc.
    /// </summary>
    static readonly Dictionary<nint, OverlayWindow> Live = new();
    readonly OverlayStyle _style;
    HWND _hwnd;
    DComp.IDCompositionDevice? _dcomp;
    DComp.IDCompositionTarget? _target;
    DComp.IDCompositionVisual? _visual;
    DXGI.IDXGISwapChain1? _swap;
    D2D.ID2D1DeviceContext? _dc;
    D2D.ID2D1Bitmap1? _targetBitmap;
    double _targetScale;
    int _bufferW, _bufferH;         // backbuffer pixels; Frame is in points, so their ratio is the DPI scale
    bool _tracking;                 // TrackMouseEvent is armed (to get WM_MOUSELEAVE only for times the pointer has been over the window)
    bool _visible;                  // Show/Hide
    FrameLatencyWait? _frameReady;     // the swap chain's frame-latency waitable, or null when the overlay doesn't follow the pointer (those present eagerly)
    bool _mayPresent;                 // ... and the wait has come up — consumed by the next Render
    RegisteredWaitHandle? _waiting;     // the waiter that fires it (WRITE-ONLY — Unregister is sent and never waited for)
    bool _invalid;                      // a change arrived while a Present was in flight — redraw when it lands

    [DllImport("kernel32.dll")]           // a zero-timeout poll of the waitable
    static extern uint WaitForSingleObject(nint handle, uint milliseconds);

    protected abstract void Draw(D2D.ID2D1DeviceContext dc);

    public HWND Handle => _hwnd;
    public OverlayStyle Style => _style;

    /// <summary>The window rect, in screen points, desktop space.</summary>
    public CGRect Frame { get; private set; }
    public CGSize SizeInPoints => new(Frame.Width / Scale, Frame.Height / Scale);
    public double Scale { get; private set; } = 1;   // backbuffer pixels per point

    /// <summary>The window is shown: set by <see cref="Show"/>, cleared by <see cref="Hide"/>.</summary>
    public bool IsVisible => _visible;

    /// <summary>Diagnostics: counts <c>Render</c> calls that got as far as presenting.</summary>
    internal int FramesPresented { get; private set; }

    /// <summary>The present queue: the maximum frame latency, and whether a frame-latency waitable paces it;
    /// (0, false) when there's no swap chain.</summary>
    internal (int, bool) FrameQueue()
    {
        if (_swap is null) return (0, false);
        if (_frameReady is null)
        {
            // Without a waitable, the queue depth is set per device, not per swap chain.
            using var device = Clap.Media.GraphicsDevice.Shared.Device.QueryInterface<DXGI.IDXGIDevice1>();
            return ((int)device.MaximumFrameLatency, false);
        }
        using var sc2 = _swap.QueryInterface<DXGI.IDXGISwapChain2>();
        return ((int)sc2.MaximumFrameLatency, true);
    }

    /// <summary>Move and resize to a frame in screen points, then redraw.</summary>
    public void SetFrame(CGRect frame)
    {
        Frame = frame;
        // HWND(-1) is HWND_TOPMOST, so every move also re-asserts the window's topmost place.
        PInvoke.SetWindowPos(_hwnd, new HWND(-1), (int)frame.X, (int)frame.Y,
            Math.Max(1, (int)frame.Width), Math.Max(1, (int)frame.Height), SET_WINDOW_POS_FLAGS.SWP_NOACTIVATE);
        var d = PInvoke.GetDpiForWindow(_hwnd);        // the backing scales per monitor
        // GetDpiForWindow returns 0 on failure, and then the old scale is kept. For example, 144
        // gives 1.5.
        if (d > 0) Scale = d / 96.0;
        ResizeBuffers();
        Render();
    }

    /// <summary>Present and raise — the overlay stays up across calls (see <see cref="IsVisible"/>).</summary>
    public void Show()
    {
        Render();
        var cmd = _style.HasFlag(OverlayStyle.Activates) ? SHOW_WINDOW_CMD.SW_SHOW : SHOW_WINDOW_CMD.SW_SHOWNOACTIVATE;
        PInvoke.ShowWindow(_hwnd, cmd);
        if (_style.HasFlag(OverlayStyle.Activates)) PInvoke.SetForegroundWindow(_hwnd);
        _visible = true;
    }
    public void Hide()
    {
        PInvoke.ShowWindow(_hwnd, SHOW_WINDOW_CMD.SW_HIDE);
        _visible = false;
    }

    /// <summary>Draw and present now: calls <see cref="Draw"/> into the swap chain's back buffer, presents
    /// without waiting for vblank and commits the composition.</summary>
    public void Render()
    {
        if (_swap is null || _dc is null) return;
        _invalid = false;
        try
        {
            // The bitmap has the DPI built into it, so it is rebuilt whenever Scale changes, as
            // well as after a resize drops it.
            if (_targetBitmap is null || _targetScale != Scale)
            {
                _targetBitmap?.Dispose();
                // The DXGI back-buffer surface, attached to THIS device context, in points.
                using var surface = _swap.GetBuffer<DXGI.IDXGISurface>(0);
                var bp = new D2D.BitmapProperties1(new Vortice.DCommon.PixelFormat(DXGI.Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied),
                    96f * (float)Scale, 96f * (float)Scale,
                    Vortice.Direct2D1.BitmapOptions.Target | Vortice.Direct2D1.BitmapOptions.CannotDraw);
                _targetBitmap = _dc.CreateBitmapFromDxgiSurface(surface, bp);
                _targetScale = Scale;
            }
            _dc.Target = _targetBitmap;
            _dc.Dpi = new(96f * (float)Scale, 96f * (float)Scale);
            _dc.BeginDraw();
            _dc.Clear(new Vortice.Mathematics.Color4(0, 0, 0, 0));   // premultiplied — all transparent
            Draw(_dc);
            _dc.EndDraw().CheckError();
            // A back buffer still bound to the context could not be resized or presented cleanly.
            _dc.Target = null;           // detach before presenting
            if (_frameReady is not null)
            {
                // This present spends the waitable's count: take it now unless an earlier check already
                // did or a wait for it is pending.
                if (!_mayPresent && _waiting is null) _mayPresent = CanPresentNow();
                // Clear the flag before presenting so that one signal pays for exactly one
                // present.
                _mayPresent = false;
            }
            // Interval 0: don't wait for vblank; the frame-latency wait does the pacing.
            _swap.Present(0).CheckError();
            _dcomp!.Commit().CheckError();
            FramesPresented++;
        }
        catch (Exception e) { Log.Error("overlay", $"{GetType().Name} render failed", e); }
    }

    /// <summary>Re-presents when the compositor has finished with an in-flight frame (see <see cref="RequestFrame"/>).</summary>
    void FrameReady()
    {
        // Pass null so Unregister does not block. The registration has already fired once, so only
        // the bookkeeping is dropped here.
        _waiting?.Unregister(null); // write-only — NO WaitForWhenCompleted (recursive loop deadlock)
        _waiting = null;
        // The thread-pool wait already took the count, so the next Render must not poll again.
        _mayPresent = true;   // the present is complete — the next call consumes the signal
        if (_invalid) Render();
    }

    public void RequestFrame()
    {
        // Overlays without a waitable have nothing to pace against and draw immediately.
        if (_frameReady is null) { Render(); return; }
        _invalid = true;
        // Only one wait is armed at a time. Setting _invalid above is enough, because FrameReady
        // redraws when it sees the flag.
        if (_waiting is not null) return;   // a present in flight — the wait will present and redraw, via _invalid
        if (!_mayPresent) _mayPresent = CanPresentNow(); // consume the in-flight frame's signal WITHOUT blocking
        if (_mayPresent) { Render(); return; }
        // ... else arm a one-shot wait on the waitable and return to the pump; it posts back to the
        // window's thread, which presents then.
        var hwnd = _hwnd;
        // One-shot wait on the thread pool. The callback only posts a message, so FrameReady and
        // Render always run on the window's thread and never on the pool thread. The hwnd is
        // copied into a local so the callback does not read the field.
        _waiting = ThreadPool.RegisterWaitForSingleObject(_frameReady, (_, _) =>
        {
            PInvoke.PostMessage(hwnd, WM_APP_FRAME, (WPARAM)0, (LPARAM)0);
        }, null, -1, executeOnlyOnce: true);
    }
    /// <summary>
    /// A zero-timeout wait never blocks, and when it succeeds it takes one count from the
    /// frame-latency waitable. Each call that returns true uses up a present slot, so its result
    /// has to be kept in _mayPresent and not thrown away.
    /// </summary>
    bool CanPresentNow() => WaitForSingleObject(_frameReady!.SafeWaitHandle.DangerousGetHandle(), 0) == 0; // WAIT_OBJECT_0 = signalled

    /// <summary>Wraps the swap chain's frame-latency waitable handle for the thread-pool wait.</summary>
    sealed class FrameLatencyWait : WaitHandle
    {
        public FrameLatencyWait(nint handle) => SafeWaitHandle = new SafeWaitHandle(handle, true);
    }

    protected virtual void OnMouseDown(OverlayMouse m) { }
    protected virtual void OnMouseUp(OverlayMouse m) { }
    protected virtual void OnMouseMove(OverlayMouse m) { }
    protected virtual void OnMouseLeave() { }
    protected virtual void OnMouseWheel(OverlayMouse m) { }
    protected virtual void OnKeyDown(uint vk, bool repeat) { }
    protected virtual void OnKeyUp(uint vk) { }
    protected virtual void OnChar(char c) { }
    protected virtual void OnDeactivated() { }
    protected virtual void OnScaleChanged() => Render();

    protected virtual bool HitTest(CGPoint p) => true;   // the whole window — override to let clicks pass elsewhere

    // ---- plumbing ----
    static void EnsureClass()
    {
        // The class is registered only once per process. Later windows reuse it, and the process
        // id in the name keeps it distinct between processes.
        if (_proc is not null) return;
        _proc = WndProc;
        unsafe
        {
            fixed (char* cls = ClassName) // unique per process
            {
                var wc = new WNDCLASSEXW
                {
                    cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                    style = WNDCLASS_STYLES.CS_DBLCLKS,
                    lpfnWndProc = _proc,
                    hInstance = (HINSTANCE)PInvoke.GetModuleHandle(null).DangerousGetHandle(),
                    lpszClassName = (PCWSTR)cls,
                    hCursor = PInvoke.LoadCursor(HINSTANCE.Null, PInvoke.IDC_ARROW),
                };
                if (PInvoke.RegisterClassEx(in wc) == 0)
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "RegisterClassEx (overlay)");
            }
        }
    }

    protected unsafe OverlayWindow(CGRect frame, OverlayStyle style, string title = "Clap")
    {
        _style = style;
        Frame = frame;
        EnsureClass();

        // With no redirection bitmap, the window shows only what DirectComposition puts on it.
        var ex = WINDOW_EX_STYLE.WS_EX_NOREDIRECTIONBITMAP | WINDOW_EX_STYLE.WS_EX_TOOLWINDOW | WINDOW_EX_STYLE.WS_EX_TOPMOST;
        if (style.HasFlag(OverlayStyle.NoActivate)) ex |= WINDOW_EX_STYLE.WS_EX_NOACTIVATE;
        // WS_EX_TRANSPARENT lets clicks fall through only together with WS_EX_LAYERED, and a
        // layered window needs its attributes set (below) before it shows.
        if (style.HasFlag(OverlayStyle.ClickThrough)) ex |= WINDOW_EX_STYLE.WS_EX_TRANSPARENT | WINDOW_EX_STYLE.WS_EX_LAYERED;

        _hwnd = PInvoke.CreateWindowEx(ex, ClassName, title, WINDOW_STYLE.WS_POPUP,
            (int)frame.X, (int)frame.Y,
            Math.Max(1, (int)frame.Width), Math.Max(1, (int)frame.Height),
            HWND.Null, null, null, null);
        if (_hwnd.IsNull) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "CreateWindowEx (overlay)");
        // From here on WndProc routes messages to this instance.
        lock (Live) Live[_hwnd.Value] = this;

        if (style.HasFlag(OverlayStyle.ClickThrough))
            PInvoke.SetLayeredWindowAttributes(_hwnd, new COLORREF(0), 255, LAYERED_WINDOW_ATTRIBUTES_FLAGS.LWA_ALPHA);
        if (style.HasFlag(OverlayStyle.ExcludeFromCapture))
            PInvoke.SetWindowDisplayAffinity(_hwnd, WINDOW_DISPLAY_AFFINITY.WDA_EXCLUDEFROMCAPTURE);

        // 96 on a non-DPI-aware process, 192 on a 200% one
        Scale = PInvoke.GetDpiForWindow(_hwnd) / 96.0;

        CreateComposition();
    }

    void CreateComposition()
    {
        using var dxgi = Clap.Media.GraphicsDevice.Shared.Device.QueryInterface<DXGI.IDXGIDevice>();
        _dcomp = DComp.DComp.DCompositionCreateDevice<DComp.IDCompositionDevice>(dxgi);
        // The true argument puts the visual above the window's other content.
        _dcomp.CreateTargetForHwnd(_hwnd, true, out _target).CheckError();
        _visual = _dcomp.CreateVisual();
        _target.SetRoot(_visual);

        _dc = OverlayGraphics.D2DDevice.CreateDeviceContext(Vortice.Direct2D1.DeviceContextOptions.None);
        ResizeBuffers();
    }

    void ResizeBuffers()
    {
        // Rounded up so a fractional frame is not clipped, e.g. 100.4 becomes 101. The minimum of
        // 1 keeps the swap chain size nonzero.
        int w = Math.Max(1, (int)Math.Ceiling(Frame.Width)), h = Math.Max(1, (int)Math.Ceiling(Frame.Height));
        // The size has not changed, so the existing buffers and target bitmap stay valid.
        if (_swap is not null && w == _bufferW && h == _bufferH) return;

        // DXGI can resize only once no one holds the back buffer, so both the context target and
        // the bitmap made from it are released first.
        _dc!.Target = null;      // detach before resizing
        _targetBitmap?.Dispose(); _targetBitmap = null;

        var flags = _style.HasFlag(OverlayStyle.FollowsPointer)   // only pointer-following overlays get
            ? DXGI.SwapChainFlags.FrameLatencyWaitableObject : DXGI.SwapChainFlags.None;  // the frame-latency waitable
        if (_swap is null)
        {
            var desc = SwapChainDescription(w, h, flags);
            // On the shared GraphicsDevice, through the factory that owns its adapter; no output restriction.
            _swap = OverlayGraphics.DxgiFactory.CreateSwapChainForComposition(Clap.Media.GraphicsDevice.Shared.Device, desc);
            if (flags.HasFlag(DXGI.SwapChainFlags.FrameLatencyWaitableObject))
            {
                // Through the DXGI 1.3 interface: latency 1, and its waitable signals when a frame may be queued.
                using var sc2 = _swap.QueryInterface<DXGI.IDXGISwapChain2>();
                // With a latency of 1 the waitable signals only once the previous frame has left
                // the queue, which keeps drawing close to the pointer.
                sc2.MaximumFrameLatency = 1;
                _frameReady = new FrameLatencyWait(sc2.FrameLatencyWaitableObject);
            }

            _visual!.SetContent(_swap);
        }
        else
            _swap.ResizeBuffers(2, (uint)w, (uint)h, DXGI.Format.B8G8R8A8_UNorm, flags).CheckError();

        _bufferW = w; _bufferH = h;
    }

    /// <summary>The composition swap chain's description: two premultiplied BGRA buffers of w by h pixels.</summary>
    public static DXGI.SwapChainDescription1 SwapChainDescription(int w, int h, DXGI.SwapChainFlags flags) => new()
    {
        Width = (uint)w, Height = (uint)h,
        Format = DXGI.Format.B8G8R8A8_UNorm,
        SampleDescription = new DXGI.SampleDescription(1, 0),
        BufferUsage = DXGI.Usage.RenderTargetOutput,
        BufferCount = 2,
        Scaling = DXGI.Scaling.Stretch,
        SwapEffect = DXGI.SwapEffect.FlipSequential,
        AlphaMode = DXGI.AlphaMode.Premultiplied,
        Flags = flags,
    };

    // ---- message pump ----
    static LRESULT WndProc(HWND hwnd, uint msg, WPARAM wParam, LPARAM lParam)
    {
        OverlayWindow? self;
        lock (Live) Live.TryGetValue(hwnd.Value, out self);
        if (self is null) return PInvoke.DefWindowProc(hwnd, msg, wParam, lParam);

        try
        {
            switch (msg)
            {
                case WM.WM_MOUSEACTIVATE:
                    if (self._style.HasFlag(OverlayStyle.Activates)) break;
                    return new LRESULT(3); // MA_NOACTIVATE — never grab focus
                case WM.WM_NCHITTEST:
                {
                    // Cast to short to sign-extend, because screen coordinates are negative on
                    // monitors left of or above the primary one.
                    short x = (short)(lParam.Value & 0xFFFF), y = (short)((lParam.Value >> 16) & 0xFFFF);
                    // Screen pixels are changed to window points. For example, x 1100 with Frame.X
                    // 1000 at scale 2 gives 50.
                    var pt = new CGPoint((x - self.Frame.X) / self.Scale, (y - self.Frame.Y) / self.Scale);
                    return new LRESULT(self.HitTest(pt) ? (nint)1 /*HTCLIENT*/ : -1 /*HTTRANSPARENT*/);
                }
                case WM.WM_MOUSEMOVE:
                    // Arm ONCE per hover: TrackMouseEvent is one-shot per leave
                    if (!self._tracking) unsafe
                        {
                            var tme = new TRACKMOUSEEVENT { cbSize = (uint)sizeof(TRACKMOUSEEVENT), dwFlags = TRACKMOUSEEVENT_FLAGS.TME_LEAVE, hwndTrack = hwnd };
                            PInvoke.TrackMouseEvent(ref tme);
                            // Cleared again on WM_MOUSELEAVE, so the next hover arms tracking once
                            // more.
                            self._tracking = true;
                        }
                    self.OnMouseMove(self.MouseFrom(lParam, wParam, 0)); return new LRESULT(0);
                case WM.WM_MOUSELEAVE: self._tracking = false; self.OnMouseLeave(); return new LRESULT(0);
                // Capture keeps mouse moves and the button-up coming here while a drag leaves the
                // window.
                case WM.WM_LBUTTONDOWN: PInvoke.SetCapture(hwnd); self.OnMouseDown(self.MouseFrom(lParam, wParam, 0)); return new LRESULT(0);
                case WM.WM_LBUTTONDBLCLK: PInvoke.SetCapture(hwnd); self.OnMouseDown(self.MouseFrom(lParam, wParam, 0, clicks: 2)); return new LRESULT(0);
                case WM.WM_LBUTTONUP: PInvoke.ReleaseCapture(); self.OnMouseUp(self.MouseFrom(lParam, wParam, 0)); return new LRESULT(0);
                case WM.WM_RBUTTONDOWN: self.OnMouseDown(self.MouseFrom(lParam, wParam, 1)); return new LRESULT(0);
                case WM.WM_RBUTTONUP: self.OnMouseUp(self.MouseFrom(lParam, wParam, 1)); return new LRESULT(0);
                case WM.WM_MBUTTONDOWN: self.OnMouseDown(self.MouseFrom(lParam, wParam, 2)); return new LRESULT(0);
                case WM.WM_MBUTTONUP: self.OnMouseUp(self.MouseFrom(lParam, wParam, 2)); return new LRESULT(0);
                case WM.WM_MOUSEWHEEL:
                case WM.WM_MOUSEHWHEEL:
                {
                    // The wheel delta is the signed high word, in 120ths of a notch.
                    double dy = (short)((wParam.Value >> 16) & 0xFFFF) / 120.0;
                    var m = self.MouseFrom(lParam, wParam, msg == WM.WM_MOUSEHWHEEL ? 4 : 3, clicks: 0, screenCoords: true, wheel: dy);
                    self.OnMouseWheel(m);
                    return new LRESULT(0);
                }

                case WM.WM_KEYDOWN:
                // Bit 30 of lParam is the previous key state, so when it is set the key-down is an
                // auto-repeat.
                case WM.WM_SYSKEYDOWN: self.OnKeyDown((uint)wParam.Value, (lParam.Value & 0x40000000) != 0); return new LRESULT(0);
                case WM.WM_KEYUP:
                case WM.WM_SYSKEYUP: self.OnKeyUp((uint)wParam.Value); return new LRESULT(0);
                case WM.WM_CHAR: self.OnChar((char)wParam.Value); return new LRESULT(0);
                case WM.WM_ACTIVATE:
                    // The low word is the activation state, and 0 means WA_INACTIVE.
                    if (((int)wParam.Value & 0xFFFF) == 0) self.OnDeactivated();   // WA_INACTIVE
                    return PInvoke.DefWindowProc(hwnd, msg, wParam, lParam);
                case WM.WM_DPICHANGED:
                    // The high word of wParam is the new DPI, e.g. 144 gives 1.5.
                    self.Scale = ((int)(wParam.Value >> 16) & 0xFFFF) / 96.0;
                    self.OnScaleChanged();
                    return new LRESULT(0);
                case WM_APP_FRAME:
                    self.FrameReady();     // the latency wait fired
                    return new LRESULT(0);
                case WM.WM_DESTROY:
                    lock (Live) Live.Remove(hwnd.Value);
                    break;
            }
        }
        catch (Exception e) { Log.Error("overlay", $"{self.GetType().Name} message 0x{msg:X}", e); }
        return PInvoke.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    OverlayMouse MouseFrom(LPARAM lParam, WPARAM wParam, int button, int clicks = 1, double wheel = 0, bool screenCoords = false)
    {
        short rawX = (short)(lParam.Value & 0xFFFF), rawY = (short)((lParam.Value >> 16) & 0xFFFF);
        // Wheel messages carry screen coordinates; the others client coordinates.
        var screen = screenCoords ? new CGPoint(rawX, rawY) : new CGPoint(Frame.X + rawX, Frame.Y + rawY);
        var pt = new CGPoint((screen.X - Frame.X) / Scale, (screen.Y - Frame.Y) / Scale);
        // The low word of wParam holds the MK_* flags: 0x0004 is Shift and 0x0008 is Control. Alt
        // is not among them, so it is read from VK_MENU (0x12) instead.
        uint keys = (uint)(wParam.Value & 0xFFFF);
        return new OverlayMouse(pt, screen, button, (keys & 0x0004) != 0, (keys & 0x0008) != 0, (PInvoke.GetKeyState(0x12) & 0x8000) != 0, clicks, wheel);
    }

    public virtual void Dispose()
    {
        // Drop the wait before the swap chain and its waitable handle go away.
        _waiting?.Unregister(null);                    // write-only — never Wait (recursive loop deadlock); the handle is the swap's
        _waiting = null;
        _targetBitmap?.Dispose();
        _dc?.Dispose();
        _swap?.Dispose();
        // Closes the waitable handle that came from the swap chain, since the SafeWaitHandle owns
        // it.
        _frameReady?.Dispose();      // the swap's waitable handle
        _visual?.Dispose();
        _target?.Dispose();
        _dcomp?.Dispose();
        _targetBitmap = null; _dc = null; _swap = null; _frameReady = null; _visual = null; _target = null; _dcomp = null;
        if (!_hwnd.IsNull && PInvoke.IsWindow(_hwnd)) PInvoke.DestroyWindow(_hwnd);
        // WM_DESTROY may already have removed the entry, and removing a missing key does nothing.
        lock (Live) Live.Remove(_hwnd.Value);
        _hwnd = HWND.Null;
        GC.SuppressFinalize(this);
    }
}

/// <summary>Shared Direct2D/DXGI/DirectWrite instances for overlays.</summary>
public static class OverlayGraphics
{
    public static D2D.ID2D1Factory1 Factory => Clap.Media.Editing.VideoCompositor.Factory;           // one D2D factory for the whole process (the compositor's).
    public static D2D.ID2D1Device D2DDevice => Clap.Media.Editing.VideoCompositor.Device2D;          // The shared D2D device over `Clap.Media.GraphicsDevice.Shared.Device`.
    public static DXGI.IDXGIFactory2 DxgiFactory => DxgiLazy.Value;                     // The DXGI factory that OWNS the shared device's adapter
    public static DW.IDWriteFactory Write => WriteLazy.Value;             // the shared DirectWrite factory
    /// <summary>
    /// The default Lazy mode lets only one thread create the factory. It is the adapter's own
    /// parent, so swap chains made through it match the shared device.
    /// </summary>
    static readonly Lazy<DXGI.IDXGIFactory2> DxgiLazy = new(() =>
    {
        using var dxgiDevice = Clap.Media.GraphicsDevice.Shared.Device.QueryInterface<DXGI.IDXGIDevice>();
        using var adapter = dxgiDevice.GetAdapter();
        return adapter.GetParent<DXGI.IDXGIFactory2>();
    });
    static readonly Lazy<DW.IDWriteFactory> WriteLazy = new(() => DW.DWrite.DWriteCreateFactory<DW.IDWriteFactory>(DW.FactoryType.Shared));
}
