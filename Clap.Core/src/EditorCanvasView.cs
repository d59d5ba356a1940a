/*
 * Defines the pointer shapes the editor can ask for, the keys its canvas tells apart, and the
 * canvas modifier flags.
 */
namespace Clap.Core;

/// <summary>What the editor asks the pointer to be.</summary>
public enum EditorCursor
{
    Arrow,
    Crosshair,
    OpenHand,
    ClosedHand,
    IBeam,
    ResizeTopLeft,
    ResizeTopRight,
    ResizeBottomLeft,
    ResizeBottomRight,
    ResizeLeft,
    ResizeRight,
    ResizeTop,
    ResizeBottom,
}

public enum CanvasKey
{
    Other,
    Space,
    Escape,
    Delete,
    Left,
    Right,
    Down,
    Up,
    Return,
    Character,
}

/// <summary>
/// Each modifier is a distinct bit, so Shift | Ctrl is 5 and fits in one value; Ctrl is 4 here but
/// 1 in EditorModifiers.
/// </summary>
[Flags]
public enum CanvasModifiers
{
    None = 0,
    Shift = 1,
    Alt = 2,
    Ctrl = 4,
}
