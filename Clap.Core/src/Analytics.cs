using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Clap.Core
{
    public sealed record AnalyticsDevice(string AppVersion, string AppBuild, string OsVersion, string Model, string Channel)
    {
        /// System.Environment.OSVersion, not RuntimeInformation.
        public static AnalyticsDevice Default => new AnalyticsDevice(
            ClapInfo.ShortVersion,
            ClapInfo.Build.ToString(CultureInfo.InvariantCulture),
            $"{Environment.OSVersion.Version.Major}.{Environment.OSVersion.Version.Minor}.{Environment.OSVersion.Version.Build}",
            "?",
            "dev"
        );

        /// Device properties with PostHog's own `$` names — our screen resolution or hardware
        /// is none of its business, and nothing here is a person's.
        public JsonObject Properties() => new JsonObject
        {
            ["$app_version"] = AppVersion,
            ["$app_build"] = AppBuild,
            ["$os"] = "Windows",
            ["$os_version"] = OsVersion,
            ["$device_type"] = "Desktop",
            ["model"] = Model,
            ["channel"] = Channel,
        };
    }

    /// Batches events, posts them to our relay, and keeps them for the next try if it fails.
    /// The sender and the timer are for main to supply through Start; before it, nothing is
    /// captured.
    public sealed class Analytics
    {
        private Settings settings;
        private AnalyticsDevice device;

        public const double Interval = 30;
        public const int BatchSize = 20;
        public const int MaxWaiting = 500;
        public const int MaxSend = 100;

        /// Captures not yet sent, and those put back after a failed send. Start does not
        /// clear it; Stop does.
        private readonly List<JsonObject> waiting = new List<JsonObject>();
        private bool sending = false;
        private IDisposable timer = null;
        private Func<byte[], Task<bool>> send = _ => Task.FromResult(false);

        public Analytics(Settings settings, AnalyticsDevice device)
        {
            this.settings = settings;
            this.device = device;
        }

        public bool IsStarted { get; private set; }

        public IReadOnlyList<JsonObject> Waiting => waiting;

        /// The signed-in account, for identifying; null when signed out.
        public Func<string> Account { get; set; } = () => null;

        /// Clap+ with a usable subscription, else "free".
        public Func<string> Plan { get; set; } = () => "free";

        public Func<DateTime> Now { get; set; } = () => DateTime.UtcNow;

        public static string RelayUrl(string serviceUrl) => serviceUrl.TrimEnd('/') + "/relay/app";

        public void Start(Func<byte[], Task<bool>> sender, Func<TimeSpan, Action, IDisposable> every = null)
        {
            send = sender;
            IsStarted = true;
            // Disposing the previous timer lets Start be called again without two timers firing.
            timer?.Dispose();
            // Without a timer function, only reaching BatchSize or an explicit Flush sends
            // anything.
            timer = every?.Invoke(TimeSpan.FromSeconds(Interval), () => Flush());
        }

        public void Stop()
        {
            timer?.Dispose();
            timer = null;
            IsStarted = false;
            waiting.Clear();
            sending = false;
            // Replacing the sender means a send still in flight from before Stop cannot be
            // repeated through the old sender.
            send = _ => Task.FromResult(false);
        }

        public void Capture(string name, IReadOnlyDictionary<string, object> properties = null)
        {
            if (!IsStarted || !settings.SharesUsageData) return;
            var distinct = DistinctID();

            var properties_ = Common();
            foreach (var (k, v) in properties ?? new Dictionary<string, object>())
            {
                properties_[k] = Node(v);
            }

            waiting.Add(new JsonObject
            {
                ["event"] = name,
                ["distinct_id"] = distinct,
                ["timestamp"] = Timestamp(),
                ["properties"] = properties_
            });

            // A build that cannot reach the endpoint would otherwise grow this forever.
            if (waiting.Count > MaxWaiting)
            {
                // Trims the oldest events: with 501 waiting, one is removed from the front, and
                // the newest 500 are kept.
                waiting.RemoveRange(0, waiting.Count - MaxWaiting);
            }

            // Twenty waiting sends at once; otherwise the 30-second timer set up in Start flushes
            // them.
            if (waiting.Count >= BatchSize) Flush();
        }

        /// Drops whatever is waiting, so nothing made before opting out is sent after it.
        public void OptedOut() => waiting.Clear();

        public Task Flush()
        {
            // Returns null rather than a task when nothing goes out, so callers that await must
            // check for null first, as FlushBeforeQuitAsync does.
            if (!IsStarted || sending || waiting.Count == 0) return null;

            // Opting out drops what is waiting rather than sending it.
            if (!settings.SharesUsageData)
            {
                waiting.Clear();
                return null;
            }

            // Only one batch at a time: capturing during a send is legal and simply waits
            // for the next.
            var batch = waiting.Take(MaxSend).ToList();
            // The batch leaves the queue before the send, so events captured meanwhile queue
            // behind it and a failed batch can be put back in front of them.
            waiting.RemoveRange(0, batch.Count);

            // The batch goes under its first event's id.
            var distinct = JsonRead.String(batch[0], "distinct_id");
            // A null first id leaves this batch already removed from the queue and never sent; the
            // sending flag stays false, so the next flush moves on.
            if (distinct == null) return null;

            var payload = new JsonObject
            {
                ["distinct_id"] = distinct,
                ["events"] = new JsonArray(batch.Select(e => e.DeepClone()).ToArray())
            };
            sending = true;

            // Sending is set before the body is built, so a second Flush arriving while this one
            // is still in flight returns without sending anything.
            var body = Encoding.UTF8.GetBytes(SwiftJson.Write(payload, SwiftJsonFormatting.None));
            return SendAsync(batch, body);
        }

        private async Task SendAsync(List<JsonObject> batch, byte[] body)
        {
            bool sent;
            try
            {
                sent = await send(body);
            }
            catch (Exception e) when (
                e is HttpRequestException || e is TaskCanceledException || e is IOException
            )
            {
                sent = false;
            }

            // Cleared before requeueing, so the next timer tick can retry; an exception not in the
            // filter above skips this and leaves sending stuck at true.
            sending = false;

            if (sent) return;

            // Put back at the front so the order is kept; the cap then trims from the front, which
            // drops the oldest events, this batch first.
            waiting.InsertRange(0, batch);
            if (waiting.Count > MaxWaiting)
            {
                waiting.RemoveRange(0, waiting.Count - MaxWaiting);
            }
        }

        /// Gives a last batch up to `seconds` to go before quitting.
        public async Task FlushBeforeQuitAsync(double seconds = 2)
        {
            // A single flush sends at most MaxSend events; anything beyond that stays in the
            // queue.
            var send_ = Flush();
            if (send_ == null) return;
            // Returns after at most `seconds` even if the send is still running; an unfinished
            // batch is not put back in the queue.
            await Task.WhenAny(send_, Task.Delay(TimeSpan.FromSeconds(seconds)));
        }

        /// The signed-in account when there is one — "the same user" across two machines
        /// means someone signed in there — else a random ID made once, plus one identifying
        /// event when signing in changes which user this machine is.
        private string DistinctID()
        {
            var anon = settings.AnalyticsInstallID;
            var account = Account();
            if (account != null)
            {
                // Once per change of account: links the install ID's events to the account.
                if (settings.AnalyticsAccount != account)
                {
                    var properties = Common();
                    properties["$anon_distinct_id"] = anon;
                    waiting.Add(new JsonObject
                    {
                        ["event"] = "$identify",
                        ["distinct_id"] = account,
                        ["timestamp"] = Timestamp(),
                        ["properties"] = properties
                    });
                    // Remembered in the settings, so the account is identified once per change
                    // rather than once per event.
                    settings.AnalyticsAccount = account;
                }
                return account;
            }

            // Signed out after being signed in: a fresh install ID, so what follows is not
            // tied to the old account.
            if (settings.AnalyticsAccount != null)
            {
                // An upper-case GUID in D format, for example
                // 3F2504E0-4F89-41D3-9A0C-0305E82C3301.
                settings.AnalyticsInstallID = Guid.NewGuid().ToString("D").ToUpperInvariant();
                settings.AnalyticsAccount = null;
                return settings.AnalyticsInstallID;
            }

            return anon;
        }

        /// Every event: the device, the plan, and nothing that names anything.
        private JsonObject Common()
        {
            var properties = device.Properties();
            properties["plan"] = Plan();
            return properties;
        }

        /// The capture time in ISO 8601, not the send time.
        private string Timestamp() => SwiftJson.ToIso8601(Now());

        /// The only shapes PostHog can store; anything else is put through its string
        /// description rather than crashing a capture over it.
        private static JsonNode Node(object v)
        {
            switch (v)
            {
                case null: return null;
                case JsonNode n: return n.DeepClone();
                case string s: return s;
                case bool b: return b;
                case int i: return i;
                case long l: return l;
                case double d: return d;
                case float f: return f;
                // Any other number or date is written with the invariant culture, so 1.5 never
                // becomes "1,5".
                case IFormattable f: return f.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        /// Seconds worth reporting, rounded rather than exact: to 5 under a minute, to 30
        /// under ten minutes, else to 60.
        public static int Seconds(double t)
        {
            var seconds = Math.Max(0, t);
            if (seconds < 60) return (int)CGMath.Rounded(seconds / 5) * 5;
            // Interval is 30, so this rounds to steps of 30 seconds.
            if (seconds < 600) return (int)CGMath.Rounded(seconds / Interval) * 30;
            return (int)CGMath.Rounded(seconds / 60) * 60;
        }
    }
}
