/*
 * Turns pointer and key input into edits of the annotation list, the in-progress mark, the text
 * field and the crop draft. MouseDown picks a gesture kind (draw, move or handle) and keeps the
 * starting mark in _dragOriginal. MouseDragged rebuilds the edited mark from that original on
 * every event instead of accumulating changes, and MouseUp commits the result or rolls it back.
 * The undo snapshot is taken on the first real drag step and guarded by _dragSnapshotTaken, so one
 * gesture is one step. While CropDraft or TextField is set, crop and text handling take over these
 * same entry points.
 */
namespace Clap.Core;

using System.Numerics;

public sealed partial class AnnotationCanvasModel // Editing
{
    (CropBox.Grip? Grip, CGRect Start, CGPoint From)? _cropDrag;
    DragKind _drag;
    CGPoint _dragStart;
    /// <summary>
    /// The mark as it was at the press; move and handle drags derive each new state from it, and a
    /// degenerate handle result is reset to it.
    /// </summary>
    Annotation _dragOriginal;
    int _dragHandle;
    bool _dragSnapshotTaken;
    CGPoint _downAt;
    /// <summary>
    /// Largest view-point distance from _downAt during the press; it decides whether a drawn mark
    /// is kept and whether an empty-area crop drag starts a new box.
    /// </summary>
    double _farthest;
    AnnotationTool _toolBeforeText;
    /// <summary>
    /// Set when a double-click lifts a text mark into a field; that snapshot already exists, so
    /// CommitText takes none and CancelText restores from it.
    /// </summary>
    bool _textReplacesExisting;
    /// <summary>
    /// Point a shift-constrained box drag is locked to, taken from the current end when Shift is
    /// first seen and cleared when Shift is released.
    /// </summary>
    CGPoint? _shiftAnchor;
    /// <summary>
    /// -1 means no length has been seen in this gesture, so the first measure reading raises no
    /// tick.
    /// </summary>
    int _lastMeasureLength = -1;

    /// <summary>
    /// Box corners come in the order min-min, max-min, max-max, min-max, so handle (h + 2) % 4 is
    /// the diagonally opposite corner. Arrows and measures expose their first and last points as
    /// handles 0 and 1, and pens have none. Text uses its unit-scale bounds because its box comes
    /// from the text.
    /// </summary>
    public static List<CGPoint> Handles(Annotation a)
    {
        switch (a.Tool)
        {
            case AnnotationTool.Arrow:
            case AnnotationTool.Measure:
                return [a.Points[0], a.Points[a.Points.Count - 1]];
            case AnnotationTool.Pen:
                return [];
            default:
                var box = a.Tool == AnnotationTool.Text ? a.Bounds(1) : a.Box;
                return
                [
                    new CGPoint(box.MinX, box.MinY),
                    new CGPoint(box.MaxX, box.MinY),
                    new CGPoint(box.MaxX, box.MaxY),
                    new CGPoint(box.MinX, box.MaxY),
                ];
        }
    }

    /// <summary>
    /// Returns the first handle of the selection within HandleReach of v, measured in view points,
    /// so the grab area keeps the same screen size at any zoom.
    /// </summary>
    int? HandleHit(CGPoint v)
    {
        if (Selected is not { } i)
        {
            return null;
        }

        var handles = Handles(Annotations[i]);
        for (int h = 0; h < handles.Count; h++)
        {
            var p = ToView(handles[h]);
            if (Annotation.Hypot(p.X - v.X, p.Y - v.Y) <= HandleReach)
            {
                return h;
            }
        }

        return null;
    }

    /// <summary>
    /// The search runs from the end of the list, so the mark latest in the list wins. While the
    /// spotlight tool is active, a spotlight mark is hit anywhere inside its box grown by
    /// Tolerance; every other case uses the mark's own Hit test.
    /// </summary>
    int? AnnotationHit(CGPoint p)
    {
        for (int i = Annotations.Count - 1; i >= 0; i--)
        {
            var mark = Annotations[i];
            if (mark.Tool == AnnotationTool.Spotlight && Tool == AnnotationTool.Spotlight)
            {
                if (mark.Box.InsetBy(-Tolerance, -Tolerance).Contains(p))
                {
                    return i;
                }
            }
            else if (mark.Hit(p, Tolerance, Scale))
            {
                return i;
            }
        }

        return null;
    }

    /// <summary>
    /// Raises MeasureTick when the pixel length changes, skipping the first reading: lengths 10,
    /// 10, 11 give one tick, at 11.
    /// </summary>
    void MeasureChanged(Annotation mark)
    {
        var length = mark.PixelLength;
        if (length == _lastMeasureLength)
        {
            return;
        }

        if (_lastMeasureLength >= 0)
        {
            MeasureTick?.Invoke();
        }

        _lastMeasureLength = length;
    }

    public void MouseDown(CGPoint v, int clickCount = 1, CanvasModifiers mods = CanvasModifiers.None)
    {
        if (IsFrozen)
        {
            return;
        }

        // A click while a text field is open only commits the text and starts no other gesture.
        if (TextField != null)
        {
            CommitText();
            return;
        }

        // These are reset before the crop branch because the crop drag reads _farthest.
        _downAt = v;
        _farthest = 0;
        if (_spaceDown)
        {
            _panStart = (v, _pan);
            SetCursor(EditorCursor.ClosedHand);
            return;
        }

        if (IsCropping)
        {
            CropMouseDown(v, clickCount);
            return;
        }

        var p = ToImage(v);
        _dragSnapshotTaken = false;
        _lastMeasureLength = -1;
        _shiftAnchor = null;
        // A double-click on a text mark snapshots, removes the mark and reopens its text, colour,
        // width and size in a field; cancelling restores the list from that snapshot.
        if (clickCount == 2 && AnnotationHit(p) is { } hit && Annotations[hit].Tool == AnnotationTool.Text)
        {
            var mark = Annotations[hit];
            Snapshot();
            Annotations = Annotations.RemoveAt(hit);
            Selected = null;
            _textReplacesExisting = true;
            // The origin is shifted by one view point here and back by one in CommitText, so an
            // unedited round trip at the same zoom returns the text to its anchor.
            var origin = ToView(mark.Points[0]);
            BeginText(new CGPoint(origin.X, origin.Y - 1), mark.Text, mark.Color, mark.LineWidth, mark.TextSize);
            return;
        }

        // The selection's handles are tested before mark bodies, so a handle lying over another
        // mark still reshapes the selection.
        if (HandleHit(v) is { } handle && Selected is { } selected)
        {
            _drag = DragKind.Handle;
            _dragHandle = handle;
            _dragOriginal = Annotations[selected];
        }
        else if (AnnotationHit(p) is { } index)
        {
            Selected = index;
            _drag = DragKind.Move;
            _dragStart = p;
            _dragOriginal = Annotations[index];
            SetCursor(EditorCursor.ClosedHand);
        }
        else
        {
            Selected = null;
            if (Tool == AnnotationTool.Text)
            {
                // The new field is offset by half a line height at the current scale, centring its
                // first line on the click.
                var lineHeight = Annotation.Measurer.LineHeight(Annotation.FontSize(LineWidth) * Scale);
                BeginText(new CGPoint(v.X, v.Y - lineHeight / 2), "", Color, LineWidth);
                _drag = DragKind.None;
                return;
            }

            // Confined tools start inside the shown image, and measures also start on a whole
            // pixel; the mark begins as two equal points that the drag pulls apart.
            var confined = AnnotationTools.IsConfined(Tool) ? ClampToImage(p) : p;
            var start = Tool == AnnotationTool.Measure ? SnapToPixel(confined) : confined;
            Current = new Annotation(Tool, Color, [start, start], LineWidth, "", PixelScale);
            _drag = DragKind.Draw;
        }

        NeedsDisplay();
    }

    public void MouseDragged(CGPoint v, CanvasModifiers mods = CanvasModifiers.None)
    {
        if (IsFrozen)
        {
            return;
        }

        // Pan follows the total pointer travel since the press rather than per-event deltas, so no
        // error builds up across events.
        if (_panStart is { } panStart)
        {
            Pan = new CGPoint(panStart.Pan.X + v.X - panStart.View.X, panStart.Pan.Y + v.Y - panStart.View.Y);
            NeedsDisplay();
            return;
        }

        // The maximum is kept for the whole press, so a press that wanders and comes back still
        // counts as a drag.
        _farthest = Math.Max(_farthest, Annotation.Hypot(v.X - _downAt.X, v.Y - _downAt.Y));
        if (IsCropping)
        {
            CropDragged(v, mods.HasFlag(CanvasModifiers.Shift));
            return;
        }

        var p = ToImage(v);
        var shift = mods.HasFlag(CanvasModifiers.Shift);
        var alt = mods.HasFlag(CanvasModifiers.Alt);
        switch (_drag)
        {
            case DragKind.None:
                return;
            case DragKind.Draw:
            {
                if (Current is not { } mark)
                {
                    return;
                }

                // Pen strokes append every point; other tools move only the last point and keep
                // the first as the fixed start.
                if (Tool == AnnotationTool.Pen)
                {
                    mark.Points = mark.Points.Add(p);
                }
                else
                {
                    var start = mark.Points[0];
                    if (AnnotationTools.IsBoxLike(Tool))
                    {
                        // Shift+Alt squares the box from its start. Shift alone locks motion to
                        // one axis from the anchor: anchor (10,10) and pointer (30,14) give
                        // (30,10).
                        if (shift && alt)
                        {
                            p = Snap(p, start, Tool);
                            _shiftAnchor = null;
                        }
                        else if (shift)
                        {
                            var anchor = _shiftAnchor ?? mark.Points[mark.Points.Count - 1];
                            _shiftAnchor = anchor;
                            if (Math.Abs(p.X - anchor.X) >= Math.Abs(p.Y - anchor.Y))
                            {
                                p.Y = anchor.Y;
                            }
                            else
                            {
                                p.X = anchor.X;
                            }
                        }
                        else
                        {
                            _shiftAnchor = null;
                        }
                    }
                    else if (shift)
                    {
                        p = Snap(p, start, Tool);
                    }

                    // Clamping runs after snapping, so the stored end always lies inside the shown
                    // image.
                    if (AnnotationTools.IsConfined(Tool))
                    {
                        p = ClampToImage(p);
                    }

                    // A measure snaps to whole pixels, then to the dominant axis from its start,
                    // so it is always horizontal or vertical: start (0,0) and pointer (7.4,2.1) at
                    // pixel scale 1 give (7,0).
                    if (Tool == AnnotationTool.Measure)
                    {
                        p = SnapToPixel(p);
                        if (Math.Abs(p.X - start.X) >= Math.Abs(p.Y - start.Y))
                        {
                            p.Y = start.Y;
                        }
                        else
                        {
                            p.X = start.X;
                        }
                    }

                    mark.Points = mark.Points.SetItem(mark.Points.Count - 1, p);
                    if (Tool == AnnotationTool.Measure)
                    {
                        MeasureChanged(mark);
                    }
                }

                Current = mark;
                break;
            }
            case DragKind.Move:
            {
                if (Selected is not { } index)
                {
                    return;
                }

                // The snapshot waits for the first drag step, so a click that only selects a mark
                // records no undo step.
                if (!_dragSnapshotTaken)
                {
                    Snapshot();
                    _dragSnapshotTaken = true;
                }

                // The offset is measured from the press and applied to the original mark each
                // time, so axis locks and rounding never add up across events.
                var delta = new CGPoint(p.X - _dragStart.X, p.Y - _dragStart.Y);
                if (shift)
                {
                    if (Math.Abs(delta.X) >= Math.Abs(delta.Y))
                    {
                        delta.Y = 0;
                    }
                    else
                    {
                        delta.X = 0;
                    }
                }

                // Whole-pixel offsets keep both measure ends on pixel boundaries.
                if (_dragOriginal.Tool == AnnotationTool.Measure)
                {
                    delta = SnapToPixel(delta);
                }

                Annotations = Annotations.SetItem(index, _dragOriginal.Moved(delta, Shown));
                break;
            }
            case DragKind.Handle:
            {
                if (Selected is not { } index)
                {
                    return;
                }

                if (!_dragSnapshotTaken)
                {
                    Snapshot();
                    _dragSnapshotTaken = true;
                }

                var original = _dragOriginal;
                var handle = _dragHandle;
                var edited = original;
                // Text is scaled, not reshaped. The factor is the larger of the two ratios of
                // pointer-to-opposite-corner distance to current bounds, and the font size is
                // clamped to 6–400. With bounds 100x20 and the pointer 150 across and 10 down from
                // the opposite corner, the factor is max(1.5, 0.5) = 1.5.
                if (original.Tool == AnnotationTool.Text)
                {
                    var bounds = original.Bounds(1);
                    var handles = Handles(original);
                    var opposite = handles[(handle + 2) % 4];
                    var factor = Math.Max(Math.Abs(p.X - opposite.X) / Math.Max(bounds.Width, 1), Math.Abs(p.Y - opposite.Y) / Math.Max(bounds.Height, 1));
                    edited.TextSize = Math.Min(400, Math.Max(6, original.EffectiveFontSize * factor));
                    var size = edited.Bounds(1).Size;
                    // Each coordinate is chosen from the side the grabbed corner lies on, so the
                    // opposite corner stays fixed and the new size grows away from it.
                    var x = handles[handle].X >= opposite.X ? opposite.X : opposite.X - size.Width;
                    var y = handles[handle].Y >= opposite.Y ? opposite.Y : opposite.Y - size.Height;
                    edited.Points = [new CGPoint(x, y)];
                }
                else if (original.Tool == AnnotationTool.Measure)
                {
                    // Handle 0 moves the start and any other handle moves the end; the other end
                    // stays put and the original axis is kept.
                    var fixedEnd = handle != 0 ? original.Points[0] : original.Points[original.Points.Count - 1];
                    p = SnapToPixel(ClampToImage(p));
                    if (original.IsHorizontalMeasure)
                    {
                        p.Y = fixedEnd.Y;
                    }
                    else
                    {
                        p.X = fixedEnd.X;
                    }

                    if (handle != 0)
                    {
                        edited.Points = [fixedEnd, p];
                    }
                    else
                    {
                        edited.Points = [p, fixedEnd];
                    }

                    MeasureChanged(edited);
                }
                else if (original.Tool == AnnotationTool.Arrow)
                {
                    var fixedEnd = handle != 0 ? original.Points[0] : original.Points[original.Points.Count - 1];
                    // Shift snaps the moved end to a multiple of 45 degrees around the fixed end.
                    if (shift)
                    {
                        p = Snap(p, fixedEnd, AnnotationTool.Arrow);
                    }

                    if (handle != 0)
                    {
                        edited.Points = [fixedEnd, p];
                    }
                    else
                    {
                        edited.Points = [p, fixedEnd];
                    }
                }
                else
                {
                    // The box is rebuilt from two points: the fixed opposite corner and the
                    // dragged one.
                    var handles = Handles(original);
                    var opposite = handles[(handle + 2) % 4];
                    var grabbed = handles[handle];
                    // Shift+Alt keeps the aspect ratio by applying the larger axis factor to both
                    // sides in the pointer's direction; sizes are floored at 0.001 so the division
                    // cannot be by zero. A 40x20 box dragged to dx=60, dy=10 scales by 1.5 to
                    // 60x30.
                    if (shift && alt)
                    {
                        var width = Math.Max(Math.Abs(grabbed.X - opposite.X), 0.001);
                        var height = Math.Max(Math.Abs(grabbed.Y - opposite.Y), 0.001);
                        var dx = p.X - opposite.X;
                        var dy = p.Y - opposite.Y;
                        var factor = Math.Max(Math.Abs(dx) / width, Math.Abs(dy) / height);
                        // When the pointer is exactly level with the opposite corner, the sign
                        // comes from the grabbed corner's side, so the box keeps its extent.
                        double signX = dx == 0 ? (grabbed.X >= opposite.X ? 1 : -1) : (dx > 0 ? 1 : -1);
                        double signY = dy == 0 ? (grabbed.Y >= opposite.Y ? 1 : -1) : (dy > 0 ? 1 : -1);
                        p = new CGPoint(opposite.X + signX * width * factor, opposite.Y + signY * height * factor);
                    }
                    else if (shift)
                    {
                        // Shift alone lets the corner move only horizontally or only vertically
                        // from where it was grabbed.
                        if (Math.Abs(p.X - grabbed.X) >= Math.Abs(p.Y - grabbed.Y))
                        {
                            p.Y = grabbed.Y;
                        }
                        else
                        {
                            p.X = grabbed.X;
                        }
                    }

                    edited.Points = [opposite, AnnotationTools.IsConfined(original.Tool) ? ClampToImage(p) : p];
                }

                Annotations = Annotations.SetItem(index, edited);
                break;
            }
        }

        NeedsDisplay();
    }

    public void MouseUp(CGPoint v)
    {
        // Ending a space pan shows the open hand while space is still held, otherwise the arrow.
        if (_panStart != null)
        {
            _panStart = null;
            SetCursor(_spaceDown ? EditorCursor.OpenHand : EditorCursor.Arrow);
            return;
        }

        if (IsCropping)
        {
            CropMouseUp();
            UpdateCursor(v);
            return;
        }

        switch (_drag)
        {
            case DragKind.Draw:
                // A drawn mark is kept only if IsMeaningful accepts the farthest view distance
                // reached, release point included; only then is a snapshot taken, so a discarded
                // click adds no undo step.
                if (Current is { } mark && mark.IsMeaningful(Math.Max(_farthest, Annotation.Hypot(v.X - _downAt.X, v.Y - _downAt.Y))))
                {
                    Snapshot();
                    Annotations = Annotations.Add(mark);
                    Selected = Annotations.Count - 1;
                }

                break;
            case DragKind.Handle:
                // A handle drag that leaves a degenerate mark is reset to the original, and its
                // snapshot is dropped, so history shows no change.
                if (Selected is { } index && Annotations[index].IsDegenerate)
                {
                    Annotations = Annotations.SetItem(index, _dragOriginal);
                    if (_dragSnapshotTaken)
                    {
                        _history.DropLast(out _);
                    }
                }

                break;
        }

        Current = null;
        _drag = DragKind.None;
        NeedsDisplay();
        UpdateCursor(v);
    }

    /// <summary>
    /// For arrows, the angle is rounded to a multiple of 45 degrees and the length kept: dx=10,
    /// dy=9 (about 42 degrees) becomes 45 degrees at length about 13.45, about (9.51, 9.51). Other
    /// tools are pushed to a square whose side is the larger offset, keeping each offset's sign.
    /// </summary>
    static CGPoint Snap(CGPoint p, CGPoint anchor, AnnotationTool tool)
    {
        var dx = p.X - anchor.X;
        var dy = p.Y - anchor.Y;
        if (tool == AnnotationTool.Arrow)
        {
            var angle = CGMath.Rounded(Math.Atan2(dy, dx) / (Math.PI / 4)) * (Math.PI / 4);
            var length = Annotation.Hypot(dx, dy);
            return new CGPoint(anchor.X + Math.Cos(angle) * length, anchor.Y + Math.Sin(angle) * length);
        }

        var side = Math.Max(Math.Abs(dx), Math.Abs(dy));
        return new CGPoint(anchor.X + (dx < 0 ? -side : side), anchor.Y + (dy < 0 ? -side : side));
    }

    /// <summary>
    /// Clears the space and pan state, so a key release missed while unfocused cannot leave the
    /// canvas in pan mode.
    /// </summary>
    public void LostFocus()
    {
        _spaceDown = false;
        _panStart = null;
    }

    public bool KeyDown(CanvasKey key, string? characters = null, CanvasModifiers mods = CanvasModifiers.None, bool isRepeat = false)
    {
        if (IsFrozen)
        {
            return false;
        }

        // Only Alt and Ctrl count as command modifiers, so shifted keys still match the plain-key
        // cases below.
        var command = mods & (CanvasModifiers.Alt | CanvasModifiers.Ctrl);
        // Space is consumed on every press, repeats included, but only the first press changes the
        // cursor.
        if (key == CanvasKey.Space)
        {
            if (!_spaceDown)
            {
                _spaceDown = true;
                SetCursor(EditorCursor.OpenHand);
            }

            return true;
        }

        var text = characters ?? "";
        if (command == CanvasModifiers.Ctrl && text == "0")
        {
            ResetZoom(true);
            return true;
        }

        // Keyboard zoom centres on the content area, and the steps 1.25 and 0.8 are reciprocals.
        var centre = new CGPoint(Area.MidX, Area.MidY);
        if (command == CanvasModifiers.Ctrl && (text == "=" || text == "+"))
        {
            ZoomBy(1.25, centre, true);
            return true;
        }

        if (command == CanvasModifiers.Ctrl && text == "-")
        {
            ZoomBy(0.8, centre, true);
            return true;
        }

        // In crop mode the crop keys are handled first, and keys it declines fall through to the
        // general handling.
        if (IsCropping && CropKeyDown(key, mods))
        {
            return true;
        }

        // A plain c, in either case, is reported through CropKey; no crop state changes here.
        if (command == CanvasModifiers.None && text.Equals("c", StringComparison.OrdinalIgnoreCase))
        {
            CropKey?.Invoke();
            return true;
        }

        switch (key)
        {
            case CanvasKey.Escape:
                Selected = null;
                return true;
            case CanvasKey.Delete:
                DeleteSelected();
                return true;
            case CanvasKey.Left:
            case CanvasKey.Right:
            case CanvasKey.Down:
            case CanvasKey.Up:
                if (Selected is { } index)
                {
                    // Measures nudge by one image pixel (1 / PixelScale points) and other marks by
                    // one point; Shift multiplies either step by 10.
                    var unit = Annotations[index].Tool == AnnotationTool.Measure ? 1d / PixelScale : 1d;
                    var step = (mods.HasFlag(CanvasModifiers.Shift) ? 10 : 1) * unit;
                    var delta = key switch
                    {
                        CanvasKey.Left => new CGPoint(-step, 0),
                        CanvasKey.Right => new CGPoint(step, 0),
                        CanvasKey.Down => new CGPoint(0, -step),
                        _ => new CGPoint(0, step),
                    };
                    var moved = Annotations[index].Moved(delta, Shown);
                    // When the move changes nothing, the key is still consumed but no undo step is
                    // recorded.
                    if (moved.Points == Annotations[index].Points)
                    {
                        return true;
                    }

                    // Auto-repeats reuse the first press's snapshot, so holding an arrow key is
                    // one undo step.
                    if (!isRepeat)
                    {
                        Snapshot();
                    }

                    Annotations = Annotations.SetItem(index, moved);
                    NeedsDisplay();
                    return true;
                }

                break;
        }

        // A single unmodified character that maps to a tool is reported through ToolKey; the tool
        // is not switched here.
        if (command == CanvasModifiers.None && text.Length == 1 && AnnotationTools.ForKey(text[0]) is { } tool)
        {
            ToolKey?.Invoke(tool);
            return true;
        }

        return false;
    }

    public bool KeyUp(CanvasKey key, CGPoint? pointer = null)
    {
        if (key != CanvasKey.Space)
        {
            return false;
        }

        _spaceDown = false;
        UpdateCursor(pointer);
        return true;
    }

    public void BeginCrop()
    {
        if (IsFrozen || IsCropping)
        {
            return;
        }

        // Starting a crop commits text, clears the selection, opens the draft at the current crop
        // or the whole image with a free aspect, and resets zoom at once, because Shown becomes
        // the full image.
        CommitText();
        Selected = null;
        CropDraft = Crop ?? FullRect;
        CropAspect = CropAspect.Free;
        ResetZoom(false);
        NeedsDisplay();
        CropChanged?.Invoke();
    }

    public void ApplyCrop()
    {
        if (CropDraft is not { } draft)
        {
            return;
        }

        // The draft is rounded to pixels and passed to CropBox.Kept, and a null result clears the
        // crop. Snapshot and Edited run only when the result differs from the current crop.
        CGRect? kept = CropBox.Kept(PixelRect(draft), PixelBounds.Size, 1) is { } pixels ? PointRect(pixels) : null;
        CropDraft = null;
        _cropDrag = null;
        if (kept != Crop)
        {
            Snapshot();
            Crop = kept;
            Edited?.Invoke();
        }

        ResetZoom(false);
        NeedsDisplay();
        CropChanged?.Invoke();
    }

    public void CancelCrop()
    {
        if (!IsCropping)
        {
            return;
        }

        CropDraft = null;
        _cropDrag = null;
        ResetZoom(false);
        NeedsDisplay();
        CropChanged?.Invoke();
    }

    public void SetCropAspect(CropAspect aspect)
    {
        CropAspect = aspect;
        // With no draft, or no ratio for the aspect, only listeners are told; otherwise the draft
        // is refitted to the ratio within the image, in pixels.
        if (CropDraft is not { } draft || CropAspects.Ratio(aspect, PixelBounds.Size) is not { } ratio)
        {
            CropChanged?.Invoke();
            return;
        }

        CropDraft = PointRect(CropBox.Fitted(ratio, PixelRect(draft), PixelBounds));
        NeedsDisplay();
        CropChanged?.Invoke();
    }

    public void ResetCropBox()
    {
        if (!IsCropping)
        {
            return;
        }

        var bounds = PixelBounds;
        var box = CropAspects.Ratio(CropAspect, bounds.Size) is { } ratio ? CropBox.Fitted(ratio, bounds, bounds) : bounds;
        CropDraft = PointRect(box);
        NeedsDisplay();
        CropChanged?.Invoke();
    }

    public CGRect? CropBoxPixels => CropDraft is { } draft ? PixelRect(draft) : null;

    /// <summary>What the view draws while cropping: the box in view points, the thirds while the box is dragged, and its size in pixels.</summary>
    public (CGRect Box, bool Thirds, string Caption)? CropChrome =>
        CropBoxPixels is { } box ? (CropOverlay.ViewRect(box, PixelToView), _cropDrag != null, CropOverlay.Caption(box)) : null;

    /// <summary>
    /// A fixed aspect wins. With a free aspect, Shift locks the box's ratio at drag start, with
    /// height floored at 1.
    /// </summary>
    double? CropRatio(bool shift, CGRect start)
    {
        if (CropAspects.Ratio(CropAspect, PixelBounds.Size) is { } ratio)
        {
            return ratio;
        }

        if (!shift)
        {
            return null;
        }

        return start.Width / Math.Max(start.Height, 1);
    }

    void CropMouseDown(CGPoint v, int clicks)
    {
        if (CropDraft is not { } draft)
        {
            return;
        }

        var box = PixelRect(draft);
        var grip = CropOverlay.GripAt(v, box, PixelToView);
        // A double-click on the box body applies the crop.
        if (clicks == 2 && grip == CropBox.Grip.Move)
        {
            ApplyCrop();
            return;
        }

        // The drag keeps the grip, the box and the press point in pixels; a null grip makes the
        // drag draw a new box.
        _cropDrag = (grip, box, ViewToPixel(v));
        UpdateCursor(v);
        NeedsDisplay();
    }

    void CropDragged(CGPoint v, bool shift)
    {
        if (_cropDrag is not { } drag)
        {
            return;
        }

        var p = ViewToPixel(v);
        CGRect box;
        if (drag.Grip is { } grip)
        {
            box = CropBox.Dragged(drag.Start, grip, p.X - drag.From.X, p.Y - drag.From.Y, PixelBounds,
                grip == CropBox.Grip.Move ? null : CropRatio(shift, drag.Start), MinimumCrop);
        }
        else
        {
            // A new box is drawn only after the pointer has moved more than 3 view points, so a
            // stray click keeps the current box.
            if (!(_farthest > 3))
            {
                return;
            }

            double? ratio = CropAspects.Ratio(CropAspect, PixelBounds.Size);
            if (ratio == null && shift)
            {
                ratio = 1;
            }

            box = CropBox.Drawn(drag.From, p, PixelBounds, ratio, 1);
        }

        CropDraft = PointRect(box);
        NeedsDisplay();
        CropChanged?.Invoke();
    }

    void CropMouseUp()
    {
        if (_cropDrag is not { } drag)
        {
            return;
        }

        _cropDrag = null;
        // A newly drawn box under MinimumCrop pixels on either side reverts to the box from the
        // press.
        if (drag.Grip == null && CropBoxPixels is { } box && (box.Width < MinimumCrop || box.Height < MinimumCrop))
        {
            CropDraft = PointRect(drag.Start);
            CropChanged?.Invoke();
        }

        NeedsDisplay();
    }

    bool CropKeyDown(CanvasKey key, CanvasModifiers mods)
    {
        switch (key)
        {
            case CanvasKey.Return:
                ApplyCrop();
                return true;
            case CanvasKey.Escape:
                CancelCrop();
                return true;
            case CanvasKey.Left:
            case CanvasKey.Right:
            case CanvasKey.Down:
            case CanvasKey.Up:
            {
                if (CropBoxPixels is not { } box)
                {
                    return true;
                }

                // Arrows move the box by 1 pixel, or 10 with Shift, through CropBox.Dragged with
                // PixelBounds as its limit.
                var step = mods.HasFlag(CanvasModifiers.Shift) ? 10d : 1d;
                var (dx, dy) = key switch
                {
                    CanvasKey.Left => (-step, 0d),
                    CanvasKey.Right => (step, 0d),
                    CanvasKey.Down => (0d, -step),
                    _ => (0d, step),
                };
                CropDraft = PointRect(CropBox.Dragged(box, CropBox.Grip.Move, dx, dy, PixelBounds, null, MinimumCrop));
                NeedsDisplay();
                CropChanged?.Invoke();
                return true;
            }
            // Delete is consumed in crop mode, so it never reaches mark deletion.
            case CanvasKey.Delete:
                return true;
            default:
                return false;
        }
    }

    void BeginText(CGPoint origin, string text, SrgbColor color, double lineWidth, double? textSize = null)
    {
        var session = new TextSession { Origin = origin, Text = text, Color = color, LineWidth = lineWidth, CustomSize = textSize };
        TextField = session;
        TextBegan?.Invoke(session);
    }

    public void CommitText()
    {
        if (TextField is not { } field)
        {
            return;
        }

        // TextField is cleared before TextEnded fires, so listeners see the session as closed.
        TextField = null;
        // Whitespace-only text adds no mark; a lifted text mark then stays removed, with its
        // snapshot still available for undo.
        var text = field.Text.Trim();
        TextEnded?.Invoke();
        if (text.Length > 0)
        {
            if (!_textReplacesExisting)
            {
                Snapshot();
            }

            var anchor = ToImage(new CGPoint(field.Origin.X, field.Origin.Y + 1));
            Annotations = Annotations.Add(new Annotation(AnnotationTool.Text, field.Color, [anchor], field.LineWidth, text, 1, field.CustomSize));
            Selected = Annotations.Count - 1;
        }

        _textReplacesExisting = false;
        NeedsDisplay();
        LeaveTextTool();
    }

    void LeaveTextTool()
    {
        if (Tool != AnnotationTool.Text)
        {
            return;
        }

        var back = _toolBeforeText;
        // The return to the earlier tool is deferred and checked again when it runs, so it is
        // skipped if the tool changed or a new field opened in the meantime.
        Later(() =>
        {
            if (Tool != AnnotationTool.Text || TextField != null)
            {
                return;
            }

            ToolReturn?.Invoke(back);
        });
    }

    public void CancelText()
    {
        if (TextField == null)
        {
            return;
        }

        TextField = null;
        TextEnded?.Invoke();
        // When the field came from an existing text mark, the snapshot taken at the double-click
        // is popped and its marks are restored, bringing back the original text.
        if (_textReplacesExisting && _history.DropLast(out var state))
        {
            Annotations = state.Marks;
        }

        _textReplacesExisting = false;
        NeedsDisplay();
    }

    enum DragKind
    {
        None,
        Draw,
        Move,
        Handle,
    }
}
