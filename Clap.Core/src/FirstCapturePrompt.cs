using System;

namespace Clap.Core;

/// <summary>
/// The first-capture prompt's state, kept apart from the window so its timing — a nudge after
/// twenty seconds, two and a half seconds for the confirmation — has one place to be read and
/// one place to be tested.
/// </summary>
public sealed class FirstCapturePrompt
{
    /// <summary>
    /// Tick compares against this, so a prompt moves to Nudged only on the first Tick at or after
    /// twenty seconds.
    /// </summary>
    public static readonly TimeSpan NudgeAfter = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan ConfirmFor = TimeSpan.FromSeconds(2.5);

    /// <summary>
    /// Injected so tests can drive time; SkipAhead gives the same effect by moving shownAt back.
    /// </summary>
    Func<DateTime> now;
    DateTime shownAt;

    public FirstCapturePrompt(Func<DateTime> now) => this.now = now;

    /// <summary>What the panel should be showing right now. Starts out idle.</summary>
    public Phase Current { get; private set; }

    /// <summary>Whether the prompt is waiting on the person, nudged or not.</summary>
    public bool IsWaiting => Current is Phase.Waiting or Phase.Nudged;

    /// <summary>How long the prompt has been showing.</summary>
    public double Seconds => (now() - shownAt).TotalSeconds;

    public enum Phase { Idle, Waiting, Nudged, Captured, Dismissed }

    /// <summary>Where each outcome is reported, with the seconds the prompt had been showing.</summary>
    public Action<FirstCaptureResult, double>? Report { get; set; }

    public void Show()
    {
        // Showing again while waiting keeps the original start time and sends no second Shown
        // report.
        if (IsWaiting) return;
        shownAt = now();
        Current = Phase.Waiting;
        Report?.Invoke(FirstCaptureResult.Shown, 0);
    }

    /// <summary>Returns true once, when the prompt has waited long enough to be nudged.</summary>
    public bool Tick()
    {
        // Only Waiting can become Nudged, so this fires once per showing; a nudged prompt still
        // waits for a capture or a dismissal.
        if (Current != Phase.Waiting || now() - shownAt < NudgeAfter) return false;
        Current = Phase.Nudged;
        Report?.Invoke(FirstCaptureResult.TimedOut, Seconds);
        return true;
    }

    /// <summary>
    /// Moving the start earlier makes the prompt look older: skipping 20 seconds makes the next
    /// Tick nudge.
    /// </summary>
    public void SkipAhead(TimeSpan time) => shownAt -= time;

    /// <summary>Returns false if the prompt is not waiting any more.</summary>
    public bool Captured()
    {
        // Captured and Dismissed are final until Show, so each showing reports at most one of
        // them.
        if (!IsWaiting) return false;
        Current = Phase.Captured;
        Report?.Invoke(FirstCaptureResult.Captured, Seconds);
        return true;
    }

    public void Dismiss()
    {
        if (!IsWaiting) return;
        Current = Phase.Dismissed;
        Report?.Invoke(FirstCaptureResult.Dismissed, Seconds);
    }
}
