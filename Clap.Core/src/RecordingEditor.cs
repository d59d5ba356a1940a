using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Clap.Core;

/// The whole recording editor except for its window, payload, and timer: everything that decides
/// what the window shows lives here, where it can be tested without a display.
///
/// The user's edit and what is shown part ways during an interactive edit. Dragging a mark
/// previews the change, but the settled rebuild waits until the drag ends.
public sealed partial class RecordingEditor
{
    private readonly Settings? _settings;
    private EditSequence _shownSequence;

    /// The moment a seek is heading for, until the player's clock reports back to it. The clock
    /// trails a seek, so without this the playhead lurches back to where playback already was
    /// after every skip.
    private double? _requested;

    /// Set while drawn marks are being changed quietly: the settled rebuild waits until the
    /// gesture ends.
    private bool _quietEdit;
    private bool _refreshOwed;
    private RecordingEdit? _plannedEdit;
    private bool _syncingMarks;
    private bool _marksGestureOpen;

    public RecordingEditorModel Model { get; }
    public RecordingTimeline Timeline { get; }
    public RecordingInspector Inspector { get; }
    public WebcamArea WebcamArea { get; } = new();
    public IEditorPlayer Player { get; }

    /// The timeline's clock. 0:00 is where the edited recording starts.
    public string TimeText { get; private set; } = "0:00.00";

    /// A short beep, for a change that was not made.
    public Action? OnBeep { get; set; }
    /// Ctrl+S from the keyboard.
    public Action? OnSaveRequested { get; set; }
    /// Playback is about to start: whatever changed the edit must reach the player first.
    public Action? OnWillPlay { get; set; }

    /// Crop mode opened or closed.
    public Action? OnCropModeChanged { get; set; }
    /// The placed clips changed: the preview retunes its audio.
    public Action? OnClipsChanged { get; set; }
    /// The plan changed otherwise: the preview redoes what follows the camera.
    public Action? OnPlanChanged { get; set; }

    /// Restores the loop the last run was left on; without settings looping starts off.
    public RecordingEditor(RecordingDocument document, RecordingEdit edit, IEditorPlayer player, Settings? settings = null, double timelineWidth = 600)
    {
        Model = new RecordingEditorModel(document, edit);
        Player = player;
        _settings = settings;
        Timeline = new RecordingTimeline(timelineWidth, Model, 132, settings?.RecordingMarksRowHeight);
        Inspector = new RecordingInspector(Model, settings);
        Model.OnChange = EditChanged;
        Model.OnSelectionChange = SelectionChanged;
        Model.OnBeep = () => OnBeep?.Invoke();
        Timeline.OnScrub = t => Seek(t, true);
        Timeline.OnSlowMoDragEnd = EditChanged;
        Timeline.OnTrimEdge = t => Seek(t, true);
        Timeline.OnMarkPicked = PickMarks;
        Timeline.OnDuplicateMarks = DuplicateMarks;
        Timeline.OnMarksPressed = ids =>
        {
            if (IsDrawing) OnSelectMarks?.Invoke(ids);
        };
        Timeline.OnDrawAt = _ => BeginDrawing();
        Timeline.OnHeightWanted = FitTimeline;
        Timeline.OnMarksRowResized = size => { if (_settings != null) _settings.RecordingMarksRowHeight = size; };
        Timeline.OnLiveResize = live => { IsLiveResizing = live; OnLiveResize?.Invoke(live); };
        if (Timeline.WantedHeight != Timeline.Height) Timeline.SetFrameSize(Timeline.Width, Timeline.WantedHeight);
        Inspector.Moment = () => MomentShown;
        Inspector.OnGoToMoment = GoToMoment;
        WebcamArea.OnChange = WebcamMoved;
        WebcamArea.OnEnd = Model.EndGesture;
        WebcamArea.OnSelect = () => Inspector.Select(RecordingInspector.Tab.Camera);
        IsLooping = settings?.RecordingLoops ?? false;
        _shownSequence = Model.Sequence;
    }

    // MARK: The clip's own speed, which plays back with its sound un-pitched

    /// Everything the clip bar shows, from the selection it acts on: a slow-mo if one is
    /// selected, else the selected clips.
    public sealed record ClipBarState(
        bool SpeedMenuShowsSlowMo, IReadOnlyList<string> SpeedItems, int SelectedSpeed,
        string SpeedToolTip, bool SpeedEnabled,
        bool MuteEnabled, bool Muted, string MuteToolTip, bool DeleteEnabled, string DeleteToolTip,
        bool SplitEnabled, bool SlowMoEnabled)
    {
        /// What the speed menu is titled: the selected item, or nothing.
        public string SelectedSpeedTitle =>
            SelectedSpeed >= 0 && SelectedSpeed < SpeedItems.Count ? SpeedItems[SelectedSpeed] : "";
    }

    public ClipBarState ClipBar
    {
        get
        {
            var slowMo = Model.SelectedSlowMo;
            var clips = slowMo == null ? Model.SelectedClips : new List<Clip>();
            var clip = slowMo != null ? null : Model.LastSelectedClip;
            var items = slowMo != null
                ? Model.SlowMoSpeeds.Select(s => "Slow-mo " + RecordingTimeline.SpeedLabel(s)).ToList()
                : Clip.SpeedChoices.Select(s => "Speed " + RecordingTimeline.SpeedLabel(s)).ToList();
            var tip = slowMo != null ? "The selected slow-mo’s speed"
                : clips.Count > 1 ? "The selected clips’ speed, all at once (their sound keeps its pitch)"
                : "The selected clip’s speed (its sound keeps its pitch)";
            int selected;
            if (slowMo != null)
            {
                var spot = slowMo.GetValueOrDefault();
                selected = Math.Max(0, Model.SlowMoSpeeds.FindIndex(s => Math.Abs(s - spot.Speed) < 0.000001));
            }
            else
            {
                double speed = clip?.Speed ?? 1;
                var choices = Clip.SpeedChoices.ToList();
                selected = choices.FindIndex(s => Math.Abs(s - speed) < 0.000001);
                if (selected < 0) selected = Math.Max(0, choices.IndexOf(1));
            }
            var what = slowMo != null ? "Slow-mo" : clips.Count > 1 ? $"{clips.Count} Clips" : "Clip";
            bool muted = slowMo != null ? slowMo.GetValueOrDefault().Muted
                : clips.Count > 0 && clips.All(c => c.Muted);
            // Several selected clips are named as such; one clip or slow-mo names its sound.
            string muteTip = clips.Count > 1
                ? (muted ? "Unmute the " : "Mute the ") + what
                : (muted ? "Unmute the " : "Mute the ") + what + "’s Sound";

            return new ClipBarState(
                SpeedMenuShowsSlowMo: slowMo != null, SpeedItems: items, SelectedSpeed: selected, SpeedToolTip: tip, SpeedEnabled: (slowMo != null || clip != null) && !IsSaving,
                MuteEnabled: (slowMo != null || clip != null) && Model.Document.Original != null && !IsSaving, Muted: muted, MuteToolTip: muteTip,
                DeleteEnabled: (slowMo != null || (clips.Count > 0 && clips.Count < Model.Edit.Clips.Count)) && !IsSaving, DeleteToolTip: "Delete the " + what,
                SplitEnabled: !IsSaving, SlowMoEnabled: !IsSaving);
        }
    }

    public void SplitTapped() => SplitAtPlayhead();
    public void SlowMoTapped() => SlowMoAtPlayhead();
    public void MuteTapped()
    {
        if (Model.SelectedSlowMo != null) { Model.ChangeSelectedSlowMo((ref SlowMo s) => s.Muted = !s.Muted); return; }
        Model.ToggleSelectedClipsMuted();
    }
    public void DeleteClipTapped()
    {
        if (Model.SelectedSlowMo != null) { Model.DeleteSelectedSlowMo(); return; }
        if (!Model.DeleteSelectedClip()) OnBeep?.Invoke();
    }
    public void SpeedChosen(int i)
    {
        if (Model.SelectedSlowMo != null)
        {
            var speeds = Model.SlowMoSpeeds;
            if (i < 0 || i >= speeds.Count) return;
            Model.ChangeSelectedSlowMo((ref SlowMo s) => s.Speed = speeds[i]);
            return;
        }
        if (i < 0 || i >= Clip.SpeedChoices.Count) return;
        double speed = Clip.SpeedChoices[i];
        Model.ChangeSelectedClip((ref Clip c) => c.Speed = speed);
    }

    /// Selects the slow-mo under the playhead if there is one; otherwise adds one there.
    public void SlowMoAtPlayhead()
    {
        double at = Timeline.Playhead;
        if (Model.Sequence.Index(at) is { } shown)
        {
            var media = Model.Sequence.Placed[shown].SourceTime(at);
            if (Model.Edit.SlowMos.FirstOrNull(s => s.Contains(media)) is { } spot)
            {
                Model.SlowMoSelection = spot.Id;
                return;
            }
        }
        if (!Model.AddSlowMo(at)) OnBeep?.Invoke();
    }

    public void SplitAtPlayhead()
    {
        if (!Model.Split(Timeline.Playhead)) OnBeep?.Invoke();
    }

    public bool IsPlaying => Player.Rate != 0;

    /// <summary>Whether a zoom's area is being edited on the preview: one zoom is selected
    /// (the one <see cref="AreaChanged"/> changes) and nothing plays.</summary>
    public bool EditsZoomArea => Model.SelectedZoom is not null && !IsPlaying;
    public bool IsLooping { get; private set; }
    public void SetLooping(bool on)
    {
        IsLooping = on;
        if (_settings != null) _settings.RecordingLoops = on;
    }

    /// The playhead stops where it was asked to, not where the player's clock last
    /// happened to report.
    public double ShownTime => _requested ?? Player.CurrentTime;

    /// The player reached the seek the pane asked for.
    public void SeekFinished() => _requested = null;

    // MARK: Transport

    public void TogglePlay()
    {
        if (IsPlaying) { Player.Rate = 0; return; }
        // Within 0.02s of the end, play restarts from the beginning rather than stopping at once.
        if (ShownTime >= Model.Edit.Length - 0.02) Seek(0, false);
        WillPlay();
        Player.Rate = 1;
    }

    // What starting playback needs first: a pending crop is applied and drawing ends.
    private void WillPlay()
    {
        ApplyCrop();
        EndDrawing();
        OnWillPlay?.Invoke();
    }

    /// Direction 0 pauses; otherwise playback runs that way, doubling its speed on each press up
    /// to 8 times. A rate the player can't play is refused with a beep.
    public void Shuttle(int direction)
    {
        if (direction == 0) { Player.Rate = 0; return; }
        double now = Player.Rate;
        // Doubles the rate while pressing the same way it already plays; a press against the
        // current direction, or from a pause, restarts at ±1. The result is kept within ±8, so
        // presses forward give 1, 2, 4, 8, 8.
        double rate = Math.Min(Math.Max(now != 0 && now > 0 == direction > 0 ? now * 2 : direction, -8), 8);
        // Forward rates up to 2 need no check; only faster forward play asks the player. Any
        // reverse play asks the player, at a stricter check above 2.
        bool fast = Math.Abs(rate) > 2;
        bool allowed = direction > 0 ? !fast || Player.CanPlayFastForward
            : fast ? Player.CanPlayFastReverse : Player.CanPlayReverse;
        // A press that would leave the rate as it was is refused too, so holding at 8 does nothing
        // more.
        if (!Player.HasItem || rate == now || !allowed || (direction <= 0 && ShownTime <= 0.02))
        {
            // Already at full speed, a repeated press stays silent rather than beeping.
            if (Math.Abs(now) != 8) OnBeep?.Invoke();
            return;
        }
        // Forward from a pause or from reverse at the very end starts over from 0, as playing
        // does.
        if (direction > 0 && now <= 0 && ShownTime >= Model.Edit.Length - 0.02) Seek(0, false);
        // Only starting from a pause needs the pending crop applied and drawing ended; changing a
        // running rate does not.
        if (now == 0) WillPlay();
        Player.Rate = rate;
    }

    /// Jumps to the next or previous clip start, or the end, from the time shown.
    public void GoToCut(int direction)
    {
        var cuts = Model.Sequence.Placed.Select(p => p.Start).ToList();
        cuts.Add(Model.Edit.Length);
        double now = ShownTime;
        double goal = direction >= 0
            ? cuts.FirstOrNull(c => c > now + 0.001) is { } next ? next : Model.Edit.Length
            : cuts.LastOrNull(c => c < now - 0.001) is { } prev ? prev : 0;
        Seek(goal, true);
        Timeline.Follow(goal);
    }

    // MARK: Seeking

    /// Clamps to the edit, and keeps the requested time shown until the player catches up.
    public void Seek(double t, bool pause)
    {
        if (pause) Player.Rate = 0;
        // Rounded through MediaTime so the requested time and the one the player lands on agree;
        // otherwise the shown time could disagree with where the player stops.
        double goal = MediaTime.FromSeconds(Math.Min(Math.Max(t, 0), Model.Edit.Length), 600_000).Seconds;
        TimeChanged(goal);
        // Set after TimeChanged, so the playhead shows the goal until SeekFinished clears it.
        _requested = goal;
        // Without an item the player is not asked; the goal still shows.
        if (Player.HasItem) Player.Seek(goal);
    }

    /// Steps by sixtieths of a second, pausing playback.
    public void Step(int frames)
    {
        Player.Rate = 0;
        // 60 frames is one second, so Shift+arrow steps a whole second.
        Seek(ShownTime + frames / 60.0, true);
    }

    /// Zooms the timeline around the playhead.
    public void ZoomTimeline(double factor) =>
        Timeline.SetZoom(Timeline.Scale.Zoom * factor, Timeline.Scale.X(Timeline.Playhead));

    // MARK: The playhead

    /// Moves the playhead and the time display; while playing, the timeline follows.
    public void TimeChanged(double t)
    {
        // A NaN or infinite clock report is ignored rather than moving the playhead.
        if (!double.IsFinite(t)) return;
        double length = Model.Edit.Length;
        Timeline.Playhead = Math.Min(Math.Max(t, 0), length);
        // Follow gets the raw time; the playhead itself is clamped to the edit.
        if (IsPlaying) Timeline.Follow(t);
        TimeText = Clock(Math.Min(Math.Max(t, 0), length)) + " / " + Clock(length);

        if (Model.Edit.Webcam is { Moves: true })
        {
            // During a drag the area is left as the user placed it rather than snapped to the
            // keyframed path.
            if (!WebcamArea.IsDragging) ShowWebcamArea(t);
            Inspector.MomentChanged(Moment(t));
        }
        else if (Model.Document.Webcam != null)
        {
            WebcamArea.IsPlaceholder = !CameraHasPicture(t);
        }

        // Skipped while the marks are being written back, so the pane isn't reloaded from the edit
        // it is sending.
        if (IsDrawing && !_syncingMarks) LoadDrawnMarks();
    }

    // MARK: Describing the edit

    /// Minutes, seconds and hundredths.
    public static string Clock(double t)
    {
        t = Math.Max(0, t);
        int seconds = (int)Math.Floor(t);
        // Hundredths are floored, not rounded, so 59.999 shows 0:59.99 rather than 1:00.00; 75.5
        // shows 1:15.50.
        return $"{seconds / 60}:{seconds % 60:00}.{(int)Math.Floor((t - seconds) * 100) % 100:00}";
    }

    public static string DurationText(double seconds)
    {
        int s = (int)CGMath.Rounded(Math.Max(0, seconds));
        // Under an hour it is m:ss (3599 gives 59:59); from an hour on h:mm:ss (3661 gives
        // 1:01:01).
        return s < 3600 ? $"{s / 60}:{s % 60:00}" : $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
    }

    /// The picture's size and the recording's duration.
    public string Subtitle
    {
        get
        {
            var p = Model.Picture;
            return $"{(int)p.Width} × {(int)p.Height} · {DurationText(Model.Document.Duration)}";
        }
    }

    // MARK: Syncing with the model

    /// After every edit.
    private void EditChanged()
    {
        // A quiet edit leaves the rebuild owed until the gesture ends.
        if (_quietEdit)
        {
            // The owed rebuild is done by MarksGestureEnded.
            _refreshOwed = true;
            return;
        }
        _refreshOwed = false;

        var sequence = Model.Sequence;
        // While a slow-mo is dragged the player isn't sought; only the shown time moves, and the
        // settled rebuild waits for OnSlowMoDragEnd.
        bool dragging = Timeline.IsDraggingSlowMo;
        double liveTime = ShownTime;
        var previous = _shownSequence;
        if (previous != sequence)
        {
            // The clip list is the same when only timing within the clips changed, such as a
            // slow-mo, so the same placed index still holds the same clip.
            bool sameClips = previous.Placed.Select(p => p.Clip)
                .SequenceEqual(sequence.Placed.Select(p => p.Clip));
            if (sameClips)
            {
                // With the same clips, the playhead keeps showing the same source moment.
                if (previous.Index(ShownTime) is { } oldIndex && oldIndex < sequence.Placed.Count)
                {
                    // Source time from the old placement, mapped back through the new one: the
                    // same recorded moment, at its new place in the edit.
                    double moment = sequence.Placed[oldIndex].OutputTime(previous.Placed[oldIndex].SourceTime(ShownTime));
                    if (dragging) liveTime = moment;
                    else if (Math.Abs(moment - ShownTime) > 0.000001) Seek(moment, false);
                }
            }
        }
        if (dragging)
        {
            Timeline.EditChanged();
            Inspector.Refresh();
            TimeChanged(Math.Min(liveTime, Model.Edit.Length));
            return;
        }
        // Compared with what was shown before this change, then updated, so the next edit compares
        // against this one.
        bool clipsChanged = !_shownSequence.Equals(sequence); _shownSequence = sequence;
        ShowWebcamArea();
        Timeline.EditChanged();
        FitTimeline();
        Inspector.Refresh();
        // While drawing, a change to the drawn marks alone does not redo the plan.
        bool drawnMarksOnly = IsDrawing && !clipsChanged
            && _plannedEdit is { } planned && OnlyDrawnMarksDiffer(planned, Model.Edit);
        // Recorded on every settled rebuild, whether or not the plan was redone.
        _plannedEdit = Model.Edit;
        if (clipsChanged) OnClipsChanged?.Invoke();
        else if (!drawnMarksOnly) OnPlanChanged?.Invoke();
        // Clamped, since the edit may now be shorter than the playhead.
        TimeChanged(Math.Min(ShownTime, Model.Edit.Length));
    }

    private static bool OnlyDrawnMarksDiffer(RecordingEdit a, RecordingEdit b)
    {
        // Equal marks mean the edits differ only if something else does; equal edits count as
        // "marks only" and so skip the replan.
        if (a.Marks.Equals(b.Marks)) return a == b;

        // Compare everything but the marks, then the redaction marks alone.
        var aNoMarks = a with { Marks = ValueArray.Create<VideoMark>() };
        var bNoMarks = b with { Marks = ValueArray.Create<VideoMark>() };
        if (aNoMarks != bNoMarks) return false;

        // Redaction marks change the rendered plan, so a change to any of them still needs a
        // replan; other marks do not.
        return a.Marks.Where(m => m.Item.Kind.IsRedaction).SequenceEqual(b.Marks.Where(m => m.Item.Kind.IsRedaction));
    }

    private void SelectionChanged()
    {
        if (Model.Selection != null || Model.SlowMoSelection != null)
            Inspector.Select(RecordingInspector.Tab.Timeline);
        Inspector.Refresh();
        Timeline.NeedsDisplay = true;
    }

    // MARK: The moment on the first movie's clock

    /// The recording's own moment under the playhead.
    public double MomentShown => Moment(ShownTime);

    /// <summary>
    /// A time the sequence can't map to the recording falls back to the edit's own time.
    /// </summary>
    private double Moment(double t) => Model.Sequence.SourceTime(Math.Min(Math.Max(t, 0), Model.Edit.Length)) ?? t;

    /// Seeks to the first place in the edit that shows the recording's moment s.
    public void GoToMoment(double s)
    {
        var outputs = Model.Sequence.OutputTimes(s);
        // A moment no clip shows leaves the playhead where it is.
        if (outputs.Count == 0) return;
        Seek(outputs[0], true);
    }

    // MARK: The webcam as a programme

    /// Shows the camera's area at the moment t (the shown time by default). It is hidden while
    /// saving, cropping or drawing, and when there is nothing to play.
    public void ShowWebcamArea(double? t = null, CGSize? canvas = null)
    {
        if (canvas is { } given) WebcamArea.Canvas = given;
        var size = WebcamArea.Canvas;

        // Sizes of 2 or less mean the preview has no room yet to place the box.
        if (Model.Document.Webcam == null || Model.Edit.Webcam is not { } overlay
            || !overlay.Visible || IsSaving || IsCropping || IsDrawing
            || !Player.HasItem || size.Width <= 2 || size.Height <= 2)
        {
            WebcamArea.Overlay = null;
            return;
        }
        WebcamArea.Overlay = overlay.Moves ? overlay.Placed(Moment(t ?? ShownTime), size) : overlay;
        WebcamArea.IsPlaceholder = !CameraHasPicture(t ?? ShownTime);
    }

    public bool CameraHasPicture(double t)
    {
        if (Model.Document.WebcamSpan is { } span)
            return RecordingRenderPlan.CameraCovers(span, Moment(t));
        return false;
    }

    /// A dragged or resized camera box. A moving camera gets a keyframe at the moment shown;
    /// otherwise the one stored area is replaced.
    public void WebcamMoved(WebcamOverlay overlay, bool continuing)
    {
        bool moves = Model.Edit.Webcam is { Moves: true };
        // A moving camera compares with the box shown at this moment, not with the stored overlay,
        // whose area is its first keyframe.
        bool unchanged = moves ? overlay == WebcamArea.Overlay : overlay == Model.Edit.Webcam;
        if (unchanged) return;

        if (moves)
        {
            // Read before the change, so the keyframe lands on the moment the drag was seen at.
            var s = MomentShown;
            Model.Change((ref RecordingEdit e) =>
            {
                if (e.Webcam is { } w)
                {
                    w.SetKeyframe(s, overlay);
                    e.Webcam = w;
                }
            }, continuing);
        }
        else
            Model.Change((ref RecordingEdit e) => e.Webcam = overlay, continuing);

        // One style for the whole edit, so reopening it starts where the last one left off.
        if (_settings != null) RecordingEditorSettings.SetRecordingWebcam(_settings, overlay.Style);
    }

    /// The zoom's area in the edited picture: an aim at its point, otherwise the camera's view
    /// at the moment shown, kept within the zoom's span.
    public CGRect AreaOf(ZoomSegment zoom)
    {
        return zoom.Focus.IsPoint && !zoom.FollowsPointer
            ? CameraPath.Area(new(zoom.Focus.X, zoom.Focus.Y), zoom.Scale, Model.Picture)
            : Model.Paths.Camera.View(Math.Max(zoom.Start,
                Math.Min(Math.Max(Model.Sequence.SourceTime(ShownTime) ?? zoom.Start, zoom.Start + 1), zoom.End - 1.0 / 60)));
    }

    /// The zoom area edited directly on the preview: its box dragged, or resized by a corner.
    /// The zoom becomes an aim at the area's centre, rounded to tenths.
    public void AreaChanged(CGPoint centre, double? scale, bool continuing)
    {
        if (Model.SelectedZoom is not { } zoom)
            return;
        // A new scale is kept between the smallest zoom scale and the model's maximum; a move
        // alone keeps the zoom's scale.
        double s = scale is { } v ? Math.Min(Math.Max(v, ZoomSegment.Scales.Item1), Model.MaxZoomScale) : zoom.Scale;
        var area = CameraPath.Area(centre, s, Model.Picture);
        Model.ChangeSelectedZoom((ref ZoomSegment z) => { z.Focus = ZoomFocus.Point(
            CGMath.Rounded(area.MidX * 10) / 10,
            CGMath.Rounded(area.MidY * 10) / 10);
            z.Scale = s; z.FollowsPointer = false; }, continuing);
    }

    public void AddZoomAtPlayhead()
    {
        if (!Model.AddZoom(Timeline.Playhead)) OnBeep?.Invoke();
        // The Timeline tab opens even when the zoom was refused.
        Inspector.Select(RecordingInspector.Tab.Timeline);
    }

    // MARK: Crop

    public CropAspect CropAspect { get; private set; }
    public CGRect? CropDraft { get; private set; }
    /// True while the crop box is out.
    public bool IsCropping => CropDraft != null;

    /// Opens crop mode with the whole picture selected, or applies the draft and closes it.
    public void ToggleCrop()
    {
        // Toggling off applies rather than cancels; Escape is what cancels.
        if (IsCropping) ApplyCrop();
        else BeginCrop();
    }

    public void BeginCrop()
    {
        if (IsSaving || IsCropping) return;
        EndDrawing();
        if (IsPlaying) Player.Rate = 0;
        Model.Selection = null;
        CropDraft = Model.Picture;
        CropAspect = CropAspect.Free;
        CropModeChanged();
    }

    /// Writes the draft into the edit as one change, and leaves crop mode.
    public void ApplyCrop()
    {
        if (CropDraft is not { } draft) return;
        // Cleared before the change, so the change's rebuild already sees crop mode closed.
        CropDraft = null;
        Model.Change((ref RecordingEdit e) => e.Crop = draft);
        CropModeChanged();
    }

    /// Leaves crop mode without changing the edit.
    public void CancelCrop()
    {
        if (!IsCropping) return;
        CropDraft = null;
        CropModeChanged();
    }

    /// A corner or an edge dragged on the preview.
    public void CropBoxDragged(CGRect box)
    {
        if (IsCropping) CropDraft = box;
    }

    private CGRect Whole => new(CGPoint.Zero, Model.Document.Size);

    /// Refits the current draft to the new aspect, within the picture.
    public void SetCropAspect(CropAspect aspect)
    {
        CropAspect = aspect;
        if (CropDraft is { } draft && CropAspects.Ratio(aspect, Model.Document.Size) is { } ratio)
            CropDraft = CropBox.Fitted(ratio, draft, Whole);
    }

    public void ResetCropBox()
    {
        if (!IsCropping) return;
        var whole = Whole;
        CropDraft = CropAspects.Ratio(CropAspect, whole.Size) is { } ratio
            ? CropBox.Fitted(ratio, whole, whole) : whole;
    }

    public void NudgeCropBox(double dx, double dy)
    {
        if (CropDraft is not { } draft) return;
        // Moves without resizing, kept within the whole picture.
        CropDraft = CropBox.Dragged(draft, CropBox.Grip.Move, dx, dy, Whole, null);
    }

    private void CropModeChanged()
    {
        ShowWebcamArea();
        OnCropModeChanged?.Invoke();
    }

    // MARK: Drawing — picking finished marks back onto the timeline, and editing their time yourself

    public bool IsDrawing { get; private set; }
    /// Drawing mode opened or closed.
    public Action? OnDrawingChanged { get; set; }
    /// The marks shown at the drawn moment, pushed to the preview pane while drawing.
    public Action<IReadOnlyList<ScratchItem>>? OnDrawnMarks { get; set; }
    /// Marks picked on the timeline, handed to the preview pane.
    public Action<IReadOnlySet<Guid>>? OnPickMarks { get; set; }
    public Action<IReadOnlySet<Guid>>? OnSelectMarks { get; set; }
    /// What the pane's selection holds while drawing; it replaces the picked marks.
    public Func<IReadOnlySet<Guid>?>? DrawnSelection { get; set; }
    /// The preview pane's clipboard: which mark each pasted one was copied from.
    public Func<IReadOnlyDictionary<Guid, Guid>>? CopiedFrom { get; set; }
    /// The ids the pane's last change touched.
    public Func<IReadOnlySet<Guid>?>? LastDrawnChange { get; set; }
    /// The clipboard's spans, for pasted marks whose source is no longer in the edit.
    public Func<IReadOnlyDictionary<Guid, (double Start, double End)>>? ClipboardSpans { get; set; }

    public double DrawnMoment { get; private set; }

    public bool IsLiveResizing { get; private set; }
    public Action<bool>? OnLiveResize { get; set; }

    private void LoadDrawnMarks(double? moment = null)
    {
        if (!IsDrawing) return;
        // The moment is taken on the recording's clock, so marks keep their place when clips move.
        DrawnMoment = moment ?? Moment(Timeline.Playhead);
        OnDrawnMarks?.Invoke(MarksShown(DrawnMoment));
    }

    /// D toggles drawing.
    public void ToggleDrawing()
    {
        if (IsDrawing) EndDrawing();
        else BeginDrawing();
    }

    public void BeginDrawing()
    {
        if (IsSaving || IsDrawing) return;
        // Cropping and drawing never overlap: a pending crop is applied first.
        if (IsCropping) ApplyCrop();
        if (IsPlaying) Player.Rate = 0;

        Model.Selection = null;
        IsDrawing = true;
        // A new drawing session starts with no gesture open.
        _marksGestureOpen = false;
        LoadDrawnMarks();
        ShowWebcamArea();
        OnDrawingChanged?.Invoke();
    }

    public void EndDrawing()
    {
        if (!IsDrawing) return;
        IsDrawing = false;
        _marksGestureOpen = false;
        // Nothing the drawing picked stays picked once it ends.
        OnSelectMarks?.Invoke(new HashSet<Guid>());
        Timeline.PickedMarks = new HashSet<Guid>();
        // Closes any undo group the drawing left open.
        Model.EndGesture();
        ShowWebcamArea();
        OnDrawingChanged?.Invoke();
    }

    /// The picture in points rather than pixels.
    public CGRect PictureWorld
    {
        get
        {
            var picture = Model.Picture;
            // Kept from 0 so an unset scale can't divide by zero.
            var ppp = Math.Max(Model.Document.PixelsPerPoint, 0.01);
            return new CGRect(picture.MinX / ppp, picture.MinY / ppp, picture.Width / ppp, picture.Height / ppp);
        }
    }

    /// The marks that show at a moment: the given one, else the drawn moment while drawing,
    /// else the playhead's.
    public IReadOnlyList<ScratchItem> MarksShown(double? moment = null)
    {
        double s = moment ?? (IsDrawing ? DrawnMoment : Moment(Timeline.Playhead));
        return [.. Model.Edit.Marks.Where(m => m.Shows(s)).Select(m => m.Item)];
    }

    /// The pane's marks changed while drawing: they are written into the edit at the drawn
    /// moment. A continuing gesture coalesces into one undo step.
    public void MarksDrawn(IReadOnlyList<ScratchItem> items, bool continuing)
    {
        if (IsSaving) return;
        var s = DrawnMoment;

        // Coalesce is true only on a gesture's first continuing change; that change opens a new
        // undo step, and the later ones join it.
        bool coalesce = continuing && !_marksGestureOpen;
        if (continuing) _marksGestureOpen = true;
        // A final change after continuing ones ends the gesture, joins its undo step and then
        // closes it.
        bool ended = !continuing && _marksGestureOpen;

        var copiedFrom = CopiedFrom?.Invoke() ?? new Dictionary<Guid, Guid>();

        // A continuing change that touches only non-redaction items is quiet: the rebuild
        // waits until the gesture ends.
        bool quiet = continuing && !coalesce
            && (LastDrawnChange?.Invoke() is { } changed
                && changed.All(id => items.Where(i => i.Id == id).Select(i => !i.Kind.IsRedaction).FirstOrDefault()));
        // The flags are cleared in finally so a throwing change can't leave later edits quiet.
        try
        {
            _quietEdit = quiet;
            _syncingMarks = true;
            // The change passes the flag to continue the gesture's undo step on every continuing
            // change after the first, and on the one that ends it.
            Model.Change((ref RecordingEdit e) => e.Marks = ValueArray.Create(Marks(e.Marks, items, s, copiedFrom).ToArray()), continuing && !coalesce || ended);
        }
        finally
        {
            _syncingMarks = false;
            _quietEdit = false;
        }
        if (ended)
        {
            _marksGestureOpen = false;
            Model.EndGesture();
            FitTimeline();
        }
    }

    /// The marks with the pane's items written in. Marks that were traced or show at s take the
    /// items in turn and keep their spans; other marks stay as they are. New items get a span:
    /// a pasted one copies its source's, else a new one at s.
    private List<VideoMark> Marks(IReadOnlyList<VideoMark> marks, IReadOnlyList<ScratchItem> items, double s,
        IReadOnlyDictionary<Guid, Guid> copiedFrom)
    {
        double length = Model.Duration;
        var byId = new Dictionary<Guid, VideoMark>(marks.Count);
        // TryAdd keeps the first of any duplicate ids.
        foreach (var m in marks) byId.TryAdd(m.Id, m);

        // Items matching a known mark take over, in their order, the marks that are traced or show
        // at s.
        var pickQueue = new Queue<ScratchItem>(items.Where(i => byId.ContainsKey(i.Id)));
        var traced = pickQueue.Select(i => i.Id).ToHashSet();
        var result = new List<VideoMark>(marks.Count + items.Count);
        var sawId = new HashSet<Guid>();
        foreach (var mark in marks)
        {
            // A duplicate id is kept only once.
            if (!sawId.Add(mark.Id)) continue;
            if (traced.Contains(mark.Id) || mark.Shows(s))
            {
                // When there are more traced or showing marks than matching items, the extra ones
                // drop: that is how a mark erased in the pane leaves the edit.
                if (pickQueue.TryDequeue(out var item) && byId.TryGetValue(item.Id, out var keep))
                    result.Add(new VideoMark(item, keep.Start, keep.End));
            }
            else result.Add(mark);
        }

        var unknown = items.Where(i => !byId.ContainsKey(i.Id)).ToList();
        IReadOnlyDictionary<Guid, (double Start, double End)>? stored = null;
        foreach (var item in unknown)
        {
            (double Start, double End)? from = null;
            if (copiedFrom.TryGetValue(item.Id, out var sourceId))
            {
                if (byId.TryGetValue(sourceId, out var src)) from = (src.Start, src.End);
                else
                {
                    // The clipboard is asked at most once, and only when a source has left the
                    // edit.
                    stored ??= ClipboardSpans?.Invoke() ?? new Dictionary<Guid, (double Start, double End)>();
                    if (stored.TryGetValue(sourceId, out var span)) from = span;
                }
            }
            // A pasted item whose source is found copies that span placed at s; otherwise a new
            // span starts at s. Both are kept within the recording's length.
            var (start, end) = from is { } o ? VideoMark.CopySpan(o, s, length) : VideoMark.NewSpan(s, length);
            result.Add(new VideoMark(item, start, end));
        }
        return result;
    }

    /// Numbers the step items the pane shows, from the order of the edit's marks with these
    /// items written in.
    public void NumberDrawnSteps(ScratchItem[] items)
    {
        if (!items.Any(i => i.Kind == ScratchKind.Step)) return;
        // Built the same way MarksDrawn writes them, so the numbers match what will be saved.
        var drawn = Marks(Model.Edit.Marks, items, DrawnMoment, CopiedFrom?.Invoke() ?? new Dictionary<Guid, Guid>());
        var ordered = VideoMark.Ordered(drawn);
        VideoMark.NumberSteps(ordered);
        var numbers = new Dictionary<Guid, string>();
        foreach (var m in ordered)
            if (m.Item.Kind == ScratchKind.Step) numbers.TryAdd(m.Id, m.Item.Text);
        for (int i = 0; i < items.Length; i += 1)
            if (items[i].Kind == ScratchKind.Step && numbers.TryGetValue(items[i].Id, out var n)) items[i].Text = n;
    }

    /// Copies the marks, offset a little, over the originals' own spans, and picks the copies.
    public void DuplicateMarks(IReadOnlySet<Guid> ids)
    {
        var originals = Model.Edit.Marks.Where(m => ids.Contains(m.Id)).ToList();
        // Nothing is added during a save or when no id matches.
        if (originals.Count == 0 || IsSaving) return;

        var ppp = Math.Max(Model.Document.PixelsPerPoint, 0.01);
        var area = PictureWorld;
        // The copies are offset by 16 points and kept within the picture.
        var items = ScratchCopies.Of([.. originals.Select(m => m.Item)], new CGPoint(16, 16))
            .Select(i => ScratchPicture.Normalized(i, area, ppp)).ToList();
        var copies = originals.Zip(items, (m, i) => new VideoMark(i, m.Start, m.End)).ToList();

        Model.Change((ref RecordingEdit e) => e.Marks = e.Marks.AddRange(copies));
        // The duplication is its own undo step, apart from any gesture.
        Model.EndGesture();
        PickMarks(copies.Select(c => c.Id).ToHashSet());
    }

    /// A finished mark picked on the timeline: seeks into it if it doesn't show at the
    /// playhead, and opens drawing with it picked.
    public void PickMarks(IReadOnlySet<Guid> ids)
    {
        if (Model.Edit.Marks.FirstOrNull(m => ids.Contains(m.Id)) is not { } mark) return;
        if (!mark.Shows(Moment(Timeline.Playhead)))
        {
            // Seeks a little inside the mark, 0.05s after its start but no later than 0.01s before
            // its end, so it shows at the new moment.
            var outputs = Model.Sequence.OutputTimes(Math.Min(mark.Start + 0.05, mark.End - 0.01));
            if (outputs is { Count: > 0 }) Seek(outputs[0], true);
        }
        BeginDrawing();
        // BeginDrawing does nothing while saving; picking then stops here.
        if (!IsDrawing) return;
        LoadDrawnMarks();
        OnPickMarks?.Invoke(ids);
        // The pane's own selection wins over the ids asked for when it has one.
        Timeline.PickedMarks = DrawnSelection?.Invoke() ?? ids;
    }

    /// A marks gesture settled: the owed rebuild is applied and the timeline fitted.
    public void MarksGestureEnded()
    {
        _marksGestureOpen = false;
        Model.EndGesture();
        if (_refreshOwed) EditChanged();
        FitTimeline();
    }

    /// Set by a host that resizes the timeline itself.
    public Action? OnTimelineHeightWanted { get; set; }

    /// Brings the timeline to the height it wants, but not while marks are being dragged.
    public void FitTimeline()
    {
        if (Math.Abs(Timeline.WantedHeight - Timeline.Height) <= 0.5
            || Timeline.IsDraggingMarks || _marksGestureOpen)
            return;
        if (OnTimelineHeightWanted != null) { OnTimelineHeightWanted(); return; }
        Timeline.SetFrameSize(Timeline.Width, Timeline.WantedHeight);
    }

    // MARK: Undo

    public void Undo()
    {
        if (IsSaving) return;
        // In crop mode undo discards the draft rather than undoing the edit.
        if (IsCropping) { CancelCrop(); return; }
        var before = Model.Edit.Marks;
        Model.Undo();
        // The marks before the undo are what tells which marks it changed.
        PickChangedMarks(before);
    }

    public void Redo()
    {
        if (IsSaving || IsCropping) return;
        var before = Model.Edit.Marks;
        Model.Redo();
        PickChangedMarks(before);
    }

    private void PickChangedMarks(IReadOnlyList<VideoMark> before)
    {
        if (!IsDrawing) return;
        var old = new Dictionary<Guid, VideoMark>();
        foreach (var m in before) old.TryAdd(m.Id, m);

        // Re-picks only the changed marks that show at the moment being drawn.
        LoadDrawnMarks();
        var s = DrawnMoment;
        var shown = Model.Edit.Marks
            .Where(m => (!old.TryGetValue(m.Id, out var was) || was != m) && m.Shows(s))
            .Select(m => m.Id).ToHashSet();
        // When nothing changed at the drawn moment, the pane's selection is left as it was.
        if (shown.Count == 0) return;
        OnSelectMarks?.Invoke(shown);
    }

    // MARK: Saving

    private VideoQuality _exportQuality;
    private bool _exportsGif;

    /// The save's quality and format, remembered in the settings when there are any.
    public VideoQuality ExportQuality
    {
        // Settings win over the field when there are any; the field still holds the last value
        // set.
        get => _settings?.RecordingExportQuality ?? _exportQuality;
        set
        {
            _exportQuality = value;
            if (_settings != null) _settings.RecordingExportQuality = value;
        }
    }

    public bool ExportsGif
    {
        get => _settings?.RecordingExportsGif ?? _exportsGif;
        set
        {
            _exportsGif = value;
            if (_settings != null) _settings.RecordingExportsGif = value;
        }
    }

    private RecordingExporter.GifOptions _gif = RecordingExporter.GifOptions.Default;

    public RecordingExporter.GifOptions Gif
    {
        get => _settings?.RecordingGif ?? _gif;
        set
        {
            _gif = value;
            if (_settings != null) _settings.RecordingGif = value;
        }
    }

    public CGSize GifSize => RecordingExporter.GifSize(Model.Edit, Model.Edit.Picture(Model.Document.Size).Size, Model.Document.PixelsPerPoint);

    /// What the save will write, as a headline and a detail line.
    public (string Promise, string Detail) SaveSays
    {
        get
        {
            static string Size(CGSize s) => $"{(int)s.Width} × {(int)s.Height}";
            if (ExportsGif)
                return ("Save & Copy writes a GIF",
                    $"{Size(GifSize)}, the recording's own size · {Gif.FrameRate} frames a second · no sound");
            var size = RecordingExporter.OutputSize(Model.Edit, Model.Edit.Picture(Model.Document.Size).Size, Model.Document.PixelsPerPoint, ExportQuality);
            return ("Save & Copy writes a " + ExportQuality.ShortLabel() + " video",
                Size(size) + " · 60 frames a second · " + (Model.Document.Original == null ? "no sound" : "with its sound"));
        }
    }

    // MARK: Shape

    public void ShapeChosen(int i)
    {
        if (i < 0 || i >= VideoShapes.AllCases.Count || IsSaving) return;
        var shape = VideoShapes.AllCases[i];
        Model.Change((ref RecordingEdit e) => e.Shape = shape);
    }

    public int ShapeIndex => VideoShapes.AllCases.ToList().IndexOf(Model.Edit.Shape);
    public string ShapeTitle => VideoShapes.Label(Model.Edit.Shape);

    /// The output size scaled down to fit the preview, in even pixels.
    public CGSize RenderSize(CGSize previewPixels)
    {
        var output = RecordingExporter.OutputSize(Model.Edit, Model.Picture.Size, Model.Document.PixelsPerPoint, ExportQuality);
        var area = new CGSize(Math.Max(16, previewPixels.Width), Math.Max(9, previewPixels.Height));
        // Never scaled up past the output size; the area is at least 16 × 9.
        double scale = Math.Min(1, Math.Min(area.Width / output.Width, area.Height / output.Height));
        // Halved, rounded and doubled to give even sizes, at least 2, as video encoders need.
        return new(Math.Max(2, CGMath.Rounded(output.Width * scale / 2) * 2), Math.Max(2, CGMath.Rounded(output.Height * scale / 2) * 2));
    }

    /// The whole recording's output size, fitted into the area, in even pixels.
    public CGSize CropStillSize(CGSize areaPixels)
    {
        var output = RecordingExporter.OutputSize(Model.Document.Size, ExportQuality);
        double scale = Math.Min(1, Math.Min(areaPixels.Width / output.Width, areaPixels.Height / output.Height));
        return new(Math.Max(2, CGMath.Rounded(output.Width * scale / 2) * 2), Math.Max(2, CGMath.Rounded(output.Height * scale / 2) * 2));
    }

    /// The edit without its crop, zooms, frame, shape and motion blur.
    public static RecordingEdit Uncropped(RecordingEdit edit)
    {
        // The record is copied, so the caller's edit is untouched.
        var e = edit;
        e.Crop = null;
        e.Zooms = ValueArray.Create<ZoomSegment>();
        // Frame is copied out, changed and put back as one value.
        var f = e.Frame; f.Enabled = false; e.Frame = f;
        e.Shape = VideoShape.Original;
        e.MotionBlur = 0;
        return e;
    }

    // MARK: Keys

    /// Whether the editor should see a key at all: not while typing, nor with Ctrl or Alt held.
    public static bool TakesKey(bool isTyping, EditorModifiers modifiers) =>
        !isTyping && (modifiers & (EditorModifiers.Ctrl | EditorModifiers.Alt)) == 0;

    /// Handles a key press; false if the key means nothing here.
    public bool HandleKey(EditorKey key, char? character = null, EditorModifiers modifiers = EditorModifiers.None)
    {
        if (IsSaving) return false;
        bool shift = modifiers.HasFlag(EditorModifiers.Shift);
        if (IsCropping)
        {
            // Shift nudges the crop by 10 instead of 1.
            double step = shift ? 10 : 1;
            switch (key)
            {
                case EditorKey.Return:
                case EditorKey.Enter:
                    ApplyCrop();
                    return true;
                case EditorKey.Escape:
                    CancelCrop();
                    return true;
                case EditorKey.LeftArrow:
                    NudgeCropBox(-step, 0);
                    return true;
                case EditorKey.RightArrow:
                    NudgeCropBox(step, 0);
                    return true;
                case EditorKey.UpArrow:
                    NudgeCropBox(0, -step);
                    return true;
                case EditorKey.DownArrow:
                    NudgeCropBox(0, step);
                    return true;
                case EditorKey.Backspace:
                case EditorKey.ForwardDelete:
                    // Delete keys are taken and do nothing while cropping.
                    return true;
            }
        }
        if (IsDrawing)
        {
            if (key == EditorKey.Space)
            {
                TogglePlay();
                return true;
            }
            // D closes drawing only without modifiers.
            if (modifiers == EditorModifiers.None && key == EditorKey.Character && character is 'D' or 'd')
            {
                EndDrawing();
                return true;
            }
            // While drawing, other keys go to the pane; only Ctrl shortcuts fall through to the
            // editor.
            if (key != EditorKey.Character || !modifiers.HasFlag(EditorModifiers.Ctrl)) return false;
        }
        switch (key)
        {
            case EditorKey.Space:
                TogglePlay();
                break;
            case EditorKey.LeftArrow:
                Step(shift ? -60 : -1);
                break;
            case EditorKey.RightArrow:
                Step(shift ? 60 : 1);
                break;
            case EditorKey.UpArrow:
                GoToCut(-1);
                break;
            case EditorKey.DownArrow:
                GoToCut(1);
                break;
            case EditorKey.Home:
                Seek(0, true);
                break;
            case EditorKey.End:
                Seek(Model.Edit.Length, true);
                break;
            case EditorKey.Backspace:
            case EditorKey.ForwardDelete:
                Model.DeleteSelection();
                break;
            case EditorKey.Escape:
                Model.Selection = null;
                Model.ClipSelection = null;
                Model.SlowMoSelection = null;
                break;
            default:
                bool plain = (modifiers & (EditorModifiers.Ctrl | EditorModifiers.Alt)) == 0;
                bool ctrl = modifiers.HasFlag(EditorModifiers.Ctrl);
                char c = character is { } typed ? char.ToLowerInvariant(typed) : '\0';
                if (plain && c == 'z') AddZoomAtPlayhead();
                else if (plain && c is 'j' or 'k' or 'l') Shuttle(c == 'j' ? -1 : c == 'k' ? 0 : 1);
                else if (plain && c == 's') SplitAtPlayhead();
                else if (plain && c == 'm') SlowMoAtPlayhead();
                else if (plain && c == 'c') ToggleCrop();
                else if (plain && c == 'd') ToggleDrawing();
                else if (ctrl && c == 'z' && shift) Redo();
                else if (ctrl && c == 'z') Undo();
                else if (ctrl && c == 'y') Redo();
                else if (ctrl && c == 's') OnSaveRequested?.Invoke();
                else if (ctrl && c == 'd')
                {
                    if (!Model.DuplicateSelectedClip()) OnBeep?.Invoke();
                }
                else if (ctrl && c == 'l') SetLooping(!IsLooping);
                else if (ctrl && c is '+' or '=') ZoomTimeline(1.5);
                else if (ctrl && c == '-') ZoomTimeline(2.0 / 3);
                else return false;
                break;
        }
        return true;
    }

    // MARK: Saving

    public bool IsSaving { get; private set; }

    /// Starts a save: applies a pending crop, ends drawing, pauses, and builds the export job.
    /// Null while a save runs, or with the error set when the job could not be made.
    public SaveRun? BeginSave(
        IReadOnlyDictionary<int, PointerImage> cursors, string root, bool interpolates, out Exception? error)
    {
        error = null;
        if (IsSaving) return null;
        ApplyCrop();
        EndDrawing();
        Player.Rate = 0;
        // A copy of the document, so the save works on its own copy while the window's document
        // can change.
        var document = Model.Document with { };
        var edit = Model.Edit;

        RecordingExporter.Job job;
        try
        {
            RecordingExporter.Job render;
            if (!ExportsGif)
                render = document.ExportJob(edit, ExportQuality, cursors, Model.Paths.Camera, root, interpolates);
            else
            {
                // A GIF uses the default video quality, its own size, and a copy of the job, so
                // setting the GIF options doesn't touch the job that was made.
                render = document.ExportJob(edit, default, cursors, Model.Paths.Camera, root, interpolates, RecordingExporter.GifSize(edit, edit.Picture(document.Size).Size, document.PixelsPerPoint)) with { Gif = Gif, Name = document.Title };
            }
            job = render;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            error = e;
            return null;
        }
        // Saving is only set once the job exists, so a failed job leaves the editor usable.
        SetSaving(true);
        return new SaveRun(document, edit, job, ExportQuality);
    }

    /// What a saved recording reports: its kept length, the quality and what the edit used.
    private static Dictionary<string, object> ExportFacts(RecordingEdit edit, VideoQuality quality, bool hasWebcam) => new()
    {
        ["kind"] = "recording",
        ["format"] = "mp4",
        ["seconds"] = Analytics.Seconds(edit.Length),
        ["quality"] = SwiftRawValue.Of(quality),
        ["clips"] = edit.Clips.Count,
        ["zooms"] = edit.Zooms.Count,
        ["slow_mos"] = edit.SlowMos.Count,
        ["marks"] = edit.Marks.Count,
        ["frame"] = edit.Frame.Enabled,
        ["showcase"] = edit.Frame.Enabled ? FrameSettings.RawValue(edit.Frame.Showcase) : "none",
        ["camera"] = hasWebcam && edit.Webcam is { Visible: true },
    };

    /// Ends a save. With a written file the document keeps the edit and the export's facts are
    /// returned; without one the unsaved project is discarded.
    public Dictionary<string, object>? FinishSave(SaveRun run, string? file, Exception? failure)
    {
        SetSaving(false);
        if (file != null)
        {
            try
            {
                // A video save records its file with the document; a GIF only keeps the edit.
                if (run.Job.Gif == null) run.Document.Saved(run.Edit, file); else run.Document.KeepEdit(run.Edit);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Keeping the edit is best effort; the written file stands.
            }
            // Done even when keeping the edit failed.
            Model.DidSave(run.Edit, run.Document);
            var facts = ExportFacts(run.Edit, run.Quality, run.Document.Webcam != null);
            if (run.Job.Gif is { } gif)
            {
                facts["format"] = "gif";
                facts["gif_width"] = (int)run.Job.Plan.OutputSize.Width;
                facts["gif_height"] = (int)run.Job.Plan.OutputSize.Height;
                facts["gif_fps"] = gif.FrameRate;
            }
            return facts;
        }
        run.Document.DiscardUnsavedProject();
        return null;
    }

    private void SetSaving(bool saving)
    {
        IsSaving = saving;
        // Freezing the model blocks edits for the whole save.
        Model.IsFrozen = saving;
        // The webcam area is hidden while saving.
        ShowWebcamArea();
    }

    // MARK: What the window is allowed to open

    /// The movie file extensions the editor opens. Anything with a URL scheme is refused.
    public static readonly IReadOnlySet<string> MovieExtensions = new HashSet<string>
    {
        "mov", "qt", "mp4", "m4v", "mpg", "mpeg", "mpe", "m2v", "m2ts", "mts", "ts",
        "avi", "dv", "3gp", "3gpp", "3g2", "3gp2", "webm", "mkv", "wmv",
    };

    public static bool CanOpen(string path)
    {
        // Any path with a URL scheme is refused before its extension is looked at.
        if (path.Contains("://", StringComparison.Ordinal)) return false;
        var ext = System.IO.Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        return MovieExtensions.Contains(ext);
    }

    // MARK: The edit leaving the window without saving it

    /// The discard question, phrased about the video the window has.
    public static (string Message, string Information) DiscardQuestion(string title) =>
        ("Save your edit of “" + title + "”?",
         "If you don’t, the changes are lost. The recording itself is never changed.");

    public sealed record SaveRun(RecordingDocument Document, RecordingEdit Edit, RecordingExporter.Job Job, VideoQuality Quality);

    public static readonly (string Text, string Info) OriginalGoneNotice =
        ("The recording this was edited from is gone", "Editing this copy as a video of its own");

    /// Save & Copy first, so it is where Return leads.
    public static readonly IReadOnlyList<string> DiscardButtons = ["Save & Copy", "Don’t Save", "Cancel"];

    /// The headline of a save failure.
    public static string SaveErrorTitle(string title) => "Couldn’t save “" + title + "”";
}
