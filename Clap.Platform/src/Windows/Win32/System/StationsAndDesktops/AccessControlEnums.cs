using System.CodeDom.Compiler;

namespace Windows.Win32.System.StationsAndDesktops;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum DESKTOP_CONTROL_FLAGS : uint
{
    DF_ALLOWOTHERACCOUNTHOOK = 1,
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum USER_OBJECT_INFORMATION_INDEX : int
{
    UOI_FLAGS = 1,
    UOI_HEAPSIZE = 5,
    UOI_IO = 6,
    UOI_NAME = 2,
    UOI_TYPE = 3,
    UOI_USER_SID = 4,
}
