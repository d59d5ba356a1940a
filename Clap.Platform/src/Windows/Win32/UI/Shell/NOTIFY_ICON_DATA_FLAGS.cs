using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace Windows.Win32.UI.Shell;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[Flags]
public enum NOTIFY_ICON_DATA_FLAGS : uint
{
    NIF_MESSAGE = 0x1,

    NIF_ICON = 0x2,

    NIF_TIP = 0x4,

    NIF_STATE = 0x8,

    NIF_INFO = 0x10,

    NIF_GUID = 0x20,

    NIF_REALTIME = 0x40,

    NIF_SHOWTIP = 0x80,
}
