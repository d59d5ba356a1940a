using System;

namespace Clap.Core;

/// <summary>
/// Windows' own record of tray icons, kept apart from what we say about our one. Stateless and
/// pure, so it can be tested without a Windows shell.
///
/// The trap is that an Itempath is not always a plain path: some are stored as a braced
/// prefix followed by the rest of the path.
/// </summary>
public static class NotifyIconSettings
{
    /// <summary>The per-user registry key where Windows keeps its record of tray icons.</summary>
    public const string Key = @"Control Panel\NotifyIconSettings";

    /// <summary>Whether this Itempath names this running exe. A braced prefix is dropped and
    /// the rest must end this exe's path; any other Itempath must be exactly this path,
    /// ignoring case.</summary>
    public static bool IsThisExe(string path, string exe)
    {
        // A braced prefix replaces the start of a path; only the part after the closing brace is
        // compared, as a suffix of the exe path.
        if (path.StartsWith('{'))
        {
            int brace = path.IndexOf('}');
            // With no closing brace the whole Itempath must equal the exe path.
            if (brace > 0)
                return exe.EndsWith(path[(brace + 1)..], StringComparison.OrdinalIgnoreCase);
        }
        return string.Equals(path, exe, StringComparison.OrdinalIgnoreCase);
    }
}
