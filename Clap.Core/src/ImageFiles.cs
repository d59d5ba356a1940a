namespace Clap.Core;

/// <summary>
/// Image files the editors can open (screenshot editor; annotating a recording) —
/// ImageFiles.swift. <c>CanOpen</c> is the extension list
/// (ImageFiles.extensions; HEIF/AVIF: WIC decodes HEIC given the HEVC Video/VP9 image codecs,
/// where heic.swift's CGImageSource never could). Files are opened as a COPY: its original is never changed.
/// </summary>
public static class ImageFiles
{
    /// <summary>
    /// Shown in the open dialog.
    /// </summary>
    public const string ChooseMessage = "Choose an image to edit. Clap edits a copy and never changes the original.";

    /// <summary>
    /// Lowercase without dots; CanOpen compares ignoring case.
    /// </summary>
    public static readonly IReadOnlyList<string> Extensions = new[]
    {
        "png", "jpg", "jpeg", "jpe", "jfif", "heic", "heif", "hif", "webp",
        "bmp", "dib", "gif", "tif", "tiff", "ico", "jxr", "wdp", "avif",
    };

    public static bool CanOpen(string path)
    {
        // Dotless or trailing-dot names give an empty extension, which is rejected.
        string ext = Path.GetExtension(path).TrimStart('.');
        return ext.Length > 0 && Extensions.Contains(ext, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A picture's natural size in points: its embedded resolution (rounded when it's
    /// a near-round dpi, as photos usually are: 72/96/144), else 96 dpi.</summary>
    public static double Dots(double dpi) =>
        dpi > 0 ? (Math.Abs(dpi - Math.Round(dpi)) < 0.05 ? Math.Round(dpi) : dpi) : 96;

    /// <summary>Heic/Heif/Hif/Avif — the container formats WIC handles through the HEVC/VP9
    /// image codecs rather than always.</summary>
    public static bool IsHeif(string path)
    {
        // Case-insensitive, so "photo.HEIC" counts.
        string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
        return ext is "heic" or "heif" or "hif" or "avif";
    }

    /// <summary>The "couldn't open" message copy: an unreadable codec (HEIC/AVIF without the
    /// HEVC/VP9 image codecs) explains itself in plain words.</summary>
    public static (string Title, string Message) CantOpen(string path, bool missingCodec) => missingCodec && IsHeif(path)
        ? ($"Couldn’t open “{Path.GetFileName(path)}”", "HEIC pictures need the HEIF Image Extensions from the Microsoft Store")
        : missingCodec
            ? ($"Couldn’t open “{Path.GetFileName(path)}”", "Windows has no decoder for this kind of picture")
            : ($"Couldn’t open “{Path.GetFileName(path)}”", "Clap couldn’t read it as an image");
}
