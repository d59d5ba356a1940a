/*
 * Typed lookups over System.Text.Json nodes that return null rather than throwing when a field is
 * absent, holds another JSON kind, or the object itself is null. The key-based overloads fetch the
 * node with o?[key] and pass it to the node-based ones. Strings builds on String, so one
 * non-string element rejects the whole list.
 */
namespace Clap.Core;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

public static class JsonRead
{
    public static string String(JsonObject o, string key) => String(o?[key]);

    public static string String(JsonNode n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String
        ? v.GetValue<string>()
        : null;

    public static bool? Bool(JsonObject o, string key) => Bool(o?[key]);

    /// <summary>
    /// Only the true and false literals map to a value, so a string such as "true" gives null.
    /// </summary>
    public static bool? Bool(JsonNode n) => n is JsonValue v
        ? v.GetValueKind() switch {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => null
        }
        : null;

    public static double? Number(JsonObject o, string key) => Number(o?[key]);

    /// <summary>
    /// When TryGetValue cannot produce a double, the raw JSON text is parsed with the invariant
    /// culture.
    /// </summary>
    public static double? Number(JsonNode n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.Number
        ? v.TryGetValue<double>(out var d) ? d : double.Parse(v.ToJsonString(), CultureInfo.InvariantCulture)
        : null;

    public static long? Int64(JsonObject o, string key)
    {
        if (o?[key] is not JsonValue v || v.GetValueKind() != JsonValueKind.Number)
        {
            return null;
        }

        if (v.TryGetValue<long>(out var i))
        {
            return i;
        }

        // Number was validated, so this parse cannot throw
        var d = Number(v).Value;
        // Numbers outside the long range saturate, so 1e19 gives long.MaxValue. Fractions truncate
        // toward zero, so 2.7 gives 2.
        return d >= long.MaxValue ? long.MaxValue : d <= long.MinValue ? long.MinValue : (long)d;
    }

    public static long? Integer(JsonNode n)
    {
        if (n is not JsonValue v || v.GetValueKind() != JsonValueKind.Number)
        {
            return null;
        }

        if (v.TryGetValue<long>(out var i))
        {
            return i;
        }

        var d = Number(v).Value;
        // Unlike Int64, this rejects non-integral and out-of-range values: 3.0 gives 3, while 3.5
        // and 1e19 give null. The 9.2e18 bound stays below long.MaxValue (about 9.22e18), so the
        // cast cannot overflow.
        return Math.Floor(d) == d && Math.Abs(d) < 9.2e18 ? (long)d : null;
    }

    /// <summary>
    /// Returns null for arrays and scalars as well as for missing keys.
    /// </summary>
    public static JsonObject Object(JsonObject o, string key) => o?[key] as JsonObject;

    /// null when the field is missing, not an array, or holds anything but strings.
    public static IReadOnlyList<string> Strings(JsonObject o, string key)
    {
        if (o?[key] is not JsonArray a)
        {
            return null;
        }

        var strings = new List<string>(a.Count);
        foreach (var node in a)
        {
            if (String(node) is not { } s)
            {
                return null;
            }

            strings.Add(s);
        }

        return strings;
    }
}
