/*
 * Project retention choices, written to JSON as 7d, 30d or forever.
 */
using System.Text.Json.Serialization;

namespace Clap.Core;

public enum ProjectRetention
{
    [JsonStringEnumMemberName("7d")] Days7,
    [JsonStringEnumMemberName("30d")] Days30,
    [JsonStringEnumMemberName("forever")] Forever,
}
