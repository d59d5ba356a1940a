using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace Windows.Win32.UI.Shell;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[Flags]
public enum NOTIFY_ICON_STATE : uint
{
    NIS_HIDDEN = 0x1,

    NIS_SHAREDICON = 0x2,
}
