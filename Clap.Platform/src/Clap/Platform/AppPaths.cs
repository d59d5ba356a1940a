namespace Clap.Platform;

/// <summary>
/// The folders Clap keeps its files in. App data lives under %LOCALAPPDATA%\Clap (the same root
/// the scratch pad and recording projects use by default); captures go to Pictures\Clap.
/// </summary>
public static class AppPaths
{
    /// <summary>%LOCALAPPDATA%\Clap: settings, account, logs and the other folders below.</summary>
    public static string Local => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Clap");

    /// <summary>Pictures\Clap: where screenshots and recordings are saved.</summary>
    public static string Captures => Clap.Core.RecordingDocument.CapturesFolder;

    /// <summary>The copy of the Chrome native-messaging host that Chrome starts.</summary>
    public static string HostFolder => Path.Combine(Local, "host");

    public static string ScratchPad => Clap.Core.ScratchStore.DefaultFolder;

    public static string Projects => Clap.Core.RecordingProject.Root;

    public static string Presets => Path.Combine(Local, "Presets");

    public static string Backgrounds => Path.Combine(Local, "Backgrounds");

    public static string Models => Path.Combine(Local, "Models");

    public static string Thumbnails => Path.Combine(Local, "Thumbnails");

    public static string Logs => Path.Combine(Local, "Logs");

    /// <summary>Creates the folder when it is missing and returns it.</summary>
    public static string Ensure(string folder)
    {
        Directory.CreateDirectory(folder);
        return folder;
    }
}
