using System.Buffers;
using System.Collections.Concurrent;

namespace Clap.Media.Ml;

/// <summary>
/// Resizing bitmaps and planes, and the per-pixel statistics that go with them.
/// </summary>
/// <remarks>
/// The filter bank is computed once per size pair and reused; the cache is emptied once it holds more
/// than 64 of them.
/// </remarks>
internal static class MlImage
{
    private static readonly ConcurrentDictionary<(int Src, int Dst), Taps> TapsCache = [];

    /// <summary>The filter bank for scaling <paramref name="src"/> pixels down or up to <paramref name="dst"/>.</summary>
    public static Taps Weights(int src, int dst)
    {
        // Clearing rather than evicting keeps this simple; a rebuild after clearing costs one pass
        // over the destination size.
        if (TapsCache.Count > 64)
            TapsCache.Clear();

        return TapsCache.GetOrAdd((src, dst), static key => Build(key.Src, key.Dst));
    }

    internal static Taps Build(int src, int dst)
    {
        var scale = (double)src / dst;
        // When shrinking, the triangle widens to the scale so every source pixel contributes; when
        // enlarging it stays one pixel wide. For 1000 to 250, scale is 4, support 4 and stride 9.
        var support = Math.Max(scale, 1.0);
        // Stride bounds the taps for one output pixel: the window spans 2 × support, plus one for
        // rounding at each end.
        var stride = (int)Math.Ceiling(support) * 2 + 1;

        var start = new int[dst];
        var count = new int[dst];
        var weights = new float[dst * stride];

        for (var x = 0; x < dst; x++)
        {
            // Pixel centres are mapped, not edges, so the half-pixel offset keeps the image from
            // shifting when resized.
            var center = (x + 0.5) * scale;
            var first = Math.Max(0, (int)Math.Floor(center - support));
            var length = Math.Min(Math.Min(src, (int)Math.Ceiling(center + support)) - first, stride);

            var sum = 0.0;
            for (var i = 0; i < length; i++)
            {
                var w = Math.Max(0.0, 1.0 - Math.Abs((first + i + 0.5 - center) / support));
                weights[x * stride + i] = (float)w;
                sum += w;
            }

            // With every weight zero, the nearest source pixel is taken alone rather than dividing
            // by zero.
            if (sum <= 0)
            {
                first = Math.Clamp((int)center, 0, src - 1);
                length = 1;
                weights[x * stride] = 1;
            }
            else
            {
                // Normalising makes each pixel's weights sum to one, so flat areas keep their
                // value and the clamped edge windows don't darken.
                for (var i = 0; i < length; i++)
                    weights[x * stride + i] = (float)(weights[x * stride + i] / sum);
            }

            start[x] = first;
            count[x] = length;
        }

        return new Taps { Start = start, Count = count, Weights = weights, Stride = stride };
    }

    /// <summary>Scale a frame with a separable triangle filter: rows first into a float buffer, then columns.</summary>
    public static BgraImage Resize(BgraImage src, int width, int height)
    {
        // The same instance is returned, not a copy, so a caller writing to the result also writes
        // to the source.
        if (src.Width == width && src.Height == height)
            return src;

        var tx = Weights(src.Width, width);
        var ty = Weights(src.Height, height);

        // Four channels per pixel, each weighted by the same column tap.
        var tmp = ArrayPool<float>.Shared.Rent(src.Height * width * 4);
        var px = src.Pixels;
        var stride = src.Stride;

        // The horizontal pass runs over every source row, so the vertical pass can read finished
        // rows from any band.
        Bands(src.Height, (y0, y1) =>
        {
            for (var a = y0; a < y1; a++)
            {
                var row = a * stride;
                var line = a * width * 4;
                for (var x = 0; x < width; x++)
                {
                    float b = 0, g = 0, r = 0, al = 0;
                    var j = row + tx.Start[x] * 4;
                    var o = x * tx.Stride;
                    for (var i = 0; i < tx.Count[x]; i++)
                    {
                        var w = tx.Weights[o + i];
                        b += px[j] * w;
                        g += px[j + 1] * w;
                        r += px[j + 2] * w;
                        al += px[j + 3] * w;
                        j += 4;
                    }

                    tmp[line + x * 4] = b;
                    tmp[line + x * 4 + 1] = g;
                    tmp[line + x * 4 + 2] = r;
                    tmp[line + x * 4 + 3] = al;
                }
            }
        });

        var dst = new BgraImage(width, height);
        var dp = dst.Pixels;

        Bands(height, (y0, y1) =>
        {
            for (var a = y0; a < y1; a++)
            {
                var row = a * dst.Stride;
                var o = a * ty.Stride;
                for (var x = 0; x < width * 4; x++)
                {
                    float sum = 0;
                    // The vertical taps step through tmp a whole row at a time, which is width × 4
                    // floats.
                    var j = ty.Start[a] * width * 4 + x;
                    for (var i = 0; i < ty.Count[a]; i++)
                    {
                        sum += tmp[j] * ty.Weights[o + i];
                        j += width * 4;
                    }
                    dp[row + x] = ToByte(sum);
                }
            }
        });

        // Rented buffers can be larger than asked for and hold stale data; every index read here
        // was written above.
        ArrayPool<float>.Shared.Return(tmp, clearArray: false);
        return dst;
    }

    /// <summary>Scale a single-channel plane with the same filter as the frame resize.</summary>
    public static void Resize(float[] src, int sw, int sh, float[] dst, int width, int height)
    {
        if (sw == width && sh == height)
        {
            // Copies only width × height, so dst may be a larger rented buffer.
            Array.Copy(src, dst, width * height);
            return;
        }

        var tx = Weights(sw, width);
        var ty = Weights(sh, height);

        var tmp = ArrayPool<float>.Shared.Rent(sh * width);

        Bands(sh, (y0, y1) =>
        {
            for (var a = y0; a < y1; a++)
            {
                for (var x = 0; x < width; x++)
                {
                    float sum = 0;
                    var j = a * sw + tx.Start[x];
                    var o = x * tx.Stride;
                    for (var i = 0; i < tx.Count[x]; i++)
                        sum += src[j + i] * tx.Weights[o + i];

                    tmp[a * width + x] = sum;
                }
            }
        });

        Bands(height, (y0, y1) =>
        {
            for (var a = y0; a < y1; a++)
            {
                var o = a * ty.Stride;
                for (var x = 0; x < width; x++)
                {
                    float sum = 0;
                    var j = ty.Start[a] * width + x;
                    for (var i = 0; i < ty.Count[a]; i++)
                    {
                        sum += tmp[j] * ty.Weights[o + i];
                        j += width;
                    }
                    dst[a * width + x] = sum;
                }
            }
        });

        ArrayPool<float>.Shared.Return(tmp);
    }

    /// <summary>
    /// BT.601 weights in BGRA byte order, scaled to [0, 1]: pure white gives 1 and pure black gives
    /// 0.
    /// </summary>
    public static float Luma(byte b, byte g, byte r) => (0.114f * b + 0.587f * g + 0.299f * r) * (1 / 255f);

    /// <summary>A frame as one channel per pixel, its luma in [0, 1], scaled to the given size.</summary>
    public static void Luma(BgraImage image, float[] dst, int width, int height)
    {
        var w = image.Width;
        var h = image.Height;

        var luma = ArrayPool<float>.Shared.Rent(w * h);
        var px = image.Pixels;

        Bands(h, (y0, y1) =>
        {
            for (var y = y0; y < y1; y++)
            {
                var row = y * image.Stride;
                for (var x = 0; x < w; x++)
                {
                    luma[y * w + x] = Luma(px[row], px[row + 1], px[row + 2]);
                    row += 4;
                }
            }
        });

        Resize(luma, w, h, dst, width, height);
        ArrayPool<float>.Shared.Return(luma);
    }

    /// <summary>
    /// A mean of the pixels within <paramref name="r"/>. Separable and running-sum, so cost doesn't
    /// depend on the radius.
    /// </summary>
    public static void BoxMean(float[] src, int w, int h, int r, float[] dst)
    {
        // The window is clamped to the image, not extended by replication: near an edge, replication
        // would count the same column several times and pull the estimate its way.
        var tmp = ArrayPool<float>.Shared.Rent(w * h);

        Bands(h, (y0, y1) =>
        {
            for (var y = y0; y < y1; y++)
            {
                var row = y * w;
                float sum = 0;
                // Primes the window with pixels 0 to r, clamped to the row, so the running sum is
                // right for x = 0.
                for (var x = 0; x <= Math.Min(r, w - 1); x++) sum += src[row + x];

                for (var x = 0; x < w; x++)
                {
                    if (x > 0)
                    {
                        if (x + r < w) sum += src[row + x + r];
                        // Each step adds the pixel entering at x + r and drops the one that left
                        // at x − r − 1, but only when it's inside the row.
                        if (x - r - 1 >= 0) sum -= src[row + x - r - 1];
                    }

                    // The divisor is the number of pixels actually in the clamped window. With r =
                    // 2, there are 3 at x = 0 and 5 in the middle.
                    tmp[row + x] = sum / (Math.Min(w - 1, x + r) - Math.Max(0, x - r) + 1);
                }
            }
        });

        // The vertical pass is columns, which a band of rows can't own - but disjoint column ranges can.
        var columns = Math.Clamp(w / 64, 1, Environment.ProcessorCount * 2);
        Parallel.For(0, columns, band =>
        {
            var first = w * band / columns;
            var last = w * (band + 1) / columns;
            // Each band keeps running sums for its own columns only, so bands write to separate
            // parts of dst and never share state.
            var sums = new float[last - first];

            for (var y = 0; y <= Math.Min(r, h - 1); y++)
                for (var x = first; x < last; x++)
                    sums[x - first] += tmp[y * w + x];

            for (var y = 0; y < h; y++)
            {
                if (y > 0)
                {
                    if (y + r < h) for (var x = first; x < last; x++) sums[x - first] += tmp[(y + r) * w + x];
                    if (y - r - 1 >= 0) for (var x = first; x < last; x++) sums[x - first] -= tmp[(y - r - 1) * w + x];
                }

                // The same clamped count as the row pass, taken once per row and applied to all
                // the band's columns.
                var inverse = 1f / (Math.Min(h - 1, y + r) - Math.Max(0, y - r) + 1);
                for (var x = first; x < last; x++) dst[y * w + x] = sums[x - first] * inverse;
            }
        });
        ArrayPool<float>.Shared.Return(tmp);
    }

    /// <summary>
    /// Rounds to nearest and clamps, so filter overshoot outside 0 to 255 doesn't wrap.
    /// </summary>
    public static byte ToByte(float v) => v <= 0 ? (byte)0 : v >= 255 ? (byte)255 : (byte)(v + 0.5f);

    /// <summary>
    /// Rows cost nothing to split - each band owns its own output rows and only reads input - so a pass
    /// that's serial over the frame divides across cores. A frame too small to split runs inline.
    /// </summary>
    public static void Bands(int rows, Action<int, int> body)
    {
        // One band per 16 rows at most, capped at twice the core count. A frame under 32 rows runs
        // on the caller's thread.
        var bands = Math.Clamp(rows / 16, 1, Environment.ProcessorCount * 2);
        if (bands == 1)
        {
            body(0, rows);
            return;
        }

        // Integer bounds cover 0 to rows with no gaps or overlap, even when rows doesn't divide
        // evenly.
        Parallel.For(0, bands, band => body(rows * band / bands, rows * (band + 1) / bands));
    }

    internal sealed class Taps
    {
        public required int[] Start { get; init; }
        public required int[] Count { get; init; }
        public required float[] Weights { get; init; }
        public required int Stride { get; init; }
    }
}
