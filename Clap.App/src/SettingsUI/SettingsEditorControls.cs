/*
 * Backs the settings controls for recording keyboard shortcuts, turning open-at-login on or off in
 * the registry, listing capture devices and reading Windows privacy consent. ShortcutRecorder is a
 * button that, once clicked, takes focus and suspends global hot keys. It turns the next
 * non-modifier key plus the held modifiers into a KeyCombo, resumes hot keys, and passes the combo
 * to the shortcut's Changed callback through the supplied run action. LoginItemSwitch reads and
 * writes the Run and StartupApproved values, either under the current user hive or under a test
 * subkey named by an environment variable. CaptureDevices caches enabled cameras and microphones,
 * and PrivacyAccess treats a capability as allowed unless a consent value says Deny.
 */
using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Platform;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using WUXA = Microsoft.UI.Xaml.Application;
using Microsoft.Win32;
using Windows.System;
using Windows.UI.Core;

namespace Clap.App.SettingsUI;

/// <summary>A shortcut recorder that refuses reserved and duplicate shortcuts.</summary>
sealed partial class ShortcutRecorder : Button
{
    readonly SettingsControl.Shortcut _shortcut;
    readonly string _name;
    readonly Action<Action> _run;
    readonly Border _frame = new()
    { CornerRadius = new CornerRadius(5), BorderThickness = new Thickness(1), Padding = new Thickness(3, 2, 8, 2) };
    /// <summary>
    /// Shared by all instances so that only one recorder listens at a time; Listen stops the
    /// previous one, and StopAll ends whichever is active.
    /// </summary>
    static ShortcutRecorder? s_listening;
    public bool IsListening { get; private set; }

    public ShortcutRecorder( SettingsControl.Shortcut shortcut, string name, Action<Action> run )
    {
        _shortcut = shortcut; _name = name; _run = run;
        Style = (Style)WUXA.Current.Resources["MenuRowButtonStyle"];
        Padding = new Thickness( 0 ); MinHeight = 0; HorizontalAlignment = HorizontalAlignment.Right;
        Content = _frame;
        AutomationProperties.SetAutomationId( this, "settings." + shortcut.Id );
        Click += ( _, _ ) => { if ( IsListening ) { Stop(); } else { Listen(); } };
        PreviewKeyDown += OnPreviewKeyDown;
        PreviewKeyUp += OnPreviewKeyUp;
        // Losing focus or being unloaded ends recording, which also resumes the hot keys that
        // Listen suspended.
        LostFocus += ( _, _ ) => Stop();
        Unloaded += ( _, _ ) => Stop();
        Update();
    }

    /// <summary>
    /// While listening, this shows the modifiers held so far, or a prompt if none are held;
    /// otherwise it shows the shortcut's current text.
    /// </summary>
    public string Text => IsListening ? (_held.Length > 0 ? _held : "Type shortcut") : _shortcut.Text;
    string _held = "";

    public void Listen()
    {
        if ( IsListening ) { return; }
        // Stopping the previous listener resumes hot keys before this one suspends them again, so
        // each suspend is paired with a resume.
        s_listening?.Stop();
        s_listening = this; IsListening = true; _held = "";
        SuspendHotKeys();
        Focus( FocusState.Programmatic );
        Update();
    }

    public void Stop()
    {
        if ( !IsListening ) { return; }
        IsListening = false;
        // Clears the shared slot only if it still points at this instance, so a newer listener is
        // never forgotten.
        if ( ReferenceEquals( s_listening, this ) ) { s_listening = null; }
        ResumeHotKeys();
        Update();
    }

    public static void StopAll() => s_listening?.Stop();

    /// <summary>
    /// Reads live key state rather than the event, so modifiers pressed before recording began
    /// still count.
    /// </summary>
    static bool IsDown( VirtualKey key ) => InputKeyboardSource.GetKeyStateForCurrentThread( key ).HasFlag( CoreVirtualKeyStates.Down );

    static KeyModifiers HeldModifiers()
    {
        var m = (KeyModifiers)0;
        if ( IsDown( VirtualKey.Control ) ) { m |= KeyModifiers.Control; }
        if ( IsDown( VirtualKey.Menu ) ) { m |= KeyModifiers.Alt; }
        if ( IsDown( VirtualKey.Shift ) ) { m |= KeyModifiers.Shift; }
        // Either Windows key sets the Win flag.
        if ( IsDown( VirtualKey.LeftWindows ) || IsDown( VirtualKey.RightWindows ) ) { m |= KeyModifiers.Win; }
        return m;
    }

    /// <summary>
    /// Pressing a modifier alone never completes a combo. Both the generic and the left/right codes
    /// are listed because either one can arrive as the event key.
    /// </summary>
    static bool IsModifierKey( VirtualKey key ) =>
        key is VirtualKey.Control or VirtualKey.Menu or VirtualKey.Shift or VirtualKey.LeftWindows or VirtualKey.RightWindows
            or VirtualKey.LeftControl or VirtualKey.RightControl or VirtualKey.LeftMenu or VirtualKey.RightMenu
            or VirtualKey.LeftShift or VirtualKey.RightShift;

    /// <summary>
    /// Joins the names of the modifiers from a KeyCombo with key code 0 using "+", then appends
    /// "+…". With no modifiers it returns an empty string, so Text falls back to the prompt.
    /// </summary>
    static string HeldText( KeyModifiers mods ) => mods == 0 ? "" : string.Join( "+", new KeyCombo( 0, mods ).ModifierNames ) + "+…";

    void OnPreviewKeyDown( object sender, KeyRoutedEventArgs e )
    {
        if ( !IsListening ) { return; }
        // Every key is marked handled while listening, so the press does not reach the button or
        // the page.
        e.Handled = true;
        var key = e.Key;
        var mods = HeldModifiers();
        if ( IsModifierKey( key ) )
        {
            _held = HeldText( mods );
            Update();
            return;
        }
        // Escape cancels only when no modifier is held; Shift+Escape, for example, is recorded as
        // a combo.
        if ( mods == 0 && key == VirtualKey.Escape ) { Stop(); return; }   // Escape cancels.
        if ( mods == 0 && key is VirtualKey.Back or VirtualKey.Delete )
        {
            // Backspace or Delete alone removes the binding.
            Stop();
            Log.Info( "settings", "shortcut " + _shortcut.Kind.RawValue() + ": removed" );
            // Null removes the binding. The change runs through the supplied run action rather
            // than being applied directly.
            _run( () => _shortcut.Changed( null ) );
            return;
        }
        // Recording ends first, so hot keys are resumed before the new combo is handed over. The
        // key code is the VirtualKey value cast to int; for example, Control+Shift+5 becomes
        // KeyCombo((int)VirtualKey.Number5, Control|Shift).
        Stop();
        var combo = new KeyCombo( (int)key, mods );
        Log.Info( "settings", "shortcut " + _shortcut.Kind.RawValue() + ": " + combo.Written );
        _run( () => _shortcut.Changed( combo ) );
    }

    void OnPreviewKeyUp( object sender, KeyRoutedEventArgs e )
    {
        if ( !IsListening ) { return; }
        e.Handled = true;
        // Releasing a modifier recomputes the hint from live state. For example, letting go of
        // Shift while Control is still down leaves only Control in the hint.
        if ( IsModifierKey( e.Key ) ) { _held = HeldText( HeldModifiers() ); Update(); }
    }

    /// <summary>Recording must use the keys before they fire their bindings.</summary>
    public static Action SuspendHotKeys { get; set; } = () => AppController.Shared.HotKeys.RemoveAll();
    /// <summary>
    /// Settable so the suspend and resume steps can be replaced. By default they remove all hot
    /// keys and re-register them through the app controller.
    /// </summary>
    public static Action ResumeHotKeys { get; set; } = () => AppController.Shared.RegisterHotKeys();
}

/// <summary>Open at login: our own marker plus Explorer’s toggle (StartupApproved).</summary>
static class LoginItemSwitch
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";
    const string ValueName = "Clap";
    /// <summary>
    /// Falls back to Clap.exe in the app base directory when the process path is null.
    /// </summary>
    public static string Exe => Environment.ProcessPath ?? Path.Combine( AppContext.BaseDirectory, "Clap.exe" );

    static string? TestRoot
    {
        get
        {
            var v = Environment.GetEnvironmentVariable( "CLAP_TEST_REGISTRY_ROOT" );
            // The variable is accepted only if it begins with Software\ClapTest-
            // (case-insensitive) and contains no "..". Otherwise the result is null and the real
            // hive is used.
            return v != null && v.StartsWith( @"Software\ClapTest-", StringComparison.OrdinalIgnoreCase )
                && !v.Contains( "..", StringComparison.Ordinal ) ? v : null;
        }
    }

    /// <summary>
    /// A test root is created if it is missing and then stands in for the whole current user hive.
    /// </summary>
    static RegistryKey Root => TestRoot is { } sub ? Registry.CurrentUser.CreateSubKey( sub )! : Registry.CurrentUser;

    /// <summary>Testing goes to a throwaway key, not the real login item.</summary>
    public static bool Available => Services.IsInstalled || TestRoot != null;

    public static LoginItemState State
    {
        get
        {
            try
            {
                // Combines our marker string from Run and Explorer's binary approval value with
                // availability and the exe path. Registry access errors yield Unavailable instead
                // of throwing.
                var root = Root;
                var mark = root.OpenSubKey( RunKey )?.GetValue( ValueName ) as string;
                var approved = root.OpenSubKey( ApprovedKey )?.GetValue( ValueName ) as byte[];
                return LoginItem.State( Available, mark, Exe, approved );
            }
            catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException or System.Security.SecurityException )
            {
                Log.Warn( "settings", "login item: " + e.Message );
                return LoginItemState.Unavailable;
            }
        }
    }

    /// <summary>Writes through the shared <see cref="Registration"/>.</summary>
    public static void Set( bool on )
    {
        // Does nothing when the feature is unavailable. Registry errors are logged and shown as a
        // notice pointing to Windows Settings rather than thrown.
        if ( !Available ) { return; }
        try { new Registration( Root ).SetOpenAtLogin( Exe, on ); Log.Info( "settings", "open at login: " + ( on ? "on" : "off" ) ); }
        catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException or System.Security.SecurityException )
        {
            Log.Error( "settings", "login item", e );
            CaptureService.Notice?.Invoke( on ? "Couldn’t add Clap to your startup apps" : "Couldn’t remove Clap from your startup apps",
                "Try Windows Settings › Apps › Startup" );
        }
    }
}

/// <summary>The devices Windows actually lists, for the camera and sound choices.</summary>
static class CaptureDevices
{
    /// <summary>
    /// Stays false until the first successful refresh.
    /// </summary>
    public static bool Known { get; private set; }
    public static IReadOnlyList<SettingsContext.Device> Cameras { get; private set; } = [];
    public static IReadOnlyList<SettingsContext.Device> Microphones { get; private set; } = [];

    public static async Task<bool> RefreshAsync()
    {
        try
        {
            var cameras = await Find( Windows.Devices.Enumeration.DeviceClass.VideoCapture );
            var microphones = await Find( Windows.Devices.Enumeration.DeviceClass.AudioCapture );
            // Reports a change on the first success, or when either list differs element by
            // element from the cache. The same devices in a new order therefore count as changed.
            var changed = !Known || !cameras.SequenceEqual( Cameras ) || !microphones.SequenceEqual( Microphones );
            Cameras = cameras;
            Microphones = microphones;
            Known = true;
            return changed;
        }
        catch ( Exception e )
        {
            Log.Warn( "settings", "capture devices: " + e.Message );
            // On any failure the cached lists and Known are left as they were, and no change is
            // reported.
            return false;
        }
    }

    static async Task<List<SettingsContext.Device>> Find( Windows.Devices.Enumeration.DeviceClass kind )
    {
        var all = await Windows.Devices.Enumeration.DeviceInformation.FindAllAsync( kind );
        // Disabled devices are left out.
        return all.Where( d => d.IsEnabled ).Select( d => new SettingsContext.Device( d.Id, d.Name ) ).ToList();
    }
}

static class PrivacyAccess
{
    /// <summary>
    /// The trailing backslash lets a capability name such as "webcam" be appended directly.
    /// </summary>
    const string Store = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";

    /// <summary>Anything but an explicit Deny reads as allowed.</summary>
    public static bool Allowed( string capability )
    {
        bool Denied( RegistryKey hive, string path ) => string.Equals( hive.OpenSubKey( path )?.GetValue( "Value" ) as string, "Deny",
            StringComparison.OrdinalIgnoreCase );
        try
        {
            // Checks the machine-wide value, the per-user value and the per-user NonPackaged
            // value, and any one of them reading Deny (in any case) blocks access. For example,
            // HKLM Allow with a NonPackaged value of "deny" returns false. Registry access errors
            // count as allowed.
            return !Denied( Registry.LocalMachine, Store + capability )
                && !Denied( Registry.CurrentUser, Store + capability )
                && !Denied( Registry.CurrentUser, Store + capability + @"\NonPackaged" );
        }
        catch ( Exception e ) when ( e is IOException or UnauthorizedAccessException or System.Security.SecurityException ) { return true; }
    }
}
