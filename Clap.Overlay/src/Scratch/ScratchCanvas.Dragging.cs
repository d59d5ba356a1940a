using System.Collections.Immutable;
using Clap.Core;

namespace Clap.Overlay.Scratch;

/// <summary>The pointer layer: dragging and releasing the mouse, the marquee, the lasso, the move tracking.</summary>
public sealed partial class ScratchCanvas
{
	/// <summary>The pointer moved with the button down.</summary>
	public void MouseDragged(CanvasMouse m)
	{
		var view = m.View;
		LastPointer = view;
		var point = ToWorld(view);

		// The crop wins every drag until its mouse-up.
		if (Crop?.Drag is not null) { CropMouseDragged(view, m.Shift); return; }

		if (Board.MouseDragged(m, point)) return;

		switch (Gesture)
		{
			case CanvasGesture.None:
				break;

			case CanvasGesture.Panning pan:
				// The view delta is divided by Zoom to get world units. For example, a 100-pixel
				// drag at zoom 2 shifts the origin by 50 the opposite way.
				SetViewport(new(pan.Origin.X - (view.X - pan.View.X) / Zoom, pan.Origin.Y - (view.Y - pan.View.Y) / Zoom), Zoom, true);
				break;

			case CanvasGesture.Pending p:
				// There is a 3-pixel dead zone in view space before a press becomes a move, lasso
				// or marquee, so a click with a slight wobble stays a click.
				if (p.View.DistanceTo(view) <= 3) break;
				if (p.Hit is Guid hit && Editor.Item(hit) is { Locked: false } hitItem)
				{
					if (!Editor.Selection.Contains(hit))
						Editor.Selection = ScratchArrange.WithGroups(new HashSet<Guid> { hit }, Editor.Items);

					Editor.Begin();
					var carried = p.Alone ? [] : ScratchContainers.Carried(Editor.Selection, Editor.Items);
					if (p.Duplicate)
					{
						var selection = Editor.Selection.ToHashSet();
						var copies = Editor.Duplicating(new HashSet<Guid>(selection.Union(carried)), CGPoint.Zero);
						// The selection moves to the copies and the originals stay put. Carried
						// items whose copies are missing from the map are dropped.
						Editor.Selection = new HashSet<Guid>(selection.Where(copies.ContainsKey).Select(i => copies[i]));
						var carry = new HashSet<Guid>();
						foreach (var id in carried.Where(copies.ContainsKey).Select(i => copies[i]))
							carry.Add(id);
						carried = carry;
					}
					var moving = Editor.Selected; moving.AddRange(Editor.Items.Where(i => carried.Contains(i.Id)));
					Gesture = new CanvasGesture.Moving(p.World, moving, p.Alone);
					Hovered = null;
					Board.SetCursor(ScratchCursors.ClosedHand);
					// Gesture is now Moving, so this second pass applies the full delta at once.
					// Without it, the items would lag one event behind the pointer.
					MouseDragged(m);          // carry the items out to the pointer they're already behind
				}
				else if (p.IsLasso)           // the path is the selection
				{
					Lasso = [p.World, point];
					var additive = p.Additive
						? new HashSet<Guid>(Editor.Selection) : [];
					Gesture = new CanvasGesture.Lasso(additive);
				}
				else
				{
					var world = p.World;
					var additive = p.Additive
						? new HashSet<Guid>(Editor.Selection) : [];
					Gesture = new CanvasGesture.Marquee(world, additive);
					// Same for the marquee: it is drawn on this event, not the next one.
					MouseDragged(m);          // and close right away, so it never waits a wiggle to be seen
				}
				break;

			case CanvasGesture.Drawing d:
				// Pressure the tablet reports, or the default where there's a mouse.
				var pressure = m.Pressure;
				// The distance is scaled to screen pixels, so points closer than 0.75 pixels are
				// skipped at any zoom.
				if (d.Points.Count > 0 && d.Points[^1].Cg.DistanceTo(point) * Zoom >= 0.75)
				{
					// Corrected ink: once the pointer leaves the hold, the recognized shape is dropped and the ink
					// restarts from where it began.
					if (Recognized is not null && d.Points.Count > 0 && _lastHoldPoint.DistanceTo(view) > 8)
					{
						Recognized = null;
						var first = d.Points[0];
						var pts = d.Points.ToList();
						Editor.Update(items => { items.RemoveAll(i => i.Id == d.Id); items.Add(StrokeItem(d.Id, [first], first)); });
					}
					d.Points.Add(new(point, pressure ?? 0.5));
					if (Recognized is null)
					{
						var points = d.Points.ToImmutableArray();
						Editor.Update(d.Id, i => i with { Points = points });
					}
					RestartHold(view);      // holding the end is how a line asks to be judged
				}
				break;

			case CanvasGesture.Creating c:
				_pressReach = Math.Max(_pressReach, c.View.DistanceTo(view));
				if (c.Tool is ScratchTool.Text or ScratchTool.Sticky)
				{
					// Text boxes and notes are not created until the pointer passes 4 pixels, so a
					// click makes no item.
					if (c.View.DistanceTo(view) <= 4) break;

					var r = ScratchGeometry.FromCorners(c.Start, point);
					if (Editor.Item(c.Id) is not { } existing)
					{
						// Begin opens an edit, so the first frame's item is part of one undoable action.
						Editor.Begin();
						Editor.Update(items => items.Add(new(
							c.Tool is ScratchTool.Text ? ScratchKind.Text : ScratchKind.Sticky,
							box: r,
							style: Board.Style(c.Tool),
							id: c.Id)
							{ FixedWidth = c.Tool == ScratchTool.Text }));
					}
					else
					{
						Editor.Update(items =>
						{ var i = items.IndexOf(existing);
							items[i] = existing with { Box = r }; });
					}
				}
				else
				{
					DragShape(c.Id, c.Tool, c.Start, point, m);
				}
				break;

			case CanvasGesture.Moving mov:
				var delta = new CGPoint(point.X - mov.Start.X, point.Y - mov.Start.Y);
				if (m.Shift)
					delta = Math.Abs(delta.X) >= Math.Abs(delta.Y) ? new(delta.X, 0) : new(0, delta.Y);

				// Snapping adjusts the delta rather than writing the items, so the move, the chrome and the
				// outline all follow it.
				Guides = [];
				if (!m.NoSnapping)
				{
					// The union is seeded with CGRect.Null so the first item's rectangle is taken
					// as is.
					var origin = mov.Originals.Select(o => o.Bounds)
						.Aggregate(CGRect.Null, (r, b) => r == CGRect.Null ? b : r.Union(b));
					var moved = origin.OffsetBy(delta.X, delta.Y);
					var (offset, guides, snappedX, snappedY) = ScratchSnapping.Snap(moved,
						SnapTargets(mov.Originals.Select(i => i.Id).ToHashSet()), SnapReach);
					// Under Shift, only the axis still moving takes the snap offset, which keeps
					// the move on its line.
					delta = m.Shift ? delta.Y == 0 ? new CGPoint(delta.X + offset.X, delta.Y) : new CGPoint(delta.X, delta.Y + offset.Y)
						: new CGPoint(delta.X + offset.X, delta.Y + offset.Y);
					Guides = guides;
					TickIfSnapped(ScratchSnapping.Key(new(moved.MinX + offset.X, moved.MinY + offset.Y), snappedX, snappedY));
				}

				var byId = mov.Originals.ToDictionary(o => o.Id);
				// Every frame rebuilds from the original bounds plus the total delta, so rounding
				// and snapping never accumulate.
				Editor.Update(byId.Keys.ToHashSet(), i => byId.TryGetValue(i.Id, out var o) ? o.Moved(delta) : i);

				// The container the items would drop into, recomputed every frame.
				var Selected = Editor.Selected; var grabbed = Selected.Aggregate(CGRect.Null, (r, i) => r.Union(i.Bounds));
				DropTarget = ScratchContainers.Target(Selected, Candidates(grabbed), byId.Keys.ToHashSet())?.Id;
				break;

			case CanvasGesture.Resizing rz:
				// _handleGrab keeps the offset between the pointer and the handle, so the handle
				// does not jump under the cursor.
				Resize(rz.Handle, rz.Originals, rz.Box, point + _handleGrab, m);
				break;

			case CanvasGesture.Rotating rot:
				var a = Math.Atan2(point.Y - rot.Center.Y, point.X - rot.Center.X) - rot.Start;
				if (m.Shift)
				{
					var start = Editor.Selection.Count == 1 ? rot.Originals[0].Rotation : 0;
					const double step = Math.PI / 12;
					// The angle snaps in 15-degree steps. A single item snaps its absolute angle;
					// a group snaps the turn only. For example, start 0.1 with a raw turn of 0.3
					// gives round(0.4 / 0.2618) = 2, so the turn becomes 0.5236 - 0.1 = 0.4236.
					a = CGMath.Rounded((start + a) / step) * step - start;
				}

				var rotated = rot.Originals.ToDictionary(i => i.Id);
				Editor.Update(rotated.Keys.ToHashSet(), i =>
							rotated.TryGetValue(i.Id, out var o)
							? o with { Rotation = o.Rotation + a }
							: i);
				Board.SetCursor(ScratchCursors.Rotating(a));
				break;

			case CanvasGesture.LineHandle lh:
				point += _handleGrab;
				DragLineHandle(lh.Id, lh.Handle, lh.Original, ref point, m);
				break;

			case CanvasGesture.Marquee sel:
				var rect = ScratchGeometry.FromCorners(sel.Start, point);
				Marquee = rect;
				var hits = Candidates(rect).Where(i => i.Touches(rect)).Select(i => i.Id).ToHashSet();
				Editor.Selection = new HashSet<Guid>(sel.Base.Union(ScratchArrange.WithGroups(hits, Editor.Items)));
				RefreshOverlay();
				break;

			case CanvasGesture.Lasso lasso:
				// A lasso point is added only after 2 screen pixels of travel, which keeps the
				// path short on slow drags.
				if (Lasso.Count > 0 && Lasso[^1].DistanceTo(point) * Zoom > 2) Lasso.Add(point);
				var inLasso = Candidates(ScratchGeometry.Enclosing([.. Lasso]))
					.Where(VisibleItem).Select(i => i.Id).ToHashSet();
				Editor.Selection = new HashSet<Guid>(lasso.Base.Union(ScratchArrange.WithGroups(inLasso, Editor.Items)));
				RefreshOverlay();
				break;

			case CanvasGesture.Erasing e:
				// The erase covers the segment from the previous pointer position, so fast strokes
				// leave no gaps. On the first event, the segment is a single point.
				var fromPath = EraserPath.Count > 0 ? EraserPath[^1] : point;
				EraserPath.Add(point);
				Erase([fromPath, point]);
				break;

			case CanvasGesture.Laser:
				Laser.Add((point, FrameClock.Now));
				Invalidate();
				break;

			// The rectangle stays anchored where the drag began and follows the pointer with its other corner.
			case CanvasGesture.CopyArea:
				if (CopyArea is { } dragged) CopyArea = (dragged.Item1, ScratchGeometry.FromCorners(dragged.Item1, point));
				RefreshOverlay();
				break;
		}
	}

	/// <summary>The button came up: settle the gesture into one undoable action, or close it out.</summary>
	public void MouseUp(CanvasMouse m)
	{
		var view = m.View;
		var point = ToWorld(view);

		// The crop settles its own drag.
		if (Crop?.Drag is not null) { CropMouseUp(); return; }

		// When the board handles the release itself, the gesture is still reset, so the next drag
		// does not resume an old one.
		if (Board.MouseUp(m, point)) { Gesture = new CanvasGesture.None(); UpdateCursor(view); return; }

		// Gesture and DropTarget are read before the gesture is cleared. From here on, any
		// reentrant pointer call sees None, and the drop target is not lost.
		var ended = Gesture;
		var target = DropTarget;
		Gesture = new CanvasGesture.None();
		try
		{
			switch (ended)
			{
				case CanvasGesture.None:
					break;

				case CanvasGesture.Panning:
					Board.SetCursor(ScratchCursors.OpenHand);
					break;

				case CanvasGesture.Pending p:
					if (p.Hit is Guid plain && p.Additive && p.WasSelected)
						Editor.Selection = new HashSet<Guid>(Editor.Selection.Except(ScratchArrange.WithGroups(new HashSet<Guid> { plain }, Editor.Items)));
					break;

				case CanvasGesture.Drawing d:
					HoldTimer?.Invalidate();
					HoldTimer = null;
					var shape = Recognized;
					// Settle the ink to the recognized shape.
					if (shape is not null)
					{
						Recognized = null;
						var pts = d.Points.ToList();
						Editor.Update(items => { items.RemoveAll(i => i.Id == d.Id); items.Add(RecognizedItem(shape, d.Id, pts)); });
						Board.Analytics(Board.EventNoun + " shape recognized");
					}
					Editor.End();
					Board.Changed();
					break;

				case CanvasGesture.Creating c:
					// Once the pointer has gone past 4 pixels, it counts as a drag even if it
					// comes back to the start.
					FinishCreating(c.Tool, c.Start, c.Id, point, _pressReach > 4 || c.View.DistanceTo(view) > 4);
					break;

				case CanvasGesture.Moving mov:
					if (target is { } destination)
					{
						var ids = mov.Originals.Select(i => i.Id).ToHashSet();
						Editor.Update(items =>
						{
							// Dropped into a container, the items come up to just above it; the
							// update then normalises the pile.
							var raised = ScratchContainers.Raise(ids, destination, items).ToList();
							items.Clear();
							items.AddRange(raised);
						});
					}
					Editor.End();
					Board.Changed();
					Board.Chrome.SelectionChanged();
					break;

				case CanvasGesture.LineHandle lh:
					// A line dragged shorter than a few pixels is cancelled.
					if (Editor.Item(lh.Id) is { } moved && moved.LineStart.DistanceTo(moved.LineEnd) * Zoom < 4) Editor.Cancel();
					else Editor.End();
					Board.Changed();
					Board.Chrome.SelectionChanged();
					break;

				case CanvasGesture.Resizing or CanvasGesture.Rotating:
					Editor.End();
					Board.Changed();
					Board.Chrome.SelectionChanged();
					break;

				case CanvasGesture.Erasing:
					if (Erasing.Count > 0)
					{
						// The marked ids are copied before Erasing is cleared, because the update
						// closure reads the copy.
						var gone = Erasing.ToHashSet();
						Erasing.Clear();
						Editor.Update(items => items.RemoveAll(i => gone.Contains(i.Id)));
					}
					EraserPath.Clear();
					Editor.End();
					Sync(false);
					Board.Changed();
					break;

				case CanvasGesture.CopyArea:
					// A copy area 4 pixels or smaller on screen on either side is dropped without
					// copying.
					if (CopyArea?.Item2 is { } area && area.Width * Zoom > 4 && area.Height * Zoom > 4)
						Board.CopyPicture(area);
					CopyArea = null;
					CopyAreaMode = false;
					break;
			}
		}
		finally
		{
			Guides = [];
			BindTarget = null;
			Marquee = null;
			Lasso = [];
			RefreshOverlay();
			UpdateCursor(view);
		}
	}
}
