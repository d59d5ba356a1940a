using System;
using Clap.Platform;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Graphics.Dwm;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clap.Media;

/// <summary>
/// The window's DWM corner radius, so the correction path rounds to the window that was captured.
/// Pure logic takes the DWM preference, style and OS build.
/// </summary>
public static class WindowCorners
{
    public const double Round = 8.0, RoundSmall = 4.0;

    /// <summary>Windows 11 (22000) introduced the rounded corners.</summary>
    public const int RoundedBuild = 22000;

    /// <summary>
    /// Corner radius in points. Before 22000 there is no rounding at all and a maximized window is squared;
    /// otherwise the DWM preference decides, and by default a popup without caption or sizing frame is unrounded.
    /// </summary>
    public static double RadiusPoints(DWM_WINDOW_CORNER_PREFERENCE preference, WINDOW_STYLE style, int osBuild)
    {
        // Windows 10 builds report the preference as the default, so the build has to be checked
        // first.
        if (osBuild < RoundedBuild) return 0;                                // corners are Windows 11+
        // A maximized window stays square even when it asks for rounded corners.
        if ((style & WINDOW_STYLE.WS_MAXIMIZE) != 0) return 0;
        if (preference == DWM_WINDOW_CORNER_PREFERENCE.DWMWCP_DONOTROUND) return 0;
        if (preference == DWM_WINDOW_CORNER_PREFERENCE.DWMWCP_ROUNDSMALL) return RoundSmall;
        if (preference == DWM_WINDOW_CORNER_PREFERENCE.DWMWCP_ROUND) return Round;
        // With the default preference, a window rounds when it has a caption or a sizing frame, or
        // when it is not a popup; only a bare popup stays square.
        return (style & (WINDOW_STYLE.WS_CAPTION | WINDOW_STYLE.WS_THICKFRAME)) != 0 || (style & WINDOW_STYLE.WS_POPUP) == 0
            ? Round : 0;
    }

    /// <summary>The radius read off a live window, with the OS build.</summary>
    public static unsafe double RadiusPoints(nint hwnd)
    {
        var hw = new HWND((void*)hwnd);
        DWM_WINDOW_CORNER_PREFERENCE preference = default;
        // The result is ignored; if the call fails, preference stays at default and the
        // style-based rule decides.
        PInvoke.DwmGetWindowAttribute(hw, DWMWINDOWATTRIBUTE.DWMWA_WINDOW_CORNER_PREFERENCE,
            &preference, (uint)sizeof(DWM_WINDOW_CORNER_PREFERENCE));
        var style = (WINDOW_STYLE)PInvoke.GetWindowLong(hw, WINDOW_LONG_PTR_INDEX.GWL_STYLE);
        return RadiusPoints(preference, style, OsBuild);
    }

    /// <summary>
    /// Cached after the first read; concurrent first reads just compute the same value twice.
    /// </summary>
    static int? _build;
    /// <summary>The OS build: the last part of the OS version string, else the runtime's build number.</summary>
    public static int OsBuild => _build ??=
        int.TryParse(SystemInfo.OsVersion().Split('.')[^1], out int b) ? b
        : Environment.OSVersion.Version.Build;
}
