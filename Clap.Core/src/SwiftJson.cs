/*
 * Writes values as JSON text in the layout of Foundation's JSONEncoder, and reads them back with
 * System.Text.Json. Serializing first turns the value into a JsonNode tree, using either the
 * shared reflection options or generated type metadata. Write then walks that tree by hand,
 * applying the formatting flags: key order through FoundationKeyCompare, slash escaping, two-space
 * pretty-printing, and number text through FormatDouble. Deserializing skips that walk and calls
 * JsonSerializer directly with the same options. Helpers for Cocoa reference-date seconds and ISO
 * 8601 text follow, with converters that encode geometry as nested number arrays and UUIDs as
 * uppercase strings.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Clap.Core;

/// <summary>
/// Writes JSON the way Foundation's JSONEncoder does: optionally sorted keys, slashes escaped
/// unless asked otherwise, optional pretty-printing, and numbers in Swift's description.
/// </summary>
public static class SwiftJson
{
    private const string ReflectionWarning =
        "Finds the type's members by reflection: use the overload taking a JsonTypeInfo (SwiftJsonContext) in code that may be trimmed.";

    private static JsonSerializerOptions? _options;

    public static JsonSerializerOptions Options
    {
        [RequiresUnreferencedCode(ReflectionWarning)]
        [RequiresDynamicCode(ReflectionWarning)]
        get
        {
            // Built on the first read and reused afterwards, so every reflection-based call shares
            // one frozen instance.
            return _options ??= CreateOptions();
        }
    }

    [RequiresUnreferencedCode(ReflectionWarning)]
    [RequiresDynamicCode(ReflectionWarning)]
    private static JsonSerializerOptions CreateOptions()
    {
        // The copy keeps the context's settings but clears its generated resolver.
        var options = new JsonSerializerOptions(SwiftJsonContext.Default.Options)
        {
            TypeInfoResolver = null,
        };
        // With no resolver set, passing true lets MakeReadOnly fill in the default reflection
        // resolver before freezing the options.
        options.MakeReadOnly(true);
        return options;
    }

    /// <summary>
    /// The value goes through a JsonNode so that Write can reorder keys and recast numbers. A null
    /// value gives a null node, which WriteNode prints as "null".
    /// </summary>
    [RequiresUnreferencedCode(ReflectionWarning)]
    [RequiresDynamicCode(ReflectionWarning)]
    public static string Serialize<T>(T value, SwiftJsonFormatting formatting, JsonSerializerOptions? options = null)
        => Write(JsonSerializer.SerializeToNode(value, options ?? Options)!, formatting);

    /// <summary>Reflection-free: the shape comes from the type's generated metadata.</summary>
    public static string Serialize<T>(T value, SwiftJsonFormatting formatting, JsonTypeInfo<T> type)
        => Write(JsonSerializer.SerializeToNode(value, type)!, formatting);

    /// <summary>
    /// The bytes are the UTF-8 form of the same text Serialize returns, so all the formatting flags
    /// apply.
    /// </summary>
    [RequiresUnreferencedCode(ReflectionWarning)]
    [RequiresDynamicCode(ReflectionWarning)]
    public static byte[] SerializeToUtf8<T>(T value, SwiftJsonFormatting formatting, JsonSerializerOptions? options = null)
        => Encoding.UTF8.GetBytes(Serialize(value, formatting, options));

    /// <summary>
    /// Reading ignores every formatting flag: the text is parsed by JsonSerializer as it stands.
    /// </summary>
    [RequiresUnreferencedCode(ReflectionWarning)]
    [RequiresDynamicCode(ReflectionWarning)]
    public static T? Deserialize<T>(string json, JsonSerializerOptions? options = null)
        => JsonSerializer.Deserialize<T>(json, options ?? Options);

    [RequiresUnreferencedCode(ReflectionWarning)]
    [RequiresDynamicCode(ReflectionWarning)]
    public static T? Deserialize<T>(ReadOnlySpan<byte> utf8, JsonSerializerOptions? options = null)
        => JsonSerializer.Deserialize<T>(utf8, options ?? Options);

    /// <summary>Renders a JsonNode tree in Foundation's format.</summary>
    public static string Write(JsonNode node, SwiftJsonFormatting formatting)
    {
        var sb = new StringBuilder();
        WriteNode(sb, node, formatting, 0);
        return sb.ToString();
    }

    /// <summary>
    /// depth is the nesting level and sets the indent, two spaces per level. Pretty {"a":[1]}
    /// prints as {, newline, two spaces, "a" : [, newline, four spaces, 1, newline, two spaces, ],
    /// newline, }. An empty object or array prints its brackets with two newlines between them.
    /// </summary>
    private static void WriteNode(StringBuilder sb, JsonNode? node, SwiftJsonFormatting f, int depth)
    {
        var pretty = (f & SwiftJsonFormatting.PrettyPrinted) != 0;
        switch (node)
        {
            case null:
                sb.Append("null");
                return;
            case JsonObject obj:
                {
                    // The entries are copied into a list, so sorting never changes the node;
                    // unsorted output keeps the object's own key order.
                    var entries = obj.ToList();
                    if ((f & SwiftJsonFormatting.SortedKeys) != 0)
                        entries.Sort((a, b) => FoundationKeyCompare(a.Key, b.Key));
                    sb.Append('{');
                    if (pretty) sb.Append('\n');
                    var first = true;
                    foreach (var (key, child) in entries)
                    {
                        if (!first) sb.Append(pretty ? ",\n" : ",");
                        first = false;
                        if (pretty) sb.Append(' ', 2 * (depth + 1));
                        WriteString(sb, key, f);
                        // Pretty output separates a key from its value with " : ", spaces on both
                        // sides; compact output uses a bare colon.
                        sb.Append(pretty ? " : " : ":");
                        WriteNode(sb, child, f, depth + 1);
                    }
                    if (pretty)
                    {
                        sb.Append('\n');
                        sb.Append(' ', 2 * depth);
                    }
                    sb.Append('}');
                    return;
                }
            case JsonArray arr:
                sb.Append('[');
                if (pretty) sb.Append('\n');
                var firstItem = true;
                foreach (var child in arr)
                {
                    if (!firstItem) sb.Append(pretty ? ",\n" : ",");
                    firstItem = false;
                    if (pretty) sb.Append(' ', 2 * (depth + 1));
                    WriteNode(sb, child, f, depth + 1);
                }
                if (pretty)
                {
                    sb.Append('\n');
                    sb.Append(' ', 2 * depth);
                }
                sb.Append(']');
                return;
            case JsonValue value:
                WriteValue(sb, value, f);
                return;
        }
    }

    private static void WriteValue(StringBuilder sb, JsonValue value, SwiftJsonFormatting f)
    {
        switch (value.GetValueKind())
        {
            case JsonValueKind.String:
                WriteString(sb, value.GetValue<string>(), f);
                return;
            case JsonValueKind.True:
                sb.Append("true");
                return;
            case JsonValueKind.False:
                sb.Append("false");
                return;
            case JsonValueKind.Null:
                sb.Append("null");
                return;
            // A number that reads as a double but as none of long, int or ulong is printed by
            // FormatDouble; otherwise its written text decides.
            case JsonValueKind.Number:
                // Doubles get Swift's description; other numbers keep their written text
                // unless it carries a fraction or an exponent.
                if (value.TryGetValue<double>(out var d)
                    && !value.TryGetValue<long>(out _) && !value.TryGetValue<int>(out _)
                    && !value.TryGetValue<ulong>(out _))
                {
                    sb.Append(FormatDouble(d));
                    return;
                }
                // Integral text such as "100" is kept as written. Text with a fraction or exponent
                // is parsed and reformatted: "1.0" becomes the double 1, which FormatDouble prints
                // as "1".
                var text = value.ToJsonString();
                if (text.Contains('.') || text.Contains('e') || text.Contains('E'))
                {
                    sb.Append(FormatDouble(double.Parse(text, CultureInfo.InvariantCulture)));
                    return;
                }
                sb.Append(text);
                return;
            default:
                sb.Append(value.ToJsonString());
                return;
        }
    }

    private static void WriteString(StringBuilder sb, string s, SwiftJsonFormatting f)
    {
        sb.Append('"');
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                // Slashes become \/ unless WithoutEscapingSlashes is set.
                case '/': sb.Append((f & SwiftJsonFormatting.WithoutEscapingSlashes) != 0 ? "/" : "\\/"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    // Foundation escapes controls as lowercase \u00xx; everything else goes through raw (no \u fallback)
                    if (ch < 0x20) sb.Append("\\u00").Append(((int)ch).ToString("x2", CultureInfo.InvariantCulture));
                    else sb.Append(ch);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>
    /// Swift's Double.description: the shortest digits that round-trip, in fixed or exponent
    /// layout by magnitude.
    /// </summary>
    public static string FormatDouble(double v)
    {
        // NaN and the infinities print as the bare words below, which are not valid JSON numbers.
        if (double.IsNaN(v)) return "nan";
        if (double.IsPositiveInfinity(v)) return "inf";
        if (double.IsNegativeInfinity(v)) return "-inf";
        // Zero keeps its sign: negative zero prints as "-0".
        if (v == 0) return double.IsNegative(v) ? "-0" : "0";

        // The E16 text is returned only if no nonzero digit is found below.
        var sci = v.ToString("E16", CultureInfo.InvariantCulture);
        var shortest = v.ToString("R", CultureInfo.InvariantCulture);
        // The sign is taken off so that only digits are counted; it is put back at the end.
        var negative = shortest.StartsWith('-');
        if (negative) shortest = shortest[1..];
        // The magnitude decides the layout, never the rendering above: a value close to a power
        // of ten can print both ways
        var ePos = shortest.IndexOfAny(['E', 'e']);
        int exp10;
        string mantissa;
        if (ePos >= 0)
        {
            mantissa = shortest[..ePos];
            exp10 = int.Parse(shortest[(ePos + 1)..], CultureInfo.InvariantCulture);
        }
        else { mantissa = shortest; exp10 = 0; }

        // Fixed layout down to magnitude -4, exponent layout below that
        var dot = mantissa.IndexOf('.');
        var whole = dot >= 0 ? mantissa[..dot] : mantissa;
        var frac = dot >= 0 ? mantissa[(dot + 1)..] : "";
        var digitsAll = (whole + frac).TrimStart('0');
        // lead counts the zeros before the first significant digit. For "0.0001" the joined digits
        // are "00001", so lead is 4.
        var lead = (whole + frac).Length - digitsAll.Length;     // zero digits leading the mantissa
        // For "0.0001": whole has length 1 and lead is 4, so magnitude = 1 - 1 - 4 + 0 = -4, which
        // stays in fixed layout. "1E-05" gives magnitude -5, which goes to exponent layout.
        var magnitude = whole.Length - 1 - lead + exp10;         // power of ten of the first digit
        var digits = digitsAll.TrimEnd('0');
        string s;
        if (digits.Length == 0) return sci;                       // unreachable for a nonzero finite double
        else if (magnitude < -4 || magnitude >= 16)
        {
            // For "1.5E+20" the digits are "15" and the magnitude is 20, giving "1.5e+20"; 1e16
            // gives "1e+16".
            var mant = digits.Length == 1 ? digits : digits[0] + "." + digits[1..];
            // The exponent has at least two digits: 5 prints as 05, while 300 stays 300.
            s = mant + "e" + (magnitude < 0 ? "-" : "+") + Math.Abs(magnitude).ToString("00", CultureInfo.InvariantCulture);
        }
        else if (magnitude < 0) s = "0." + new string('0', -magnitude - 1) + digits;
        else if (digits.Length <= magnitude + 1) s = digits + new string('0', magnitude + 1 - digits.Length);
        else s = digits[..(magnitude + 1)] + "." + digits[(magnitude + 1)..];
        // Fixed layout examples: 1200 has digits "12" and magnitude 3, so it is padded to "1200";
        // 123.45 has magnitude 2 and splits into "123.45".
        return negative ? "-" + s : s;
    }

    /// <summary>
    /// Key ordering in the manner of Foundation's sorted keys: case folding, then numbers by
    /// value, then a case-sensitive ordinal tie-break.
    /// </summary>
    public static int FoundationKeyCompare(string a, string b)
    {
        // The two strings are walked in step. ia and ib can drift apart, because digit runs of
        // different lengths are each consumed whole.
        var ia = 0;
        var ib = 0;
        while (ia < a.Length && ib < b.Length)
        {
            if (char.IsAsciiDigit(a[ia]) && char.IsAsciiDigit(b[ib]))
            {
                var sa = ia;
                var sb = ib;
                while (ia < a.Length && char.IsAsciiDigit(a[ia])) ia++;
                while (ib < b.Length && char.IsAsciiDigit(b[ib])) ib++;
                var da = a[sa..ia].TrimStart('0');
                var db = b[sb..ib].TrimStart('0');
                // Numbers compare by value: "007" against "10" trims to "7" against "10", and the
                // shorter run sorts first, so item2 sorts before item10.
                if (da.Length != db.Length) return da.Length < db.Length ? -1 : 1;   // longer digit string wins, leading zeros set aside
                var c = string.CompareOrdinal(da, db);
                if (c != 0) return c < 0 ? -1 : 1;
                // Runs of equal value, such as "01" and "1", continue the walk; the leading zeros
                // matter only in the final ordinal tie-break.
                continue;
            }
            // Letters are folded one character at a time, so "B" sorts after "a".
            var ca = char.ToLowerInvariant(a[ia]);
            var cb = char.ToLowerInvariant(b[ib]);
            if (ca != cb) return ca < cb ? -1 : 1;
            ia++;
            ib++;
        }
        // When one string runs out first, the one with less left over comes first: "ab" before
        // "abc".
        var remA = a.Length - ia;
        var remB = b.Length - ib;
        if (remA != remB) return remA < remB ? -1 : 1;
        // Ties that differ only in case or leading zeros fall back to ordinal order, so "A" sorts
        // before "a" and "a01" before "a1".
        var ordinal = string.CompareOrdinal(a, b);
        return ordinal < 0 ? -1 : ordinal > 0 ? 1 : 0;
    }

    /// <summary>
    /// The epoch that the reference-second helpers count from, fixed in UTC.
    /// </summary>
    private static readonly DateTime ReferenceDate = new(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>Seconds since the Cocoa reference date.</summary>
    public static double ToReferenceSeconds(DateTime utc) => (utc.ToUniversalTime() - ReferenceDate).TotalSeconds;

    /// <summary>Rounded to the nearest tick.</summary>
    public static DateTime FromReferenceSeconds(double seconds)
        => ReferenceDate.AddTicks((long)Math.Round(seconds * 1e7));

    /// <summary>
    /// Seconds are truncated, not rounded: a time of 12:34:56.789 prints as 12:34:56Z. A value of
    /// Unspecified kind is treated as local time by ToUniversalTime.
    /// </summary>
    public static string ToIso8601(DateTime utc) => utc.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>Also accepts fractional seconds.</summary>
    public static bool TryParseIso8601(string s, out DateTime utc) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out utc);
}

/// <summary>Encodes a point as [x, y].</summary>
public sealed class CGPointJsonConverter : JsonConverter<CGPoint>
{
    public override CGPoint Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ReadNumbers requires the reader to be on the StartArray token and leaves it on the
        // EndArray token, as a converter's Read must.
        var v = SwiftJsonArrays.ReadNumbers(ref reader, 2);
        return new CGPoint(v[0], v[1]);
    }

    /// <summary>
    /// When the output passes through SwiftJson.Write, these numbers are then rendered by
    /// WriteValue.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, CGPoint value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.X);
        writer.WriteNumberValue(value.Y);
        writer.WriteEndArray();
    }
}

/// <summary>
/// Encodes a size as [width, height], in the same layout as a point.
/// </summary>
public sealed class CGSizeJsonConverter : JsonConverter<CGSize>
{
    public override CGSize Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var v = SwiftJsonArrays.ReadNumbers(ref reader, 2);
        return new CGSize(v[0], v[1]);
    }

    public override void Write(Utf8JsonWriter writer, CGSize value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        writer.WriteNumberValue(value.Width);
        writer.WriteNumberValue(value.Height);
        writer.WriteEndArray();
    }
}

/// <summary>
/// Encodes a rectangle as [[x, y], [width, height]]: [[1,2],[3,4]] has origin (1, 2) and size (3,
/// 4).
/// </summary>
public sealed class CGRectJsonConverter : JsonConverter<CGRect>
{
    public override CGRect Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("CGRect: expected [[x,y],[w,h]]");
        // Moves onto the first inner array's StartArray.
        reader.Read();
        var p = SwiftJsonArrays.ReadNumbers(ref reader, 2);
        // Moves past the first inner EndArray onto the second inner array.
        reader.Read();
        var s = SwiftJsonArrays.ReadNumbers(ref reader, 2);
        // Moves onto the outer EndArray; any third element fails the check below.
        reader.Read();
        if (reader.TokenType != JsonTokenType.EndArray) throw new JsonException("CGRect: expected ]");
        return new CGRect(p[0], p[1], s[0], s[1]);
    }

    public override void Write(Utf8JsonWriter writer, CGRect value, JsonSerializerOptions options)
    {
        writer.WriteStartArray();
        writer.WriteStartArray();
        writer.WriteNumberValue(value.Origin.X);
        writer.WriteNumberValue(value.Origin.Y);
        writer.WriteEndArray();
        writer.WriteStartArray();
        writer.WriteNumberValue(value.Size.Width);
        writer.WriteNumberValue(value.Size.Height);
        writer.WriteEndArray();
        writer.WriteEndArray();
    }
}

/// <summary>UUID encodes and parses as the uppercase canonical string.</summary>
public sealed class SwiftUuidJsonConverter : JsonConverter<Guid>
{
    /// <summary>
    /// A JSON null token yields a null string, which is turned into a JsonException here.
    /// </summary>
    public override Guid Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => Guid.Parse(reader.GetString() ?? throw new JsonException("UUID: expected a string"));

    /// <summary>
    /// The hyphenated 36-character form, uppercased.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, Guid value, JsonSerializerOptions options)
        => writer.WriteStringValue(value.ToString("D").ToUpperInvariant());
}

internal static class SwiftJsonArrays
{
    /// <summary>
    /// Reads an array of exactly count numbers as doubles; a non-number element throws.
    /// </summary>
    public static double[] ReadNumbers(ref Utf8JsonReader reader, int count)
    {
        if (reader.TokenType != JsonTokenType.StartArray) throw new JsonException("expected an array of numbers");
        var values = new double[count];
        for (var i = 0; i < count; i++)
        {
            reader.Read();
            if (reader.TokenType != JsonTokenType.Number) throw new JsonException("expected a number");
            values[i] = reader.GetDouble();
        }
        // After the last wanted number the array must close, so [1,2,3] with a count of 2 throws
        // "expected ]".
        reader.Read();
        if (reader.TokenType != JsonTokenType.EndArray) throw new JsonException("expected ]");
        return values;
    }
}
