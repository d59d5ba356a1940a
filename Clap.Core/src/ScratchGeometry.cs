namespace Clap.Core;

/// <summary>Small geometry helpers for the whiteboard, in CG (top-left origin) coordinates.</summary>
public static class ScratchGeometry
{
    extension(CGPoint p)
    {
        /// <summary>How far a point is from the origin.</summary>
        public double Length => Math.Sqrt(p.X * p.X + p.Y * p.Y);
    }

    /// <summary>A point turned by <c>angle</c> (radians, clockwise with positive y down) about <c>center</c>.</summary>
    public static CGPoint Rotated(this CGPoint p, double angle, CGPoint center)
    {
        // Zero angle returns the point as given, skipping the trigonometry.
        if (angle == 0) return p;
        var (cos, sin) = (Math.Cos(angle), Math.Sin(angle));
        var (x, y) = (p.X - center.X, p.Y - center.Y);
        return new CGPoint(center.X + x * cos - y * sin, center.Y + x * sin + y * cos);
    }

    /// <summary>The smallest rectangle containing any of the given points; <see cref="CGRect.Null"/> when there are none.</summary>
    public static CGRect Enclosing(IEnumerable<CGPoint> points)
    {
        using var it = points.GetEnumerator();
        // With no points the result is CGRect.Null rather than an empty rectangle at the origin.
        if (!it.MoveNext()) return CGRect.Null;
        var p = it.Current;
        double minX = p.X, minY = p.Y, maxX = p.X, maxY = p.Y;
        while (it.MoveNext())
        {
            var q = it.Current;
            minX = Math.Min(minX, q.X); minY = Math.Min(minY, q.Y);
            maxX = Math.Max(maxX, q.X); maxY = Math.Max(maxY, q.Y);
        }
        return new CGRect(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>The rectangle spanned by two corners, whatever order they are given in.</summary>
    public static CGRect FromCorners(CGPoint a, CGPoint b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Abs(b.X - a.X), Math.Abs(b.Y - a.Y));

    /// <summary>The distance from a point to a line segment (or to its nearer end when the point sits beyond it).</summary>
    public static double Distance(CGPoint p, CGPoint a, CGPoint b)
    {
        var dx = b.X - a.X;
        var dy = b.Y - a.Y;
        var length2 = dx * dx + dy * dy;
        // A zero-length segment (or NaN length) is treated as a single point.
        if (!(length2 > 0)) return p.DistanceTo(a);
        // t is the projection clamped to 0..1; e.g. a=(0,0), b=(10,0), p=(15,3) gives t=1 and
        // distance 3.
        var t = Math.Max(0, Math.Min(1, ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / length2));
        var ex = p.X - (a.X + t * dx);
        var ey = p.Y - (a.Y + t * dy);
        return Math.Sqrt(ex * ex + ey * ey);
    }

    /// <summary>Whether two segments actually cross (touching at an end point does not count).</summary>
    public static bool SegmentsCross(CGPoint a, CGPoint b, CGPoint c, CGPoint d)
    {
        double Orient(CGPoint p, CGPoint q, CGPoint r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
        var d1 = Orient(a, b, c);
        var d2 = Orient(a, b, d);
        var d3 = Orient(c, d, a);
        var d4 = Orient(c, d, b);
        // Strict signs mean collinear or touching segments never count as crossing.
        return d1 * d2 < 0 && d3 * d4 < 0;
    }

    /// <summary>Whether a point is inside a closed polygon (even-odd rule), points given in order around it.</summary>
    public static bool PolygonContains(IReadOnlyList<CGPoint> poly, CGPoint p)
    {
        var inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            // The edge is counted only when it straddles p's y, so the division never has a zero
            // horizontal-edge denominator.
            if ((poly[i].Y > p.Y) != (poly[j].Y > p.Y) &&
                p.X < (poly[j].X - poly[i].X) * (p.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>The consecutive pairs of a list — the segments joining its points.</summary>
    internal static IEnumerable<(T, T)> Pairs<T>(IReadOnlyList<T> xs)
    {
        // Lists of fewer than two items yield nothing; the closing pair back to the first point is
        // not included.
        for (int i = 0; i + 1 < xs.Count; i++) yield return (xs[i], xs[i + 1]);
    }
}
