using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace Windows.Win32.UI.WindowsAndMessaging;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[Flags]
public enum DI_FLAGS : uint
{
    DI_MASK = 0x1,

    DI_IMAGE = 0x2,

    DI_NORMAL = 0x3,

    DI_COMPAT = 0x4,

    DI_DEFAULTSIZE = 0x8,

    DI_NOMIRROR = 0x10,
}
