using System;

namespace Clap.Core;

/// <summary>
/// Tracks the frames handed to the interpolator and maps an interpolation phase to a timestamp
/// on a 600 timescale.
/// </summary>
public sealed class FrameInterpolator
{
    public static bool IsSupported { get; set; }

    public enum Submission { SequentialReferencesUnchanged, Sequential, Random }

    (int Frame, int Next)? _last;

    /// <summary>Unchanged when the inputs repeat the last submission, Sequential when frame follows
    /// it, else Random.</summary>
    public Submission Submit(int frame, int next)
    {
        // Checks run in order: an exact repeat wins over Sequential even when frame equals next.
        var result = _last is { } l && l.Frame == frame && l.Next == next ? Submission.SequentialReferencesUnchanged
            : _last is { } p && p.Next == frame ? Submission.Sequential
            : Submission.Random;
        // Recorded whatever the result, so the next call compares against this one.
        _last = (frame, next);
        return result;
    }

    public void Reset() => _last = null;

    /// <summary>A 0.005 dead zone at either end of the phase.</summary>
    public static bool WantsFrame(double phase) => phase > 0.005 && phase < 0.995;

    /// <summary>
    /// Ten ticks of a 600 scale span 1/60 second, so phase 0.5 gives 5/600.
    /// </summary>
    public static MediaTime PhaseTimestamp(double phase) => new((long)CGMath.Rounded(10 * phase), 600);
    public static float ModelPhase(double phase) => (float)Math.Min(Math.Max(phase, 0), 1);
}

public static class FrameMotion
{
    public const double ChangeThreshold = 0.004;
    public const int SampleStep = 6, SampleTolerance = 10;

    /// <summary>The BGRA frame reduced to its luma at every sixth pixel, rounding up at both edges.
    /// Bytes per row may be padded; only width pixels are read.</summary>
    public static byte[] Thumbnail(ReadOnlySpan<byte> bgra, int width, int height, int bytesPerRow)
    {
        // Rounds up so partial blocks at the right and bottom edges still get a sample: 100 pixels
        // give 17 columns.
        var w = (width + SampleStep - 1) / SampleStep; var h = (height + SampleStep - 1) / SampleStep;
        var t = new byte[w * h];
        for (int y = 0, i = 0; y < height; y += SampleStep)
        {
            var row = bgra[(y * bytesPerRow)..];
            for (var x = 0; x < width; x += SampleStep)
            {
                var o = x * 4;
                // Weights 77, 150 and 29 sum to 256, so shifting right by 8 keeps luma within 0 to
                // 255.
                var luma = (uint)row[o + 2] * 77 + (uint)row[o + 1] * 150 + (uint)row[o] * 29;
                t[i++] = (byte)(luma >> 8);
            }
        }
        return t;
    }

    public static bool Changed(ReadOnlySpan<byte> previous, ReadOnlySpan<byte> current)
    {
        // Thumbnails of different sizes come from different frame sizes and are not compared.
        if (previous.Length != current.Length) return false;
        var visible = 0;
        for (var i = 0; i < current.Length; i++)
            if (Math.Abs(current[i] - previous[i]) > SampleTolerance) visible++;
        // At least 0.4% of samples must move by over 10 levels; an empty thumbnail gives 0 and
        // reports no change.
        return (double)visible / Math.Max(1, current.Length) >= ChangeThreshold;
    }
}
