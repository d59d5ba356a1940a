using System;
using System.Collections.Generic;
using System.Linq;

namespace Clap.Core;

/// <summary>
/// Builds a person's mask from the latest recorded frame, at most once per frame, so redraws
/// of the same frame do not run the mask again. Generic so the same guarantee can be tested
/// without images.
/// </summary>
public sealed class PersonMask<TBuffer, TMask> where TBuffer : class where TMask : class
{
    /// <summary>Built at most once per buffer, on the caller's thread.</summary>
    public Func<TBuffer, TMask?> Make { get; set; }

    (TBuffer Buffer, TMask Mask)? _last;
    /// <summary>
    /// The lock only guards reading and writing the cached pair; Make runs outside it, so two
    /// threads can build for one buffer at once.
    /// </summary>
    readonly System.Threading.Lock _lock = new();

    public PersonMask(Func<TBuffer, TMask?> make) => Make = make;

    /// <summary>
    /// The mask for this buffer, built at most once — the same buffer returns the cached
    /// mask. Losing a race means building the (possibly expensive) mask twice and keeping
    /// one; the cached pair always agrees.
    /// </summary>
    public TMask? Mask(TBuffer buffer)
    {
        lock (_lock)
        {
            // Matched by reference, so an equal but different buffer object is built again.
            if (_last is (var cached, var mask) && ReferenceEquals(cached, buffer))
                return mask;
        }

        var built = Make(buffer);
        // A failed build leaves the previous cache in place and is not cached, so the next call
        // tries again.
        if (built is null) return null;
        lock (_lock)
            _last = (buffer, built);
        return built;
    }
}

/// <summary>
/// Tightened maps 0.3 or less to 0, 0.7 or more to 1, and 0.5 to 0.5.
/// </summary>
public static class PersonMask
{
    /// <summary>
    /// Sharpens a soft mask value: a straight ramp from 0.3 up to 0.7, clamped to [0, 1].
    /// </summary>
    public static double Tightened(double m) => Math.Min(Math.Max(2.5 * m - 0.75, 0), 1);

    /// <summary>
    /// The same arithmetic on 8-bit alphas.
    /// </summary>
    public static byte Tightened(byte m) => (byte)CGMath.Rounded(Tightened(m / 255.0) * 255);

    /// <summary>
    /// Where in a clip to read the camera's in-shot mask: evenly spaced, staying inside, since a
    /// single midpoint reads whatever that one instant happens to show.
    /// </summary>
    public static IReadOnlyList<MediaTime> FindTimes(double start, double end, int count = 8) =>
        Enumerable.Range(0, count)
            .Select(i => MediaTime.FromSeconds(start + Math.Max(end - start, 0.1) * (i + 0.5) / count, 600))
            .ToList();

    /// <summary>
    /// Finds the camera picture floating in a webcam recording's frame, from masks read at
    /// spread instants, combining what was found in each.
    /// </summary>
    public static WebcamPopOut? Find(IEnumerable<(byte[] Bytes, int Width, int Height)?> masks)
    {
        // Empty masks and masks with nothing found are skipped; what Combined does with an empty
        // list is up to it.
        var found = new List<WebcamPopOut>();
        foreach (var m in masks)
            if (m is (var bytes, var w, var h) && WebcamPopOut.Find(bytes, w, h) is { } f)
                found.Add(f);
        return WebcamPopOut.Combined(found);
    }
}
