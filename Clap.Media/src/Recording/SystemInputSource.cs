using System.Collections.Concurrent;
using System.Drawing;
using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Platform;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clap.Media.Recording;

/// <summary>
/// Global input observation: WH_MOUSE_LL + WH_KEYBOARD_LL on a dedicated thread,
/// events queued to a delivery thread (never work in hook context). Off by
/// default (hooks slow every process on the system). Stop() is the emergency
/// uninstall.
/// </summary>
public sealed class SystemInputSource : IInputSource
{
    /// <summary>
    /// Replaced in Start once adding has been completed, because a completed collection never
    /// accepts items again.
    /// </summary>
    private BlockingCollection<InputEvent> _events = new();
    private readonly Dictionary<nint, CursorShape?> _shapes = [];
    private readonly uint _ownPid = (uint)Environment.ProcessId;
    private Thread? _hookThread;
    private Thread? _delivery;
    private uint _hookThreadId;
    private Action<InputEvent>? _handler;
    private HOOKPROC? _mouseProc, _keyProc;
    /// <summary>
    /// Bits 0 to 4 are left, right, middle, XBUTTON1 and XBUTTON2, matching the button numbers in
    /// MouseHook.
    /// </summary>
    private int _ownButtons; // bit per button whose down-side was ours

    public bool IsHooked { get; private set; }

    public void Start(Action<InputEvent> handler)
    {
        // Restarting tears down any previous hooks and delivery thread first, so at most one pair
        // of threads ever runs.
        Stop();
        _handler = handler;
        if (_events.IsAddingCompleted) _events = new();
        // The delivery thread captures this instance, so a later swap of _events by a restart
        // doesn't redirect it.
        var queue = _events;
        _delivery = new Thread(() =>
        {
            // A throwing handler is logged per event and never ends the loop; one bad event must
            // not stop delivery.
            try { foreach (var e in queue.GetConsumingEnumerable()) { try { _handler?.Invoke(e); } catch (Exception ex) { Log.Error("input", "handling an input event failed", ex); } } }
            catch (ObjectDisposedException) { }
        }) { IsBackground = true, Name = "input-delivery" };
        _delivery.Start();
        var ready = new ManualResetEventSlim();
        // Low-level hook callbacks run on the installing thread's message loop, so this thread
        // must keep pumping; highest priority keeps it responsive to the system.
        _hookThread = new Thread(() => HookLoop(ready)) { IsBackground = true, Name = "input-hooks", Priority = ThreadPriority.Highest };
        _hookThread.Start();
        // Waits at most five seconds for installation; on timeout Start returns while IsHooked may
        // still be false.
        ready.Wait(TimeSpan.FromSeconds(5));
        ready.Dispose();
    }

    // An event is accepted only while the delivery thread is consuming — after
    // Stop(), late hook callbacks vanish here.
    public void Inject(InputEvent e)
    {
        if (!_events.IsAddingCompleted) _events.Add(e);
    }

    private unsafe void HookLoop(ManualResetEventSlim ready)
    {
        _hookThreadId = PInvoke.GetCurrentThreadId();
        // Delegates are held in fields so the garbage collector cannot collect them while the
        // native hooks still call them.
        _mouseProc = MouseHook;
        _keyProc = KeyHook;
        UnhookWindowsHookExSafeHandle? mouse = null, key = null;
        MSG message = default;
        try
        {
            using var module = PInvoke.GetModuleHandle(null);
            mouse = PInvoke.SetWindowsHookEx(WINDOWS_HOOK_ID.WH_MOUSE_LL, _mouseProc, module, 0);
            key = PInvoke.SetWindowsHookEx(WINDOWS_HOOK_ID.WH_KEYBOARD_LL, _keyProc, module, 0);
            // Both hooks must install for IsHooked to be true; a single failed one is still
            // disposed in the finally block.
            IsHooked = !mouse.IsInvalid && !key.IsInvalid;
            if (!IsHooked) Log.Warn("input", $"hooks not set ({Marshal.GetLastWin32Error()}): clicks and keys aren't recorded");
            ready.Set();
            // GetMessage returns false on WM_QUIT, which Stop posts; the loop then ends and the
            // hooks are removed.
            while (PInvoke.GetMessage(out message, HWND.Null, 0, 0))
            {
                PInvoke.TranslateMessage(message);
                PInvoke.DispatchMessage(message);
            }
        }
        finally
        {
            mouse?.Dispose();
            key?.Dispose();
            IsHooked = false;
            // Also set here so a failing install doesn't leave Start waiting the full timeout.
            ready.Set();
        }
    }

    private unsafe LRESULT MouseHook(int code, WPARAM wParam, LPARAM lParam)
    {
        if (code >= 0)
        {
            var now = HostClock.Seconds;
            var data = *(MSLLHOOKSTRUCT*)lParam.Value;
            uint msg = (uint)wParam.Value;
            // For XBUTTON messages the high word of mouseData is 1 or 2; 2 maps to button 4,
            // anything else to 3.
            int? down = msg is 0x0201 ? 0 : msg is 0x0204 ? 1 : msg is 0x0207 ? 2 : msg is 0x020B ? (data.mouseData >> 16 == 2 ? 4 : 3) : null; // L/R/M/XBUTTON
            int? up = msg is 0x0202 ? 0 : msg is 0x0205 ? 1 : msg is 0x0208 ? 2 : msg is 0x020C ? (data.mouseData >> 16 == 2 ? 4 : 3) : null;
            if (down is { } b)
            {
                var at = new CGPoint(data.pt.X, data.pt.Y);
                // Clicks on our own windows are not recorded; the matching
                // up-side of such a button is dropped as well.
                if (IsOwnWindow(data.pt)) _ownButtons |= 1 << b;
                else { _ownButtons &= ~(1 << b); Inject(new InputEvent.Down(now, at, b)); }
            }
            else if (up is { } u)
            {
                // An up whose down landed on our own window only clears the bit, so the recording
                // never sees an unmatched up.
                if ((_ownButtons & (1 << u)) != 0) _ownButtons &= ~(1 << u);
                else Inject(new InputEvent.Up(now, u));
            }
        }
        // Always passed on so other hooks and applications still receive the input.
        return PInvoke.CallNextHookEx(null, code, wParam, lParam);
    }

    private LRESULT KeyHook(int code, WPARAM wParam, LPARAM lParam)
    {
        // Only key-down messages are counted; no key identity is recorded.
        if (code >= 0 && wParam.Value is 0x100 or 0x104) Inject(new InputEvent.Key(HostClock.Seconds)); // WM_KEYDOWN/WM_SYSKEYDOWN, count only
        return PInvoke.CallNextHookEx(null, code, wParam, lParam);
    }

    private unsafe bool IsOwnWindow(Point pt)
    {
        var hwnd = PInvoke.WindowFromPoint(pt);
        if (hwnd.IsNull) return false;
        PInvoke.GetWindowThreadProcessId(hwnd, out uint pid);
        return pid == _ownPid;
    }

    public void Stop()
    {
        var hookThread = _hookThread;
        if (hookThread is not null)
        {
            // WM_QUIT must be posted to the hook thread itself, since the hooks can only be
            // removed on the thread that installed them.
            PInvoke.PostThreadMessage(_hookThreadId, 0x12, default, default); // WM_QUIT
            hookThread.Join(TimeSpan.FromSeconds(2));
            _hookThread = null;
        }
        var delivery = _delivery;
        if (delivery is not null)
        {
            // Ends the consuming loop after the queued events drain; later Inject calls are then
            // ignored.
            _events.CompleteAdding();
            delivery.Join(TimeSpan.FromSeconds(2));
            _delivery = null;
        }
        _handler = null;
        lock (_shapes) _shapes.Clear();
    }

    public double Now => HostClock.Seconds;

    public unsafe CGPoint PointerLocation
    {
        get
        {
            PInvoke.GetCursorPos(out var point);
            return new CGPoint(point.X, point.Y);
        }
    }

    public unsafe CursorShape? CurrentCursor()
    {
        var info = new CURSORINFO { cbSize = (uint)sizeof(CURSORINFO) };
        if (!PInvoke.GetCursorInfo(ref info) || (info.flags & CURSORINFO_FLAGS.CURSOR_SHOWING) == 0 || info.hCursor.IsNull) return null;
        var key = info.hCursor.Value;
        // Cached per cursor handle, including null results, so each shape is rendered once until
        // Stop clears the cache.
        lock (_shapes) if (_shapes.TryGetValue(key, out var cached)) return cached;
        var scale = Monitors.At(info.ptScreenPos.X, info.ptScreenPos.Y).Scale;
        // Two threads may both render the same uncached handle; the last write wins, which is
        // harmless.
        var shape = CursorImages.Render(info.hCursor, scale); // GDI, outside the lock
        lock (_shapes) _shapes[key] = shape;
        return shape;
    }

    public CGRect? FrameOfWindow(nint hwnd) => WindowFrames.Of(hwnd);
}

/// <summary>A window's outer rectangle in host pixels, same space PointerLocation uses.
/// The extended frame is inset from the window rect by the hidden resize/shadow borders on
/// decorated windows; it's identical to the window rect for undecorated fullscreen windows, like games.
/// </summary>
public static class WindowFrames
{
    public static unsafe CGRect? Of(nint hwnd)
    {
        var window = new HWND(hwnd);
        if (!PInvoke.IsWindow(window)) return null;
        RECT rect;
        // Falls back to GetWindowRect only when the DWM query fails; null only if both fail.
        if (PInvoke.DwmGetWindowAttribute(window, DWMWINDOWATTRIBUTE.DWMWA_EXTENDED_FRAME_BOUNDS,
                &rect, (uint)sizeof(RECT)).Failed && !PInvoke.GetWindowRect(window, out rect))
            return null;
        return new CGRect(rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top);
    }
}
