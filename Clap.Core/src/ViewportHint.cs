namespace Clap.Core;

/// What the client reports about the viewport between its captures.
public abstract record ViewportHint {
    public sealed record Off
        : ViewportHint;

    public sealed record Searching
        : ViewportHint;

    /// The window found, with its size.
    public sealed record Found(
        int Width,
        int Height)
        : ViewportHint;

    /// <summary>
    /// The search ended without a window.
    /// </summary>
    public sealed record None
        : ViewportHint;

    /// <summary>
    /// The client lacks the access it needs to find the window.
    /// </summary>
    public sealed record NeedsAccess
        : ViewportHint;

    /// <summary>
    /// A viewport that scrolls, with its size as reported.
    /// </summary>
    public sealed record Scrolls(
        int Width,
        int Height)
        : ViewportHint;

    /// A failure, and why.
    public sealed record Problem(
        string Why)
        : ViewportHint;

    public sealed record Chrome
        : ViewportHint;
}
