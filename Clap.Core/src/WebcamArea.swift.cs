/*
 * Holds the webcam overlay's state in canvas coordinates and derives its view-space geometry
 * through the ToView transform. Every geometry property reads Draft ahead of Overlay, so during a
 * gesture the box, outline and grip follow the uncommitted draft. The grip and outline are
 * computed in view space and feed hit testing, while pointer input is mapped back to canvas space
 * with ToCanvas.
 */
namespace Clap.Core;

/// <summary>Where the overlay may go, rebuilt as the canvas changes.</summary>
public sealed partial class WebcamArea
{
    /// <summary>Points within this distance (in view pixels) of an alignment line snap
    /// to it.</summary>
    public const double SnapDistance = 8;

    /// <summary>The size of the resize grip.</summary>
    public const double Grip = 10;
    /// <summary>
    /// Set by a press and cleared on release; null means no gesture is in progress.
    /// </summary>
    private Drag? _drag;
    public WebcamOverlay? Overlay { get; set; }
    public bool IsHidden => Overlay is null;
    public bool IsPlaceholder { get; set; }
    public Action<WebcamOverlay, bool>? OnChange { get; set; }
    public Action? OnEnd { get; set; }
    public Action? OnSelect { get; set; }
    public Action? OnBegin { get; set; }
    public Action<WebcamOverlay>? OnDraft { get; set; }

    /// <summary>
    /// Replaced on each drag step and passed to OnChange on release, after which it is cleared.
    /// </summary>
    public WebcamOverlay? Draft
    {
        get; private set;
    }

    public bool IsDragging => _drag is not null;

    public CGRect? CanvasRect => (Draft ?? Overlay)?.Rect(Canvas);

    public CGRect? ViewRect => CanvasRect is { } rect ? ViewRectOf(rect) : null;

    /// <summary>
    /// Standardized keeps width and height positive even when ToView flips an axis.
    /// </summary>
    private CGRect ViewRectOf(CGRect r) => r.Applying(ToView).Standardized;

    private CGPoint ToCanvas(CGPoint p) => p.Applying(ToView.Inverted());

    public BubbleShape.Path? Outline =>
        (Draft ?? Overlay) is { } overlay && ViewRect is { } rect
            ? BubbleShape.Make(overlay.Shape, rect)
            : null;

    public CGPoint? GripCenter
    {
        get
        {
            if ((Draft ?? Overlay) is not { } overlay || ViewRect is not { } view ||
                CanvasRect is not { } canvas)
                return null;

            // The grip goes on the box corner facing the canvas centre: a box in the right half
            // gets it on its MinX view edge, pushed inward by the inset.
            var onRight = canvas.MidX > Canvas.Width / 2;
            var onTop = canvas.MidY > Canvas.Height / 2;
            var x = onRight ? view.MinX : view.MaxX;
            var y = onTop ? view.MaxY : view.MinY;
            // For the default shape this is a circle's 45-degree point measured from its bounding
            // corner: width 100 gives an inset of about 14.6 on each axis.
            var inset = overlay.Shape != default
                ? WebcamShapes.CornerShare(overlay.Shape) * Math.Min(view.Width, view.Height) * 0.29
                : view.Width / 2 * (1 - 1 / Math.Sqrt(2));
            return new CGPoint(x + (onRight ? inset : -inset), y + (onTop ? -inset : inset));
        }
    }

    private CGRect? GripRect =>
        GripCenter is { } center
            ? new CGRect(center.X - Grip / 2, center.Y - Grip / 2, Grip, Grip)
            : null;

    public bool HitTest(CGPoint p)
    {
        if (Overlay is null) return false;
        // The 10-unit grip is padded by 4 on every side, giving an 18 by 18 target; MouseDown uses
        // the same padding.
        if (GripRect is { } grip && grip.InsetBy(-4, -4).Contains(p)) return true;
        return Outline?.Contains(p) ?? false;
    }

    private void SetDraft(WebcamOverlay o)
    {
        Draft = o;
        OnDraft?.Invoke(o);
    }

    public CGAffineTransform ToView { get; set; } = CGAffineTransform.Identity;

    public CGSize Canvas { get; set; } = new CGSize(16, 9);

    /// <summary>
    /// Vertical, then horizontal, guide positions in canvas coordinates, emptied when snapping is
    /// off or the drag ends.
    /// </summary>
    public (IReadOnlyList<double>, IReadOnlyList<double>) Guides { get; private set; } = ([], []);

    public WebcamArea()
    {
    }

    private abstract record Drag
    {
        public sealed record Move(CGPoint From, CGRect Start) : Drag;

        public sealed record Resize(CGPoint Anchor, CGPoint Grab, CGRect Start) : Drag;
    }
}
