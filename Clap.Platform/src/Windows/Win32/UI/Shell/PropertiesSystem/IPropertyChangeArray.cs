using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;

namespace Windows.Win32.UI.Shell.PropertiesSystem;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.0.6000")]
[ComImport]
[Guid("380F5CAD-1B5E-42F2-805D-637FD392D31E")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IPropertyChangeArray
{
    void GetCount(out uint pcOperations);

    unsafe void GetAt(uint iIndex, Guid* riid, out void* ppv);

    void InsertAt(uint iIndex, IPropertyChange ppropChange);

    void Append(IPropertyChange ppropChange);

    void AppendOrReplace(IPropertyChange ppropChange);

    void RemoveAt(uint iIndex);

    unsafe void IsKeyInArray(PROPERTYKEY* key);
}
