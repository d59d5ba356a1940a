using System;
using System.Collections.Generic;

namespace Clap.Core;

public sealed partial class RecordingTimeline
{
    /// <summary>One span kind, endpoint or slow motion speed at a time.</summary>
    private abstract partial record Drag
    {
        /// <summary>An arrow tip, dragged one way to move it and the other to stretch it.</summary>
        public sealed partial record ClipEdge : Drag;

        /// <summary>A slow motion span, dragged by the middle to carry it whole.</summary>
        public sealed record MoveSlowMo(
            Guid Id,
            int Clip,
            double Start,
            double Length,
            double DownX,
            double PointsPerSecond,
            EditSequence.PlacedClip Base,
            double? PlayheadMoment)
            : Drag;

        /// <summary>A slow motion span's arrow tip: stretch it, or slow the whole thing.</summary>
        public sealed record ResizeSlowMo(
            Guid Id,
            int Clip,
            bool Left,
            double Edge,
            double EdgeTime,
            double DownX,
            double PointsPerSecond,
            EditSequence.PlacedClip Base,
            double? PlayheadMoment)
            : Drag;

        /// <summary>
        /// A press on a clip that has not yet moved; DownX keeps where the pointer went down, so
        /// later movement can be measured from it.
        /// </summary>
        public sealed record PressClip(Guid Id, double DownX) : Drag;

        /// <summary>
        /// A clip being carried; Grab keeps the pointer's offset into the clip so it does not jump
        /// under the pointer.
        /// </summary>
        public sealed record MoveClip(Guid Id, double Grab) : Drag;

        public sealed partial record MoveMark(
            IReadOnlyDictionary<Guid, (double Start, double End)> Spans,
            double DownSource,
            bool Moved,
            Guid Pressed,
            CGPoint Down,
            double Grab)
            : Drag;
    }
}
