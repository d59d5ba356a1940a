using Clap.Core;
using static Clap.Media.Recording.RecordingRules;

namespace Clap.Media.Camera;

/// <summary>
/// What the webcam records at. Chosen once, when recording starts, and never changed: the
/// encoder takes one frame size for the whole recording.
/// </summary>
/// <remarks>
/// The source is scaled down to fit <see cref="Box"/>, never up.
/// </remarks>
public readonly record struct WebcamFormat(int Width, int Height, bool HighQuality)
{
    /// <summary>
    /// The box a webcam source is scaled down to fit.
    /// </summary>
    public static (int Width, int Height) Box => WebcamBox;

    /// <summary>
    /// The webcam's bitrate at the standard budget.
    /// </summary>
    public const int Bitrate = 4_000_000;
    /// <summary>
    /// The rate the writer is told to encode at. Best only accepts formats listed at 29.5 fps or
    /// more.
    /// </summary>
    public const int FrameRate = 30;

    /// <summary>
    /// The bitrate this format's budget is worth: 12 Mbps at high quality, <see cref="Bitrate"/> otherwise.
    /// </summary>
    public int EncodedBitrate => HighQuality ? 12_000_000 : Bitrate;

    /// <summary>
    /// What the webcam writer needs to record this format to <paramref name="path"/>.
    /// </summary>
    public Recording.WebcamWriter.Spec Spec(string path, string partialPath) =>
        new(path, partialPath, Width, Height, Bitrate, FrameRate, HighQuality, false);

    /// <summary>
    /// The encode size of a <paramref name="width"/>×<paramref name="height"/> source: the
    /// source, scaled down to fit <see cref="Box"/> and never up.
    /// </summary>
    public static (int Width, int Height) Size(int width, int height) =>
        WebcamSize(width, height);

    /// <summary>
    /// Whether the webcam gets the high-quality budget: true when the <i>recording</i> is
    /// larger than 1920×1080.
    /// </summary>
    public static bool HighQualityBeside(int width, int height) =>
        (long)width * height > 1920L * 1080;

    /// <summary>
    /// What a recording with a webcam in it uses: the camera's size scaled to fit the box, and
    /// the budget the recording's size is worth.
    /// </summary>
    public static WebcamFormat For(int width, int height, int recordingWidth, int recordingHeight)
    {
        (int w, int h) = Size(width, height);
        // The budget is judged by the recording's size, not the webcam's.
        return new WebcamFormat(w, h, HighQualityBeside(recordingWidth, recordingHeight));
    }

    /// <summary>
    /// The index of the format the webcam should capture at, from what the capture device
    /// lists, or null when none runs at 30 fps.
    /// <para/>
    /// Of the formats whose longer side reaches <see cref="Box"/>'s width, the smallest; of
    /// equal areas, the wider. When none reaches it, the largest.
    /// </summary>
    public static int? Best(IReadOnlyList<(int Width, int Height, double Fps)> formats)
    {
        // The 29.5 cutoff lets a device's 29.97 fps listing through. Each format keeps its index,
        // so the result points into the caller's list rather than the filtered one.
        List<((int Width, int Height, double Fps) Format, int Index)> viable = [.. formats.Select((f, i) => (Format: f, Index: i)).Where(x => x.Format.Fps >= 29.5)];
        if (viable.Count == 0) return null;
        // The smallest format that reaches the box; among equal areas, the wider one.
        (int Width, int Height, double Fps) best = default;
        int? bestIndex = null;

        foreach ((var f, int i) in viable)
        {
            // The longer side is what is compared, so a portrait format qualifies by its height.
            if (Math.Max(f.Width, f.Height) < Box.Width) continue;
            // The first viable format always seeds best. After that a smaller area wins, and a tie
            // goes to the wider one, so 1280×720 beats 960×960 (both 921,600 pixels).
            if (!bestIndex.HasValue || Area(f) < Area(best) || (Area(f) == Area(best) && f.Width > best.Width))
            {
                (best, bestIndex) = (f, i);
            }
        }
        if (bestIndex.HasValue) return bestIndex;
        // All too small: the largest, rather than failing to start.
        var largest = viable[0];
        foreach (var x in viable.Skip(1))
        {
            // Only a strictly larger area replaces the current one, so among equal areas the
            // earliest listed stays.
            if (Area(largest.Format) < Area(x.Format)) largest = x;
        }
        return largest.Index;

        // Widened to long so the product can't overflow an int.
        static long Area((int Width, int Height, double Fps) f) { return (long)f.Width * f.Height; }
    }

    /// <summary>The same sound with the microphone added, or <c>null</c> when there is no such
    /// source to switch to.</summary>
    public static AudioSource? WithMicrophone(AudioSource sound) => sound switch
    {
        AudioSource.System => AudioSource.Both,
        _ => null
    };
}
