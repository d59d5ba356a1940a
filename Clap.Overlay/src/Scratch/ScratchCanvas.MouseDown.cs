/*
 * Routes a mouse press on the scratch canvas to whatever the press should start. Any text edit is
 * committed first. Panning, copy-area mode, crop handles and the board itself each get a chance to
 * claim the press before item picking and the active tool are consulted. Most branches record the
 * press in the Gesture field. PlaceStep adds a step marker and puts it straight into a move
 * gesture.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Clap.Core;
using Clap.Media;
using Point = Clap.Core.CGPoint;

// Scratch's board. Double-clicking empty canvas starts a text item at that point.
namespace Clap.Overlay.Scratch;

public sealed partial class ScratchCanvas
{
    public void MouseDown(CanvasMouse m)
    {
        // Committing first means any press ends the current text edit. With the Select tool, the
        // press then stops there unless the board lets a press also pick items.
        if (Board.Text.IsEditing)
        {
            Board.Text.Commit();
            if (Tool == ScratchTool.Select && !Board.PressPicksItems) return;
        }
        var view = m.View;
        var world = ToWorld(view);
        LastPointer = view;
        Board.Chrome.CloseMenus();
        StopZoomGlide();
        // Holding space pans whatever the tool is. The gesture keeps the view point and Origin
        // from the moment of the press.
        if (SpaceDown || Tool == ScratchTool.Hand)
        {
            Gesture = new CanvasGesture.Panning(view, Origin);
            Board.SetCursor(ScratchCursors.ClosedHand);
            return;
        }
        if (CopyAreaMode)
        {
            // The copy area begins as the pressed world point, with no second corner yet.
            CopyArea = (world, null);
            Gesture = new CanvasGesture.CopyArea();
            return;
        }
        if (Crop is not null)
        {
            if (CropMouseDown(view)) return;
        }
        // When the board consumes the press, Gesture is reset to None so no stale drag continues.
        if (Board.MouseDown(m, world)) { Gesture = new CanvasGesture.None(); return; }
        // _pressReach starts at zero for each press that reaches item picking or a tool.
        _pressReach = 0;
        if (PicksWithTool)
        {
            if (HandleAt(view) is { } h)
            {
                BeginHandleDrag(h, world);
                return;
            }
            // Unlike the Select branch below, this double-click path does not check Locked before
            // opening the text for editing.
            if (m.Clicks == 2 && Pickable(world) is { } t && t.Kind.HoldsText)
            {
                Editor.Select(t.Id);
                Board.Text.Begin(t.Id);
                return;
            }
            if (Pickable(world) is ScratchItem pickItem)
            {
                // Ctrl takes the item alone; otherwise the set widens to its group, so clicking A
                // in group {A, B} yields {A, B}. Shift adds the set to the selection. A plain
                // click keeps an existing selection that already contains the set, and replaces it
                // otherwise.
                HashSet<Guid> add = m.Ctrl ? [pickItem.Id] : ScratchArrange.WithGroups(new HashSet<Guid> { pickItem.Id }, Editor.Items);
                var already = Editor.Selection.IsSupersetOf(add);
                if (m.Shift) Editor.Selection = Editor.Selection.Union(add).ToHashSet();
                else if (m.Ctrl || !already) Editor.Selection = add;
                Gesture = new CanvasGesture.Pending(view, world, pickItem.Id, m.Shift, m.Alt, IsLasso: false, already, m.Ctrl);
                RefreshOverlay();
                return;
            }
            else if (Editor.Selection.Count > 0) Editor.SelectNone();
            if (KnobOfPickedLine(view) is { } lk)
            {
                BeginHandleDrag(lk, world);
                return;
            }
        }
        switch (Tool)
        {
            case ScratchTool.Select:
                // Double-clicks are tested in order: unlocked text items start editing, images
                // start cropping, and empty space starts a new text item.
                if (m.Clicks == 2 && ItemAt(world) is { } t0 && t0.Kind.HoldsText && !t0.Locked)
                {
                    Editor.Select(t0.Id);
                    Board.Text.Begin(t0.Id);
                    return;
                }
                if (m.Clicks == 2 && ItemAt(world) is ScratchItem im0 && im0.Kind == ScratchKind.Image)
                {
                    Editor.Select(im0.Id);
                    Board.BeginCrop(im0.Id);
                    return;
                }
                if (m.Clicks == 2 && ItemAt(world) is null) { StartText(world, null); return; }
                if (HandleAt(view) is { } hh)
                {
                    BeginHandleDrag(hh, world);
                    return;
                }
                if (ItemAt(world) is { } hit)
                {
                    HashSet<Guid> add = m.Ctrl ? [hit.Id] : ScratchArrange.WithGroups(new HashSet<Guid> { hit.Id }, Editor.Items);
                    var already = Editor.Selection.IsSupersetOf(add);
                    if (m.Shift) Editor.Selection = Editor.Selection.Union(add).ToHashSet();
                    else if (m.Ctrl || !already) Editor.Selection = add;
                    Gesture = new CanvasGesture.Pending(view, world, hit.Id, m.Shift, m.Alt, false, already, m.Ctrl);
                }
                else
                {
                    if (!m.Shift) Editor.SelectNone();
                    // On empty space, Alt is passed in the lasso position rather than the Alt
                    // position of Pending.
                    Gesture = new CanvasGesture.Pending(view, world, null, m.Shift, false, m.Alt, false, false);
                }
                RefreshOverlay();
                break;
            case ScratchTool.Pen:
            case ScratchTool.Marker:
                StartStroke(world, m);
                break;
            case ScratchTool.Eraser:
                // The pressed point is erased at once, so a click without dragging still erases.
                Editor.Begin();
                EraserPath.Clear();
                EraserPath.Add(world);
                Gesture = new CanvasGesture.Erasing(m.Alt);
                Erase(new[] { world });
                break;
            case ScratchTool.Laser:
                Laser.Clear();
                // Each laser point carries the frame time it was recorded at.
                Laser.Add((world, FrameClock.Now));
                Gesture = new CanvasGesture.Laser();
                StartLaser();
                break;
            case ScratchTool.Text:
                // Only a Creating gesture with a fresh id is recorded here; no item is added yet.
                Gesture = new CanvasGesture.Creating(ScratchTool.Text, world, Guid.NewGuid(), view);
                break;
            case ScratchTool.Sticky:
                Gesture = new CanvasGesture.Creating(ScratchTool.Sticky, world, Guid.NewGuid(), view);
                break;
            case ScratchTool.Step:
                PlaceStep(world);
                break;
            default:
                StartShape(world, view, m);
                break;
        }
    }

    // A step marker lands where clicked and is then moved with the pointer.
    void PlaceStep(Point w)
    {
        var style = Board.Style(ScratchTool.Step);
        // The item's box is built around the clamped point, sized by the step style.
        var at = Board.Clamp(w, ScratchKind.Step);
        var item = new ScratchItem(ScratchKind.Step, default, ScratchSteps.Box(at, style.Size), 0, style);
        Editor.Begin();
        Editor.Update(items => items.Add(item));
        Editor.SelectNone();
        // The move starts from the unclamped pointer point, and only if the editor still holds the
        // item after the update.
        if (Editor.Item(item.Id) is { } kept) Gesture = new CanvasGesture.Moving(w, [kept], Alone: true);
        FadeIn([item.Id]);
    }
}
