using System;
using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

public sealed class RecordingEditorModel
{
    public const double MinimumCrop = 32;
    public const double NewZoomLength = 2;

    private RecordingEdit _edit;
    private Guid? _lastZoom;
    private Guid? _lastClip;
    private Guid? _slowMoSelection;

    public RecordingDocument Document { get; private set; }
    /// <summary>
    /// Every assignment bumps Generation, even one that stores an equal value. The constructor's
    /// assignment leaves it at 1.
    /// </summary>
    public RecordingEdit Edit { get => _edit; private set { _edit = value; Generation += 1; } }
    public int Generation { get; private set; }
    public RecordingEdit SavedEdit { get; private set; }

    private readonly EditHistory<RecordingEdit> _history = new();

    public IReadOnlySet<Guid> ZoomSelection => _zoomSelection;

    /// <summary>Single-selection bridge over <see cref="ZoomSelection"/>: setting collapses the set.</summary>
    public Guid? Selection { get => _lastZoom; set => SetZoomSelection(value is { } id ? [id] : [], value); }

    /// <summary>Touching a zoom drops the clip selection — one kind of object is edited
    /// at a time, so a stray block drag can never cut a clip.</summary>
    private HashSet<Guid> _zoomSelection = new();
    public IReadOnlySet<Guid> ClipSelectionSet => _clipSelection;
    private HashSet<Guid> _clipSelection = new();
    public Guid? ClipSelection
    {
        get => _lastClip;
        set => SetClipSelection(value is { } id ? [id] : [], value);
    }
    public Guid? SlowMoSelection
    {
        get => _slowMoSelection;
        set
        {
            var previous = _slowMoSelection;
            _slowMoSelection = value;
            // Reassigning the same id changes nothing and raises no notification.
            if (value == previous) { return; }
            if (value != null)
            {
                // Both clears run with notify off, so selecting a slow-mo raises exactly one
                // OnSelectionChange at the end of the setter.
                SetZoomSelection([], null, notify: false);
                SetClipSelection([], null, notify: false);
            }
            OnSelectionChange?.Invoke();
        }
    }

    /// <summary>The one place a zoom selection is rebound: non-empty also takes the
    /// other kinds off. The caller passes the last-touched id (see <see cref="LastOf"/>).</summary>
    private void SetZoomSelection(HashSet<Guid> ids, Guid? last, bool notify = true)
    {
        // An unchanged selection returns before any notification. When one kind clears the other
        // with an empty set, an already-empty selection therefore stays silent.
        if (ids.SetEquals(_zoomSelection) && last == _lastZoom) { return; }
        _zoomSelection = ids;
        _lastZoom = last;
        if (ids.Count > 0)
        {
            SetClipSelection([], null, notify: false);
            // Clearing SlowMoSelection raises OnSelectionChange itself, so returning here avoids a
            // second notification for the same change.
            if (_slowMoSelection != null) { SlowMoSelection = null; return; }
        }
        if (notify) { OnSelectionChange?.Invoke(); }
    }

    private void SetClipSelection(HashSet<Guid> ids, Guid? last, bool notify = true)
    {
        if (ids.SetEquals(_clipSelection) && last == _lastClip) { return; }
        _clipSelection = ids;
        _lastClip = last;
        if (ids.Count > 0)
        {
            SetZoomSelection([], null, notify: false);
            // Same as the zoom case: the slow-mo setter already notified, so returning keeps it to
            // one notification.
            if (_slowMoSelection != null) { SlowMoSelection = null; return; }
        }
        if (notify) { OnSelectionChange?.Invoke(); }
    }

    /// <summary>Replaces the set wholesale (shift-click range, lasso) with the given
    /// last-touched id; a non-empty set clears the other kinds.</summary>
    public void SelectZooms(IEnumerable<Guid> ids, Guid? last)
    {
        var set = new HashSet<Guid>();
        foreach (var id in ids) { set.Add(id); }
        SetZoomSelection(set, last);
    }

    /// <summary>The clip analogue of <see cref="SelectZooms"/>.</summary>
    public void SelectClips(IEnumerable<Guid> ids, Guid? last)
    {
        var set = new HashSet<Guid>();
        foreach (var id in ids) { set.Add(id); }
        SetClipSelection(set, last);
    }

    /// <summary>Cmd-click: toggles membership; an added id becomes the last-touched one.</summary>
    public void ToggleZoom(Guid id)
    {
        var ids = new HashSet<Guid>(_zoomSelection);
        // Removing the last-touched zoom hands that role to the remaining selected zoom latest in
        // timeline order, or to null when none remain.
        if (ids.Remove(id)) { SetZoomSelection(ids, _lastZoom == id ? LastOf(Edit.Zooms.Select(z => z.Id), ids) : _lastZoom); }
        else { ids.Add(id); SetZoomSelection(ids, id); }
    }

    public void ToggleClip(Guid id)
    {
        var ids = new HashSet<Guid>(_clipSelection);
        if (ids.Remove(id)) { SetClipSelection(ids, _lastClip == id ? LastOf(Edit.Clips.Select(c => c.Id), ids) : _lastClip); }
        else { ids.Add(id); SetClipSelection(ids, id); }
    }

    /// <summary>
    /// This returns the last id of the order that is also in the set, so timeline order decides. An
    /// empty set gives null.
    /// </summary>
    private static Guid? LastOf(IEnumerable<Guid> order, IReadOnlySet<Guid> ids)
    {
        Guid? last = null;
        foreach (var id in order) { if (ids.Contains(id)) { last = id; } }
        return last;
    }

    /// <summary>Any edit, after the model has refitted it.</summary>
    public Action? OnChange { get; set; }
    /// <summary>The selection changed.</summary>
    public Action? OnSelectionChange { get; set; }
    /// <summary>A refused keypress or click — host beeps.</summary>
    public Action? OnBeep { get; set; }

    public RecordingEditorModel(RecordingDocument document, RecordingEdit edit)
    {
        Document = document;
        var fitted = Fitted(edit, document);
        Edit = fitted;
        // Without a saved edit in the document, the fitted edit counts as saved, so
        // HasUnsavedChanges starts false.
        SavedEdit = document.SavedEdit ?? fitted;
    }

    public double Duration => Document.Duration;
    public EditSequence Sequence => Edit.Sequence;
    /// <summary>
    /// This compares with the equality RecordingEdit defines. Undoing back to the saved edit makes
    /// this false again.
    /// </summary>
    public bool HasUnsavedChanges => Edit != SavedEdit;

    public ZoomSegment? SelectedZoom =>
        _zoomSelection.Count == 1 && Selection is { } id ? Find(Edit.Zooms, z => z.Id == id) : null;
    public List<ZoomSegment> SelectedZooms => Edit.Zooms.Where(z => _zoomSelection.Contains(z.Id)).ToList();
    public ZoomSegment? LastSelectedZoom =>
        Selection is { } id ? Find(Edit.Zooms, z => z.Id == id) : null;

    public Clip? SelectedClip =>
        _clipSelection.Count == 1 && ClipSelection is { } id ? Find(Edit.Clips, c => c.Id == id) : null;
    public List<Clip> SelectedClips => Edit.Clips.Where(c => _clipSelection.Contains(c.Id)).ToList();
    public Clip? LastSelectedClip =>
        ClipSelection is { } id ? Find(Edit.Clips, c => c.Id == id) : null;

    public SlowMo? SelectedSlowMo =>
        SlowMoSelection is { } id ? Find(Edit.SlowMos, s => s.Id == id) : null;

    /// <summary>
    /// The struct constraint lets a miss return null rather than a default value.
    /// </summary>
    private static T? Find<T>(IEnumerable<T> items, Func<T, bool> match) where T : struct
    {
        foreach (var item in items) { if (match(item)) { return item; } }
        return null;
    }

    /// <summary>True while the host is mid-re-render: editing is disabled so no mutation races
    /// the worker.</summary>
    public bool IsFrozen { get; set; }

    /// <summary>Apply a mutation, clamped to this recording and refitted (<see cref="Fitted"/>) —
    /// the one place every edit passes through, so after this <c>Edit == Fitted(Edit, Document)</c>.
    /// Bracketed calls (<paramref name="continuing"/>) push ONE undo step for the gesture.</summary>
    public void Change(Mutation<RecordingEdit> body, bool continuing = false)
    {
        if (IsFrozen) { return; }
        // A plain call closes any open gesture, so it always records its own undo step, even in
        // the middle of a bracketed drag.
        if (!continuing) { _gestureOpen = false; }
        var next = Edit;
        body(ref next);
        next = Fitted(next, Document);
        // A mutation that fits back to the current edit leaves history, Generation and listeners
        // untouched.
        if (next == Edit) { return; }
        // Only the first change of a gesture records. Later continuing calls fold into that same
        // step, because _gestureOpen stays true until EndGesture, Undo, Redo or a plain call.
        if (!continuing || !_gestureOpen)
        {
            // First change of a step: remember where it began, so a gesture that
            // ends where it started can withdraw its step.
            _stepStart = (Edit, _history.Save());
            _history.Record(Edit);
        }
        _gestureOpen = true;
        Edit = next;
        DropStaleSelection();
        OnChange?.Invoke();
    }

    /// <summary>The one normalisation every edit passes: clamped to the recording, a webcam
    /// overlay and sound levels where the recording has them, the crop kept inside the frame,
    /// and no slow-mo slower than the frame rate allows.</summary>
    public static RecordingEdit Fitted(RecordingEdit edit, RecordingDocument document)
    {
        var fitted = edit.Clamped(document.Duration);
        // An existing overlay is kept; one is only added when the recording has a webcam and the
        // edit has none.
        if (document.Webcam is not null) { fitted.Webcam ??= new WebcamOverlay(); }
        // Two sound sources: a legacy edit gains its levels the moment the recording has them.
        if (document.HasTwoSounds) { fitted.Sound ??= new SoundLevels(); }
        // The crop is kept inside the frame and at least MinimumCrop in size.
        fitted.Crop = CropBox.Kept(fitted.Crop, document.Size, MinimumCrop);
        var slowest = SlowMo.Slowest(document.FrameRate);
        // The 1e-9 tolerance keeps a speed that equals the slowest up to rounding, so only speeds
        // truly below the limit are raised to it.
        if (fitted.SlowMos.Any(s => s.Speed < slowest - 1e-9))
        {
            fitted.SlowMos = fitted.SlowMos.Select(s =>
                s.Speed < slowest - 1e-9 ? s with { Speed = slowest } : s).ToValueArray();
        }
        return fitted;
    }

    /// <summary>The slowest allowed speed for this recording's frame rate.</summary>
    public double SlowestSlowMo => SlowMo.Slowest(Document.FrameRate);
    /// <summary>The available strength choices, from the shared set and the slowest allowed.</summary>
    public List<double> SlowMoSpeeds => SlowMo.SpeedChoices.Where(s => s >= SlowestSlowMo - 1e-9).ToList();

    /// <summary>Where the output picture sits at this recording's size.</summary>
    public CGRect Picture => Edit.Picture(Document.Size);
    /// <summary>The deepest zoom allowed (policy in <see cref="ZoomPlanner.MaxScale"/>).</summary>
    public double MaxZoomScale => Math.Max(ZoomSegment.Scales.Lowest,
        Math.Min(ZoomSegment.Scales.Highest, ZoomPlanner.MaxScale((int)Picture.Width)));


    /// <summary>Drop selected ids whose objects no longer exist (undo, deletes),
    /// and keep the last-touched id valid.</summary>
    private void DropStaleSelection()
    {
        var zooms = _zoomSelection.Where(id => Edit.Zooms.Any(z => z.Id == id)).ToHashSet();
        if (!zooms.SetEquals(_zoomSelection))
        {
            // Guid.NewGuid() stands in for a missing last id: a fresh Guid is never in the set, so
            // a null _lastZoom falls through to LastOf.
            SetZoomSelection(zooms, zooms.Contains(_lastZoom ?? Guid.NewGuid()) ? _lastZoom : LastOf(Edit.Zooms.Select(z => z.Id), zooms));
        }
        var clips = _clipSelection.Where(id => Edit.Clips.Any(c => c.Id == id)).ToHashSet();
        if (!clips.SetEquals(_clipSelection))
        {
            SetClipSelection(clips, clips.Contains(_lastClip ?? Guid.NewGuid()) ? _lastClip : LastOf(Edit.Clips.Select(c => c.Id), clips));
        }
        if (SlowMoSelection is { } spot && !Edit.SlowMos.Any(s => s.Id == spot))
        {
            SlowMoSelection = null;
        }
    }

    /// <summary>Ends the current gesture: the next edit starts a fresh undo step.</summary>
    public void EndGesture()
    {
        _gestureOpen = false;
        // A gesture that ended where it began leaves no undo step.
        if (_stepStart is { } step && step.Before == Edit) { _history.Load(step.History); }
        _stepStart = null;
    }
    private bool _gestureOpen;
    private (RecordingEdit Before, (RecordingEdit[] Undo, RecordingEdit[] Redo) History)? _stepStart;
    public bool CanUndo => _history.CanUndo;
    public bool CanRedo => _history.CanRedo;
    public (int Undo, int Redo) HistoryDepth => (_history.UndoStack.Count, _history.RedoStack.Count);

    /// <summary>Undo the last edit; any open gesture ends with it.</summary>
    public void Undo()
    {
        // A frozen model ignores undo, as it does edits, so history never moves while the host
        // re-renders.
        if (IsFrozen || !_history.Undo(Edit, out var previous)) { return; }
        Restore(previous);
    }

    /// <summary>Redo the last undone edit.</summary>
    public void Redo()
    {
        if (IsFrozen || !_history.Redo(Edit, out var next)) { return; }
        Restore(next);
    }

    private void Restore(RecordingEdit e)
    {
        Edit = e;
        // Restoring closes any open gesture and forgets its start, so a later EndGesture cannot
        // roll back across the undo.
        _gestureOpen = false;
        _stepStart = null;
        DropStaleSelection();
        OnChange?.Invoke();
    }

    // MARK: - Editing actions

    /// <summary>Replace the zooms with a fresh suggestion from the pointer track,
    /// recorded as one undo step.</summary>
    public void ResetZooms()
    {
        if (Document.Track is not { } track) { return; }
        // The selection is cleared before the zooms are replaced, since the suggested zooms do not
        // keep the old ids.
        Selection = null; // drops any stale single-block focus
        Change((ref RecordingEdit e) => { e.Zooms = ZoomPlanner.Suggest(track).ToValueArray(); e.ZoomsSuggested = true; });
    }

    /// <summary>Where ADDING a zoom at this time would land (null if impossible):
    /// inside a zoom with at least half a second on each side, a split of that zoom;
    /// inside a shorter stretch, a fresh block at its nearer end; otherwise a fresh block
    /// in the free gap around the moment (<paramref name="centred"/> = centred on it).
    /// <see cref="AddZoom"/> builds it.</summary>
    public ZoomPlacement? ZoomPlacementAt(double t, bool centred = false)
    {
        if (Sequence.Index(t) is not { } i) { return null; }
        var clip = Sequence.Placed[i];
        var s = clip.SourceTime(t);
        // A zoom hosts s on a half-open span [Start, End), so a moment exactly at a zoom's end
        // falls outside it.
        if (Find(Edit.Zooms, z => z.Start <= s + 1e-9 && s < z.End - 1e-9) is { } host)
        {
            // At least half a second on each side: split it.
            if (s - host.Start >= 0.5 - 1e-9 && host.End - s >= 0.5 - 1e-9)
            {
                // The half takes a fresh id from the constructor, while the host keeps its id and
                // is shortened in AddZoom.
                var half = new ZoomSegment(s, host.End, host.Scale, host.Focus, host.FollowsPointer);
                return new ZoomPlacement.Split(host.Id, s, half);
            }
            // Too short to split: open a new block at the nearer end.
            var nearStart = host.End - s < 0.5;
            return GapZoom(nearStart ? host.End : host.Start, nearStart, false, clip.Clip);
        }
        return GapZoom(s, true, centred, clip.Clip);
    }

    /// <summary>A fresh zoom of <see cref="NewZoomLength"/> (or the gap's room) in
    /// the free gap around source time <paramref name="s"/> inside <paramref name="clip"/> —
    /// or null when the gap there is under half a second, or the moment lies outside it.
    /// <paramref name="forward"/> = the span starts at the moment; <paramref name="centred"/>
    /// = the span sits around it.</summary>
    private ZoomPlacement? GapZoom(double s, bool forward, bool centred, Clip clip)
    {
        // The gap is measured just past the moment, on the side the span grows toward:
        // a zoom abutting at a shared boundary must not count as room for the one being added.
        var probe = forward ? s + 1e-6 : s - 1e-6;
        // The gap is bounded by both the neighbouring zooms and the clip, so a new zoom never
        // crosses a clip edge.
        var gapStart = Math.Max(Edit.Zooms.LastOrNull(z => z.End <= probe + 1e-9)?.End ?? 0, clip.Start);
        var gapEnd = Math.Min(Edit.Zooms.FirstOrNull(z => z.Start >= probe - 1e-9)?.Start ?? Duration, clip.End);
        if (gapEnd - gapStart < 0.5 - 1e-9) { return null; }
        // A probe outside the gap means the moment itself sits inside another zoom or beyond the
        // clip, so nothing is placed.
        if (probe < gapStart - 1e-6 || probe > gapEnd + 1e-6) { return null; }
        double start, end;
        if (centred)
        {
            start = Math.Max(gapStart, s - NewZoomLength / 2);
            end = Math.Min(start + NewZoomLength, gapEnd);
        }
        else if (forward)
        {
            start = s; // provisional: the size rule below may move it to gapEnd - NewZoomLength
            end = Math.Min(start + NewZoomLength, gapEnd);
        }
        else
        {
            start = Math.Max(gapStart, s - NewZoomLength);
            end = Math.Min(start + NewZoomLength, gapEnd);
        }
        // For example, with a gap of 5–8, a forward span from s = 7 first gives 7–8. Sliding back
        // makes it 6–8, so the block keeps its full length of 2 whenever the gap allows.
        if (end - start < NewZoomLength) // cut short by the gap: slide back
        {
            start = Math.Max(gapStart, end - NewZoomLength);
            end = Math.Min(start + NewZoomLength, gapEnd);
        }
        // Without a pointer track there is nothing to follow, so the zoom focuses on the centre of
        // the frame.
        var focus = Document.Track is null ? ZoomFocus.Point(Document.Size.Width / 2, Document.Size.Height / 2) : ZoomFocus.Auto;
        // A new zoom is capped at 2x. The floor of Scales.Lowest wins when MaxScale for a narrow
        // picture is lower.
        var scale = Math.Min(2.0, Math.Max(ZoomSegment.Scales.Lowest, ZoomPlanner.MaxScale((int)Document.Size.Width)));
        var segment = new ZoomSegment(start, end, scale, focus, Document.Track is not null);
        return new ZoomPlacement.New(segment);
    }

    /// <summary>Add a new zoom (see <see cref="ZoomPlacementAt"/>) and select it. False
    /// when the gap at <paramref name="t"/> is under what one needs.</summary>
    public bool AddZoom(double t, bool centred = false)
    {
        if (ZoomPlacementAt(t, centred) is not { } placement) { return false; }
        Change((ref RecordingEdit e) =>
        {
            var list = e.Zooms.ToList();
            if (placement is ZoomPlacement.Split split)
            {
                var i = list.FindIndex(z => z.Id == split.Id);
                if (i >= 0) { list[i] = list[i] with { End = split.At }; }
            }
            list.Add(placement.Zoom);
            e.Zooms = list.OrderBy(z => z.Start).ToValueArray();
        });
        // Selecting only after Change means DropStaleSelection, which runs inside Change, sees the
        // new zoom already present.
        Selection = placement.Zoom.Id;
        return true;
    }

    /// <summary>Split the clip at <paramref name="t"/>. A clip that was the only one
    /// selected hands its selection to the new piece.</summary>
    public bool Split(double t)
    {
        Guid? newId = null;
        // This is evaluated before the split, while Sequence still maps t to the clip being cut.
        var keepSelection = Sequence.Index(t) is { } i
            && Sequence.Placed[i].Clip.Id == ClipSelection
            && _clipSelection.Count == 1;
        Change((ref RecordingEdit e) => newId = e.Split(t));
        // Selection moves only when this clip was the sole selection; a multi-selection is left
        // alone.
        if (keepSelection && newId is { } id) { ClipSelection = id; }
        return newId.HasValue;
    }

    /// <summary>Remove the selected clips. False when nothing is selected or every clip is.</summary>
    public bool DeleteSelectedClip()
    {
        var ids = _clipSelection.ToList();
        // At least one clip must remain, so deleting all of them is refused.
        if (ids.Count == 0 || ids.Count >= Edit.Clips.Count) { return false; }
        // The selection is cleared first so the deleted ids are never held while Change notifies.
        ClipSelection = null;
        Change((ref RecordingEdit e) =>
        {
            foreach (var id in ids) { e.RemoveClip(id); }
        });
        return true;
    }

    /// <summary>Duplicate the one selected clip and select the copy.</summary>
    public bool DuplicateSelectedClip()
    {
        if (_clipSelection.Count != 1 || ClipSelection is not { } id) { return false; }
        Guid? copy = null;
        Change((ref RecordingEdit e) => copy = e.DuplicateClip(id));
        if (copy is { } copied) { ClipSelection = copied; }
        return copy.HasValue;
    }

    /// <summary>Delete whatever kind is selected; a refused clip delete beeps.</summary>
    public void DeleteSelection()
    {
        if (_zoomSelection.Count > 0) { DeleteSelectedZoom(); return; }
        if (SlowMoSelection.HasValue) { DeleteSelectedSlowMo(); return; }
        // Beep only when clips were selected and the delete was refused; an empty selection stays
        // silent.
        if (!DeleteSelectedClip() && _clipSelection.Count > 0) { OnBeep?.Invoke(); }
    }

    /// <summary>Apply a mutation to every selected clip.</summary>
    public void ChangeSelectedClip(Mutation<Clip> body, bool continuing = false)
    {
        var ids = _clipSelection.ToHashSet();
        if (ids.Count == 0) { return; }
        Change((ref RecordingEdit e) =>
        {
            var clips = e.Clips.ToArray();
            for (var i = 0; i < clips.Length; i++)
            {
                if (ids.Contains(clips[i].Id)) { body(ref clips[i]); }
            }
            e.Clips = (ValueArray<Clip>)clips;
        }, continuing);
    }

    /// <summary>Mute the selected clips, or unmute them when all are muted.</summary>
    public void ToggleSelectedClipsMuted()
    {
        // Mute unless every selected clip is already muted. With no selection, ChangeSelectedClip
        // returns before this value is used.
        var mute = !SelectedClips.All(c => c.Muted);
        ChangeSelectedClip((ref Clip c) => c.Muted = mute);
    }

    public void DeleteSelectedZoom()
    {
        var ids = _zoomSelection.ToHashSet();
        if (ids.Count == 0) { return; }
        Selection = null;
        Change((ref RecordingEdit e) => e.Zooms = e.Zooms.Where(z => !ids.Contains(z.Id)).ToValueArray());
    }

    /// <summary>Apply a mutation to every selected zoom.</summary>
    public void ChangeSelectedZoom(Mutation<ZoomSegment> body, bool continuing = false)
    {
        var ids = _zoomSelection.ToHashSet();
        if (ids.Count == 0) { return; }
        Change((ref RecordingEdit e) =>
        {
            var zooms = e.Zooms.ToArray();
            for (var i = 0; i < zooms.Length; i++)
            {
                if (ids.Contains(zooms[i].Id)) { body(ref zooms[i]); }
            }
            e.Zooms = (ValueArray<ZoomSegment>)zooms;
        }, continuing);
    }

    /// <summary>Where a new slow-mo section would go at this time: 1.5 s around the moment,
    /// kept inside the free gap and the clip. Null inside an existing section, or where
    /// the gap is under 0.3 s.</summary>
    public SlowMo? SlowMoPlacement(double t)
    {
        if (Sequence.Index(t) is not { } i) { return null; }
        var clip = Sequence.Placed[i];
        var s = clip.SourceTime(t);
        var section = Edit.SlowMos;
        // A moment inside an existing section gets no new one. That section is edited instead.
        if (section.Any(x => x.Start <= s + 1e-9 && s < x.End - 1e-9)) { return null; }
        var gapStart = Math.Max(section.LastOrNull(x => x.End <= s + 1e-9)?.End ?? 0, clip.Clip.Start);
        var gapEnd = Math.Min(section.FirstOrNull(x => x.Start >= s - 1e-9)?.Start ?? Duration, clip.Clip.End);
        if (gapEnd - gapStart < SlowMo.MinimumLength - 1e-9) { return null; }
        // For example, with a gap of 2–3 and s = 2.5, the section starts at 2, stops at 3 and
        // cannot slide further, so it is 1 s long. Any gap of at least 0.3 s gives a section that
        // fits in it.
        var start = Math.Max(gapStart, s - 0.75);
        var end = Math.Min(start + 1.5, gapEnd);
        if (end - start < 1.5)
        {
            start = Math.Max(gapStart, end - 1.5);
            end = Math.Min(start + 1.5, gapEnd);
        }
        // New sections start at half speed, or at the slowest the frame rate allows when that is
        // faster.
        return new SlowMo(start, end, Math.Max(0.5, SlowestSlowMo), true, true, false);
    }

    /// <summary>Add a new slow-mo section and select it. False when a fresh section can't
    /// fit at <paramref name="t"/> (inside one, or a gap too short).</summary>
    public bool AddSlowMo(double t)
    {
        if (SlowMoPlacement(t) is not { } spot) { return false; }
        // The list is re-sorted by start so the gap lookups in SlowMoPlacement stay valid.
        Change((ref RecordingEdit e) => e.SlowMos = e.SlowMos.Add(spot).OrderBy(s => s.Start).ToValueArray());
        SlowMoSelection = spot.Id;
        return true;
    }

    public void DeleteSelectedSlowMo()
    {
        if (SlowMoSelection is not { } id) { return; }
        SlowMoSelection = null;
        Change((ref RecordingEdit e) => e.SlowMos = e.SlowMos.Where(s => s.Id != id).ToValueArray());
    }

    /// <summary>Apply a mutation to the selected slow-mo section.</summary>
    public void ChangeSelectedSlowMo(Mutation<SlowMo> body, bool continuing = false)
    {
        if (SlowMoSelection is not { } id) { return; }
        Change((ref RecordingEdit e) =>
        {
            var list = e.SlowMos.ToArray();
            var i = Array.FindIndex(list, s => s.Id == id);
            if (i < 0) { return; }
            body(ref list[i]);
            e.SlowMos = list;
        }, continuing);
    }

    /// <summary>Adopt a saved edit and its document as the new saved state.</summary>
    public void DidSave(RecordingEdit edit, RecordingDocument document)
    {
        SavedEdit = edit;
        // Saving leaves undo history and the current edit alone. Only the comparison baseline
        // moves.
        Document = document;
    }

    /// <summary>What the camera path depends on: the zooms and the output picture.</summary>
    private (ValueArray<ZoomSegment> Zooms, CGRect Picture) CurrentCameraKey => (Edit.Zooms, Edit.Picture(Document.Size));
    private (ValueArray<ZoomSegment> Zooms, CGRect Picture)? _cameraKey;
    private PointerStyle? _pointerKey;

    public RecordingPaths Paths
    {
        get
        {
            // The pointer key ignores size and hiding: a size change only restyles the
            // held pointer path, without rebuilding the camera path.
            var pointer = Edit.Pointer with { Size = 1, Hidden = false };
            var pathsKey = CurrentCameraKey;
            var sameCamera = _cameraKey is { } held && held.Zooms == pathsKey.Zooms && held.Picture == pathsKey.Picture;
            if (_cachedPaths is { } cached && sameCamera && _pointerKey == pointer)
            {
                // When only the size differs, the held pointer path is restyled instead of
                // rebuilt.
                if (cached.Pointer is not { } path || path.Style.Size == Edit.Pointer.Size) { return cached; }
                var restyled = new RecordingPaths(cached.Camera, path.Restyled(Edit.Pointer.Size));
                _cachedPaths = restyled;
                return restyled;
            }
            // Camera unchanged: keep its path and rebuild only the pointer's.
            var heldCamera = sameCamera ? _cachedPaths?.Camera : null;
            var paths = new RecordingPaths(Edit, Document.Track, Document.Size, Duration, Document.Source.IsMaster, heldCamera);
            _cachedPaths = paths;
            (_cameraKey, _pointerKey) = (pathsKey, pointer);
            return paths;
        }
    }
    private RecordingPaths? _cachedPaths;

/// <summary>
/// A bounded set of undo and redo positions.
/// </summary>
public sealed class EditHistory<TState>
{
    private readonly List<TState> _undo = new();
    private readonly List<TState> _redo = new();

    /// <summary>The maximum number of undo positions kept.</summary>
    public int Limit { get; init; } = 200;

    public IReadOnlyList<TState> UndoStack => _undo;
    public IReadOnlyList<TState> RedoStack => _redo;

    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>
    /// Record an undo position.
    /// </summary>
    /// <param name="before">The state before the step.</param>
    public void Record(TState before)
    {
        _undo.Add(before);
        // Past Limit the oldest position is dropped, so with the default 200 the 201st record
        // discards the first.
        if (_undo.Count > Limit) { _undo.RemoveAt(0); }
        _redo.Clear(); // a fresh edit forks the timeline
    }

    /// <summary>
    /// Undo the last state.
    /// </summary>
    /// <param name="current">The current state.</param>
    /// <param name="previous">The state to restore.</param>
    public bool Undo(TState current, out TState previous)
    {
        previous = default!;
        if (_undo.Count == 0) { return false; }
        previous = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // The state being left is pushed for redo, and Redo mirrors this by pushing onto undo.
        // Neither clears the other stack.
        _redo.Add(current);
        return true;
    }

    /// <summary>
    /// Redo the last undone state.
    /// </summary>
    /// <param name="current">The current state.</param>
    /// <param name="next">The state to restore.</param>
    public bool Redo(TState current, out TState next)
    {
        next = default!;
        if (_redo.Count == 0) { return false; }
        next = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add(current);
        return true;
    }

    public (TState[] Undo, TState[] Redo) Save() => (_undo.ToArray(), _redo.ToArray());
    public void Load((TState[] Undo, TState[] Redo) saved)
    {
        _undo.Clear(); _undo.AddRange(saved.Undo);
        _redo.Clear(); _redo.AddRange(saved.Redo);
    }

    /// <summary>Drops the most recent undo entry — a step the caller is withdrawing.</summary>
    public bool DropLast(out TState dropped)
    {
        dropped = default!;
        if (_undo.Count == 0) { return false; }
        dropped = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        return true;
    }
}

/// <summary>
/// Placing a zoom.
/// </summary>
public abstract record ZoomPlacement(ZoomSegment Zoom)
{
    /// <summary>
    /// A new zoom.
    /// </summary>
    public sealed record New(ZoomSegment Segment) : ZoomPlacement(Segment);

    /// <summary>
    /// Splitting a zoom.
    /// </summary>
    public sealed record Split(Guid Id, double At, ZoomSegment Segment) : ZoomPlacement(Segment);
}
}
