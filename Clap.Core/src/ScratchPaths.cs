namespace Clap.Core;

/// <summary>
/// Pure pen-path geometry for the embeddable doodle: shape outlines, head marks, what the preview
/// draws and the writer exports, so what you see is the export. Head returns null for an
/// unknown member so those strokes are skipped; an unknown shape draws as a rectangle.
/// </summary>
public static class ScratchPaths
{
    /// <summary>A shape's outline, closed; a rectangle for any other kind. Radius rounds a rectangle.</summary>
    public static ScratchPath Shape(ScratchKind kind, CGRect box, double radius = 0)
    {
        // Shape never returns an empty path: every kind adds a closed outline, and any unlisted
        // kind falls to the rectangle.
        var p = new ScratchPath();
        var r = box;
        switch (kind)
        {
            case ScratchKind.Ellipse:
                p.AddEllipse(r);
                break;
            case ScratchKind.Diamond:
                p.AddLines([new CGPoint(r.MidX, r.MinY), new CGPoint(r.MaxX, r.MidY), new CGPoint(r.MidX, r.MaxY), new CGPoint(r.MinX, r.MidY)]);
                p.CloseSubpath();
                break;
            case ScratchKind.Triangle:
                p.AddLines([new CGPoint(r.MidX, r.MinY), new CGPoint(r.MaxX, r.MaxY), new CGPoint(r.MinX, r.MaxY)]);
                p.CloseSubpath();
                break;
            case ScratchKind.Star:
                var pts = new CGPoint[10];
                for (var i = 0; i < 10; i++)
                {
                    var a = -Math.PI / 2 + i * Math.PI / 5;
                    var reach = i % 2 == 0 ? 1.0 : 0.42;
                    // Even points reach the full half-size, odd ones 0.42 of it; the star drops
                    // 0.06 of the height and stretches 1.05 vertically.
                    pts[i] = new CGPoint(r.MidX + Math.Cos(a) * reach * r.Width / 2, r.MidY + 0.06 * r.Height + Math.Sin(a) * reach * r.Height / 2 * 1.05);
                }
                p.AddLines(pts);
                p.CloseSubpath();
                break;
            case ScratchKind.Bubble:
                // Speech bubble: a rounded rect with the tail hanging from its lower edge.
                var body = new CGRect(r.MinX, r.MinY, r.Width, r.Height * 0.8);
                // A given radius is doubled here; otherwise the corner is 20% of the body's
                // shorter side. Either way it is capped at half the body's height and width so the
                // arcs never overlap.
                var cr = Math.Min(Math.Min(radius > 0 ? radius * 2 : Math.Min(body.Width, body.Height) * 0.2, body.Height / 2), body.Width / 2);
                var tx = r.MinX + r.Width * 0.22;
                // The tail's half-width is 16% of the width, kept between 6 and 40; at 100 wide it
                // is 16.
                var half = Math.Max(Math.Min(r.Width * 0.16, 40), 6);
                p.MoveTo(new CGPoint(body.MinX + cr, body.MinY));
                p.AddLine(new CGPoint(body.MaxX - cr, body.MinY));
                p.AddArc(new CGPoint(body.MaxX, body.MinY), new CGPoint(body.MaxX, body.MinY + cr), cr);
                p.AddLine(new CGPoint(body.MaxX, body.MaxY - cr));
                p.AddArc(new CGPoint(body.MaxX, body.MaxY), new CGPoint(body.MaxX - cr, body.MaxY), cr);
                // The tail runs right to left along the bottom edge, so these three points must
                // keep this order for the outline to stay simple.
                p.AddLine(new CGPoint(tx + half, body.MaxY));
                p.AddLine(new CGPoint(tx - half * 0.25, r.MaxY));
                p.AddLine(new CGPoint(tx, body.MaxY));
                p.AddLine(new CGPoint(body.MinX + cr, body.MaxY));
                p.AddArc(new CGPoint(body.MinX, body.MaxY), new CGPoint(body.MinX, body.MaxY - cr), cr);
                p.AddLine(new CGPoint(body.MinX, body.MinY + cr));
                p.AddArc(new CGPoint(body.MinX, body.MinY), new CGPoint(body.MinX + cr, body.MinY), cr);
                p.CloseSubpath();
                break;
            default:
                // The radius is clamped to half of either side; below 0.01 a plain rectangle is
                // drawn.
                var roundRadius = Math.Min(Math.Min(radius, r.Width / 2), r.Height / 2);
                if (roundRadius > 0.01)
                    p.AddRoundedRect(r, roundRadius, roundRadius);
                else
                    p.AddRect(r);
                break;
        }
        return p;
    }

    /// <summary>
    /// The fixed geometry of a non-none head at tip, set back from from by along; null for none,
    /// an unknown head, or a degenerate length. Arrow and triangle share one shape with different
    /// length and breadth.
    /// </summary>
    public static (ScratchPath Path, bool Fill, double Length, double Back)? Head(ScratchHead head, CGPoint tip, CGPoint from, double w, double limit = double.PositiveInfinity)
    {
        var dx = tip.X - from.X;
        var dy = tip.Y - from.Y;
        var len = Math.Sqrt(dx * dx + dy * dy);
        // A from point within 0.01 of the tip gives no direction to aim along, so no head is
        // drawn. The negated test also rejects a NaN length.
        if (head == ScratchHead.None || !(len > 0.01))
            return null;
        var nx = dx / len;
        var ny = dy / len;
        var p = new ScratchPath();
        switch (head)
        {
            case ScratchHead.Arrow:
            case ScratchHead.Triangle:
                // The limit caps the length, so a broad arrow never runs past the segment's own
                // length into the source.
                var length = Math.Min(w * 3.4 + 6, Math.Max(limit, w * 1.5));
                var half = length * (head == ScratchHead.Arrow ? 0.56 : 0.5);
                // The triangle is pulled back from the tip by the setback so a wide stroke's cap
                // does not poke past it.
                var setback = Math.Max(0.6, w * 0.45);
                // The apex pulls back further, 1.6 setbacks, so the fill sits inside the stroke's
                // end.
                var overlap = new CGPoint(tip.X - nx * setback * 1.6, tip.Y - ny * setback * 1.6);
                var basePoint = new CGPoint(tip.X - nx * (length - setback), tip.Y - ny * (length - setback));
                var l1 = new CGPoint(basePoint.X - ny * (half - setback), basePoint.Y + nx * (half - setback));
                var l2 = new CGPoint(basePoint.X + ny * (half - setback), basePoint.Y - nx * (half - setback));
                p.AddLines([overlap, l1, l2]);
                p.CloseSubpath();
                // Back is twice the setback; Length is the share of the head, 0.7 or 0.9, that the
                // stroke may shorten by.
                return (p, true, length * (head == ScratchHead.Arrow ? 0.7 : 0.9), setback * 2);
            case ScratchHead.Dot:
                // The dot's radius is capped by half the limit, but never below 0.9 widths.
                var radius = Math.Min(w * 1.6 + 2.5, Math.Max(limit / 2, w * 0.9));
                p.AddEllipse(new CGRect(tip.X - radius, tip.Y - radius, 2 * radius, 2 * radius));
                return (p, true, radius * 0.6, 0);
            case ScratchHead.Bar:
                var reach = w * 2.5 + 5;
                p.MoveTo(new CGPoint(tip.X - ny * reach, tip.Y + nx * reach));
                p.AddLine(new CGPoint(tip.X + ny * reach, tip.Y - nx * reach));
                // A bar is an open stroke crossing the tip at right angles, so it is not filled
                // and takes no setback.
                return (p, false, 0, 0);
            default:
                return null;
        }
    }

    /// <summary>A noted stroke's path: the endpoint line, gently bent when curved (toward control, at its middle).</summary>
    public static ScratchPath Curve(CGPoint a, CGPoint b, CGPoint control, bool bent)
    {
        var p = new ScratchPath();
        p.MoveTo(a);
        if (bent)
            p.AddQuadCurve(b, control);
        else
            p.AddLine(b);
        return p;
    }

    /// <summary>A dash pattern in segment units; empty for solid.</summary>
    public static double[] Dashes(ScratchDash dash, double w) => dash switch
    {
        ScratchDash.Dashed => [Math.Max(w * 3, 6), Math.Max(w * 2.4, 5)],
        ScratchDash.Dotted => [0, Math.Max(w * 2.4, 4)],
        _ => [],
    };

    /// <summary>
    /// A path's point sequences with its curves straightened, bezier arcs sampled segments times.
    /// A close picks up at the start.
    /// </summary>
    public static List<List<CGPoint>> Flatten(ScratchPath path, int segments = 12)
    {
        var loops = new List<List<CGPoint>>();
        var loop = new List<CGPoint>();
        var start = CGPoint.Zero;
        var at = CGPoint.Zero;
        foreach (var e in path.Elements)
        {
            switch (e.Type)
            {
                case ScratchPathElementType.MoveToPoint:
                    // A subpath of one point has nothing to draw, so it is dropped when the next
                    // one starts.
                    if (loop.Count > 1)
                        loops.Add(loop);
                    loop = [e.Point0];
                    start = at = e.Point0;
                    break;
                case ScratchPathElementType.AddLineToPoint:
                    loop.Add(e.Point0);
                    at = e.Point0;
                    break;
                case ScratchPathElementType.AddQuadCurveToPoint:
                    // Sampling starts at step 1 because the curve's start point is already in the
                    // loop.
                    for (var i = 1; i <= segments; i++)
                        loop.Add(ScratchPath.Quad(at, e.Point0, e.Point1, i / (double)segments));
                    at = e.Point1;
                    break;
                case ScratchPathElementType.AddCurveToPoint:
                    for (var i = 1; i <= segments; i++)
                        loop.Add(ScratchPath.Cubic(at, e.Point0, e.Point1, e.Point2, i / (double)segments));
                    at = e.Point2;
                    break;
                case ScratchPathElementType.CloseSubpath:
                    // Closing appends the start point, so a closed loop ends where it began.
                    loop.Add(start);
                    at = start;
                    break;
            }
        }
        if (loop.Count > 1)
            loops.Add(loop);
        return loops;
    }
}
