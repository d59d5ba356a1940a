using System.Drawing;
using System.Runtime.InteropServices;
using Clap.Platform;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Shell;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clap.App;

/// <summary>
/// The app's icon in the notification area, owned by the app's message window. A click (or
/// Enter on it) raises <see cref="Selected"/>, a right-click or the menu key
/// <see cref="ContextRequested"/>, each with the point the taskbar gives for it.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    /// <summary>The icon's callback message and id: AppController's, which its tray.state reports.</summary>
    private const uint CallbackMessage = AppController.TrayCallbackMessage;
    private const uint Id = AppController.TrayIconId;

    private readonly MessageWindow _window;
    /// <summary>Broadcast when Explorer (re)starts the taskbar: every icon must be added again.</summary>
    private readonly uint _taskbarCreated;
    private HICON _icon;
    private string _tip;
    private bool _disposed;

    public event Action<Point>? Selected;
    public event Action<Point>? ContextRequested;

    public TrayIcon(MessageWindow window, HICON icon, string tooltip)
    {
        _window = window;
        _icon = icon;
        _tip = tooltip;
        _taskbarCreated = PInvoke.RegisterWindowMessage("TaskbarCreated");
        window.AddHandler(OnMessage);
        Add();
    }

    /// <summary>Shows another icon and tooltip in the same place.</summary>
    public void Update(HICON icon, string tooltip)
    {
        _icon = icon;
        _tip = tooltip;
        if (!_disposed) PInvoke.Shell_NotifyIcon(NOTIFY_ICON_MESSAGE.NIM_MODIFY, Data());
    }

    /// <summary>The icon's rectangle on screen, in physical pixels; null when the shell doesn't say.</summary>
    public RECT? Bounds()
    {
        var id = new NOTIFYICONIDENTIFIER { cbSize = (uint)Marshal.SizeOf<NOTIFYICONIDENTIFIER>(), hWnd = _window.Handle, uID = Id };
        return PInvoke.Shell_NotifyIconGetRect(id, out var r).Succeeded ? r : null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        PInvoke.Shell_NotifyIcon(NOTIFY_ICON_MESSAGE.NIM_DELETE, Data());
    }

    private void Add()
    {
        var data = Data();
        if (!PInvoke.Shell_NotifyIcon(NOTIFY_ICON_MESSAGE.NIM_ADD, data)) Log.Warn("tray", "the taskbar didn't take the icon");
        // Version 4 sends the event in lParam's low word and the anchor point in wParam.
        data.Anonymous.uVersion = PInvoke.NOTIFYICON_VERSION_4;
        PInvoke.Shell_NotifyIcon(NOTIFY_ICON_MESSAGE.NIM_SETVERSION, data);
    }

    private unsafe NOTIFYICONDATAW Data()
    {
        var data = new NOTIFYICONDATAW
        {
            cbSize = (uint)Marshal.SizeOf<NOTIFYICONDATAW>(),
            hWnd = _window.Handle,
            uID = Id,
            uFlags = NOTIFY_ICON_DATA_FLAGS.NIF_MESSAGE | NOTIFY_ICON_DATA_FLAGS.NIF_ICON | NOTIFY_ICON_DATA_FLAGS.NIF_TIP | NOTIFY_ICON_DATA_FLAGS.NIF_SHOWTIP,
            uCallbackMessage = CallbackMessage,
            hIcon = _icon,
        };
        // szTip holds 128 characters with the terminating null; a longer tip is cut.
        var tip = (char*)&data.szTip;
        var length = Math.Min(_tip.Length, 127);
        _tip.AsSpan(0, length).CopyTo(new Span<char>(tip, 128));
        tip[length] = '\0';
        return data;
    }

    private bool OnMessage(uint msg, WPARAM w, LPARAM l, out LRESULT result)
    {
        result = default;
        if (_disposed) return false;
        if (msg == _taskbarCreated) { Add(); return false; }
        if (msg != CallbackMessage) return false;
        var at = new Point((short)(w.Value & 0xFFFF), (short)((w.Value >> 16) & 0xFFFF));
        switch ((uint)(l.Value & 0xFFFF))
        {
            case PInvoke.NIN_SELECT or (PInvoke.NIN_SELECT | PInvoke.NINF_KEY): Selected?.Invoke(at); break;
            case PInvoke.WM_CONTEXTMENU: ContextRequested?.Invoke(at); break;
        }
        return true;
    }
}
