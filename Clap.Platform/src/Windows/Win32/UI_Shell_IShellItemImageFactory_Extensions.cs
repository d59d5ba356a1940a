using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Gdi;
using Windows.Win32.UI.Shell;

namespace Windows.Win32
{
    /// <summary>
    /// Wraps the returned bitmap in a safe handle so it gets freed through DeleteObject.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public static class UI_Shell_IShellItemImageFactory_Extensions
    {
        /// <summary>
        /// Returns a bitmap of the size specified in the size parameter.
        /// </summary>
        /// <param name="this">Type: <c>IShellItemImageFactory*</c></param>
        /// <param name="size">Type: <c>SIZE</c> Maximum size of the bitmap.</param>
        /// <param name="flags">Type: <c>SIIGBF</c> Options to modify the way image factory behaves. In Windows XP and Windows Server 2003, this parameter is ignored.</param>
        /// <param name="phbm">Type: <c>HBITMAP*</c> A handle to the retrieved bitmap.</param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this method succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        public static unsafe void GetImage(this IShellItemImageFactory @this, SIZE size, SIIGBF flags, out DeleteObjectSafeHandle phbm)
        {
            // The handle is created before the call with value 0, which counts as invalid, so an
            // exception from GetImage leaves an empty handle rather than an unset out parameter.
            phbm = new(0, true);

            // Variables for parameters that need to be passed by reference.
            Windows.Win32.Graphics.Gdi.HBITMAP phbmLocal;

            // Once InitHandle stores the bitmap, the safe handle owns it and frees it on disposal.
            @this.GetImage(size, flags, &phbmLocal);

            // Store output values in SafeHandle.
            Marshal.InitHandle(phbm, (nint)phbmLocal);
        }
    }
}
