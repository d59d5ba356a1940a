/*
 * Holds a row-major greyscale raster and scores how well a smaller raster t matches it at a given
 * offset, using one of two metrics. Both metrics share the same bounds check. Both sample t on a
 * grid of every step pixels in x and y, walking a row index through each buffer side by side.
 * Difference gives the mean absolute difference and can stop early against a limit, while
 * Uncorrelated gives one minus the normalised cross-correlation.
 */
namespace Clap.Core;

using System;

internal sealed class Grey
{
    /// <summary>
    /// Row-major bytes, one per pixel, indexed as y * Width + x. The constructor keeps the array as
    /// given, so its length must be at least Width * Height.
    /// </summary>
    private readonly byte[] _px;

    public Grey(int width, int height, byte[] px)
    {
        Width = width;
        Height = height;
        _px = px;
    }

    public int Width { get; }
    public int Height { get; }

    /// 1 − NCC of the patch at (x, y) against t, sampled every step pixels. Returns infinity
    /// when either patch is flat. It also returns infinity when the covariance over t's
    /// variance lies outside (0.2, 1.5).
    public double Uncorrelated(Grey t, int x, int y, int step)
    {
        // A placement that would run past any edge scores infinity, so a caller scanning offsets
        // skips it instead of reading past a row.
        if (x < 0 || y < 0 || x + t.Width > Width || y + t.Height > Height)
        {
            return double.PositiveInfinity;
        }

        var n = 0d;
        var my = 0d;
        var mt = 0d;
        var vy = 0d;
        var vt = 0d;
        var cross = 0d;
        var pxY = _px;
        var pxT = t._px;
        // Sums, sums of squares and the cross product are gathered in one pass. An 8x6 t at step 2
        // samples a 4x3 grid, so n = 12.
        for (var ty = 0; ty < t.Height; ty += step)
        {
            var rowY = (y + ty) * Width + x;
            var rowT = ty * t.Width;
            for (var x0 = 0; x0 < t.Width; x0 += step)
            {
                var sy = pxY[rowY];
                var st = pxT[rowT];
                my += sy;
                mt += st;
                vy += sy * sy;
                vt += st * st;
                cross += sy * st;
                n++;
                rowY += step;
                rowT += step;
            }
        }

        var mean = my / n;
        // Variance is computed as E[s²] − mean² from the single-pass sums.
        var variance = vy / n - mean * mean;
        var meanT = mt / n;
        var varianceT = vt / n - meanT * meanT;
        // A variance of 4 or less, a standard deviation of at most 2 grey levels, counts as a flat
        // patch.
        if (variance <= 4 || varianceT <= 4)
        {
            return double.PositiveInfinity;
        }

        var covariance = cross / n - mean * meanT;
        // covariance / varianceT is the least-squares slope of this patch's values against t's. A
        // slope of 2.0, as when contrast doubles, falls outside the range and rejects the match
        // even if correlation is high.
        if (covariance / varianceT is not (> 0.2 and < 1.5))
        {
            return double.PositiveInfinity;
        }

        // Perfect correlation scores 0, and a correlation of 0.9 scores 0.1.
        return 1 - covariance / Math.Sqrt(variance * varianceT);
    }

    public double Difference(Grey t, int x, int y, int step, double limit)
    {
        if (x < 0 || y < 0 || x + t.Width > Width || y + t.Height > Height)
        {
            return double.PositiveInfinity;
        }

        // The sample count per axis is ceil(size / step). For a 9x5 t at step 2 that gives 5 * 3 =
        // 15.
        var n = (long)((t.Height + step - 1) / step) * ((t.Width + step - 1) / step);
        // Turns the mean limit into a bound on the sum: limit 24 with n 15 gives 360 + 1 = 361. An
        // infinite limit disables the early exit.
        var cutoff = double.IsFinite(limit) ? (long)(limit * n) + 1 : long.MaxValue;
        var sum = 0L;
        var pxY = _px;
        var pxT = t._px;
        for (var ty = 0; ty < t.Height; ty += step)
        {
            var rowY = (y + ty) * Width + x;
            var rowT = ty * t.Width;
            for (var x0 = 0; x0 < t.Width; x0 += step)
            {
                var d = pxY[rowY] - pxT[rowT];
                sum += d < 0 ? -d : d;
                rowY += step;
                rowT += step;
            }

            // Checked once per sampled row rather than per pixel. Any placement whose running sum
            // passes the cutoff scores infinity.
            if (sum > cutoff)
            {
                return double.PositiveInfinity;
            }
        }

        return (double)sum / n;
    }
}
