using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Clap.Core;

/// <summary>One saved look for the frame and the video (<c>LookPreset</c>).</summary>
[JsonConverter(typeof(SwiftCodableConverter<LookPreset>))]
public record struct LookPreset : ISwiftCodable<LookPreset>
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public FrameSettings Frame { get; set; }
    public VideoLook? Video { get; set; }
    public DateTime Created { get; set; }

    public LookPreset(string name, FrameSettings frame,
        VideoLook? video = null, DateTime? created = null, Guid? id = null)
    {
        Id = id ?? Guid.NewGuid();
        Name = name;
        Frame = frame;
        Video = video;
        // Creation times are cut to whole UTC seconds so a value survives the ISO 8601 round trip
        // unchanged and equal presets still compare equal after a reload.
        Created = WholeSeconds(created ?? DateTime.UtcNow);
    }

    private static DateTime WholeSeconds(DateTime date)
    {
        long ticks = date.ToUniversalTime().Ticks;
        // Subtracting the remainder drops the sub-second ticks, e.g. 12:00:05.730 becomes
        // 12:00:05.000.
        return new(ticks - ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
    }

    /// <summary>Tolerates every field going missing: an old file must not reject the
    /// whole array.</summary>
    public static LookPreset FromJson(JsonNode? node)
    {
        JsonObject obj = RecordingJson.Keyed(node, "LookPreset");
        return new()
        {
            Id = RecordingJson.TryUuid(obj, "id") ?? Guid.NewGuid(),
            Name = PresetStore.Cleaned(RecordingJson.TryString(obj, "name") ?? "") ?? "Preset",
            Frame = RecordingJson.TryValue(() => RecordingJson.Present(obj, "frame") is { } f ?
                FrameSettings.FromJson(f) : (FrameSettings?)null) ?? new(),
            Video = RecordingJson.TryValue(() => RecordingJson.Present(obj, "video") is { } v ?
                VideoLook.FromJson(v) : (VideoLook?)null),
            Created = RecordingJson.TryString(obj, "created") is { } created
                && RecordingJson.TryParseIso8601(created, out DateTime createdDate) ? createdDate : DateTime.UtcNow,
        };
    }

    public readonly JsonNode ToJson()
    {
        // Ids are written in upper case, the form Swift's UUID encodes.
        JsonObject obj = new() { ["id"] = Id.ToString("D").ToUpperInvariant(),
            ["name"] = Name, ["frame"] = Frame.ToJson() };
        if (Video is { } video)
            obj["video"] = video.ToJson();
        obj["created"] = SwiftJson.ToIso8601(Created);
        return obj;
    }

    /// <summary>Whether the given frame and video look like this preset, a video look
    /// missing on either side counting as a match.</summary>
    public readonly bool Matches(FrameSettings frame, VideoLook? video) =>
        frame.LooksLike(Frame) && (Video is not { } a || video is not { } b || a.Matches(b));
}

/// <summary>The frame's saved looks in <c>presets.json</c> in the given folder, with
/// uploaded backgrounds stored beside it under their hash names, all plain Swift-shape
/// JSON (<c>PresetStore</c>).</summary>
public sealed class PresetStore
{
    public const int CurrentVersion = 1;
    /// <summary>The longest name, counted in user-perceived characters.</summary>
    public const int MaxName = 40;

    /// <summary>The folder that holds the presets file and its background images.</summary>
    public string Folder { get; }
    public ValueArray<LookPreset> Presets { get; private set; } = [];

    /// <summary>
    /// Starts at the current version so a store with no file yet saves without copying anything
    /// aside.
    /// </summary>
    private int _fileVersion = CurrentVersion;
    /// <summary>Whether the presets file was present but could not be read, so the next
    /// save first keeps a copy of it under a distinct name.</summary>
    private bool _unreadable;

    public PresetStore(string folder)
    {
        Folder = folder;
        Load();
    }

    public string FilePath => Path.Combine(Folder, "presets.json");

    /// <summary>A preset's custom background if the image file still exists.</summary>
    public string? ImagePath(LookPreset preset) =>
        preset.Frame.Background == FrameSettings.CustomImageTag && preset.Frame.CustomImage is { } name
        && ImagePath(name) is { } path && Path.Exists(path) ? path : null;

    /// <summary>Where a saved background with this file name lives, whether or not the
    /// file is there.</summary>
    public string ImagePath(string name) => Path.Combine(Folder, name);

    public LookPreset? Preset(Guid id)
    {
        foreach (LookPreset preset in Presets)
            if (preset.Id == id)
                return preset;
        return null;
    }

    private int IndexOf(Guid id)
    {
        for (int i = 0; i < Presets.Count; i++)
            if (Presets[i].Id == id)
                return i;
        return -1;
    }

    /// <summary>Adds a preset under a name made unique among the existing ones, its
    /// background file copied into the folder under its own hash name
    /// (<c>Add(name:frame:video:image:)</c>).</summary>
    public LookPreset Add(string? name, FrameSettings frame, VideoLook? video, string? image)
    {
        // The name is cleaned before it is made unique, so the suffix is counted against the
        // cleaned length.
        LookPreset preset = new(UniqueName(Cleaned(name) ?? "Preset"),
            KeepingImage(frame, image), video);
        Write(Presets.Add(preset));
        return preset;
    }

    /// <summary>Replaces what a preset holds with the current look, keeping its place
    /// and name; null when nothing has that id (<c>update(id:frame:video:image:)</c>).</summary>
    public LookPreset? Update(Guid id, FrameSettings frame, VideoLook? video, string? image)
    {
        int index = IndexOf(id);
        if (index < 0)
            return null;
        LookPreset preset = Presets[index];
        // Update keeps the preset's id, name and creation time; only the look changes.
        preset.Frame = KeepingImage(frame, image);
        preset.Video = video;
        Write(Presets.SetItem(index, preset));
        return Presets[index];
    }

    /// <summary>Renames a preset, unique among the other presets; when nothing has that
    /// id or the name is empty, the preset as it is (<c>rename(id:to:)</c>).</summary>
    public LookPreset? Rename(Guid id, string name)
    {
        int index = IndexOf(id);
        string? clean = index >= 0 ? Cleaned(name) : null;
        // Renaming to an empty or whitespace-only name leaves the preset untouched and returns it
        // as it stands.
        if (index < 0 || clean is not { } cleanName)
            return Preset(id);
        LookPreset preset = Presets[index];
        // The preset's own id is excluded, so renaming it to its current name in other case keeps
        // that name without a number.
        preset.Name = UniqueName(cleanName, id);
        Write(Presets.SetItem(index, preset));
        return Presets[index];
    }

    public void Delete(Guid id)
    {
        if (IndexOf(id) < 0)
            return;
        Write(Presets.Where(p => p.Id != id).ToValueArray());
    }

    /// <summary>The base name, or, when another preset already uses it, the base cut
    /// short with a number from two on tacked on, names compared case-insensitively
    /// and kept within <see cref="MaxName"/> characters (<c>uniqueName(for:except:)</c>).</summary>
    public string UniqueName(string @base, Guid? except = null)
    {
        // Names are compared in invariant lower case, so "Dark" and "dark" clash.
        HashSet<string> taken = Presets.Where(p => p.Id != except)
            .Select(p => p.Name.ToLowerInvariant()).ToHashSet();
        if (!taken.Contains(@base.ToLowerInvariant()))
            return @base;
        for (int number = 2; ; number++)
        {
            string suffix = $" {number}";
            // The base is shortened so base plus suffix stays within MaxName: a 40-character base
            // with " 2" keeps its first 38 characters.
            string candidate = Prefix(@base, MaxName - suffix.Length) + suffix;
            if (!taken.Contains(candidate.ToLowerInvariant()))
                return candidate;
        }
    }

    /// <summary>A name trimmed of whitespace, newlines replaced by spaces, and cut to
    /// <see cref="MaxName"/> characters counted on the grapheme clusters, or null when
    /// nothing is left (<c>PresetStore.cleaned(_:)</c>).</summary>
    public static string? Cleaned(string name)
    {
        // Newlines become spaces before trimming, so a name made only of line breaks ends up empty
        // and yields null.
        string clean = TrimWhitespace(new string(name.Select(c => IsNewline(c) ? ' ' : c).ToArray()));
        // Trimmed again after the cut, since cutting at 40 characters can leave a trailing space.
        return clean.Length > 0 ? TrimWhitespace(Prefix(clean, MaxName)) : null;
    }

    /// <summary>The first <paramref name="count"/> grapheme clusters, the way Swift's
    /// <c>prefix(_:)</c> counts characters.</summary>
    private static string Prefix(string s, int count)
    {
        // A suffix longer than MaxName leaves no room for the base, so nothing of it is kept.
        if (count <= 0)
            return "";
        TextElementEnumerator enumerator = StringInfo.GetTextElementEnumerator(s);
        StringBuilder builder = new();
        // Counting text elements keeps emoji and combining marks whole instead of splitting them
        // mid-character.
        for (int i = 0; i < count && enumerator.MoveNext(); i++)
            builder.Append(enumerator.GetTextElement());
        return builder.ToString();
    }

    /// <summary>The characters Swift treats as starting a new line.</summary>
    private static bool IsNewline(char c) => c is >= '\n' and <= '\r' || c is '\u0085' or '\u2028' or '\u2029';

    /// <summary>Whether a character is whitespace the way Swift's <c>.whitespaces</c>
    /// counts it: a tab, or anything whose Unicode category is a space separator.</summary>
    private static bool IsWhitespace(char c) =>
        c is '\t' || CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.SpaceSeparator;

    private static string TrimWhitespace(string s)
    {
        int start = 0, end = s.Length;
        while (start < end && IsWhitespace(s[start]))
            start++;
        while (end > start && IsWhitespace(s[end - 1]))
            end--;
        return s[start..end];
    }

    /// <summary>The frame with its background reference set to a copy of the image
    /// stored in the folder under its own hash name; a frame without a custom
    /// background drops its image reference, and one whose image is missing or
    /// unreadable keeps the reference it has (<c>keepingImage(_:)</c>).</summary>
    private FrameSettings KeepingImage(FrameSettings frame, string? image)
    {
        FrameSettings kept = frame;
        // Only a custom background keeps an image name; any other background drops it so its file
        // can be deleted on the next save.
        if (kept.Background != FrameSettings.CustomImageTag)
        {
            kept.CustomImage = null;
            return kept;
        }
        byte[] bytes;
        try
        {
            if (image is null)
                return kept;
            bytes = File.ReadAllBytes(image);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return kept;     // the image cannot be read: the stored reference stays
        }
        // The file is named after its bytes, so the same image added twice is stored once.
        string name = BackgroundImageName.Of(bytes);
        Directory.CreateDirectory(Folder);
        string target = ImagePath(name);
        // An existing file of that name already holds the same bytes, so it is not written again.
        if (!Path.Exists(target))
            RecordingJson.WriteAtomically(target, bytes);
        kept.CustomImage = name;
        return kept;
    }

    private void Load()
    {
        byte[] data;
        // A missing or unreadable file leaves the store empty without marking it unreadable, so
        // the next save does not copy anything aside.
        try { data = File.ReadAllBytes(FilePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return; }
        ValueArray<LookPreset> all;
        try
        {
            JsonObject root = RecordingJson.Keyed(RecordingJson.Parse(data), "presets.json");
            // A file without a version is taken as the current one.
            _fileVersion = RecordingJson.TryInt(root, "version") ?? CurrentVersion;
            if (RecordingJson.Present(root, "presets") is not JsonArray list)
                throw new System.Text.Json.JsonException("presets: expected an array");
            List<LookPreset> parsed = [];
            foreach (JsonNode? item in list)
            {
                // One bad entry is dropped while the rest still load.
                try { parsed.Add(LookPreset.FromJson(item)); }
                catch (System.Text.Json.JsonException) { /* a mangled entry alone is dropped */ }
            }
            all = [.. parsed];
        }
        catch (System.Text.Json.JsonException)
        {
            // Any parse failure resets the version so the copy is named for unreadability, not for
            // a version.
            _fileVersion = CurrentVersion;
            _unreadable = true;     // the next save keeps a copy of this file first
            return;
        }
        HashSet<Guid> seen = [];
        // Duplicate ids keep only their first occurrence, so lookups by id stay unambiguous.
        Presets = all.Where(p => seen.Add(p.Id)).ToValueArray();
    }

    /// <summary>Saves the presets in this version's layout (<c>write(_:)</c>). A file of
    /// a newer version, or one that could not be read, is first copied aside under a
    /// distinct name; afterwards the background images that only the old presets used
    /// are deleted, failures to delete being tolerated.</summary>
    private void Write(ValueArray<LookPreset> all)
    {
        Directory.CreateDirectory(Folder);
        // A file this version cannot fully read is copied aside before being replaced, so its data
        // is not lost.
        if (File.Exists(FilePath) && (_fileVersion > CurrentVersion || _unreadable))
        {
            // A newer or unreadable file is kept as a copy before it is overwritten.
            string copyName = _unreadable ? "presets-unreadable.json" : $"presets-{_fileVersion}.json";
            string copy = Path.Combine(Folder, copyName);
            try { File.Delete(copy); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* Copy then fails if it remains. */ }
            // File.Copy refuses to overwrite, which is why any earlier copy is deleted first.
            File.Copy(FilePath, copy);
        }
        JsonObject root = new() { ["version"] = CurrentVersion,
            ["presets"] = RecordingJson.ToArray(all, p => p.ToJson()) };
        RecordingJson.WriteAtomically(FilePath,
            Encoding.UTF8.GetBytes(SwiftJson.Write(root, SwiftJsonFormatting.SortedKeys | SwiftJsonFormatting.PrettyPrinted)));
        // Images referenced by the presets before this save but by none after it.
        HashSet<string> saving = Presets.Select(p => p.Frame.CustomImage).OfType<string>().ToHashSet();
        saving.ExceptWith(all.Select(p => p.Frame.CustomImage).OfType<string>());
        // The state is updated only after the write succeeds, so a failed write leaves the store
        // as it was.
        Presets = all;
        _fileVersion = CurrentVersion;
        _unreadable = false;
        // Images are deleted last, after the new file no longer names them.
        foreach (string name in saving)
        {
            try { File.Delete(ImagePath(name)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { /* Gone or held elsewhere all the same. */ }
        }
    }
}
