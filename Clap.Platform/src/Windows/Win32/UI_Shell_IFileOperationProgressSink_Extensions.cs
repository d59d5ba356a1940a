using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.Com;
using Windows.Win32.UI.Shell;

namespace Windows.Win32
{
    /// <summary>
    /// Lets callers pass new names as managed strings. Each string is pinned for one call and
    /// handed over as a PCWSTR.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public static class UI_Shell_IFileOperationProgressSink_Extensions
    {
        /// <summary>
        /// Your implementation of IFileOperationProgressSink::PreRenameItem should perform
        /// any work necessary before the sink receives the IFileOperationProgressSink::PostRenameItem
        /// value and return the appropriate HRESULT value.
        /// </summary>
        /// <param name="this">The IFileOperationProgressSink instance.</param>
        /// <param name="dwFlags">Type: TRANSFER_SOURCE_FLAGS Flags that control the file operation.</param>
        /// <param name="psiItem">Type: IShellItem* An IShellItem that represents the item to be renamed.</param>
        /// <param name="pszNewName">Type: LPCWSTR The PWSTR that respresents the new name of the item.</param>
        public static unsafe void PreRenameItem(this IFileOperationProgressSink @this, uint dwFlags, IShellItem psiItem, string pszNewName)
        {
            // Pinning a string yields a pointer to its null-terminated chars. A null string gives
            // a null pointer, and the native side receives NULL.
            fixed (global::System.Char* pszNewNameLocal = pszNewName)
            {
                // The pointer is valid only inside the fixed block, so the sink must copy the name
                // if it needs it later.
                @this.PreRenameItem(dwFlags, psiItem, (PCWSTR)pszNewNameLocal);
            }
        }

        /// <summary>
        /// Your implementation of IFileOperationProgressSink::PostRenameItem should perform
        /// any cleanup work after an item is renamed and return the appropriate HRESULT value.
        /// </summary>
        /// <param name="this">The IFileOperationProgressSink instance.</param>
        /// <param name="dwFlags">Type: TRANSFER_SOURCE_FLAGS Flags that control the file operation.</param>
        /// <param name="psiItem">Type: IShellItem* An IShellItem that represents the item to be renamed.</param>
        /// <param name="pszNewName">Type: LPCWSTR The PWSTR that represents the new name.</param>
        /// <param name="hrRename">Type: HRESULT An HRESULT value.</param>
        /// <param name="psiNewlyCreated">Type: IShellItem* An interface pointer to the IShellItem representing the new item. The operation might not always proceed. For example, the user might cancel the rename operation by clicking No in the Replace Files dialog box. In such cases, the method is called immediately after PreRenameItem, at which point this value is NULL.</param>
        public static unsafe void PostRenameItem(this IFileOperationProgressSink @this, uint dwFlags, IShellItem psiItem, string pszNewName, HRESULT hrRename, IShellItem psiNewlyCreated)
        {
            // The name is pinned only during the call. psiNewlyCreated can be null when the rename
            // did not go ahead.
            fixed (global::System.Char* pszNewNameLocal = pszNewName)
            {
                // The pointer must not outlive this call, so the sink has to copy the name to keep
                // it.
                @this.PostRenameItem(dwFlags, psiItem, (PCWSTR)pszNewNameLocal, hrRename, psiNewlyCreated);
            }
        }

        /// <summary>
        /// Your implementation of IFileOperationProgressSink::PreMoveItem should perform
        /// any work necessary before the sink receives the value of IFileOperationProgressSink::PostMoveItem
        /// and return the appropriate HRESULT value.
        /// </summary>
        /// <param name="this">The IFileOperationProgressSink instance.</param>
        /// <param name="dwFlags">Type: TRANSFER_SOURCE_FLAGS Flags that control the file operation.</param>
        /// <param name="psiItem">Type: IShellItem* An IShellItem that represents the item to be moved.</param>
        /// <param name="psiDestinationFolder">Type: IShellItem* An IShellItem representing the folder into which the item should be moved.</param>
        /// <param name="pszNewName">Type: LPCWSTR A PWSTR that represents the new name of the item.</param>
        public static unsafe void PreMoveItem(this IFileOperationProgressSink @this, uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName)
        {
            // A null pszNewName is passed through as NULL rather than as an empty string.
            fixed (global::System.Char* pszNewNameLocal = pszNewName)
            {
                // The pointer is valid only for this call, so the sink must copy the name to keep
                // it.
                @this.PreMoveItem(dwFlags, psiItem, psiDestinationFolder, (PCWSTR)pszNewNameLocal);
            }
        }

        /// <summary>
        /// Your implementation of IFileOperationProgressSink::PostMoveItem should perform
        /// any cleanup work after an item is moved and return the appropriate HRESULT value.
        /// </summary>
        /// <param name="this">The IFileOperationProgressSink instance.</param>
        /// <param name="dwFlags">Type: TRANSFER_SOURCE_FLAGS Flags that control the file operation.</param>
        /// <param name="psiItem">Type: IShellItem* An IShellItem that represents the item to be moved.</param>
        /// <param name="psiDestinationFolder">Type: IShellItem* An IShellItem representing the folder into which the item should be moved.</param>
        /// <param name="pszNewName">Type: LPCWSTR A PWSTR that represents the new name of the item.</param>
        /// <param name="hrMove">Type: HRESULT An HRESULT value containing the result of the operation.</param>
        /// <param name="psiNewlyCreated">Type: IShellItem* An interface pointer to the IShellItem representing the new item. The operation might not always proceed. For example, the user might cancel the rename operation by clicking No in the Replace Files dialog box. In such cases, the method is called immediately after IFileOperationProgressSink::PreMoveItem() is called, at which point this value is NULL. </param>
        public static unsafe void PostMoveItem(this IFileOperationProgressSink @this, uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName, HRESULT hrMove, IShellItem psiNewlyCreated)
        {
            // The name is pinned only during the call. psiNewlyCreated can be null when the move
            // did not go ahead.
            fixed (global::System.Char* pszNewNameLocal = pszNewName)
            {
                // The pointer must not outlive this call, so the sink has to copy the name to keep
                // it.
                @this.PostMoveItem(dwFlags, psiItem, psiDestinationFolder, (PCWSTR)pszNewNameLocal, hrMove, psiNewlyCreated);
            }
        }

        /// <summary>
        /// Your implementation of IFileOperationProgressSink::PreCopyItem should perform
        /// any work necessary before the sink receives the value of IFileOperationProgressSink::PostCopyItem
        /// and return the appropriate HRESULT value.
        /// </summary>
        /// <param name="this">The IFileOperationProgressSink instance.</param>
        /// <param name="dwFlags">Type: TRANSFER_SOURCE_FLAGS Flags that control the file operation.</param>
        /// <param name="psiItem">Type: IShellItem* An IShellItem that represents the item to be copied.</param>
        /// <param name="psiDestinationFolder">Type: IShellItem* An IShellItem representing the folder into which the item should be copied.</param>
        /// <param name="pszNewName">Type: LPCWSTR A PWSTR that represents the new name of the item.</param>
        public static unsafe void PreCopyItem(this IFileOperationProgressSink @this, uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName)
        {
            // A null pszNewName is passed through as NULL rather than as an empty string.
            fixed (global::System.Char* pszNewNameLocal = pszNewName)
            {
                // The pointer is valid only for this call, so the sink must copy the name to keep
                // it.
                @this.PreCopyItem(dwFlags, psiItem, psiDestinationFolder, (PCWSTR)pszNewNameLocal);
            }
        }

        /// <summary>
        /// Your implementation of IFileOperationProgressSink::PostCopyItem should perform
        /// any cleanup work after an item is copied and return the appropriate HRESULT value.
        /// </summary>
        /// <param name="this">The IFileOperationProgressSink instance.</param>
        /// <param name="dwFlags">Type: TRANSFER_SOURCE_FLAGS Flags that control the file operation.</param>
        /// <param name="psiItem">Type: IShellItem* An IShellItem that represents the item to be copied.</param>
        /// <param name="psiDestinationFolder">Type: IShellItem* An IShellItem representing the folder into which the item should be copied.</param>
        /// <param name="pszNewName">Type: LPCWSTR A PWSTR that represents the new name of the item.</param>
        /// <param name="hrCopy">Type: HRESULT An HRESULT value containing the result of the operation.</param>
        /// <param name="psiNewlyCreated">Type: IShellItem* An interface pointer to the IShellItem representing the new item. The operation might not always proceed. For example, the user might cancel the rename operation by clicking No in the Replace Files dialog box. In such cases, the method is called immediately after IFileOperationProgressSink::PreCopyItem() is called, at which point this value is NULL.</param>
        public static unsafe void PostCopyItem(this IFileOperationProgressSink @this, uint dwFlags, IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName, HRESULT hrCopy, IShellItem psiNewlyCreated)
        {
            // The name is pinned only during the call. psiNewlyCreated can be null when the copy
            // did not go ahead.
            fixed (global::System.Char* pszNewNameLocal = pszNewName)
            {
                // The pointer must not outlive this call, so the sink has to copy the name to keep
                // it.
                @this.PostCopyItem(dwFlags, psiItem, psiDestinationFolder, (PCWSTR)pszNewNameLocal, hrCopy, psiNewlyCreated);
            }
        }

        /// <summary>
        /// Your implementation of IFileOperationProgressSink::PreNewItem should perform
        /// any work necessary before the sink receives the value of IFileOperationProgressSink::PostNewItem
        /// and return the appropriate HRESULT value.
        /// </summary>
        /// <param name="this">The IFileOperationProgressSink instance.</param>
        /// <param name="dwFlags">Type: TRANSFER_SOURCE_FLAGS Flags that control the file operation.</param>
        /// <param name="psiDestinationFolder">Type: IShellItem* An IShellItem representing the folder into which the new item should be placed.</param>
        /// <param name="pszNewName">Type: LPCWSTR A PWSTR that represents the new name of the item.</param>
        public static unsafe void PreNewItem(this IFileOperationProgressSink @this, uint dwFlags, IShellItem psiDestinationFolder, string pszNewName)
        {
            // A null pszNewName is passed through as NULL rather than as an empty string.
            fixed (global::System.Char* pszNewNameLocal = pszNewName)
            {
                // The pointer is valid only for this call, so the sink must copy the name to keep
                // it.
                @this.PreNewItem(dwFlags, psiDestinationFolder, (PCWSTR)pszNewNameLocal);
            }
        }

        /// <summary>
        /// Your implementation of IFileOperationProgressSink::PostNewItem should perform
        /// any cleanup work after an item is created and return the appropriate HRESULT
        /// value.
        /// </summary>
        /// <param name="this">The IFileOperationProgressSink instance.</param>
        /// <param name="dwFlags">Type: TRANSFER_SOURCE_FLAGS Flags that control the file operation..</param>
        /// <param name="psiDestinationFolder">Type: IShellItem* An IShellItem representing the folder into which the new item should be placed.</param>
        /// <param name="pszNewName">Type: LPCWSTR A PWSTR that represents the new name of the item.</param>
        /// <param name="pszTemplateName">Type: LPCWSTR A PWSTR that represents the name of an existing template file that is used to create the item.</param>
        /// <param name="dwFileAttributes">Type: DWORD Attributes that Windows requires for use in subsequent operations on the item.</param>
        /// <param name="hrNew">Type: HRESULT An HRESULT value that represents the outcome of the operation.</param>
        /// <param name="psiNewItem">Type: IShellItem* The IShellItem that represents the new item.</param>
        public static unsafe void PostNewItem(this IFileOperationProgressSink @this, uint dwFlags, IShellItem psiDestinationFolder, string pszNewName, string pszTemplateName, uint dwFileAttributes, HRESULT hrNew, IShellItem psiNewItem)
        {
            // Both strings are pinned with nested fixed blocks, so both pointers stay valid for
            // the whole call. Either one may be null and then reaches the sink as NULL.
            fixed (global::System.Char* pszTemplateNameLocal = pszTemplateName)
            {
                fixed (global::System.Char* pszNewNameLocal = pszNewName)
                {
                    // The argument order is the new name, then the template name, which is the
                    // reverse of the order the strings were pinned in.
                    @this.PostNewItem(
                        dwFlags,
                        psiDestinationFolder,
                        (PCWSTR)pszNewNameLocal,
                        (PCWSTR)pszTemplateNameLocal,
                        dwFileAttributes,
                        hrNew,
                        psiNewItem);
                }
            }
        }
    }
}
