using System;
using System.Collections.Generic;
using System.Linq;
using static Clap.Core.EditorMenuItem.Mark;
namespace Clap.Core;
public sealed partial class RecordingTimeline
{
    /// <summary>The right-click menu for a point: what can be done to the clip, slow-mo, zoom or mark under it
    /// (a clip, zoom or slow-mo is selected first, unless it is already part of the selection), or to the empty
    /// zoom row or mark strip there. Null where nothing under the point has a menu.</summary>
    public IReadOnlyList<EditorMenuItem>? Menu(CGPoint at)
    {
        // The moment under the pointer, where "Here" items act.
        var t = _scale.ClampedTime(at.X);
        var menu = HitTest(at) switch
        {
            Hit.Clip hit => ClipMenu(hit.Id, t),
            Hit.ClipEdge hit => ClipMenu(hit.Id, t),
            Hit.SlowMo hit => SlowMoMenu(hit.Id),
            Hit.SlowMoEdge hit => SlowMoMenu(hit.Id),
            Hit.Zoom hit => ZoomMenu(hit.Id),
            Hit.ZoomEdge hit => ZoomMenu(hit.Id),
            Hit.EmptyZoomRow =>
            [
                new("Add Zoom Here", () => { AddGhost = null; Refused(_model.AddZoom(t, true)); }, _model.ZoomPlacementAt(t, true) != null),
            ],
            Hit.Mark hit => MarkMenu(hit.Id),
            Hit.MarkEdge hit => MarkMenu(hit.Id),
            Hit.EmptyMarksRow =>
            [
                new("Draw a Mark Here", () => { Scrub(at.X); OnDrawAt?.Invoke(Playhead); }),
            ],
            _ => (List<EditorMenuItem>?)null,
        };
        NeedsDisplay = true;
        return menu;
    }

    /// The clip bar's actions for the selected clips, with splitting and slow-mo at the pointer.
    List<EditorMenuItem> ClipMenu(Guid id, double t)
    {
        // A right click on a clip already in the selection keeps a multi-selection.
        if (!_model.ClipSelectionSet.Contains(id)) _model.ClipSelection = id;
        var clips = _model.SelectedClips;
        var speed = _model.LastSelectedClip?.Speed ?? 1;
        var muted = clips.Count(c => c.Muted);
        return
        [
            new("Speed", Submenu: [.. Clip.SpeedChoices.Select(s => new EditorMenuItem(SpeedLabel(s),
                () => _model.ChangeSelectedClip((ref Clip c) => c.Speed = s), State: Math.Abs(s - speed) < 0.000001 ? On : Off))]),
            new("Mute", _model.ToggleSelectedClipsMuted, _model.Document.Original != null,
                muted == 0 ? Off : muted == clips.Count ? On : Mixed),
            new("Duplicate", () => Refused(_model.DuplicateSelectedClip()), clips.Count == 1),
            EditorMenuItem.Separator,
            new("Split Here", () => Refused(_model.Split(t))),
            new("Add Slow-mo Here", () => Refused(_model.AddSlowMo(t)), _model.SlowMoPlacement(t) != null),
            EditorMenuItem.Separator,
            // At least one clip stays, as the clip bar's delete says.
            new(clips.Count > 1 ? $"Delete {clips.Count} Clips" : "Delete Clip", () => Refused(_model.DeleteSelectedClip()),
                clips.Count > 0 && clips.Count < _model.Edit.Clips.Count),
        ];
    }

    List<EditorMenuItem>? SlowMoMenu(Guid id)
    {
        _model.SlowMoSelection = id;
        if (_model.SelectedSlowMo is not { } spot) return null;
        return
        [
            new("Speed", Submenu: [.. _model.SlowMoSpeeds.Select(s => new EditorMenuItem(SlowMoSpeedLabel(s),
                () => _model.ChangeSelectedSlowMo((ref SlowMo m) => m.Speed = s), State: Math.Abs(s - spot.Speed) < 0.000001 ? On : Off))]),
            new("Mute", () => _model.ChangeSelectedSlowMo((ref SlowMo m) => m.Muted = !m.Muted), _model.Document.Original != null,
                spot.Muted ? On : Off),
            EditorMenuItem.Separator,
            new("Delete Slow-mo", _model.DeleteSelectedSlowMo),
        ];
    }

    List<EditorMenuItem> ZoomMenu(Guid id)
    {
        if (!_model.ZoomSelection.Contains(id)) _model.Selection = id;
        var count = _model.ZoomSelection.Count;
        return [new(count > 1 ? $"Delete {count} Zooms" : "Delete Zoom", _model.DeleteSelectedZoom)];
    }

    /// A mark acts with the rest of the pick it belongs to, as a press on it does.
    List<EditorMenuItem>? MarkMenu(Guid id)
    {
        var marks = MarksActedOn(id);
        if (marks.Count == 0) return null;
        return
        [
            new(marks.Count > 1 ? $"Edit {marks.Count} Marks" : "Edit Mark", () => OnMarkPicked?.Invoke(marks)),
            new("Duplicate", () => OnDuplicateMarks?.Invoke(marks)),
        ];
    }

    /// A change the model turned down beeps, as the clip bar's do.
    void Refused(bool done)
    {
        if (!done) _model.OnBeep?.Invoke();
    }
}
