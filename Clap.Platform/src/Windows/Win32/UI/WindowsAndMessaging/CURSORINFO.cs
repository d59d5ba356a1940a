using System.CodeDom.Compiler;
using System.Drawing;
using System.Runtime.CompilerServices;

namespace Windows.Win32.UI.WindowsAndMessaging;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct CURSORINFO
{
    public uint cbSize;

    public CURSORINFO_FLAGS flags;

    public HCURSOR hCursor;

    public Point ptScreenPos;
}
