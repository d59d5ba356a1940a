using System.Net;
using System.Net.Http.Headers;
using Clap.Core;
using Clap.Platform;
using Microsoft.UI.Dispatching;

namespace Clap.App;

// Wires the analytics machine into the app: one queue, sends over the relay, and a flush when the app quits.
// The machine decides what’s allowed and what the batches say; this decides when and from where.
public static class AnalyticsFeature
{
    private static readonly Lock Lock = new();
    private static Analytics? _analytics;
    private static HttpClient? _http;
    private static string? _relay;
    private static DispatcherQueueTimer? _timer;
    private static List<(string Name, IReadOnlyDictionary<string, object?>? Properties)>? _early;

    public static int Sent { get; private set; }
    public static int Refused { get; private set; }

    private static bool FirstLaunchWelcomed { get; set; }
    public static Analytics? Instance => _analytics;
    public static string? RelayUrl => _relay;

    private static DispatcherQueue UI => AppController.Shared.UI;

    // Once at launch: the device description is gathered off the UI thread, and events captured meanwhile
    // are held until the machine is ready.
    public static void Start(ServiceConfig.Choice choice, Func<string?> account, Func<string?> plan)
    {
        if (choice.Service is not { } service)
        { Log.Info("analytics", "off: this build has no service"); return; }
        _relay = Analytics.RelayUrl(service.Url);
        // A non-null list marks the window where events are buffered; it is set to null once the
        // machine takes them over.
        lock (Lock) _early = [];
        FirstLaunchWelcomed = Services.Settings.Welcomed;
        // Cookies and redirects are off so each batch goes exactly to the relay; the 15 s timeout
        // limits a hung send.
        _http = new HttpClient(new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false })
            { Timeout = TimeSpan.FromSeconds(15) };
        var channel = choice.Channel;
        Task.Run(() => new AnalyticsDevice(ClapInfo.ShortVersion,
            ClapInfo.Build.ToString(System.Globalization.CultureInfo.InvariantCulture),
            SystemInfo.OsVersion(), MachineIdentity.Model(), channel))
            .ContinueWith(t => UI.TryEnqueue(() =>
            {
                var analytics = new Analytics(Services.Settings, t.Result) { Account = account, Plan = plan };
                _analytics = analytics;
                analytics.Start(SendAsync, Every);
                // "app opened" is captured before the buffered events, so it comes first in the
                // queue even though those happened earlier.
                analytics.Capture("app opened", new Dictionary<string, object?> { ["first_launch"] = !FirstLaunchWelcomed });
                List<(string Name, IReadOnlyDictionary<string, object?>? Properties)> early;
                // The swap happens under the lock, so a Capture racing with startup either lands
                // in the list or finds the machine set.
                lock (Lock) { early = _early ?? []; _early = null; }
                foreach (var (name, properties) in early) analytics.Capture(name, properties);
                Log.Info("analytics", "on: batches to " + new Uri(_relay!).Authority);
            }), TaskScheduler.Default);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => FlushBeforeQuit();
    }

    public static event Action? CaptureTaken;

    public static void Capture(string name, IReadOnlyDictionary<string, object?>? properties = null)
    {
        if (name == "capture taken") CaptureTaken?.Invoke();
        // Events from before Start, or when analytics is off, are dropped because _early is null
        // then.
        if (_analytics == null)
        { lock (Lock) _early?.Add((name, properties)); return; }
        UI.TryEnqueue(() => _analytics?.Capture(name, properties));
    }

    public static void Capture(AnalyticsEvent e) => Capture(e.Name, e.Properties);

    public static void OptedOut() => UI.TryEnqueue(() => _analytics?.OptedOut());

    public static Task Flush() => _analytics?.Flush() ?? Task.CompletedTask;

    private static IDisposable Every(TimeSpan interval, Action work)
    {
        // Each call replaces the shared timer; the returned Stop acts on whichever timer is
        // current at that moment.
        _timer = UI.CreateTimer();
        _timer.Interval = interval;
        _timer.IsRepeating = true;
        _timer.Tick += (_, _) => work();
        _timer.Start();
        return new Stop(() => _timer?.Stop());
    }

    private sealed class Stop(Action stop) : IDisposable { public void Dispose() => stop(); }

    private static async Task<bool> SendAsync(byte[] body)
    {
        if (_http == null || _relay == null) return false;
        using var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var response = await _http.PostAsync(_relay, content);
        // Only 200 counts as delivered; any other status, redirects included, counts as refused.
        var ok = response.StatusCode == HttpStatusCode.OK;
        if (ok) Sent++; else Refused++;
        Log.Info("analytics", $"batch of {body.Length} bytes: {(int)response.StatusCode}");
        return ok;
    }

    // One more send at the last thing the app does, so an hour’s events don’t wait for the next launch;
    // bounded, so a dead connection can’t keep the process alive.
    private static void FlushBeforeQuit()
    {
        var analytics = _analytics;
        if (analytics == null) return;
        // The extra half second over the flush budget lets the 2 s flush finish on its own. Timing
        // out returns false rather than throwing.
        try { analytics.FlushBeforeQuitAsync(2).Wait(TimeSpan.FromSeconds(2.5)); }
        catch (AggregateException) { /* best effort, offline included */ }
    }
}
