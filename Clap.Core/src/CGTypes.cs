/*
 * Value types for points, sizes, vectors and rectangles, with affine mapping and rectangle set
 * operations. CGRect keeps a raw size that may be negative and reads its edges through
 * MinX/MaxX/MinY/MaxY, so most operations standardize first and return non-negative sizes. An
 * infinite origin marks Null, which most operations check before any arithmetic. ToString uses the
 * invariant culture so output is the same in every locale.
 */
namespace Clap.Core;

public record struct CGPoint(double X, double Y)
{
    /// <summary>
    /// Plain 2D value types modelled on CoreGraphics. Their fields can be set, as in Swift, and they compare by value.
    /// </summary>
    public static readonly CGPoint Zero = new(0, 0);
    public static CGPoint operator +(CGPoint a, CGPoint b) => new(a.X + b.X, a.Y + b.Y);
    public static CGPoint operator -(CGPoint a, CGPoint b) => new(a.X - b.X, a.Y - b.Y);
    public static CGPoint operator *(CGPoint a, double s) => new(a.X * s, a.Y * s);
    public static CGPoint operator /(CGPoint a, double s) => new(a.X / s, a.Y / s);

    /// <summary>
    /// Affine map with translation: x' = A·x + C·y + Tx, y' = B·x + D·y + Ty; with A=D=1, B=C=0 and
    /// Tx=5, (1,2) becomes (6,2).
    /// </summary>
    public CGPoint Applying(CGAffineTransform t) => new(
        t.A * X + t.C * Y + t.Tx,
        t.B * X + t.D * Y + t.Ty);

    public double DistanceTo(CGPoint o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y));

    public override string ToString() => $"({X.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {Y.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
}

public record struct CGSize(double Width, double Height)
{
    public static readonly CGSize Zero = new(0, 0);
    /// <summary>
    /// Sizes map like vectors, so Tx/Ty are ignored and a flip can make a component negative.
    /// </summary>
    public CGSize Applying(CGAffineTransform t) => new(
        t.A * Width + t.C * Height,
        t.B * Width + t.D * Height);

    public override string ToString() => $"({Width.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {Height.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
}

public readonly record struct CGVector(double Dx, double Dy);

public record struct CGRect(CGPoint Origin, CGSize Size)
{
    public static readonly CGRect Zero = new(0, 0, 0, 0);
    /// <summary>
    /// IsNull tests either origin coordinate, so any origin that reaches infinity also counts as
    /// Null.
    /// </summary>
    public static readonly CGRect Null = new(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
    public static readonly CGRect Infinite = new(-double.MaxValue / 2, -double.MaxValue / 2,
        double.MaxValue, double.MaxValue);

    public CGRect(double x, double y, double width, double height) : this(new CGPoint(x, y), new CGSize(width, height)) { }

    public double X => Origin.X;
    public double Y => Origin.Y;
    /// <summary>
    /// With origin X 10 and width -4, Width is 4, MinX 6, MaxX 10 and MidX 8.
    /// </summary>
    public double Width => Math.Abs(Size.Width);
    public double Height => Math.Abs(Size.Height);
    public double MinX => Size.Width < 0 ? Origin.X + Size.Width : Origin.X;
    public double MaxX => Size.Width < 0 ? Origin.X : Origin.X + Size.Width;
    public double MidX => Origin.X + Size.Width / 2;
    public double MinY => Size.Height < 0 ? Origin.Y + Size.Height : Origin.Y;
    public double MaxY => Size.Height < 0 ? Origin.Y : Origin.Y + Size.Height;
    public double MidY => Origin.Y + Size.Height / 2;

    public bool IsNull => double.IsInfinity(Origin.X) || double.IsInfinity(Origin.Y);
    /// <summary>
    /// Zero width or height makes a rect empty but not Null.
    /// </summary>
    public bool IsEmpty => IsNull || Size.Width == 0 || Size.Height == 0;
    public bool IsInfinite => this == Infinite;

    public CGRect Standardized => IsNull ? Null : new CGRect(MinX, MinY, Width, Height);
    public CGPoint Center => new(MidX, MidY);

    /// <summary>
    /// Positive dx/dy shrink each side and negative ones grow it; a 10-wide rect inset by 6 gets
    /// width -2 and returns Null.
    /// </summary>
    public CGRect InsetBy(double dx, double dy)
    {
        if (IsNull) return Null;
        var s = Standardized;
        var r = new CGRect(s.X + dx, s.Y + dy, s.Size.Width - 2 * dx, s.Size.Height - 2 * dy);
        return r.Size.Width < 0 || r.Size.Height < 0 ? Null : r;
    }

    public CGRect OffsetBy(double dx, double dy) => IsNull ? Null : new CGRect(Standardized.X + dx, Standardized.Y + dy, Width, Height);

    public CGRect Integral
    {
        get
        {
            if (IsNull) return Null;
            if (IsEmpty) { var s0 = Standardized; return new CGRect(Math.Floor(s0.X), Math.Floor(s0.Y), 0, 0); }
            // Flooring the min edges and ceiling the max edges keeps the original covered: (0.5,
            // 0.5, 2, 2) becomes (0, 0, 3, 3).
            double minX = Math.Floor(MinX), minY = Math.Floor(MinY);
            return new CGRect(minX, minY, Math.Ceiling(MaxX) - minX, Math.Ceiling(MaxY) - minY);
        }
    }

    public CGRect Union(CGRect o)
    {
        if (IsNull) return o.Standardized;
        if (o.IsNull) return Standardized;
        double minX = Math.Min(MinX, o.MinX), minY = Math.Min(MinY, o.MinY);
        return new CGRect(minX, minY, Math.Max(MaxX, o.MaxX) - minX, Math.Max(MaxY, o.MaxY) - minY);
    }

    public CGRect Intersection(CGRect o)
    {
        if (IsNull || o.IsNull) return Null;
        double minX = Math.Max(MinX, o.MinX), minY = Math.Max(MinY, o.MinY);
        double maxX = Math.Min(MaxX, o.MaxX), maxY = Math.Min(MaxY, o.MaxY);
        // Touching edges give a zero-size rect rather than Null; it is empty, so Intersects
        // reports false.
        if (maxX < minX || maxY < minY) return Null;
        return new CGRect(minX, minY, maxX - minX, maxY - minY);
    }

    public bool Intersects(CGRect o) => !Intersection(o).IsEmpty;
    /// <summary>
    /// Half-open test: points on MaxX or MaxY are outside.
    /// </summary>
    public bool Contains(CGPoint p) => !IsNull && !IsEmpty && p.X >= MinX && p.X < MaxX && p.Y >= MinY && p.Y < MaxY;
    /// <summary>
    /// Uses exact floating-point equality between the union and the standardized rect.
    /// </summary>
    public bool Contains(CGRect o) => !IsNull && !o.IsNull && Union(o) == Standardized;

    /// <summary>
    /// Returns the bounding box of the four mapped corners, so a rotation gives a larger
    /// axis-aligned rect.
    /// </summary>
    public CGRect Applying(CGAffineTransform t)
    {
        if (IsNull) return Null;
        var p = new[]
        {
            new CGPoint(MinX, MinY).Applying(t), new CGPoint(MaxX, MinY).Applying(t),
            new CGPoint(MinX, MaxY).Applying(t), new CGPoint(MaxX, MaxY).Applying(t),
        };
        double minX = p.Min(v => v.X), maxX = p.Max(v => v.X), minY = p.Min(v => v.Y), maxY = p.Max(v => v.Y);
        return new CGRect(minX, minY, maxX - minX, maxY - minY);
    }

    /// <summary>
    /// Distance is clamped to 0..extent so the remainder never goes negative: width 100, distance
    /// 30 from MaxXEdge gives a slice at MaxX-30 of width 30 and a remainder of width 70.
    /// </summary>
    public (CGRect Slice, CGRect Remainder) Divided(double atDistance, CGRectEdge from)
    {
        var r = Standardized;
        double d = Math.Max(0, atDistance);
        switch (from)
        {
            case CGRectEdge.MinXEdge:
                d = Math.Min(d, r.Width);
                return (new CGRect(r.X, r.Y, d, r.Height), new CGRect(r.X + d, r.Y, r.Width - d, r.Height));
            case CGRectEdge.MaxXEdge:
                d = Math.Min(d, r.Width);
                return (new CGRect(r.MaxX - d, r.Y, d, r.Height), new CGRect(r.X, r.Y, r.Width - d, r.Height));
            case CGRectEdge.MinYEdge:
                d = Math.Min(d, r.Height);
                return (new CGRect(r.X, r.Y, r.Width, d), new CGRect(r.X, r.Y + d, r.Width, r.Height - d));
            // Every edge value other than the three above is treated as the max-Y edge.
            default:
                d = Math.Min(d, r.Height);
                return (new CGRect(r.X, r.MaxY - d, r.Width, d), new CGRect(r.X, r.Y, r.Width, r.Height - d));
        }
    }

    public override string ToString() => $"({X.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {Y.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {Width.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {Height.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
}
