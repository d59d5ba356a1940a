/*
 * Lists the six licence tiers. Each is serialised by its snake_case string, so stored values do
 * not depend on the order of the cases.
 */
using System.Text.Json.Serialization;

namespace Clap.Core;

public enum LicenceTier
{
    [JsonStringEnumMemberName("free")] Free,
    [JsonStringEnumMemberName("studio")] Studio,
    [JsonStringEnumMemberName("lifetime")] Lifetime,
    [JsonStringEnumMemberName("all_access")] AllAccess,
    [JsonStringEnumMemberName("all_access_lifetime")] AllAccessLifetime,
    [JsonStringEnumMemberName("trial")] Trial,
}
