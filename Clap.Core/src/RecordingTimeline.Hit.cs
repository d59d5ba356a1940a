using System;

namespace Clap.Core;

/// The video editor's timeline strip.
public sealed partial class RecordingTimeline
{
    /// What one frame's look over a row is. Records, so `Equals`, `GetHashCode`, and
    /// `ToString` come from their data instead of being hand-rolled per class.
    public abstract partial record Hit
    {
        /// The row is empty.
        public sealed partial record EmptyMarksRow : Hit;

        /// A mark's body or one of its two ends.
        public sealed record MarksRowEdge : Hit;

        /// One of the over/under toggles.
        public sealed record MarksKnob : Hit;

        /// Over the busy bar.
        public sealed record Nothing : Hit;
    }

    /// One placed span on the marks row, decided: where it starts over the piece it
    /// would be on (`Piece.ClipIndex` disambiguates when the same mark spans both), and
    /// whether it is selected or closest to the pointer.
    public readonly record struct ShownMarkBar(
        VideoMark Mark,
        EditSequence.Piece Piece,
        CGRect Rect,
        CGRect Drawn,
        bool Selected,
        bool Hot,
        int HotEnd,
        bool Dragged,
        bool Lifted)
    {
        /// (Id, Clip) — the handle `MarksRow` keys its selection edge by.
        public (Guid, int) Key => (Mark.Id, Piece.ClipIndex);
    }

    /// One thing the strip offers an accessibility client: its name, where it is,
    /// whether it is a button, and what a press does.
    public sealed record AccessibleElement(string Label, CGRect Frame, bool IsButton,
        Func<bool> Press);
}
