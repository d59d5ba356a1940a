using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clap.Platform.Chrome;

/// <summary>
/// Esc as the system sees it, through a low-level keyboard hook. The window
/// can't catch it while Claude has the keyboard, which is exactly when anyone
/// would reach for it. So this goes under Windows: <c>WH_KEYBOARD_LL</c> hands
/// every keystroke on the desktop to us first. The key is always passed on.
///
/// KeyDown is public so that one keystroke can be put through by hand.
/// </summary>
public sealed class EscapeWatcher : IDisposable
{
    private const int VkEscape = 27;
    private readonly HOOKPROC _proc;
    private readonly Action _pressed;
    private IntPtr _hook;

    public EscapeWatcher(Action pressed, Action<Action> post)
    {
        // The hook function has to stay alive for as long as the hook does.
        // The field does that.
        _pressed = () => post(pressed);
        // Kept in a field so the delegate passed to Windows isn't collected while the hook is set;
        // a collected delegate would be called after it's gone.
        _proc = Callback;
        _hook = PInvoke.SetWindowsHookEx(WINDOWS_HOOK_ID.WH_KEYBOARD_LL, _proc,
            PInvoke.GetModuleHandle(default(PCWSTR)), 0);
        // A failed hook leaves the watcher inert, not thrown: IsActive reports it and Dispose has
        // nothing to undo.
        if (_hook == 0)
            Log.Warn("chrome", $"Esc watcher: SetWindowsHookEx failed ({Marshal.GetLastWin32Error()})");
    }

    /// Whether there's a hook at all.
    public bool IsActive => _hook != 0;

    private unsafe LRESULT Callback(int code, WPARAM wParam, LPARAM lParam)
    {
        // A negative code means the hook must not look at the message, only pass it on.
        if (code >= 0 && (wParam == PInvoke.WM_KEYDOWN || wParam == PInvoke.WM_SYSKEYDOWN))
        {
            var info = (KBDLLHOOKSTRUCT*)lParam.Value;
            KeyDown(info->vkCode, (uint)info->flags);
        }
        // Always let the key run on. CallNextHookEx is what does that.
        return PInvoke.CallNextHookEx((HHOOK)_hook, code, wParam, lParam);
    }

    /// Whether a keystroke was one this cares about. Public so that one
    /// keystroke can be put through by hand.
    public bool KeyDown(uint vkCode, uint flags)
    {
        // Only Escape; every other key returns false and is left alone.
        if (vkCode != VkEscape) return false;
        // An injected keystroke (bit 0x10) isn't someone at the keyboard.
        if ((flags & 0x10) != 0) return false;

        _pressed();
        return true;
    }

    public void Dispose()
    {
        // Zeroing the handle makes a second Dispose do nothing.
        if (_hook != 0) PInvoke.UnhookWindowsHookEx((HHOOK)_hook);
        _hook = 0;
    }
}
