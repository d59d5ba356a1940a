/*
 * Immutable records describing one settings row and its optional icon, compared by value.
 */
namespace Clap.Core;

public sealed record SettingsRow(
    string Id,
    string Title,
    string? Note = null,
    SettingsControl? Control = null,
    SettingsIcon? Icon = null,
    bool Emphasis = false);

/// <summary>
/// The icon kinds are nested sealed records that callers tell apart by type.
/// </summary>
public abstract record SettingsIcon
{
    public sealed record Glyph(string Code) : SettingsIcon;
    public sealed record Initial(string Letter) : SettingsIcon;
}
