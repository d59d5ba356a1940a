/*
 * Converts between timeline seconds and horizontal points for a view of a given width, zoom and
 * scroll offset, with an inset margin on both sides.
 */
namespace Clap.Core;

public record struct TimelineScale
{
    public TimelineScale(double duration, double width, double zoom = 1)
    {
        Duration = duration;
        Width = width;
        Zoom = zoom;
    }

    public double Duration { get; set; }
    public double Width { get; set; }
    public double Inset { get; set; } = 14;
    public double Zoom { get; set; } = 1;
    public double Offset { get; set; }

    public readonly double Usable => Math.Max(1, Width - 2 * Inset);
    /// <summary>
    /// Usable is floored at 1 and Duration at 0.001, so this never divides by zero.
    /// </summary>
    public readonly double PointsPerSecond => Usable * Zoom / Math.Max(Duration, 0.001);
    public readonly double ContentWidth => Usable * Zoom;
    public const double MaxZoom = 80;

    public readonly double X(double t) => Inset + t * PointsPerSecond - Offset;
    public readonly double Time(double x) => (x - Inset + Offset) / PointsPerSecond;
    public readonly double ClampedTime(double x) => Math.Min(Math.Max(Time(x), 0), Duration);

    public void ZoomTo(double z, double x)
    {
        var t = Time(x);
        Zoom = Math.Min(Math.Max(z, 1), MaxZoom);
        // Recomputes Offset so that the time under x stays under x after zooming.
        Offset = t * PointsPerSecond - (x - Inset);
        Clamp();
    }

    public void Scroll(double dx)
    {
        Offset += dx;
        Clamp();
    }

    public void Reveal(double t)
    {
        var x = X(t);
        if (x < Inset) Offset -= Inset - x;
        else if (x > Width - Inset) Offset += x - (Width - Inset);
        Clamp();
    }

    /// <summary>
    /// Offset runs from 0 up to the amount the content overflows the usable width, so at zoom 1 it
    /// is always 0.
    /// </summary>
    public void Clamp() => Offset = Math.Min(Math.Max(Offset, 0), Math.Max(0, ContentWidth - Usable));

    public readonly double TickInterval(double minimum = 64)
    {
        // Picks the first interval whose ticks are at least minimum points apart; e.g. 400 usable
        // points over 100 seconds gives 4 points per second, which selects 30.
        foreach (var candidate in new[] { 0.1, 0.25, 0.5, 1.0, 2, 5, 10, 15, 30, 60, 120, 300, 600, 900, 1800, 3600 })
            if (candidate * PointsPerSecond >= minimum) return candidate;
        return 7200;
    }
}
