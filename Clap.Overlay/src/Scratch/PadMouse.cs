using Clap.Core;

namespace Clap.Overlay.Scratch;

/// A platform-neutral pointer event over a pad, in the receiving view's own
/// coordinates.
public readonly record struct PadMouse(
    CGPoint Point, int Button = 0,
    bool Shift = false, bool Ctrl = false, bool Alt = false,
    int Clicks = 1)
{
    /// <summary>
    /// Keeps the button, modifiers and click count and changes only the point, used to move an
    /// event into a view's local space.
    /// </summary>
    public PadMouse At(CGPoint p) => this with { Point = p };
}
