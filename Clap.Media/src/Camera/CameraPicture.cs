/*
 * Re-renders a screen recording with a camera bubble drawn over it into a new video file at a
 * fixed frame rate. Output frame index sets the clock: the screen reader is advanced to each
 * moment, the camera reader only while the camera's own time is inside its window. Each composed
 * frame is written, then the writer is finished.
 */
namespace Clap.Media.Camera;

using System.Numerics;
using Clap.Core;
using Clap.Media.Decoding;
using Clap.Media.Editing;
using Clap.Media.Recording;

/// <summary>
/// Die Aufnahme mit der Kamera darüber im Endformat, denselben Weg wie der Export, nur ohne Effekte.
/// </summary>
public static class CameraPicture
{
    public static double Compose(string recording, PlacedRecording.CameraFile camera, string output,
                                 int frameRate, int bitrate,
                                 Action<double>? progress = null, Func<bool>? cancelled = null)
    {
        using var screen = new VideoReader(recording);
        using var person = new VideoReader(camera.Path);
        var width = screen.Width;
        var height = screen.Height;
        var duration = screen.Duration;
        if (!(duration > 0)) throw new InvalidOperationException("The recording has no length.");
        // Camera play length is the shorter of the stored duration and the file's own (when
        // positive), floored at 1 ms; 10 s stored and 9.5 s in the file gives 9.5.
        var limit = Math.Max(Math.Min(camera.Duration, person.Duration > 0 ? person.Duration : camera.Duration), 0.001);
        // A 2.5 s recording at 30 fps gives 75 frames; never fewer than one.
        var count = Math.Max(1, (int)Math.Round(duration * frameRate));
        var overlay = WebcamLayer.Make(camera.Style.Overlay, new(width, height));
        using var compositor = new VideoCompositor(width, height);
        using var writer = new VideoExportWriter(output, width, height, bitrate, frameRate);
        var current = screen.ReadNext() ?? throw new InvalidOperationException("The recording has no frames.");
        var next = screen.ReadNext();
        var now = person.ReadNext();
        var after = person.ReadNext();
        for (var index = 0; index < count; index++)
        {
            if (cancelled != null && cancelled()) throw new OperationCanceledException();
            var moment = index / (double)frameRate;
            // Keeps the latest screen frame not after this moment; the tiny tolerance absorbs
            // rounding of frame times.
            while (next != null && next.Time <= moment + 0.000001) { current = next; next = screen.ReadNext(); }
            CameraBubble? bubble = null;
            var local = moment - camera.Offset;
            // The bubble starts half a frame early (at 30 fps from -1/60 s) and stops before the
            // limit.
            if (overlay != null && local >= -0.5 / frameRate && local < limit)
            {
                while (after != null && after.Time <= local + 0.000001) { now = after; after = person.ReadNext(); }
                if (now != null) bubble = BubbleRecipe.For(overlay, now.Texture, height);
            }
            using (SharedDrawing.Hold())
                compositor.Render(new()
                {
                    Width = width, Height = height, Content = new(0, 0, width, height),
                    Moments = [new(current.Texture, Matrix3x2.Identity, 1)],
                    HighQuality = true, Bubble = bubble
                });
            writer.WriteFrame(compositor.Output, index);
            // Progress is reported every 15 frames.
            if (index % 15 == 0) progress?.Invoke(index / (double)count);
        }
        writer.Finish(null, cancelled);
        progress?.Invoke(1);
        return duration;
    }
}
