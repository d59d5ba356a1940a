/*
 * Maps between view points, image points and image pixels, and drives zoom and pan. Scale is the
 * fit-to-area scale times the zoom factor, and FitRect places the shown image at that scale,
 * offset by pan and the showcase insets; ToImage and ToView invert each other through it. A zoom
 * change either applies at once, keeping an anchor point under the pointer, or is stored as a
 * ZoomAnim that the host advances through StepGlide after GlideStarted. With ReducedMotion every
 * animated request is applied at once.
 */
namespace Clap.Core;

using System.Numerics;

public sealed partial class AnnotationCanvasModel // Zooming
{
    CGSize _viewSize;
    CGPoint _pan;
    bool _spaceDown;
    (CGPoint View, CGPoint Pan)? _panStart;
    (double, double, double, double) _contentInsets;
    ZoomAnim? _zoomAnim;
    /// <summary>
    /// True while a glide runs, so GlideStarted fires once per glide.
    /// </summary>
    bool _zoomLink;
    public const double SwipePointsPerDelta = 0.4;
    double _zoom = 1d;

    public CGSize ViewSize
    {
        get => _viewSize;
        set
        {
            // Resizing commits open text and reports the new Scale, which depends on the view size
            // through Area.
            CommitText();
            _viewSize = value;
            ZoomChanged?.Invoke(Scale);
        }
    }

    public CGRect Bounds => new(CGPoint.Zero, _viewSize);

    double ZoomValue
    {
        get => _zoom;
        set
        {
            _zoom = value;
            ZoomChanged?.Invoke(Scale);
        }
    }

    public double Zoom => _zoom;

    public CGPoint Pan
    {
        get => _pan;
        private set
        {
            _pan = value;
            PanChanged?.Invoke(IsCentered);
        }
    }

    public bool IsSpaceDown => _spaceDown;

    (double Zoom, CGPoint Pan) Home
    {
        get
        {
            var around = Around;
            return CanvasViewport.Home(DocSize, Shown.Size, FramePadding + (around.Item1 + around.Item3) / 2, Area);
        }
    }

    CGPoint Centre
    {
        get
        {
            var home = Home;
            // The home pan counts as the centre only at the home zoom (within 0.001); at any other
            // zoom the centre is zero pan.
            return Math.Abs(_zoom - home.Zoom) < 0.001 ? home.Pan : CGPoint.Zero;
        }
    }

    public bool IsCentered
    {
        get
        {
            var centre = Centre;
            return Annotation.Hypot(_pan.X - centre.X, _pan.Y - centre.Y) < 1;
        }
    }

    public void Recenter()
    {
        CommitText();
        // Recentering keeps a running glide's zoom target and glides only the pan.
        _zoomAnim = new ZoomAnim(_zoomAnim?.Target ?? _zoom, null, null, Centre);
        StartZoomLink();
    }

    public (double, double, double, double) ContentInsets
    {
        get => _contentInsets;
        set
        {
            CommitText();
            _contentInsets = value;
            NeedsDisplay();
            ZoomChanged?.Invoke(Scale);
        }
    }

    public CGRect Area
    {
        get
        {
            var bounds = Bounds;
            var (top, left, bottom, right) = _contentInsets;
            // Insets are read as (top, left, bottom, right), and the area keeps a further margin
            // of 24 points horizontally and 20 vertically.
            return new CGRect(bounds.MinX + left, bounds.MinY + bottom, bounds.Width - left - right, bounds.Height - top - bottom).InsetBy(24, 20);
        }
    }

    CGSize DocSize
    {
        get
        {
            var around = Around;
            var shown = Shown;
            // The document is the shown image plus the showcase insets on each side and the frame
            // padding on every side.
            return new CGSize(shown.Width + around.Item2 + around.Item4 + FramePadding * 2, shown.Height + around.Item1 + around.Item3 + FramePadding * 2);
        }
    }

    double FitScale => CanvasViewport.FitScale(DocSize, Area);

    public double Scale => FitScale * _zoom;

    public CGRect FitRect
    {
        get
        {
            var around = Around;
            var scale = Scale;
            var rect = CanvasViewport.ImageRect(Shown.Size, Area, scale, _pan);
            // Uneven showcase insets put the image off-centre in the document, so it shifts by
            // half the difference on each axis.
            return rect.OffsetBy((around.Item2 - around.Item4) / 2 * scale, (around.Item3 - around.Item1) / 2 * scale);
        }
    }

    public CGRect DocRect
    {
        get
        {
            var fit = FitRect;
            var around = Around;
            var padding = FramePadding;
            var scale = Scale;
            return new CGRect(
                fit.MinX - (around.Item2 + padding) * scale,
                fit.MinY - (around.Item3 + padding) * scale,
                fit.Width + (around.Item2 + around.Item4 + 2 * padding) * scale,
                fit.Height + (around.Item1 + around.Item3 + 2 * padding) * scale);
        }
    }

    public double PixelOnScreen => Scale / PixelScale;

    public void ZoomBy(double factor, CGPoint v, bool animated = false)
    {
        CommitText();
        // A running glide's target is the base, so quick steps compound: two fast Ctrl+= presses
        // from 1 aim at 1.5625.
        var target = CanvasViewport.ClampedZoom(_zoomAnim?.Target ?? _zoom, factor, FitScale);
        if (animated)
        {
            // The image point under the pointer is taken before the zoom changes, so that point
            // can be held in place.
            _zoomAnim = new ZoomAnim(target, v, ToImage(v), null);
            StartZoomLink();
        }
        else
        {
            StopZoomLink();
            ApplyZoom(target, v, ToImage(v));
        }

        UpdateCursor(v);
    }

    void ApplyZoom(double z, CGPoint v, CGPoint p)
    {
        ZoomValue = z;
        var scale = Scale;
        var origin = Shown.Origin;
        var shown = Shown;
        var area = Area;
        // Pan is solved so that image point p lands on view point v at the new scale, with the
        // shown image centred in Area.
        Pan = new CGPoint(
            v.X - (p.X - origin.X) * scale - (area.MidX - shown.Width * scale / 2),
            v.Y - (p.Y - origin.Y) * scale - (area.MidY - shown.Height * scale / 2));
        NeedsDisplay();
    }

    public void ResetZoom(bool animated = true)
    {
        CommitText();
        var home = Home;
        if (animated)
        {
            _zoomAnim = new ZoomAnim(home.Zoom, null, null, home.Pan);
            StartZoomLink();
            return;
        }

        StopZoomLink();
        ZoomValue = home.Zoom;
        Pan = home.Pan;
        NeedsDisplay();
    }

    void StartZoomLink()
    {
        // With reduced motion the animation is applied in one step: anchored zooms through
        // ApplyZoom, the rest by setting zoom and any pan target.
        if (ReducedMotion && _zoomAnim is { } anim)
        {
            _zoomAnim = null;
            if (anim.AnchorView is { } view && anim.AnchorImage is { } image)
            {
                ApplyZoom(anim.Target, view, image);
                return;
            }

            ZoomValue = anim.Target;
            if (anim.PanTarget is { } pan)
            {
                Pan = pan;
            }

            NeedsDisplay();
            return;
        }

        if (_zoomLink)
        {
            return;
        }

        _zoomLink = true;
        GlideStarted?.Invoke();
    }

    void StopZoomLink()
    {
        _zoomLink = false;
        _zoomAnim = null;
    }

    public bool StepGlide(double dt)
    {
        if (_zoomAnim is not { } anim)
        {
            StopZoomLink();
            return false;
        }

        // GlideStep returns the next zoom, the fraction of the remaining pan to cover and whether
        // the glide is done; on the last step the exact targets are written.
        var (zoom, fraction, done) = CanvasViewport.GlideStep(_zoom, anim.Target, dt, _pan, anim.PanTarget);
        if (anim.AnchorView is { } view && anim.AnchorImage is { } image)
        {
            ApplyZoom(done ? anim.Target : zoom, view, image);
        }
        else
        {
            ZoomValue = done ? anim.Target : zoom;
            if (anim.PanTarget is { } pan)
            {
                Pan = done ? pan : new CGPoint(_pan.X + (pan.X - _pan.X) * fraction, _pan.Y + (pan.Y - _pan.Y) * fraction);
            }

            NeedsDisplay();
        }

        if (done)
        {
            StopZoomLink();
        }

        // True tells the host to keep stepping.
        return !done;
    }

    public void WheelZoom(double notches, CGPoint v, bool precise)
    {
        if (notches == 0)
        {
            return;
        }

        // Each notch scales zoom by e^0.12, about 1.13; precise input zooms at once and other
        // input glides.
        ZoomBy(Math.Exp(notches * 0.12), v, !precise);
    }

    public void Wheel(double delta, CGPoint v, bool touchpad, bool ctrl, bool horizontal)
    {
        // Touchpad scrolling without Ctrl pans, inverted and scaled by SwipePointsPerDelta.
        // Otherwise a vertical wheel zooms at 120 units per notch, and horizontal input does
        // nothing.
        if (touchpad && !ctrl)
        {
            Swipe(horizontal ? new CGPoint(-delta * SwipePointsPerDelta, 0) : new CGPoint(0, -delta * SwipePointsPerDelta));
            return;
        }

        if (!horizontal)
        {
            WheelZoom(delta / 120, v, touchpad);
        }
    }

    public void Swipe(CGPoint d)
    {
        CommitText();
        StopZoomLink();
        PanBy(d);
    }

    public void PanBy(CGPoint d)
    {
        Pan = new CGPoint(_pan.X + d.X, _pan.Y + d.Y);
        NeedsDisplay();
    }

    public void MiddleDown(CGPoint v)
    {
        CommitText();
        _panStart = (v, _pan);
        CursorChanged?.Invoke(EditorCursor.ClosedHand);
    }

    public void MiddleDragged(CGPoint v)
    {
        if (_panStart is not { } start)
        {
            return;
        }

        Pan = new CGPoint(start.Pan.X + v.X - start.View.X, start.Pan.Y + v.Y - start.View.Y);
        NeedsDisplay();
    }

    public void MiddleUp(CGPoint v)
    {
        if (_panStart == null)
        {
            return;
        }

        _panStart = null;
        UpdateCursor(v);
    }

    /// <summary>
    /// Hit tolerance is 5 view points expressed in image points: 2.5 at scale 2.
    /// </summary>
    double Tolerance => 5 / Scale;

    public CGPoint ToImage(CGPoint p)
    {
        var fit = FitRect;
        var origin = Shown.Origin;
        var scale = Scale;
        return new CGPoint((p.X - fit.MinX) / scale + origin.X, (p.Y - fit.MinY) / scale + origin.Y);
    }

    public CGPoint ToView(CGPoint p)
    {
        var fit = FitRect;
        var origin = Shown.Origin;
        var scale = Scale;
        return new CGPoint(fit.MinX + (p.X - origin.X) * scale, fit.MinY + (p.Y - origin.Y) * scale);
    }

    public CGRect ToView(CGRect r)
    {
        var origin = ToView(r.Origin);
        return new CGRect(origin.X, origin.Y, r.Width * Scale, r.Height * Scale);
    }

    CGPoint ClampToImage(CGPoint p)
    {
        var shown = Shown;
        return new CGPoint(Math.Min(Math.Max(p.X, shown.MinX), shown.MaxX), Math.Min(Math.Max(p.Y, shown.MinY), shown.MaxY));
    }

    public CGRect PixelRect(CGRect r)
    {
        var scale = PixelScale;
        // Edges are rounded separately and the size is their difference, so adjacent rects share
        // pixel edges. MinX 0.3 and MaxX 2.4 at scale 2 give edges 0.6→1 and 4.8→5, so x 1 and
        // width 4.
        return new CGRect(
            CGMath.Rounded(r.MinX * scale),
            CGMath.Rounded(r.MinY * scale),
            CGMath.Rounded(r.MaxX * scale) - CGMath.Rounded(r.MinX * scale),
            CGMath.Rounded(r.MaxY * scale) - CGMath.Rounded(r.MinY * scale));
    }

    CGRect PointRect(CGRect r)
    {
        // Converts pixels back to points without rounding.
        return new CGRect(r.MinX / PixelScale, r.MinY / PixelScale, r.Width / PixelScale, r.Height / PixelScale);
    }

    CGRect PixelBounds => PixelRect(FullRect);

    public CGPoint PixelToView(CGPoint p)
    {
        return ToView(new CGPoint(p.X / PixelScale, p.Y / PixelScale));
    }

    CGPoint ViewToPixel(CGPoint v)
    {
        var p = ToImage(v);
        return new CGPoint(p.X * PixelScale, p.Y * PixelScale);
    }

    CGPoint SnapToPixel(CGPoint p)
    {
        // Rounds to the nearest whole pixel and back to points: at pixel scale 2, x 1.3 becomes
        // 1.5.
        return new CGPoint(CGMath.Rounded(p.X * PixelScale) / PixelScale, CGMath.Rounded(p.Y * PixelScale) / PixelScale);
    }

    readonly record struct ZoomAnim(double Target, CGPoint? AnchorView, CGPoint? AnchorImage, CGPoint? PanTarget);
}
