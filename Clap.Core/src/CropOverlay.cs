namespace Clap.Core;

/// <summary>
/// The drawing of the crop box, as values instead of calls: the geometry lives here, the views
/// paint it, and the tests hold it. All in view points; the box's points are turned into view
/// points by the caller's mapping.
/// </summary>
public static class CropOverlay
{
	/// <summary>
	/// How far from an edge a press still grabs that edge, in view points.
	/// </summary>
	public const double Reach = 10;

	/// <summary>
	/// Bracket arms reach CornerLength along each edge and edge marks EdgeLength, both capped by
	/// the selection's size in Chrome; Thickness is every bar's width.
	/// </summary>
	public const double CornerLength = 18, EdgeLength = 24, Thickness = 4;
	public const double DimAlpha = 0.55, EdgeAlpha = 0.9;
	public const double ThirdsAlpha = 0.5, ThirdsWidth = 0.75;
	public const double ShadowAlpha = 0.55, ShadowBlur = 3;
	public const double CaptionFontSize = 11, CaptionHeight = 20, CaptionPad = 8, CaptionAlpha = 0.65;

	/// <summary>
	/// The selection's rect in view points: the box's corners through the mapping, ordered so the
	/// width and height are never negative.
	/// </summary>
	public static CGRect ViewRect(CGRect box, Func<CGPoint, CGPoint> toView)
	{
		// Only two opposite corners are mapped; a mapping that flips an axis swaps them, which the
		// Min and Abs below undo.
		var a = toView(new CGPoint(box.MinX, box.MinY));
		var b = toView(new CGPoint(box.MaxX, box.MaxY));
		return new CGRect(
			System.Math.Min(a.X, b.X),
			System.Math.Min(a.Y, b.Y),
			System.Math.Abs(b.X - a.X),
			System.Math.Abs(b.Y - a.Y));
	}

	/// <summary>
	/// The corner brackets' rects (two bars of <see cref="Thickness"/> per corner, inside the selection,
	/// reaching up to <see cref="CornerLength"/> along each edge) and, when there's room, the four edge
	/// midpoint marks.
	/// </summary>
	public static List<CGRect> Chrome(CGRect r)
	{
		var arm = Thickness;
		// Capped at half the side so opposing brackets meet at most in the middle: a 20×30
		// selection gets arms of 10, not 18.
		var reach = System.Math.Min(CornerLength, System.Math.Min(r.Width / 2, r.Height / 2));
		var brackets = new List<CGRect>();
		foreach (var (cx, cy, sx, sy) in new (double, double, double, double)[]
		         {
			         (r.MinX, r.MinY, 1, 1), (r.MaxX, r.MinY, -1, 1),
			         (r.MinX, r.MaxY, 1, -1), (r.MaxX, r.MaxY, -1, -1)
		         })
		{
			// The horizontal arm, then the vertical: together an L standing on its corner.
			brackets.Add(new CGRect(sx > 0 ? cx : cx - reach, sy > 0 ? cy : cy - arm, reach, arm));
			// For a negative sign the bar is shifted back by its own length, so every bracket
			// stays inside the selection.
			brackets.Add(new CGRect(sx > 0 ? cx : cx - arm, sy > 0 ? cy : cy - reach, arm, reach));
		}

		// A third of the shorter side: at 24 or less a mark would crowd the brackets, and under 8
		// points none are drawn, e.g. a 21-point-high selection gives 7 and no marks.
		var mark = System.Math.Min(EdgeLength, System.Math.Min(r.Width / 3, r.Height / 3));
		if (mark >= 8)
		{
			brackets.Add(new CGRect(r.MidX - mark / 2, r.MinY, mark, arm));
			brackets.Add(new CGRect(r.MidX - mark / 2, r.MaxY - arm, mark, arm));
			brackets.Add(new CGRect(r.MinX, r.MidY - mark / 2, arm, mark));
			brackets.Add(new CGRect(r.MaxX - arm, r.MidY - mark / 2, arm, mark));
		}

		return brackets;
	}

	/// <summary>
	/// The size caption: centred on the selection's top edge, a gap inside it when the selection has
	/// room for it, otherwise a gap above it.
	/// </summary>
	public static CGRect CaptionPill(CGRect r, double textWidth)
	{
		// Eight points of padding each side of the text, with the same 8 kept clear of the
		// selection's sides.
		var w = textWidth + 16;
		var h = CaptionHeight;
		var gap = 8.0;
		// Fits inside only if the height holds the pill, an edge mark's length and the gap; a
		// 100-point selection with a 40-point-wide text fits, one 40 high does not.
		var above = r.Height >= h + EdgeLength + gap && r.Width >= w + 2 * 8;
		return new CGRect(
			CGMath.Rounded(r.MidX - w / 2),
			above ? r.MinY + 4 + gap : r.MinY - h - gap,
			w,
			h);
	}

	/// <summary>
	/// What's under the mouse: the nearest corner within 12 points first, then the nearest edge
	/// within <see cref="Reach"/> (along the selection's span), then the inside (Move); nothing
	/// outside the selection.
	/// </summary>
	public static CropBox.Grip? GripAt(CGPoint v, CGRect box, Func<CGPoint, CGPoint> toView)
	{
		var rect = ViewRect(box, toView);
		// The corners first: a point on an edge near a corner is read as that corner.
		CropBox.Grip? cornerGrip = null;
		var nearestCorner = double.PositiveInfinity;
		foreach (var g in CropBox.Grip.All)
		{
			if (!g.IsCorner)
				continue;
			var p = toView(CropBox.Point(g, box));
			// The nearest corner wins, so in a tiny selection where several corners lie within 12
			// points the grab still goes to one.
			var d = Annotation.Hypot(p.X - v.X, p.Y - v.Y);
			if (d < nearestCorner)
			{
				nearestCorner = d;
				cornerGrip = g;
			}
		}

		// 12 is wider than Reach, so near a corner the corner is taken ahead of either edge.
		if (cornerGrip.HasValue && nearestCorner <= 12)
			return cornerGrip.Value;

		CropBox.Grip? edgeGrip = null;
		var nearestEdge = double.PositiveInfinity;
		foreach (var g in CropBox.Grip.All)
		{
			if (g.IsCorner)
				continue;
			var p = toView(CropBox.Point(g, box));
			// The edge spans the whole selection; the corner squares claim their own corners only.
			if (g.X != 0 && v.Y >= rect.MinY && v.Y <= rect.MaxY && System.Math.Abs(p.X - v.X) <= Reach &&
			    System.Math.Abs(p.X - v.X) < nearestEdge)
			{
				nearestEdge = System.Math.Abs(p.X - v.X);
				edgeGrip = g;
			}

			if (g.Y != 0 && v.X >= rect.MinX && v.X <= rect.MaxX && System.Math.Abs(p.Y - v.Y) <= Reach &&
			    System.Math.Abs(p.Y - v.Y) < nearestEdge)
			{
				nearestEdge = System.Math.Abs(p.Y - v.Y);
				edgeGrip = g;
			}
		}

		if (edgeGrip.HasValue)
			return edgeGrip.Value;
		// Past Reach from every edge, only a point inside the view rect moves the box; outside it
		// there is no grip.
		return rect.Contains(v) ? CropBox.Grip.Move : null;
	}

	/// <summary>
	/// The cursor for a grip: a resize's direction comes from where the grip's point lies against the
	/// rect's middle, not from the grip itself; Move shows a hand, closed while dragging; nothing under
	/// the mouse shows the crosshair.
	/// </summary>
	public static CropCursor Cursor(CropBox.Grip? grip, CGRect box, Func<CGPoint, CGPoint> toView,
		bool dragging = false)
	{
		if (!grip.HasValue)
			return CropCursor.Crosshair;
		if (grip.Value == CropBox.Grip.Move)
			return dragging ? CropCursor.ClosedHand : CropCursor.OpenHand;

		var rect = ViewRect(box, toView);
		var p = toView(CropBox.Point(grip.Value, box));
		// Half a point of slack keeps a midpoint grip centred on an axis from reading as left or
		// right through rounding.
		var left = p.X < rect.MidX - 0.5;
		var right = p.X > rect.MidX + 0.5;
		var below = p.Y > rect.MidY + 0.5;
		var above = p.Y < rect.MidY - 0.5;
		// Names follow the box's own corners: a point further down in view points maps to the
		// box's top.
		if (left && below)
			return CropCursor.ResizeTopLeft;
		if (right && below)
			return CropCursor.ResizeTopRight;
		if (left && above)
			return CropCursor.ResizeBottomLeft;
		if (right && above)
			return CropCursor.ResizeBottomRight;
		if (left)
			return CropCursor.ResizeLeft;
		if (right)
			return CropCursor.ResizeRight;
		// Neither left nor right: a top or bottom edge, chosen by the same flipped vertical
		// reading.
		return below ? CropCursor.ResizeTop : CropCursor.ResizeBottom;
	}

	/// <summary>
	/// The size caption's text ("width × height"), rounded to whole screen points.
	/// </summary>
	public static string Caption(CGRect box) =>
		string.Create(System.Globalization.CultureInfo.InvariantCulture,
			$"{(int)CGMath.Rounded(box.Width)} × {(int)CGMath.Rounded(box.Height)}");
}
