namespace Clap.Core;

/// <summary>
/// One itemized block on the settings page. Nouns (<see cref="Header"/>, <see cref="Note"/>,
/// <see cref="Aside"/>) and choices (<see cref="Primary"/>, <see cref="TryIt"/>) share one
/// vocabulary, so the page can be rebuilt from data alone.
/// </summary>
public abstract record SettingsItem
{
    /// <summary>Title block: the settings name and an optional one-line subtitle.</summary>
    public sealed record Title(string Text, string? Subtitle = null) : SettingsItem;

    /// <summary>
    /// Screen hero: the product <see cref="Name"/>, its release <see cref="Version"/> and an
    /// optional byline.
    /// </summary>
    public sealed record Hero(string Name, string Version, string? Byline) : SettingsItem;

    /// <summary>A section label, optionally shown as locked.</summary>
    public sealed record Header(string Text, bool Locked) : SettingsItem;

    /// <summary>The primary action of the page.</summary>
    public sealed record Primary(SettingsControl.Button Button) : SettingsItem;

    /// <summary>
    /// Body of a row-kind block: one row per entry, with the control on the left and the label
    /// on the right.
    /// </summary>
    public sealed record Group(IReadOnlyList<SettingsRow> Rows) : SettingsItem;

    /// <summary>Body copy that wraps to the block width.</summary>
    public sealed record Note(string Text) : SettingsItem;

    /// <summary>A short remark drawn together with a control.</summary>
    public sealed record Aside(string Text, SettingsControl Control) : SettingsItem;

    /// <summary>The named shortcuts as keycap rows with the job beside them, plus an optional caption.</summary>
    public sealed record KeyLine(IReadOnlyList<(string Key, string Job)> Keys,
                                 string? Caption = null) : SettingsItem;

    /// <summary>
    /// A try-it preview: heading, keys to press, detail text, its look and an accompanying button.
    /// </summary>
    public sealed record TryIt(string Heading, string Keys, string Detail,
                               WelcomeContent.TryLook Look,
                               SettingsControl.Button Button) : SettingsItem;
}
