using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;
using Windows.Win32.System.Com;
using Windows.Win32.UI.Shell;

namespace Windows.Win32
{
    /// <summary>
    /// Lets callers pass names as managed strings. Each one is pinned only while the operation is
    /// queued.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public static class UI_Shell_IFileOperation_Extensions
    {
        /// <summary>
        /// Specify the text for the default progress dialog window title bar.
        /// </summary>
        /// <param name="this">The IFileOperation instance.</param>
        /// <param name="pszMessage">Type: LPCWSTR The text to be displayed in the title bar.</param>
        public static unsafe void SetProgressMessage(this IFileOperation @this, string pszMessage)
        {
            // The message pointer is valid only during this call, so the native side must copy it
            // if it keeps it.
            fixed (global::System.Char* pszMessageLocal = pszMessage)
            {
                @this.SetProgressMessage((PCWSTR)pszMessageLocal);
            }
        }

        /// <summary>
        /// Adds a rename operation for a single shell item to a queue of pending operations.
        /// No rename operations occur until IFileOperation::PerformOperations is called.
        /// </summary>
        /// <param name="this">The IFileOperation instance.</param>
        /// <param name="psiItem">Type: IShellItem* A pointer to an IShellItem that represents the item to be renamed.</param>
        /// <param name="pszNewName">Type: LPCWSTR Type: The new name for the item.</param>
        /// <param name="pfopsItem">Type: IFileOperationProgressSink* A pointer to an IFileOperationProgressSink object. The caller is responsible for providing this interface pointer; you can use IFileOperation::Advise to set it. If this parameter is set, it receives operation-specific notification messages. These notifications duplicate the normal progress notifications, but information is also provided for synchronous operations as well as the more common asynchronous ones. It is most useful when used in conjunction with the FOF_NO_UI and FOFX_NOSKIPJUNCTIONS so that your application can receive progress and status notifications when the Shell message queue does not need to be pumped.</param>
        public static unsafe void RenameItem(this IFileOperation @this, IShellItem psiItem, string pszNewName, IFileOperationProgressSink pfopsItem)
        {
            // The name is pinned only while the rename is queued. Queuing happens before
            // PerformOperations, so the native side has to keep its own copy of the name.
            fixed (global::System.Char* pszNewNameLocal = pszNewName)
            {
                @this.RenameItem(psiItem, (PCWSTR)pszNewNameLocal, pfopsItem);
            }
        }

        /// <summary>
        /// Adds a rename operation for multiple shell items to a queue of pending operations.
        /// No rename operations occur until IFileOperation::PerformOperations.
        /// </summary>
        /// <param name="this">The IFileOperation instance.</param>
        /// <param name="pUnkItems">Type: IUnknown* An IShellItemArray containing the items to be renamed. Alternatively, an IEnumShellItems containing the items to be renamed, or an object that contains the items and that exposes an IShellItemArray IUnknown::QueryInterface implementation.</param>
        /// <param name="pszNewName">Type: LPCWSTR The new name to be applied to each renamed item.</param>
        public static unsafe void RenameItems(this IFileOperation @this, object pUnkItems, string pszNewName)
        {
            // pUnkItems goes through as a COM object. One name is applied to every item.
            fixed (global::System.Char* pszNewNameLocal = pszNewName)
            {
                @this.RenameItems(pUnkItems, (PCWSTR)pszNewNameLocal);
            }
        }

        /// <summary>
        /// Adds a move operation for a single shell item to a queue of pending operations.
        /// No move operations occur until IFileOperation::PerformOperations is called.
        /// </summary>
        /// <param name="this">The IFileOperation instance.</param>
        /// <param name="psiItem">Type: IShellItem* A pointer to an IShellItem that represents the item to be moved.</param>
        /// <param name="psiDestinationFolder">Type: IShellItem* A pointer to an IShellItem that represents the folder to which the item should be moved.</param>
        /// <param name="pszNewName">Type: LPCWSTR Type: The new name for the item, or NULL if the item should keep its current name.</param>
        /// <param name="pfopsItem">Type: IFileOperationProgressSink* A pointer to an IFileOperationProgressSink object. The caller is responsible for providing this interface pointer; you can use IFileOperation::Advise to set it. If this parameter is set, it receives operation-specific notification messages. These notifications duplicate the normal progress notifications, but information is also provided for synchronous operations as well as the more common asynchronous ones. It is most useful when used in conjunction with the FOF_NO_UI and FOFX_NOSKIPJUNCTIONS so that your application can receive progress and status notifications when the Shell message queue does not need to be pumped.</param>
        public static unsafe void MoveItem(this IFileOperation @this, IShellItem psiItem, IShellItem psiDestinationFolder, string pszNewName, IFileOperationProgressSink pfopsItem)
        {
            // A null pszNewName is passed as NULL, and the item then keeps its current name.
            fixed (global::System.Char* pszNewNameLocal = pszNewName)
            {
                @this.MoveItem(psiItem, psiDestinationFolder, (PCWSTR)pszNewNameLocal, pfopsItem);
            }
        }

        /// <summary>
        /// Adds a copy operation for a single shell item to a queue of pending operations.
        /// No copy operations occur until IFileOperation::PerformOperations is called.
        /// </summary>
        /// <param name="this">The IFileOperation instance.</param>
        /// <param name="psiItem">Type: IShellItem* A pointer to an IShellItem that represents the item to be copied.</param>
        /// <param name="psiDestinationFolder">Type: IShellItem* A pointer to an IShellItem that represents the folder to which the item should be copied.</param>
        /// <param name="pszCopyName">Type: LPCWSTR The new name for the item after the copy operation, or NULL if the item should keep its current name.</param>
        /// <param name="pfopsItem">Type: IFileOperationProgressSink* A pointer to an IFileOperationProgressSink object. The caller is responsible for providing this interface pointer; you can use IFileOperation::Advise to set it. If this parameter is set, it receives operation-specific notification messages. These notifications duplicate the normal progress notifications, but information is also provided for synchronous operations as well as the more common asynchronous ones. It is most useful when used in conjunction with the FOF_NO_UI and FOFX_NOSKIPJUNCTIONS flags so that an application can receive progress and status notifications when the Shell message queue does not need to be pumped.</param>
        public static unsafe void CopyItem(this IFileOperation @this, IShellItem psiItem, IShellItem psiDestinationFolder, string pszCopyName, IFileOperationProgressSink pfopsItem)
        {
            // A null pszCopyName is passed as NULL, and the copy then keeps the source name.
            fixed (global::System.Char* pszCopyNameLocal = pszCopyName)
            {
                @this.CopyItem(psiItem, psiDestinationFolder, (PCWSTR)pszCopyNameLocal, pfopsItem);
            }
        }

        /// <summary>
        /// Adds a new item creation operation to a queue of pending operations. No creation
        /// operations occur until IFileOperation::PerformOperations is called.
        /// </summary>
        /// <param name="this">The IFileOperation instance.</param>
        /// <param name="psiDestinationFolder">Type: IShellItem* A pointer to an IShellItem that represents the folder to which the new item should be added.</param>
        /// <param name="dwFileAttributes">Type: DWORD FILE_ATTRIBUTE_* constants that are to be applied to the newly created <c>IShellItem</c>.</param>
        /// <param name="pszName">Type: LPCWSTR A pointer to a PWSTR that represents the name of the new item being created. If pszTemplateName is specified, this parameter can be NULL. In that case, a default name, such as New Text File.txt or New Bitmap Image.bmp, is applied.</param>
        /// <param name="pszTemplateName">Type: LPCWSTR A null-terminated string containing the name of the template file used to create the new item, or NULL if no template is used.</param>
        /// <param name="pfopsItem">Type: IFileOperationProgressSink* A pointer to an IFileOperationProgressSink object. The caller is responsible for providing this interface pointer; you can use IFileOperation::Advise to set it. If this parameter is set, it receives operation-specific notification messages. These notifications duplicate the normal progress notifications, but information is also provided for synchronous operations as well as the more common asynchronous ones. It is most useful when used in conjunction with the FOF_NO_UI and FOFX_NOSKIPJUNCTIONS so that your application can receive progress and status notifications when the Shell message queue does not need to be pumped.</param>
        public static unsafe void NewItem(this IFileOperation @this, IShellItem psiDestinationFolder, uint dwFileAttributes, string pszName, string pszTemplateName, IFileOperationProgressSink pfopsItem)
        {
            // Both strings are pinned with nested fixed blocks. pszName may be null when a
            // template is given.
            fixed (global::System.Char* pszTemplateNameLocal = pszTemplateName)
            {
                fixed (global::System.Char* pszNameLocal = pszName)
                {
                    // The native order is the name, then the template, which is the reverse of the
                    // order the strings were pinned in.
                    @this.NewItem(
                        psiDestinationFolder,
                        dwFileAttributes,
                        (PCWSTR)pszNameLocal,
                        (PCWSTR)pszTemplateNameLocal,
                        pfopsItem);
                }
            }
        }

        /// <summary>
        /// Retrieves the status of any aborted file operations. These can include aborts in
        /// background operations, such as when individual operations are aborted by the user
        /// choosing Skip in the user interface.
        /// </summary>
        /// <param name="this">The IFileOperation instance.</param>
        /// <param name="pfAnyOperationsAborted">Type: BOOL* Receives a pointer to a Boolean value that is TRUE if any operations were aborted; otherwise, FALSE.</param>
        public static unsafe void GetAnyOperationsAborted(this IFileOperation @this, out BOOL pfAnyOperationsAborted)
        {
            // Pins the out variable so the native side writes the BOOL straight into the caller's
            // storage.
            fixed (Windows.Win32.Foundation.BOOL* pfAnyOperationsAbortedLocal = &pfAnyOperationsAborted)
            {
                @this.GetAnyOperationsAborted(pfAnyOperationsAbortedLocal);
            }
        }
    }
}
