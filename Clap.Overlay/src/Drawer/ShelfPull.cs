namespace Clap.Overlay.Drawer;

using Clap.Overlay.Scratch;
using Clap.Core;

/// <summary>
/// A signal from the grabber: a drag's movement and its end, or a click.
/// </summary>
public abstract record ShelfPull
{
    /// <summary>The cursor keeps dragging: the drawer follows the touch by this much.</summary>
    public sealed record Moved(double Dy) : ShelfPull;

    /// <summary>The finger lifted: the drag's speed decides the drawer's fate.</summary>
    public sealed record Ended(double Velocity) : ShelfPull;

    /// <summary>A plain click.</summary>
    public sealed record Click : ShelfPull;

    /// <summary>A click on the grabber itself, without a drag.</summary>
    public sealed record GrabberClick : ShelfPull;
}
