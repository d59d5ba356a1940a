/*
 * Groups account, cloud storage, update, shortcut, device, startup and preset state into init-only
 * properties, with collections and strings defaulting to empty rather than null, so a changed
 * state is built with a `with` expression.
 */
namespace Clap.Core;

/// <summary>
/// Everything the settings window renders from. Immutable.
/// </summary>
public sealed record SettingsContext
{
    /// <summary>
    /// Only SignedIn must be given; the rest default to a free, non-trial account, except
    /// Ui8Linked, which defaults to true.
    /// </summary>
    public sealed record AccountInfo(
        bool SignedIn,
        bool Finishing = false,
        string? Email = null,
        string PlanSummary = "",
        string Device = "",
        LicenceTier Tier = LicenceTier.Free,
        bool Ui8Linked = true,
        int TrialDays = 0,
        DateTime? TrialUntil = null,
        TrialVariant TrialVariant = TrialVariant.NoCard,
        bool TrialRenews = false)
    {
        /// <summary>
        /// Any tier other than Free counts as paid, whatever the trial fields say.
        /// </summary>
        public bool Paid => Tier != LicenceTier.Free;
    }

    public sealed record Device(string Id, string Name);

    /// <summary>
    /// Defaults to a signed-out account carrying every other AccountInfo default.
    /// </summary>
    public AccountInfo Account { get; init; } = new(false);
    public long CloudUsed { get; init; }
    public long CloudQuota { get; init; }
    public int Links { get; init; }

    public bool Updates { get; init; }
    public bool UpdatesAutomatically { get; init; }
    public string? UpdateAvailable { get; init; }
    public bool UpdatesInstallAutomatically { get; init; }
    public string? UpdateDownloaded { get; init; }

    /// <summary>Captures whose shortcuts Clap is registered for.</summary>
    public IReadOnlySet<CaptureKind> TakenHotKeys { get; init; } = new HashSet<CaptureKind>();
    /// <summary>
    /// Starts as an empty dictionary, so lookups need no null check.
    /// </summary>
    public IReadOnlyDictionary<string, string> ChromeShortcuts { get; init; } =
        new Dictionary<string, string>();
    public bool ChromeInstalled { get; init; }
    public bool Can120 { get; init; }

    /// <summary>
    /// Both device lists start as empty arrays.
    /// </summary>
    public IReadOnlyList<Device> Cameras { get; init; } = Array.Empty<Device>();
    public IReadOnlyList<Device> Microphones { get; init; } = Array.Empty<Device>();
    public string? ChosenCamera { get; init; }
    public LoginItemState LoginItem { get; init; }
    public string Version { get; init; } = "";

    /// <summary>The look presets, with <c>DefaultPreset</c> naming the one captures start with.</summary>
    public IReadOnlyList<LookPreset> Presets { get; init; } = Array.Empty<LookPreset>();
    public Guid? DefaultPreset { get; init; }
    public string CapturesFolder { get; init; } = "";
}
