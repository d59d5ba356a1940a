using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Platform;
using Vortice.Mathematics;

namespace Clap.Media.Editing;

/// <summary>The colour presets (six gradients and four plain colours), the background image presets and the "custom" selection.</summary>
public static class FrameBackgrounds
{
    /// <summary>Number of bundled background image presets.</summary>
    public const int ImageCount = 5;

    /// <summary>Preset id of the first background image: 100 = image 1.</summary>
    public const int FirstImage = 100;

    /// <summary>
    /// Unpacks a 0xRRGGBB value into an opaque colour; the top byte is ignored, so 0xFF7E5F gives
    /// (1, 0.494, 0.373, 1).
    /// </summary>
    static Color4 Hex(uint v) => new(((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f, 1);

    /// <summary>The fill the preview draws: a picture if an image preset is selected, else the gradient/solid from the settings.</summary>
    public static BackgroundFill Fill(FrameSettings s)
    {
        if (Image(s) is { } picture)
            return new BackgroundFill.Picture(picture);
        // An id outside the preset range, including -2 with no readable image, falls back to the
        // custom colour; a custom list with fewer than three channels is replaced by the default
        // settings' custom colour.
        var cols = s.Background >= 0 && s.Background < Presets.Count
            ? Presets[s.Background].Select(Hex).ToArray()
            : new[] { (s.Custom.Count >= 3 ? s.Custom : new FrameSettings().Custom) }
                .Select(c => new Color4((float)c[0], (float)c[1], (float)c[2], c.Count > 3 ? (float)c[3] : 1f)).ToArray();
        // One stop means a plain colour; with two, only the first two stops are used, running 0 to
        // 1 at -45 degrees.
        return cols.Length <= 1
            ? new BackgroundFill.Solid(cols[0])
            : new BackgroundFill.Gradient(new[] { (0f, cols[0]), (1f, cols[1]) }, AngleDegrees: -45);
    }

    /// <summary>The background image preset's pixels, or <c>null</c> if the setting isn't an image.</summary>
    /// <remarks><b>-2</b> is a user image: persisted as a file name in <see cref="FrameSettings.CustomImage"/> and decoded from
    /// <see cref="ImagesFolder"/>; <b>100..104</b> are the bundled jpgs. Decoded once per file and cached.</remarks>
    public static BgraImage Image(FrameSettings s)
    {
        // A user image with no file name yields null rather than a bundled image.
        if (s.Background == -2)
            return s.CustomImage is { } file ? Load(Path.Combine(ImagesFolder, file)) : null;
        int i = s.Background - FirstImage;
        // Preset ids 100 to 104 map to bg1.jpg to bg5.jpg; a missing file yields null, so the
        // caller falls back to a colour.
        if (i is < 0 or >= ImageCount || BuiltIn($"bg{i + 1}.jpg") is not { } path) return null;
        return Load(path);
    }

    /// <summary>A shipped background image, looked up beside the executable and then in <c>Resources/Backgrounds</c> of any
    /// parent folder; <c>null</c> if none is found.</summary>
    private static string BuiltIn(string name)
    {
        foreach (var dir in new[] { System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Backgrounds"),
                                    System.IO.Path.Combine(AppContext.BaseDirectory, "Backgrounds") })
        {
            string p = System.IO.Path.Combine(dir, name);
            if (System.IO.File.Exists(p)) return p;
        }
        // Walks up from the executable's folder to the root, so a development build finds the
        // files in the source tree.
        for (var at = new DirectoryInfo(AppContext.BaseDirectory); at is not null; at = at.Parent)
        {
            string p = System.IO.Path.Combine(at.FullName, "Resources", "Backgrounds", name);
            if (System.IO.File.Exists(p)) return p;
        }
        return null;
    }

    /// <summary>
    /// A missing file is checked before the cache, so it is never cached and is looked for again on
    /// the next call.
    /// </summary>
    static BgraImage Load(string file) => !System.IO.File.Exists(file)
        ? null : Images.GetOrAdd(file, f =>
        {
            // A failed decode caches null for that path, so a bad file is not re-read each frame
            // until the process restarts.
            try { return ImageCodec.Decode(f).Image; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or COMException or InvalidDataException or ArgumentException)
            { // a user-picked file can be undecodable, or removed between the check and the read — never fatal mid-render
                Log.Warn("editor", $"background {System.IO.Path.GetFileName(f)}: {ex.Message}");
                return null;
            }
        });

    /// <summary>The colour presets: two stops for a gradient, one for a plain colour.</summary>
    public static readonly IReadOnlyList<uint[]> Presets = new[] {
        new uint[]{0xFF7E5F, 0xFEB47B}, new uint[]{0xFF6A88, 0xFF99AC}, new uint[]{0x7F53AC, 0x647DEE},
        new uint[]{0x2193B0, 0x6DD5ED}, new uint[]{0x43E97B, 0x38F9D7}, new uint[]{0x232526, 0x414345},
        new uint[]{0xFFFFFF}, new uint[]{0xE9E9EE}, new uint[]{0x1C1C1E}, new uint[]{0} };

    /// <summary>Folder of user-picked background images; defaults to the platform's backgrounds folder.</summary>
    public static string ImagesFolder { get; set; } = AppPaths.Backgrounds;

    /// <summary>
    /// Keys ignore case, so paths differing only in letter case share one decoded image.
    /// </summary>
    static readonly ConcurrentDictionary<string, BgraImage> Images = new(StringComparer.OrdinalIgnoreCase);
}
