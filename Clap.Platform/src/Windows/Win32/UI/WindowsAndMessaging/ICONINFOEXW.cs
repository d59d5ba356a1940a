using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace Windows.Win32.UI.WindowsAndMessaging;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct ICONINFOEXW
{
    public uint cbSize;

    public BOOL fIcon;

    public uint xHotspot;

    public uint yHotspot;

    public HBITMAP hbmMask;

    public HBITMAP hbmColor;

    public ushort wResID;

    public __char_260 szModName;

    public __char_260 szResName;
}
