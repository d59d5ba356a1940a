namespace Clap.Media.Recording;

/// <summary>Short waits (half a millisecond and up) for pacing loops: on a high-resolution
/// timer where Windows has one, else a plain sleep.</summary>
public sealed class PreciseTimer : IDisposable
{
    readonly HighResolutionTimer? _timer = HighResolutionTimer.Create();

    public void Wait(double seconds)
    {
        if (_timer is not null) _timer.Wait(seconds);
        else Thread.Sleep(TimeSpan.FromSeconds(seconds));
    }

    public void Dispose() => _timer?.Dispose();
}
