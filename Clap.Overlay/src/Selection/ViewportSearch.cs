using Clap.Core;

namespace Clap.Overlay.Selection;

/// The automation tree rules for the selection module: the element under
/// the pointer, or else the largest area in the window.
public static class ViewportSearch
{
    /// The longest the reading of the window's descendants may take, in all.
    public static readonly TimeSpan SearchTime = TimeSpan.FromSeconds(0.33);

    public const int MaxDepth = 60;
    public const int MaxElements = 400;
    public const int MaxSearchDepth = 12;

    /// <summary>
    /// Big means at least 40 by 40 and a quarter of the window's area; for an 800 by 600 window,
    /// 120000 square units.
    /// </summary>
    public static bool Big(CGRect rect, CGRect window)
        => !rect.IsNull && rect.Width >= 40 && rect.Height >= 40 && rect.Width * rect.Height >= window.Width * window.Height * 0.25;

    /// <summary>
    /// The sizeable elements under `point`, one for each level, with their
    /// nodes, deepest first.
    /// </summary>
    public static List<(IViewportElement Element, ViewportNode Node)> Chain(IViewportElement window, CGPoint point, CGRect frame)
    {
        var chain = new List<(IViewportElement, ViewportNode)>();
        var current = window;
        for (var depth = 0; depth < MaxDepth; depth++)
        {
            (IViewportElement Element, ViewportNode Node)? best = null;
            // The last matching child wins, taken as the topmost of overlapping siblings.
            foreach (var child in current.Children())
            {
                if (child.Node is { } node && node.Frame.Contains(point)
                    && Big(node.Frame.Intersection(frame), frame))
                    best = (child, node);
            }
            // The walk ends at the first level with no big child under the point, or after 60
            // levels.
            if (best is not { } deepest) break;
            chain.Add(deepest);
            current = deepest.Element;
        }
        // Reversed so the innermost element comes first.
        chain.Reverse();
        return chain;
    }

    /// <summary>
    /// The window's elements breadth-first, with their parents' nodes, within
    /// the time and count limits. Scrollable and document elements are not
    /// descended into.
    /// </summary>
    public static List<(IViewportElement Element, ViewportNode Node, ViewportNode? Parent)> Descendants(IViewportElement window, CGRect frame, TimeSpan? time = null)
    {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        var deadline = time ?? SearchTime;
        var result = new List<(IViewportElement, ViewportNode, ViewportNode?)>();
        var queue = new Queue<(IViewportElement, ViewportNode?, int)>();
        foreach (var child in window.Children())
            queue.Enqueue((child, null, 1));
        // Whichever limit comes first stops the walk: 400 elements or the time allowed, 330 ms by
        // default.
        while (queue.Count > 0 && result.Count < MaxElements && watch.Elapsed < deadline)
        {
            var (element, parent, depth) = queue.Dequeue();
            // Unreadable or offscreen elements are dropped along with everything below them.
            if (element.Node is not { } node) continue;
            result.Add((element, node, parent));
            // Elements outside the frame are kept but not opened, and nothing below depth 12 is
            // opened.
            if (depth >= MaxSearchDepth || !node.Frame.Intersects(frame)
                || node.Role is ViewportRole.ScrollArea or ViewportRole.WebArea) continue;
            foreach (var child in element.Children())
                queue.Enqueue((child, node, depth + 1));
        }
        return result;
    }

    /// <summary>
    /// The frame of the viewport under `point`, or else of the window's main area.
    /// </summary>
    public static CGRect? Find(IViewportElement window, CGPoint point, CGRect frame, TimeSpan? searchTime = null)
        => OnTheWay(window, point, frame) is { } way ? way.Frame
            : MainArea(window, frame, searchTime) is { } main ? main.Frame : null;

    /// The element and clipped frame the rules choose from the chain under
    /// `point`; nothing when they choose none.
    public static (IViewportElement Element, CGRect Frame)? OnTheWay(IViewportElement window, CGPoint point, CGRect frame)
    {
        var chain = Chain(window, point, frame);
        var nodes = new List<ViewportNode>();
        nodes.AddRange(chain.Select(m => m.Node));
        // The index refers to the chain, which matches the node list one for one.
        if (ViewportRules.Choose(nodes, frame) is { } chosen
            && Clip(chosen.Rect, frame) is { } rect)
            return (chain[chosen.Index].Element, rect);
        return null;
    }

    /// The element and clipped frame of the largest area the rules choose
    /// from the window's descendants; nothing when there is none.
    public static (IViewportElement Element, CGRect Frame)? MainArea(IViewportElement window, CGRect frame, TimeSpan? searchTime = null)
    {
        var elements = Descendants(window, frame, searchTime);
        var rules = new List<(ViewportNode Node, ViewportNode? Parent)>();
        rules.AddRange(elements.Select(e => (e.Node, e.Parent)));
        if (ViewportRules.Largest(rules, frame) is { } largest
            && Clip(largest.Rect, frame) is { } rect)
            return (elements[largest.Index].Element, rect);
        return null;
    }

    /// The rectangle in whole units, clipped to the frame; nothing when
    /// nothing is left.
    private static CGRect? Clip(CGRect rect, CGRect frame)
    {
        // Rounded to whole units before clipping so the result sits on whole pixels.
        var clipped = rect.Integral.Intersection(frame);
        return clipped is { IsNull: false, IsEmpty: false } ? clipped : null;
    }
}
