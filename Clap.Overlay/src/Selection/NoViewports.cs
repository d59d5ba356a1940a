using Clap.Core;

namespace Clap.Overlay.Selection;

/// <summary>The Selector default: no adapters, nothing answers.</summary>
public sealed class NoViewports : IViewportFinder
{
    /// <summary>
    /// Always None, never NotYet, so the ladder never waits a frame on this finder.
    /// </summary>
    public ViewportLookup Find(CGPoint point, WindowChoice window) => new ViewportLookup.None();

    /// <summary>
    /// Shared instance, since the finder holds no state.
    /// </summary>
    public static readonly NoViewports Instance = new();
}
