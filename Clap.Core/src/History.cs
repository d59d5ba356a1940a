using System.Diagnostics.CodeAnalysis;

namespace Clap.Core;

/// <summary>Bounded undo/redo over a recorded edit state.</summary>
public sealed class EditHistory<TState>
{
    public int Limit { get; set; }

    public EditHistory(int limit) => Limit = limit;

    private readonly List<TState> _undo = new(), _redo = new();
    public IReadOnlyList<TState> UndoStack => _undo;
    public IReadOnlyList<TState> RedoStack => _redo;
    public bool CanUndo => _undo.Count > 0;
    public bool CanRedo => _redo.Count > 0;

    /// <summary>Pushes <paramref name="before"/>, clears redo and keeps only the most recent <see cref="Limit"/> entries.</summary>
    public void Record(TState before)
    {
        _undo.Add(before);
        // A Limit of zero or less keeps at most one entry, the newest, since only one is removed
        // per Record.
        if (_undo.Count > Limit) _undo.RemoveAt(0);
        // A new edit makes the redo branch unreachable, so it is dropped.
        _redo.Clear();
    }

    /// <summary>The state to undo to, moving <paramref name="current"/> onto redo; false when there is nothing to undo.</summary>
    public bool Undo(TState current, [NotNullWhen(true)] out TState? previous)
    {
        if (_undo.Count == 0) { previous = default; return false; }
        previous = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        // The state being left is what Redo returns to.
        _redo.Add(current);
        return true;
    }

    public bool Redo(TState current, [NotNullWhen(true)] out TState? next)
    {
        if (_redo.Count == 0) { next = default; return false; }
        next = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        // Redo pushes onto undo directly, so Limit is not applied here and undo can exceed it
        // until the next Record.
        _undo.Add(current);
        return true;
    }

    /// <summary>Removes the last <see cref="Record"/>ed entry without moving anything onto redo.</summary>
    public bool DropLast([NotNullWhen(true)] out TState? last)
    {
        if (_undo.Count == 0) { last = default; return false; }
        last = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        return true;
    }
}

/// <summary>What an edit restores: the marks, the frame settings and the optional crop.</summary>
public readonly record struct EditState(ValueArray<Annotation> Marks, FrameSettings Frame, CGRect? Crop = null);
