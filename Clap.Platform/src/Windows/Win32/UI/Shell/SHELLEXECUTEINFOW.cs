using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;
using Windows.Win32.System.Registry;

namespace Windows.Win32.UI.Shell;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public struct SHELLEXECUTEINFOW
{
    public uint cbSize;

    public uint fMask;

    public HWND hwnd;

    public PCWSTR lpVerb;

    public PCWSTR lpFile;

    public PCWSTR lpParameters;

    public PCWSTR lpDirectory;

    public int nShow;

    public HINSTANCE hInstApp;

    public unsafe void* lpIDList;

    public PCWSTR lpClass;

    public HKEY hkeyClass;

    public uint dwHotKey;

    public _Anonymous_e__Union Anonymous;

    public HANDLE hProcess;

    [StructLayout(LayoutKind.Explicit)]
    [GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public struct _Anonymous_e__Union
    {
        [FieldOffset(0)]
        public HANDLE hIcon;

        [FieldOffset(0)]
        public HANDLE hMonitor;
    }
}
