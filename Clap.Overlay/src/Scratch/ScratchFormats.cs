using Clap.Media;
using Windows.Win32;

namespace Clap.Overlay.Scratch;

// What lives on the clipboard between the Scratch Pad and the OS: the app's own items format, the standard formats
// the mainstream applications offer, and what can be read off either.
internal static class ScratchFormats
{
    /// <summary>
    /// The app's own items payload, read back as UTF-8 JSON by ItemsJson; other apps never offer
    /// it, so its presence means the Scratch Pad put the data there.
    /// </summary>
    public static readonly uint Items = Register("net.quavitix.clap.scratch.items");

    public static readonly uint Spans = Register("net.quavitix.clap.video.marks.spans");

    /// <summary>
    /// Applications register pictures under both the bare name and the MIME name, so each kind is
    /// looked up both ways.
    /// </summary>
    public static readonly uint Png = Register("PNG");
    public static readonly uint ImagePng = Register("image/png");
    public static readonly uint Jfif = Register("JFIF");
    public static readonly uint ImageJpeg = Register("image/jpeg");
    public static readonly uint Gif = Register("GIF");
    public static readonly uint ImageGif = Register("image/gif");
    public static readonly uint ImageWebp = Register("image/webp");

    /// <summary>
    /// Predefined clipboard formats have fixed numbers and are never registered.
    /// </summary>
    public const uint Hdrop = 15;             // CF_HDROP
    public const uint UnicodeText = 13;       // CF_UNICODETEXT
    public const uint Dib = 8;                // CF_DIB
    public const uint DibV5 = 17;             // CF_DIBV5

    public static readonly uint UrlW = Register("UniformResourceLocatorW");
    public static readonly uint Url = Register("UniformResourceLocator");
    public static readonly uint MozUrl = Register("text/x-moz-url");

    public static readonly uint FileGroupDescriptorW = Register("FileGroupDescriptorW");
    public static readonly uint FileContents = Register("FileContents");

    // The pid that put a drag out of the process.
    public static readonly uint DragSourcePid = Register("net.quavitix.clap.drag-source-pid");

    // Encoded pictures other than PNG, in order of preference.
    private static readonly uint[] EncodedPictures = [Jfif, ImageJpeg, Gif, ImageGif, ImageWebp];

    /// <summary>
    /// Registering the same name again returns the same id, so every process that uses these names
    /// agrees on the numbers.
    /// </summary>
    private static uint Register(string name) => PInvoke.RegisterClipboardFormat(name);

    // Anything worth reading, so a window with nothing usable in it is left exactly as it was.
    public static bool CanPaste(IFormatSource s)
        => s.Has(ScratchFormats.Items) || s.Has(Hdrop) || s.Has(Png) || s.Has(ImagePng) || s.Has(DibV5)
            || s.Has(Dib) || s.Has(Jfif) || s.Has(ImageJpeg) || s.Has(Gif) || s.Has(ImageGif) || s.Has(ImageWebp) || s.Has(UnicodeText);

    public static IReadOnlyList<string> Files(IFormatSource s)
        => s.Get(Hdrop) is { } blob ? ClipboardBlobs.ParseDropFiles(blob) : Array.Empty<string>();

    public static string? ItemsJson(IFormatSource s)
        => s.Get(Items) is { } b ? Utf8(b) : null;

    // What the source put on it as a picture: PNG, JPEG, GIF or WebP bytes as they are, a DIB converted to PNG.
    public static byte[]? Picture(IFormatSource s) => PictureFrom(RawPicture(s));

    // The picture the source put on as the bytes it put on them, before it becomes anything the window can show.
    public static (uint Format, byte[] Bytes)? RawPicture(IFormatSource s)
    {
        // PNG is read first and taken only when bytes 1 to 3 spell the signature's "PNG", so a
        // mislabelled block falls through to the next format.
        foreach (uint format in new[] { Png, ImagePng })
            if (s.Get(format) is { } b && b.Length > 8 && b.AsSpan(1, 3).SequenceEqual("PNG"u8))
                return (format, b);
        // DIBV5 is asked for before plain DIB because it can carry alpha; either is turned into
        // PNG only later, in PictureFrom.
        foreach (uint format in new[] { DibV5, Dib })
            if (s.Get(format) is { } d && ClipboardBlobs.LooksLikeDib(d))
                return (format, d);
        // Other encodings are kept only if the codec can probe them, so a format the platform
        // cannot decode is skipped rather than stored.
        foreach (uint format in EncodedPictures)
            if (s.Get(format) is { } e && e.Length > 8 && WicScratchImageCodec.Shared.Probe(e) is not null)
                return (format, e);
        return null;
    }

    // The same rules, applied to bytes an earlier pass already has.
    public static byte[]? PictureFrom((uint Format, byte[] Bytes)? raw)
        => raw is { Format: var format, Bytes: var bytes } ? format is Dib or DibV5 ? ClipboardBlobs.DibToPng(bytes) : bytes : null;

    public static string? Text(IFormatSource s)
    {
        // Text that is missing, or empty after cutting at the first NUL, reads as null, so callers
        // need only a null check.
        if (s.Get(UnicodeText) is not { } b) return null;
        var text = Utf16(b);
        return text is { Length: > 0 } ? text : null;
    }

    public static IReadOnlyList<string> Urls(IFormatSource s, string? text)
    {
        var urls = new List<string>();
        void Add(string? candidate)
        {
            var v = candidate?.Trim();
            // Duplicates are dropped with an ordinal compare, so the same address offered in
            // several formats is listed once, in the first format's order.
            if (IsWebUrl(v) && !urls.Contains(v!, StringComparer.Ordinal)) urls.Add(v!);
        }
        if (s.Get(UrlW) is { } w)                                                 // a single UTF-16 URL
            Add(Utf16(w));
        else if (s.Get(Url) is { } a)                                             // the legacy one-byte variant
            Add(System.Text.Encoding.Latin1.GetString(a).Split('\0')[0]);
        if (s.Get(MozUrl) is { } moz)                                             // "URL<newline>title" pairs
        {
            var parts = Utf16(moz).Split('\n');
            // Even entries are URLs and odd entries are titles, so "a\nT\nb\nT" yields a and b.
            for (var i = 0; i < parts.Length; i += 2) Add(parts[i]);
        }
        // A browser's Copy of a hyperlink puts the address nowhere else; the text of it is one address, every line of it.
        if (text is not null)
        {
            var lines = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Text counts as links only when every non-empty line is one, so prose that merely
            // contains an address adds nothing.
            if (lines.Length > 0 && lines.All(IsWebUrl))
                foreach (var line in lines) Add(line);
        }
        return urls;
    }

    /// <summary>
    /// Any whitespace rejects the string, which Uri.TryCreate alone might accept; only http and
    /// https count.
    /// </summary>
    public static bool IsWebUrl(string? s)
        => !string.IsNullOrWhiteSpace(s) && !s.Any(char.IsWhiteSpace)
            && Uri.TryCreate(s, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);

    public static string Utf16(byte[] b)
    {
        // An odd trailing byte is dropped, so a 7-byte block decodes as 3 UTF-16 units.
        var s = System.Text.Encoding.Unicode.GetString(b, 0, b.Length & ~1);
        var nul = s.IndexOf('\0');
        return nul < 0 ? s : s[..nul];
    }

    public static string Utf8(byte[] b)
    {
        // The block is cut at the first zero byte, because global memory may be larger than the
        // JSON written into it.
        var nul = Array.IndexOf(b, (byte)0);
        return System.Text.Encoding.UTF8.GetString(b, 0, nul < 0 ? b.Length : nul);
    }
}
