using Clap.Overlay.Drawer;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clap.App;

/// <summary>The app the user was working in: the window in front that isn't one of ours.</summary>
public static class FrontApp
{
    /// <summary>
    /// The foreground window, up to its root owner; when that is ours (the flyout opening over
    /// it, a card), the next visible window of another program down the z-order. 0 when there
    /// is none.
    /// </summary>
    public static nint Find()
    {
        var hwnd = PInvoke.GetForegroundWindow();
        if (!hwnd.IsNull && PInvoke.GetAncestor(hwnd, GET_ANCESTOR_FLAGS.GA_ROOTOWNER) is { IsNull: false } root) hwnd = root;
        while (!hwnd.IsNull && !IsOthers(hwnd)) hwnd = PInvoke.GetWindow(hwnd, GET_WINDOW_CMD.GW_HWNDNEXT);
        return hwnd;
    }

    private static bool IsOthers(HWND hwnd) =>
        !PadNative.IsOurs(hwnd) && PInvoke.IsWindowVisible(hwnd) && !PInvoke.IsIconic(hwnd);
}
