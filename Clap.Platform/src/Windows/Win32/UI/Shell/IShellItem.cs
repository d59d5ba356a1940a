using System;
using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.SystemServices;

namespace Windows.Win32.UI.Shell;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows5.1.2600")]
[ComImport]
[Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IShellItem
{
    unsafe void BindToHandler(IBindCtx pbc, Guid* bhid, Guid* riid, out void* ppv);

    void GetParent(out IShellItem ppsi);

    unsafe void GetDisplayName(SIGDN sigdnName, PWSTR* ppszName);

    unsafe void GetAttributes(SFGAO_FLAGS sfgaoMask, SFGAO_FLAGS* psfgaoAttribs);

    void Compare(IShellItem psi, uint hint, out int piOrder);
}
