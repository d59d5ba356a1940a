using Clap.Core;
using Clap.Platform;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Win32;
using Windows.System;
using WUXA = Microsoft.UI.Xaml.Application;

namespace Clap.App.SettingsUI;

static class TrayPin
{
    /// <summary>Explorer keeps one settings record per <em>executable</em>; the icon counts as pinned when any record
    /// matching this install is promoted. <c>null</c> when Explorer has no record for us yet.</summary>
    public static bool? IsPinned()
    {
        try
        {
            bool? pinned = null;
            // Any promoted record makes the result true; with no records the loop never runs and
            // null is kept.
            foreach ( var (_, promoted) in Entries() ) { pinned = (pinned ?? false) || promoted; }
            return pinned;
        }
        catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException or System.Security.SecurityException )
        { return null; }
    }

    /// <summary>Explorer has no record of the installed executable until it has seen the icon once.</summary>
    public static bool Promote()
    {
        try
        {
            using var settings = Registry.CurrentUser.OpenSubKey( @"Control Panel\NotifyIconSettings" );
            if ( settings == null ) { return false; }
            var found = false;
            // Every record for this executable is promoted, since Explorer may keep several.
            foreach ( var name in Names( settings ) )
            {
                using var entry = settings.OpenSubKey( name, writable: true );
                if ( entry == null ) { continue; }
                entry.SetValue( "IsPromoted", 1, RegistryValueKind.DWord );
                found = true;
            }
            Log.Info( "tray", found ? "kept visible (IsPromoted)" : "keep visible: Explorer has no entry for Clap yet" );
            return found;
        }
        catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException or System.Security.SecurityException )
        {
            Log.Warn( "tray", "keep visible: " + e.Message );
            return false;
        }
    }

    public static bool CanPromote
    {
        get
        {
            // False when Explorer has not yet recorded the icon, since there is nothing to
            // promote.
            try { return Entries().Count > 0; }
            catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException or System.Security.SecurityException ) { return false; }
        }
    }

    static List<(string Name, bool Promoted)> Entries()
    {
        using var settings = Registry.CurrentUser.OpenSubKey( @"Control Panel\NotifyIconSettings" );
        if ( settings == null ) { return []; }
        return Names( settings ).Select( name =>
        {
            using var entry = settings.OpenSubKey( name );
            // A missing or non-DWord IsPromoted value counts as not promoted.
            return ( name, (entry?.GetValue( "IsPromoted" ) as int? ?? 0) != 0 );
        } ).ToList();
    }

    /// <summary>Subkeys bound to this exact Clap.exe.</summary>
    static List<string> Names( RegistryKey settings )
    {
        var exe = LoginItemSwitch.Exe;
        var names = new List<string>();
        foreach ( var name in settings.GetSubKeyNames() )
        {
            using var entry = settings.OpenSubKey( name );
            // Records for other apps or other copies of Clap are skipped by comparing against this
            // process path.
            if ( entry?.GetValue( "ExecutablePath" ) is string path && NotifyIconSettings.IsThisExe( path, exe ) ) { names.Add( name ); }
        }
        return names;
    }
}

static class ChromeExtension
{
    /// <summary>The extension’s sign under local app data, or a companion host that is already alive.</summary>
    public static bool IsInstalled
    {
        get
        {
            try
            {
                var local = Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData );
                // The extension's files are checked first; only without them are running hosts
                // probed.
                if ( HostManifest.ExtensionInstalled( local ) ) { return true; }
                var socket = ChromeCommandSocket.Prefix();
                // A live companion host also counts as installed, even without the local sign.
                return ChromeCommandSocket.LiveHosts( new NamedPipeTransport(), socket ).Count > 0;
            }
            catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException ) { return false; }
        }
    }
}

/// <summary>Turning the camera on, and the truth about what Windows allows.</summary>
static class CameraSwitch
{
    /// <summary>Camera with no sound is a silent video; camera-only choices say so themselves.</summary>
    public static AudioSource? WithMicrophone( AudioSource sound ) => sound switch
    {
        AudioSource.System => AudioSource.Both,
        _ => null,
    };

    /// <summary>Permission and an existing camera first: flipping the switches and refusing to record would be a lie.</summary>
    public static void Set( bool on, Action<bool> done )
    {
        var s = Services.Settings;
        // Turning off never needs checks and always reports off.
        if ( !on ) { s.RecordsCamera = false; done( false ); return; }
        // Only refuses when the device list is known; before the first refresh an empty list
        // proves nothing.
        if ( CaptureDevices.Known && CaptureDevices.Cameras.Count == 0 )
        {
            CaptureService.Notice?.Invoke( "No camera found", "Connect a camera" );
            done( false );
            return;
        }
        if ( !PrivacyAccess.Allowed( "webcam" ) )
        {
            // Camera is cleared here in case it was already on while access is now denied.
            s.RecordsCamera = false;
            CaptureService.Notice?.Invoke( "Camera access is off for Clap",
                "Turn it on in Windows Settings › Privacy & security › Camera" );
            ShellOps.Open( "ms-settings:privacy-webcam" );
            done( false );
            return;
        }
        s.RecordsCamera = true;
        // Only sound choices without a microphone change; others already carry what camera
        // recording needs.
        if ( WithMicrophone( s.AudioSource ) is { } sound )
        {
            s.AudioSource = sound;
            CaptureService.Notice?.Invoke( "Camera on, with your microphone", "Sound: " + sound.Label() + " (Settings → Recording)" );
        }
        done( true );
    }
}
