using System.CodeDom.Compiler;

namespace Windows.Win32.System.Console;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
public enum STD_HANDLE : uint
{
    STD_INPUT_HANDLE = 4294967286,
    STD_OUTPUT_HANDLE = 4294967285,
    STD_ERROR_HANDLE = 4294967284,
}
