using System;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace Windows.Win32
{
    /// <summary>
    /// Owns a module handle and releases it through FreeLibrary. GetModuleHandle does not add a reference, so its result is wrapped with ownsHandle false.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public class FreeLibrarySafeHandle : global::System.Runtime.InteropServices.SafeHandle
    {
        private static readonly IntPtr INVALID_HANDLE_VALUE = new global::System.IntPtr(-1L);

        public FreeLibrarySafeHandle()
            : base(INVALID_HANDLE_VALUE, true)
        {
        }

        public FreeLibrarySafeHandle(global::System.IntPtr preexistingHandle, bool ownsHandle = true)
            : base(INVALID_HANDLE_VALUE, ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        public override bool IsInvalid => handle.ToInt64() == -1L || handle.ToInt64() == 0L;

        protected override bool ReleaseHandle() => PInvoke.FreeLibrary((HMODULE)handle);
    }
}
