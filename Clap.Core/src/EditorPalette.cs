namespace Clap.Core;

/// <summary>
/// The annotation editor's palette and size menu, and the two questions its keyboard shortcuts ask of
/// one dropdown each.
/// </summary>
/// <remarks>
/// The colours are the system red, yellow, green and blue, followed by white and black.
/// </remarks>
public static class EditorPalette
{
    /// <summary>The colours, in the order the popups list them. Red first: it is what CleanShotX's
    /// strip leads with.</summary>
    public static readonly IReadOnlyList<SrgbColor> Colors =
    [
        new(255 / 255.0,  69 / 255.0,  58 / 255.0), // Red
        new(255 / 255.0, 214 / 255.0,  10 / 255.0), // Yellow
        new( 48 / 255.0, 209 / 255.0,  88 / 255.0), // Green
        new( 10 / 255.0, 132 / 255.0, 255 / 255.0), // Blue
        new(255 / 255.0, 255 / 255.0, 255 / 255.0), // White
        new(  0 / 255.0,   0 / 255.0,   0 / 255.0), // Black
    ];

    /// <summary>The colour menu's labels, in <see cref="Colors" />'s order.</summary>
    /// <remarks>The system colour's own name, exactly what the menu reads.</remarks>
    public static readonly IReadOnlyList<string> ColorNames = ["Red", "Yellow", "Green", "Blue", "White", "Black"];

    /// <summary>The four line/arrow widths CleanShotX offers, thinnest first, in points. One set for
    /// every drawn tool - each measures its own distance and applies it from the middle of its stroke,
    /// so the widths mean the same thing across tools.</summary>
    public static readonly IReadOnlyList<double> Sizes = [1, 2, 3, 5];

    /// <summary>The size menu's labels, in <see cref="Sizes" />'s order - what CleanShotX's menu reads.
    /// "Extra thin" is what its thinnest entry is called; the other three are plain widths.</summary>
    public static readonly IReadOnlyList<string> SizeNames = ["Extra thin", "Thin", "Medium", "Thick"];

    /// <summary>
    /// What the two pills show for a tool, and what pressing a key in the ladder steps from.
    /// </summary>
    /// <remarks>
    /// While a drawn object is selected the pills show <i>its</i> colour and width, not the default for
    /// the next drawing: handles, Return and Tab keep the selection, so hovering <see
    /// cref="EditorToolOptions">EditorToolOptions</see> and <i>not</i> picking changes nothing - and
    /// showing the default there had the pill contradict the object on screen, with nothing said and no
    /// way back. Every apply already follows a selection, so the pill would have snapped either way;
    /// this just makes what it shows true.
    /// </remarks>
    /// <param name="selection">The selected object, if any drawn one is.</param>
    /// <param name="drawingColor">The default colour a non-colour object, or no selection, shows.</param>
    /// <param name="drawingWidth">The default width, for the same tools.</param>
    public static (int? Colour, int? Size) Shown(Annotation? selection, SrgbColor drawingColor, double drawingWidth)
    {
        // Only tools that carry a colour show their own colour. Any other selection, or no
        // selection at all, falls back to the drawing default.
        SrgbColor colour = selection is { } s && AnnotationTools.UsesColor(s.Tool) ? s.Color : drawingColor;
        // The width comes from the selection only when its tool uses a line width. Otherwise the
        // drawing default is looked up instead.
        int? width = selection is { } d && AnnotationTools.UsesLineWidth(d.Tool)
            // A text object's width is a font size, so it shows no pick on the size ladder.
            ? (d.TextSize is null ? IndexOf(Sizes, d.LineWidth) : null)
            : IndexOf(Sizes, drawingWidth);
        // A hand-picked colour is none of the six; then no colour row is chosen.
        int? chosen = null;
        // The first entry within tolerance wins. A colour that matches none of the six leaves
        // chosen as null.
        for (int i = 0; i < Colors.Count; i++)
        {
            if (Same(Colors[i], colour))
            {
                chosen = i;
                break;
            }
        }
        return (chosen, width);
    }

    /// <summary>
    /// This uses exact equality, so a width that is not exactly 1, 2, 3 or 5 has no index and shows
    /// no pick.
    /// </summary>
    private static int? IndexOf(IReadOnlyList<double> list, double v)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i] == v)
            {
                return i;
            }
        }
        return null;
    }

    /// <summary>
    /// Colour equality to within what the <c>#rrggbb</c> hex wire format can represent per channel:
    /// a channel round-trips to within half an 8-bit step, 0.5/255 ≈ 0.00196. Without this - exact
    /// equality - the one custom colour an existing state can already carry, the very colour being
    /// chosen, could match this against none of the six and mark no dot.
    /// </summary>
    public static bool Same(SrgbColor a, SrgbColor b) =>
        Math.Abs(a.R - b.R) < 0.002 && Math.Abs(a.G - b.G) < 0.002
        && Math.Abs(a.B - b.B) < 0.002 && Math.Abs(a.A - b.A) < 0.002;
}
