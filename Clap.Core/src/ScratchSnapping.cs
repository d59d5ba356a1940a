/*
 * Computes where a dragged rect should land and which guides to draw. For each axis, Snap takes
 * the smallest offset within the threshold between any of the moving rect's three lines (min, mid,
 * max) and any other rect's three lines. EqualGap can then override that offset with a placement
 * that centres the rect between its two nearest neighbours. The offset is applied, and Guides or
 * GapGuides build the guide segments from the placed rect. SnapPoint reuses Snap with a zero-size
 * rect, and Key turns the result into a string.
 */
namespace Clap.Core;

/// <summary>
/// Magnetic guides while moving + the pure snapping math: align a moving
/// rect's left/center/right (and top/middle/bottom) to the other items'
/// same lines, and match an even gap — spring within a small world-unit
/// threshold. An axis with no match keeps its position.
/// </summary>
public static class ScratchSnapping
{
    /// <summary>
    /// A guide is a world-space segment from From to To.
    /// </summary>
    public readonly record struct Guide(CGPoint From, CGPoint To);

    /// <summary>Given the moving rect's natural position and the other
    /// items' boxes (already in world space), returns the snap offset
    /// plus the guide lines to draw.</summary>
    public static (CGPoint Position, List<Guide> Guides,
        bool XMatched, bool YMatched) Snap(
        CGRect moving, IReadOnlyList<CGRect> others, double threshold)
    {
        var xCandidates = new[] { moving.MinX, moving.MidX, moving.MaxX };
        var yCandidates = new[] { moving.MinY, moving.MidY, moving.MaxY };
        double? bestX = null, bestY = null;

        foreach (var other in others)
        {
            var otherXs = new[] { other.MinX, other.MidX, other.MaxX };
            var otherYs = new[] { other.MinY, other.MidY, other.MaxY };
            foreach (var t in xCandidates)
                foreach (var o in otherXs)
                {
                    // Any line can match any line, so a left edge may snap to another rect's right
                    // edge. For example, moving MinX 98 and other MaxX 100 with threshold 4 gives
                    // +2. The strict less-than keeps the first candidate on ties.
                    if (Math.Abs(o - t) <= threshold &&
                        (bestX == null || Math.Abs(o - t) < Math.Abs(bestX.Value)))
                    {
                        bestX = o - t;
                    }
                }
            foreach (var t in yCandidates)
                foreach (var o in otherYs)
                {
                    if (Math.Abs(o - t) <= threshold &&
                        (bestY == null || Math.Abs(o - t) < Math.Abs(bestY.Value)))
                    {
                        bestY = o - t;
                    }
                }
        }

        var equalSpacingX = EqualGap(moving, others, threshold, across: true);
        var equalSpacingY = EqualGap(moving, others, threshold, across: false);
        bool xEq = false, yEq = false;
        // An equal gap wins only if it is more than 0.01 closer than the alignment snap, so
        // alignment wins near-ties. xEq records that the gap won this axis.
        if (equalSpacingX is { } ex && (bestX == null || Math.Abs(ex.Delta) < Math.Abs(bestX.Value) - 0.01))
        {
            bestX = ex.Delta;
            xEq = true;
        }
        if (equalSpacingY is { } ey && (bestY == null || Math.Abs(ey.Delta) < Math.Abs(bestY.Value) - 0.01))
        {
            bestY = ey.Delta;
            yEq = true;
        }

        // Position is an offset to add, not an absolute point. An axis with no match gets 0.
        var placed = new CGPoint(bestX ?? 0, bestY ?? 0);
        var placedRect = moving.OffsetBy(placed.X, placed.Y);
        // Alignment guides are drawn only for an axis snapped by alignment. An axis snapped by a
        // gap gets gap markers instead.
        var guides = Guides(placedRect, others,
            bestX != null && !xEq, bestY != null && !yEq);
        if (xEq && equalSpacingX is { } gx)
        {
            guides.AddRange(GapGuides(placedRect, gx.A, gx.B, across: true));
        }
        if (yEq && equalSpacingY is { } gy)
        {
            guides.AddRange(GapGuides(placedRect, gy.A, gy.B, across: false));
        }
        // An axis counts as matched whether alignment or an equal gap snapped it.
        return (placed, guides, bestX != null, bestY != null);
    }

    /// <summary>Equal-gap spring. <paramref name="across"/>: along x
    /// (within the moving item's vertical band); else along y. Returns
    /// the displacement of the moving item's near edge along that axis,
    /// together with the two neighbours.</summary>
    internal static (double Delta, CGRect A, CGRect B)? EqualGap(
        CGRect moving, IReadOnlyList<CGRect> others, double threshold,
        bool across)
    {
        // The band holds the rects that overlap the moving rect's span on the other axis. Of
        // these, only rects wholly before or wholly after the moving rect's midpoint are kept, so
        // a rect straddling the midpoint is ignored.
        var band = others.Where(o => across ? o.MaxY > moving.MinY && o.MinY < moving.MaxY : o.MaxX > moving.MinX && o.MinX < moving.MaxX).ToList();
        var nearAfter = band.Where(o => across ? o.MaxX <= moving.MidX : o.MaxY <= moving.MidY).ToList();
        var after = band.Where(o => across ? o.MinX >= moving.MidX : o.MinY >= moving.MidY).ToList();
        if (nearAfter.Count == 0 || after.Count == 0)
        {
            return null;
        }
        // A is the earlier rect whose far edge comes last, and B is the later rect whose near edge
        // comes first. Together they are the closest neighbours on each side.
        var a = nearAfter[0];
        foreach (var o in nearAfter.Skip(1))
        {
            if (across ? a.MaxX < o.MaxX : a.MaxY < o.MaxY) a = o;
        }
        var b = after[0];
        foreach (var o in after.Skip(1))
        {
            if (across ? o.MinX < b.MinX : o.MinY < b.MinY) b = o;
        }
        double targetGap = across ? (b.MinX - a.MaxX) : (b.MinY - a.MaxY);
        double size = across ? moving.Width : moving.Height;
        if (targetGap <= size)
        {
            // Nothing left to spread: the moving item already reaches
            // from A past B.
            return null;
        }
        // Centres the moving rect in the free span. For example, a.MaxX 100, b.MinX 300 and width
        // 100 give a gap of 200 and an aimed edge of 150, leaving 50 on each side. With
        // moving.MinX 147 the delta is 3.
        double aimedNearEdge = (across ? a.MaxX : a.MaxY) + (targetGap - size) / 2;
        double delta = aimedNearEdge - (across ? moving.MinX : moving.MinY);
        return Math.Abs(delta) <= threshold
            ? (delta, a, b)
            : null;
    }

    internal static List<Guide> GapGuides(
        CGRect m, CGRect a, CGRect b, bool across)
    {
        if (across)
        {
            // The markers are drawn at the midpoint between the lowest top and the highest bottom
            // of the three rects.
            double y = (Math.Max(Math.Max(m.MinY, a.MinY), b.MinY) +
                        Math.Min(Math.Min(m.MaxY, a.MaxY), b.MaxY)) / 2;
            return
            [
                new Guide(new CGPoint(a.MaxX, y), new CGPoint(m.MinX, y)),
                new Guide(new CGPoint(m.MaxX, y), new CGPoint(b.MinX, y))
            ];
        }
        double x = (Math.Max(Math.Max(m.MinX, a.MinX), b.MinX) +
                    Math.Min(Math.Min(m.MaxX, a.MaxX), b.MaxX)) / 2;
        return
        [
            new Guide(new CGPoint(x, a.MaxY), new CGPoint(x, m.MinY)),
            new Guide(new CGPoint(x, m.MaxY), new CGPoint(x, b.MinY))
        ];
    }

    /// <summary>Snaps a point (for resize handles); returns the snapped
    /// point and the guides.</summary>
    public static (CGPoint Position, List<Guide> Guides, bool XMatched, bool YMatched) SnapPoint(
        CGPoint p, IReadOnlyList<CGRect> others, double threshold)
    {
        // With a zero-size rect, min, mid and max coincide, so the point can snap to any line of
        // the other rects. EqualGap needs a gap larger than zero here.
        var snapped = Snap(new CGRect(p.X, p.Y, 0, 0), others, threshold);
        return (
            new CGPoint(p.X + snapped.Position.X, p.Y + snapped.Position.Y),
            snapped.Guides, snapped.XMatched, snapped.YMatched);
    }

    /// <summary>
    /// Builds a string from the offset in hundredths of a unit, with an x part or y part only for
    /// the matched axes.
    /// </summary>
    public static string Key(CGPoint placed, bool x, bool y)
    {
        return (x ? "x" + ScratchJson.SwiftDescription(CGMath.Rounded(placed.X * 100)) : "") +
               (y ? "y" + ScratchJson.SwiftDescription(CGMath.Rounded(placed.Y * 100)) : "");
    }

    internal static List<Guide> Guides(CGRect rect, IReadOnlyList<CGRect> others, bool x, bool y)
    {
        var result = new List<Guide>();
        if (x)
        {
            foreach (double l in new[] { rect.MinX, rect.MidX, rect.MaxX })
            {
                // The 0.01 tolerance finds the rects whose lines coincide with the placed rect
                // after snapping. Each guide then spans from the first to the last of those rects,
                // the moving rect included.
                var shared = others.Where(o => new[] { o.MinX, o.MidX, o.MaxX }.Any(v => Math.Abs(v - l) < 0.01)).ToList();
                if (shared.Count == 0)
                {
                    continue;
                }
                shared.Add(rect);
                result.Add(new Guide(
                    new CGPoint(l, shared.Min(r => r.MinY)),
                    new CGPoint(l, shared.Max(r => r.MaxY))));
            }
        }

        if (y)
        {
            foreach (double l in new[] { rect.MinY, rect.MidY, rect.MaxY })
            {
                var shared = others.Where(o => new[] { o.MinY, o.MidY, o.MaxY }.Any(v => Math.Abs(v - l) < 0.01)).ToList();
                if (shared.Count == 0)
                {
                    continue;
                }
                shared.Add(rect);
                result.Add(new Guide(
                    new CGPoint(shared.Min(r => r.MinX), l),
                    new CGPoint(shared.Max(r => r.MaxX), l)));
            }
        }

        return result;
    }
}
