using Clap.Media;
using Clap.Media.Decoding;
using Clap.Platform;

namespace Clap.App.RecordingEditorUI;

/// <summary>One decode for the filmstrip strip, opened on first use and
/// disposed with this object.</summary>
internal sealed class Thumbnails(string path) : IDisposable
{
    private string _path = path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IVideoSource? _source;
    private bool _failed;

    /// <summary>One frame, fit to <paramref name="heightPx"/>, or null if the
    /// file has no video or cannot open. A file this decoder cannot read
    /// fails once, quietly, and every later call returns null without
    /// retrying.</summary>
    public async Task<BgraImage?> Get(double seconds, int heightPx, CancellationToken token)
    {
        // One call at a time: the decoder is opened lazily and shared, so concurrent Get calls
        // must not race on _source or the decode.
        await _gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (_failed)
            {
                return null;
            }
            return await Task.Run(() =>
            {
                // The wait and Task.Run may finish before cancellation is seen; this check skips
                // the decode once the token has fired.
                token.ThrowIfCancellationRequested();
                // Opened on first use only, inside the gate, so the file is opened at most once
                // while it keeps succeeding.
                _source ??= VideoSource.Open(_path);
                using var frame = VideoSource.FrameAt(_source, seconds);
                return frame is null ? null : Scaled(frame.ReadBack(_source.Width, _source.Height), heightPx);
            }, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns null without setting _failed, so a later call can still decode.
            return null;
        }
        catch (Exception error) when (error is NotSupportedException or SharpGen.Runtime.SharpGenException
            or System.Runtime.InteropServices.COMException or InvalidDataException)
        {
            // Only these decode and format errors mark the file unreadable; any other exception
            // propagates and leaves later calls free to retry.
            _failed = true;
            Log.Warn("editor", $"filmstrip: {error.Message}");
            return null;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// Box-averaged shrink to <paramref name="height"/>, width from the
    /// image's own proportions.
    private static BgraImage Scaled(BgraImage image, int height)
    {
        // Source rows per output row; for example a 1080-row frame at height 54 gives scale 20, so
        // each output pixel averages up to a 20×20 block.
        var scale = (double)image.Height / Math.Max(1, height);
        if (scale <= 1)
        {
            return image;
        }
        var width = Math.Max(1, (int)(image.Width / scale));
        height = Math.Max(1, height);
        var shrunk = new BgraImage(width, height);
        // Truncated to a whole pixel count and at least 1, so a fractional scale such as 2.5
        // averages 2×2 blocks.
        var stride = Math.Max(1, (int)scale);
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var sx = (int)(x * scale);
                var sy = (int)(y * scale);
                // Average a small block around the sample point, so a downscale far beyond 2:1
                // does not alias.
                int r = 0, g = 0, b = 0, n = 0;
                for (var yy = sy; yy < Math.Min(image.Height, sy + stride); yy++)
                    for (var xx = sx; xx < Math.Min(image.Width, sx + stride); xx++) { var px = image.At(xx, yy); r += px.Item1; g += px.Item2; b += px.Item3; n++; }
                int i = (y * width + x) * 4;
                // Guards the division when a block falls wholly outside the source.
                n = Math.Max(1, n);
                shrunk.Pixels[i] = (byte)(b / n); shrunk.Pixels[i + 1] = (byte)(g / n); shrunk.Pixels[i + 2] = (byte)(r / n); shrunk.Pixels[i + 3] = 255;
            }
        }
        return shrunk;
    }

    public void Dispose()
    {
        // Waits for any running Get to finish before disposing the source it may still be using.
        _gate.Wait();
        try
        {
            _source?.Dispose();
            _source = null;
            // Marks the object failed so a Get arriving after disposal returns null instead of
            // reopening the file.
            _failed = true;
        }
        finally
        {
            _gate.Release();
        }
    }
}
