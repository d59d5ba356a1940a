namespace Clap.Core;

/// <summary>
/// What is known of a newly chosen image: the file extension, its pixel dimensions, and its EXIF
/// orientation (1 by default).
/// </summary>
public readonly record struct ScratchImageInfo(string Extension, int Width, int Height, int Orientation = 1);
