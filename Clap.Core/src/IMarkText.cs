/*
 * Measures plain text and labels at a font size, and gives a line height.
 */
namespace Clap.Core;

public interface IMarkText
{
    CGSize TextSize(string text, double fontSize);

    CGSize LabelSize(string text, double fontSize);

    double LineHeight(double fontSize);
}
