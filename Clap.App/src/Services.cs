using Clap.Core;
using Clap.Platform;
using System;
using System.IO;

namespace Clap.App;

/// <summary>Process wiring shared by the UI layers.</summary>
public static class Services
{
    /// <summary><c>true</c> when running from the installed layout.</summary>
    public static bool IsInstalled => AppContext.BaseDirectory.Contains(@"\Clap\current\", StringComparison.OrdinalIgnoreCase) || File.Exists(Path.Combine(AppContext.BaseDirectory, "..", "Update.exe"));
    /// <summary>The installed licence, when there is one.</summary>
    public static Licence? CurrentLicence { get; set; }
    /// <summary>
    /// The feature gate every capture start is checked against; locked
    /// features are logged.
    /// </summary>
    public static Gate Gate => _gate ??= new(
        Gate.UnlockedHere(DebugBuild, IsInstalled),
        () => CurrentLicence,
        f => Log.Info("gate", $"locked: {f}"));
    private static JsonFileSettingsStore? _store;
    public static JsonFileSettingsStore Store => _store ??= new JsonFileSettingsStore(null);
    private static Settings? _settings;
    public static Settings Settings => _settings ??= new(Store);
    private static Shortcuts? _shortcuts;
    public static Shortcuts Shortcuts => _shortcuts ??= new(Settings);
    private static Gate? _gate;
    const bool DebugBuild =
#if DEBUG
        true;
#else
        false;
#endif

    public static OwnUI OwnUI { get; } = new();

    /// <summary>The settings plus the shortcuts, as JSON.</summary>
    public static string SettingsJson() => PublicSettings.Json(Settings, Shortcuts, ClapInfo.ShortVersion);
}
