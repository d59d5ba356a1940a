namespace Clap.Core;

/// <summary>A key with at least one modifier, read from text such as "Ctrl+Shift+A" or "⌃⇧A".</summary>
public sealed record KeyShortcut(int KeyCode, KeyModifiers Flags)
{
    public const int VkControl = 17;
    public const int VkAlt = 18;
    public const int VkShift = 16;
    public const int VkWin = 91;

    /// <summary>The shortcut in the text, or null when it has no modifier or no single letter or digit.</summary>
    public static KeyShortcut? Parse(string text)
    {
        var flags = KeyModifiers.None;
        var rest = text;

        // "MacCtrl+" is looked for before "Ctrl+", which it contains.
        foreach (var (symbol, modifier) in new[]
        {
            ("⌃", KeyModifiers.Control), ("⌥", KeyModifiers.Alt), ("⇧", KeyModifiers.Shift), ("⌘", KeyModifiers.Win),
            ("MacCtrl+", KeyModifiers.Control), ("Ctrl+", KeyModifiers.Control), ("Alt+", KeyModifiers.Alt),
            ("Shift+", KeyModifiers.Shift), ("Command+", KeyModifiers.Win),
        })
        {
            // Each symbol counts once however often it appears, and a modifier written twice in
            // different forms sets the same flag.
            if (rest.Contains(symbol, StringComparison.Ordinal))
            {
                flags |= modifier;
                // Removing "MacCtrl+" first keeps "Ctrl+" from matching inside it and leaving
                // "Mac" behind as the key.
                rest = rest.Replace(symbol, "", StringComparison.Ordinal);
            }
        }

        // Upper-casing makes "ctrl+a" give 'A', whose char value is also its virtual key code;
        // digits map the same way.
        var key = rest.Trim(' ', '\t').ToUpperInvariant();
        // Anything left over besides one letter or digit, such as "F5" or a stray word, rejects
        // the whole text.
        if (flags == 0 || key.Length != 1 || !char.IsAsciiDigit(key[0]) && !char.IsAsciiLetterUpper(key[0]))
            return null;
        return new KeyShortcut(key[0], flags);
    }

    /// <summary>The virtual keys of the modifiers this shortcut holds down.</summary>
    public IReadOnlyList<(int VirtualKey, KeyModifiers Modifier)> ModifierKeys =>
        new[]
        {
            (VkControl, KeyModifiers.Control), (VkAlt, KeyModifiers.Alt), (VkShift, KeyModifiers.Shift), (VkWin, KeyModifiers.Win),
        }.Where(m => Flags.HasFlag(m.Item2)).ToArray();
}
