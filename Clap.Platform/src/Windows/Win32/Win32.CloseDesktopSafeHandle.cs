using System;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.StationsAndDesktops;

namespace Windows.Win32
{
    /// <summary>
    /// Owns a desktop handle and closes it through CloseDesktop when released.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public class CloseDesktopSafeHandle : global::System.Runtime.InteropServices.SafeHandle
    {
        /// <summary>
        /// Both constructors start the base at -1 so that a handle never set still reads as
        /// invalid.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new global::System.IntPtr(-1L);

        public CloseDesktopSafeHandle()
            : base(INVALID_HANDLE_VALUE, true)
        {
        }

        public CloseDesktopSafeHandle(global::System.IntPtr preexistingHandle, bool ownsHandle = true)
            : base(INVALID_HANDLE_VALUE, ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        /// <summary>
        /// Zero and -1 are both invalid, so a failed open that returns null is never passed to
        /// CloseDesktop.
        /// </summary>
        public override bool IsInvalid => handle.ToInt64() == -1L || handle.ToInt64() == 0L;

        protected override bool ReleaseHandle() => PInvoke.CloseDesktop((HDESK)handle);
    }
}
