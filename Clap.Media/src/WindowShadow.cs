using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Clap.Core;

namespace Clap.Media;

/// <summary>
/// One drop-shadow layer: opacity, blur, offset and spread, in points.
/// </summary>
public readonly record struct ShadowLayer(double Opacity, double Blur, double OffsetX, double OffsetY, double Spread);

/// <summary>
/// Models a window's drop shadow from its rounded shape, so a capture's shadow can be measured and corrected.
/// </summary>
public static class WindowShadow
{
    /// <summary>
    /// Each list is combined by Render as independent layers, blurred and offset in points and
    /// multiplied by the capture scale.
    /// </summary>
    public static readonly IReadOnlyList<ShadowLayer> Inactive =
        [new(0.147, 19.53, 0, 36.13, -1.65), new(0.092, 5.71, 0, 2.05, 3.16)];
    public static readonly IReadOnlyList<ShadowLayer> Active =
        [new(0.22, 20.31, 0, 36.67, -2.66), new(0.107, 10.27, 0, 2.57, 8.9)];

    /// <summary>Isotropic blur sigma spreads a shadow over 3 sigma, so the captured shadow's reach.</summary>
    public const double Reach = 3;

    /// <summary>
    /// Per-edge shadow reach in captured pixels (left, top, right, bottom): the widest layer's blur and
    /// spread in each direction.
    /// </summary>
    public static (int Left, int Top, int Right, int Bottom) Margins(IReadOnlyList<ShadowLayer> layers, double scale)
    {
        double l = 0, t = 0, r = 0, b = 0;
        foreach (var s in layers)
        {
            // Spread grows the shape on all sides, and three blur sigmas cover nearly all of the
            // falloff. For example Active's first layer at scale 1 reaches 3 * 20.31 - 2.66 =
            // 58.27.
            double reach = (Reach * s.Blur + s.Spread) * scale;
            l = Math.Max(l, reach - s.OffsetX * scale);
            r = Math.Max(r, reach + s.OffsetX * scale);
            // A downward offset shrinks the top margin and grows the bottom one; a negative result
            // stays at 0 because of the Max.
            t = Math.Max(t, reach - s.OffsetY * scale);
            b = Math.Max(b, reach + s.OffsetY * scale);
        }
        // Rounding up keeps partial pixels of shadow inside the margin.
        return ((int)Math.Ceiling(l), (int)Math.Ceiling(t), (int)Math.Ceiling(r), (int)Math.Ceiling(b));
    }

    /// <summary>
    /// A width x height single-channel map of the layers' combined shadow coverage, each layer blurred
    /// from the window's rounded shape.
    /// </summary>
    public static float[] Render(int width, int height, CGRect window, double radius,
        IReadOnlyList<ShadowLayer> layers, double scale)
    {
        var holes = new float[width * height];
        Array.Fill(holes, 1f);                                       // 1 = nothing covered yet
        foreach (var layer in layers)
        {
            // Layer values are in points; the window rectangle is already in pixels.
            double blur = layer.Blur * scale;
            double spread = layer.Spread * scale;
            var shape = new CGRect(window.X + layer.OffsetX * scale - spread,
                window.Y + layer.OffsetY * scale - spread,
                window.Width + 2 * spread, window.Height + 2 * spread);
            // The corner radius grows with the spread so the enlarged outline stays concentric
            // with the window, and is floored at 0 for negative spread.
            float[] cover = BlurredShape(width, height, shape, Math.Max(0, radius + spread), blur);
            float opacity = (float)layer.Opacity;
            // Layers combine like stacked translucent sheets: the uncovered fraction multiplies.
            // Two layers at 0.5 coverage each leave 0.25 uncovered, so 0.75 covered, never more
            // than 1.
            for (int i = 0; i < holes.Length; i++) holes[i] *= 1 - opacity * cover[i];
        }
        for (int i = 0; i < holes.Length; i++) holes[i] = 1 - holes[i];   // combined coverage
        return holes;
    }

    /// <summary>
    /// The rounded shape's coverage on a coarse, supersampled grid, blurred there with the grid's own
    /// quantization variance taken out, then bilinearly upsampled to full size.
    /// </summary>
    static float[] BlurredShape(int width, int height, CGRect shape, double radius, double sigma)
    {
        // Wider blurs tolerate a coarser grid; for sigma 20 each cell is 5 pixels, so the grid is
        // 25 times smaller. Sigma under 8 keeps one cell per pixel.
        int cell = Math.Max(1, (int)Math.Floor(sigma / 4));      // coarse resolution, a cell per 4 of sigma
        // Rounds up plus one extra row and column, so the bilinear step always has a right and
        // bottom neighbour.
        int lw = (width + cell - 1) / cell + 1, lh = (height + cell - 1) / cell + 1;
        var coarse = new float[lw * lh];
        // At most 4x4 samples per cell bound the cost of the supersampling.
        int sub = Math.Min(cell, 4);                                     // samples per coarse cell, per axis
        Parallel.For(0, lh, j =>
        {
            for (int i = 0; i < lw; i++)
            {
                double s = 0;
                for (int v = 0; v < sub; v++)
                    for (int u = 0; u < sub; u++)
                        s += Coverage(i * cell + (u + 0.5) * cell / sub, j * cell + (v + 0.5) * cell / sub, shape, radius);
                coarse[j * lw + i] = (float)(s / (sub * sub));
            }
        });

        // A box of width cell already adds variance cell²/12. Only the rest is blurred, in cell
        // units: sigma 20 with cell 5 gives sqrt(400 - 25/12) / 5 ≈ 3.99.
        var residual = Math.Sqrt(Math.Max(0, sigma * sigma - cell * cell / 12.0)) / cell;
        float[] blurred = Gaussian(coarse, lw, lh, residual);
        var result = new float[width * height];
        Parallel.For(0, height, y =>
        {
            // Pixel centres are mapped onto coarse cell centres, hence the +0.5 and -0.5.
            double cy = (y + 0.5) / cell - 0.5;
            int j = Math.Clamp((int)Math.Floor(cy), 0, lh - 1), j1 = Math.Min(j + 1, lh - 1);
            float ty = (float)Math.Clamp(cy - j, 0, 1);
            for (int x = 0; x < width; x++)
            {
                double cx = (x + 0.5) / cell - 0.5;
                int i = Math.Clamp((int)Math.Floor(cx), 0, lw - 1), i1 = Math.Min(i + 1, lw - 1);
                float tx = (float)Math.Clamp(cx - i, 0, 1);
                float top = blurred[j * lw + i] * (1 - tx) + blurred[j * lw + i1] * tx;
                float bot = blurred[j1 * lw + i] * (1 - tx) + blurred[j1 * lw + i1] * tx;
                result[y * width + x] = top * (1 - ty) + bot * ty;
            }
        });
        return result;
    }

    /// <summary>
    /// Rounded-rectangle coverage at a point from its signed distance: 1 inside, 0 outside, 0.5 on the
    /// edge, ramping over one pixel.
    /// </summary>
    public static double Coverage(double x, double y, CGRect r, double radius)
    {
        // The radius is capped at half the shorter side, so a very small shape becomes a capsule
        // or circle rather than a broken outline.
        double rad = Math.Max(0, Math.Min(radius, Math.Min(r.Width, r.Height) / 2));
        double dx = Math.Abs(x - r.MidX) - (r.Width / 2 - rad);
        double dy = Math.Abs(y - r.MidY) - (r.Height / 2 - rad);
        // This is the standard signed distance to a rounded box: positive outside, negative
        // inside.
        double d = Math.Sqrt(Math.Max(dx, 0) * Math.Max(dx, 0) + Math.Max(dy, 0) * Math.Max(dy, 0))
            + Math.Min(Math.Max(dx, dy), 0) - rad;
        // The half-pixel offset puts coverage 0.5 exactly on the edge.
        return CGMath.Clamp(0.5 - d, 0, 1);
    }

    /// <summary>Separable Gaussian blur; samples past the edges count as zero.</summary>
    static float[] Gaussian(float[] src, int w, int h, double sigma)
    {
        // Blurs this small would change nothing, so the input array itself is returned rather than
        // a copy.
        if (sigma < 0.01) return src;
        // Three sigmas plus one tap; normalising the weights afterwards makes the kernel sum to 1.
        int radius = (int)Math.Ceiling(3 * sigma) + 1;
        var kernel = new float[radius * 2 + 1];
        double sum = 0;
        for (int i = -radius; i <= radius; i++)
            sum += kernel[i + radius] = (float)Math.Exp(-i * i / (2 * sigma * sigma));
        for (int i = 0; i < kernel.Length; i++) kernel[i] = (float)(kernel[i] / sum);

        var tmp = new float[w * h];
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                float s = 0;
                for (int k = -radius; k <= radius; k++)
                {
                    int xx = x + k;
                    // The unsigned cast folds the xx < 0 and xx >= w checks into one comparison.
                    // Skipping taps past the edge loses their weight, which darkens the borders.
                    if ((uint)xx < (uint)w) s += src[y * w + xx] * kernel[k + radius];
                }
                tmp[y * w + x] = s;
            }
        });
        // The horizontal pass writes into tmp and the vertical pass reads from it, so the two
        // passes cannot share one buffer.
        var dst = new float[w * h];
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                float s = 0;
                for (int k = -radius; k <= radius; k++)
                {
                    int yy = y + k;
                    if ((uint)yy < (uint)h) s += tmp[yy * w + x] * kernel[k + radius];
                }
                dst[y * w + x] = s;
            }
        });
        return dst;
    }
}
