namespace Clap.Core;

/// <summary>A pointer's image and what it pins to where it's pointing.</summary>
public sealed partial record PointerImage(
    string File,
    CGSize PixelSize,
    CGPoint Hotspot,
    double Scale)
{
    /// <summary>The drawn arrow, for a cursor the table has no picture for.</summary>
    public static readonly PointerImage Arrow = new(
        null, new CGSize(ArrowShape.Width * ArrowShape.Scale, ArrowShape.Height * ArrowShape.Scale),
        new CGPoint(2 * ArrowShape.Scale, (ArrowShape.Height - 2) * ArrowShape.Scale), ArrowShape.Scale);

    public static System.Collections.Generic.Dictionary<int, PointerImage> Load(
        System.Collections.Generic.IEnumerable<PointerTrack.Cursor> cursors,
        string? folder,
        System.Func<string, CGSize?>? imageSize = null)
    {
        // The -1 entry always holds the drawn arrow, so a lookup has a fallback even with no
        // folder.
        System.Collections.Generic.Dictionary<int, PointerImage> table = new() { [-1] = Arrow };
        if (folder == null) return table;
        imageSize ??= PngSize;
        foreach (var c in cursors)
        {
            var image = System.IO.Path.Combine(folder, c.File);
            // A file whose size can't be read is skipped, and that cursor falls back to the arrow.
            if (imageSize(image) is { } size)
                table[c.Id] = For(c, size, image);
        }
        return table;
    }

    /// <summary>The PNG's size in pixels, or null when the file can't be read as a PNG.</summary>
    private static CGSize? PngSize(string path)
    {
        try
        {
            var m = Imaging.Png.ReadMetadata(path);
            return new CGSize(m.Width, m.Height);
        }
        catch (System.Exception e) when (e is System.IO.IOException or System.UnauthorizedAccessException or Imaging.PngException)
        {
            return null;
        }
    }

    /// <summary>A cursor's image, with its hotspot scaled to the image's pixels.</summary>
    public static PointerImage For(PointerTrack.Cursor c, CGSize size, string? file = null)
    {
        // The image's width over the cursor's width gives its pixel scale; a cursor 16 wide drawn
        // 32 wide gives 2.
        var rows = size.Width / System.Math.Max(c.Width, 1);
        // The hotspot's y is flipped, since the cursor counts from its top and the image from its
        // bottom.
        return new PointerImage(
            file, size,
            new CGPoint(c.HotX * rows, (c.Height - c.HotY) * rows), rows);
    }

    /// <summary>The arrow drawn for a cursor with no picture, in curve units.</summary>
    public static class ArrowShape
    {
        public const double Scale = 8;
        public const double Width = 17;
        public const double Height = 25;
        public const double StrokeWidth = 2.4;
        public const double ShadowBlur = 1.6;
        public const double ShadowOpacity = 0.35;

        public static readonly System.Collections.Generic.IReadOnlyList<CGPoint> Outline =
        [
            new(2, 2), new(2, 19.5), new(6.2, 15.6), new(9.3, 22.6),
            new(12.4, 21.3), new(9.4, 14.5), new(15, 14.5),
        ];

        /// <summary>
        /// The shadow falls straight down by 0.6 curve units.
        /// </summary>
        public static readonly CGSize ShadowOffset = new(0, -Scale * 0.075);
    }
}
