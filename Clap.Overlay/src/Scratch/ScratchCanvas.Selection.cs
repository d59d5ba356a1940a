using Clap.Core;
using Clap.Media;
using Clap.Overlay.Drawer;

namespace Clap.Overlay.Scratch;

public sealed partial class ScratchCanvas
{
    /// <summary>
    /// Store a picture in its visual. Where the board cannot draw
    /// (<see cref="ScratchBoard.CanDraw"/>) only the picture's size is
    /// kept; otherwise a bitmap is made from it by
    /// <see cref="ScratchPictureRenderer"/>. The size is what decides
    /// whether a picture held later is a larger one.
    /// </summary>
    private void Put(ItemVisual v, BgraImage image)
    {
        // Pictures held later still compare against this size, even though no bitmap exists.
        if (!Board.CanDraw)
        {
            // Only the size is kept
            v.PictureWidth = Math.Max(image.Width, image.Height);
            return;
        }
        // The old bitmap is released before it is replaced, so repeated reloads do not pile up
        // bitmaps.
        v.Picture?.Dispose();
        v.Picture = ScratchPictureRenderer.CreateBitmap(image);
        v.PictureWidth = Math.Max(image.Width, image.Height);
    }

    /// <summary>Take every held picture into its item.</summary>
    public void PutInHeldPictures()
    {
        // With nothing held, this returns early and no repaint happens.
        if (_heldPictures.Count is 0) return;
        foreach (var (v, img) in _heldPictures)
            // Only a genuinely larger picture is taken, and never for an
            // item that is gone
            if (v.PictureWidth < Math.Max(img.Width, img.Height)
                && _visuals.ContainsKey(v.Id)) Put(v, img);
        _heldPictures.Clear();
        Invalidate();
    }

    /// <summary>
    /// Reload the picture of every image item that is not culled, a
    /// little later (0.18 s), replacing a reload already scheduled.
    /// Nothing is scheduled where the frame loop cannot tick.
    /// </summary>
    public void ScheduleSharpen()
    {
        // An earlier reload is cancelled even when nothing new is scheduled, so a stale reload
        // never runs.
        _sharpen?.Dispose();
        if (!FrameLoop.CanTick) return; // not now
        _sharpen = UiDelay.After(0.18, () =>
        {
            foreach (var v in _visuals.Values)
                if (v.Item.Kind is ScratchKind.Image && !v.Culled)
                    LoadPicture(v);
        });
    }

    /// <summary>
    /// Whether a gesture that draws on the canvas is in progress:
    /// drawing, creating, erasing or the laser.
    /// </summary>
    public bool IsDrawing => Gesture is CanvasGesture.Drawing or CanvasGesture.Creating
                                    or CanvasGesture.Erasing or CanvasGesture.Laser;

    /// <summary>
    /// The rectangle the selection's handles go around: for a single
    /// line or curve the box enclosing its points, for a single item
    /// with a box that box, and otherwise the union of the selected
    /// items' <see cref="ScratchModelExtensions.BoundsAt"/> at the
    /// current mark scale. Null with nothing selected.
    /// </summary>
    public CGRect? SelectionBox
    {
        get
        {
            var sel = Editor.Selected;
            if (sel.Count is 0) return null;
            if (sel.Count is 1)
            {
                var one = sel[0];
                if (one.Kind is ScratchKind.Line or ScratchKind.Curve)
                    return ScratchGeometry.Enclosing(one.Points.Select(p => p.Cg).ToArray());
                // A single item with no box falls through to the general union below.
                if (one.Kind.HasBox) return one.Box;
            }
            // Starting the aggregate from CGRect.Null makes the first union return the item's own
            // bounds.
            return sel.Select(i => i.BoundsAt(MarkScale))
                      .Aggregate(CGRect.Null, (u, b) => u.Union(b));
        }
    }

    /// <summary>Repaint the overlay.</summary>
    public void RefreshOverlay() => Invalidate();

    /// <summary>
    /// The inside of an item's body, in view coordinates: a shape is
    /// its own filled outline (<see cref="ScratchPaths.Shape"/> on its
    /// box and corner radius); anything else is its box, as a
    /// rectangle.
    /// </summary>
    public ScratchPath InsidePath(ScratchItem item)
    {
        var inside = new ScratchPath();
        foreach (var sub in ScratchPaths.Flatten(item.Kind.IsShape
                     ? ScratchPaths.Shape(item.Kind, item.Box, item.Style.Radius)
                     : ScratchPath.Rect(item.Box)))
        {
            // Subpaths with fewer than two points enclose nothing and are skipped.
            if (sub.Count < 2) continue;
            inside.AddLines(sub.Select(q => ToView(item.World(q))).ToArray());
            inside.CloseSubpath();
        }
        return inside;
    }

    /// <summary>
    /// The outline of an item, in view coordinates: a line or a curve
    /// is its polyline (a dot a small circle), an icon or a code its
    /// line polyline, and anything else its selection corners, closed.
    /// </summary>
    public ScratchPath OutlinePath(ScratchItem item)
    {
        var path = new ScratchPath();
        switch (item.Kind)
        {
            case ScratchKind.Line or ScratchKind.Curve:
                // Its points, world to the screen
                var pts = item.Points.Select(q => ToView(q.Cg)).ToArray();
                // With no points, the path stays empty.
                if (pts.Length > 1) path.AddLines(pts);
                else if (pts.Length == 1)
                    // A dot traces no length at all
                    path.AddEllipse(new CGRect(pts[0].X - 2, pts[0].Y - 2, 4, 4));
                break;
            case ScratchKind.Icon:
            case ScratchKind.QrCode:
                // Its line polyline, traced to the screen
                path.AddLines(item.LinePolyline().Select(ToView).ToArray());
                break;
            default:
                // Its selection corners, closed
                path.AddLines(item.SelectionCorners.Select(ToView).ToArray());
                path.CloseSubpath();
                break;
        }
        return path;
    }

    /// <summary>A rectangle shown once and gone on its own.</summary>
    public void Flash(CGRect area)
    {
        var now = FrameClock.Now;
        Flashes.Add((area, now));
        // The board keeps animating for 0.75 s after the flash.
        Board.AnimateUntil(now + 0.75);
    }

    /// <summary>
    /// Fade in the items with the given ids, and keep painting until
    /// they have arrived. With reduced motion nothing fades.
    /// </summary>
    public void FadeIn(IEnumerable<Guid> ids)
    {
        if (Motion.Reduced) return;
        // Sync must come before the lookup. Otherwise the new ids would not be found and would
        // appear without a fade.
        Sync(); // brand-new items have no visual yet
        var now = FrameClock.Now;
        foreach (var id in ids)
            if (_visuals.TryGetValue(id, out var v))
                v.Arrival = new Tween(0, 1, now, 0.22, TimingCurve.EaseOut);
        // Keep painting until the arrivals have run
        Board.AnimateUntil(now + 0.22);
    }

    /// <summary>Fade every item out over the given duration.</summary>
    public void FadeAllOut(double duration)
    {
        var now = FrameClock.Now;
        foreach (var v in _inOrder)
            v.Arrival = v.Arrival.Retarget(now, 0, duration, TimingCurve.EaseIn);
        // All retargets share one duration, so this end time covers every fade.
        Board.AnimateUntil(now + duration); // = the longest one, exactly
    }

    /// <summary>Answer a key <b>before</b> it reaches the pad, or return false and the pad handles it.</summary>
    public bool KeyDown(PadKey k)
    {
        // This check comes first, so a modifier pressed during a drag is used up by the drag and
        // never reaches the board or the shortcuts.
        if (Redrag(k)) return true;
        if (Board.KeyDown(k)) return true;
        // With Ctrl held, only the shortcuts are tried. A Ctrl combination they do not know
        // returns false instead of falling through to the plain keys below.
        if (k.Ctrl) return Shortcut(k);
        switch (k.Vk)
        {
            // On a fixed viewport this case does not match, so space goes on to the later checks
            // and can end up unhandled.
            case 0x20 when !Board.FixedViewport: // space: hand-pan on a page a pan can happen on
                if (!SpaceDown)
                {
                    SpaceDown = true;
                    UpdateCursor(LastPointer);
                }
                return true;
            case 0x1B: Board.Escape(); return true;
            case 0x2E or 0x08: DeleteSelection(); return true;
            case 0x0D:
                {
                    if (Crop is not null) { Board.EndCrop(true); return true; }
                    // Return edits a single selected, unlocked text
                    var sole = Editor.Selection.Count == 1 ? Editor.Selected : null;
                    if (sole?.Count is 1 && sole[0] is { Locked: false } one && one.Kind.HoldsText)
                        Board.Text.Begin(one.Id);
                    return true;
                }
            case 0x25 or 0x26 or 0x27 or 0x28: Nudge(k); return true;
            // Shift+F10 shares the context-menu case below. F10 without Shift matches nothing
            // here.
            case 0x79 when k.Shift: // Shift+F10
            case 0x5D: Board.ShowContextMenu(LastPointer); return true;
        }
        if (k is { Alt: false, Shift: true })
            switch (k.Vk)
            {
                case 0x31: ZoomToFit(); return true;
                // The key is taken even with nothing selected. It just does nothing.
                case 0x32: if (Editor.Selection.Count > 0) ZoomToFit(Editor.Selection); return true;
                case 0x30: GlideZoom(1, LastPointer); return true;
            }
        if (!k.Alt && !k.Shift && k.Vk is >= 0x41 and <= 0x5A)
        {
            // Virtual-key codes for A to Z are the uppercase ASCII letters, so lowercasing gives
            // the tool's letter.
            var letter = char.ToLowerInvariant((char)k.Vk);
            foreach (var t in Board.Tools)
                if (Board.Key(t) == letter) { Board.Choose(t); return true; }
        }
        return false;
    }

    /// <summary>A key let go: a nudging run settles (the keyboard's counterpart of releasing the mouse), and the held space ends the pan it began.</summary>
    public void KeyUp(PadKey k)
    {
        // Redrag runs on release as well as on press, so letting go of Shift during a drag takes
        // effect at once.
        Redrag(k);
        if (k.Vk == 0x20) // space ends the hand-pan
        {
            SpaceDown = false;
            // During a pan, the cursor is left as the pan set it.
            if (Gesture is not CanvasGesture.Panning) UpdateCursor(LastPointer);
            return;
        }
        // A run ends only when an arrow key is released while a run is open. Releasing an arrow
        // with nothing nudged does nothing here.
        if (k.Vk is 0x25 or 0x26 or 0x27 or 0x28 && Nudging)
        {
            Nudging = false;
            Editor.End();
            Board.Changed();
        }
        switch (k.Vk) // a modifier let go updates the cursor
        {
            case 0x10 or 0x11 or 0x12:
                UpdateCursor(LastPointer);
                break;
        }
    }

    /// <summary>
    /// When a modifier key (Shift, Ctrl or Alt) goes down or up during
    /// a crop handle drag, or during a creation, line-handle, move,
    /// resize or rotate gesture, replay the last pointer position as a
    /// drag so the modifier takes effect at once rather than at the
    /// next mouse move.
    /// </summary>
    private bool Redrag(PadKey k)
    {
        if (k.Vk is not (0x10 or 0x11 or 0x12)
            || (Crop?.Drag is null
                && Gesture is not (CanvasGesture.Creating or CanvasGesture.LineHandle
                    or CanvasGesture.Moving or CanvasGesture.Resizing or CanvasGesture.Rotating))) return false;
        // The last pointer position is replayed with button 1 and the modifiers as they are now.
        MouseDragged(new CanvasMouse(LastPointer, 1, k.Shift, k.Ctrl, k.Alt));
        return true;
    }

    /// <summary>One arrow-key step: one unit, ten with Shift.</summary>
    private void Nudge(PadKey k)
    {
        // Locked items are left out. If nothing unlocked is selected, no run begins.
        var ids = Editor.Selection.Where(id => Editor.Item(id) is { Locked: false }).ToHashSet();
        if (ids.Count is 0) return;
        var step = k.Shift ? 10.0 : 1.0;
        CGPoint d = k.Vk switch
        {
            0x25 => new CGPoint(-step, 0),
            0x27 => new CGPoint(step, 0),
            0x28 => new CGPoint(0, step),
            _ => new CGPoint(0, -step),
        };
        // Begin is called only once per run of arrow presses. KeyUp, or LostKeys, calls End, so a
        // whole run of nudges becomes one edit.
        if (!Nudging)
        {
            Editor.Begin();
            Nudging = true;
        }
        // What the selection carries along moves with it.
        var moved = ids.Union(ScratchContainers.Carried(ids, Editor.Items)).ToHashSet();
        Editor.Update(moved, i => i.Moved(d));
    }

    /// <summary>Lost keyboard focus: a space held down must not stick, nor a nudge left uncommitted.</summary>
    public void LostKeys()
    {
        SpaceDown = false;
        // The run is closed without Board.Changed, unlike the arrow-key release in KeyUp.
        if (Nudging) { Nudging = false; Editor.End(); }
    }

    /// <summary>The keyboard shortcuts.</summary>
    private bool Shortcut(PadKey k)
    {
        var shift = k.Shift; var alt = k.Alt;
        switch (k.Vk)
        {
            // Ctrl+Shift+Z redoes, matching Ctrl+Y.
            case 0x5A: if (!alt) { if (shift) Redo(); else Undo(); return true; } break;
            case 0x59: if (!alt && !shift) { Redo(); return true; } break;
            // Ctrl+Shift+C starts an area copy instead of copying the selection.
            case 0x43: if (!alt) { if (shift) Board.BeginCopyArea(); else Copy(); return true; } break;
            case 0x58 when !alt && !shift: Cut(); return true;
            case 0x56 when !alt && !shift: Paste(); return true;
            case 0x44 when !alt && !shift: DuplicateSelection(); return true;
            case 0x41 when !alt && !shift: SelectAll(); return true;
            case 0x47 when !alt: if (shift) UngroupSelection(); else GroupSelection(); return true;
            case 0xDD when !shift: Reorder(alt ? ScratchArrange.Order.Front : ScratchArrange.Order.Forward); return true;
            case 0xDB when !shift: Reorder(alt ? ScratchArrange.Order.Back : ScratchArrange.Order.Backward); return true;
            case 0x4C when shift && !alt: ToggleLock(); return true;
            case 0x30 when !alt && !shift: ZoomToFit(); return true;
            case 0x31 when !alt && !shift: Board.ZoomToActualSize(LastPointer); return true;
            // Shift is allowed here, since the plus key often needs Shift. Minus below does not
            // allow it.
            case 0xBB or 0x6B when !alt: ZoomIn(); return true;
            case 0xBD or 0x6D when !alt && !shift: ZoomOut(); return true;
            // Save and close only where the board takes the window's keys
            case 0x53 when !alt && !shift && Board.TakesWindowKeys: Board.Save(); return true;
            case 0x57 when !alt && !shift && Board.TakesWindowKeys: Board.Close(); return true;
        }
        return false;
    }

    /// <summary>Undo the last edit, or beep when there is none to undo.</summary>
    public void Undo()
    {
        if (!Board.CanUndoNow) { Board.Beep(); return; }
        Board.Undo();
    }

    /// <summary>Redo the last undone edit, or beep when there is none to redo.</summary>
    public void Redo()
    {
        if (!Board.CanRedoNow) { Board.Beep(); return; }
        Board.Redo();
    }

    /// <summary>Copy the selection as a picture on the clipboard.</summary>
    public void Copy() => Board.CopyPicture();

    /// <summary>Cut: copy then delete.</summary>
    public void Cut()
    {
        // Cut beeps on an empty selection, but Copy is called without this check.
        if (Editor.Selection.Count is 0) { Board.Beep(); return; }
        Board.CopyPicture();
        DeleteSelection();
    }

    /// <summary>
    /// Paste what the board's own pasteboard
    /// (<see cref="ScratchPasteboard.Board"/>) holds, at the pointer.
    /// </summary>
    public void Paste() => Board.Paste(ScratchPasteboard.Board.Read(), ToWorld(LastPointer), "paste");

    /// <summary>Delete everything selected, as one edit.</summary>
    public void DeleteSelection()
    {
        var ids = Editor.Selection
            .Where(id => Editor.Item(id) is { Locked: false }).ToHashSet();
        // Locked items are filtered out. If only locked items are selected, nothing is deleted and
        // no change is reported.
        if (ids.Count is 0) return; // a locked item is skipped
        // What the selection carries goes with it.
        Editor.Delete(ids.Union(ScratchContainers.Carried(ids, Editor.Items)).ToHashSet());
        Board.Changed();
    }

    /// <summary>Duplicate the selection, and select the copies at once.</summary>
    public void DuplicateSelection()
    {
        var ids = Editor.Selection
            .Where(id => Editor.Item(id) is { Locked: false }).ToHashSet();
        if (ids.Count is 0) return;
        // The copies are offset by 16 in each direction, so they do not sit exactly on top of the
        // originals.
        var copies = Editor.Duplicating(ids.Union(ScratchContainers.Carried(ids, Editor.Items)).ToHashSet(), new CGPoint(16, 16));
        // Only the ids that were selected are swapped for their copies. Carried items are
        // duplicated with them but are not selected.
        Editor.Selection = ids.Where(copies.ContainsKey).Select(id => copies[id]).ToHashSet();
        Board.Changed();
    }

    /// <summary>Switch to the select tool and select every unlocked item.</summary>
    public void SelectAll()
    {
        Board.Choose(ScratchTool.Select);
        // The select tool is chosen first, then locked items are left out of the new selection.
        Editor.Selection = Editor.Items.Where(i => !i.Locked).Select(i => i.Id).ToHashSet();
        RefreshOverlay();
    }

    /// <summary>Group the selection.</summary>
    public void GroupSelection() { Editor.Group(Editor.Selection); Board.Changed(); }

    /// <summary>Dissolve the selection's group, if it has one.</summary>
    public void UngroupSelection() { Editor.Ungroup(Editor.Selection); Board.Changed(); }

    /// <summary>Stack the selection where the toolbar's buttons and the keys say.</summary>
    public void Reorder(ScratchArrange.Order o)
    {
        var ids = Editor.Selection;
        // An empty selection skips Perform, so no edit is recorded.
        if (ids.Count is 0) return;
        Editor.Perform(items =>
        {
            var stacked = ScratchArrange.Reorder(items, ids, o).ToList();
            items.Clear();
            // The document's list is refilled in place, not replaced, so anything holding that
            // list sees the new order.
            items.AddRange(stacked); // in place: the document's own list
        });
        Board.Changed();
    }

    /// <summary>
    /// Lock or unlock: lock all of them when any is unlocked, otherwise
    /// unlock them. Without a set, the selection's own.
    /// </summary>
    public void ToggleLock(IReadOnlySet<Guid>? which = null)
    {
        var ids = which ?? Editor.Selection;
        if (ids.Count is 0) return;
        // Everything is locked when any item is unlocked. For example, one unlocked item among
        // three locked ones locks all four. Only when every item is already locked are they all
        // unlocked.
        var locked = !ids.All(id => Editor.Item(id) is { Locked: true });
        Editor.SetLocked(ids, locked);
        Board.Changed();
        RefreshOverlay();
    }

    /// <summary>Align the selection (<see cref="ScratchArrange.Align"/>).</summary>
    public void Align(ScratchArrange.Alignment a)
    {
        var ids = Editor.Selection;
        Editor.Perform(items =>
        {
            var eased = ScratchArrange.Align(items, ids, a).ToList();
            items.Clear();
            items.AddRange(eased);
        });
        Board.Changed();
    }

    /// <summary>Space the selection equally along an axis (<see cref="ScratchArrange.Distribute"/>).</summary>
    public void Distribute(bool horizontally)
    {
        var ids = Editor.Selection;
        Editor.Perform(items =>
        {
            var spaced = ScratchArrange.Distribute(items, ids, horizontally).ToList();
            items.Clear();
            items.AddRange(spaced);
        });
        Board.Changed();
    }

    /// <summary>Mirror the selection about the centre of its box.</summary>
    public void Flip(bool horizontally)
    {
        // Both checks are needed: the box can exist only while something is selected.
        if (SelectionBox is not { } box || Editor.Selection.Count is 0) return;
        // The sum of the two edges is twice the centre, not the centre itself. A box from 10 to 30
        // gives 40, not 20.
        var axis = horizontally ? box.MinX + box.MaxX : box.MinY + box.MaxY;
        var ids = Editor.Selection;
        Editor.Perform(items =>
        {
            var mirrored = ScratchArrange.Flip(items, ids, axis, horizontally).ToList();
            items.Clear();
            items.AddRange(mirrored);
        });
        Board.Changed();
    }

    /// <summary>Zoom in, about the middle of what is shown.</summary>
    public void ZoomIn() => GlideZoom(Zoom * 1.25, new CGPoint(CanvasArea.MidX, CanvasArea.MidY));

    /// <summary>Zoom out, about the middle of what is shown.</summary>
    public void ZoomOut() => GlideZoom(Zoom * 0.8, new CGPoint(CanvasArea.MidX, CanvasArea.MidY));

    /// <summary>Edit the first selected item's text, if it holds text.</summary>
    public void EditText()
    {
        // Only the first selected item is checked. Any others are ignored.
        if (Editor.Selected is { Count: >= 1 } sel && sel[0].Kind.HoldsText) Board.Text.Begin(sel[0].Id);
    }

    /// <summary>Edit the crop of the first selected item, if it is a picture.</summary>
    public void CropImage()
    {
        if (Editor.Selected is { Count: >= 1 } sel && sel[0].Kind is ScratchKind.Image) Board.BeginCrop(sel[0].Id);
    }
}
