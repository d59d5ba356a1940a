namespace Clap.Core;

/// <summary>
/// Connectors (lines / arrows) that follow the shapes they plug into.
/// A bound endpoint stores a target shape id and a fraction within the
/// target's box; it resolves to that fractional point on the shape,
/// nudged outward just enough that the arrowheads sit outside the shape
/// stroke (both ends — a tucked-in end just has its head occluded, which
/// reads worse than a head poking out). <see cref="Resolve"/> is a pure
/// model transform (shape geometry always resolves), so document and
/// canvas follow a target move identically.
/// </summary>
public static class ScratchBindings
{
    /// <summary>Gap between the head tip and the shape's nearest stroke
    /// edge when a bound end is nudged outward.</summary>
    public const double Gap = 5.0;

    /// <summary>
    /// Only these kinds can take a connector end; lines and other kinds are never targets.
    /// </summary>
    public static bool CanBind(ScratchItem item) =>
        item.Kind.IsShape ||
        item.Kind is ScratchKind.Image or ScratchKind.Text;

    /// <summary>Topmost eligible shape whose frame contains the point
    /// (screen-loose slop in world units), excluding ids that must not
    /// bind to themselves.</summary>
    public static ScratchItem? Target(
        CGPoint p, IReadOnlyList<ScratchItem> items,
        IReadOnlySet<Guid> excluding, double tolerance)
    {
        // Walks from the end of the list so the item drawn last, the topmost one, wins when frames
        // overlap.
        for (int i = items.Count - 1; i >= 0; i--)
        {
            var item = items[i];
            // The test runs in the item's local space, so rotated items are hit by their true
            // frame; locked items never accept a binding.
            if (CanBind(item) && !item.Locked &&
                !excluding.Contains(item.Id) &&
                item.Box.InsetBy(-tolerance, -tolerance)
                    .Contains(item.Local(p)))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>Binding for world point <paramref name="p"/> on
    /// <paramref name="target"/>: fraction within the box, snapped to
    /// the center when within 22 % of it.</summary>
    public static ScratchBinding Binding(CGPoint p, ScratchItem target)
    {
        var local = target.Local(p);
        var box = target.Box;
        // A zero-sized side falls back to the middle, which avoids dividing by zero.
        var anchor = new CGPoint(
            box.Width > 0 ? (local.X - box.MinX) / box.Width : 0.5,
            box.Height > 0 ? (local.Y - box.MinY) / box.Height : 0.5);
        // Clamping keeps anchors inside the box even when the point came from the tolerance slop
        // outside it.
        anchor = new CGPoint(
            CGMath.Clamp(anchor.X, 0, 1), CGMath.Clamp(anchor.Y, 0, 1));
        // Both axes must lie within 0.22 of the middle; e.g. (0.6, 0.4) snaps to (0.5, 0.5), but
        // (0.75, 0.5) stays put.
        if (Math.Abs(anchor.X - 0.5) < 0.22 &&
            Math.Abs(anchor.Y - 0.5) < 0.22)
        {
            anchor = new CGPoint(0.5, 0.5);
        }
        return new ScratchBinding(target.Id, anchor);
    }

    /// <summary>World point an endpoint renders/commits at: the
    /// fractional point on the target, nudged outward from
    /// <paramref name="from"/> just enough that the line's ends sit
    /// outside the target's outline — so the arrowheads stay visible
    /// when the anchor lands inside a filled shape. Already-outside
    /// endpoints and non-convex outlines stay put.</summary>
    public static CGPoint Point(
        ScratchBinding binding, ScratchItem target, CGPoint from, double width)
    {
        var box = target.Box;
        var raw = target.World(new CGPoint(
            box.MinX + binding.Anchor.X * box.Width,
            box.MinY + binding.Anchor.Y * box.Height));
        if (binding.Exact)
        {
            // Towards-click stop: where the drag would arrest, never
            // nudged onto the outline like an auto-binding anchor.
            return raw;
        }
        var outline = Outline(target);
        if (outline.Count == 0)
        {
            return raw;
        }
        // This check uses the outline polygon, while the nudge below uses the nearest crossing
        // along from→raw.
        if (ScratchGeometry.PolygonContains(outline, from))
        {
            // The other end is inside the target: nudging outward along
            // from→raw would park this end on the far wall of the shape
            // and draw the line through the interior. Leave it put.
            return raw;
        }
        (double T, CGPoint P)? hit = null;
        for (int i = 0; i < outline.Count; i++)
        {
            // The modulo closes the polygon by pairing the last vertex with the first.
            var c = Crossing(from, raw, outline[i], outline[(i + 1) % outline.Count]);
            // Keeps the crossing nearest to from, i.e. the first wall the line meets on its way
            // in.
            if (c != null && (hit == null || c.Value.T < hit.Value.T))
            {
                hit = c;
            }
        }
        if (hit == null)
        {
            return raw;
        }
        var direction = from - hit.Value.P;
        double length = direction.Length;
        // Half the line width is added so the stroke edge, not its centre, clears the outline by
        // Gap.
        double gap = Gap + width / 2;
        // When the other end is closer than twice the gap, the end stays on the outline so the
        // line cannot shrink or flip; e.g. width 2 gives a gap of 6, so the end is pulled back
        // only if from is over 12 away.
        return length > gap * 2
            ? hit.Value.P + direction * (gap / length)
            : hit.Value.P;
    }

    /// <summary>World polygon of an item: ellipses, rounded rects and
    /// the other outlined shapes follow their real flattened path (curves
    /// would otherwise snap the anchor short of the ellipse wall), lines /
    /// text fall back to the rotated frame. Empty when degenerate.</summary>
    public static List<CGPoint> Outline(ScratchItem item)
    {
        var path = item.Kind switch
        {
            ScratchKind.Ellipse or ScratchKind.Rectangle or
            ScratchKind.Diamond or ScratchKind.Triangle or
            ScratchKind.Star =>
                ScratchPaths.Shape(item.Kind, item.Box, item.Style.Radius),
            _ => ScratchPath.Rect(item.Box)
        };
        var contours = ScratchPaths.Flatten(path);
        // Only the first contour is used; points are mapped from local into world space.
        return (contours.Count > 0 ? contours[0] : new List<CGPoint>())
            .Select(item.World).ToList();
    }

    /// <summary>Where segment a→b crosses c→d: returns t along a→b and
    /// the point. Skips parallel / out-of-range crossings.</summary>
    internal static (double T, CGPoint P)? Crossing(
        CGPoint a, CGPoint b, CGPoint c, CGPoint d)
    {
        var ab = b - a;
        var cd = d - c;
        double d0 = ab.X * cd.Y - ab.Y * cd.X;
        // Near-parallel segments give a denominator of about zero and are treated as not crossing.
        if (Math.Abs(d0) <= 1e-9)
        {
            return null;
        }
        double t = ((c.X - a.X) * cd.Y - (c.Y - a.Y) * cd.X) / d0;
        double u = ((c.X - a.X) * ab.Y - (c.Y - a.Y) * ab.X) / d0;
        // t and u must both lie in [0, 1], so only crossings inside both segments count.
        if (t < 0 || t > 1 || u < 0 || u > 1)
        {
            return null;
        }
        return (t, a + ab * t);
    }

    /// <summary>Resolves bound endpoints of bound lines against the
    /// current item set; unchanged items are returned as they are. A
    /// binding whose target is gone is dropped and the end keeps its
    /// stored point.</summary>
    public static IReadOnlyList<ScratchItem> Resolve(
        IReadOnlyList<ScratchItem> items)
    {
        // Fast path: with no bound line, the input list is returned itself, not a copy.
        if (!items.Any(item =>
            item.Kind == ScratchKind.Line &&
            (item.StartBinding != null || item.EndBinding != null) &&
            item.Points.Length >= 2))
        {
            return items;
        }
        var byId = new Dictionary<Guid, ScratchItem>();
        foreach (var item in items)
        {
            // Only items with a box can be targets, so a binding to any other kind is dropped
            // below.
            if (item.Kind.HasBox)
            {
                byId[item.Id] = item;
            }
        }

        // An unbound or dangling end resolves to the line's own stored point.
        CGPoint Anchor(ScratchBinding? b, CGPoint otherEnd) =>
            b is { } binding && byId.TryGetValue(binding.Item, out var target)
                ? target.World(new CGPoint(
                    target.Box.MinX + binding.Anchor.X * target.Box.Width,
                    target.Box.MinY + binding.Anchor.Y * target.Box.Height))
                : otherEnd;

        return items.Select(line =>
        {
            if (line.Kind != ScratchKind.Line ||
                (line.StartBinding == null && line.EndBinding == null) ||
                line.Points.Length < 2)
            {
                return line;
            }
            // m is changed below through member assignment; whether that leaves the input item
            // untouched depends on ScratchItem being a value type.
            var m = line;
            if (m.StartBinding is { } sb && !byId.ContainsKey(sb.Item))
            {
                m.StartBinding = null;
            }
            if (m.EndBinding is { } eb && !byId.ContainsKey(eb.Item))
            {
                m.EndBinding = null;
            }
            double width = m.Style.Size.Line;
            var from = Anchor(m.StartBinding, m.LineStart);
            var to = Anchor(m.EndBinding, m.LineEnd);
            // The start is aimed from the bend control when the line is curved, otherwise from the
            // other end's anchor, so the nudge follows the direction the line leaves in.
            if (m.StartBinding is { } s &&
                byId.TryGetValue(s.Item, out var sTarget))
            {
                var to2 = m.Bend != 0 ? m.LineControl : to;
                var point = ScratchBindings.Point(s, sTarget, to2, width);
                m.Points = m.Points.SetItem(0, new ScratchPoint(point));
            }
            if (m.EndBinding is { } e &&
                byId.TryGetValue(e.Item, out var eTarget))
            {
                // The end is aimed from the start's raw anchor when that end is bound, or from the
                // stored start point otherwise, never from the nudged start computed just above.
                var from2 = m.Bend != 0 ? m.LineControl : (
                    m.StartBinding != null ? from : m.LineStart);
                var point = ScratchBindings.Point(e, eTarget, from2, width);
                m.Points = m.Points.SetItem(m.Points.Length - 1, new ScratchPoint(point));
            }
            return m;
        }).ToArray();
    }
}
