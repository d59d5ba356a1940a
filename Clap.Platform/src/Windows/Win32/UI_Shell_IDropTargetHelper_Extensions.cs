using System.Drawing;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.Ole;
using Windows.Win32.UI.Shell;

namespace Windows.Win32
{
    /// <summary>
    /// Lets callers pass the cursor point by readonly reference instead of as a raw pointer.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public static class UI_Shell_IDropTargetHelper_Extensions
    {
        /// <summary>
        /// Notifies the drag-and-drop helper object that the cursor has dragged over the
        /// window. This method is intended to be called by a drop target.
        /// </summary>
        /// <param name="this">The IDropTargetHelper instance.</param>
        /// <param name="hwndTarget">HWND of the drag-and-drop target window.</param>
        /// <param name="pDataObject">Pointer to an IDataObject containing the data that will be dropped on the target.</param>
        /// <param name="ppt">Address of a POINT structure that contains the cursor coordinates in screen coordinates.</param>
        /// <param name="dwEffect">DWORD that contains the drop effect flags.</param>
        public static unsafe void DragEnter(this IDropTargetHelper @this, HWND hwndTarget, IDataObject pDataObject, in Point ppt, DROPEFFECT dwEffect)
        {
            // Pins the caller's Point for the duration of the call. The native side reads it as a
            // POINT, so the two layouts must stay the same: two 32-bit screen coordinates.
            fixed (Point* pptLocal = &ppt)
            {
                @this.DragEnter(hwndTarget, pDataObject, pptLocal, dwEffect);
            }
        }

        /// <summary>
        /// Notifies the drag-and-drop helper object that the drag cursor is over the window.
        /// This method is intended to be called by a drop target.
        /// </summary>
        /// <param name="this">The IDropTargetHelper instance.</param>
        /// <param name="ppt">Pointer to a POINT structure that contains the cursor coordinates in screen coordinates.</param>
        /// <param name="dwEffect">DWORD that contains the drop effect.</param>
        public static unsafe void DragOver(this IDropTargetHelper @this, in Point ppt, DROPEFFECT dwEffect)
        {
            // Pins the Point only for this call; the native side must not keep the pointer
            // afterwards.
            fixed (Point* pptLocal = &ppt)
            {
                @this.DragOver(pptLocal, dwEffect);
            }
        }

        /// <summary>
        /// Notifies the drag-and-drop helper object that a drop has occurred. This method
        /// is intended to be called by a drop target.
        /// </summary>
        /// <param name="this">The IDropTargetHelper instance.</param>
        /// <param name="pDataObject">Pointer to an IDataObject that contains the data associated with the drop operation.</param>
        /// <param name="ppt">Pointer to a POINT structure that contains the cursor coordinates in screen coordinates.</param>
        /// <param name="dwEffect">DWORD that contains the drop effect.</param>
        public static unsafe void Drop(this IDropTargetHelper @this, IDataObject pDataObject, in Point ppt, DROPEFFECT dwEffect)
        {
            // Pins the Point only for this call; the native side must not keep the pointer
            // afterwards.
            fixed (Point* pptLocal = &ppt)
            {
                @this.Drop(pDataObject, pptLocal, dwEffect);
            }
        }
    }
}
