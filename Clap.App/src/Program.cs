using Clap.Core;
using Clap.Platform;
using Microsoft.UI.Dispatching;
using System;
using System.Threading;
using Clap.App.Chrome;
using Clap.App.Install;
using Microsoft.UI.Xaml;
using System.Runtime.InteropServices;
using WinRT;

namespace Clap.App;

/// <summary>Entry point.</summary>
public static class Program
{
    public static SingleInstance? Instance { get; private set; }

    /// <summary>The process's command line, for startup checks and the maintenance actions.</summary>
    public static string[] LaunchArguments { get; private set; } = Array.Empty<string>();

    [STAThread]
    public static int Main(string[] args)
    {
        // Installer hooks run first because an install or update launch may exit before any app
        // setup.
        ChromeCapture.HookIntoInstaller();
        InstallHooks.Run(args);

        // Subcommands run headless, before any UI-thread setup.
        if (Cli.TryRun(args) is { } exitCode) { return exitCode; }

        // The id is machine-wide for this app, so a second launch finds the first instead of
        // opening another tray.
        Instance = new SingleInstance("net.quavitix.clap");
        if (!Instance.IsFirst)
        {
            // Second copy: hand our command line to the first (its recorder
            // override, quavitix:// links, bare activation) and exit.
            var line = args.Length == 0 ? new[] { "--activate" } : args;
            // Wait up to 3000 ms for the first instance; exit code 1 tells the launcher nobody
            // took the line.
            var handled = SingleInstance.Forward(line, 3000);
            Instance.Dispose();
            return handled ? 0 : 1;
        }

        LaunchArguments = args;
        Log.Info("app", $"Clap {ClapInfo.ShortVersion} ({ClapInfo.Build}) starting; Windows {SystemInfo.OsVersion()}");
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Error("app", "unhandled exception", (Exception)e.ExceptionObject);
        };

        // COM wrappers must be set up before Application.Start creates any WinRT object.
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            // Install the dispatcher context so awaits on the UI thread resume there.
            var context = new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread());
            SynchronizationContext.SetSynchronizationContext(context);
            var app = new App();
        });
        // Start returns only when the app quits; dispose then frees the instance name for the next
        // launch.
        Instance.Dispose();
        return 0;
    }
}
