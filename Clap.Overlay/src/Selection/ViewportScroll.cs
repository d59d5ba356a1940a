namespace Clap.Overlay.Selection;

/// <summary>
/// A viewport's scroll area: a Ready target a scroll begins on, a visible Problem the caller says something about OR a Chrome scrollbar thumb the app supports.
/// </summary>
public abstract record ViewportScroll
{
    /// <summary>A scrollable canvas: Scroll gestures step the adapter named here.</summary>
    public sealed record Ready(object Target) : ViewportScroll;

    /// <summary>Nothing to scroll: the Message goes straight to the statement surface.</summary>
    public sealed record Problem(string Message) : ViewportScroll;

    /// <summary>A native scrollbar thumb the app shows.</summary>
    public sealed record Chrome : ViewportScroll;
}
