using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Shell;
using Windows.Win32.UI.Shell.PropertiesSystem;

namespace Windows.Win32
{
    /// <summary>
    /// Lets callers pass PROPERTYKEY by readonly reference.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public static class UI_Shell_PropertiesSystem_IObjectWithPropertyKey_Extensions
    {
        /// <summary>
        /// Sets the value of the object's property key.
        /// </summary>
        /// <param name="this">The IObjectWithPropertyKey instance.</param>
        /// <param name="key">Type: REFPROPERTYKEY The property key to be set.</param>
        public static unsafe void SetPropertyKey(this IObjectWithPropertyKey @this, in PROPERTYKEY key)
        {
            // The key is pinned only for this call, so the native side must copy it.
            fixed (Windows.Win32.Foundation.PROPERTYKEY* keyLocal = &key)
            {
                @this.SetPropertyKey(keyLocal);
            }
        }

        /// <summary>
        /// Retrieves the object's property key.
        /// </summary>
        /// <param name="this">The IObjectWithPropertyKey instance.</param>
        /// <param name="pkey">Type: PROPERTYKEY* Receives a pointer to a <c>PROPERTYKEY</c> structure that contains the property key.</param>
        public static unsafe void GetPropertyKey(this IObjectWithPropertyKey @this, out PROPERTYKEY pkey)
        {
            // Variables for parameters that need to be passed by reference.
            Windows.Win32.Foundation.PROPERTYKEY pkeyLocal;
            
            // The key is written into a local and copied out only after the call returns.
            @this.GetPropertyKey(&pkeyLocal);
            
            // Reading output parameters.
            pkey = pkeyLocal;
        }
    }
}
