using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace Clap.Core;

[System.Text.Json.Serialization.JsonConverter(typeof(ScratchItemJsonConverter))]
public struct ScratchItem : IEquatable<ScratchItem>
{
    public Guid Id;
    public ScratchKind Kind;
    public ImmutableArray<ScratchPoint> Points;
    public CGRect Box;
    public double Rotation;
    public ScratchStyle Style;
    public string Text;
    public double Bend;

    // Only Line and Measure: the end is attached to another object.
    public ScratchBinding? StartBinding, EndBinding;

    public bool Pressure;

    // Only Image: the file's name; `Pixels` — the file's own size; `Crop` — the part of it shown.
    public string? Asset;
    public CGSize? Pixels;
    public CGRect? Crop;

    public bool FixedWidth;

    // The group this item belongs to (null — none).
    public Guid? Group;

    public bool Locked;

    public ScratchItem(ScratchKind kind, ImmutableArray<ScratchPoint> points = default, CGRect box = default, double rotation = 0, ScratchStyle? style = null, string text = "", double bend = 0, bool pressure = false, Guid? id = null)
    {
        Id = id ?? Guid.NewGuid();
        Kind = kind;
        // A default array is normalized to empty, so Length and Select never meet an uninitialized
        // array.
        Points = points.IsDefault ? ImmutableArray<ScratchPoint>.Empty : points;
        Box = box;
        Rotation = rotation;
        Style = style ?? new ScratchStyle();
        Text = text;
        Bend = bend;
        StartBinding = null;
        EndBinding = null;
        Pressure = pressure;
        Asset = null;
        Pixels = null;
        Crop = null;
        FixedWidth = false;
        Group = null;
        Locked = false;
    }

// Points in board coordinates.
public readonly CGPoint Center => Kind.HasBox ? Box.Center : ScratchGeometry.Enclosing(PointsCg).Center;

private readonly IEnumerable<CGPoint> PointsCg => Points.Select(p => p.Cg);

/// <summary>
/// Rotates about the box center; items without a box are never rotated by transform, since their
/// points carry the rotation.
/// </summary>
public readonly CGAffineTransform Transform => Rotation == 0 || !Kind.HasBox
    ? CGAffineTransform.Identity
    : CGAffineTransform.MakeTranslation(Box.Center.X, Box.Center.Y)
        .RotatedBy(Rotation)
        .TranslatedBy(-Box.Center.X, -Box.Center.Y);

// A point expressed in the unrotated box frame.
public readonly CGPoint Local(CGPoint p) => Rotation == 0 || !Kind.HasBox ? p : ScratchGeometry.Rotated(p, -Rotation, Box.Center);

// The inverse map: a point in the unrotated local frame → its world position.
public readonly CGPoint World(CGPoint p) => Rotation == 0 || !Kind.HasBox ? p : ScratchGeometry.Rotated(p, Rotation, Box.Center);

public readonly CGPoint[] Corners => [World(new(Box.MinX, Box.MinY)), World(new(Box.MaxX, Box.MinY)), World(new(Box.MaxX, Box.MaxY)), World(new(Box.MinX, Box.MaxY))];

// How far a pill text's look reaches past its box; zero for everything else.
public readonly CGSize LookReach => Kind == ScratchKind.Text && Style.TextLook == ScratchTextLook.Pill ? ScratchDrawing.PillPadding(Style.FontSize ?? Style.Size.Text) : CGSize.Zero;

// The corners of the box padded by the look's reach.
public readonly CGPoint[] SelectionCorners
    => LookReach is { Width: 0, Height: 0 } ? Corners : (Box.InsetBy(-LookReach.Width, -LookReach.Height) is var r && World(new(r.MinX, r.MinY)) is var a && World(new(r.MaxX, r.MinY)) is var b && World(new(r.MaxX, r.MaxY)) is var c && World(new(r.MinX, r.MaxY)) is var d ? [a, b, c, d] : []);
// Stroke width of a figure; 0 for the text, the image, the sticky and the effects.
public readonly double StrokeWidth => Kind switch
{
    ScratchKind.Pen => Style.Size.Pen,
    ScratchKind.Marker => Style.Size.Marker,
    ScratchKind.Text or ScratchKind.Image or ScratchKind.Sticky => 0,
    ScratchKind.Step or ScratchKind.Highlight or ScratchKind.Spotlight or ScratchKind.Pixelate or ScratchKind.Blur => 0,
    ScratchKind.Measure => ScratchDrawing.MeasureMetrics(Style.Size, 1).Item1,
    _ => Style.Size.Line,
};

// Line/Measure: the endpoints and the middle (the curve's middle).
public readonly CGPoint LineStart => Points.Length > 0 ? Points[0].Cg : CGPoint.Zero;

/// <summary>
/// A single-point line reports its start as its end, so it degenerates to a point.
/// </summary>
public readonly CGPoint LineEnd => Points.Length > 1 ? Points[^1].Cg : LineStart;

// The quadratic curve's control point: the middle pushed 2·Bend along the normal, so the curve's apex sits Bend away.
public readonly CGPoint LineControl
{
    get
    {
        var a = LineStart;
        var b = LineEnd;
        var mid = new CGPoint((a.X + b.X) / 2, (a.Y + b.Y) / 2);
        var len = a.DistanceTo(b);
        // A zero-length line or a zero bend has no normal; the control collapses to the middle,
        // which gives a straight segment.
        if (len <= 0 || Bend == 0) return mid;
        CGPoint n = new(-(b.Y - a.Y) / len, (b.X - a.X) / len);
        // The apex of a quadratic is the average of the middle and the control, (a+2c+b)/4. With c
        // = mid + 2·Bend·n, the apex is mid + Bend·n. For example, Bend 10 puts the apex 10 units
        // off the chord.
        return mid + n * (2 * Bend);
    }
}

public readonly CGPoint LineMiddle => PointAtLine(0.5);

public readonly CGPoint PointAtLine(double t)
{
    var a = LineStart;
    var b = LineEnd;
    var c = LineControl;
    var u = 1 - t;
    return new(u * u * a.X + 2 * u * t * c.X + t * t * b.X, u * u * a.Y + 2 * u * t * c.Y + t * t * b.Y);
}

public readonly CGPoint[] LinePolyline(int segments = 24)
{
    // A straight line needs only its two endpoints; the sampled polyline is used only when there
    // is a bend.
    if (Bend == 0) return [LineStart, LineEnd];
    var p = new CGPoint[segments + 1];
    for (int i = 0; i <= segments; i++) p[i] = PointAtLine((double)i / segments);
    return p;
}

// The outline: the stroke's points; for Line/Measure the curve's polyline; for boxes the corners.
public readonly CGPoint[] OutlinePoints => Kind is ScratchKind.Pen or ScratchKind.Marker ? PointsCg.ToArray() : Kind is ScratchKind.Line or ScratchKind.Measure ? LinePolyline() : Corners;

public readonly CGRect Bounds
{
    get
    {
        switch (Kind)
        {
            case ScratchKind.Pen or ScratchKind.Marker:
            {
                // Pad by the ink's half-width with room for round joins and caps.
                var pad1 = StrokeWidth * 0.8 + 1;
                return ScratchGeometry.Enclosing(PointsCg).InsetBy(-pad1, -pad1);
            }
            case ScratchKind.Line:
            {
                // Room for the heads past the endpoints.
                var headRadius = StrokeWidth * 2 + (Style.StartHead != ScratchHead.None || Style.EndHead != ScratchHead.None ? StrokeWidth * 3 + 6 : 0);
                var curve = ScratchGeometry.Enclosing(LinePolyline()).InsetBy(-headRadius, -headRadius);
                // The label sits at the curve's middle.
                return string.IsNullOrEmpty(Text) ? curve : curve.Union(LineLabelBox);
            }
            case ScratchKind.Sticky:
                return ScratchGeometry.Enclosing(Corners).InsetBy(-2, -2);
            case ScratchKind.Measure:
            {
                var (_, cap, _, _) = ScratchDrawing.MeasureMetrics(Style.Size, 1);
                var bar = ScratchGeometry.Enclosing([LineStart, LineEnd]).InsetBy(-cap, -cap);
                return bar.Union(MeasureLabelBox);
            }
            case ScratchKind.Step:
                return ScratchGeometry.Enclosing(Corners).InsetBy(-2, -3);
            case ScratchKind.Text when Style.TextLook != ScratchTextLook.Plain:
            {
                // The look's reach (pill edge, bubble tail tip).
                double pad = ScratchDrawing.TextLookReach(Style.TextLook, Style.FontSize ?? Style.Size.Text) + 1;
                return ScratchGeometry.Enclosing(Corners).InsetBy(-pad, -pad);
            }
            default:
            {
                // Pad by the rendered half-pen (+1 antialias).
                var pad = StrokeWidth / 2 + 1;
                return ScratchGeometry.Enclosing(Corners).InsetBy(-pad, -pad);
            }
        }
    }
}

// The measure's reading box, centered on LineMiddle.
public readonly CGRect MeasureLabelBox => ScratchDrawing.MeasureLabelRect(this, ScratchDrawing.SharedFonts);

public readonly CGRect MeasureLabelBoxAt(double scale) => ScratchDrawing.MeasureLabelRect(this, ScratchDrawing.SharedFonts, scale);

// Bounds with a Measure's bar and reading taken at the given mark scale.
public readonly CGRect BoundsAt(double markScale) => Kind != ScratchKind.Measure || markScale == 1 ? Bounds : (ScratchGeometry.Enclosing([LineStart, LineEnd]).InsetBy(-ScratchDrawing.MeasureMetrics(Style.Size, markScale).Item2, -ScratchDrawing.MeasureMetrics(Style.Size, markScale).Item2)).Union(MeasureLabelBoxAt(markScale));
/// <summary>
/// The label box uses Box only for its size, centered on the curve's middle rather than at Box's
/// origin.
/// </summary>
public readonly CGRect LineLabelBox => new(LineMiddle.X - Box.Width / 2, LineMiddle.Y - Box.Height / 2, Box.Width, Box.Height);

// Hit testing: strokes use the polyline distance; box shapes use their own geometry (polygon containment).
public readonly bool Hit(CGPoint p, double tolerance, double markScale = 1)
{
    // A cheap bounds rejection before any per-segment work.
    if (!BoundsAt(markScale).InsetBy(-tolerance, -tolerance).Contains(p)) return false;
    var width = StrokeWidth / 2;
    switch (Kind)
    {
        case ScratchKind.Pen or ScratchKind.Marker:
        {
            var ps = PointsCg.ToArray();
            // A one-point stroke is a dot; the hit test uses distance to that point.
            if (ps.Length == 1) return ps[0].DistanceTo(p) <= width + tolerance;
            for (int i = 0; i + 1 < ps.Length; i++)
                if (ScratchGeometry.Distance(p, ps[i], ps[i + 1]) <= width + tolerance) return true;
            return false;
        }
        case ScratchKind.Line:
        {
            var ps = LinePolyline();
            for (int i = 0; i + 1 < ps.Length; i++)
                if (ScratchGeometry.Distance(p, ps[i], ps[i + 1]) <= width + tolerance + 2) return true;
            return !string.IsNullOrEmpty(Text) && LineLabelBox.InsetBy(-tolerance, -tolerance).Contains(p);
        }
        case ScratchKind.Measure:
            // The bar widened by the cap, or the reading.
            return ScratchGeometry.Distance(p, LineStart, LineEnd) <= ScratchDrawing.MeasureMetrics(Style.Size, markScale).Item2 + tolerance
                || MeasureLabelBoxAt(markScale).InsetBy(-tolerance, -tolerance).Contains(p);
        case ScratchKind.Text: case ScratchKind.Sticky: case ScratchKind.Image:
        case ScratchKind.Highlight: case ScratchKind.Pixelate: case ScratchKind.Blur:
            // The point is unrotated into the box's frame, so an axis-aligned containment test
            // works for rotated boxes.
            return Box.InsetBy(-tolerance, -tolerance).Contains(Local(p));
        case ScratchKind.Step:
        {
            // A step is a circle around the box center; rotation doesn't change it, so no local
            // transform is needed.
            double r = Math.Min(Box.Width, Box.Height) / 2;
            CGPoint c = Box.Center;
            return c.DistanceTo(p) <= r + tolerance;
        }
        case ScratchKind.Spotlight:
        {
            // The ring around the box's edge.
            double half = tolerance + 3;
            var outer = Box.InsetBy(-half, -half);
            var inner = Box.InsetBy(half, half);
            // When the box is thinner than twice `half`, the inner rectangle is empty and the
            // whole padded box counts as ring.
            return outer.Contains(p) && !(inner.Width > 0 && inner.Height > 0 && inner.Contains(p));
        }
        default:
        {
            // A filled figure or one with text answers for its interior too; otherwise only its stroke.
            var l = Local(p);
            var outline = ScratchPaths.Shape(Kind, Box, Style.Radius);
            if ((Style.Fill != ScratchFill.None || !string.IsNullOrEmpty(Text)) && outline.Contains(l)) return true;
            // width·2 is the full stroke width; the tolerance is doubled to match, assuming
            // StrokeContains takes a full line width.
            return outline.StrokeContains(l, width * 2 + tolerance * 2);
        }
    }
}

public readonly bool Touches(CGRect rect)
{
    var bounds = Bounds;
    if (!bounds.Intersects(rect)) return false;
    // A rectangle that swallows the bounds touches the item whatever its shape.
    if (rect.Contains(bounds)) return true;
    // Boxes use their rotated corners; strokes and two-point objects their outline points.
    CGPoint[] outline = OutlinePoints;
    if (outline.Any(rect.Contains)) return true;
    CGPoint[] tl = [new(rect.MinX, rect.MinY), new(rect.MaxX, rect.MinY), new(rect.MaxX, rect.MaxY), new(rect.MinX, rect.MaxY)];
    // Box outlines are closed back to the first corner so the last edge is tested. Stroke outlines
    // stay open.
    CGPoint[] boxOutline = Kind.HasBox ? [.. outline, outline[0]] : outline;
    for (int i = 0; i + 1 < boxOutline.Length; i++)
        for (int j = 0; j < tl.Length; j++)
            if (ScratchGeometry.SegmentsCross(boxOutline[i], boxOutline[i + 1], tl[j], tl[(j + 1) % tl.Length]))
                return true;
    // A filled box fully around the rectangle doesn't cross its edges.
    return (Kind.HasBox && ScratchGeometry.PolygonContains(outline, rect.Center) && (Style.Fill != ScratchFill.None || Kind is ScratchKind.Blur or ScratchKind.Pixelate or ScratchKind.Spotlight)) || false;
}

public readonly bool Inside(IReadOnlyList<CGPoint> lasso)
{
    // A lasso needs at least three points to enclose anything.
    if (lasso.Count <= 2 || !ScratchGeometry.Enclosing(lasso).Intersects(Bounds)) return false;
    CGPoint[] outline = OutlinePoints;
    int n = outline.Count(p => ScratchGeometry.PolygonContains(lasso, p));
    // At least 80% of the outline must be inside the lasso. For example, 10 corners or points need
    // 8. The n > 0 check keeps an empty outline from counting as inside.
    return n > 0 && n >= outline.Length * 0.8;
}

public readonly bool ErasedBy(IReadOnlyList<CGPoint> path, double radius)
{
    if (path.Count == 0) return false;
    var erased = path[0];
    // The eraser's reach grows by half the ink width, so it erases when it touches the ink's edge,
    // not only its center line.
    double r = radius + StrokeWidth / 2;
    if (!ScratchGeometry.Enclosing(path).InsetBy(-r, -r).Intersects(Bounds)) return false;
    (CGPoint A, CGPoint B)[] segs = path.Count == 1 ? [(erased, erased)] : [.. ScratchGeometry.Pairs(path)];
    if (Kind is ScratchKind.Pen or ScratchKind.Marker or ScratchKind.Line or ScratchKind.Measure)
    {
        // Each outline segment is tested against each eraser segment.
        CGPoint[] outline = Kind.IsTwoPoint ? LinePolyline() : [.. PointsCg];
        (CGPoint, CGPoint)[] pairs = outline.Length == 1 ? [(outline[0], outline[0])] : [.. ScratchGeometry.Pairs(outline)];
        foreach (var (p, q) in pairs)
            foreach (var (a, b) in segs)
                if (ScratchGeometry.Distance(p, a, b) <= r || ScratchGeometry.Distance(q, a, b) <= r
                    || ScratchGeometry.Distance(a, p, q) <= r || ScratchGeometry.Distance(b, p, q) <= r
                    || ScratchGeometry.SegmentsCross(p, q, a, b)) return true;
        return false;
    }
    // Lambdas in a struct can't capture `this`, so a copy is captured instead.
    var self = this;
    return path.Any(p => self.Hit(p, radius));
}

public readonly ScratchItem Moved(CGPoint d)
{
    var n = this;
    // Wraps the fresh array without another copy; the array is never touched again, so the
    // immutability holds.
    n.Points = ImmutableCollectionsMarshal.AsImmutableArray(Points.Select(p => new ScratchPoint(p.X + d.X, p.Y + d.Y, p.P)).ToArray());
    n.Box = Box.OffsetBy(d.X, d.Y);
    return n;
}

// The offset by which this item is `other` moved, or null when anything else differs.
public readonly CGPoint? Translation(ScratchItem other)
{
    if (Id != other.Id || Kind != other.Kind || Points.Length != other.Points.Length) return null;
    CGPoint d;
    // The candidate offset comes from the first point when there are points, otherwise from the
    // box's min corner. Every other point and the box are then checked against this same offset
    // below.
    if (Points.Length > 0 && other.Points.Length > 0) d = new(Points[0].X - other.Points[0].X, Points[0].Y - other.Points[0].Y);
    else if (!Box.IsNull && !other.Box.IsNull) d = new(Box.MinX - other.Box.MinX, Box.MinY - other.Box.MinY);
    else return null;
    // Every field but the points and the box must match.
    if (other with { Points = Points, Box = Box } != this) return null;
    // Equality within a relative tolerance, with a floor of 1 on the scale. Near the origin the
    // allowance is 1e-6 absolute; for coordinates around 5000 it grows to 0.005, so accumulated
    // floating error from large offsets doesn't break the match.
    bool near(double a, double b) => Math.Abs(a - b) <= 1e-6 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
    // If either side has a box, both must have one, with the same size, offset by exactly d. A box
    // with a different size means a resize, not a move.
    if (!Box.IsNull || !other.Box.IsNull)
        if (Box.IsNull || other.Box.IsNull || !near(Box.Width, other.Box.Width) || !near(Box.Height, other.Box.Height)
            || !near(Box.MinX, other.Box.MinX + d.X) || !near(Box.MinY, other.Box.MinY + d.Y)) return null;
    for (int i = 0; i < Points.Length; i++)
    {
        var (a, b) = (Points[i], other.Points[i]);
        // Pressure must match exactly; only the coordinates may differ by d.
        if (a.P != b.P || !near(a.X, b.X + d.X) || !near(a.Y, b.Y + d.Y)) return null;
    }
    return d;
}

public readonly ScratchItem Rotated(double angle, CGPoint c)
{
    var n = this;
    if (Kind.HasBox)
    {
        var center2 = ScratchGeometry.Rotated(Box.Center, angle, c);
        // The box keeps its size and only its center orbits c; the turn goes into Rotation.
        n.Box = new(center2.X - Box.Width / 2, center2.Y - Box.Height / 2, Box.Width, Box.Height);
        n.Rotation = NormalizedAngle(Rotation + angle);
    }
    else
    {
        // Point-based items have no Rotation field in use; their points themselves are rotated.
        n.Points = ImmutableCollectionsMarshal.AsImmutableArray(Points.Select(p => { var q = ScratchGeometry.Rotated(p.Cg, angle, c); return new ScratchPoint(q.X, q.Y, p.P); }).ToArray());
    }
    return n;
}

// Wraps into (-π, π], snapping near zero to exactly zero.
internal static double NormalizedAngle(double a)
{
    // C# % keeps the dividend's sign, so a is in (-2π, 2π) before wrapping. For example, 3π/2
    // becomes -π/2, and -π becomes π.
    a %= 2 * Math.PI;
    if (a > Math.PI) a -= 2 * Math.PI;
    if (a <= -Math.PI) a += 2 * Math.PI;
    // Snaps tiny residues to zero, so the Rotation == 0 fast paths in Transform, Local and World
    // apply again after a full turn.
    return Math.Abs(a) < 1e-9 ? 0 : a;
}

public readonly ScratchItem Scaled(CGRect from, CGRect to)
{
    // A zero-width or zero-height source leaves that axis unscaled instead of dividing by zero.
    var sx = from.Width > 0 ? to.Width / from.Width : 1;
    var sy = from.Height > 0 ? to.Height / from.Height : 1;
    CGPoint Dt(CGPoint p) => new(to.MinX + (p.X - from.MinX) * sx, to.MinY + (p.Y - from.MinY) * sy);

    var n = this;
    n.Points = ImmutableCollectionsMarshal.AsImmutableArray(Points.Select(p => { var q = Dt(p.Cg); return new ScratchPoint(q.X, q.Y, p.P); }).ToArray());
    if (Kind.HasBox)
    {
        var center2 = Dt(Box.Center);
        var cos = Math.Abs(Math.Cos(Rotation));
        var sin = Math.Abs(Math.Sin(Rotation));
        // The box's new extent is its projection onto the scaled axes. For example, at Rotation
        // π/2 (cos 0, sin 1) with sx 2 and sy 1, a 10-wide box gets width 10·(0+1)=10 and its
        // height doubles, because the box's width now lies along y.
        var bw = Box.Width * (Math.Abs(sx) * cos + Math.Abs(sy) * sin);
        var bh = Box.Height * (Math.Abs(sy) * cos + Math.Abs(sx) * sin);
        n.Box = new(center2.X - bw / 2, center2.Y - bh / 2, bw, bh);
        // Reflection negates the rotation angle when exactly one axis flipped.
        if (sx < 0 != sy < 0 && Rotation != 0) n.Rotation = -Rotation;
    }
    // Line: the curve's amplitude rides the short side (uniform resize keeps its shape).
    if (Kind == ScratchKind.Line)
        n.Bend = Bend * Math.Min(Math.Abs(sx), Math.Abs(sy)) * (sx * sy < 0 ? -1 : 1);
    return n;
}

public static ScratchItem Image(string asset, CGSize pixels, CGRect box)
        => new(ScratchKind.Image, box: box) { Asset = asset, Pixels = pixels, Style = new() { Rounded = false } };

public readonly bool Equals(ScratchItem other) => Id == other.Id && Kind == other.Kind
    && Points.AsSpan().SequenceEqual(other.Points.AsSpan()) && Box == other.Box
    && Rotation.Equals(other.Rotation) && Style == other.Style && Text == other.Text && Bend.Equals(other.Bend)
    && StartBinding == other.StartBinding && EndBinding == other.EndBinding
    && Pressure == other.Pressure
    && Asset == other.Asset && Pixels == other.Pixels && Crop == other.Crop
    && FixedWidth == other.FixedWidth && Group == other.Group
    && Locked == other.Locked;
public override readonly bool Equals(object? obj) => obj is ScratchItem other && Equals(other);
/// <summary>
/// Hashes a subset of the fields Equals compares, so equal items always hash equally; points
/// contribute only their count.
/// </summary>
public override readonly int GetHashCode() => HashCode.Combine(Id, Kind, Points.IsDefault ? 0 : Points.Length, Box, Rotation, Style, Text);

public static bool operator ==(ScratchItem a, ScratchItem b) => a.Equals(b);
public static bool operator !=(ScratchItem a, ScratchItem b) => !a.Equals(b);

public readonly override string ToString() => string.Create(CultureInfo.InvariantCulture, $"ScratchItem({Kind}, {Id}, {Points.Length} points, box {Box})");
}
