namespace Clap.Overlay.Drawer;

using System.Security;
using Clap.Core;
using Vortice.Direct2D1;
using Vortice.Mathematics;

/// <summary>Appearance the drawer should draw in, which is Windows's own answer to whether
/// the machine wants light or dark apps rather than anything the app picks.</summary>
public static class PadTheme
{
    /// <summary>Set by tests that draw and compare, so both captures use the same appearance
    /// no matter what the machine running them is currently set to; null in the app.</summary>
    public static bool? ForcedDark { get; set; }

    /// <summary>Whether the drawer is in its dark appearance.</summary>
    public static bool IsDark
    {
        get
        {
            if (ForcedDark is { } forced) return forced;
            try
            {
                // Light only when asked for light; a missing key or value means dark.
                using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
                // A value of any type other than int also counts as dark.
                return key?.GetValue("AppsUseLightTheme") is not int light || light == 0;
            }
            catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
            {
                // An unreadable key falls back to dark, matching the missing-key case.
                return true;
            }
        }
    }

    public static ScratchColor Shelf(bool dark) => dark ? new ScratchColor(0x202020, 1) : new ScratchColor(0xF3F3F3, 1);

    /// <summary>The system accent colour, read through the WinRT settings class; any failure
    /// falls back to a fixed blue rather than drawing with nothing.</summary>
    public static Color4 Accent(bool dark)
    {
        try
        {
            // Read on every call, so a changed accent shows on the next draw.
            var ui   = new Windows.UI.ViewManagement.UISettings();
            var rgb  = ui.GetColorValue(Windows.UI.ViewManagement.UIColorType.Accent);
            return new Color4(rgb.R / 255f, rgb.G / 255f, rgb.B / 255f, 1);
        }
        catch (Exception) { return _accent ??= new Color4(0x0A / 255f, 0x84 / 255f, 0xFF / 255f, 1); }
    }

    /// <summary>What to draw on an accent fill: white in either appearance.</summary>
    public static Color4 OnAccent(bool dark) => new(1, 1, 1, 1);

    /// <summary>
    /// Holds only the fallback, made on the first failure; a real accent is never cached.
    /// </summary>
    private static Color4? _accent;

    /// <summary>A colour as a `Color4`, its alpha scaled by the given amount.</summary>
    public static Color4 ToColor4(this ScratchColor c, double alpha = 1) =>
        new((float)c.R, (float)c.G, (float)c.B, (float)(c.A * alpha));
}
