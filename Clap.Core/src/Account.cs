using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>
/// Whether you're signed in to Clap (and what your licence allows). The apps show the state;
/// they don't implement it. Built on a Device (its "uniqueKey" on every auth request), a
/// SecretStore (the sign-in survives quitting), and an IAccountTransport (tests answer it
/// locally). Sign-in opens the browser to the service's connect page; the code comes back
/// through the app's auth callback. This may be called from any thread.
/// </summary>
public sealed class Account
{
    public const double CheckInterval = 3600;
    public const double CheckTolerance = 300;
    public const double WakeDelay = 10;

    public sealed record Service(string Url, string Env, byte[] PublicKey)
    {
        /// <summary>From the app's bundled config (base64url public key): null when the service isn't configured.</summary>
        public static Service? From(string? url, string? env, string? publicKey)
        {
            // The service is unconfigured unless the URL is absolute, an environment is given and
            // the key decodes to exactly 32 bytes.
            if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out _) || env is null) return null;
            var bytes = publicKey is null ? null : SignedToken.Base64Url(publicKey);
            return bytes?.Length == 32 ? new Service(url, env, bytes) : null;
        }

        public string Endpoint(string path) => Url.TrimEnd('/') + "/" + path;
        public string Host => Uri.TryCreate(Url, UriKind.Absolute, out var u) ? u.Host : "clap";
    }

    /// <summary>What's kept between launches (secret): who's signed in and their last licence.</summary>
    public sealed record Session
    {
        [JsonPropertyName("userID")]      public required string UserID { get; init; }
        [JsonPropertyName("email")]       public string? Email { get; init; }
        [JsonPropertyName("refreshToken")] public required string RefreshToken { get; init; }
        [JsonPropertyName("licence")]     public string? Licence { get; init; }

        public byte[] Encode() => JsonSerializer.SerializeToUtf8Bytes(this, CoreJsonContext.Default.Session);
        public static Session? Decode(byte[]? data)
        {
            if (data is null) return null;
            // An unreadable stored session reads as signed out rather than failing the launch.
            try { return JsonSerializer.Deserialize(data, CoreJsonContext.Default.Session); }
            catch (JsonException) { return null; }
        }
    }

    public abstract record SignedOutReason
    {
        public sealed record Replaced(string? By) : SignedOutReason;

        public sealed record Ended : SignedOutReason;
    }

    public abstract record Refresh
    {
        public sealed record Updated : Refresh;

        public sealed record Unavailable : Refresh;

        public sealed record SignedOut(SignedOutReason Reason) : Refresh;
    }

    public abstract record SignInResult
    {
        public sealed record SignedIn : SignInResult;

        public sealed record NotExpected : SignInResult;

        public sealed record Failed(string Message) : SignInResult;
    }

    public abstract record TrialStart
    {
        public sealed record Started(DateTime Ends, TrialVariant Variant = TrialVariant.NoCard) : TrialStart;
        public sealed record Checkout(string Url, int Days) : TrialStart;
        public sealed record Used : TrialStart;
        public sealed record Paid : TrialStart;
        public sealed record Off : TrialStart;
        public sealed record Unavailable : TrialStart;
        public sealed record SignedOut : TrialStart;
    }

    private sealed record Tokens(string Access, string Refresh, double ExpiresIn, string UserID, string? Email)
    {
        public static Tokens? From(JsonObject json)
        {
            if (JsonRead.String(json, "access_token") is not { } access) return null;
            if (JsonRead.String(json, "refresh_token") is not { } refresh) return null;
            if (JsonRead.Object(json, "user") is not { } user) return null;
            if (JsonRead.String(user, "id") is not { } id) return null;
            // A missing expires_in counts as 900 seconds (15 minutes).
            return new Tokens(access, refresh, JsonRead.Number(json, "expires_in") ?? 900, id, JsonRead.String(user, "email"));
        }
    }

    private readonly ISecretStore store;
    private readonly IAccountTransport transport;
    private readonly Func<DateTime> now;
    private readonly Lock gate = new();
    private Session? session;
    private Licence? licence;
    private bool isFinishing;
    private (string State, PKCE Pkce, DateTime At)? pending;
    private (string Token, DateTime ExpiresAt)? access;    // access tokens are 15-minute, stored nowhere
    private Task<string>? rotation;
    private IDisposable? retry;
    private int retries;

    public sealed class SignedOutException : Exception
    {
        public SignedOutException() : base("Not signed in to Clap")
        {
        }

        public SignedOutException(string message) : base(message)
        {
        }

        public SignedOutException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    private sealed class ServiceSignedOutException(SignedOutReason reason) : Exception("Signed out by Clap's service")
    {
        public SignedOutReason Reason => reason;
    }

    private sealed class UnavailableException() : Exception("Clap's service couldn't be reached")
    {
    }

    public Account(Service service, string device, string deviceName, ISecretStore store,
                   IAccountTransport transport, Func<DateTime>? now = null)
    {
        Info = service;
        // Lowercased so the device matches the uniqueKey the licence is checked against.
        Device = device.ToLowerInvariant();    // uniqueKey carries lowercase
        DeviceName = deviceName;
        this.store = store;
        this.transport = transport;
        this.now = now ?? (() => DateTime.UtcNow);
        if (Session.Decode(store.Read()) is { } kept)
        {
            session = kept;
            // The kept licence counts only if it still verifies for this user and device.
            licence = kept.Licence is { } token ? Check(token, kept.UserID) : null;
        }
    }

    /// <summary>The kept licence, read without an account: null when there's none or it doesn't verify.</summary>
    public static Licence? StoredLicence(Service service, string device, ISecretStore store)
    {
        if (Session.Decode(store.Read()) is not { Licence: { } token } kept) return null;
        // A licence is used only when its user matches the kept sign-in's user, so a token kept
        // alongside another user's session doesn't count.
        return Licence.Read(token, service.PublicKey, device, service.Env) is { UserID: var owner } stored && owner == kept.UserID
            ? stored : null;
    }

    public Service Info { get; }
    public string Device { get; }
    public string DeviceName { get; }
    public Session? CurrentSession { get { lock (gate) return session; } }
    public Licence? Licence { get { lock (gate) return licence; } }
    public bool IsFinishing { get { lock (gate) return isFinishing; } }
    public bool IsSignedIn { get { lock (gate) return session is not null; } }
    /// <summary>A sign-in was begun in the browser and its callback can still count (see CompleteAsync).</summary>
    public bool IsWaitingForBrowser { get { lock (gate) return pending is { } p && now() - p.At < TimeSpan.FromMinutes(15); } }

    /// <summary>Your email: the licence's, else the one kept with the sign-in.</summary>
    public string? Email { get { lock (gate) return licence?.Email ?? session?.Email; } }

    public Action? OnChange { get; set; }
    /// <summary>The service ended the session (wrong device, signed out elsewhere): shows "Sign In" again.</summary>
    public Action<SignedOutReason>? OnSignedOut { get; set; }
    /// <summary>The app's "Track": (event, properties). Wire it to the app's tracker (SystemIO.Track or its own).</summary>
    public Action<string, IReadOnlyDictionary<string, object>>? Track { get; set; }
    public Action<string>? Log { get; set; }

    /// <summary>Overridable for tests: how to wait (seconds).</summary>
    public Func<double, Action, IDisposable> Schedule { get; set; } = (s, work) =>
        new Timer(_ => work(), null, TimeSpan.FromSeconds(s), Timeout.InfiniteTimeSpan);

    public static readonly IReadOnlyList<double> RetryDelays = [30, 300];

    public void Start()
    {
        if (IsSignedIn) CheckAsync();
    }

    /// <summary>Re-check with the service (what the app does at most every hour, and that wakes it).</summary>
    public async Task<Refresh> CheckAsync()
    {
        // A scheduled self-retry is cancelled whenever anyone checks, so two retry chains never
        // run side by side.
        lock (gate) { retry?.Dispose(); retry = null; }    // someone asking makes the self-retry redundant
        Refresh result = await RefreshLicenceAsync();
        lock (gate)
        {
            // Couldn't reach the service: keep the stored picture and try again soon.
            if (result is Refresh.Unavailable && session is not null && retries < RetryDelays.Count)
            {
                var delay = RetryDelays[retries++];
                retry = Schedule(delay, () => CheckAsync());
            }
            else retries = 0;
        }
        return result;
    }

    public string BeginSignIn()    // the URL to open
    {
        var pkce = new PKCE();
        var state = PKCE.RandomToken(32);
        lock (gate) pending = (state, pkce, now());
        var q = string.Join("&", new[] { ("challenge", pkce.Challenge), ("state", state), ("device", Device), ("name", DeviceName) }
            .Select(p => p.Item1 + "=" + Encode(p.Item2)));
        Changed();
        return Info.Endpoint("connect") + "?" + q;
    }

    public async Task<SignInResult> CompleteAsync(AuthCallback callback)    // the auth callback
    {
        PKCE pkce;
        lock (gate)
        {
            // A callback counts only when its state matches the pending one and arrives within 15
            // minutes of BeginSignIn; otherwise it is ignored and any pending sign-in stays.
            if (pending is (var expected, var verifier, var at) && expected == callback.State && now() - at < TimeSpan.FromMinutes(15))
            { }
            else return new SignInResult.NotExpected();                     // stray or expired
            // The pending state is consumed before the network call, so a repeated callback with
            // the same code is answered NotExpected.
            pending = null; isFinishing = true;
            pkce = verifier;
        }
        try
        {
            (int status, JsonObject json) response;
            try
            {
                response = await RequestAsync("POST", "api/token", new()
                {
                    ["grant_type"] = "authorization_code", ["code"] = callback.Code,
                    ["code_verifier"] = pkce.Verifier, ["device"] = Device,
                });
            }
            catch (Exception error) when (IsUnreachable(error))
            {
                return new SignInResult.Failed("Couldn’t reach Clap’s service. Check your connection, then choose Sign In again.");
            }
            if (response.status != 200 || Tokens.From(response.json) is not { } tokens)
            {
                Log?.Invoke($"sign-in: code refused ({response.status} {JsonRead.String(response.json, "error") ?? "-"})");
                return new SignInResult.Failed("That sign-in link has expired or was already used. Choose Sign In again.");
            }
            lock (gate)
            {
                // The licence starts empty: a licence kept from an earlier user must not carry
                // over to the new one.
                session = new Session { UserID = tokens.UserID, Email = tokens.Email, RefreshToken = tokens.Refresh, Licence = null };
                access = (tokens.Access, now().AddSeconds(tokens.ExpiresIn));
                Save();
            }
            Log?.Invoke("signed in (user " + tokens.UserID + ")");
            await RefreshLicenceAsync();                                    // fetch the licence
            if (IsSignedIn) Track?.Invoke("signed in", new Dictionary<string, object> { ["where"] = "app" });
            // RefreshLicenceAsync can end the session (for example device_replaced), so success is
            // judged by the session still being there afterwards.
            return IsSignedIn ? new SignInResult.SignedIn() : new SignInResult.Failed("The sign-in didn’t finish. Choose Sign In again.");
        }
        finally
        {
            lock (gate) isFinishing = false;
            Changed();
        }
    }

    public string ConnectUI8Page => Info.Endpoint("account/link-ui8");

    public static readonly (string Title, string Detail, double Seconds) SignInNotice =
        ("Continue in your browser", "Sign in on the Clap page, then click Allow", 3);
    public static readonly (string Title, string Detail, double Seconds) ConnectUI8Notice =
        ("Continue in your browser", "Sign in to UI8 there to connect it", 3);

    /// <summary>The magic-login link for the subscription dashboard (Stripe): null if it can't be asked for (not signed in, unreachable, or the reply isn't a link).</summary>
    public async Task<string?> ManageSubscriptionPageAsync()
    {
        try
        {
            var (status, json) = await CallAsync("POST", "api/billing-portal", withLicence: false);
            return status == 200 && JsonRead.String(json, "url") is { } url && Uri.TryCreate(url, UriKind.Absolute, out _)
                ? url : null;
        }
        catch (SignedOutException) { return null; }
        catch (Exception error) when (IsUnreachable(error)) { return null; }
    }

    /// <summary>The plans page, signed in when a link for it comes back in time; otherwise the plain page.</summary>
    public Task<string?> PlansPageAsync() => SignedInPageAsync("/pricing", "https://app.example/pricing");

    public Task<string?> CheckoutPageAsync(StudioBilling billing) => SignedInPageAsync(StudioPrices.CheckoutPath(billing), Gate.CheckoutPage(billing));

    private async Task<string?> SignedInPageAsync(string next, string otherwise)
    {
        var link = WebLinkAsync(next);
        // The signed-in link gets 4 seconds; after that the plain page is used and the link
        // request is left to finish unobserved.
        var url = await Task.WhenAny(link, Task.Delay(TimeSpan.FromSeconds(4))) == link ? await link : null;
        return url ?? otherwise;
    }

    /// <summary>The link that signs the browser in and goes on to <paramref name="next"/>. Refreshes the sign-in if needed;
    /// null when there's no sign-in, or it can't be asked for or used (unreachable, a link that isn't https).</summary>
    private async Task<string?> WebLinkAsync(string next)
    {
        if (!IsSignedIn) return null;
        try
        {
            var (status, json) = await CallAsync("POST", "api/web-link",
                new JsonObject { ["next"] = next }, withLicence: false);
            string? url;
            return status == 200 && JsonRead.String(json, "url") is { } found
                   && Uri.TryCreate(found, UriKind.Absolute, out _)
                   && (url = found) is not null && SwiftUrl.Parse(url).Scheme == "https" ? url : null;
        }
        catch (SignedOutException) { return null; }
        catch (Exception error) when (IsUnreachable(error)) { return null; }
    }

    public static readonly (string Title, string Detail, double Seconds) ManageSubscriptionFailedNotice =
        ("Couldn’t open your subscription", "Try again in a moment, or write to hello@app.example", 5);

    public async Task SignOutAsync()
    {
        string? token;
        Session current;
        lock (gate)
        {
            if (session is not { } live) return;
            current = live;
            // Sign-out reuses the current access token only if it has more than 30 seconds left;
            // otherwise it spends the refresh token for a fresh one.
            token = access is (var stored, var when) && (when - now()).TotalSeconds > 30 ? stored : null;
        }
        // The local session is forgotten before any network call, so the app shows signed out at
        // once even if the service can't be reached.
        End(null);                                  // the user asked: no message
        if (token is null)
        {
            try
            {
                var response = await RequestAsync("POST", "api/token", new()
                {
                    ["grant_type"] = "refresh_token", ["refresh_token"] = current.RefreshToken, ["device"] = Device,
                });
                if (response.status == 200) token = Tokens.From(response.json)?.Access;
            }
            catch (Exception error) when (IsUnreachable(error)) { }
        }
        if (token is not null)
        {
            try { await RequestAsync("POST", "api/signout", bearer: token); }
            catch (Exception error) when (IsUnreachable(error)) { }
        }
        Log?.Invoke("signed out of UI8");
    }

    /// <summary>The endpoint answers every device with the newest licence (so renewing elsewhere shows up here).</summary>
    public async Task<Refresh> RefreshLicenceAsync()
    {
        if (!IsSignedIn) return new Refresh.Unavailable();
        try
        {
            // At most two attempts: the second one only after an invalid_token reply cleared the
            // cached access token and forced a rotation.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                var response = await RequestAsync("GET", "api/licence", bearer: await AccessTokenAsync());
                var error = JsonRead.String(response.json, "error");
                switch (response.status)
                {
                    case 200:
                        // A licence that fails verification for this user and device is not kept,
                        // and the stored one stays in place.
                        if (JsonRead.String(response.json, "licence") is not { } token || Accept(token) is null)
                        {
                            Log?.Invoke("licence: the service sent one that doesn't check out");
                            return new Refresh.Unavailable();
                        }
                        Changed();
                        return new Refresh.Updated();
                    case 401 when error == "invalid_token" && attempt == 0:
                        lock (gate) access = null;
                        continue;
                    case 401 when error == "device_replaced":
                        // The service's 401s other than these fall through to Unavailable and keep
                        // the session.
                        return End(new SignedOutReason.Replaced(JsonRead.String(response.json, "activeDevice")));
                    case 401 when error == "signed_out":
                        return End(new SignedOutReason.Ended());
                }
                Log?.Invoke($"licence: {response.status} {error ?? "-"}");
                return new Refresh.Unavailable();
            }
            return new Refresh.Unavailable();
        }
        catch (ServiceSignedOutException definitive) { return new Refresh.SignedOut(definitive.Reason); }
        catch (Exception error) when (error is UnavailableException || IsUnreachable(error)) { return new Refresh.Unavailable(); }
    }

    /// <summary>The length of the trial now on offer; 0 when nothing is on offer. Taken from your licence while you're signed in, and from <see cref="RefreshTrialOfferAsync"/> while signed out.</summary>
    public int TrialDaysOnOffer { get { lock (gate) return session is not null ? licence?.TrialDaysOnOffer ?? 0 : trialDaysOnOffer ?? 0; } }

    /// <summary>Which trial is waiting, from the same places as <see cref="TrialDaysOnOffer"/>. No-card until we hear otherwise.</summary>
    public TrialVariant TrialVariantOnOffer { get { lock (gate) return session is not null ? licence?.TrialVariant ?? TrialVariant.NoCard : trialVariantOnOffer ?? TrialVariant.NoCard; } }
    private int? trialDaysOnOffer;
    private TrialVariant? trialVariantOnOffer;

    /// <summary>Asks for the trial on offer without signing in (the sign-in view shows it before you pick an option). Answers with <see cref="TrialDaysOnOffer"/>.</summary>
    public async Task<int> RefreshTrialOfferAsync()
    {
        try
        {
            var (status, json) = await RequestAsync("GET", "api/trial?device=" + Encode(Device));
            if (status == 200 && JsonRead.Number(json, "days") is { } days)
            {
                // The offered length is held to 0–365 days whatever the service sends; an unknown
                // or missing variant counts as no-card.
                var length = (int)Math.Clamp(days, 0, 365);
                var variant = SwiftRawValue.Parse<TrialVariant>(JsonRead.String(json, "variant")) ?? TrialVariant.NoCard;
                bool changed;
                lock (gate)
                {
                    changed = trialDaysOnOffer != length || trialVariantOnOffer != variant;
                    trialDaysOnOffer = length;
                    trialVariantOnOffer = variant;
                }
                if (changed) Changed();
            }
        }
        catch (Exception error) when (IsUnreachable(error)) { }
        return TrialDaysOnOffer;
    }

    /// <summary>Starts the offered trial (signed in): the card one answers with its checkout (<see cref="TrialStart.Checkout"/>), the no-card one with your kept licence updated to it (<see cref="TrialStart.Started"/>); the service itself says "you've used your one trial", "you have a plan" or "trials are off" (<see cref="TrialStart.Used"/> / <see cref="TrialStart.Paid"/> / <see cref="TrialStart.Off"/>, asking again so the picture is the current one).</summary>
    public async Task<TrialStart> StartTrialAsync()
    {
        if (!IsSignedIn) return new TrialStart.SignedOut();
        try
        {
            for (var attempt = 0; attempt < 2; attempt++)    // a second try only after the offer changed
            {
                // The endpoint follows the offer as currently known; after other_variant the
                // licence is refreshed and the loop asks again with the new variant.
                var card = TrialVariantOnOffer == TrialVariant.Card;
                var (status, json) = await CallAsync("POST", card ? "api/trial/checkout" : "api/trial");
                var error = JsonRead.String(json, "error");
                switch (status)
                {
                    case 200 when card:    // the offered card trial: where to enter it
                        if (JsonRead.String(json, "url") is { } url && Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme == "https")
                        {
                            Log?.Invoke("trial: its checkout opens in the browser");
                            return new TrialStart.Checkout(url, Licence?.Trial?.Days ?? 0);
                        }
                        break;
                    case 200 when JsonRead.String(json, "licence") is { } token && Accept(token) is { } started:    // the no-card one, started at once
                        Log?.Invoke($"trial started (until {started.Until ?? started.Expires:u})");
                        Changed();
                        return new TrialStart.Started(started.Until ?? started.Expires, TrialVariant.NoCard);
                    case 409 when error == "other_variant" && attempt == 0:    // the offer changed while you were here: take it again as it is now
                        if (await RefreshLicenceAsync() is Refresh.SignedOut) return new TrialStart.SignedOut();
                        continue;
                    case 409 when error == "trial_used":
                        // These refreshes run in the background; the answer doesn't wait for them.
                        _ = RefreshLicenceAsync();
                        return new TrialStart.Used();
                    case 409 when error == "already_paid":
                        _ = RefreshLicenceAsync();
                        return new TrialStart.Paid();
                    case 403 when error == "trials_off":    // switched off after the page set the offer
                        // The offer is zeroed at once so the UI stops offering a trial before the
                        // refresh comes back.
                        lock (gate) trialDaysOnOffer = 0;
                        _ = RefreshLicenceAsync();
                        return new TrialStart.Off();
                    case 401:                        // signed out some other way during the call
                        return await RefreshLicenceAsync() is Refresh.SignedOut ? new TrialStart.SignedOut() : new TrialStart.Unavailable();
                }
                Log?.Invoke($"trial: {status} {error ?? "-"}");
                return new TrialStart.Unavailable();
            }
            return new TrialStart.Unavailable();
        }
        catch (SignedOutException) { return new TrialStart.SignedOut(); }
        catch (Exception error) when (error is UnavailableException || IsUnreachable(error)) { return new TrialStart.Unavailable(); }
    }

    /// <summary>After the card entry in the browser: checks every <paramref name="every"/> for <paramref name="checks"/> times and answers with the trial once it's there, <see cref="TrialStart.Paid"/> when a plan came instead, <see cref="TrialStart.Used"/> when the trial can no longer be had, <see cref="TrialStart.SignedOut"/> when you're signed out, or null when nothing turned up (or the wait was cancelled).</summary>
    public async Task<TrialStart?> WaitForTrialAsync(TimeSpan every, int checks, CancellationToken cancel = default)
    {
        for (var i = 0; i < checks; i++)
        {
            try { await Task.Delay(every, cancel); }
            catch (OperationCanceledException) { return null; }
            if (!IsSignedIn || await RefreshLicenceAsync() is Refresh.SignedOut) return new TrialStart.SignedOut();
            // No licence yet means nothing is known; the wait goes on to the next check.
            if (Licence is not { } current) continue;
            switch (current.Tier)
            {
                case LicenceTier.Trial:
                    Log?.Invoke($"trial started (until {current.Until ?? current.Expires:u})");
                    return new TrialStart.Started(current.Until ?? current.Expires, current.TrialVariant);
                case LicenceTier.Free:
                    // A free licence that is no longer eligible means the trial won't come, so
                    // waiting stops.
                    if (current.Trial is { Eligible: false }) return new TrialStart.Used();
                    break;
                default:    // any plan settles it
                    return new TrialStart.Paid();
            }
        }
        return null;
    }

    /// <summary>Keeps a licence token only while it checks out for your sign-in.</summary>
    private Licence? Accept(string token)
    {
        lock (gate)
        {
            // A token is kept only while a session exists and the token verifies for that
            // session's user, device and environment.
            if (session is not { } current || Check(token, current.UserID) is not { } accepted) return null;
            licence = accepted;
            // The licence's email, when present, replaces the one kept with the sign-in.
            session = current with { Licence = token, Email = accepted.Email ?? current.Email };
            Save();
            return accepted;
        }
    }

    private async Task<string> AccessTokenAsync()
    {
        TaskCompletionSource<string>? mine = null;
        Task<string> task;
        lock (gate)
        {
            // An access token with 30 seconds or less left counts as expired, so a request doesn't
            // start with a token that lapses before the service reads it.
            if (access is (var token, var expires) && (expires - now()).TotalSeconds > 30) return token;
            if (rotation is null)
            {
                // Continuations run asynchronously so that waiters resuming on SetResult don't run
                // inline inside this method before rotation is cleared.
                mine = new(TaskCreationOptions.RunContinuationsAsynchronously);
                rotation = mine.Task;
            }
            task = rotation;
        }
        if (mine is not null)
        {
            try
            {
                mine.SetResult(await RotateAsync());
            }
            catch (Exception error)
            {
                mine.SetException(error);
            }
            finally
            {
                lock (gate)
                {
                    // Clears only its own rotation, so the next expiry starts a fresh rotation and
                    // a failed one isn't handed out again.
                    if (rotation == mine.Task) rotation = null;
                }
            }
        }
        return await task;
    }

    private async Task<string> RotateAsync()
    {
        if (CurrentSession is not { } current) throw new ServiceSignedOutException(new SignedOutReason.Ended());
        var response = await RequestAsync("POST", "api/token", new()
        {
            ["grant_type"] = "refresh_token", ["refresh_token"] = current.RefreshToken, ["device"] = Device,
        });
        if (response.status == 200 && Tokens.From(response.json) is { } tokens)
        {
            lock (gate)
            {
                // The new tokens are kept only if the session still holds the refresh token this
                // rotation spent; a sign-out or another sign-in in the meantime wins and the
                // tokens are dropped.
                if (session is { } live && live.RefreshToken == current.RefreshToken)
                {
                    session = live with { RefreshToken = tokens.Refresh };
                    access = (tokens.Access, now().AddSeconds(tokens.ExpiresIn));
                    Save();
                    return tokens.Access;
                }
            }
        }
        // Reached both on a refused reply and when the session changed under the rotation; only
        // these two errors sign out, anything else is treated as an outage so the kept sign-in
        // survives.
        switch (JsonRead.String(response.json, "error"))
        {
            case "device_replaced": End(new SignedOutReason.Replaced(null)); throw new ServiceSignedOutException(new SignedOutReason.Replaced(null));
            case "invalid_grant":   End(new SignedOutReason.Ended()); throw new ServiceSignedOutException(new SignedOutReason.Ended());
            default: throw new UnavailableException();
        }
    }

    /// <summary>Authenticated call to the Clap API, rotating the access token and retrying once if it expires.</summary>
    public async Task<(int Status, JsonObject Json)> CallAsync(string method, string path,
        JsonObject? json = null, byte[]? data = null, string type = "application/octet-stream", bool withLicence = false)
    {
        var result = await CallForDataAsync(method, path, json, data, type, withLicence);
        return (result.Status, SignedToken.JsonObjectFrom(result.Data) ?? new JsonObject());
    }

    public async Task<(int Status, byte[] Data)> CallForDataAsync(string method, string path,
        JsonObject? json = null, byte[]? data = null, string type = "application/octet-stream", bool withLicence = false)
    {
        if (!IsSignedIn) throw new SignedOutException();
        for (var attempt = 0; attempt < 2; attempt++)
        {
            string token;
            try { token = await AccessTokenAsync(); }
            catch (ServiceSignedOutException definitive)
            {
                throw new SignedOutException("Signed out by Clap's service", definitive);
            }
            var headers = new Dictionary<string, string> { ["Accept"] = "application/json", ["Authorization"] = "Bearer " + token };
            // The licence token goes along only when the caller asks for it and one is held.
            if (withLicence && Licence?.Token is { } licence) headers["X-Clap-Licence"] = licence;
            byte[]? sent = null;
            TimeSpan? limit = null;
            if (json is not null)
            {
                sent = Encoding.UTF8.GetBytes(SwiftJson.Write(json, SwiftJsonFormatting.None));
                headers["Content-Type"] = "application/json";
            }
            else if (data is not null)
            {
                sent = data;
                headers["Content-Type"] = type;
                limit = TimeSpan.FromSeconds(120); // uploads get longer than the rest
            }
            var (received, status) = await transport.SendAsync(new AccountRequest(method, Info.Endpoint(path), headers, sent, limit));
            var reply = SignedToken.JsonObjectFrom(received) ?? new JsonObject();
            // One retry on invalid_token with the cached access token dropped; a second
            // invalid_token is returned to the caller as is.
            if (status == 401 && JsonRead.String(reply, "error") == "invalid_token" && attempt == 0)
            {
                lock (gate) access = null;
                continue;
            }
            return (status, received);
        }
        // Reached only if both attempts hit the retry branch, which the attempt check rules out.
        throw new SignedOutException();
    }

    // MARK: - Internals

    private Licence? Check(string token, string user)
        => Licence.Read(token, Info.PublicKey, Device, Info.Env) is { UserID: var owner } licence && owner == user
            ? licence : null;

    private Refresh End(SignedOutReason? reason)                    // forgets the session
    {
        lock (gate) { session = null; licence = null; access = null; Save(); }
        Changed();
        // A null reason is a user sign-out: no log of a service sign-out and no OnSignedOut
        // callback.
        if (reason is null) return new Refresh.Unavailable();
        Log?.Invoke($"signed out by the service ({reason})");
        OnSignedOut?.Invoke(reason);
        return new Refresh.SignedOut(reason);
    }

    private void Save()
    {
        // A null session writes null, which is how a sign-out clears the store.
        if (!store.Write(session?.Encode())) Log?.Invoke("account: couldn’t save the sign-in");
    }

    private void Changed() => OnChange?.Invoke();
    private async Task<(int status, JsonObject json)> RequestAsync(string method, string path,
        Dictionary<string, string>? body = null, string? bearer = null)
    {
        var headers = new Dictionary<string, string> { ["Accept"] = "application/json" };
        byte[]? data = null;
        if (body is not null)
        {
            var json = new JsonObject(body.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)JsonValue.Create(kv.Value))));
            data = Encoding.UTF8.GetBytes(SwiftJson.Write(json, SwiftJsonFormatting.None));
            headers["Content-Type"] = "application/json";
        }
        if (bearer is not null) headers["Authorization"] = "Bearer " + bearer;
        var (received, status) = await transport.SendAsync(new AccountRequest(method, Info.Endpoint(path), headers, data));
        return (status, SignedToken.JsonObjectFrom(received) ?? new JsonObject());
    }

    // A sign-out is not an outage; memory pressure must stop the app, not become one.
    private static bool IsUnreachable(Exception error) => error is not ServiceSignedOutException and not SignedOutException and not OutOfMemoryException;
    public static string Encode(string s) => Uri.EscapeDataString(s);

    /// <summary>"Checking…" until this device has checked before; then "Offline" rather than a plan that may have ended.</summary>
    public string PlanName(DateTime? at = null)
    {
        if (Licence is not { } licence) return "Checking Plan…";
        // A licence that isn't current reads as "Offline" rather than the plan it named, since
        // that plan may have ended.
        return licence.IsCurrent(at) ? PlanNameOf(licence.Tier) : "Offline";
    }

    public static string PlanNameOf(LicenceTier tier) => tier switch
    {
        LicenceTier.Studio => "Studio",
        LicenceTier.Lifetime => "Lifetime",
        LicenceTier.AllAccess or LicenceTier.AllAccessLifetime => "All-Access",
        LicenceTier.Trial => "Studio Trial",
        _ => "Free",
    };

    /// <summary>What you have, for the readout: the plan, and its end date when there is one.</summary>
    public string PlanSummary(DateTime? at = null, CultureInfo? culture = null)
    {
        if (Licence is not { } licence) return "Checking your plan…";
        if (!licence.IsCurrent(at)) return "Couldn’t check your plan lately: connect to the internet";
        // The end date shown is the licence's Until, else its PassExpires; without either no date
        // is shown.
        var hold = licence.Until ?? licence.PassExpires;
        var until = hold is { } date ? " until " + LongDate(date.ToLocalTime(), culture ?? CultureInfo.CurrentCulture) : "";
        return licence.Tier switch
        {
            LicenceTier.Studio => "Clap Studio" + until,
            LicenceTier.Lifetime => "Clap Lifetime",
            LicenceTier.AllAccess => "Studio with UI8 All-Access" + until,
            LicenceTier.AllAccessLifetime => "Studio with UI8 All-Access, lifetime",
            LicenceTier.Trial => TrialSummary(licence.Until ?? licence.Expires, at ?? now(), culture ?? CultureInfo.CurrentCulture),
            _ => "Free: screenshots and the screenshot editor",
        };
    }

    public static string TrialSummary(DateTime ends, DateTime now, CultureInfo culture, TimeZoneInfo? zone = null)
    {
        var days = TrialDaysLeft(ends, now, zone);
        // Days are local calendar days: an end later today is 0 ("ends today"), one on tomorrow's
        // date is 1.
        var left = days == 0 ? "ends today" : days == 1 ? "ends tomorrow" : $"{days} days left";
        return "Studio trial: " + left + ", until " + LongDate(TimeZoneInfo.ConvertTimeFromUtc(ends, zone ?? TimeZoneInfo.Local), culture);
    }

    /// <summary>Local calendar days left before the end date; 0 when over.</summary>
    public static int TrialDaysLeft(DateTime ends, DateTime now, TimeZoneInfo? zone = null)
    {
        // Both times are taken as UTC; an end at or before now is 0 rather than a negative count.
        if (ends <= now) return 0;
        var local = zone ?? TimeZoneInfo.Local;
        // Example: ends 01:00 UTC, now 23:00 UTC the day before, zone UTC gives 1 day although
        // only 2 hours remain.
        return (TimeZoneInfo.ConvertTimeFromUtc(ends, local).Date - TimeZoneInfo.ConvertTimeFromUtc(now, local).Date).Days;
    }

    /// <summary>The long date in the given culture, without the weekday name.</summary>
    internal static string LongDate(DateTime date, CultureInfo culture)
    {
        // Drops the four-letter day pattern (the weekday name) with a comma or full stop and
        // spacing after it, then trims leftover spaces and commas at the ends.
        var pattern = System.Text.RegularExpressions.Regex.Replace(
            culture.DateTimeFormat.LongDatePattern, @"d{4}[,.]?\s*", "").Trim(' ', ',');
        return date.ToString(pattern, culture);
    }
}
