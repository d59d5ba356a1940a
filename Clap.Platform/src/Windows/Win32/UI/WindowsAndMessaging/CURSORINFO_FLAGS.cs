using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace Windows.Win32.UI.WindowsAndMessaging;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum CURSORINFO_FLAGS : uint
{
    CURSOR_SHOWING = 0x1,

    CURSOR_SUPPRESSED = 0x2,
}
