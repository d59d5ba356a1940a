using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.WindowsAndMessaging;
using HANDLE = Windows.Win32.Foundation.HANDLE;
using HWND = Windows.Win32.Foundation.HWND;
using LPARAM = Windows.Win32.Foundation.LPARAM;
using LRESULT = Windows.Win32.Foundation.LRESULT;
using System.Runtime.InteropServices;
using WPARAM = Windows.Win32.Foundation.WPARAM;

namespace Clap.App;

/// <summary>
/// The notification-area icons, loaded once per file and size.
/// </summary>
public static class TrayIcons
{
    public enum Kind { Idle, Recording, RecordingNearLimit, Paused }

    /// <summary>
    /// The taskbar's own theme decides which variant the idle icon uses:
    /// the light one on a light taskbar, the dark one otherwise.
    /// </summary>
    public static bool TaskbarIsLight
    {
        get
        {
            using var k = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing key or value counts as a dark taskbar.
            return k?.GetValue("SystemUsesLightTheme") is int v && v != 0;
        }
    }

    /// <summary>The icon for this kind at the system's small-icon size, for this monitor's scale.</summary>
    public static HICON Get(Kind kind, uint dpi)
    {
        var file = kind switch
        {
            Kind.Recording => "tray-recording.ico",
            Kind.RecordingNearLimit => "tray-recording-near.ico",
            Kind.Paused => "tray-paused.ico",
            _ => TaskbarIsLight ? "tray-light.ico" : "tray-dark.ico",
        };
        // The size follows the given dpi, so each monitor scale caches its own handle.
        var size = PInvoke.GetSystemMetricsForDpi(SYSTEM_METRICS_INDEX.SM_CXSMICON, dpi);
        if (Cache.TryGetValue((file, size), out var cached)) { return cached; }
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", file);
        using var loaded = PInvoke.LoadImage(null, path, GDI_IMAGE_TYPE.IMAGE_ICON, size, size,
            IMAGE_FLAGS.LR_LOADFROMFILE);
        var icon = new HICON(loaded.DangerousGetHandle());
        // The cache owns the handle from here; invalidating it stops the using block from
        // destroying the icon.
        loaded.SetHandleAsInvalid();
        Cache[(file, size)] = icon;
        return icon;
    }

    /// <summary>
    /// Entries are never removed, so each file and size is loaded once per process.
    /// </summary>
    static readonly Dictionary<(string File, int Size), HICON> Cache = new();
}
