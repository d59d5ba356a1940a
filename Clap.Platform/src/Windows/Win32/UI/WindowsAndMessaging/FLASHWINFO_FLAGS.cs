using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace Windows.Win32.UI.WindowsAndMessaging;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[Flags]
public enum FLASHWINFO_FLAGS : uint
{
    FLASHW_ALL = 0x3,

    FLASHW_CAPTION = 0x1,

    FLASHW_STOP = 0,

    FLASHW_TIMER = 0x4,

    FLASHW_TIMERNOFG = 0xc,

    FLASHW_TRAY = 0x2,
}
