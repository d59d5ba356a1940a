/*
 * Immutable menu entry with an optional action, a check mark state and an optional submenu.
 */
namespace Clap.Core;

public sealed record EditorMenuItem(
    string Title, Action? Run = null, bool IsEnabled = true,
    EditorMenuItem.Mark State = EditorMenuItem.Mark.Off,
    IReadOnlyList<EditorMenuItem>? Submenu = null)
{
    public enum Mark { Off, On, Mixed }

    public static EditorMenuItem Separator => new("", IsEnabled: false);
    /// <summary>
    /// Ignores IsEnabled, so any entry with an empty title, no action and no submenu is treated as
    /// a separator.
    /// </summary>
    public bool IsSeparator => Title.Length == 0 && Run is null && Submenu is null;
}
