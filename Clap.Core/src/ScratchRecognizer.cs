/*
 * Turns a list of stroke points into a line, a triangle, a rectangle (upright or rotated), a
 * diamond, an ellipse, or null when nothing fits. Recognize drops near-duplicate points and
 * compares the gap between the stroke's ends with its path length to choose between the line test
 * and the closed-figure tests. Closed strokes are traced as a loop, reduced to corners by
 * CornersOf (which calls Simplify), and passed to Triangle or Quadrilateral by corner count, with
 * EllipseFit as the fallback. The class keeps no state, so every call stands alone.
 */
namespace Clap.Core;

/// Classifies a rough freehand stroke into a <see cref="Shape"/>.
/// Line vs closed figure by opening vs extent; rectangle, triangle, diamond
/// or ellipse for closed strokes (an oriented fit decides the ellipse).
public static class ScratchRecognizer
{
    public static Shape? Recognize(IReadOnlyList<CGPoint> input)
    {
        var pts = Dedupe(input);
        // Fewer than three distinct points, or a path of 24 units or less, is treated as too small
        // to classify.
        if (pts.Count < 3) return null;
        var length = 0.0;
        for (var i = 0; i + 1 < pts.Count; i++) length += pts[i].DistanceTo(pts[i + 1]);
        if (length <= 24) return null;

        var first = pts[0];
        var last = pts[^1];
        var opening = first.DistanceTo(last);
        // Largest distance of any point from the first-to-last chord, as ScratchGeometry.Distance
        // measures it.
        var maxDeviation = pts.Select(p => ScratchGeometry.Distance(p, first, last)).DefaultIfEmpty(0).Max();

        // A stroke counts as a line when its ends are nearly as far apart as its length. Example:
        // length 100 and opening 95 passes without any deviation test, while opening 85 also needs
        // the deviation under max(4, 4.25).
        if (opening > 0.9 * length || (opening > 0.8 * length && maxDeviation < System.Math.Max(4, 0.05 * opening)))
        {
            // A line-like stroke that bows too far is rejected outright and never tried as a
            // figure. Example: opening 95 allows deviation below max(7, 7.6) = 7.6.
            if (maxDeviation >= System.Math.Max(7, 0.08 * opening)) return null;
            return new Shape.Line(first, last);
        }

        var bounds = ScratchGeometry.Enclosing(pts);
        var diag = System.Math.Sqrt(bounds.Width * bounds.Width + bounds.Height * bounds.Height);
        // The ends must nearly meet relative to the figure's size. Example: a 200-unit diagonal
        // allows a gap below max(24, 44) = 44.
        if (!(opening < System.Math.Max(24, 0.22 * diag) && diag > 20)) return null;

        var loop = pts.ToList();
        // Appending the start closes the loop, so the closing edge takes part in corner finding
        // and the ellipse fit.
        if (opening > 0) loop.Add(first);
        // The simplification tolerance grows with size, with a floor of 4 units.
        var corners = CornersOf(loop, System.Math.Max(4, 0.07 * diag));
        var ellipse = EllipseFit(loop);

        switch (corners.Count)
        {
            case 3:
                // A null result from Triangle here makes Recognize return null, with no ellipse
                // fallback.
                return Triangle(corners);

            case 4:
                if (Quadrilateral(corners) is { } quad) return quad;
                // Only a rejected quadrilateral, or a corner count other than 3 or 4, reaches the
                // ellipse test.
                break;
        }

        if (ellipse is { Error: < 0.11 } fit)
            return new Shape.Figure(ScratchKind.Ellipse, fit.Box, fit.Rotation);
        return null;
    }

    /// <summary>
    /// A point is kept only if it lies more than 0.5 units from the last kept point. Empty input
    /// gives an empty list.
    /// </summary>
    internal static List<CGPoint> Dedupe(IReadOnlyList<CGPoint> pts)
    {
        var result = new List<CGPoint>();
        foreach (var p in pts)
            if (result.Count == 0 || result[^1].DistanceTo(p) > 0.5)
                result.Add(p);
        return result;
    }

    /// <summary>Polygon corners: start anchored at the farthest point, simplified
    /// with Ramer-Douglas-Peucker, then spike/collinear vertices removed.</summary>
    internal static List<CGPoint> CornersOf(List<CGPoint> loop, double epsilon)
    {
        // Short loops come back unchanged, as the same list instance.
        if (loop.Count <= 3) return loop;
        var anchor = loop[0];
        var far = 0;
        for (var i = 1; i < loop.Count; i++)
            if (loop[far].DistanceTo(anchor) < loop[i].DistanceTo(anchor)) far = i;
        var arc1 = Simplify(loop.GetRange(0, far + 1), epsilon);
        var arc2 = Simplify(loop.GetRange(far, loop.Count - far), epsilon);
        // The last point of each arc is dropped: arc1 ends on the far point, which starts arc2,
        // and arc2 ends on the repeated start point.
        var corners = arc1.Take(arc1.Count - 1).Concat(arc2.Take(arc2.Count - 1)).ToList();
        var deduped = new List<CGPoint>();
        foreach (var p in corners)
            if (deduped.Count == 0 || deduped[^1].DistanceTo(p) > epsilon * 1.5) deduped.Add(p);
        // A final corner close to the first one is treated as the same corner reached again across
        // the wrap.
        if (deduped.Count > 2 && deduped[0].DistanceTo(deduped[^1]) < epsilon * 1.5)
            deduped.RemoveAt(deduped.Count - 1);
        corners = deduped;

        var changed = true;
        while (changed && corners.Count > 3)
        {
            changed = false;
            for (var i = 0; i < corners.Count; i++)
            {
                var prev = corners[(i + corners.Count - 1) % corners.Count];
                var cur = corners[i];
                var next = corners[(i + 1) % corners.Count];
                var a = cur - prev;
                var b = next - cur;
                var cosine = (a.X * b.X + a.Y * b.Y) / System.Math.Max(a.Length * b.Length, 1e-9);
                // A cosine above 0.94 means the direction turns less than about 20 degrees here,
                // so the vertex is removed. The scan restarts after each removal and stops once
                // only three corners remain.
                if (cosine > 0.94)
                {
                    corners.RemoveAt(i);
                    changed = true;
                    break;
                }
            }
        }
        return corners;
    }

    internal static List<CGPoint> Simplify(List<CGPoint> pts, double eps)
    {
        if (pts.Count <= 2) return pts;
        var a = pts[0];
        var b = pts[^1];
        var worst = 0;
        var farthest = 0.0;
        for (var i = 1; i < pts.Count - 1; i++)
        {
            var d = ScratchGeometry.Distance(pts[i], a, b);
            if (d > farthest) { farthest = d; worst = i; }
        }
        // When every inner point is within eps of the chord, only the two endpoints are kept.
        if (farthest <= eps) return [a, b];
        var left = Simplify(pts.GetRange(0, worst + 1), eps);
        var right = Simplify(pts.GetRange(worst, pts.Count - worst), eps);
        var result = new List<CGPoint>();
        // Both halves contain the split point, so the copy at the end of the left half is skipped.
        result.AddRange(left.Take(left.Count - 1));
        result.AddRange(right);
        return result;
    }

    /// Oriented ellipse fit: rotate into the PCA frame and take
    /// the circumscribed axis-aligned bounds. <c>Error</c> is the mean
    /// radial deviation / semi-axes (0 for a perfect ellipse).
    internal static (CGRect Box, double Rotation, double Error)? EllipseFit(List<CGPoint> pts)
    {
        var n = (double)pts.Count;
        // Five or fewer points are treated as too few for a fit.
        if (n <= 5) return null;
        var meanX = pts.Sum(p => p.X) / n;
        var meanY = pts.Sum(p => p.Y) / n;
        var sxx = 0.0; var syy = 0.0; var sxy = 0.0;
        foreach (var p in pts)
        {
            sxx += (p.X - meanX) * (p.X - meanX);
            syy += (p.Y - meanY) * (p.Y - meanY);
            sxy += (p.X - meanX) * (p.Y - meanY);
        }
        // The principal-axis angle of the point covariance lies in (-π/2, π/2].
        var angle = 0.5 * System.Math.Atan2(2 * sxy, sxx - syy);
        // Angles within 0.14 rad of horizontal or vertical snap to 0. The axis-aligned box then
        // covers either axis order.
        if (System.Math.Abs(angle) < 0.14 || System.Math.Abs(System.Math.Abs(angle) - System.Math.PI / 2) < 0.14)
            angle = 0;
        var centre = new CGPoint(meanX, meanY);
        var rotated = pts.Select(p => ScratchGeometry.Rotated(p, -angle, centre)).ToList();
        var bounds = ScratchGeometry.Enclosing(rotated);
        var rx = bounds.Width / 2;
        var ry = bounds.Height / 2;
        // Either semi-axis at 4 units or less gives no ellipse.
        if (rx <= 4 || ry <= 4) return null;
        var mid = bounds.Center;
        var total = rotated.Aggregate(0.0, (acc, p) =>
        {
            // Each point's normalized radius is 1 on the fitted ellipse. A point at a box corner
            // gives √2, which adds about 0.414 to the total.
            var r = System.Math.Sqrt(System.Math.Pow((p.X - mid.X) / rx, 2) + System.Math.Pow((p.Y - mid.Y) / ry, 2));
            return acc + System.Math.Abs(r - 1);
        });
        // The box is sized in the rotated frame but centred on the centre of the rotated-frame
        // bounds, turned back into the original frame.
        var realMid = ScratchGeometry.Rotated(mid, angle, centre);
        return (new CGRect(realMid.X - rx, realMid.Y - ry, 2 * rx, 2 * ry), angle, total / n);
    }

    internal static Shape? Triangle(List<CGPoint> c)
    {
        var apex = 0;
        var sideDiff = double.MaxValue;
        // The apex is the vertex whose two sides are closest in length, which makes an isosceles
        // triangle point through its apex.
        for (var i = 0; i < 3; i++)
        {
            var v = c[i];
            var a = c[(i + 1) % 3];
            var b = c[(i + 2) % 3];
            var diff = System.Math.Abs(v.DistanceTo(a) - v.DistanceTo(b));
            if (diff < sideDiff) { sideDiff = diff; apex = i; }
        }
        var top = c[apex];
        var l = c[(apex + 1) % 3];
        var r = c[(apex + 2) % 3];
        var baseMid = new CGPoint((l.X + r.X) / 2, (l.Y + r.Y) / 2);
        var baseWidth = l.DistanceTo(r);
        // The height is zero when the apex lies on the base line, so flat triangles fail the size
        // check below.
        var baseHeight = ScratchGeometry.Distance(top, l, r) > 0 ? top.DistanceTo(baseMid) : 0;
        if (baseWidth <= 8 || baseHeight <= 8) return null;
        var axis = top - baseMid;
        // Adding π/2 gives 0 when the apex lies in the negative-y direction from the base.
        // Example: axis (0, -1) gives atan2 = -π/2, then 0.
        var rotation = ScratchItem.NormalizedAngle(System.Math.Atan2(axis.Y, axis.X) + System.Math.PI / 2);
        if (System.Math.Abs(rotation) < 0.12) rotation = 0;
        var mid = new CGPoint((top.X + baseMid.X) / 2, (top.Y + baseMid.Y) / 2);
        return new Shape.Figure(ScratchKind.Triangle,
            new CGRect(mid.X - baseWidth / 2, mid.Y - baseHeight / 2, baseWidth, baseHeight), rotation);
    }

    internal static Shape? Quadrilateral(List<CGPoint> c)
    {
        var sides = Enumerable.Range(0, 4).Select(i => c[(i + 1) % 4] - c[i]).ToArray();
        var angles = sides.Select(s => System.Math.Atan2(s.Y, s.X)).ToArray();
        // True when every pair of adjacent sides has |cosine| below 0.42, which is roughly 65 to
        // 115 degrees between them.
        var opposite = Enumerable.Range(0, 4).All(i =>
        {
            var a = sides[i];
            var b = sides[(i + 1) % 4];
            return System.Math.Abs((a.X * b.X + a.Y * b.Y) / System.Math.Max(a.Length * b.Length, 1e-9)) < 0.42;
        });
        // Each side's angle is folded to its distance from the nearest axis, in [0, π/4], and then
        // averaged. The C# remainder keeps the sign, hence the +π/2. Example: -0.3 becomes 1.27,
        // then min(1.27, 0.30) = 0.30.
        var tilt = Enumerable.Range(0, 4)
            .Select(i => angles[i] % (System.Math.PI / 2))
            .Select(a => a < 0 ? a + System.Math.PI / 2 : a)
            .Select(a => System.Math.Min(a, System.Math.PI / 2 - a))
            .Aggregate(0.0, (s, x) => s + x) / 4;
        var bounds = ScratchGeometry.Enclosing(c);
        // The size check comes before the tilt tests, so small upright or diamond shapes are
        // rejected too.
        if (bounds.Width <= 8 || bounds.Height <= 8) return null;
        if (tilt < 0.21) return new Shape.Figure(ScratchKind.Rectangle, bounds, 0);
        if (System.Math.Abs(tilt - System.Math.PI / 4) < 0.25) return new Shape.Figure(ScratchKind.Diamond, bounds, 0);
        // A quadrilateral tilted between the two bands must have near-right corners to become a
        // rotated rectangle.
        if (!opposite) return null;
        var firstLength = (sides[0].Length + sides[2].Length) / 2;
        var secondLength = (sides[1].Length + sides[3].Length) / 2;
        var cx = c.Sum(p => p.X) / 4;
        var cy = c.Sum(p => p.Y) / 4;
        var rotation = angles[0];
        var width = firstLength;
        var height = secondLength;
        // Quarter turns bring the first side's angle into [-π/4, π/4], swapping width and height
        // on each turn. Example: 1.2 rad becomes -0.371, and the second side's length becomes the
        // width.
        while (rotation > System.Math.PI / 4)
        {
            rotation -= System.Math.PI / 2;
            (height, width) = (width, height);
        }
        while (rotation < -System.Math.PI / 4)
        {
            rotation += System.Math.PI / 2;
            (height, width) = (width, height);
        }
        return new Shape.Figure(ScratchKind.Rectangle,
            new CGRect(cx - width / 2, cy - height / 2, width, height), rotation);
    }

    /// <summary>
    /// A recognition result: a Line between two points, or a Figure with its kind, box and rotation
    /// in radians.
    /// </summary>
    public abstract record Shape
    {
        public sealed record Line(CGPoint Start, CGPoint End) : Shape;
        public sealed record Figure(ScratchKind Kind, CGRect Box, double Rotation) : Shape;
    }
}
