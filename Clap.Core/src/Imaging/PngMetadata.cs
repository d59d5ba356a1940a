/*
 * Holds the values read from a PNG's header and chunks, and derives print resolution and a colour
 * space from them; the colour space prefers a parseable ICC profile, then the sRGB chunk, then
 * cHRM with gAMA, then a bare gAMA.
 */
namespace Clap.Core.Imaging;

public sealed class PngMetadata
{
    public int Width { get; internal set; }
    public int Height { get; internal set; }
    public int BitDepth { get; internal set; }
    public int ColorType { get; internal set; }
    public int? SrgbIntent { get; internal set; }
    public double? Gamma { get; internal set; }
    public double[]? Chromaticities { get; internal set; }
    public byte[]? IccProfile { get; internal set; }
    public string? IccName { get; internal set; }
    public long PixelsPerUnitX { get; internal set; }
    public long PixelsPerUnitY { get; internal set; }
    public bool PhysicalUnitIsMetre { get; internal set; }
    public bool HasAlpha { get; internal set; }

    /// <summary>
    /// Pixels per metre times 0.0254 gives pixels per inch, so 2835 gives 72.009 before rounding;
    /// null unless the unit is metres and the count is positive.
    /// </summary>
    public double? DpiX => PhysicalUnitIsMetre && PixelsPerUnitX > 0
        ? CGMath.Rounded(PixelsPerUnitX * 0.0254) : null;
    public double? DpiY => PhysicalUnitIsMetre && PixelsPerUnitY > 0
        ? CGMath.Rounded(PixelsPerUnitY * 0.0254) : null;

    public Dictionary<string, string> Text { get; } = new(StringComparer.Ordinal);

    public string? Software => Text.GetValueOrDefault("Software");
    public string? Description => Text.GetValueOrDefault("Description");

    /// <summary>The colour space ImageIO would describe this picture with: its ICC
    /// profile first, then the chunks sRGB, cHRM and gAMA.</summary>
    public ColorSpace? ColorSpace
    {
        get
        {
            // An unparseable profile falls through to the chunks below.
            if (IccProfile is { } icc && Imaging.ColorSpace.FromIcc(icc) is { } fromIcc)
                return fromIcc;
            if (SrgbIntent is not null)
                return Imaging.ColorSpace.SRGB;
            // gAMA holds the encoding exponent, so 0.45455 inverts to a decode exponent of about
            // 2.2.
            if (Chromaticities is { Length: 8 } c && Gamma is > 0)
                return Imaging.ColorSpace.FromChromaticities(
                    new(c[0], c[1]), new(c[2], c[3]), new(c[4], c[5]), new(c[6], c[7]),
                    1 / Gamma.Value, "cHRM");
            // A bare gAMA within 0.0001 of 0.45455 yields null.
            if (Gamma is > 0 && Math.Abs(Gamma.Value - 0.45455) > .0001)
                return Imaging.ColorSpace.FromGamma(1 / Gamma.Value);
            return null;
        }
    }
}

public sealed class PngException(string message) : Exception(message);
