using System.IO;
using Clap.Platform;
using Velopack;
using static Clap.Platform.Log;

namespace Clap.App.Install;

/// <summary>The registration work done when the app is installed, updated or uninstalled:
/// after an install or update the scheme, open-with entry and native host are registered
/// again, and before an uninstall they are removed.</summary>
/// <remarks>
/// <see cref="Run"/> is Velopack's cooperation point, so it <b>must run at the head of
/// Main</b>.
/// </remarks>
public static class InstallHooks
{
    /// <summary>The package id, also used as the app user model id.</summary>
    public const string PackageId = "QUAVITIX.Clap";

    /// <summary>Runs Velopack's hooks for this process's arguments.</summary>
    public static void Run(string[] args) => VelopackApp.Build()
        .SetAppUserModelId(PackageId)
        .OnAfterInstallFastCallback(_ => Register("install"))
        .OnAfterUpdateFastCallback(_ => Register("update"))
        .OnBeforeUninstallFastCallback(_ => Unregister())
        .SetArgs(args)
        .Run();

    /// <summary>
    /// Falls back to the app folder's Clap.exe when the process path is unknown.
    /// </summary>
    private static string Exe => Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Clap.exe");

    // Tests redirect the write into a key of their own and skip the native host.
    private static Registration Target
    {
        get
        {
            // Unset, or any value failing the checks below, writes to the real current-user
            // registration.
            var relative = System.Environment.GetEnvironmentVariable("CLAP_TEST_REGISTRY_ROOT");
            // Only into our own namespace: this key is what Unregister wipes, so it must
            // never be aimed at one a real association enumerates.
            return relative is not null
                && relative.StartsWith(@"Software\ClapTest-", StringComparison.OrdinalIgnoreCase)
                && !relative.Contains("..", StringComparison.Ordinal)
                    ? new(Microsoft.Win32.Registry.CurrentUser.CreateSubKey(relative))
                    : Registration.CurrentUser;
        }
    }
    /// <summary>
    /// Only the exact value "1" skips the native host; any other value still registers it.
    /// </summary>
    private static bool HostRegistration => System.Environment.GetEnvironmentVariable("CLAP_TEST_NO_HOST_REGISTRATION") != "1";

    public static void Register(string why)
    {
        try
        {
            Info("install", $"{why}: registering for {Exe}");
            var registration = Target;
            // The scheme and open-with entries are rewritten on every install and update so they
            // point at the current executable path.
            registration.RegisterScheme(Exe);
            registration.RegisterOpenWith(Exe);
            if (HostRegistration)
            {
                InstallHost?.Invoke(AppContext.BaseDirectory);
            }
            // Only an entry the user already has is rewritten; a new install never turns
            // start-at-login on.
            if (registration.OpensAtLogin(Exe))
            {
                // Re-points an existing start-at-login entry at this build.
                registration.SetOpenAtLogin(Exe, true);
            }
            // Tells the shell to reload associations once, after all writes.
            Registration.NotifyAssociationsChanged();
        }
        catch (Exception exception)
        {
            // Failures are logged and swallowed so a registration error never aborts Velopack's
            // install or update.
            Error("install", "registration failed", exception);
        }
    }

    public static void Unregister()
    {
        try
        {
            Info("install", "uninstall: removing registrations");
            Target.UnregisterAll();
            if (HostRegistration)
            {
                UninstallHost?.Invoke();
            }
            var commands = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.StartMenu), "Programs", "Clap", "Commands");
            if (Directory.Exists(commands))
            {
                // The Commands folder is wholly the app's own, so it is deleted with all its
                // contents.
                Directory.Delete(commands, recursive: true);
            }
            // The Clap group may hold other entries, so only an empty folder is removed.
            var group = Path.GetDirectoryName(commands)!;
            // Checked after Commands is gone, so a group left empty by that deletion is removed
            // too.
            if (Directory.Exists(group) && !Directory.EnumerateFileSystemEntries(group).Any())
            {
                Directory.Delete(group);
            }
            Registration.NotifyAssociationsChanged();
        }
        catch (Exception exception)
        {
            // Logged only, so uninstall still proceeds when cleanup fails.
            Error("install", "unregistering failed", exception);
        }
    }

    /// <summary>Registers the native host, given the app's folder; kept a delegate so
    /// code that never hosts it stays free of it.</summary>
    public static Action<string>? InstallHost { get; set; }
    public static Action? UninstallHost { get; set; }
}
