using System.CodeDom.Compiler;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Shell.PropertiesSystem;

namespace Windows.Win32.UI.Shell;

[GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
[SupportedOSPlatform("windows6.0.6000")]
[ComImport]
[Guid("947AAB5F-0A5C-4C13-B4D6-4BF7836FC9F8")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
public interface IFileOperation
{
    void Advise(IFileOperationProgressSink pfops, out uint pdwCookie);

    void Unadvise(uint dwCookie);

    void SetOperationFlags(FILEOPERATION_FLAGS dwOperationFlags);

    void SetProgressMessage(PCWSTR pszMessage);

    void SetProgressDialog(IOperationsProgressDialog popd);

    void SetProperties(IPropertyChangeArray pproparray);

    void SetOwnerWindow(HWND hwndOwner);

    void ApplyPropertiesToItem(IShellItem psiItem);

    void ApplyPropertiesToItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems);

    void RenameItem(IShellItem psiItem, PCWSTR pszNewName, IFileOperationProgressSink? pfopsItem);

    void RenameItems([MarshalAs(UnmanagedType.IUnknown)] object pUnkItems, PCWSTR pszNewName);

    void MoveItem(IShellItem psiItem, IShellItem psiDestinationFolder, PCWSTR pszNewName, IFileOperationProgressSink? pfopsItem);

    void MoveItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems, IShellItem psiDestinationFolder);

    void CopyItem(IShellItem psiItem, IShellItem psiDestinationFolder, PCWSTR pszCopyName, IFileOperationProgressSink? pfopsItem);

    void CopyItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems, IShellItem psiDestinationFolder);

    void DeleteItem(IShellItem psiItem, IFileOperationProgressSink? pfopsItem);

    void DeleteItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems);

    void NewItem(IShellItem psiDestinationFolder, uint dwFileAttributes, PCWSTR pszName, PCWSTR pszTemplateName, IFileOperationProgressSink? pfopsItem);

    void PerformOperations();

    unsafe void GetAnyOperationsAborted(BOOL* pfAnyOperationsAborted);
}
