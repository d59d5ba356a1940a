using Clap.Core;
using Clap.Core.Imaging;

namespace Clap.Platform.Chrome;

/// <summary>
/// The colour profile of the display a window is on.
/// </summary>
public static class DisplayProfile
{
    /// <summary>The profile of the monitor under the window's middle, else the primary monitor's; null when it is sRGB or missing.</summary>
    public static ColorSpace? ForWindow(CGRect? window, Action<string>? log = null)
    {
        var monitors = Monitors.All();
        // With no monitors there is nothing to read, so no conversion.
        if (monitors.Count == 0) return null;
        var hit = window is { } w
            ? monitors.FirstOrDefault(m => DipBounds(m).Contains(new CGPoint(w.MidX, w.MidY))) : null;
        // A window off every monitor, or none given, falls back to the primary, then to the first
        // monitor.
        var monitor = hit ?? monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors[0];
        var path = ProfilePath(monitor.DeviceName);
        if (path is null) return null; // no device profile: standard displays are sRGB
        try
        {
            var space = ColorSpace.FromIcc(File.ReadAllBytes(path));
            // The log records the file and whether it was unreadable, sRGB, or some other space.
            log?.Invoke($"display {monitor.DeviceName}: {Path.GetFileName(path)} ({(space is null ? "unreadable" : space.IsSrgb ? "sRGB" : space.Description)})");
            // Null for both an unreadable profile and sRGB, so callers convert only for a real
            // wide-gamut profile.
            return space is { IsSrgb: false } ? space : null; // sRGB isn't worth converting
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Monitor bounds are physical pixels; map them to DIPs before testing a DIP window against them.</summary>
    public static CGRect DipBounds(MonitorInfo m) =>
        new(m.Bounds.X / m.Scale, m.Bounds.Y / m.Scale, m.Bounds.Width / m.Scale, m.Bounds.Height / m.Scale);

    /// <summary>GetICMProfile on a DC for the named monitor; null unless the file exists.</summary>
    public static unsafe string? ProfilePath(string device)
    {
        // CreateDC needs a matching DeleteDC, done in finally even when reading the profile fails.
        var dc = ChromeNative.CreateDC("DISPLAY", device, 0, 0);
        if (dc == 0) return null;
        try
        {
            var buffer = stackalloc char[1024];
            // On entry the length is the buffer size in characters.
            var length = 1024u;
            if (!ChromeNative.GetICMProfile(dc, ref length, buffer)) return null;
            // The string is read up to its terminating null, not by the returned length.
            var path = new string(buffer);
            return File.Exists(path) ? path : null;
        }
        finally { Windows.Win32.PInvoke.DeleteDC(new Windows.Win32.Graphics.Gdi.HDC(dc)); }
    }
}
