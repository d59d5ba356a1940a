using System.Diagnostics;
using System.Globalization;

namespace Clap.Platform;

/// <summary>
/// The app's log: one line per event, "time LEVEL [area] message", appended to
/// <see cref="FilePath"/> (Logs\Clap.log under the app's folder) and echoed to the debugger.
/// The file is moved aside to Clap.1.log once it passes <see cref="MaxBytes"/>. Logging never
/// throws: a line that can't be written is dropped.
/// </summary>
public static class Log
{
    private static readonly Lock Gate = new();

    /// <summary>The file lines are appended to.</summary>
    public static string FilePath { get; set; } = Path.Combine(AppPaths.Logs, "Clap.log");

    /// <summary>Size past which the file is rolled over to a single previous file.</summary>
    public const long MaxBytes = 4 << 20;

    public static void Info(string area, string message) => Write("INFO", area, message);

    public static void Warn(string area, string message) => Write("WARN", area, message);

    public static void Error(string area, string message, Exception? error = null) =>
        Write("ERROR", area, error is null ? message : $"{message}: {error}");

    private static void Write(string level, string area, string message)
    {
        string line = string.Create(CultureInfo.InvariantCulture,
            $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {level} [{area}] {message}");
        Debug.WriteLine(line);
        lock (Gate)
        {
            try
            {
                string path = FilePath;
                if (Path.GetDirectoryName(path) is { Length: > 0 } folder) Directory.CreateDirectory(folder);
                var file = new FileInfo(path);
                if (file.Exists && file.Length > MaxBytes)
                    File.Move(path, Path.ChangeExtension(path, ".1.log"), overwrite: true);
                File.AppendAllText(path, line + Environment.NewLine);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException) { }
        }
    }
}
