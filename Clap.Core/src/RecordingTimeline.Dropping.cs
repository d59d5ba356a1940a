/*
 * Finishes pointer gestures on the recording timeline and works out where dragged clips, zooms and
 * marks land. MouseUp applies command-click toggles, reports marks that were pressed but not
 * moved, and commits a clip reorder. It then calls EndDrag, which turns a moved or resized mark
 * drag into _dropWishes before clearing all drag state. The snapping helpers measure reach in
 * screen points and record the winning output time in SnapGuide, which SnapGuideLine draws. Zoom,
 * slow-mo and trim edits work in source time, converting through OutputTime and SourceTime, and
 * are clamped to the room their neighbours leave.
 */
namespace Clap.Core;

public sealed partial class RecordingTimeline {
	public CGRect? SnapGuideLine {
		get {
			if (SnapGuide is not { } time) { return null; }
			var scale = BackingScale > 0 ? BackingScale : 2;
			// Aligns the line to device pixels: subtract half a point, round in pixels, divide
			// back. At scale 2 and X = 100.3, (99.8 × 2) = 199.6 rounds to 200, giving 100. A
			// non-positive BackingScale falls back to 2.
			double x = Math.Round((_scale.X(time) - 0.5) * scale, MidpointRounding.AwayFromZero) / scale;
			// The line starts at the marks row when that row has height, otherwise at the zoom
			// row, and runs down to the bottom of the film row.
			double top = MarksRow.Height > 0 ? MarksRow.MinY : ZoomRow.MinY;
			return new CGRect(x, top, 1, FilmRow.MaxY - top);
		}
	}

	public void MouseUp(CGPoint p, EditorModifiers modifiers = EditorModifiers.None) {
		// A cancelled press swallows its matching release and resets the flag for the next press.
		if (_cancelledPress) { _cancelledPress = false; return; }
		// With the command modifier, a hit on an edge toggles the same clip or zoom as a hit on
		// its body.
		if (_drag is Drag.Command command) {
			switch (command.Hit) {
				case Hit.Clip clip: _model.ToggleClip(clip.Id); break;
				case Hit.ClipEdge edge: _model.ToggleClip(edge.Id); break;
				case Hit.Zoom zoom: _model.ToggleZoom(zoom.Id); break;
				case Hit.ZoomEdge edge: _model.ToggleZoom(edge.Id); break;
			}
		}
		if (_drag is Drag.MoveMark moving && !moving.Moved)
			OnMarkPicked?.Invoke(moving.Spans.Keys.ToHashSet());
		if (_drag is Drag.ResizeMark resizing && !resizing.Moved)
			OnMarkPicked?.Invoke(resizing.Spans.Keys.ToHashSet());
		// Bar positions are captured before EndDrag clears the lanes, so GlideMarkBars can animate
		// from where the bars were.
		Dictionary<(Guid, int), CGPoint>? fromPlaces = IsDraggingMarks ? MarkBarPlaces() : null;
		// A reorder is committed only when the drop index differs from the clip's current position
		// in the edit.
		if (_drag is Drag.MoveClip move && MovingClip is (_, _, _, var index)) {
			MovingClip = null;
			int from = -1;
			for (int i = 0; i < _model.Edit.Clips.Count; i++) if (_model.Edit.Clips[i].Id == move.Id) { from = i; break; }
			if (index != from) _model.Change((ref edit) => edit.MoveClip(move.Id, index), false);
		}
		EndDrag();
		_model.EndGesture();
		if (fromPlaces is not null) GlideMarkBars(fromPlaces);
		NeedsDisplay = true;
		// Hover and cursor are recomputed at the release point now that no drag is in progress.
		Hovered = HitTest(p);
		UpdateCursor(p);
	}

	void EndDrag(bool cancelled = false) {
		// These flags are read before _drag and the lanes are reset, because the follow-up calls
		// at the end depend on them.
		bool resizingMarks = HoldsScale;
		bool draggingSlowMo = IsDraggingSlowMo;
		bool markBar = _heldLanes is not null;
		bool resizingMarksRow = _drag is Drag.ResizeMarksRow;
		bool scrollingMarks = _drag is Drag.ScrollMarks;
		Guid? pressed = null;
		// A cancelled drag builds no wishes, so any earlier _dropWishes stay as they were.
		if (!cancelled) switch (_drag) {
			case Drag.MoveMark moved when moved.Moved:
				// Each landing mark wants its lane, leaning by _marksLeanUp. The order list puts
				// the pressed mark first, then the rest sorted by id string, so the order does not
				// depend on dictionary enumeration.
				_dropWishes = (MarksLanding.ToDictionary(kv => kv.Key, kv => (VideoMarkLanes.Wish)new VideoMarkLanes.Wish.Wants(kv.Value, _marksLeanUp)),
					[moved.Pressed, .. MarksLanding.Keys.Where(id => id != moved.Pressed).OrderBy(id => id.ToString())]);
				pressed = moved.Pressed;
				break;
			case Drag.ResizeMark resized when resized.Moved:
				// Resized marks are pinned to the lanes they held; marks without a held lane get
				// no wish, and the order list is empty.
				if (_heldLanes is not { } held) break;
				var wishes = new Dictionary<Guid, VideoMarkLanes.Wish>();
				foreach (var id in resized.Spans.Keys)
					if (held.TryGetValue(id, out int lane)) wishes[id] = new VideoMarkLanes.Wish.Pinned(lane);
				_dropWishes = (wishes, []);
				break;
		}
		MovingClip = null;
		_drag = null;
		SnapGuide = null;
		_heldLanes = null;
		MarksFloating = false;
		MarksLift = 0;
		MarksLanding = new Dictionary<Guid, int>();
		_stillLanes = new();
		_markSnapTargets = [];
		_lastDrag = null;
		_autoScroll = null;
		if (resizingMarks) RefitSmoothly();
		if (draggingSlowMo) OnSlowMoDragEnd?.Invoke();
		if (resizingMarksRow) EndResizingMarks();
		if (scrollingMarks) ShowMarksKnob(false);
		if (markBar) {
			OnHeightWanted?.Invoke();
			ClampMarksScroll();
			RevealPickedMarks();
			// After the lanes settle, the view glides to the pressed mark unless a reveal is
			// already under way.
			if (pressed is { } pressedId && !IsRevealing && RevealTarget(pressedId) is (var on, _)) Glide(on, _scale.Offset);
		}
	}

	void SelectTouched(Marquee m, IReadOnlySet<Guid> zooms, IReadOnlySet<Guid> clips, bool inZooms) {
		var edit = _model.Edit;
		// A zoom contributes one rect per piece it spans, while a clip contributes a single rect.
		var touchedZooms = m.Touched(edit.Zooms.Select(z => (z.Id, (IReadOnlyList<CGRect>)Pieces(z).Select(p => p.Item2).ToList())));
		var touchedClips = m.Touched(Enumerable.Range(0, Sequence.Placed.Count).Select(i => (Sequence.Placed[i].Clip.Id, (IReadOnlyList<CGRect>)new[] { RectOfClip(i) })));
		// Zooms win when the marquee is in the zoom row or touched no clips. The primary item is
		// the last touched one in edit order. If nothing was touched, the earlier selection is
		// restored, keeping its primary or falling back to its first id.
		if (touchedZooms.Count > 0 && (inZooms || touchedClips.Count == 0))
			_model.SelectZooms(touchedZooms.Union(zooms), _model.Edit.Zooms.LastOrNull(z => touchedZooms.Contains(z.Id))?.Id);
		else if (touchedClips.Count > 0)
			_model.SelectClips(touchedClips.Union(clips), _model.Edit.Clips.LastOrNull(c => touchedClips.Contains(c.Id))?.Id);
		else if (zooms.Count > 0) _model.SelectZooms(zooms, _model.Selection ?? zooms.First());
		else _model.SelectClips(clips, _model.ClipSelection ?? (clips.Count > 0 ? clips.First() : (Guid?)null));
		NeedsDisplay = true;
	}

	void Deselect() {
		_model.Selection = null;
		_model.ClipSelection = null;
		_model.SlowMoSelection = null;
	}

	void Scrub(double x) {
		Playhead = _scale.ClampedTime(x);
		OnScrub?.Invoke(Playhead);
	}

	int IndexOfClip(Guid id) {
		for (int i = 0; i < Sequence.Placed.Count; i++) if (Sequence.Placed[i].Clip.Id == id) return i;
		return -1;
	}

	// Where the source moment under a piece sits after the pointer's change in outputs.
	double Moved(double s, double dx, int i) {
		// An index past the placed clips leaves the moment unchanged. Otherwise dx is converted to
		// seconds and added in output time before mapping back; at 100 points per second, dx = 50
		// shifts the output by 0.5 s.
		if (i >= Sequence.Placed.Count) return s;
		var placed = Sequence.Placed[i];
		return placed.SourceTimeExtrapolating(placed.OutputTime(s) + dx / _scale.PointsPerSecond);
	}

	public int DropIndex(double x, Guid moving) {
		double t = _scale.Time(x);
		// Counts the other clips whose midpoint lies before the pointer. With midpoints at 2, 6
		// and 10 s and the pointer at 7 s, the index is 2.
		return Sequence.Placed.Count(p => p.Clip.Id != moving && (p.Start + p.End) / 2 < t);
	}

	// Where the guide sits for a drop at an index among the others — that clip's start, or the end of the row for the last slot.
	public double? DropX(int index, Guid moving) {
		int from = IndexOfClip(moving);
		// Nothing is shown for an unknown clip or a drop back into its own slot.
		if (from < 0 || index == from) return null;
		var others = Sequence.Placed.Where(p => p.Clip.Id != moving).ToList();
		return _scale.X(index < others.Count ? others[index].Start : others.Count > 0 ? others[^1].End : 0);
	}

	public double? Snapped(double t) => Snapped(t, [..ClickTimes, ..Sequence.Placed.Select(p => p.Start), Sequence.Duration, Playhead]);

	// Where the pointer lands, when it falls near enough to a guide line; the line itself is abandoned off its target.
	double? Snapped(double t, IReadOnlyList<double> targets) {
		(double Value, double Gap)? best = null;
		foreach (double time in targets) {
			// The gap is measured in points, so the 6-point reach stays the same at any zoom. Ties
			// keep the earlier target, and a miss clears SnapGuide.
			double gap = Math.Abs(_scale.X(time) - _scale.X(t));
			if (gap <= 6 && (best is null || gap < best.Value.Gap)) best = (time, gap);
		}
		SnapGuide = best?.Value;
		return best?.Value;
	}

	double SnappedSource(double s, int i) {
		var placed = Sequence.Placed[i];
		// Snaps in output time, then maps the result back to source time; with no snap the source
		// moment is returned unchanged.
		return Snapped(placed.OutputTime(s)) is double snapped ? placed.SourceTime(snapped) : s;
	}

	// The span a zoom may cover.
	(double Lo, double Hi) Room(Guid id, int i) {
		var placed = Sequence.Placed[i];
		var clip = placed.Clip;
		var others = _model.Edit.Zooms.Where(a => a.Id != id).ToList();
		if (_model.Edit.Zooms.FirstOrNull(z => z.Id == id) is not { } zoom) return (clip.Start, clip.End);
		// Bounded by the neighbouring zooms, touching within 1e-9. The clip's span is widened to
		// include the zoom's current extent, so a zoom already past the clip is not pulled back.
		double lo = Math.Max(others.LastOrNull(o => o.End <= zoom.Start + 1e-9) is { } a ? a.End : 0, Math.Min(clip.Start, zoom.Start));
		double hi = Math.Min(others.FirstOrNull(o => o.Start >= zoom.End - 1e-9) is { } b ? b.Start : _model.Duration, Math.Max(clip.End, zoom.End));
		return (lo, hi);
	}

	// Snaps by whichever end lies nearer to a guide.
	public void MoveZoom(Guid id, int i, double start, double length, bool snaps) {
		if (i >= Sequence.Placed.Count) return;
		var (lo, hi) = Room(id, i);
		if (snaps) {
			var placed = Sequence.Placed[i];
			double fromOutput = placed.OutputTime(start), toOutput = placed.OutputTime(start + length);
			// Each Snapped call overwrites SnapGuide, so the guide is set explicitly after the
			// winner is chosen. On a tie the start wins.
			if (Snapped(fromOutput) is { } s1 && (Snapped(toOutput) is not { } s2 || Math.Abs(s1 - fromOutput) <= Math.Abs(s2 - toOutput)))
				{ start = placed.SourceTime(s1); SnapGuide = s1; }
			else if (Snapped(toOutput) is { } s3) { start = placed.SourceTime(s3) - length; SnapGuide = s3; }
		}
		// Keeps the start within [lo, hi − length]. If the zoom is longer than its room, hi −
		// length wins and the zoom stays flush with hi.
		double next = Math.Min(Math.Max(start, lo), hi - length);
		// A clamp that moved the zoom's start says the snap lost the room, and the line with it.
		if (Math.Abs(next - start) > 1e-9) SnapGuide = null;
		start = next;
		_model.Change((ref edit) => edit.MoveZoom(id, start, start + length), true);
		NeedsDisplay = true;
	}

	public void ResizeZoom(Guid id, int i, bool left, double to, bool snaps) {
		if (i >= Sequence.Placed.Count || _model.Edit.Zooms.FirstOrNull(z => z.Id == id) is not { } zoom) return;
		var (lo, hi) = Room(id, i);
		double s = snaps ? SnappedSource(to, i) : to;
		// The moved edge keeps at least ZoomSegment.MinimumLength from the opposite edge, and lo
		// or hi is passed as the limit on that side.
		_model.Change((ref edit) => edit.ResizeZoom(id, left ? Math.Min(s, zoom.End - ZoomSegment.MinimumLength) : Math.Max(s, zoom.Start + ZoomSegment.MinimumLength), left ? lo : hi, left), true);
		NeedsDisplay = true;
	}

	public void TrimClip(Guid id, bool left, double to, bool snaps) {
		int index = IndexOfClip(id);
		if (index < 0) return;
		var placed = Sequence.Placed[index];
		double s = to;
		// Only the right edge snaps. The clip is stretched to the full duration so that clicks
		// past its current end have output times. The targets are the starts of this clip and the
		// ones before it, plus those clicks.
		if (snaps && !left) {
			var reaching = new EditSequence.PlacedClip(placed.Clip with { End = _model.Duration }, placed.Start, _model.Edit.SlowMos);
			if (Snapped(
				reaching.OutputTime(s),
				[..Sequence.Placed.Take(index + 1).Select(c => c.Start), .. _clicks.Where(c => c <= reaching.Clip.End).Select(c => reaching.OutputTime(c))]
			) is { } guided) s = ClipEdgeFor(placed, false, guided - placed.End);
		}
		_model.Change((ref edit) => edit.SetClipEdge(id, left, s, _model.Duration), true);
		NeedsDisplay = true;
		if (Sequence.Placed.FirstOrDefault(p => p.Clip.Id == id) is { } now)
			OnTrimEdge?.Invoke(left ? now.Start : Math.Max(now.Start, now.End - 1.0 / 60));
	}

	// The time the pointer sits over, measured on the clip as the ruler does; nothing where there's no second to give.
	double? TrimTarget(Guid id, bool left, double x) {
		int index = IndexOfClip(id);
		if (index < 0) return null;
		var placed = Sequence.Placed[index];
		double start = placed.Start, other = Sequence.Duration - placed.End;
		// m is the fraction of the content width at the pointer.
		double m = (x - _scale.Inset + _scale.Offset) / Math.Max(_scale.ContentWidth, 1);
		double dt;
		if (left) {
			if (start <= 1e-6) return null;
			// The ruler rescales as the clip changes, so this solves for the new length that puts
			// the pointer's fraction on the edge. With start 10 s, 10 s of other clips after the
			// clip and m = 0.25, the total is 40 s and the new length is 20 s.
			dt = start / Math.Max(m, 0.001) - start - other;
		} else {
			if (other <= 1e-6) return null;
			// Near the far right the length grows without bound, so it is capped at 1e9 before
			// use.
			dt = m >= 0.999 ? double.MaxValue : m * other / (1 - m) - start;
		}
		return ClipEdgeFor(placed, left, Math.Min(dt, 1e9) - placed.Length);
	}

	// Where a clip that long ends or begins; the change inverts over the clip's whole length range, so the answer is a bisection.
	double ClipEdgeFor(EditSequence.PlacedClip placed, bool left, double dt) {
		var spots = _model.Edit.SlowMos;
		double Length(double v) {
			var clip = placed.Clip;
			if (left) clip.Start = v; else clip.End = v;
			return new EditSequence.PlacedClip(clip, 0, spots).Length;
		}
		double target = placed.Length + dt;
		// The search runs from 0.2 s short of the opposite edge out to 0 or the full duration.
		// Targets outside that range return the matching bound, and 60 halvings narrow the
		// interval far below any visible difference.
		double w1 = left ? placed.Clip.End - 0.2 : placed.Clip.Start + 0.2;
		double w2 = left ? 0 : _model.Duration;
		if (target <= Length(w1)) return w1;
		if (target >= Length(w2)) return w2;
		for (int j = 0; j < 60; j++) {
			double mid = (w1 + w2) / 2;
			if (Length(mid) < target) w1 = mid; else w2 = mid;
		}
		return (w1 + w2) / 2;
	}

	EditSequence.PlacedClip Base(Guid id, int i) {
		var placed = Sequence.Placed[i];
		// Leaves out the slow-mo with this id, so lengths come out as if that moment were absent.
		return new EditSequence.PlacedClip(placed.Clip, placed.Start, _model.Edit.SlowMos.Where(s => s.Id != id).ToList());
	}

	/// <summary>
	/// Returns the playhead's source moment only when the playhead falls within clip i.
	/// </summary>
	double? PlayheadMoment(int i) => Sequence.Index(Playhead) == i ? Sequence.Placed[i].SourceTime(Playhead) : null;

	// Where the selected moment's own edge can rest — beside the next, or up against the clip's end.
	(double Lo, double Hi) SlowRoom(Guid id, int i) {
		var placed = Sequence.Placed[i];
		var clip = placed.Clip;
		var others = _model.Edit.SlowMos.Where(s => s.Id != id).ToList();
		if (_model.Edit.SlowMos.FirstOrNull(s => s.Id == id) is not { } spot) return (clip.Start, clip.End);
		double lo = Math.Max(others.LastOrNull(o => o.End <= spot.Start + 1e-9) is { } a ? a.End : 0, Math.Min(clip.Start, spot.Start));
		double hi = Math.Min(others.FirstOrNull(o => o.Start >= spot.End - 1e-9) is { } b ? b.Start : _model.Duration, Math.Max(clip.End, spot.End));
		return (lo, hi);
	}

	// The nearest click, clip end or playhead moment within reach of the edge, measured in points on the row.
	(double Value, double Gap)? SnappedSpotEdge(double s, EditSequence.PlacedClip placed, double pointsPerSecond, double? playheadMoment) {
		// Candidates are the clicks inside the clip's source range, the clip's own ends and the
		// playhead moment. The gap is measured in output seconds times pointsPerSecond, with the
		// same 6-point reach.
		var times = _clicks.Where(c => c >= placed.Clip.Start && c <= placed.Clip.End).Concat([placed.Clip.Start, placed.Clip.End]).ToList();
		if (playheadMoment is { } moment) times.Add(moment);
		(double Value, double Gap)? best = null;
		foreach (double time in times) {
			double gap = Math.Abs(placed.OutputTime(time) - placed.OutputTime(s)) * pointsPerSecond;
			if (gap <= 6 && (best is null || gap < best.Value.Gap)) best = (time, gap);
		}
		return best;
	}
}
