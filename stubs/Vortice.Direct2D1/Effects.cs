// Plain stand-in for the built-in effects of the NuGet package Vortice.Direct2D1 (namespace Vortice.Direct2D1.Effects).
// Only what Clap calls; the effects keep their settings and draw nothing.
using System.Numerics;
using Vortice.Mathematics;

namespace Vortice.Direct2D1.Effects;

public class Shadow : ID2D1Effect
{
    public Shadow(ID2D1DeviceContext context) { }
    public float BlurStandardDeviation { get; set; } = 3;
    public Vector4 Color { get; set; } = new(0, 0, 0, 1);
    public ShadowOptimization Optimization { get; set; } = ShadowOptimization.Balanced;
}
public class GaussianBlur : ID2D1Effect
{
    public GaussianBlur(ID2D1DeviceContext context) { }
    public float StandardDeviation { get; set; } = 3;
    public GaussianBlurOptimization Optimization { get; set; } = GaussianBlurOptimization.Balanced;
    public BorderMode BorderMode { get; set; }
}
public class Border : ID2D1Effect
{
    public Border(ID2D1DeviceContext context) { }
    public BorderEdgeMode EdgeModeX { get; set; }
    public BorderEdgeMode EdgeModeY { get; set; }
}
public class Crop : ID2D1Effect
{
    public Crop(ID2D1DeviceContext context) { }
    /// <summary>
    /// Zero by default here, unlike Direct2D's crop effect, whose rectangle starts unbounded.
    /// </summary>
    public Vector4 Rectangle { get; set; }
}
public class AlphaMask : ID2D1Effect { public AlphaMask(ID2D1DeviceContext context) { } }
public class ColorMatrix : ID2D1Effect
{
    public ColorMatrix(ID2D1DeviceContext context) { }
    public Matrix5x4 Matrix { get; set; }
    public ColorMatrixAlphaMode AlphaMode { get; set; } = ColorMatrixAlphaMode.Premultiplied;
}
public class AffineTransform2D : ID2D1Effect
{
    public AffineTransform2D(ID2D1DeviceContext context) { }
    public Matrix3x2 TransformMatrix { get; set; } = Matrix3x2.Identity;
    public AffineTransform2DInterpolationMode InterPolationMode { get; set; } = AffineTransform2DInterpolationMode.Linear;
}
