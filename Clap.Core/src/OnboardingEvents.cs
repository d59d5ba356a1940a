using System;
using System.Collections.Generic;

namespace Clap.Core;

/// <summary>
/// Names for how the onboarding panels went: that they showed, what the person clicked, and
/// how far through they got. Kept apart from the panels themselves so the naming has one place
/// to read and the panels hold nothing but what is on screen.
///
/// Nothing recorded here says what was captured, what was named or what the clipboard held —
/// only that a panel appeared, and what the person did about it.
/// </summary>
public static class OnboardingEvents
{
    /// <summary>
    /// These strings are the event names as they leave the app; renaming one splits its history
    /// into two events.
    /// </summary>
    public const string WelcomeShown = "welcome shown";
    public const string WelcomeStep = "welcome step";
    public const string WelcomeDone = "welcome done";
    public const string FirstCapturePrompt = "first capture prompt";
    public const string MenuOpened = "menu opened";

    /// <summary>
    /// Any reason other than the two named ones reports as "settings", so a new enum value lands
    /// there unless it gets its own arm.
    /// </summary>
    public static string Raw(WelcomeReason reason) => reason switch
    {
        WelcomeReason.FirstLaunch => "first_launch",
        WelcomeReason.Relaunch => "relaunch",
        _ => "settings",
    };

    /// <summary>
    /// Any other result reports as "timed_out", which is also what a nudge is reported as.
    /// </summary>
    public static string Raw(FirstCaptureResult result) => result switch
    {
        FirstCaptureResult.Shown => "shown",
        FirstCaptureResult.Captured => "captured",
        FirstCaptureResult.Dismissed => "dismissed",
        _ => "timed_out",
    };

    /// <summary>The steps that are reported; null for any other kind.</summary>
    public static string? Raw(WelcomeContent.StepKind kind) => kind switch
    {
        WelcomeContent.StepKind.PinTray => "tray",
        WelcomeContent.StepKind.SignIn => "sign_in",
        WelcomeContent.StepKind.Trial => "trial",
        WelcomeContent.StepKind.Chrome => "chrome",
        _ => null,
    };

    public static AnalyticsEvent Shown(WelcomeReason reason) => new(
        WelcomeShown, new Dictionary<string, object> { ["reason"] = Raw(reason) });

    /// <summary>
    /// The step is the raw name from Raw(StepKind), never the enum, so unreported kinds must be
    /// filtered out before this.
    /// </summary>
    public static AnalyticsEvent Step(string step, bool done) => new(
        WelcomeStep, new Dictionary<string, object> { ["step"] = step, ["action"] = done ? "done" : "clicked" });

    public static AnalyticsEvent Done(double seconds) => new(
        WelcomeDone, new Dictionary<string, object> { ["seconds"] = WholeSeconds(seconds) });

    public static AnalyticsEvent Prompt(FirstCaptureResult result, double seconds) => new(
        FirstCapturePrompt, new Dictionary<string, object>
        {
            ["result"] = Raw(result),
            ["seconds"] = WholeSeconds(seconds),
        });

    public static AnalyticsEvent Menu(bool first) => new(
        MenuOpened, new Dictionary<string, object> { ["first"] = first });

    /// <summary>
    /// Negative seconds, such as from a clock set back, become 0 and fractions are dropped: 2.9
    /// gives 2, -1.5 gives 0.
    /// </summary>
    public static int WholeSeconds(double seconds) => (int)Math.Floor(Math.Max(0, seconds));
}
