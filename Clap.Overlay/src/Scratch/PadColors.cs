using Vortice.Mathematics;

namespace Clap.Overlay.Scratch;

/// <summary>Color shorthands for the pad's drawing code.</summary>
public static class PadColors
{
    public static Color4 White(double a = 1) => new(1f, 1f, 1f, (float)a);

    public static Color4 Black(double a = 1) => new(0f, 0f, 0f, (float)a);

    public static Color4 Rgb(double r, double g, double b, double a = 1) => new((float)r, (float)g, (float)b, (float)a);

    /// <summary>
    /// Takes the low 24 bits as 0xRRGGBB and ignores any top byte, so 0x80FF0000 is
    /// opaque-by-default red; alpha comes only from a.
    /// </summary>
    public static Color4 Hex(uint hex, double a = 1) =>
        new((hex >> 16 & 0xFF) / 255f, (hex >> 8 & 0xFF) / 255f, (hex & 0xFF) / 255f, (float)a);

    public static Color4 WithAlpha(this Color4 c, double a) => new(c.R, c.G, c.B, (float)a);

    /// <summary>Scales the color's alpha by <paramref name="a"/>.</summary>
    public static Color4 Times(this Color4 c, double a) => new(c.R, c.G, c.B, (float)(c.A * a));

    /// <summary>Linear mix from <paramref name="c"/> towards <paramref name="other"/>, alpha included.</summary>
    public static Color4 Blend(this Color4 c, Color4 other, double t) =>
        new((float)(c.R + (other.R - c.R) * t), (float)(c.G + (other.G - c.G) * t), (float)(c.B + (other.B - c.B) * t), (float)(c.A + (other.A - c.A) * t));
}
