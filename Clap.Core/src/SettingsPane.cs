namespace Clap.Core;

/// <summary>Display metadata for <see cref="SettingsPane"/>.</summary>
public static class SettingsPaneExtensions
{
    /// <summary>Stable raw value of the pane.</summary>
    public static string RawValue(this SettingsPane p) => SwiftRawValue.Of(p);

    /// <summary>Capitalized pane title shown in the sidebar.</summary>
    public static string Title(this SettingsPane p)
    {
        // Assumes every raw value is non-empty; an empty one would make raw[0] throw.
        string raw = p.RawValue();
        return char.ToUpperInvariant(raw[0]) + raw.Substring(1);
    }
}
