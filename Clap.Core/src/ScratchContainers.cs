namespace Clap.Core;

/// <summary>Grouping, what a container will hold, and the selection order the editing ops rely on.</summary>
public static class ScratchContainers
{
    /// <summary>The looseness (CG points) a dropped item is allowed to stick out by.</summary>
    public const double Slack = 2.0;

    /// <summary>
    /// Only shapes, sticky notes and images can hold other items; pens, highlighters and lines
    /// never can.
    /// </summary>
    public static bool CanHold(ScratchItem item) => item.Kind.IsShape || item.Kind == ScratchKind.Sticky || item.Kind == ScratchKind.Image;

    /// <summary>The region a container holds — its interior — in local coordinates.</summary>
    internal static ScratchPath InsidePath(ScratchItem container)
    {
        if (!container.Kind.IsShape) return ScratchPath.Rect(container.Box);
        return ScratchPaths.Shape(container.Kind, container.Box, container.Style.Radius);
    }

    /// <summary>The points that must stay inside a dropped item: the points of a scribble (thinned out), not just its corners.</summary>
    internal static List<CGPoint> Outline(ScratchItem item)
    {
        if (item.Kind is ScratchKind.Pen or ScratchKind.Marker)
        {
            var points = item.Points.Select(p => p.Cg).ToList();
            // Keeps about 96 samples at most, e.g. 500 points give a step of 5 and 100 samples, so
            // long strokes stay cheap to test.
            var step = Math.Max(1, points.Count / 96);
            var thinned = new List<CGPoint>();
            for (int i = 0; i < points.Count; i += step) thinned.Add(points[i]);
            // The last point is always added so the stroke's end is tested even when the step
            // skips it; it may repeat the final sample.
            if (points.Count > 0) thinned.Add(points[points.Count - 1]);
            return thinned;
        }
        if (item.Kind == ScratchKind.Line) return item.LinePolyline(24).ToList();
        if (item.Kind.IsShape)
        {
            var point = item;
            return ScratchPaths.Flatten(ScratchPaths.Shape(item.Kind, item.Box, item.Style.Radius), 6)
                .SelectMany(x => x).Select(point.World).ToList();
        }
        return item.Corners.ToList();
    }

    public static bool Fits(ScratchItem item, ScratchItem container) => Fits(Outline(item), container, new Inside(container));

    /// <summary>The container's region and the fatness of its edge, which a whole batch of drops is measured against.</summary>
    internal sealed class Inside(ScratchItem container)
    {
        public ScratchPath Path { get; } = InsidePath(container);
        public bool EdgeContains(CGPoint q) => Path.StrokeContains(q, 4);
    }

    internal static bool Fits(List<CGPoint> points, ScratchItem container, Inside inside)
    {
        if (!CanHold(container) || points.Count == 0) return false;
        // A fat arc bulges out of its ends, so its box alone is not a place to hold it.
        if (!container.Bounds.InsetBy(-Slack, -Slack).Contains(ScratchGeometry.Enclosing(points))) return false;
        // Every outline point must land in the interior or within 4 points of its edge, so an item
        // sitting on the border still counts as held.
        return points.All(p =>
        {
            var q = container.Local(p);
            return inside.Path.Contains(q, false) || inside.EdgeContains(q);
        });
    }


    /// <summary>Items held by a selected container (and by what it holds in turn) move with it; a group only moves whole.</summary>
    public static HashSet<Guid> Carried(IReadOnlySet<Guid> ids, IReadOnlyList<ScratchItem> items)
    {
        var depth = new Dictionary<Guid, int>();
        // Index in the list is the layer, higher meaning in front; only items above a container
        // can be held by it.
        for (int i = 0; i < items.Count; i++) depth[items[i].Id] = i;

        var output = new HashSet<Guid>();
        var frontier = items.Where(i => ids.Contains(i.Id) && CanHold(i)).ToList();
        while (frontier.Count > 0)
        {
            // Works depth-first, so an item taken in becomes a container whose own contents are
            // carried too.
            var container = frontier[^1];
            frontier.RemoveAt(frontier.Count - 1);
            if (!depth.TryGetValue(container.Id, out var level) || level + 1 >= items.Count) continue;
            var reach = container.Bounds.InsetBy(-Slack, -Slack);
            Inside? inside = null;   // shared by every item judged against this container
            for (int c = level + 1; c < items.Count; c++)
            {
                var item = items[c];
                // Selected, already carried and locked items are skipped, and a cheap box test
                // rules out far items before the outline test.
                if (ids.Contains(item.Id) || output.Contains(item.Id) || item.Locked || !reach.Intersects(item.Bounds)) continue;
                if (!Fits(Outline(item), container, inside ??= new Inside(container))) continue;
                output.Add(item.Id);
                if (CanHold(item)) frontier.Add(item);
            }
        }
        // A group is one object: if any of it moves, all of it moves.
        var final = new HashSet<Guid>(ids);
        final.UnionWith(output);
        foreach (var g in items.Where(i => i.Group.HasValue && output.Contains(i.Id)).Select(i => i.Group!.Value).ToHashSet())
        {
            var members = items.Where(i => i.Group == g).Select(i => i.Id).ToList();
            // If a group is only partly carried, none of it is, so a group is never split by a
            // drag.
            if (!members.All(final.Contains)) output.ExceptWith(members);
        }
        return output;
    }


    /// <summary>The topmost container the dragged items would all drop into, if there is one.</summary>
    public static ScratchItem? Target(IReadOnlyList<ScratchItem> moving, IReadOnlyList<ScratchItem> items, IReadOnlySet<Guid> excluding)
    {
        if (moving.Count == 0) return null;
        var outlines = moving.Select(Outline).ToList();
        var box = ScratchGeometry.Enclosing(outlines.SelectMany(x => x));   // the outline, not the bounds — a fat arc sticks out of its own box
        // Scans from front to back, so the first match is the topmost container.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            var c = items[i];
            if (!CanHold(c) || c.Locked || excluding.Contains(c.Id)) continue;
            // Box check first; it rules out most candidates before building the interior path.
            if (!c.Bounds.InsetBy(-Slack, -Slack).Contains(box)) continue;
            var inside = new Inside(c);
            if (outlines.All(o => Fits(o, c, inside))) return c;
        }
        return null;
    }

    /// <summary>The items of <c>ids</c> that sit below <c>container</c>, brought up to just above it,
    /// keeping their order — a container can only hold what is in front of it.</summary>
    public static IReadOnlyList<ScratchItem> Raise(IReadOnlySet<Guid> ids, Guid container, IReadOnlyList<ScratchItem> items)
    {
        int at = -1;
        for (int i = 0; i < items.Count; i++) if (items[i].Id == container) { at = i; break; }
        if (at < 0) return items;
        var below = items.Take(at).Where(i => ids.Contains(i.Id)).ToList();
        if (below.Count == 0) return items;
        // Keeps everything at or above the container plus the unselected items below it, in their
        // order.
        var rest = items.Where((item, i) => i >= at || !ids.Contains(item.Id)).ToList();
        // Inserts right after the container so the raised items sit just above it and are in front
        // of it.
        var cut = rest.FindIndex(i => i.Id == container) + 1;
        rest.InsertRange(cut, below);
        return rest;
    }
}
