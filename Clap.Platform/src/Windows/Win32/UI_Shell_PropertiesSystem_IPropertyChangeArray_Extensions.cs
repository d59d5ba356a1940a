using System;
using System.Runtime.InteropServices;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Shell;
using Windows.Win32.UI.Shell.PropertiesSystem;

namespace Windows.Win32
{
    /// <summary>
    /// Turns the change at an index into a managed object of the type the caller asks for.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public static class UI_Shell_PropertiesSystem_IPropertyChangeArray_Extensions
    {
        /// <summary>
        /// Retrieves the change requested for a specified index.
        /// </summary>
        /// <typeparam name="T">The type of <paramref name="ppv"/>. Implicitly inferred.</typeparam>
        /// <param name="this">The IPropertyChangeArray instance.</param>
        /// <param name="iIndex">Type: UINT The index of interest.</param>
        /// <param name="ppv">Type: IUnknown** Receives a pointer to the requested <c>IUnknown</c>. Frequently, this is an <c>IPropertyChange</c> interface pointer for the item at this index. The client should make the call requesting the same type as the one used to add the item.</param>
        /// <returns>
        /// <para>Type: HRESULT If this method succeeds, it returns <c>S_OK</c>. Otherwise, it returns an <c>HRESULT</c> error code.</para>
        /// </returns>
        [global::System.Runtime.CompilerServices.OverloadResolutionPriority(1)]
        public static unsafe void GetAt<[global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMembers(global::System.Diagnostics.CodeAnalysis.DynamicallyAccessedMemberTypes.PublicFields)] T>(this IPropertyChangeArray @this, uint iIndex, out T ppv)
            where T : class
        {
            // Variables for parameters that need to be passed by reference.
            void* ppvLocal = null;

            try
            {
                // The IID comes from T. It should match the type used when the item was added.
                Guid localGuid = ComOrWinRTObjectMarshaller.GetIID<T>();

                // On success, ppvLocal holds a reference owned by this method.
                @this.GetAt(
                    iIndex,
                    &localGuid,
                    out ppvLocal);

                // Reading output parameters.
                ppv = (T)ComOrWinRTObjectMarshaller.ConvertToManaged((nint)ppvLocal);
            }
            finally
            {
                // The finally block releases that reference on every path, including a failed
                // cast; the managed wrapper keeps its own reference. A null pointer is skipped.
                if (ppvLocal != null)
                {
                    _ = Marshal.Release((nint)ppvLocal);
                }
            }
        }

        /// <summary>
        /// Determines whether a given key is in the property-change array.
        /// </summary>
        /// <param name="this">The IPropertyChangeArray instance.</param>
        /// <param name="key">Type: REFPROPERTYKEY The property key of interest.</param>
        public static unsafe void IsKeyInArray(this IPropertyChangeArray @this, in PROPERTYKEY key)
        {
            // The native result is discarded, so this overload does not report whether the key was
            // found.
            fixed (Windows.Win32.Foundation.PROPERTYKEY* keyLocal = &key)
            {
                @this.IsKeyInArray(keyLocal);
            }
        }
    }
}
