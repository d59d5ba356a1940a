namespace Clap.Core;

public sealed partial class RecordingInspector
{
    /// <summary>Sets the selected zoom or zooms to the depth <paramref name="v"/>.</summary>
    public void SetDepth(double v, bool continuing = false) => _model.ChangeSelectedZoom((ref ZoomSegment z) => z.Scale = v, continuing);

    /// <summary>Flips <see cref="ZoomSegment.FollowsPointer"/> for the selected zoom(s) - off when they're all already on, so clicking brings them in line.</summary>
    public void ToggleFollow()
    {
        // If any selected zoom doesn't follow, all of them are turned on; they are turned off only
        // when all already follow. With nothing selected, All is true, so on is false.
        var on = !_model.SelectedZooms.All(z => z.FollowsPointer);
        _model.ChangeSelectedZoom((ref ZoomSegment z) => z.FollowsPointer = on);
    }

    /// <summary>Removes the selected zoom or zooms.</summary>
    public void PressDeleteZoom() => _model.DeleteSelectedZoom();

    /// <summary>Sets the selected slow-mo's speed to <c>SlowMoSpeeds[i]</c> - out of range changes nothing.</summary>
    public void ChooseSlowSpeed(int i)
    {
        // Checked before indexing, so an index past the list changes nothing instead of throwing.
        if (i < 0 || i >= _model.SlowMoSpeeds.Count) return;
        // The lambda indexes the same list the bounds check just used.
        var speeds = _model.SlowMoSpeeds;
        _model.ChangeSelectedSlowMo((ref SlowMo s) => s.Speed = speeds[i]);
    }

    /// <summary>Removes the selected slow-mo or slow-mos.</summary>
    public void PressDeleteSlowMo() => _model.DeleteSelectedSlowMo();

    /// <summary>Puts every auto-zoom back how the recorder made it (<see cref="RecordingEditorModel.ResetZooms"/>).</summary>
    public void PressResetZooms() => _model.ResetZooms();

    /// <summary>
    /// Sets the motion blur (<c>RecordingEdit.MotionBlur</c>); continuing is the thumb still being dragged.
    /// The last value is remembered for the next recordings.
    /// </summary>
    public void SetBlur(double v, bool continuing = false)
    {
        _model.Change((ref RecordingEdit e) => e.MotionBlur = v, continuing);
        // Written on every call, drag steps included, so the last value of a drag is what's
        // remembered.
        if (_settings is { } settings) settings.RecordingMotionBlur = v;
    }

    /// <summary>
    /// How loud the voice plays (<c>RecordingEdit.Sound</c>). Continuing is the thumb still being dragged.
    /// </summary>
    public void SetVoiceLevel(double v, bool continuing = false) => _model.Change((ref RecordingEdit e) => e.Sound = new SoundLevels(v, e.Sound?.System ?? 1), continuing);

    /// <summary>
    /// How loud everything else plays (<c>RecordingEdit.Sound</c>). Continuing is the thumb still being dragged.
    /// </summary>
    public void SetSystemLevel(double v, bool continuing = false) => _model.Change((ref RecordingEdit e) => e.Sound = new SoundLevels(e.Sound?.Voice ?? 1, v), continuing);

    /// <summary>
    /// Like every pointer setter, this goes through ChangePointer, so the pointer is remembered
    /// too.
    /// </summary>
    public void SetHidden(bool on) => ChangePointer((ref PointerStyle p) => p.Hidden = on);

    /// <summary>
    /// continuing is true while the thumb is still being dragged, as with the other sliders.
    /// </summary>
    public void SetPointerSize(double v, bool continuing = false) => ChangePointer((ref PointerStyle p) => p.Size = v, continuing);

    /// <summary>
    /// Sets how much the drawn pointer is smoothed (0 is off). Continuing is the thumb still being dragged.
    /// </summary>
    public void SetSmoothing(double v, bool continuing = false) => ChangePointer((ref PointerStyle p) => p.Smoothing = v, continuing);

    public void SetHidesWhenIdle(bool on) => ChangePointer((ref PointerStyle p) => p.HidesWhenIdle = on);

    public void SetClickEffect(bool on) => ChangePointer((ref PointerStyle p) => p.ClickEffect = on);

    public void SetClickRipple(bool on) => ChangePointer((ref PointerStyle p) => p.ClickRipple = on);

    public void SetAlwaysArrow(bool on) => ChangePointer((ref PointerStyle p) => p.AlwaysArrow = on);

    public void SetWebcamShown(bool on) => ChangeWebcam((ref WebcamOverlay o) => o.Visible = on);

    /// <summary>Sets the camera's shape from its position in <see cref="WebcamShapes.AllCases"/> - out of a row's range changes nothing.</summary>
    public void ChooseWebcamShape(int i)
    {
        // An index out of range returns before ChangeWebcam, so no overlay is made and nothing is
        // remembered.
        if (i < 0 || i >= WebcamShapes.AllCases.Count) return;
        var shape = WebcamShapes.AllCases[i];
        ChangeWebcam((ref WebcamOverlay o) => o.Shape = shape);
    }

    public void SetWebcamRing(bool on) => ChangeWebcam((ref WebcamOverlay o) => o.Border = on);

    public void SetWebcamShadow(bool on) => ChangeWebcam((ref WebcamOverlay o) => o.Shadow = on);

    public void SetWebcamMirror(bool on) => ChangeWebcam((ref WebcamOverlay o) => o.Mirrored = on);

    /// <summary>How far a popped-out head rises above the bubble; changes nothing while Pop out is off.</summary>
    public void SetWebcamRise(double v, bool continuing = false) => ChangeWebcam((ref WebcamOverlay o) =>
    {
        // p is a copy taken by the pattern, so it is assigned back to PopOut to keep the change.
        // With Pop out off, PopOut is null and nothing is written.
        if (o.PopOut is { } p) { p.Rise = v; o.PopOut = p; }
    }, continuing);

    /// <summary>How much bigger a popped-out head is; changes nothing while Pop out is off.</summary>
    public void SetWebcamZoom(double v, bool continuing = false) => ChangeWebcam((ref WebcamOverlay o) =>
    {
        if (o.PopOut is { } p) { p.Zoom = v; o.PopOut = p; }
    }, continuing);

    public void SetAnimate(bool on)
    {
        // Read before the change, so the lambda works with fixed values. start is the source time
        // at output 0, or 0 when the sequence gives none.
        var start = _model.Sequence.SourceTime(0) ?? 0;
        var now = Moment();
        var canvas = Canvas();
        ChangeWebcam((ref WebcamOverlay o) =>
        {
            // Starting uses the clip's beginning. Stopping keeps the camera where it is at the
            // current moment on this canvas.
            if (on) o.StartMoving(start);
            else o.StopMoving(now, canvas);
        });
    }

    public void SetGlide(double v, bool continuing = false) => ChangeWebcam((ref WebcamOverlay o) => o.Glide = v, continuing);

    /// <summary>Moves the playhead to keyframe <paramref name="i"/>'s time. Changes nothing; out of range
    /// does nothing at all.</summary>
    public void SelectKeyframe(int i)
    {
        var keyframes = _model.Edit.Webcam?.Keyframes;
        // With no overlay, Keyframes is null and this returns before the playhead moves, as it
        // does for an index out of range.
        if (keyframes is not { } all || i < 0 || i >= all.Count) return;
        OnGoToMoment?.Invoke(all[i].T);
    }

    /// <summary>Takes keyframe <paramref name="i"/> out (out of range changes nothing).</summary>
    public void RemoveKeyframe(int i) => ChangeWebcam((ref WebcamOverlay o) => o.RemoveKeyframe(i));

    /// <summary>
    /// Turns Pop out on or off. On asks <see cref="FindPerson"/> for the person in the webcam footage; with no
    /// webcam, or no one found, the switch goes back off (with a notice when no one was found).
    /// </summary>
    public async Task SetPopOut(bool on)
    {
        // Turning Pop out off needs no footage lookup.
        if (!on)
        {
            ChangeWebcam(static (ref WebcamOverlay o) => o.PopOut = null);
            return;
        }
        if (_model.Document.Webcam is not { } path)
        {
            // Without webcam footage, the switch is put back off and the edit is left unchanged.
            if (WebcamPopOut is { } def) def.IsOn = false;
            return;
        }
        // At least 0.1 s, so the search window isn't empty when the footage's duration is 0.
        var duration = Math.Max(_model.Document.WebcamDuration, .1);
        // Disabled while the search runs, so the switch can't be pressed again mid-await.
        if (WebcamPopOut is { } d) d.IsEnabled = false;
        var person = await FindPerson(path, 0, duration);
        // Re-enabled only when the camera is shown; with no overlay yet, it counts as shown.
        if (WebcamPopOut is { } d2) d2.IsEnabled = _model.Edit.Webcam?.Visible ?? true;
        if (person is not { } lifted)
        {
            if (WebcamPopOut is { } off) off.IsOn = false;
            OnNotice?.Invoke("No one in the camera’s picture", "Pop out lifts a person out of the bubble");
            return;
        }
        // Applied after the await, to the edit as it is at that point.
        ChangeWebcam((ref WebcamOverlay o) => o.PopOut = lifted);
    }

    /// <summary>
    /// Sets the webcam's size (<see cref="WebcamOverlay.Sizes"/>); on a camera that moves, at the current moment's keyframe.
    /// </summary>
    public void SetWebcamSize(double v, bool continuing = false)
    {
        // A still camera changes everywhere at once; a moving one gets a keyframe at the current moment.
        var now = Moment();
        // Both are read once, before the change, so every step of a drag uses the same canvas.
        var canvas = Canvas();
        ChangeWebcam((ref WebcamOverlay o) =>
        {
            if (!o.Moves) { o.Size = v; return; }
            // Placed gives the camera's values at now, so the new keyframe keeps its place and
            // only the size changes.
            var k = o.Placed(now, canvas);
            k.Size = v;
            o.SetKeyframe(now, k);
        }, continuing);
    }
}
