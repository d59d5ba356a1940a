/*
 * Binds the native WindowsAppRuntime_EnsureIsLoaded export from Microsoft.WindowsAppRuntime.dll,
 * handing callers its raw int result unchanged.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class NativeMethods
{
    [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
