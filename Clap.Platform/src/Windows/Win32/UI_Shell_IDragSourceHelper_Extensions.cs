using Windows.Win32;
using Windows.Win32.System.Com;
using Windows.Win32.UI.Shell;

namespace Windows.Win32
{
    /// <summary>
    /// Lets callers pass SHDRAGIMAGE by readonly reference instead of taking its address
    /// themselves.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public static class UI_Shell_IDragSourceHelper_Extensions
    {
        /// <summary>
        /// Initializes the drag-and-drop helper object by using the specified RGB bitmap and
        /// associated drag source information, and cursor offset information.
        /// </summary>
        /// <param name="this">The IDragSourceHelper instance.</param>
        /// <param name="pshdi">Pointer to a SHDRAGIMAGE structure that contains cursor offset and transparency color information.</param>
        /// <param name="pDataObject">Pointer to an IDataObject used for dropping the object.</param>
        public static unsafe void InitializeFromBitmap(this IDragSourceHelper @this, in SHDRAGIMAGE pshdi, IDataObject pDataObject)
        {
            // Pins the caller's struct so the native call reads it in place; the pointer is valid
            // only inside this block.
            fixed (global::Windows.Win32.UI.Shell.SHDRAGIMAGE* pshdiLocal = &pshdi)
            {
                @this.InitializeFromBitmap(pshdiLocal, pDataObject);
            }
        }
    }
}
