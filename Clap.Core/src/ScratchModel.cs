using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>A Scratch color with components in the range 0 ... 1.</summary>
[JsonConverter(typeof(ScratchColorJsonConverter))]
public record struct ScratchColor(double R, double G, double B, double A = 1)
{
    /// <summary>Creates a color from a packed 0xRRGGBB value.</summary>
    public ScratchColor(uint hex, double alpha = 1)
        : this(((hex >> 16) & 0xFF) / 255.0, ((hex >> 8) & 0xFF) / 255.0, (hex & 0xFF) / 255.0, alpha)
    {
    }

    /// <summary>Parses #RRGGBB or #RRGGBBAA.</summary>
    public static ScratchColor? FromHex(string text)
    {
        // Only tabs and Unicode space separators are trimmed, so a newline or carriage return
        // around the text stays in place and makes the length or digit check fail.
        var value = TrimWhitespaces(text);
        if (value.StartsWith('#'))
            value = value[1..];
        // The length is checked after the leading '#' is removed, so "#FFF" and other three-digit
        // short forms are rejected and give null.
        if (value.Length is not (6 or 8))
            return null;
        var unsigned = 0ul;
        // Accumulating in a ulong means eight digits never overflow. A leading sign counts toward
        // the length, so "+FFFFF" passes the length check and parses as five digits.
        if (!TryParseHex(value, out unsigned))
            return null;
        // With eight digits the low byte is alpha. For example, 0x80FF00CC gives RGB 0x80FF00 and
        // alpha 0xCC / 255, which is about 0.8.
        return value.Length is 6
            ? new ScratchColor((uint)unsigned)
            : new ScratchColor((uint)(unsigned >> 8), (unsigned & 0xFF) / 255.0);
    }

    private static string TrimWhitespaces(string text)
    {
        var start = 0;
        var end = text.Length;
        while (start < end && IsSpace(text[start]))
            start++;
        while (end > start && IsSpace(text[end - 1]))
            end--;
        return text[start..end];

        static bool IsSpace(char c) =>
            c == '\t' || char.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator;
    }

    /// <summary>Parses hexadecimal digits with an optional sign; a minus sign is only accepted for zero.</summary>
    private static bool TryParseHex(string s, out ulong value)
    {
        value = 0;
        var negative = false;
        var i = 0;
        if (s.Length > 0 && (s[0] is '+' or '-'))
        {
            negative = s[0] is '-';
            i = 1;
        }
        if (i == s.Length)
            return false;
        while (i < s.Length)
        {
            var digit = HexDigit(s[i]);
            if (digit < 0)
                return false;
            value = value * 16 + (ulong)digit;
            i++;
        }
        // A minus sign is accepted only when every digit is zero, so "-00000" parses as black and
        // any other negative value is rejected.
        return !negative || value == 0;
    }

    private static int HexDigit(char c) => c switch
    {
        >= '0' and <= '9' => c - '0',
        >= 'a' and <= 'f' => c - 'a' + 10,
        >= 'A' and <= 'F' => c - 'A' + 10,
        _ => -1,
    };

    /// <summary>
    /// #RRGGBB, or #RRGGBBAA when translucent.
    /// </summary>
    public readonly string Hex =>
        "#" + Hexed(R) + Hexed(G) + Hexed(B) + (A < 1 ? Hexed(A) : "");

    /// <summary>
    /// Components are clamped before scaling, so out-of-range values still give two digits. For
    /// example, 0.5 * 255 = 127.5 gives "80" or "7F" depending on how CGMath.Rounded treats halves.
    /// </summary>
    internal static string Hexed(double v) =>
        ((int)CGMath.Rounded(CGMath.Clamp(v, 0, 1) * 255)).ToString("X2", CultureInfo.InvariantCulture);

    /// <summary>With another Alpha value.</summary>
    public readonly ScratchColor WithAlpha(double alpha) => this with { A = alpha };

    /// <summary>Perceived luminance from 0 to 1, so dark or light can be told apart.</summary>
    public readonly double Luminance => 0.2126 * R + 0.7152 * G + 0.0722 * B;

    /// <summary>How much of the color is actually present, from 0 (grey) to 1 (pure).</summary>
    public readonly double Saturation
    {
        get
        {
            var maxChannel = Math.Max(Math.Max(R, G), B);
            var minChannel = Math.Min(Math.Min(R, G), B);
            // A black color has a maximum channel of zero, and it reports saturation zero so the
            // division never happens.
            return maxChannel is 0 ? 0 : (maxChannel - minChannel) / maxChannel;
        }
    }

    /// <summary>The color as shown in a document: a nearly grey color that would disappear
    /// against the page, near black on a dark page or near white on a light one, is inverted.
    /// All other colors are left untouched.</summary>
    public readonly ScratchColor Shown(bool dark)
    {
        // A NaN saturation fails the negated test as well, so such a color is returned unchanged
        // rather than being inverted.
        if (!(Saturation < 0.2))
            return this;
        // Near-black ink on a dark page is mapped to near white. For example, 0x1D1D1F (about
        // 0.114) maps to roughly 0.86, and blue is lifted by 0.01 less than red and green.
        if (dark && Luminance < 0.22)
            return new ScratchColor(1 - R * 0.9 - 0.04, 1 - G * 0.9 - 0.04, 1 - B * 0.9 - 0.03, A);
        // Near-white ink on a light page is flipped and lifted to a dark grey. White becomes 0.11,
        // 0.11, 0.12, and alpha is kept.
        if (!dark && Luminance > 0.86)
            return new ScratchColor(1 - R + 0.11, 1 - G + 0.11, 1 - B + 0.12, A);
        return this;
    }

    /// <summary>
    /// The value t is not clamped, so values outside 0 ... 1 extrapolate past either color, and the
    /// components can leave the range 0 ... 1.
    /// </summary>
    public readonly ScratchColor Mixed(ScratchColor other, double t) => new(
        R + (other.R - R) * t,
        G + (other.G - G) * t,
        B + (other.B - B) * t,
        A + (other.A - A) * t);
}

/// <summary>Named colors.</summary>
public static class ScratchPalette
{
    public static ScratchColor Background(bool dark) => dark
        ? new ScratchColor(0x141414)
        : new ScratchColor(0xF7F7F5);

    public static ScratchColor Grid(bool dark) => dark
        ? new ScratchColor(0xFFFFFF, 0.15)
        : new ScratchColor(0x000000, 0.15);

    public static readonly ScratchColor Ink = new(0x1D1D1F);

    public static readonly IReadOnlyList<(string Name, ScratchColor Color)> Colors =
    [
        ("Ink", Ink),
        ("Red", new ScratchColor(0xFF453A)),
        ("Orange", new ScratchColor(0xFF9F0A)),
        ("Yellow", new ScratchColor(0xFFD60A)),
        ("Green", new ScratchColor(0x30D158)),
        ("Blue", new ScratchColor(0x0A84FF)),
        ("Purple", new ScratchColor(0xBF5AF2)),
    ];

    /// <summary>A light sticky-note yellow.</summary>
    public static readonly ScratchColor Sticky = new(0xFFE27A);
}

public static class ScratchModelExtensions
{
    /// <summary>
    /// These arrays are indexed by the enum's integer value, so each one must have one entry per
    /// ScratchSize, in declaration order. An undefined size value throws IndexOutOfRangeException.
    /// </summary>
    private static readonly string[] SizeNames = ["Small", "Medium", "Large", "Extra large"];
    private static readonly double[] PenWidths = [2.2, 4, 7, 12];
    private static readonly double[] MarkerWidths = [10, 16, 26, 40];
    private static readonly double[] LineWidths = [1.5, 2.5, 4, 6.5];
    private static readonly double[] TextSizes = [16, 24, 36, 56];
    private static readonly double[] StickySizes = [14, 18, 26, 36];

    extension(ScratchSize size)
    {
        public string Name => SizeNames[size.Index];
        public int Index => (int)size;
        public double Pen => PenWidths[size.Index];
        public double Marker => MarkerWidths[size.Index];
        public double Line => LineWidths[size.Index];
        public double Text => TextSizes[size.Index];
        public double Sticky => StickySizes[size.Index];
    }

    extension(ScratchKind kind)
    {
        /// <summary>Shapes, including polygons.</summary>
        public bool IsShape => kind is >= ScratchKind.Rectangle and <= ScratchKind.Bubble;

        public bool IsStroke => kind is ScratchKind.Pen or ScratchKind.Marker;

        // Every kind declared from Image through Measure counts as boxed, so the enum order
        // matters here as well.
        public bool HasBox => kind.IsShape
            || (kind is >= ScratchKind.Image and <= ScratchKind.Measure);

        /// <summary>Kinds that hold text.</summary>
        public bool HoldsText => kind.IsShape
            || kind is ScratchKind.Text or ScratchKind.Sticky or ScratchKind.Spotlight;

        public bool IsRedaction => kind is ScratchKind.Blur or ScratchKind.Pixelate;

        public bool NeedsPicture => kind.IsRedaction
            || kind is ScratchKind.Spotlight or ScratchKind.Measure;

        /// <summary>Kinds that can be turned.</summary>
        public bool Turns => !kind.NeedsPicture
            && kind is not ScratchKind.Ellipse;

        public bool IsTwoPoint => kind is ScratchKind.Line or ScratchKind.Measure;
    }
}

/// <summary>How a stroked or outlined item is drawn.</summary>
[JsonConverter(typeof(ScratchStyleJsonConverter))]
public record struct ScratchStyle
{
    public ScratchColor Color { get; set; } = ScratchPalette.Ink;
    public ScratchSize Size { get; set; } = ScratchSize.M;
    public ScratchFill Fill { get; set; } = ScratchFill.None;
    public ScratchDash Dash { get; set; } = ScratchDash.Solid;
    public double Opacity { get; set; } = 1;
    public bool Rounded { get; set; } = true;
    public double? FontSize { get; set; }
    public ScratchFont Font { get; set; } = ScratchFont.Sans;
    public ScratchAlign Align { get; set; } = ScratchAlign.Left;
    public ScratchHead StartHead { get; set; } = ScratchHead.None;
    public ScratchHead EndHead { get; set; } = ScratchHead.Arrow;
    public bool Shadow { get; set; }
    public ScratchTextLook TextLook { get; set; } = ScratchTextLook.Plain;

    public ScratchStyle()
    {
    }

    /// <summary>The corner radius, zero when the corners are not rounded.</summary>
    public readonly double Radius => Rounded ? 4 + Size.Line * 2 : 0;
}

/// <summary>A location with an extra position value P, 0.5 by default.</summary>
[JsonConverter(typeof(ScratchPointJsonConverter))]
public record struct ScratchPoint(double X, double Y, double P = 0.5)
{
    public ScratchPoint(CGPoint point, double p = 0.5) : this(point.X, point.Y, p)
    {
    }

    /// <summary>Rounds to two decimals.</summary>
    internal static double Hundredths(double v) => CGMath.Rounded(v * 100) / 100;

    public readonly CGPoint Cg => new(X, Y);
}

/// <summary>Binds something to the item with the given identifier at an anchor point;
/// Exact marks an exact binding.</summary>
[JsonConverter(typeof(ScratchBindingJsonConverter))]
public record struct ScratchBinding(
    Guid Item,
    CGPoint Anchor,
    bool Exact = false);
