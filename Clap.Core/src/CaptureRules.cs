using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// <summary>
/// The rules for following a capture shortcut - which step a press lands on.
///
/// A timer always starts; otherwise a press reads against what is already on
/// screen or running: a selection, a grab, a recording or a scroll.
/// </summary>
public static class CaptureRules
{
    /// <summary>The steps the current state asks for, in the order to run them.</summary>
    public static IReadOnlyList<CaptureStep> Steps(CaptureKind kind, State state)
    {
        // A timer running out is its own act - let it be, whatever is pending.
        if (kind == CaptureKind.Timer || kind == CaptureKind.LongTimer)
            return new[] { new CaptureStep.Start(kind) };

        // The very same kind again is a cancel, never an abandoned-and-restarted act.
        if (state.Selecting is { } selecting)
        {
            // Only the same kind pressed again ends the selection outright; nothing else is
            // started.
            if (selecting == kind) return new[] { (CaptureStep)new CaptureStep.CancelSelection() };

            // The cancel goes first so the selection is gone before any later step of the same
            // press runs.
            var steps = new List<CaptureStep> { new CaptureStep.CancelSelection() };
            // Another kind: cancel the selection, then take the press as if nothing were being selected.
            var decided = state with { Selecting = null };
            // Recursing with Selecting cleared still applies the grab, recording and scroll rules
            // that follow.
            steps.AddRange(Steps(kind, decided));
            return steps.ToArray();
        }

        // Grabbing is tested after a selection, so a press during both still cancels the selection
        // first.
        if (state.Grabbing)
        {
            // While grabbing, a press keeps its other steps but starts nothing new.
            return Steps(kind, state with { Grabbing = false }).Where(step => step is not CaptureStep.Start).ToArray();
        }

        // A second start of the same mode stops that mode instead of adding a second one:
        // of a recording - one at a time, both formats - and of a scroll, which follows the
        // cursor forever and would otherwise stack a picture for every press after.
        if (kind.IsRecording())
            return state.Recorder switch
            {
                Recorder.Idle => new[] { (CaptureStep)new CaptureStep.Start(kind) },
                Recorder.Starting => new[] { (CaptureStep)new CaptureStep.CancelRecordingStart() },
                _ => new[] { (CaptureStep)new CaptureStep.StopRecording() },
            };
        // A scroll press with none under way falls through and starts one.
        if (kind.IsScrolling() && state.ScrollingBusy)
            return new[] { (CaptureStep)new CaptureStep.CancelScrolling() };

        // No selection, grab or running mode applies, so the press simply starts its kind.
        return new[] { (CaptureStep)new CaptureStep.Start(kind) };
    }

    /// <summary>What the app is doing that a shortcut press reads against.</summary>
    public sealed record State
    {
        /// <summary>The kind whose selection is on screen, if any.</summary>
        public CaptureKind? Selecting { get; init; }
        /// <summary>
        /// While true, a press yields no Start step, only its cancels and stops.
        /// </summary>
        public bool Grabbing { get; init; }

        /// <summary>Where the recording stands, if one is running.</summary>
        public Recorder Recorder { get; init; } = Recorder.Idle;

        /// <summary>A scroll capture is under way.</summary>
        public bool ScrollingBusy { get; init; }
    }

    /// <summary>Where a recording stands - they are begun and stopped one at a time.</summary>
    public enum Recorder
    {
        Idle,
        /// <summary>Begun, not yet confirmed.</summary>
        Starting,
        /// <summary>
        /// Any state other than Idle or Starting is treated as running, so a press stops it.
        /// </summary>
        Recording,
    }
}
