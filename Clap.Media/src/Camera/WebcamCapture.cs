using Clap.Core;
using Clap.Media.Editing;
using Clap.Media.Recording;
using Clap.Platform;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Vortice.Direct3D11;
using DxgiFormat = Vortice.DXGI.Format;

namespace Clap.Media.Camera;

/// <summary>The webcam, as a live GPU feed for the preview and, while recording, as a stream of frames for the burn-in pipeline.</summary>
public sealed class WebcamCapture : IDisposable {
    public const double FirstFrameWait = 4;
    public const double SettleWait = 1.5;

    public ICameraSource Source { get; }

    public WebcamFormat Format { get; private set; }

    /// <summary>A camera frame, as BGRA on the GPU and when it happened. The texture is ours until the frames have passed on.</summary>
    public Action<ID3D11Texture2D, long>? OnFrame { get; set; }

    /// <summary>The picture the preview draws: the same copy, so it isn't overwritten between frames.</summary>
    public Action<ID3D11Texture2D>? OnPicture { get; set; }

    public event Action<string>? Lost;

    public int Frames { get; private set; }

    /// <summary>How long the camera took to settle — from its first frame to its brightness levelling off — or null if it didn't in time and we recorded from the start anyway.</summary>
    public double? SettledAfter { get; private set; }

    /// <summary>Whether the camera has levelled off, or waiting for it has been given up.</summary>
    public bool IsSettled => _settled.Task.IsCompleted;

    /// <summary>How long after starting until the camera is released even without a first frame.</summary>
    public double FirstFrameTimeout { get; init; } = 4;

    /// <summary>How long the camera gets to settle before recording starts anyway, so a camera that never settles can't hold a take back forever.</summary>
    public double SettleTimeout { get; init; } = 1.5;

    private readonly Lock _gate = new();

    public WebcamCapture(ICameraSource source) {
        Source = source;
        source.Lost += why => {
            // Once stopped, a loss is expected and isn't reported.
            lock (_gate) { if (_stopped) return; }
            // Only the first loss is logged and reported, even when several come in at once.
            if (Interlocked.Exchange(ref _lost, 1) == 1) return;
            Log.Error("recorder", $"camera stopped: {why}");
            // A StartAsync still waiting for a first frame returns false at once.
            _firstFrame.TrySetResult(false);
            Lost?.Invoke(why);
        };
    }

    private readonly ExposureSettling _settling = new();
    private readonly TaskCompletionSource<bool> _firstFrame = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _settled = new(TaskCreationOptions.RunContinuationsAsynchronously);

    // The copy of the picture made on the producer thread, for the preview and the recorder both to read.
    private VideoScaler? _scaler;
    private bool _scalerIsVideo;
    private readonly ID3D11Texture2D?[] _pictures = new ID3D11Texture2D?[4];
    private int _nextPicture;
    private const int Pictures = 4;
    private double? _firstFrameAt;
    private bool _stopped;
    private int _lost;

    public async Task OpenAsync(int recordingWidth, int recordingHeight) {
        var (width, height) = await Source.OpenAsync().ConfigureAwait(false);
        Format = WebcamFormat.For(width, height, recordingWidth, recordingHeight);
    }

    /// <summary>Start frames coming, and wait for the camera to settle or give up waiting for a first frame.</summary>
    /// <returns>Whether the camera has any frames at all — the answer to give the take a working, level webcam track, or not.</returns>
    public async Task<bool> StartAsync() {
        await Source.StartAsync(Frame).ConfigureAwait(false);
        // No first frame within FirstFrameTimeout, or a loss before one, means the take goes on
        // without the camera.
        if (await Task.WhenAny(_firstFrame.Task, Task.Delay(TimeSpan.FromSeconds(FirstFrameTimeout))).ConfigureAwait(false) != _firstFrame.Task
            || !_firstFrame.Task.Result) return false;
        // Give the camera a moment to level off; one that doesn't in time is recorded from the start.
        if (await Task.WhenAny(_settled.Task, Task.Delay(TimeSpan.FromSeconds(SettleTimeout))).ConfigureAwait(false) != _settled.Task)
            Log.Info("recorder", $"camera: still settling after {SettleTimeout} s; recording");
        // Completed even after a timeout, so IsSettled turns true and settling stops being
        // measured.
        _settled.TrySetResult(); // anyone still waiting on it takes the frames as they come
        return true;
    }

    private void Frame(CameraFrame frame) {
        ID3D11Texture2D saved;
        lock (_gate) {
            if (_stopped) return;
            Frames++;
            _firstFrame.TrySetResult(true);
            // Brightness is only followed until settling is done or given up.
            if (!_settled.Task.IsCompleted) {
                var seconds = frame.Time / 1e7;
                // Settling is counted from the first frame's own time, not from when StartAsync
                // began.
                var start = _firstFrameAt ??= seconds;
                if (_settling.Add(frame.Brightness, seconds)) {
                    SettledAfter = seconds - start;
                    Log.Info("recorder", $"camera: settled {seconds - start:F2} s after its first frame (brightness {(int)frame.Brightness})");
                    _settled.TrySetResult();
                }
            }

            try {
                // Scale and convert into our own copy before anyone else can ask for it.
                if (_scaler is null || _scalerIsVideo != frame.IsVideo) {
                    _scaler?.Dispose();
                    _scaler = new VideoScaler(Format.Width, Format.Height, 1, DxgiFormat.B8G8R8A8_UNorm, frame.IsVideo, Vortice.DXGI.ColorSpaceType.YcbcrStudioG22LeftP709);
                    _scalerIsVideo = frame.IsVideo;
                }
                var description = frame.Texture.Description;
                var scaled = _scaler.Process(frame.Texture, new(0, 0, (int)description.Width, (int)description.Height), 0);

                // Four copies in turn, so one the preview or recorder is still reading isn't
                // overwritten by the next frame.
                saved = _pictures[(_nextPicture++) % Pictures] ??= GraphicsDevice.Shared.Device.CreateTexture2D(scaled.Description);
                var device = GraphicsDevice.Shared;
                using (device.ContextLock.EnterScope()) device.Context.CopyResource(saved, scaled);
            } catch (Exception e) when (ScreenRecordingWriter.IsMediaError(e)) {
                Log.Warn("recorder", $"camera frame: {e.Message}");
                return;
            }
        }
        // Handlers run outside the lock, so one that calls back in can't deadlock; saved is only
        // ever assigned when the lock isn't left early.
        try {
            OnPicture?.Invoke(saved);
            OnFrame?.Invoke(saved, frame.Time);
        } catch (Exception e) {
            Log.Error("recorder", "camera frame handler failed", e);
        }
    }

    public void Stop() {
        // Marked stopped under the lock so a frame already inside Frame finishes, and any later
        // one returns.
        lock (_gate) { if (_stopped) return; _stopped = true; } // everything below treats it as gone
        _firstFrame.TrySetResult(false);
        _settled.TrySetResult(); // anything waiting for a level shouldn't wait on a camera that's going away
        try { Source.Stop(); } catch (Exception e) { Log.Warn("recorder", $"stopping the camera: {e.Message}"); }
    }

    public void Dispose() {
        Stop();
        Source.Dispose();
        lock (_gate) {
            _scaler?.Dispose();
            _scaler = null;
            foreach (var t in _pictures) t?.Dispose();
            Array.Clear(_pictures);
        }
    }

    /// <summary>The average brightness of a 16×9 grid of samples across the luma plane.</summary>
    public static double Brightness(ReadOnlySpan<byte> luma, int width, int height, int stride) {
        if (width <= 0 || height <= 0) return 0;
        int sum = 0;
        for (int j = 0; j < PatchRows; j++)
            for (int i = 0; i < PatchColumns; i++)
                sum += luma[(2 * j + 1) * height / (2 * PatchRows) * stride + (2 * i + 1) * width / (2 * PatchColumns)];
        return sum / (double)(PatchRows * PatchColumns);
    }

    /// <summary>The same grid, averaged from a BGRA picture instead: Rec. 709 luma of what's actually there, at video range.</summary>
    public static double BrightnessOfBgra(ReadOnlySpan<byte> bgra, int width, int height, int stride) {
        if (width <= 0 || height <= 0) return 0;
        double sum = 0;
        for (int j = 0; j < PatchRows; j++)
            for (int i = 0; i < PatchColumns; i++) {
                var o = (2 * j + 1) * height / (2 * PatchRows) * stride + (2 * i + 1) * width / (2 * PatchColumns) * 4;
                // Bytes run blue, green, red, so red is at +2 and blue at +0.
                var full = 0.2126 * bgra[o + 2] + 0.7152 * bgra[o + 1] + 0.0722 * bgra[o]; // BGRA byte order
                // Mapped into 16–235 to match the luma plane's scale: full white 255 gives 235,
                // black gives 16.
                sum += Math.Round(16 + full * (235 - 16) / 255.0); // back to video range
            }
        return sum / (PatchRows * PatchColumns);
    }

    private const int PatchRows = 9, PatchColumns = 16;
}
