using System.Diagnostics;
using Clap.Core;
using Microsoft.Win32;

namespace Clap.Platform.Chrome;

/// <summary>
/// Where Clap (the app) is, so the extension's toolbar button can start it: CLAP_APP_EXE, else the clap:// handler,
/// else the per-user install folder.
/// </summary>
public static class ClapApp
{
    /// <summary>CLAP_APP_EXE only counts when the file exists.</summary>
    public static string? Executable()
    {
        // A set but missing CLAP_APP_EXE gives null without trying the registry or install folder.
        if (Environment.GetEnvironmentVariable("CLAP_APP_EXE") is { Length: > 0 } given)
            return File.Exists(given) ? given : null;
        try
        {
            using var command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\clap\shell\open\command");
            if (command?.GetValue("") is string registered
                && FirstToken(registered) is { } token && File.Exists(token))
                return token;
        }
        catch (Exception e) when (e is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
        var installed = Path.Combine(InstalledFolder, "Clap.exe");
        return File.Exists(installed) ? installed : null;
    }

    /// <summary>%LOCALAPPDATA%\UI8.Clap\current.</summary>
    public static string InstalledFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QUAVITIX.Clap", "current");

    /// <summary>The executable token of a shell command line (quoted or not).</summary>
    public static string? FirstToken(string command)
    {
        var s = command.Trim();
        if (s.Length == 0) return null;
        if (s[0] == '"')
        {
            var close = s.IndexOf('"', 1);
            // A quote that never closes, or "" with nothing inside, gives null.
            return close <= 1 ? null : s.Substring(1, close - 1);
        }
        var space = s.IndexOf(' ');
        // An unquoted path with spaces is cut at the first space, so it usually fails the
        // File.Exists check.
        return space < 0 ? s : s.Substring(0, space);
    }

    /// <summary>The name of the instance lock's mutex.</summary>
    public static string MutexName => "Local\\" + SingleInstance.PipePrefix + "-net.quavitix.clap";

    /// <summary>Whether a Clap is already running.</summary>
    public static bool IsRunning()
    {
        // Only tests whether another process created the mutex; the handle is released at once, so
        // this never takes the lock.
        if (!Mutex.TryOpenExisting(MutexName, out var held)) return false;
        held.Dispose();
        return true;
    }

    /// <summary>Start Clap detached; if this process's job doesn't let it out, hand the launch to the shell.</summary>
    public static bool Start(IReadOnlyList<string> args, Action<string>? log = null)
    {
        if (Executable() is not { } exe)
        {
            log?.Invoke("Clap isn't installed here (no clap:// handler): not starting it");
            return false;
        }
        try
        {
            // A null pid means the detached start was refused by this process's job, not that it
            // threw.
            if (ProcessFacts.StartDetached(exe, args, null) is { } pid)
            {
                log?.Invoke($"started {Path.GetFileName(exe)} (pid {pid})");
                return true;
            }
            log?.Invoke("this process's job doesn't let Clap start outside it: asking the shell");
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            log?.Invoke("couldn't start Clap: " + e.Message);
            return false;
        }
        try
        {
            // The shell starts the program outside this process's job; the Process handle is
            // disposed without waiting.
            using var process = Process.Start(new ProcessStartInfo(exe)
            {
                UseShellExecute = true, Arguments = string.Join(" ", args.Select(ProcessFacts.Quote)),
                WorkingDirectory = Path.GetDirectoryName(exe) ?? "",
            });
            // Success here means only that the shell accepted the launch.
            return true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            log?.Invoke("the shell couldn't start Clap: " + e.Message);
            return false;
        }
    }
}
