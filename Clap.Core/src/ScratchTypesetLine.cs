namespace Clap.Core;

/// <summary>
/// One typeset line as the text engine returns it: its ink width, trailing whitespace width,
/// vertical bounds, and glyph path.
/// </summary>
public sealed record ScratchTypesetLine(
    double Width,
    double TrailingWhitespaceWidth,
    double Ascent,
    double Descent,
    ScratchPath Glyphs);
