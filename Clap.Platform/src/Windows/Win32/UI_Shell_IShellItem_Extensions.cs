using System;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.System.SystemServices;
using Windows.Win32.UI.Shell;

namespace Windows.Win32
{
    /// <summary>
    /// Turns interface pointers into managed objects of the type the caller asks for.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public static class UI_Shell_IShellItem_Extensions
    {
        /// <summary>
        /// Binds to a handler for an item as specified by the handler ID value (BHID).
        /// </summary>
        /// <typeparam name="T">The type of <paramref name="ppv"/>. Implicitly inferred.</typeparam>
        /// <param name="this">Type: <c>IShellItem*</c></param>
        /// <param name="pbc">Type: <c>IBindCtx*</c> An optional <c>IBindCtx</c> that will be passed to the handler. This is used to pass optional parameters, such as an offline transfer cache, or a stream mode (read, write, and so on) to the handler.</param>
        /// <param name="bhid">Type: <c>REFGUID</c> A reference to a GUID that identifies the handler being requested, such as BHID_DataObject, BHID_EnumItems, BHID_Stream or BHID_ThumbnailHandler. Any other value is interpreted as an IID.</param>
        /// <param name="ppv">Type: <c>IUnknown**</c> Receives the IUnknown of the handler object. For example (if bhid is BHID_DataObject), an Shell Data Object that represents this item's data. Frequently, the function returns an interface pointer, such as <c>IDataObject</c>.</param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this method succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public static unsafe void BindToHandler<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(this IShellItem @this, Windows.Win32.System.Com.IBindCtx pbc, in Guid bhid, out T ppv)
            where T : class
        {
            // Variables for parameters that need to be passed by reference.
            void* ppvLocal = null;

            try
            {
                fixed (global::System.Guid* bhidLocal = &bhid)
                {
                    // The requested IID is taken from T, so the handler is asked for exactly the
                    // interface the cast below expects.
                    Guid localGuid = ComOrWinRTObjectMarshaller.GetIID<T>();
                    // On success, ppvLocal holds a reference owned by this method.
                    @this.BindToHandler(
                        pbc,
                        bhidLocal,
                        &localGuid,
                        out ppvLocal);

                    // Reading output parameters.
                    ppv = (T)ComOrWinRTObjectMarshaller.ConvertToManaged((nint)ppvLocal);
                }
            }
            finally
            {
                // The finally block releases that reference on every path, including when
                // conversion or the cast throws; the managed wrapper keeps its own reference. A
                // null pointer is skipped.
                if (ppvLocal != null)
                {
                    _ = Marshal.Release((nint)ppvLocal);
                }
            }
        }

        /// <summary>
        /// Retrieves the display name of the IShellItem object.
        /// </summary>
        /// <param name="this">Type: <c>IShellItem*</c></param>
        /// <param name="sigdnName">Type: <c>SIGDN</c> A SIGDN value that specifies the type of display name to retrieve.</param>
        /// <param name="ppszName">Type: <c>LPWSTR*</c> The returned display name.</param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this method succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        public static unsafe void GetDisplayName(this IShellItem @this, SIGDN sigdnName, out Windows.Win32.Foundation.PWSTR ppszName)
        {
            // Variables for parameters that need to be passed by reference.
            Windows.Win32.Foundation.PWSTR ppszNameLocal;

            // The returned PWSTR is native memory that the caller now owns and must free.
            @this.GetDisplayName(sigdnName, &ppszNameLocal);

            // Reading output parameters.
            ppszName = ppszNameLocal;
        }

        /// <summary>
        /// Gets the requested attributes of the <c>IShellItem</c> object.
        /// </summary>
        /// <param name="this">Type: <c>IShellItem*</c></param>
        /// <param name="sfgaoMask">Type: <c>SFGAOF</c> A bitwise AND operation value that is used to filter the attribute information being requested. Pass SFGAO_CAPABILITYMASK to request attribute information regardless of what the attribute settings are. You can also filter the request by specifying attribute value settings. For instance, if you want to determine whether an object is capable of being copied, pass in SFGAO_CANCOPY.</param>
        /// <returns>
        /// <para>Type: <c>HRESULT</c> If this method succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        public static unsafe void GetAttributes(this IShellItem @this, SFGAO_FLAGS sfgaoMask, out SFGAO_FLAGS psfgaoAttribs)
        {
            // Pins the out variable so the native side writes the attributes straight into it.
            fixed (Windows.Win32.System.SystemServices.SFGAO_FLAGS* psfgaoAttribsLocal = &psfgaoAttribs)
            {
                @this.GetAttributes(sfgaoMask, psfgaoAttribsLocal);
            }
        }
    }
}
