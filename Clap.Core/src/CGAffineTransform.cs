namespace Clap.Core;

/// <summary>
/// CoreGraphics affine map [a c tx; b d ty]: x' = a·x + c·y + tx, y' = b·x + d·y + ty (see
/// CGPoint.Applying). Like CoreGraphics, t1.Concatenating(t2) applies t1 first, then t2.
/// </summary>
public readonly record struct CGAffineTransform(double A, double B, double C, double D, double Tx, double Ty)
{
    public static readonly CGAffineTransform Identity = new(1, 0, 0, 1, 0, 0);

    public static CGAffineTransform MakeTranslation(double tx, double ty) => new(1, 0, 0, 1, tx, ty);
    public static CGAffineTransform MakeScale(double sx, double sy) => new(sx, 0, 0, sy, 0, 0);
    private static CGAffineTransform MakeRotation(double angle) =>
        new(Math.Cos(angle), Math.Sin(angle), -Math.Sin(angle), Math.Cos(angle), 0, 0);

    /// <summary>
    /// This transform followed by <paramref name="t2"/>.
    /// </summary>
    public CGAffineTransform Concatenating(CGAffineTransform t2) => new(
        A * t2.A + B * t2.C, A * t2.B + B * t2.D,
        C * t2.A + D * t2.C, C * t2.B + D * t2.D,
        Tx * t2.A + Ty * t2.C + t2.Tx, Tx * t2.B + Ty * t2.D + t2.Ty);

    /// <summary>
    /// CGAffineTransformRotate: the rotation is applied before this transform.
    /// </summary>
    public CGAffineTransform RotatedBy(double angle) => MakeRotation(angle).Concatenating(this);

    /// <summary>
    /// CGAffineTransformTranslate: the translation is applied before this transform.
    /// </summary>
    public CGAffineTransform TranslatedBy(double tx, double ty) => MakeTranslation(tx, ty).Concatenating(this);

    /// <summary>
    /// The inverse map. As in CoreGraphics, a singular transform (determinant 0) is returned
    /// unchanged.
    /// </summary>
    public CGAffineTransform Inverted()
    {
        double det = A * D - B * C;
        if (det == 0) return this;
        return new(D / det, -B / det, -C / det, A / det,
            (C * Ty - D * Tx) / det, (B * Tx - A * Ty) / det);
    }
}
