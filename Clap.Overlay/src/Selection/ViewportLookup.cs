using Clap.Core;

namespace Clap.Overlay.Selection;

/// <summary>
/// A viewport lookup has a shape (Option): no adapter for this app at all, an adapter still probing, or a finished answer.
/// </summary>
public abstract record ViewportLookup
{
    /// <summary>No adapter for this app: silence, so the rule (c) ladder moves straight on.</summary>
    public sealed record None : ViewportLookup;

    /// <summary>Still probing: the ladder holds one frame and asks again, rather than guessing.</summary>
    public sealed record NotYet : ViewportLookup;

    /// <summary>The answer: one viewport's rect (desktop space) plus the scroll area its adapter reaches.</summary>
    public sealed record Found(CGRect Rect, ViewportScroll? Scroll = null) : ViewportLookup;
}
