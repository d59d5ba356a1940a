using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Clap.Core;

/// <summary>
/// What the welcome window shows after a new install: the setup steps, the
/// try-it block and the shortcuts that are on.
/// </summary>
public static class WelcomeContent {
	public const double Width = 480;
	public const string PrintScreenNote = "Print Screen still opens the Snipping Tool.";

	public enum StepKind { PinTray, SignIn, Chrome, Camera, Microphone, Trial }

	public sealed record Step(StepKind Kind, bool IsDone, string Detail);

	public enum TryLook { Waiting, Nudged, Captured }

	public sealed record TryState(TryLook Look, string? Keys);

	public sealed record State(
		bool? TrayPinned, string? Email, string? Plan, string? ChromeExtension,
		bool ChromeInstalled = false,
		bool? CameraAllowed = null, bool? MicrophoneAllowed = null,
		int TrialDays = 0, DateTime? TrialUntil = null,
		TrialVariant TrialVariant = TrialVariant.NoCard,
		bool TrayPromotable = false,
		TryState? Try = null);

	/// <param name="seen">Steps already shown once. A permission that is
	/// already given stays out of the list, unless its step was shown before:
	/// then it stays, marked as on, so a list does not empty itself after you
	/// do everything.</param>
	public static IReadOnlyList<Step> Steps(State state, ISet<StepKind>? seen = null) {
		// Tray and sign-in always come first; the other steps are added only when they apply.
		var steps = new List<Step> {
			new(StepKind.PinTray, state.TrayPinned == true,
				state.TrayPinned == true ? "Visible, next to the clock."
				: state.TrayPromotable ? "Windows hides new icons under ^."
				: "Drag it from under ^ onto the taskbar, or turn it on in Taskbar Settings."),
			new(StepKind.SignIn, state.Email is not null,
				state.Email is { } email ? email + (state.Plan is { } p ? " · " + p : "")
				: "Optional: share links for free."),
		};

		// A started trial shows as done; otherwise the offer stays in the
		// list for as long as there is a trial to offer.
		if (state.TrialUntil is { } until)
			steps.Add(new(StepKind.Trial, true, $"Started: Studio until {Account.LongDate(until.ToLocalTime(), CultureInfo.CurrentCulture)}."));
		else if (state.TrialDays > 0)
			steps.Add(new(StepKind.Trial, false,
				state.TrialVariant == TrialVariant.Card
					? $"Recording, video editing and scrolling capture: {state.TrialDays} days free, then $59/year. Cancel anytime."
					: $"{state.TrialDays} days of recording, the video editor and scrolling capture. No card."));

		// A null extension leaves the Chrome step out entirely.
		if (state.ChromeExtension is not null)
			steps.Add(new(StepKind.Chrome, state.ChromeInstalled,
				state.ChromeInstalled ? "Added." : "Capture whole scrolling pages."));

		// Recording needs both permissions, and an app that records as part
		// of a workflow approves them as it goes — so the list must be able
		// to notice.
		foreach ((StepKind kind, bool? allowed, string what) in
			new (StepKind, bool?, string)[] { (StepKind.Camera, state.CameraAllowed, "camera"), (StepKind.Microphone, state.MicrophoneAllowed, "microphone") }) {
			// Null means the permission state is unknown, so the step stays out rather than
			// guessing either way.
			if (allowed is not { } ok) continue;
			// An allowed permission shows only if its step was shown before; with no seen set it
			// never shows, so a permission that was on from the start never appears.
			if (ok && seen?.Contains(kind) != true) continue;
			steps.Add(new(kind, ok, ok ? "On." : $"Windows keeps desktop apps from your {what}."));
		}

		// Marked after the permission checks, so a step first listed as refused stays listed, as
		// on, once allowed; everything listed this time counts as seen.
		if (seen is not null) foreach (var step in steps) seen.Add(step.Kind);
		return steps;
	}

	/// <summary>Title, button label, and a symbol glyph for each step.</summary>
	public static (string Title, string Button, string Symbol) Words(StepKind kind, bool trayPromotable = false) => kind switch {
		StepKind.Trial => ("Try Clap Studio free", "Start Free Trial", "\uE734"),
		StepKind.PinTray => ("Keep Clap’s icon visible", trayPromotable ? "Keep Visible" : "Taskbar Settings…", "\uE718"),
		StepKind.SignIn => ("Sign in to Clap", "Sign In…", "\uE77B"),
		StepKind.Chrome => ("Chrome extension", "Add to Chrome…", "\uEA86"),
		StepKind.Camera => ("Camera access", "Privacy Settings…", "\uE714"),
		_ => ("Microphone access", "Privacy Settings…", "\uE720"),
	};

	/// <summary>The settings page for the camera or the microphone step, so
	/// "Privacy Settings…" opens the one that was refused.</summary>
	public static string PrivacyPage(StepKind kind) => kind == StepKind.Camera
		? "ms-settings:privacy-webcam" : "ms-settings:privacy-microphone";

	/// <summary>Only the shortcuts that are on, each with its name, so the
	/// note is about this person's settings rather than Clap's defaults.</summary>
	public static IReadOnlyList<(string Display, string Name)> StartingShortcuts(Shortcuts shortcuts) =>
		new (CaptureKind Kind, string Name)[] {
			(CaptureKind.Screen, "Screen"), (CaptureKind.Region, "Region"), (CaptureKind.RecordScreen, "Record"),
		}.Select(k => (Display: shortcuts.Combo(k.Kind)?.Display, k.Name)).Where(k => k.Display is not null)
			.Select(k => ((string, string))(k.Display!, k.Name)).ToArray();

	/// <summary>
	/// The shortcut to put in the try-it sentence: the first of Region,
	/// Screen and Window that is set and usable right now. Region first,
	/// because a full screen is what Print Screen already gets.
	/// </summary>
	public static (CaptureKind Kind, string Keys)? FirstShortcut(Shortcuts shortcuts, Func<CaptureKind, bool> usable) {
		// Order is the preference: a kind that is set but not usable gives way to the next, and
		// null means none of the three can be used right now.
		foreach (var kind in new[] { CaptureKind.Region, CaptureKind.Screen, CaptureKind.Window }) {
			if (shortcuts.Combo(kind) is not { } combo) continue;
			if (!usable(kind)) continue;
			return (kind, combo.Display);
		}
		return null;
	}

	/// <summary>
	/// Order matters: Captured is checked before Keys, so a capture with no shortcut still reads as
	/// done. A null TryState falls to the last arm, with no button.
	/// </summary>
	public static (string Title, string Detail, string? Button) TryWords(TryState? t) => t switch {
		{ Look: TryLook.Captured } => ("That’s your first screenshot", "Copied, and saved in Pictures › Clap.", null),
		// No usable shortcut to put in that sentence, so the button starts
		// the same thing the hotkeys would.
		{ Keys: null } => ("Try your first screenshot", "Drag over anything on screen to capture it.", "Take a Screenshot"),
		{ Keys: { } keys, Look: TryLook.Nudged } =>
			("Try your first screenshot", $"{HowToPress(keys)}, then drag over anything. Or start one here.", "Take a Screenshot"),
		_ => ("Try your first screenshot", "Press it anywhere, then drag over what you want.", null),
	};

	/// <summary>Putting down a shortcut's keys is how you press it, so the button says it; "Region" is not a verb anyone does to their keyboard.</summary>
	public static string HowToPress(string keys) {
		// LastIndexOf starts one char before the end, so a trailing '+' is read as the key itself:
		// "Ctrl++" gives last 4, "Hold Ctrl, press +". A lone "+" skips the search and reads
		// "Press +".
		var last = keys.Length > 1 ? keys.LastIndexOf('+', keys.Length - 2) : -1;
		// Zero means the only '+' is the first character, as in "+A", so it is read as one key
		// rather than an empty held part.
		return last <= 0
			? $"Press {keys}"
			: $"Hold {string.Join(" and ", keys[..last].Split('+'))}, press {keys[(last + 1)..]}";
	}

	public sealed class Actions {
		public Action ShowTaskbarSettings { get; set; } = () => { };
		public Action KeepTrayVisible { get; set; } = () => { };
		public Action TakeScreenshot { get; set; } = () => { };
		public Action SignIn { get; set; } = () => { };
		public Action AddToChrome { get; set; } = () => { };
		public Action StartTrial { get; set; } = () => { };
		/// <summary>Called with the step's own Kind, Camera or Microphone.</summary>
		public Action<StepKind> ShowPrivacySettings { get; set; } = _ => { };
		public Action Done { get; set; } = () => { };
	}

	/// <param name="seen">Steps already shown once — see <see cref="Steps"/>.</param>
	public static SettingsForm Form(State state, Actions actions, Shortcuts shortcuts, ISet<StepKind>? seen = null) {
		var form = new SettingsForm();
		form.Title("Welcome to Clap", "Screenshots and recordings for Windows.");

		if (state.Try is { } tryState) {
			var (title, detail, button) = TryWords(tryState);
			// No keys once captured: the first screenshot is done, so the shortcut no longer needs
			// showing.
			form.TryIt(title, tryState.Look == TryLook.Captured ? null : tryState.Keys, detail,
				tryState.Look,
				button is null ? null : new SettingsControl.Button("welcome.takeScreenshot", button, actions.TakeScreenshot));
		}

		// Steps adds to seen as it runs, so building the form once marks every listed step as
		// shown.
		form.Group(Steps(state, seen).Select(step => {
			var (title, buttonTitle, symbol) = Words(step.Kind, state.TrayPromotable);
			// "PinTray" gives "welcome.pintray"; the keys stay the same whatever the culture, and
			// are unique because each kind appears at most once.
			var key = "welcome." + step.Kind.ToString().ToLowerInvariant();
			// The default arm covers Camera and Microphone only, passing the step's own kind so
			// PrivacyPage opens the matching page.
			var action = step.Kind switch {
				StepKind.PinTray => state.TrayPromotable ? actions.KeepTrayVisible : actions.ShowTaskbarSettings,
				StepKind.SignIn => actions.SignIn,
				StepKind.Chrome => actions.AddToChrome,
				StepKind.Trial => actions.StartTrial,
				_ => () => actions.ShowPrivacySettings(step.Kind),
			};
			SettingsControl control = step.IsDone
				? new SettingsControl.Check(key, "Done")
				: new SettingsControl.Button(key, buttonTitle, action);
			return new SettingsRow(key, title, step.Detail, control, new SettingsIcon.Glyph(symbol));
		}));

		form.Keys(StartingShortcuts(shortcuts), PrintScreenNote);
		// Passed positionally; what the three flags mean is set by SettingsControl.Button.
		form.Primary(new SettingsControl.Button("welcome.getStarted", "Get Started", actions.Done, true, false, true));
		return form;
	}
}
