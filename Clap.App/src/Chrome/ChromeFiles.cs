using System.IO;

namespace Clap.App.Chrome;

/// <summary>Which files a Chrome host may hand over: its own captures, in the captures folder.</summary>
public static class ChromeFiles
{
    /// <summary>The names the host gives its captures (ChromeProtocol.NewFile): "Scroll …" and "Scroll Video …".</summary>
    public const string Prefix = "Scroll";

    static readonly string[] Extensions = [".png", ".mp4"];

    /// <summary>
    /// A full path, straight inside <paramref name="folder"/> (not below it, not reached through
    /// ".."), named as the host names its captures, with one of their extensions.
    /// </summary>
    public static bool Accepts(string path, string folder)
    {
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path)) return false;
        var full = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(full);
        var name = Path.GetFileName(full);
        return directory is not null
            && string.Equals(directory.TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
            && name.StartsWith(Prefix + " ", StringComparison.Ordinal)
            && Extensions.Contains(Path.GetExtension(name), StringComparer.OrdinalIgnoreCase);
    }
}
