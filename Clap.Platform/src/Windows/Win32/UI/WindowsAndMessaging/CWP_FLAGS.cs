using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace Windows.Win32.UI.WindowsAndMessaging;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[Flags]
public enum CWP_FLAGS : uint
{
    CWP_ALL = 0,

    CWP_SKIPINVISIBLE = 0x1,

    CWP_SKIPDISABLED = 0x2,

    CWP_SKIPTRANSPARENT = 0x4,
}
