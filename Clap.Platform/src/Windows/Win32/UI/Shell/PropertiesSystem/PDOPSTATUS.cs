using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace Windows.Win32.UI.Shell.PropertiesSystem;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum PDOPSTATUS : int
{
    PDOPS_RUNNING = 1,

    PDOPS_PAUSED = 2,

    PDOPS_CANCELLED = 3,

    PDOPS_STOPPED = 4,

    PDOPS_ERRORS = 5,
}
