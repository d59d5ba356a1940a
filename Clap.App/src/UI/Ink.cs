using Clap.Core;
using Microsoft.Graphics.Canvas.Geometry;
using Windows.UI;

namespace Clap.App.Editor;

/// <summary>
/// Core's colours as the drawing sessions' and brushes' own, and the stroke ends the marks are
/// drawn with.
/// </summary>
public static class Ink
{
    /// <summary>A colour at its own alpha times <paramref name="alpha"/>; channels clamp to 0–255.</summary>
    public static Color C(SrgbColor c, double alpha = 1)
    {
        var (r, g, b, a) = (c with { A = c.A * alpha }).Bytes;
        return Color.FromArgb(a, r, g, b);
    }

    /// <summary>A grey of the given whiteness, 0 black to 1 white.</summary>
    public static Color Gray(double white, double alpha = 1) => C(SrgbColor.Gray(white, alpha));

    /// <summary>Round caps and joins: lines, arrow shafts and pen strokes.</summary>
    public static CanvasStrokeStyle Round { get; } = new()
    {
        StartCap = CanvasCapStyle.Round,
        EndCap = CanvasCapStyle.Round,
        DashCap = CanvasCapStyle.Round,
        LineJoin = CanvasLineJoin.Round,
    };

    /// <summary>Round joins on a closed shape: an arrow's head.</summary>
    public static CanvasStrokeStyle RoundJoin { get; } = new() { LineJoin = CanvasLineJoin.Round };
}
