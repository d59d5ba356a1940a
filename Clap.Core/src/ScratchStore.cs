using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Clap.Core;

/// <summary>
/// How a picture came to be: asked for, kept, or set aside because its file said so.
/// </summary>
public readonly record struct ScratchLoaded(ScratchLoadedKind Kind, int Version = 0)
{
    /// <summary>
    /// Only Newer carries a version; every other kind leaves it at 0.
    /// </summary>
    public static readonly ScratchLoaded Fresh = new(ScratchLoadedKind.Fresh);
    public static readonly ScratchLoaded Loaded = new(ScratchLoadedKind.Loaded);
    public static ScratchLoaded Newer(int version) => new(ScratchLoadedKind.Newer, version);
    public static readonly ScratchLoaded Unreadable = new(ScratchLoadedKind.Unreadable);
}

/// <summary>
/// Holds the pad on disk: one JSON file, replaced atomically with the last one
/// kept aside. The folder and the image codec can be injected, so tests never
/// touch the real file.
/// </summary>
public sealed class ScratchStore
{
    /// <summary>The folder a store uses when none is given.</summary>
    public static string DefaultFolder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Clap", "ScratchPad");

    /// <summary>The kinds the assets folder holds as the codec wrote them.</summary>
    private static readonly HashSet<string> KeptAsIs = new(StringComparer.Ordinal)
    {
        "png", "jpeg", "jpg", "heic", "tiff", "gif", "webp"
    };

    /// <summary>The words <see cref="InvalidDataException"/> carries when a picture will not read.</summary>
    internal const string CorruptMessage = "The file couldn’t be opened because it isn’t in the correct format.";

    /// <summary>The words a picture that cannot be written carries.</summary>
    internal const string WriteMessage = "The file couldn’t be saved.";

    private readonly IScratchImageCodec images;
    private readonly object queue = new();
    private Task saving = Task.CompletedTask;

    /// <param name="folder">Overrides the pad's folder — tests and hosts.</param>
    /// <param name="images">Overrides the factual header reads — tests and hosts.</param>
    public ScratchStore(string? folder = null, IScratchImageCodec? images = null)
    {
        Folder = folder ?? DefaultFolder;
        this.images = images ?? ScratchImageHeaders.Shared;
    }

    /// <summary>The folder the pad lives in.</summary>
    public string Folder { get; }

    /// <summary>The one file the pad is.</summary>
    public string File => Path.Combine(Folder, "pad.json");

    /// <summary>The last file saved before the one in place.</summary>
    public string PreviousFile => Path.Combine(Folder, "pad.previous.json");

    /// <summary>The folder image files live in.</summary>
    public string Assets => Path.Combine(Folder, "assets");

    /// <summary>
    /// Reads the file in place, or the copy beside it when that one will not read, or
    /// nothing at all — and says which of those three was the answer.
    /// Left nothing to read and something written by a newer Clap, the document starts fresh.
    /// </summary>
    public (ScratchDocument Document, ScratchLoaded Loaded) Load()
    {
        byte[] bytes;
        try
        {
            // A missing or locked main file is not treated as damage, so it is neither moved aside
            // nor overwritten; only the previous copy is tried.
            bytes = System.IO.File.ReadAllBytes(File);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            return Read(PreviousFile) is { } copy ? (copy, ScratchLoaded.Loaded) : (new ScratchDocument(), ScratchLoaded.Fresh);
        }
        try
        {
            return (ScratchDocument.Decode(bytes), ScratchLoaded.Loaded);
        }
        catch (ScratchDocument.NewerVersionException ahead)
        {
            // The newer file is moved out of the main name, so the next save cannot overwrite it,
            // and it stays named by its version.
            KeepAside($"pad-{ahead.Version}.json");
            return (new ScratchDocument(), ScratchLoaded.Newer(ahead.Version));
        }
        catch (Exception)
        {
            // Any other decode failure counts as damage: the bad file is moved aside before
            // falling back to the previous copy, and the result reports Unreadable even when that
            // copy reads.
            KeepAside("pad-unreadable.json");
            return Read(PreviousFile) is { } copy ? (copy, ScratchLoaded.Unreadable) : (new ScratchDocument(), ScratchLoaded.Unreadable);
        }
    }

    private static ScratchDocument? Read(string path)
    {
        try
        {
            return ScratchDocument.Decode(System.IO.File.ReadAllBytes(path));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void KeepAside(string name)
    {
        var keep = Path.Combine(Folder, name);
        // The old file of that name is removed first so the move does not fail; both steps swallow
        // IO errors, so a failed keep-aside never stops loading.
        TryQuietly(() => System.IO.File.Delete(keep));
        TryQuietly(() => System.IO.File.Move(File, keep));
    }

    private static void TryQuietly(Action action)
    {
        try { action(); }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The pad as the file holds it.</summary>
    public static byte[] Encode(ScratchDocument doc) => ScratchPadJsonWriter.Encode(doc);

    /// <summary>Writes the document, keeping the last file aside first.</summary>
    public void Save(ScratchDocument doc)
    {
        var data = Encode(doc);
        Write(data);
    }

    private void Write(byte[] data)
    {
        Directory.CreateDirectory(Folder);
        // The current file is copied before the replace, so the previous copy always holds the
        // last file that was in place; a failed copy does not block the save.
        if (System.IO.File.Exists(File))
        {
            TryQuietly(() => System.IO.File.Delete(PreviousFile));
            TryQuietly(() => System.IO.File.Copy(File, PreviousFile));
        }
        WriteAtomically(File, data);
    }

    internal static void WriteAtomically(string path, byte[] data)
    {
        var directory = Path.GetDirectoryName(path)!;
        // A fresh hidden name in the same folder keeps concurrent writes apart and keeps the final
        // move within one volume, where it replaces the target in one step.
        var temp = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            System.IO.File.WriteAllBytes(temp, data);
            System.IO.File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // On failure the partial temp file is removed and the original exception still
            // propagates.
            TryQuietly(() => System.IO.File.Delete(temp));
            throw;
        }
    }

    /// <summary>
    /// Writes in the background — documents saved one at a time on a queue,
    /// so two saves can never collide. <paramref name="done"/> runs on the caller's context.
    /// </summary>
    public void SaveInBackground(ScratchDocument doc, Action<Exception?>? done = null)
    {
        // Captured on the calling thread, because inside the continuation it would be the thread
        // pool's.
        var context = SynchronizationContext.Current;
        lock (queue)
        {
            // Each save chains after the previous one, so saves run in call order and never
            // overlap; the lock keeps two callers from chaining on the same task.
            saving = saving.ContinueWith(_ =>
            {
                Exception? failure = null;
                // The failure is caught here so the chain never faults, and later saves still run.
                try { Save(doc); }
                catch (Exception exc) { failure = exc; }
                if (done is null)
                {
                    return;
                }
                if (context is null)
                {
                    done(failure);
                }
                else
                {
                    context.Post(_ => done(failure), null);
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    /// <summary>Returns once anything queued has been written.</summary>
    public void Flush()
    {
        Task pending;
        lock (queue)
        {
            pending = saving;
        }
        // Waits only for what was queued when called; saves queued afterwards are not waited for.
        // Blocking on the context thread while a done callback is posted to it can deadlock.
        pending.Wait();
    }

    /// <summary>An asset's full path, wherever it is.</summary>
    public string AssetPath(string name) => Path.Combine(Assets, name);

    /// <summary>
    /// Copies a picture file into the assets folder — kept as it is when it is upright
    /// and of a known kind, otherwise redrawn upright as PNG.
    /// </summary>
    public (string Name, CGSize Size) AddAsset(byte[] data)
    {
        var span = new ReadOnlySpan<byte>(data);
        // Unknown data or a zero or negative size is rejected before anything is written to disk.
        if (images.Probe(span) is not { } info || info.Width <= 0 || info.Height <= 0)
        {
            throw new InvalidDataException(CorruptMessage);
        }
        Directory.CreateDirectory(Assets);
        var stem = ScratchJson.UuidString(Guid.NewGuid());
        var kind = string.IsNullOrEmpty(info.Extension) ? "png" : info.Extension;
        // Orientation 1 is upright: those bytes are stored unchanged under their own extension;
        // anything rotated or of another kind goes through the PNG redraw.
        if (info.Orientation == 1 && KeptAsIs.Contains(kind))
        {
            var keptAs = $"{stem}.{kind}";
            WriteAtomically(AssetPath(keptAs), data);
            return (keptAs, new CGSize(info.Width, info.Height));
        }
        if (images.UprightPng(data, info) is not { } redrawn)
        {
            throw new InvalidDataException(CorruptMessage);
        }
        var kept = $"{stem}.png";
        try
        {
            System.IO.File.WriteAllBytes(AssetPath(kept), redrawn.Data);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            throw new IOException(WriteMessage, exc);
        }
        // The size returned is the redrawn one, which can differ from the probed size once the
        // picture is turned upright.
        return (kept, new CGSize(redrawn.Width, redrawn.Height));
    }

    /// <summary>
    /// Sweeps away image files no shape still holds.
    /// Dot-files are never touched.
    /// </summary>
    /// <param name="keep">Every file name the document still holds.</param>
    /// <returns>The names that were removed.</returns>
    public List<string> SweepAssets(IReadOnlySet<string> keep)
    {
        string[] names;
        try
        {
            // A missing assets folder throws here, and then nothing is swept.
            names = Directory.GetFileSystemEntries(Assets).Select(p => Path.GetFileName(p)).ToArray();
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            return [];
        }
        var removed = names
            .Where(n => !n.StartsWith('.') && !keep.Contains(n))
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        foreach (var name in removed)
        {
            var path = AssetPath(name);
            TryQuietly(() =>
            {
                if (Directory.Exists(path)) { Directory.Delete(path, recursive: true); }
                else { System.IO.File.Delete(path); }
            });
        }
        return removed;
    }
}
