/*
 * Builds a full-size greyscale plane from a BGRA picture and resamples it into Grey rasters of
 * requested sizes. Of converts each pixel once. Resized then averages by area, first along rows
 * into a float buffer of Height by w, then down columns into bytes, using weight tables from
 * Weights. Every Resized call allocates a new pixel array, so the plane itself is never changed.
 */
namespace Clap.Core;

using System;
using System.Collections.Generic;

internal sealed class GreyPlane
{
    private readonly byte[] _px;

    public int Width { get; }
    public int Height { get; }

    private GreyPlane(int width, int height, byte[] px)
    {
        Width = width;
        Height = height;
        _px = px;
    }

    /// Luma of each BGRA pixel, composited over white by its alpha and rounded. The plane is at
    /// least 1x1, and any area without pixels stays white.
    public static GreyPlane Of(SharpCrop.Picture p)
    {
        // A picture of zero width or height still yields a 1x1 white plane, so resampling always
        // has a source pixel.
        var width = Math.Max(1, p.Width);
        var height = Math.Max(1, p.Height);
        var px = new byte[width * height];
        Array.Fill(px, (byte)255);
        for (var y = 0; y < p.Height; y++)
        {
            var row = y * p.Stride;
            for (var x = 0; x < p.Width; x++)
            {
                // Each pixel is four bytes in B, G, R, A order. Stride may exceed Width * 4, so
                // rows advance by Stride.
                var i = row + x * 4;
                var (b, g, r, a) = (p.Pixels[i], p.Pixels[i + 1], p.Pixels[i + 2], p.Pixels[i + 3]);
                // Fixed-point luma whose weights sum to 256, with +128 for rounding. White (255,
                // 255, 255) gives (256*255+128)>>8 = 255.
                var lum = (77 * r + 150 * g + 29 * b + 128) >> 8;
                // Blends over white by alpha: a = 0 gives 255 and a = 255 keeps lum. For lum 0 at
                // a = 128, the result is (255*127 + 127) / 255 = 127.
                px[y * width + x] = (byte)((lum * a + 255 * (255 - a) + 127) / 255);
            }
        }

        return new GreyPlane(width, height, px);
    }

    /// Area-averaged resample, done horizontally and then vertically.
    public Grey Resized(double width, double height)
    {
        // Fractional sizes are rounded, with a floor of 1 pixel.
        var w = Math.Max(1, (int)CGMath.Rounded(width));
        var h = Math.Max(1, (int)CGMath.Rounded(height));
        if (w == Width && h == Height)
        {
            // At the same size a copy is returned, so the Grey never shares this plane's buffer.
            return new Grey(w, h, (byte[])_px.Clone());
        }

        var xW = Weights(Width, w);
        var yW = Weights(Height, h);
        // The intermediate keeps the source height and the target width as floats, so rows are not
        // rounded before the vertical pass.
        var rows = new float[Height * w];
        for (var y = 0; y < Height; y++)
        {
            var row = y * Width;
            var outRow = y * w;
            for (var x = 0; x < w; x++)
            {
                var sum = 0f;
                foreach (var (loc, part) in xW[x])
                {
                    sum += _px[row + loc] * part;
                }

                rows[outRow + x] = sum;
            }
        }

        var px = new byte[w * h];
        for (var y = 0; y < h; y++)
        {
            var outRow = y * w;
            for (var x = 0; x < w; x++)
            {
                var sum = 0f;
                foreach (var (loc, part) in yW[y])
                {
                    sum += rows[loc * w + x] * part;
                }

                // Adding 0.5 and truncating rounds to nearest, and the clamp catches float drift
                // past 255.
                px[outRow + x] = (byte)Math.Clamp((int)(sum + 0.5f), 0, 255);
            }
        }

        return new Grey(w, h, px);
    }

    /// <summary>
    /// For each target index, lists the source indices with the fraction of that target cell each
    /// covers. With source 5 and target 2 the ratio is 2.5, so target 0 spans [0, 2.5) and takes
    /// pixels 0 and 1 at 0.4 each and pixel 2 at 0.2.
    /// </summary>
    private static (int Location, float Part)[][] Weights(int source, int target)
    {
        var ratio = (double)source / target;
        var spans = new (int Location, float Part)[target][];
        for (var o = 0; o < target; o++)
        {
            var low = o * ratio;
            // Clamped to source so float error in (o + 1) * ratio cannot reach past the last
            // pixel.
            var high = Math.Min(source, (o + 1) * ratio);
            var hits = new List<(int Location, float Part)>();
            for (var i = (int)Math.Floor(low); i < source && i < high; i++)
            {
                var overlap = Math.Min(high, i + 1) - Math.Max(low, i);
                if (overlap > 0)
                {
                    hits.Add((i, (float)(overlap / (high - low))));
                }
            }

            // If no overlap was found, one source pixel gets full weight, so no target cell is
            // left without input.
            if (hits.Count == 0)
            {
                hits.Add((Math.Min(source - 1, (int)low), 1));
            }

            spans[o] = [.. hits];
        }

        return spans;
    }
}
