using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Clap.Core;
using static Clap.Core.ScratchModelExtensions;
using EditHistory = Clap.Core.RecordingEditorModel.EditHistory<Clap.Overlay.Scratch.ScratchEditor.Snapshot>;

namespace Clap.Overlay.Scratch;

public sealed class ScratchEditor
{
  private ScratchItem[] _items;

  /// <summary>
  /// Values from outside this pile that belong to a snapshot -- for the tester,
  /// the hand advice. Captured with the pile, and replayed through WriteOutside
  /// on undo, so ⌘Z back to a no-advice pile does not leave the hand advised.
  /// </summary>
  public Func<object?>? ReadOutside { get; set; }

  public Action<object?>? WriteOutside { get; set; }

  // <summary>
  // Fitting an item to its content is the editor's and not the document's -- the
  // layout is the screen face's ruler and the editor does not see it.
  // </summary>
  public Func<ScratchItem, ScratchItem>? NormalizeItem { get; set; }

  /// <summary>
  /// The pile's whole shape, beyond one item -- the tester's numbered steps are
  /// safe to stand on, which only measuring the finished picture can say. Runs
  /// through <see cref="Normalized"/>, so a load, a change, and undo all honour it.
  /// </summary>
  public Func<ScratchItem[], ScratchItem[]>? NormalizePile { get; set; }

  // Step numbering, wherever it survives a pile that changed under it. Runs
  // last, so a normalizer can set the likeliest reading and numbering places it
  // where it stands.
  public Action<ScratchItem[]>? NumberSteps { get; set; }

  private ScratchItem[] Normalized(IEnumerable<ScratchItem> list)
  {
    ScratchItem[] a = list.ToArray();
    Func<ScratchItem, ScratchItem>? n = NormalizeItem;
    if (n != null) a = a.Select(n).ToArray();
    Func<ScratchItem[], ScratchItem[]>? p = NormalizePile;
    if (p != null) a = p(a);
    Action<ScratchItem[]>? m = NumberSteps;
    if (m != null) m(a);
    else ScratchSteps.Renumber(a);
    return a;
  }

  private ScratchEditor.Snapshot Now => new(_items, ReadOutside?.Invoke());

  /// <summary>A step is its own undo stop. An open gesture is committed first --
  /// its own step before it, not folded away.</summary>
  public void RecordStep()
  {
    End();
    _history.Record(Now);
  }

  /// <summary>What an undo or a redo restores -- the pile, and whatever lives
  /// outside it that belongs to the same moment.</summary>
  public sealed record Snapshot(ScratchItem[] Items, object? Outside)
  {
    public bool Equals(ScratchEditor.Snapshot? other) =>
      other != null && ScratchEditor.Same(Items, other.Items)
      && object.Equals(Outside, other.Outside);
    public override int GetHashCode() => HashCode.Combine(Items.Length, Outside);
  }

  // The editor owns the document and its history. The canvas keeps what is its
  // own business -- the mouse, the tool, which text is being edited -- and is told
  // what to draw through OnChange, instead of reading a field and hoping.

  // Holds no reference to the canvas -- the canvas holds the editor, and that
  // edge is the whole loop.
  public Action<IReadOnlySet<Guid>?>? OnChange { get; set; }
  public Action? OnSelection { get; set; }
  private HashSet<Guid> _selection = new();
  private EditHistory _history = new() { Limit = 500 };
  // A copy is its original, and that is not undoable.
  /// <summary>Copy → original, for checking that a copy's steps are a solution.</summary>
  private readonly Dictionary<Guid, Guid> _copiedFrom = new();

  public ScratchEditor(IReadOnlyList<ScratchItem> items, IScratchFonts fonts)
  {
    _items = items.ToArray();
    ScratchSteps.Renumber(_items);
    Fonts = fonts;
  }

  // How a widget finds a font -- the wiring provides it, and the model has no
  // font system of its own to fall back on.
  public IScratchFonts Fonts { get; }

  public IReadOnlyList<ScratchItem> Items => _items;

  public IReadOnlySet<Guid> Selection
  {
    get => _selection;
    set
    {
      // The count and the first member are what the UI asks of a selection --
      // nothing a just-removed id could change on its own.
      var clean = new HashSet<Guid>(value.Where(id => IndexOf(id) is not null));
      // An equal set is still swapped in so the stored copy is the filtered one, but no
      // OnSelection fires when membership did not change.
      if (clean.SetEquals(_selection)) { _selection = clean; return; }
      _selection = clean;
      OnSelection?.Invoke();
    }
  }

  public void Select(params Guid[] ids) => Selection = new HashSet<Guid>(ids);
  public void SelectNone() => Selection = new HashSet<Guid>();

  public bool CanUndo => _history.CanUndo;
  public bool CanRedo => _history.CanRedo;

  public int UndoDepth => _history.UndoStack.Count;
  public int RedoDepth => _history.RedoStack.Count;

  /// <summary>Dropped when the pile or its order changes.</summary>
  private void PileChanged() { _index = null; _linesByTarget = null; }

  private Dictionary<Guid, int>? _index;
  private Dictionary<Guid, List<int>>? _linesByTarget;

  /// <summary>The index of an item. Guids only -- never array index -- outlive
  /// any mutation, and this map is what keeps a dense gesture cheap.</summary>
  public int? IndexOf(Guid id)
  {
    if (_index == null)
    {
      _index = new Dictionary<Guid, int>(_items.Length);
      for (int i = 0; i < _items.Length; i++) _index.TryAdd(_items[i].Id, i);
    }
    return _index.TryGetValue(id, out int x) ? x : null;
  }

  public ScratchItem? Item(Guid id) => IndexOf(id) is not int i ? null : _items[i];

  public List<ScratchItem> Selected => _selection.Count == 0
    ? new() : _selection.Select(IndexOf).Where(i => i != null).Select(i => i!.Value).Order()
      .Select(i => _items[i]).ToList();

  private static bool Same(IReadOnlyList<ScratchItem> a, IReadOnlyList<ScratchItem> b)
  {
    if (a.Count != b.Count) return false;
    for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
    return true;
  }

  /// <summary>
  /// A discrete edit: a change that lands on nothing asks for no snapshot and
  /// clears nothing, and lines stuck to what the change moved are resolved
  /// through <see cref="ScratchBindings"/>. Mid-gesture (a drag of a rectangle)
  /// the gesture owns the history.
  /// </summary>
  public void Perform(Action<List<ScratchItem>> change)
  {
    // Inside a gesture the change becomes one frame of it; recording here would split the gesture
    // into many undo steps.
    if (_gestureStart != null) { Update(change); return; }
    var before = Now;
    var list = new List<ScratchItem>(_items);
    change(list);
    // Compared by item, in order: a change that only reorders still counts, since the lists then
    // differ at some index.
    if (Same(list, before.Items)) return;
    var resolved = Normalized(ScratchBindings.Resolve(list));
    // Fitting or stepping can bring the list back to where it was -- nothing
    // changed, so there is nothing to undo and nothing to redraw.
    if (Same(resolved, before.Items)) return;
    // The snapshot taken before the change is what gets recorded, so undo returns to it, outside
    // value included.
    _history.Record(before);
    _items = resolved;
    PileChanged();
    OnChange?.Invoke(null);
  }

  /// <summary>
  /// Mutate the list inside one undo step. The step's snapshot is taken at
  /// <see cref="Begin"/>; mutations call <see cref="Update(Action{List{ScratchItem}})"/>;
  /// <see cref="End"/> records the step.
  /// </summary>
  public void Begin()
  {
    _gestureStart ??= Now;
  }

  /// <summary>One frame of an open gesture: the same change, but not recorded -- the
  /// whole gesture is one undo step, taken at <see cref="Begin"/>. Without one it is
  /// a <see cref="Perform"/>, so a caller that forgot <see cref="Begin"/> still works,
  /// just unbatched.</summary>
  public void Update(Action<List<ScratchItem>> change)
  {
    if (_gestureStart == null) { Perform(change); return; }
    var list = new List<ScratchItem>(_items);
    change(list);
    // Compared against the live pile, not the gesture start, so a frame that repeats the last one
    // costs no resolve and no redraw.
    if (Same(list, _items)) return;
    var resolved = Normalized(ScratchBindings.Resolve(list));
    if (Same(resolved, _items)) return;
    _items = resolved;
    PileChanged();
    OnChange?.Invoke(null);
  }

  private ScratchEditor.Snapshot? _gestureStart;

  public void Update(Guid id, Mutation<ScratchItem> change)
    => Update(new HashSet<Guid> { id }, change);

  /// <summary>The same, with each item's replacement given back rather than changed in place.</summary>
  public void Update(Guid id, Func<ScratchItem, ScratchItem> change)
    => Update(id, (ref ScratchItem item) => item = change(item));

  public void Update(IReadOnlySet<Guid> ids, Func<ScratchItem, ScratchItem> change)
    => Update(ids, (ref ScratchItem item) => item = change(item));

  /// <summary>
  /// Rewrite the given items in place, each through <see cref="NormalizeItem"/>.
  /// The lines stuck to them move along in the same stroke, and OnChange is told
  /// exactly which items changed. Outside a gesture this is its own undo step.
  /// </summary>
  public void Update(IReadOnlySet<Guid> ids, Mutation<ScratchItem> change)
  {
    var changed = new List<(int Index, ScratchItem Item)>();
    foreach (Guid id in ids)
    {
      if (IndexOf(id) is not int i) continue;
      ScratchItem item = _items[i];
      change(ref item);
      Func<ScratchItem, ScratchItem>? n = NormalizeItem;
      if (n != null) item = n(item);
      if (item != _items[i]) changed.Add((i, item));
    }
    if (changed.Count == 0) return;
    // Recorded before _items is replaced, so the snapshot holds the pile as it was before this
    // change.
    if (_gestureStart == null) _history.Record(Now);
    // The old array is cloned rather than written into, because snapshots in history share their
    // item arrays with the pile.
    var next = (ScratchItem[])_items.Clone();
    foreach ((int i, ScratchItem item) in changed) next[i] = item;
    bool linesChanged = changed.Any(c => c.Item.Kind == ScratchKind.Line);
    _items = next;
    // Only a line can change which items have lines stuck to them.
    if (linesChanged) _linesByTarget = null;
    var touched = new HashSet<Guid>(changed.Select(c => c.Item.Id));
    var stuck = new HashSet<int>();
    foreach ((int i, ScratchItem item) in changed)
    {
      if (item.Kind == ScratchKind.Line)
      {
        // A line stuck to nothing has nothing to follow, so resolving would not move it.
        if (item.StartBinding == null && item.EndBinding == null) continue;
        stuck.Add(i);
      }
      else if (item.Kind.HasBox)
        stuck.UnionWith(LinesStuckTo(item.Id));
    }
    if (stuck.Count > 0)
    {
      // Resolve runs over the whole pile, but only the indices in stuck are copied back, so
      // unrelated items keep their values and OnChange gets a short set.
      IReadOnlyList<ScratchItem> resolved = ScratchBindings.Resolve(_items);
      foreach (int i in stuck)
      {
        if (resolved[i] == _items[i]) continue;
        // Writing into _items is fine here: it is the fresh clone made above, not one a snapshot
        // holds.
        _items[i] = resolved[i];
        touched.Add(_items[i].Id);
      }
    }
    OnChange?.Invoke(touched);
  }

  /// <summary>The indices of the lines stuck to an item at either end.</summary>
  private List<int> LinesStuckTo(Guid id)
  {
    if (_linesByTarget == null)
    {
      var map = new Dictionary<Guid, List<int>>();
      void Note(Guid target, int line)
      {
        if (!map.TryGetValue(target, out List<int>? lines)) map[target] = lines = new List<int>();
        lines.Add(line);
      }
      for (int i = 0; i < _items.Length; i++)
      {
        if (_items[i].Kind != ScratchKind.Line) continue;
        Guid? start = _items[i].StartBinding?.Item;
        if (start is Guid s) Note(s, i);
        // A line whose two ends stick to the same item is noted once, so it is not resolved twice
        // for one change.
        if (_items[i].EndBinding?.Item is Guid e && e != start) Note(e, i);
      }
      _linesByTarget = map;
    }
    // A miss gets a fresh empty list, so callers never add into a shared one.
    return _linesByTarget.TryGetValue(id, out List<int>? found) ? found : new List<int>();
  }

  /// <summary>End the open gesture, recording its step if it changed anything.</summary>
  public void End()
  {
    if (_gestureStart is not { } start) return;
    _gestureStart = null;
    // A gesture that ended where it began leaves no empty undo step.
    if (!Same(start.Items, _items)) _history.Record(start);
  }

  /// <summary>Mid-drag Escape: back to where the gesture began, with nothing to undo.</summary>
  public void Cancel()
  {
    if (_gestureStart is not { } start) return;
    _gestureStart = null;
    if (!Same(_items, start.Items))
    {
      // The gesture's start pile is put back as it was, without normalizing again; nothing is
      // recorded, so there is nothing to redo.
      _items = start.Items;
      PileChanged();
      OnChange?.Invoke(null);
    }
  }

  public bool InGesture => _gestureStart != null;

  public bool Undo()
  {
    // An open gesture is committed first, so undo takes back the whole gesture and not a step
    // before it.
    End();
    var now = Now;
    if (!_history.Undo(now, out var restored)) return false;
    Restore(restored, now);
    return true;
  }

  public bool Redo()
  {
    End();
    var now = Now;
    if (!_history.Redo(now, out var restored)) return false;
    Restore(restored, now);
    return true;
  }

  private void Restore(ScratchEditor.Snapshot s, ScratchEditor.Snapshot now)
  {
    _items = s.Items;
    // WriteOutside is called only when the outside value really differs, so undoing a pile-only
    // step does not touch it.
    if (!Equals(s.Outside, now.Outside)) WriteOutside?.Invoke(s.Outside);
    // Assigning the selection to itself drops ids that the restored pile lacks, and fires
    // OnSelection only when that changed the set.
    PileChanged(); Selection = _selection;
    OnChange?.Invoke(null);
  }

  /// <summary>Replace the pile under the editor -- switching files, or starting
  /// fresh -- and make it the history's opening state.</summary>
  public void Load(IReadOnlyList<ScratchItem> items)
  {
    _items = Normalized(items);
    // A fresh history means the loaded pile cannot be undone back into the previous file.
    PileChanged(); _selection = new(); _history = new() { Limit = 500 };
    _gestureStart = null;
    OnChange?.Invoke(null);
    OnSelection?.Invoke();
  }

  /// <summary>Add a new item -- undoable.</summary>
  public void Add(ScratchItem item, bool select = true)
  {
    // Fitted before Perform so the item is stored already sized; Perform then normalizes it with
    // the rest of the pile.
    ScratchItem fitted = Fitted(item);
    Perform(items => items.Add(fitted));
    // Selected by the caller's id; the fitted copy keeps the same id.
    if (select) Select(item.Id);
  }

  /// <summary>Remove whole elements -- undoable.</summary>
  public void Delete(IReadOnlySet<Guid> ids)
  {
    if (ids.Count == 0) return;
    Perform(items => items.RemoveAll(i => ids.Contains(i.Id)));
    // Trimmed by hand as well as by the setter, so the selection drops deleted ids even when
    // Perform changed nothing.
    Selection = new HashSet<Guid>(_selection.Except(ids));
  }

  /// <summary>Duplicate the elements in their on-screen layering, offsetting
  /// each copy, and select the new copies. One undo step for the lot.</summary>
  public HashSet<Guid> Duplicate(IReadOnlySet<Guid> ids, CGPoint offset)
  {
    var ids2 = new HashSet<Guid>();
    foreach (Guid id in Duplicating(ids, offset).Values) ids2.Add(id);
    return ids2;
  }

  /// <summary>Original → copy, so the caller can follow with its own
  /// bookkeeping. Notes which copy came from which as it goes.</summary>
  public Dictionary<Guid, Guid> Duplicating(IReadOnlySet<Guid> ids, CGPoint offset)
  {
    // Taken in pile order, not set order, so the copies keep their originals' layering.
    List<ScratchItem> orig = _items.Where(i => ids.Contains(i.Id)).ToList();
    List<ScratchItem> copies = Copies(orig, offset);
    // Noted before Perform, and not undone with it: undo removes the copies from the pile but
    // keeps the mapping.
    NoteCopies(orig, copies);
    Perform(items => items.AddRange(copies));
    Selection = new HashSet<Guid>(copies.Select(c => c.Id));
    var map = new Dictionary<Guid, Guid>();
    // Relies on Copies returning one copy per original, in the same order.
    for (int i = 0; i < orig.Count; i++) map[orig[i].Id] = copies[i].Id;
    return map;
  }

  public IReadOnlyDictionary<Guid, Guid> CopiedFrom => _copiedFrom;
  public void NoteCopies(IReadOnlyList<ScratchItem> originals, IReadOnlyList<ScratchItem> copies)
  {
    // Only the common length is paired, so a shorter list on either side throws nothing.
    for (int i = 0; i < Math.Min(originals.Count, copies.Count); i++)
      _copiedFrom[copies[i].Id] = originals[i].Id;
  }

  public static List<ScratchItem> Copies(IReadOnlyList<ScratchItem> list, CGPoint offset)
    => ScratchCopies.Of(list, offset);

  /// <summary>Rewrite the given elements' style (colour, font size) in one undo
  /// step. Locked elements are left alone; the rest refit to their content.</summary>
  public void Restyle(IReadOnlySet<Guid> ids, Mutation<ScratchStyle> change)
    => Perform(items =>
    {
      for (int i = 0; i < items.Count; i++)
      {
        if (!ids.Contains(items[i].Id) || items[i].Locked) continue;
        items[i] = Restyled(items[i], change);
      }
    });

  /// <summary>One item's style, refit to its content -- the whole of restyling
  /// an item apart from the pile it is in.</summary>
  public ScratchItem Restyled(ScratchItem item, Mutation<ScratchStyle> change)
  {
    ScratchItem changed = item;
    change(ref changed.Style);
    ScratchStyle style = changed.Style;
    // A shape's box follows its size preset, kept centred on where it was; for example a box at
    // 10,10 size 20×20 has centre 20,20, and the new box is built round 20,20.
    if (changed.Kind == ScratchKind.Step && style.Size != item.Style.Size)
      changed.Box = ScratchSteps.Box(new CGPoint(item.Box.MidX, item.Box.MidY), style.Size);
    return Fitted(changed);
  }

  public void Set(ScratchItem item)
  {
    Update(items =>
    {
      int index = items.FindIndex(x => x.Id == item.Id);
      if (index >= 0) items[index] = item;
    });
  }

  public ScratchItem Fitted(ScratchItem item)
  {
    ScratchItem n = item;
    switch (item.Kind)
    {
      case ScratchKind.Line:
        // A line's box holds its label; a line without one has no box.
        n.Box = string.IsNullOrEmpty(item.Text)
          ? CGRect.Zero
          : new CGRect(item.Box.Origin,
              ScratchDrawing.LineLabelLayout(item.Text, item.Style, Fonts).Size);
        break;
      case ScratchKind.Text:
        ScratchStyle style = item.Style;
        var font = Fonts.Font(style.Font, style.FontSize ?? style.Size.Text, ScratchFontWeight.Semibold);
        var layout = ScratchTextLayout.Make(item.Text, font,
          item.FixedWidth ? item.Box.Width : null, style.Align);
        // An auto-width text is at least 2 wide, so an empty label still has a box to hit and a
        // caret to show.
        double width = item.FixedWidth ? item.Box.Width : Math.Max(layout.Size.Width, 2);
        double x = item.Box.MinX;
        if (!item.FixedWidth)
        {
          x = style.Align switch
          {
            ScratchAlign.Center => item.Box.MidX - width / 2,
            ScratchAlign.Right => item.Box.MaxX - width,
            _ => x,
          };
          // A zero-width box has no edge to align to, so the text starts at its origin; otherwise
          // a centred label would open half its width to the left.
          if (item.Box.Width == 0) x = item.Box.MinX;
        }
        n.Box = new CGRect(x, item.Box.MinY, width, layout.Size.Height);
        break;
    }
    return n;
  }

  /// <summary>Group the given elements (collective move, one box) -- one undo step.</summary>
  public void Group(IReadOnlySet<Guid> ids)
  {
    if (ids.Count < 2) return;
    Guid g = Guid.NewGuid();
    Perform(items =>
    {
      // The group is placed where its topmost member was: 4 items with members at 0 and 2 give [1,
      // 0, 2, 3], so nothing above the group goes under it.
      int at = items.FindLastIndex(i => ids.Contains(i.Id));
      if (at < 0) return;
      // Each picked item gets the same new group id; a member of an earlier group is moved into
      // this one.
      var picked = items.Where(i => ids.Contains(i.Id)).Select(i => { i.Group = g; return i; }).ToList();
      var below = items.Take(at).Where(i => !ids.Contains(i.Id)).ToList();
      var above = items.Skip(at + 1).Where(i => !ids.Contains(i.Id)).ToList();
      items.Clear();
      items.AddRange(below); items.AddRange(picked); items.AddRange(above);
    });
  }

  /// <summary>Take the whole group(s) of the given elements apart -- one undo step.</summary>
  public void Ungroup(IReadOnlySet<Guid> ids)
    => Perform(items
      => { var whole = ScratchArrange.WithGroups(ids, items); for (int i = 0; i < items.Count; i++) if (whole.Contains(items[i].Id)) { ScratchItem it = items[i]; it.Group = null; items[i] = it; } });

  /// <summary>A locked item is not in the hit-test list: no click, marquee,
  /// drag or edit reaches it -- exactly as if it were not in the pile.</summary>
  public void SetLocked(IReadOnlySet<Guid> ids, bool locked)
  {
    Perform(items =>
    {
      for (int i = 0; i < items.Count; i++)
        if (ids.Contains(items[i].Id)) { ScratchItem it = items[i]; it.Locked = locked; items[i] = it; }
    });
    // Locking drops the items from the selection, since nothing may act on them; unlocking selects
    // nothing new.
    if (locked) Selection = new HashSet<Guid>(_selection.Except(ids));
  }
}
