/*
 * Writes and removes per-user registry entries under a given root. These are a clap URL scheme,
 * image and video ProgIDs with an OpenWithProgids value per extension, an Applications entry
 * listing the supported types, native messaging host keys for three browsers, and a Run value for
 * starting at login. Every open command is built by Command, so the shell passes the file or URL
 * as one quoted argument. UnregisterAll deletes the same key paths, and only the two ProgId values
 * inside each extension's OpenWithProgids key. Calling NotifyAssociationsChanged afterwards lets
 * the shell pick up the change.
 */
using Microsoft.Win32;
using global::Windows.Win32;
using global::Windows.Win32.UI.Shell;

namespace Clap.Platform;

/// <summary>
/// Every registry mutation is HKCU-only by design (no admin rights needed) and is
/// behind one object, so the uninstaller reverses exactly what installation wrote and
/// nothing else.
/// </summary>
public sealed class Registration(RegistryKey root)
{
    public const string Scheme = "clap";                    // clap://…
    public const string ImageProgId = "Clap.Image";
    public const string VideoProgId = "Clap.Video";
    public const string HostName = "net.quavitix.clap";          // native messaging host
    public static readonly string[] ImageExtensions =
        [".png", ".jpg", ".jpeg", ".heic", ".heif", ".webp", ".bmp", ".gif", ".tif", ".tiff"];
    public static readonly string[] VideoExtensions = [".mp4", ".mov", ".m4v"];
    public static readonly string[] BrowserHostKeys =
    [
        @"Software\Google\Chrome\NativeMessagingHosts\" + HostName,
        @"Software\Microsoft\Edge\NativeMessagingHosts\" + HostName,
        @"Software\Chromium\NativeMessagingHosts\" + HostName,
    ];
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "Clap";

    /// <summary>
    /// Any RegistryKey can be passed as root. This property binds the instance to
    /// HKEY_CURRENT_USER.
    /// </summary>
    public static Registration CurrentUser => new(Registry.CurrentUser);   // HKCU only, by design

    /// <summary>
    /// Example: C:\Apps\Clap.exe gives "C:\Apps\Clap.exe" "%1", so paths and arguments with spaces
    /// each stay one argument.
    /// </summary>
    private static string Command(string exe) => "\"" + exe + "\" \"%1\"";

    public void RegisterScheme(string exe)
    {
        using var cls = root.CreateSubKey($@"Software\Classes\{Scheme}")!;
        cls.SetValue("", "URL:Clap");
        // An empty "URL Protocol" value marks the key as a URL scheme handler, so clap: links
        // launch the command written below.
        cls.SetValue("URL Protocol", "");
        using (var icon = cls.CreateSubKey("DefaultIcon")!) icon.SetValue("", $"\"{exe}\",0");
        using var open = cls.CreateSubKey(@"shell\open\command")!;
        open.SetValue("", Command(exe));
    }

    /// <summary>
    /// ProgIDs + per-extension OpenWithProgids (a value with EMPTY data) + the
    /// Applications\Clap.exe entry that makes Clap show under "Open with".
    /// </summary>
    public void RegisterOpenWith(string exe)
    {
        foreach (var (progId, friendly, exts) in new[]
        {
            (ImageProgId, "Clap Image", ImageExtensions),
            (VideoProgId, "Clap Video", VideoExtensions),
        })
        {
            using (var prog = root.CreateSubKey($@"Software\Classes\{progId}")!)
            {
                prog.SetValue("", friendly);
                prog.SetValue("FriendlyTypeName", friendly);
                using (var icon = prog.CreateSubKey("DefaultIcon")!) icon.SetValue("", $"\"{exe}\",0");
                using var cmd = prog.CreateSubKey(@"shell\open\command")!;
                cmd.SetValue("", Command(exe));
            }
            foreach (var ext in exts)
            {
                using var owp = root.CreateSubKey($@"Software\Classes\{ext}\OpenWithProgids")!;
                // A value of kind None with empty data lists the ProgId as an "Open with"
                // candidate without replacing the extension's default handler.
                owp.SetValue(progId, Array.Empty<byte>(), RegistryValueKind.None);    // empty-valued
            }
        }
        using (var app = root.CreateSubKey(@"Software\Classes\Applications\Clap.exe")!)
        {
            app.SetValue("FriendlyAppName", "Clap");
            using (var cmd = app.CreateSubKey(@"shell\open\command")!) cmd.SetValue("", Command(exe));
            using var types = app.CreateSubKey("SupportedTypes")!;
            // Each extension is a value name with empty string data.
            foreach (var ext in ImageExtensions.Concat(VideoExtensions)) types.SetValue(ext, "");
        }
    }

    /// <summary>
    /// Points the per-user native messaging host key of every supported browser
    /// (Chrome, Edge, Chromium) at the one host manifest.
    /// </summary>
    public void RegisterNativeMessagingHost(string manifestPath)
    {
        foreach (var subkey in BrowserHostKeys)
            using (var k = root.CreateSubKey(subkey)!) k.SetValue("", manifestPath);
    }

    public bool OpensAtLogin(string exe)
    {
        using var run = root.OpenSubKey(RunKey);
        // A case-insensitive substring match on exe, so the quoting and --login suffix that
        // SetOpenAtLogin writes do not affect the result.
        return run?.GetValue(RunValue) is string s && s.Contains(exe, StringComparison.OrdinalIgnoreCase);
    }

    public void SetOpenAtLogin(string exe, bool on)
    {
        using var run = root.CreateSubKey(RunKey)!;
        // Deleting only when the value exists, because DeleteValue with a missing name throws.
        if (on) run.SetValue(RunValue, $"\"{exe}\" --login");
        else if (run.GetValue(RunValue) is not null) run.DeleteValue(RunValue);
    }

    /// <summary>Uninstall — remove exactly what was written, nothing else.</summary>
    public void UnregisterAll()
    {
        // Passing false stops the call from throwing when a key is already gone, so uninstall also
        // works after a partial install or a second run.
        root.DeleteSubKeyTree($@"Software\Classes\{Scheme}", false);
        root.DeleteSubKeyTree($@"Software\Classes\{ImageProgId}", false);
        root.DeleteSubKeyTree($@"Software\Classes\{VideoProgId}", false);
        root.DeleteSubKeyTree($@"Software\Classes\Applications\Clap.exe", false);
        foreach (var ext in ImageExtensions.Concat(VideoExtensions))
        using (var owp = root.OpenSubKey($@"Software\Classes\{ext}\OpenWithProgids", true))
        {
            // The extension keys themselves stay, and other values in them are untouched; only the
            // two ProgId values are removed.
            if (owp is null) continue;
            foreach (var pid in new[] { ImageProgId, VideoProgId })
                if (owp.GetValueNames().Contains(pid)) owp.DeleteValue(pid);
        }
        foreach (var subkey in BrowserHostKeys)
            root.DeleteSubKeyTree(subkey, false);
        using (var run = root.OpenSubKey(RunKey, true))
            if (run?.GetValue(RunValue) is not null) run.DeleteValue(RunValue);
    }

    /// <summary>Tells the shell that file associations changed.</summary>
    public static unsafe void NotifyAssociationsChanged() =>
        PInvoke.SHChangeNotify(SHCNE_ID.SHCNE_ASSOCCHANGED, SHCNF_FLAGS.SHCNF_IDLIST, null, null);

}
