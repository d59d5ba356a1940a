using Clap.Core;
using Clap.Platform;
using Vortice.Direct2D1;

namespace Clap.Overlay.Selection;

/// <summary>What a <see cref="RegionPanel"/> was asked to show – a record so two states compare by value and not by reference.</summary>
public sealed record RegionPanelState(nint Hwnd, CGRect Frame, double Scale, CGPoint? Hover, CGRect? Selection, string? Label);

/// <summary>
/// One screen’s window in a screenshot selection. It owns no input: it is told where the pointer is and how a drag runs,
/// in its own local points, snaps them to whole pixels and draws the ink for them.
/// </summary>
public sealed class RegionPanel : OverlayWindow
{
    /// <summary>Which screen this panel is on.</summary>
    public MonitorInfo Monitor { get; }

    internal RegionPanel(MonitorInfo monitor, CGRect frame) : base(frame, OverlayStyle.NoActivate | OverlayStyle.ClickThrough | OverlayStyle.FollowsPointer, "Clap region selection")
    {
        Monitor = monitor;
    }

    /// <summary>Converts a global logical screen position to the local logical points this panel draws in.</summary>
    public CGPoint ToLocal(CGPoint screen) => new(screen.X - Frame.X, screen.Y - Frame.Y);
    /// <summary>A local point of this panel, relative to the top-left of its monitor.</summary>
    CGPoint OnMonitor(CGPoint local) => new(local.X + Frame.X - Monitor.Bounds.X, local.Y + Frame.Y - Monitor.Bounds.Y);

    CGSize Bounds => new(Frame.Width, Frame.Height);

    /// <summary>Where the pointer has gone (or that it has left: <c>null</c>), snapped so that the guides and pointer this draws
    /// are exactly where a click would land; asks for a frame only when that changes. Ignored while a drag is running.</summary>
    /// <param name="p">The point this panel draws the guides and pointer at; null to take them back.</param>
    internal void SetHover(CGPoint? p)
    {
        // While a drag runs, the hover point is moved by Drag instead, so pointer moves reported
        // here must not pull it away from the dragged corner.
        if (_dragStart != null) return;
        var point = p is { } pointer ? SelectionGeometry.Snap(pointer, Bounds) : (CGPoint?)null;
        // Snapping folds every position inside one pixel to the same point, so sub-pixel moves ask
        // for no frame.
        if (point == _hover) return;
        _hover = point;
        RequestFrame();
    }

    /// <summary>A drag has started at this point, in this panel’s own coords; no selection until it moves.</summary>
    internal void Begin(CGPoint p)
    {
        _dragStart = SelectionGeometry.Snap(p, Bounds);
        // The hover point starts on the drag corner, so the pointer ornament stays where the drag
        // began until it moves.
        _hover = _dragStart;
        // Clears any rubber band from an earlier drag, so the panel shows the crosshair again
        // until the first Drag.
        _selection = null;
        RequestFrame();
    }

    /// <summary>Where the running drag is now – a no-op unless one began on this panel.</summary>
    /// <param name="point">This panel’s own local coords.</param>
    internal void Drag(CGPoint point)
    {
        // A drag that began on another panel leaves _dragStart null here, so this panel ignores
        // it.
        if (_dragStart is not { } start) return;
        var corner = SelectionGeometry.Snap(point, Bounds);
        _hover = corner;
        // Both corners are already whole pixels, so the rubber band has whole-pixel edges and
        // size; start (10, 20) and corner (4, 25) give x 4, y 20, width 6, height 5.
        _selection = SelectionGeometry.Selection(start, corner);
        RequestFrame();
    }

    /// <summary>
    /// Ends the drag on this panel and returns what it came to: the rubber-band rect if it is at least one pixel each way,
    /// otherwise null (a bare click or a drag of less than a pixel).
    /// </summary>
    internal CGRect? End()
    {
        var selection = _selection;
        // The drag is over even when the result is null, so the next SetHover is honoured again.
        _dragStart = null;
        // A bare click never calls Drag, so _selection stays null and the result is null.
        return selection is { } widened && SelectionGeometry.IsChoice(widened) ? widened : null;
    }

    CGPoint? _dragStart, _hover;
    CGRect? _selection;

    /// <summary>The hover point and selection the last frame this panel drew showed, in logical points.</summary>
    internal (CGPoint? Hover, CGRect? Selection) Drawn { get; private set; }

    /// <summary>
    /// What was asked for on this panel, with the label chosen here: the selection’s size while there is one, otherwise
    /// the pointer’s position on its monitor.
    /// </summary>
    internal RegionPanelState State() => new(
        (nint)Handle, Frame, Scale, _hover, _selection,
        _selection is { } sizing ? SelectionGeometry.SizeLabel(sizing) : _hover is { } pointer ? SelectionGeometry.PositionLabel(OnMonitor(pointer)) : null);

    RegionInk? _ink;
    protected override void Draw(ID2D1DeviceContext dc)
    {
        var scale = Scale;                          // the backing store is this many times the point size, per axis
        // Bounds is in pixels here while the label math takes points, so it is divided by the
        // scale; 3840 pixels wide at scale 2 gives 1920.
        var bounds = new CGSize(Bounds.Width / scale, Bounds.Height / scale);
        var ink = _ink ??= new RegionInk(dc);
        // Records what is drawn before any drawing happens, so Drawn shows what this frame was
        // asked to show even if a later call throws.
        Drawn = (_hover, _selection);
        dc.TextAntialiasMode = TextAntialiasMode.Grayscale;
        // Aliased, so the one-pixel fills land exactly on pixel edges without soft seams; Pointer
        // switches this back to per-primitive for its own lines.
        dc.AntialiasMode = AntialiasMode.Aliased;
        // Dim everything outside the current drag, with that rect holed out of the fill (when there is one)
        // rather than painted over after.
        SelectionInk.FillAround(dc, Bounds, _selection, ink.Dim, scale);
        if (_selection is { } hole)
        {
            // Ring the rubber band, the halo outside the white line, and put its pixel size by the pointer.
            if (hole is not { IsEmpty: true })
            {
                // Drawn before the white ring, so the halo sits one pixel outside it and sets it
                // apart on light backgrounds.
                SelectionInk.Ring(dc, hole, 2, ink.Halo, scale);
                SelectionInk.Ring(dc, hole, 1, ink.White, scale);
            }
            var label = SelectionGeometry.SizeLabelAnchor(hole, _hover);
            SelectionInk.Label(dc, ink, SelectionGeometry.SizeLabel(hole), label / scale, bounds, scale);
        }
        else if (_hover is { } pointer)
        {
            // A crosshair through the snapped pointer pixel, with the pointer's position on its monitor beside it.
            dc.FillRectangle(SelectionInk.Dips(new CGRect(pointer.X, 0, 1, Bounds.Height), scale), ink.Guide);
            // The horizontal guide is split in two around the pointer column, so the crossing
            // pixel is not filled twice with the translucent brush and made darker.
            dc.FillRectangle(SelectionInk.Dips(new CGRect(0, pointer.Y, pointer.X, 1), scale), ink.Guide);
            dc.FillRectangle(SelectionInk.Dips(new CGRect(pointer.X + 1, pointer.Y, Bounds.Width - pointer.X - 1, 1), scale), ink.Guide);
            SelectionInk.Label(dc, ink, SelectionGeometry.PositionLabel(OnMonitor(pointer)), pointer / scale, bounds, scale);
        }
        // The extra half moves the ornament from the pixel's corner to its centre.
        if (_hover is { } at) SelectionInk.Pointer(dc, ink, SelectionInk.Dips(new CGPoint(at.X + 0.5, at.Y + 0.5), scale));          // the pointer itself, whenever there is one
    }

    /// <summary>
    /// The ink belongs to this panel's device context, so it is released before the base window
    /// goes away.
    /// </summary>
    public override void Dispose() { _ink?.Dispose(); _ink = null; base.Dispose(); }
}
