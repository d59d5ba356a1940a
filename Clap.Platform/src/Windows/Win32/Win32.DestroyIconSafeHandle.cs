using System;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Windows.Win32
{
    /// <summary>
    /// Owns an icon handle and destroys it through DestroyIcon when released.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public class DestroyIconSafeHandle : global::System.Runtime.InteropServices.SafeHandle
    {
        private static readonly IntPtr INVALID_HANDLE_VALUE = new global::System.IntPtr(-1L);

        public DestroyIconSafeHandle()
            : base(INVALID_HANDLE_VALUE, true)
        {
        }

        /// <summary>
        /// SetHandle installs the caller's handle over the -1 placeholder; DestroyIcon runs only
        /// when ownsHandle is true.
        /// </summary>
        public DestroyIconSafeHandle(global::System.IntPtr preexistingHandle, bool ownsHandle = true)
            : base(INVALID_HANDLE_VALUE, ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        /// <summary>
        /// A null or -1 icon is treated as invalid and is never handed to DestroyIcon.
        /// </summary>
        public override bool IsInvalid => handle.ToInt64() == -1L || handle.ToInt64() == 0L;

        protected override bool ReleaseHandle() => PInvoke.DestroyIcon((HICON)handle);
    }
}
