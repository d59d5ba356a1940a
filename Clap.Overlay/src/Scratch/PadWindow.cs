using System;
using System.Linq;
using System.Numerics;
using Clap.Core;
using Clap.Media;
using Clap.Overlay.Drawer;
using Clap.Platform;
using Vortice.Direct2D1;
using Vortice.Mathematics;
using static Clap.Core.CapturesDrawerMaths;

namespace Clap.Overlay.Scratch;

/// <summary>
/// The Scratch Pad's window. It draws the Pad, masks it while the Captures drawer reveals it,
/// and routes pointer, pen, keyboard, IME and drop input to the Pad.
/// </summary>
public sealed class PadWindow : DrawnOverlay, IPadHost, IScratchDropHandler
{
    // ───────────────────────── the pad ─────────────────────────

    /// <summary>The Pad this window shows.</summary>
    private readonly ScratchPad _pad;

    /// <summary>The chrome's pointer.</summary>
    private readonly PadViewInput _input;

    /// <summary>
    /// The picture of the Pad held while a reveal masks it, rendered once and released by
    /// <see cref="LetGoOfHeldPicture"/>.
    /// </summary>
    private ID2D1Bitmap1? _held;

    /// <summary>The mask's gradient stops, created once and shared by every PadWindow.</summary>
    private static ID2D1GradientStopCollection? _maskStops;

    /// <summary>
    /// The window's drop target, registered by <see cref="StartDropTarget"/> and revoked in
    /// <see cref="Dispose"/>.
    /// </summary>
    private OleDropTarget? _drop;

    /// <summary>
    /// Pen contact and pressure from the pointer messages, handed to the canvas with every
    /// mouse event.
    /// </summary>
    private bool _penDown;

    /// <summary>What the current press went to.</summary>
    private Press _press;

    /// <summary>The last screen position and message time a drawing drag was supersampled from.</summary>
    private (int X, int Y, uint Time)? _lastMove;

    /// <summary>True while a real mouse move, not a simulated one, is being handled.</summary>
    private bool _realInput;

    /// <summary>
    /// Pen pressure used when a pen is in contact; starts mid-range until a pointer message or a
    /// simulated event sets it.
    /// </summary>
    private double _penPressure = 0.5;

    public PadWindow(ScratchPad pad, CGRect frame)
        : base(frame, OverlayStyle.Activates, "Scratch Pad")
    {
        _pad = pad;
        // The chrome's overlay reports back through this window, so the host is set before the
        // input wrapper is built around it.
        pad.Chrome.Overlay.Host = this;
        _input = new(pad.Chrome.Overlay);
    }

    public bool Dark => _pad.Canvas.Dark;

    // ───────────────────────── IPadHost: what the chrome asks about its window ─────────────────────────

    nint IPadHost.Handle => (nint)Handle;

    /// <summary>
    /// Points are scaled to pixels and offset by the frame's screen position; at Scale 2 and
    /// Frame.X 100, point 10 maps to screen x 120.
    /// </summary>
    public CGPoint ToScreen(CGPoint p) => new(Frame.X + p.X * Scale, Frame.Y + p.Y * Scale);

    public CGPoint FromScreen(CGPoint s)
        => new((s.X - Frame.X) / Scale, (s.Y - Frame.Y) / Scale);

    public void RevealChanged() => Invalidate();

    // ───────────────────────── the picture the reveal moves ─────────────────────────

    public void LetGoOfHeldPicture()
    {
        _held?.Dispose();
        _held = null;
        Invalidate();
    }

    public bool IsHolding => _held != null;

    // ───────────────────────── drawing ─────────────────────────

    protected override void DrawSurface(ID2D1DeviceContext dc)
    {
        // One clock reading is shared by every part drawn this frame so animations stay in step.
        var now = Now;
        // Fully shown, or with no drawer to reveal it, the Pad draws live with no mask.
        if (_pad.Shown >= 1 || _pad.Drawer == null)
        {
            DrawLive(dc, now);
            return;
        }
        if (_pad.Shown <= 0)
        {
            return;
        }

        // Without a held canvas the live Pad is redrawn through the mask on every frame.
        if (!_pad.HoldsCanvas)
        {
            DrawMasked(dc, () => DrawLive(dc, now));
            return;
        }

        // Held: the picture is rendered once, then drawn through the mask.
        if (_held == null)
        {
            // Capturing re-points the context's target and transform, so both are restored.
            var saved = dc.Target;
            // MakeHeld sets the target to its new bitmap and resets the transform; without the
            // restore the rest of this frame would land in the held picture.
            var savedTransform = dc.Transform;
            _held = MakeHeld(dc, now);
            dc.Target = saved;
            dc.Transform = savedTransform;
            // The saved target was returned as a new reference by the getter, so it is released
            // once it has been put back.
            saved?.Dispose();
        }
        // The lambda captures a local so the draw uses the bitmap as it was when the frame was
        // built.
        var held = _held;
        DrawMasked(dc, () => dc.DrawImage(held));
    }

    /// <summary>Renders the live Pad into a new bitmap and leaves it as the context's target.</summary>
    private ID2D1Bitmap1 MakeHeld(ID2D1DeviceContext dc, double now)
    {
        // The bitmap is at least 1x1 so a zero-sized frame still yields a valid target.
        var w = Math.Max(1, (int)Math.Ceiling(Frame.Width));
        var h = Math.Max(1, (int)Math.Ceiling(Frame.Height));
        // The DPI follows the window scale, so DrawLive's point coordinates fill the pixel-sized
        // bitmap.
        var dpi = (float)(96 * Scale);
        var target = dc.CreateBitmap(
            new SizeI(w, h), default, 0,
            new BitmapProperties1(new Vortice.DCommon.PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied), dpi, dpi,
                Vortice.Direct2D1.BitmapOptions.Target));
        dc.Target = target;
        dc.Transform = Matrix3x2.Identity;
        // The bitmap is cleared to transparent so the mask fades to nothing rather than to
        // leftover pixels.
        dc.Clear(new Color4(0, 0, 0, 0));
        DrawLive(dc, now);
        return target;
    }

    /// <summary>
    /// Takes the held picture now, before the reveal starts drawing, when the Pad holds its
    /// canvas and no picture is held yet.
    /// </summary>
    public void Prepare()
    {
        // Nothing is done without a held canvas, or if a picture is already held.
        if (!_pad.HoldsCanvas || _held != null)
        {
            return;
        }
        using var dc = OverlayGraphics.D2DDevice.CreateDeviceContext(Vortice.Direct2D1.DeviceContextOptions.None);
        var dpi = (float)(96 * Scale);
        dc.Dpi = new Size(dpi, dpi);
        dc.BeginDraw();
        var held = MakeHeld(dc, FrameClock.Now);
        dc.EndDraw();
        // The target is detached before the context is disposed so the held bitmap survives on its
        // own.
        dc.Target = null;
        _held = held;
    }

    /// <summary>
    /// Draws <paramref name="draw"/> through the reveal's gradient mask, at the reveal's
    /// opacity, down to one <see cref="CapturesDrawerMaths.Reach"/> below the reveal edge.
    /// </summary>
    private void DrawMasked(ID2D1DeviceContext dc, System.Action draw)
    {
        var (maskTop, opacity) = _pad.RevealEdge;
        var w = (float)SizeInPoints.Width;
        // The masked area reaches one Reach below the reveal edge, clamped to the window height.
        var h = (float)Math.Clamp(maskTop + Reach, 0, SizeInPoints.Height);
        // A fully transparent or empty reveal draws nothing, skipping the layer entirely.
        if (h <= 0 || opacity <= 0.001)
        {
            return;
        }
        // The stop collection is built on first use and kept for every later window and frame.
        _maskStops ??= dc.CreateGradientStopCollection(ColourFade.Stops(48)
            .Select(s => new GradientStop { Position = (float)s.Item1, Color = new Color4(0, 0, 0, (float)s.Item2) })
            .ToArray());
        // The gradient runs from one Reach above the edge to one Reach below it, so the fade is
        // two Reach tall around the edge.
        using var brush = dc.CreateLinearGradientBrush(new LinearGradientBrushProperties
        {
            StartPoint = new(0, (float)(maskTop - Reach)),
            EndPoint = new(0, (float)(maskTop + Reach)),
        }, _maskStops);
        using var layer = dc.CreateLayer();
        dc.PushLayer(new LayerParameters1
        {
            ContentBounds = new Vortice.Mathematics.Rect(0, 0, w, h),
            MaskTransform = Matrix3x2.Identity,
            Opacity = (float)opacity,
            OpacityBrush = brush,
        }, layer);
        try
        {
            draw();
        }
        finally
        {
            // The layer is popped even when the drawing throws, so the context is never left with
            // an unbalanced push.
            dc.PopLayer();
        }
    }

    private void DrawLive(ID2D1DeviceContext dc, double now)
    {
        ScratchCanvasRenderer.Draw(dc, _pad.Canvas, Scale, now, grid: true);
        _pad.Text.Draw(dc, now);
        _pad.Chrome.Overlay.Draw(new PadGraphics(dc, Dark, Scale, now));
    }

    /// <summary>
    /// A fresh render of the Pad, read back into memory.
    /// </summary>
    public BgraImage Snapshot()
    {
        var w = Math.Max(1, (int)Math.Ceiling(Frame.Width));
        var h = Math.Max(1, (int)Math.Ceiling(Frame.Height));
        using var dc = OverlayGraphics.D2DDevice.CreateDeviceContext(Vortice.Direct2D1.DeviceContextOptions.None);
        var dpi = (float)(96 * Scale);
        using var target = dc.CreateBitmap(new SizeI(w, h), default, 0, new BitmapProperties1(
                new Vortice.DCommon.PixelFormat(Vortice.DXGI.Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied), dpi, dpi,
                Vortice.Direct2D1.BitmapOptions.Target));
        dc.Target = target;
        dc.Dpi = new Size(dpi, dpi);
        dc.BeginDraw();
        dc.Clear(new Color4(0, 0, 0, 0));
        // The clock is set ahead of now, presumably so time-based animations have settled in the
        // snapshot.
        DrawLive(dc, FrameClock.Now + 10);
        dc.EndDraw();
        dc.Target = null;
        return PadReadback.Read(dc, target, w, h);
    }

    // ───────────────────────── the pointer ─────────────────────────

    private CanvasMouse CanvasMouseFrom(OverlayMouse m)
        => new(m.Point, m.Clicks, m.Shift, m.Ctrl, m.Alt, _penDown ? _penPressure : null);

    private static PadMouse PadMouseFrom(OverlayMouse m)
        => new(m.Point, m.Button, m.Shift, m.Ctrl, m.Alt, m.Clicks);

    protected override void OnMouseMove(OverlayMouse m)
    {
        // The flag marks input from the OS so only real moves get supersampled, and the finally
        // clears it even if handling throws.
        _realInput = true;
        try
        {
            MouseMoved(m);
        }
        finally
        {
            _realInput = false;
        }
    }

    protected override void OnMouseDown(OverlayMouse m)
    {
        // Each press resets the supersampling start to the press position and message time.
        _lastMove = ((int)m.Screen.X, (int)m.Screen.Y, (uint)PadNative.GetMessageTime());
        MouseDown(m);
    }

    protected override void OnMouseUp(OverlayMouse m) => MouseUp(m);

    protected override void OnMouseLeave()
    {
        // While a press is in progress, leaving the window does not end hover, so a drag can
        // continue outside.
        if (_press != Press.None)
        {
            return;
        }
        _input.Leave();
        _pad.Canvas.MouseExited();
    }

    protected override void OnMouseWheel(OverlayMouse m)
    {
        // Button 4 marks a horizontal wheel; its delta is negated and passed as the horizontal
        // scroll.
        if (m.Button == 4)
        {
            _pad.Canvas.Wheel(m.Point, 0, -m.WheelDelta, false, false);
            return;
        }
        _pad.Canvas.Wheel(m.Point, m.WheelDelta, 0, m.Ctrl, m.Shift);
    }

    public void MouseMoved(OverlayMouse m)
    {
        switch (_press)
        {
            case Press.Chrome:
                _input.Drag(PadMouseFrom(m));
                return;
            case Press.Text:
                _pad.Text.MouseDragged(m.Point);
                return;
            // A pan drag is also handed to the canvas, which holds a Panning gesture for it.
            case Press.Canvas or Press.Pan:
                // Supersample the drag path - only for a drawing stroke, and only on real input.
                if (_realInput && _pad.Canvas.Gesture is CanvasGesture.Drawing && _lastMove is { } last)
                {
                    var time = (uint)PadNative.GetMessageTime();
                    var screenX = (int)m.Screen.X;
                    var screenY = (int)m.Screen.Y;
                    // Intermediate positions recorded between the last move and this one are fed
                    // to the canvas before the current point.
                    foreach (var (sx, sy) in PadNative.MovesBetween(last, screenX, screenY, time))
                    {
                        var seg = m with { Point = FromScreen(new(sx, sy)) };
                        _pad.Canvas.MouseDragged(CanvasMouseFrom(seg));
                    }
                    // The next supersampled span starts from here.
                    _lastMove = (screenX, screenY, time);
                }
                _pad.Canvas.MouseDragged(CanvasMouseFrom(m));
                return;
            default:
                // When the chrome takes the move, the canvas is told the pointer left and the
                // cursor follows the hovered view.
                if (_input.Move(PadMouseFrom(m)))
                {
                    _pad.Canvas.MouseExited();
                    Cursor = _input.Hovered?.CursorShape ?? StandardCursors.Arrow;
                    return;
                }
                _pad.Canvas.MouseMoved(CanvasMouseFrom(m));
                return;
        }
    }

    public void MouseDown(OverlayMouse m)
    {
        // Button 2 pans the canvas from its current origin, whatever the chrome has under the
        // pointer.
        if (m.Button == 2)
        {
            _press = Press.Pan;
            _pad.Canvas.Gesture = new CanvasGesture.Panning(m.Point, _pad.Canvas.Origin);
            Cursor = ScratchCursors.ClosedHand;
            return;
        }
        if (_input.Down(PadMouseFrom(m)))
        {
            // Only a left press on a view captures the following drag for the chrome.
            _press = m.Button == 0 && _input.PressedView != null ? Press.Chrome : Press.None;
            Invalidate();
            return;
        }
        if (m.Button == 1)
        {
            _pad.Chrome.CloseMenus();
            _pad.ShowContextMenu(m.Point);
            return;
        }
        if (m.Button != 0)
        {
            return;
        }
        // A press only goes to the text while it is being edited and the text accepts that point.
        if (_pad.Text.IsEditing && _pad.Text.MouseDown(m.Point, m.Clicks, m.Shift))
        {
            _press = Press.Text;
            return;
        }
        _press = Press.Canvas;
        _pad.Canvas.MouseDown(CanvasMouseFrom(m));
    }

    public void MouseUp(OverlayMouse m)
    {
        // The press is cleared before dispatch so anything a handler triggers sees no press in
        // progress.
        var was = _press;
        _press = Press.None;
        switch (was)
        {
            case Press.Chrome:
                _input.Up(PadMouseFrom(m));
                Invalidate();
                return;
            case Press.Text:
                _pad.Text.MouseUp();
                return;
            case Press.Canvas:
                _pad.Canvas.MouseUp(CanvasMouseFrom(m));
                return;
            case Press.Pan:
                _pad.Canvas.Gesture = new CanvasGesture.None();
                _pad.Canvas.UpdateCursor(m.Point);
                return;
        }
    }

    /// <summary>
    /// A pointer event from a scripted runner. A given <paramref name="pressure"/> puts the pen
    /// down at that pressure for the event.
    /// </summary>
    public void Simulate(string kind, CGPoint p, bool shift = false, bool ctrl = false,
        bool alt = false, int clicks = 1, double? pressure = null)
    {
        var m = new OverlayMouse(p, ToScreen(p), 0, shift, ctrl, alt, clicks, 0);
        // A given pressure leaves the pen down after the event, until a later simulated "up" with
        // a pressure lifts it.
        if (pressure is { } pr) { _penDown = true; _penPressure = pr; }
        try
        {
            switch (kind)
            {
                case "move": MouseMoved(m); break;
                case "down": MouseDown(m); break;
                case "up": MouseUp(m); break;
                // "right" is a press of button 1, which opens the context menu.
                case "right": MouseDown(m with { Button = 1 }); break;
                case "leave": OnMouseLeave(); break;
                default: throw new ArgumentException($"unknown pointer event {kind}");
            }
        }
        finally
        {
            // A simulated pen-up lifts the pen, as the real one does.
            if (pressure is not null && kind == "up") _penDown = false;
        }
    }

    // ───────────────────────── keys ─────────────────────────

    private static bool KeyHeld(int vk) => (Windows.Win32.PInvoke.GetKeyState(vk) & 0x8000) != 0;

    protected override void OnKeyDown(uint vk, bool repeat)
    {
        // 16, 17, 18: VK_SHIFT, VK_CONTROL, VK_MENU.
        Key(new(vk, KeyHeld(16), KeyHeld(17), KeyHeld(18), repeat));
    }

    protected override void OnKeyUp(uint vk)
    {
        _pad.Canvas.KeyUp(new(vk, KeyHeld(16), KeyHeld(17), KeyHeld(18), false));
    }

    /// <summary>
    /// Characters go to the colour panel while it takes keys, and to the text otherwise.
    /// </summary>
    protected override void OnChar(char c)
    {
        var picker = ColorPicker.Current;
        if (picker is { TakesKeys: true })
        {
            picker.Char(c);
            return;
        }
        _pad.Text.Char(c);
    }

    // ───────────────────────── key: the single authority ─────────────────────────

    public void Key(PadKey k)
    {
        // An open colour panel closes on Escape and takes the keys it wants; then text being
        // edited gets the key, and the canvas otherwise.
        var picker = ColorPicker.Current;
        if (picker != null)
        {
            // Escape always closes the picker, even one that does not take keys.
            if (k.Vk == 27) { picker.Dismiss(); return; } // VK_ESCAPE
            if (picker.TakesKeys && picker.Key(k)) return;
        }
        if (_pad.Text.IsEditing)
        {
            _pad.Text.KeyDown(k);
            return;
        }
        _pad.Canvas.KeyDown(k);
    }

    /// <summary>
    /// Types text as characters; a newline is entered as the Return key.
    /// </summary>
    public void Type(string text)
    {
        // Characters other than newline go through OnChar, so an open colour panel can take them.
        foreach (var c in text)
            if (c == '\n') Key(new(13, false, false, false, false)); // VK_RETURN
            else OnChar(c);
    }

    /// <summary>
    /// Window messages: deactivation, pen state, IME composition, lost capture, theme changes
    /// and mouse activation of a closed Pad.
    /// </summary>
    protected override nint? OnMessage(uint msg, nint wParam, nint lParam)
    {
        const uint WM_ACTIVATE = 0x0006, WM_POINTERUPDATE = 0x0245, WM_POINTERDOWN = 0x0246;
        const uint WM_POINTERUP = 0x0247, WM_POINTERLEAVE = 0x024A;
        const uint WM_MOUSEACTIVATE = 0x0021;
        const uint PT_PEN = 3;
        switch (msg)
        {
            case WM_ACTIVATE:
                // The low word of wParam is the activation state; zero means this window is being
                // deactivated.
                if ((wParam & 0xFFFF) == 0) // WA_INACTIVE
                {
                    // The Pad lost activation: held keys are gone, and if the window being
                    // activated is not one of ours, another app has taken over.
                    _pad.Canvas.LostKeys();
                    // lParam holds the window being activated, which is zero when it belongs to
                    // another thread.
                    var target = lParam;
                    if (target == 0 || !IsOurs(target))
                        Post(_pad.OtherAppActivated);
                }
                break;
            case WM_POINTERUPDATE:
            case WM_POINTERDOWN:
                // Pen state arrives as POINTER messages, which WM_MOUSEMOVE never carries.
                var pid = (uint)(wParam & 0xFFFF);
                // Only pen pointers change the pen state; touch and mouse pointers are ignored.
                if (PadNative.GetPointerType(pid, out var ptype) && ptype == PT_PEN &&
                    PadNative.GetPointerPenInfo(pid, out var info))
                {
                    _penDown = (info.PointerInfo.PointerFlags & 0x0004) != 0; // POINTER_FLAG_INCONTACT
                    // Pressure arrives as 0 to 1024; it is scaled to 0 to 1 and floored at 0.01,
                    // so 512 becomes 0.5.
                    if ((info.PenMask & 0x0001) != 0) // PEN_MASK_PRESSURE
                        _penPressure = Math.Clamp(info.Pressure / 1024.0, 0.01, 1);
                }
                break;
            case WM_POINTERUP:
            case WM_POINTERLEAVE:
                _penDown = false;
                break;
            case 269: // WM_IME_STARTCOMPOSITION
                PlaceImeWindow();
                break;
            case Windows.Win32.PInvoke.WM_CAPTURECHANGED: // lParam is the window GAINING capture
                // A capture loss to this window itself is not a lost press.
                if (_press != Press.None && lParam != (nint)Handle)
                {
                    // The gesture's up is lost to the new owner, so release here, at the
                    // current cursor: the message carries no coordinates.
                    var (sx, sy) = PadNative.CursorPos();
                    var p = FromScreen(new(sx, sy));
                    // The synthesized release is button 0 with no modifiers.
                    MouseUp(new(p, new CGPoint(sx, sy), 0, false, false, false, 1, 0));
                }
                break;
            case Windows.Win32.PInvoke.WM_SETTINGCHANGE: // follow the system theme.
                // Theme handling is posted so it runs after the message has returned.
                Post(() =>
                {
                    var dark = PadTheme.IsDark;
                    _pad.Match(dark);
                    _pad.Drawer?.Window.SetDark(dark);
                });
                break;
            case WM_MOUSEACTIVATE:
                // A closed Pad neither activates nor passes on the click that would have activated
                // it.
                if (!_pad.IsOpen) return 4; // MA_NOACTIVATEANDEAT
                break;
        }
        return null;
    }

    /// <summary>
    /// Whether <paramref name="hwnd"/> is a window of the Pad: the Pad's own windows, the
    /// Captures drawer, our windows while the colour picker samples with its loupe, or a menu
    /// window.
    /// </summary>
    private bool IsOurs(nint hwnd)
    {
        if (_pad.Owns(hwnd)) return true;
        if (_pad.Drawer is { } d && hwnd == (nint)d.Window.Handle) return true;
        if (ColorPicker.Current is { IsSamplingWithLoupe: true } && PadNative.IsOurs(hwnd)) return true;
        return PadNative.IsMenuWindow(hwnd);
    }

    /// <summary>Runs <paramref name="a"/> later on the current synchronization context, or now if there is none.</summary>
    private static void Post(System.Action a)
    {
        var ctx = System.Threading.SynchronizationContext.Current;
        // Without a synchronization context the action runs at once, inside the caller.
        if (ctx != null) ctx.Post(_ => a(), null);
        else a();
    }

    // ───────────────────────── IME ─────────────────────────

    /// <summary>Moves the IME composition window to the text caret, in client pixels.</summary>
    public void PlaceImeWindow()
    {
        if (_pad.Text.CaretInView() is not { } caret) return;
        var himc = PadNative.ImmGetContext((nint)Handle);
        // A window with no input context has no composition window to place.
        if (himc == 0) return;
        try
        {
            var form = new PadNative.COMPOSITIONFORM
            {
                Style = 2, // CFS_POINT
                CurrentPos = new PadNative.POINT
                {
                    X = (int)Math.Round(caret.X * Scale),
                    Y = (int)Math.Round(caret.Y * Scale),
                },
            };
            PadNative.ImmSetCompositionWindow(himc, ref form);
        }
        finally { PadNative.ImmReleaseContext((nint)Handle, himc); }
    }

    // ───────────────────────── drop destination ─────────────────────────

    /// <summary>
    /// Registers the window's drop target, kept for the window's life. Idempotent.
    /// </summary>
    public void StartDropTarget()
    {
        if (_drop != null) return;
        try
        {
            _drop = new OleDropTarget((nint)Handle, this);
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or InvalidOperationException)
        {
            // Registration failure is logged and leaves _drop null, so a later call can try again.
            Log.Warn("pad", "drop target: " + e.Message);
        }
    }

    /// <summary>Revokes what <see cref="StartDropTarget"/> registered.</summary>
    public void StopDropTarget()
    {
        _drop?.Dispose();
        _drop = null;
    }

    bool IScratchDropHandler.Enter(ScratchDropData data, CGPoint screen)
        => ScratchPasteboard.CanTake(ScratchPasteboard.From(data)) && !DraggingOutOfThePad;

    void IScratchDropHandler.Over(CGPoint screen) { }

    void IScratchDropHandler.Leave() { }

    void IScratchDropHandler.Drop(ScratchDropData data, CGPoint screen)
    {
        // The cursor is where the loaf lands, in world coordinates.
        var p = _pad.Canvas.ToWorld(FromScreen(screen));
        // A drop from this process is pasted as "dock", any other as "finder".
        _pad.Paste(ScratchPasteboard.From(data), p, data.FromThisProcess ? "dock" : "finder");
    }

    /// <summary>
    /// Set while a drag started from the Pad is in progress, so the Pad does not accept its
    /// own drag.
    /// </summary>
    public static bool DraggingOutOfThePad { get; set; }

    public override void Dispose()
    {
        // The drop target is revoked before the window it is registered for goes away.
        StopDropTarget();
        _held?.Dispose();
        _held = null;
        base.Dispose();
    }

    /// <summary>
    /// What the current press went to.
    /// </summary>
    private enum Press { None, Chrome, Text, Canvas, Pan }
}
