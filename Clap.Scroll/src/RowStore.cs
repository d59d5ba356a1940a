using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace Clap.Scroll;

/// <summary>
/// Row storage for an image, four bytes per pixel, allocated in chunks which can be kept
/// until their last user is done.
/// </summary>
internal sealed class RowStore
{
    /// <summary>
    /// Rows per chunk; keeping the chunks small lets the oldest rows be
    /// released while a stitch is still producing new ones.
    /// </summary>
    public const int ChunkRows = 256;

    /// <summary>
    /// Chunks are placed so their row-aligned pixel data starts at this granularity.
    /// </summary>
    internal const int MapGranularity = 65536;

    readonly Dictionary<int, nint> chunks = new();

    // Each open mapping is kept with its accessor.
    readonly List<(MemoryMappedFile File, MemoryMappedViewAccessor View)> mapped = [];

    // Chunks served out of a mapping: handed to callers and owned by the accessor. Keeping
    // them apart from the chunk table lets Free know not to release them itself.
    readonly HashSet<nint> mappedChunks = [];

    readonly string? scratch;
    FileStream? file;
    int slots;
    readonly long slotBytes;
    bool freed;
    /// <summary>
    /// The creator holds the first reference.
    /// </summary>
    int references = 1;

    /// <remarks>
    /// A chunk can back a <see cref="ScrollImage"/> wrapping its storage, so the chunk
    /// may only be freed once no such wrapper is in use; <see cref="Retain"/> and
    /// <see cref="Release"/> are used for that, and the table is also released when the
    /// store is collected. Passing a file path as <paramref name="scratch"/> moves the rows
    /// of a tall trail to disk instead of pinning them as committed memory. Chunks are
    /// zero-filled either way; rows a caller left unwritten read as zeros.
    /// </remarks>
    public RowStore(int width, string? scratch = null)
    {
        Width = width;
        RowBytes = width * 4;
        // Each chunk slot is rounded up to 64 KiB so that file offsets stay aligned. Width 1000
        // gives 1,024,000 bytes, rounded up to 1,048,576.
        slotBytes = (ChunkRows * (long)width * 4 + MapGranularity - 1) / MapGranularity * MapGranularity;
        this.scratch = scratch;

        if (scratch != null)
        {
            try
            {
                // Delete-on-close: no cleanup can be forgotten, and the file can grow
                // as the trail grows.
                file = new FileStream(
                    scratch, FileMode.Create, FileAccess.ReadWrite, FileShare.None,
                    bufferSize: 1, FileOptions.DeleteOnClose);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Scratch is an optimization; memory serves just as well.
                file = null;
            }
        }
    }

    ~RowStore() => Free();

    public int Width { get; }

    public int RowBytes { get; }

    public bool UsesFile => file != null && slots > 0;

    public void Retain()
    {
        lock (chunks)
        {
            ObjectDisposedException.ThrowIf(freed, this);
            references++;
        }
    }

    public void Release()
    {
        lock (chunks)
        {
            // Free runs outside the lock; the freed flag makes a second call return early.
            if (freed || --references > 0)
            {
                return;
            }
        }

        Free();
        GC.SuppressFinalize(this);
    }

    unsafe void Free()
    {
        if (freed)
        {
            return;
        }

        freed = true;

        foreach (var chunk in chunks.Values)
        {
            // The mappings are released below; the handle cannot say which these are, so
            // the table records them.
            if (!mappedChunks.Contains(chunk)) NativeMemory.Free((void*)chunk);
        }

        chunks.Clear();

        foreach (var (map, view) in mapped)
        {
            // This pairs with the AcquirePointer in NewChunk; the view cannot be disposed while
            // the pointer is held.
            view.SafeMemoryMappedViewHandle.ReleasePointer();
            view.Dispose();
            map.Dispose();
        }

        mapped.Clear();
        mappedChunks.Clear();

        file?.Dispose();
        file = null;

        if (scratch != null)
        {
            // DeleteOnClose may already have removed the file, so failures here are ignored.
            try { File.Delete(scratch); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public unsafe byte* Row(int r)
    {
        var (chunk, local) = Split(r);

        // Row creates a missing chunk, unlike ExistingRow, which returns null for it.
        if (!chunks.TryGetValue(chunk, out var pointer))
        {
            pointer = (nint)NewChunk();
            chunks[chunk] = pointer;
        }

        // The product is taken in long, so large chunks cannot overflow an int.
        return (byte*)pointer + (long)local * RowBytes;
    }

    unsafe byte* NewChunk()
    {
        ObjectDisposedException.ThrowIf(freed, this);

        if (file != null)
        {
            // Each chunk gets its own slot in the file; the offset is a multiple of 64 KiB.
            long offset = slots * slotBytes;
            MemoryMappedFile? created = null;

            try
            {
                // Growing the file supplies the zero-filled pages promised for unwritten rows.
                file.SetLength(offset + slotBytes);
                created = MemoryMappedFile.CreateFromFile(
                    file, null, offset + slotBytes, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, leaveOpen: true);
                var view = created.CreateViewAccessor(offset, slotBytes, MemoryMappedFileAccess.ReadWrite);

                byte* data = null;
                view.SafeMemoryMappedViewHandle.AcquirePointer(ref data);
                // The view may start before the requested offset; PointerOffset moves to the first
                // byte of the slot.
                data += view.PointerOffset;

                slots++;
                mapped.Add((created, view));
                mappedChunks.Add((nint)data);
                return data;
            }
            catch (IOException)
            {
                // Disk full or otherwise refused: single chunks in memory still work.
                created?.Dispose();
            }
        }

        // The fallback also allocates a whole slot and zero-fills it, matching file-backed chunks.
        return (byte*)NativeMemory.AllocZeroed((nuint)slotBytes);
    }

    public unsafe byte* ExistingRow(int r)
    {
        var (chunk, local) = Split(r);
        return chunks.TryGetValue(chunk, out var pointer) ? (byte*)pointer + (long)local * RowBytes : null;
    }

    static (int Chunk, int Local) Split(int r)
    {
        // Floor division, so negative rows still share the same chunks as positive ones.
        int chunk = r >= 0 ? r / ChunkRows : -((-r + ChunkRows - 1) / ChunkRows);
        return (chunk, r - chunk * ChunkRows);
    }

    /// <returns>
    /// An image view over the given rows and columns, or <c>null</c> when no rows or columns are given.
    /// </returns>
    public ScrollImage? Image(IntRange rows, IntRange cols)
    {
        return rows.IsEmpty || cols.IsEmpty ? null : new ScrollImage(this, rows, cols);
    }
}
