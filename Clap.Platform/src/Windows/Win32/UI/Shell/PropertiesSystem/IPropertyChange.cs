using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com.StructuredStorage;

namespace Windows.Win32.UI.Shell.PropertiesSystem;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.0.6000")]
[ComImport]
[Guid("F917BC8A-1BBA-4478-A245-1BDE03EB9431")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPropertyChange : IObjectWithPropertyKey
{
    new unsafe void SetPropertyKey(PROPERTYKEY* key);

    new unsafe void GetPropertyKey(PROPERTYKEY* pkey);

    void ApplyToPropVariant(in PROPVARIANT propvarIn, out PROPVARIANT ppropvarOut);
}
