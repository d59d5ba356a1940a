using System.CodeDom.Compiler;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Ole;
using Windows.Win32.UI.Shell;

namespace Windows.Win32.UI.Shell;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows5.0")]
[ComImport]
[Guid("4657278B-411B-11D2-839A-00C04FD918D0")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDropTargetHelper
{
    unsafe void DragEnter(HWND hwndTarget, IDataObject pDataObject, Point* ppt, DROPEFFECT dwEffect);
    void DragLeave();
    unsafe void DragOver(Point* ppt, DROPEFFECT dwEffect);
    unsafe void Drop(IDataObject pDataObject, Point* ppt, DROPEFFECT dwEffect);
    void Show(BOOL fShow);
}
