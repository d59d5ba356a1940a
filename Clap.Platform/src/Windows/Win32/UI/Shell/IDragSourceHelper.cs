using System.CodeDom.Compiler;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;

namespace Windows.Win32.UI.Shell;

/// <summary>
/// The drag-image half of the shell's drag-drop helper (CLSID_DragDropHelper): it attaches a drag
/// image to a data object before DoDragDrop starts.
/// </summary>
[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows5.0")]
[ComImport]
[Guid("DE5BF786-477A-11D2-839D-00C04FD918D0")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IDragSourceHelper
{
    unsafe void InitializeFromBitmap(SHDRAGIMAGE* pshdi, IDataObject pDataObject);
    unsafe void InitializeFromWindow(HWND hwnd, [Optional] Point* ppt, IDataObject pDataObject);
}
