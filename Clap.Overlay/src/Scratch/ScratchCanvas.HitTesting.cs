/*
 * Answers pointer questions for the scratch canvas: which item, handle or rotate zone lies under a
 * point, what the right-click menu offers, which cursor to show and what screen readers hear. View
 * points are turned into world points with ToWorld, and reach values are divided by Zoom so a
 * fixed number of screen pixels applies at any zoom. Candidates narrows the items through the
 * _inOrder mirror, and ItemAt and Pickable then walk them from last to first, so the item latest
 * in Editor.Items wins. MouseMoved stores HandleAt and Pickable results in HoverHandle and
 * Hovered, then sets the cursor through CursorAt.
 */
using Clap.Core;
using Clap.Media;
using Clap.Overlay.Drawer;

namespace Clap.Overlay.Scratch;

public sealed partial class ScratchCanvas
{
    // ── View ──
    private double Tolerance => 5.0 / Zoom;
    /// <summary>
    /// Six screen pixels in world units; at Zoom 2 this is 3.0.
    /// </summary>
    private double SnapReach => 6.0 / Zoom;

    // ── Pointer-level state ──
    public CanvasGesture Gesture
    {
        get => _gesture;
        // Any gesture other than Moving clears DropTarget, so a drop highlight only lasts while
        // items are being moved.
        set { _gesture = value; if (value is not CanvasGesture.Moving) DropTarget = null; }
    }
    public Guid? Hovered { get; set; }
    public ScratchHandle? HoverHandle { get; set; }
    public bool SpaceDown { get; set; }
    public Guid? BindTarget { get; set; }
    public CGRect? Marquee { get; set; }
    public PadTimer? HoldTimer { get; private set; }
    public ScratchRecognizer.Shape? Recognized { get; private set; }
    public CGPoint LastPointer { get; set; }
    public (CGPoint Pivot, CGRect? Region)? CopyArea { get; set; }
    public bool CopyAreaMode { get; set; }
    public bool Nudging { get; set; }
    public ScratchCrop? Crop { get; set; }
    public Guid? DropTarget
    {
        get => _dropTarget;
        set
        {
            // Repeating the same value returns early, so the fade is not restarted and no redraw
            // is queued.
            if (_dropTarget == value) return;
            var before = _dropTarget;
            _dropTarget = value;
            if (value is not null && !Motion.Reduced)
                DropFade = new Tween(before is null ? 0 : 0.4, 1.0, FrameClock.Now, 0.14, TimingCurve.EaseOut);
            // Runs on clearing too, and lasts slightly longer than the 0.14 s tween so its last
            // frame is drawn.
            Board.AnimateUntil(FrameClock.Now + 0.15);
            RefreshOverlay();
        }
    }
    public ScratchTool Tool => Board.Tool;

    public PadMenu ContextMenu(CGPoint v)
    {
        var w = ToWorld(v);
        LastPointer = v;
        // Pending text edits are committed before the selection changes underneath them.
        Board.Text.Commit();
        var m = new PadMenu();
        // This branch is taken when the point hits a locked item and no unlocked one. The menu
        // then holds only Unlock, applied to the hit item together with its group.
        if (ItemAt(w, locked: true) is { Locked: true } lockedHit && ItemAt(w) is null)
        {
            var group = ScratchArrange.WithGroups(new HashSet<Guid> { lockedHit.Id }, Editor.Items);
            m.Add("Unlock", () => { Editor.SetLocked(group, false); Board.Changed(); }, "Ctrl+Shift+L");
            return m;
        }
        if (ItemAt(w) is { } hit)
        {
            // Right-clicking an item that is already selected keeps the whole selection, so menu
            // commands act on all of it.
            if (!Editor.Selection.Contains(hit.Id))
                Editor.Selection = ScratchArrange.WithGroups(new HashSet<Guid> { hit.Id }, Editor.Items);
        }
        else
            Editor.SelectNone();
        RefreshOverlay();
        var canPaste = ScratchPasteboard.Board.CanPaste();
        // With nothing selected, the menu offers only board-wide commands.
        if (Editor.Selection.Count == 0)
        {
            m.Add("Paste", Paste, "Ctrl+V", canPaste);
            m.Add("Select All", SelectAll, "Ctrl+A");
            m.Separator();
            // Zoom commands are left out when the board's viewport is fixed.
            if (!Board.FixedViewport)
            {
                m.Add("Zoom to Fit", FitAll, "Ctrl+0");
                m.Add("Zoom to 100%", ActualSize, "Ctrl+1");
                m.Separator();
            }
            // An empty CopyAllTitle hides this entry.
            if (Board.CopyAllTitle.Length > 0) m.Add(Board.CopyAllTitle, () => Board.CopyPicture());
            Board.AddPictureMenuItems(m);
            m.Add("Clear All", Board.ClearAll, enabled: Editor.Items.Count > 0);
            return m;
        }
        var selected = Editor.Selected;
        if (selected.Count == 1)
        {
            var sel = selected[0];
            if (sel.Kind.HoldsText)
                m.Add(string.IsNullOrEmpty(sel.Text) ? (sel.Kind == ScratchKind.Line ? "Add Label" : "Add Text") : "Edit Text",
                      EditText, "Enter");
            if (sel.Kind == ScratchKind.Image) m.Add("Crop", CropImage);
            // The separator is added only when one of the two entries above was added.
            if (sel.Kind.HoldsText || sel.Kind == ScratchKind.Image) m.Separator();
        }
        m.Add("Copy", Copy, "Ctrl+C");
        m.Add("Cut", Cut, "Ctrl+X");
        m.Add("Paste", Paste, "Ctrl+V", canPaste);
        m.Add("Duplicate", DuplicateSelection, "Ctrl+D");
        m.Add("Delete", DeleteSelection, "Delete");
        m.Separator();
        m.Add("Bring to Front", () => Reorder(ScratchArrange.Order.Front), "Ctrl+Alt+]");
        m.Add("Bring Forward", () => Reorder(ScratchArrange.Order.Forward), "Ctrl+]");
        m.Add("Send Backward", () => Reorder(ScratchArrange.Order.Backward), "Ctrl+[");
        m.Add("Send to Back", () => Reorder(ScratchArrange.Order.Back), "Ctrl+Alt+[");
        m.Separator();
        if (Editor.Selection.Count > 1) m.Add("Group", GroupSelection, "Ctrl+G");
        if (selected.Any(i => i.Group is not null)) m.Add("Ungroup", UngroupSelection, "Ctrl+Shift+G");
        // Align appears when there are two or more units as counted by ScratchArrange.Units;
        // Distribute needs three or more.
        var units = ScratchArrange.Units(Editor.Items, Editor.Selection).Count;
        if (units > 1)
        {
            var align = new PadMenu();
            align.Add("Left Edges", () => AlignLeft());
            align.Add("Centers", () => AlignCenterX());
            align.Add("Right Edges", () => AlignRight());
            align.Separator();
            align.Add("Top Edges", () => AlignTop());
            align.Add("Middles", () => AlignCenterY());
            align.Add("Bottom Edges", () => AlignBottom());
            if (units > 2)
            {
                align.Separator();
                align.Add("Distribute Horizontally", () => DistributeHorizontally());
                align.Add("Distribute Vertically", () => DistributeVertically());
            }
            m.Add("Align", align);
        }
        m.Add("Flip Horizontal", FlipHorizontally);
        m.Add("Flip Vertical", FlipVertically);
        m.Add("Lock", ToggleLockSelection, "Ctrl+Shift+L");
        m.Separator();
        m.Add("Copy as Picture", CopyPicture);
        return m;
    }

    // Spoken descriptions of the last 200 items in view, for screen readers.
    public List<string> AccessibleChildren()
    {
        var visible = VisibleWorld;
        // Only items whose bounds touch the visible world area are included. Of those, the last
        // 200 in Editor.Items order are kept.
        return Editor.Items
            .Where(i => i.Bounds.Intersects(visible))
            .TakeLast(200)
            .Select(item =>
            {
                // Text is cut to its first 200 characters. A selected item reads, for example, as
                // its spoken kind followed by ", hello, selected".
                var text = string.IsNullOrEmpty(item.Text) ? "" : ", " + (item.Text.Length > 200 ? item.Text.Substring(0, 200) : item.Text);
                var state = Editor.Selection.Contains(item.Id) ? ", selected" : "";
                return ScratchTools.Spoken(item) + text + state;
            })
            .ToList();
    }

    // ── Pointer queries ─────────────────────────────────────────────────
    public ScratchItem? ItemAt(CGPoint w, bool locked = false)
    {
        // The search box is 2*tol on each side; at Zoom 0.5, tol is 10 world units. Passing
        // locked: true adds locked items to the search rather than limiting it to them.
        var tol = Tolerance;
        var near = Candidates(new CGRect(w.X - tol, w.Y - tol, 2 * tol, 2 * tol));
        for (var i = near.Count - 1; i >= 0; i--)
        {
            if (!locked && near[i].Locked) continue;
            if (near[i].Hit(w, tol, MarkScale)) return near[i];
        }
        return null;
    }

    // Anything the current tool may grab; with a shape tool, shapes of another
    // type are only grabbed near their outline, so a fresh one can be drawn inside them.
    public ScratchItem? Pickable(CGPoint w)
    {
        // With the Select tool, the whole item area is grabbable, exactly as in ItemAt.
        if (Tool == ScratchTool.Select) return ItemAt(w);
        // Other tools use a 2 px hit tolerance and search a reach of 6 px around the point.
        var tol = 2.0 / Zoom;
        var reach = tol + 4.0 / Zoom;
        var near = Candidates(new CGRect(w.X - reach, w.Y - reach, 2 * reach, 2 * reach));
        for (var i = near.Count - 1; i >= 0; i--)
        {
            var item = near[i];
            if (item.Locked) continue;
            if (item.Kind is ScratchKind.Rectangle or ScratchKind.Ellipse or ScratchKind.Frame)
            {
                // A Rectangle, Ellipse or Frame of a different kind than the tool counts only
                // inside a band of 5 px on either side of its box edge. At Zoom 1, for a 100×50
                // box, that is inside 110×60 but outside 90×40. If the inner box collapses, the
                // whole outer box counts. Shapes of the tool's own kind fall through to the normal
                // Hit test.
                if (Tool.Kind != item.Kind)
                {
                    // Only the band around the edge counts, not the interior.
                    var generous = tol + 3.0 / Zoom;
                    var generousBox = item.Box.InsetBy(-generous, -generous);
                    var innerBox = item.Box.InsetBy(generous, generous);
                    if (generousBox.Contains(w) && !(innerBox.Width > 0 && innerBox.Height > 0 && innerBox.Contains(w)))
                        return item;
                    continue;
                }
            }
            if (item.Hit(w, tol, MarkScale)) return item;
        }
        return null;
    }

    // While the pointer is over a selected straight line — holding or about to —
    // its endpoint knobs show like a select line's; otherwise a press on the body
    // picks the line and nothing else is there to drag.
    public ScratchHandle? KnobOfPickedLine(CGPoint v)
    {
        // Knobs come from here only when presses do not pick items and the tool is Text or Laser.
        if (Board.PressPicksItems || Tool is not (ScratchTool.Text or ScratchTool.Laser)) return null;
        var selected = Editor.Selected;
        if (selected.Count != 1 || selected[0].Kind != ScratchKind.Line || selected[0].Locked) return null;
        foreach (var (h, p) in HandlePoints())
        {
            // An endpoint counts within 6 view pixels; bend and other handles are ignored here.
            if (h is ScratchHandle.LineStart or ScratchHandle.LineEnd && p.DistanceTo(v) <= 6) return h;
        }
        return null;
    }

    // When the order/box mirror is out of step with the items, every item's bounds
    // are tested. Otherwise the mirror's cached bounds narrow the candidates; if an
    // item's id disagrees with the mirror, the direct query answers instead.
    public List<ScratchItem> Candidates(CGRect rect)
    {
        var items = Editor.Items;
        // If the mirror has a different length than the items, every item's live bounds are
        // filtered directly.
        if (_inOrder.Count != items.Count) return items.Where(i => i.Bounds.Intersects(rect)).ToList();
        var near = new List<ScratchItem>();
        for (var j = 0; j < _inOrder.Count; j++)
            if (_inOrder[j].CachedBounds.Intersects(rect))
            {
                var item = items[j];
                // Index j must hold the same item in both lists. The id is checked only for
                // indexes whose cached bounds match, and any mismatch discards the partial result.
                if (item.Id != _inOrder[j].Id) return items.Where(x => x.Bounds.Intersects(rect)).ToList();
                near.Add(item);
            }
        return near;
    }

    public ScratchItem? ShapeAround(CGPoint w)
    {
        var items = Editor.Items;
        for (var i = items.Count - 1; i >= 0; i--)
        {
            var item = items[i];
            // The test runs against the shape's filled path in the item's local coordinates, with
            // no tolerance, and locked items are skipped.
            if (item.Kind.IsShape && !item.Locked
                && ScratchPaths.Shape(item.Kind, item.Box, item.Style.Radius).Contains(item.Local(w), false)) return item;
        }
        return null;
    }

    public List<(ScratchHandle Handle, CGPoint View)> HandlePoints()
    {
        var sel = Editor.Selected;
        // Any locked item in the selection removes every handle.
        if (sel.Count == 0 || sel.Any(i => i.Locked)) return new();
        if (sel.Count == 1 && sel[0].Kind.IsTwoPoint)
        {
            var item = sel[0];
            var knobs = new List<(ScratchHandle, CGPoint)>
            {
                (new ScratchHandle.LineStart(), ToView(item.LineStart)), (new ScratchHandle.LineEnd(), ToView(item.LineEnd)),
            };
            // A Line longer than 40 view pixels also gets a bend knob at its middle.
            if (item.Kind == ScratchKind.Line && item.LineStart.DistanceTo(item.LineEnd) * Zoom > 40)
                knobs.Add((new ScratchHandle.Bend(), ToView(item.LineMiddle)));
            return knobs;
        }
        CGPoint[] corners;
        if (sel.Count == 1 && sel[0].Kind.HasBox)
            corners = sel[0].SelectionCorners.Select(ToView).ToArray();   // edited corners when rotated
        else if (SelectionBox is { } boxValue)
        {
            var r = ToView(boxValue);
            corners = new[]
            {
                new CGPoint(r.MinX, r.MinY), new CGPoint(r.MaxX, r.MinY), new CGPoint(r.MaxX, r.MaxY), new CGPoint(r.MinX, r.MaxY),
            };
        }
        else return new();
        var points = new List<(ScratchHandle, CGPoint)>();
        for (var i = 0; i < 4; i++) points.Add((new ScratchHandle.Corner(i), corners[i]));
        // Edge midpoints appear only where the side is long enough to tell them from the corners.
        var w = corners[0].DistanceTo(corners[1]);
        var h = corners[1].DistanceTo(corners[2]);
        var onGlass = sel.Count == 1 && sel[0].Kind == ScratchKind.Glass;
        var onText = sel.Count == 1 && sel[0].Kind == ScratchKind.Text;
        for (var i = 0; i < 4; i++)
        {
            var a = corners[i];
            var b = corners[(i + 1) % 4];
            var side = i % 2 == 0 ? w : h;
            // A side of 36 view pixels or less gets no midpoint; a 30 px wide box shows only
            // corner grips on its even edges. Glass never gets edge grips.
            if (side <= 36 || onGlass) continue;
            // This kind only gets its left and right grips.
            if (onText && i % 2 == 0) continue;
            points.Add((new ScratchHandle.Edge(i), new CGPoint((a.X + b.X) / 2, (a.Y + b.Y) / 2)));
        }
        return points;
    }

    public ScratchHandle? HandleAt(CGPoint v)
    {
        var points = HandlePoints();
        (ScratchHandle, double)? hit = null;
        foreach (var (h, p) in points)
        {
            // The nearest handle within its radius wins. Line endpoints reach 10 px and all other
            // handles reach 7 px.
            int radius = h is ScratchHandle.LineStart or ScratchHandle.LineEnd ? 10 : 7;   // bars stand out more
            var distance = p.DistanceTo(v);
            if (distance <= radius && (hit is null || distance < hit.Value.Item2))
                hit = (h, distance);
        }
        if (hit is { } best)
        {
            // Beyond the tight radius, a press over an unselected item belongs to
            // that item rather than to the handle.
            if (best.Item2 > 7 && Pickable(ToWorld(v)) is { } under
                && !Editor.Selection.Contains(under.Id)) return null;
            return best.Item1;
        }
        var selection = Editor.Selected;
        // Rotate zones are off for a single two-point item and for any selection holding an item
        // without a box. An empty selection passes this check but has no corners, so it stops at
        // the next check.
        if (selection.Count == 1 && selection[0].Kind.IsTwoPoint || !selection.All(i => i.Kind.HasBox)) return null;
        var corners = points.Where(h => h.Handle is ScratchHandle.Corner).ToList();
        if (corners.Count != 4) return null;
        // The center is the average of the four corner points in view space.
        var center = new CGPoint(corners.Average(h => h.View.X), corners.Average(h => h.View.Y));
        foreach (var (h, p) in corners)
        {
            var distance = p.DistanceTo(v);
            // A point between 6 and 22 px from a corner, and farther from the center than that
            // corner, rotates the selection. For example, a point 15 px diagonally outward from
            // corner 2 gives Rotate(2).
            if (distance > 6 && distance < 22 && h is ScratchHandle.Corner c && v.DistanceTo(center) > p.DistanceTo(center))
                return new ScratchHandle.Rotate(c.Index);
        }
        return null;
    }

    // ── Hover + cursor ──────────────────────────────────────────────────
    public void MouseMoved(CanvasMouse m)
    {
        var v = m.View;
        LastPointer = v;
        var w = ToWorld(v);
        Guid? over = null;
        // Handle and item hover is tracked only with the Select tool or a picking tool, and not
        // while Space is held or a crop is active. A hovered handle suppresses item hover.
        if ((Tool == ScratchTool.Select || PicksWithTool) && !SpaceDown && Crop is null)
        {
            HoverHandle = HandleAt(v);
            over = HoverHandle is null ? Pickable(w)?.Id : null;
        }
        else
            HoverHandle = KnobOfPickedLine(v);
        // The overlay is redrawn only when the hovered id actually changes.
        if (over != Hovered) { Hovered = over; RefreshOverlay(); }
        UpdateCursor(v);
    }

    // Drawing tools also pick items when the board lets a press pick them.
    private bool PicksWithTool => Board.PressPicksItems && Tool is not (ScratchTool.Select or ScratchTool.Hand or ScratchTool.Eraser or ScratchTool.Laser);

    public void MouseExited()
    {
        // The early return avoids a redraw when nothing was hovered.
        if (Hovered is null) return;
        Hovered = null;
        RefreshOverlay();
    }

    // Shows the cursor for the pointer position; null while the pointer is outside.
    public void UpdateCursor(CGPoint? v) => Board.SetCursor(CursorAt(v));

    public nint CursorAt(CGPoint? v)
    {
        // A cursor from the board takes priority unless Space is held.
        if (!SpaceDown && v is { } here && Board.CursorAt(here) is { } forCallback) return forCallback;
        if (SpaceDown || Tool == ScratchTool.Hand)
            return Gesture is not CanvasGesture.Panning ? ScratchCursors.OpenHand : ScratchCursors.ClosedHand;
        if (CopyAreaMode) return StandardCursors.Cross;
        if (PicksWithTool && v is { } p)
        {
            // The stored hover handle is preferred, and HandleAt is computed again only when none
            // is stored.
            var over = HoverHandle ?? HandleAt(p);
            if (over is not null) return ScratchCursors.For(over, this);
            if (Hovered is not null || Pickable(ToWorld(p)) is not null) return StandardCursors.Arrow;
        }
        if (v is { } pt && KnobOfPickedLine(pt) is { } knob) return ScratchCursors.For(knob, this);
        // The per-tool cursor is used only after none of the checks above returned a cursor.
        return Tool switch
        {
            ScratchTool.Select => (HoverHandle ?? (v is { } q ? HandleAt(q) : null)) is { } handle ? ScratchCursors.For(handle, this) : StandardCursors.Arrow,
            ScratchTool.Pen or ScratchTool.Marker => ScratchCursors.Ink(Tool, Board.Style(Tool), Zoom, Dark),
            ScratchTool.Eraser => ScratchCursors.Eraser(Dark),
            ScratchTool.Laser => ScratchCursors.LaserDot,
            ScratchTool.Text => StandardCursors.IBeam,
            _ => StandardCursors.Cross,
        };
    }
}
