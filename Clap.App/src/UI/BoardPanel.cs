using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Overlay;
using Clap.Overlay.Drawer;
using Clap.Overlay.Scratch;
using Clap.Platform;
using ColorPicker = Clap.Overlay.Scratch.ColorPicker;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using WinRT;
using D2D = Vortice.Direct2D1;
using DXGI = Vortice.DXGI;

namespace Clap.App.Editor;

/// <summary>
/// An editor board (its marks, text, tools and style bar) hosted in a WinUI window: drawn with
/// Direct2D into a transparent composition swap chain over whatever lies under the panel, and fed
/// the pointer and keys the way the Scratch Pad's own window feeds its board. Points are DIPs of
/// this panel, y down, which is the board's own space.
/// </summary>
public sealed partial class BoardPanel : SwapChainPanel, IPadHost
{
    readonly EditorBoard _board;
    readonly PadViewInput _input;
    Press _press;
    nint _cursor;

    DXGI.IDXGISwapChain1? _swap;
    D2D.ID2D1DeviceContext? _dc;
    D2D.ID2D1Bitmap1? _target;
    (int W, int H) _size;
    double _targetScale;
    bool _drawQueued;
    double _animateUntil;
    bool _animating;

    /// <summary>The board's cursor changed: a system cursor's handle or the board's own.</summary>
    public Action<nint>? OnCursor { get; set; }

    public BoardPanel(EditorBoard board)
    {
        _board = board;
        board.Attach(this);
        _input = new PadViewInput(board.Chrome.Overlay);
        // Transparent, yet hit-testable: presses over the marks reach the panel and its host.
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        // The board lays its bars out over the panel's whole size.
        SizeChanged += (_, e) => { _board.Canvas.SetSize(new CGSize(e.NewSize.Width, e.NewSize.Height)); Invalidate(); };
        Loaded += (_, _) =>
        {
            XamlRoot.Changed += (_, _) => Invalidate();
            Invalidate();
        };
        Unloaded += (_, _) => Release();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new BoardAutomationPeer(this, _board);

    // ───────────────────────── IPadHost ─────────────────────────

    public bool Dark => true;

    /// <summary>Device pixels per DIP; UIElement.Scale is the element's own transform, so the host's is explicit.</summary>
    double RasterScale => XamlRoot?.RasterizationScale ?? 1;

    double IPadHost.Scale => RasterScale;

    public nint Cursor
    {
        get => _cursor;
        set
        {
            if (_cursor == value) return;
            _cursor = value;
            OnCursor?.Invoke(value);
        }
    }

    public nint Handle => XamlRoot?.ContentIslandEnvironment is { } island
        ? Microsoft.UI.Win32Interop.GetWindowFromWindowId(island.AppWindowId) : 0;

    /// <summary>A panel point in screen pixels.</summary>
    public CGPoint ToScreen(CGPoint p)
    {
        var at = XamlRoot is null ? new Windows.Foundation.Point(p.X, p.Y)
            : TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(p.X, p.Y));
        var origin = new System.Drawing.Point();
        if (Handle != 0) Windows.Win32.PInvoke.ClientToScreen((Windows.Win32.Foundation.HWND)Handle, ref origin);
        return new CGPoint(origin.X + at.X * RasterScale, origin.Y + at.Y * RasterScale);
    }

    /// <summary>Draws once on the next frame, however many times it is asked for before it.</summary>
    public void Invalidate()
    {
        if (_drawQueued) return;
        _drawQueued = true;
        DispatcherQueue.TryEnqueue(() => { _drawQueued = false; Render(); });
    }

    /// <summary>Keeps drawing every frame until <paramref name="until"/> (on <see cref="FrameClock"/>).</summary>
    public void AnimateUntil(double until)
    {
        _animateUntil = Math.Max(_animateUntil, until);
        if (_animating) return;
        _animating = true;
        CompositionTarget.Rendering += OnRendering;
    }

    void OnRendering(object? sender, object e)
    {
        Render();
        if (FrameClock.Now < _animateUntil) return;
        _animating = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    // ───────────────────────── the pointer ─────────────────────────

    static CanvasMouse Canvas(CGPoint p, VirtualKeyModifiers keys, int clicks = 1) =>
        new(p, clicks, keys.HasFlag(VirtualKeyModifiers.Shift), keys.HasFlag(VirtualKeyModifiers.Control), keys.HasFlag(VirtualKeyModifiers.Menu));

    static PadMouse Pad(CGPoint p, VirtualKeyModifiers keys, int clicks = 1) =>
        new(p, 0, keys.HasFlag(VirtualKeyModifiers.Shift), keys.HasFlag(VirtualKeyModifiers.Control), keys.HasFlag(VirtualKeyModifiers.Menu), clicks);

    /// <summary>A left press: the tools and bars first, then text being typed, then the canvas.</summary>
    public void PressAt(CGPoint p, VirtualKeyModifiers keys, int clicks)
    {
        if (_input.Down(Pad(p, keys, clicks)))
        {
            _press = _input.PressedView != null ? Press.Chrome : Press.None;
            Invalidate();
            return;
        }
        if (_board.Text.IsEditing && _board.Text.MouseDown(p, clicks, keys.HasFlag(VirtualKeyModifiers.Shift)))
        {
            _press = Press.Text;
            return;
        }
        _press = Press.Canvas;
        _board.Canvas.MouseDown(Canvas(p, keys, clicks));
        Invalidate();
    }

    public void DragTo(CGPoint p, VirtualKeyModifiers keys)
    {
        switch (_press)
        {
            case Press.Chrome: _input.Drag(Pad(p, keys)); break;
            case Press.Text: _board.Text.MouseDragged(p); break;
            case Press.Canvas: _board.Canvas.MouseDragged(Canvas(p, keys)); break;
        }
        Invalidate();
    }

    public void ReleaseAt(CGPoint p, VirtualKeyModifiers keys)
    {
        var was = _press;
        _press = Press.None;
        switch (was)
        {
            case Press.Chrome: _input.Up(Pad(p, keys)); break;
            case Press.Text: _board.Text.MouseUp(); break;
            case Press.Canvas: _board.Canvas.MouseUp(Canvas(p, keys)); break;
        }
        Invalidate();
    }

    /// <summary>The pointer over the panel with no button down: the bars' hover, else the canvas's.</summary>
    public void HoverAt(CGPoint p, VirtualKeyModifiers keys)
    {
        if (_input.Move(Pad(p, keys)))
        {
            _board.Canvas.MouseExited();
            Cursor = _input.Hovered?.CursorShape ?? StandardCursors.Arrow;
        }
        else _board.Canvas.MouseMoved(Canvas(p, keys));
        Invalidate();
    }

    // ───────────────────────── keys ─────────────────────────

    /// <summary>A key: the colour panel when it is open, the text being typed, else the canvas.
    /// False when nothing took it.</summary>
    public bool Key(PadKey k)
    {
        if (ColorPicker.Current is { } picker)
        {
            if (k.Vk == 27) { picker.Dismiss(); return true; }
            if (picker.TakesKeys && picker.Key(k)) return true;
        }
        var handled = _board.Text.IsEditing ? _board.Text.KeyDown(k) : _board.Canvas.KeyDown(k);
        Invalidate();
        return handled;
    }

    /// <summary>Typed characters, into the colour panel's field or the text; a newline is Return.</summary>
    public void Type(string text)
    {
        foreach (var c in text)
        {
            if (c == '\n') { Key(new PadKey(13)); continue; }
            if (ColorPicker.Current is { TakesKeys: true } picker) picker.Char(c);
            else _board.Text.Char(c);
        }
        Invalidate();
    }

    /// <summary>The system cursor a handle is, for <see cref="UIElement.ProtectedCursor"/>; null
    /// for a cursor of the board's own making.</summary>
    public static InputSystemCursorShape? StandardShape(nint cursor) =>
        cursor == StandardCursors.Arrow ? InputSystemCursorShape.Arrow
        : cursor == StandardCursors.IBeam ? InputSystemCursorShape.IBeam
        : cursor == StandardCursors.Cross ? InputSystemCursorShape.Cross
        : cursor == StandardCursors.SizeNWSE ? InputSystemCursorShape.SizeNorthwestSoutheast
        : cursor == StandardCursors.SizeNESW ? InputSystemCursorShape.SizeNortheastSouthwest
        : cursor == StandardCursors.SizeWE ? InputSystemCursorShape.SizeWestEast
        : cursor == StandardCursors.SizeNS ? InputSystemCursorShape.SizeNorthSouth
        : cursor == StandardCursors.SizeAll ? InputSystemCursorShape.SizeAll
        : cursor == StandardCursors.Hand ? InputSystemCursorShape.Hand
        : null;

    // ───────────────────────── drawing ─────────────────────────

    /// <summary>The canvas's marks, the text being typed and the bars, in DIPs at the panel's scale.</summary>
    void Render()
    {
        var scale = RasterScale;
        int w = (int)Math.Ceiling(ActualWidth * scale), h = (int)Math.Ceiling(ActualHeight * scale);
        if (w < 1 || h < 1 || XamlRoot is null) return;
        try
        {
            Prepare(w, h, scale);
            var dc = _dc!;
            dc.Target = _target;
            dc.Dpi = new((float)(96 * scale), (float)(96 * scale));
            dc.BeginDraw();
            dc.Clear(new Vortice.Mathematics.Color4(0, 0, 0, 0));
            var now = FrameClock.Now;
            ScratchCanvasRenderer.Draw(dc, _board.Canvas, scale, now, false);
            _board.Text.Draw(dc, now);
            _board.Chrome.Overlay.Draw(new PadGraphics(dc, Dark, scale, now));
            dc.EndDraw().CheckError();
            dc.Target = null;
            _swap!.Present(0, DXGI.PresentFlags.None).CheckError();
        }
        catch (Exception e) when (e is COMException or SharpGen.Runtime.SharpGenException)
        {
            Log.Error("editor", "board render failed", e);
            Release();
        }
    }

    /// <summary>The swap chain at the panel's pixel size and the context's target over its buffer.</summary>
    void Prepare(int w, int h, double scale)
    {
        _dc ??= OverlayGraphics.D2DDevice.CreateDeviceContext(D2D.DeviceContextOptions.None);
        if (_swap is null)
        {
            _swap = OverlayGraphics.DxgiFactory.CreateSwapChainForComposition(Clap.Media.GraphicsDevice.Shared.Device,
                OverlayWindow.SwapChainDescription(w, h, DXGI.SwapChainFlags.None));
            Marshal.ThrowExceptionForHR(this.As<RecordingEditorUI.PreviewView.ISwapChainPanelNative>().SetSwapChain(_swap.NativePointer));
            _size = (w, h);
        }
        else if (_size != (w, h))
        {
            _target?.Dispose();
            _target = null;
            _swap.ResizeBuffers(2, (uint)w, (uint)h, DXGI.Format.B8G8R8A8_UNorm, DXGI.SwapChainFlags.None).CheckError();
            _size = (w, h);
        }
        if (_target is null || _targetScale != scale)
        {
            // The buffer is drawn at its pixel size; the panel shows it at DIPs.
            using (var chain = _swap.QueryInterface<DXGI.IDXGISwapChain2>())
                chain.MatrixTransform = new System.Numerics.Matrix3x2((float)(1 / scale), 0, 0, (float)(1 / scale), 0, 0);
            _target?.Dispose();
            using var surface = _swap.GetBuffer<DXGI.IDXGISurface>(0);
            _target = _dc.CreateBitmapFromDxgiSurface(surface, new D2D.BitmapProperties1(
                new Vortice.DCommon.PixelFormat(DXGI.Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Premultiplied),
                (float)(96 * scale), (float)(96 * scale), D2D.BitmapOptions.Target | D2D.BitmapOptions.CannotDraw));
            _targetScale = scale;
        }
    }

    void Release()
    {
        if (_animating) { _animating = false; CompositionTarget.Rendering -= OnRendering; }
        _target?.Dispose(); _target = null;
        _dc?.Dispose(); _dc = null;
        _swap?.Dispose(); _swap = null;
    }

    private enum Press { None, Chrome, Text, Canvas }
}
