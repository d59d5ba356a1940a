using System.Collections.Frozen;
using Clap.Platform.Chrome;

namespace Clap.Platform.Input;

/// <summary>What a pointer event did. <see cref="Down"/> and <see cref="Up"/> name the left button.</summary>
public enum PointerAction
{
    Move,
    LeftDown,
    LeftUp,
    RightDown,
    RightUp,
    Cancel,
    Down = LeftDown,
    Up = LeftUp,
}

/// <summary>
/// One pointer event in screen pixels. <paramref name="Delta"/> is the wheel delta (0 for the
/// other actions); <paramref name="Injected"/> marks input synthesized by a program (SendInput).
/// </summary>
public readonly record struct PointerInput(PointerAction Action, double X, double Y, int Delta, bool Injected);

/// <summary>One key going down or up, by virtual-key code; <paramref name="Injected"/> marks synthesized input.</summary>
public readonly record struct KeyInput(uint Vk, bool Down, bool Injected);

/// <summary>
/// What an <see cref="InputHook"/> watches and what it keeps from the rest of the system. Swallowed
/// input still reaches the hook's handlers; it just doesn't reach the window under the pointer or
/// the focused app. Pointer moves are never swallowed.
/// </summary>
public sealed record InputRules
{
    /// <summary>Whether to watch the mouse at all (a low-level mouse hook).</summary>
    public bool Mouse { get; init; } = true;

    /// <summary>Left-button presses and releases go to the hook only.</summary>
    public bool SwallowLeft { get; init; }

    /// <summary>Right-button presses and releases go to the hook only.</summary>
    public bool SwallowRight { get; init; }

    /// <summary>Virtual-key codes whose presses and releases go to the hook only.</summary>
    public IReadOnlySet<uint> SwallowKeys { get; init; } = FrozenSet<uint>.Empty;
}

/// <summary>Virtual-key helpers.</summary>
public static class Keys
{
    /// <summary>VK_MENU and the left and right Alt keys (VK_LMENU, VK_RMENU).</summary>
    public static readonly FrozenSet<uint> AltKeys = new uint[] { 0x12, 0xA4, 0xA5 }.ToFrozenSet();

    /// <summary>Whether the key is down right now, as <see cref="KeyPresser.IsDown"/> reads it.</summary>
    public static bool IsDown(uint vk) => KeyPresser.IsDown((int)vk);
}
