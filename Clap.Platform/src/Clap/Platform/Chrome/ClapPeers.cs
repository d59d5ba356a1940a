using Clap.Core;

namespace Clap.Platform.Chrome;

/// <summary>
/// The pipe server's peer check for Windows: the process behind a pipe is accepted by its image path, when that
/// lies under one of the trusted folders.
/// </summary>
public static class ClapPeers
{
#if DEBUG
    private const bool DebugBuild = true;
#else
    private const bool DebugBuild = false;
#endif

    /// <summary>The folders whose images may talk to the pipe.</summary>
    public static List<string> TrustedFolders()
    {
        var folders = new List<string>();
        if (Environment.ProcessPath is { } own && Path.GetDirectoryName(own) is { } ownFolder) folders.Add(ownFolder);
        folders.Add(AppPaths.HostFolder);
        folders.Add(ClapApp.InstalledFolder);
        if (ClapApp.Executable() is { } asked && Path.GetDirectoryName(asked) is { } askedFolder) folders.Add(askedFolder);
        return folders;
    }

    /// <summary>In a debug build, the source tree's binaries are accepted as peers too. Never in a shipping build.</summary>
    public static string? DevelopmentTree() =>
        DebugBuild ? Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..")) : null;

    /// <summary>Clap, from a trusted folder or, in a debug build, this tree.</summary>
    public static Func<IPipeConnection, bool> Check() =>
        PeerCheck.IsClap(ProcessFacts.ImagePath, TrustedFolders(),
            DevelopmentTree() is { } tree ? exe => IsUnder(exe, tree) : null);

    /// <summary>Turn the check on for the pipes this process serves.</summary>
    public static void Install() => PeerCheck.Verify = Check();

    private static bool IsUnder(string path, string folder)
    {
        try
        {
            var p = Path.GetFullPath(path);
            var f = Path.GetFullPath(folder).TrimEnd('\\') + @"\";
            return p.StartsWith(f, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }
}
