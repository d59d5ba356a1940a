using System.Security.Cryptography;
using Clap.Core;

namespace Clap.Platform.Chrome;

/// installing this app's Native Messaging host: one exe in a folder we know, and the registry entries Chrome looks for.
public static class HostInstaller
{
    public const string HostFileName = "ClapHost.exe";
    private const string OldPrefix   = "ClapHost.old-";
    private const string TempPrefix  = ".ClapHost.";

    /// <summary>
    /// How long Uninstall waits for files still held to let go.
    /// </summary>
    public static readonly TimeSpan UninstallWait = TimeSpan.FromSeconds(5);

    /// <summary>
    /// What Install did, so the caller can say so.
    /// </summary>
    public sealed record Result(
        string HostPath,
        bool Copied,
        IReadOnlyList<string> ManifestsWritten);

    /// <summary>
    /// Copy the host out of the app's folder and point Chrome at it.
    /// </summary>
    /// <remarks>
    /// Chrome starts whatever the manifest says, so the manifest points at the
    /// copy, and the app itself runs from wherever it is.
    /// </remarks>
    public static Result Install(string appFolder,
                                 string clapFolder = null!,
                                 INativeHostRegistry registry = null!)
    {
        // The defaults are filled here because optional parameters can't take non-constant values.
        clapFolder ??= AppPaths.Local;
        registry   ??= RegistryNativeHosts.CurrentUser;

        string source = Path.Combine(appFolder, HostFileName);
        if (!File.Exists(source))
            throw new FileNotFoundException("the app's folder has no Chrome host", source);

        string hostFolder = Path.Combine(clapFolder, "host");
        Directory.CreateDirectory(hostFolder);

        // Earlier leftovers first.
        SweepLeftovers(hostFolder);

        string target = Path.Combine(hostFolder, HostFileName);
        bool copied = false;
        // An unchanged host is never copied, so a running instance isn't pushed aside for nothing
        // and Copied stays false.
        if (!SameContents(source, target)) // usually the same build, same bytes
        {
            Replace(source, target, hostFolder);
            copied = true;
        }

        // The registration itself.
        List<string> manifests = HostManifest.Install(target, clapFolder, registry);

        return new Result(target, copied, manifests);
    }

    /// <summary>Undo <see cref="Install"/>: manifests first, then the file.</summary>
    public static void Uninstall(string clapFolder = null!,
                                 INativeHostRegistry registry = null!,
                                 TimeSpan? wait = null)
    {
        clapFolder ??= AppPaths.Local;
        // Manifests go first so Chrome stops launching the host before its file is removed.
        HostManifest.Uninstall(clapFolder, registry ?? RegistryNativeHosts.CurrentUser);

        string hostFolder = Path.Combine(clapFolder, "host");
        if (!Directory.Exists(hostFolder)) return;

        foreach (var file in Directory.GetFiles(hostFolder))
        {
            // A file that can't be deleted is usually the exe of a host that's still running.
            if (TryDelete(file)) continue;
            // a running host holds its exe: move it aside so the name is free
            if (string.Equals(Path.GetFileName(file), HostFileName,
                              StringComparison.OrdinalIgnoreCase))
            {
                // The moved exe gets a fresh random name, so two moves never collide and the next
                // Install's sweep removes it.
                try { File.Move(file, Path.Combine(hostFolder, OldPrefix + Guid.NewGuid().ToString("N") + ".exe")); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) {}
            }
        }

        // then wait for what's still held to let go, so the folder can go with it
        DateTime deadline = DateTime.UtcNow + (wait ?? UninstallWait);
        // The loop stops once the folder is empty, or a pass deletes every file left, or the wait
        // runs out; with the default that is about 50 passes of 100 ms.
        while (Directory.EnumerateFiles(hostFolder).ToList() is { Count: > 0 } left &&
               !left.All(TryDelete) &&
               DateTime.UtcNow < deadline)
            Thread.Sleep(100);

        // This fails quietly if something is still held once the wait is over, and the folder is
        // left in place.
        try { Directory.Delete(hostFolder); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) {}
    }

    /// <summary>
    /// Name the new copy, copy it, take the name it was meant to have.
    /// </summary>
    /// <remarks>
    /// Never copying over the name itself: while an instance is up, the file
    /// there is held.
    /// </remarks>
    private static void Replace(string source, string target, string hostFolder)
    {
        // The temp name starts with TempPrefix so SweepLeftovers can find it if the process dies
        // before the move.
        string temp = Path.Combine(hostFolder, TempPrefix + Guid.NewGuid().ToString("N") + ".tmp");
        File.Copy(source, temp, overwrite: true);
        try
        {
            File.Move(temp, target, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // the target is held: step it aside and try again.
            try
            {
                // A running exe can usually be renamed but not overwritten, so the held file is
                // moved aside and the name freed.
                File.Move(target, Path.Combine(hostFolder, OldPrefix + Guid.NewGuid().ToString("N") + ".exe"));
                File.Move(temp, target);
            }
            catch
            {
                // On a second failure the temp copy is removed and the first error goes up to the
                // caller.
                TryDelete(temp);
                throw;
            }
        }
    }

    private static void SweepLeftovers(string hostFolder)
    {
        foreach (var file in Directory.EnumerateFiles(hostFolder))
        {
            string name = Path.GetFileName(file);
            if (name.StartsWith(OldPrefix, StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith(TempPrefix, StringComparison.OrdinalIgnoreCase))
                TryDelete(file);
        }
    }

    /// byte-for-byte.
    /// ReadAtLeast, not Read: a FileStream isn't promised to fill the buffer,
    /// and a short read on one side against a full one on the other would make
    /// two copies of the same file compare unequal and re-copy every time.
    private static bool SameContents(string a, string b)
    {
        try
        {
            if (!File.Exists(b)) return false;
            using FileStream fa = new(a, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize: 65536);
            using FileStream fb = new(b, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, bufferSize: 65536);
            // A difference in length settles it without reading any bytes.
            if (fa.Length != fb.Length) return false;
            byte[] ba = new byte[65536], bb = new byte[65536];
            while (true)
            {
                int ra = fa.ReadAtLeast(ba, ba.Length, throwOnEndOfStream: false);
                int rb = fb.ReadAtLeast(bb, bb.Length, throwOnEndOfStream: false);
                if (ra != rb || !ba.AsSpan(0, ra).SequenceEqual(bb.AsSpan(0, rb))) return false;
                // Both streams hit the end together with matching bytes up to there, so the files
                // are equal.
                if (ra == 0) return true;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    private static bool TryDelete(string path)
    {
        try { File.Delete(path); return true; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
