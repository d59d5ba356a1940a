using Clap.Core;

namespace Clap.Overlay.Selection;

/// <summary>Answers which in-app viewport lies under a point of a window.</summary>
public interface IViewportFinder
{
    ViewportLookup Find(CGPoint point, WindowChoice window);

    /// <summary>
    /// A default no-op, so finders with nothing to restore need not implement it.
    /// </summary>
    public void RestoreApps()
    {
    }
}
