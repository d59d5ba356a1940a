/*
 * Declares the settings pane, billing, trial and welcome enums, plus SwiftJsonFormatting, a flags
 * set of JSON output options. SettingsPane and TrialVariant give their members lowercase JSON
 * names for string enum conversion.
 */
namespace Clap.Core;

using System.Text.Json.Serialization;

public enum SettingsPane
{
    [JsonStringEnumMemberName("general")]
    General = 0,
    [JsonStringEnumMemberName("shortcuts")]
    Shortcuts = 1,
    [JsonStringEnumMemberName("recording")]
    Recording = 2,
    [JsonStringEnumMemberName("presets")]
    Presets = 3,
    [JsonStringEnumMemberName("sharing")]
    Sharing = 4,
    [JsonStringEnumMemberName("account")]
    Account = 5,
    [JsonStringEnumMemberName("about")]
    About = 6,
}

public enum StudioBilling
{
    Monthly = 0,
    Yearly = 1,
}

public enum TrialVariant
{
    [JsonStringEnumMemberName("nocard")]
    NoCard = 0,
    [JsonStringEnumMemberName("card")]
    Card = 1,
}

public enum WelcomeReason
{
    FirstLaunch = 0,
    Relaunch = 1,
    Settings = 2,
}

/// <summary>
/// The values are powers of two, so options combine: SortedKeys | PrettyPrinted is 3, and None (0)
/// sets no option.
/// </summary>
[Flags]
public enum SwiftJsonFormatting
{
    None = 0,
    SortedKeys = 1,
    PrettyPrinted = 2,
    WithoutEscapingSlashes = 4,
}
