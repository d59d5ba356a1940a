using Clap.Core;

namespace Clap.App.Editor;

/// <summary>A picture that can't be brought in to edit, worded for the notice that says so.</summary>
public sealed class ImageImportException(string title, string detail, Exception? inner = null)
    : Exception(title + ": " + detail, inner)
{
    public string Title { get; } = title;
    public string Detail { get; } = detail;
}

/// <summary>
/// A picture from elsewhere is edited as a copy kept in the Captures folder: the original is
/// only ever read. The copy is Clap's working file until a save places it under its own name.
/// </summary>
public static class ImageImport
{
    /// <summary>
    /// Copies <paramref name="path"/> into <paramref name="folder"/> under a name no file there
    /// has yet, and returns the copy's path. A file that isn't a picture Clap opens throws
    /// <see cref="ImageImportException"/>; file-system failures pass as they are.
    /// </summary>
    public static string ImportedCopy(string path, string folder)
    {
        if (!ImageFiles.CanOpen(path))
        {
            var (title, detail) = ImageFiles.CantOpen(path, missingCodec: false);
            throw new ImageImportException(title, detail);
        }
        Directory.CreateDirectory(folder);
        var copy = FreePath(folder, Path.GetFileNameWithoutExtension(path), Path.GetExtension(path).ToLowerInvariant(), except: null);
        // The original is never overwritten, and neither is anything already in the folder.
        File.Copy(path, copy, overwrite: false);
        return copy;
    }

    /// <summary>
    /// Moves the working copy to where its save belongs: a PNG named after the picture in
    /// <paramref name="folder"/>, numbered when the name is taken. Returns that path.
    /// </summary>
    public static string PlaceImported(string copy, string name, string folder)
    {
        Directory.CreateDirectory(folder);
        var target = FreePath(folder, name, ".png", except: copy);
        if (!string.Equals(Path.GetFullPath(target), Path.GetFullPath(copy), StringComparison.OrdinalIgnoreCase))
            File.Move(copy, target);
        return target;
    }

    /// <summary>"name.ext", else "name 2.ext", "name 3.ext"…: the first that no file holds
    /// (the file <paramref name="except"/> may keep its own name).</summary>
    static string FreePath(string folder, string name, string ext, string? except)
    {
        var stem = string.Concat(name.Split(Path.GetInvalidFileNameChars())).Trim();
        if (stem.Length == 0) stem = "Picture";
        for (int n = 1; ; n++)
        {
            var candidate = Path.Combine(folder, (n == 1 ? stem : $"{stem} {n}") + ext);
            if (!File.Exists(candidate)) return candidate;
            if (except is not null && string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(except), StringComparison.OrdinalIgnoreCase))
                return candidate;
        }
    }
}
