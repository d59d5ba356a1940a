using System.Runtime.CompilerServices;

namespace Clap.Core;

public sealed partial class AnnotationCanvasModel
{
    public const double MinimumCrop = 8d;
    public const double HandleReach = 8d;
    public const double HandleSize = 10d;
    public static readonly SrgbColor Background = new(0.058823529411764705, 0.058823529411764705, 0.058823529411764705, 1d);
    public static readonly SrgbColor TransparentBackdrop = SrgbColor.Gray(0.12, 1d);
    public CGSize ImageSize { get; }
    public double PixelScale { get; }
    public int PixelWidth { get; }
    public int PixelHeight { get; }
    /// <summary>
    /// Callers pass the view size, the image size in points and the bitmap's pixel dimensions;
    /// transparentCorners is optional and without it no edge is ever reported transparent.
    /// </summary>
    public AnnotationCanvasModel(CGSize viewSize, CGSize imageSize, int pixelWidth, int pixelHeight, Func<CGRect, bool>? transparentCorners = null)
    {
        _viewSize = viewSize;
        ImageSize = imageSize;
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
        // Pixels per image point, e.g. 2880 pixels over 1440 points gives 2. The divisor is
        // floored at 1 so a zero-width image cannot divide by zero.
        PixelScale = pixelWidth / Math.Max(1, imageSize.Width);
        _transparentCorners = transparentCorners;      // the pixel test behind HasTransparentEdges
    }

    // Published events

    public event Action Edited;
    public event Action<Annotation?> SelectionChanged;
    public event Action<double> ZoomChanged;
    public event Action<bool> PanChanged;
    public event Action CropChanged;
    public event Action<FrameSettings> FrameRestored;
    public event Action<AnnotationTool> ToolKey;
    public event Action CropKey;
    /// Raised with the tool to return to.
    public event Action<AnnotationTool> ToolReturn;
    /// A new text field opened, with its model as of that moment.
    public event Action<TextSession> TextBegan;
    public event Action TextStyleChanged;
    public event Action TextEnded;
    /// The view needs a display.
    public event Action Invalidated;
    public event Action GlideStarted;

    /// Cursor shape, recomputed after drags, zoom, tool changes and space.
    public event Action<EditorCursor> CursorChanged;
    public event Action Beep;
    public event Action MeasureTick;
    public Action<Action> Defer { get; set; }

    /// <summary>
    /// Works on a copy and clears the queue first, so an action that queues more work runs on the
    /// next call instead of changing the list mid-loop.
    /// </summary>
    public void RunDeferred()
    {
        var q = _deferred.ToList(); _deferred.Clear(); foreach (var f in q) f();
    }
    /// <summary>
    /// Uses the host's scheduler when one is set; otherwise the action waits in the queue until
    /// RunDeferred is called.
    /// </summary>
    void Later(Action a)
    {
        if (Defer != null) Defer(a); else _deferred.Add(a);
    }
    void NeedsDisplay()
    {
        Invalidated?.Invoke();
    }
    /// The host's reading of the shared system setting.
    public bool ReducedMotion { get; set; }
}
