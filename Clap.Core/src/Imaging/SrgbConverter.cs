namespace Clap.Core.Imaging;

/// <summary>
/// Converts BGRA pixels from a colour space into sRGB: each channel through its curve
/// to linear light, through the XYZ matrices, and encoded again with the sRGB curve.
/// </summary>
public sealed class SrgbConverter
{
    private readonly float[][] _linear;
    private readonly float[] _m;

    private SrgbConverter(ColorSpace from)
    {
        _linear = new float[3][];
        for (var c = 0; c < 3; c++)
        {
            _linear[c] = new float[256];
            for (var v = 0; v < 256; v++)
                _linear[c][v] = (float)from.Curves[c].Linear(v / 255.0);
        }
        // Source linear RGB to D50 XYZ, then to linear sRGB; both spaces share the D50 connection,
        // so no further adaptation.
        var m = ColorSpace.Multiply(ColorSpace.Invert(ColorSpace.SRGB.ToXyz), from.ToXyz);
        _m = [.. m.Select(v => (float)v)];
    }

    /// <summary>Null when converting would change nothing.</summary>
    public static SrgbConverter? Create(ColorSpace? from) =>
        from is null || from.IsSrgb ? null : new(from);

    /// <summary>Runs of equal source values are common, so the last result is kept
    /// against its 24 bit input.</summary>
    public void Convert(Span<byte> bgra, int pixelCount)
    {
        var encode = Encode.Value;
        var l0 = _linear[0];
        var l1 = _linear[1];
        var l2 = _linear[2];
        var m = _m;
        var cached = -1;
        byte r = 0, g = 0, b = 0;
        var i = 0;
        for (var p = 0; p < pixelCount; p++, i += 4)
        {
            // Key packs B, G, R into 24 bits; alpha is left untouched and does not affect the
            // cache.
            var src = bgra[i] | bgra[i + 1] << 8 | bgra[i + 2] << 16;
            if (src != cached)
            {
                var ur = l0[bgra[i + 2]];
                var ug = l1[bgra[i + 1]];
                var ub = l2[bgra[i]];
                // Matrix rows are R, G, B output but are written into locals named the other way
                // round; stores below swap them back into BGRA order.
                b = encode[Index(m[0] * ur + m[1] * ug + m[2] * ub)];
                g = encode[Index(m[3] * ur + m[4] * ug + m[5] * ub)];
                r = encode[Index(m[6] * ur + m[7] * ug + m[8] * ub)];
                cached = src;
            }
            bgra[i] = r;
            bgra[i + 1] = g;
            bgra[i + 2] = b;
        }
    }

    /// <summary>
    /// 16 bit steps keep dark linear values distinct; 8 bits would merge many low sRGB codes.
    /// </summary>
    private const int EncodeSteps = 65535;

    private static int Index(float v)
    {
        // Out-of-gamut results are clipped to black or full per channel.
        return v <= 0 ? 0 : v >= 1 ? EncodeSteps : (int)(v * EncodeSteps + .5f);
    }

    private static readonly Lazy<byte[]> Encode = new(() =>
    {
        var e = new byte[EncodeSteps + 1];
        for (var i = 0; i <= EncodeSteps; i++)
        {
            var v = i / (double)EncodeSteps;
            // Inverse of the sRGB curve: linear 0.0031308 encodes to 0.04045.
            var o = v <= 0.0031308 ? 12.92 * v : 1.055 * Math.Pow(v, 1 / 2.4) - 0.055;
            e[i] = (byte)CGMath.Clamp(CGMath.Rounded(o * 255), 0, 255);
        }
        return e;
    });
}
