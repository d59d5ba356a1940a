using System.CodeDom.Compiler;

namespace Windows.Win32.System.StationsAndDesktops;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[global::System.Flags]
public enum DESKTOP_ACCESS_FLAGS : uint
{
    DESKTOP_READOBJECTS = 0x00000001,
}
