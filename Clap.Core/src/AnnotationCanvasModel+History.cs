/*
 * Records undo steps and moves back and forward through them over marks, frame settings and crop.
 * Snapshot either stores the current state or calls a host-supplied RecordStep, and closes any
 * open frame gesture. Undo first leaves an open crop or text session before it touches the
 * history.
 */
namespace Clap.Core;

using System.Numerics;

public sealed partial class AnnotationCanvasModel // History
{
    void Snapshot()
    {
        if (RecordStep is { } record) record(); else _history.Record(CurrentState);
        _frameGestureOpen = false;
    }
    /// <summary>
    /// When set, Snapshot calls this instead of writing to the internal history.
    /// </summary>
    public Action? RecordStep { get; set; }
    /// <summary>
    /// Applies frame and crop from outside without a snapshot or Edited, raising only the restore
    /// and crop notifications.
    /// </summary>
    public void RestoreOutside(FrameSettings frame, CGRect? crop)
    {
        if (frame != _frameSettings) { FrameSettings = frame; FrameRestored?.Invoke(frame); }   // the setter's own write, without its Edited
        if (crop != Crop)            { Crop = crop; ResetZoom(animated: false); CropChanged?.Invoke(); }
        _frameGestureOpen = false;
    }
    public bool Undo()
    {
        if (IsFrozen) { return false; }
        if (IsCropping) { CancelCrop(); return true; }
        if (TextField != null) { CancelText(); return true; }
        if (!_history.Undo(CurrentState, out var state)) { Beep?.Invoke(); return false; }
        Restore(state);
        return true;
    }
    public bool Redo()
    {
        if (IsFrozen) { return false; }
        if (IsCropping || TextField != null) { return false; }
        if (!_history.Redo(CurrentState, out var state)) { Beep?.Invoke(); return false; }
        Restore(state);
        return true;
    }
    public void Delete()
    {
        if (!IsFrozen) { DeleteSelected(); }
    }
    void DeleteSelected()
    {
        if (Selected is not { } i)
        {
            return;
        }

        Snapshot();
        Annotations = Annotations.RemoveAt(i);
        Selected = null;
    }
}
