using System;
using System.Collections.Generic;
using System.IO;

namespace Clap.Core;

/// <summary>
/// Checks whether the process on the other end of a pipe runs an executable
/// Clap trusts.
/// </summary>
public static class PeerCheck
{
    /// <summary>
    /// Whether this executable is one Clap trusts: it lies in one of the
    /// trusted folders or, failing that, has the same signer.
    /// </summary>
    public static bool IsTrustedExecutable(string peerExecutable, IEnumerable<string> trustedFolders, Func<string, bool>? sameSigner = null)
    {
        if (string.IsNullOrEmpty(peerExecutable)) return false;
        string folder;
        // A path that cannot be resolved counts as untrusted instead of throwing.
        try { folder = Normalize(Path.GetDirectoryName(Path.GetFullPath(peerExecutable)) ?? ""); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
        foreach (var t in trustedFolders)
        {
            string trusted;
            // A trusted entry that cannot be resolved is skipped, so the remaining folders still
            // get checked.
            try { trusted = Normalize(Path.GetFullPath(t)); }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            // The folder must match exactly, not as a prefix, so a subfolder of a trusted folder
            // does not pass this check.
            if (string.Equals(folder, trusted, StringComparison.OrdinalIgnoreCase)) return true;
        }
        // The signer check runs only when no folder matched, and it is skipped when no check is
        // given.
        return sameSigner is not null && sameSigner(peerExecutable);
    }

    /// <summary>
    /// Marked volatile so that a judge set on one thread is seen by connections handled on other
    /// threads.
    /// </summary>
    static volatile Func<IPipeConnection, bool>? _verify;

    /// <summary>How a connection is judged.</summary>
    public static Func<IPipeConnection, bool>? Verify { get => _verify; set => _verify = value; }

    /// <summary>
    /// A peer judge: the executable the peer's process is running, trusted by
    /// where it lives or by having the same signer.
    /// </summary>
    public static Func<IPipeConnection, bool> IsClap(Func<int, string> executableOf, IReadOnlyList<string> trustedFolders, Func<string, bool>? sameSigner = null)
        => c => c.PeerProcessId is int pid && IsTrustedExecutable(executableOf(pid), trustedFolders, sameSigner);

    /// <summary>
    /// Trailing separators are removed so that a folder given with or without a final slash
    /// compares equal.
    /// </summary>
    static string Normalize(string p) => p.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
