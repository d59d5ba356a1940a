using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Shell.PropertiesSystem;

namespace Windows.Win32.UI.Shell;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.0.6000")]
[ComImport]
[Guid("0C9FB851-E5C9-43EB-A370-F0677B13874C")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IOperationsProgressDialog
{
    void StartProgressDialog(HWND hwndOwner, uint flags);

    void StopProgressDialog();

    void SetOperation(SPACTION action);

    void SetMode(uint mode);

    void UpdateProgress(ulong ullPointsCurrent, ulong ullPointsTotal, ulong ullSizeCurrent, ulong ullSizeTotal, ulong ullItemsCurrent, ulong ullItemsTotal);

    void UpdateLocations(IShellItem psiSource, IShellItem psiTarget, IShellItem psiItem);

    void ResetTimer();

    void PauseTimer();

    void ResumeTimer();

    void GetMilliseconds(out ulong pullElapsed, out ulong pullRemaining);

    unsafe void GetOperationStatus(PDOPSTATUS* popstatus);
}
