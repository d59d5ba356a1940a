namespace Clap.Media.Camera;

/// <summary>Where a recording's camera pictures come from: a real device or the synthetic one.
/// Opened first for its size, then started with the callback that takes each frame.</summary>
public interface ICameraSource : IDisposable
{
    /// <summary>The camera's name, as the recording keeps it.</summary>
    string Name { get; }

    /// <summary>Raised once when the camera goes away mid-recording, with the reason.</summary>
    event Action<string>? Lost;

    /// <summary>Opens the device and answers the size of its pictures.</summary>
    Task<(int Width, int Height)> OpenAsync();

    /// <summary>Starts delivering frames to <paramref name="onFrame"/>.</summary>
    Task StartAsync(Action<CameraFrame> onFrame);

    void Stop();
}
