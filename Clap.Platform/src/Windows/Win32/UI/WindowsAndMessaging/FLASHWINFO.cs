using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.UI.WindowsAndMessaging;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct FLASHWINFO
{
    public uint cbSize;

    public HWND hwnd;

    public FLASHWINFO_FLAGS dwFlags;

    public uint uCount;

    public uint dwTimeout;
}
