/*
 * Turns drags on handles into changes to item geometry, and drives the canvas's scrolling,
 * zooming, erasing and laser trail. Resize takes a single boxed item through its own local frame,
 * applying aspect locks, minimum sizes and text refitting. A multi-item selection is instead
 * snapped and rescaled as one box from the items as they were when the drag began. DragLineHandle
 * edits a line's bend or an end along with that end's binding. Zoom glides and the laser trail
 * hook a per-frame step into FrameLoop, and a flag ensures each is added only once and removed
 * when done.
 */
using Clap.Core;
using Clap.Overlay.Drawer;
using Vortice.Mathematics;

namespace Clap.Overlay.Scratch;
public sealed partial class ScratchCanvas {
    void Resize(ScratchHandle h, List<ScratchItem> originals, CGRect box, CGPoint w, CanvasMouse m) {
        // Guides are cleared first, and only the multi-item path below sets them again through
        // snapping.
        Guides = [];
        // A lone boxed item is resized in its local frame, so a rotated item stretches along its
        // own axes. Anything else falls through to the group scaling further down.
        if (originals.Count == 1 && originals[0].Kind.HasBox) {
            var original = originals[0];
            ScratchItem final = original;
            var l = original.Local(w);
            var reach = original.LookReach;
            var r = original.Box.InsetBy(-reach.Width, -reach.Height); // the edge is where the look ends
            var (minX, minY, maxX, maxY) = (r.MinX, r.MinY, r.MaxX, r.MaxY);
            bool left, right, top, bottom;
            switch (h) {
                // Corners count clockwise from top-left: 0 top-left, 1 top-right, 2 bottom-right,
                // 3 bottom-left.
                case ScratchHandle.Corner c:
                    (left, right) = (c.Index is 0 or 3, c.Index is 1 or 2);
                    (top, bottom) = (c.Index < 2, c.Index >= 2);
                    break;
                case ScratchHandle.Edge e:
                    (left, right, top, bottom) = (e.Index == 3, e.Index == 1, e.Index == 0, e.Index == 2);
                    break;
                default: return;
            }
            // Only the grabbed sides follow the pointer and the rest keep r's extent, so an edge
            // handle changes just one axis.
            if (left) minX = l.X;
            if (right) maxX = l.X;
            if (top) minY = l.Y;
            if (bottom) maxY = l.Y;
            if (m.Alt) { // out from the centre: the centre stays and the far edge mirrors
                // Example: r spans x 0..100, so MidX is 50; dragging the left side to 20 moves the
                // right side to 80.
                if (left) maxX = 2 * r.MidX - minX;
                if (right) minX = 2 * r.MidX - maxX;
                if (top) maxY = 2 * r.MidY - minY;
                if (bottom) minY = 2 * r.MidY - maxY;
            }
            // Min and Abs normalise a side dragged past its opposite, so the box flips instead of
            // getting a negative size.
            CGRect nextBounds = new(Math.Min(minX, maxX), Math.Min(minY, maxY), Math.Abs(maxX - minX), Math.Abs(maxY - minY));
            var corner = h is ScratchHandle.Corner;
            // Images always keep their proportions and text keeps them on corners. Ellipses keep
            // them on corners unless shift frees them, and text and ellipse edges never lock.
            // Every other kind locks only while shift is held.
            bool lock_ = original.Kind == ScratchKind.Image ? true
                : original.Kind is ScratchKind.Text or ScratchKind.Ellipse ? corner && !m.Shift || original.Kind == ScratchKind.Text && corner : m.Shift;
            if (lock_ && r.Width > 0 && r.Height > 0) {
                // Example: r of 100x50 dragged from corner 2 to 150x60 gives s = max(1.5, 1.2) =
                // 1.5, so the box becomes 150x75 laid out from r's top-left, which corner 2 keeps
                // fixed.
                var s = corner ? Math.Max(nextBounds.Width / r.Width, nextBounds.Height / r.Height)
                    : left || right ? nextBounds.Width / r.Width : nextBounds.Height / r.Height;
                var w0 = r.Width * s;
                var h0 = r.Height * s;
                /* the opposite edge stays put, or the whole centre when alt is held */
                var x0 = m.Alt ? r.MidX : left ? r.MaxX : right ? r.MinX : r.MidX;
                var y0 = m.Alt ? r.MidY : top ? r.MaxY : bottom ? r.MinY : r.MidY;
                var x = m.Alt || !(left || right) ? x0 - w0 / 2 : left ? x0 - w0 : x0;
                var y = m.Alt || !(top || bottom) ? y0 - h0 / 2 : top ? y0 - h0 : y0;
                nextBounds = new CGRect(x, y, w0, h0);
            }
            // Rectangles can't shrink below 60 on a side, and other kinds can't shrink below 4.
            // Text height is left as dragged, because the refit below sets it.
            var floor = original.Kind == ScratchKind.Rectangle ? 60.0 : 4;
            nextBounds = new CGRect(nextBounds.X, nextBounds.Y,
                Math.Max(nextBounds.Width, floor), Math.Max(nextBounds.Height, original.Kind == ScratchKind.Text ? nextBounds.Height : floor));
            // The look reach added to r is taken off again, scaled along with a corner drag. Each
            // inset is capped at one less than half the side.
            if (reach.Width != 0 || reach.Height != 0) {
                var s0 = corner && r.Width > 0 ? nextBounds.Width / r.Width : 1;
                nextBounds = nextBounds.InsetBy(
                    Math.Min(reach.Width * s0, nextBounds.Width / 2 - 1),
                    Math.Min(reach.Height * s0, nextBounds.Height / 2 - 1));
            }
            /* A grabbed corner scales the text's size; an edge pins the wrapped width. */
            if (original.Kind == ScratchKind.Text) {
                if (corner) {
                    // The font scales by the width ratio against the box without reach and is
                    // clamped to 6..400. A missing FontSize falls back to the style's text size.
                    var s = original.Box.Width > 0 ? nextBounds.Width / original.Box.Width : 1;
                    final.Style.FontSize = CGMath.Clamp((original.Style.FontSize ?? original.Style.Size!.Text)! * s, 6, 400);
                } else final.FixedWidth = true;
            }
            // nextBounds is still in local coordinates, so only its centre is mapped to world and
            // the box is rebuilt around that point with the size unchanged.
            var centre = original.World(nextBounds.Center); // a rotated item grows about its own centre
            final.Box = new CGRect(centre.X - nextBounds.Width / 2, centre.Y - nextBounds.Height / 2, nextBounds.Width, nextBounds.Height);
            if (original.Kind == ScratchKind.Text) {
                // Fitted recomputes the text's box. After a corner drag, the side opposite the
                // grabbed corner is kept in place, so a left or top grab grows toward the pointer.
                if (!corner) final = Editor.Fitted(final);
                else {
                    var f = Editor.Fitted(final);
                    f.Box = new CGRect(left ? final.Box.MaxX - f.Box.Width : final.Box.MinX, top ? final.Box.MaxY - f.Box.Height : final.Box.MinY, f.Box.Width, f.Box.Height);
                    final = f;
                }
            }
            Editor.Update(original.Id, _ => final);
            return;
        }
        // Group path: box is the selection's bounds and originals are its items at the drag start,
        // so each move rescales from that state and does not compound.
        var box0 = box;
        var w1 = w;
        // Unless snapping is off, the pointer snaps to targets other than the dragged items, and
        // the call refills Guides.
        if (!m.NoSnapping) (w1, Guides, _, _) = ScratchSnapping.SnapPoint(w1, SnapTargets(originals.Select(o => o.Id).ToHashSet()), SnapReach);
        switch (h) {
            case ScratchHandle.Corner c: {
                // The anchor is the corner opposite the grabbed one, and it stays fixed.
                var o = new[] { new CGPoint(box.MaxX, box.MaxY), new CGPoint(box.MinX, box.MaxY), new CGPoint(box.MinX, box.MinY), new CGPoint(box.MaxX, box.MinY) }[c.Index];
                var p = w1;
                if (m.Shift && box.Width > 0 && box.Height > 0) {
                    // Shift scales both axes by the larger ratio while keeping the pointer's side
                    // of the anchor. Example: a 100x50 box with the pointer 120 and 40 away gives
                    // s = 1.2, so the box becomes 120x60.
                    var s = Math.Max(Math.Abs(p.X - o.X) / box.Width, Math.Abs(p.Y - o.Y) / box.Height);
                    p = new(o.X + (p.X < o.X ? -1 : 1) * box.Width * s, o.Y + (p.Y < o.Y ? -1 : 1) * box.Height * s);
                }
                box0 = ScratchGeometry.FromCorners(o, p);
                break;
            }
            case ScratchHandle.Edge e:
                /* top, right, bottom, left */
                box0 = e.Index switch {
                    0 => new CGRect(box.MinX, Math.Min(w1.Y, box.MaxY), box.Width, Math.Abs(box.MaxY - w1.Y)),
                    1 => new CGRect(Math.Min(box.MinX, w1.X), box.MinY, Math.Abs(w1.X - box.MinX), box.Height),
                    2 => new CGRect(box.MinX, Math.Min(box.MinY, w1.Y), box.Width, Math.Abs(w1.Y - box.MinY)),
                    _ => new CGRect(Math.Min(w1.X, box.MaxX), box.MinY, Math.Abs(box.MaxX - w1.X), box.Height),
                };
                break;
            default: return;
        }
        // Each side is held to at least 2, so the target box never has zero width or height.
        box0 = new CGRect(box0.X, box0.Y, Math.Max(box0.Width, 2), Math.Max(box0.Height, 2));
        var byId = originals.ToDictionary(o => o.Id);
        // Only items in the selection are replaced, and each keeps its position in the list.
        Editor.Update(items => {
            for (var k = 0; k < items.Count; k++)
                if (byId.TryGetValue(items[k].Id, out var o)) items[k] = o.Scaled(box, box0);
        });
    }

    /* Drags a line's bend or one of its ends; a line end may bind to the shape under it. */
    void DragLineHandle(Guid id, ScratchHandle handle, ScratchItem original, ref CGPoint w, CanvasMouse m) {
        switch (handle) {
            case ScratchHandle.Bend:
                var a = original.LineStart; var b = original.LineEnd; var len = a.DistanceTo(b);
                // A zero or NaN length leaves the line untouched, since the normal below divides
                // by it.
                if (!(len > 0)) return;
                var mid = new CGPoint((a.X + b.X) / 2, (a.Y + b.Y) / 2);
                // perp is the unit normal to a→b, and t is the pointer's signed offset from the
                // midpoint along it. Example: a=(0,0), b=(10,0), w=(5,3) gives t = 3.
                var perp = new CGPoint(-(b.Y - a.Y) / len, (b.X - a.X) / len);
                var t = (w.X - mid.X) * perp.X + (w.Y - mid.Y) * perp.Y;
                // The dead zone is 5 screen points, so at Zoom 1 the t = 3 example stays straight.
                if (Math.Abs(t) * Zoom < 5) t = 0; // inside the dead zone the line STAYS straight
                original.Bend = t;
                break;
            case ScratchHandle.LineStart or ScratchHandle.LineEnd:
                /* a measure's end angle-snaps against the opposite end and never binds */
                if (original.Kind == ScratchKind.Measure) {
                    var isStart = handle is ScratchHandle.LineStart;
                    var anchorEnd = isStart ? original.LineEnd : original.LineStart;
                    // A measure's end is straightened against its other end and then held to the
                    // board's limits. w is written back through ref, so the caller sees the
                    // adjusted point.
                    w = Board.Clamp(ScratchPicture.Straightened(w, anchorEnd), ScratchKind.Measure);
                    original.Points = original.Points.SetItem(isStart ? 0 : original.Points.Length - 1, new ScratchPoint(w, 0.5));
                    break;
                }
                var start = handle is ScratchHandle.LineStart;
                var anchor = start ? original.LineEnd : original.LineStart;
                // Shift snaps to 45° steps before Confined, which is also told whether shift is
                // held.
                if (m.Shift) w = Snap45(w, anchor);
                w = Confined(w, anchor, m.Shift);
                // The line itself is excluded, so an end can't bind to its own line. BindTarget
                // keeps the id of the shape under the end, or null when there is none.
                var target = Bindable(w, new HashSet<Guid> { id }, m);
                BindTarget = target?.Id;
                ScratchBinding? binding = target is { } shape ? ScratchBindings.Binding(w, shape) : null;
                if (start) { original.Points = original.Points.SetItem(0, new ScratchPoint(w, 0.5)); original.StartBinding = binding; }
                else { original.Points = original.Points.SetItem(original.Points.Length - 1, new ScratchPoint(w, 0.5)); original.EndBinding = binding; }
                if (original.StartBinding is { Item: var si } && original.EndBinding is { Item: var ei } && si == ei)
                    if (start) original.StartBinding = null; else original.EndBinding = null; // same shape at both ends - the dragged end lets go
                break;
            default: return;
        }
        var final = original;
        Editor.Update(id, _ => final);
    }

    List<CGRect> SnapTargets(IReadOnlySet<Guid> excluding) {
        // The view is widened by 100 screen points, converted to world units through Zoom, so
        // targets just off screen still snap.
        var view = VisibleWorld.InsetBy(-100 / Zoom, -100 / Zoom); // culled to the view
        List<CGRect> boxes = [];
        foreach (var i in Editor.Items) {
            // Freehand strokes and the excluded items are never snap targets.
            if (excluding.Contains(i.Id) || i.Kind is ScratchKind.Pen or ScratchKind.Marker) continue;
            // Unrotated boxes offer their box and two-point kinds offer the enclosure of a
            // 24-point sample of their line. Everything else offers its Bounds.
            var bounds = i.Kind.HasBox && i.Rotation == 0 ? i.Box : i.Kind.IsTwoPoint ? ScratchGeometry.Enclosing(i.LinePolyline(24)) : i.Bounds;
            if (bounds.Intersects(view)) boxes.Add(bounds);
        }
        // Board boxes are appended without the view cull.
        boxes.AddRange(Board.SnapBoxes);
        return boxes;
    }

    void TickIfSnapped(string key) { _lastGuidesKey = key; RefreshOverlay(); }

    void Erase(IReadOnlyList<CGPoint> path) {
        if (Gesture is not CanvasGesture.Erasing e) return;
        // The eraser radius is 7 screen points, expressed in world units.
        var r = 7 / Zoom;
        HashSet<Guid> newly = [];
        // Candidates come from the path's enclosing rect, grown by the radius plus a margin of 20.
        var span = ScratchGeometry.Enclosing([.. path]).InsetBy(-r - 20, -r - 20);
        // Locked items and items already in Erasing are skipped, so an item joins newly at most
        // once per gesture.
        foreach (var i in Candidates(span)) if (!i.Locked && !Erasing.Contains(i.Id) && i.ErasedBy(path, r)) newly.Add(i.Id);
        if (e.Partial) {
            /* hit strokes are cut along the path instead of going whole */
            var strokes = Editor.Items.Where(i => newly.Contains(i.Id) && i.Kind is ScratchKind.Pen or ScratchKind.Marker).Select(i => i.Id).ToHashSet();
            if (strokes.Count > 0) {
                Editor.Update(items => {
                    // Walking backward lets a stroke be swapped for its pieces without shifting
                    // the indices still to visit.
                    for (var k = items.Count - 1; k >= 0; k--) {
                        if (!strokes.Contains(items[k].Id)) continue;
                        var pieces = ScratchErase.Split(items[k], path, r);
                        items.RemoveAt(k);
                        items.InsertRange(k, pieces);
                    }
                });
                // Split strokes leave newly, so they aren't also erased whole.
                newly.ExceptWith(strokes);
            }
        }
        // Sync runs only when something new was hit, but the overlay refreshes on every call.
        if (newly.Count > 0) { Erasing.UnionWith(newly); Sync(false); }
        RefreshOverlay();
    }

    void StartLaser() {
        // The flag keeps LaserStep from being added to FrameLoop twice.
        if (_laserLinked) return;
        _laserLinked = true;
        FrameLoop.Add(LaserStep);
    }

    void LaserStep(double now) {
        // Item2 holds each point's time, and points older than 0.7 s are dropped.
        Laser.RemoveAll(l => now - l.Item2 > 0.7);
        // The step unhooks itself once the trail is empty and no laser gesture is live, which lets
        // StartLaser hook it again later.
        if (Laser.Count == 0 && Gesture is not CanvasGesture.Laser) { FrameLoop.Remove(LaserStep); _laserLinked = false; }
        Invalidate();
    }

    /* A plain scroll pans; with ctrl it zooms about the pointer. */
    public void Wheel(CGPoint v, double dy, double dx, bool ctrl, bool shift) {
        if (Board.FixedViewport) return; // a receiver's wheel is only its own scroll
        StopZoomGlide(); // any direct zoom input retakes the zoom
        if (ctrl) {
            if (dy == 0) return;
            // Each wheel unit multiplies the zoom by e^0.1, about 1.105, keeping v fixed.
            ZoomTo(Zoom * Math.Exp(dy * 0.1), v);
        } else {
        const double d = 24; // a discrete detent buys a fixed 24 pt of travel
            var delta = dy * d;
            // With shift, the vertical wheel pans horizontally and dx is ignored.
            if (shift) Pan(new CGPoint(delta, 0));
            else Pan(new CGPoint(dx * d, delta));
        }
        if (Gesture is not CanvasGesture.Moving) MouseMoved(new CanvasMouse(v, 1, false, false, false, null)); // the pointer follows the scroll
    }

    /* A trackpad pinch, about v. */
    public void Magnify(CGPoint v, double magnification) {
        if (Board.FixedViewport) return;
        StopZoomGlide();
        // Example: a magnification of 0.1 zooms by 1.1 about v.
        ZoomTo(Zoom * (1 + magnification), v);
    }

    public bool IsZoomGliding => _zoomLinked;

    public void GlideZoom(double z, CGPoint? anchor = null, CGPoint? center = null) {
        if (Board.FixedViewport) return; // a view the board owns does not zoom at all
        var to = ClampZoom(z);
        var b = CanvasArea;
        // c is the world point for the view's top-left that puts center mid-view at the target
        // zoom. ZoomStep turns it back into a centre.
        CGPoint? c = center is { } w ? new CGPoint(w.X - b.MidX / to, w.Y - b.MidY / to) : null;
        // With reduced motion, or when frames can't tick, the target is applied at once.
        if (Motion.Reduced || !FrameLoop.CanTick) {
            if (center is { } e) SetViewport(e, to); else ZoomTo(to, anchor ?? new CGPoint(b.MidX, b.MidY));
            return;
        }
        // A call made during a glide only replaces the target, and the running step picks it up on
        // the next frame.
        _zoomTarget = (to, anchor ?? new CGPoint(b.MidX, b.MidY), c);
        if (_zoomLinked) return;
        // The clock is reset when the step is hooked, so the first dt is small and not the time
        // since the last glide.
        _lastZoomStep = FrameClock.Now; _zoomLinked = true;
        FrameLoop.Add(ZoomStep);
    }

    void ZoomStep(double now) {
        if (_zoomTarget is not (var to, var anchor, var centered)) { StopZoomGlide(); return; }
        // dt is capped at 50 ms so a stalled frame can't jump the glide. f = 1 − e^(−dt/0.07) is
        // about 0.21 for a 1/60 s frame.
        var dt = Math.Min(0.05, now - _lastZoomStep);
        _lastZoomStep = now;
        var f = 1 - Math.Exp(-dt / 0.07);
        // The zoom eases in log space, so zooming in and out by the same factor takes the same
        // time.
        var z = Math.Exp(Math.Log(Zoom) + (Math.Log(to) - Math.Log(Zoom)) * f);
        if (centered is { } center) {
            var b = CanvasArea;
            var c = ToWorld(new(b.MidX, b.MidY));
            // t converts the stored top-left back into the target's world centre at zoom to, which
            // is the point SetViewport is given.
            var t = new CGPoint(center.X + b.MidX / to, center.Y + b.MidY / to);
            /* ease toward the target and snap to it once close */
            var lerp = new CGPoint(c.X + (t.X - c.X) * f, c.Y + (t.Y - c.Y) * f);
            // Convergence needs the zoom within about 0.2% and the centre within half a screen
            // point. The exact target is then set and the glide stops.
            var converged = Math.Abs(Math.Log(z / to)) < 0.002 && c.DistanceTo(t) * Zoom < .5;
            SetViewport(converged ? t : lerp, converged ? to : z);
            if (converged) StopZoomGlide();
        } else {
            var converged = Math.Abs(Math.Log(z / to)) < 0.002;
            // Without a centre the zoom steps about the anchor, and a null anchor falls back to
            // the origin.
            ZoomTo(converged ? to : z, anchor ?? CGPoint.Zero);
            if (converged) StopZoomGlide();
        }
    }

    public void StopZoomGlide() {
        if (_zoomLinked) FrameLoop.Remove(ZoomStep);
        // Clearing the target also makes any later ZoomStep stop itself.
        _zoomLinked = false; _zoomTarget = null;
    }

    /// <summary>Fits the given items (all items when none are given) into the visible area,
    /// at most 100%, centered on their extent. Empty content glides back to the origin.</summary>
    public void ZoomToFit(IReadOnlySet<Guid>? ids = null) {
        /* a bare fit means the picture's full extent; a selection's still zooms to just that */
        if (ids is null && Board.ZoomHome()) return;
        var picked = ids is null ? Editor.Items.ToList() : Editor.Items.Where(i => ids.Contains(i.Id)).ToList();
        // When nothing is picked, the view glides back to 100% centred on the origin.
        if (picked.Count == 0) { GlideZoom(1, center: CGPoint.Zero); return; }
        var content = picked.Select(i => i.Bounds).Aggregate(CGRect.Null, (u, b) => u.Union(b));
        // The fit area leaves a margin of 60 on each side and 70 at the top and bottom.
        var area = CanvasArea.InsetBy(60, 70);
        // Max(…, 1) avoids dividing by a zero extent, and the fit never exceeds 1. Example: an
        // area of 1000x600 and content of 2000x500 give min(0.5, 1.2) = 0.5.
        var fit = Math.Min(1, Math.Min(area.Width / Math.Max(content.Width, 1), area.Height / Math.Max(content.Height, 1)));
        GlideZoom(fit, center: content.Center);
    }

    public static readonly Color4 GuideColor = new(1, 0.22f, 0.42f, 1);

    /// <summary>
    /// These one-line members forward menu commands to the arrange, board and zoom helpers.
    /// </summary>
    CGRect VisibleRect(ScratchItem i) => i.BoundsAt(MarkScale);
    void FitAll() => ZoomToFit(null);
    void ActualSize() => Board.ZoomToActualSize(LastPointer);
    void CopyScreenshot() => Board.CopyPicture(true, false);
    void BringToFront() => Reorder(ScratchArrange.Order.Front);
    void BringForward() => Reorder(ScratchArrange.Order.Forward);
    void SendBackward() => Reorder(ScratchArrange.Order.Backward);
    void SendToBack() => Reorder(ScratchArrange.Order.Back);
    void AlignLeft() => Align(ScratchArrange.Alignment.Left);
    void AlignCenterX() => Align(ScratchArrange.Alignment.CenterX);
    void AlignRight() => Align(ScratchArrange.Alignment.Right);
    void AlignTop() => Align(ScratchArrange.Alignment.Top);
    void AlignCenterY() => Align(ScratchArrange.Alignment.CenterY);
    void AlignBottom() => Align(ScratchArrange.Alignment.Bottom);
    void DistributeHorizontally() => Distribute(true);
    void DistributeVertically() => Distribute(false);
    void FlipHorizontally() => Flip(true);
    void FlipVertically() => Flip(false);
    /// <summary>
    /// Passing null toggles the lock on the current selection.
    /// </summary>
    void ToggleLockSelection() => ToggleLock(null);
    void CopyPicture() => Board.CopyPicture(true, false);
    /// <summary>
    /// An item counts here only when it is unlocked and inside the lasso.
    /// </summary>
    bool VisibleItem(ScratchItem i) => !i.Locked && i.Inside(Lasso);
}
