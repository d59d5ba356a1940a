using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;

namespace Windows.Win32.UI.WindowsAndMessaging;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum GDI_IMAGE_TYPE : uint
{
    IMAGE_BITMAP = 0,

    IMAGE_CURSOR = 2,

    IMAGE_ICON = 1,
}
