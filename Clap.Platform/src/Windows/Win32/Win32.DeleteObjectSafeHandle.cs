using System;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;

namespace Windows.Win32
{
    /// <summary>
    /// Owns a GDI object (bitmap, brush, font, region) and frees it through DeleteObject when released. The object must not be selected into a DC at that point.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public class DeleteObjectSafeHandle : global::System.Runtime.InteropServices.SafeHandle
    {
        private static readonly IntPtr INVALID_HANDLE_VALUE = new global::System.IntPtr(-1L);

        public DeleteObjectSafeHandle()
            : base(INVALID_HANDLE_VALUE, true)
        {
        }

        public DeleteObjectSafeHandle(global::System.IntPtr preexistingHandle, bool ownsHandle = true)
            : base(INVALID_HANDLE_VALUE, ownsHandle)
        {
            SetHandle(preexistingHandle);
        }

        public override bool IsInvalid => handle.ToInt64() == -1L || handle.ToInt64() == 0L;

        protected override bool ReleaseHandle() => PInvoke.DeleteObject((HGDIOBJ)handle);
    }
}
