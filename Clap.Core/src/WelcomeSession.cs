using System;
using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// <summary>
/// One showing of the welcome panel, kept apart from the window so its reporting has one place
/// to be read and one place to be tested: the panel is reported shown once, each click on a
/// step is reported, a step that becomes done while the panel is open is reported once, and
/// closing is reported once with how long the panel was open.
///
/// The window supplies the two things that cannot live here: the wall clock, and where the
/// report goes.
/// </summary>
public sealed class WelcomeSession
{
    WelcomeReason reason;
    Func<DateTime> now;
    Action<AnalyticsEvent> send;
    /// <summary>
    /// Read once in the constructor, so the reported duration runs from construction, not from
    /// Start.
    /// </summary>
    readonly DateTime shownAt;
    /// <summary>
    /// Steps already done when the panel opened; their later done state is never reported.
    /// </summary>
    readonly HashSet<string> doneBefore;
    readonly HashSet<string> reportedDone = [];
    bool started;

    public WelcomeSession(WelcomeReason reason, Func<DateTime> now, Action<AnalyticsEvent> send)
    {
        this.reason = reason;
        this.now = now;
        this.send = send;
        shownAt = now();
        doneBefore = [];
    }

    public WelcomeReason Reason => reason;

    /// <summary>Whether the session has finished. Only the first <see cref="Finish"/> is
    /// reported, so a panel that closes twice cannot be counted twice.</summary>
    public bool IsDone { get; private set; }

    /// <summary>The panel is shown. Anything the person has already ticked is set down first, so
    /// coming back to a finished list does not look like something was just done.</summary>
    public void Start(IEnumerable<WelcomeContent.Step> steps)
    {
        // Only the first Start records doneBefore and reports Shown; later calls are ignored.
        if (started) return;
        started = true;
        foreach (var step in steps)
            if (step.IsDone && OnboardingEvents.Raw(step.Kind) is { } raw) doneBefore.Add(raw);
        send(OnboardingEvents.Shown(reason));
    }

    public void Clicked(WelcomeContent.StepKind kind)
    {
        if (OnboardingEvents.Raw(kind) is { } raw)
            send(OnboardingEvents.Step(raw, done: false));
    }

    /// <summary>Run this each time the list is rebuilt. A step that turns into done since the
    /// panel opened is reported once — its kind is in <see cref="reportedDone"/> after that.</summary>
    public void Update(IEnumerable<WelcomeContent.Step> steps)
    {
        foreach (var step in steps)
        {
            if (!step.IsDone) continue;
            if (OnboardingEvents.Raw(step.Kind) is not { } raw) continue;
            // Add returning false means this kind was already reported done in this session.
            if (doneBefore.Contains(raw) || !reportedDone.Add(raw)) continue;
            send(OnboardingEvents.Step(raw, done: true));
        }
    }

    public void Finish()
    {
        // Finish reports only once, whatever calls it.
        if (IsDone) return;
        IsDone = true;
        send(OnboardingEvents.Done((now() - shownAt).TotalSeconds));
    }
}
