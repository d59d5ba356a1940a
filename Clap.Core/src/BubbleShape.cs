namespace Clap.Core;

/// <summary>
/// The outlines a webcam bubble is cut to: the ellipse for an oval shape, and a continuous
/// rounded rectangle for every other shape.
/// </summary>
public static class BubbleShape
{
    /// <summary>
    /// Control-point distance, as a share of the radius, that makes each cubic quarter arc of the
    /// ellipse stay close to a true quarter ellipse; it is used by the ellipse outline only.
    /// </summary>
    private const double Arc = 0.5522847498307936;

    /// <summary>
    /// How far along each side, from the rect's corner, a rounded corner begins and ends, as a
    /// multiple of the corner radius. It is longer than the radius itself, which gives the
    /// bubble its smooth, continuous rounding instead of a plain circular arc.
    /// </summary>
    public const double CornerReach = 1.52866483;

    /// <summary>
    /// The outline for <paramref name="shape"/> in <paramref name="rect"/>: the
    /// <see cref="Ellipse"/> for an oval, otherwise the <see cref="Continuous"/> bubble whose
    /// corner radius is the shape's corner share (<c>WebcamShapes.CornerShare(shape)</c>) of
    /// the rect's shorter side.
    /// </summary>
    public static BubbleShape.Path Make(WebcamShape shape, CGRect rect)
    {
        // Any shape other than oval takes the rounded outline, so a new shape needs a corner share
        // before it draws.
        return shape == WebcamShape.Circle ? Ellipse(rect)
            : Continuous(rect, WebcamShapes.CornerShare(shape) * Math.Min(rect.Width, rect.Height));
    }


    /// <summary>
    /// The oval outline: the ellipse inscribed in <paramref name="r"/>, as four bezier
    /// quarter arcs.
    /// </summary>
    public static BubbleShape.Path Ellipse(CGRect r)
    {
        // rx and ry are half the rect's size, so a non-square rect gives an ellipse and not a
        // circle.
        double cx = r.MidX, cy = r.MidY, rx = r.Width / 2, ry = r.Height / 2;
        return new Path(new[]
        {
            new Element(ElementKind.MoveTo, new CGPoint(cx + rx, cy)),
            new Element(ElementKind.CurveTo, new CGPoint(cx + rx, cy + ry * Arc), new CGPoint(cx + rx * Arc, cy + ry), new CGPoint(cx, cy + ry)),
            new Element(ElementKind.CurveTo, new CGPoint(cx - rx * Arc, cy + ry), new CGPoint(cx - rx, cy + ry * Arc), new CGPoint(cx - rx, cy)),
            new Element(ElementKind.CurveTo, new CGPoint(cx - rx, cy - ry * Arc), new CGPoint(cx - rx * Arc, cy - ry), new CGPoint(cx, cy - ry)),
            new Element(ElementKind.CurveTo, new CGPoint(cx + rx * Arc, cy - ry), new CGPoint(cx + rx, cy - ry * Arc), new CGPoint(cx + rx, cy)),
            new Element(ElementKind.Close),
        });
    }


    /// <summary>
    /// The continuous bubble outline in screen space (y-down): straight runs along each side,
    /// joined at every corner by three cubic curves that leave the side
    /// <see cref="CornerReach"/> radii before the corner and meet the next side as far past it.
    /// <para>
    /// The radius is capped so that the two corner reaches on each side fit along the rect's
    /// shorter side.
    /// </para>
    /// </summary>
    public static BubbleShape.Path Continuous(CGRect rect, double radius)
    {
        // Caps the radius so two corner reaches fit along the shorter side. For a 200x100 rect,
        // the cap is 100 / 2 / 1.5287, about 32.7, so the two corners on a short side meet and
        // leave no straight run.
        double r = Math.Min(radius, Math.Min(rect.Width, rect.Height) / 2 / CornerReach), minX = rect.MinX, minY = rect.MinY, maxX = rect.MaxX, maxY = rect.MaxY;
        var list = new List<BubbleShape.Element>();
        // Clockwise in screen space (x right, y down), starting on the top side just past
        // the top-left corner.
        list.Add(new Element(ElementKind.MoveTo, new CGPoint(minX + CornerReach * r, minY)));
        // The signs of (dx, dy) point back into the rect at each corner, and `along` alternates.
        // Reordering these calls would cross the outline or reverse its winding.
        corner(new CGPoint(maxX, minY), -1, 1, true);
        corner(new CGPoint(maxX, maxY), -1, -1, false);
        corner(new CGPoint(minX, maxY), 1, -1, true);
        corner(new CGPoint(minX, minY), 1, 1, false);
        list.Add(new Element(ElementKind.Close));
        return new Path(list);

        void corner(CGPoint c, double dx, double dy, bool along)
        {
            // (dx, dy) point from the corner into the rect; `along` tells whether the run
            // into this corner lies along x (top and bottom sides) or along y.
            CGPoint point(double a, double b) => along
                ? new CGPoint(c.X + dx * a * r, c.Y + dy * b * r)
                : new CGPoint(c.X + dx * b * r, c.Y + dy * a * r);

            // The straight run stops CornerReach radii before the corner. The last curve ends as
            // far past it on the next side, where the next run continues from.
            list.Add(new Element(ElementKind.LineTo, along ? new CGPoint(c.X + dx * CornerReach * r, c.Y) : new CGPoint(c.X, c.Y + dy * CornerReach * r)));
            // The three curves are in units of r and mirror each other across the corner's
            // diagonal. The middle point of each pair swaps its two values, so the rounding stays
            // symmetric.
            list.Add(new Element(ElementKind.CurveTo, point(1.08849299, 0), point(0.86840701, 0), point(0.63149399, 0.074911)));
            list.Add(new Element(ElementKind.CurveTo, point(0.37282392, 0.16905899), point(0.16905899, 0.37282392), point(0.074911, 0.63149399)));
            list.Add(new Element(ElementKind.CurveTo, point(0, 0.86840701), point(0, 1.08849299), point(0, CornerReach)));
        }
    }

    /// <summary>One drawing command of an outline: a move or line goes to
    /// <see cref="Element.P1"/>; a curve is a cubic with controls <see cref="Element.P1"/> and
    /// <see cref="Element.P2"/> ending at <see cref="Element.P3"/>.</summary>
    public readonly record struct Element(ElementKind Kind, CGPoint P1 = default, CGPoint P2 = default, CGPoint P3 = default);

    /// <summary>The four drawing commands an outline is made of.</summary>
    public enum ElementKind { MoveTo, LineTo, CurveTo, Close }

    /// <summary>A bubble's outline as a closed sequence of drawing commands.</summary>
    public sealed record Path(IReadOnlyList<Element> Elements)
    {
        /// <summary>The outline as points: every move and line end point, and every curve
        /// sampled at <paramref name="steps"/> points along it.</summary>
        public IReadOnlyList<CGPoint> Flattened(int steps = 16)
        {
            var result = new List<CGPoint>();
            // A curve needs the point where the last command ended. A path that starts with a
            // curve begins from the origin.
            CGPoint start = CGPoint.Zero;
            foreach (var element in Elements)
            {
                switch (element.Kind)
                {
                    case ElementKind.MoveTo:
                        start = element.P1;
                        result.Add(start);
                        break;
                    case ElementKind.LineTo:
                        start = element.P1;
                        result.Add(start);
                        break;
                    case ElementKind.CurveTo:
                        var from = start;
                        // The loop starts at 1 because t = 0 is the start point, which was already
                        // added. Each curve adds exactly `steps` points, the last one its end
                        // point.
                        for (int i = 1; i <= steps; i++)
                        {
                            double t = (double) i / steps, u = 1 - t;
                            // Cubic Bernstein weights over (from, P1, P2, P3).
                            double a = u * u * u, b = 3 * u * u * t, c = 3 * u * t * t, d = t * t * t;
                            result.Add(new CGPoint(
                                a * from.X + b * element.P1.X + c * element.P2.X + d * element.P3.X,
                                a * from.Y + b * element.P1.Y + c * element.P2.Y + d * element.P3.Y));
                        }
                        // The next command continues from the curve's end point and not from its
                        // last control point.
                        start = element.P3;
                        break;
                }
            }

            return result;
        }


        /// <summary>
        /// Whether <paramref name="p"/> lies inside this outline, by the winding number of its
        /// flattened polygon.
        /// </summary>
        public bool Contains(CGPoint p)
        {
            // The outline is flattened again on every call, so each test costs one full sampling
            // of the path.
            var pts = Flattened(); int winding = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                // The wrap to index 0 closes the polygon, because the flattened list does not
                // repeat its first point.
                var a = pts[i]; var b = pts[(i + 1) % pts.Count];
                // Up-crossings count only with the point to the left of the edge, and
                // down-crossings only with it to the right. Each side is closed below and open
                // above, so a vertex is never counted twice.
                if (a.Y <= p.Y && b.Y > p.Y && Cross(a, b, p) > 0) winding++;
                else if (b.Y <= p.Y && a.Y > p.Y && Cross(a, b, p) < 0) winding--;
            }
            // A nonzero winding means inside, whichever way the outline runs.
            return winding != 0;

            static double Cross(CGPoint a, CGPoint b, CGPoint p) => (b.X - a.X) * (p.Y - a.Y) - (p.X - a.X) * (b.Y - a.Y);
        }
    }
}
