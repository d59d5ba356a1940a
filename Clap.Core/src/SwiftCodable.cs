using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Clap.Core;

/// <summary>
/// Converter shell over ISwiftCodable bodies for the synthesized source-gen
/// context (mirrors CGPoint.Converter). Wins over the property's
/// <c>[JsonConverter]</c> when Read/Write runs from the generated contract.
/// </summary>
internal sealed partial class SwiftCodableConverter<T> : JsonConverter<T> where T : ISwiftCodable<T>
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => T.FromJson(JsonNode.Parse(ref reader) ?? throw new JsonException(typeof(T).Name + ": expected a value"));

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        => value.ToJson().WriteTo(writer);
}

/// <summary>
/// The shared Codable vocabulary bodies use: JsonNode-based helpers for
/// doubles, UUIDs, strict Bool/Int/String, rects as [[x,y],[w,h]], ISO8601
/// date-times, required vs absent decode, and the atomic project write.
/// </summary>
internal static class RecordingJson
{
    // One ISO8601 grammar: "yyyy-MM-dd'T'HH:mm:ss" followed by a Z or ±hh[:]mm
    // offset. Malformed strings fail the match; impossible calendar dates are
    // rejected when the date is built.
    private static readonly Regex Iso8601 = new(
        @"^(\d{4})-(\d{2})-(\d{2})T(\d{2}):(\d{2}):(\d{2})(Z|[+-]\d{2}:?\d{2})$",
        RegexOptions.CultureInvariant);

    // Presence vs null: a present null is indistinguishable from absence, so it
    // decodes as absent (lenient, matching typed Codable for these optional fields).
    public static JsonObject Keyed(JsonNode node, string what) =>
        node as JsonObject ?? throw new JsonException(what + ": expected a dictionary");
    /// <summary>
    /// Unlike Present, this reports a key holding JSON null as present.
    /// </summary>
    public static bool Contains(JsonObject o, string key) => o.ContainsKey(key); // key present, even as null
    public static JsonNode? Present(JsonObject o, string key)
        => o.TryGetPropertyValue(key, out var v) ? v : null;                    // JSON null reads as absent
    private static JsonNode Required(JsonObject o, string key)                  // absent or JSON-null throws
        => Present(o, key) ?? throw new JsonException($"No value associated with key \"{key}\".");

    public static bool TryAsDouble(JsonNode? n, out double d)                   // non-throwing
    {
        d = 0;
        if (n is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return false;
        // Parsed nodes carry a JsonElement; nodes built in code carry a CLR value, and anything
        // else falls back to reparsing its JSON text with the invariant culture.
        if (v.TryGetValue<JsonElement>(out var e)) return e.TryGetDouble(out d);
        if (v.TryGetValue<double>(out d)) return true;
        return double.TryParse(v.ToJsonString(),
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out d);
    }
    // Strict: a JSON number that is exactly integral and within Int32 range.
    public static bool TryAsInt(JsonNode? n, out int i)
    {
        i = 0;
        if (n is not JsonValue v || v.GetValueKind() != JsonValueKind.Number) return false;
        // The JsonElement path rejects 3.0 for TryGetInt32, so the double fallback below is what
        // admits integral non-literal forms such as 3.0 or 3e0.
        if (v.TryGetValue<JsonElement>(out var e) && e.TryGetInt32(out i)) return true;
        if (v.TryGetValue<int>(out i)) return true;
        // The range check runs before the cast, so 3e10 fails instead of wrapping; 2.5 fails the
        // floor test. The trailing pattern only lets the assignment sit inside the expression.
        return TryAsDouble(n, out var x) && x == Math.Floor(x)
            && x >= int.MinValue && x <= int.MaxValue && (i = (int)x) is var _ && true;
    }
    // Strict: only JSON true/false (0/1 do not coerce).
    public static bool TryAsBool(JsonNode? n, out bool b)
    {
        b = false;
        if (n is not JsonValue v) return false;
        switch (v.GetValueKind())
        {
            case JsonValueKind.True: b = true; return true;
            case JsonValueKind.False: return true;
            default: return false;
        }
    }
    public static bool TryAsString(JsonNode? n, out string s)                   // strict String case
    {
        s = "";
        // Numbers and booleans are never stringified; only a JSON string matches.
        if (n is not JsonValue v || v.GetValueKind() != JsonValueKind.String) return false;
        s = v.GetValue<string>();
        return true;
    }
    public static bool TryAsUuid(JsonNode? n, out Guid g)
    {
        g = default;
        return TryAsString(n, out var s) && TryParseUuid(s, out g);
    }
    // The ONE UUID grammar: only the hyphenated 8-4-4-4-12 form; braces and
    // parentheses are rejected
    public static bool TryParseUuid(string s, out Guid g)
        => Guid.TryParseExact(s, "D", out g);

    public static double AsDouble(JsonNode? n, string what) // throwing — a malformed value is a decode error
        => TryAsDouble(n, out var d) ? d : throw Mismatch(what, "Double");
    public static int AsInt(JsonNode? n, string what)
        => TryAsInt(n, out var i) ? i : throw Mismatch(what, "Int");
    public static bool AsBool(JsonNode? n, string what)
        => TryAsBool(n, out var b) ? b : throw Mismatch(what, "Bool");
    public static string AsString(JsonNode? n, string what)
        => TryAsString(n, out var s) ? s : throw Mismatch(what, "String");
    public static Guid AsUuid(JsonNode? n, string what)
        => TryAsUuid(n, out var g) ? g : throw Mismatch(what, "UUID");
    private static JsonException Mismatch(string what, string type) => new($"{what}: expected to decode {type}");

    // Required: absent OR JSON null throws.
    public static double DecodeDouble(JsonObject o, string key) => AsDouble(Required(o, key), key);
    public static int DecodeInt(JsonObject o, string key) => AsInt(Required(o, key), key);
    public static bool DecodeBool(JsonObject o, string key) => AsBool(Required(o, key), key);
    public static string DecodeString(JsonObject o, string key) => AsString(Required(o, key), key);
    public static Guid DecodeUuid(JsonObject o, string key) => AsUuid(Required(o, key), key);
    public static T DecodeWith<T>(JsonObject o, string key, Func<JsonNode?, T> decode) => decode(Required(o, key));

    /// <summary>
    /// A present value of the wrong type still throws; only absence or JSON null gives null.
    /// </summary>
    public static double? DoubleIfPresent(JsonObject o, string key)             // absent or JSON-null → nil
        => Present(o, key) is { } n ? AsDouble(n, key) : null;
    public static int? IntIfPresent(JsonObject o, string key)
        => Present(o, key) is { } n ? AsInt(n, key) : null;
    public static bool? BoolIfPresent(JsonObject o, string key)
        => Present(o, key) is { } n ? AsBool(n, key) : null;
    public static string? StringIfPresent(JsonObject o, string key)
        => Present(o, key) is { } n ? AsString(n, key) : null;

    /// <summary>
    /// Unlike the IfPresent family, a present value of the wrong type yields null instead of
    /// throwing.
    /// </summary>
    public static double? TryDouble(JsonObject o, string key)                   // present and non-number → nil, missing/null → nil
        => TryAsDouble(Present(o, key), out var d) ? d : null;
    public static int? TryInt(JsonObject o, string key)
        => TryAsInt(Present(o, key), out var i) ? i : null;
    public static bool? TryBool(JsonObject o, string key)
        => TryAsBool(Present(o, key), out var b) ? b : null;
    public static string? TryString(JsonObject o, string key)                   // strict String case: non-String → nil
        => TryAsString(Present(o, key), out var s) ? s : null;
    public static Guid? TryUuid(JsonObject o, string key)
        => TryAsUuid(Present(o, key), out var g) ? g : null;

    /// <summary>
    /// Only JsonException is caught; other exception types from decode still propagate.
    /// </summary>
    public static T? TryValue<T>(Func<T?> decode) where T : struct              // Swift (try? decoder.decode(...)): any decode throw → nil
    { try { return decode(); } catch (JsonException) { return null; } }
    public static T? TryRef<T>(Func<T> decode) where T : class                  // Swift (try?): any decode throw → nil
    { try { return decode(); } catch (JsonException) { return null; } }

    public static ValueArray<T> DecodeArray<T>(JsonNode? node, string what, Func<JsonNode?, T> element)
    {
        if (node is not JsonArray a) throw new JsonException(what + ": expected an array");
        var items = new T[a.Count];
        // Each element decoder sees JSON null items as null nodes, so whether they are accepted is
        // up to that decoder.
        for (var i = 0; i < items.Length; i++) items[i] = element(a[i]);
        return ValueArray<T>.Own(items);
    }
    public static JsonArray ToArray<T>(IEnumerable<T> items, Func<T, JsonNode?> element)
    {
        var a = new JsonArray();
        foreach (var item in items) a.Add(element(item));
        return a;
    }
    // Rect as the Swift diagnostic dump [[x, y], [w, h]]
    public static CGRect AsRect(JsonNode? n, string what)
    {
        // Exactly two pairs of two are required; extra or missing entries fail with the shape
        // error instead of being truncated.
        if (n is JsonArray { Count: 2 } p && p[0] is JsonArray { Count: 2 } o
            && p[1] is JsonArray { Count: 2 } s)
            return new(AsDouble(o[0], what), AsDouble(o[1], what), AsDouble(s[0], what), AsDouble(s[1], what));
        throw new JsonException(what + ": expected [[x, y], [width, height]]");
    }
    public static JsonArray FromRect(CGRect r)
        => new(new JsonArray(r.Origin.X, r.Origin.Y), new JsonArray(r.Size.Width, r.Size.Height));

    /// <summary>
    /// The ONE decode grammar: "yyyy-MM-dd'T'HH:mm:ss" then a Z or ±hh[:]mm
    /// offset, to UTC. Returns false for anything off-grammar and for
    /// out-of-range calendar components or impossible dates (Feb 29 non-leap,
    /// Feb 31).
    /// </summary>
    public static bool TryParseIso8601(string s, out DateTime utc)
    {
        utc = default;
        var m = Iso8601.Match(s);
        // Declared before the success check but only invoked after it, so Groups are never read
        // from a failed match.
        int P(int g) => int.Parse(m.Groups[g].ValueSpan, System.Globalization.CultureInfo.InvariantCulture);
        if (!m.Success) return false;
        var offset = TimeSpan.Zero;
        var zone = m.Groups[7].Value;
        if (zone != "Z")
        {
            // The regex allows an optional colon, so "+0530" and "+05:30" both reduce to four
            // digits, hours then minutes.
            var z = zone[1..].Replace(":", "", StringComparison.Ordinal);
            offset = new TimeSpan(int.Parse(z[..2], System.Globalization.CultureInfo.InvariantCulture),
                int.Parse(z[2..], System.Globalization.CultureInfo.InvariantCulture), 0);
            // Negate after building so "-05:30" becomes minus five and a half hours, not -5h +30m.
            if (zone[0] == '-') offset = -offset;
        }
        // Regex digits admit month 13 or Feb 31; the constructor throws ArgumentException
        // (including out-of-range offsets), which reads as a parse failure, not a crash.
        try { utc = new DateTimeOffset(P(1), P(2), P(3), P(4), P(5), P(6), offset).UtcDateTime; return true; }
        catch (ArgumentException) { return false; }             // impossible date
    }
    public static DateTime AsIso8601(JsonNode? n, string what)
    {
        if (!TryAsString(n, out var s) || !TryParseIso8601(s, out var d))
            throw new JsonException(what + ": expected date string to be ISO8601-formatted.");
        return d;
    }

    public static JsonNode? Parse(ReadOnlySpan<byte> utf8)                      // the one parse seam: malformed JSON is the uniform decode error
    {
        // Malformed input surfaces from these three exception types; rewrapping gives callers one
        // JsonException type to catch.
        try { return JsonNode.Parse(utf8); }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or FormatException)
        { throw new JsonException(e.Message, e); }
    }

    /// <summary>Byte-atomic save: temp file in the target's own directory, then an overwriting move.</summary>
    public static void WriteAtomically(string path, byte[] data)
    {
        var full = Path.GetFullPath(path);
        // The temp file sits in the target's own directory so the move stays on one volume; the
        // dot prefix and GUID keep it hidden-ish and distinct from concurrent saves.
        var tmp = Path.Combine(Path.GetDirectoryName(full) ?? ".", $".{Path.GetFileName(full)}.{Guid.NewGuid():N}.tmp");
        try { File.WriteAllBytes(tmp, data); File.Move(tmp, full, overwrite: true); }
        catch { try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { } throw; }
    }
}
