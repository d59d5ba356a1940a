namespace Clap.Core;

/// <summary>How a recording's picture sits inside its output video.</summary>
public static class RecordingLayout
{
    /// <summary>Where the picture sits in the output: as large as fits inside the padding, centred, on whole pixels.</summary>
    public static CGRect ContentRect(CGSize output, CGSize source, double padding)
    {
        // Keeps the fill finite for an output too small for its padding.
        var availableWidth = System.Math.Max(1, output.Width - 2 * padding);
        // Both sides are held to at least 1 pixel, and the source to at least 1, so the division
        // never gives zero or infinity.
        var availableHeight = System.Math.Max(1, output.Height - 2 * padding);
        var fill = System.Math.Min(
            availableWidth / System.Math.Max(source.Width, 1),
            availableHeight / System.Math.Max(source.Height, 1));
        // Rounding each edge lands the picture on whole pixels; for example a 1000×500 source into
        // 1800×960 fills at 1.8, making 1800×900 at (0, 30).
        var width = CGMath.Rounded(source.Width * fill);
        var height = CGMath.Rounded(source.Height * fill);
        var x = CGMath.Rounded((output.Width - width) / 2);
        var y = CGMath.Rounded((output.Height - height) / 2);
        return new CGRect(x, y, width, height);
    }
}
