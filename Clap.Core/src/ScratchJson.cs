using System.Text;
using System.Text.Json;

namespace Clap.Core;

/// <summary>
/// Manual JSON decode toolkit for the scratchpad `.cap` document: required
/// keys, null == absent, strict numeric Double/Int, finite-only values.
/// A leading UTF-8 BOM is skipped.
/// </summary>
internal static class ScratchJson {
    // --- object access ---

    /// <summary>Key present with a non-null value (null == absent).</summary>
    public static bool TryGetPresent(JsonElement obj, string key, out JsonElement value) {
        // A JSON null value counts the same as a missing key, and the out value is reset to
        // default.
        if (obj.TryGetProperty(key, out value) && value.ValueKind != JsonValueKind.Null) return true;
        value = default;
        return false;
    }

    /// <summary>Required key (key-NOT-FOUND message). null passes through.</summary>
    public static JsonElement Required(JsonElement obj, string key)
        => obj.TryGetProperty(key, out var v)
            ? v
            : throw new JsonException($"No value associated with key \"{key}\".");

    public static void RequireObject(JsonElement e) {
        if (e.ValueKind != JsonValueKind.Object)
            throw new JsonException("Expected to decode a dictionary.");
    }

    // --- typed leaves ---

    public static double Double(JsonElement e)
        => e.ValueKind == JsonValueKind.Number && e.TryGetDouble(out double v) && double.IsFinite(v)
            ? v
            : throw new JsonException("Expected to decode Double.");

    /// <summary>Int: Int32-exact numbers, or integral Double (1e1 is 10).</summary>
    public static int Int(JsonElement e) {
        if (e.ValueKind == JsonValueKind.Number) {
            if (e.TryGetInt32(out int v)) return v;
            // Accepts a number written with a fraction or exponent only if it is exactly integral
            // and inside Int32. For example, 1e1 gives 10, while 1.5 or 3e10 throws.
            if (e.TryGetDouble(out double d) && double.IsFinite(d) && Math.Floor(d) == d
                && d >= int.MinValue && d <= int.MaxValue) return (int)d;
        }
        throw new JsonException("Expected to decode Int.");
    }

    public static bool Bool(JsonElement e) => e.ValueKind switch {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw new JsonException("Expected to decode Bool.")
    };

    public static string String(JsonElement e)
        => e.ValueKind == JsonValueKind.String ? e.GetString()! : throw new JsonException("Expected to decode String.");

    /// <summary>UUID: exactly 36 chars in the hyphenated form.</summary>
    public static Guid Uuid(JsonElement e) {
        string s = String(e);
        // The length check and format "D" together require the hyphenated 8-4-4-4-12 form, so
        // braced or bare-hex GUIDs are rejected.
        if (s.Length == 36 && Guid.TryParseExact(s, "D", out var g)) return g;
        throw new JsonException("Attempted to decode UUID from invalid UUID string.");
    }

    // --- CGPoint/CGSize/CGRect unkeyed containers ---

    public static CGPoint Point(JsonElement e) { var p = Pair(e); return new(p.Item1, p.Item2); }

    public static CGSize Size(JsonElement e) { var p = Pair(e); return new(p.Item1, p.Item2); }

    public static CGRect Rect(JsonElement e) {
        var kids = Unkeyed(e, 2);
        return new(Point(kids[0]), Size(kids[1]));
    }

    private static (double, double) Pair(JsonElement e) { var kids = Unkeyed(e, 2); return (Double(kids[0]), Double(kids[1])); }

    /// <summary>Unkeyed container accessor: first N children or throw.</summary>
    public static JsonElement[] Unkeyed(JsonElement e, int count) {
        if (e.ValueKind != JsonValueKind.Array)
            throw new JsonException("Expected to decode an array.");
        // Extra trailing elements are allowed and ignored. Only a short array fails.
        if (e.GetArrayLength() < count)
            throw new JsonException("Unkeyed container is at end.");
        var kids = new JsonElement[count];
        int k = 0;
        foreach (var child in e.EnumerateArray()) {   // stop at need
            if (k == count) break;
            kids[k++] = child;
        }
        return kids;
    }

    /// <summary>Parses the document, skipping a leading UTF-8 BOM.</summary>
    public static JsonDocument Parse(ReadOnlyMemory<byte> utf8) {
        var span = utf8.Span;
        // The BOM is skipped so the three bytes are not treated as invalid JSON.
        if (span.Length >= 3 && span[0] == 0xEF && span[1] == 0xBB && span[2] == 0xBF) utf8 = utf8[3..];
        return JsonDocument.Parse(utf8);   // default options: strict RFC 8259, depth 64, no comments
    }

    // --- encode helpers ---

    public static void WritePoint(Utf8JsonWriter w, CGPoint p) { w.WriteStartArray(); w.WriteNumberValue(p.X); w.WriteNumberValue(p.Y); w.WriteEndArray(); }
    public static void WriteSize(Utf8JsonWriter w, CGSize s) { w.WriteStartArray(); w.WriteNumberValue(s.Width); w.WriteNumberValue(s.Height); w.WriteEndArray(); }
    public static void WriteRect(Utf8JsonWriter w, CGRect r) { w.WriteStartArray(); WritePoint(w, r.Origin); WriteSize(w, r.Size); w.WriteEndArray(); }
    public static void WriteUuid(Utf8JsonWriter w, Guid g) => w.WriteStringValue(UuidString(g));

    /// <summary>UUID strings are uppercased on encode.</summary>
    public static string UuidString(Guid g) => g.ToString("D").ToUpperInvariant();

    /// <summary>Swift String(Double) description: integral within range as "N.0", else shortest.</summary>
    public static string SwiftDescription(double v) {
        string s = SwiftJson.FormatDouble(v);     // shortest round-trip, Swift-mantissa shaped
        // For example, 3 is formatted as "3" and becomes "3.0". A value with an exponent, like
        // "1e+20", is left as it is.
        if (double.IsFinite(v) && s.IndexOfAny(['.', 'e']) < 0) s += ".0";
        return s;
    }
}
