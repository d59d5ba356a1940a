using System.ComponentModel;
using System.Runtime.InteropServices;
using global::Windows.Win32;
using global::Windows.Win32.Foundation;
using global::Windows.Win32.UI.WindowsAndMessaging;

namespace Clap.Platform;

/// <summary>
/// A hidden top-level window that only receives messages: the tray icon's callbacks, hotkeys,
/// and the broadcasts (WM_SETTINGCHANGE, WM_DISPLAYCHANGE, WM_DPICHANGED, WM_POWERBROADCAST,
/// WM_QUERYENDSESSION) that never reach a message-only window. Handlers run on the thread that
/// created it, in the order they were added; the first one that returns true answers the message,
/// and otherwise DefWindowProc does.
/// </summary>
public sealed class MessageWindow : IDisposable
{
    /// <summary>Looks at one message; returning true means it was handled and <paramref name="result"/> is the answer.</summary>
    public delegate bool MessageHandler(uint msg, WPARAM wParam, LPARAM lParam, out LRESULT result);

    private static readonly string ClassName = $"ClapMessageWindow-{Environment.ProcessId}";
    private static readonly Lock Gate = new();
    private static readonly Dictionary<nint, MessageWindow> Live = new();
    /// <summary>Held for the life of the process: the class keeps calling it.</summary>
    private static WNDPROC? _proc;

    private readonly List<MessageHandler> _handlers = new();
    private HWND _hwnd;

    public unsafe MessageWindow(string title)
    {
        RegisterClass();
        _hwnd = PInvoke.CreateWindowEx(0, ClassName, title, WINDOW_STYLE.WS_POPUP, 0, 0, 0, 0,
            HWND.Null, null, null, null);
        if (_hwnd.IsNull) throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateWindowEx (message window)");
        lock (Gate) Live[_hwnd.Value] = this;
    }

    public HWND Handle => _hwnd;

    public void AddHandler(MessageHandler handler)
    {
        lock (_handlers) _handlers.Add(handler);
    }

    public void Dispose()
    {
        if (_hwnd.IsNull) return;
        lock (Gate) Live.Remove(_hwnd.Value);
        PInvoke.DestroyWindow(_hwnd);
        _hwnd = HWND.Null;
    }

    private static unsafe void RegisterClass()
    {
        lock (Gate)
        {
            if (_proc is not null) return;
            _proc = WndProc;
            fixed (char* name = ClassName)
            {
                var wc = new WNDCLASSEXW
                {
                    cbSize = (uint)Marshal.SizeOf<WNDCLASSEXW>(),
                    lpfnWndProc = _proc,
                    hInstance = (HINSTANCE)PInvoke.GetModuleHandle((string?)null).DangerousGetHandle(),
                    lpszClassName = name,
                };
                if (PInvoke.RegisterClassEx(in wc) == 0)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "RegisterClassEx (message window)");
            }
        }
    }

    private static LRESULT WndProc(HWND hwnd, uint msg, WPARAM wParam, LPARAM lParam)
    {
        MessageWindow? self;
        lock (Gate) Live.TryGetValue(hwnd.Value, out self);
        if (self is not null)
        {
            MessageHandler[] handlers;
            lock (self._handlers) handlers = [.. self._handlers];
            foreach (var handler in handlers)
            {
                try
                {
                    if (handler(msg, wParam, lParam, out var result)) return result;
                }
                catch (Exception e) { Log.Error("window", $"message 0x{msg:X} handler", e); }
            }
        }
        return PInvoke.DefWindowProc(hwnd, msg, wParam, lParam);
    }
}
