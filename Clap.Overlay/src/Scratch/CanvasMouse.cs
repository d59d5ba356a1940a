using Clap.Core;

namespace Clap.Overlay.Scratch;

/// <summary>A pointer press on the Scratch canvas, as a plain record: the canvas-local position, the click count,
/// the modifier keys and, for pen input, the pressure.</summary>
public readonly record struct CanvasMouse(
    CGPoint View, int Clicks = 1, bool Shift = false, bool Ctrl = false, bool Alt = false,
    double? Pressure = null)
{
    /// <summary>The "Temporarily disable Auto-Snapping" gesture — holding Ctrl.</summary>
    public bool NoSnapping => Ctrl;
}
