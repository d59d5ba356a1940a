namespace Clap.Core;

// Text, timings and analytics events for a pending update, shared by every surface that
// shows it.
public static class UpdateCard
{
    /// <summary>
    /// These three strings are the event names sent with the analytics events below.
    /// </summary>
    public const string Downloaded = "update downloaded";
    public const string Prompt = "update prompt";
    public const string Installed = "update installed";

    public static string Title(string version) => $"Clap {version} has been downloaded.";

    public const string Message = "Restart Clap to finish installing the update.";

    public static string MenuTitle(string version) => $"Restart to Update to Clap {version}";

    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(6);

    // The first look in a run comes shortly after launch rather than after a full check
    // interval.
    public static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(1);

    // A "later" answer lasts a day rather than forever, because "later" is not a policy.
    public static readonly TimeSpan Again = TimeSpan.FromDays(1);

    // A card that found the user busy tries again after a short wait.
    public static readonly TimeSpan BusyRetry = TimeSpan.FromSeconds(15);

    // Whether the launch-time surface should appear at all: only for a downloaded version, not
    // while busy, and not within a day of a "later" for that same version.
    public static bool ShouldShow(string? downloaded, bool busy, string? laterFor, DateTime? laterAt, DateTime now)
    {
        if (downloaded is null || busy)
        {
            return false;
        }

        // A "later" only counts for the same version: a newer download shows at once, and a
        // "later" with no time recorded does not hold the card back.
        if (laterFor == downloaded && laterAt is { } at)
        {
            // The card shows again at exactly one day after the "later", not only after it.
            return now - at >= Again;
        }

        return true;
    }

    public static AnalyticsEvent DownloadedEvent(string version) => new(
        Downloaded, new Dictionary<string, object> { ["version"] = version });

    public static AnalyticsEvent PromptEvent(bool restart) => new(
        Prompt, new Dictionary<string, object> { ["result"] = restart ? "restart" : "later" });

    // Nothing to say unless this launch runs a different version than the last one that
    // opened - the very first run and a relaunch of the same version report nothing.
    public static AnalyticsEvent? InstalledEvent(string? lastRun, string current)
    {
        // An empty last-run version is treated the same as none, as a first run.
        if (lastRun is not { Length: > 0 } previous || previous == current)
        {
            return null;
        }

        return new AnalyticsEvent(Installed, new Dictionary<string, object>
        {
            ["from"] = previous, ["to"] = current,
        });
    }
}
