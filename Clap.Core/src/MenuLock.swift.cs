using System;

namespace Clap.Core;

/// The lock on a menu item, a presentation of `Gate` for menus.
public static class MenuLock
{
    /// Three spaces, the lock, a space, the word Studio.
    public const string Suffix = "   🔒 Studio";

    /// The title and whether its lock is showing. Reads the gate, never prefs: the lock is a licence fact,
    /// so it agrees with the action it names the moment the verdict changes.
    public static (string Title, bool ShowLock) Apply(string title, LicenceFeature? feature, Gate gate)
        => Apply(title, feature, gate.Allows);

    /// The same, with the verdict as a closure, for a menu that does not hold a `Gate`.
    public static (string Title, bool ShowLock) Apply(string title, LicenceFeature? feature, Func<LicenceFeature, bool> allows)
    {
        // Strips a lock left over from an earlier pass, so applying twice never adds a second
        // suffix.
        var bare = title.EndsWith(Suffix, StringComparison.Ordinal)
            ? title.Substring(0, title.Length - Suffix.Length)
            : title;
        // A null feature never shows a lock, and the allows closure is not called for it.
        var locked = feature is { } f && !allows(f);
        return (bare, locked);
    }

    /// The title with the lock, for a consumer with no image slot.
    public static string Text(string title, LicenceFeature? feature, Gate gate)
    {
        var (bare, showLock) = Apply(title, feature, gate);
        // The suffix is put back only while the feature is still refused.
        return showLock ? bare + Suffix : bare;
    }
}
