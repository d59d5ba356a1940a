/*
 * Supplies the drawer's file list and its row actions. Recent captures come from the captures
 * folder, filtered to visible .png and .mp4 files and sorted newest first; the row actions hand
 * off to shell and clipboard services. Every member is virtual, and Edit calls Open, so overriding
 * Open also changes Edit. Recycle succeeds when the file is gone, even if the recycle call failed,
 * while Share only posts a notice and reports failure.
 */
namespace Clap.Overlay.Drawer;

using Clap.Core;
using Clap.Platform;
using Clap.Overlay.Scratch;

/// <summary>
/// The drawer's live host: recent captures and the row verbs that act on a file.
/// </summary>
public class DrawerHost : IDrawerHost
{
    /// <summary>One shared host.</summary>
    public static readonly DrawerHost Default = new();

    /// <inheritdoc />
    public virtual IReadOnlyList<string> RecentFiles(int limit) => RecentFilesIn(AppPaths.Captures, limit);

    /// <summary>The folder's images and clips, newest first.</summary>
    public static List<string> RecentFilesIn(string folder, int limit)
    {
        // A missing folder, an I/O error or denied access each yield an empty list instead of an
        // exception.
        try
        {
            var directory = new DirectoryInfo(folder);
            if (!directory.Exists) return [];
            // Names starting with a dot are excluded along with hidden files, and extensions match
            // in any case. A limit of zero or less returns an empty list.
            return directory.EnumerateFiles()
                .Where(f => (f.Attributes & FileAttributes.Hidden) == 0 && !f.Name.StartsWith('.')
                    && (f.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase)
                        || f.Extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase)))
                .OrderByDescending(f => f.LastWriteTimeUtc)
                .Take(limit)
                .Select(f => f.FullName)
                .ToList();
        }
        catch (IOException)
        {
            return [];
        }
        catch (UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <inheritdoc />
    public virtual void Open(string path) => ShellOps.Open(path);

    /// <inheritdoc />
    public virtual void Edit(string path) => Open(path);

    /// <inheritdoc />
    public virtual bool CanEdit(string path) => path.EndsWith(".png", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public virtual void Copy(string path) => ClipboardService.SetFiles([path]);

    /// <inheritdoc />
    public virtual void Reveal(string path) => ShellOps.Reveal(path);

    /// <inheritdoc />
    public virtual bool Recycle(string path) => ShellOps.Recycle(path) || !File.Exists(path);

    /// <inheritdoc />
    public virtual Task<bool> Share(string path, Action<double> progress)
    {
        // The progress callback is never called, and the task is already completed with false.
        Notice("Couldn’t share it", "Sharing comes with your Clap account");
        return Task.FromResult(false);
    }

    /// <inheritdoc />
    public virtual void Notice(string title, string detail) => Log.Info("drawer", $"notice: {title}");

    /// <inheritdoc />
    public virtual void Removed(string path) { }

    /// <summary>A length in seconds as m:ss or h:mm:ss.</summary>
    public static string Length(double seconds)
    {
        // Negative input clamps to zero and shows "0:00". For example, 3725.4 rounds to 3725,
        // giving 1:02:05, while 125 gives 2:05.
        int total = (int)CGMath.Rounded(Math.Max(0, seconds));
        return total >= 3600
            ? $"{total / 3600}:{total / 60 % 60:00}:{total % 60:00}"
            : $"{total / 60}:{total % 60:00}";
    }
}
