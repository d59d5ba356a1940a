/*
 * Owns a keyboard layout handle and passes it to PInvoke.UnloadKeyboardLayout when the SafeHandle
 * is disposed or finalized, provided it owns the handle. A value of 0 or -1 is treated as invalid,
 * so the base does not try to unload it.
 */
using System;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Input.KeyboardAndMouse;

namespace Windows.Win32
{
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public class UnloadKeyboardLayoutSafeHandle : global::System.Runtime.InteropServices.SafeHandle
    {
        //
        // Summary:
        //     Indicates whether the handle is not valid.
        //
        // Returns:
        //     true if the handle is not valid; otherwise, false.
        public override bool IsInvalid
        {
            get
            {
                return handle.ToInt64() == -1 || handle.ToInt64() == 0;
            }
        }

        private static readonly IntPtr INVALID_HANDLE_VALUE = new global::System.IntPtr(-1);

        public UnloadKeyboardLayoutSafeHandle()
            : base(INVALID_HANDLE_VALUE, true)
        {
        }

        /// <summary>
        /// Starts from -1 and then stores the given value through SetHandle; passing ownsHandle
        /// false leaves the layout loaded when this wrapper goes away.
        /// </summary>
        public UnloadKeyboardLayoutSafeHandle(global::System.IntPtr preexistingHandle, bool ownsHandle = true)
            : base(INVALID_HANDLE_VALUE, ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        protected override bool ReleaseHandle()
        {
            // The result of this call tells the SafeHandle whether releasing the handle succeeded.
            return PInvoke.UnloadKeyboardLayout((HKL)handle);
        }
    }
}
