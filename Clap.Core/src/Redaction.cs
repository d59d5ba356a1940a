using System.Runtime.InteropServices;

namespace Clap.Core;

/// The snap's window rectangles made literal. A block must be a whole number
/// of hardware pixels or nothing lands on a boundary and a 3-pixel block
/// renders as 3.2; the blur crops the source 3 standard deviations wide and
/// clamps, so a window's own edge blurs toward its clamped neighbours instead
/// of reaching backing that was captured.
public static class Redaction
{
    public const double MinimumBlock = 6;
    public const double MaximumBlock = 24;
    public const double MinimumBlur = 6;
    public const double MaximumBlur = 30;

    /// Bounded redaction cache.
    public const int CacheLimit = 48;

    /// The box widened outward to whole hardware pixels, returned in points.
    public static CGRect PixelAligned(CGRect box, double pixelScale)
    {
        double scale = Math.Max(pixelScale, 0.01);
        // Floor on the low edges and ceiling on the high edges only ever grow the box. At scale 2,
        // 10.3 to 20.2 points becomes pixels 20 to 41, then 10.0 to 20.5 points.
        double left = Math.Floor(box.MinX * scale);
        double bottom = Math.Floor(box.MinY * scale);
        double right = Math.Ceiling(box.MaxX * scale);
        double top = Math.Ceiling(box.MaxY * scale);
        return new CGRect(left / scale, bottom / scale,
            (right - left) / scale, (top - bottom) / scale);
    }

    /// <summary>
    /// A 60×30 point box at scale 2 gives min(60,30)/6 = 5, clamped up to 6, then 12 whole pixels
    /// per block.
    /// </summary>
    public static double BlockSize(CGRect box, double pixelScale)
        => CGMath.Rounded(CGMath.Clamp(
                Math.Min(box.Width, box.Height) / 6, MinimumBlock, MaximumBlock) * pixelScale);

    /// <summary>
    /// Unlike the block size this stays fractional; the Gaussian and box-width maths take any
    /// positive sigma.
    /// </summary>
    public static double BlurRadius(CGRect box, double pixelScale)
        => CGMath.Clamp(
            Math.Min(box.Width, box.Height) / 5, MinimumBlur, MaximumBlur) * pixelScale;

    /// The aligned box in pixel coordinates of a `width`×`height` image.
    public static CGRect? PixelRect(CGRect box, double pixelScale, int width, int height)
    {
        double scale = Math.Max(pixelScale, 0.01);
        // The box is clamped to the image before the emptiness test, so a box wholly off the image
        // gives null rather than a negative size.
        double left = Math.Max(0, Math.Floor(box.MinX * scale));
        double bottom = Math.Max(0, Math.Floor(box.MinY * scale));
        double right = Math.Min(width, Math.Ceiling(box.MaxX * scale));
        double top = Math.Min(height, Math.Ceiling(box.MaxY * scale));
        return right > left && top > bottom
            ? new CGRect(left, bottom, right - left, top - bottom)
            : null;
    }

    /// A pixel rectangle back in the points the overlay draws.
    public static CGRect PointRect(CGRect px, double pixelScale)
        => new(px.MinX / pixelScale, px.MinY / pixelScale,
            px.Width / pixelScale, px.Height / pixelScale);

    /// The source a blur samples: the box grown by the radius on every side
    /// (3 standard deviations), clamped to the image. Everything else in the
    /// image never reaches a pixel you can see.
    public static CGRect BlurSource(CGRect px, double radius, int width, int height)
        => px.InsetBy(-Math.Ceiling(radius * 3), -Math.Ceiling(radius * 3))
            .Intersection(new CGRect(0, 0, width, height));

    /// <summary>
    /// A block is never narrower than 2 pixels, or pixellation would reproduce the pixels
    /// unchanged.
    /// </summary>
    public static double PixellateScale(CGRect box, double pixelScale)
        => Math.Max(2, BlockSize(box, pixelScale));

    /// Block sampling: every block takes the bilinear sample at its centre.
    /// Straight RGBA8 in and out, rows top-down with `stride` bytes apiece;
    /// the result is `px.Width`×`px.Height`.
    public static byte[] Pixellate(
        ReadOnlySpan<byte> src, int width, int height, int stride, CGRect px, double scale)
    {
        int x0 = (int)px.MinX, y0 = (int)px.MinY;
        int w = (int)px.Width, h = (int)px.Height;
        var dst = new byte[w * h * 4];
        // One sample per block instead of per pixel - identical output since
        // only the block coordinates enter the computation.
        var cache = new Dictionary<(long, long), (byte, byte, byte, byte)>();
        for (int j = 0; j < h; j++)
        {
            // The sample row is the centre of the block containing pixel centre j + 0.5, measured
            // from the crop's own origin, so blocks tile from the crop corner and not from the
            // image corner.
            double cy = Math.Floor((y0 + j + 0.5 - y0) / scale);
            double sy = (cy + 0.5) * scale + y0;
            // Output rows are flipped: source row y0 + j lands at row h - 1 - j, so the returned
            // crop reads top-down.
            int row = (h - 1 - j) * w * 4;
            for (int i = 0; i < w; i++)
            {
                double cx = Math.Floor((x0 + i + 0.5 - x0) / scale);
                // Every pixel in a block shares the same (cx, cy) key, so the bilinear sample runs
                // once per block.
                if (!cache.TryGetValue(((long)cx, (long)cy), out var px0))
                {
                    double sx = (cx + 0.5) * scale + x0;
                    // Sampling clamps to the crop itself, so a block at the crop edge never mixes
                    // in pixels from outside the redacted box.
                    px0 = Sample(src, height, stride, sx, sy, x0, y0, x0 + w - 1, y0 + h - 1);
                    cache[((long)cx, (long)cy)] = px0;
                }
                int o = row + i * 4;
                dst[o] = px0.Item1; dst[o + 1] = px0.Item2;
                dst[o + 2] = px0.Item3; dst[o + 3] = px0.Item4;
            }
        }
        return dst;
    }

    /// A bilinear sample of a straight-alpha image: premultiply, weight, and
    /// divide by the accumulated alpha.
    public static (byte, byte, byte, byte) Sample(
        ReadOnlySpan<byte> src, int height, int stride,
        double sx, double sy, int minX, int minY, int maxX, int maxY)
    {
        // Pixel centres sit at half-integers; subtracting 0.5 makes tx and ty the weights between
        // the two nearest centres.
        double fx = sx - 0.5, fy = sy - 0.5;
        int px0 = (int)Math.Floor(fx), py0 = (int)Math.Floor(fy);
        double tx = fx - px0, ty = fy - py0;
        double r = 0, g = 0, b = 0, a = 0;
        for (int t = 0; t < 4; t++)
        {
            int px = px0 + (t & 1), py = py0 + (t >> 1);
            double weight = ((t & 1) == 0 ? 1 - tx : tx) * (t >> 1 == 0 ? 1 - ty : ty);
            // A zero weight is skipped so a sample exactly on a pixel centre never reads a clamped
            // neighbour it would not use.
            if (weight == 0) continue;
            int o = (height - 1 - Math.Clamp(py, minY, maxY)) * stride
                + Math.Clamp(px, minX, maxX) * 4;
            double alpha = src[o + 3] / 255.0;
            r += src[o] / 255.0 * alpha * weight;
            g += src[o + 1] / 255.0 * alpha * weight;
            b += src[o + 2] / 255.0 * alpha * weight;
            a += alpha * weight;
        }
        // A fully transparent neighbourhood has no colour to divide out; the negated test also
        // catches NaN.
        if (!(a > 0)) return (0, 0, 0, 0);
        return (ToByte(r / a), ToByte(g / a), ToByte(b / a), ToByte(a));
    }

    private static byte ToByte(double v) =>
        (byte)CGMath.Rounded(CGMath.Clamp(v, 0.0, 1.0) * 255);

    /// The exact Gaussian reference: an explicit separable convolution of the
    /// clamped source with the enforced radius, channel by channel.
    public static byte[] GaussianReference(
        ReadOnlySpan<byte> src, int width, int height, int stride, CGRect px, double radius)
    {
        var source = BlurSource(px, radius, width, height);
        int sx = (int)source.MinX, sy = (int)source.MinY;
        int sw = (int)source.Width, sh = (int)source.Height;
        // The kernel spans 3 sigma on each side, matching the margin BlurSource adds, so interior
        // taps need no clamping beyond the source.
        int reach = (int)Math.Ceiling(radius * 3);
        var kernel = new double[2 * reach + 1];
        double total = 0;
        for (int o = -reach; o <= reach; o++)
            total += kernel[o + reach] = Math.Exp(-(o * o) / (2 * radius * radius));
        // Normalising to a sum of 1 keeps a flat region at its value after truncation at 3 sigma.
        for (int i = 0; i < kernel.Length; i++) kernel[i] /= total;

        // The source copied into a source-sized grid.
        var horizontal = new double[sw * sh * 4];
        for (int j = 0; j < sh; j++)
        {
            int row = height - 1 - (sy + j);
            for (int i = 0; i < sw; i++)
            {
                int o = row * stride + (sx + i) * 4;
                for (int c = 0; c < 4; c++)
                    horizontal[(j * sw + i) * 4 + c] = src[o + c];
            }
        }
        var blurred = new double[sw * sh * 4];
        for (int j = 0; j < sh; j++)
            for (int i = 0; i < sw; i++)
                for (int c = 0; c < 4; c++)
                {
                    double sum = 0;
                    for (int k = -reach; k <= reach; k++)
                        sum += kernel[k + reach]
                            * horizontal[(j * sw + Math.Clamp(i + k, 0, sw - 1)) * 4 + c];
                    blurred[(j * sw + i) * 4 + c] = sum;
                }
        // This reference blurs straight channels without premultiplying, so it differs from
        // Blurred wherever alpha varies.
        var result = new byte[(int)px.Width * (int)px.Height * 4];
        int ox = (int)px.MinX - sx, oy = (int)px.MinY - sy;
        for (int j = 0; j < (int)px.Height; j++)
        {
            int sj = oy + j;
            int row = ((int)px.Height - 1 - j) * (int)px.Width * 4;
            for (int i = 0; i < (int)px.Width; i++)
            {
                int si = ox + i;
                for (int c = 0; c < 4; c++)
                {
                    double sum = 0;
                    for (int k = -reach; k <= reach; k++)
                        sum += kernel[k + reach]
                            * blurred[(Math.Clamp(sj + k, 0, sh - 1) * sw + si) * 4 + c];
                    result[row + i * 4 + c] = (byte)CGMath.Rounded(CGMath.Clamp(sum, 0, 255));
                }
            }
        }
        return result;
    }

    /// Three separable box passes approximating a Gaussian. Computed in
    /// premultiplied space over the source and unpremultiplied on the way
    /// out. The returned crop is straight-alpha, `px.Width`×`px.Height`,
    /// rows top-down.
    public static byte[] Blurred(
        ReadOnlySpan<byte> src, int width, int height, int stride, CGRect px, double radius)
    {
        var source = BlurSource(px, radius, width, height);
        int sx = (int)source.MinX, sy = (int)source.MinY;
        int sw = (int)source.Width, sh = (int)source.Height;
        // The source is stored bottom-up; a source whose bottom row is sy with height sh starts at
        // stored row height - (sy + sh).
        int top = height - (sy + sh); // top edge row in the bottom-up image

        var work = new float[sw * sh * 4];
        for (int j = 0; j < sh; j++)
        {
            int row = (top + j) * stride + sx * 4;
            for (int i = 0; i < sw; i++)
            {
                int o = row + i * 4;
                float a = src[o + 3] / 255f;
                int w = (j * sw + i) * 4;
                // Colour is premultiplied before blurring so transparent pixels do not bleed their
                // colour into opaque ones.
                work[w]     = src[o] * a;
                work[w + 1] = src[o + 1] * a;
                work[w + 2] = src[o + 2] * a;
                // Alpha is kept on the 0-255 scale while the colours carry a 0-255 colour times a
                // 0-1 alpha, so dividing by alpha later needs the factor 255.
                work[w + 3] = src[o + 3];
            }
        }
        var scratch = new float[work.Length];
        foreach (int boxWidth in GaussBoxes(radius))
        {
            // Horizontal writes to scratch and vertical writes back, so after each pair the result
            // is in work again.
            BoxPass(work, scratch, sw, sh, (boxWidth - 1) / 2, horizontal: true);
            BoxPass(scratch, work, sw, sh, (boxWidth - 1) / 2, horizontal: false);
        }

        int pw = (int)px.Width, ph = (int)px.Height;
        int ox = (int)px.MinX - sx;
        // The crop's top edge MinY + Height, converted to a row index counted down from the source
        // top.
        int oy = sy + sh - (int)(px.MinY + px.Height);
        var dst = new byte[pw * ph * 4];
        for (int j = 0; j < ph; j++)
        {
            for (int i = 0; i < pw; i++)
            {
                int w = ((oy + j) * sw + ox + i) * 4;
                int o = (j * pw + i) * 4;
                float alpha = work[w + 3];
                // Below half a level the byte would round to zero alpha, and dividing by it would
                // blow the colour up.
                if (alpha <= 0.5f) continue; // transparent stays transparent
                float inv = 255f / alpha;
                dst[o]     = (byte)Math.Clamp(work[w] * inv + 0.5f, 0, 255);
                dst[o + 1] = (byte)Math.Clamp(work[w + 1] * inv + 0.5f, 0, 255);
                dst[o + 2] = (byte)Math.Clamp(work[w + 2] * inv + 0.5f, 0, 255);
                dst[o + 3] = (byte)Math.Clamp(alpha + 0.5f, 0, 255);
            }
        }
        return dst;
    }

    /// Box widths for three passes approximating Gaussian `sigma`.
    public static int[] GaussBoxes(double sigma)
    {
        // Three passes of width w have variance 3(w² - 1)/12; solving for sigma gives this ideal
        // width.
        double ideal = Math.Sqrt(12 * sigma * sigma / 3 + 1);
        int wl = (int)Math.Floor(ideal);
        // Box widths must be odd so the box centres on the pixel.
        if (wl % 2 == 0) wl--;
        wl = Math.Max(wl, 1);
        int wu = wl + 2;
        // m passes use the narrower width wl and the rest wl + 2, splitting them so the total
        // variance matches sigma². For sigma 6, wl = 11 and m = 2, giving 11, 11, 13.
        int m = (int)Math.Round(
            (12 * sigma * sigma - 3 * wl * wl - 12 * wl - 9.0) / (-4 * wl - 4));
        return [.. Enumerable.Range(0, 3).Select(i => i < m ? wl : wu)];
    }

    /// One separable box pass over a premultiplied float RGBA grid. Edge
    /// pixels clamp (extend), consistently everywhere.
    private static void BoxPass(float[] from, float[] to, int w, int h, int r, bool horizontal)
    {
        // A zero radius is the identity, but the result must still reach the target buffer.
        if (r <= 0)
        {
            Array.Copy(from, to, from.Length);
            return;
        }
        int lines = horizontal ? h : w;
        int length = horizontal ? w : h;
        int step = horizontal ? 4 : w * 4;
        float scale = 1f / (2 * r + 1);
        // Each line reads only from and writes only its own slice of to, so the lines run in
        // parallel without locks.
        Parallel.For(0, lines, line =>
        {
            int start = horizontal ? line * w * 4 : line * 4;
            float At(int i, int c) => from[start + Math.Clamp(i, 0, length - 1) * step + c];
            for (int c = 0; c < 4; c++)
            {
                float acc = 0;
                for (int i = -r; i <= r; i++) acc += At(i, c);
                for (int i = 0; i < length; i++)
                {
                    to[start + i * step + c] = acc * scale;
                    // Sliding window: add the pixel entering on the right and drop the one leaving
                    // on the left, with indices clamped so edge pixels repeat.
                    acc += At(i + r + 1, c) - At(i - r, c);
                }
            }
        });
    }
}

public static class ScrollTargetProblemExtensions
{
    /// The tooltip's words.
    public static string Message(this ScrollTargetProblem p) => p switch
    {
        ScrollTargetProblem.NoScrollArea => "Nothing to scroll here",
        ScrollTargetProblem.CantScroll => "Clap can’t scroll this app’s content",
        _ => "Clap doesn’t scroll its own windows",
    };
}
