/*
 * Connects a capture's after-effects to the overlay layer. It also exposes test-bridge verbs that
 * drive and inspect the same overlays. Start fills the delegate hooks on Feedback, CardStack and
 * CaptureService, so a capture travels from CaptureService through ShowCardAsync into the card
 * stack, and sound and flash consult the settings at play time. When test control is enabled,
 * Start also registers verbs that each take a JsonObject of arguments and return a
 * JSON-convertible value. The verbs work on the same static CardStack, Notice, Motion and Feedback
 * state the product uses, plus two private fields: a call log and a hide hold.
 */
using Clap.Core;
using Clap.Overlay;
using Clap.Overlay.Cards;
using Clap.Overlay.Notices;
using Clap.Platform;
using System.Text.Json.Nodes;

namespace Clap.App.Feedback;

public static class AfterCapture
{
    /// <summary>
    /// Log of file actions recorded by the fake handlers that cards.fake installs, as "verb:path"
    /// strings, read back by cards.calls; every access takes a lock on this list.
    /// </summary>
    private static readonly List<string> Calls = [];
    /// <summary>
    /// The single hold taken by cards.hidden, kept so repeated "on" calls don't stack holds and
    /// "off" has something to release.
    /// </summary>
    private static Clap.Core.OwnUI.Hold? _testHold;

    /// <summary>Wire every product after-capture effect and register the cards.*
    /// and feedback.* test verbs (only when test control is enabled).</summary>
    public static void Start()
    {
        // Lambdas rather than values, so each sound or flash checks the setting as it stands at
        // that moment, not as it stood at start-up.
        Feedback.PlaySound = () => Services.Settings.PlaySound;
        Feedback.FlashScreen = () => Services.Settings.FlashScreen;
        // Under test control, feedback starts suppressed until feedback.live turns it on.
        Feedback.Suppressed = TestControl.Enabled;

        CardStack.Start();
        CardStack.OpenFile = path =>
        {
            // Grants foreground rights to any process before launching, so the opened app can come
            // to the front.
            LetOthersComeForward();
            ShellOps.Open(path);
        };
        CardStack.RevealFile = path =>
        {
            LetOthersComeForward();
            ShellOps.Reveal(path);
        };
        // Counts as success when the recycle works or the file no longer exists; for example a
        // failed recycle of an already-deleted file still returns true.
        CardStack.TrashFile = path => ShellOps.Recycle(path) || !File.Exists(path);
        CardStack.CopyFile = AppController.CopyCapture;
        CardStack.EditFile = card => AppController.Shared.OpenCapture(card.Item.File);
        CaptureService.Flash = area => Feedback.Flash(area);
        CaptureService.PlayShutter = Feedback.PlayShutter;
        // Fire-and-forget: the returned task is discarded, so an exception thrown by
        // CardStack.Show inside ShowCardAsync reaches no caller.
        CaptureService.ShowCard = result => _ = ShowCardAsync(result);
        CaptureService.Notice = (title, detail) => Notice.Show(title, detail);
        // Whenever the own-UI hidden state changes, the card stack and notices are hidden or shown
        // together.
        Services.OwnUI.Observe(hidden =>
        {
            CardStack.SetHidden(hidden);
            Notice.SetHidden(hidden);
        });
        // Does nothing unless test control is enabled.
        RegisterTestCommands();
    }

    /// <summary>Hand the user's next window activation to whatever app is opened
    /// next (open/reveal): that app must end up in front, not Clap.</summary>
    private static void LetOthersComeForward()
        => Windows.Win32.PInvoke.AllowSetForegroundWindow(Windows.Win32.PInvoke.ASFW_ANY);

    /// <summary>Render the picture at the receiving monitor's scale (small work
    /// off-thread) and show the card — the stack only ever lays out bitmaps.</summary>
    public static async Task ShowCardAsync(CaptureResult result)
    {
        // The monitor under the pointer at call time decides both where the card goes and its
        // pixel size through the monitor scale.
        var monitor = Monitors.UnderPointer();
        (int w, int h) = CardThumbnail.CardPixels(monitor.Scale);
        Clap.Media.BgraImage? picture = null;
        try
        {
            // The thumbnail is scaled on a thread-pool thread; if that throws, the warning is
            // logged, picture stays null and the card is still shown without a picture.
            picture = await Task.Run(() => CardThumbnail.FromImage(result.Thumbnail, w, h));
        }
        catch (Exception ex) { Log.Warn("cards", "card picture: " + ex.Message); }
        CardStack.Show(new CardItem
        {
            Image = picture,
            Title = result.Title,
            Subtitle = result.Subtitle,
            File = result.File,
            Editable = true,
            Note = result.Note,
            Mark = result.Mark,
        }, monitor);
    }

    // ---- TEST BRIDGE verbs: cards (the stack) and feedback (sound/flash) ----

    private static void RegisterTestCommands()
    {
        // Without test control no verbs exist, so none of the code below runs in normal use.
        if (!TestControl.Enabled) return;

        // ---- cards: drive + inspect the real after-capture stack ----
        TestControl.Register("cards.show", a =>
        {
            string path = a["path"]!.GetValue<string>();
            // Passing "x" selects the monitor at a point, and then "y" is required too; otherwise
            // the pointer's monitor is used, as for a real capture.
            var monitor = a["x"] is not null
                ? Monitors.At(a["x"]!.GetValue<int>(), a["y"]!.GetValue<int>())
                : Monitors.UnderPointer();
            (int w, int h) = CardThumbnail.CardPixels(monitor.Scale);
            // With "saving" true, only the picture is used to build a placeholder card through
            // ForSaving; title, file and the other arguments are ignored.
            var card = (a["saving"]?.GetValue<bool>() ?? false)
                ? CardStack.Show(CardItem.ForSaving(CardThumbnail.FromFile(path, w, h)), monitor)
                : CardStack.Show(new CardItem
                {
                    Image = CardThumbnail.FromFile(path, w, h),
                    File = a["file"]?.GetValue<string>() ?? path,
                    Title = a["title"]?.GetValue<string>() ?? "Screenshot captured",
                    Subtitle = a["subtitle"]?.GetValue<string>() ?? "",
                    Editable = a["editable"]?.GetValue<bool>() ?? true,
                    Badge = a["badge"]?.GetValue<string>(),
                    Note = a["note"]?.GetValue<string>(),
                }, monitor);
            // Answers with the card's window handle, or JSON null when the stack returned no card.
            return card is null ? null : (JsonNode)Hwnd(card);
        });
        // Finish a saving card: settle the picture and retitle ("still here" path).
        TestControl.Register("cards.finish", a =>
        {
            // Picks the target card by "index" (default 0), throwing if none exists.
            var card = Card(a);
            string path = a["path"]!.GetValue<string>();
            // Uses the card's own layout scale, not the pointer's monitor, so the replacement
            // picture matches the monitor the card already sits on.
            var (w, h) = CardThumbnail.CardPixels(card.LayoutScale);
            var replaced = CardStack.Replace(card, new CardItem
            {
                Image = CardThumbnail.FromFile(path, w, h),
                File = a["file"]?.GetValue<string>() ?? path,
                Title = a["title"]?.GetValue<string>() ?? "Recording",
                Subtitle = a["subtitle"]?.GetValue<string>() ?? "",
                Badge = a["badge"]?.GetValue<string>(),
                Note = a["note"]?.GetValue<string>(),
            });
            // Answers with the handle of the replacing card, or null if Replace returned none.
            return replaced is null ? null : (JsonNode)Hwnd(replaced);
        });
        TestControl.Register("cards.state", _ => CardsState());
        TestControl.Register("cards.mouse", a =>
        {
            var card = Card(a);
            // Feeds a synthetic mouse event: "kind" is required, the point defaults to (0, 0) and
            // clicks to 1.
            card.Simulate(a["kind"]!.GetValue<string>(),
                          new CGPoint(a["x"]?.GetValue<double>() ?? 0, a["y"]?.GetValue<double>() ?? 0),
                          a["clicks"]?.GetValue<int>() ?? 1);
            return true;
        });
        TestControl.Register("cards.progress", a =>
        {
            // A missing "value" passes null through to SetSavingProgress.
            Card(a).SetSavingProgress(a["value"]?.GetValue<double>());
            return true;
        });
        TestControl.Register("cards.dismiss", a =>
        {
            Card(a).Dismiss();
            return true;
        });
        TestControl.Register("cards.clearAll", a =>
        {
            // With "click" true and a pill present, presses and releases at a fixed point inside
            // the pill so the real click path runs; otherwise ClearAll is called directly.
            if ((a["click"]?.GetValue<bool>() ?? false) && CardStack.ClearAllPanel is { } pill)
            {
                pill.Simulate("down", new CGPoint(48, 13));
                pill.Simulate("up", new CGPoint(48, 13));
            }
            else CardStack.ClearAll();
            return true;
        });
        TestControl.Register("cards.capturable", a =>
        {
            bool on = a["on"]?.GetValue<bool>() ?? true;
            // "on" means capturable, so exclusion is its inverse; it applies to cards and notices
            // alike.
            CardStack.SetExcludedFromCapture(!on);
            Notice.SetExcludedFromCapture(!on);
            return true;
        });
        // Fake the file actions so tests drive Edit / Share-and-Actions without
        // launching a real app.
        TestControl.Register("cards.fake", a =>
        {
            // Replaces the real hooks for the rest of the process; nothing here puts Start's
            // handlers back.
            CardStack.OpenFile = p => Called("open", p);
            CardStack.RevealFile = p => Called("reveal", p);
            CardStack.TrashFile = p => { Called("trash", p); return true; };
            CardStack.CopyFile = p => Called("copy", p);
            CardStack.EditFile = c => Called("edit", c.Item.File);
            // The fake share logs "share-auto" or "share", then reports progress 0.25, 0.5, 0.75
            // and 1.0 about 100 ms apart before succeeding.
            CardStack.ShareFile = async (c, auto, progress) =>
            {
                Called(auto ? "share-auto" : "share", c.Item.File);
                for (int i = 1; i <= 4; i++)
                {
                    await Task.Delay(100);
                    progress(i / 4.0);
                }
                return true;
            };
            return true;
        });
        TestControl.Register("cards.calls", _ =>
        {
            // Snapshot taken under the lock, since the fake share handler appends after awaits.
            lock (Calls)
                return new JsonArray([.. Calls.Select(c => (JsonNode)c)]);
        });
        TestControl.Register("cards.hidden", a =>
        {
            // "on" defaults to true; ??= keeps at most one hold, and off releases and forgets it.
            if (a["on"]?.GetValue<bool>() ?? true)
                _testHold ??= Services.OwnUI.Hide();
            else { _testHold?.Release(); _testHold = null; }
            return Services.OwnUI.IsHidden;
        });

        // ---- the global reduced-motion switch ----
        TestControl.Register("motion.reduced", a =>
        {
            // A missing or null "on" clears the override; the answer is the resulting effective
            // setting.
            Motion.Override = a["on"]?.GetValue<bool?>();
            return Motion.Reduced;
        });

        // ---- notices: the short toasts ----
        TestControl.Register("notice.show", a =>
        {
            // "title" is required; seconds default to 2.2.
            Notice.Show(a["title"]!.GetValue<string>(), a["detail"]?.GetValue<string>(),
                        a["seconds"]?.GetValue<double>() ?? 2.2);
            // Returns the current notice's handle, or null if none is showing.
            return Notice.Current is { } n ? Hwnd(n) : null;
        });
        TestControl.Register("notice.state", _ => Notice.Current is { } n
            ? new JsonObject
            {
                ["hwnd"] = Hwnd(n), ["title"] = n.Title, ["detail"] = n.Detail,
                ["frame"] = Rect(n.Frame), ["pill"] = Rect(n.PillFrame), ["alpha"] = n.Alpha.Value(FrameClock.Now),
                ["visible"] = n.IsVisible, ["scale"] = n.Scale,
                ["clickThrough"] = n.Style.HasFlag(OverlayStyle.ClickThrough),
            }
            : null);

        // ---- feedback: shutter / flash switches and the played-sound log ----
        TestControl.Register("feedback.live", a =>
        {
            // "on" defaults to true, so an empty call turns feedback live; the answer is the new
            // live state.
            Feedback.Suppressed = !(a["on"]?.GetValue<bool>() ?? true);
            return !Feedback.Suppressed;
        });
        TestControl.Register("feedback.flash", a =>
        {
            // Without "w" the area is null and Flash gets no rectangle; with "w", all four of x,
            // y, w and h are required.
            var area = a["w"] is null ? (CGRect?)null
                : new CGRect(a["x"]!.GetValue<double>(), a["y"]!.GetValue<double>(),
                             a["w"]!.GetValue<double>(), a["h"]!.GetValue<double>());
            Feedback.Flash(area);
            return true;
        });
        TestControl.Register("feedback.play", a =>
        {
            // Maps test names to the Feedback play methods; an unknown name throws
            // ArgumentException.
            switch (a["sound"]!.GetValue<string>())
            {
                case "shutter": Feedback.PlayShutter(); break;
                case "record-start": Feedback.PlayRecordingStarted(); break;
                case "record-stop": Feedback.PlayRecordingStopped(); break;
                case "tink": Feedback.PlayCopied(); break;
                case "tick": Feedback.MeasureTick(); break;
                default: throw new ArgumentException("unknown sound");
            }
            return true;
        });
        TestControl.Register("feedback.state", _ =>
        {
            JsonArray history;
            // History is copied while holding a lock on the list itself.
            lock (Feedback.History)
                history = new JsonArray([.. Feedback.History.Select(h => (JsonNode)new JsonObject
                {
                    ["kind"] = h.Kind, ["name"] = h.Name, ["at"] = h.At,
                })]);
            return new JsonObject
            {
                ["history"] = history,
                ["suppressed"] = Feedback.Suppressed,
                ["soundsFolder"] = SoundPlayer.Folder,
                ["flashes"] = new JsonArray([.. Feedback.FlashOverlays.Select(f => (JsonNode)new JsonObject
                {
                    ["hwnd"] = Hwnd(f), ["frame"] = Rect(f.Frame), ["visible"] = f.IsVisible,
                    ["opacity"] = f.Opacity,
                    ["clickThrough"] = f.Style.HasFlag(OverlayStyle.ClickThrough),
                    ["excluded"] = f.Style.HasFlag(OverlayStyle.ExcludeFromCapture),
                })]),
            };
        });
    }

    private static void Called(string what, string file)
    {
        lock (Calls) Calls.Add(what + ":" + file);
    }

    private static Card Card(JsonObject a)
    {
        // Index defaults to 0, the first entry of CardStack.Cards; anything outside 0 to Count-1
        // throws ArgumentOutOfRangeException naming the argument object.
        int i = a["index"]?.GetValue<int>() ?? 0;
        if (i < 0 || i >= CardStack.Cards.Count)
            throw new ArgumentOutOfRangeException(nameof(a), $"no card {i}");
        return CardStack.Cards[i];
    }

    /// <summary>
    /// Rectangle as a four-number array: x, y, width, height.
    /// </summary>
    private static JsonArray Rect(CGRect r) => [r.X, r.Y, r.Width, r.Height];

    /// <summary>The overlay window's handle as a number — the window id on the
    /// wire.</summary>
    private static unsafe long Hwnd(OverlayWindow window) => (long)window.Handle.Value;

    private static JsonObject CardsState()
    {
        // One timestamp read up front, so every alpha and animating value in the snapshot is
        // sampled at the same instant.
        double now = FrameClock.Now;
        var cards = new JsonArray();
        // One object per card in stack order, combining the item's data with live layout,
        // animation, hover and button state.
        foreach (var card in CardStack.Cards)
            cards.Add(new JsonObject
            {
                ["hwnd"] = Hwnd(card),
                ["title"] = card.Item.Title,
                ["subtitle"] = card.Item.Subtitle,
                ["file"] = card.Item.File,
                ["saving"] = card.Item.Saving,
                ["badge"] = card.Item.Badge,
                ["note"] = card.Item.Note,
                ["mark"] = card.Item.Mark,
                ["editable"] = card.Item.Editable,
                ["frame"] = Rect(card.Frame),
                ["target"] = new JsonArray(card.X.Target, card.Y.Target),
                ["alpha"] = card.Alpha.Value(now),
                ["visible"] = card.IsVisible,
                ["scale"] = card.Scale,
                ["animating"] = card.IsAnimating(now),
                ["hovering"] = card.Hovering,
                ["hovered"] = card.HoveredElement.ToString(),
                ["controls"] = card.ControlsOpacity,
                ["zoom"] = card.ThumbnailZoom,
                ["blur"] = card.ThumbnailBlur,
                ["copyTitle"] = card.CopyTitle,
                ["pictureVersion"] = card.PictureVersion,
                ["progress"] = card.SavingProgress,
                ["shareProgress"] = card.ShareProgress,
                ["buttons"] = new JsonArray([.. card.Buttons.Select(b => (JsonNode)new JsonObject
                {
                    ["name"] = b.Element.ToString(), ["frame"] = Rect(b.Frame),
                })]),
            });
        // The clear-all pill and the shadows window may be absent; each then appears as JSON null.
        var clear = CardStack.ClearAllPanel;
        var shadows = CardStack.Shadows;
        return new JsonObject
        {
            ["hidden"] = CardStack.IsHidden,
            ["reduced"] = Motion.Reduced,
            ["cards"] = cards,
            ["clearAll"] = clear is null ? null : new JsonObject
            {
                ["hwnd"] = Hwnd(clear),
                ["visible"] = clear.IsVisible,
                ["frame"] = Rect(clear.Frame),
                ["alpha"] = clear.Alpha.Value(now),
                ["target"] = new JsonArray(clear.X.Target, clear.Y.Target),
            },
            ["shadows"] = shadows is null
                ? null
                : new JsonObject
                {
                    ["hwnd"] = Hwnd(shadows),
                    ["visible"] = shadows.IsVisible,
                    ["frame"] = Rect(shadows.Frame),
                },
            ["windows"] = CardStack.Windows().Count(),
        };
    }
}
