using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using Windows.Win32.System.Variant;

namespace Windows.Win32.System.Ole;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[StructLayout(LayoutKind.Sequential)]
public struct PARAMDESCEX_unmanaged
{
    public uint cBytes;
    public VARIANT_unmanaged varDefaultValue;
}

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[StructLayout(LayoutKind.Sequential)]
public struct PARAMDESC_unmanaged
{
    public unsafe PARAMDESCEX_unmanaged* pparamdescex;
    public PARAMFLAGS wParamFlags;
}
