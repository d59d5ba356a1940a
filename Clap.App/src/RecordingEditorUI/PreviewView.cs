using System.Numerics;
using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Media;
using Clap.Media.Editing;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Geometry;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32.SafeHandles;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.UI.Core;
using WinRT;
using ArcSegment = Microsoft.UI.Xaml.Media.ArcSegment;
using SweepDirection = Microsoft.UI.Xaml.Media.SweepDirection;

namespace Clap.App.RecordingEditorUI;

/// <summary>
/// The picture and the zoom, crop and webcam areas drawn and edited over it.  Frames go
/// out `Present` by `Present` into a <see cref="SwapChainPanel"/>, straight from GPU
/// memory; an overlay canvas draws the editors on top.
/// </summary>
sealed partial class PreviewView : Grid, global::Clap.Media.Playback.IFramePresenter
{
    private readonly SwapChainPanel _panel;
    private readonly CanvasControl _overlay;
    private readonly TextBlock _message;

    /// <summary>The progress of a save, shown over the picture with its cancel button.</summary>
    private readonly Grid _progress;
    /// <summary>The veil — the whole rounded rect of the widget minus the panel's, dimming
    /// what shows beside the picture while a save runs.  Its data is set in the same
    /// layout pass the panel's margins are (<see cref="ShapeVeil"/>).</summary>
    private readonly Microsoft.UI.Xaml.Shapes.Path _veil;

    public const float VeilAlpha = 0.6f;
    private float _veilAlpha;
    private readonly ProgressBar _bar;
    private readonly TextBlock _status;
    private readonly Button _cancel;

    /// <summary>Everything about the swap chain is touched by two threads — the UI one,
    /// which creates it, resizes it and draws into it, and the graph one, which presents
    /// into it — so it all goes under this.  No wait happens in it: the wait for the front
    /// buffer's room is on the graph thread alone, where the graph paces itself.</summary>
    private readonly Lock _swapLock = new();
    private IDXGISwapChain2? _swapChain;
    /// <summary>The swap chain's own waitable handle — signalled when a buffer is free to
    /// draw into, which paces the graph to the monitor all by itself.</summary>
    private FrameLatencyWait? _canPresent;
    private (int width, int height) _swapSize;
    /// <summary>The panel's size <see cref="_swapScale"/> was made for.</summary>
    private (double width, double height) _panelSize;
    /// <summary>What the swap chain's stretch was last set for, so that
    /// <see cref="Present"/> sets it again only when the frame or the size changes.</summary>
    private (float x, float y) _swapScale;

    /// <summary>The picture's size, pushed by the form; 0 until the video is open.</summary>
    public CGSize PictureSize { get; private set; }

    /// <summary>The height the widget leaves free at the bottom, below the picture's area.</summary>
    public double BottomInset
    {
        get => _bottomInset;
        set
        {
            if (_bottomInset == value) return;
            _bottomInset = value;
            LayoutPicture();
        }
    }
    private double _bottomInset;
    /// <summary>True while the widget is resized live: the panel keeps its size and is
    /// scaled by <see cref="LiveScale"/> instead of being laid out anew.</summary>
    public bool LiveResizing
    {
        get => _liveResizing;
        set
        {
            if (_liveResizing == value) return;
            _liveResizing = value;
            LayoutPicture();
        }
    }

    private bool _liveResizing;
    /// <summary>The panel's on-screen shape over its pixel one, while frames are stretched or squashed.</summary>
    public double LiveScale => _liveScale.ScaleX;
    private readonly ScaleTransform _liveScale = new();

    /// <summary>Device pixels per DIP.</summary>
    public double DisplayScale => XamlRoot?.RasterizationScale ?? 1;

    /// <summary>The editor of the zoom area drawn over the picture.</summary>
    public ZoomAreaEditor Area { get; }
    public CropAreaEditor CropArea { get; }

    /// <summary>The webcam's area over the picture, which the overlay draws and lets the
    /// user move.</summary>
    public WebcamArea WebcamArea { get; set; }

    /// <summary>Raised when the picture needs a frame presented again — its size or its
    /// veil changed.</summary>
    public event Action? NeedsFrame;
    /// <summary>A click on the picture that no editor took.</summary>
    public event Action? Clicked;

    /// <summary>The save's cancel — raised by the progress overlay's button.</summary>
    public event Action? CancelSave;

    /// <summary>Redraws the overlay — what the form does when an edit somewhere else
    /// changes what either one draws.</summary>
    public void RedrawOverlay() => _overlay.Invalidate();

    /// <summary>
    /// Creates the swap chain the graph presents into and binds it to the panel
    /// (`MaximumFrameLatency` is 1, and its waitable handle paces the graph).  Called when
    /// the panel is loaded.
    /// </summary>
    private void CreateSwapChain()
    {
        if (_swapChain != null) return;

        var device = GraphicsDevice.Shared;
        using var dxgiDevice = device.Device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgiDevice.GetAdapter();
        using var factory = adapter.GetParent<IDXGIFactory2>();

        // Pictures smaller than 2 pixels on a side, including the 0 before the video opens, are
        // raised to 2 so that the swap chain is made with a usable size; Present resizes it to the
        // real frame later.
        var width = (int)Math.Max(2, PictureSize.Width);
        var height = (int)Math.Max(2, PictureSize.Height);
        // The scale goes on separately — this one's a swap chain's width in pixels.
        using var first = factory.CreateSwapChainForComposition(device.Device, new SwapChainDescription1
        {
            Width = (uint)width,
            Height = (uint)height,
            Format = Format.B8G8R8A8_UNorm,
            BufferCount = 2,
            BufferUsage = Usage.RenderTargetOutput,
            SampleDescription = new SampleDescription(1, 0),
            SwapEffect = SwapEffect.FlipSequential,
            AlphaMode = AlphaMode.Ignore,
            Scaling = Scaling.Stretch,
            Flags = SwapChainFlags.FrameLatencyWaitableObject,
        });

        var swapChain = first.QueryInterface<IDXGISwapChain2>();
        // A latency of 1 lets only one frame be queued, so the waitable handle is signalled only
        // once the previous present has gone out. This is what paces the graph to the monitor.
        swapChain.MaximumFrameLatency = 1;

        Marshal.ThrowExceptionForHR(_panel.As<ISwapChainPanelNative>()
            .SetSwapChain(swapChain.NativePointer));

        // The fields are published under the lock only after the panel holds the chain. A present
        // on the graph thread therefore never sees a chain that is half set up.
        using (_swapLock.EnterScope())
        {
            _swapChain = swapChain;
            _canPresent = new FrameLatencyWait(swapChain.FrameLatencyWaitableObject);
            _swapSize = (width, height);
            _swapScale = default;
        }

        // The panel size is now laid out against the new chain, which also sets _panelSize for the
        // first stretch.
        LayoutPicture();
    }

    private void ReleaseSwapChain()
    {
        using (_swapLock.EnterScope())
        {
            // The chain and its handle are cleared together under the lock. A Present waiting on
            // the lock then finds null and returns, instead of drawing into a disposed chain.
            _swapChain?.Dispose();
            _swapChain = null;

            _canPresent?.Dispose();
            _canPresent = null;
        }
    }

    private sealed class FrameLatencyWait : WaitHandle
    {
        public FrameLatencyWait(nint handle)
        {
            // The handle is owned (true), so disposing this wait handle closes the swap chain's
            // waitable object along with it.
            SafeWaitHandle = new SafeWaitHandle(handle, true);
        }
    }

    [ComImport]
    [Guid("63aad0b8-7c24-40ff-85a8-640d944cc325")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface ISwapChainPanelNative
    {
        [PreserveSig]
        int SetSwapChain(nint swapChain);
    }

    /// <summary>The graph paces itself, through the swap chain's own waitable handle.</summary>
    public bool PacesItself => true;

    public void WaitForRoom()
    {
        // Room already waited for since the last present means the wait is not repeated. A caller
        // that waits early then does not pay for it twice inside Present.
        if (_room) return;

        // The swap chain's own waitable handle: signalled while a buffer is free to draw
        // into.
        FrameLatencyWait? wait;
        // The handle is taken under the lock but waited on outside it. Waiting inside would hold
        // the UI thread out of resizing and layout for up to the timeout.
        using (_swapLock.EnterScope())
            wait = _canPresent;

        try
        {
            // The wait is bounded to 100 ms, so a stalled or missing signal slows the graph but
            // never hangs it. With no chain yet, wait is null and nothing waits.
            wait?.WaitOne(100);
        }
        catch (ObjectDisposedException)
        {
            // The picture was put away while this one was waiting — nothing left to draw into.
        }

        _room = true;
    }

    /// <summary>Whether the wait for room has been done for the next present.</summary>
    private bool _room;

    /// <summary>
    /// Copies the frame into the back buffer, veils it while a save runs and presents it,
    /// paced — `Present(1, …)` holds it until the next vertical blank.
    /// </summary>
    public void Present(ID3D11Texture2D frame, int width, int height)
    {
        WaitForRoom();
        // Clearing _room here makes the next Present wait again, one wait per frame.
        _room = false;

        using var _ = _swapLock.EnterScope();
        var chain = _swapChain;
        // The lock is held from here to the present. Resize, stretch, copy and present then all
        // act on one chain that ReleaseSwapChain cannot dispose partway.
        if (chain == null) return; // the picture was put away while this one was coming in

        // The back buffer is the frame's size, and the swap chain's stretch scales it to
        // the shape the picture is laid out at.
        if (_swapSize != (width, height))
        {
            // The buffer count and flags must match those the chain was created with. Dropping
            // FrameLatencyWaitableObject here would make ResizeBuffers fail.
            chain.ResizeBuffers(2, (uint)width, (uint)height, Format.B8G8R8A8_UNorm,
                SwapChainFlags.FrameLatencyWaitableObject).CheckError();
            _swapSize = (width, height);
        }

        // The picture's shape at the moment of the present — set again only when the
        // frame or the size has changed.
        var stretch = ((float)(_panelSize.width / Math.Max(1, width)),
            (float)(_panelSize.height / Math.Max(1, height)));
        // As an example, a 1920×1080 frame laid out at 960×540 DIPs gives a stretch of (0.5, 0.5).
        // A stretch that differs per axis squashes the frame to the laid-out shape.
        if (stretch != _swapScale)
        {
            chain.MatrixTransform = new Matrix3x2(stretch.Item1, 0, 0, stretch.Item2, 0, 0);
            _swapScale = stretch;
        }

        var gpu = GraphicsDevice.Shared;
        using var back = chain.GetBuffer<ID3D11Texture2D>(0);
        // The shared D3D11 immediate context is not thread-safe, so the copy and the veil draw run
        // under the device's context lock.
        using (gpu.ContextLock.EnterScope())
        {
            gpu.Context.CopyResource(back, frame);
            // The veil is drawn into the back buffer, over the copied frame, so that the presented
            // picture is dimmed as well and not only the area around it.
            if (_veilAlpha > 0) Veil(back, width, height, _veilAlpha);
        }
        chain.Present(1, 0);
    }

    /// <summary>Darkens the whole back buffer by <paramref name="alpha"/>, drawn with Direct2D.</summary>
    private static void Veil(ID3D11Texture2D back, int width, int height, float alpha)
    {
        using var context = VideoCompositor.Device2D.CreateDeviceContext();
        // Pixel units make the fill rect the buffer's own width and height, whatever the DPI
        // passed below.
        context.UnitMode = UnitMode.Pixels;

        using var surface = back.QueryInterface<IDXGISurface>();
        using var target = context.CreateBitmapFromDxgiSurface(surface, new(
            new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Ignore),
            96, 96, BitmapOptions.Target | BitmapOptions.CannotDraw));
        context.Target = target;

        context.BeginDraw();
        using var brush = context.CreateSolidColorBrush(new(0, 0, 0, alpha));
        context.FillRectangle(new Vortice.Mathematics.Rect(0, 0, width, height), brush);
        context.EndDraw().CheckError();

        // The target is detached before the bitmap and context are disposed, so that the context
        // no longer holds the back buffer.
        context.Target = null;
    }

    /// <summary>
    /// The veil's shape — the widget's rounded rect minus the panel's rect while the panel
    /// is shown.  Set only while the progress is visible, from the same layout pass the
    /// panel's margins are, so the two cannot drift.
    /// </summary>
    private void ShapeVeil()
    {
        // The geometry is built only while the progress shows. ShowProgress calls this again right
        // after making it visible, so the veil's shape is never stale when it appears.
        if (_progress.Visibility != Visibility.Visible) return;

        var outer = new Windows.Foundation.Rect(0, 0, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));
        var inner = new Windows.Foundation.Rect(
            _panel.Margin.Left, _panel.Margin.Top, _panel.Width, _panel.Height);

        // EvenOdd with the panel's rect as a second figure cuts a hole in the veil over the
        // picture. The picture is dimmed by Veil in the swap chain instead, so it is not darkened
        // twice.
        var geometry = new PathGeometry { FillRule = FillRule.EvenOdd };
        geometry.Figures.Add(RoundedRect(outer, 14));
        if (_panel.Visibility == Visibility.Visible) geometry.Figures.Add(RoundedRect(inner, 0));
        _veil.Data = geometry;
    }

    /// <summary>A rounded rect — clockwise, for a hole to overlap with the right fill rule.</summary>
    private static PathFigure RoundedRect(Windows.Foundation.Rect r, double radius)
    {
        // The radius is capped at half the shorter side so the arcs never overlap. A radius of 0
        // adds only lines, which gives a plain rect.
        radius = Math.Min(radius, Math.Min(r.Width, r.Height) / 2);
        var f = new PathFigure { StartPoint = new(r.Left + radius, r.Top), IsClosed = true, IsFilled = true };
        void Line(double x, double y) => f.Segments.Add(new LineSegment { Point = new(x, y) });
        void Arc(double x, double y)
        {
            if (radius > 0)
                f.Segments.Add(new ArcSegment
                {
                    Point = new(x, y), Size = new(radius, radius), SweepDirection = SweepDirection.Clockwise,
                });
        }

        Line(r.Right - radius, r.Top); Arc(r.Right, r.Top + radius);       // top
        Line(r.Right, r.Bottom - radius); Arc(r.Right - radius, r.Bottom); // right
        Line(r.Left + radius, r.Bottom); Arc(r.Left, r.Bottom - radius);   // bottom
        Line(r.Left, r.Top + radius); Arc(r.Left + radius, r.Top);         // left
        return f;
    }

    /// <summary>The area (in view pixels, zero-origin) the picture is fitted into: the
    /// whole view less <see cref="BottomInset"/>.</summary>
    public Windows.Foundation.Rect PictureArea => new(
        0, 0, Math.Max(1, ActualWidth), Math.Max(1, ActualHeight - BottomInset));

    public Windows.Foundation.Rect PictureRect(CGSize size)
    {
        var area = PictureArea;
        // This is a uniform fit. For example, a 1920×1080 picture in a 1000×800 area gives a scale
        // of min(0.52, 0.74) = 0.52, a 1000×562.5 rect, centred with 118.75 above and below. The
        // Max(…, 1) keeps a 0-sized picture from dividing by zero.
        var scale = Math.Min(area.Width / Math.Max(size.Width, 1), area.Height / Math.Max(size.Height, 1));
        return new Windows.Foundation.Rect(
            area.X + (area.Width - size.Width * scale) / 2,
            area.Y + (area.Height - size.Height * scale) / 2,
            size.Width * scale, size.Height * scale);
    }

    /// <summary>The picture area's size in device pixels.</summary>
    public CGSize PicturePixels
    {
        get
        {
            var rect = PictureArea;
            return new CGSize(Math.Round(rect.Width * DisplayScale), Math.Round(rect.Height * DisplayScale));
        }
    }

    /// <summary>Sets the picture's size and lays it out again.</summary>
    public void SetRenderSize(CGSize size)
    {
        PictureSize = size;
        LayoutPicture();
    }

    private void LayoutPicture()
    {
        var rect = PictureRect(PictureSize);

        // While the widget is resized live the panel keeps its size and is scaled instead;
        // otherwise it is laid out at its true size.
        if (_liveResizing && _panel.Width > 1 && double.IsFinite(_panel.Width))
        {
            // The panel keeps its pixel width and is scaled to fit. For example, a 1000-wide panel
            // in an 800-wide rect gets a scale of 0.8, and no frame needs presenting again.
            var scale = Math.Max(rect.Width, 1) / _panel.Width;
            _liveScale.ScaleX = _liveScale.ScaleY = scale;

            _panel.Margin = new Microsoft.UI.Xaml.Thickness(rect.X, rect.Y, 0, 0);
            _overlay.Invalidate();
            ShapeVeil();
            return;
        }

        _liveScale.ScaleX = _liveScale.ScaleY = 1;
        _panel.Width = Math.Max(1, rect.Width);
        _panel.Height = Math.Max(1, rect.Height);
        _panel.Margin = new Microsoft.UI.Xaml.Thickness(rect.X, rect.Y, 0, 0);

        bool changed;
        // _panelSize is read by Present on the graph thread, so it changes under the swap lock.
        using (var _ = _swapLock.EnterScope())
        {
            changed = _panelSize != (rect.Width, rect.Height);
            _panelSize = (rect.Width, rect.Height);
        }

        _overlay.Invalidate();
        ShapeVeil();
        // A new frame is asked for only on a real size change, because the stretch used by Present
        // depends on _panelSize.
        if (changed) NeedsFrame?.Invoke();
    }

    /// <summary>Shows a message in place of the panel, or the panel again for null.</summary>
    public void ShowMessage(string? text)
    {
        _message.Text = text ?? "";
        _message.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
        _panel.Visibility = text == null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Shows a save's progress, 0 to 1, with the veil over the picture; null hides
    /// both.</summary>
    public void ShowProgress(double? fraction)
    {
        // The alpha is read by Present under the lock, so the veil turns on and off with the next
        // presented frame.
        var alpha = fraction == null ? 0f : VeilAlpha;
        bool changed;
        using (_swapLock.EnterScope())
        {
            changed = _veilAlpha != alpha;
            _veilAlpha = alpha;
        }
        _progress.Visibility = fraction == null ? Visibility.Collapsed : Visibility.Visible;
        if (changed)
        {
            ShapeVeil();
            NeedsFrame?.Invoke(); // the veil changed, so the frame has to be presented again
        }
        // A null fraction stops here, leaving the bar and text at their last values while they are
        // hidden.
        if (fraction is not { } done) return;

        _bar.Value = done;
        _status.Text = $"Saving… {(int)CGMath.Rounded(done * 100)}%";
    }

    public bool IsShowingProgress => _progress.Visibility == Visibility.Visible;

    /// <summary>
    /// Draws the overlay — the crop area, or else the zoom area — and then the webcam's
    /// frame and guides.
    /// </summary>
    private void DrawOverlay(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        // The crop editor takes precedence: while a crop box exists, the zoom area is not drawn.
        // This matches the order that presses are routed in OverlayPressed.
        if (CropArea.Box != null)
            CropArea.Draw(ds);
        else if (Area.Area != null)
            Area.Draw(ds);
        DrawWebcam(ds);
    }
    /// <summary>The transform from the picture's own pixel coordinates to the view's
    /// (zero-origin, pixels, Y down), measured off the laid-out rect, with no live scale
    /// in it.</summary>
    public CGAffineTransform CanvasToView
    {
        get
        {
            var rect = PictureRect(PictureSize);
            return CGAffineTransform.MakeScale(rect.Width / Math.Max(PictureSize.Width, 1),
                    rect.Height / Math.Max(PictureSize.Height, 1))
                .Concatenating(CGAffineTransform.MakeTranslation(rect.X, rect.Y));
        }
    }

    /// <summary>The flip from the view's Y-down coordinates to the Y-up ones the webcam
    /// area works in.</summary>
    private CGAffineTransform Up => new(1, 0, 0, -1, 0, ActualHeight);

    private CGPoint ToUp(Windows.Foundation.Point p)
    {
        return new CGPoint(p.X, ActualHeight - p.Y);
    }

    private Vector2 FromUp(CGPoint p) => new((float)p.X, (float)(ActualHeight - p.Y));

    /// <summary>Gives the webcam area its transform to the view, now that the picture's
    /// rect is known.</summary>
    public void PlaceWebcamArea()
    {
        // The picture's pixels go to the view's Y-down coordinates and then are flipped to Y-up,
        // which is what the webcam area's hit test and drag points use.
        WebcamArea.ToView = CanvasToView.Concatenating(Up);
    }

    /// <summary>Whether the cursor is over the webcam's area.</summary>
    private bool _webcamHover;

    /// <summary>What the webcam's part of the overlay draws: the snap guides while it is
    /// dragged, the placeholder's dotted frame, and its outline and grip while it is
    /// hovered or dragged.</summary>
    private void DrawWebcam(CanvasDrawingSession ds)
    {
        var area = WebcamArea;
        if (area.Overlay == null) return;

        var stroke = Windows.UI.Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF);
        if (area.IsDragging)
        {
            if (area.Guides.Item1.Count > 0 || area.Guides.Item2.Count > 0)
            {
                var canvas = PictureRect(PictureSize);
                // A dashed stroke style is a device resource, so it is disposed once this draw is
                // done.
                using var dash = new CanvasStrokeStyle { CustomDashStyle = [4f, 3f] };
                var style = dash;
                var to = CanvasToView;
                foreach (var x in area.Guides.Item1)
                {
                    // Only x matters for a vertical guide, so y is 0 and the line runs the full
                    // height of the picture's rect.
                    var p = new CGPoint(x, 0).Applying(to);
                    var hx = (float)p.X;
                    ds.DrawLine(hx, (float)canvas.Top, hx, (float)canvas.Bottom,
                        Windows.UI.Color.FromArgb(0xB2, 0xFF, 0xFF, 0xFF), 1, style);
                }
                foreach (var y in area.Guides.Item2)
                {
                    var p = new CGPoint(0, y).Applying(to);
                    var vy = (float)p.Y;
                    ds.DrawLine((float)canvas.Left, vy, (float)canvas.Right, vy,
                        Windows.UI.Color.FromArgb(0xB2, 0xFF, 0xFF, 0xFF), 1, style);
                }
            }
        }

        var pathUp = area.Outline;
        if (pathUp == null) return;
        using var path = Geometry(ds, pathUp);
        if (area.IsPlaceholder && !area.IsDragging)
        {
            ds.FillGeometry(path, Windows.UI.Color.FromArgb((byte)(_webcamHover ? 0x29 : 0x1A), 0xFF, 0xFF, 0xFF));
            using var dash = new CanvasStrokeStyle
            {
                CustomDashStyle = [10f / 3, 8f / 3],
            };
            ds.DrawGeometry(path, Windows.UI.Color.FromArgb(0xD9, 0xFF, 0xFF, 0xFF), 1.5f, dash);
        }
        // The solid outline and grip are drawn only on hover or drag. The placeholder's dashed
        // frame above shows when the area is idle.
        if (!(_webcamHover || area.IsDragging)) return;

        ds.DrawGeometry(path, stroke, 1.5f);
        if (area.GripCenter is { } grip) Knob(ds, FromUp(grip), 10);
    }

    /// <summary>A bubble's path, in Y-up coordinates, as a Win2D geometry in the view's.</summary>
    private CanvasGeometry Geometry(CanvasDrawingSession ds, BubbleShape.Path path)
    {
        using var builder = new CanvasPathBuilder(ds);
        var started = false;
        foreach (var element in path.Elements)
            switch (element.Kind)
            {
                case BubbleShape.ElementKind.MoveTo:
                    // Move starts a new figure, so any open one is closed first. Every figure is
                    // closed even if the path omits a Close element.
                    if (started) builder.EndFigure(CanvasFigureLoop.Closed);
                    builder.BeginFigure(FromUp(element.P1));
                    started = true;
                    break;
                case BubbleShape.ElementKind.LineTo:
                    builder.AddLine(FromUp(element.P1));
                    break;
                case BubbleShape.ElementKind.CurveTo:
                    builder.AddCubicBezier(
                        FromUp(element.P1), FromUp(element.P2), FromUp(element.P3));
                    break;
                case BubbleShape.ElementKind.Close:
                    if (started) builder.EndFigure(CanvasFigureLoop.Closed);
                    started = false;
                    break;
            }
        if (started) builder.EndFigure(CanvasFigureLoop.Closed);
        return CanvasGeometry.CreatePath(builder);
    }

    /// <summary>A plain white knob with a dark drop shadow.</summary>
    public static void Knob(CanvasDrawingSession ds, Vector2 c, float size)
    {
        ds.FillCircle(c + new Vector2(0, 0.5f), size / 2 + 0.5f,
            Windows.UI.Color.FromArgb(0x5A, 0, 0, 0));
        ds.FillCircle(c, size / 2, Colors.White);
        ds.DrawCircle(c, size / 2, Windows.UI.Color.FromArgb(0x28, 0, 0, 0), 0.5f);
    }

    internal static EditorModifiers Modifiers()
    {
        var result = EditorModifiers.None;
        // Control maps to Ctrl and the menu key to Alt, the editors' own modifiers.
        if (Down(Windows.System.VirtualKey.Control)) result |= EditorModifiers.Ctrl;
        if (Down(Windows.System.VirtualKey.Shift)) result |= EditorModifiers.Shift;
        if (Down(Windows.System.VirtualKey.Menu)) result |= EditorModifiers.Alt;
        return result;
    }

    private static bool Down(Windows.System.VirtualKey key) =>
        Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(key)
            .HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>While true, presses on the overlay start no edit.</summary>
    public bool IsFrozen { get; set; }

    /// <summary>What a drag in progress acts on.</summary>
    private Target _dragging;

    private void OverlayPressed(object sender, PointerRoutedEventArgs e)
    {
        if (IsFrozen) return;
        var pointer = e.GetCurrentPoint(_overlay);
        if (!pointer.Properties.IsLeftButtonPressed) return;
        var p = pointer.Position;
        // The order sets the priority: an open crop box takes every press, then the webcam area if
        // it is hit, then the zoom area inside the picture.
        if (CropArea.Box != null)
        {
            _dragging = Target.Crop;
            CropArea.Pressed(p);
        }
        else if (WebcamArea.Overlay != null && WebcamArea.HitTest(ToUp(p)))
        {
            _dragging = Target.Webcam;
            WebcamArea.MouseDown(ToUp(p));
        }
        else if (Area.Area != null && Area.Picture.Contains(p))
        {
            _dragging = Target.Area;
            Area.Pressed(p);
        }
        else
        {
            // A press nothing takes starts no drag and is not handled or captured, so it still
            // bubbles up.
            _dragging = Target.None;
            Clicked?.Invoke();
            return;
        }

        // Capturing keeps the moves and the release coming even when the pointer leaves the
        // overlay partway through a drag.
        _overlay.CapturePointer(e.Pointer);
        _overlay.Invalidate();
        e.Handled = true;
    }

    private void OverlayMoved(object sender, PointerRoutedEventArgs e)
    {
        var p = e.GetCurrentPoint(_overlay).Position;
        switch (_dragging)
        {
            case Target.Crop:
                // Only Shift is passed to the crop editor. The webcam area gets all the modifiers.
                CropArea.Dragged(p, Modifiers().HasFlag(EditorModifiers.Shift));
                break;
            case Target.Webcam:
                WebcamArea.MouseDragged(ToUp(p), Modifiers());
                break;
            case Target.Area:
                Area.Dragged(p);
                break;
            default:
                // Nothing dragged: track the webcam hover and set the cursor.
                var hitsWebcam = WebcamArea.Overlay != null && WebcamArea.HitTest(ToUp(p));
                if (hitsWebcam != _webcamHover)
                {
                    _webcamHover = hitsWebcam;
                    _overlay.Invalidate();
                }
                // The cursor is set only while nothing is being dragged, so it stays fixed for the
                // whole length of a drag.
                ProtectedCursor = CursorAt(p);
                return;
        }
        _overlay.Invalidate();
    }

    private InputCursor? CursorAt(Windows.Foundation.Point p)
    {
        if (CropArea.Box != null) return CropArea.CursorAt(p);
        if (WebcamArea.Overlay != null && WebcamArea.HitTest(ToUp(p)))
            return InputSystemCursor.Create(InputSystemCursorShape.Hand);
        if (Area.Area != null) return Area.CursorAt(p);
        return null;
    }

    private void OverlayReleased(object sender, PointerRoutedEventArgs e)
    {
        EndDrags();
        // EndDrags runs first, which sets _dragging to None. The CaptureLost raised by releasing
        // the capture then ends nothing a second time.
        _overlay.ReleasePointerCaptures();
    }

    private void EndDrags()
    {
        switch (_dragging)
        {
            case Target.Crop: CropArea.Released(); break;
            case Target.Webcam: WebcamArea.MouseUp(); break;
            case Target.Area: Area.Released(); break;
        }
        _dragging = Target.None;
        _overlay.Invalidate();
    }

    private void OverlayWheel(object sender, PointerRoutedEventArgs e)
    {
        if (Area.Area == null || CropArea.Box != null) return;
        var delta = e.GetCurrentPoint(_overlay).Properties.MouseWheelDelta;
        // 120 is one wheel notch, so a single notch passes ±1 and finer wheels pass fractions.
        Area.Wheel(delta / 120.0);
        e.Handled = true;
    }

    /// <summary>What the drag <see cref="OverlayPressed"/> started acts on.</summary>
    private enum Target { None, Webcam, Area, Crop }

    private void CancelClicked(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        CancelSave?.Invoke();
    }

    private void OverlayDoubleTapped(object sender, Microsoft.UI.Xaml.Input.DoubleTappedRoutedEventArgs e)
    {
        // A double tap inside the crop box confirms the crop.
        if (CropArea.Box is not null && CropArea.ViewBox is { } box
            && box.Contains(e.GetPosition(_overlay))) CropArea.OnDone?.Invoke();
    }

    private void OverlayCaptureLost(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        EndDrags(); // the capture is gone — end whatever drag was going on
    }

    private void OverlayExited(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (_webcamHover)
        {
            // The cursor left the overlay: the webcam's frame is no longer hovered.
            _webcamHover = false;
            _overlay.Invalidate();
        }
    }

    private void ViewSizeChanged(object sender, Microsoft.UI.Xaml.SizeChangedEventArgs e)
    {
        LayoutPicture();
    }

    private void PanelLoaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        CreateSwapChain();
    }

    private void PanelUnloaded(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        ReleaseSwapChain();
    }
}
