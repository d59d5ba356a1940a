using System;
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.UI.Shell;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct NOTIFYICONIDENTIFIER
{
    public uint cbSize;

    public HWND hWnd;

    public uint uID;

    public Guid guidItem;
}
