/*
 * Builds the wording and buttons for Studio prompts: the dialog shown when a gated feature is
 * refused, the reply to Start trial, the trial ending and ended notices, and the reply to Check
 * again. `Content.Make` picks one dialog by testing, in order, sign-in state, whether the licence
 * is current, a trial on offer, and whether a trial has ended. `TrialMomentNow` takes the end
 * stamps already announced, so the caller must store them and pass them back to keep a notice from
 * repeating. Each `Action` gets its button text from `Label` and its event name from `EventName`.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// What the Get Studio dialogs and notices say and offer.
public static class AllAccessPrompt
{
    /// The plan an option buys, or `null` for one that buys none.
    public static StudioBilling? Billing(Action action) => action switch
    {
        Action.GetMonthly => StudioBilling.Monthly,
        Action.GetYearly => StudioBilling.Yearly,
        _ => null,
    };

    /// The things a user can press from a dialog, so the label and the event name are written once.
    public enum Action { GetMonthly, GetYearly, SignIn, CheckAgain, StartTrial, Manage }

    /// The two ways to buy Studio, monthly then yearly.
    public static readonly IReadOnlyList<Action> GetStudio = new[] { Action.GetMonthly, Action.GetYearly };

    /// How long a notice stays on screen.
    public const double Seconds = 10;

    /// <summary>
    /// The display time that every answer from `CheckAgainNotice` carries; none of them uses
    /// `Seconds`.
    /// </summary>
    public const double SecondsAfterHover = 4;

    /// `$59/year`, on its own so a price lives in one place.
    public const string StudioPrice = "$59/year";

    /// The trial notices: one as the trial is about to end, one once it has.
    public enum TrialMoment { Ending, Ended }

    /// <summary>
    /// Only the `Card` variant names a price after the free days. For example, 7 days with `Card`
    /// gives "7 days free, then $59/year. Cancel anytime."
    /// </summary>
    public static string TrialTerms(int days, TrialVariant variant)
        => variant == TrialVariant.Card
            ? $"{days} days free, then {StudioPrice}. Cancel anytime."
            : $"Try Studio free for {days} days. No card needed.";

    /// The option's button.
    public static string Label(Action action) => action switch
    {
        Action.GetMonthly => "$8/month",
        Action.GetYearly => StudioPrice,
        Action.SignIn => "Sign In",
        Action.StartTrial => "Try Free",
        Action.Manage => "Manage or Cancel",
        _ => "Check Again",
    };

    /// The event name an option reports under, so a change is compared by what the user did.
    public static string EventName(Action action) => action switch
    {
        Action.GetMonthly => "getStudio",
        Action.GetYearly => "getStudio",
        Action.SignIn => "signIn",
        Action.StartTrial => "startTrial",
        Action.Manage => "manage",
        _ => "checkAgain",
    };

    /// What the user is asked to do from a dialog.
    public sealed record Content(string Title, string Detail, IReadOnlyList<Action> Actions)
    {
        /// <summary>
        /// `Actions` is compared element by element and in order, so two contents built from
        /// separate arrays holding the same actions count as equal.
        /// </summary>
        public bool Equals(Content? other)
            => other is not null && Title == other.Title && Detail == other.Detail && Actions.SequenceEqual(other.Actions);

        /// <summary>
        /// Only the action count is hashed, which agrees with `Equals` because equal sequences have
        /// equal counts. Contents that differ only in which actions they hold share a hash but
        /// still compare unequal.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(Title, Detail, Actions.Count);

        public static Content Make(
            LicenceFeature feature,
            bool signedIn,
            string? email,
            Licence? licence,
            DateTime? now = null,
            int trialDays = 0,
            string? name = null,
            TrialVariant trialVariant = TrialVariant.NoCard)
        {
            // A caller's `name` replaces the feature's display name in the title of every dialog
            // below except the signed-out Cloud one.
            var named = (name ?? feature.DisplayName()) + " is included with Clap Studio";
            // A signed-out Cloud request gets the free-account pitch with Sign In only, even when
            // `trialDays` is above zero.
            if (feature == LicenceFeature.Cloud && !signedIn)
            {
                return new Content(
                    "Share links are free with a Clap account",
                    "Sign in: 100 MB for images. Studio: up to 1 TB, videos too.",
                    new[] { Action.SignIn });
            }

            // When signed out, the caller's `trialDays` decides whether a trial is offered; once
            // signed in, the licence decides.
            if (!signedIn)
            {
                // With no trial days, Sign In comes first, then monthly, then yearly.
                return trialDays > 0
                    ? TrialOffer(named, trialDays, trialVariant, signedIn: false)
                    : new Content(
                        named,
                        "Sign in to use your plan or UI8 All-Access. Yearly saves 38%.",
                        new Action[] { Action.SignIn }.Concat(GetStudio).ToArray());
            }

            // A missing licence and a licence that is not current both lead to the same retry
            // dialog, before any trial or plan wording is chosen.
            if (licence is null || !licence.IsCurrent(now))
            {
                return new Content(
                    "Couldn’t check your plan",
                    "Connect to the internet, then check again.",
                    new[] { Action.CheckAgain });
            }

            // The trial length here comes from the licence and ignores `trialDays`.
            var days = licence.TrialDaysOnOffer;
            if (days > 0)
            {
                return TrialOffer(named, days, licence.TrialVariant, signedIn: true);
            }

            // Both answers offer Check Again and then the buy options; only the detail differs. A
            // null `email` reads as "Your account".
            return licence.TrialEnded(now)
                ? new Content(
                    named,
                    "Your Studio trial has ended. Yearly saves 38%.",
                    new[] { Action.CheckAgain }.Concat(GetStudio).ToArray())
                : new Content(
                    named,
                    (email ?? "Your account") + " is on the Free plan. Yearly saves 38%.",
                    new[] { Action.CheckAgain }.Concat(GetStudio).ToArray());
        }

        /// The offer of a free trial, with the ways to buy Studio before it.
        public static Content TrialOffer(string title, int days, TrialVariant variant, bool signedIn)
            => new Content(
                title,
                signedIn
                    ? TrialTerms(days, variant) + " Screenshots stay free."
                    : variant == TrialVariant.Card
                        ? $"Sign in to try Studio: {days} days free, then {StudioPrice}. Cancel anytime."
                        : $"Try Studio free for {days} days: sign in, no card needed. Screenshots stay free.",
                GetStudio.Concat(new[] { Action.StartTrial }).ToArray());
    }

    /// What the user's press on Start trial says once the result is in.
    public static (string Title, string Detail, IReadOnlyList<Action> Actions)? TrialStartSays(
        Account.TrialStart result, System.Globalization.CultureInfo? culture = null)
    {
        // Any result type without a case here falls to `default` and yields `null`.
        switch (result)
        {
            case Account.TrialStart.Started s:
                // The end date is shown in local time, formatted with the caller's culture or else
                // the current culture.
                var ends = Account.LongDate(s.Ends.ToLocalTime(), culture ?? System.Globalization.CultureInfo.CurrentCulture);
                // The `Card` variant adds the renewal price after the end date; the other variant
                // ends the sentence at the date.
                return (
                    "Your Studio trial has started",
                    "Recording, the video editor, scrolling capture and Copy Text, until " + ends +
                        (s.Variant == TrialVariant.Card ? ". Then $59/year unless you cancel." : ""),
                    Array.Empty<Action>());
            // The checkout reply names the day count from the result and the yearly price.
            case Account.TrialStart.Checkout c:
                return (
                    "Continue in your browser",
                    $"Add a card to start your {c.Days} free days: $0 today, then {StudioPrice} unless you cancel.",
                    Array.Empty<Action>());
            case Account.TrialStart.Used:
                return (
                    "You’ve had your Studio trial",
                    "Each account and each computer gets one. Screenshots stay free.",
                    GetStudio);
            // An account that already has a plan is offered Check Again before the buy options.
            case Account.TrialStart.Paid:
                return (
                    "This account has a plan of its own",
                    "Check your plan again, or get Studio.",
                    new[] { Action.CheckAgain }.Concat(GetStudio).ToArray());
            case Account.TrialStart.Off:
                return (
                    "The Studio trial isn’t on offer right now",
                    "Screenshots stay free. Yearly saves 38%.",
                    GetStudio);
            case Account.TrialStart.Unavailable:
                return (
                    "Couldn’t start your trial",
                    "Clap’s service can’t be reached right now. Try again in a moment.",
                    Array.Empty<Action>());
            // Reached for any result not matched above.
            default:
                return null;
        }
    }

    /// The trial notice a licence asks for now, or `null` when there is none or it was already shown.
    public static (TrialMoment Moment, Content Content)? TrialMomentNow(
        Licence? licence, DateTime now, DateTime? endingSaidFor, DateTime? endedSaidFor, TimeZoneInfo? zone = null)
    {
        // No notice without a current licence.
        if (licence is null || !licence.IsCurrent(now)) return null;

        // Only a trial with a future `Until` qualifies, and only when that exact end stamp has not
        // yet been announced. If the end date moves, the notice can fire again.
        if (licence.Tier == LicenceTier.Trial && licence.Until is { } until && until > now
            && endingSaidFor != until)
        {
            var left = Account.TrialDaysLeft(until, now, zone);
            // A value of 0 reads "today" and a value of 1 reads "tomorrow"; larger values give no
            // ending notice.
            if (left <= 1)
            {
                var title = left == 0 ? "Your Studio trial ends today" : "Your Studio trial ends tomorrow";
                // A trial that renews warns about the charge and offers only Manage; one that does
                // not renew offers the buy options.
                var say = licence.TrialRenews
                    ? "Then Studio continues at $59/year on your card. Cancel before then if you don’t want it."
                    : "Get Studio to keep recording, editing videos and capturing whole pages.";
                return (TrialMoment.Ending, new Content(title, say,
                    licence.TrialRenews ? new[] { Action.Manage } : GetStudio));
            }
        }

        // Reached whenever no ending notice was returned. For example, a trial that ended 15 days
        // ago gives `null`, while one that ended 14 days ago and was not yet announced gives the
        // ended notice.
        if (licence.TrialEnded(now) && licence.Trial?.Ends is { } ended
            && endedSaidFor != ended
            && (now - ended).TotalDays <= 14)
        {
            return (TrialMoment.Ended, new Content(
                "Your Studio trial has ended",
                "Screenshots stay free. Get Studio to keep recording and editing videos.",
                GetStudio));
        }
        return null;
    }

    /// The one-line answer to Check again, or `null` when the dialog itself is the answer.
    public static (string Title, string Detail, double Seconds)? CheckAgainNotice(
        LicenceFeature feature, bool allowedNow, Account.Refresh result, bool signedIn)
    {
        // Success is tested first, so a feature that is allowed now is reported as on whatever the
        // refresh returned.
        if (allowedNow)
            return ("Studio is on", feature.DisplayName() + " is ready: try it again", SecondsAfterHover);
        // Only a failed refresh while still refused reports the connection problem.
        if (result is Account.Refresh.Unavailable)
            return ("Couldn’t reach Clap’s service", "Check your connection, then try again", SecondsAfterHover);
        // A signed-in user whose refresh went through but is still refused is told they remain on
        // Free.
        if (signedIn)
            return ("Still on the Free plan", "Get Studio, or connect UI8 All-Access in Settings, then check again", SecondsAfterHover);
        // When signed out, the dialog itself is the answer, so no notice is returned.
        return null;
    }
}
