/*
 * Registers named test commands that let UI tests read and drive the account, analytics, cloud
 * sharing, prompt overlay, shared links and branding features. Each command is a lambda from a
 * JSON argument object to a JSON-convertible result, and is handed to TestControl under a dotted
 * name. Reads are built by the static helpers at the bottom, which flatten live feature state into
 * JsonObject trees. Some commands only start work, such as account.check and cloud.share, and the
 * test then polls a companion command (account.lastCheck, cloud.lastShare) for the outcome.
 */
using System.Text.Json.Nodes;
using Clap.Core;

namespace Clap.App;

/// Lets UI tests drive the account feature: state the feature holds, the
/// actions it defines, and the menu entries the shell would show.
internal static class AccountTestControl
{
    /// <summary>
    /// Outcome of the most recent account.check run. It is set to null when a run starts and filled
    /// in later on a thread-pool continuation, so null means either no run yet or one still pending
    /// or failed.
    /// </summary>
    private static JsonObject _lastCheck;

    /// <summary>
    /// Does nothing unless test control is enabled, so no command name exists in a normal run.
    /// Registration order carries no meaning beyond the names themselves.
    /// </summary>
    public static void Register()
    {
        if (!TestControl.Enabled) return;
        TestControl.Register("account.state", _ => AccountState());
        TestControl.Register("account.signIn", _ =>
        {
            AccountFeature.SignInInBrowser();
            // Returns the newest link the browser helper recorded, or null if nothing has been
            // opened yet.
            return (JsonNode)BrowserLinks.Opened.LastOrDefault();
        });
        TestControl.Register("account.check", a =>
        {
            // count defaults to 1; with 0 the range is empty, WhenAll completes at once and
            // results becomes an empty array.
            var n = a["count"]?.GetValue<int>() ?? 1;
            _lastCheck = null;
            var account = AccountFeature.Account;
            // Returns false without starting anything when there is no account, leaving _lastCheck
            // null.
            if (account == null) return false;
            // All n checks are started together, not one after another, so overlapping checks can
            // be tested.
            var tasks = Enumerable.Range(0, n).Select(_ => account.CheckAsync()).ToArray();
            // The continuation runs on the default (thread-pool) scheduler rather than whatever
            // scheduler is current. It records each result's runtime type name in start order. If
            // any check faults, t.Result throws inside the continuation and _lastCheck stays null.
            Task.WhenAll(tasks).ContinueWith(t => _lastCheck = new JsonObject
            {
                ["results"] = new JsonArray(t.Result.Select(r => (JsonNode)r.GetType().Name).ToArray())
            }, System.Threading.Tasks.TaskScheduler.Default);
            return true;
        });
        // Hands out a deep copy, so the caller never holds or attaches the stored node itself.
        TestControl.Register("account.lastCheck", _ => _lastCheck?.DeepClone());
        TestControl.Register("account.resume", a =>
        {
            // The resume duration in seconds defaults to 10 when not given.
            AccountFeature.Resumed(a["seconds"]?.GetValue<double>() ?? 10);
            return true;
        });
        TestControl.Register("account.signOut", a =>
        {
            AccountFeature.SignOut();
            return true;
        });
        TestControl.Register("account.powerBroadcast", a =>
        {
            // The three values are power-broadcast event codes matching their names; any event
            // string other than suspend or resumeSuspend, including a missing one, maps to
            // ChangedSettings.
            const uint Suspend = 0x0004, Resume = 0x0007, ChangedSettings = 0x8013;
            var e = a["event"]?.GetValue<string>() switch
            {
                "suspend" => Suspend,
                "resumeSuspend" => Resume,
                _ => ChangedSettings
            };
            // Posts the message to the app's message window, so the result only says whether it
            // was queued, not whether it was handled. The message window must already exist.
            return (bool)Windows.Win32.PInvoke.PostMessage(AppController.Shared.MessageWindow!.Handle,
                0x0218 /*WM_POWERBROADCAST*/, new Windows.Win32.Foundation.WPARAM((nuint)e), default);
        });
        TestControl.Register("account.menu", _ => Menu(AccountFeature.MenuEntry()));
        // With no transport the reply is an empty object; otherwise each counter name maps to its
        // count.
        TestControl.Register("account.sent", _ => new JsonObject(
            (AccountFeature.Transport?.Sent ?? new Dictionary<string, int>())
                .Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)kv.Value))));
        TestControl.Register("browser.opened", _ =>
            new JsonArray(BrowserLinks.Opened.Select(u => (JsonNode)u).ToArray()));
        TestControl.Register("gate.check", a =>
        {
            // When Parse gives null for the feature string, the check falls back to Recording.
            var f = SwiftRawValue.Parse<LicenceFeature>(a["feature"]?.GetValue<string>())
                ?? LicenceFeature.Recording;
            return Services.Gate.Check(f);
        });
        TestControl.Register("analytics.state", _ => new JsonObject
        {
            ["started"] = AnalyticsFeature.Instance?.IsStarted ?? false,
            ["waiting"] = AnalyticsFeature.Instance?.Waiting.Count ?? 0,
            ["sent"] = AnalyticsFeature.Sent,
            ["refused"] = AnalyticsFeature.Refused,
            ["relay"] = AnalyticsFeature.RelayUrl,
            ["events"] = new JsonArray((AnalyticsFeature.Instance?.Waiting
                .Select(e => e.DeepClone()).ToArray()) ?? Array.Empty<JsonNode>())
        });
        TestControl.Register("analytics.capture", a =>
        {
            // name is required: without it a["name"] is null and GetValue throws. kind is optional
            // and passed as null when absent.
            AnalyticsFeature.Capture(a["name"].GetValue<string>(),
                new Dictionary<string, object?> { ["kind"] = a["kind"]?.GetValue<string>() });
            return true;
        });
        TestControl.Register("analytics.flush", _ => { AnalyticsFeature.Flush(); return true; });
        TestControl.Register("analytics.share", a =>
        {
            var on = a["on"].GetValue<bool>();
            Services.Settings.SharesUsageData = on;
            // Turning sharing off also fires the settings opt-out hook, if one is set; turning it
            // on does not.
            if (!on) Clap.App.SettingsUI.SettingsHooks.OptedOut?.Invoke();
            return on;
        });
        TestControl.Register("cloud.share", a =>
        {
            var file = a["file"].GetValue<string>();
            var auto = a["auto"]?.GetValue<bool>() ?? false;
            // For an automatic share the auto-share rule is consulted first, and "not now" is
            // returned without sharing when it declines.
            if (auto && !CloudFeature.ShouldAutoShare()) return "not now";
            // The share task is not awaited; the test reads the result later through
            // cloud.lastShare.
            CloudFeature.ShareAsync(file, null, auto);
            return true;
        });
        TestControl.Register("cloud.lastShare", _ =>
            CloudFeature.LastOutcome is { } k ? Outcome(k) : null);
        TestControl.Register("cloud.clearLastShare", _ => { CloudFeature.ForgetLast(); return true; });
        TestControl.Register("cloud.state", _ => CloudState());
        TestControl.Register("cloud.refresh", a => { CloudFeature.Cloud?.RefreshAsync(); return true; });
        TestControl.Register("cloud.failParts", a =>
        {
            // parts maps part numbers, written as JSON keys, to integers, parsed with the
            // invariant culture; for example {"2": 1} becomes {2: 1}. A non-numeric key makes
            // int.Parse throw.
            var parts = a["parts"].AsObject()
                .ToDictionary(kv => int.Parse(kv.Key, System.Globalization.CultureInfo.InvariantCulture),
                              kv => kv.Value.GetValue<int>());
            AccountFeature.Transport?.FailParts(parts);
            return true;
        });
        TestControl.Register("cloud.autoShare", _ => CloudFeature.ShouldAutoShare());
        TestControl.Register("cloud.rateLimit", a =>
        {
            AccountFeature.Transport?.RateLimitUploads(a["times"]?.GetValue<int>() ?? 1);
            return true;
        });
        TestControl.Register("cloud.resumeAutoShare", _ => { CloudFeature.AutoShare.Reset(); return true; });
        TestControl.Register("settings.shareEveryCapture", a =>
        {
            Services.Settings.ShareEveryCapture = a["on"].GetValue<bool>();
            return Services.Settings.ShareEveryCapture;
        });
        TestControl.Register("prompt.placeAt", a =>
        {
            // Without x the overlay's position is cleared and it is excluded from capture; with x,
            // y must also be present.
            AllAccessPromptOverlay.PlaceAt = a["x"] == null ? null
                : new CGPoint(a["x"].GetValue<double>(), a["y"].GetValue<double>());
            AllAccessPromptOverlay.ExcludeFromCapture = a["x"] == null;
            return true;
        });
        TestControl.Register("prompt.state", _ =>
        {
            var p = AllAccessPromptOverlay.Current;
            return p == null ? null : new JsonObject
            {
                ["title"] = p.Content.Title,
                ["detail"] = p.Content.Detail,
                ["feature"] = SwiftRawValue.Of(p.Feature),
                ["buttons"] = new JsonArray(p.Buttons.Select(b => (JsonNode)new JsonObject
                {
                    // Each button's frame is reported so a test can locate it on screen.
                    ["label"] = b.Label, ["primary"] = b.Primary,
                    ["x"] = b.Frame.X, ["y"] = b.Frame.Y, ["w"] = b.Frame.Width, ["h"] = b.Frame.Height
                }).ToArray()),
                ["hwnd"] = (long)(nint)p.Handle,
                ["frame"] = Rect(p.PillFrame),
                ["size"] = new JsonArray((JsonNode)p.PillSize.Width, p.PillSize.Height),
                ["visible"] = p.IsVisible
            };
        });
        TestControl.Register("prompt.press", a =>
        {
            var p = AllAccessPromptOverlay.Current;
            if (p == null) return false;
            var label = a["label"].GetValue<string>();
            // When no label matches, FirstOrDefault yields the default element, and its null Label
            // is what the next check catches.
            var button = p.Buttons.FirstOrDefault(b => b.Label == label);
            if (button.Label == null) return false;
            p.Press(button.Action);
            return true;
        });
        TestControl.Register("prompt.dismiss", _ => { AllAccessPromptOverlay.Dismiss(); return true; });

        TestControl.Register("prompt.trialOffer", a =>
        {
            // Feature defaults to Recording, days to 7, variant to the enum's default value and
            // signedIn to true.
            var f = SwiftRawValue.Parse<LicenceFeature>(a["feature"]?.GetValue<string>()) ?? LicenceFeature.Recording;
            var content = AllAccessPrompt.Content.TrialOffer(
                Clap.Core.GateNames.DisplayName(f) + " is included with Clap Studio",
                a["days"]?.GetValue<int>() ?? 7,
                SwiftRawValue.Parse<TrialVariant>(a["variant"]?.GetValue<string>()).GetValueOrDefault(),
                a["signedIn"]?.GetValue<bool>() ?? true);
            AllAccessPromptOverlay.Show(content, f);
            return true;
        });
        TestControl.Register("prompt.trialEnding", a =>
        {
            var now = DateTime.UtcNow;
            // Variant defaults to NoCard when missing or unparsed.
            var x = SwiftRawValue.Parse<TrialVariant>(a["variant"]?.GetValue<string>()) ?? TrialVariant.NoCard;
            // The trial end is the requested number of days plus one minute ahead; with left = 1
            // and now at 12:00, until is 12:01 the next day.
            var until = now.AddDays(a["left"]?.GetValue<int>() ?? 1).AddMinutes(1);
            // trialMomentNow reads the live licence's own fields; hand it the variant/end it
            // should see.
            var moment = Clap.Core.AllAccessPrompt.TrialMomentNow(new Licence
            {
                Token = "", UserID = "stand-in", Email = "dash@clap.example", Plan = LicencePlan.Free,
                Tier = LicenceTier.Trial, Ui8Linked = false, Features = new HashSet<LicenceFeature>(),
                CloudQuota = 0, Studio = true, PassLifetime = false,
                Issued = now, Expires = now.AddSeconds(3600), Until = until,
                Trial = new TrialOffer(7, false, until, x,
                    Renews: x == TrialVariant.Card)
            }, now, null, null);
            // TrialMomentNow can return null, in which case nothing is shown and false is
            // returned.
            if (moment == null) return false;
            var (_, content) = moment.Value;
            AllAccessPromptOverlay.Show(content, LicenceFeature.Studio);
            return true;
        });
        TestControl.Register("prompt.free", a =>
        {
            var f = SwiftRawValue.Parse<LicenceFeature>(a["feature"]?.GetValue<string>()) ?? LicenceFeature.Recording;
            var now = DateTime.UtcNow;
            // The offer a signed-in free account is in.
            var licence = new Licence
            {
                Token = "", UserID = "stand-in", Email = a["email"]?.GetValue<string>(), Plan = LicencePlan.Free,
                Tier = LicenceTier.Free, Ui8Linked = false, Features = new HashSet<LicenceFeature>(),
                CloudQuota = 0, Studio = false, PassLifetime = false,
                Issued = now, Expires = now.AddSeconds(3600)
            };
            // The licence is a signed-in free-tier one with no features; the prompt content is
            // built from the requested feature and the optional email.
            AllAccessPromptOverlay.Show(Clap.Core.AllAccessPrompt.Content.Make(f, true, licence.Email, licence), f);
            return true;
        });
        TestControl.Register("links.show", a =>
        {
            // With x present, y, w and h are all required for the window rectangle; without x the
            // position is cleared.
            SharedLinksWindow.PlaceAt = a["x"] == null ? null
                : new Windows.Graphics.RectInt32(a["x"].GetValue<int>(), a["y"].GetValue<int>(),
                    a["w"].GetValue<int>(), a["h"].GetValue<int>());
            SharedLinksWindow.ShowWindow();
            return true;
        });
        TestControl.Register("links.state", _ =>
            SharedLinksWindow.Shown is { } w ? LinksState(w) : null);
        TestControl.Register("links.action", a =>
        {
            var w = SharedLinksWindow.Shown;
            if (w == null) return false;
            var id = a["id"].GetValue<string>();
            // Enum.Parse is case-sensitive and throws on an unknown kind name.
            var kind = Enum.Parse<LinkActions.Kind>(a["kind"].GetValue<string>());
            var days = a["days"]?.GetValue<int>() ?? 0;
            // Returns false when no window is shown or no listed file has the given id.
            var file = w.Files.FirstOrDefault(f => f.Id == id);
            if (file == null) return false;
            // The menu is built as for a studio account. The item must match the kind, and for
            // Expiry also the day count, which defaults to 0. First throws when nothing matches.
            var item = LinkActions.Menu(file, studio: true)
                .First(i => i.Kind == kind && (kind != LinkActions.Kind.Expiry || i.Days == days));
            // The optional password and the ask flag (default false) are passed through to the
            // window's action.
            w.Perform(file, item, a["password"]?.GetValue<string>(), a["ask"]?.GetValue<bool>() ?? false);
            return true;
        });
        TestControl.Register("links.close", _ => { SharedLinksWindow.Shown?.Close(); return true; });
        TestControl.Register("branding.show", a =>
        {
            BrandingWindow.PlaceAt = a["x"] == null ? null
                : new Windows.Graphics.PointInt32(a["x"].GetValue<int>(), a["y"].GetValue<int>());
            BrandingWindow.ShowWindow();
            // Reports whether a branding window is actually shown after the request.
            return BrandingWindow.Shown != null;
        });
        TestControl.Register("branding.state", _ =>
            BrandingWindow.Shown is { } w ? new JsonObject
            {
                ["name"] = w.Form.Name, ["site"] = w.Form.Site, ["color"] = w.Form.Color,
                ["problem"] = w.Form.Problem, ["hasLogo"] = w.Form.HasLogo,
                ["removesLogo"] = w.Form.RemovesLogo, ["loaded"] = w.IsLoaded,
                ["hwnd"] = (long)WinRT.Interop.WindowNative.GetWindowHandle(w)
            } : null);
        TestControl.Register("branding.set", a =>
        {
            // Only keys present in the arguments are applied; the rest of the form is left as it
            // is.
            if (BrandingWindow.Shown is not { } w) return false;
            if (a["name"] is { } v1) w.Form.Name = v1.GetValue<string>();
            if (a["site"] is { } v2) w.Form.Site = v2.GetValue<string>();
            if (a["color"] is { } v3) w.Form.Color = v3.GetValue<string>();
            if (a["logo"] is { } v4) w.ChooseLogo(v4.GetValue<string>());
            if (a["removeLogo"]?.GetValue<bool>() ?? false) w.Form.RemoveLogo();
            // Edited is called after every set, even when no field was given.
            w.Form.Edited();
            return true;
        });
        // Without a shown window this reports false rather than null.
        TestControl.Register("branding.save", _ => (bool?)(BrandingWindow.Shown?.Form.Save() ?? false));
        TestControl.Register("branding.remove", _ => { BrandingWindow.Shown?.Form.RemoveBranding(); return true; });
        TestControl.Register("branding.close", _ => { BrandingWindow.Shown?.Close(); return true; });
    }

    /// <summary>
    /// Flattens a CGRect into x/y/w/h fields for JSON.
    /// </summary>
    static JsonObject Rect(CGRect r) => new() { ["x"] = r.X, ["y"] = r.Y, ["w"] = r.Width, ["h"] = r.Height };

    /// <summary>
    /// Reads every field through null-conditionals, so a signed-out app still yields a full object
    /// with null or false values.
    /// </summary>
    static JsonObject AccountState()
    {
        var account = AccountFeature.Account;
        var licence = account?.Licence;
        // trialUntil is given only for a Trial-tier licence that has an end, in round-trip ISO
        // format; otherwise it is null.
        return new JsonObject
        {
            ["service"] = AccountFeature.Choice.Service?.Url,
            ["why"] = AccountFeature.Choice.Why,
            ["signedIn"] = account?.IsSignedIn ?? false,
            ["finishing"] = account?.IsFinishing ?? false,
            ["waiting"] = account?.IsWaitingForBrowser ?? false,
            ["email"] = account?.Email,
            ["user"] = account?.CurrentSession?.UserID,
            ["device"] = account?.Device,
            ["deviceName"] = account?.DeviceName,
            ["planName"] = account?.PlanName(),
            ["planSummary"] = account?.PlanSummary(),
            ["plan"] = licence == null ? null : SwiftRawValue.Of(licence.Plan),
            ["tier"] = licence == null ? null : SwiftRawValue.Of(licence.Tier),
            ["quota"] = licence?.CloudQuota,
            ["features"] = licence == null ? null
                : new JsonArray(licence.Features.Select(f => (JsonNode)SwiftRawValue.Of(f)).ToArray()),
            ["gateRecording"] = Services.Gate.Allows(LicenceFeature.Recording),
            ["gateStudio"] = Services.Gate.Allows(LicenceFeature.Studio),
            ["gateUnlocked"] = Services.Gate.Unlocked,
            ["currentLicence"] = Services.CurrentLicence != null,
            ["trialDays"] = account?.TrialDaysOnOffer ?? 0,
            ["trialUntil"] = licence is { Tier: LicenceTier.Trial, Until: { } u } ? u.ToString("o") : (string)null,
            ["trialEnded"] = licence?.TrialEnded() ?? false,
            ["trialVariant"] = account == null ? null : SwiftRawValue.Of(account.TrialVariantOnOffer),
            ["trialRenews"] = licence?.TrialRenews ?? false
        };
    }

    /// <summary>
    /// With no cloud object, used and quota are 0 and files is empty.
    /// </summary>
    static JsonObject CloudState()
    {
        var cloud = CloudFeature.Cloud;
        var state = new JsonObject
        {
            ["used"] = cloud?.Used ?? 0, ["quota"] = cloud?.Quota ?? 0,
            ["files"] = new JsonArray((cloud?.Files ?? Array.Empty<Clap.Core.Cloud.SharedFile>())
                .Select(f => (JsonNode)new JsonObject
                {
                    // Expiry is reported as Unix seconds, or null when the file has none.
                    ["id"] = f.Id, ["name"] = f.Name, ["url"] = f.Url, ["size"] = f.Size,
                    ["password"] = f.Password, ["expires"] = f.Expires is {} e ? Clap.Core.Cloud.UnixSeconds(e) : null,
                    ["allowDownload"] = f.AllowDownload, ["type"] = f.Type, ["hasThumb"] = f.HasThumb
                }).ToArray())
        };
        // Link settings are copied key by key from the stored settings, independent of the cloud
        // object.
        state["links"] = new JsonObject(Services.Settings.CloudLinks
            .Select(kv => KeyValuePair.Create(kv.Key, (JsonNode)kv.Value)));
        // pausedUntil is an ISO 8601 string while auto-share is paused, else null.
        state["pausedUntil"] = CloudFeature.AutoShare.PausedUntil is { } p
            ? Clap.Core.SwiftJson.ToIso8601(p) : null;
        state["lastCopied"] = CloudFeature.LastCopied;
        return state;
    }
    /// <summary>
    /// Shared, Locked and Full get their own fields. Any other outcome is reported by its type name
    /// with the first letter lowercased, so a type named Busy gives "busy".
    /// </summary>
    static JsonObject Outcome(Clap.Core.Cloud.Outcome o) => o switch
    {
        Clap.Core.Cloud.Outcome.Shared s => new JsonObject { ["kind"] = "shared", ["url"] = s.Url },
        Clap.Core.Cloud.Outcome.Locked l => new JsonObject
            { ["kind"] = "locked", ["feature"] = SwiftRawValue.Of(l.Feature) },
        Clap.Core.Cloud.Outcome.Full f => new JsonObject
            { ["kind"] = "full", ["used"] = f.Used, ["quota"] = f.Quota },
        _ => new() { ["kind"] = char.ToLowerInvariant(o.GetType().Name[0]) + o.GetType().Name[1..] }
    };

    /// <summary>
    /// Recurses into submenus, so nested entries keep their tree shape. Separators report id "-",
    /// headers report id "header", and unknown entry types give an empty object.
    /// </summary>
    static JsonNode Menu(Clap.App.Flyout.FlyoutEntry e) => e switch
    {
        Clap.App.Flyout.FlyoutItem i => new JsonObject { ["id"] = i.Id, ["title"] = i.Title, ["enabled"] = i.Enabled },
        Clap.App.Flyout.FlyoutSubmenu s => new JsonObject
            { ["id"] = s.Id, ["title"] = s.Title, ["items"] = new JsonArray(s.Items.Select(Menu).ToArray()) },
        Clap.App.Flyout.FlyoutSeparator => new JsonObject { ["id"] = "-" },
        Clap.App.Flyout.FlyoutHeader h => new JsonObject { ["id"] = "header", ["title"] = h.Title },
        _ => new JsonObject()
    };

    /// <summary>
    /// Unpacks the window's state tuple and reports each card by its key, title, meta text and
    /// picture, together with the window handle.
    /// </summary>
    static JsonObject LinksState(SharedLinksWindow w)
    {
        var (summary, meter, empty, cards, columns) = w.State;
        return new JsonObject
        {
            ["summary"] = summary, ["meter"] = meter, ["empty"] = empty, ["columns"] = columns,
            ["hwnd"] = (long)WinRT.Interop.WindowNative.GetWindowHandle(w),
            ["cards"] = new JsonArray(cards.Select(c => (JsonNode)new JsonObject
                { ["id"] = c.Key, ["title"] = c.Title, ["meta"] = c.Meta, ["picture"] = c.Picture })
                .ToArray())
        };
    }
}
