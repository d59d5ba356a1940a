/*
 * Recording length limits, written to JSON as short strings such as 5m or 2h; None is written as
 * none.
 */
using System.Text.Json.Serialization;

namespace Clap.Core;

public enum RecordingLimit
{
    [JsonStringEnumMemberName("5m")] Minutes5,
    [JsonStringEnumMemberName("15m")] Minutes15,
    [JsonStringEnumMemberName("30m")] Minutes30,
    [JsonStringEnumMemberName("60m")] Minutes60,
    [JsonStringEnumMemberName("2h")] Hours2,
    [JsonStringEnumMemberName("none")] None,
}
