
namespace Clap.Core;

/// <summary>
/// The pointer's note, look presets, the frame, the webcam's keyframe list, and the helpers that change the
/// pointer and the webcam and remember the choice for the next recordings.
/// </summary>
public sealed partial class RecordingInspector
{
    public IReadOnlyList<WebcamKeyframeList.Row> WebcamKeyframes { get; private set; } = [];

    /// <summary>
    /// Follows the playhead on a moving camera: the size slider shows the camera's size at that moment, and
    /// <see cref="WebcamKeyframes"/> lists the keyframes with the current one marked. <paramref name="at"/> is
    /// the moment, <see cref="Moment"/> when null; a still camera changes nothing.
    /// </summary>
    public void MomentChanged(double? at = null)
    {
        // Only a camera that moves is followed. No overlay, or a still one, returns here.
        if (_model.Edit.Webcam is not { Moves: true } overlay) return;
        var now = at ?? Moment();
        // The slider shows the size the camera has at that moment on the current canvas.
        WebcamSize?.Set(overlay.Placed(now, Canvas()).Size);
        // The keyframe at this moment is the one marked in the list.
        var current = overlay.KeyframeIndex(now);
        // Rebuilt from scratch each time the playhead moves.
        WebcamKeyframes = overlay.Keyframes
            .Select((k, i) => new WebcamKeyframeList.Row(
                _model.Sequence.OutputTimes(k.T).Cast<double?>().FirstOrDefault(),
                WebcamKeyframeList.Place(k),
                i == current))
            .ToList();
    }

    /// <summary>
    /// The text of <see cref="PointerNote"/> for the recording's limitation: without one, Clap draws the pointer.
    /// </summary>
    public static string? Note(RecordingDocument.Limitation? limitation, CGSize size = default) => limitation switch
    {
        RecordingDocument.Limitation.NoTrack => "This video has no pointer data (it wasn’t recorded by Clap, is a Chrome video, or was kept longer than Settings → Keep Recordings Editable). The pointer stays as it is in the video.",
        RecordingDocument.Limitation.NoMaster => size.Width * size.Height > 2.0736e6 ? "This older 4K recording has the cursor in the picture, so it can’t be hidden or changed. New recordings can." : "This recording has the cursor in the picture, so it can’t be hidden or changed.",
        _ => "Clap draws the pointer, at any size. With Smoothing off, it goes exactly where yours did.",
    };

    /// <summary>
    /// Applies a look preset in one change: its frame, and its pointer, motion blur, shape and webcam style when
    /// it has them. The frame, the webcam style (when the recording has a webcam), the motion blur and the
    /// pointer are remembered for the next recordings.
    /// </summary>
    /// <param name="preset">The preset the user pressed on.</param>
    /// <param name="frameOf">
    /// How the preset's frame is combined with the current one; by default <c>current.Adopting(preset.Frame)</c>.
    /// </param>
    public void Apply(LookPreset preset, Func<LookPreset, FrameSettings, FrameSettings>? frameOf = null)
    {
        // The frame is worked out once, before the change, so the same value is applied and saved.
        var fs = (frameOf ?? ((p, current) => current.Adopting(p.Frame)))(preset, _model.Edit.Frame);
        _model.Change((ref RecordingEdit e) =>
        {
            e.Frame = fs;
            // A preset without a video part leaves the pointer, motion blur and shape as they are.
            if (preset.Video is { } v) (e.Pointer, e.MotionBlur, e.Shape) = (v.Pointer, v.MotionBlur, v.Shape);
            // The style is replaced only on an existing overlay; a preset never creates one.
            if (preset.Video?.Webcam is { } look && e.Webcam is { } w)
            {
                // The overlay is copied, changed and stored back as a whole.
                var edited = w;
                edited.Style = look;
                e.Webcam = edited;
            }
        });
        // The webcam style is remembered only when the recording has webcam footage.
        if (preset.Video?.Webcam is { } applied && _model.Document.Webcam is not null && _settings is { } ws) RecordingEditorSettings.SetRecordingWebcam(ws, applied);
        if (_settings is { } fss) RecordingEditorSettings.SetSavedFrame(fss, fs);
        if (preset.Video is { } look0)
        {
            if (_settings is { } ms) ms.RecordingMotionBlur = look0.MotionBlur;
            // Runs after the change, so it stores the preset's pointer.
            RememberPointer();
        }
    }

    /// <summary>Sets the frame around the video, and remembers it for the next recordings.</summary>
    public void FrameChanged(FrameSettings fs, bool continuing = false)
    {
        _model.Change((ref RecordingEdit e) => e.Frame = fs, continuing);
        if (_settings is { } settings) RecordingEditorSettings.SetSavedFrame(settings, fs);
    }

    private void ChangePointer(Mutation<PointerStyle> body, bool continuing = false)
    {
        // The pointer is copied, changed through ref and stored back, because the edit's property
        // can't be passed by ref.
        _model.Change((ref RecordingEdit e) => { var p = e.Pointer; body(ref p); e.Pointer = p; }, continuing);
        // Runs after Change, so the remembered pointer is the new one.
        RememberPointer();
    }

    private void ChangeWebcam(Mutation<WebcamOverlay> body, bool continuing = false)
    {
        _model.Change((ref RecordingEdit e) =>
        {
            // A recording with no overlay yet gets a default one, so any webcam change creates it.
            var overlay = e.Webcam ?? new WebcamOverlay();
            body(ref overlay);
            e.Webcam = overlay;
        }, continuing);
        // Only the style is remembered, read after the change; size and keyframes stay with this
        // recording.
        if (_model.Edit.Webcam is { } webcam && _settings is { } settings) RecordingEditorSettings.SetRecordingWebcam(settings, webcam.Style);
    }

    private void RememberPointer()
    {
        if (_settings is not { } settings) return;
        // When Clap can draw the pointer, the whole style is kept.
        if (_model.Document.CanDrawPointer) RecordingEditorSettings.SetRecordingPointer(settings, _model.Edit.Pointer);
        else
        {
            // The pointer stays as it is in the video, so only the ripple (drawn even then) is something to keep.
            var remembered = RecordingEditorSettings.RecordingPointer(settings);
            remembered.ClickRipple = _model.Edit.Pointer.ClickRipple;
            RecordingEditorSettings.SetRecordingPointer(settings, remembered);
        }
    }
}

public sealed partial class RecordingInspector
{
    /// <summary>
    /// Shows the edit as it stands in every control: the selected zoom's depth and follow, the
    /// selected slow-mo's speed, motion blur and sound levels, the pointer's style, the camera's
    /// look and the frame. Controls for what isn't selected are hidden; the pointer's own controls
    /// are usable only when Clap draws the pointer, and the camera's only while it is shown.
    /// </summary>
    public void Refresh()
    {
        var edit = _model.Edit;
        FramePanelSettings = edit.Frame;

        // Time: the zoom rows follow the selected zooms, the slow-mo rows the selected slow-mo,
        // and the note on adding shows when neither is picked.
        var zooms = _model.SelectedZooms;
        var zoom = _model.LastSelectedZoom ?? (zooms.Count > 0 ? zooms[^1] : null);
        var slow = _model.SelectedSlowMo;
        Depth.IsHidden = AreaNote.IsHidden = DeleteButton.IsHidden = zoom is null;
        if (zoom is { } z) Depth.Set(z.Scale);
        if (Follow is { } follow)
        {
            follow.IsHidden = zoom is null;
            follow.IsOn = zooms.Count > 0 && zooms.All(x => x.FollowsPointer);
        }
        SlowSpeed.IsHidden = SlowNote.IsHidden = SlowDelete.IsHidden = slow is null;
        if (SlowLimitNote is { } limit) limit.IsHidden = slow is null;
        SlowSpeed.SelectedSegment = slow is { } s ? _model.SlowMoSpeeds.FindIndex(v => Math.Abs(v - s.Speed) < 1e-9) : -1;
        AddNote.IsHidden = zoom is not null || slow is not null;
        Blur.Set(edit.MotionBlur);
        VoiceLevel?.Set(edit.Sound?.Voice ?? 1);
        SystemLevel?.Set(edit.Sound?.System ?? 1);

        // Cursor: the ripple is drawn even over a pointer that is part of the picture.
        var pointer = edit.Pointer;
        Hide.IsOn = pointer.Hidden;
        Size.Set(pointer.Size);
        Smoothing.Set(pointer.Smoothing);
        Idle.IsOn = pointer.HidesWhenIdle;
        Effect.IsOn = pointer.ClickEffect;
        Ripple.IsOn = pointer.ClickRipple;
        Arrow.IsOn = pointer.AlwaysArrow;
        var draws = _model.Document.CanDrawPointer;
        Hide.IsEnabled = Size.IsEnabled = Smoothing.IsEnabled = Idle.IsEnabled = Effect.IsEnabled = Arrow.IsEnabled = draws;

        // Camera: a recording without an overlay yet shows the default one.
        if (WebcamShown is null) return;
        var o = edit.Webcam ?? new WebcamOverlay();
        WebcamShown.IsOn = o.Visible;
        Control?[] look = [WebcamShape, WebcamSize, WebcamRing, WebcamShadow, WebcamMirror, WebcamPopOut, WebcamRise, WebcamZoom, WebcamAnimate, WebcamGlide];
        foreach (var control in look) if (control is not null) control.IsEnabled = o.Visible;
        WebcamShape!.SelectedSegment = WebcamShapes.AllCases.ToList().IndexOf(o.Shape);
        WebcamSize!.Set(o.Size);
        WebcamRing!.IsOn = o.Border;
        WebcamShadow!.IsOn = o.Shadow;
        WebcamMirror!.IsOn = o.Mirrored;
        WebcamPopOut!.IsOn = o.PopOut is not null;
        WebcamRise!.IsHidden = WebcamZoom!.IsHidden = o.PopOut is null;
        if (o.PopOut is { } popped) { WebcamRise.Set(popped.Rise); WebcamZoom.Set(popped.Zoom); }
        WebcamAnimate!.IsOn = o.Moves;
        WebcamGlide!.IsHidden = !o.Moves;
        WebcamGlide.Set(o.Glide);
        if (o.Moves) MomentChanged();
        else WebcamKeyframes = [];
    }
}
