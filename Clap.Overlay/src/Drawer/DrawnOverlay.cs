using Clap.Core;

namespace Clap.Overlay.Drawer;

using Clap.Platform;
using System.Runtime.InteropServices;
using Vortice.Direct2D1;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Input.KeyboardAndMouse;
using static PadNative;
using static Windows.Win32.PInvoke;
using static Windows.Win32.UI.WindowsAndMessaging.SET_WINDOW_POS_FLAGS;
using Windows.Win32.UI.WindowsAndMessaging;

public abstract class DrawnOverlay : OverlayWindow
{
    private readonly WndProc _proc;              // must keep it reachable: a collected delegate lets Windows jump into freed memory
    private readonly nint    _previous;
    private          nint    _cursor;
    private          bool    _disposed;
    private          bool    _shownQuietly;
    private          bool    _inLoop;

    protected DrawnOverlay(CGRect frame, OverlayStyle style, string title) : base(frame, style, title)
    {
        _proc = Subclass;
        // The replaced procedure is kept so every message this window doesn't handle still reaches
        // it.
        _previous = SetWindowLongPtr(Handle, WINDOW_LONG_PTR_INDEX.GWL_WNDPROC, Marshal.GetFunctionPointerForDelegate(_proc));
        _cursor = StandardCursors.Arrow;
    }

    public bool   IsDisposed    => _disposed;

    /// <summary>Until when something wants frames; one shared clock keeps waits from stacking.</summary>
    public double AnimatingUntil { get; private set; }

    /// <summary>Asks the frame loop for one render at its next tick.</summary>
    public void Invalidate()
    {
        if (_disposed) return;
        FrameLoop.RequestRender(this);
    }

    public void AnimateUntil(double until)
    {
        // Only ever extends, so a shorter request never cuts a longer animation short.
        if (until > AnimatingUntil) AnimatingUntil = until;
        Invalidate();
    }

    /// <summary>The frame's time, read by the draw.</summary>
    protected double Now { get; private set; }

    internal void RenderNow(double now)
    {
        Now = now;
        // Tells Draw to keep the loop's time instead of reading the clock again.
        _inLoop = true;
        try { Render(); }
        finally { _inLoop = false; }
    }

    public nint Cursor
    {
        get => _cursor;
        set
        {
            if (_cursor == value) return;
            _cursor = value;
        
            // The shape is applied now only while the pointer is over this window;
            // otherwise WM_SETCURSOR applies it once the pointer gets there.
            (int sx, int sy) at = CursorPos();
            if (Frame.Contains(new CGPoint(at.sx, at.sy)) && IsOnScreen) SetCursor((HCURSOR)value);
        }
    }

    /// <summary>On the screen even if not key: shown quietly is on the screen too.</summary>
    public bool IsOnScreen => IsVisible || _shownQuietly;

    /// <summary>On the screen, drawn, without taking the keys.</summary>
    public void ShowNoActivate()
    {
        // Drawn before it is shown, so the window never appears with an old or empty surface.
        Render();
        Windows.Win32.PInvoke.ShowWindow(Handle, Windows.Win32.UI.WindowsAndMessaging.SHOW_WINDOW_CMD.SW_SHOWNOACTIVATE);
        _shownQuietly = true;
    }

    /// <summary>Shows the window and asks for the keys, remembering the foreground
    /// window first when it was not already on the screen.</summary>
    public bool ShowActivating()
    {
        if (!IsOnScreen) RememberForeground();
        ShowNoActivate();
        return Activate();
    }

    /// <summary>True when Windows gave the drawer the keys.</summary>
    public bool Activate()
    {
        bool took = SetForegroundWindow(Handle);
        // Focus is set only once the window is foreground, since Windows can refuse the
        // foreground.
        if (took) { SetFocus(Handle); return took; }
        Log.Info("drawer", $"{GetType().Name}: Windows didn't give it the keys");
        return took;
    }

    public bool IsActive => GetForegroundWindow() == Handle;

    public void Hide()
    {
        if (!_disposed) base.Hide();
        // Cleared even after disposal, so IsOnScreen stops counting a quiet show.
        _shownQuietly = false;
    }

    /// <summary>The window's own opacity, separate from whatever fades the surface draws.</summary>
    public double WindowAlpha => _windowAlpha.Value(FrameClock.Now);

    public void FadeWindowIn(double duration)
    {
        // Always starts from fully transparent, even when called in the middle of a fade-out.
        _windowAlpha = new Tween(0, 1, FrameClock.Now, duration, TimingCurve.EaseOut);
        AnimateUntil(_windowAlpha.End);
    }

    public void FadeWindowOut(double duration)
    {
        // Starts from the alpha at this moment, so a fade-out that interrupts a fade-in never
        // jumps.
        _windowAlpha = _windowAlpha.Retarget(FrameClock.Now, 0, duration, TimingCurve.EaseIn);
        AnimateUntil(_windowAlpha.End);
    }

    /// <summary>
    /// Fully opaque until a fade is started.
    /// </summary>
    private Tween _windowAlpha = Tween.At(1);

    /// <summary>Places this window directly below the given one, without taking activation;
    /// this is how the drawers stack.</summary>
    public void PlaceBelow(nint above)
    {
        _ = SetWindowPos(Handle, (HWND)above, 0, 0, 0, 0,
            SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
    }

    /// <summary>Top-most and above the other top-most windows, without taking the keys.</summary>
    public void BringToTop()
    {
        // An insert-after handle of -1 is HWND_TOPMOST, which also lifts the window above other
        // top-most windows.
        _ = SetWindowPos(Handle, (HWND)(-1), 0, 0, 0, 0,
            SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE);
    }

    /// <summary>
    /// Return a value to handle the message yourself; null passes it on to the previous procedure.
    /// </summary>
    protected virtual nint? OnMessage(uint msg, nint wParam, nint lParam) => null;

    private nint Subclass(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        try
        {
            // Asked whenever the pointer moves over the client area, so the shape is re-applied here.
            if (msg == WM_SETCURSOR && LowWord(lParam) == HTCLIENT)
            {
                SetCursor((HCURSOR)_cursor);
                // Nonzero tells Windows the cursor is set, so the class cursor doesn't replace it.
                return 1;
            }
            if (OnMessage(msg, wParam, lParam) is { } overridden) return overridden;
        }
        catch (Exception ex) { Log.Error("drawer", $"{GetType().Name} message 0x{msg:X}", ex); }
        // Also reached after an exception, so a throwing handler still gets default processing.
        return CallWindowProc(_previous, hwnd, msg, wParam, lParam);
    }

    public override void Dispose()
    {
        if (_disposed) return;
        // Set before base.Dispose, so a second call and the frame loop both see the window as
        // disposed.
        _disposed = true;
        base.Dispose();
    }

    /// <summary>Runs the window's own alpha over whatever the surface draws, through a layer
    /// sized to the window.</summary>
    protected sealed override void Draw(ID2D1DeviceContext dc)
    {
        // Outside the frame loop, as when ShowNoActivate renders, the time is read here.
        if (!_inLoop) Now = FrameClock.Now;

        double fade = WindowAlpha;
        // 0.002 of 255 is about half a colour step, so nothing visible would be drawn.
        if (fade <= 0.002) return;

        // A layer only for partial opacity; near-opaque surfaces draw directly without the
        // offscreen pass.
        ID2D1Layer? layer = fade < 0.998 ? dc.CreateLayer() : null;
        try
        {
            if (layer is not null)
            {
                dc.PushLayer(new LayerParameters1 { ContentBounds = new(0, 0, (float)SizeInPoints.Width, (float)SizeInPoints.Height), MaskTransform = System.Numerics.Matrix3x2.Identity, Opacity = (float)fade }, layer);
            }
            // A failing draw is logged, and the layer is still popped so pushes and pops stay
            // balanced.
            try { DrawSurface(dc); }
            catch (Exception ex) { Log.Error("drawer", $"{GetType().Name} draw", ex); }
            finally { if (layer is not null) dc.PopLayer(); }
        }
        finally { layer?.Dispose(); }
    }

    /// <summary>Paints this surface's own drawing at the given time, without the window's
    /// alpha layer.</summary>
    internal void DrawAt(ID2D1DeviceContext dc, double now)
    {
        // Leaves _inLoop alone; the caller supplies the time.
        Now = now;
        DrawSurface(dc);
    }

    /// <summary>The surface's own drawing.</summary>
    protected abstract void DrawSurface(ID2D1DeviceContext dc);
}
