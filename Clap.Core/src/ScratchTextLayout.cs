namespace Clap.Core;

/// <summary>
/// The shared typesetting of the embeddable doodle's text: one face's line-height and the laid-out
/// block, wrapped to a width, its ink as one path. Both the preview's overlay and the writer's
/// embedded text draw this, so the two agree whatever the width, the align, or a newline. An absent
/// width lays the text out unwrapped and sizes the block to its widest line.
/// </summary>
public sealed record ScratchTextLayout(CGSize Size, ScratchPath Path, IReadOnlyList<(double Baseline, double Left, double Right)> Lines)
{
    /// <summary>One line's total advance for a size: 1.24 em, rounded.</summary>
    public static double LineHeight(double size) => CGMath.Rounded(size * 1.24);

    /// <summary>Lays text out in the face; a newline always breaks and the typesetter wraps to a width.</summary>
    public static ScratchTextLayout Make(string text, IScratchFont font, double? width = null, ScratchAlign align = ScratchAlign.Left)
    {
        var line = LineHeight(font.Size);
        // An empty string typesets to no line; a space is the empty line every measure agrees on,
        // and the block floors at one line underneath.
        var source = text.Length == 0 ? " " : text;
        // With no width, 100000 stands in as an unwrapped width; a width below 1 is raised to 1.
        var lines = font.Typeset(source, Math.Max(width ?? 100000, 1));

        // The widest line's ink advance.
        var content = 0.0;
        foreach (var l in lines)
            content = Math.Max(content, l.Width - l.TrailingWhitespaceWidth);
        var rows = lines.Count * line;

        // A newline at the end breaks to an empty line the typeset lines do not show, so the block
        // counts it.
        var breakRow = source.EndsWith('\n') && !source.EndsWith("\r\n", StringComparison.Ordinal) ? 1 : 0;
        // A 12-point face gives 15-point rows; three typeset lines plus a trailing newline make
        // four rows.
        var rowCount = Math.Max(1, (int)CGMath.Rounded(rows / line) + breakRow);
        var inset = width ?? Math.Ceiling(content);
        var height = rowCount * line;
        var fraction = align switch
        {
            ScratchAlign.Center => 0.5,
            ScratchAlign.Right => 1,
            _ => 0,
        };
        // The block height stays exactly rowCount * line.
        var path = new ScratchPath();
        var geometry = new List<(double Baseline, double Left, double Right)>();
        var lastRowEnd = height + line;
        for (var index = 0; index < lines.Count; index++)
        {
            // Lines that would fall below one extra row past the block are not drawn.
            if ((index + 1) * line > lastRowEnd)
                break;
            var row = lines[index];
            var baseline = (index + 1) * line - row.Descent;
            // The alignment shift uses the ink width, so trailing spaces do not push a centred or
            // right-aligned line off centre.
            var left = fraction == 0 ? 0 : (Math.Max(inset, 1) - (row.Width - row.TrailingWhitespaceWidth)) * fraction;
            geometry.Add((baseline, left, left + row.Width));
            if (text.Length != 0) // empty text paths nothing
                path.AddPath(row.Glyphs, CGAffineTransform.MakeTranslation(left, baseline));
        }

        // Without a width, empty text measures 0 wide, while its height still counts one row.
        return new ScratchTextLayout(new CGSize(width ?? (text.Length == 0 ? 0 : Math.Ceiling(content)), height), path, geometry);
    }
}
