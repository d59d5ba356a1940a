using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace Windows.Win32.UI.Shell;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum NOTIFY_ICON_MESSAGE : uint
{
    NIM_ADD = 0,

    NIM_MODIFY = 1,

    NIM_DELETE = 2,

    NIM_SETFOCUS = 3,

    NIM_SETVERSION = 4,
}
