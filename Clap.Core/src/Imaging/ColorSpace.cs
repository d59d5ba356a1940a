using System.Buffers.Binary;
using System.Text;

namespace Clap.Core.Imaging;

/// <summary>
/// An RGB colour space: three colorants in XYZ, plus per-channel tone curves, or an
/// ICC profile that supplies both.
/// </summary>
public sealed class ColorSpace
{
    /// <summary>
    /// A chromaticity pair; Y is divided by when it becomes XYZ, so a zero Y gives infinities
    /// rather than an exception.
    /// </summary>
    public readonly record struct XY(double X, double Y);

    /// <summary>
    /// The ICC profile connection white, the target every matrix here is adapted to.
    /// </summary>
    private static readonly double[] D50 = [0.9642, 1.0, 0.8249];

    /// <summary>The Bradford cone response matrix used for chromatic adaptation.</summary>
    private static readonly double[] Bradford =
    [
         0.8951,  0.2664, -0.1614,
        -0.7502,  1.7135,  0.0367,
         0.0389, -0.0685,  1.0296,
    ];

    // sRGB IEC61966-2.1
    public static readonly ColorSpace SRGB = new(
        "kCGColorSpaceSRGB",
        "sRGB IEC61966-2.1",
        FromPrimaries(new(0.3127, 0.3290), new(0.6400, 0.3300), new(0.3000, 0.6000), new(0.1500, 0.0600)),
        [TransferCurve.Srgb, TransferCurve.Srgb, TransferCurve.Srgb],
        null);

    /// <summary>
    /// Same white and blue as sRGB and the same curve; only red and green differ.
    /// </summary>
    public static readonly ColorSpace DisplayP3 = new(
        "kCGColorSpaceDisplayP3",
        "Display P3",
        FromPrimaries(new(0.3127, 0.3290), new(0.6800, 0.3200), new(0.2650, 0.6900), new(0.1500, 0.0600)),
        [TransferCurve.Srgb, TransferCurve.Srgb, TransferCurve.Srgb],
        null);

    /// <summary>The ImageIO constant, or null for anything this tool has not named.</summary>
    public string? Name { get; }
    /// <summary>The profile's own description when it carries one, the chunk keyword
    /// when a picture only says cHRM, a short gamma form for a bare gAMA, otherwise the
    /// constant's display form.</summary>
    public string Description { get; }
    /// <summary>The profile bytes, when the file embedded one.</summary>
    public byte[]? Icc { get; }

    /// <summary>
    /// Row-major 3x3, linear RGB to D50 XYZ.
    /// </summary>
    internal double[] ToXyz { get; }
    /// <summary>Curve to linear light per channel, red green blue.</summary>
    internal TransferCurve[] Curves { get; }

    private ColorSpace(string? name, string description, double[] toXyz, TransferCurve[] curves, byte[]? icc)
    {
        Name = name;
        Description = description;
        ToXyz = toXyz;
        Curves = curves;
        Icc = icc;
    }

    /// <summary>True when both the matrix and the curves match sRGB closely.</summary>
    public bool IsSrgb
    {
        get
        {
            if (ReferenceEquals(this, SRGB))
                return true;
            // Tolerances are loose enough that a profile which only rounds the sRGB colorants to
            // s15Fixed16 still counts as sRGB.
            for (var i = 0; i < 9; i++)
                if (Math.Abs(ToXyz[i] - SRGB.ToXyz[i]) > 0.002)
                    return false;
            // Curves are sampled every fifth code, 52 points per channel, so a table curve that
            // departs from sRGB only between samples still passes.
            for (var c = 0; c < 3; c++)
                for (var v = 0; v <= 255; v += 5)
                    if (Math.Abs(Curves[c].Linear(v / 255.0) - TransferCurve.Srgb.Linear(v / 255.0)) > 0.001)
                        return false;
            return true;
        }
    }

    // --- Named sources --------------------------------------------------------

    /// <summary>cHRM taken as the chromaticities of the working space the pixel values
    /// are coded in, and gAMA as that space's tone curve.</summary>
    /// <param name="white">cHRM white point</param>
    /// <param name="red">cHRM red primary</param>
    /// <param name="green">cHRM green primary</param>
    /// <param name="blue">cHRM blue primary</param>
    /// <param name="gamma">decode exponent</param>
    /// <param name="description">ImageIO's description</param>
    public static ColorSpace FromChromaticities(XY white, XY red, XY green, XY blue, double gamma, string description = "cHRM")
    {
        return new(null, description, FromPrimaries(white, red, green, blue),
            SameEverywhere(TransferCurve.Gamma(gamma)), null);
    }

    public static ColorSpace FromGamma(double gamma)
    {
        return new(null, $"gamma {gamma:0.###}", SRGB.ToXyz,
            SameEverywhere(TransferCurve.Gamma(gamma)), null);
    }

    private static TransferCurve[] SameEverywhere(TransferCurve curve) => [curve, curve, curve];

    /// <summary>A working space built from an RGB matrix/TRC ICC profile, with the
    /// original bytes kept; null for anything else.</summary>
    public static ColorSpace? FromIcc(byte[] profile)
    {
        try
        {
            var data = profile.AsSpan();
            // The header is 128 bytes, then a 4 byte tag count; the colour space signature sits at
            // offset 16.
            if (data.Length < 132 || Encoding.ASCII.GetString(data.Slice(16, 4)) != "RGB ")
                return null;
            var count = (int)BinaryPrimitives.ReadUInt32BigEndian(data.Slice(128));
            // The count is read as unsigned, so a value above int.MaxValue turns negative and is
            // rejected here; the long sum keeps count times 12 from overflowing.
            if (count < 0 || 132L + count * 12L > data.Length)
                return null;

            var tags = new Dictionary<string, (int Offset, int Size)>();
            for (var i = 0; i < count; i++)
            {
                var entry = data.Slice(132 + i * 12, 12);
                var signature = Encoding.ASCII.GetString(entry[..4]);
                var offset = (int)BinaryPrimitives.ReadUInt32BigEndian(entry[4..]);
                var size = (int)BinaryPrimitives.ReadUInt32BigEndian(entry[8..]);
                // Out-of-range tags are dropped rather than failing the profile; only the first
                // entry per signature is kept.
                if (offset >= 0 && size >= 0 && (long)offset + size <= data.Length)
                    tags.TryAdd(signature, (offset, size));
            }

            var r = ReadXyz(Tag(tags, data, "rXYZ"));
            var g = ReadXyz(Tag(tags, data, "gXYZ"));
            var b = ReadXyz(Tag(tags, data, "bXYZ"));
            var curveR = ReadCurve(Tag(tags, data, "rTRC"));
            var curveG = ReadCurve(Tag(tags, data, "gTRC"));
            var curveB = ReadCurve(Tag(tags, data, "bTRC"));
            // Any missing or unreadable colorant or curve means a non matrix/TRC profile, so the
            // caller falls back to the chunks.
            if (r is null || g is null || b is null || curveR is null || curveG is null || curveB is null)
                return null;
            // The three matrix columns are the XYZ tags.
            double[] m =
            [
                r.Value.X, g.Value.X, b.Value.X,
                r.Value.Y, g.Value.Y, b.Value.Y,
                r.Value.Z, g.Value.Z, b.Value.Z,
            ];
            var description = ReadDescription(Tag(tags, data, "desc")) ?? "ICC profile";
            return new(null, description, m, [curveR, curveG, curveB], profile);
        }
        catch (ArgumentOutOfRangeException)
        {
            // Bounds are mostly checked above; this catches the remaining short slices inside tag
            // readers.
            return null;
        }
    }

    // --- ICC tags -------------------------------------------------------------

    private static ReadOnlySpan<byte> Tag(Dictionary<string, (int Offset, int Size)> tags, ReadOnlySpan<byte> all, string sig)
    {
        // A missing tag gives an empty span, which every reader treats as absent.
        return tags.TryGetValue(sig, out var loc) ? all.Slice(loc.Offset, loc.Size) : default;
    }

    private static (double X, double Y, double Z)? ReadXyz(ReadOnlySpan<byte> tag)
    {
        if (tag.Length < 20 || Encoding.ASCII.GetString(tag[..4]) != "XYZ ")
            return null;
        return (S15(tag[8..]), S15(tag[12..]), S15(tag[16..]));
    }

    /// <summary>
    /// s15Fixed16: signed, 16 fractional bits, so 0x00010000 is 1.0.
    /// </summary>
    private static double S15(ReadOnlySpan<byte> b) => BinaryPrimitives.ReadInt32BigEndian(b) / 65536.0;

    private static TransferCurve? ReadCurve(ReadOnlySpan<byte> tag)
    {
        if (tag.Length < 12)
            return null;
        var kind = Encoding.ASCII.GetString(tag[..4]);
        if (kind == "curv")
        {
            var entries = (int)BinaryPrimitives.ReadUInt32BigEndian(tag[8..]);
            // An empty curve is the identity.
            if (entries == 0)
                return TransferCurve.Gamma(1);
            if (entries < 0 || tag.Length < 12 + 2L * entries)
                return null;
            // A single entry is a u8Fixed8 exponent, so 0x0233 is 563/256, about 2.2.
            if (entries == 1)
                return TransferCurve.Gamma(BinaryPrimitives.ReadUInt16BigEndian(tag[12..]) / 256.0);
            var t = new double[entries];
            for (var i = 0; i < entries; i++)
                t[i] = BinaryPrimitives.ReadUInt16BigEndian(tag[(12 + 2 * i)..]) / 65535.0;
            return TransferCurve.Table(t);
        }
        if (kind == "para")
        {
            var function = BinaryPrimitives.ReadUInt16BigEndian(tag[8..]);
            // Parameter counts for parametric function types 0 to 4.
            int[] counts = [1, 3, 4, 5, 7];
            if (function > 4 || tag.Length < 12 + 4 * counts[function])
                return null;
            var p = new double[counts[function]];
            for (var i = 0; i < p.Length; i++)
                p[i] = S15(tag[(12 + 4 * i)..]);
            return TransferCurve.Parametric(function, p);
        }
        return null;
    }

    private static string? ReadDescription(ReadOnlySpan<byte> tag)
    {
        if (tag.Length < 12)
            return null;
        var kind = Encoding.ASCII.GetString(tag[..4]);
        if (kind == "desc")
        {
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(tag[8..]);
            // Only the ASCII part of a v2 description is read; trailing NULs are trimmed.
            return length <= 0 || tag.Length < 12L + length ? null : Encoding.ASCII.GetString(tag.Slice(12, length)).TrimEnd('\0');
        }
        if (kind == "mluc")
        {
            // Only the first record of a localized unicode tag is used; its offset counts from the
            // tag start.
            if ((int)BinaryPrimitives.ReadUInt32BigEndian(tag[8..]) <= 0 || tag.Length < 28)
                return null;
            var length = (int)BinaryPrimitives.ReadUInt32BigEndian(tag[20..]);
            var offset = (int)BinaryPrimitives.ReadUInt32BigEndian(tag[24..]);
            return offset < 0 || length < 0 || (long)offset + length > tag.Length ? null : Encoding.BigEndianUnicode.GetString(tag.Slice(offset, length)).TrimEnd('\0');
        }
        return null;
    }

    // --- Primaries ------------------------------------------------------------

    /// <summary>The RGB to XYZ matrix for a set of chromaticities: the primaries scaled
    /// so that they add up to the white point, then adapted from that white to D50
    /// with Bradford.</summary>
    private static double[] FromPrimaries(XY white, XY red, XY green, XY blue)
    {
        // xyY with Y = 1 to XYZ; for sRGB red (0.64, 0.33) this is (1.939, 1, 0.091).
        static double[] Xyz(XY k) => [k.X / k.Y, 1, (1 - k.X - k.Y) / k.Y];
        var r = Xyz(red);
        var g = Xyz(green);
        var b = Xyz(blue);
        var wp = Xyz(white);
        // Columns are the colorants X_C, Y_C, Z_C
        double[] xyz_rgb = [r[0], g[0], b[0], r[1], g[1], b[1], r[2], g[2], b[2]];
        // Per-primary scale so that R = G = B = 1 gives the white point.
        var scale = Apply(Invert(xyz_rgb), wp);
        double[] rgb_xyz =
        [
            xyz_rgb[0] * scale[0], xyz_rgb[1] * scale[1], xyz_rgb[2] * scale[2],
            xyz_rgb[3] * scale[0], xyz_rgb[4] * scale[1], xyz_rgb[5] * scale[2],
            xyz_rgb[6] * scale[0], xyz_rgb[7] * scale[1], xyz_rgb[8] * scale[2],
        ];
        // ICC PCS colour adaptation: Bradford scaled so white maps on to D50
        var src = Apply(Bradford, wp);
        // von Kries scaling in cone space: each response is multiplied by dst/src, then taken back
        // to XYZ.
        var dst = Apply(Bradford, D50);
        double[] cat =
        [
            dst[0] / src[0], 0, 0,
            0, dst[1] / src[1], 0,
            0, 0, dst[2] / src[2],
        ];
        return Multiply(Multiply(Invert(Bradford), Multiply(cat, Bradford)), rgb_xyz);
    }

    internal static double[] Apply(double[] m, double[] v) =>
        [m[0] * v[0] + m[1] * v[1] + m[2] * v[2],
         m[3] * v[0] + m[4] * v[1] + m[5] * v[2],
         m[6] * v[0] + m[7] * v[1] + m[8] * v[2]];

    internal static double[] Multiply(double[] a, double[] b)
    {
        var result = new double[9];
        for (var i = 0; i < 3; i++)
            for (var j = 0; j < 3; j++)
                result[i * 3 + j] = a[i * 3] * b[j] + a[i * 3 + 1] * b[3 + j] + a[i * 3 + 2] * b[6 + j];
        return result;
    }

    internal static double[] Invert(double[] m)
    {
        var det = m[0] * (m[4] * m[8] - m[5] * m[7])
                - m[1] * (m[3] * m[8] - m[5] * m[6])
                + m[2] * (m[3] * m[7] - m[4] * m[6]);
        // Collinear primaries make the matrix singular; the exception is not caught by FromIcc.
        if (det == 0)
            throw new ArgumentException("singular colour matrix");
        var r = 1 / det;
        return
        [
            (m[4] * m[8] - m[5] * m[7]) * r, (m[2] * m[7] - m[1] * m[8]) * r, (m[1] * m[5] - m[2] * m[4]) * r,
            (m[5] * m[6] - m[3] * m[8]) * r, (m[0] * m[8] - m[2] * m[6]) * r, (m[2] * m[3] - m[0] * m[5]) * r,
            (m[3] * m[7] - m[4] * m[6]) * r, (m[1] * m[6] - m[0] * m[7]) * r, (m[0] * m[4] - m[1] * m[3]) * r,
        ];
    }
}

/// <summary>One channel of a space's tone curve: encoded 0..1 to linear 0..1.</summary>
internal sealed class TransferCurve
{
    private readonly int _function;
    private readonly double[] _p;

    private TransferCurve(int function, double[] p)
    {
        _function = function;
        _p = p;
    }

    /// <summary>
    /// Function 0 is also parametric type 0, y = x^g.
    /// </summary>
    public static TransferCurve Gamma(double g) => new(0, [g]);
    /// <summary>
    /// -1 marks a sampled table, linearly interpolated over evenly spaced inputs.
    /// </summary>
    public static TransferCurve Table(double[] t) => new(-1, t);
    public static TransferCurve Parametric(int function, double[] p) => new(function, p);

    /// <summary>sRGB, IEC61966-2.1 exactly.</summary>
    public static readonly TransferCurve Srgb = new(3, [2.4, 1 / 1.055, 0.055 / 1.055, 1 / 12.92, 0.04045]);

    /// <summary>Encoded 0..1 to linear 0..1, ICC v4 parametric form order.</summary>
    public double Linear(double x)
    {
        x = CGMath.Clamp(x, 0, 1);
        var p = _p;
        double y;
        switch (_function)
        {
            case -1:
                // With 256 entries, x = 0.5 gives position 127.5, halfway between entries 127 and
                // 128.
                var position = x * (p.Length - 1);
                var cell = (int)Math.Floor(position);
                // Only x = 1 reaches here, as x is clamped.
                if (cell >= p.Length - 1)
                    return p[^1];
                y = p[cell] + (p[cell + 1] - p[cell]) * (position - cell);
                break;
            case 0:
                y = Math.Pow(x, p[0]);
                break;
            case 1:
                y = x >= -p[2] / p[1] ? Math.Pow(p[1] * x + p[2], p[0]) : 0;
                break;
            case 2:
                y = x >= -p[2] / p[1] ? Math.Pow(p[1] * x + p[2], p[0]) + p[3] : p[3];
                break;
            case 3:
                y = x >= p[4] ? Math.Pow(p[1] * x + p[2], p[0]) : p[3] * x;
                break;
            default:
                y = x >= p[4] ? Math.Pow(p[1] * x + p[2], p[0]) + p[5] : p[3] * x + p[6];
                break;
        }
        return CGMath.Clamp(y, 0, 1);
    }
}
