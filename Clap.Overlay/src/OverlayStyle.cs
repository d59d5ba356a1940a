/*
 * Bit flags for an overlay window's behaviors, one bit per member.
 */
namespace Clap.Overlay;

[Flags]
public enum OverlayStyle
{
    /// <summary>
    /// Styles combine by OR, so NoActivate | ExcludeFromCapture is 5.
    /// </summary>
    None = 0,
    NoActivate = 1,
    ClickThrough = 2,
    ExcludeFromCapture = 4,
    Activates = 8,
    FollowsPointer = 16,
}
