/*
 * Contract for driving a recording: start it on a monitor, region or window, then stop, pause,
 * cancel or discard it. A region-pick callback takes a nullable rectangle.
 */
using Clap.Core;
using Clap.Platform;

namespace Clap.App;

public interface IRecorderControl
{
    bool IsRecording { get; }
    bool IsStarting { get; }
    bool IsPaused { get; }

    void StartScreen(MonitorInfo monitor);
    void StartRegion(CGRect rect);
    void StartWindow(PickedWindow window);
    void Stop();
    void CancelStart();
    void TogglePause();
    void Discard();
}

public delegate void RegionChosen(CGRect? rect);
