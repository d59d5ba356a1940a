/*
 * Turns an SVG path data string into a flat list of absolute commands limited to M, L, C and Z,
 * then replays that list into a Direct2D path geometry. Parse walks the string with one index that
 * SkipSeparators and Number advance in place. It tracks the current point, the subpath start and
 * the last cubic control point, which relative, smooth and closing commands need. H and V become
 * L, while S, Q and A become C, with Arc splitting each arc into quarter-turn pieces. Geometry
 * opens a figure on each M and closes it on Z.
 */
using System.Globalization;
using System.Numerics;
using Vortice.Direct2D1;

namespace Clap.Overlay.Cards;

/// SVG `path d` mini-parser (M/L/H/V/C/S/Q/A/Z). Arcs and quadratic curves are approximated
/// by cubic Béziers.
public static class SvgPath
{
    /// Each command as (command, points) — Z has no points.
    public static List<(char Command, Vector2[] Points)> Parse(string d)
    {
        var commands = new List<(char, Vector2[])>();
        var i = 0;
        var current = Vector2.Zero;
        var start = Vector2.Zero;
        Vector2? previousControl = null;
        var command = ' ';
        // A command letter is optional, so a further coordinate group reuses the last command; the
        // loop ends only when the index passes the end of the string.
        while (true)
        {
            SkipSeparators(d, ref i);
            if (i >= d.Length) break;
            // With no letter at the very start, command is still ' ', which reaches the default
            // case and throws.
            if (char.IsLetter(d[i])) command = d[i++];
            var relative = char.IsLower(command);
            var origin = relative ? current : Vector2.Zero;
            switch (char.ToUpperInvariant(command))
            {
                case 'M':
                    var m = origin + new Vector2(Number(d, ref i), Number(d, ref i));
                    commands.Add(('M', new[] { m }));
                    current = start = m;
                    command = relative ? 'l' : 'L'; // an extra coordinate pair after M means L
                    previousControl = null;
                    break;
                case 'L':
                    var l = origin + new Vector2(Number(d, ref i), Number(d, ref i));
                    commands.Add(('L', new[] { l }));
                    current = l;
                    previousControl = null;
                    break;
                case 'H':
                    // Only x changes, so the result is emitted as L with y kept; for example,
                    // current (10,5) with "h 4" gives L (14,5).
                    var x = Number(d, ref i) + (relative ? current.X : 0);
                    current = new Vector2(x, current.Y);
                    commands.Add(('L', new[] { current }));
                    previousControl = null;
                    break;
                case 'V':
                    var y = Number(d, ref i) + (relative ? current.Y : 0);
                    current = new Vector2(current.X, y);
                    commands.Add(('L', new[] { current }));
                    previousControl = null;
                    break;
                case 'C':
                    var c1 = origin + new Vector2(Number(d, ref i), Number(d, ref i));
                    var c2 = origin + new Vector2(Number(d, ref i), Number(d, ref i));
                    var c = origin + new Vector2(Number(d, ref i), Number(d, ref i));
                    commands.Add(('C', new[] { c1, c2, c }));
                    previousControl = c2;
                    current = c;
                    break;
                case 'S': // smooth cubic: the reflection of the previous control point across current
                    // Example: previous control (4,2) and current (6,6) reflect to (8,10); after
                    // any command other than C or S the control is null, and the first control
                    // becomes the current point.
                    var reflected = previousControl is { } p ? 2 * current - p : current;
                    var sc2 = origin + new Vector2(Number(d, ref i), Number(d, ref i));
                    var se = origin + new Vector2(Number(d, ref i), Number(d, ref i));
                    commands.Add(('C', new[] { reflected, sc2, se }));
                    previousControl = sc2;
                    current = se;
                    break;
                case 'Q': // quadratic → cubic
                    var q = origin + new Vector2(Number(d, ref i), Number(d, ref i));
                    var qe = origin + new Vector2(Number(d, ref i), Number(d, ref i));
                    // Each cubic control lies two thirds of the way from an endpoint toward q;
                    // previousControl is cleared, so a following S does not reflect q.
                    commands.Add(('C', new[] { current + 2f / 3 * (q - current), qe + 2f / 3 * (q - qe), qe }));
                    previousControl = null;
                    current = qe;
                    break;
                case 'A':
                    var rx = Number(d, ref i);
                    var ry = Number(d, ref i);
                    var rot = Number(d, ref i);
                    // The two flags are read as ordinary numbers, and any nonzero value counts as
                    // set.
                    var large = Number(d, ref i) != 0;
                    var sweep = Number(d, ref i) != 0;
                    var endPoint = origin + new Vector2(Number(d, ref i), Number(d, ref i));
                    // Arc needs the start point, so current is updated only after the arc pieces
                    // are added.
                    foreach (var bezier in Arc(current, rx, ry, rot, large, sweep, endPoint))
                        commands.Add(('C', bezier));
                    previousControl = null;
                    current = endPoint;
                    break;
                case 'Z':
                    commands.Add(('Z', Array.Empty<Vector2>()));
                    // Returning to the subpath start makes relative coordinates after Z measure
                    // from where the figure began.
                    current = start;
                    previousControl = null;
                    break;
                default:
                    throw new FormatException($"SVG path command '{command}' isn't supported");
            }
        }
        return commands;
    }

    /// SVG arc → cubic Béziers every 90° (endpoint-parameter → center-parameter conversion).
    private static List<Vector2[]> Arc(Vector2 a, float rx, float ry, float degrees, bool large, bool sweep, Vector2 b)
    {
        // Identical endpoints yield an empty list, so the arc adds nothing.
        if (a == b) return new();
        rx = Math.Abs(rx);
        ry = Math.Abs(ry);
        // A zero radius gives a cubic whose two controls both sit on b, which draws a straight
        // line.
        if (rx == 0 || ry == 0) return new() { new[] { a, b, b } }; // line segment
        var phi = degrees * MathF.PI / 180;
        var (cos, sin) = (MathF.Cos(phi), MathF.Sin(phi));
        var half = (a - b) / 2;
        // (x1, y1) is the half chord rotated by minus the ellipse's rotation into the ellipse's
        // own axes.
        float x1 = cos * half.X + sin * half.Y, y1 = -sin * half.X + cos * half.Y;
        var lambda = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
        // A lambda above 1 means the radii are too small to span the chord, so both are scaled
        // until the ellipse just reaches. For example, radius 1 from (0,0) to (4,0) gives lambda 4
        // and radius 2.
        if (lambda > 1) { var s = MathF.Sqrt(lambda); rx *= s; ry *= s; }
        var coefficient = (rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1)
                        / (rx * rx * y1 * y1 + ry * ry * x1 * x1);
        // Max(0) absorbs small negative rounding, and the sign picks which of the two possible
        // centres is used; it is negative when the large and sweep flags match.
        var root = MathF.Sqrt(Math.Max(0, coefficient)) * ((large != sweep) ? 1 : -1);
        float cxp = root * rx * y1 / ry, cyp = -root * ry * x1 / rx;
        var middle = (a + b) / 2;
        var center = new Vector2(cos * cxp - sin * cyp + middle.X, sin * cxp + cos * cyp + middle.Y);
        Vector2 Point(float angle) => center + new Vector2(
            cos * rx * MathF.Cos(angle) - sin * ry * MathF.Sin(angle),
            sin * rx * MathF.Cos(angle) + cos * ry * MathF.Sin(angle));
        // Derivative (tangent) of the ellipse: (d/dt Point).
        Vector2 Tangent(float angle) => new(
            -cos * rx * MathF.Sin(angle) - sin * ry * MathF.Cos(angle),
            -sin * rx * MathF.Sin(angle) + cos * ry * MathF.Cos(angle));

        // Both endpoints are normalised by the radii so their angles can be measured on a unit
        // circle.
        var unit = new Vector2((x1 - cxp) / rx, (y1 - cyp) / ry);
        var net = new Vector2((-x1 - cxp) / rx, (-y1 - cyp) / ry);
        float Angle(Vector2 u, Vector2 v) => MathF.Atan2(u.X * v.Y - u.Y * v.X, Vector2.Dot(u, v));
        var start = Angle(Vector2.UnitX, unit);
        var delta = Angle(unit, net);
        // These adjustments make the sweep flag fix the direction: a set flag gives a positive
        // delta and a clear flag a negative one.
        if (!sweep && delta > 0) delta -= 2 * MathF.PI;
        if (sweep && delta < 0) delta += 2 * MathF.PI;
        // The small subtraction stops an exact quarter turn from rounding up to two pieces; a half
        // turn of π gives 2 segments of π/2.
        var segments = (int)MathF.Ceiling(Math.Abs(delta) / (MathF.PI / 2) - 0.001f);
        var step = delta / Math.Max(segments, 1);
        // 4/3·tan(step/4) is the usual cubic handle length for an arc of angle step, about 0.552
        // for a quarter turn, applied along the radius-scaled tangent.
        var handle = 4f / 3 * MathF.Tan(step / 4);
        var result = new List<Vector2[]>();
        for (var k = 0; k < Math.Max(segments, 1); k++)
        {
            var t1 = start + k * step;
            var t2 = t1 + step;
            var p1 = Point(t1);
            // The last piece ends exactly on b, so rounding in Point leaves no gap before the next
            // command.
            var p2 = k == segments - 1 ? b : Point(t2);
            result.Add(new[] { p1 + handle * Tangent(t1), p2 - handle * Tangent(t2), p2 });
        }
        return result;
    }

    private static void SkipSeparators(string d, ref int i)
    {
        while (i < d.Length && (char.IsWhiteSpace(d[i]) || d[i] == ',')) i++;
    }

    /// <summary>
    /// Reads one number at i and leaves i just after it; only one dot is accepted, so "1.5.5" reads
    /// as 1.5 followed by .5.
    /// </summary>
    private static float Number(string d, ref int i)
    {
        SkipSeparators(d, ref i);
        var start = i;
        // A sign is accepted only at the start, so "1-2" splits into 1 and -2.
        if (i < d.Length && (d[i] == '-' || d[i] == '+')) i++;
        var dot = false;
        while (i < d.Length && (char.IsDigit(d[i]) || (d[i] == '.' && !dot)))
        {
            if (d[i] == '.') dot = true;
            i++;
        }
        if (i < d.Length && (d[i] == 'e' || d[i] == 'E'))
        {
            i++;
            if (i < d.Length && (d[i] == '-' || d[i] == '+')) i++;
            while (i < d.Length && char.IsDigit(d[i])) i++;
        }
        // The invariant culture keeps '.' as the decimal point under any locale; an empty span,
        // with no digits at i, makes float.Parse throw FormatException.
        return float.Parse(d.AsSpan(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    /// Builds an ID2D1PathGeometry from an SVG `d`, filled with the nonzero (winding) rule.
    public static ID2D1PathGeometry Geometry(string d)
    {
        var path = OverlayGraphics.Factory.CreatePathGeometry();
        using var sink = path.Open();
        sink.SetFillMode(FillMode.Winding);
        var open = false;
        foreach (var (command, points) in Parse(d))
        {
            switch (command)
            {
                case 'M':
                    // A new M while a figure is open ends that figure unclosed, because Direct2D
                    // needs EndFigure before the next BeginFigure.
                    if (open) sink.EndFigure(FigureEnd.Open);
                    sink.BeginFigure(points[0], FigureBegin.Filled);
                    open = true;
                    break;
                case 'L':
                    sink.AddLine(points[0]);
                    break;
                case 'C':
                    sink.AddBezier(new BezierSegment(points[0], points[1], points[2]));
                    break;
                case 'Z':
                    if (open) sink.EndFigure(FigureEnd.Closed);
                    open = false;
                    break;
            }
        }
        // A trailing figure without Z is ended open; the sink is disposed here, but the returned
        // geometry is not, so the caller owns it.
        if (open) sink.EndFigure(FigureEnd.Open);
        sink.Close();
        return path;
    }
}
