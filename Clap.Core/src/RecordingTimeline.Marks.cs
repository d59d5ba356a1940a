/*
 * Lays out and scrolls the marks row of the timeline, animates revealing picked marks, and works
 * out geometry and labels for the film, zoom, slow-motion, ruler and playhead areas. MarkBars
 * places one rectangle per edit-sequence piece for each mark in each lane. RevealTarget computes a
 * target vertical scroll and horizontal offset, which RevealPickedMarks passes to Glide. Glide
 * either applies the target at once or stores a start/end tuple in _reveal that RevealStep
 * advances on each call until it finishes. ScrollMarks clamps every scroll to MarksScrollRange,
 * and the knob helpers show the scroll knob, then hide it later unless a newer call has superseded
 * the timer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Clap.Core;

public sealed partial class RecordingTimeline {
    /// <summary>
    /// Lanes defaults to every lane in the current layout. When visibleOnly is set, pieces outside
    /// the scaled view window are skipped.
    /// </summary>
    public List<(VideoMark Mark, EditSequence.Piece Piece, CGRect Rect)> MarkBars(
        (int First, int Count)? lanes = null,
        bool visibleOnly = false
    ) {
        var row = MarksRow;
        var bars = new List<(VideoMark, EditSequence.Piece, CGRect)>();
        // A zero-height marks row yields an empty list.
        if (row.Height <= 0) return bars;

        var layout = CurrentLanes;
        var marks = _model.Edit.Marks;
        var (first, count) = lanes ?? (0, layout.ByLane.Length);

        var sequence = Sequence;
        (double, double)? window = visibleOnly
            ? (_scale.Time(-8), _scale.Time(Width + 8))
            : null;

        for (var lane = Math.Max(0, first); lane < count && lane < layout.ByLane.Length; lane++) {
            // Each lane's bars sit just above that lane's top edge and are MarkBarHeight tall.
            var y = LaneTop(lane) - MarkBarHeight;
            foreach (var i in layout.ByLane[lane]) {
                var mark = marks[i];
                // A mark that crosses cuts in the sequence yields several pieces, and each piece
                // becomes its own bar.
                foreach (var piece in sequence.Pieces(mark.Start, mark.End)) {
                    if (window is { } w && (piece.End < w.Item1 || piece.Start > w.Item2)) continue;

                    var left = _scale.X(piece.Start);
                    var right = _scale.X(piece.End);
                    // Bars are never narrower than 4 points, so a piece only 1.5 points wide still
                    // gets a 4-point rectangle.
                    bars.Add((mark, piece, new CGRect(left, y, Math.Max(right - left, 4), MarkBarHeight)));
                }
            }
        }
        return bars;
    }

    public List<(VideoMark Mark, EditSequence.Piece Piece, CGRect Rect)> VisibleMarkBars() =>
        MarkBars(VisibleMarkLanes, visibleOnly: true);

    public double MarksScrollRange {
        get {
            var row = MarksRow;
            // The range is the full content height minus the visible row height, never negative.
            // For example, 120 points of content in an 80-point row gives a range of 40.
            return row.Height > 0 ? Math.Max(0, MarksRowHeight(ScrolledLaneCount) - row.Height) : 0;
        }
    }

    /// <summary>
    /// While marks are being moved, one extra lane is counted so the content can scroll to a lane
    /// past the last one.
    /// </summary>
    private int ScrolledLaneCount => IsMovingMarks ? MarkLaneCount + 1 : MarkLaneCount;

    public void ScrollMarks(double y) {
        var clamped = Math.Min(Math.Max(y, 0), MarksScrollRange);
        // Equal values return early, so no redraw is requested.
        if (clamped == MarksScroll) return;

        MarksScroll = clamped;
        NeedsDisplay = true;
    }

    /// <summary>
    /// Re-runs the current scroll through the clamp, for use after the range shrinks.
    /// </summary>
    private void ClampMarksScroll() => ScrollMarks(MarksScroll);

    /// <summary>
    /// When null, Glide animates only if IsVisible is true.
    /// </summary>
    public bool? GlidesReveals { get; set; }

    /// <summary>
    /// Returns null if the row is hidden, the mark is unknown, or neither axis would move by more
    /// than half a point.
    /// </summary>
    public (double Scroll, double Offset)? RevealTarget(Guid id) {
        var row = MarksRow;
        if (row.Height <= 0 || LaneOf(id) is not { } lane ||
                _model.Edit.Marks.FirstOrNull(m => m.Id == id) is not { } mark)
            return null;

        var y = MarksScroll;
        var top = LaneTop(lane);
        var barTop = top - MarkBarHeight;
        // Keeps a 3-point margin. A lane top below the row's bottom margin lowers the scroll by
        // the overflow, and a bar top above the top margin raises it.
        if (top > row.MaxY - 3) y -= top - (row.MaxY - 3);
        else if (barTop < row.MinY + 3) y += row.MinY + 3 - barTop;
        y = Math.Min(Math.Max(y, 0), MarksScrollRange);

        var offset = _scale.Offset;
        var pieces = Sequence.Pieces(mark.Start, mark.End);
        // The mark's extent runs from its first piece's left edge to its last piece's right edge.
        // If that extent fits between the inset and the visible edge, the offset shifts just
        // enough to bring the overflowing side in. Otherwise the left edge is aligned to the
        // inset. For example, with inset 10 and left at 5, the offset drops by 5.
        if (pieces.Count > 0) {
            var scale = _scale;
            var left = scale.X(pieces[0].Start);
            var right = scale.X(pieces[^1].End);
            var inset = scale.Inset;
            var visible = scale.Width - scale.Inset;
            if (right - left <= visible - inset) {
                if (left < inset) scale.Offset -= inset - left;
                else if (right > visible) scale.Offset += right - visible;
            }
            else if (left < inset || left > visible) scale.Offset += left - inset;
            scale.Clamp();
            offset = scale.Offset;
        }

        return Math.Abs(y - MarksScroll) > 0.5 || Math.Abs(offset - _scale.Offset) > 0.5
            ? (y, offset)
            : null;
    }

    public void RevealPickedMarks() {
        if (PickedMarks.Count == 0) return;

        // Picked marks are ordered by lane, then by start, so the first entry is the topmost and
        // earliest one.
        var idle = MarkLanes()
                .Where(m => PickedMarks.Contains(m.Mark.Id))
                .OrderBy(m => m.Lane)
                .ThenBy(m => m.Mark.Start)
                .ToList();
        // Null also means no movement is needed, so if any picked mark is already in view, or is
        // missing, nothing glides.
        if (idle.Count == 0 || idle.Any(m => RevealTarget(m.Mark.Id) is null)) return;

        if (RevealTarget(idle[0].Mark.Id) is not { } target) return;
        var (y, x) = target;
        Glide(y, x);
    }

    private void Glide(double y, double x) {
        _reveal = null;
        // The animation stores the from and to values for scroll and offset, plus the start time,
        // for RevealStep to use.
        if (GlidesReveals ?? IsVisible) {
            _reveal = (MarksScroll, y, _scale.Offset, x, Clock());
            return;
        }
        ScrollMarks(y);
        if (x != _scale.Offset) {
            _scale.Offset = x;
            _scale.Clamp();
            OnScaleChange?.Invoke();
            PlacePlayhead();
        }
        NeedsDisplay = true;
        ShowMarksKnob(true);
    }

    public bool RevealStep() {
        if (_reveal is not { } reveal) return false;

        // The progress t runs from 0 to 1 and is eased with a cubic ease-out. For example, t = 0.5
        // gives 1 - 0.125 = 0.875.
        var t = Math.Min(1, (Clock() - reveal.Item5) / RevealDuration);
        var eased = 1 - (1 - t) * (1 - t) * (1 - t);
        ScrollMarks(reveal.Item1 + (reveal.Item2 - reveal.Item1) * eased);

        var offset = reveal.Item3 + (reveal.Item4 - reveal.Item3) * eased;
        if (offset != _scale.Offset) {
            _scale.Offset = offset;
            _scale.Clamp();
            OnScaleChange?.Invoke();
        }
        NeedsDisplay = true;
        PlacePlayhead();
        ShowMarksKnob(true);
        // Returns true while more steps remain. Once t reaches 1, the stored reveal is cleared and
        // the method returns false.
        if (t >= 1) {
            _reveal = null;
            return false;
        }
        return true;
    }

    private void StopReveal() => _reveal = null;

    public bool MarksRowEdgeAt(CGPoint p) => MarkHit(p) is Hit.MarksRowEdge;

    public CGRect? MarksKnobRect {
        get {
            var range = MarksScrollRange;
            if (range <= 0) return null;

            var well = MarksWell;
            var track = well.InsetBy(0, 3);
            // Knob height is proportional to the visible fraction of the content, but at least
            // SlowStripHeight. A scroll of 0 puts the knob at the bottom of the track and the full
            // range puts it at the top. The knob is 6 points wide and sits 3 points in from the
            // well's right edge.
            var height = Math.Max(SlowStripHeight, track.Height * MarksRow.Height / MarksRowHeight(ScrolledLaneCount));
            var y = track.MaxY - height - (track.Height - height) * MarksScroll / range;
            return new CGRect(well.MaxX - 3 - 6, y, 6, height);
        }
    }

    private void PointMarks(bool inside) {
        if (inside == _pointerInMarks) return;

        _pointerInMarks = inside;
        ShowMarksKnob();
    }

    private void ShowMarksKnob(bool scrolled = false) {
        // Each call bumps the token, so a delayed hide scheduled by an earlier call does nothing.
        var token = ++_knobHide;
        var shown = MarksKnobRect is not null && (_pointerInMarks || scrolled || _drag is Drag.ScrollMarks);
        SetKnob(shown);
        // While the pointer is inside the row, the knob stays up and no hide is scheduled.
        if (!shown || _pointerInMarks) return;

        Later.Invoke(MarksKnobLinger, () => {
            if (token != _knobHide || _pointerInMarks || _drag is Drag.ScrollMarks) return;

            SetKnob(false);
        });
    }

    private void SetKnob(bool shown) {
        if (shown == MarksKnobShown) return;

        MarksKnobShown = shown;
        NeedsDisplay = true;
    }

    public void ResizeMarksRow(double h) {
        // Uses a backing scale of 2 when none is known. The height is clamped between the minimum
        // and a cap, which is the lesser of the limit (at least the minimum) and the height of all
        // lanes (at least one). It is then rounded to device pixels. At scale 2, a height of 40.3
        // becomes 81/2 = 40.5.
        var scale = BackingScale > 0 ? BackingScale : 2;
        var cap = Math.Min(Math.Max(MarksRowMinimum, MarksRowLimit), MarksRowHeight(Math.Max(1, MarkLaneCount)));
        var clamped = Math.Round(Math.Min(Math.Max(h, MarksRowMinimum), cap) * scale, MidpointRounding.AwayFromZero) / scale;
        if (clamped == MarksRowSize) return;

        MarksRowSize = clamped;
        OnHeightWanted?.Invoke();
        ClampMarksScroll();
        NeedsDisplay = true;
    }

    public void BeginResizingMarks() {
        if (IsResizingMarks) return;

        IsResizingMarks = true;
        // Any running reveal is dropped when resizing begins.
        StopReveal();
        OnLiveResize?.Invoke(true);
    }

    public void EndResizingMarks() {
        if (!IsResizingMarks) return;

        IsResizingMarks = false;
        // The final height is reported once, when resizing ends.
        if (MarksRowSize is { } height) OnMarksRowResized?.Invoke(height);
        OnLiveResize?.Invoke(false);
    }

    private void HoldLanes() {
        var held = new Dictionary<Guid, int>();
        // Records the current lane of every mark by id.
        foreach (var m in MarkLanes()) held[m.Mark.Id] = m.Lane;
        _heldLanes = held;
    }

    private Dictionary<Guid, (double start, double end)> SpansOf(IReadOnlySet<Guid> ids) {
        var spans = new Dictionary<Guid, (double, double)>();
        // Ids with no matching mark are left out.
        foreach (var m in _model.Edit.Marks) if (ids.Contains(m.Id)) spans[m.Id] = (m.Start, m.End);
        return spans;
    }

    /// <summary>
    /// An id that is not live gives an empty set. An unpicked mark acts alone, and a picked mark
    /// brings along every picked mark that still exists.
    /// </summary>
    public IReadOnlySet<Guid> MarksActedOn(Guid id) {
        var live = _model.Edit.Marks.Select(m => m.Id).ToHashSet();
        if (!live.Contains(id)) return new HashSet<Guid>();
        if (PickedMarks.Contains(id) == false) return new HashSet<Guid> { id };

        return PickedMarks.Where(live.Contains).ToHashSet();
    }

    public static (MarkLabelFit Fit, double X, double Width, double TextWidth) FitMarkLabel(
        double barWidth,
        double textWidth,
        double symbolWidth,
        double smallSymbolWidth,
        double gap = 4
    ) {
        // Tries the fits in order: symbol and text centred, then text cut with at least 24 points
        // of room, then the symbol alone, then the small symbol, then nothing. The returned widths
        // include one extra point.
        var avail = barWidth - SlowStripHeight;
        var need = symbolWidth + gap + textWidth;
        if (need <= avail)
            return (
                MarkLabelFit.Both,
                CGMath.Rounded(barWidth / 2 - need / 2),
                need + 1,
                textWidth + 1
            );

        if (symbolWidth + gap + 24 <= avail) {
            var width = Math.Floor(avail - symbolWidth - gap);
            return (MarkLabelFit.Cut, 8, symbolWidth + gap + width, width);
        }

        if (symbolWidth > 0 && symbolWidth + 6 <= barWidth)
            return (MarkLabelFit.Symbol, CGMath.Rounded(barWidth / 2 - symbolWidth / 2), symbolWidth, 0);

        if (smallSymbolWidth > 0 && smallSymbolWidth + 4 <= barWidth)
            return (MarkLabelFit.SmallSymbol, CGMath.Rounded(barWidth / 2 - smallSymbolWidth / 2), smallSymbolWidth, 0);

        return (MarkLabelFit.None, 0, 0, 0);
    }

    public static string MarkLabel(VideoMark m) {
        // Capitalized upper-cases only the first character.
        static string Capitalized(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
        var item = m.Item;
        // A line with no head on either end is labelled "Line", otherwise "Arrow". Other kinds
        // fall back to the item's text or its capitalized raw enum name.
        return item.Kind switch {
            ScratchKind.Text or ScratchKind.Sticky => item.Text.Length > 0 ? item.Text.Replace("\n", " ") : "Text",
            ScratchKind.Step => "Step " + item.Text,
            ScratchKind.Line => item.Style.EndHead == ScratchHead.None && item.Style.StartHead == ScratchHead.None
                ? "Line"
                : "Arrow",
            ScratchKind.Pixelate => "Pixelate",
            ScratchKind.Blur => "Blur",
            ScratchKind.Spotlight => "Spotlight",
            ScratchKind.Highlight => "Highlight",
            ScratchKind.Pen or ScratchKind.Marker => "Drawing",
            _ => item.Text.Length > 0 ? item.Text : Capitalized(ScratchRawEnumConverter<ScratchKind>.Raw(item.Kind)),
        };
    }

    public double SourceTimeAt(double x) {
        var output = _scale.ClampedTime(x);
        // The output time is held just short of the end, so a click at the end still maps into the
        // last clip. If there is no source time, the output time itself is returned.
        if (Sequence.SourceTime(Math.Min(output, Math.Max(0, Sequence.Duration - 1e-6))) is { } source) return source;

        return output;
    }

    public CGRect SlowStripRow => new(0, FilmRow.MinY, Width, SlowStripHeight + 5);

    public CGRect RectOfClip(int i) {
        var p = Sequence.Placed[i];
        var left = _scale.X(p.Start);
        var right = _scale.X(p.End);
        // The rectangle is inset 1 point on each side and is at least 2 points wide.
        return new CGRect(left + 1, FilmRow.MinY, Math.Max(right - left - 2, 2), FilmRow.Height);
    }

    public List<(EditSequence.Piece Piece, CGRect Rect)> Pieces(ZoomSegment z) => Sequence
        .Pieces(z.Start, z.End)
        .Select(p => {
            var left = _scale.X(p.Start);
            var right = _scale.X(p.End);
            return (p, new CGRect(left, ZoomRow.MinY + 3, Math.Max(right - left, 2), ZoomRow.Height - 6));
        })
        .ToList();

    public List<(EditSequence.Piece Piece, CGRect Rect)> Pieces(SlowMo spot) => Sequence
        .Pieces(spot.Start, spot.End)
        .Select(p => {
            var host = RectOfClip(p.ClipIndex);
            // The strip is clipped to within 1 point of its host clip's edges.
            var left = Math.Max(_scale.X(p.Start), host.MinX + 1);
            var right = Math.Min(_scale.X(p.End), host.MaxX - 1);
            return (p, new CGRect(left, FilmRow.MinY + 3, Math.Max(right - left, 2), SlowStripHeight));
        })
        .ToList();

    /// <summary>
    /// A click whose source is used by several clips yields one output time per use.
    /// </summary>
    public List<double> ClickTimes => _clicks.SelectMany(c => Sequence.OutputTimes(c)).ToList();

    /// The keyframes worth a tick, and the lead-in instant where the pan should start from where
    /// it was rather than jump, as edited output times.
    public List<(double At, double? From)> WebcamKeyframeMarks {
        get {
            if (_model.Edit.Webcam is not { Moves: true, Visible: true } w) return new();

            var sequence = Sequence;
            var marks = new List<(double, double?)>();
            for (var i = 0; i < w.Keyframes.Count; i++) {
                var k = w.Keyframes[i];
                // A keyframe yields one mark for each placed clip that contains its source time.
                foreach (var placed in sequence.Placed.Where(p => p.ContainsSource(k.T))) {
                    var at = placed.OutputTime(k.T);
                    if (i == 0) { marks.Add((at, null)); continue; }

                    // The lead-in length is capped by the gap to the previous keyframe. With Glide
                    // 0.5 and keyframes at 2.0 and 2.3, the lead-in starts at 2.3 - 0.3 = 2.0. It
                    // is null when that point falls outside the clip.
                    var glide = k.T - Math.Min(w.Glide, k.T - w.Keyframes[i - 1].T);
                    marks.Add((at, placed.ContainsSource(glide) ? placed.OutputTime(glide) : null));
                }
            }
            return marks;
        }
    }

    /// <summary>
    /// The points are top, right, bottom and left, at distance r from the centre.
    /// </summary>
    public static CGPoint[] Diamond(CGPoint c, double r) =>
        [new(c.X, c.Y - r), new(c.X + r, c.Y), new(c.X, c.Y + r), new(c.X - r, c.Y)];

    public void Displayed() {
        NeedsDisplay = false;
        PlacePlayhead();
    }

    /// <summary>
    /// Whole speeds print without decimals, such as 2×. Other speeds use up to six significant
    /// digits.
    /// </summary>
    public static string SpeedLabel(double speed) =>
        speed == CGMath.Rounded(speed) ? CFormat.Fixed(speed, 0) + "×" : CFormat.G(speed, 6) + "×";

    /// <summary>
    /// Speeds within 1e-9 of 1 count as normal.
    /// </summary>
    public static string SlowMoSpeedLabel(double speed) =>
        Math.Abs(speed - 1) < 0.000000001 ? "1× (Normal)" : SpeedLabel(speed);

    public static string DepthLabel(double scale) => (scale == CGMath.Rounded(scale) ? CFormat.Fixed(scale, 0) : CFormat.G(scale, 2)) + "×";

    public static string Label(double t, double step) {
        // For sub-second steps, the time is rounded to tenths before taking whole seconds, so
        // 75.97 becomes 76 and labels as 1:16.0 rather than 1:15.10.
        var s = (int) Math.Floor(step < 1 ? CGMath.Rounded(t * 10) / 10 : t);
        var head = string.Create(CultureInfo.InvariantCulture, $"{s / 60}:{s % 60:00}");
        return step < 1 ? head + string.Create(CultureInfo.InvariantCulture, $".{(int) CGMath.Rounded((t - s) * 10) % 10}") : head;
    }

    public List<(double At, double X, string Text)> RulerTicks() {
        var interval = _scale.TickInterval(64);
        var ticks = new List<(double, double, string)>();
        // Ticks start at the first interval multiple at or before the left edge, never below 0.
        // They stop past the duration, with a tiny tolerance, or past the view width.
        var t = Math.Max(0, Math.Floor(_scale.Time(0) / interval) * interval);
        while (t <= _scale.Duration + 0.000000001) {
            var x = _scale.X(t);
            if (x > Width) break;

            ticks.Add((t, x, Label(t, interval)));
            t += interval;
        }
        return ticks;
    }

    private void PlacePlayhead() {
        var scale = BackingScale;
        var x = _scale.X(Playhead);
        // The x position is snapped to device pixels. The playhead is hidden when it lies more
        // than its own width beyond either side. It starts at the marks row, or at the zoom row
        // when the marks row is hidden, and ends 1 point above the ruler's bottom.
        var snapped = CGMath.Rounded(x * scale) / scale;
        PlayheadHidden = snapped < -PlayheadWidth || snapped > Width + PlayheadWidth;
        var top = MarksRow.Height > 0 ? MarksRow.MinY : ZoomRow.MinY;
        PlayheadFrame = new CGRect(snapped - PlayheadWidth / 2, top, PlayheadWidth, RulerRow.MaxY - 1 - top);
    }
}
