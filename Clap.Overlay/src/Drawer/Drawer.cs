namespace Clap.Overlay.Drawer;

/// <summary>What the recordings drawer needs from the app: recent files and the actions on them.</summary>
public interface IDrawerHost
{
    IReadOnlyList<string> RecentFiles(int limit);
    void Open(string path);
    void Edit(string path);
    bool CanEdit(string path);
    void Copy(string path);
    void Reveal(string path);
    /// <summary>
    /// The result tells whether the file was actually moved to the recycle bin.
    /// </summary>
    bool Recycle(string path);
    /// <summary>
    /// Progress is reported while the share runs. The result tells whether it succeeded.
    /// </summary>
    Task<bool> Share(string path, Action<double> progress);
    void Notice(string title, string detail);
    void Removed(string path);
}

public enum TilePart
{
    None = 0,
    Picture = 1,
    Reveal = 2,
    Share = 3,
    Trash = 4,
    Edit = 5,
    Copy = 6,
}
