/*
 * Records a path as a list of move, line, quadratic, cubic and close elements, and answers fill,
 * stroke and bounds queries over that list. Every builder goes through Append, which clears the
 * cached flattening, so the next hit test rebuilds it. Lines, curves and closes are dropped until
 * MoveTo sets a current point. Rects, ellipses, rounded rects, arcs and copied paths are all built
 * from these primitives. Contains and StrokeContains share one cache of polylines made by
 * Polylines at FlatnessTolerance, while the two bounding-box properties walk the raw elements.
 */
using System.Runtime.InteropServices;

namespace Clap.Core;

/// <summary>A recorded CoreGraphics-style path: the element stream plus the query methods the
/// canvas needs (point-in-fill, point-on-stroke). The path records its own elements.</summary>
public sealed class ScratchPath {
    /// <summary>
    /// Offset of each control point along the tangent, as a fraction of the radius, when a quarter
    /// circle is drawn as one cubic; it equals 4/3·(√2−1).
    /// </summary>
    public const double Kappa = 0.5522847498307936;
    /// <summary>
    /// Greatest distance, in path units, that a flattened polyline may stray from its curve in the
    /// hit tests.
    /// </summary>
    const double FlatnessTolerance = 0.01;

    readonly List<ScratchPathElement> elements = new();
    /// <summary>
    /// start is where the current subpath began, and CloseSubpath returns to it; current is the end
    /// point of the last element appended.
    /// </summary>
    CGPoint start, current;
    /// <summary>
    /// Set only by MoveTo and never cleared, so once a path has a current point it keeps one.
    /// </summary>
    bool hasCurrent;
    /// <summary>
    /// Lazily built result of Polylines(FlatnessTolerance), shared by Contains and StrokeContains;
    /// any Append sets it back to null.
    /// </summary>
    List<(List<CGPoint>, bool)>? flattened;

    public ScratchPath() { }
    /// <summary>
    /// Clearing the cache here keeps hit tests correct after any edit, because every builder
    /// funnels through this method.
    /// </summary>
    void Append(ScratchPathElement e) { elements.Add(e); flattened = null; }

    public IReadOnlyList<ScratchPathElement> Elements => elements;
    public bool IsEmpty => elements.Count == 0;
    /// <summary>
    /// Null until the first MoveTo.
    /// </summary>
    public CGPoint? CurrentPoint => hasCurrent ? current : null;

    // MARK: Factories — mirror the CGPath(rect:)/CGPath(ellipseIn:)/… statics.
    public static ScratchPath Rect(CGRect rect) { var p = new ScratchPath(); p.AddRect(rect); return p; }
    public static ScratchPath RoundedRect(CGRect rect, double cornerWidth, double cornerHeight) { var p = new ScratchPath(); p.AddRoundedRect(rect, cornerWidth, cornerHeight); return p; }
    public static ScratchPath Ellipse(CGRect rect) { var p = new ScratchPath(); p.AddEllipse(rect); return p; }

    // MARK: Mutating construction — mirrors the CoreGraphics moveTo/addLine/… sequence.

    public void MoveTo(CGPoint p) { Append(new(ScratchPathElementType.MoveToPoint, p, default, default)); start = p; current = p; hasCurrent = true; }
    /// <summary>
    /// With no current point the line is not recorded, so a path has to begin with MoveTo.
    /// </summary>
    public void AddLine(CGPoint p) { if (!hasCurrent) return; Append(new(ScratchPathElementType.AddLineToPoint, p, default, default)); current = p; }
    /// <summary>
    /// The stored element keeps the control in Point0 and the end in Point1, which is the reverse
    /// of this method's argument order.
    /// </summary>
    public void AddQuadCurve(CGPoint to, CGPoint control) { if (!hasCurrent) return; Append(new(ScratchPathElementType.AddQuadCurveToPoint, control, to, default)); current = to; }
    /// <summary>
    /// The stored element keeps control1 in Point0, control2 in Point1 and the end point in Point2.
    /// </summary>
    public void AddCurve(CGPoint to, CGPoint control1, CGPoint control2) { if (!hasCurrent) return; Append(new(ScratchPathElementType.AddCurveToPoint, control1, control2, to)); current = to; }
    /// <summary>
    /// A close element carries no points, and the current point snaps back to the subpath start.
    /// </summary>
    public void CloseSubpath() { if (!hasCurrent) return; Append(new(ScratchPathElementType.CloseSubpath, default, default, default)); current = start; }

    public void AddLines(IReadOnlyList<CGPoint> points)
    {
        if (points.Count == 0) return;
        // Always opens a new subpath at the first point and leaves it open.
        MoveTo(points[0]);
        for (int i = 1; i < points.Count; i++) AddLine(points[i]);
    }

    public void AddRect(CGRect rect)
    {
        // Standardizing gives a non-negative width and height, so Min and Max are ordered even for
        // a rect with negative size.
        var r = rect.Standardized;
        // Traces the corners and closes; for example, (0,0,10,5) gives (0,0), (10,0), (10,5),
        // (0,5).
        MoveTo(new(r.MinX, r.MinY));
        AddLine(new(r.MaxX, r.MinY));
        AddLine(new(r.MaxX, r.MaxY));
        AddLine(new(r.MinX, r.MaxY));
        CloseSubpath();
    }

    public void AddEllipse(CGRect rect)
    {
        var r = rect.Standardized;
        // a and b are the semi-axes; for example, rect (0,0,20,10) gives a=10, b=5, a centre of
        // (10,5), kx≈5.52 and ky≈2.76.
        double a = r.Width / 2, b = r.Height / 2;
        double cx = r.MinX + a, cy = r.MinY + b;
        double kx = Kappa * a, ky = Kappa * b;
        // Starts at the point with the greatest X and draws four quarter cubics through (cx,cy+b),
        // (cx−a,cy), (cx,cy−b) and back; each control lies on the tangent at its end, offset by kx
        // or ky.
        MoveTo(new(cx + a, cy));
        AddCurve(new(cx, cy + b), new(cx + a, cy + ky), new(cx + kx, cy + b));
        AddCurve(new(cx - a, cy), new(cx - kx, cy + b), new(cx - a, cy + ky));
        AddCurve(new(cx, cy - b), new(cx - a, cy - ky), new(cx - kx, cy - b));
        AddCurve(new(cx + a, cy), new(cx + kx, cy - b), new(cx + a, cy - ky));
        CloseSubpath();
    }

    public void AddRoundedRect(CGRect rect, double cornerWidth, double cornerHeight)
    {
        var r = rect.Standardized;
        // Corner sizes pass through CGMath.Clamp with the bounds 0 and half the side; for example,
        // a 10×4 rect with corners of 3×3 gives czw=3 and czh=2.
        double czw = CGMath.Clamp(cornerWidth, 0, r.Width / 2), czh = CGMath.Clamp(cornerHeight, 0, r.Height / 2);
        // A corner size that is not above zero in either axis falls back to a plain rectangle.
        if (czw <= 0 || czh <= 0) { AddRect(r); return; }
        double kx = Kappa * czw, ky = Kappa * czh;
        // Starts midway up the MaxX edge and visits the (MaxX,MaxY), (MinX,MaxY), (MinX,MinY) and
        // (MaxX,MinY) corners in turn, each drawn as a Kappa quarter cubic.
        MoveTo(new(r.MaxX, r.MidY));
        AddLine(new(r.MaxX, r.MaxY - czh));
        AddCurve(new(r.MaxX - czw, r.MaxY), new(r.MaxX, r.MaxY - czh + ky), new(r.MaxX - czw + kx, r.MaxY));
        AddLine(new(r.MinX + czw, r.MaxY));
        AddCurve(new(r.MinX, r.MaxY - czh), new(r.MinX + czw - kx, r.MaxY), new(r.MinX, r.MaxY - czh + ky));
        AddLine(new(r.MinX, r.MinY + czh));
        AddCurve(new(r.MinX + czw, r.MinY), new(r.MinX, r.MinY + czh - ky), new(r.MinX + czw - kx, r.MinY));
        AddLine(new(r.MaxX - czw, r.MinY));
        AddCurve(new(r.MaxX, r.MinY + czh), new(r.MaxX - czw + kx, r.MinY), new(r.MaxX, r.MinY + czh - ky));
        CloseSubpath();
    }

    /// <summary>CGPathAddArcToPoint: line to where the tangents meet, then a circular arc of
    /// <paramref name="radius"/> tangent to both.</summary>
    public void AddArc(CGPoint tangent1End, CGPoint tangent2End, double radius)
    {
        if (!hasCurrent) return;
        var p0 = current;
        var t1 = tangent1End;
        var t2 = tangent2End;
        // d0 runs from the corner t1 back to the current point and d2 runs from t1 to tangent2End;
        // their cross product is zero when the three points are collinear.
        double d0x = p0.X - t1.X, d0y = p0.Y - t1.Y;
        double d2x = t2.X - t1.X, d2y = t2.Y - t1.Y;
        double l0 = Math.Sqrt(d0x * d0x + d0y * d0y);
        double l2 = Math.Sqrt(d2x * d2x + d2y * d2y);
        double cross = d0x * d2y - d0y * d2x;
        // A radius that is not positive, a zero-length leg, or legs that are collinear relative to
        // their lengths gives no arc, only a line to the corner.
        if (radius <= 0 || l0 == 0 || l2 == 0 || Math.Abs(cross) < 1e-12 * l0 * l2)
        {
            AddLine(t1);
            return;
        }
        d0x /= l0; d0y /= l0; d2x /= l2; d2y /= l2;
        // Angle between the two legs; the clamp stops a dot product rounded slightly past ±1 from
        // making Acos return NaN.
        double angle = Math.Acos(CGMath.Clamp(d0x * d2x + d0y * d2y, -1, 1));
        // For a right angle with r=2, tan(45°)=1, so both tangent points are 2 from the corner and
        // the centre lies r/sin(45°)≈2.83 along the bisector.
        double tangentDistance = radius / Math.Tan(angle / 2);
        // This local start shadows the subpath-start field, and the field itself is left
        // unchanged.
        var start = new CGPoint(t1.X + d0x * tangentDistance, t1.Y + d0y * tangentDistance);
        // The sum of the two unit legs points along the bisector; it cannot be zero here because
        // collinear legs returned earlier.
        double bx = d0x + d2x, by = d0y + d2y;
        double bl = Math.Sqrt(bx * bx + by * by);
        double centerDistance = radius / Math.Sin(angle / 2);
        var c = new CGPoint(t1.X + bx / bl * centerDistance, t1.Y + by / bl * centerDistance);
        // Skipping the line when already at the tangent point avoids a zero-length line element.
        if (start != p0) AddLine(start);
        double a0 = Math.Atan2(start.Y - c.Y, start.X - c.X);
        // The arc sweeps π minus the leg angle; the sign of the turn (p0→t1 against t1→t2) picks
        // the direction, and a positive sign gives a positive sweep.
        double turn = Math.PI - angle;
        double cross2 = (t1.X - p0.X) * (t2.Y - t1.Y) - (t1.Y - p0.Y) * (t2.X - t1.X);
        AppendArc(c, radius, a0, cross2 > 0 ? turn : -turn);
    }

    // Cubic Bézier approximation of a circular arc; segments ≤ ¼ turn, |k| = 4/3·tan(θ/4)·r.
    void AppendArc(CGPoint c, double r, double a0, double sweep)
    {
        // The number of segments, each at most a quarter turn; the −1e-9 keeps a sweep of exactly
        // π/2 at one segment. For example, a sweep of 3 rad gives ceil(1.91)=2, and a zero sweep
        // still gives 1.
        int n = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 2) - 1e-9));
        double dTheta = sweep / n;
        // k carries the sign of dTheta, so negative sweeps put the controls on the correct side;
        // for a quarter turn, tan(π/8)·4/3≈0.5523, which matches Kappa·r.
        double k = 4.0 / 3.0 * Math.Tan(dTheta / 4) * r;
        double a = a0;
        for (int i = 0; i < n; i++)
        {
            double b = a + dTheta;
            double ca = Math.Cos(a), sa = Math.Sin(a), cb = Math.Cos(b), sb = Math.Sin(b);
            var ea = new CGPoint(c.X + r * ca, c.Y + r * sa);
            var eb = new CGPoint(c.X + r * cb, c.Y + r * sb);
            // The controls sit along the circle's tangent, (−sin, cos) scaled by k: forward from
            // ea and backward from eb.
            AddCurve(eb, new(ea.X - k * sa, ea.Y + k * ca), new(eb.X + k * sb, eb.Y - k * cb));
            a = b;
        }
    }

    // MARK: CGPath reads + transforms.

    /// <summary>CGPathAddPath. Curves are affine-image preserving, so control points map directly.</summary>
    public void AddPath(ScratchPath other, CGAffineTransform? transform = null)
    {
        // A null transform means the identity.
        var t = transform ?? CGAffineTransform.Identity;
        // Replays through the public builders, so each of other's MoveTo elements starts a new
        // subpath here and the cache is cleared.
        foreach (var e in other.elements)
        {
            switch (e.Type)
            {
                case ScratchPathElementType.MoveToPoint: MoveTo(e.Point0.Applying(t)); break;
                case ScratchPathElementType.AddLineToPoint: AddLine(e.Point0.Applying(t)); break;
                // The builders take the end point first, while elements store controls first, so
                // the arguments are reordered.
                case ScratchPathElementType.AddQuadCurveToPoint: AddQuadCurve(e.Point1.Applying(t), e.Point0.Applying(t)); break;
                case ScratchPathElementType.AddCurveToPoint: AddCurve(e.Point2.Applying(t), e.Point0.Applying(t), e.Point1.Applying(t)); break;
                case ScratchPathElementType.CloseSubpath: CloseSubpath(); break;
            }
        }
    }

    /// <summary>CGPath.copy(using:) with a transform.</summary>
    public ScratchPath Applying(CGAffineTransform transform)
    {
        // Builds a new path, and this one is not modified.
        var result = new ScratchPath();
        result.AddPath(this, transform);
        return result;
    }

    /// <summary>
    /// Bounds every recorded point, including off-curve controls, so it can be larger than
    /// BoundingBoxOfPath; close elements add nothing, and an empty path gives CGRect.Null.
    /// </summary>
    public CGRect BoundingBox
    {
        get
        {
            var ext = default(ControlExtent);
            foreach (var e in elements)
            {
                switch (e.Type)
                {
                    case ScratchPathElementType.MoveToPoint:
                    case ScratchPathElementType.AddLineToPoint:
                        Grow(e.Point0, ref ext);
                        break;
                    case ScratchPathElementType.AddQuadCurveToPoint:
                        Grow(e.Point0, ref ext);
                        Grow(e.Point1, ref ext);
                        break;
                    case ScratchPathElementType.AddCurveToPoint:
                        Grow(e.Point0, ref ext);
                        Grow(e.Point1, ref ext);
                        Grow(e.Point2, ref ext);
                        break;
                }
            }
            return ext.any ? new(ext.x0, ext.y0, ext.x1 - ext.x0, ext.y1 - ext.y0) : CGRect.Null;
        }
    }

    /// <summary>CGPath.boundingBoxOfPath: on-curve points and curve extrema only — control
    /// points off the curve don't widen the box.</summary>
    public CGRect BoundingBoxOfPath
    {
        get
        {
            var ext = default(CurveExtent);
            // p tracks the current point so each curve knows its start; every curve follows a
            // MoveTo because the builders drop any curve without one.
            var p = CGPoint.Zero;
            var subpathStart = CGPoint.Zero;
            foreach (var e in elements)
            {
                switch (e.Type)
                {
                    case ScratchPathElementType.MoveToPoint:
                        AddPoint(e.Point0, ref ext);
                        p = subpathStart = e.Point0;
                        break;
                    case ScratchPathElementType.AddLineToPoint:
                        AddPoint(e.Point0, ref ext);
                        p = e.Point0;
                        break;
                    case ScratchPathElementType.AddQuadCurveToPoint:
                        AddPoint(e.Point1, ref ext);
                        // The end point is added above; here each interior t where the curve turns
                        // in X or Y is evaluated and added.
                        foreach (var t in QuadExtrema(p, e.Point0, e.Point1))
                            AddPoint(Quad(p, e.Point0, e.Point1, t), ref ext);
                        p = e.Point1;
                        break;
                    case ScratchPathElementType.AddCurveToPoint:
                        AddPoint(e.Point2, ref ext);
                        foreach (var t in CubicExtrema(p, e.Point0, e.Point1, e.Point2))
                            AddPoint(Cubic(p, e.Point0, e.Point1, e.Point2, t), ref ext);
                        p = e.Point2;
                        break;
                    case ScratchPathElementType.CloseSubpath:
                        // After a close, the next element continues from the subpath start,
                        // matching how CloseSubpath resets current.
                        p = subpathStart;
                        break;
                }
            }
            return ext.any ? new(ext.x0, ext.y0, ext.x1 - ext.x0, ext.y1 - ext.y0) : CGRect.Null;
        }
    }

    // MARK: Queries.

    /// <summary>CGPathContainsPoint, by default with the non-zero winding rule; with
    /// <paramref name="evenOdd"/> a point is inside when the winding number is odd.
    /// Overlapping or self-intersecting paths give different hit areas under the two rules.</summary>
    public bool Contains(CGPoint p, bool evenOdd = false)
    {
        // Non-zero winding count: edges crossing p's row upward with p on their left add one, and
        // downward crossings with p on their right subtract one.
        int winding = 0;
        foreach (var (pts, _) in flattened ?? (flattened = Polylines(FlatnessTolerance)))
        {
            if (pts.Count < 2) continue;
            // The modulo wrap joins the last point to the first, so open subpaths are filled as if
            // closed.
            for (int i = 0; i < pts.Count; i++)
            {
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                // Half-open rule: an edge counts only when a.Y ≤ p.Y < b.Y or the reverse, so a
                // vertex exactly on p's row is counted once. For the square
                // (0,0),(1,0),(1,1),(0,1) and p=(0.5,0.5), the right edge gives +1 and the left
                // edge gives 0, so winding=1.
                if (a.Y <= p.Y)
                {
                    if (b.Y > p.Y && IsLeft(a, b, p) > 0) winding++; // +1 up-crossing
                }
                else if (b.Y <= p.Y && IsLeft(a, b, p) < 0) winding--; // −1 down-crossing
            }
        }
        // Two overlapping rects drawn in the same direction give winding 2 in their overlap, which
        // is inside under non-zero but outside under even-odd.
        return evenOdd ? (winding & 1) != 0 : winding != 0;
    }

    /// <summary>
    /// Positive when p lies left of the line a→b, negative on the right, and zero on it.
    /// </summary>
    static double IsLeft(CGPoint a, CGPoint b, CGPoint p) => (b.X - a.X) * (p.Y - a.Y) - (p.X - a.X) * (b.Y - a.Y);

    public bool StrokeContains(CGPoint p, double lineWidth)
    {
        // A hit means ScratchGeometry.Distance to some segment is within half the line width.
        double r = lineWidth / 2;
        foreach (var (pts, closed) in flattened ?? (flattened = Polylines(FlatnessTolerance)))
        {
            if (pts.Count < 2) continue;
            // Closed polylines test the segment from the last point back to the first, and open
            // ones skip it.
            int segEnd = closed ? pts.Count : pts.Count - 1;
            for (int i = 0; i < segEnd; i++)
                if (ScratchGeometry.Distance(p, pts[i], pts[(i + 1) % pts.Count]) <= r) return true;
        }
        return false;
    }

    /// <summary>
    /// Each MoveTo opens a new list and each close marks it closed and finishes it; curves are
    /// sampled at uniform t with a step count from QuadSteps or CubicSteps, and the final Finish
    /// flushes a trailing open subpath.
    /// </summary>
    public List<(List<CGPoint> Points, bool Closed)> Polylines(double tolerance)
    {
        var result = new List<(List<CGPoint>, bool)>();
        List<CGPoint>? pts = null;
        bool closed = false;
        void Finish()
        {
            if (pts != null) result.Add((pts, closed));
            pts = null;
            closed = false;
        }
        var p = CGPoint.Zero;
        var subpathStart = CGPoint.Zero;
        foreach (var e in elements)
        {
            switch (e.Type)
            {
                case ScratchPathElementType.MoveToPoint:
                    Finish();
                    pts = [e.Point0];
                    p = subpathStart = e.Point0;
                    break;
                case ScratchPathElementType.AddLineToPoint:
                    (pts ??= [p]).Add(e.Point0);
                    p = e.Point0;
                    break;
                case ScratchPathElementType.AddQuadCurveToPoint:
                    {
                        var list = pts ??= [p];
                        int steps = QuadSteps(p, e.Point0, e.Point1, tolerance);
                        for (int i = 1; i <= steps; i++)
                            list.Add(Quad(p, e.Point0, e.Point1, (double)i / steps));
                        p = e.Point1;
                        break;
                    }
                case ScratchPathElementType.AddCurveToPoint:
                    {
                        var list = pts ??= [p];
                        int steps = CubicSteps(p, e.Point0, e.Point1, e.Point2, tolerance);
                        for (int i = 1; i <= steps; i++)
                            list.Add(Cubic(p, e.Point0, e.Point1, e.Point2, (double)i / steps));
                        p = e.Point2;
                        break;
                    }
                case ScratchPathElementType.CloseSubpath:
                    // A close with no open list, such as a second close in a row, adds nothing.
                    if (pts != null) { closed = true; Finish(); }
                    p = subpathStart;
                    break;
            }
        }
        Finish();
        return result;
    }

    // MARK: Curve evaluation.

    internal static CGPoint Quad(CGPoint a, CGPoint c, CGPoint b, double t)
    {
        // a is the start, c the control and b the end; this order differs from the element's
        // layout.
        double u = 1 - t;
        return new(u * u * a.X + 2 * u * t * c.X + t * t * b.X, u * u * a.Y + 2 * u * t * c.Y + t * t * b.Y);
    }

    internal static CGPoint Cubic(CGPoint a, CGPoint c1, CGPoint c2, CGPoint b, double t)
    {
        double u = 1 - t;
        // Bernstein weights of the cubic; at t=0 only a counts, and at t=1 only b counts.
        double a3 = u * u * u, a2 = 3 * u * u * t, a1 = 3 * u * t * t, a0 = t * t * t;
        return new(
            a3 * a.X + a2 * c1.X + a1 * c2.X + a0 * b.X,
            a3 * a.Y + a2 * c1.Y + a1 * c2.Y + a0 * b.Y);
    }

    // Flatness steps: enough segments that the polyline's max deviation ≤ tol, per the curve's
    // second derivative (max |x''|·N²/8 for quads, hull-Lipschitz bound for cubics).
    static int QuadSteps(CGPoint a, CGPoint c, CGPoint b, double tol)
    {
        // A quadratic's second derivative is constant, 2·(a−2c+b).
        double ax = a.X - 2 * c.X + b.X, ay = a.Y - 2 * c.Y + b.Y;
        return Steps(2 * Math.Sqrt(ax * ax + ay * ay), tol);
    }

    static int CubicSteps(CGPoint a, CGPoint c1, CGPoint c2, CGPoint b, double tol)
    {
        // The cubic's second derivative is 6 times a blend of these two differences, so 6 times
        // the larger of them bounds it.
        double ax = a.X - 2 * c1.X + c2.X, ay = a.Y - 2 * c1.Y + c2.Y;
        double bx = c1.X - 2 * c2.X + b.X, by = c1.Y - 2 * c2.Y + b.Y;
        return Steps(6 * Math.Max(Math.Sqrt(ax * ax + ay * ay), Math.Sqrt(bx * bx + by * by)), tol);
    }

    static int Steps(double secondDerivative, double tol)
    {
        // A zero, negative or NaN bound needs one segment, because a straight curve is already
        // exact.
        if (!(secondDerivative > 0)) return 1;
        // The deviation is at most M/(8N²), so N=ceil(√(M/(8·tol))); for example, M=8 with tol
        // 0.01 gives 10 steps, capped at 4096.
        return (int)Math.Clamp(Math.Ceiling(Math.Sqrt(secondDerivative / (8 * tol))), 1, 4096);
    }

    static IEnumerable<double> QuadExtrema(CGPoint a, CGPoint c, CGPoint b)
    {
        foreach (var (p0, p1, p2) in new[] { (a.X, c.X, b.X), (a.Y, c.Y, b.Y) })
        {
            // Per axis the derivative is zero at t=(p0−p1)/d, and only t strictly between 0 and 1
            // is kept because the caller already has the ends.
            double d = p0 - 2 * p1 + p2;
            if (d == 0) continue;
            double t = (p0 - p1) / d;
            if (t > 0 && t < 1) yield return t;
        }
    }

    static IEnumerable<double> CubicExtrema(CGPoint a, CGPoint c1, CGPoint c2, CGPoint b)
    {
        foreach (var (p0, p1, p2, p3) in new[] { (a.X, c1.X, c2.X, b.X), (a.Y, c1.Y, c2.Y, b.Y) })
        {
            // Per axis the derivative divided by 3 is a2·t² + a1·t + a0.
            double a2 = -p0 + 3 * p1 - 3 * p2 + p3;
            double a1 = 2 * (p0 - 2 * p1 + p2);
            double a0 = p1 - p0;
            // With a near-zero t² term the equation is linear, and with a1 also near zero there is
            // no root.
            if (Math.Abs(a2) < 1e-12)
            {
                if (Math.Abs(a1) >= 1e-12)
                {
                    double t = -a0 / a1;
                    if (t > 0 && t < 1) yield return t;
                }
                continue;
            }
            double disc = a1 * a1 - 4 * a2 * a0;
            if (disc < 0) continue;
            double s = Math.Sqrt(disc);
            double t1 = (-a1 + s) / (2 * a2), t2 = (-a1 - s) / (2 * a2);
            if (t1 > 0 && t1 < 1) yield return t1;
            if (t2 > 0 && t2 < 1) yield return t2;
        }
    }

    [StructLayout(LayoutKind.Auto)]
    struct ControlExtent { public bool any; public double x0, x1, y0, y1; }
    /// <summary>
    /// The first point sets both bounds, and later points widen them.
    /// </summary>
    static void Grow(CGPoint p, ref ControlExtent e)
    {
        if (!e.any) { e.x0 = e.x1 = p.X; e.y0 = e.y1 = p.Y; e.any = true; return; }
        e.x0 = Math.Min(e.x0, p.X); e.y0 = Math.Min(e.y0, p.Y);
        e.x1 = Math.Max(e.x1, p.X); e.y1 = Math.Max(e.y1, p.Y);
    }
    [StructLayout(LayoutKind.Auto)]
    struct CurveExtent { public bool any; public double x0, x1, y0, y1; }
    static void AddPoint(CGPoint p, ref CurveExtent e)
    {
        if (!e.any) { e.x0 = e.x1 = p.X; e.y0 = e.y1 = p.Y; e.any = true; return; }
        e.x0 = Math.Min(e.x0, p.X); e.y0 = Math.Min(e.y0, p.Y);
        e.x1 = Math.Max(e.x1, p.X); e.y1 = Math.Max(e.y1, p.Y);
    }
}
