/*
 * Declares item kinds as sealed records nested in one abstract base, so code holding a
 * ShowcaseItem can pattern-match on its concrete record type, with value equality from records.
 */
namespace Clap.Core;

public abstract record ShowcaseItem
{
    public sealed record Fill(ShowcasePath Path, SrgbColor Color) : ShowcaseItem;
    public sealed record Gradient(ShowcasePath Path, SrgbColor Start, SrgbColor End, double Angle) : ShowcaseItem;
    public sealed record Stroke(ShowcasePath Path, SrgbColor Color, double Width) : ShowcaseItem;
    public sealed record Address(string Text, CGRect Pill, CGRect Room, double FontSize, SrgbColor Color, double Nudge) : ShowcaseItem;
}
