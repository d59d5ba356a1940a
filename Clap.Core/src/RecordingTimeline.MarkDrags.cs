using System;
using System.Collections.Generic;

namespace Clap.Core;

/// <summary>
/// Interactive timeline editing over a recording.
/// </summary>
public sealed partial class RecordingTimeline
{
	/// <summary>
	/// One click in progress.
	/// </summary>
	private abstract partial record Drag
	{
		/// <summary>
		/// Marks pressed: who they are and where each stands now.
		/// </summary>
		public sealed partial record MoveMark : Drag;

		/// <summary>
		/// A bound pressed, with the sampled spans of the marks that bind,
		/// <paramref name="Left"/> selecting whether it is the start that
		/// follows the mouse.
		/// </summary>
		public sealed record ResizeMark(IReadOnlyDictionary<Guid, (double Start, double End)> Spans, bool Left,
			double DownSource, Guid Pressed, CGPoint Down, bool Moved) : Drag;

		/// <summary>
		/// The bounds pressed: <paramref name="DownY"/> and
		/// <paramref name="From"/> are the rows' own coordinates.
		/// </summary>
		public sealed record ResizeMarksRow(double DownY, double From) : Drag;

		/// <summary>
		/// The edge drag of an existing selection of marks: <paramref name="DownY"/>
		/// and <paramref name="From"/> are the rows' own coordinates.
		/// </summary>
		public sealed record ScrollMarks(double DownY, double From) : Drag;

		/// <summary>
		/// A command gesture in progress: the press point and what the press
		/// landed on.
		/// </summary>
		public sealed record Command(CGPoint At, Hit Hit) : Drag;

		/// <summary>
		/// A rectangle selection: <paramref name="Zooms"/> and
		/// <paramref name="Clips"/> are the keys the rectangle spans;
		/// <paramref name="InZooms"/> tells whether it was dragged among zooms.
		/// </summary>
		public sealed record MarqueeDrag(Marquee Marquee, IReadOnlySet<Guid> Zooms, IReadOnlySet<Guid> Clips,
			bool InZooms) : Drag;
	}

	/// <summary>
	/// The memoised layout, one per generation and presentation mode.
	/// </summary>
	private sealed record Lanes(int Generation, bool Held, int[] Numbers, int[][] ByLane, Guid[] Ids, double[] Starts,
		double[] Ends);

	/// <summary>
	/// What a click landed on.
	/// </summary>
	public abstract partial record Hit
	{
		/// <summary>
		/// The playhead.
		/// </summary>
		public sealed partial record Playhead : Hit;
	}
}
