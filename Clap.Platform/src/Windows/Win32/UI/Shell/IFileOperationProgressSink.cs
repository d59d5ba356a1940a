using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;

namespace Windows.Win32.UI.Shell;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.0.6000")]
[ComImport]
[Guid("04B0F1A7-9490-44BC-96E1-4296A31252E2")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IFileOperationProgressSink
{
    void StartOperations();

    void FinishOperations(HRESULT hrResult);

    void PreRenameItem(uint dwFlags, IShellItem psiItem, PCWSTR pszNewName);

    void PostRenameItem(uint dwFlags, IShellItem psiItem, PCWSTR pszNewName, HRESULT hrRename, IShellItem psiNewlyCreated);

    void PreMoveItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, PCWSTR pszNewName);

    void PostMoveItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, PCWSTR pszNewName, HRESULT hrMove, IShellItem psiNewlyCreated);

    void PreCopyItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, PCWSTR pszNewName);

    void PostCopyItem(uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, PCWSTR pszNewName, HRESULT hrCopy, IShellItem? psiNewlyCreated);

    void PreDeleteItem(uint dwFlags, IShellItem psiItem);

    void PostDeleteItem(uint dwFlags, IShellItem psiItem, HRESULT hrDelete, IShellItem? psiNewlyCreated);

    void PreNewItem(uint dwFlags, IShellItem psiDestinationFolder, PCWSTR pszNewName);

    void PostNewItem(uint dwFlags, IShellItem psiDestinationFolder, PCWSTR pszNewName, PCWSTR pszTemplateName, uint dwFileAttributes, HRESULT hrNew, IShellItem? psiNewItem);

    void UpdateProgress(uint iWorkTotal, uint iWorkSoFar);

    void ResetTimer();

    void PauseTimer();

    void ResumeTimer();
}
