using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.System.Com;
using Windows.Win32.UI.Shell;
using Windows.Win32.UI.Shell.PropertiesSystem;

namespace Windows.Win32
{
    /// <summary>
    /// Returns the status as an out value instead of through a pointer.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Windows.CsWin32", "0.3.360+505d80fc4e.RR")]
    public static class UI_Shell_IOperationsProgressDialog_Extensions
    {
        /// <summary>
        /// Gets an operation's current status legend. This legend is what populates a progress
        /// dialog's operation-specific status line.
        /// </summary>
        /// <param name="this">The IOperationsProgressDialog instance.</param>
        /// <param name="popstatus">Type: PDOPSTATUS* Receives a pointer to the current operation's status legend.</param>
        public static unsafe void GetOperationStatus(this IOperationsProgressDialog @this, out PDOPSTATUS popstatus)
        {
            // Variables for parameters that need to be passed by reference.
            Windows.Win32.UI.Shell.PropertiesSystem.PDOPSTATUS popstatusLocal;
            
            // Passing the local's address is safe because a local struct does not move. It is
            // copied to the out parameter only after the call returns.
            @this.GetOperationStatus(&popstatusLocal);
            
            // Reading output parameters.
            popstatus = popstatusLocal;
        }
    }
}
