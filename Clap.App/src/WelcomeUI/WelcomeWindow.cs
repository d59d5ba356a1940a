using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

using WinRT.Interop;
using System.Threading.Tasks;
using Windows.Foundation;
using Clap.Core;
using static Clap.Core.SettingsContext;
using static Clap.Core.WelcomeContent;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Win32;
using Windows.Win32.Foundation;
using Clap.App.SettingsUI;
using Clap.Platform;

namespace Clap.App.WelcomeUI;

/// <summary>
/// The first-run, shortcuts and onboarding window. Uses the shared WinUI <see cref="FormView"/> renderer so its fields match the rest of Clap's settings UI.
/// </summary>
public sealed class WelcomeWindow : Window
{
	public nint Hwnd => WindowNative.GetWindowHandle(this);
	static WelcomeWindow? s_shared;
	readonly AppWindow _appWindow;
	readonly Grid _root = new() { RequestedTheme = ElementTheme.Dark };
	readonly Border _content = new();
	readonly ScrollViewer _scroller = new()
	{
		HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
		VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
		HorizontalScrollMode = ScrollMode.Disabled
	};
	readonly Border _footer = new() { Padding = new Thickness(24, ScreenMargin, 24, 20), BorderThickness = new Thickness(0, 1, 0, 0) };
	FrameworkElement? _primary;
	readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromSeconds(1) };

	/// <summary>The step kinds the Welcome form has seen while this window is open.</summary>
	readonly HashSet<StepKind> _seen = new();
	readonly Actions _actions;
	State? _state;
	bool _placed;
	double _fittedScale;
	const double ScreenMargin = 16;
	const double FormWidth = 480;
	const string ChromeStoreUrl = "https://chromewebstore.google.com/detail/pfmhdjmfmianiicjhfiidgbdhbigklem";
	/// <summary>The single Welcome window, if one is open, for the automation hook.</summary>
	public static WelcomeWindow? Opened => s_shared;

	/// <summary>Opens the window unless it has been welcomed before (automatic first-run welcome only).</summary>
	public static void ShowIfNew()
	{
		// Once the user has been welcomed, the automatic first-run path never shows the window
		// again; Show still opens it on request.
		if (Services.Settings.Welcomed) return;
		// Under test control the window appears only when CLAP_TEST_WELCOME is set to 1.
		if (TestControl.Enabled && Environment.GetEnvironmentVariable("CLAP_TEST_WELCOME") != "1") return;
		Log.Info("welcome", "first run: showing Welcome");
		Show(Onboarding.FirstLaunch ? WelcomeReason.FirstLaunch : WelcomeReason.Relaunch);
		TrayCalloutWindow.Show();
	}

	/// <summary>Shows the window, or presents the one already open.</summary>
	public static WelcomeWindow Show(WelcomeReason reason = WelcomeReason.Settings)
	{
		// Only one Welcome window exists at a time; a second request brings the open one forward
		// instead of building another.
		if (s_shared is { } existing) { existing.Present(); return existing; }
		Onboarding.Shown(reason, WelcomeContent.Steps(ReadState(), null));
		var window = new WelcomeWindow();
		s_shared = window;
		window.Present();
		return window;
	}

	WelcomeWindow()
	{
		Title = "Welcome to Clap";
		SystemBackdrop = new MicaBackdrop();
		ExtendsContentIntoTitleBar = true;
		_appWindow = AppWindow;
		_appWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Clap.ico"));
		SettingsWindow.StyleCaptionButtons(_appWindow.TitleBar);

		if (_appWindow.Presenter is OverlappedPresenter presenter) { presenter.IsResizable = false; presenter.IsMaximizable = false; presenter.IsMinimizable = false; }
		_actions = new Actions
		{
			ShowTaskbarSettings = () => { Onboarding.Clicked(StepKind.PinTray); ShellOps.Open("ms-settings:taskbar"); },
			KeepTrayVisible = Onboarding.KeepTrayVisible,
			TakeScreenshot = Onboarding.TakeScreenshot,
			SignIn = () => { Onboarding.Clicked(StepKind.SignIn); (SettingsHooks.SignIn ?? AccountFeature.SignInInBrowser)(); },
			StartTrial = () => { Onboarding.Clicked(StepKind.Trial); (SettingsHooks.StartTrial ?? AccountFeature.StartTrial)("welcome"); },
			AddToChrome = () => { Onboarding.Clicked(StepKind.Chrome); ShellOps.Open(ChromeStoreUrl); },
			ShowPrivacySettings = kind => ShellOps.Open(WelcomeContent.PrivacyPage(kind)),
			Done = () => { Log.Info("welcome", "get started"); Onboarding.Finish(); Close(); }
		};

		// A transparent strip over the title bar's top edge, to drag the window by.
		var dragStrip = new Border { Height = 32, VerticalAlignment = VerticalAlignment.Top, Background = new SolidColorBrush(Colors.Transparent) };

		_scroller.Content = _content;
		_root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
		_root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		_footer.BorderBrush = FormView.Res("DividerStrokeColorDefaultBrush");
		Grid.SetRow(_footer, 1);
		_root.Children.Add(_scroller);
		_root.Children.Add(_footer);
		_root.Children.Add(dragStrip);
		SetTitleBar(dragStrip);

		AutomationProperties.SetAutomationId(_root, "welcome.root");
		Content = _root;
		_root.Loaded += (_, _) =>
		{
			Refresh();
			// Moving to a screen with another scale changes the room height and the pixel width,
			// so the window is fitted again.
			_root.XamlRoot.Changed += (_, _) => { if (Math.Abs(_root.XamlRoot.RasterizationScale - _fittedScale) > 0.01) Refresh(); };
		};
		_refresh.Tick += (_, _) => Update();
		Onboarding.Changed += Refresh;
		Closed += (_, _) =>
		{
			_refresh.Stop();
			Onboarding.Changed -= Refresh;
			Onboarding.Closed();
			// The shared reference is cleared only if it still points to this window, so a newer
			// window is never dropped by an older one's close.
			if (s_shared == this) s_shared = null;
		};
		// On each activation the device list is read again, since cameras and microphones can be
		// plugged in while the window is hidden.
		Activated += (_, e) => { if (e.WindowActivationState != WindowActivationState.Deactivated) _ = RefreshDevicesAsync(); };

		Update();
		_refresh.Start();
	}

	/// <summary>Re-asks which cameras and microphones exist, and rebuilds the page once the question returns an answer.</summary>
	async Task RefreshDevicesAsync()
	{
		if (await CaptureDevices.RefreshAsync()) Update();
	}

	static State ReadState()
	{
		var account = SettingsHooks.Account?.Invoke();
		return new State(
			TrayPin.IsPinned(),
			account is { SignedIn: true } ? account.Email ?? "your Clap account" : null,
			account is { SignedIn: true } ? PlanName(account) : null,
			ChromeStoreUrl,
			ChromeExtension.IsInstalled,
			CaptureDevices.Known && CaptureDevices.Cameras.Count > 0 ? PrivacyAccess.Allowed("webcam") : null,
			CaptureDevices.Known && CaptureDevices.Microphones.Count > 0 ? PrivacyAccess.Allowed("microphone") : null,
			account?.TrialDays ?? 0,
			account?.TrialUntil,
			account?.TrialVariant ?? TrialVariant.NoCard,
			TrayPin.CanPromote,
			Onboarding.TryState());
	}

	/// <summary>What the settings sidebar labels this subscription.</summary>
	static string? PlanName(AccountInfo account) => account.Tier == LicenceTier.Free && account.PlanSummary.Length == 0 ? null : Account.PlanNameOf(account.Tier);

	void Update()
	{
		var facts = ReadState();
		// The one-second timer calls this every tick; when nothing has changed, this comparison
		// stops the form from being rebuilt and the window from being fitted again.
		if (facts == _state) return;
		_state = facts;
		// A copy of the seen set is passed, so the step list given to the session cannot change
		// _seen.
		Onboarding.Session?.Update(WelcomeContent.Steps(facts, new HashSet<StepKind>(_seen)));

		var form = WelcomeContent.Form(facts, _actions, Services.Shortcuts, _seen);
		var panel = FormView.Build(form, change => change(), FormWidth);
		panel.Padding = new Thickness(24, 40, 24, 28);
		_footer.Child = null;
		_footer.Visibility = Visibility.Collapsed;
		// The primary action is only moved to the footer when it is the form's last item, and it
		// is taken to be the panel's last child.
		_primary = form.Items.LastOrDefault() is SettingsItem.Primary ? (FrameworkElement)panel.Children[panel.Children.Count - 1] : null;
		_content.Child = panel;
		Fit(panel);
	}

	/// <summary>Forces a re-read; called when the ownership of the window changes without the form otherwise noticing.</summary>
	void Refresh()
	{
		// Clearing the cached state makes the next Update rebuild even when the facts match.
		_state = null;
		Update();
	}

	/// <summary>
	/// Sizes the window to its content, moving the primary action out of the scrolling column into the footer when the
	/// form would not fit on the screen.
	/// </summary>
	void Fit(FrameworkElement panel)
	{
		_root.UpdateLayout();
		panel.Measure(new Windows.Foundation.Size(FormWidth, double.PositiveInfinity));
		// GetDpiForWindow reports 96 at 100% scaling, so 144 gives a scale of 1.5; the form width
		// and the room height are worked in view units and turned into pixels with this factor.
		double scale = PInvoke.GetDpiForWindow(new HWND(Hwnd)) / 96.0;
		// Remembered so the XamlRoot.Changed handler rebuilds only when the rasterization scale
		// moves by more than 0.01, not on every root change.
		_fittedScale = scale;
		var screen = SettingsWindow.PlacementArea(true);
		int width = (int)Math.Ceiling(FormWidth * scale);
		// Room is the screen height in view units less a margin at top and bottom; a 1080-pixel
		// screen at scale 1.5 leaves 1080 / 1.5 - 32 = 688.
		double roomHeight = screen.Height / scale - ScreenMargin * 2;
		double formHeight = panel.DesiredSize.Height;

		// When the form is taller than the room on the screen, the primary action leaves the column and is fixed in the footer.
		if (formHeight > roomHeight && _primary is { } primary && panel is Panel column && column.Children.Contains(primary))
		{
			column.Children.Remove(primary);
			primary.Margin = new Thickness(0);
			_footer.Child = primary;
			_footer.Visibility = Visibility.Visible;
			// The column is measured again without the primary, because its height has dropped and
			// the footer's height is added to it below.
			panel.Measure(new Windows.Foundation.Size(FormWidth, double.PositiveInfinity));
			formHeight = panel.DesiredSize.Height;
		}

		if (_footer.Child != null)
		{
			_footer.Measure(new Windows.Foundation.Size(FormWidth, double.PositiveInfinity));
			formHeight += _footer.DesiredSize.Height;
		}

		bool fills = formHeight > roomHeight;
		// The height is capped at the room on screen, so a taller form scrolls inside the window;
		// one pixel is added to absorb rounding when the view height is turned into pixels.
		int height = (int)Math.Ceiling(Math.Min(formHeight, roomHeight) * scale) + 1;

		var current = _appWindow.Position;
		int x = current.X, y = current.Y;
		// In off-screen mode the window is still sized but parked far off to the left, and the
		// centring and clamping below are skipped.
		if (SettingsWindow.OffScreen)
		{
			SettingsWindow.PlaceClient(_appWindow, -12000, 300, width, height);
			return;
		}
		if (!_placed)
		{
			x = screen.X + (screen.Width - width) / 2;
			// A form that fits sits a third of the way down the screen; one that fills the room is
			// centred, which leaves about the margin above and below it.
			y = screen.Y + Math.Max(0, (screen.Height - height) / (fills ? 2 : 3));
			// The first placement counts only once the root has loaded, so a Fit run from the
			// constructor is placed again when the measured layout is ready.
			_placed = _root.IsLoaded;
		}
		// Always clamped back inside the screen, so a taller measurement never walks the window past the bottom edge.
		y = Math.Clamp(y, screen.Y, Math.Max(screen.Y, screen.Y + screen.Height - height));
		SettingsWindow.PlaceClient(_appWindow, x, y, width, height);
	}

	void Present() => SettingsWindow.PresentWindow(this, _appWindow);

	/// <summary>A live description of the window, for the in-process test harness.</summary>
	internal JsonObject State()
	{
		var position = _appWindow.Position;
		var size = _appWindow.ClientSize;
		// If the window has not yet read its state, the facts are read now, so the step list is
		// never empty because of that.
		var kinds = WelcomeContent.Steps(_state ?? ReadState(), new HashSet<StepKind>(_seen));
		var json = new JsonObject
		{
			["open"] = _appWindow.IsVisible,
			["hwnd"] = Hwnd.ToString(),
			["x"] = position.X,
			["y"] = position.Y,
			["width"] = size.Width,
			["height"] = size.Height,
			["scale"] = _root.XamlRoot?.RasterizationScale,
			// The measured height of the form (not its clipped viewport) and the viewport itself.
			["contentHeight"] = (_content.Child as FrameworkElement)?.ActualHeight,
			["roomHeight"] = _scroller.ViewportHeight,
			["scrollable"] = _scroller.ScrollableHeight,
			// Set once the window has run out of room: the action moves out of the scrolling column and is fixed against the
			// bottom edge, with this gap between it and the bottom of the window. Null while it scrolls in the column.
			["footer"] = _footer.Child is not null,
			["footerBottomGap"] = _footer.Child is FrameworkElement fe && _root.XamlRoot is { } xr ? xr.Size.Height - fe.TransformToVisual(_root).TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight)).Bottom : null,
			["try"] = _state?.Try is { } trial ? new JsonObject
			{
				["look"] = trial.Look.ToString(),
				["keys"] = trial.Keys,
				["title"] = WelcomeContent.TryWords(trial).Item1,
				["detail"] = WelcomeContent.TryWords(trial).Item2,
				["button"] = WelcomeContent.TryWords(trial).Item3
			} : null,
			["steps"] = new JsonArray(kinds.Select(s => (JsonNode)new JsonObject
			{
				["kind"] = s.Kind.ToString(),
				["done"] = s.IsDone,
				["detail"] = s.Detail
			}).ToArray())
		};
		return json;
	}
}
