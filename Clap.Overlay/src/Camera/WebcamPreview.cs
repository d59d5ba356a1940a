using System.Numerics;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DirectComposition;
using Vortice.DXGI;
using Vortice.Mathematics;
using Clap.Core;
using Clap.Media;
using Clap.Overlay.Cards;
using Clap.Platform;
using Draw = Clap.Overlay.Draw;

namespace Clap.Overlay.Camera;

/// <summary>A floating camera preview: a rounded bubble with an optional soft shadow and ring, moved by
/// dragging, showing the camera's picture as D3D frames arrive, with a close button that fades in while
/// the pointer is over it.</summary>
public sealed class WebcamPreview : AnimatedOverlay
{
    public const double Diameter = 168;
    public const double Margin = 24;
    public const double CloseSide = 26;
    public const double RingWidth = 2;
    public const double RingOpacity = 0.85;
    public const double ShadowRadius = 10;
    public const double ShadowOpacity = 0.35;
    public const double ShadowOffset = 3;
    public const string Label = "Camera preview";
    public const string CloseLabel = "Turn Off Camera";
    public const string CloseTooltip = "Turn off the camera (for the next recordings too: Record Camera in Clap's menu turns it back on)";
    public const double CloseFade = 0.15;

    /// <summary>The padding around the bubble that leaves room for its shadow.</summary>
    public static double ShadowPad => Math.Ceiling(16.0) + ShadowOffset;

    private ID3D11Texture2D? _picture;  // the held camera picture, recreated only on a size change
    private ID2D1Bitmap1? _bitmap;      //   and D2D's wrapper of it, rewrapped with it
    private readonly Lock _pictureGate = new(); // the capture thread writes the picture, drawing reads it
    private readonly AnimatedValue _closeAlpha = new(0);
    private bool _hasPicture, _overClose, _pressedClose;
    private CGPoint? _dragFrom;         // the pointer's grab on screen, and the bubble's then
    private CGPoint _dragOrigin;

    private WebcamPreview(CGPoint topLeft, CGSize bubble, double scale, WebcamStyle look)
        : base(topLeft, new CGSize(bubble.Width + 2 * ShadowPad, bubble.Height + 2 * ShadowPad), scale,
               OverlayStyle.NoActivate | OverlayStyle.ExcludeFromCapture, Label)
    {
        Look = look;
        BubbleSize = bubble;
    }

    public WebcamStyle Look { get; }

    public CGSize BubbleSize { get; }

    /// <summary>How many camera pictures have been taken in.</summary>
    public int Pictures { get; private set; }

    /// <summary>The bubble's logical size for a shape: circles are 168 across, the other shapes keep the
    /// product of width and height at their own aspect, the sides rounded to whole points.</summary>
    public static CGSize SizeFor(WebcamShape shape)
    {
        var a = WebcamShapes.Aspect(shape);
        // The width is multiplied and the height divided by the square root of the aspect, so
        // width times height stays 168 squared. An aspect of 4 gives 336 by 84.
        return new CGSize(Math.Round(Diameter * Math.Sqrt(a)), Math.Round(Diameter / Math.Sqrt(a)));
    }

    /// <summary>The preview's bubble frame on a display: bottom right of the work area, or of the region's
    /// part inside the work area when the bubble fits there with its margin.</summary>
    public static CGRect Place(MonitorInfo monitor, CGRect? region, WebcamShape shape = WebcamShape.Circle)
    {
        var scale = monitor.Scale;
        var size = SizeFor(shape);
        var width = size.Width * scale;
        var height = size.Height * scale;
        var inset = Margin * scale;
        var bounds = monitor.WorkArea;
        if (region is { } area)
        {
            var clipped = area.Intersection(monitor.WorkArea);
            // The region is used only when its part inside the work area holds the bubble plus a
            // margin on every side. Otherwise the bubble falls back to the work area's corner, so
            // it never hangs off a small or off-screen region.
            if (!clipped.IsNull && clipped.Width >= width + 2 * inset && clipped.Height >= height + 2 * inset)
                bounds = clipped;
        }
        // Both corners are rounded to whole device pixels. For a 168-point circle at scale 1.5
        // with a 24-point margin, the bubble is 252 pixels square, inset 36 pixels from the bottom
        // right of the chosen bounds.
        return new CGRect(Math.Round(bounds.MaxX - inset - width), Math.Round(bounds.MaxY - inset - height), Math.Round(width), Math.Round(height));
    }

    /// <summary>Born at its place on the display, shown in front unless asked otherwise.</summary>
    public static WebcamPreview Create(MonitorInfo monitor, CGRect? region, WebcamStyle look, bool shown = true)
    {
        var frame = Place(monitor, region, look.Shape);
        var pad = ShadowPad * monitor.Scale;
        // The window's frame starts one shadow pad up and left of the bubble, so the bubble itself
        // lands exactly on the frame Place returned.
        var preview = new WebcamPreview(new CGPoint(frame.X - pad, frame.Y - pad), SizeFor(look.Shape), monitor.Scale, look);
        if (shown) preview.ShowFront();
        return preview;
    }

    /// <summary>The bubble's own frame on screen, without the shadow's padding.</summary>
    public CGRect BubbleFrame => new(Frame.X + ShadowPad * Scale, Frame.Y + ShadowPad * Scale, BubbleSize.Width * Scale, BubbleSize.Height * Scale);
    private CGRect Bubble => new(ShadowPad, ShadowPad, BubbleSize.Width, BubbleSize.Height); // in frame points, the shadow's padding around it

    /// <summary>The corner radius in points: half the short side for the circle, otherwise the shape's
    /// share of the short side, capped.</summary>
    public double CornerRadius
    {
        get
        {
            var width = Math.Min(BubbleSize.Width, BubbleSize.Height);
            return Look.Shape == WebcamShape.Circle
                ? width / 2
                : Math.Min(WebcamShapes.CornerShare(Look.Shape) * width, width / 2 / 1.52866483);
        }
    }

    public CGRect CloseFrame
    {
        get
        {
            var inset = Look.Shape == WebcamShape.Circle ? BubbleSize.Width / 2 : CornerRadius;
            // The button sits centered on the top right corner's arc at 45 degrees. For the
            // circle, with inset 84, it lands about 143.4 across and 24.6 down.
            var sideShare = inset * Math.Sqrt(0.5); // the top right corner's arc at 45 degrees
            var right = BubbleSize.Width - inset + sideShare;
            var bottom = inset - sideShare;
            return new CGRect(CGMath.Rounded(right - CloseSide / 2), CGMath.Rounded(bottom - CloseSide / 2), CloseSide, CloseSide);
        }
    }

    /// <summary>Copy the camera's latest frame into the held picture, which is recreated when the frame's
    /// size changes.</summary>
    public void SetPicture(ID3D11Texture2D frame)
    {
        // Frames that arrive after closing are dropped, so no texture is created once OnClosing
        // has released them.
        if (IsClosed) return;
        var device = GraphicsDevice.Shared;
        using (_pictureGate.EnterScope())
        {
            var desc = frame.Description;
            // A new texture is made only when the frame's width or height changes. Equal sizes
            // reuse the held texture, and the copy then overwrites it in place.
            if (_picture is null || _picture.Description.Width != desc.Width || _picture.Description.Height != desc.Height)
            {
                // A new size: the old texture and D2D's bitmap of it no longer fit.
                _bitmap?.Dispose();
                _bitmap = null;
                _picture?.Dispose();
                _picture = device.Device.CreateTexture2D(new Texture2DDescription
                {
                    Width = desc.Width, Height = desc.Height, MipLevels = 1, ArraySize = 1,
                    Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                    Usage = ResourceUsage.Default,
                    // D2D wraps this texture as a bitmap and reads each frame's copy through it.
                    BindFlags = BindFlags.ShaderResource,
                });
            }
            // The shared device context is also used on other threads, so the copy holds its lock
            // as well as the picture gate.
            using (device.ContextLock.EnterScope()) device.Context.CopyResource(_picture, frame);
            _hasPicture = true;
            Pictures++;
        }
    }

    /// <summary>Fade the close button in or out; with reduced motion it switches at once.</summary>
    public void SetClose(bool shown)
    {
        // Repeated calls with the same state return early. This keeps a stream of mouse moves from
        // restarting the fade.
        if (IsClosed || shown == ShowsClose) return;
        ShowsClose = shown;
        if (Motion.Reduced) _closeAlpha.Set(shown ? 1 : 0);
        else
        {
            _closeAlpha.Animate(shown ? 1 : 0, CloseFade, Curve.EaseInEaseOut, Now);
            Animate();
        }
        Redraw();
    }

    /// <summary>Show the preview in front and restart its animation, or hide it.</summary>
    public void SetShown(bool shown)
    {
        if (IsClosed) return;
        if (shown)
        {
            ShowFront();
            Animate();
        }
        else Hide();
    }

    /// <summary>Called when the close button is pressed.</summary>
    public Action? OnTurnOff { get; set; }

    /// <summary>Press the close button.</summary>
    public void PressClose() => OnTurnOff?.Invoke();

    /// <summary>The close button's current opacity.</summary>
    public double CloseOpacity => _closeAlpha.Value(Now);

    /// <summary>Also while the close button fades, and for as long as the preview is visible.</summary>
    public override bool IsAnimating(double now) => base.IsAnimating(now) || _closeAlpha.IsAnimating(now) || IsVisible;

    public bool ShowsClose { get; private set; }

    /// <summary>
    /// CloseFrame is in bubble points, so it is shifted by the shadow pad into window points before
    /// the test.
    /// </summary>
    private bool OverClose(CGPoint p) => ShowsClose && CloseFrame.OffsetBy(ShadowPad, ShadowPad).Contains(p);

    /// <summary>
    /// Hits count only inside the bubble's shape or on the visible close button. The shadow padding
    /// and the corners outside the shape pass through.
    /// </summary>
    protected override bool HitTest(CGPoint p) => BubbleShape.Make(Look.Shape, Bubble).Contains(p) || OverClose(p);

    /// <summary>Drive the pointer handlers by event name (move, down, up, leave) with a point in the
    /// window's points; the screen point is derived from the window's frame.</summary>
    public void Simulate(string kind, CGPoint p)
    {
        var screen = new CGPoint(Frame.X + p.X * Scale, Frame.Y + p.Y * Scale);
        var m = new OverlayMouse(p, screen, 0, false, false, false, 1, 0);
        switch (kind)
        {
            case "move": OnMouseMove(m); break;
            case "down": OnMouseDown(m); break;
            case "up": OnMouseUp(m); break;
            case "leave": OnMouseLeave(); break;
            default: throw new ArgumentException($"unknown pointer event {kind}");
        }
    }

    protected override void OnMouseMove(OverlayMouse m)
    {
        if (IsClosed) return;
        // The drag moves the window by the pointer's travel in screen coordinates since the press,
        // measured from where the window stood at the press.
        if (_dragFrom is { } drag) PlaceAt(new CGPoint(_dragOrigin.X + m.Screen.X - drag.X, _dragOrigin.Y + m.Screen.Y - drag.Y));
        else
        {
            SetClose(true); // moving over the bubble shows the close button
            var near = OverClose(m.Point);
            if (near != _overClose) { _overClose = near; Redraw(); } // repaint only when the hover changes
        }
    }

    protected override void OnMouseLeave()
    {
        // A drag that leaves the window keeps the close button's state, since the pointer is still
        // held.
        if (_dragFrom is not null) return; // a drag keeps going
        _overClose = false;
        SetClose(false);
    }

    protected override void OnMouseDown(OverlayMouse m)
    {
        if (IsClosed || m.Button != 0) return;
        // A press on a button that is fully faded out starts a drag instead.
        if (OverClose(m.Point) && CloseOpacity > 0) { _pressedClose = true; return; }
        _dragFrom = m.Screen;
        _dragOrigin = new CGPoint(Frame.X, Frame.Y);
    }

    protected override void OnMouseUp(OverlayMouse m)
    {
        if (IsClosed || m.Button != 0) return;
        _dragFrom = null;
        if (_pressedClose) // over it at release: off
        {
            _pressedClose = false;
            // Turning off happens only when the press and the release are both on the
            // still-visible button. Sliding off before release cancels it.
            if (OverClose(m.Point) && CloseOpacity > 0) PressClose();
        }
    }

    // The bubble's outline, built each time it is drawn.
    private ID2D1Geometry Outline(CGRect r)
    {
        if (Look.Shape == WebcamShape.Circle) {
            var center = new Vector2((float)r.MidX, (float)r.MidY);
            return OverlayGraphics.Factory.CreateEllipseGeometry(new Ellipse(center, (float)(r.Width / 2), (float)(r.Height / 2)));
        }
        return Geometry(BubbleShape.Make(Look.Shape, r));
    }

    // BubbleShape's figures as one D2D path geometry.
    private static ID2D1PathGeometry Geometry(BubbleShape.Path path)
    {
        var geometry = OverlayGraphics.Factory.CreatePathGeometry();
        using var sink = geometry.Open();
        var open = false;
        foreach (var element in path.Elements)
        {
            switch (element.Kind)
            {
                case BubbleShape.ElementKind.MoveTo:
                    // A Move with no Close before it ends the figure in progress, so each figure
                    // stays closed.
                    if (open) sink.EndFigure(FigureEnd.Closed);
                    sink.BeginFigure(new Vector2((float)element.P1.X, (float)element.P1.Y), FigureBegin.Filled);
                    open = true;
                    break;
                case BubbleShape.ElementKind.LineTo:
                    sink.AddLine(new Vector2((float)element.P1.X, (float)element.P1.Y));
                    break;
                case BubbleShape.ElementKind.CurveTo:
                    sink.AddBezier(new BezierSegment
                    {
                        Point1 = new Vector2((float)element.P1.X, (float)element.P1.Y),
                        Point2 = new Vector2((float)element.P2.X, (float)element.P2.Y),
                        Point3 = new Vector2((float)element.P3.X, (float)element.P3.Y),
                    });
                    break;
                case BubbleShape.ElementKind.Close:
                    if (open) sink.EndFigure(FigureEnd.Closed);
                    open = false;
                    break;
            }
        }
        if (open) sink.EndFigure(FigureEnd.Closed);
        sink.Close();
        return geometry;
    }

    protected override void Draw(ID2D1DeviceContext dc)
    {
        var bubble = Bubble; // the body, inset in the window by the shadow's padding
        // The shadow is drawn before the layer so that the clip leaves it intact outside the
        // bubble.
        if (Look.Shadow) Clap.Overlay.Cards.CardGraphics.DrawShadow(dc, bubble, CornerRadius, ShadowRadius, ShadowOpacity, new CGPoint(0, ShadowOffset), Scale);
        using (var outline = Outline(bubble))
        using (var bubbleLayer = dc.CreateLayer())
        {
            // The layer's mask is the shape's own path: an ellipse for the circle, a path for the other shapes.
            dc.PushLayer(new LayerParameters1 { ContentBounds = Clap.Overlay.Draw.R(bubble), GeometricMask = outline, MaskAntialiasMode = AntialiasMode.PerPrimitive, MaskTransform = Matrix3x2.Identity, Opacity = 1 }, bubbleLayer);
            // A black fill shows until the first picture arrives, and in the crop's letterbox.
            Clap.Overlay.Draw.Fill(dc, bubble, 0, Clap.Overlay.Draw.Black(1f));
            DrawPicture(dc, bubble);
            dc.PopLayer();
        }
        if (Look.Border)
        {
            // A white ring just inside the outline.
            using var stroke = Outline(bubble.InsetBy(1, 1));
            using var border = dc.CreateSolidColorBrush(Clap.Overlay.Draw.White(0.85f));
            dc.DrawGeometry(stroke, border, 2f);
        }
        var alpha = (float)CloseOpacity;
        if (alpha > 0.001) DrawClose(dc, CloseFrame.OffsetBy(ShadowPad, ShadowPad), alpha, _overClose);
    }

    // Cover-fit the latest picture into the bubble, mirrored when the style asks.
    private void DrawPicture(ID2D1DeviceContext dc, CGRect b)
    {
        using (_pictureGate.EnterScope())
        {
            if (!_hasPicture || _picture is null) return;
            // The bitmap is created lazily on the drawing thread, under the gate, from whichever
            // texture is current.
            if (_bitmap is null)
            {
                using var surface = _picture.QueryInterface<IDXGISurface>();
                _bitmap = dc.CreateBitmapFromDxgiSurface(surface, new BitmapProperties1(new Vortice.DCommon.PixelFormat(Format.B8G8R8A8_UNorm, Vortice.DCommon.AlphaMode.Ignore), 96, 96, BitmapOptions.None));
            }
            var pixels = _bitmap.PixelSize; // cover: aspect kept, overflow cropped
            // The larger ratio fills the bubble. For a 1280 by 720 frame in a 168-point bubble,
            // the scale is about 0.233, and the centered 720 by 720 middle is shown.
            var scale = Math.Max(b.Width / pixels.Width, b.Height / pixels.Height);
            var visibleWidth = b.Width / scale;
            var visibleHeight = b.Height / scale;
            var source = new Rect((float)((pixels.Width - visibleWidth) / 2), (float)((pixels.Height - visibleHeight) / 2), (float)visibleWidth, (float)visibleHeight);
            var prior = dc.Transform;
            // The mirror flips about the bubble's center, and the prior transform is restored
            // afterwards.
            if (Look.Mirrored) dc.Transform = Matrix3x2.CreateScale(-1, 1, new Vector2((float)b.MidX, (float)b.MidY)) * prior;
            dc.DrawBitmap(_bitmap, Clap.Overlay.Draw.R(b), 1f, BitmapInterpolationMode.Linear, source);
            dc.Transform = prior;
        }
    }

    // The close button: a grey disc with a thin light ring and a light X, faded by its opacity,
    // a shade brighter while hovered.
    private static void DrawClose(ID2D1DeviceContext dc, CGRect r, float alpha, bool hovering)
    {
        var disc = r.InsetBy(1, 1);
        var center = new Vector2((float)disc.MidX, (float)disc.MidY);
        var ellipse = new Ellipse(center, (float)(disc.Width / 2), (float)(disc.Height / 2));
        var grey = hovering ? 0.24f : 0.12f;
        using (var fill = dc.CreateSolidColorBrush(new Color4(grey, grey, grey, 0.96f * alpha))) dc.FillEllipse(ellipse, fill);
        using (var ring = dc.CreateSolidColorBrush(Clap.Overlay.Draw.White(0.85f * alpha))) dc.DrawEllipse(ellipse, ring, 1.5f);
        var reach = (float)(r.Width * 0.17);
        using var style = OverlayGraphics.Factory.CreateStrokeStyle(new StrokeStyleProperties { StartCap = CapStyle.Round, EndCap = CapStyle.Round });
        using var glyph = dc.CreateSolidColorBrush(Clap.Overlay.Draw.White(alpha));
        var at = new Vector2((float)r.MidX, (float)r.MidY);
        dc.DrawLine(at + new Vector2(-reach, -reach), at + new Vector2(reach, reach), glyph, 2f, style);
        dc.DrawLine(at + new Vector2(-reach, reach), at + new Vector2(reach, -reach), glyph, 2f, style);
    }

    protected override void OnClosing()
    {
        // This runs under the gate so that a capture or draw in progress cannot touch the textures
        // while they are released.
        using (_pictureGate.EnterScope()) { _hasPicture = false; _bitmap?.Dispose(); _bitmap = null; _picture?.Dispose(); _picture = null; }
    }
}
