using Clap.Core;
using Clap.Overlay;
using Clap.Overlay.Cards;
using Clap.Overlay.Drawer;
using Vortice;
using Vortice.DirectWrite;
using Vortice.Mathematics;
using static Clap.Overlay.Scratch.PadColors;

namespace Clap.Overlay.Scratch;

/// <summary>
/// The pad drawn WHOLE: one rounded panel with one soft border-shadow. Drawing a surface per tile made
/// cards visibly separate from the window — this is what Figma and the recording pill both are: a single
/// opaque panel, children on top of it, no chrome between them.
/// </summary>
public sealed class PadSurface : PadView
{
    public static readonly Color4 PanelColor = Rgb(0x1E / 255.0, 0x1E / 255.0, 0x1E / 255.0);

    public const double ShadowBlur = 14;
    public const double ShadowDrop = 6;
    public const double ShadowOpacityDark = 0.24;
    public const double ShadowOpacityLight = 0.09;

    public double Radius { get; set; }

    public PadSurface(double radius) => Radius = radius;

    protected override void DrawSelf(PadGraphics g)
    {
        CGRect b = Bounds;
        bool dark = g.Dark;
        // The shadow is drawn first so the opaque fill covers its inner part and only the rim
        // outside the panel shows.
        CardGraphics.DrawShadow(g.Context, b, Radius, ShadowBlur, dark ? ShadowOpacityDark : ShadowOpacityLight, new CGPoint(0, ShadowDrop), g.Scale);

        Overlay.Draw.Fill(g.Context, b, Radius, dark ? PanelColor : White());
        // Inset by half the 1 pt stroke width so the line sits fully inside the fill, and the
        // radius shrinks by the same amount to stay concentric.
        Overlay.Draw.Stroke(g.Context, b.InsetBy(0.5, 0.5), Radius - 0.5, dark ? White(0.1) : Black(0.08), 1);
    }

    /// <summary>
    /// The pad draws a 14 pt shadow OUTSIDE its frame. The window is clipped to the union of these
    /// rects, so without this most of the shadow was cut off at the window edge — making the whole
    /// window read as "square" even though the panel rounds fine.
    /// </summary>
    protected override CGRect DrawnBounds => Bounds.InsetBy(-ShadowBlur - 16, -ShadowBlur - 16);
}

/// <summary>A 1 px rule (Figma's Fieldset adjustment).</summary>
public sealed class PadDivider : PadView
{
    /// <summary>
    /// Starts with an empty frame because its owner sizes it, and it passes input through so it
    /// never takes clicks from what lies under it.
    /// </summary>
    public PadDivider() : base(default(CGRect)) => PassesThrough = true;

    protected override void DrawSelf(PadGraphics g) =>
        Overlay.Draw.Fill(g.Context, Bounds, 0, g.Dark ? White(0.14) : Black(0.1));
}
