using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace Windows.Win32.UI.WindowsAndMessaging;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum GET_ANCESTOR_FLAGS : uint
{
    GA_PARENT = 1,

    GA_ROOT = 2,

    GA_ROOTOWNER = 3,
}
