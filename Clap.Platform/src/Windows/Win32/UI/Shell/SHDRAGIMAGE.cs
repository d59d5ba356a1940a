using System.CodeDom.Compiler;
using System.Drawing;
using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace Windows.Win32.UI.Shell;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct SHDRAGIMAGE
{
    public SIZE sizeDragImage;

    public Point ptOffset;

    public HBITMAP hbmpDragImage;

    public COLORREF crColorKey;
}
