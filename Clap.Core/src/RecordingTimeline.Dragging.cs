/*
 * Turns pointer drags on a recording timeline into edits, scrubbing and scrolling by dispatching
 * on the current drag record, and draws the mark bars that such drags move between lanes. Mark
 * moves snap against a sorted target array that BeginMarkSnapping builds and MarkSnap searches, so
 * BeginMarkSnapping must run before MarkSnap reads it. LiftMarks assigns lifted marks to lanes and
 * arms edge auto-scrolling, which AutoScrollStep advances on each tick. ShownBars assembles
 * drawable bars with lift and glide offsets applied. GlideMarkBars turns the gap between positions
 * captured by MarkBarPlaces and the current bars into glides, which GlideStep ages and
 * LaneGlideEase shapes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Clap.Core;

public sealed partial class RecordingTimeline
{
    private void DragTo(CGPoint p, bool snaps)
    {
        // With no drag there is nothing to do. The guide is cleared on every move, so it shows
        // only when this move snaps.
        if (_drag is not { } drag) return;
        SnapGuide = null;

        if (drag is Drag.Command command)
        {
            // A command press turns into a marquee only once the box has started. The current
            // selections are copied at that moment as the starting sets, and a press inside
            // ZoomRow makes the marquee select zooms.
            var box = new Marquee(command.At) { End = p };
            if (!box.HasStarted) return;
            var zone = ZoomRow;
            var inZooms = zone.Contains(command.At);
            var zooms = _model.ZoomSelection.ToHashSet();
            var clips = _model.ClipSelectionSet.ToHashSet();
            _drag = new Drag.MarqueeDrag(box, zooms, clips, inZooms);
            SelectTouched(box, zooms, clips, inZooms);
            return;
        }
        if (drag is Drag.MarqueeDrag m)
        {
            // The marquee is copied, given the new end, and stored back with a with expression, so
            // the starting sets and row chosen at the press are kept.
            var grown = m.Marquee; grown.End = p; var marquee = grown;
            _drag = m with { Marquee = marquee };
            SelectTouched(marquee, m.Zooms, m.Clips, m.InZooms);
            return;
        }
        if (drag is Drag.Scrub) { Scrub(p.X); return; }
        if (drag is Drag.MoveZoom mz)
        {
            // The pointer's horizontal offset from the press is applied to the zoom's start, and
            // the length is passed unchanged, so the zoom keeps its duration.
            MoveZoom(mz.Id, mz.Clip, Moved(mz.Start, p.X - mz.DownX, mz.Clip), mz.Length, snaps);
            return;
        }
        if (drag is Drag.ResizeZoom rz)
        {
            ResizeZoom(rz.Id, rz.Clip, rz.Left, Moved(rz.Edge, p.X - rz.DownX, rz.Clip), snaps);
            return;
        }
        if (drag is Drag.ClipEdge ce)
        {
            var dragged = ce.Left ? ce.Placed.Start : ce.Placed.End;
            // offset is the dragged edge's screen x at the press minus the press x, so p.X +
            // offset is where the edge now sits. For example, an edge at 10 s, 20 points per
            // second, inset 8, scroll 0 and a press at 205 give an offset of 3. A pointer at 305
            // then puts the edge at 308.
            var offset = _scale.Inset + dragged * ce.PointsPerSecond - _scale.Offset - ce.DownX;
            // If TrimTarget gives no target, the edge falls back to ClipEdgeFor with the seconds
            // moved. The sign is flipped for the left edge, so dragging it left 40 points at 20
            // points per second passes +2.
            TrimClip(ce.Id, ce.Left, TrimTarget(ce.Id, ce.Left, p.X + offset) ?? ClipEdgeFor(ce.Placed, ce.Left, (p.X - ce.DownX) / ce.PointsPerSecond * (ce.Left ? -1 : 1)), snaps);
            return;
        }
        if (drag is Drag.MoveSlowMo ms)
        {
            // The move runs in output time: the span's output start plus the pointer's seconds is
            // mapped back to source time with extrapolation, so the span follows the stretched
            // timeline.
            var s = ms.Base.SourceTimeExtrapolating(ms.Base.OutputTime(ms.Start) + (p.X - ms.DownX) / ms.PointsPerSecond);
            MoveSlowMo(ms.Id, ms.Clip, s, ms.Length, ms.Base, ms.PointsPerSecond, ms.PlayheadMoment, snaps);
            return;
        }
        if (drag is Drag.ResizeSlowMo rs)
        {
            // A left edge starts from its output time, and a right edge starts from the stored
            // EdgeTime.
            var t = (rs.Left ? rs.Base.OutputTime(rs.Edge) : rs.EdgeTime) + (p.X - rs.DownX) / rs.PointsPerSecond;
            ResizeSlowMo(rs.Id, rs.Clip, rs.Left, t, rs.Base, rs.PointsPerSecond, rs.PlayheadMoment, snaps);
            return;
        }
        if (drag is Drag.PressClip pc)
        {
            var i = IndexOfClip(pc.Id);
            // A press turns into a clip move only when there are several clips, the clip is found
            // and the pointer has gone at least 5 points sideways. A lone clip scrubs instead, and
            // smaller moves among several clips do nothing.
            if (_model.Edit.Clips.Count > 1 && Math.Abs(p.X - pc.DownX) >= 5 && i >= 0)
            {
                // grab is the press's distance from the clip's left edge, kept so the clip stays
                // under the pointer at the same spot.
                var grab = pc.DownX - RectOfClip(i).MinX;
                _drag = new Drag.MoveClip(pc.Id, grab);
                MovingClip = (pc.Id, p.X, grab, DropIndex(p.X, pc.Id));
                NeedsDisplay = true;
                UpdateCursor(p);
            }
            else if (_model.Edit.Clips.Count == 1) Scrub(p.X);
            return;
        }
        if (drag is Drag.MoveClip mc)
        {
            MovingClip = (mc.Id, p.X, mc.Grab, DropIndex(p.X, mc.Id));
            NeedsDisplay = true;
            return;
        }
        if (drag is Drag.MoveMark move)
        {
            // Movement of less than 5 points in any direction leaves the marks alone until the
            // first real move.
            if (!move.Moved
                && Math.Sqrt((p.X - move.Down.X) * (p.X - move.Down.X)
                    + (p.Y - move.Down.Y) * (p.Y - move.Down.Y)) < 5) return;
            if (!move.Moved)
            {
                move = move with { Moved = true };
                _drag = move;
                UpdateCursor(p);
            }
            var contentEnd = _model.Duration;
            // The group is clamped as a whole between 0 and the duration. With a lowest start of
            // 2, a highest end of 9 and a duration of 10, delta stays within -2 to 1.
            var lowest = move.Spans.Values.Min(v => v.Start);
            var highest = move.Spans.Values.Max(v => v.End);
            var delta = SourceTimeAt(p.X) - move.DownSource;
            delta = Math.Min(Math.Max(delta, -lowest), contentEnd - highest);
            if (snaps)
            {
                var nearLow = MarkSnap(lowest + delta);
                var nearHigh = MarkSnap(highest + delta);
                // When both group edges can snap, the nearer one wins. On a tie the low edge wins,
                // unless only the high edge's target is the playhead.
                var snap = nearLow is { } low && nearHigh is { } high
                    ? Math.Abs(low.Distance - high.Distance) < 1e-6 ? high.Time == Playhead && low.Time != Playhead ? nearHigh : nearLow
                    : low.Distance < high.Distance ? nearLow : nearHigh
                    : nearLow ?? nearHigh;
                if (snap is { } s)
                {
                    // A snap counts only if the snapped delta still fits the clamp; otherwise the
                    // unsnapped delta stands and no guide shows.
                    var free = Math.Min(Math.Max(delta + s.Dx, -lowest), contentEnd - highest);
                    if (Math.Abs(free - (delta + s.Dx)) < 1e-9) { delta = free; SnapGuide = s.Time; }
                }
            }
            _model.Change((ref model) => model = RecordingTimeline.Extend(model, move, delta), true);
            // Lane placement runs after the model change, so it sees the marks at their new times.
            LiftMarks(p, move);
            NeedsDisplay = true;
            return;
        }
        if (drag is Drag.ResizeMark rm)
        {
            // A press in a bar resizes nothing until the pointer has actually moved,
            // so a click does not rewrite a mark.
            if (!rm.Moved && Math.Abs(p.X - rm.Down.X) < 3) return;
            if (!rm.Moved)
            {
                rm = rm with { Moved = true };
                _drag = rm;
            }
            // delta is measured from the press, not from the last move, so repeated moves do not
            // pile up error.
            var delta = SourceTimeAt(p.X) - rm.DownSource;
            if (snaps && rm.Spans.TryGetValue(rm.Pressed, out var grabbed))
            {
                var nearEdge = MarkSnap((rm.Left ? grabbed.Start : grabbed.End) + delta);
                if (nearEdge is { } s)
                {
                    var moved = (rm.Left ? grabbed.Start : grabbed.End) + delta + s.Dx;
                    // A snap is taken only if the edge stays valid: a left edge must stay at or
                    // above 0 and at least 0.3 before the end, and a right edge at least 0.3 after
                    // the start.
                    if (rm.Left ? moved >= 0 && moved <= grabbed.End - 0.3 : moved >= grabbed.Start + 0.3)
                    { delta += s.Dx; SnapGuide = s.Time; }
                }
            }
            _model.Change((ref model) => model = RecordingTimeline.Resize(model, rm, delta), true);
            NeedsDisplay = true;
            return;
        }
        // The row height follows the pointer's vertical travel since the press.
        if (drag is Drag.ResizeMarksRow rmr) { ResizeMarksRow(rmr.From + p.Y - rmr.DownY); return; }
        if (drag is Drag.ScrollMarks sm)
        {
            if (MarksKnobRect is not { } k) return;
            var well = MarksWell;
            // Moving the knob through its whole travel scrolls the full range; Max keeps the
            // divisor at least 1. With a travel of 100 and a range of 400, a drag down 25 points
            // lowers the scroll by 100.
            var travel = well.Height - 6 - k.Height;
            ScrollMarks(sm.From - (p.Y - sm.DownY) * MarksScrollRange / Math.Max(travel, 1));
        }
    }

    /// <summary>Collects the times a moving mark may snap onto: the sequence ends, clip starts,
    /// click times and the ends of zooms, slow-motion spans and the marks not being moved.</summary>
    private void BeginMarkSnapping(IReadOnlySet<Guid> ids)
    {
        var seq = Sequence;
        var set = new List<double> { 0, seq.Duration };
        void Ends(double start, double end)
        {
            // Ends adds the bounds of every piece of a span that seq.Pieces returns, one pair per
            // piece.
            foreach (var piece in seq.Pieces(start, end)) { set.Add(piece.Start); set.Add(piece.End); }
        }
        foreach (var placed in seq.Placed) set.Add(placed.Start);
        set.AddRange(ClickTimes);
        foreach (var zoom in _model.Edit.Zooms) Ends(zoom.Start, zoom.End);
        foreach (var slowMo in _model.Edit.SlowMos) Ends(slowMo.Start, slowMo.End);
        foreach (var mark in _model.Edit.Marks)
            if (!ids.Contains(mark.Id)) Ends(mark.Start, mark.End);
        // The targets are sorted and deduplicated because MarkSnap binary-searches them.
        _markSnapTargets = set.Distinct().Order().ToArray();
    }

    /// <summary>
    /// For each placed clip holding source time s, s is mapped to output time t. MarkSnap then
    /// weighs the nearest targets on each side of t and the playhead. Dx is the source-time shift,
    /// Time is the output target and Distance is the gap in points. Ordinary targets must be closer
    /// by more than 1e-6 to replace the best, while the playhead wins ties.
    /// </summary>
    public (double Dx, double Time, double Distance)? MarkSnap(double s)
    {
        var pps = _scale.PointsPerSecond;
        (double Dx, double Time, double Distance)? best = null;
        foreach (var placed in Sequence.Placed)
        {
            if (s < placed.Clip.Start - 1e-9 || s > placed.Clip.End + 1e-9) continue;
            var t = placed.OutputTime(s);
            void Consider(double j, bool isPlayhead)
            {
                var d = Math.Abs(j - t) * pps;
                // Only targets within 6 points qualify, and NaN fails this test too. At 50 points
                // per second and t of 4.0, a target at 4.1 is 5 points away and qualifies, while
                // one at 4.2 is 10 points away and does not.
                if (!(d <= 6)) return;
                if (best is { } cur && (isPlayhead ? d > cur.Distance + 1e-6 : d >= cur.Distance - 1e-6)) return;
                best = (placed.SourceTimeExtrapolating(j) - s, j, d);
            }
            var targets = _markSnapTargets!;
            // First target at or above `t` — everything left of it is below.
            int lo = 0, hi = targets.Length;
            while (lo < hi) { var mid = (lo + hi) / 2; if (targets[mid] < t) lo = mid + 1; else hi = mid; }
            if (lo > 0) Consider(targets[lo - 1], false);
            if (lo < targets.Length) Consider(targets[lo], false);
            Consider(Playhead, true);
        }
        return best;
    }

    private void LiftMarks(CGPoint p, Drag.MoveMark move)
    {
        // Lanes exist only for marks held at the press; without the pressed mark's lane there is
        // nothing to lift.
        if (_heldLanes is not { } held || !held.TryGetValue(move.Pressed, out var lane)) return;
        if (!MarksFloating)
        {
            // The marks start floating after 5 points of vertical travel and stay floating for the
            // rest of the drag.
            if (Math.Abs(p.Y - move.Down.Y) >= 5) MarksFloating = true;
        }
        var rowTop = LaneTop(lane);
        var well = MarksWell;
        // Floating marks follow the pointer plus the grab offset, otherwise they stay at their
        // row. Either way they are clamped inside the well.
        var wanted = MarksFloating ? p.Y + move.Grab : rowTop;
        wanted = Math.Min(Math.Max(wanted, well.MinY + 3 + MarkBarHeight), well.MaxY - 3);
        MarksLift = wanted - rowTop;
        // Lift in whole lanes; the rounding direction decides which way a taken lane gives way.
        var laneShift = -MarksLift / MarkPitch;
        // A lift of -45 with a pitch of 20 gives 2.25, rounded to 2, and does not lean up. A lift
        // of -30 gives 1.5, rounded away from zero to 2, and leans up.
        var rounded = (int)Math.Round(laneShift, MidpointRounding.AwayFromZero);
        _marksLeanUp = laneShift < rounded;
        var maxLane = MarkLaneCount;
        // A copy is filled, so the lanes of unmoved marks are not changed. Moved marks are placed
        // in held-lane order, then by start, each avoiding those placed before it.
        var lanes = _stillLanes!.Copy();
        var landing = new Dictionary<Guid, int>();
        RecordingEdit edit = _model.Edit;
        foreach (var item in edit.Marks
            .Where(v => move.Spans.ContainsKey(v.Id))
            .OrderBy(v => _heldLanes!.GetValueOrDefault(v.Id))
            .ThenBy(v => v.Start)
            .ToList())
        {
            // The target lane is the mark's held lane, or the pressed lane, shifted by whole lanes
            // and clamped to 0 through MarkLaneCount.
            var atOrAbove = Math.Min(Math.Max((held.TryGetValue(item.Id, out var was) ? was : lane) + rounded, 0), maxLane);
            var at = lanes.NearestFree(atOrAbove, (item.Start, item.End), _marksLeanUp);
            lanes.Insert(at, (item.Start, item.End));
            landing[item.Id] = at;
        }
        MarksLanding = landing;
        NeedsDisplay = true;
        AutoScrollMarks(p);
    }

    private void AutoScrollMarks(CGPoint p)
    {
        var well = MarksWell;
        // beyond is the signed distance of the pointer outside the well, and 0 inside it.
        var beyond = p.Y > well.MaxY ? p.Y - well.MaxY : p.Y < well.MinY ? p.Y - well.MinY : 0;
        if (beyond == 0 || !(GlidesReveals ?? IsVisible))
        {
            _autoScroll = null;
            return;
        }
        // The start time is kept if auto-scrolling is already running.
        _autoScroll ??= Clock();
    }

    /// <summary>Scrolls the marks well while a pulled mark is held beyond it; true while scrolling goes on.</summary>
    public bool AutoScrollStep()
    {
        if (_autoScroll is not { } last || _lastDrag is not { } lastDrag || !IsMovingMarks)
        {
            _autoScroll = null;
            return false;
        }
        var now = Clock();
        // Elapsed time is capped at 0.05 s, so a late tick cannot jump the scroll.
        var elapsed = Math.Min(Math.Max(now - last, 0), 0.05);
        _autoScroll = now;
        var well = MarksWell;
        var y = lastDrag.At.Y;
        var beyond = y > well.MaxY ? y - well.MaxY : y < well.MinY ? y - well.MinY : 0;
        if (beyond == 0)
        {
            _autoScroll = null;
            return false;
        }
        // The speed is 8 points per second for each point beyond the well, capped at 48 points.
        // For example, 10 points beyond over 0.016 s scrolls 1.28 points.
        var step = Math.Min(Math.Abs(beyond), 48) * 8 * elapsed;
        // A zero step, such as two ticks at the same time, keeps the loop alive without scrolling.
        if (!(step > 0)) return true;
        var before = MarksScroll;
        ScrollMarks(MarksScroll + (beyond > 0 ? -step : step));
        // An unchanged scroll means a limit was reached, so auto-scrolling stops.
        if (MarksScroll == before)
        {
            _autoScroll = null;
            return false;
        }
        ShowMarksKnob(true);
        // Redrag replays the last drag, so the held marks follow the new scroll.
        Redrag();
        return true;
    }

    public List<ShownMarkBar> ShownBars()
    {
        var bars = new List<ShownMarkBar>();
        var row = MarksRow;
        if (!(row.Height > 0)) return bars;
        var well = MarksWell;
        var dragged = DraggedMarks;
        (Guid? Id, int End) hover = Hovered switch
        {
            Hit.Mark hit => (hit.Id, 0),
            Hit.MarkEdge edge => (edge.Id, edge.Left ? -1 : 1),
            _ => (null, 0),
        };
        var lift = MarksLift;
        var visible = VisibleMarkBars();
        // While dragged marks are lifted or landing, their bars are added from the full set even
        // when out of view, so they still draw.
        if (dragged.Count > 0 && (lift != 0 || MarksLanding.Count > 0))
        {
            var have = visible.Select(b => b.Item1.Id).ToHashSet();
            visible.AddRange(MarkBars(null, true).Where(b => dragged.Contains(b.Item1.Id) && !have.Contains(b.Item1.Id)));
        }
        var lifting = IsLiftingMarks;
        // The clock is read only when glides need it.
        var now = _glides.Count > 0 ? Clock() : 0;
        foreach (var (mark, piece, rect) in visible)
        {
            var isDragged = dragged.Contains(mark.Id);
            var shown = isDragged ? rect.OffsetBy(0, lift) : rect;
            if (shown.MaxX >= 0 && shown.MinX <= Width && shown.Intersects(well))
            {
                var hovered = hover.Id == mark.Id;
                // An end is hot only for a hovered, undragged mark whose piece actually has that
                // end.
                var hotEnd = !hovered || isDragged ? 0
                    : hover.End < 0 && piece.HasStart ? -1
                    : hover.End > 0 && piece.HasEnd ? 1 : 0;
                var drawn = shown;
                if (_glides.TryGetValue((mark.Id, piece.ClipIndex), out var glide))
                {
                    // left falls from 1 to 0 over LaneGlide along the ease, so the drawn bar moves
                    // from its old place to its shown one.
                    var left = 1 - LaneGlideEase(Math.Min(1, Math.Max(0, (now - glide.Started) / LaneGlide)));
                    drawn = shown.OffsetBy(glide.Offset.X * left, glide.Offset.Y * left);
                }
                bars.Add(new ShownMarkBar(mark, piece, shown, drawn, PickedMarks.Contains(mark.Id) | isDragged, hovered, hotEnd, isDragged, isDragged & lifting));
            }
        }
        return bars;
    }

    public (CGRect, bool, int, (CGPoint, double)?)? ShownBar(Guid id)
    {
        foreach (var bar in ShownBars())
        {
            if (bar.Mark.Id != id) continue;
            (CGPoint, double)? glide = _glides.TryGetValue(bar.Key, out var running) && Clock() - running.Started < LaneGlide
                ? (running.Offset, LaneGlide)
                : null;
            return (bar.Rect, bar.Selected, bar.HotEnd, glide);
        }
        return null;
    }

    public List<CGRect> LandingOutlines()
    {
        var outlines = new List<CGRect>();
        if (_heldLanes is not { } held || MarksLanding.Count == 0) return outlines;
        var well = MarksWell;
        var dragged = DraggedMarks;
        foreach (var (mark, _, rect) in MarkBars(null, true))
        {
            if (!dragged.Contains(mark.Id) || !held.TryGetValue(mark.Id, out var from) || !MarksLanding.TryGetValue(mark.Id, out var to)) continue;
            // Marks that are not floating and land in their own lane get no outline.
            if (!MarksFloating && to == from) continue;
            var outline = rect.OffsetBy(0, LaneTop(to) - LaneTop(from));
            // Outlines are pinned within a third of a bar past the well's edges, so landings
            // scrolled out of view still show a strip.
            if (outline.MaxY < well.MinY + 3 + MarkBarHeight / 3)
                outline = new CGRect(outline.X, well.MinY + 3 + MarkBarHeight / 3 - outline.Height, outline.Width, outline.Height);
            if (outline.MinY > well.MaxY - 3 - MarkBarHeight / 3)
                outline = new CGRect(outline.X, well.MaxY - 3 - MarkBarHeight / 3, outline.Width, outline.Height);
            if (outline.MaxX >= 0 && outline.MinX <= Width) outlines.Add(outline);
        }
        return outlines;
    }

    private Dictionary<(Guid Id, int Clip), CGPoint> MarkBarPlaces()
    {
        Dictionary<(Guid, int), CGPoint> places = new Dictionary<(Guid, int), CGPoint>();
        foreach (ShownMarkBar item in ShownBars())
        {
            places[item.Key] = new CGPoint(item.Drawn.MinX, item.Drawn.MinY);
        }

        return places;
    }

    private void GlideMarkBars(Dictionary<(Guid Id, int Clip), CGPoint> places)
    {
        _glides.Clear();
        Dictionary<Guid, CGPoint> laneGlides = new Dictionary<Guid, CGPoint>();
        double now = Clock();
        foreach (ShownMarkBar bar in ShownBars())
        {
            if (places.TryGetValue(bar.Key, out var was))
            {
                // Previous places are drawn positions that already include any running glide, so
                // restarting from them does not jump.
                CGPoint shift = new CGPoint(was.X - bar.Rect.MinX, was.Y - bar.Rect.MinY);
                // Shifts of a quarter point or less are ignored.
                if (Math.Abs(shift.X) > 0.25 || Math.Abs(shift.Y) > 0.25)
                {
                    _glides[bar.Key] = (shift, now);
                    // Each mark keeps the shift of its first moving piece.
                    laneGlides.TryAdd(bar.Mark.Id, shift);
                }
            }
        }

        LastLaneGlides = laneGlides;
        NeedsDisplay = true;
    }

    /// <summary>Age the glides against the clock; true while any still run.</summary>
    public bool GlideStep()
    {
        if (_glides.Count == 0) return false;
        var now = Clock();
        // The finished keys are copied with ToList before removal, because the dictionary cannot
        // change while it is being enumerated.
        foreach (var key in _glides.Where(g => now - g.Value.Started >= LaneGlide).Select(g => g.Key).ToList())
            _glides.Remove(key);
        NeedsDisplay = true;
        return _glides.Count > 0;
    }
    /// <summary>
    /// The control points (0.22, 1) and (0.36, 1) make the ease rise fast and then settle at 1.
    /// </summary>
    public static double LaneGlideEase(double u) => CubicBezier(0.22, 1, 0.36, 1, u);
    // The standard bezier recipe: bisect for the parameter whose x matches u, then read its y.
    private static double CubicBezier(double x1, double y1, double x2, double y2, double u)
    {
        // At is one coordinate of a cubic Bezier curve from 0 to 1 with inner control points p1
        // and p2.
        static double At(double p1, double p2, double t) =>
            3 * (1 - t) * (1 - t) * t * p1 + 3 * (1 - t) * t * t * p2 + t * t * t;
        if (u <= 0) return 0;
        if (u >= 1) return 1;
        var lo = 0.0; var hi = 1.0; var t = u;
        // Forty halvings of the range 0 to 1 pin t to within about 1e-12.
        for (var i = 0; i < 40; i++)
        {
            t = (lo + hi) / 2;
            if (At(x1, x2, t) < u) lo = t; else hi = t;
        }
        return At(y1, y2, t);
    }
}
