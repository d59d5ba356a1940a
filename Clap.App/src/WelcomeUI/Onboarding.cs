using Microsoft.UI.Dispatching;
using System.Text.Json.Nodes;
using Clap.App.SettingsUI;
using Clap.Core;
using Clap.Platform;

namespace Clap.App.WelcomeUI;

/// <summary> Arms and coordinates Welcome and the first-capture prompt. </summary>
public static class Onboarding
{
	static DispatcherQueueTimer? tick;
	static bool menuReported;

	public static bool FirstLaunch { get; private set; }
	public static WelcomeSession? Session { get; private set; }
	public static FirstCapturePrompt? Prompt { get; private set; }
	public static event Action? Changed;

	static DispatcherQueue UI => AppController.Shared.UI;

	public static void Start( )
	{
		FirstLaunch = Services.Settings.NoteLaunch( );

		// The capture event can arrive off the UI thread, and the prompt, timers and windows it
		// touches belong to the dispatcher queue, so the handler is marshalled there.
		AnalyticsFeature.CaptureTaken += ( ) => UI.TryEnqueue(CaptureTaken);
		RegisterTestCommands( );
	}

	public static void Shown( WelcomeReason reason, IEnumerable<WelcomeContent.Step> steps )
	{
		Session = new WelcomeSession(reason, ( ) => DateTime.UtcNow, AnalyticsFeature.Capture);
		Session.Start(steps);

		// Users who have already captured get the session but no prompt or nudge timer.
		if ( Services.Settings.TookCapture )
			return;

		Prompt = new FirstCapturePrompt(( ) => DateTime.UtcNow) { Report = ( result, seconds ) => AnalyticsFeature.Capture(OnboardingEvents.Prompt(result, seconds)) };
		Prompt.Show( );
		Platform.Log.Info("welcome", $"first capture prompt shown ({OnboardingEvents.Raw(reason)})");

		// One repeating timer serves every Welcome showing; creating it again would stack Tick
		// handlers and nudge more than once a second.
		if ( tick is null )
		{
			tick = UI.CreateTimer( );
			tick.Interval = TimeSpan.FromSeconds(1);
			tick.IsRepeating = true;
			tick.Tick += ( _, _ ) => Tick( );
		}
		tick.Start( );
	}

	static void Tick( )
	{
		// Stops the timer once the prompt is captured, dismissed or absent, so it only runs while
		// a capture is awaited.
		if ( Prompt is not { IsWaiting: true } )
		{
			tick?.Stop( );
			return;
		}

		if ( Prompt.Tick( ) )
		{
			Platform.Log.Info("welcome", "no capture yet: nudged");
			Changed?.Invoke( );
		}
	}

	/// <summary> A life of the try step, for Welcome to draw; <c>null</c> while the prompt isn't live. </summary>
	public static WelcomeContent.TryState? TryState( )
	{
		if ( Prompt is not { } prompt )
			return null;

		var look = prompt.Current switch
		{
			FirstCapturePrompt.Phase.Waiting => (WelcomeContent.TryLook?) WelcomeContent.TryLook.Waiting,
			FirstCapturePrompt.Phase.Nudged => WelcomeContent.TryLook.Nudged,
			FirstCapturePrompt.Phase.Captured => WelcomeContent.TryLook.Captured,
			_ => null
		};

		// Phases without a look yield null, hiding the try step.
		return look is { } shown ? new WelcomeContent.TryState(shown, Shortcut()?.name) : null;
	}

	/// <summary> How the try step names its keys, from the first that isn't already taken. </summary>
	static (CaptureKind kind, string name)? Shortcut( )
		=> WelcomeContent.FirstShortcut(Services.Shortcuts, kind => !AppController.Shared.TakenHotKeys.Contains(kind));

	public static void Clicked( WelcomeContent.StepKind kind ) => Session?.Clicked(kind);

	/// <summary> Pins the tray. While the tray would only hide the pin, asks to drag the icon out instead. </summary>
	public static void KeepTrayVisible( )
	{
		Clicked(WelcomeContent.StepKind.PinTray);

		// Promote returns false when pinning can't surface the icon, so the user is told how to
		// drag it out by hand.
		if ( !TrayPin.Promote( ) )
			CaptureService.Notice?.Invoke("Drag Clap’s icon onto the taskbar", "Click ^ next to the clock, then drag Clap’s icon out of it");

		Changed?.Invoke( );
	}

	public static void TakeScreenshot( )
	{
		// With no free shortcut, falls back to a plain screenshot; the empty name is never read.
		var (kind, _) = Shortcut( ) ?? (CaptureKind.Screen, "");
		Coordinator.Perform(kind);
	}

	public static void Finish( )
	{
		Prompt?.Dismiss( );
		Session?.Finish( );
        
		// Persisted so Welcome isn't offered as a first-run flow again.
		Services.Settings.Welcomed = true;
		Log.Info("welcome", "welcomed");
	}

	/// <summary> The window went; an unfinished prompt stays to finish in the tray. </summary>
	public static void Closed( ) => Prompt?.Dismiss( );

	/// <summary> The tray callout's sole fire, so it can't soil a session. </summary>
	public static void MenuOpened( )
	{
		TrayCalloutWindow.Dismiss( );

		// Reports only the first menu opening per run; OpenedMenu then tells analytics whether it
		// was the first ever.
		if ( menuReported )
			return;

		menuReported = true;

		var settings = Services.Settings;

		AnalyticsFeature.Capture(OnboardingEvents.Menu(!settings.OpenedMenu));
		settings.OpenedMenu = true;
	}

	static void CaptureTaken( )
	{
		var settings = Services.Settings;
		// Read before the flag is set below, so it records whether this capture is the user's
		// first ever rather than the first since the prompt appeared.
		var countsAsFirst = !settings.TookCapture;

		settings.TookCapture = true;

		if ( Prompt?.Captured( ) == true )
		{
			Log.Info("welcome", "first capture: confirmed");
			Changed?.Invoke( );

			// Holds the confirmed state on screen for ConfirmFor before finishing and closing
			// Welcome, so the user sees the done look first.
			var window = UI.CreateTimer( );
			window.Interval = FirstCapturePrompt.ConfirmFor;
			window.IsRepeating = false;
			window.Tick += ( _, _ ) =>
			{
				Finish( );
				WelcomeWindow.Opened?.Close( );

				TrayCalloutWindow.Dismiss( );
			};
			window.Start( );

			return;
		}

		/* No prompt purely for upgraders, or when Welcome met them. */
		if ( countsAsFirst && !settings.Welcomed )
		{
			Session?.Finish( );

			settings.Welcomed = true;
			TrayCalloutWindow.Dismiss( );

			Platform.Log.Info("welcome", "first capture: welcomed");
		}
	}

	static void RegisterTestCommands( )
	{
		if ( !TestControl.Enabled )
			return;

		TestControl.Register("onboarding.state", _ => new JsonObject
		{
			["firstLaunch"] = FirstLaunch,
			["welcomed"] = Services.Settings.Welcomed,
			["tookCapture"] = Services.Settings.TookCapture,
			["openedMenu"] = Services.Settings.OpenedMenu,
			["session"] = Session is { } live ? OnboardingEvents.Raw(live.Reason) : null,
			["sessionDone"] = Session?.IsDone,
			["prompt"] = Prompt?.Current.ToString( ),
			["shortcut"] = Shortcut( )?.name,
			["trayPinned"] = TrayPin.IsPinned( ),
			["trayPromotable"] = TrayPin.CanPromote,
			["callout"] = TrayCalloutWindow.State( )
		});

		/* Skips the user's reading time, so a test can watch the timer tick by. */
		TestControl.Register("onboarding.wait", json =>
		{
			// Defaults to 21 seconds when no value is given; Tick runs at once so the phase change
			// shows without waiting a second.
			Prompt?.SkipAhead(TimeSpan.FromSeconds(json["seconds"]?.GetValue<double>( ) ?? 21d));
			Tick( );
			return (JsonNode?) Prompt?.Current.ToString( );
		});
		TestControl.Register("onboarding.keepVisible", _ => { KeepTrayVisible( ); return (JsonNode?) TrayPin.IsPinned( ); });

		TestControl.Register("callout.show", _ => { TrayCalloutWindow.Show( ); return (JsonNode?) TrayCalloutWindow.State( ); });
		TestControl.Register("callout.close", _ => { TrayCalloutWindow.Dismiss( ); return (JsonNode?) true; });
	}
}
