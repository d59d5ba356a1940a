namespace Clap.Core;

/// <summary>
/// What the eyedropper's magnifier is <i>inside</i> - its grid size, and where it has to sit so the
/// number under it does not change while it grows.
/// </summary>
/// <remarks>
/// The colour has to be readable where the cursor is - the whole point of the magnifier - and the HEX
/// under it only changes with the <i>colour</i>, so growing the loupe in place would drift the number it
/// is being read for. So the loupe is laid out to a target <i>pixel</i> and grown <i>around</i> it, the
/// label re-laid-out beneath, or above when there is no room below.
/// <para>
/// A pure function of the cursor, the monitor under it and the level, so the geometry is testable
/// without a display - and the overlay, which has to both draw this and capture <i>exactly</i> what it
/// drew, lays the same numbers out rather than restating them.
/// </para>
/// </remarks>
public static class EyedropperLoupe
{
    /// <summary>
    /// The level the loupe opens at: an 11x11 grid. Scrolling reaches the others.
    /// </summary>
    public const int DefaultLevel = 2;

    /// <summary>The grid's levels: the span in pixels and the cell size in points.</summary>
    /// <remarks>
    /// The cell is in <i>points</i>, so on a Retina display a cell is two device pixels and the grid is
    /// twice as many pixels as the span names - <see cref="EyedropperOverlay">EyedropperOverlay</see>
    /// reads the source back at that density, which is what keeps every cell a single flat colour.
    /// </remarks>
    public static readonly IReadOnlyList<(int Span, double Cell)> Levels =
    [
        (7, 17), (9, 13), (11, 11), (15, 8), (21, 6),
    ];

    /// <summary>A whole screen pixel.</summary>
    public readonly record struct Pixel(int X, int Y);

    /// <summary>A whole-pixel screen area, each edge the first pixel beyond it.</summary>
    public readonly record struct PixelArea(int X, int Y, int Width, int Height)
    {
        /// <summary>The first pixel past the right edge.</summary>
        public int MaxX => X + Width;

        /// <summary>The first pixel past the bottom edge.</summary>
        public int MaxY => Y + Height;

        /// <summary>Whether <paramref name="p" /> is one of this area's pixels.</summary>
        public bool Contains(Pixel p) => p.X >= X && p.X < MaxX && p.Y >= Y && p.Y < MaxY;

        /// <summary>Whether every pixel of this area lies inside <paramref name="r" />.</summary>
        public bool IsInside(CGRect r) => X >= r.X && Y >= r.Y && MaxX <= r.MaxX && MaxY <= r.MaxY;
    }

    /// <summary>
    /// The grid, its edges and per-cell pixel positions. <see cref="EyedropperOverlay" />'s drawing
    /// and capture both read these positions, so the grid screens show <i>is</i> what gets captured.
    /// </summary>
    public sealed record Layout(
        CGRect Loupe,
        CGRect CentreCell,
        PixelArea Source,
        CGRect Label,
        int Level,
        int Span,
        int Cell,
        bool LabelAbove)
    {
        /// <summary>The pixel at this grid position; (0,0) is the top-left cell.</summary>
        public Pixel PixelAt(int column, int row) => new(Source.X + column, Source.Y + row);

        /// <summary>The screen cell drawn for <paramref name="p" />.</summary>
        public CGRect CellFor(Pixel p) => new(Loupe.X + (p.X - Source.X) * Cell,
                                              Loupe.Y + (p.Y - Source.Y) * Cell,
                                              Cell, Cell);

        /// <summary>
        /// Whether cell boundaries are drawn.
        /// </summary>
        /// <remarks>
        /// At the finest levels they would blur the flat colour <i>per pixel</i> is only readable
        /// without them - the magnifier's purpose is to show an edge's one-pixel steps, which a grid
        /// line across each cell then destroys - so they appear only once a cell is large enough for
        /// them to be what is drawn.
        /// </remarks>
        public bool ShowsGrid => Cell >= GridFrom;
    }

    /// <summary>The cell-size threshold GridFrom names; see <see cref="Layout.ShowsGrid" />.</summary>
    public const int GridFrom = 6;

    /// <summary>The readout label's size and spacing, in points.</summary>
    public const double LabelWidth = 112, LabelHeight = 28, LabelGap = 10, EdgeMargin = 8;

    /// <summary>
    /// The level <paramref name="level" /> is clamped to.
    /// </summary>
    public static int Clamp(int level) => Math.Clamp(level, 0, Levels.Count - 1);

    /// <summary>
    /// The level after a scroll.
    /// </summary>
    /// <remarks>
    /// Scrolling up zooms <i>in</i>, which finer grid is: the reverse of the wheel's own reading
    /// would make the gesture read as pulling the image toward you.
    /// </remarks>
    public static int Zoomed(int level, double wheel) =>
        wheel > 0 ? Clamp(level - 1) : wheel < 0 ? Clamp(level + 1) : Clamp(level);

    /// <summary>
    /// The size a cell is drawn at, in device pixels, never less than 2.
    /// </summary>
    /// <param name="scale">The capturing display's backing scale (1 or 2).</param>
    public static int CellPixels(int level, double scale) =>
        Math.Max(2, (int)CGMath.Rounded(Levels[Clamp(level)].Cell * scale));

    /// <summary>
    /// Lays the loupe out for a pixel of the monitor underneath it.
    /// </summary>
    /// <remarks>
    /// The loupe is anchored on the <i>pixel</i> under the cursor, not on the cursor: the pixel is what
    /// the readout names, and tying the two together is what keeps the HEX still across every size.
    /// </remarks>
    public static Layout Place(Pixel pixel, CGRect monitor, double scale, int level)
    {
        // Out-of-range levels are clamped, so Levels is never indexed past its ends.
        level = Clamp(level);
        int span = Levels[level].Span;
        // Spans are odd, so the target pixel sits exactly in the middle. Span 11 gives 5 cells on
        // each side.
        int perEdge = span / 2;
        // Cells are a whole number of device pixels, for example 11 points at scale 2 gives 22.
        // The whole layout below is in device pixels.
        int cell = CellPixels(level, scale);
        int size = span * cell;

        // Integer halving: a 22-pixel cell starts 11 pixels before the pixel's position.
        CGRect centre = new(pixel.X - cell / 2, pixel.Y - cell / 2, cell, cell);
        // The loupe grows outward from the centre cell, so the centre cell stays put at every
        // level.
        CGRect loupe = new(centre.X - perEdge * cell, centre.Y - perEdge * cell, size, size);
        // The source area is the span×span block of screen pixels centred on the target pixel,
        // matching the grid one cell per pixel.
        PixelArea source = new(pixel.X - perEdge, pixel.Y - perEdge, span, span);

        // The label size is rounded up, so the label is never smaller than its size in points.
        double width = Math.Ceiling(LabelWidth * scale);
        double height = Math.Ceiling(LabelHeight * scale);
        double gap = CGMath.Rounded(LabelGap * scale);
        double margin = CGMath.Rounded(EdgeMargin * scale);

        double below = loupe.MaxY + gap;
        // The label goes above only when, placed below, it would run past the bottom margin. There
        // is no check of whether it fits above.
        bool labelAbove = below + height > monitor.MaxY - margin;
        double labelY = labelAbove ? loupe.Y - gap - height : below;
        double labelX = CGMath.Rounded(centre.MidX - width / 2);
        // The label is centred under the target cell, then clamped so it stays within the side
        // margins of the monitor.
        labelX = CGMath.Clamp(labelX, monitor.X + margin, monitor.MaxX - margin - width);

        return new Layout(loupe, centre, source, new CGRect(labelX, labelY, width, height),
                          level, span, cell, labelAbove);
    }

    /// <summary>
    /// The pixel under a cursor - the floor, so the answer is the one under the pointer.
    /// </summary>
    public static Pixel PixelOf(CGPoint screen) => new((int)Math.Floor(screen.X), (int)Math.Floor(screen.Y));
}
