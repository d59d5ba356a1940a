namespace Clap.Core;

using System;
using Clap.Core.Imaging;

/// Locates the window content inside the captured frame with a direct scan over grey planes.
/// The scan runs at a quarter scale first and is then refined. Mean absolute difference is
/// tried first. A correlation metric is the fallback when that finds no close match.
public static class SharpCrop
{
    /// <summary>
    /// Fraction of the view used as a page share; not read by the code shown here.
    /// </summary>
    public const double PageShare = 0.5;
    /// <summary>
    /// Mean absolute grey difference per sampled pixel, on a 0–255 scale, below which the first
    /// metric's hit is accepted.
    /// </summary>
    public const double MaxDifference = 24;
    /// <summary>
    /// Upper bound on 1 − NCC for the fallback, so a hit needs a correlation above 0.90.
    /// </summary>
    public const double MaxUncorrelated = 0.10;

    /// <summary>
    /// Lower is better for both metrics. Infinity means no match, and limit lets a metric stop
    /// early once it cannot beat the best so far.
    /// </summary>
    private delegate double Score(Grey window, Grey frame, int x, int y, int step, double limit);

    public readonly record struct Picture(int Width, int Height, byte[] Pixels, int Stride)
    {
        public static Picture Of(BgraImage image) => new(image.Width, image.Height, image.Pixels, image.Stride);
    }

    public readonly record struct Located(CGRect View, double Difference);

    /// The rect of the view inside the window's coordinates, with its score, or null when
    /// neither metric finds a close enough match.
    public static Located? Locate(Picture frame, CGSize view, Picture window, CGSize windowSize)
    {
        // Views under 8 units are too small for the quarter-scale pass to see anything. The window
        // may be up to 2 units smaller than the view to allow for rounding at its edges.
        if (view.Width < 8 || view.Height < 8 || windowSize.Width < view.Width - 2 || windowSize.Height < view.Height - 2)
        {
            return null;
        }

        // Both planes are built once and shared by the two metric passes.
        var winPlane = GreyPlane.Of(window);
        var framePlane = GreyPlane.Of(frame);

        Located? BestHit(Score score)
        {
            if (Search(framePlane, view, winPlane, windowSize, score) is { } hit
               )
            {
                return hit;
            }

            return null;
        }

        // A hit from the first metric is only taken when it is close. Otherwise the correlation
        // pass runs, which tolerates brightness and contrast shifts.
        if (BestHit((a, b, x, y, step, limit) =>
                a.Difference(b, x, y, step, limit)) is { } best
            && best.Difference < MaxDifference)
        {
            return best;
        }

        // The correlation metric ignores limit, so every offset it visits is scored in full.
        if (BestHit((a, b, x, y, step, _) =>
                a.Uncorrelated(b, x, y, step)) is { } primary && primary.Difference < MaxUncorrelated)
        {
            return primary;
        }

        return null;
    }

    /// Shrinks both planes to a quarter and scans every offset for the coarse position. It then
    /// refines around that hit at full view scale and at the window's pixel scale.
    private static Located? Search(
        GreyPlane frame, CGSize view, GreyPlane window, CGSize windowSize, Score score
    )
    {
        // At a quarter scale the full scan costs about 1/16 of the pixels per offset, over about
        // 1/16 of the offsets.
        const double coarse = 0.25;
        var winSmall = window.Resized(windowSize.Width * coarse, windowSize.Height * coarse);
        var frameSmall = frame.Resized(view.Width * coarse, view.Height * coarse);
        var maxX = Math.Max(0, winSmall.Width - frameSmall.Width);
        var maxY = Math.Max(0, winSmall.Height - frameSmall.Height);
        // Every offset in [0, maxX] × [0, maxY] is tried. Near-equal scores go to the offset
        // closest to (0, maxY).
        var prefX = 0;
        var prefY = maxY;
        const double epsilon = 0.0001;

        var candX = 0;
        var candY = 0;
        var candDiff = double.PositiveInfinity;

        for (var y = 0; y <= maxY; y++)
        {
            for (var x = 0; x <= maxX; x++)
            {
                // Passing the best score so far lets Difference drop out of a row loop early. Step
                // 2 samples every other pixel in each direction.
                var diff = score(winSmall, frameSmall, x, y, 2, candDiff);
                // The epsilon keeps float noise from moving the hit between near-identical
                // offsets, such as a repeated pattern. Ties go to the preferred corner.
                if (diff < candDiff - epsilon
                    || Math.Abs(diff - candDiff) <= epsilon
                    && Math.Abs(x - prefX) + Math.Abs(y - prefY) < Math.Abs(candX - prefX) + Math.Abs(candY - prefY)
                   )
                {
                    (candX, candY, candDiff) = (x, y, diff);
                }
            }
        }

        // Infinity here means every offset was rejected, whether out of bounds, flat, or over the
        // limit.
        if (!double.IsFinite(candDiff))
        {
            return null;
        }

        // Dividing by the quarter scale converts back to view units. For example, a coarse offset
        // of 5 becomes 20.
        var best = new CGPoint(candX / coarse, candY / coarse);
        var bestDiff = candDiff;
        var fromScale = coarse;

        // Refine at view scale 1, then at the window's pixel scale. Each pass searches a radius
        // around the previous hit that grows with the step from the previous scale.
        foreach (var scale in new[] { 1d, window.Width / Math.Max(1d, windowSize.Width) })
        {
            // A window width of 0 gives a scale of 0, and that pass is skipped.
            if (scale <= 0)
            {
                continue;
            }

            var winPlane = window.Resized(windowSize.Width * scale, windowSize.Height * scale);
            var framePlane = frame.Resized(view.Width * scale, view.Height * scale);

            var hintX = (int)CGMath.Rounded(best.X * scale);
            var hintY = (int)CGMath.Rounded(best.Y * scale);
            // Going from 0.25 to 1 gives a radius of 5, which covers the ±2 units of uncertainty
            // from the coarse grid and a little more.
            var radius = (int)Math.Ceiling(scale / fromScale) + 1;

            (int X, int Y, double Diff) pass = (hintX, hintY, double.PositiveInfinity);

            // The upper bound is clamped to at least 0, so a frame larger than the window still
            // tries offset 0. The metric then returns infinity for it.
            for (var y = Math.Max(0, hintY - radius); y <= Math.Max(0, Math.Min(winPlane.Height - framePlane.Height, hintY + radius)); y++)
            {
                for (
                    var x = Math.Max(0, hintX - radius);
                    x <= Math.Max(0, Math.Min(winPlane.Width - framePlane.Width, hintX + radius));
                    x++
                )
                {
                    var diff = score(winPlane, framePlane, x, y, 2, pass.Diff);
                    if (diff < pass.Diff)
                    {
                        pass = (x, y, diff);
                    }
                }
            }

            if (!double.IsFinite(pass.Diff))
            {
                return null;
            }

            // Each pass leaves best in view units, so the next pass can rescale it.
            best = new CGPoint(pass.X / scale, pass.Y / scale);
            bestDiff = pass.Diff;
            fromScale = scale;
        }

        return new Located(new CGRect(best, view), bestDiff);
    }


    /// The selection as a buffer crop, clipped to the view and the frame. Returns null when less
    /// than half of the selection is visible or the crop is smaller than one pixel.
    public static CGRect? Pixels(CGRect selection, CGRect view, int frameWidth, int frameHeight)
    {
        var visible = selection.Intersection(view);
        // A selection mostly outside the view gives no crop. The test is area visible ≥ half the
        // selection's area.
        if (visible.IsNull || visible.Width <= 0 || visible.Height <= 0 || visible.Width * visible.Height < 0.5 * selection.Width * selection.Height)
        {
            return null;
        }

        // The names say units per pixel, but the values are pixels per unit. For example, 2000 px
        // over 1000 units gives 2.
        var (unitsPerPixelX, unitsPerPixelY) = (frameWidth / view.Width, frameHeight / view.Height);
        var width = Math.Min(frameWidth, CGMath.Rounded(visible.Width * unitsPerPixelX));
        var height = Math.Min(frameHeight, CGMath.Rounded(visible.Height * unitsPerPixelY));
        // The offset is clamped so that x + width never exceeds the frame, even after rounding.
        var x = Math.Min(frameWidth - width, Math.Max(0, CGMath.Rounded((visible.MinX - view.MinX) * unitsPerPixelX)));
        var y = Math.Min(frameHeight - height, Math.Max(0, CGMath.Rounded((visible.MinY - view.MinY) * unitsPerPixelY)));
        return width >= 1 && height >= 1 ? new CGRect(x, y, width, height) : null;
    }
}
