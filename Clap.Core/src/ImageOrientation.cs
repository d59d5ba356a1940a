/*
 * Orientation cases are numbered 1 to 8, so a zero default matches no case.
 */
namespace Clap.Core;

public enum ImageOrientation
{
    Up = 1,
    UpMirrored = 2,
    Down = 3,
    DownMirrored = 4,
    LeftMirrored = 5,
    Right = 6,
    RightMirrored = 7,
    Left = 8,
}
