using System.Collections.Immutable;

namespace Clap.Core;

/// <summary>The timeline of an open recording's editor: the ruler, the clips
/// under it, and the lanes of zooms, slow-mos and marks.</summary>
public sealed partial class RecordingTimeline
{
    /// <summary>What the pointer took hold of.</summary>
    private abstract partial record Drag
    {
        public sealed record Scrub : Drag;
        public sealed record MoveZoom(Guid Id, int Clip, double Start, double Length, double DownX) : Drag;
        public sealed record ResizeZoom(Guid Id, int Clip, bool Left, double Edge, double DownX) : Drag;
        /// <summary>A drag of a clip's edge; <paramref name="Left"/> is its front edge.</summary>
        public sealed partial record ClipEdge(
            Guid Id, bool Left, double Edge, double DownX,
            double PointsPerSecond, EditSequence.PlacedClip Placed) : Drag;
    }

    /// <summary>A source moment, for the snap guide, shown only at a snap.</summary>
    private void ShowGuide(double? moment, int i) =>
        SnapGuide = !moment.HasValue || i >= Sequence.Placed.Count ? null
            : Sequence.Placed[i].OutputTime(moment.Value);

    /// <summary>Moves a slow-mo to <paramref name="start"/>, within the room
    /// its neighbours leave, snapping an edge of its card to the nearest spot
    /// edge when <paramref name="snaps"/> is on. Mutates the working edit.</summary>
    public void MoveSlowMo(Guid id, int i, double start, double length,
        EditSequence.PlacedClip @base, double pointsPerSecond, double? playheadMoment, bool snaps)
    {
        // The index can run past the placed clips. In that case nothing is changed and no guide is
        // shown.
        if (i >= Sequence.Placed.Count)
            return;
        // lo and hi bound the slow-mo's start and end in source time. If hi minus length falls
        // below lo, the clamp below settles on hi minus length.
        var (lo, hi) = SlowRoom(id, i);
        var held = start;
        double? guide = null;
        if (snaps)
        {
            // Whichever card edge is nearer the nearest spot edge wins.
            var dragStart = SnappedSpotEdge(held, Sequence.Placed[i], pointsPerSecond, playheadMoment);
            var dragEnd = SnappedSpotEdge(held + length, Sequence.Placed[i], pointsPerSecond, playheadMoment);
            // A tie in distance goes to the front edge. The end edge wins only when it alone
            // snapped or it is strictly nearer.
            if (dragStart is { } a && (dragEnd is null || a.Gap <= dragEnd.Value.Gap))
            {
                held = a.Value;
                guide = a.Value;
            }
            else if (dragEnd is { } b)
            {
                // The end edge snapped, so shift the start back by the length so the card keeps
                // its size.
                held = b.Value - length;
                guide = b.Value;
            }
        }

        // Clamping happens after snapping, so a snap can never carry the card past its neighbours.
        var clamped = Math.Min(Math.Max(held, lo), hi - length);
        // The guide shows only at a real snap. If the clamp moved the snapped value, the card is
        // not on the spot edge, so the guide is dropped.
        if (Math.Abs(clamped - held) > 1e-9)
            guide = null;
        _model.Change((ref RecordingEdit s) => s = s with
            {
                SlowMos = s.SlowMos.ReplaceFirst(
                    sel => sel.Id == id,
                    sel => sel with { Start = clamped, End = clamped + length }),
            }, continuing: true);
        ShowGuide(guide, i);
        NeedsDisplay = true;
    }

    public void ResizeSlowMo(Guid id, int i, bool left, double t,
        EditSequence.PlacedClip @base, double pointsPerSecond, double? playheadMoment, bool snaps)
    {
        if (i >= Sequence.Placed.Count || _model.Edit.SlowMos.FirstOrNull(sel => sel.Id == id) is not { } spot)
            return;
        var (lo, hi) = SlowRoom(id, i);
        // The left edge maps straight to source time. The right edge is routed around the other
        // slow-mos by EndMoment.
        var held = left ? @base.SourceTimeExtrapolating(t) : EndMoment(spot, t, i, hi);
        double? guide = null;
        if (snaps && SnappedSpotEdge(held, Sequence.Placed[i], pointsPerSecond, playheadMoment) is { } sn)
        {
            held = sn.Value;
            guide = sn.Value;
        }

        // Each edge stays at least 0.3 from the opposite edge. The left edge is also kept at or
        // above lo, and the right edge at or below hi.
        var clamped = left ? Math.Min(Math.Max(held, lo), spot.End - SlowMo.MinimumLength)
            : Math.Max(Math.Min(held, hi), spot.Start + SlowMo.MinimumLength);
        if (Math.Abs(clamped - held) > 1e-9)
            guide = null;
        _model.Change((ref RecordingEdit s) => s = s with
            {
                SlowMos = s.SlowMos.ReplaceFirst(
                    sel => sel.Id == id,
                    sel => left
                        ? sel with { Start = clamped }
                        : sel with { End = clamped }),
            }, continuing: true);
        ShowGuide(guide, i);
        NeedsDisplay = true;
    }

    /// <summary>The end a resize of a slow-mo's right edge would have,
    /// nearest in time to the held local <paramref name="t"/> — the other
    /// slow-mos are routed around.</summary>
    private double EndMoment(SlowMo spot, double t, int i, double hi)
    {
        var placed = Sequence.Placed[i];
        var others = _model.Edit.SlowMos.Where(s => s.Id != spot.Id).ToList();
        double Of(double end)
        {
            // The end is never taken shorter than SlowMo.MinimumLength before routing, so
            // Route always gets a nonempty span.
            var held = Math.Max(end, spot.Start + SlowMo.MinimumLength);
            return placed.OutputTime(SlowReach.Route(held, others, +1, spot.Start + SlowMo.MinimumLength));
        }
        var lo = spot.Start + SlowMo.MinimumLength;
        var hi2 = Math.Max(lo, hi);
        // Outside the searchable range, the result lands 1e-6 past the bound, so the caller's
        // clamp takes effect.
        if (t <= Of(lo)) return lo - 1e-6;
        if (t >= Of(hi2)) return hi2 + 1e-6;
        // This bisection assumes Of rises with the end. Sixty halvings shrink the interval by
        // 2^60, which is finer than double precision for any timeline range.
        for (var n = 0; n < 60; n++)
        {
            var mid = (lo + hi2) / 2;
            if (Of(mid) < t) lo = mid; else hi2 = mid;
        }
        return (lo + hi2) / 2;
    }

    /// <summary>Zooms the ruler by a pinch, about <paramref name="x"/>.</summary>
    public void Magnify(double magnification, double x)
    {
        StopReveal();
        // A magnification of 0.1 scales the zoom by 1.1, and -0.1 scales it by 0.9.
        _scale.ZoomTo(_scale.Zoom * (1.0 + magnification), x);            // ZoomTo clamps the result
        NeedsDisplay = true;
        OnScaleChange?.Invoke();
    }

    public void ScrollWheel(double deltaX, double deltaY, EditorModifiers modifiers,
        double x, double y = double.NaN)
    {
        // Scrolling — wheel, trackpad, or key — owns the ruler: the motion cancels
        // any reveal so the two never fight over the scroll.
        StopReveal();

        // A vertical scroll over the mark lane steps its rows while they overrun;
        // at the end of the rows the event falls through to the ruler.
        if (!modifiers.HasFlag(EditorModifiers.Ctrl) && MarksScrollRange > 0
            && MarksRow.Contains(new CGPoint(x, y)) && Math.Abs(deltaY) > Math.Abs(deltaX))
        {
            var before = MarksScroll;
            // Each WheelNotchPoints of deltaY moves the rows by one MarkPitch. A positive deltaY
            // scrolls the rows back.
            ScrollMarks(MarksScroll - deltaY * MarkPitch / WheelNotchPoints);
            // If the scroll did not change, the rows are at an end. The event falls through,
            // so the ruler takes it.
            if (MarksScroll != before)
            {
                if (_drag == null)
                    Pointed(new CGPoint(x, y));               // the card may have scrolled under the cursor
                else
                    Redrag();
                ShowMarksKnob(true);
                return;
            }
        }

        // The scale is saved before the change so that a zoom or pan clamped at a bound can be
        // detected by comparison.
        var before2 = _scale;
        // Ctrl + wheel zooms about the pointer, each notch proportionally.
        if (modifiers.HasFlag(EditorModifiers.Ctrl))
            _scale.ZoomTo(_scale.Zoom * (1.0 + deltaY * 0.01), x);
        else
        {
            // Otherwise the wheel pans along its dominant axis.
            var delta = Math.Abs(deltaX) > Math.Abs(deltaY) ? deltaX : deltaY;
            // The sign is flipped so the content follows the gesture.
            _scale.Scroll(-delta);
        }

        if (_scale == before2)
            return;                        // the zoom clamped at a bound; let the event through
        NeedsDisplay = true;
        OnScaleChange?.Invoke();
        // Redrag runs after OnScaleChange, so the held time resolves against the new scale.
        Redrag();                          // the held time followed the pan; re-resolve
        // Refresh the hover at the scrolled position.
        if (_drag == null && !double.IsNaN(y))
            Pointed(new CGPoint(x, y));
    }

    /// <summary>Recomputes the hover under a point and shapes the cursor for it.</summary>
    private void Pointed(CGPoint p)
    {
        // HitTest's result must be stored before UpdateCursor, which reads Hovered.
        Hovered = HitTest(p);       // model mutation first …
        UpdateCursor(p);            // … then read it
    }

    /// <summary>Puts the time <paramref name="t"/> in view, keeping the current scale.</summary>
    public void Follow(double t)
    {
        var before = _scale;
        _scale.Reveal(t);
        // Listeners are notified only when Reveal actually moved the view.
        if (_scale != before)
        {
            NeedsDisplay = true;
            OnScaleChange?.Invoke();
        }
    }

    // MARK: Accessibility

    public List<AccessibleElement> AccessibilityChildren()
    {
        var children = new List<AccessibleElement>();
        for (var i = 0; i < Sequence.Placed.Count; i++)
        {
            var placed = Sequence.Placed[i];
            var clip = placed.Clip;
            // Clips are numbered from 1 in placement order. Speed appears only when it differs
            // from 1 by more than 1e-6.
            var label = $"Clip {i + 1}, {Spoken(placed.Start)} to {Spoken(placed.End)}";
            if (Math.Abs(clip.Speed - 1.0) > 1e-6)
                label += ", " + CFormat.G(clip.Speed, 6) + " times speed";
            if (clip.Muted)
                label += ", muted";
            if (_model.ClipSelectionSet.Contains(clip.Id))
                label += ", selected";
            // The id is copied out of the loop so each activation selects its own clip.
            var id = clip.Id;
            children.Add(new(label, RectOfClip(i), true,
                () => { _model.ClipSelection = id; return true; }));
        }
        var zooms = _model.Edit.Zooms;
        for (var m = 0; m < zooms.Count; m++)
        {
            var segment = zooms[m];
            var pieces = Pieces(segment);
            // Segments with no visible piece are skipped, but the remaining items keep their
            // position in the list as their number.
            if (pieces.Count == 0)
                continue;
            var picked = _model.ZoomSelection.Contains(segment.Id);
            var label = $"Zoom {m + 1}, " +
                $"{CFormat.G(segment.Scale, 2)} times, " +
                $"{Spoken(pieces[0].Piece.Start)} to {Spoken(pieces[pieces.Count - 1].Piece.End)}" +
                $"{(picked ? ", selected" : "")}";
            children.Add(new(label, pieces[0].Rect, true,
                () => { _model.Selection = segment.Id; return true; }));
        }
        var slowMos = _model.Edit.SlowMos;
        for (var n = 0; n < slowMos.Count; n++)
        {
            var spot = slowMos[n];
            var pieces = Pieces(spot);
            if (pieces.Count == 0)
                continue;
            var pace = Math.Abs(spot.Speed - 1.0) < 1e-9 ? "normal speed" : CFormat.G(spot.Speed, 6) + " times";
            var label = $"Slow-mo {n + 1}, {pace}, " +
                $"{Spoken(pieces[0].Piece.Start)} to {Spoken(pieces[pieces.Count - 1].Piece.End)}" +
                $"{(_model.SlowMoSelection == spot.Id ? ", selected" : "")}";
            children.Add(new(label, pieces[0].Rect, true,
                () => { _model.SlowMoSelection = spot.Id; return true; }));
        }
        // Every visible mark, once however many bars it shows as.
        var shown = new HashSet<Guid>();
        foreach (var (mark, p, rect) in VisibleMarkBars())
        {
            // A mark split across several bars is announced once, at its first bar.
            if (!shown.Add(mark.Id))
                continue;
            var picked = PickedMarks.Contains(mark.Id);
            var id = mark.Id;
            children.Add(new(
                $"Mark: {MarkLabel(mark)}, {Spoken(p.Start)} to {Spoken(p.End)}" + (picked ? ", selected" : ""),
                rect.Intersection(MarksRow), true,
                () => { OnMarkPicked?.Invoke(new HashSet<Guid> { id }); return true; }));
        }
        children.Add(new("Playhead, " + Spoken(Playhead),
            new CGRect(_scale.X(Playhead) - 1, ZoomRow.MinY, 2, RulerRow.MaxY - ZoomRow.MinY),
            false, null));
        return children;
    }

    /// <summary>A time spoken the way a person says a length: "four minutes
    /// seven," not "four minutes seven decimal zero seconds."</summary>
    public static string Spoken(double t)
    {
        // The time is rounded to tenths before being split. For example, 247.04 becomes 247.0,
        // which gives 4 minutes and 7.0 seconds, spoken as "4 minutes 7 seconds".
        var tenths = CGMath.Rounded(t * 10) / 10;
        var minutes = (int)tenths / 60;
        var seconds = tenths - minutes * 60;
        // Whole seconds drop the decimal. For example, 61.24 rounds to 61.2, which is spoken as "1
        // minute 1.2 seconds".
        var secondsText = seconds == CGMath.Rounded(seconds)
            ? $"{(int)seconds} seconds" : CFormat.Fixed(seconds, 1) + " seconds";
        // Under a minute, only the seconds are said, with no "0 minutes".
        return minutes <= 0 ? secondsText : $"{minutes} minute{(minutes == 1 ? "" : "s")} {secondsText}";
    }

    /// <summary>Sets the zoom, about <paramref name="x"/>.</summary>
    public void SetZoom(double z, double x)
    {
        // ZoomTo keeps the time under x fixed while it zooms.
        _scale.ZoomTo(z, x);
        NeedsDisplay = true;
        OnScaleChange?.Invoke();
    }

    /// <summary>The colours of the marks and the slow-mos.</summary>
    public static readonly (double R, double G, double B) MarkColor = (0.56, 0.45, 1.0);
    public static readonly (double R, double G, double B) SlowColor = (0.96, 0.6, 0.16);

    private void DuplicateClip() => _model.DuplicateSelectedClip();
    private void DeleteClip() => _model.DeleteSelectedClip();
}
