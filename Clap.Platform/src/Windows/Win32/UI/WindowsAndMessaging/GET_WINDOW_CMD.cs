using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace Windows.Win32.UI.WindowsAndMessaging;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum GET_WINDOW_CMD : uint
{
    GW_CHILD = 5,

    GW_ENABLEDPOPUP = 6,

    GW_HWNDFIRST = 0,

    GW_HWNDLAST = 1,

    GW_HWNDNEXT = 2,

    GW_HWNDPREV = 3,

    GW_OWNER = 4,
}
