namespace Clap.Core;

/// <summary>Start menu commands: a folder of .url files, one per action, that Start and launchers list.</summary>
public static class RaycastScripts
{
    public const string FailedTitle = "Couldn’t make the Start menu commands";

    /// <summary>
    /// For example, a Programs folder of P gives P\Clap\Commands.
    /// </summary>
    public static string Folder(string startMenuPrograms)                    => Path.Combine(startMenuPrograms, "Clap", "Commands");

    public static IReadOnlyList<Script> Scripts
    {
        // Builds a fresh list on every read: nine capture kinds, then Stop Recording, Settings,
        // Recent Captures, Scratch Pad and the captures folder, fourteen scripts in all.
        get {
            var capturable = new[]
            {
                (CaptureKind.Screen,           "Capture the screen under the pointer."),
                (CaptureKind.Region,           "Select a region and capture it."),
                (CaptureKind.Window,           "Pick a window and capture it (hold Ctrl for its viewport, Alt to leave out its shadow)."),
                (CaptureKind.ScrollingArea,    "Pick a scrolling area: Clap scrolls it and captures it whole."),
                (CaptureKind.Text,             "Select a region: its text is copied."),
                (CaptureKind.RecordScreen,     "Record the screen (again to stop)."),
                (CaptureKind.RecordRegion,     "Select a region and record it."),
                (CaptureKind.RecordWindow,     "Pick a window and record it."),
                (CaptureKind.ScrollingVideo,   "Pick a scrolling area: a video of it scrolling.")
            };
            List<Script> s = new();
            // For each capture kind, the file name is its display title plus ".url", so the title
            // must be usable as a file name.
            s.AddRange(capturable.Select(c => new Script(CaptureKindTitles.Title(c.Item1) + ".url", CaptureKindTitles.Title(c.Item1), c.Item2, URLCommand.Link(c.Item1))));
            s.Add(new("Stop Recording.url",    "Stop Recording",    "Stop the recording and save it.",   "clap://record/stop"));
            s.Add(new("Clap Settings.url",     "Clap Settings",     "Open Clap's Settings.",             "clap://settings"));
            s.Add(new(CaptureKindTitles.Title(CaptureKind.RecentCaptures) + ".url", CaptureKindTitles.Title(CaptureKind.RecentCaptures), "Your latest captures in a drawer from the top: drag one anywhere.", URLCommand.Link(CaptureKind.RecentCaptures)));
            s.Add(new(CaptureKindTitles.Title(CaptureKind.ScratchPad) + ".url", CaptureKindTitles.Title(CaptureKind.ScratchPad), "A sketch pad over everything (your captures along its top): Ctrl+C copies it.", URLCommand.Link(CaptureKind.ScratchPad)));
            s.Add(new("Open Captures Folder.url", "Open Captures Folder", "Open the folder Clap saves to.",     "clap://folder"));
            return s.AsReadOnly();
        }
    }

    /// <summary>
    /// Writes INI-style lines joined by CRLF. The IconFile and IconIndex=0 lines are added only
    /// when an icon path is given, so a null icon yields just the section header and the URL line.
    /// </summary>
    public static string Text(Script s, string? iconFile)
    {
        var sb = new System.Text.StringBuilder("[InternetShortcut]\r\n");
        sb.Append("URL=").Append(s.Link).Append("\r\n");
        if (iconFile is not null)
            sb.Append("IconFile=").Append(iconFile).Append("\r\nIconIndex=0\r\n");
        return sb.ToString();
    }

    /// <summary>Writes every URL shortcut into a folder (creating it if needed).</summary>
    public static string Install(string folder, string? iconFile)
    {
        // Creating a folder that already exists does nothing, so Install can run again. Each pass
        // overwrites every file, while .url files no longer listed are left in place.
        Directory.CreateDirectory(folder);
        // UTF8Encoding(false) writes the text without a byte-order mark.
        foreach (var s in Scripts) File.WriteAllText(Path.Combine(folder, s.File), Text(s, iconFile), new System.Text.UTF8Encoding(false));
        return folder;
    }

    /// <summary>
    /// Title, message and display time in seconds (9) for the notice shown once the commands are
    /// installed.
    /// </summary>
    public static readonly (string Title, string Message, double Seconds) ReadyNotice = (
        "Clap’s commands are in the Start menu",
        "Search for a capture’s name (Capture Region…) in Start, PowerToys Run or your launcher", 9);

    public sealed record Script(string File, string Title, string Description, string Link);
}
