using System.Globalization;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>A key and a set of modifiers, for a clipboard slot.</summary>
[JsonConverter(typeof(KeyComboJsonConverter))]
public readonly record struct KeyCombo(int KeyCode, KeyModifiers Modifiers) {

  private const int VkEscape = 27;
  private const int VkSnapshot = 44;

  /// <summary>Built by Ctrl+Shift and a digit.</summary>
  public static KeyCombo ControlShift(int digit) => new(DigitKeyCodes[digit], KeyModifiers.Control | KeyModifiers.Shift);

  /// <summary>The written-out form, e.g. Ctrl+Shift+3.</summary>
  public string Display
    => string.Join("+", ModifierNames.Append(KeyNames.TryGetValue(KeyCode, out string? name) ? name : $"Key {KeyCode}"));

  /// <summary>The names of the modifiers held, in order.</summary>
  public IEnumerable<string> ModifierNames {
    get {
      // Win comes first here, so Display shows Win+Ctrl+D for that combo.
      if (Modifiers.HasFlag(KeyModifiers.Win)) {
        yield return "Win";
      }

      if (Modifiers.HasFlag(KeyModifiers.Control)) {
        yield return "Ctrl";
      }

      if (Modifiers.HasFlag(KeyModifiers.Alt)) {
        yield return "Alt";
      }

      if (Modifiers.HasFlag(KeyModifiers.Shift)) {
        yield return "Shift";
      }
    }
  }

  /// <summary>F1 to F20. Those need no modifier.</summary>
  public bool IsFunctionKey => FunctionKeys.Contains(KeyCode);

  /// <summary>Modifiers as Windows’ hot-key bits.</summary>
  public uint HotKeyModifiers
    => (Modifiers.HasFlag(KeyModifiers.Alt) ? 0x0001u : 0u)
       | (Modifiers.HasFlag(KeyModifiers.Control) ? 0x0002u : 0u)
       | (Modifiers.HasFlag(KeyModifiers.Shift) ? 0x0004u : 0u)
       | (Modifiers.HasFlag(KeyModifiers.Win) ? 0x0008u : 0u);

  /// <summary>The key codes of the digits 0 to 9.</summary>
  public static readonly IReadOnlyList<int> DigitKeyCodes = [0x30, 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39];

  /// <summary>Combos Windows itself keeps, with what it uses them for.</summary>
  public static readonly IReadOnlyDictionary<KeyCombo, string> SystemCombos = BuildSystemCombos();

  /// <summary>
  /// This is built once for the static field, and it reads DigitKeyCodes, which must already be set
  /// by then.
  /// </summary>
  private static Dictionary<KeyCombo, string> BuildSystemCombos() {
    Dictionary<KeyCombo, string> combos = new() {
      // Windows’ system shortcuts.
      [new KeyCombo(0x53, KeyModifiers.Shift | KeyModifiers.Win)] = "screenshots",
      [new KeyCombo(0x52, KeyModifiers.Alt | KeyModifiers.Win)] = "recording with the Game Bar",
      [new KeyCombo(0x47, KeyModifiers.Alt | KeyModifiers.Win)] = "recording with the Game Bar",
      [new KeyCombo(0x47, KeyModifiers.Win)] = "the Game Bar",
      [new KeyCombo(0x56, KeyModifiers.Win)] = "clipboard history",
      [new KeyCombo(0xBE, KeyModifiers.Win)] = "the emoji panel",
      [new KeyCombo(0xBA, KeyModifiers.Win)] = "the emoji panel",
      [new KeyCombo(0x4C, KeyModifiers.Win)] = "locking the PC",
      [new KeyCombo(0x53, KeyModifiers.Win)] = "search",
      [new KeyCombo(0x20, KeyModifiers.Win)] = "switching input languages",
      [new KeyCombo(0x20, KeyModifiers.Shift | KeyModifiers.Win)] = "switching input languages",
      [new KeyCombo(0x09, KeyModifiers.Win)] = "Task View",
      [new KeyCombo(0x44, KeyModifiers.Win)] = "showing the desktop",
      [new KeyCombo(0x44, KeyModifiers.Control | KeyModifiers.Win)] = "virtual desktops",
      [new KeyCombo(0x45, KeyModifiers.Win)] = "File Explorer",
      [new KeyCombo(0x52, KeyModifiers.Win)] = "Run",
      [new KeyCombo(0x49, KeyModifiers.Win)] = "Windows Settings",
      [new KeyCombo(0x58, KeyModifiers.Win)] = "the Quick Link menu",
      [new KeyCombo(0x41, KeyModifiers.Win)] = "Quick Settings",
      [new KeyCombo(0x4E, KeyModifiers.Win)] = "notifications",
      [new KeyCombo(0x48, KeyModifiers.Win)] = "voice typing",
      [new KeyCombo(0x4B, KeyModifiers.Win)] = "Cast",
      [new KeyCombo(0x50, KeyModifiers.Win)] = "projecting",
      [new KeyCombo(0x4D, KeyModifiers.Win)] = "minimizing windows",
      [new KeyCombo(0x09, KeyModifiers.Alt)] = "switching apps",
      [new KeyCombo(0x09, KeyModifiers.Alt | KeyModifiers.Shift)] = "switching apps",
      // Ctrl+Alt+Tab holds switching open.
      [new KeyCombo(0x09, KeyModifiers.Control | KeyModifiers.Alt)] = "switching apps",
      [new KeyCombo(0x73, KeyModifiers.Alt)] = "closing apps",
      [new KeyCombo(0x1B, KeyModifiers.Control)] = "the Start menu",
      [new KeyCombo(0x1B, KeyModifiers.Control | KeyModifiers.Shift)] = "Task Manager",
    };

    // Snap: Win plus each arrow.
    foreach (int arrow in new[] { 0x25, 0x26, 0x27, 0x28 }) {
      // The indexer is used so these entries are added to the initializer's entries, or overwrite
      // any that are already there.
      combos[new KeyCombo(arrow, KeyModifiers.Win)] = "snapping windows";
    }

    // Virtual desktops: Ctrl plus Win plus left or right.
    foreach (int arrow in new[] { 0x25, 0x27 }) {
      combos[new KeyCombo(arrow, KeyModifiers.Control | KeyModifiers.Win)] = "virtual desktops";
    }

    // Win plus a digit opens the taskbar app at that position, so all ten digits are reserved.
    foreach (int digitKey in DigitKeyCodes) {
      combos[new KeyCombo(digitKey, KeyModifiers.Win)] = "opening taskbar apps";
    }

    return combos;
  }

  /// <summary>What’s in the way of it becoming a slot’s clipboard combo; null if nothing is.</summary>
  public Problem? GetProblem(IEnumerable<(string slotName, KeyCombo combo)> others) {
    // Escape has a name in KeyNames so it can be displayed, but it is still refused as a slot key.
    if (!KeyNames.ContainsKey(KeyCode) || KeyCode == VkEscape) {
      return new Problem.NotAKey();
    }

    if (KeyCode == VkSnapshot) {
      return new Problem.System("screenshots"); // Print Screen on its own takes a screenshot.
    }

    // Shift alone does not count as a modifier, so Shift+A is refused while F5 on its own passes.
    if (!IsFunctionKey && (Modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Win)) == 0) {
      return new Problem.NeedsModifier();
    }

    // SystemCombos is keyed on the whole record, so the key code and the exact modifier set must
    // both match; Win+Shift+S is found, but Win+Ctrl+Shift+S is not.
    if (SystemCombos.TryGetValue(this, out string? why)) {
      return new Problem.System(why);
    }

    // The first slot holding an equal combo is named; later duplicates are not reported.
    foreach ((string other, KeyCombo taken) in others) {
      if (taken == this) {
        return new Problem.Taken(other);
      }
    }

    // Null means usable, and the order of the checks decides which problem is reported when
    // several apply.
    return null;
  }

  /// <summary>Read back from what’s written, modifiers (as words or symbols) then the key; null if the text isn’t one.</summary>
  public static KeyCombo? Parse(string text) {
    string rest = text.Trim(' ', '\t').ToLowerInvariant();
    KeyModifiers modifiers = KeyModifiers.None;
    (string writing, KeyModifiers modifier)[] signs = [("⌃", KeyModifiers.Control), ("⌥", KeyModifiers.Alt), ("⇧", KeyModifiers.Shift), ("⌘", KeyModifiers.Win)];
    // Each symbol is removed from the text once found, so "⌃⇧a" leaves "a" as the only part and
    // the symbols never reach the word lookup below.
    foreach ((string? writing, KeyModifiers modifier) in signs) {
      if (rest.Contains(writing, StringComparison.Ordinal)) {
        modifiers |= modifier;
        rest = rest.Replace(writing, "", StringComparison.Ordinal);
      }
    }

    List<string> parts = [.. rest.Split('+', ' ').Where(part => part.Length > 0)];

    // A single part joined by hyphens, e.g. “ctrl-shift-a”, is split on them; a lone “-” and a trailing “--” stay the hyphen key.
    if (parts.Count == 1 && parts[0].Length > 1 && parts[0].Contains('-', StringComparison.Ordinal) && !parts[0].EndsWith("--", StringComparison.Ordinal)) {
      parts = [.. parts[0].Split('-').Where(part => part.Length > 0)];
    }

    if (parts.Count == 0) {
      return null;
    }

    // The last part is always the key and every earlier part must be a modifier word, so "a+ctrl"
    // returns null because "a" is not in ModifierWords.
    string keyName = parts[^1];
    parts.RemoveAt(parts.Count - 1);
    foreach (string word in parts) {
      if (!ModifierWords.TryGetValue(word, out KeyModifiers modifier)) {
        return null;
      }

      modifiers |= modifier;
    }

    // Duplicate modifiers just OR together, so "ctrl+ctrl+a" reads the same as "ctrl+a".
    return KeyCodeNamed(keyName) is int code ? new KeyCombo(code, modifiers) : null;
  }

  /// <summary>A key’s code from its name in any case: a word from KeyWords, else a name from KeyNames; null if neither knows it.</summary>
  public static int? KeyCodeNamed(string name) {
    string written = name.ToLowerInvariant();
    if (KeyWords.TryGetValue(written, out int word)) {
      return word;
    }

    // This is a linear scan, and it also matches the punctuation names, so "-" gives 0xBD and
    // "page up" only matches when written with its space.
    foreach ((int code, string known) in KeyNames) {
      // Names like "Page Up" hold a space, but Parse splits on spaces, so such a name can't arrive
      // whole from Parse; KeyWords covers it as "pageup".
      if (known.ToLowerInvariant() == written) {
        return code;
      }
    }

    return null;
  }

  /// <summary>The lower-case form Parse reads back, e.g. ctrl+shift+3.</summary>
  public string Written {
    get {
      List<string> words = [];
      // Modifiers are written in the order Ctrl, Alt, Shift, Win, which differs from Display's
      // Win-first order; Parse accepts either order.
      if (Modifiers.HasFlag(KeyModifiers.Control)) {
        words.Add("ctrl");
      }

      if (Modifiers.HasFlag(KeyModifiers.Alt)) {
        words.Add("alt");
      }

      if (Modifiers.HasFlag(KeyModifiers.Shift)) {
        words.Add("shift");
      }

      if (Modifiers.HasFlag(KeyModifiers.Win)) {
        words.Add("win");
      }

      // WrittenWords comes first so multi-word names get a space-free spelling that Parse can read
      // back; Page Down is written "pagedown", not "page down".
      words.Add(WrittenWords.TryGetValue(KeyCode, out string? word)
        ? word
        : (KeyNames.TryGetValue(KeyCode, out string? name) ? name : KeyCode.ToString(CultureInfo.InvariantCulture)).ToLowerInvariant());
      return string.Join("+", words);
    }
  }

  private static readonly Dictionary<string, KeyModifiers> ModifierWords = new() {
    ["ctrl"] = KeyModifiers.Control,
    ["control"] = KeyModifiers.Control,
    ["alt"] = KeyModifiers.Alt,
    ["opt"] = KeyModifiers.Alt,
    ["option"] = KeyModifiers.Alt,
    ["shift"] = KeyModifiers.Shift,
    ["win"] = KeyModifiers.Win,
    ["windows"] = KeyModifiers.Win,
    ["cmd"] = KeyModifiers.Win,
    ["command"] = KeyModifiers.Win,
  };

  /// <summary>Words Parse accepts for keys, to their key codes.</summary>
  private static readonly Dictionary<string, int> KeyWords = new() {
    ["space"] = 32,
    ["return"] = 13,
    ["enter"] = 13,
    ["tab"] = 9,
    ["backspace"] = 8,
    ["delete"] = 46,
    ["del"] = 46,
    ["forwarddelete"] = 46,
    ["esc"] = 27,
    ["escape"] = 27,
    ["left"] = 37,
    ["right"] = 39,
    ["down"] = 40,
    ["up"] = 38,
    ["home"] = 36,
    ["end"] = 35,
    ["pageup"] = 33,
    ["pagedown"] = 34,
    ["prtsc"] = 44,
    ["printscreen"] = 44,
  };

  /// <summary>Key codes to the words Written uses for them; Parse reads them back.</summary>
  private static readonly Dictionary<int, string> WrittenWords = new() {
    [0x20] = "space",
    [0x0D] = "enter",
    [0x09] = "tab",
    [0x08] = "backspace",
    [0x2E] = "delete",
    [0x1B] = "esc",
    [0x25] = "left",
    [0x27] = "right",
    [0x28] = "down",
    [0x26] = "up",
    [0x24] = "home",
    [0x23] = "end",
    [0x21] = "pageup",
    [0x22] = "pagedown",
    [0x2C] = "prtsc",
  };

  /// <summary>
  /// This covers 0x70 to 0x83, which is F1 through F20 and matches the names built in
  /// BuildKeyNames.
  /// </summary>
  private static readonly HashSet<int> FunctionKeys = Enumerable.Range(0x70, 20).ToHashSet();

  /// <summary>KeyCode to what’s read of it: letters and digits their own, the rest by these names.</summary>
  public static readonly IReadOnlyDictionary<int, string> KeyNames = BuildKeyNames();

  private static Dictionary<int, string> BuildKeyNames() {
    Dictionary<int, string> names = [];
    for (char letter = 'A'; letter <= 'Z'; letter++) {
      names[letter] = letter.ToString();
    }

    // The digit keys get "0" to "9" from their index, so DigitKeyCodes must stay in order 0 to 9.
    for (int digit = 0; digit < DigitKeyCodes.Count; digit++) {
      names[DigitKeyCodes[digit]] = digit.ToString(CultureInfo.InvariantCulture);
    }

    (int key, string name)[] punctuation = [(0xBD, "-"), (0xBB, "="), (0xDB, "["), (0xDD, "]"), (0xDC, "\\"), (0xBA, ";"), (0xDE, "'"), (0xBC, ","), (0xBE, "."), (0xBF, "/"), (0xC0, "`"), (0x20, "Space"), (0x0D, "Enter"), (0x09, "Tab"), (0x08, "Backspace"), (0x2E, "Delete"), (VkEscape, "Esc"), (0x25, "Left"), (0x27, "Right"), (0x28, "Down"), (0x26, "Up"), (0x24, "Home"), (0x23, "End"), (0x21, "Page Up"), (0x22, "Page Down"), (VkSnapshot, "PrtSc")];
    foreach ((int key, string name) in punctuation) {
      names[key] = name;
    }

    // F1 through F20.
    for (int function = 0; function < 20; function++) {
      // For example, function 0 gives 0x70 as "F1", and function 19 gives 0x83 as "F20".
      names[0x70 + function] = $"F{function + 1}";
    }

    return names;
  }

  /// <summary>
  /// NotAKey falls to the default message in the switch, which asks for a key with a modifier.
  /// </summary>
  public abstract record Problem {

    /// <summary>The refusal, in the words shown to the user.</summary>
    public string Message => this switch {
      NeedsModifier => "Add Ctrl, Alt or Win to it.",
      System system => $"Windows uses it for {system.What}.",
      Taken taken => $"It’s already {taken.By}’s.",
      _ => "Press a key with Ctrl, Alt or Win.",
    };

    public sealed record NeedsModifier : Problem;

    public sealed record System(string What) : Problem;

    public sealed record Taken(string By) : Problem;

    public sealed record NotAKey : Problem;
  }
}
