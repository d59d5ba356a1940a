/*
 * Holds frame settings, the transparent-edge check and the state that history records.
 * HasTransparentEdges runs the injected pixel test once for the uncropped image and again only
 * when the crop differs from the cached one. ChangeFrame groups a run of continuing frame changes
 * into one undo step through _frameGestureOpen, which Snapshot, Restore and RestoreOutside close.
 */
namespace Clap.Core;


public sealed partial class AnnotationCanvasModel // State
{
    readonly Func<CGRect, bool>? _transparentCorners;
    /// Cached for the uncropped image.
    bool? _imageHasTransparentEdges;
    /// Cached per crop.
    (CGRect Rect, bool Transparent)? _transparentCrop;
    bool _frameGestureOpen;          // one frame gesture = one undo step
    public bool HasTransparentEdges
    {
        get
        {
            if (Crop is not { } crop)
            {
                // Without a test function the answer is false, and it is cached like a real
                // result.
                return _imageHasTransparentEdges ??= _transparentCorners?.Invoke(PixelRect(FullRect)) ?? false;
            }

            if (_transparentCrop is { } cached && cached.Rect == crop)
            {
                return cached.Transparent;
            }

            var transparent = _transparentCorners?.Invoke(PixelRect(crop)) ?? false;
            _transparentCrop = (crop, transparent);
            return transparent;
        }
    }
    public FrameSettings FrameSettings
    {
        get => _frameSettings; set { CommitText(); _frameSettings = value; NeedsDisplay(); ZoomChanged?.Invoke(Scale); }
    }
    FrameSettings _frameSettings = new();
    public bool Framed => _frameSettings.Enabled && !IsCropping;
    public double FramePadding => Framed ? _frameSettings.Padding : 0;
    public (double, double, double, double) Around
    {
        get
        {
            if (!Framed || _frameSettings.Showcase == default)
            {
                return (0d, 0d, 0d, 0d);
            }

            return new ShowcaseGeometry(_frameSettings.Showcase).Insets(Shown.Size, 1);
        }
    }
    public bool ShowsShowcase => Framed && _frameSettings.Showcase != default;
    EditState CurrentState => new(Annotations, _frameSettings, Crop);
    public void ChangeFrame(FrameSettings fs, bool continuing = false)
    {
        // An unchanged value records nothing and leaves the gesture state alone.
        if (fs == _frameSettings) { return; }
        CommitText(); if (!continuing || !_frameGestureOpen) { Snapshot(); } // a new gesture is one step
        _frameGestureOpen = true;
        FrameSettings = fs;
        Edited?.Invoke();
    }
    void Restore(EditState state)
    {
        // The frame is written through its setter, but FrameRestored is raised instead of Edited;
        // an unchanged crop leaves the zoom as it is.
        Annotations = state.Marks; Selected = null;
        if (state.Frame != _frameSettings) { FrameSettings = state.Frame; FrameRestored?.Invoke(state.Frame); }
        if (state.Crop != Crop) { Crop = state.Crop; ResetZoom(animated: false); CropChanged?.Invoke(); }
        _frameGestureOpen = false;
    }
}
