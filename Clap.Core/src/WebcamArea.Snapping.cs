namespace Clap.Core;

public sealed partial class WebcamArea
{
    /// <summary>Keeps a move inside the frame and, while
    /// <paramref name="snapping"/> holds, snaps it to the nearest arrangement.
    /// Where both axes snap to an edge, the overlay is put in that corner.</summary>
    public WebcamOverlay Placed(WebcamOverlay overlay, CGRect rect, bool snapping)
    {
        // Clamps the origin into [0, canvas − size]. If the box is larger than the canvas, the
        // upper bound wins and the origin can go negative.
        var clamped = new CGRect(Math.Min(Math.Max(rect.MinX, 0), Canvas.Width - rect.Width),
                                 Math.Min(Math.Max(rect.MinY, 0), Canvas.Height - rect.Height),
                                 rect.Width,
                                 rect.Height);
        Guides = ([], []);
        if (!snapping) return overlay.Moved(clamped, Canvas);

        SnapRange snap;
        snap.gap = WebcamOverlay.CornerInset(Canvas);
        // Reach is SnapDistance view pixels converted to canvas units. With an 800-wide view of a
        // 1600-wide canvas, 8 becomes 16. The divisor is at least 1.
        snap.reach = SnapDistance * Canvas.Width /
                     Math.Max(ViewRectOf(new CGRect(CGPoint.Zero, Canvas)).Width, 1);

        var x = Axis(clamped.MinX, clamped.Width, Canvas.Width, ref snap);
        var y = Axis(clamped.MinY, clamped.Height, Canvas.Height, ref snap);
        var snapped = new CGRect(x.origin, y.origin, clamped.Width, clamped.Height);

        IReadOnlyList<double> vertical = x.guide is { } gx ? [gx] : [];
        IReadOnlyList<double> horizontal = y.guide is { } gy ? [gy] : [];
        Guides = (vertical, horizontal);

        // near is set only by an edge snap. Both axes snapping to an edge puts the overlay in a
        // corner and keeps its stored position unchanged.
        if (x.near is { } right && y.near is { } bottom)
        {
            var cornered = overlay;
            cornered.Corner = right
                ? (bottom ? WebcamCorner.BottomRight : WebcamCorner.TopRight)
                : (bottom ? WebcamCorner.BottomLeft : WebcamCorner.TopLeft);
            return cornered;
        }

        return overlay.Moved(snapped, Canvas);
    }

    /// <summary>Resolves coordinates along one axis: snaps to a lead of `gap` from the
    /// near edge, to `gap` back from the far one, or to the centre, whichever
    /// is within reach; otherwise leaves the coordinate as it is.</summary>
    private static (double origin, double? guide, bool? near) Axis
        (double lo, double size, double total, ref SnapRange snap)
    {
        // The near-edge test comes first, so a box small enough to reach both edges snaps to the
        // near one.
        if (lo <= snap.gap + snap.reach)
            return (snap.gap, snap.gap, false);

        // For the far edge, the guide is drawn at the line the box's far side meets, not at the
        // origin.
        if (lo >= total - snap.gap - size - snap.reach)
            return (CGMath.Rounded(total - snap.gap - size), total - snap.gap, true);

        // A centre snap draws the guide at the canvas midline. near stays null, so it never yields
        // a corner.
        if (Math.Abs(lo - (total - size) / 2) <= snap.reach)
            return (CGMath.Rounded((total - size) / 2), total / 2, null);

        return (lo, null, null);
    }

    private struct SnapRange
    {
        public double gap;
        public double reach;
    }
}
