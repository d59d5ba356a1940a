using System.Globalization;

namespace Clap.Core;

/// <summary>Pure edits on the numbered step items.</summary>
public static class ScratchSteps
{
    /// <summary>Renumber step items in list order from 1 — numbering is implied by position,
    /// so inserting or deleting a step renumbers the rest. Returns true only when something
    /// actually changed.</summary>
    public static bool Renumber(ScratchItem[] items)
    {
        int n = 0;
        bool changed = false;
        for (int i = 0; i < items.Length; i++)
        {
            if (items[i].Kind != ScratchKind.Step) continue;
            // Invariant culture keeps the digits plain ASCII whatever the current locale.
            string next = (++n).ToString(CultureInfo.InvariantCulture);
            // Labels that already match are left untouched, so a false return means the array was
            // not changed.
            if (items[i].Text == next) continue;
            items[i].Text = next;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// The next step number assumes steps are already numbered 1…count.
    /// </summary>
    public static int Next(IEnumerable<ScratchItem> items) => items.Count(i => i.Kind == ScratchKind.Step) + 1;

    /// <summary>The square of a step's diameter centred on <paramref name="center"/>.</summary>
    public static CGRect Box(CGPoint center, ScratchSize size)
    {
        double d = ScratchDrawing.StepDiameter(size);
        return new(center.X - d / 2, center.Y - d / 2, d, d);
    }
}

/// <summary>Selection-copy: item duplicates get fresh ids and fresh group ids, and bindings among
/// the copied set are rebased onto the copies — links to items outside the set are dropped.</summary>
public static class ScratchCopies
{
    public static List<ScratchItem> Of(IReadOnlyList<ScratchItem> list, CGPoint offset)
    {
        var ids = new Dictionary<Guid, Guid>();
        var groups = new Dictionary<Guid, Guid>();
        // Every new id is assigned before copying, so a binding can point to an item that comes
        // later in the list.
        foreach (var item in list) ids[item.Id] = Guid.NewGuid();
        return list.Select(item =>
        {
            var copy = item.Moved(offset);
            copy.Id = ids[item.Id];
            if (item.Group is { } group)
            {
                // All members of one original group share one new group id, keeping the copies
                // grouped apart from the originals.
                if (!groups.TryGetValue(group, out var fresh)) groups[group] = fresh = Guid.NewGuid();
                copy.Group = fresh;
            }
            // A binding is kept only when its target is also being copied. Links to items outside
            // the set become null.
            copy.StartBinding = item.StartBinding is { } s && ids.TryGetValue(s.Item, out var startId) ? s with { Item = startId } : null;
            copy.EndBinding = item.EndBinding is { } e && ids.TryGetValue(e.Item, out var endId) ? e with { Item = endId } : null;
            // Copies are always unlocked, even when the source was locked.
            copy.Locked = false;
            return copy;
        }).ToList();
    }
}
