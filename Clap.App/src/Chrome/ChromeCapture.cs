using System.Text.Json.Nodes;
using Clap.Core;
using Clap.Media;
using Clap.Overlay.Chrome;
using Clap.Platform;
using Clap.Platform.Chrome;

namespace Clap.App.Chrome;

/// <summary>The app's side of Chrome: the progress listener, the saved captures its hosts
/// hand over, the native host registration, and starting scrolling captures in Chrome.</summary>
public static partial class ChromeCapture
{
    private static IDisposable? _listener;

    public static void Setup()
    {
        var ui = AppController.Shared.UI;
        // Progress and saved-capture callbacks arrive off the UI thread; every HUD and card update
        // is marshalled back through the dispatcher queue.
        void ToUI(Action a) => ui.TryEnqueue(() => a());

        ClapPeers.Install();

        Clap.Overlay.Chrome.ScrollHud.Shared.Start(ToUI);

        /// <summary>The channel Chrome hosts report progress on.</summary>
        var channel = Clap.Core.ProgressChannel.PipeName(ChromeCommandSocket.Prefix());
        try
        {
            // A failure to open the pipe is logged and setup carries on, so the app still runs
            // without Chrome progress; the listener then stays null.
            _listener = AppChannel.Listen(
                SecurePipeTransport.Shared, channel,
                p => ToUI(() => Clap.Overlay.Chrome.ScrollHud.Shared.Update(p)),
                s => ToUI(() => Show(s.Path, s.Note)))!;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Error("chrome", $"couldn't listen for Chrome progress on {channel}", exception);
        }

        /// <summary>An installed app registers its host at launch too, unless a test turns
        /// that off.</summary>
        if (Services.IsInstalled
            && Environment.GetEnvironmentVariable("CLAP_TEST_NO_HOST_REGISTRATION") != "1")
        {
            Task.Run(RegisterHost);
        }

        /// <summary>A flyout action that belongs to Chrome starts its scroll here; an
        /// unbridged start keeps Native's behaviour exactly.</summary>
        var native            = Coordinator.StartScrolling;
        // The previous StartScrolling is captured before it is replaced, so a start that doesn't
        // belong to Chrome falls through to it unchanged.
        Coordinator.StartScrolling = kind =>
        {
            var invokedOver = Clap.App.Flyout.FlyoutWindow.InvokedOver;
            // When the flyout recorded a window, that window decides, even if Chrome has since
            // lost focus; the foreground check only applies when nothing was recorded.
            if (invokedOver is { } pointer)
            {
                // A zero handle or a non-Chrome window falls through to the native start rather
                // than into Chrome.
                if (pointer != 0 && ChromeWindows.IsChromeWindow(pointer, out _))
                {
                    Log.Info("chrome", "start in Chrome: Chrome was in front when the flyout opened");
                    StartIn(pointer, kind);
                    return;
                }
            }
            else if (IsChromeInFront)
            {
                Start(kind);
                return;
            }
            // With no native start installed, the user is told why Chrome can't take the capture
            // instead of nothing happening.
            if (native is not null)
            {
                native(kind);
            }
            else
            {
                NotInChrome(kind);
            }
        };
        var busy              = Coordinator.ScrollingBusy;
        // Busy when either the Chrome HUD or the wrapped native scroll is running; a null
        // predecessor counts as not busy.
        Coordinator.ScrollingBusy = () => Clap.Overlay.Chrome.ScrollHud.Shared.IsActive || (busy?.Invoke() ?? false);
        var cancel            = Coordinator.CancelScrolling;
        Coordinator.CancelScrolling = () =>
        {
            // A busy native scroll is cancelled first; the Chrome HUD is cancelled only when the
            // native side is idle or has no cancel.
            if ((busy?.Invoke() ?? false) && cancel is not null)
            {
                cancel();
            }
            else
            {
                Clap.Overlay.Chrome.ScrollHud.Shared.Cancel();
            }
        };

        RegisterTestCommands();
        Log.Info("chrome", $"listening for Chrome hosts on {channel}");
    }

    /// <summary>The hooks a spawned test-build app is driven by: read the HUD, stop it
    /// from its own button or its own Escape key, and start one the way the flyout
    /// would. No-ops outside a test profile.</summary>
    private static void RegisterTestCommands()
    {
        if (!TestControl.Enabled) { return; }
        TestControl.Register("chrome.hud", _ => Clap.Overlay.Chrome.ScrollHud.Shared.Snapshot is not { } sample
            ? null : new JsonObject {
                ["visible"] = sample.Item1,
                ["x"] = sample.Item2.X, ["y"] = sample.Item2.Y,
                ["w"] = sample.Item2.Width, ["h"] = sample.Item2.Height,
                ["title"] = sample.Item3, ["percent"] = sample.Item4,
                ["active"] = Clap.Overlay.Chrome.ScrollHud.Shared.IsActive,
            });
        TestControl.Register("chrome.hud.stop", _ =>
        {
            Clap.Overlay.Chrome.ScrollHud.Shared.Stop();
            return true;
        });
        TestControl.Register("chrome.hud.cancel", _ =>
        {
            Clap.Overlay.Chrome.ScrollHud.Shared.Cancel();
            return true;
        });
        TestControl.Register("chrome.hud.esc", a =>
        {
            // Escape unless a key is given; 0x10 marks the press as injected.
            var hud = Clap.Overlay.Chrome.ScrollHud.Shared;
            // A missing "vk" defaults to 0x1B, Escape. A null result means the HUD wasn't watching
            // keys; otherwise it tells whether the press counted.
            var result = hud.KeyDownForTesting((uint?)a["vk"] ?? 0x1B,
                                               (bool?)a["injected"] ?? false ? 0x10u : 0u);
            return new JsonObject { ["watching"] = result.HasValue, ["counted"] = result ?? false };
        });
        TestControl.Register("chrome.inFront", _ => IsChromeInFront);
        TestControl.Register("chrome.start", a =>
        {
            // Anything but an explicit "video": true starts a scrolling image.
            var kind = (bool?)a["video"] == true ? Clap.Core.CaptureKind.ScrollingVideo : Clap.Core.CaptureKind.ScrollingArea;
            // Goes through the wrapped StartScrolling so the test takes the same route as a flyout
            // action.
            Coordinator.StartScrolling?.Invoke(kind);
            return true;
        });
    }

    private static void RegisterHost() => InstallHost(AppContext.BaseDirectory);

    /// <summary>Lets the installer register and remove the Chrome host the app shipped
    /// with.</summary>
    public static void HookIntoInstaller()
    {
        Clap.App.Install.InstallHooks.InstallHost = InstallHost;
        Clap.App.Install.InstallHooks.UninstallHost = () =>
        {
            /// <summary>Unregisters the host from Chrome and removes its copy.</summary>
            HostInstaller.Uninstall();
            Log.Info("chrome", "Chrome host unregistered and removed");
        };
    }

    private static void InstallHost(string appFolder)
    {
        try
        {
            // Only file-system and permission failures are caught and logged; anything else
            // propagates to the caller, or to the Task.Run at launch.
            var result = HostInstaller.Install(appFolder);
            if (result.Copied) { Log.Info("chrome", $"Chrome host copied to {result.HostPath}"); }
            foreach (var manifest in result.ManifestsWritten)
            {
                Log.Info("chrome", $"registered Chrome host: {manifest}");
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                          or System.Security.SecurityException)
        {
            Log.Error("chrome", "couldn't register the Chrome host", exception);
        }
    }

    /// <summary>Whether a Chrome window (or a dialog inside one) is the foreground window.</summary>
    public static bool IsChromeInFront => ChromeWindows.Foreground() is not null;

    /// <summary>Starts a scrolling capture in the Chrome window in front: cancels a running
    /// one, tells the user why it can't start, or presses the tool's shortcut in Chrome.</summary>
    public static void Start(CaptureKind kind)
    {
        var foreground = ChromeWindows.Foreground();
        // Foreground is null when no Chrome window is in front; Decide gets that as a bool and
        // picks the step.
        var step = ChromeStart.Decide(kind,
            Services.Settings.ChromeShortcuts, ScrollHud.Shared.IsActive,
            foreground is not null, Services.Shortcuts.All.Values);

        switch (step)
        {
            case ChromeStart.Step.CancelRunning:
                ScrollHud.Shared.Cancel();
                return;
            case ChromeStart.Step.Tell t:
                Log.Info("chrome", $"start in Chrome: told the user \"{t.Notice.Title}\"");
                Say(t.Notice);
                return;
            case ChromeStart.Step.Press p:
                // Press is only chosen when a Chrome window was in front, so foreground is
                // non-null here; Item2 is its process id.
                Press(p, foreground!.Value.Item2);
                return;
        }
    }

    /// <summary>The flyout was opened over a Chrome window: bring that window forward
    /// first, then decide what to do once it is in front.</summary>
    public static void StartIn(IntPtr chromeWindow, CaptureKind kind)
    {
        var activated = ChromeWindows.Activate(chromeWindow);
        Log.Info("chrome", $"start in Chrome: bringing its window to the front ({(activated ? "done" : "Windows refused")})");
        var ui = AppController.Shared.UI;
        /// <summary>Gives the window a moment to come forward before starting.</summary>
        Task.Delay(350).ContinueWith(_ => ui.TryEnqueue(() => Start(kind)), TaskScheduler.Default);
    }

    private static void NotInChrome(CaptureKind kind)
    {
        Log.Info("chrome", "start in Chrome: Chrome isn't in front");
        Say(ChromeStart.NotInChrome(ChromeStart.For(kind, Services.Settings.ChromeShortcuts).Item3));
    }

    private static void Say(ChromeStart.Say s)
    {
        // A notice without its own duration stays up 2.2 seconds.
        if (s.Seconds is { } seconds) { Clap.Overlay.Notices.Notice.Show(s.Title, s.Detail, seconds); }
        else { Clap.Overlay.Notices.Notice.Show(s.Title, s.Detail, 2.2); }
    }

    private static void Press(ChromeStart.Step.Press p, int chromePid)
    {
        Log.Info("chrome", $"start in Chrome: pressing {p.Shortcut} in Chrome (pid {chromePid})");
        // The current HUD capture id is taken before pressing, so AfterPress can tell a new
        // capture from one already showing.
        var before = ScrollHud.Shared.Current?.Id;
        var ui = AppController.Shared.UI;
        if (p.StepAside)
        {
            // For 0.6 s the app's own hot keys step aside, so the synthetic shortcut reaches
            // Chrome rather than being caught here.
            AppController.Shared.HotKeys.StepAside(
                0.6,
                a => ui.TryEnqueue(() => a()));
        }
        if (!KeyPresser.Press(p.Key))
        {
            Log.Warn("chrome", "start in Chrome: Windows didn't take the key presses");
        }
        /// <summary>After a beat, tells the user when no capture started from the press.</summary>
        Task.Delay(ChromeStart.NoticeDelay).ContinueWith(_ => ui.TryEnqueue(() =>
        {
            // Whether any Chrome host pipe is live lets AfterPress tell the user that no host is
            // connected, not just that nothing started.
            var hostLive = Clap.Core.ChromeCommandSocket.LiveHosts(new Clap.Core.NamedPipeTransport(),
                Clap.Core.ChromeCommandSocket.Prefix()).Count > 0;
            var verdict = ChromeStart.AfterPress(
                before, ScrollHud.Shared.Current?.Id,
                ScrollHud.Shared.IsActive, p.Shortcut, p.Button, hostLive);
            // A null verdict means a capture did start, or nothing needs saying.
            if (verdict is null) { return; }
            Log.Info("chrome", $"start in Chrome: no capture started after pressing {p.Shortcut}");
            Say(verdict);
        }), TaskScheduler.Default);
    }

    /// <summary>Whether a file a host handed over is a Chrome capture in the captures
    /// folder.</summary>
    public static bool Accepts(string path) => ChromeFiles.Accepts(path, AppPaths.Captures);

    /// <summary>Shows a capture a host handed over: a page image goes to the clipboard and
    /// a card, a video gets a card of its own.</summary>
    public static void Show(string path, string? note)
    {
        // Only files that pass the captures-folder check and still exist are shown; anything else
        // a host sends is logged and dropped.
        if (!Accepts(path) || !File.Exists(path))
        {
            Log.Warn("chrome", $"a host handed over something that isn't a Chrome capture ({Path.GetFileName(path)})");
            return;
        }
        /// <summary>Decoding runs off the UI thread.</summary>
        Task.Run(() =>
        {
            try
            {
                // The extension alone picks the path: .mp4 becomes a video card, anything else is
                // read as a PNG.
                if (path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
                {
                    ShowVideo(path);
                }
                else
                {
                    ShowPage(path, note);
                }
            }
            catch (Exception exception)
            {
                Log.Error("chrome", $"couldn't show {Path.GetFileName(path)}", exception);
            }
        });
    }

    private static void ShowPage(string path, string? note)
    {
        var png = File.ReadAllBytes(path);
        // Bytes without an IHDR header are dropped silently.
        if (ChromeCaptureCards.PngSize(png) is not { } size) { return; }
        var (w, h) = size;
        var ui = AppController.Shared.UI;
        AnalyticsFeature.Capture(Clap.Core.AnalyticsEvents.ScrollingCapture("chrome", note is not null));

        // The product is widened to long because width × height can overflow int, e.g. 20 000 ×
        // 200 000.
        if ((long)w * h <= ChromeCaptureCards.HugePixels)
        {
            // At or under 25 MP the whole image is decoded and goes through the normal capture
            // presentation.
            var image = ImageCodec.Decode(png).Item1;
            ui.TryEnqueue(() => CaptureService.Present(path, png, image, "Scrolling capture", note, null));
            return;
        }

        Log.Info("chrome", $"{Path.GetFileName(path)}: {w} × {h} px, past 25 MP: the card shows its top, the clipboard gets the PNG alone");
        /// <summary>The card goes on the monitor under the pointer, sized for its scale.</summary>
        var monitor = Clap.Platform.Monitors.UnderPointer();
        var (prefWidth, prefHeight) = Clap.Overlay.Cards.CardThumbnail.CardPixels(monitor.Scale);
        // Past the limit only a card-sized top slice is read from the file, never the whole
        // bitmap.
        var top = Clap.Overlay.Cards.CardThumbnail.FromFile(path, prefWidth, prefHeight);
        ui.TryEnqueue(() =>
        {
            if (Environment.GetEnvironmentVariable("CLAP_TEST_NO_CLIPBOARD") != "1")
            {
                // The raw PNG goes to the clipboard without a decoded bitmap; a test can turn
                // clipboard writes off.
                ClipboardService.SetImage(png, default, w, h);
            }
            CaptureService.Flash?.Invoke(null);
            CaptureService.PlayShutter?.Invoke();
            /// <summary>The page's top, with its pixel size and the note as its detail.</summary>
            Clap.Overlay.Cards.CardStack.Show(new Clap.Overlay.Cards.CardItem {
                Image = top,
                Title = "Scrolling capture",
                Subtitle = $"{w} × {h} px · {note ?? "Saved"}",
                File = path,
                Note = note,
            }, monitor);
        });
    }

    private static void ShowVideo(string path)
    {
        /// <summary>The first frame is the card's face, with the recording's length as its
        /// badge.</summary>
        var (first, w, h, seconds) = ChromeCaptureCards.FirstFrame(path);
        // With an unknown duration, seconds is 0 and the length reads "0:00".
        string length = ChromeCaptureCards.Length(seconds);
        var monitor = Clap.Platform.Monitors.UnderPointer();
        var (prefWidth, prefHeight) = Clap.Overlay.Cards.CardThumbnail.CardPixels(monitor.Scale);
        var picture = first is null ? null : Clap.Overlay.Cards.CardThumbnail.FromImage(first, prefWidth, prefHeight);
        AppController.Shared.UI.TryEnqueue(() =>
        {
            Clap.Overlay.Cards.CardStack.Show(new Clap.Overlay.Cards.CardItem {
                Image = picture,
                Title = "Scroll video saved",
                Subtitle = $"{w} × {h} · {length}",
                File = path,
                Badge = length,
                Copy = () => ClipboardService.SetFiles(new[] { path }),
            }, monitor);
        });
    }
}
