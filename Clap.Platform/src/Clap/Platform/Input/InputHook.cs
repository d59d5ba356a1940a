using System.ComponentModel;
using System.Runtime.InteropServices;
using global::Windows.Win32;
using global::Windows.Win32.Foundation;
using global::Windows.Win32.UI.WindowsAndMessaging;

namespace Clap.Platform.Input;

/// <summary>
/// System-wide mouse and keyboard input through low-level hooks (WH_MOUSE_LL, WH_KEYBOARD_LL),
/// installed on a thread of their own whose message loop keeps them alive. Each event is handed
/// to the handlers through <c>post</c> (the caller's UI thread), because a hook callback must
/// return at once. <see cref="InputRules"/> decide what is kept from other applications.
/// </summary>
public sealed class InputHook
{
    private static readonly TimeSpan InstallTimeout = TimeSpan.FromSeconds(2);
    private static int _active;

    private const uint LlmhfInjected = 0x01;

    private readonly InputRules _rules;
    private readonly Action<Action> _post;
    private readonly Action<PointerInput>? _pointer;
    private readonly Action<KeyInput>? _key;
    // Kept in fields: Windows calls them for as long as the hooks are set.
    private readonly HOOKPROC _mouseProc;
    private readonly HOOKPROC _keyProc;
    private HHOOK _mouseHook;
    private HHOOK _keyHook;
    private uint _threadId;
    private int _ended;

    /// <summary>The hooks went away without <see cref="End"/>; the argument says why. Raised through post.</summary>
    public event Action<string>? Lost;

    /// <summary>How many hooks are running in this process.</summary>
    public static int ActiveCount => Volatile.Read(ref _active);

    private InputHook(InputRules rules, Action<Action> post, Action<PointerInput>? pointer, Action<KeyInput>? key)
    {
        _rules = rules;
        _post = post;
        _pointer = pointer;
        _key = key;
        _mouseProc = MouseProc;
        _keyProc = KeyProc;
    }

    /// <summary>
    /// Installs the hooks: the mouse one when the rules watch the mouse, the keyboard one when
    /// there is a key handler or keys to swallow. Throws InvalidOperationException when Windows
    /// refuses a hook and TimeoutException when the hook thread doesn't answer in time.
    /// </summary>
    public static InputHook Start(InputRules rules, Action<Action> post, Action<PointerInput>? pointer, Action<KeyInput>? key)
    {
        var hook = new InputHook(rules, post, pointer, key);
        using var installed = new ManualResetEventSlim();
        string? failure = null;
        var thread = new Thread(() => hook.Run(installed, why => failure = why))
        {
            IsBackground = true,
            Name = "Clap input hook",
        };
        thread.Start();
        if (!installed.Wait(InstallTimeout))
        {
            hook.End();
            throw new TimeoutException("the input hook thread didn't start");
        }
        if (failure is not null) throw new InvalidOperationException(failure);
        return hook;
    }

    /// <summary>Removes the hooks and ends their thread. Safe to call more than once.</summary>
    public void End()
    {
        if (Interlocked.Exchange(ref _ended, 1) != 0) return;
        uint thread = Volatile.Read(ref _threadId);
        if (thread != 0) PInvoke.PostThreadMessage(thread, PInvoke.WM_QUIT, default, default);
    }

    private void Run(ManualResetEventSlim installed, Action<string> fail)
    {
        _threadId = PInvoke.GetCurrentThreadId();
        bool wantKeys = _key is not null || _rules.SwallowKeys.Count > 0;
        // The exe's own module: a global hook needs a module handle, and the procedure lives here.
        var module = (HINSTANCE)PInvoke.GetModuleHandle((string?)null).DangerousGetHandle();
        if (_rules.Mouse)
            _mouseHook = PInvoke.SetWindowsHookEx(WINDOWS_HOOK_ID.WH_MOUSE_LL, _mouseProc, module, 0);
        if (wantKeys)
            _keyHook = PInvoke.SetWindowsHookEx(WINDOWS_HOOK_ID.WH_KEYBOARD_LL, _keyProc, module, 0);
        if ((_rules.Mouse && _mouseHook.IsNull) || (wantKeys && _keyHook.IsNull))
        {
            int error = Marshal.GetLastWin32Error();
            Unhook();
            fail($"SetWindowsHookEx failed: {new Win32Exception(error).Message}");
            installed.Set();
            return;
        }
        Interlocked.Increment(ref _active);
        installed.Set();

        // End may have come before the thread id was known (a start that timed out).
        bool broken = false;
        if (Volatile.Read(ref _ended) != 0) { Unhook(); Interlocked.Decrement(ref _active); return; }
        while (true)
        {
            var got = PInvoke.GetMessage(out MSG msg, HWND.Null, 0, 0);
            if (got.Value == 0) break;                     // WM_QUIT, from End
            if (got.Value == -1) { broken = true; break; }
            PInvoke.TranslateMessage(in msg);
            PInvoke.DispatchMessage(in msg);
        }
        Unhook();
        Interlocked.Decrement(ref _active);
        if (broken && Interlocked.Exchange(ref _ended, 1) == 0)
        {
            string why = $"message loop failed ({Marshal.GetLastWin32Error()})";
            _post(() => Lost?.Invoke(why));
        }
    }

    private void Unhook()
    {
        if (!_mouseHook.IsNull) PInvoke.UnhookWindowsHookEx(_mouseHook);
        if (!_keyHook.IsNull) PInvoke.UnhookWindowsHookEx(_keyHook);
        _mouseHook = default;
        _keyHook = default;
    }

    private unsafe LRESULT MouseProc(int code, WPARAM wParam, LPARAM lParam)
    {
        if (code >= 0)
        {
            var data = (MSLLHOOKSTRUCT*)lParam.Value;
            PointerAction? action = (uint)wParam.Value switch
            {
                PInvoke.WM_MOUSEMOVE => PointerAction.Move,
                PInvoke.WM_LBUTTONDOWN => PointerAction.LeftDown,
                PInvoke.WM_LBUTTONUP => PointerAction.LeftUp,
                PInvoke.WM_RBUTTONDOWN => PointerAction.RightDown,
                PInvoke.WM_RBUTTONUP => PointerAction.RightUp,
                _ => null,
            };
            if (action is { } a)
            {
                var e = new PointerInput(a, data->pt.X, data->pt.Y, 0, (data->flags & LlmhfInjected) != 0);
                if (_pointer is { } handler) _post(() => handler(e));
                bool swallow = a is PointerAction.LeftDown or PointerAction.LeftUp ? _rules.SwallowLeft
                             : a is PointerAction.RightDown or PointerAction.RightUp && _rules.SwallowRight;
                if (swallow) return new LRESULT(1);
            }
        }
        return PInvoke.CallNextHookEx(_mouseHook, code, wParam, lParam);
    }

    private unsafe LRESULT KeyProc(int code, WPARAM wParam, LPARAM lParam)
    {
        if (code >= 0)
        {
            var data = (KBDLLHOOKSTRUCT*)lParam.Value;
            bool? down = (uint)wParam.Value switch
            {
                PInvoke.WM_KEYDOWN or PInvoke.WM_SYSKEYDOWN => true,
                PInvoke.WM_KEYUP or PInvoke.WM_SYSKEYUP => false,
                _ => null,
            };
            if (down is { } d)
            {
                var e = new KeyInput(data->vkCode, d, (data->flags & KBDLLHOOKSTRUCT_FLAGS.LLKHF_INJECTED) != 0);
                if (_key is { } handler) _post(() => handler(e));
                if (_rules.SwallowKeys.Contains(e.Vk)) return new LRESULT(1);
            }
        }
        return PInvoke.CallNextHookEx(_keyHook, code, wParam, lParam);
    }
}
