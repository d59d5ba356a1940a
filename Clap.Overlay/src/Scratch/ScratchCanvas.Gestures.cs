/*
 * Handles pointer gestures on the scratch canvas: freehand strokes that are swapped for a
 * recognized shape after a hold, drag creation of boxes, lines, measures, text and sticky notes,
 * and the start of handle drags. StartShape opens an editor transaction, adds a zero-size item and
 * sets a Creating gesture. DragShape reshapes that item on each move, and FinishCreating either
 * commits it with Editor.End or rolls it back with Editor.Cancel. While drawing, RestartHold arms
 * a one-shot timer, and Held replaces the live stroke once per gesture, guarded by Recognized.
 */
using Clap.Core;
using Clap.Overlay.Drawer;

namespace Clap.Overlay.Scratch;

public sealed partial class ScratchCanvas //.Gestures
{
    /// <summary>
    /// Builds a Marker or Pen item from a copy of the points, styled for the current freehand tool;
    /// the pressure flag comes from the argument, else from the existing item with this id, else
    /// false.
    /// </summary>
    ScratchItem StrokeItem(Guid id, IReadOnlyList<ScratchPoint> points, ScratchPoint first, bool? pressure = null)
        => new(
            Tool == ScratchTool.Marker ? ScratchKind.Marker : ScratchKind.Pen,
            [.. points], id: id,
            style: Board.Style(Tool == ScratchTool.Marker ? ScratchTool.Marker : ScratchTool.Pen))
        { Pressure = pressure ?? Editor.Item(id)?.Pressure ?? false };

    void RestartHold(CGPoint v)
    {
        // Hold recognition only applies to the freehand tools.
        if (Tool is not (ScratchTool.Pen or ScratchTool.Marker)) return;
        // Moves under 2.5 from the point where the timer was last armed leave a live timer
        // running, so hand jitter doesn't postpone recognition.
        if (HoldTimer is { IsValid: true } t && _lastHoldPoint.DistanceTo(v) < 2.5) return;

        HoldTimer?.Invalidate();
        _lastHoldPoint = v;
        HoldTimer = new PadTimer(0.5, Held, repeats: false);
    }

    // replace the stroke with its recognized form
    void Held()
    {
        // Needs at least 5 points and no earlier recognition in this gesture, so a stroke is
        // replaced at most once.
        if (Gesture is not CanvasGesture.Drawing { Points.Count: > 4 } draw || Recognized is not null) return;
        var points = draw.Points.Select(p => p.Cg).ToList();
        // With the marker only a line is accepted; the cast turns any other shape into null, which
        // returns below.
        var shape = Tool == ScratchTool.Marker
            ? ScratchRecognizer.Recognize(points) as ScratchRecognizer.Shape.Line
            : ScratchRecognizer.Recognize(points);
        if (shape is null) return;

        Recognized = shape;
        var here = draw.Points.ToList();
        Editor.Update(items =>
        {
            var index = items.FindIndex(x => x.Id == draw.Id);
            // If the stroke is no longer in the list, nothing is replaced.
            if (index >= 0) items[index] = RecognizedItem(shape, draw.Id, here);
        });
    }

    /// <summary>
    /// Maps a recognized shape to an item that keeps the stroke's id, so the running gesture still
    /// points at it.
    /// </summary>
    ScratchItem RecognizedItem(
        ScratchRecognizer.Shape shape, Guid id, IReadOnlyList<ScratchPoint> points)
    {
        var style = Board.Style(Tool == ScratchTool.Marker ? ScratchTool.Marker : ScratchTool.Pen);
        switch (shape)
        {
            // Case order matters: a pen line becomes a Line item with Line tool style but the
            // pen's colour and size and no arrowheads, while the next case only catches marker
            // lines.
            case ScratchRecognizer.Shape.Line line when Tool != ScratchTool.Marker:
                var arrow = Board.Style(ScratchTool.Line);
                arrow.Color = style.Color;
                arrow.Size = style.Size;
                arrow.StartHead = arrow.EndHead = ScratchHead.None;
                return new(ScratchKind.Line, [new(line.Start, .5), new(line.End, .5)],
                           style: arrow, id: id);
            case ScratchRecognizer.Shape.Line line:
                return new(ScratchKind.Marker,
                           [new(line.Start, .5), new(line.End, .5)], id: id, style: style);
            // Figures start from the rectangle style, take the pen's colour and size, and use the
            // recognizer's kind, box and rotation.
            case ScratchRecognizer.Shape.Figure figure:
                var shapeStyle = Board.Style(ScratchTool.Rectangle);
                shapeStyle.Color = style.Color;
                shapeStyle.Size = style.Size;
                return new(figure.Kind, box: figure.Box, rotation: figure.Rotation,
                           style: shapeStyle, id: id);
            // Any other shape falls back to a plain stroke of the original points.
            default: return StrokeItem(id, points, points[0]);
        }
    }

    void StartShape(CGPoint w, CGPoint v, CanvasMouse m)
    {
        // Tools with no item kind create nothing.
        if (Tool.Kind is not { } kind) return;
        var id = Guid.NewGuid();
        // This transaction stays open until FinishCreating ends or cancels it.
        Editor.Begin();
        var start = w;
        // Snapping is skipped for line, arrow and measure tools and when NoSnapping is set;
        // nothing is excluded because the new item isn't added yet.
        if (!m.NoSnapping && Tool is not (ScratchTool.Line or ScratchTool.Arrow or ScratchTool.Measure))
            start = ScratchSnapping.SnapPoint(w, SnapTargets(new HashSet<Guid>()), SnapReach).Position;
        ScratchItem item;
        if (kind == ScratchKind.Measure)
        {
            // Measures and lines clamp the raw point and start with both points equal; dragging
            // moves the second.
            start = Board.Clamp(w, ScratchKind.Measure);
            item = new(ScratchKind.Measure,
                       [new(start, .5), new(start, .5)], style: Board.Style(Tool), id: id);
        }
        else if (kind == ScratchKind.Line)
        {
            start = Board.Clamp(w, ScratchKind.Line);
            item = new(ScratchKind.Line,
                       [new(start, .5), new(start, .5)], style: Board.Style(Tool), id: id);
            // The start binding is taken at the unclamped pointer position.
            if (Bindable(w, new HashSet<Guid>(), m) is { } bound)
                item.StartBinding = ScratchBindings.Binding(w, bound);
        }
        else
        {
            if (kind.NeedsPicture || kind == ScratchKind.Spotlight) start = Board.Clamp(start, kind);
            // A zero-size box at the start point; DragShape grows it.
            item = new(kind, box: new(start.X, start.Y, 0, 0),
                       style: Board.Style(Tool), id: id);
        }
        Editor.Update(items => items.Add(item));
        Editor.SelectNone();
        Gesture = new CanvasGesture.Creating(Tool, start, id, v);
    }

    void DragShape(
        Guid id, ScratchTool tool, CGPoint start, CGPoint w, CanvasMouse m)
    {
        var cursor = w;
        // Guides are cleared on every move so stale ones vanish when snapping doesn't run.
        Guides = [];

        if (tool == ScratchTool.Measure)
        {
            // A measurement is straightened against its start and clamped as when it began; it skips
            // snapping and shift squaring.
            var end = Board.Clamp(
                ScratchPicture.Straightened(w, start), ScratchKind.Measure);
            Editor.Update(id, (ref ScratchItem items) => items.Points = [new(start, .5), new(end, .5)]);
            RefreshOverlay();
            return;
        }

        // Kinds that need a picture, and spotlights, keep the cursor clamped to the board.
        if (tool.Kind is { } held &&
            (held.NeedsPicture || held == ScratchKind.Spotlight))
            cursor = Board.Clamp(cursor, held);

        if (tool is ScratchTool.Line or ScratchTool.Arrow)
        {
            // Shift first turns the direction to a multiple of 45 degrees, then Confined shortens
            // it along that direction to stay on the board.
            if (m.Shift) cursor = Snap45(cursor, start);
            cursor = Confined(cursor, start, straight: m.Shift);
            // The line's own id is excluded so it can't bind to itself.
            var target = Bindable(cursor, new HashSet<Guid> { id }, m);
            BindTarget = target?.Id;
            Editor.Update(id, (ref ScratchItem items) =>
            {
                if (items.Kind == ScratchKind.Line)
                {
                    // Only the last point follows the cursor; the start stays fixed.
                    items.Points = items.Points.SetItem(items.Points.Length - 1, new(cursor, .5));
                    // With no target the end binding is cleared.
                    items.EndBinding = target is { } bound
                        ? ScratchBindings.Binding(cursor, bound) : null;
                }
                else items.Points = items.Points.SetItem(items.Points.Length - 1, new(cursor, .5));
            });
            RefreshOverlay();
            return;
        }

        if (!m.NoSnapping)
        {
            // Snaps against other items, excluding the one being created.
            var (snapped, guides, edge, center) = ScratchSnapping.SnapPoint(
                cursor, SnapTargets(new HashSet<Guid> { id }), SnapReach);
            cursor = snapped; Guides = guides;
            TickIfSnapped(ScratchSnapping.Key(snapped, edge, center));
        }

        var corner = start;
        if (m.Shift)
        {
            // Shift squares the box using the larger extent and keeping each sign: start (0,0),
            // cursor (30,-10) gives side 30 and cursor (30,-30).
            var side = Math.Max(Math.Abs(cursor.X - corner.X), Math.Abs(cursor.Y - corner.Y));
            cursor = new(corner.X + (cursor.X < corner.X ? -side : side),
                         corner.Y + (cursor.Y < corner.Y ? -side : side));
        }
        // Alt mirrors the corner through the start so the start becomes the centre: start (10,10),
        // cursor (30,20) gives corner (-10,0).
        if (m.Alt) corner = new(2 * start.X - cursor.X, 2 * start.Y - cursor.Y);

        var r = ScratchGeometry.FromCorners(corner, cursor);
        Editor.Update(id, (ref ScratchItem items) => items.Box = r);
        RefreshOverlay();
    }

    ScratchItem? Bindable(
        CGPoint w, IReadOnlySet<Guid> excluding, CanvasMouse m)
    {
        // Binding is off when the board setting is off, Shift is held, or snapping is disabled.
        if (!Board.LinesStick || m.Shift || m.NoSnapping) return null;
        var grow = Tolerance;
        // Candidates come from a square of side 2 × Tolerance centred on the pointer.
        return ScratchBindings.Target(
            w, Candidates(new(w.X - grow, w.Y - grow, 2 * grow, 2 * grow)), excluding, grow);
    }

    /// <summary>
    /// Keeps a point on the board; for straight lines whose start is on the board, it searches
    /// along start→point for the farthest spot still inside, so the direction survives.
    /// </summary>
    CGPoint Confined(CGPoint p, CGPoint a, bool straight)
    {
        var clamped = Board.Clamp(p, ScratchKind.Line);
        // A plain clamp is enough when the point is already inside, the line isn't straight, or
        // the start itself lies off the board.
        if (clamped == p || !straight || Board.Clamp(a, ScratchKind.Line) != a) return clamped;
        double lo = 0, hi = 1;
        // Thirty halvings narrow the fraction to about 2^-30, roughly 1e-9 of the segment.
        for (var i = 0; i < 30; i++)
        {
            var t = (lo + hi) / 2;
            var mid = new CGPoint(a.X + (p.X - a.X) * t, a.Y + (p.Y - a.Y) * t);
            if (Board.Clamp(mid, ScratchKind.Line) == mid) lo = t; else hi = t;
        }
        // Uses lo, the last fraction known to lie inside.
        return new(a.X + (p.X - a.X) * lo, a.Y + (p.Y - a.Y) * lo);
    }

    static CGPoint Snap45(CGPoint p, CGPoint a)
    {
        // Rounds the angle to the nearest multiple of π/4 and keeps the length: offset (10,3) has
        // angle ≈0.29 rad, 0.29/0.785 rounds to 0, so the result is a + (10.44, 0).
        var angle = CGMath.Rounded(Math.Atan2(p.Y - a.Y, p.X - a.X) / (Math.PI / 4)) * (Math.PI / 4);
        var length = Math.Sqrt((p.X - a.X) * (p.X - a.X) + (p.Y - a.Y) * (p.Y - a.Y));
        return new(a.X + Math.Cos(angle) * length, a.Y + Math.Sin(angle) * length);
    }

    /// <summary>
    /// Runs on release to decide whether the created item is kept, replaced with a default, or
    /// cancelled.
    /// </summary>
    void FinishCreating(
        ScratchTool t, CGPoint start, Guid id, CGPoint w, bool dragged)
    {
        switch (t)
        {
            case ScratchTool.Text:
                // A dragged text box goes straight into editing; a click drops it and starts
                // auto-width text at the start point instead.
                if (Editor.Item(id) is { } item && dragged)
                {
                    Board.Text.Begin(item.Id, fresh: true);
                }
                else
                {
                    Editor.Cancel(); StartText(start, null);
                }
                return;
            case ScratchTool.Sticky:
                // A click, or a missing item, is replaced by a 200×200 note centred on the start,
                // with the same id and in a new transaction.
                if (Editor.Item(id) is null || !dragged)
                {
                    Editor.Cancel();
                    // click: a default square note
                    Editor.Begin();
                    var note = new ScratchItem(ScratchKind.Sticky,
                        box: new(start.X - 100, start.Y - 100, 200, 200),
                        style: Board.Style(ScratchTool.Sticky), id: id);
                    Editor.Update(items => items.Add(note));
                }
                else if (Editor.Item(id) is { } small &&
                    (small.Box.Width < 60 || small.Box.Height < 60))
                    Editor.Update(items =>
                    {
                        var index = items.FindIndex(x => x.Id == id);
                        if (index < 0) return;
                        var n = items[index];
                        n.Box = new(n.Box.X, n.Box.Y, 200, 200);
                        items[index] = n;
                    });
                Editor.Select([id]);
                Board.Text.Begin(id, fresh: true);
                return;
        }
        if (t.Kind is { } kind &&
            (kind.NeedsPicture || kind == ScratchKind.Spotlight))
        {
            // Size is judged on screen by multiplying by Zoom, so a 3-pixel minimum holds at any
            // zoom level; measures are measured by length, not box.
            var tooSmall = Editor.Item(id) is not { } made ||
                (made.Kind != ScratchKind.Measure
                    ? made.Box.Width * Zoom < 3 || made.Box.Height * Zoom < 3
                    : made.LineStart.DistanceTo(made.LineEnd) * Zoom < 3);
            // Clicks and items under 3 screen pixels are rolled back.
            if (!dragged || tooSmall) { Editor.Cancel(); return; }
        }
        // Lines from a click, or shorter than 4 screen pixels, are cancelled and the overlay is
        // redrawn.
        if (t.Kind == ScratchKind.Line &&
            !(dragged && Editor.Item(id) is { } line &&
              line.LineStart.DistanceTo(line.LineEnd) * Zoom >= 4))
        {
            Editor.Cancel(); RefreshOverlay(); return;
        }
        // A click keeps a 100×100 default box at the start unless the board keeps tools after use,
        // in which case it is cancelled.
        if (!dragged && Board.ToolsStayAfterUse) { Editor.Cancel(); return; }
        if (!dragged)
            Editor.Update(id, (ref ScratchItem i) => i.Box = new(start.X, start.Y, 100, 100));
        // Commits the transaction before selecting the new item and reporting the change.
        Editor.End();
        Editor.Select([id]);
        Board.Changed();
        Board.ToolUsed();
    }

    /// <summary>
    /// Without a box the text gets a zero-width, one-line-tall box vertically centred on the
    /// pointer, and FixedWidth is only set when a box is given.
    /// </summary>
    public void StartText(CGPoint w, CGRect? box)
    {
        var style = Board.Style(ScratchTool.Text);
        var lineHeight = ScratchTextLayout.LineHeight(
            style.FontSize ?? style.Size.Text);
        var item = new ScratchItem(ScratchKind.Text,
            box: box ?? new(w.X - 1, w.Y - lineHeight / 2, 0, lineHeight),
            style: style)
        { FixedWidth = box.HasValue };
        Editor.Begin();
        Editor.Update(items => items.Add(item));
        Editor.Select([item.Id]);
        Board.Text.Begin(item.Id, fresh: true);
    }

    /// <summary>
    /// _handleGrab stores the offset from the pointer to the grabbed handle's world position, so
    /// the handle doesn't jump; it is zero when the handle isn't found.
    /// </summary>
    void BeginHandleDrag(ScratchHandle h, CGPoint w)
    {
        var before = Editor.Selected;
        Editor.Begin();
        _handleGrab = HandlePoints().FirstOrDefault(p => p.Item1 == h) is ({ }, var point)
            ? ToWorld(point) - w : CGPoint.Zero;
        switch (h)
        {
            case ScratchHandle.LineStart or ScratchHandle.LineEnd or ScratchHandle.Bend:
                // Line handles act on the first selected item and do nothing without a selection.
                if (before.Count == 0) return;
                Gesture = new CanvasGesture.LineHandle(before[0].Id, h, before[0]);
                break;
            case ScratchHandle.Rotate:
                // A single boxed item rotates about its own centre; otherwise the selection box
                // centre is used, or the origin if there is none.
                var center = before.Count == 1 && before[0].Kind.HasBox
                    ? before[0].Box.Center : (SelectionBox ?? CGRect.Zero).Center;
                // Items carried by the selected ones rotate along with them.
                var carried = ScratchContainers.Carried(
                    before.Select(i => i.Id).ToHashSet(), Editor.Items);
                var movers = before.ToList();
                movers.AddRange(Editor.Items.Where(i => carried.Contains(i.Id)));
                Gesture = new CanvasGesture.Rotating(center,
                    Math.Atan2(w.Y - center.Y, w.X - center.X), movers);
                break;
            default:
                // Every other handle resizes the whole selection from its current box.
                Gesture = new CanvasGesture.Resizing(h, before, SelectionBox ?? CGRect.Zero);
                break;
        }
        RefreshOverlay();
    }
}
