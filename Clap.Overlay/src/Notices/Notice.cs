using Clap.Core;
using Clap.Overlay.Cards;
using Clap.Overlay.Notices;
using Clap.Platform;
using Windows.Win32;
using Windows.Win32.UI.WindowsAndMessaging;

namespace Clap.Overlay.Notices;

/// <summary>
/// The shared top-center notice: a new notice replaces the live one, fades out
/// after its time, and while content is hidden the latest notice waits to be
/// shown when content comes back
/// </summary>
/// <seealso cref="NoticeLayout"/>
public static class Notice
{
    /// <summary>How long a notice stays, in seconds</summary>
    public const double DefaultSeconds = 2.2;

    /// <summary>The fade out before a notice closes, in seconds</summary>
    public const double FadeOutDuration = 0.25;

    private static NoticeWindow? _panel;

    /// <summary>The latest notice that arrived while hidden; a later one
    /// replaces an earlier one</summary>
    private static (string Title, string? Detail, double Seconds)? _waiting;

    private static bool _hidden;

    /// <summary>The live notice, if one is open</summary>
    public static NoticeWindow? Current => _panel is { IsClosed: false } p ? p : null;

    /// <summary>Whether notices are suppressed</summary>
    public static bool IsHidden => _hidden;

    /// <summary>Replaces the current notice and fades the new one out after
    /// <paramref name="seconds"/>; a fade finishing on a replaced notice removes
    /// nothing. While hidden, the notice waits instead</summary>
    public static void Show(string title, string? detail = null, double seconds = DefaultSeconds)
    {
        if (_hidden)
        {
            // While hidden, only the latest notice is kept; earlier waiting ones are lost.
            _waiting = (title, detail, seconds);
            return;
        }
        // The previous notice is closed first, so at most one notice window is open at a time.
        _panel?.Close();

        var monitor = Monitors.UnderPointer();
        var panel = new NoticeWindow(title, detail, monitor);
        _panel = panel;
        panel.Present(monitor);
        Log.Info("notice", $"shown ({title.Length} + {detail?.Length ?? 0} chars, {seconds:0.#} s)");

        UiDelay.After(seconds, () =>
        {
            // The identity check makes a timer from a replaced or closed notice do nothing.
            if (!ReferenceEquals(_panel, panel) || panel.IsClosed) return;
            panel.Alpha.Animate(0, FadeOutDuration, Curve.Default, FrameClock.Now, null);
            panel.Schedule(FadeOutDuration, () =>
            {
                panel.Close();
                // Clearing only if this panel is still current keeps a newer notice from being
                // dropped.
                if (ReferenceEquals(_panel, panel)) _panel = null;
            });
        });
    }

    /// <summary>Hides or shows notices. Hiding closes the live notice; coming
    /// back shows the notice a <see cref="Show"/> queued meanwhile.</summary>
    public static void SetHidden(bool hidden)
    {
        // Repeated calls with the same value neither re-close nor re-show anything.
        if (_hidden == hidden) return;
        _hidden = hidden;
        if (hidden)
        {
            _panel?.Close();
            _panel = null;
        }
        else if (_waiting is { } waiting)
        {
            _waiting = null;
            // Show runs after _hidden is cleared, so the waiting notice is really presented rather
            // than queued again.
            Show(waiting.Title, waiting.Detail, waiting.Seconds);
        }
    }

    /// <summary>Keeps the live notice out of screen capture with
    /// <see cref="WINDOW_DISPLAY_AFFINITY.WDA_EXCLUDEFROMCAPTURE"/>, or lets it back in.</summary>
    public static void SetExcludedFromCapture(bool excluded)
    {
        // Only the open notice is affected; a notice opened later gets no affinity from this call.
        if (Current is { } panel)
            PInvoke.SetWindowDisplayAffinity(panel.Handle,
                excluded ? WINDOW_DISPLAY_AFFINITY.WDA_EXCLUDEFROMCAPTURE
                    : WINDOW_DISPLAY_AFFINITY.WDA_NONE);
    }
}
