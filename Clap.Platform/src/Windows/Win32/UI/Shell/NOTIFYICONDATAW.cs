using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32.UI.Shell;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct NOTIFYICONDATAW
{
    public uint cbSize;

    public HWND hWnd;

    public uint uID;

    public NOTIFY_ICON_DATA_FLAGS uFlags;

    public uint uCallbackMessage;

    public HICON hIcon;

    public __char_128 szTip;

    public NOTIFY_ICON_STATE dwState;

    public NOTIFY_ICON_STATE dwStateMask;

    public __char_256 szInfo;

    public _Anonymous_e__Union Anonymous;

    public __char_64 szInfoTitle;

    public NOTIFY_ICON_INFOTIP_FLAGS dwInfoFlags;

    public Guid guidItem;

    public HICON hBalloonIcon;

    [StructLayout(LayoutKind.Explicit)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        public uint uTimeout;

        [FieldOffset(0)]
        public uint uVersion;
    }
}
