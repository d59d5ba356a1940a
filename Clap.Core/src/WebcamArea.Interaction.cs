namespace Clap.Core;

public sealed partial class WebcamArea
{
    /// <summary>
    /// Begins a move or resize. Any earlier gesture is ended first, and the draft starts as a copy
    /// of the committed overlay so later drags build on it.
    /// </summary>
    public void MouseDown(CGPoint p)
    {
        if (CanvasRect is not { } rect || Overlay is not { } overlay) return;

        OnEnd?.Invoke();
        OnSelect?.Invoke();
        Draft = overlay;
        OnBegin?.Invoke();

        // Grabbing the grip resizes from the opposite corner; anywhere else moves the box.
        if (GripRect is { } grip && grip.InsetBy(-4, -4).Contains(p) &&
            GripCenter is { } glyph)
        {
            var center = ToCanvas(glyph);
            // The anchor is the canvas corner opposite the grip: a grip left of the box's centre
            // anchors the right edge, and likewise vertically.
            _drag = new Drag.Resize(new CGPoint(center.X < rect.MidX ? rect.MaxX : rect.MinX,
                                                center.Y < rect.MidY ? rect.MaxY : rect.MinY),
                                    ToCanvas(p),
                                    rect);
            return;
        }

        // Move keeps the pointer's start and the box's start, so each drag applies the total
        // offset rather than adding up increments.
        _drag = new Drag.Move(ToCanvas(p), rect);
    }

    /// <summary>Applied continuously while dragging. A move is kept inside the
    /// frame and snapped, unless <paramref name="modifiers"/> carries Alt.</summary>
    public void MouseDragged(CGPoint p, EditorModifiers modifiers = EditorModifiers.None)
    {
        // A drag works on the draft when there is one, so each step continues from the last shown
        // state.
        if (_drag is null || (Draft ?? Overlay) is not { } overlay) return;
        var q = ToCanvas(p);
        var snapping = !modifiers.HasFlag(EditorModifiers.Alt);

        switch (_drag)
        {
            case Drag.Move m:
                SetDraft(Placed(overlay, m.Start.OffsetBy(q.X - m.From.X, q.Y - m.From.Y), snapping));
                return;
            case Drag.Resize r:
                var aspect = WebcamShapes.Aspect(overlay.Shape);
                var anchor = r.Anchor;
                var grab = r.Grab;

                // The width follows whichever axis the pointer has moved further
                // from the anchor, measured against where it was grabbed.
                var grown = r.Start.Width +
                    Math.Max(Math.Abs(q.X - anchor.X) - Math.Abs(grab.X - anchor.X),
                             (Math.Abs(q.Y - anchor.Y) - Math.Abs(grab.Y - anchor.Y)) * aspect);

                // Guides are cleared because resizing never snaps.
                Guides = ([], []);

                var minimum = Math.Min(Canvas.Width, Canvas.Height);
                // The width is turned into a size fraction of the canvas's shorter side and
                // clamped to WebcamOverlay.Sizes. The divisor is at least 1, so an empty canvas
                // cannot divide by zero.
                var size = Math.Min(Math.Max(grown / Math.Sqrt(aspect) / Math.Max(minimum, 1),
                                             WebcamOverlay.Sizes.Item1),
                                    WebcamOverlay.Sizes.Item2);

                // The box keeps the anchor corner where it is.
                var next = overlay;
                next.Size = size;
                var bubble = next.BubbleSize(Canvas);
                // The side the anchor sits on, relative to the starting box's centre, decides
                // whether the new box grows right or left, and up or down.
                var moved = new CGRect(anchor.X < r.Start.MidX ? anchor.X : anchor.X - bubble.Width,
                                       anchor.Y < r.Start.MidY ? anchor.Y : anchor.Y - bubble.Height,
                                       bubble.Width,
                                       bubble.Height);

                // A bubble held in a corner stays there while the anchor pins that corner.
                if (overlay.Corner is { } held && KeepsCorner(held, anchor, r.Start))
                {
                    SetDraft(next);
                    return;
                }

                next = next.Moved(moved, Canvas);

                SetDraft(next);
                return;
        }
    }

    /// <summary>Whether the anchor still sits on this corner of the starting box.</summary>
    private static bool KeepsCorner(WebcamCorner corner, CGPoint anchor, CGRect start)
    {
        var right = corner is WebcamCorner.TopRight or WebcamCorner.BottomRight;
        var top = corner is WebcamCorner.TopLeft or WebcamCorner.TopRight;
        return anchor.X == (right ? start.MaxX : start.MinX) &&
               anchor.Y == (top ? start.MinY : start.MaxY);
    }

    /// <summary>
    /// Commits the draft through OnChange with false, then ends the gesture. OnEnd fires even when
    /// nothing was dragged.
    /// </summary>
    public void MouseUp()
    {
        _drag = null;
        Guides = ([], []);
        if (Draft is { } overlay)
        {
            Draft = null;
            OnChange?.Invoke(overlay, false);
        }
        OnEnd?.Invoke();
    }
}
