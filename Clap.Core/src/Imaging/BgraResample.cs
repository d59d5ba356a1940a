using System;
using System.Collections.Generic;

namespace Clap.Core.Imaging;

/// <summary>
/// Resampling that looks at every source pixel.
/// <para>
/// Bilinear sampling of a large reduction reads only a few nearby texels, so most of the source is left
/// out and thin detail dims or disappears. Area averaging gives every source pixel its share.
/// </para>
/// <para>
/// Weights are computed separably (horizontal into a float scratch, then vertical), each output using
/// the exact coverage of its box over the source texels.
/// </para>
/// <para>
/// Averaging is done on the stored channel values as they are.
/// </para>
/// </summary>
public static class BgraResample
{
    /// <summary>Area resample to exactly <paramref name="width"/>x<paramref name="height"/>, never
    /// larger than the source; an equal size just gives a copy.</summary>
    public static BgraImage Area(BgraImage source, int width, int height)
    {
        // Requested sizes are clamped to 1 through the source size, so this only ever shrinks or
        // copies.
        width = Math.Clamp(width, 1, source.Width);
        height = Math.Clamp(height, 1, source.Height);
        if (width == source.Width && height == source.Height)
            return new BgraImage(width, height, (byte[])source.Pixels.Clone());

        // (source index, weight): weights are of the covered width, normalised, so flat colour is exact.
        var horizontal = Weights(source.Width, width);
        var vertical = Weights(source.Height, height);

        // The intermediate keeps full source height at the new width, in floats, so the vertical
        // pass sums unrounded values.
        var mid = new float[source.Height * width * 4];
        for (var y = 0; y < source.Height; y++)
        {
            var row = source.Row(y);
            for (var x = 0; x < width; x++)
            {
                float b = 0f, g = 0f, r = 0f, a = 0f;
                foreach (var (index, weight) in horizontal[x])
                {
                    b += row[index * 4 + 0] * weight;
                    g += row[index * 4 + 1] * weight;
                    r += row[index * 4 + 2] * weight;
                    a += row[index * 4 + 3] * weight;
                }
                var o = (y * width + x) * 4;
                mid[o + 0] = b; mid[o + 1] = g; mid[o + 2] = r; mid[o + 3] = a;
            }
        }

        var dest = new BgraImage(width, height);
        var p = dest.Pixels;
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            float b = 0f, g = 0f, r = 0f, a = 0f;
            foreach (var (index, weight) in vertical[y])
            {
                var o = (index * width + x) * 4;
                b += mid[o + 0] * weight;
                g += mid[o + 1] * weight;
                r += mid[o + 2] * weight;
                a += mid[o + 3] * weight;
            }
            var d = (y * width + x) * 4;
            // Each channel is averaged independently, with no unpremultiply/repremultiply round trip.
            p[d + 0] = (byte)Math.Clamp(MathF.Round(b), 0f, 255f);
            p[d + 1] = (byte)Math.Clamp(MathF.Round(g), 0f, 255f);
            p[d + 2] = (byte)Math.Clamp(MathF.Round(r), 0f, 255f);
            p[d + 3] = (byte)Math.Clamp(MathF.Round(a), 0f, 255f);
        }
        return dest;
    }

    /// <summary>
    /// For each of <paramref name="to"/> outputs, the source texels with their normalised coverage —
    /// the overlap with the box the output covers, divided by the box width so the weights sum to 1 and
    /// a flat colour stays exact.
    /// </summary>
    private static List<(int Index, float Weight)>[] Weights(int from, int to)
    {
        var scale = (double)from / to;
        var weights = new List<(int, float)>[to];
        for (var output = 0; output < to; output++)
        {
            // Output n covers source span [n*scale, (n+1)*scale); for 10 to 4 the scale is 2.5, so
            // output 1 covers 2.5 to 5.0.
            var start = output * scale;
            var end = (output + 1) * scale;
            var list = new List<(int, float)>();
            var first = (int)Math.Floor(start);
            var last = (int)Math.Ceiling(end);
            // The upper bound stops at the last real texel even when rounding pushes end just past
            // the source width.
            for (var index = first; index < Math.Min(from, last); index++)
            {
                // Length of this texel's overlap with [start, end).
                var coverage = Math.Min(end, index + 1.0) - Math.Max(start, (double)index);
                // Weights are coverage over box width, e.g. for span 2.5 to 5.0 texel 2 gets 0.2
                // and texels 3 and 4 get 0.4 each; near-zero slivers from rounding are dropped.
                if (coverage > 1e-9) list.Add((index, (float)(coverage / scale)));
            }
            weights[output] = list;
        }
        return weights;
    }
}
