using System.Runtime.InteropServices;
using Clap.Core;
using Windows.Win32;
using Windows.Win32.UI.Input.KeyboardAndMouse;

namespace Clap.Platform.Chrome;

/// <summary>
/// sending a key the way the keyboard would send one: a keystroke with its vk
/// and scan code, not a KEYEVENTF_UNICODE character.
/// </summary>
public static class KeyPresser
{
    /// modifier vks checked for being held: Ctrl, Alt, Shift, both Win keys.
    private static readonly int[] HeldModifiers =
        [ChromeNative.VkControl, ChromeNative.VkMenu, ChromeNative.VkShift, ChromeNative.VkLwin, ChromeNative.VkRwin];

    /// <summary>
    /// The press/release sequence for <paramref name="shortcut"/>, without sending it.
    /// </summary>
    /// <remarks>
    /// Held modifiers the shortcut doesn't use come up first. Then the
    /// shortcut's modifiers go down, the key goes down and up, and the
    /// modifiers come up in reverse. <paramref name="isHeld"/> is the seam that
    /// stands in for GetAsyncKeyState.
    /// </remarks>
    public static List<(int Vk, bool Pressed)> Sequence(KeyShortcut shortcut, Func<int, bool> isHeld)
    {
        List<(int, bool)> sequence = [];

        // Modifiers already down that the shortcut doesn't use are let up first,
        // or they'd become part of it. A right Win counts as the shortcut's Win.
        var using_ = shortcut.ModifierKeys.Select(m => m.Item1).ToHashSet();
        foreach (int vk in HeldModifiers)
            if (!(vk == ChromeNative.VkRwin
                    ? using_.Contains(ChromeNative.VkLwin)
                    : using_.Contains(vk))
                && isHeld(vk))
                sequence.Add((vk, false));

        // Modifiers go down in the shortcut's order and come up in reverse, so nesting matches a
        // real keyboard, e.g. Ctrl down, Shift down, K down and up, Shift up, Ctrl up.
        foreach ((int vk, _) in shortcut.ModifierKeys) sequence.Add((vk, true));
        sequence.Add((shortcut.KeyCode, true));
        sequence.Add((shortcut.KeyCode, false));

        foreach ((int vk, _) in Enumerable.Reverse(shortcut.ModifierKeys)) sequence.Add((vk, false));

        return sequence;
    }

    /// <summary>
    /// The high bit of GetAsyncKeyState is set while the key is down now.
    /// </summary>
    public static bool IsDown(int vk) => (PInvoke.GetAsyncKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// Sends the shortcut's keystrokes with SendInput.
    /// </summary>
    /// <remarks>
    /// Modifiers already held that aren't part of the shortcut are let up
    /// first. Returns whether every input was sent.
    /// </remarks>
    public static unsafe bool Press(KeyShortcut shortcut)
    {
        List<(int Vk, bool Pressed)> sequence = Sequence(shortcut, IsDown);

        // The stack buffer is sized by the sequence, which is at most five lets-up, the shortcut's
        // modifiers and two key events.
        INPUT* inputs = stackalloc INPUT[sequence.Count];
        for (int i = 0; i < sequence.Count; i++)
        {
            (int vk, bool pressed) = sequence[i];

            // The scan code goes alongside the vk, as the keyboard sends it.
            ushort scan = (ushort)PInvoke.MapVirtualKey((uint)vk, MAP_VIRTUAL_KEY_TYPE.MAPVK_VK_TO_VSC);
            uint flags = pressed ? 0u : ChromeNative.KeyEventFKeyUp;
            // Both Win keys are extended keys; without the flag the scan code would name a
            // different key.
            if (vk is ChromeNative.VkLwin or ChromeNative.VkRwin) flags |= ChromeNative.KeyEventFExtendedKey;

            inputs[i] = new INPUT
            {
                type = INPUT_TYPE.INPUT_KEYBOARD,
                Anonymous = new INPUT._Anonymous_e__Union
                {
                    ki = new KEYBDINPUT { wVk = (ushort)vk, wScan = scan, dwFlags = (KEYBD_EVENT_FLAGS)flags },
                },
            };
        }

        // SendInput returns how many inputs went in; fewer means another thread's input or a block
        // got in the way.
        return PInvoke.SendInput((uint)sequence.Count, inputs, sizeof(INPUT))
            == (uint)sequence.Count;
    }
}
