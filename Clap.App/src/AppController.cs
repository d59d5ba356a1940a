using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using Windows.Win32;
using Windows.Win32.Foundation;
using Clap.App.Feedback;
using Clap.Core;
using Clap.App.Editor;
using Clap.App.Capture;
using Clap.App.Chrome;
using Clap.App.Recording;
using Clap.App.RecordingEditorUI;
using Clap.App.ScrollCapture;
using Clap.App.Flyout;
using Clap.App.ScratchPadFeature;
using MenuKind = Clap.App.Flyout.FlyoutEntry;
using Clap.App.SettingsUI;
using Clap.App.Updates;
using Clap.App.WelcomeUI;
using Clap.Media;
using Clap.Overlay;
using Clap.Overlay.Notices;
using Clap.Platform;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Win32;
using MenuItem = Clap.App.Flyout.FlyoutItem;
using Microsoft.UI.Xaml.Media;
using System.Linq;
using WinRT.Interop;
using WinRT;
using System.Text.Json.Nodes;

namespace Clap.App;

public sealed class AppController
{
    private const uint WM_SETTINGCHANGE = 0x001A;
    /// <summary>
    /// 0x8001 sits in the WM_APP range, which starts at 0x8000, so it cannot collide with a system
    /// message; the tray.state test command reports it.
    /// </summary>
    internal const uint TrayCallbackMessage = 0x8001;
    internal const uint TrayIconId = 1;
    /// <summary>
    /// Only used to compare a notice window's display affinity in the notice.excluded test command.
    /// </summary>
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    public static AppController Shared => App.Instance.Controller;

    private readonly DispatcherQueue _ui;
    public DispatcherQueue UI => _ui;

    public AppController(DispatcherQueue ui) { _ui = ui; }

    private MessageWindow _window = null!;
    private TrayIcon _tray = null!;
    private HotKeys _hotKeys = null!;
    private FlyoutWindow? _flyout;
    private GalleryView _gallery = null!;
    private TrayIcons.Kind _trayKind;
    private string _trayTip = "Clap";
    public HotKeys HotKeys => _hotKeys;
    public MessageWindow MessageWindow => _window;

    // Shortcuts another app has kept: shown as used, with the alternative left to the menu.
    public HashSet<CaptureKind> TakenHotKeys { get; } = [];

    public void Start(string[] args)
    {
        // Runs off the UI thread and is not awaited, so launch never waits on the disk; only
        // ".snappy-" files in the captures folder older than 120 seconds are swept.
        _ = Task.Run(() => CaptureFiles.Sweep(AppPaths.Captures, TimeSpan.FromSeconds(120), ".snappy-"));

        _window = new MessageWindow("Clap");
        _tray = new TrayIcon(_window, TrayIcons.Get(TrayIcons.Kind.Idle, PInvoke.GetDpiForSystem()), "Clap");
        _tray.Selected += OnTraySelected;
        // Right-click shows the flyout.
        _tray.ContextRequested += ShowFlyout;
        _window.AddHandler(OnSystemMessage);

        // Second launches pass their arguments here.
        Program.Instance?.ArgumentsReceived += a => _ui.TryEnqueue(() => HandleArguments(a));

        TestControl.Start();
        TestControl.Register("flyout.show", _ => { ShowFlyout(new Point(0, 0)); return _flyout?.IsShown; });
        // Each argument key is required; a missing key throws. Kind names match without regard to
        // case.
        TestControl.Register("capture.perform", _ => { Coordinator.Perform(Enum.Parse<CaptureKind>(_["kind"]!.GetValue<string>(), ignoreCase: true)); return true; });
        TestControl.Register("capture.region", _ => { CaptureService.TakeRegionAsync(new CGRect(_["x"]!.GetValue<double>(), _["y"]!.GetValue<double>(), _["w"]!.GetValue<double>(), _["h"]!.GetValue<double>())); return true; });
        TestControl.Register("hotkeys.taken", _ => new JsonArray([.. TakenHotKeys.Select(k => (JsonNode?)k.RawValue())]));
        RegisterShellTestCommands();

        _hotKeys = new HotKeys(_window);
        // Hotkeys are registered under kind.ToString(), so the name parses back to its kind; an
        // unknown name does nothing.
        _hotKeys.Pressed += name => { if (Enum.TryParse(name, out CaptureKind kind)) Coordinator.Perform(kind); };
        RegisterHotKeys();
        // Anything changed in Settings re-registers here, so the hotkeys never drift from it.
        Services.Shortcuts.Changed += () => _ui.TryEnqueue(RegisterHotKeys);

        StartFeatures();

        // Shortcuts another app holds are reported once at launch.
        var taken = TakenHotKeys.Select(k => Services.Shortcuts.Combo(k)?.Display).OfType<string>().Order().ToList();
        if (taken.Count > 0)
        {
            Log.Warn("hotkeys", "taken by another app: " + string.Join(" ", taken));
            CaptureService.Notice?.Invoke("Another app uses " + string.Join(", ", taken),
                "Those captures still work from Clap’s menu");
        }

        // Files and URL links arrive as arguments — on a first launch necessarily.
        if (args.Length > 0) _ui.TryEnqueue(() => HandleArguments(args));

        Log.Info("app", "ready");
    }

    // Features wire themselves into the controller at launch.
    private void StartFeatures()
    {
        AfterCapture.Start();
        AccountFeature.Start();
        SettingsFeature.Start(this);
        EditorFeature.Start(this);
        UpdateService.Start();
        SelectionFeature.Start();
        NativeScrollFeature.Setup();
        ChromeCapture.Setup();
        Recorder.Start(this);
        RecordingEditorFeature.Start(this);
        PadFeature.Start(this);
    }

    public void RegisterHotKeys()
    {
        // Both are cleared first so a shortcut removed or freed in Settings does not linger as
        // registered or as taken.
        _hotKeys.RemoveAll();
        TakenHotKeys.Clear();
        // Tests drive the shell from many processes; a shared hotkey id would shoot whoever lost the race.
        if (Environment.GetEnvironmentVariable("CLAP_TEST_NO_HOTKEYS") == "1") return;
        foreach (var (kind, combo) in Services.Shortcuts.All)
            // A shortcut another app took stays unregistered; the row says so.
            if (_hotKeys.Set(kind.ToString(), (uint)combo.KeyCode, combo.Modifiers) != HotKeys.Result.Registered)
                TakenHotKeys.Add(kind);
    }

    private bool OnSystemMessage(uint msg, WPARAM w, LPARAM l, out LRESULT r)
    {
        r = default;
        if (msg == WM_SETTINGCHANGE) UpdateTray(); // a system setting changed: redraw the icon
        return false;                              // other handlers still see the message
    }

    private void OnTraySelected(Point at)
    {
        // Stop from the icon itself: press, stop, save — never another click.
        if (Coordinator.Recorder is { IsRecording: true } recorder) { recorder.Stop(); return; }
        ShowFlyout(at);
    }

    public void ShowFlyout(Point at)
    {
        // Ground the flyout above the tray icon, which is where the mouse is when the menu opens.
        static Point Anchor(TrayIcon tray, Point click)
        {
            if (tray.Bounds() is not { } r) return click;
            // Centre of the icon's top edge: an icon spanning left 100 to right 140 with top 1040
            // gives (120, 1040). Without bounds, the click point is used as it came.
            return new Point((r.left + r.right) / 2, r.top);
        }

        // The flyout and gallery are built once, on first open, and reused; _gallery is only
        // assigned here, so it stays unset until the menu has been shown.
        _flyout ??= new FlyoutWindow(BuildMenu, _gallery = new GalleryView { Open = OpenCapture, Copy = CopyCapture });
        // A second request while the flyout is open closes it, so the tray click and --activate
        // both toggle.
        if (_flyout.IsShown) { _flyout.HideFlyout(); return; }
        _flyout.ShowAt(Anchor(_tray, at));
        Onboarding.MenuOpened();
    }

    /// <summary>
    /// Turns the edge rectangle into origin and size: left 10 to right 42 gives a width of 32. This
    /// is null when the tray gives no bounds.
    /// </summary>
    public CGRect? TrayIconBounds() { var r = _tray.Bounds(); return r is { } b ? new CGRect(b.left, b.top, b.right - b.left, b.bottom - b.top) : null; }

    public void UpdateTray(TrayIcons.Kind kind, string tooltip)
    {
        // The kind and tooltip are kept so a system setting change can redraw the same state; the
        // DPI is read again on every draw.
        _trayKind = kind;
        _trayTip = tooltip;
        _tray.Update(TrayIcons.Get(kind, PInvoke.GetDpiForSystem()), tooltip);
    }

    private void UpdateTray() => UpdateTray(_trayKind, _trayTip); // redraws the icon as it stands

    // Links (clap:, from Raycast and the URL scheme) and bare file paths arrive here.
    public void HandleArguments(string[] args)
    {
        foreach (var a in args)
        {
            // --activate has no click point, so the menu opens at the cursor.
            if (a == "--activate") { PInvoke.GetCursorPos(out var p); ShowFlyout(new Point(p.X, p.Y)); }
            else if (a == "--login") { } // started at sign-in: nothing more to do
            else if (a == "--quit") Quit();
            else if (a.StartsWith("clap:", StringComparison.OrdinalIgnoreCase)) HandleLink(a);
            else if (File.Exists(a)) OpenFile(a);
            else Log.Warn("app", $"didn't understand an argument ({a.Length} chars)");
        }
    }

    // A link addressed to a window that is open — onboarding's, for now — goes to
    // it first, so a live demo never queues behind what the command itself means.
    public Func<string, bool>? InternalLinks { get; set; }

    private void HandleLink(string link)
    {
        // Only an explicit true consumes the link; with no handler, or a false result, it is
        // parsed as a command.
        if (InternalLinks?.Invoke(link) == true) return;
        var command = URLCommand.Parse(link);
        if (command is null) { Log.Warn("app", $"didn't understand an argument ({link.Length} chars)"); return; }
        RunCommand(command);
    }

    public void RunCommand(URLCommand command)
    {
        switch (command)
        {
            case URLCommand.Capture c:
                // The source is recorded before Perform, so the pad sees where it was opened from.
                if (c.Kind == CaptureKind.ScratchPad) Coordinator.ScratchPadVia = "link";
                Coordinator.Perform(c.Kind);
                break;
            case URLCommand.StopRecording:
                if (Coordinator.Recorder is { IsRecording: true } recorder) recorder.Stop();
                break;
            case URLCommand.OpenSettings s:
                ShowSettings(s.Pane?.ToString());
                break;
            case URLCommand.Folder:
                OpenFolderInExplorer(AppPaths.Captures);
                break;
            case URLCommand.CopyScratchPad:
                CopyScratchPad?.Invoke();
                break;
            case URLCommand.Raycast: // Raycast asks for its commands to be set up
                SettingsLive.SetUpCommands();
                break;
            default:
                // A setting changes like the user changed it: saved, and the hotkeys read
                // from it re-registered before the next keypress can be heard.
                if (URLCommand.Notice(command.Change(Services.Settings, Services.Shortcuts, () => _ui.TryEnqueue(RegisterHotKeys))) is { } notice)
                    CaptureService.Notice?.Invoke(notice.Item1, notice.Item2);
                break;
        }
    }

    // Copies the open Scratch Pad's text to the clipboard; injected by the pad feature.
    public Action? CopyScratchPad { get; set; }

    // A bare file path opens through this; without it the shell opens the file.
    public Action<string>? OpenFileCommand { get; set; }

    private void OpenFile(string path) => (OpenFileCommand ?? (p => ShellOps.Open(p))).Invoke(path);

    // The Gallery's double-click and the library's: the Editor or the Studio, injected by its feature.
    public Action<string>? OpenCaptureCommand { get; set; }
    public void OpenCapture(string path) => (OpenCaptureCommand ?? (p => ShellOps.Open(p))).Invoke(path);

    // A PNG goes to the clipboard as pixels; everything else goes as a file, where it can be pasted anywhere.
    public static void CopyCapture(string path)
    {
        // Tests keep off the real clipboard.
        if (Environment.GetEnvironmentVariable("CLAP_TEST_NO_CLIPBOARD") == "1")
        { Log.Info("clipboard", "(test) would copy a capture (" + Path.GetExtension(path) + ")"); return; }

        // If reading or decoding the PNG fails with one of the listed exceptions, the code falls
        // through and copies it as a file instead. Any other exception propagates to the caller.
        if (path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            try
            {
                var data = File.ReadAllBytes(path);
                var px = ImageCodec.Decode(data).Item1;
                ClipboardService.SetImage(data, px.Pixels, px.Width, px.Height, px.Stride);
                return;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
            { Log.Warn("clipboard", "copy picture: " + ex.Message); }
        ClipboardService.SetFiles([path]);
    }

    // Asked before quitting; false cancels the quit.
    public Func<bool>? ConfirmQuit { get; set; }

    // Raised once the quit is confirmed, before anything is torn down.
    public event Action? BeforeQuit;

    public void Quit()
    {
        // Only an explicit false cancels; with no handler, the quit goes ahead.
        if (ConfirmQuit?.Invoke() == false) return;
        BeforeQuit?.Invoke();
        // Teardown runs from the flyout inward. The window is disposed last because the tray and
        // hotkeys were built on it. Settings are saved after the UI is gone.
        _flyout?.Close();
        _hotKeys.Dispose();
        _tray.Dispose();
        _window.Dispose();
        Services.Store.Save();
        Log.Info("app", "quit");
        // Let App.OnLaunched return instead of tearing the process down in a nested loop.
        Application.Current.Exit();
    }

    private IReadOnlyList<MenuKind> BuildMenu()
    {
        // Read once, so every entry in this menu agrees on one recording state.
        var recording = Coordinator.IsRecordingOrStarting;
        var items = new List<MenuKind>
        {
                Item(CaptureKind.Text),
                Item(CaptureKind.ScratchPad),
                new FlyoutSeparator(),
                new FlyoutHeader("Screenshots"),
                Item(CaptureKind.Window),
                Item(CaptureKind.Screen),
                Item(CaptureKind.Region),
                Item(CaptureKind.ScrollingArea),
                new MenuItem("editImage", "Edit an Image…", EditImage),
                SharpnessEntry(),
                new FlyoutSeparator(),
                new FlyoutHeader("Recordings"),
        };
        if (recording)
        {
            // locks is false so stopping or cancelling is never shown locked behind a licence.
            items.Add(Item(CaptureKind.RecordScreen, Coordinator.IsStartingRecording ? "Cancel Recording" : "Stop Recording", locks: false));
            items.Add(new MenuItem("pauseRecording", Coordinator.IsPaused ? "Resume Recording" : "Pause Recording", Coordinator.TogglePause));
            items.Add(new MenuItem("discardRecording", "Discard Recording", Coordinator.DiscardRecording));
        }
        else
        {
            items.Add(Item(CaptureKind.RecordScreen));
            items.Add(Item(CaptureKind.RecordRegion));
            items.Add(Item(CaptureKind.RecordWindow));
            items.Add(Item(CaptureKind.ScrollingVideo));
            // Toggling re-checks the licence gate, so a locked user's click changes nothing. The
            // last argument rereads the setting so the check mark follows it.
            items.Add(new FlyoutCheck("recordCamera", "Record Camera", Services.Settings.RecordsCamera,
                on => { if (Services.Gate.Check(LicenceFeature.Recording)) Clap.App.Recording.Recorder.SetRecordsCamera(on); },
                Services.Gate.Allows(LicenceFeature.Recording) ? null : " 🔒 Studio".Trim(), () => Services.Settings.RecordsCamera));
        }
        // The Studio lock label is hidden while recording.
        items.Add(new MenuItem("editVideo", "Edit a Video…", EditVideo, null, !recording && !Services.Gate.Allows(LicenceFeature.Studio) ? " 🔒 Studio".Trim() : null));
        items.Add(new FlyoutSeparator());
        items.Add(AccountEntry());
        items.Add(new MenuItem("settings", "Settings…", () => ShowSettings(null), "Ctrl+,"));
        items.Add(new FlyoutSeparator());
        if (UpdatesMenu is { } updates) items.Add(updates()); // injected by the update feature
        items.Add(new MenuItem("quit", "Quit Clap", Quit, "Ctrl+Q"));
        return items;
    }

    private static FlyoutSubmenu SharpnessEntry()
    {
        var current = Services.Settings.ScreenshotSharpness;
        var items = new List<FlyoutEntry> { new FlyoutHeader("Screenshots of Chrome Pages") };
        foreach (var s in ScreenshotSharpnessExtensions.AllCases)
            items.Add(new MenuItem($"sharpness{(int)s}", s.Label(), () => ChooseSharpness(s), null, null, true, s == current));
        return new FlyoutSubmenu("sharpness", $"Sharpness: {current.Short()}", items);
    }

    private static void ChooseSharpness(ScreenshotSharpness value)
    {
        Services.Settings.ScreenshotSharpness = value;
        CaptureService.Notice?.Invoke(
            $"Sharpness: {value.Short()}",
            value.Redraws()
                ? $"Screenshots of Chrome pages are redrawn at {value.Short()} (with Clap for Chrome)"
                : "Screenshots are taken at the screen’s own pixels");
    }

    // Label and shortcut hint come from the capture kind and the shortcuts.
    private MenuItem Item(CaptureKind kind, string? title = null, bool locks = true)
    {
        var feature = locks ? kind.Feature() : null;
        var locked = feature is { } f && !Services.Gate.Allows(f);
        return new MenuItem(kind.RawValue(), title ?? kind.Title(), () =>
        {
            if (kind == CaptureKind.ScratchPad) Coordinator.ScratchPadVia = "menu";
            Coordinator.Perform(kind);
        },
            Services.Shortcuts.Combo(kind)?.Display,
            locked ? " 🔒 Studio".Trim() : null);
    }

    // Injected by the account feature.
    public Func<MenuKind>? AccountMenu { get; set; }

    private MenuKind AccountEntry() => AccountMenu?.Invoke() ?? new FlyoutItem("signIn", "Sign In…", () => Log.Info("app", "sign in: not wired yet"));

    // Injected by the update feature.
    public Func<MenuKind>? UpdatesMenu { get; set; }

    // Injected by the settings feature (same pattern as the editors).
    public Action<string?>? SettingsWindow { get; set; }
    public void ShowSettings(string? tab)
    {
        if (SettingsWindow is { } w) w(tab);
        else Log.Info("app", "settings window not wired yet");
    }

    // Injected by the editor feature (same pattern as SettingsWindow).
    public Action? EditImageCommand { get; set; }
    public Action? EditVideoCommand { get; set; }
    private void EditImage() => EditImageCommand?.Invoke();
    private void EditVideo() => EditVideoCommand?.Invoke();

    // Test-only commands that inspect the shell.
    private void RegisterShellTestCommands()
    {
        // Only these inspection commands depend on TestControl.Enabled; the commands registered in
        // Start are registered regardless.
        if (!TestControl.Enabled) return;
        TestControl.Register("tray.state", _ => new JsonObject
        {
            ["hwnd"] = (long)_window.Handle, ["message"] = TrayCallbackMessage,
            ["id"] = TrayIconId, ["kind"] = _trayKind.ToString(), ["tooltip"] = _trayTip,
        });
        TestControl.Register("hotkeys.state", _ => new JsonObject
        {
            ["hwnd"] = (long)_window.Handle,
            ["registered"] = new JsonObject(_hotKeys.Registered.Select(r => KeyValuePair.Create(r.Item2, (JsonNode)r.Item1))),
            ["taken"] = new JsonArray([.. TakenHotKeys.Select(k => (JsonNode?)k.ToString())]),
        });
        TestControl.Register("flyout.state", _ => _flyout is { } r
            ? new JsonObject { ["shown"] = r.IsShown, ["hwnd"] = (long)WindowNative.GetWindowHandle(r), ["frontAtOpen"] = (long)r.FrontAtOpen }
            : new JsonObject { ["shown"] = false });
        TestControl.Register("flyout.hide", _ => { _flyout?.HideFlyout(); return true; });
        TestControl.Register("flyout.press", a =>
        {
            var id = a["id"]!.GetValue<string>();
            // Pressing requires the flyout to be open; otherwise this throws rather than acting on
            // a hidden menu.
            if (_flyout is not { IsShown: true } r) throw new InvalidOperationException("the flyout isn't open");
            // Flattens one level of submenus, so the sharpness items can be pressed by id. The
            // menu is rebuilt here, so the item reflects the current state, not the state when the
            // menu opened.
            var item = BuildMenu().SelectMany(e => e is FlyoutSubmenu s ? (IEnumerable<FlyoutEntry>)s.Items : [e]).OfType<MenuItem>().FirstOrDefault(i => i.Id == id)
                       ?? throw new ArgumentException("no item " + id);
            r.Press(item);
            return true;
        });
        TestControl.Register("flyout.front", _ => (long)FrontApp.Find());
        TestControl.Register("notice.excluded", _ =>
        {
            if (Notice.Current is not { } n) return null;
            PInvoke.GetWindowDisplayAffinity(n.Handle, out var affinity);
            return affinity == WDA_EXCLUDEFROMCAPTURE;
        });

        // shell.fake records folder and reveal requests instead of opening Explorer.
        TestControl.Register("shell.fake", _ => { OpenFolderInExplorer = p => { lock (ShellCalls) ShellCalls.Add("folder:" + p); }; RevealInExplorer = p => { lock (ShellCalls) ShellCalls.Add("reveal:" + p); }; return true; });
        TestControl.Register("shell.calls", _ => { lock (ShellCalls) return new JsonArray([.. ShellCalls.Select(c => (JsonNode?)c)]); });
    }

    // Explorer by default; tests swap them through shell.fake.
    public static Action<string> OpenFolderInExplorer { get; set; } = path => ShellOps.OpenFolder(path);
    public static Action<string> RevealInExplorer { get; set; } = path => ShellOps.Reveal(path);

    /// <summary>
    /// Every access locks this list, because the fakes can be called from whichever thread opens a
    /// folder.
    /// </summary>
    private static readonly List<string> ShellCalls = [];
}
