using Clap.Core;

namespace Clap.App.ScrollCapture;

/// <summary>
/// The deterministic speed target: a hue wheel of horizontal bands, with a monochrome barcode of the band
/// index stamped at the left of each band and a grey tick near its right end. The same index always draws
/// the same pixels; the band colour can also be reported as text (<see cref="Hex"/>) for comparison
/// across machines.
/// </summary>
internal static class TargetBands
{
    /// <summary>Band height, CSS px.</summary>
    public const double Height = 10;

    /// <summary>The RGB8 colour of row-band <paramref name="i"/> on the hue wheel: hue = 37°·i mod 360 at fixed
    /// saturation 0.55 and alternating value 0.92 / 0.78. (37° is coprime to 360: 360 consecutive bands cover
    /// the whole wheel exactly once.)</summary>
    public static (byte R, byte G, byte B) Color(int i)
    {
        // The clamp guards against rounding of u·255 landing just outside 0..255.
        byte B8(double u) => (byte)Math.Clamp((int)CGMath.Rounded(u * 255), 0, 255);
        // The hue is split into six 60° sectors; for i = 3, 111 % 360 / 60 = 1.85, so sector 1
        // with xx taken from 1.85 % 2 = 1.85.
        var h = i * 37 % 360 / 60.0; // sector 0...5
        const double s = 0.55;
        // Alternating value makes adjacent bands differ in brightness even when their hues are
        // close; m lifts every channel so the lowest one equals v − v·s.
        double v = i % 2 == 0 ? 0.92 : 0.78, cc = v * s, m = v - cc, xx = cc * (1 - Math.Abs(h % 2 - 1));
        var (r, g, b) = (int)h switch
        {
            0 => (cc, xx, 0.0),
            1 => (xx, cc, 0.0),
            2 => (0.0, cc, xx),
            3 => (0.0, xx, cc),
            4 => (xx, 0.0, cc),
            _ => (cc, 0.0, xx),
        };
        return (B8(r + m), B8(g + m), B8(b + m));
    }

    /// <summary>The colour of band <paramref name="i"/> as a <c>#rrggbb</c> string.</summary>
    public static string Hex(int i) { var (r, g, b) = Color(i); return $"#{r:x2}{g:x2}{b:x2}"; }

    /// <summary>BGRA pixels of row-bands [first, first+count), each <paramref name="bandPixels"/> rows high:
    /// the band filled with its hue-wheel colour, the cells of <see cref="VideoBarcode.CellsFor"/> drawn white
    /// or black from the left edge, and a band-specific grey tick near the right end.
    /// <paramref name="scale"/> converts document px to image px for the cell widths and the tick.</summary>
    public static byte[] Draw(int first, int count, int width, int bandPixels, double scale)
    {
        // The buffer covers exactly count bands of bandPixels rows, so Rect derives the image
        // height from its length.
        var px = new byte[width * count * bandPixels * 4];
        for (int j = 0; j < count; j++)
        {
            int i = first + j, y0 = j * bandPixels;
            Rect(px, width, 0, y0, width, bandPixels, Color(i));
            var cells = VideoBarcode.CellsFor(i);
            for (int k = 0; k < cells.Length; k++)
            {
                // Both cell edges are rounded from absolute positions, so cells tile without gaps
                // or drift when scale is fractional.
                int x0 = (int)CGMath.Rounded(k * VideoBarcode.CellWidth * scale), x1 = (int)CGMath.Rounded((k + 1) * VideoBarcode.CellWidth * scale);
                byte v = cells[k] ? (byte)255 : (byte)0;
                Rect(px, width, x0, y0, x1 - x0, bandPixels, (v, v, v));
            }
            // The tick grey cycles through seven levels and its x offset through five, giving a
            // period of 35 bands.
            byte t = (byte)CGMath.Rounded(i % 7 / 7.0 * 255);
            // xt may be negative at small widths; Rect clips it.
            int xt = (int)CGMath.Rounded(width - (60 + i % 5 * 8) * scale);
            Rect(px, width, xt, y0 + (int)CGMath.Rounded(2 * scale), (int)CGMath.Rounded(30 * scale),
                bandPixels - (int)CGMath.Rounded(4 * scale), (t, t, t));
        }
        return px;
    }

    /// <summary>Paints a clipped rect (BGRA byte order, opaque); parts beyond the image are dropped.</summary>
    private static void Rect(byte[] px, int width, int x, int y, int w, int h, (byte R, byte G, byte B) c)
    {
        // Assumes px holds whole rows of width pixels; width must be non-zero.
        int height = px.Length / 4 / width;
        for (int yy = Math.Max(0, y); yy < Math.Min(height, y + h); yy++)
            for (int xx = Math.Max(0, x); xx < Math.Min(width, x + w); xx++)
            {
                int o = (yy * width + xx) * 4;
                px[o] = c.B; px[o + 1] = c.G; px[o + 2] = c.R; px[o + 3] = 255;
            }
    }
}
