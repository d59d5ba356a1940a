using System.Runtime.InteropServices;
using Clap.Core;

namespace Clap.App;

/// <summary>Answers <c>--help</c>, <c>--settings</c> and <c>--version</c> from the command line. The words
/// themselves live in <see cref="CommandLineHelp"/>; this is the plumbing around it: attaching to the
/// parent's console, since the app is not started from a terminal, and a writer on standard output.</summary>
internal static class Cli
{
    private const int ATTACH_PARENT_PROCESS = -1;

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    /// <summary>Handles <c>--help</c>/<c>--settings</c>/<c>--version</c>, answering before any UI spins up.
    /// Returns the exit code, or null to carry on.</summary>
    public static int? TryRun(string[] args)
    {
        // Anything other than these flags returns null at once, so a normal launch never touches
        // the console.
        if (!args.Any(a => a is "--help" or "-h" or "--settings" or "--version")) return null;

        // The result is ignored: with no parent console the writes below go nowhere and the exit
        // code still stands.
        AttachConsole(ATTACH_PARENT_PROCESS);
        var output = new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true };

        // --version wins over every other flag given alongside it.
        if (args.Contains("--version"))
        {
            output.WriteLine($"Clap {ClapInfo.ShortVersion} ({ClapInfo.Build})");
            return 0;
        }

        return CommandLineHelp.Run(args, output, Services.SettingsJson);
    }
}
