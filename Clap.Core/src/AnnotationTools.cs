/*
 * Extension methods sort annotation tools into groups (box-shaped, confined drags, color and
 * line-width use) and give each one a shortcut letter, a title, a menu name and a lowercase raw
 * name. Key and Title index their tables by the tool's integer value, so those tables must follow
 * the enum's order. ForKey and FromRawName reverse those mappings by scanning AllCases, and return
 * null when nothing matches.
 */
namespace Clap.Core;

public static class AnnotationTools
{
    public static bool IsBoxLike(this AnnotationTool t) =>
        t == AnnotationTool.Box || t is AnnotationTool.Highlight or AnnotationTool.Spotlight or AnnotationTool.Pixelate or AnnotationTool.Blur;

    /// <summary>Measure + the four boxes: straight drags from first point.</summary>
    public static bool IsConfined(this AnnotationTool t) => t is AnnotationTool.Measure || (t.IsBoxLike() && t is not AnnotationTool.Box);

    public static bool UsesColor(this AnnotationTool t) => t is not (AnnotationTool.Spotlight or AnnotationTool.Pixelate or AnnotationTool.Blur);
    public static bool UsesLineWidth(this AnnotationTool t) => t is not (AnnotationTool.Highlight or AnnotationTool.Spotlight or AnnotationTool.Pixelate or AnnotationTool.Blur);

    /// <summary>
    /// The tool's integer value picks a character, so value 1 yields 'r', which is the "R" shown
    /// for Box in Name.
    /// </summary>
    public static char Key(this AnnotationTool t) => "armhsxbpt"[(int)t];
    public static string Title(this AnnotationTool t) => new[] { "Arrow", "Box", "Measure", "Highlight", "Spotlight", "Pixelate", "Blur", "Pen", "Text" }[(int)t];
    public static string Name(this AnnotationTool t) => t switch
    {
        AnnotationTool.Arrow => "Arrow (A)", AnnotationTool.Box => "Box (R)", AnnotationTool.Measure => "Measure (M)",
        AnnotationTool.Highlight => "Highlight (H)", AnnotationTool.Spotlight => "Spotlight (S) — dims everything else",
        AnnotationTool.Pixelate => "Pixelate (X)", AnnotationTool.Blur => "Blur (B)", AnnotationTool.Pen => "Pen (P)", _ => "Text (T)",
    };
    public static AnnotationTool? ForKey(char c)
    {
        // Lowercasing first means a shifted 'A' still finds Arrow.
        char lower = char.ToLowerInvariant(c);
        foreach (var tool in AllCases) if (tool.Key() == lower) return tool;
        return null;
    }
    public static string RawName(this AnnotationTool t) => t.Title().ToLowerInvariant();
    /// <summary>
    /// The comparison ignores case, so "ARROW" matches Arrow, whose raw name "arrow" comes from its
    /// title.
    /// </summary>
    public static AnnotationTool? FromRawName(string name)
    {
        foreach (var tool in AllCases) if (string.Equals(tool.RawName(), name, StringComparison.OrdinalIgnoreCase)) return tool;
        return null;
    }
    public static readonly IReadOnlyList<AnnotationTool> AllCases = new AnnotationTool[]
    { AnnotationTool.Arrow, AnnotationTool.Box, AnnotationTool.Measure, AnnotationTool.Highlight, AnnotationTool.Spotlight, AnnotationTool.Pixelate, AnnotationTool.Blur, AnnotationTool.Pen, AnnotationTool.Text };
}
