namespace Clap.Core;

/// <summary>How far a slow-mo's edge may reach along the source before it meets another slow-mo.</summary>
public static class SlowReach
{
    /// <summary>
    /// The edge held at <paramref name="held"/>, for a slow-mo whose other edge is at
    /// <paramref name="anchor"/>, stopped at the first of <paramref name="others"/> in its way:
    /// later when <paramref name="direction"/> is positive, earlier otherwise. It never passes a
    /// neighbour, and it moves with <paramref name="held"/> up to that neighbour.
    /// </summary>
    public static double Route(double held, IReadOnlyList<SlowMo> others, int direction, double anchor)
    {
        if (direction > 0)
        {
            var wall = others.Where(o => o.Start >= anchor - 1e-9).Select(o => o.Start).DefaultIfEmpty(double.PositiveInfinity).Min();
            return Math.Min(held, wall);
        }
        var floor = others.Where(o => o.End <= anchor + 1e-9).Select(o => o.End).DefaultIfEmpty(double.NegativeInfinity).Max();
        return Math.Max(held, floor);
    }
}
