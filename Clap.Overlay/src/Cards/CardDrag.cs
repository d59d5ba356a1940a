using Clap.Core;
using Clap.Media;
using Clap.Overlay.Scratch;

namespace Clap.Overlay.Cards;

/// <summary>Dragging a capture's file out of a card or a drawer tile, shown with its picture.</summary>
public static class CardDrag
{
    /// <summary>Runs the shell's drag of the file until it is dropped or cancelled; the picture
    /// hangs from the pointer at <paramref name="grabbedAt"/>, in the picture's pixels.</summary>
    public static void Run(string file, BgraImage? picture, CGPoint grabbedAt) =>
        FileDragSource.DoDrag([file], picture, (int)Math.Round(grabbedAt.X), (int)Math.Round(grabbedAt.Y));

    /// <summary>The drag picture: the source filling <paramref name="size"/> points at
    /// <paramref name="scale"/> (cropped about its centre) with corners of
    /// <paramref name="radius"/> points.</summary>
    public static BgraImage Picture(BgraImage source, CGSize size, double radius, double scale)
    {
        int w = Math.Max(1, (int)Math.Ceiling(size.Width * scale)), h = Math.Max(1, (int)Math.Ceiling(size.Height * scale));
        // Resampled only when it is larger than the box; a smaller one keeps its pixels.
        var cover = source.Width > w || source.Height > h ? CardThumbnail.FromImage(source, w, h) : source;
        return Rounded(cover, w, h, radius * scale);
    }

    /// <summary>The centre of <paramref name="image"/>, at most <paramref name="width"/> by
    /// <paramref name="height"/>, its corners cut round with <paramref name="radius"/> pixels.</summary>
    internal static BgraImage Rounded(BgraImage image, int width, int height, double radius)
    {
        int w = Math.Min(width, image.Width), h = Math.Min(height, image.Height);
        var result = image.Crop((image.Width - w) / 2, (image.Height - h) / 2, w, h);
        WindowShot.CutCorners(result, radius);
        return result;
    }
}
