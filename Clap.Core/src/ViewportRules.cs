using System.Collections.Immutable;

namespace Clap.Core;

/// The rules of framing a screen recording: which accessibility node's frame, clipped
/// to the window, becomes the viewport. A ScrollArea always qualifies; a WebArea only
/// when its parent is not a ScrollArea and it lies within the window; a Group only as a
/// pane that spans enough of the window's width and height without filling it.
public static class ViewportRules
{
	/// A candidate must cover at least this share of the window's area.
	public const double MinShare = 0.25;

	/// The shares of the window's width and height a Group must span to count as a pane.
	public const double PaneWidth = 0.30;
	/// <summary>
	/// A Group spans at least 30 % of the window's width and 40 % of its height; on a 1000 × 800
	/// window that is 300 × 320.
	/// </summary>
	public const double PaneHeight = 0.40;

	/// Inset tolerance, in points: a node 2 pt outside the window is still "the window".
	internal const double Slack = 2.0;

	/// A chosen node: its index in the list and its frame clipped to the window.
	public readonly record struct Choice(int Index, CGRect Rect);

	/// Best pass-1 candidate or null: the first big candidate in chain order that is not
	/// a Group and covers less than 97 % of the window; failing that, the first big
	/// candidate of any kind.
	public static Choice? Choose(IReadOnlyList<ViewportNode> chain, CGRect window)
	{
		Choice? fallback = null;
		for (int i = 0; i < chain.Count; i++)
		{
			var node = chain[i];
			// The next entry in the chain is treated as this node's parent, so the chain runs from
			// the innermost node outward.
			var parent = i + 1 < chain.Count ? (ViewportNode?)chain[i + 1] : null;
			if (!IsCandidate(node, parent, window)) continue;
			var rect = node.Frame.Intersection(window);
			if (!Big(rect, window)) continue;
			// A non-Group covering 97 % or more of the window is held back as a fallback, so a
			// node that merely repeats the window loses to a real pane found later in the chain.
			if (node.Role != ViewportRole.Group && Area(rect) < Area(window) * 0.97)
				return new Choice(i, rect);
			// Only the first big candidate is kept as fallback; later ones never replace it.
			fallback ??= new Choice(i, rect);
		}
		return fallback;
	}

	/// Best pass-2 candidate or null: the big candidate with the largest clipped area,
	/// non-Group areas weighted by 1.15; on a tie the earlier one stays.
	public static Choice? Largest(IReadOnlyList<(ViewportNode node, ViewportNode? parent)> nodes, CGRect window)
	{
		(Choice choice, double score)? best = null;
		for (int i = 0; i < nodes.Count; i++)
		{
			var (node, parent) = nodes[i];
			if (!IsCandidate(node, parent, window)) continue;
			var rect = node.Frame.Intersection(window);
			if (!Big(rect, window)) continue;
			// The 1.15 weight lets a ScrollArea or WebArea of 100 000 pt² (score 115 000) beat a
			// Group of up to 115 000 pt².
			var score = Area(rect) * (node.Role == ViewportRole.Group ? 1.0 : 1.15);
			// Strictly greater scores replace the best, so on a tie the earlier node stays.
			if (best is { score: var s } && score <= s) continue;
			best = (new Choice(i, rect), score);
		}
		return best?.choice;
	}

	/// Whether a node may frame the viewport: at least 40 × 40, touching the window (with
	/// slack), and of a qualifying role.
	internal static bool IsCandidate(ViewportNode node, ViewportNode? parent, CGRect window)
	{
		var rect = node.Frame;
		// Growing the window by the slack on every side lets a frame that overhangs it by up to 2
		// pt still count as inside it.
		var windowSlack = window.InsetBy(-Slack, -Slack);
		if (!(rect.Width >= 40 && rect.Height >= 40 && windowSlack.Intersects(rect))) return false;
		// Containment is checked against the grown window, not the real one, so a 2 pt overhang
		// still passes.
		var withinWindow = windowSlack.Contains(rect);
		return node.Role switch
		{
			ViewportRole.ScrollArea => true,
			ViewportRole.WebArea => parent is not { Role: ViewportRole.ScrollArea } && withinWindow,
			ViewportRole.Group => withinWindow
				&& rect.Width >= window.Width * PaneWidth
				&& rect.Height >= window.Height * PaneHeight
				&& Area(rect) < Area(window) * 0.97,
			_ => false,
		};
	}

	/// The corners a rect shares with the window, within the tolerance — indices
	/// [0] top-left, [1] top-right, [2] bottom-right, [3] bottom-left.
	public static bool[] SharedCorners(CGRect rect, CGRect window, double tolerance = 1.5)
	{
		bool Near(double a, double b) => Math.Abs(a - b) <= tolerance;
		var onLeft = Near(rect.MinX, window.MinX);
		var onRight = Near(rect.MaxX, window.MaxX);
		var onTop = Near(rect.MinY, window.MinY);
		var onBottom = Near(rect.MaxY, window.MaxY);
		// The order matches the index layout in the summary above; callers rely on it.
		return [onTop && onLeft, onTop && onRight, onBottom && onRight, onBottom && onLeft];
	}

	/// <summary>
	/// An empty intersection is a null rect, which must be rejected before its size is read.
	/// </summary>
	internal static bool Big(CGRect rect, CGRect window) =>
		!rect.IsNull && rect.Width >= 40 && rect.Height >= 40 && Area(rect) >= Area(window) * MinShare;

	internal static double Area(CGRect r) => r.Width * r.Height;
}
