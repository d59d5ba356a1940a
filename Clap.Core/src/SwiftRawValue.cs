using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>
/// A Swift enum's raw value for a C# enum case: the case's [JsonStringEnumMemberName] when it has
/// one, else its name with the first letter lowered (Swift's own case name).
/// </summary>
public static class SwiftRawValue
{
    private static readonly ConcurrentDictionary<Type, (Enum Value, string Raw)[]> Tables = new();

    private static (Enum Value, string Raw)[] Table(Type type) => Tables.GetOrAdd(type, static t =>
        t.GetFields(BindingFlags.Public | BindingFlags.Static)
            .OrderBy(f => f.MetadataToken)
            .Select(f => ((Enum)f.GetValue(null)!,
                f.GetCustomAttribute<JsonStringEnumMemberNameAttribute>()?.Name
                    ?? char.ToLowerInvariant(f.Name[0]) + f.Name[1..]))
            .ToArray());

    /// <summary>The raw value; a value that is no declared case gives its number.</summary>
    public static string Of<T>(T value) where T : struct, Enum
    {
        foreach (var (v, raw) in Table(typeof(T)))
            if (v.Equals(value)) return raw;
        return Convert.ToInt64(value).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The case with this raw value (exact, case-sensitive), or null.</summary>
    public static T? Parse<T>(string? raw) where T : struct, Enum
    {
        if (raw is null) return null;
        foreach (var (v, r) in Table(typeof(T)))
            if (r == raw) return (T)v;
        return null;
    }

    /// <summary>Every case in declaration order.</summary>
    public static T[] AllCases<T>() where T : struct, Enum =>
        Table(typeof(T)).Select(e => (T)e.Value).ToArray();
}
