using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace Windows.Win32.UI.Shell;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[Flags]
public enum NOTIFY_ICON_INFOTIP_FLAGS : uint
{
    NIIF_NONE = 0,

    NIIF_INFO = 0x1,

    NIIF_WARNING = 0x2,

    NIIF_ERROR = 0x3,

    NIIF_USER = 0x4,

    NIIF_ICON_MASK = 0xf,

    NIIF_NOSOUND = 0x10,

    NIIF_LARGE_ICON = 0x20,

    NIIF_RESPECT_QUIET_TIME = 0x80,
}
