namespace Clap.Core;

using static Clap.Core.ScratchGeometry;

/// <summary>
/// Arrangement operations over the item list, all pure: bounds → transformed items, with
/// bindings resolved like any other mutation so connected lines follow. Alignment and
/// distribution work on *units* — a group moves as one rigid piece, because taking a group
/// apart to line it up would silently destroy the relationship it encodes.
/// </summary>
public static class ScratchArrange
{
    /// <summary>A rigid thing to move: ungrouped identities are singletons. Bounds are the union
    /// of the members', which for a group is the group's selection outline.</summary>
    public readonly record struct Unit(IReadOnlyList<Guid> Ids, CGRect Bounds);

    /// <summary>Partition <paramref name="items"/> into units: each group is one unit, everything
    /// else its own. Members stay in canvas order, so a group's identity survives re-splitting.</summary>
    public static List<Unit> Units(IReadOnlyList<ScratchItem> items, IReadOnlySet<Guid> ids)
    {
        List<List<Guid>> members = [];
        List<CGRect> bounds = [];
        Dictionary<Guid, int> byGroup = [];
        foreach (var item in items)
        {
            if (!ids.Contains(item.Id))
            {
                continue;
            }

            // The first member of a group creates the unit; later members join it, and the unit's
            // bounds grow to cover them.
            if (item.Group is { } group && byGroup.TryGetValue(group, out var index))
            {
                members[index].Add(item.Id);
                bounds[index] = bounds[index].Union(item.Bounds);
                continue;
            }
            if (item.Group is { } g)
            {
                byGroup[g] = members.Count;
            }
            members.Add([item.Id]);
            bounds.Add(item.Bounds);
        }
        return members.Select((x, i) => new Unit(x, bounds[i])).ToList();
    }

    /// <summary>Move the units so they line up along <paramref name="a"/>, anchored on the
    /// selection: leftmost edge, vertical middle, and so on — lining things up rather than
    /// dragging the whole cluster to some arbitrary place.</summary>
    public static IReadOnlyList<ScratchItem> Align(IReadOnlyList<ScratchItem> items,
                                                   IReadOnlySet<Guid> ids, Alignment a)
    {
        List<Unit> units = Units(items, ids);
        // A single unit has nothing to line up against, so the list comes back as the same
        // instance.
        if (units.Count <= 1)
        {
            return items;
        }
        // The anchor is the union of all unit bounds, so Left takes the selection's leftmost edge
        // and no unit moves past the cluster's outline.
        CGRect total = units.Aggregate(CGRect.Null, (r, u) => r.Union(u.Bounds));

        Dictionary<Guid, CGPoint> moves = [];
        foreach (var unit in units)
        {
            CGRect b = unit.Bounds;
            CGPoint shift = a switch
            {
                Alignment.Left => new CGPoint(total.MinX - b.MinX, 0),
                Alignment.CenterX => new CGPoint(total.MidX - b.MidX, 0),
                Alignment.Right => new CGPoint(total.MaxX - b.MaxX, 0),
                Alignment.Top => new CGPoint(0, total.MinY - b.MinY),
                Alignment.CenterY => new CGPoint(0, total.MidY - b.MidY),
                _ => new CGPoint(0, total.MaxY - b.MaxY),
            };
            foreach (var id in unit.Ids)
            {
                moves[id] = shift;
            }
        }
        // Every member of a unit gets the same shift, so groups move rigidly. Resolve then
        // reattaches bound lines to the moved items.
        return ScratchBindings.Resolve(items.Select(i => moves.TryGetValue(i.Id, out var d) ? i.Moved(d) : i).ToArray());
    }

    /// <summary>Space the units evenly along an axis, keeping the outermost two where they are.
    /// Needs three units to mean anything; with two there's nothing *between* to even out.</summary>
    public static IReadOnlyList<ScratchItem> Distribute(IReadOnlyList<ScratchItem> items,
                                                        IReadOnlySet<Guid> ids, bool horizontally)
    {
        // Units are ordered by centre, so the first and last are the outermost anchors and the
        // cursor walk places the units in visual order.
        List<Unit> units = Units(items, ids)
            .OrderBy(u => horizontally ? u.Bounds.MidX : u.Bounds.MidY).ToList();
        if (units.Count <= 2)
        {
            return items;
        }

        // Total extent of the units along the axis; subtracting it from the outer span leaves only
        // the empty space to share out.
        double totalSize = units.Aggregate(0.0, (s, u) => s + (horizontally ? u.Bounds.Width : u.Bounds.Height));
        CGRect first = units[0].Bounds;
        CGRect last = units[^1].Bounds;
        // Span runs from the first unit's leading edge to the last unit's trailing edge. With
        // units 0–10, 40–50 and 90–100 the span is 100 − 30 = 70, giving a gap of 35 and placing
        // the middle unit at 45–55.
        double span = (horizontally ? last.MaxX - first.MinX : last.MaxY - first.MinY) - totalSize;
        // Count − 1 gaps sit between Count units. A negative span, when the units overlap, gives a
        // negative gap and the units stay overlapping.
        double gap = span / (units.Count - 1);

        // Walk from the first unit's leading edge, placing each at gap-after-the-last.
        double cursor = horizontally ? first.MinX : first.MinY;
        Dictionary<Guid, CGPoint> moves = [];
        foreach (var unit in units)
        {
            CGRect b = unit.Bounds;
            CGPoint shift = horizontally ? new CGPoint(cursor - b.MinX, 0) : new CGPoint(0, cursor - b.MinY);
            foreach (var id in unit.Ids)
            {
                moves[id] = shift;
            }
            cursor += (horizontally ? b.Width : b.Height) + gap;
        }
        return ScratchBindings.Resolve(items.Select(i => moves.TryGetValue(i.Id, out var d) ? i.Moved(d) : i).ToArray());
    }

    /// <summary>Mirror the selected items across a line: <paramref name="axis"/> is twice the line's
    /// place (the sum of the selection box's two edges), across x when horizontally, else across y.
    /// Boxes keep their size and mirror their centre and turn; points mirror one by one; a line's
    /// bend swaps sides. Bound lines follow like any other mutation.</summary>
    public static IReadOnlyList<ScratchItem> Flip(IReadOnlyList<ScratchItem> items,
                                                  IReadOnlySet<Guid> ids, double axis, bool horizontally)
    {
        CGPoint Mirror(CGPoint p) => horizontally ? new CGPoint(axis - p.X, p.Y) : new CGPoint(p.X, axis - p.Y);
        ScratchItem Mirrored(ScratchItem item)
        {
            var n = item;
            n.Points = [.. item.Points.Select(p => { var q = Mirror(p.Cg); return new ScratchPoint(q.X, q.Y, p.P); })];
            if (item.Kind.HasBox)
            {
                var c = Mirror(item.Box.Center);
                n.Box = new CGRect(c.X - item.Box.Width / 2, c.Y - item.Box.Height / 2, item.Box.Width, item.Box.Height);
                n.Rotation = ScratchItem.NormalizedAngle(-item.Rotation);
            }
            if (item.Kind == ScratchKind.Line) n.Bend = -item.Bend;
            return n;
        }
        return ScratchBindings.Resolve(items.Select(i => ids.Contains(i.Id) ? Mirrored(i) : i).ToArray());
    }

    /// <summary>Change the stacking order of the selected items. Front and back move the whole
    /// selection to the end or start of the list; forward and backward step each selected item
    /// past the next unselected item it overlaps, or past its neighbour when none does.</summary>
    public static IReadOnlyList<ScratchItem> Reorder(IReadOnlyList<ScratchItem> items,
                                                     IReadOnlySet<Guid> ids, Order order)
    {
        List<ScratchItem> selected = items.Where(i => ids.Contains(i.Id)).ToList();
        if (selected.Count == 0)
        {
            return items;
        }
        List<ScratchItem> rest = items.Where(i => !ids.Contains(i.Id)).ToList();

        switch (order)
        {
            case Order.Front:
                // Front and back keep the relative order inside the selection and inside the rest.
                return [.. rest, .. selected];
            case Order.Back:
                return [.. selected, .. rest];
        }

        List<ScratchItem> output = items.ToList();
        List<int> positions = Enumerable.Range(0, output.Count).Where(i => ids.Contains(output[i].Id)).ToList();
        if (order == Order.Forward)
        {
            // Forward walks from the topmost selected item down, so each move happens above the
            // positions still to be processed and leaves their indices valid.
            for (int k = positions.Count - 1; k >= 0; k--)
            {
                int p = positions[k];
                // An item already on top, or sitting directly under another selected item, stays
                // put, so a selected block keeps its internal order instead of leapfrogging
                // itself.
                if (p >= output.Count - 1 || ids.Contains(output[p + 1].Id))
                {
                    continue;
                }
                CGRect bounds = output[p].Bounds;
                int target = p + 1;
                // The scan starts at p + 1 and moves to the first overlapping unselected item.
                // Removing at p shifts later indices down by one, so inserting at that index lands
                // the item just above it.
                for (int u = p + 1; u < output.Count; u++)
                {
                    if (!ids.Contains(output[u].Id) && output[u].Bounds.Intersects(bounds))
                    {
                        target = u;
                        break;
                    }
                }
                ScratchItem moving = output[p];
                output.RemoveAt(p);
                output.Insert(target, moving);
            }
        }
        else
        {
            // Backward walks bottom-up, the mirror of Forward, so earlier moves only touch indices
            // below those still to come.
            foreach (int p in positions)
            {
                if (p <= 0 || ids.Contains(output[p - 1].Id))
                {
                    continue;
                }
                CGRect bounds = output[p].Bounds;
                int target = p - 1;
                // Removing at p leaves indices below p unchanged, so inserting at the target puts
                // the item directly beneath the overlapping item it found.
                for (int u = p - 1; u >= 0; u--)
                {
                    if (!ids.Contains(output[u].Id) && output[u].Bounds.Intersects(bounds))
                    {
                        target = u;
                        break;
                    }
                }
                ScratchItem moving = output[p];
                output.RemoveAt(p);
                output.Insert(target, moving);
            }
        }
        return output;
    }

    /// <summary>The selection widened to every member of any group a selected item belongs to.</summary>
    public static HashSet<Guid> WithGroups(IReadOnlySet<Guid> ids, IReadOnlyList<ScratchItem> items)
    {
        // Only groups reached through a selected item are added. Ids not present in items pass
        // through unchanged.
        HashSet<Guid> groups = items.Where(i => ids.Contains(i.Id) && i.Group.HasValue)
            .Select(i => i.Group!.Value).ToHashSet();
        HashSet<Guid> result = new(ids);
        if (groups.Count == 0)
        {
            return result;
        }
        foreach (var item in items)
        {
            if (item.Group is { } g && groups.Contains(g))
            {
                result.Add(item.Id);
            }
        }
        return result;
    }

    public enum Alignment { Left, CenterX, Right, Top, CenterY, Bottom }

    public enum Order { Front, Forward, Backward, Back }
}
