using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clap.Core;

// In-flight state for the text tool's floating editor.
public sealed class TextSession
{
    /// <summary>Anchor point in document space (label's text origin).</summary>
    public CGPoint Origin        { get; internal set; }
    /// <summary>
    /// Unlike the other members, Text is publicly settable so the editor can write keystrokes
    /// directly; it starts as an empty string rather than null.
    /// </summary>
    public string  Text          { get; set; } = "";
    /// <summary>Line width the font size is derived from.</summary>
    public double  LineWidth     { get; internal set; }
    public SrgbColor Color         { get; internal set; }
    /// <summary>Font size snapshot. Null = derive from
    /// <see cref="LineWidth"/> via <see cref="Annotation.FontSize"/>.</summary>
    public double? CustomSize    { get; internal set; }

    /// <summary>Screen-px font size the live editor displays NOW: the
    /// snapshot when one is set, otherwise the lw-derived size, scaled by
    /// <paramref name="scale"/>.</summary>
    public double ScreenFontSize(double scale)
        => (CustomSize ?? Annotation.FontSize(LineWidth)) * scale;
}
