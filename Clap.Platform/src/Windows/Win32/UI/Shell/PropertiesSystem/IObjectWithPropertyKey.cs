using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;

namespace Windows.Win32.UI.Shell.PropertiesSystem;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.0.6000")]
[ComImport]
[Guid("FC0CA0A7-C316-4FD2-9031-3E628E6D4F23")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IObjectWithPropertyKey
{
    unsafe void SetPropertyKey(PROPERTYKEY* key);

    unsafe void GetPropertyKey(PROPERTYKEY* pkey);
}
