using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.Foundation;

namespace Windows.Win32.UI.WindowsAndMessaging;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[UnmanagedFunctionPointer(CallingConvention.Winapi)]
public delegate LRESULT HOOKPROC(int code, WPARAM wParam, LPARAM lParam);
