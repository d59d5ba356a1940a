using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Clap.Core;

public sealed partial class RecordingTimeline
{
    /// <summary>Height of the scrubber alone.</summary>
    public const double BaseHeight = 132;

    /// <summary>The text drawn in the otherwise empty zoom row.</summary>
    public const string EmptyZoomRowText = "+  Point here and click to add a zoom";

    public const double MarkBarHeight = 28;
    public const double MarkPad = 3;
    /// <summary>
    /// The pitch is 31 points, so MarksRowHeight(2) = 3 + 62 = 65.
    /// </summary>
    public const double MarkPitch = MarkBarHeight + MarkPad;

    /// <summary>The marks row's height until it is given one.</summary>
    public const double DefaultMarksRowHeight = 79;

    public const double MarksRowMinimum = 34;
    public const double RowEdgeGrabOutside = 4, RowEdgeGrabInside = 3;

    /// <summary>Points per mouse notch.</summary>
    public const double WheelNotchPoints = 40;

    /// <summary>How long the knob stays through a burst of wheel motion.</summary>
    public const double MarksKnobLinger = 0.9;

    public const double SlowStripHeight = 16, SlowStripInset = MarkPad;

    public const double SnapDistance = 6, EdgeGrab = 5, BarGrabOutside = 4, BarGrabInside = 11;
    public const double RefitDuration = 0.28;
    public const double MoveThreshold = 5, LiftThreshold = 5, TrimThreshold = 3;

    /// <summary>How long a bar takes to reach its lane.</summary>
    public const double LaneGlide = 0.18;

    public const double PlayheadWidth = 13, PlayheadHeadHeight = 17;

    /// <summary>The marks row's room for the given number of lanes.</summary>
    public static double MarksRowHeight(int lanes) => MarkPad + lanes * MarkPitch;

    /// <summary>
    /// The model owns the marks and length; this class only derives lanes and geometry from it.
    /// </summary>
    private readonly RecordingEditorModel _model;
    private TimelineScale _scale;
    private double _playhead;

    /// <summary>
    /// The marks row's lanes while marks are held; a bar keeps its number
    /// while it moves.
    /// </summary>
    private Dictionary<Guid, int>? _heldLanes;

    private bool _marksLeanUp;
    private (CGPoint At, EditorModifiers Modifiers)? _lastDrag;
    private bool _cancelledPress;
    private double? _autoScroll;
    private bool _pointerInMarks;
    private int _knobHide;

    /// <summary>The recording's visible click times.</summary>
    private readonly List<double> _clicks;
    private Drag? _drag;
    private double? _snapGuide;
    private int _shownLaneCount;

    /// <summary>The scale's duration when the glide began, and when it began.</summary>
    private (double From, double Started)? _refit;

    private Lanes? _lanesKept;
    private (Dictionary<Guid, VideoMarkLanes.Wish> Wishes, List<Guid> Dropped)? _dropWishes;

    /// <summary>How long the row's height takes to glide to a new layout.</summary>
    public const double RevealDuration = 0.26;

    private (double From, double To, double Start, double FromZoom, double ToZoom)? _reveal;

    public TimelineScale Scale => _scale;

    public double Width { get; private set; }
    public double Height { get; private set; }

    public double Playhead {
        get => _playhead;
        set
        {
            // Setting the same time skips re-placing the playhead.
            if (value == _playhead)
                return;
            _playhead = value;
            PlacePlayhead();
        }
    }

    public CGRect PlayheadFrame { get; private set; }
    public bool PlayheadHidden { get; private set; }

    public Action<double>? OnScrub { get; set; }
    public Action? OnScaleChange { get; set; }
    public Action<double>? OnTrimEdge { get; set; }
    public Action? OnSlowMoDragEnd { get; set; }
    public Action<IReadOnlySet<Guid>>? OnMarkPicked { get; set; }
    public Action<IReadOnlySet<Guid>>? OnMarksPressed { get; set; }
    public Action<IReadOnlySet<Guid>>? OnDuplicateMarks { get; set; }
    public Action<double>? OnDrawAt { get; set; }

    /// <summary>The marks picked in the editor; every picked bar wears a ring.</summary>
    public IReadOnlySet<Guid> PickedMarks {
        get => _pickedMarks;
        set
        {
            // An equal set is ignored so observers don't trigger redraws. The incoming set is
            // copied with ToHashSet.
            if (_pickedMarks.SetEquals(value))
                return;
            _pickedMarks = value.ToHashSet();
            // No reveal scroll happens mid-drag, so the row doesn't jump under the pointer.
            if (_drag is null)
                RevealPickedMarks();
            NeedsDisplay = true;
        }
    }

    public Action? OnHeightWanted { get; set; }

    /// <summary>Called once dropping the handle has settled the row at its height.</summary>
    public Action<double>? OnMarksRowResized { get; set; }

    /// <summary>Reports a live resize starting and ending.</summary>
    public Action<bool>? OnLiveResize { get; set; }

    /// <summary>The height the marks row has been given, if any.</summary>
    public double? MarksRowSize { get; private set; }

    /// <summary>The handle, mid drag.</summary>
    public bool IsResizingMarks { get; private set; }

    /// <summary>How far the marks row has been scrolled, in points.</summary>
    public double MarksScroll { get; private set; }

    /// <summary>
    /// Held lanes exist only while marks are being dragged.
    /// </summary>
    public bool IsDraggingMarks => _heldLanes is not null;

    /// <summary>The marks a row drag is dragging; empty when it's dragging none.</summary>
    public IReadOnlySet<Guid> DraggedMarks => _drag switch
    {
        Drag.MoveMark { Spans: { } spans } => spans.Keys.ToHashSet(),
        Drag.ResizeMark { Spans: { } spans } => spans.Keys.ToHashSet(),
        _ => new HashSet<Guid>(),
    };

    /// <summary>Whether a drag is in progress, moved or not.</summary>
    public bool IsDragging => _drag is not null;

    /// <summary>Whether the press moved a mark, as opposed to selecting it.</summary>
    public bool IsMovingMarks => _drag is Drag.MoveMark { Moved: true };

    /// <summary>Whether marks are being moved or resized.</summary>
    public bool IsLiftingMarks => _drag is (Drag.MoveMark { Moved: true } or Drag.ResizeMark { Moved: true });

    /// <summary>Whether the held marks are drawn off their lanes, under the pointer.</summary>
    public bool MarksFloating { get; private set; }

    /// <summary>How far up the held marks are lifted, in points.</summary>
    public double MarksLift { get; private set; }

    /// <summary>Whether a landed bar is still gliding to its lane.</summary>
    public bool IsGlidingBars => _glides.Count > 0;
    public bool IsRefitting => _refit is not null;
    public bool IsRevealing => _reveal is not null;
    public bool IsAutoScrollingMarks => _autoScroll is not null;

    /// <summary>
    /// Whether anything is still moving. Whoever ticks the display may stop
    /// once it's false.
    /// </summary>
    public bool IsAnimating => IsRefitting || IsRevealing || IsGlidingBars || IsAutoScrollingMarks;

    public bool MarksKnobShown { get; private set; }

    /// <summary>The drag rectangle shown while one is being driven, if any.</summary>
    public Marquee? CurrentMarquee => (_drag as Drag.MarqueeDrag)?.Marquee;

    /// <summary>The clip being dragged and its current anchor and trimmed bounds, if any.</summary>
    public (Guid Id, double Anchor, double Start, int Handling)? MovingClip { get; private set; }

    public Hit Hovered {
        get => _hovered;
        private set
        {
            if (value == _hovered)
                return;
            _hovered = value;
            NeedsDisplay = true;
        }
    }

    public double? SnapGuide {
        get => _snapGuide;
        private set
        {
            if (value == _snapGuide)
                return;
            _snapGuide = value;
            NeedsDisplay = true;
        }
    }

    public TimelineCursor Cursor { get; private set; }

    public Action AlignmentFeedback { get; set; } = () => { };

    public double BackingScale { get; set; } = 2;

    public bool NeedsDisplay { get; set; } = true;

    private IReadOnlySet<Guid> _pickedMarks = new HashSet<Guid>();

    /// <summary>The tallest the marks row may stand.</summary>
    public double MarksRowLimit { get; set; } = double.MaxValue;

    public IReadOnlyDictionary<Guid, int> MarksLanding { get; private set; } = new Dictionary<Guid, int>();

    private VideoMarkLanes.Occupancy _stillLanes = new();
    private double[] _markSnapTargets = [];
    private readonly Dictionary<(Guid, int), (CGPoint Offset, double Started)> _glides = [];

    public IReadOnlyDictionary<Guid, CGPoint> LastLaneGlides { get; private set; } = new Dictionary<Guid, CGPoint>();

    /// <summary>Arranges for an action to run after the given number of seconds.</summary>
    public Action<double, Action> Later { get; set; } = (_, _) => { };

    private Hit _hovered = new Hit.Nothing();

    /// <summary>The scrubber's clock, in seconds: only ever subtracted, so the epoch's free.</summary>
    public Func<double> Clock { get; set; } = () => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    /// <summary>The lane each mark last settled in, with the span it had then.</summary>
    private readonly Dictionary<Guid, (int Lane, double Start, double End)> _laneBook = [];

    /// <summary>Marks that have left the edit since they were last settled.</summary>
    private readonly HashSet<Guid> _deletedLanes = [];
    private readonly Dictionary<int, int[]> _laneHistory = [];
    private readonly Queue<int> _laneHistoryOrder = [];

    /// <param name="width">How wide the timeline starts.</param>
    /// <param name="model">The document being edited; the row is a view onto it.</param>
    public RecordingTimeline(double width, RecordingEditorModel model, double height = BaseHeight, double? marksRowSize = null)
    {
        _model = model;
        Width = width;
        Height = height;
        // A non-finite size is ignored, and a finite one is raised to the minimum.
        MarksRowSize = marksRowSize is { } size && double.IsFinite(size)
            ? Math.Max(size, MarksRowMinimum)
            : null;
        _scale = new TimelineScale(model.Edit.Length, width, 1);
        _clicks = (model.Document.Track?.VisibleClicks ?? ValueArray<PointerTrack.Click>.Empty)
            .Select(c => c.T)
            .ToList();
        PlacePlayhead();
    }

    public void MouseMoved(CGPoint p)
    {
        // Hover, cursor and zoom ghost stay frozen while a drag is in progress.
        if (_drag is not null)
            return;
        Hovered = HitTest(p);
        UpdateCursor(p);

        ZoomSegment? zoom = Hovered is Hit.EmptyZoomRow
            ? _model.ZoomPlacementAt(_scale.ClampedTime(p.X), true)?.Zoom
            : null;
        // Only the ghost's bounds are compared, so the same placement does not cause a redraw.
        if (zoom?.Start != AddGhost?.Start || zoom?.End != AddGhost?.End)
        {
            AddGhost = zoom;
            NeedsDisplay = true;
        }
        PointMarks(MarksRow.Contains(p));
    }

    public void MouseExited()
    {
        if (_drag is null)
            Cursor = TimelineCursor.Arrow;
        Hovered = new Hit.Nothing();
        if (AddGhost.HasValue)
        {
            AddGhost = null;
            NeedsDisplay = true;
        }
        PointMarks(false);
    }

    /// <summary>The zoom that a click in the empty zoom row would add.</summary>
    public ZoomSegment? AddGhost { get; private set; }

    public bool ShowsEmptyZoomHint => _model.Edit.Zooms.IsEmpty && !AddGhost.HasValue;

    public void SetFrameSize(double width, double height)
    {
        // OnScaleChange fires only for a width change; height alone does not move the time scale.
        var widthChanged = width != Width;
        Width = width;
        Height = height;
        _scale.Width = width;
        _scale.Clamp();
        ClampMarksScroll();
        if (widthChanged)
            OnScaleChange?.Invoke();
        NeedsDisplay = true;
        PlacePlayhead();
    }

    public void EditChanged()
    {
        var length = _model.Edit.Length;
        // The duration is held still while a slow-down is dragged, and while a glide owns it. The
        // 1e-9 tolerance stops float noise from causing refits.
        if (Math.Abs(length - _scale.Duration) > 1e-9 && !HoldsScale && _refit is null)
        {
            _scale.Duration = length;
            _scale.Clamp();
            OnScaleChange?.Invoke();
            PlacePlayhead();
        }
        // The playhead is pulled back in when the edit gets shorter.
        Playhead = Math.Min(Playhead, length);
        ClampMarksScroll();

        var lanes = MarkLaneCount;
        // The scroll knob flashes only when lanes were added and the row can actually scroll.
        if (lanes > _shownLaneCount && MarksScrollRange > 0)
            ShowMarksKnob(true);
        _shownLaneCount = lanes;
        NeedsDisplay = true;
    }

    public bool? GlidesRefits { get; set; }
    public bool IsVisible { get; set; }

    /// <summary>
    /// Starts easing the scale toward the edit's new length, or catches it
    /// up at once when there's nothing to ease or the glide is off.
    /// </summary>
    private void RefitSmoothly()
    {
        // Clearing any glide first lets EditChanged catch the scale up at once; a glide still
        // pending would make it skip the duration.
        _refit = null;
        // When GlidesRefits is null, the timeline glides only while it is visible.
        if (Math.Abs(_model.Edit.Length - _scale.Duration) <= 1e-9 || !(GlidesRefits ?? IsVisible))
            EditChanged();
        else
            _refit = (_scale.Duration, Clock());
    }

    /// <summary>
    /// Advances the glide one step toward the current length, easing out.
    /// </summary>
    public bool RefitStep()
    {
        if (_refit is not (var from, var started))
            return false;
        // t is capped at 1, so a late tick lands exactly on the new length rather than
        // overshooting it.
        var t = Math.Min(1, (Clock() - started) / RefitDuration);
        // Cubic ease-out: fast at first, settling at the end. At t = 0.5 the scale has covered 1 −
        // 0.5³ = 0.875 of the way from the old duration to the new one.
        var eased = 1 - (1 - t) * (1 - t) * (1 - t);
        // The target is read on every step, so a length that changes again mid-glide is followed
        // from where the glide now stands.
        var to = _model.Edit.Length;
        _scale.Duration = from + (to - from) * eased;
        _scale.Clamp();
        NeedsDisplay = true;
        PlacePlayhead();
        OnScaleChange?.Invoke();
        if (t >= 1)
        {
            // The glide must be cleared before EditChanged runs, because EditChanged leaves the
            // duration alone while a refit is pending.
            _refit = null;
            EditChanged();
            return false;
        }
        return true;
    }

    private bool HoldsScale => _drag is Drag.MoveSlowMo or Drag.ResizeSlowMo;

    /// <summary>Whether a slow-down is being dragged.</summary>
    public bool IsDraggingSlowMo => _drag is Drag.MoveSlowMo or Drag.ResizeSlowMo;

    private EditSequence Sequence => _model.Sequence;

    public CGRect RulerRow => new(0, Height - 22, Width, 22);
    public CGRect FilmRow => new(0, Height - 22 - 6 - 54, Width, 54);

    /// <summary>
    /// The zoom row is always MarksRowMinimum tall and sits 8 points below the film.
    /// </summary>
    public CGRect ZoomRow => new(0, FilmRow.MinY - 8 - MarksRowMinimum, Width, MarksRowMinimum);

    /// <summary>
    /// The marks row takes whatever height is left and is clamped at 0 when the frame is too short.
    /// </summary>
    public CGRect MarksRow => new(0, 8, Width, Math.Max(0, ZoomRow.MinY - 6 - 8));

    public CGRect MarksWell => MarksRow.InsetBy(_scale.Inset - MarkPad, 0);

    /// <summary>The bar's height for its lanes: the scrubber alone when there are none.</summary>
    public double WantedHeight {
        get
        {
            var lanes = MarkLaneCount;
            // The 6 points are the gap between the zoom row and the marks row.
            return lanes == 0 ? BaseHeight : BaseHeight + 6 + ShownMarksHeight(lanes);
        }
    }

    /// <summary>
    /// The marks row's height for <paramref name="lanes"/>: room for at least
    /// one lane, no more than the row has been given, and within the limit.
    /// </summary>
    public double ShownMarksHeight(int lanes)
    {
        var cap = Math.Max(MarksRowMinimum, MarksRowLimit);
        var given = MarksRowSize is { } size ? Math.Max(size, MarksRowMinimum) : DefaultMarksRowHeight;
        // For example, 3 lanes need 3 + 3 × 31 = 96 points, but an ungiven row stops at 79. A row
        // always has room for at least one lane, even with no marks.
        return Math.Min(Math.Min(MarksRowHeight(Math.Max(1, lanes)), given), cap);
    }

    /// <summary>
    /// The marks' lanes, kept across generations while the marks' spans and
    /// order are unchanged.
    /// </summary>
    private Lanes CurrentLanes {
        get
        {
            var held = _heldLanes is not null;
            var marks = _model.Edit.Marks;
            var kept = _lanesKept;
            if (kept is not null && kept.Held == held)
            {
                if (kept.Generation == _model.Generation)
                    return kept;
                // Kept lanes are reused across a new generation only when nothing is held, no drop
                // is pending, and every mark has the same id, start and end in the same order. Any
                // difference forces a fresh layout.
                if (!held && _dropWishes is null && kept.Ids.Length == marks.Count)
                {
                    var same = true;
                    for (var i = 0; i < marks.Count && same; i++)
                        same = marks[i].Start == kept.Starts[i]
                            && marks[i].End == kept.Ends[i]
                            && marks[i].Item.Id == kept.Ids[i];
                    if (same)
                        return _lanesKept = kept with { Generation = _model.Generation };
                }
            }

            int[] numbers;
            if (_heldLanes is { } heldLanes)
            {
                numbers = new int[marks.Count];
                for (var i = 0; i < marks.Count; i++)
                    numbers[i] = heldLanes.TryGetValue(marks[i].Id, out var lane) ? lane : -1;
                // Marks without a held lane stack above the highest held one. With no marks,
                // DefaultIfEmpty makes next start at 0 instead of throwing.
                var next = numbers.DefaultIfEmpty(-1).Max() + 1;
                for (var i = 0; i < numbers.Length; i++)
                    if (numbers[i] < 0)
                        numbers[i] = next++;
            }
            else
            {
                numbers = SettledLanes(marks);
            }

            // There are one more lanes than the highest lane number. With no marks this gives zero
            // lanes, which MarkLaneCount and WantedHeight treat as "scrubber only".
            var byLane = new List<int>[numbers.DefaultIfEmpty(-1).Max() + 1];
            for (var i = 0; i < byLane.Length; i++)
                byLane[i] = [];
            for (var i = 0; i < marks.Count; i++)
                byLane[numbers[i]].Add(i);
            foreach (var lane in byLane)
                lane.Sort((a, b) => marks[a].Start == marks[b].Start
                    ? a.CompareTo(b)
                    : marks[a].Start.CompareTo(marks[b].Start));

            return _lanesKept = new Lanes(
                _model.Generation,
                held,
                numbers,
                byLane.Select(l => l.ToArray()).ToArray(),
                marks.Select(m => m.Id).ToArray(),
                marks.Select(m => m.Start).ToArray(),
                marks.Select(m => m.End).ToArray());
        }
    }

    /// <summary>
    /// Settles the marks into lanes, favouring the lanes they held before and
    /// reusing the answer for a layout that has been settled already.
    /// </summary>
    private int[] SettledLanes(IReadOnlyList<VideoMark> marks)
    {
        // Drop wishes apply to one settle only and are consumed here, so later layouts go back to
        // the lane book.
        var drop = _dropWishes;
        _dropWishes = null;

        var wishes = new VideoMarkLanes.Wish[marks.Count];
        var index = new Dictionary<Guid, int>(marks.Count);
        var hash = new HashCode();
        for (var i = 0; i < marks.Count; i++)
        {
            var mark = marks[i];
            index[mark.Id] = i;
            hash.Add(mark.Id);
            hash.Add(mark.Start);
            hash.Add(mark.End);

            if (drop is { } dropping && dropping.Wishes.TryGetValue(mark.Id, out var wish))
            {
                wishes[i] = wish;
                continue;
            }
            if (_laneBook.TryGetValue(mark.Id, out var booked))
                wishes[i] = booked.Start != mark.Start || booked.End != mark.End || _deletedLanes.Contains(mark.Id)
                    ? new VideoMarkLanes.Wish.Wants(booked.Lane, false)
                    : new VideoMarkLanes.Wish.Kept(booked.Lane);
            else
                wishes[i] = VideoMarkLanes.Wish.Fresh;
        }

        var key = hash.ToHashCode();
        int[] lanes;
        // Remembered layouts are keyed by ids and spans. They are bypassed while a drop is
        // settling, and the length check turns away an entry whose count no longer fits.
        if (drop is null && _laneHistory.TryGetValue(key, out var remembered) && remembered.Length == marks.Count)
        {
            lanes = remembered;
        }
        else
        {
            IReadOnlyList<int>? dropped = drop is { } dropped_
                ? [.. dropped_.Dropped.Where(index.ContainsKey).Select(id => index[id])]
                : null;
            lanes = VideoMarkLanes.Settle([.. marks.Select(m => (m.Start, m.End))], wishes, dropped, true);
        }

        // Only new keys join the eviction queue; an existing key just has its answer replaced, so
        // each key is queued once.
        if (_laneHistory.TryAdd(key, lanes))
            _laneHistoryOrder.Enqueue(key);
        else
            _laneHistory[key] = lanes;
        // At most 200 layouts are remembered, and the oldest are dropped first.
        while (_laneHistoryOrder.Count > 200)
            _laneHistory.Remove(_laneHistoryOrder.Dequeue());

        // A booked mark missing from the edit is noted as deleted. Its lane stays booked, so an
        // undo can put it back where it was.
        foreach (var id in _laneBook.Keys)
            if (!index.ContainsKey(id))
                _deletedLanes.Add(id);
        // Marks that have returned are no longer counted as deleted.
        _deletedLanes.RemoveWhere(index.ContainsKey);
        // Deleted entries are purged only once the book outgrows twice the mark count plus 64. For
        // example, 10 marks allow 84 entries before the purge.
        if (_laneBook.Count > 2 * marks.Count + 64)
        {
            foreach (var id in _deletedLanes)
                _laneBook.Remove(id);
            _deletedLanes.Clear();
        }
        for (var i = 0; i < marks.Count; i++)
            _laneBook[marks[i].Id] = (lanes[i], marks[i].Start, marks[i].End);
        return lanes;
    }

    /// <summary>Every mark with the lane it sits in.</summary>
    public List<(VideoMark Mark, int Lane)> MarkLanes()
    {
        var lanes = CurrentLanes;
        var marks = _model.Edit.Marks;
        var result = new List<(VideoMark Mark, int Lane)>(marks.Count);
        for (var i = 0; i < marks.Count; i++)
            result.Add((marks[i], lanes.Numbers[i]));
        return result;
    }

    public int MarkLaneCount => CurrentLanes.ByLane.Length;

    public int? LaneOf(Guid id)
    {
        var lanes = CurrentLanes;
        var i = Array.IndexOf(lanes.Ids, id);
        return i < 0 ? null : lanes.Numbers[i];
    }

    /// <summary>
    /// Lane 0 sits at the bottom of the row and each lane stands one pitch above the last.
    /// Scrolling pushes every lane upward.
    /// </summary>
    private double LaneTop(int lane) => MarksRow.MaxY - MarkPad - lane * MarkPitch + MarksScroll;

    /// <summary>The lanes at least partly in view: the first, and one past the last.</summary>
    public (int From, int To) VisibleMarkLanes {
        get
        {
            var row = MarksRow;
            var count = MarkLaneCount;
            if (!(row.Height > 0) || count == 0)
                return (0, 0);
            // A lane counts as visible while any part of its bar is in view. With no scroll, this
            // is floor(−31 / 31) = −1, which clamps to 0.
            var first = Math.Max(0, (int)Math.Floor((MarksScroll - MarkPad - MarkBarHeight) / MarkPitch));
            // The trailing +1 keeps a partly visible top lane. For example, a 79-point row with no
            // scroll gives ceil(76 / 31) + 1 = 4, capped at the lane count.
            var last = Math.Min(count, (int)Math.Ceiling((row.Height - MarkPad + MarksScroll) / MarkPitch) + 1);
            return first < last ? (first, last) : (0, 0);
        }
    }
}
