using System.IO;

namespace Clap.Core;

/// Capture files are born hidden and appear only when their content became durable.
///
/// Recorders write frames in real time, so they need a destination before the recording is
/// finished: they write to a hidden temporary path, and the finished file is renamed into place
/// without ever replacing an existing file.
public static class CaptureFiles
{
    public sealed class Failure : IOException
    {
        public Failure(string detail) : base(detail) => Detail = detail;
        public string Detail { get; }
    }

    private enum RenameResult { Done, Taken, OtherVolume, Failed }

    /// Shared filename convention: `prefix yyyy-MM-dd at HH.mm.ss`.
    public static string BaseName(string prefix, DateTime date) =>
        $"{prefix} {date.ToString("yyyy-MM-dd 'at' HH.mm.ss", System.Globalization.CultureInfo.InvariantCulture)}";

    public const string ScratchPrefix = ".snappy-";

    /// Each call makes its own hidden folder, so concurrent sessions never share one.
    public static string ScratchFile(string folder, string name)
    {
        // The upper-case GUID makes the folder unique to this call; the prefix is what lets Sweep
        // recognise it later.
        var dir = Path.Combine(folder, ScratchPrefix + System.Guid.NewGuid().ToString("D").ToUpperInvariant());
        Directory.CreateDirectory(dir);
        MarkHidden(dir);
        return Path.Combine(dir, name);
    }

    /// A temporary name in a folder, for staging a copy before its rename.
    public static string TemporaryPath(string folder, string ext) =>
        Path.Combine(folder, ScratchPrefix + System.Guid.NewGuid().ToString("D").ToUpperInvariant() + "." + ext);

    /// Marks a file or folder hidden on Windows; elsewhere the dot-prefix hides it.
    public static void MarkHidden(string path)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            if (File.Exists(path) || Directory.Exists(path))
                File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.Hidden);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// Only entries carrying our dot-prefix are ours to touch; those older than `olderThan` are
    /// deleted and returned.
    public static List<string> Sweep(string folder, TimeSpan olderThan, string prefix = ScratchPrefix, DateTime? now = null)
    {
        var swept = new List<string>();
        var cutoff = now ?? DateTime.Now;
        IEnumerable<string> entries;
        // The listing is copied first, because entries are deleted while the loop runs.
        try { entries = Directory.EnumerateFileSystemEntries(folder).ToList(); }
        catch (IOException) { return swept; }
        catch (UnauthorizedAccessException) { return swept; }
        foreach (var entry in entries)
        {
            // The ordinal prefix test keeps the sweep away from the user's own files in the same
            // folder.
            if (!Path.GetFileName(entry).StartsWith(prefix, StringComparison.Ordinal)) continue;
            // A folder is as young as its youngest leaf: a leaf still being written keeps its
            // folder alive.
            var age = Modified(entry);
            if (Directory.Exists(entry))
                try { foreach (var leaf in Directory.EnumerateFileSystemEntries(entry)) { var m = Modified(leaf); if (m > age) age = m; } }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            // Entries whose age is within olderThan are kept; an unreadable time reads as
            // MinValue, which counts as very old.
            if (cutoff - age <= olderThan) continue;
            try
            {
                if (Directory.Exists(entry)) Directory.Delete(entry, true);
                else File.Delete(entry);
                swept.Add(entry);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return swept;
    }

    /// The last write time; unreadable ⇒ MinValue.
    private static DateTime Modified(string path)
    {
        // UnauthorizedAccessException is not caught here, so it reaches Sweep's loop uncaught.
        try { return Directory.Exists(path) ? Directory.GetLastWriteTime(path) : File.GetLastWriteTime(path); }
        catch (IOException) { return DateTime.MinValue; }
    }

    /// Whether a capture is there to be kept once its recording is placed again.
    public static bool Keeps(string capture) => File.Exists(capture);

    /// Where the earlier version of a file is kept while a new one takes its name: hidden
    /// beside it, so the sweep takes it once it has been left behind. Null when there is no
    /// file to keep.
    public static string? BackupPath(string file) => File.Exists(file) ? Backup(file) : null;

    private static string Backup(string file) => Path.Combine(Path.GetDirectoryName(file) ?? ".",
        ScratchPrefix + Path.GetFileNameWithoutExtension(file) + ".backup" + Path.GetExtension(file));

    /// Puts a capture where it is kept, replacing what is there: the capture itself, or, once
    /// it has been moved aside, the copy kept at its backup path. Nothing happens when neither
    /// is there, or when it has nowhere to go.
    public static void Take(string capture, string? into)
    {
        if (string.IsNullOrEmpty(into)) return;
        var from = File.Exists(capture) ? capture : Backup(capture);
        if (!File.Exists(from) || string.Equals(Path.GetFullPath(from), Path.GetFullPath(into), StringComparison.OrdinalIgnoreCase)) return;
        File.Move(from, into, true);
        Unhide(into);
    }

    /// Throws away the copy kept of a capture that is not wanted any more.
    public static void Discard(string capture) => TryDelete(Backup(capture));

    /// The recorder's path: a finished file becomes `folder/prefix date.ext`.
    public static string Place(string file, string folder, string prefix, string ext, DateTime? date = null) =>
        MoveIntoPlace(file, Path.Combine(folder, BaseName(prefix, date ?? DateTime.Now) + "." + ext));

    /// Moves a file to the preferred name, or to "name (k)" when that is taken; an existing file is
    /// never replaced. Across volumes the file is first copied to a temporary beside the destination
    /// and renamed from there.
    public static string MoveIntoPlace(string file, string preferred)
    {
        string dir = Path.GetDirectoryName(preferred) ?? ".";
        string ext = Path.GetExtension(preferred).TrimStart('.');
        string stem = Path.GetFileNameWithoutExtension(preferred);
        string src = file;
        bool staged = false;
        try
        {
            // "name", then "name (2)" … "name (9999)".
            for (int k = 1; k <= 9999; k++)
            {
                string name = k == 1 ? stem : $"{stem} ({k})";
                string dst = Path.Combine(dir, ext.Length == 0 ? name : name + "." + ext);
                // Rename reports Taken before it tries a move, so the loop never replaces an
                // existing file.
                switch (Rename(src, dst))
                {
                    case RenameResult.Taken: continue;
                    case RenameResult.Done:
                        // The original is deleted only after the staged copy is in place, so a
                        // failure leaves the source intact.
                        if (staged) TryDelete(file);
                        Unhide(dst); return dst;
                    // Copying happens at most once; after staging, src is on the destination
                    // volume, and k-- retries the same name.
                    case RenameResult.OtherVolume when !staged:
                        var stage = TemporaryPath(dir, ext);
                        try { File.Copy(src, stage); }
                        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw new Failure(e.Message); }
                        src = stage; staged = true; k--;
                        continue;
                }
                // Failed, and OtherVolume after staging, both end up here.
                throw new Failure(_lastError ?? "move failed");
            }
            throw new Failure("no free name");
        }
        finally { if (staged && File.Exists(src)) TryDelete(src); }
    }

    /// <summary>
    /// Per-thread, so concurrent moves don't report each other's errors.
    /// </summary>
    [System.ThreadStatic] private static string? _lastError; // the failure's detail, for the caller's log line

    private static RenameResult Rename(string from, string to)
    {
        if (File.Exists(to) || Directory.Exists(to)) return RenameResult.Taken;
        if (!SameVolume(from, to)) return RenameResult.OtherVolume;
        try { File.Move(from, to, false); return RenameResult.Done; }
        catch (IOException) when (File.Exists(to) || Directory.Exists(to)) { return RenameResult.Taken; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { _lastError = e.Message; return RenameResult.Failed; }
    }

    /// Paths under the same root can be renamed into each other; others need a copy.
    private static bool SameVolume(string a, string b) =>
        string.Equals(Path.GetPathRoot(Path.GetFullPath(a)), Path.GetPathRoot(Path.GetFullPath(b)), StringComparison.OrdinalIgnoreCase);

    private static void Unhide(string path)
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            var attr = File.GetAttributes(path);
            if ((attr & FileAttributes.Hidden) != 0)
                File.SetAttributes(path, attr & ~FileAttributes.Hidden);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static void TryDelete(string path) // best effort: the sweep is the backstop
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
