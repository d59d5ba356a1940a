using Clap.Core;

namespace Clap.Overlay.Selection;

/// <summary>The element picker's look: the dim, the highlight and the size pill.</summary>
public static class PickerLook
{
    /// <summary>
    /// These are opacities from 0 to 1, except the sizes and radii, which are in points.
    /// </summary>
    public const double Dim = 0.25;
    public const double HighlightFill = 0.18;
    public const double HighlightStroke = 2;
    public const double PillHeight = 28;
    public const double PillRadius = 8;
    public const double PillFill = 0.78;
    public const double PillMargin = 8;
    public const float FontSize = 12;
    public const float SizeAlpha = 0.8f;
    public const float HintAlpha = 0.5f;
}

/// <summary>An element of the window and control tree the picker reads.</summary>
public interface IViewportElement
{
    /// <summary>This element's node, or null when it has none.</summary>
    ViewportNode? Node { get; }
    /// <summary>Immediate children.</summary>
    IReadOnlyList<IViewportElement> Children();
}
