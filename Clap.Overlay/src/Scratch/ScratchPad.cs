namespace Clap.Overlay.Scratch;

using Clap.Core;
using Clap.Platform;

/// <summary>Services used by a pad surface, with inert or safe defaults so a pad that isn't given
/// them still works.</summary>
public static class PadServices
{
    /// <summary>Save destination fallback: the app's captures folder, created if missing.</summary>
    public static System.Func<string?> CapturesFolder { get; set; } = () => AppPaths.Ensure(AppPaths.Captures);

    /// <summary>Notice fallback: logs the notice title.</summary>
    public static System.Action<string, string> Notice { get; set; } = (title, detail) => Log.Info("pad", $"notice: {title}");

    /// <summary>
    /// Analytics fallback: events are discarded.
    /// </summary>
    public static System.Action<string, System.Collections.Generic.IReadOnlyDictionary<string, object>> Analytics { get; set; }
        = (_, _) => { };

    /// <summary>Chime fallback: the default system beep.</summary>
    public static System.Action Beep { get; set; } = () => PadSound.Beep();
}

internal static class PadSound
{
    /// <summary>
    /// MessageBeep returns false on failure; the result is ignored since a missing chime is
    /// harmless.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool MessageBeep(uint type);
    /// <summary>
    /// 0xFFFFFFFF asks for the simple speaker beep rather than a configured system sound.
    /// </summary>
    public static void Beep() => MessageBeep(0xFFFFFFFF);
}
