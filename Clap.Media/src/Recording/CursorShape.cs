namespace Clap.Media.Recording;

/// <summary>
/// One cursor image and its pointing point, as the platform captured it. Hot spot at (HotX, HotY) from
/// the top-left corner, Width x Height being the image's logical extent. Scale is how many image pixels
/// one logical coordinate unit covers - 1 for ordinary shapes, 2 for HiDpi shapes that the platform
/// handed back at device-pixel resolution.
/// </summary>
public sealed record CursorShape(
    nint Handle,
    double Width, double Height,
    double HotX, double HotY,
    double Scale,
    BgraImage Image);
