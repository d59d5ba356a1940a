using System;
using System.Collections.Generic;
using System.Linq;
using static Clap.Core.EditorModifiers;
namespace Clap.Core;
public sealed partial class RecordingTimeline
{
    /// <summary>What a point asks for &#x2014; the playhead, a mark or its edge, a webcam keyframe,
    /// the ruler, a slow-mo or one of its edges, a clip or a clip&#x2019;s edge in the record row,
    /// or a zoom or one of its edges. They are asked in that order; in the record row a clip&#x2019;s
    /// edges answer before the clip itself.</summary>
    public Hit HitTest(CGPoint p)
    {
        // The playhead answers within 4 points across the zoom row to the ruler, but yields to
        // clips while a drag is live and, inside the film or zoom rows, only counts where the
        // ruler also contains the point.
        if (Math.Abs(p.X - _scale.X(Playhead)) <= 4 && p.Y >= ZoomRow.MinY && p.Y <= RulerRow.MaxY && !(FilmRow.Contains(p) && _drag != null)
            && (RulerRow.Contains(p) || !(FilmRow.Contains(p) || ZoomRow.Contains(p)))) return new Hit.Playhead();
        // Marks are asked before the ruler and rows below, so a point over the mark strip never
        // reaches them.
        if (MarkHit(p) is { } markHit) return markHit;
        // Webcam keyframe marks sit just under the film row; a band of 7 points above and below
        // that line takes them.
        if (Math.Abs(p.Y - (FilmRow.MaxY + 1)) <= 7)
        {
            var times = WebcamKeyframeMarks.Select(m => m.At).ToList();
            // Nearest keyframe by screen distance; on a tie the earlier one stays, and it must
            // still lie within 7 points.
            if (times.Count > 0
                && times.Aggregate((a, b) => Math.Abs(_scale.X(b) - p.X) < Math.Abs(_scale.X(a) - p.X) ? b : a) is var nearest
                && Math.Abs(_scale.X(nearest) - p.X) <= 7)
                return new Hit.WebcamKeyframe(nearest);
        }
        // Anything from two points above the ruler upward that nothing above claimed is the ruler.
        if (p.Y >= RulerRow.MinY - 2) return new Hit.Ruler();
        if (p.Y >= SlowStripRow.MinY && p.Y <= SlowStripRow.MaxY)
        {
            (Hit Edge, double Distance)? edge = null;
            Hit? inside = null;
            // An edge within grab beats being inside a bar; among edges the smallest distance
            // wins, and among insides the last piece scanned wins.
            foreach (var s in _model.Edit.SlowMos) foreach (var piece in Pieces(s))
            {
                var r = piece.Rect;
                // A piece cut off by a clip boundary has no start or end of its own, so that side
                // offers no edge.
                if (BarEdgeDistance(p.X, r, left: true) is { } dl && piece.Piece.HasStart
                    && (edge == null || dl < edge.Value.Distance))
                    edge = (new Hit.SlowMoEdge(s.Id, piece.Piece.ClipIndex, true), dl);
                if (BarEdgeDistance(p.X, r, left: false) is { } dr && piece.Piece.HasEnd
                    && (edge == null || dr < edge.Value.Distance))
                    edge = (new Hit.SlowMoEdge(s.Id, piece.Piece.ClipIndex, false), dr);
                if (p.X > r.MinX && p.X < r.MaxX) inside = new Hit.SlowMo(s.Id, piece.Piece.ClipIndex);
            }
            // A point in the slow-mo strip over no bar falls through to the rows below rather than
            // stopping here.
            if ((edge?.Edge ?? inside) is { } hit) return hit;
        }
        if (p.Y >= FilmRow.MinY && p.Y <= FilmRow.MaxY)
        {
            (Hit Edge, double Distance)? built = null;
            for (var i = 0; i < Sequence.Placed.Count; i++)
            {
                var c = Sequence.Placed[i].Clip;
                var rect = RectOfClip(i);
                // Grab reach is 5 points, 7 for a selected clip, but never more than a third of
                // the clip, so a narrow clip keeps a body to press.
                var grab = Math.Min(5 + (_model.ClipSelectionSet.Contains(c.Id) ? 2 : 0),
                    rect.Width / 3);
                foreach (var (x, left) in new[] { (rect.MinX, true), (rect.MaxX, false) })
                {
                    var d = Math.Abs(p.X - x);
                    if (d > grab) continue;
                    // Half a point of penalty outside the clip means that where two clips abut,
                    // the clip the point is over wins the shared edge.
                    d += (left ? p.X < x : p.X > x) ? .5 : 0;
                    if (built == null || d < built.Value.Distance)
                        built = (new Hit.ClipEdge(c.Id, left), d);
                }
            }
            if (built is { } winner) return winner.Edge;
            for (var i = 0; i < Sequence.Placed.Count; i++)
            {
                // Widened a point each side so the gap between adjacent clips still counts as a
                // clip.
                if (!RectOfClip(i).InsetBy(-1, 0).Contains(p)) continue;
                var c = Sequence.Placed[i].Clip;
                return new Hit.Clip(c.Id);
            }
            return new Hit.Nothing();
        }
        if (p.Y >= ZoomRow.MinY && p.Y <= ZoomRow.MaxY)
        {
            (Hit Edge, double Distance)? built = null;
            Hit? inside = null;
            foreach (var z in _model.Edit.Zooms) foreach (var piece in Pieces(z))
            {
                var r = piece.Rect;
                if (BarEdgeDistance(p.X, r, left: true) is { } dl && piece.Piece.HasStart
                    && (built == null || dl < built.Value.Distance))
                    built = (new Hit.ZoomEdge(z.Id, piece.Piece.ClipIndex, true), dl);
                if (BarEdgeDistance(p.X, r, left: false) is { } dr && piece.Piece.HasEnd
                    && (built == null || dr < built.Value.Distance))
                    built = (new Hit.ZoomEdge(z.Id, piece.Piece.ClipIndex, false), dr);
                if (p.X > r.MinX && p.X < r.MaxX) inside = new Hit.Zoom(z.Id, piece.Piece.ClipIndex);
            }
            // Unlike the slow-mo strip, the zoom row always answers, with the empty row when no
            // bar is hit so a press can add a zoom.
            return built is { } zw ? zw.Edge : inside ?? new Hit.EmptyZoomRow();
        }
        return new Hit.Nothing();
    }

    /// <summary>What a point asks of the mark strip &#x2014; its knob, a bar or one of its edges,
    /// the strip&#x2019;s bottom edge or empty strip &#x2014; or <c>null</c> when the point is not
    /// over the strip at all.</summary>
    public Hit? MarkHit(CGPoint p)
    {
        var row = MarksRow;
        var well = MarksWell;
        // The strip answers up to 4 points below its bottom so its resize edge can be grabbed from
        // just outside.
        if (row.Height <= 0 || p.Y < row.MinY || p.Y > row.MaxY + 4 || p.X < well.MinX || p.X > well.MaxX)
            return null;
        if (p.Y <= row.MaxY)
        {
            // The knob takes a margin of 3 by 2 points around it and answers before any bar.
            if (MarksKnobShown && MarksKnobRect is { } k && k.InsetBy(-3, -2).Contains(p)) return new Hit.MarksKnob();
            // Lanes count upward from lane 0's top; the 1.5 nudge puts the boundary point into the
            // lane below it. With a pitch of 10 and lane 0 at 100, y 95 floors to lane 0.
            var lane = (int)Math.Floor((LaneTop(0) + 1.5 - p.Y) / MarkPitch);
            if (lane >= 0 && lane < MarkLaneCount)
            {
                var bars = MarkBars(lanes: (lane, lane + 1), visibleOnly: true);
                foreach (var (m, piece, r) in bars)
                {
                    if (p.X <= r.MinX || p.X >= r.MaxX) continue;
                    var (grab, beside) = MarkGrab(r.Width);
                    var dl = p.X - r.MinX;
                    var dr = r.MaxX - p.X;
                    // The start edge wins a press nearer it than the end; when both are within
                    // grab and equal, the start is taken.
                    if (piece.HasStart && dl <= grab && (!piece.HasEnd || dr >= dl))
                        return new Hit.MarkEdge(m.Id, true);
                    if (piece.HasEnd && dr <= grab) return new Hit.MarkEdge(m.Id, false);
                    return new Hit.Mark(m.Id);
                }
                (Hit Hit, double Distance)? beyond = null;
                // Outside every bar, an edge still answers within its beside reach, nearest one
                // winning.
                foreach (var (m, piece, r) in bars)
                {
                    var near = MarkGrab(r.Width).Beside;
                    if (piece.HasStart && r.MinX - p.X >= 0 && r.MinX - p.X <= near
                        && (beyond == null || r.MinX - p.X < beyond.Value.Distance))
                        beyond = (new Hit.MarkEdge(m.Id, true), r.MinX - p.X);
                    if (piece.HasEnd && p.X - r.MaxX >= 0 && p.X - r.MaxX <= near
                        && (beyond == null || p.X - r.MaxX < beyond.Value.Distance))
                        beyond = (new Hit.MarkEdge(m.Id, false), p.X - r.MaxX);
                }
                if (beyond is { } winner) return winner.Hit;
            }
        }
        // The bottom three points of the strip, plus the four below it, resize the strip.
        if (p.Y >= row.MaxY - 3) return new Hit.MarksRowEdge();
        return new Hit.EmptyMarksRow();
    }

    /// <summary>How far a press takes a mark bar&#x2019;s edge, by bar width: inside the bar up to
    /// <see cref="BarGrabInside"/> (a quarter of the bar at most), and beside it a little farther
    /// the less the inside grab reaches. <see cref="MarkHit"/> reads both.</summary>
    public static (double Inside, double Beside) MarkGrab(double width)
    {
        // Inside grab is a quarter of the width capped by BarGrabInside; what it loses is half
        // added to the outside reach. If BarGrabInside were 6, a 12-point bar gets 3 inside and 4
        // + 1.5 = 5.5 beside.
        var inside = Math.Min(BarGrabInside, Math.Max(0, width / 4));
        return (inside, 4 + (BarGrabInside - inside) / 2);
    }

    /// <summary>The distance from x to a bar&#x2019;s left or right edge, a point outside the bar
    /// counting half a point farther, or <c>null</c> when x is past that edge&#x2019;s grab &#x2014;
    /// 4 outside, <see cref="BarGrabInside"/> (capped to a third of the bar) inside.</summary>
    public static double? BarEdgeDistance(double x, CGRect r, bool left)
    {
        var edge = left ? r.MinX : r.MaxX;
        var d = left ? x - edge : edge - x;
        // Negative d is outside the bar; positive d is inside, capped at a third of the width so
        // both edges of a narrow bar keep apart.
        if (d < -4 || d > Math.Min(BarGrabInside, r.Width / 3)) return null;
        // Outside distances carry half a point more, so an equally near edge from inside wins.
        return Math.Abs(d) + (d < 0 ? .5 : 0);
    }

    /// <summary>The cursor a point asks for &#x2014; a left-right resize over an edge (clip, zoom,
    /// slow-mo or mark), an up-down resize over the mark strip&#x2019;s edge, an open hand over a
    /// mark or, with more than one clip, over a clip, else an arrow.</summary>
    public TimelineCursor CursorAt(CGPoint p) =>
        HitTest(p) switch
        {
            Hit.ClipEdge or Hit.ZoomEdge or Hit.SlowMoEdge or Hit.MarkEdge => TimelineCursor.ResizeLeftRight,
            Hit.MarksRowEdge => TimelineCursor.ResizeUpDown,
            Hit.Mark => TimelineCursor.OpenHand,
            Hit.Clip => Sequence.Placed.Count > 1 ? TimelineCursor.OpenHand : TimelineCursor.Arrow,
            _ => TimelineCursor.Arrow,
        };

    private void UpdateCursor(CGPoint p)
    {
        // While a drag runs its own cursor holds whatever the point is over; other drags keep the
        // last cursor.
        switch (_drag)
        {
            case Drag.ResizeMarksRow:
                Cursor = TimelineCursor.ResizeUpDown;
                break;
            case Drag.MoveClip or Drag.MoveMark:
                Cursor = TimelineCursor.ClosedHand;
                break;
            case Drag.ClipEdge or Drag.ResizeZoom or Drag.ResizeSlowMo or Drag.ResizeMark:
                Cursor = TimelineCursor.ResizeLeftRight;
                break;
            case null:
                Cursor = CursorAt(p);
                break;
        }
    }

    public void MouseDown(CGPoint p, EditorModifiers modifiers = None)
    {
        // A new press lifts the swallow left by a cancelled mark drag.
        _cancelledPress = false;
        // Any gesture and drag still open end before this press starts its own.
        _model.EndGesture();
        EndDrag();
        StopReveal();
        if (modifiers.HasFlag(Ctrl))
        {
            // With Ctrl the press only records what it hit; the drag decides what to do.
            _drag = new Drag.Command(p, HitTest(p));
            return;
        }
        switch (HitTest(p))
        {
            case Hit.Playhead or Hit.Ruler:
                _model.Selection = null;
                _drag = new Drag.Scrub();
                Scrub(p.X);
                break;
            case Hit.WebcamKeyframe(var markTime):
                // A press on a keyframe puts the playhead on it; the drag goes on scrubbing.
                _model.Selection = null;
                _drag = new Drag.Scrub();
                Playhead = markTime;
                OnScrub?.Invoke(markTime);
                break;
            case Hit.ClipEdge hit:
                var placed = Sequence.Placed.FirstOrDefault(c => c.Clip.Id == hit.Id);
                if (placed == null) return;
                _model.ClipSelection = hit.Id;
                // The drag carries the clip's original edge time and scale so motion is measured
                // from the press.
                _drag = new Drag.ClipEdge(hit.Id, hit.Left, hit.Left ? placed.Clip.Start : placed.Clip.End,
                    p.X, _scale.PointsPerSecond, placed);
                break;
            case Hit.Clip(var id):
                // A press selects the clip and scrubs to it; what follows is the drag&#x2019;s.
                _model.ClipSelection = id;
                _drag = new Drag.PressClip(id, p.X);
                Scrub(p.X);
                break;
            case Hit.ZoomEdge hit:
                var e = _model.Edit.Zooms.FirstOrNull(z => z.Id == hit.Id);
                if (e == null) return;
                _model.Selection = hit.Id;
                _drag = new Drag.ResizeZoom(hit.Id, hit.ClipIndex, hit.Left, hit.Left ? e.Value.Start : e.Value.End, p.X);
                break;
            case Hit.Zoom(var id, var clip):
                var zoom = _model.Edit.Zooms.FirstOrNull(z => z.Id == id);
                if (zoom == null) return;
                _model.Selection = id;
                Scrub(p.X);
                _drag = new Drag.MoveZoom(id, clip, zoom.Value.Start, zoom.Value.Length, p.X);
                break;
            case Hit.EmptyZoomRow:
                AddGhost = null;
                // When no zoom could be added at that time, the press only clears the selection.
                if (!_model.AddZoom(_scale.ClampedTime(p.X), true)) Deselect();
                break;
            // The clip index must still name a placed clip, since its timing maps the edge to
            // output time.
            case Hit.SlowMoEdge hit when _model.Edit.SlowMos.FirstOrNull(s => s.Id == hit.Id) is { } son && hit.ClipIndex < Sequence.Placed.Count:
                _model.SlowMoSelection = hit.Id;
                var from = hit.Left ? son.Start : son.End;
                _drag = new Drag.ResizeSlowMo(hit.Id, hit.ClipIndex, hit.Left, from, Sequence.Placed[hit.ClipIndex].OutputTime(from), p.X,
                    _scale.PointsPerSecond, Base(hit.Id, hit.ClipIndex), PlayheadMoment(hit.ClipIndex));
                break;
            case Hit.SlowMo(var id, var clip) when _model.Edit.SlowMos.FirstOrNull(s => s.Id == id) is { } son && clip < Sequence.Placed.Count:
                _model.SlowMoSelection = id;
                Scrub(p.X);
                _drag = new Drag.MoveSlowMo(id, clip, son.Start, son.Length, p.X, _scale.PointsPerSecond, Base(id, clip), PlayheadMoment(clip));
                break;
            // A slow-mo whose record is gone or whose clip index is out of range leaves the press
            // with no effect, cursor unchanged.
            case Hit.SlowMoEdge or Hit.SlowMo:
                return;
            case Hit.MarkEdge hit:
                _model.Selection = null;
                var spans = MarksActedOn(hit.Id);
                HoldLanes();
                BeginMarkSnapping(spans);
                _drag = new Drag.ResizeMark(SpansOf(spans), hit.Left, SourceTimeAt(p.X), hit.Id, p, false);
                OnMarksPressed?.Invoke(spans);
                break;
            case Hit.Mark(var markId):
                _model.Selection = null;
                var grabbed = MarksActedOn(markId);
                if (grabbed.Count == 0) return;
                HoldLanes();
                BeginMarkSnapping(grabbed);
                // Lanes of the marks not being moved, so the dragged marks can be placed around
                // them.
                _stillLanes = new VideoMarkLanes.Occupancy();
                foreach (var (m, lane) in MarkLanes()) if (!grabbed.Contains(m.Id))
                    _stillLanes.Insert(lane, (m.Start, m.End));
                // The top of the pressed mark&#x2019;s lane, so the drag keeps the pointer&#x2019;s
                // offset from it.
                var home = LaneOf(markId) is { } homeLane ? LaneTop(homeLane) : p.Y;
                _drag = new Drag.MoveMark(SpansOf(grabbed), SourceTimeAt(p.X), false, markId, p, home - p.Y);
                OnMarksPressed?.Invoke(grabbed);
                break;
            case Hit.EmptyMarksRow:
                // A press in the empty strip is a plain scrub, and no mark is acted on.
                _model.Selection = null;
                OnMarksPressed?.Invoke(new HashSet<Guid>());
                _drag = new Drag.Scrub();
                Scrub(p.X);
                break;
            case Hit.MarksRowEdge:
                // Pressing the strip's bottom edge begins resizing the strip.
                BeginResizingMarks();
                _drag = new Drag.ResizeMarksRow(p.Y, MarksRow.Height);
                break;
            case Hit.MarksKnob:
                // Dragging the knob scrolls the mark rows.
                _drag = new Drag.ScrollMarks(p.Y, MarksScroll);
                ShowMarksKnob(false);
                break;
            case Hit.Nothing:
                // A press on dead space clears the selection.
                Deselect();
                break;
        }
        NeedsDisplay = true;
        UpdateCursor(p);
    }

    public void MouseDragged(CGPoint p, EditorModifiers modifiers = None)
    {
        // After Escape cancelled a mark drag, the rest of this press is ignored.
        if (_cancelledPress) return;
        Dragged(p, modifiers);
    }

    private void Dragged(CGPoint p, EditorModifiers modifiers)
    {
        if (_drag == null) return;
        // Kept so a modifier change or redrag can replay the last motion.
        _lastDrag = (p, modifiers);
        var before = SnapGuide;
        // Alt held turns snapping off.
        DragTo(p, !modifiers.HasFlag(Alt));
        // A snap guide newly taken by this motion gives alignment feedback.
        if (SnapGuide is { } after && after != before) AlignmentFeedback.Invoke();
    }

    /// <summary>An Option pressed or released mid-drag, applied as a gesture change at the
    /// pointer&#x2019;s last position.</summary>
    public void ModifiersChanged(EditorModifiers modifiers)
    {
        // Only a change of Alt matters, and only during a drag with a recorded motion.
        if (_lastDrag is not var (p, mods)
            || _drag == null
            || mods.HasFlag(Alt) == modifiers.HasFlag(Alt)) return;
        Dragged(p, modifiers);
    }

    /// <summary>Abort a marks gesture on Escape: restore the pressed marks, end the drag without
    /// committing, and swallow the rest of the press until the next one. False when no mark is
    /// being moved or resized.</summary>
    public bool CancelMarksDrag()
    {
        var spans = _drag switch
        {
            Drag.MoveMark m => m.Spans,
            Drag.ResizeMark r => r.Spans,
            _ => null,
        };
        if (spans == null) return false;
        // Bar places taken before the revert so the glide can start from them.
        var previousBars = MarkBarPlaces();
        // The revert runs as one model change before the gesture ends, so it is not committed as
        // part of the drag.
        _model.Change((ref edit) => edit = Reverted(edit, spans), true);
        EndDrag(true);
        _model.EndGesture();
        // Glide the bars the revert moved from where they stood.
        GlideMarkBars(previousBars);
        _cancelledPress = true;
        NeedsDisplay = true;
        return true;
    }

    /// <summary>The edit with the marks in <paramref name="spans"/> put back at those spans.</summary>
    private static RecordingEdit Reverted(RecordingEdit edit, IReadOnlyDictionary<Guid, (double Start, double End)> spans) =>
        edit with { Marks = edit.Marks.Select(m => spans.TryGetValue(m.Id, out var s) ? m with { Start = s.Start, End = s.End } : m).ToValueArray() };

    /// <summary>The edit with the moved marks shifted by <paramref name="delta"/> seconds from
    /// where they were when pressed.</summary>
    private static RecordingEdit Extend(RecordingEdit edit, Drag.MoveMark move, double delta) =>
        edit with { Marks = edit.Marks.Select(m => move.Spans.TryGetValue(m.Id, out var s) ? m with { Start = s.Start + delta, End = s.End + delta } : m).ToValueArray() };

    /// <summary>The edit with the pressed edge of each resized mark moved by <paramref name="delta"/>
    /// seconds from where it was when pressed; a mark keeps at least 0.3 s and a start at or after 0.</summary>
    private static RecordingEdit Resize(RecordingEdit edit, Drag.ResizeMark resize, double delta) =>
        edit with { Marks = edit.Marks.Select(m => !resize.Spans.TryGetValue(m.Id, out var s) ? m
            : resize.Left ? m with { Start = Math.Min(Math.Max(s.Start + delta, 0), s.End - 0.3) }
            : m with { End = Math.Max(s.End + delta, s.Start + 0.3) }).ToValueArray() };

    private void Redrag()
    {
        // Replays the last motion only for mark drags, after something they depend on has changed.
        if (_lastDrag is var (p, mods) && IsDraggingMarks) Dragged(p, mods);
    }
}
