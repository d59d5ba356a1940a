using System.Text;
using System.Text.Json;
using Clap.Core;

namespace Clap.Overlay.Scratch;

/// <summary>The pasteboard seam of the scratch pad: what the pad may take in from a paste or a drop, and the
/// strings it writes out.</summary>
public static class ScratchPasteboard
{
    /// <summary>File extensions treated as pictures.</summary>
    private static readonly HashSet<string> PictureTypes = new(StringComparer.OrdinalIgnoreCase)
        { "png", "jpg", "gif", "svg", "jpeg", "webp", "heic", "avif" };
    /// <summary>File extensions treated as videos.</summary>
    private static readonly HashSet<string> VideoTypes = new(StringComparer.OrdinalIgnoreCase)
        { "mp4", "mkv", "avi", "mov", "wmv", "webm" };

    /// <summary>The board whose drag this pasteboard carries.</summary>
    public static IPadBoard? Board { get; set; }

    /// <summary>The items as the matcher types them.</summary>
    public static string ItemsJson(IReadOnlyList<ScratchItem> items) =>
        SwiftJson.Serialize(items.ToList(), SwiftJsonFormatting.None);

    /// <summary>The pasteboard's items; null when there are no valid ones.</summary>
    public static List<ScratchItem>? Items(string json)
    {
        // An empty string is treated like malformed JSON and returns null rather than an empty
        // list.
        if (string.IsNullOrEmpty(json)) return null;
        // Only these parse and format failures become null; any other exception still reaches the
        // caller.
        try { return SwiftJson.Deserialize<List<ScratchItem>>(json); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException or NotSupportedException)
        { return null; }
    }

    /// <summary>Whether `path` is a picture by its extension.</summary>
    public static bool IsPicture(string path) => PictureTypes.Contains(Path.GetExtension(path).TrimStart('.'));
    /// <summary>Whether `path` is a video by its extension.</summary>
    public static bool IsVideo(string path) => VideoTypes.Contains(Path.GetExtension(path).TrimStart('.'));

    /// <summary>The pasteboard's pictures: picture and video files first, else the picture binary, else web
    /// images by URL, else none.</summary>
    public static List<Picture> Pictures(ScratchClipboardContents c)
    {
        var pictures = new List<Picture>();
        // Extension matching here ignores case, so a file ending in ".PNG" is taken,
        // just as web URL extensions below are lowercased before matching.
        foreach (var file in c.Files)
            if (IsPicture(file) || IsVideo(file)) pictures.Add(new Picture.File(file));
        // Any matching file wins outright, and the pasteboard's image bytes and URLs are then
        // ignored even if present.
        if (pictures.Count > 0) return pictures;
        // Image bytes beat URLs and always yield exactly one entry, carrying the dpi so the
        // picture is not shown magnified.
        if (c.Picture is { } data) return new List<Picture> { new Picture.Data(data, DpiOf(data)) };
        foreach (var url in c.Urls)
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                uri.Scheme is "https" or "http" &&
                (Path.GetExtension(uri.AbsolutePath).TrimStart('.').ToLowerInvariant() is
                    "png" or "jpg" or "gif" or "svg" or "jpeg" or "webp" or "heic" or "avif" ||
                 url.Contains("image", StringComparison.OrdinalIgnoreCase)))
                pictures.Add(new Picture.Web(url));
        // An empty list, never null, means nothing usable was found.
        return pictures;
    }

    /// <summary>A picture's dpi, so it is not magnified over text.</summary>
    public static double DpiOf(byte[] data) => PictureDecoder.DpiOf(data);

    /// <summary>Whether a drag is worth taking: entries, a file, text, or a picture somewhere.</summary>
    public static bool CanTake(ScratchClipboardContents c) =>
        c.ItemsJson is not null || c.Picture is not null ||
        c.Files.Any(f => IsPicture(f) || IsVideo(f)) || !string.IsNullOrWhiteSpace(c.Text) ||
        Pictures(c).Count > 0;

    /// <summary>A drop's pasteboard, as clipboard contents.</summary>
    public static ScratchClipboardContents From(ScratchDropData d) =>
        new(d.ItemsJson, d.Files, d.Picture, d.Text, d.Urls);

    /// <summary>One picture's place: a file on disk, a web picture by URL, or an image on the pasteboard
    /// (bytes and dpi).</summary>
    public abstract record Picture
    {
        /// <summary>A file on disk.</summary>
        public sealed record File(string Path) : Picture;
        /// <summary>A picture on the web.</summary>
        public sealed record Web(string Url) : Picture;
        /// <summary>Image bytes with their dpi.</summary>
        public sealed record Data(byte[] Bytes, double Dpi) : Picture;
    }

    /// <summary>The string's UTF-8 bytes.</summary>
    public static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);
}
