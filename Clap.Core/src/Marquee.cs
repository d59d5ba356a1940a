namespace Clap.Core;

/// <summary>
/// An in-progress drag that selects the items whose rects it touches.
/// </summary>
public record struct Marquee(CGPoint Start, CGPoint End)
{
    /// <summary>
    /// A fresh drag starts as a zero-size rect at the press point.
    /// </summary>
    public Marquee(CGPoint at) : this(at, at) { }

    /// <summary>
    /// Min and Abs normalise the rect so dragging up or left still gives positive width and height.
    /// </summary>
    public readonly CGRect Rect => new(
        Math.Min(Start.X, End.X), Math.Min(Start.Y, End.Y),
        Math.Abs(End.X - Start.X), Math.Abs(End.Y - Start.Y));

    /// <summary>
    /// A moved distance rather than a bounding-box edge: a marquee doesn't start
    /// mattering until the pointer's actually moved.
    /// </summary>
    public const double Threshold = 3;

    public readonly bool HasStarted {
        get {
            var dx = End.X - Start.X;
            var dy = End.Y - Start.Y;
            // Euclidean distance, so a diagonal drag of 2,2 (about 2.83) has not started yet.
            return Math.Sqrt(dx * dx + dy * dy) >= Threshold;
        }
    }

    /// <summary>
    /// The ids of <paramref name="items"/> whose any rect intersects this marquee.
    /// </summary>
    public readonly HashSet<TId> Touched<TId>(
        IEnumerable<(TId Id, IReadOnlyList<CGRect> Rects)> items)
    {
        // Computed once so each item's rect test doesn't rebuild it.
        var r = Rect;
        return items
            .Where(item => item.Rects.Any(x => !x.Intersection(r).IsNull))
            .Select(item => item.Id)
            .ToHashSet();
    }
}
