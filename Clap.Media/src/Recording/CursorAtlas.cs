/* CURSOR ATLAS ------------------------------------------- SLOT DATA
 * A cursor look is a SLOT - id, image file, hot spot - never a
 * position. The atlas assigns ids: a cheap handle comparison with the
 * previous call first, then a bitmap fingerprint, then a genuinely new
 * look mints a slot and its PNG bytes. Bytes stay here, not on each
 * sample. The list index is the id.
 */

namespace Clap.Media.Recording;

/// <summary>
/// Deduplicated cursor atlas shared across every sample in a single recording: each distinct
/// cursor shape is stored once (PNG bytes, keyed by a file name) and referenced by id from the
/// pointer samples, instead of embedding a full image in every sample.
/// </summary>
public sealed class CursorAtlas
{
    public const double Scale = 8.0;

    private readonly Lock _gate = new();
    private readonly List<Clap.Core.PointerTrack.Cursor> _cursors = [];
    private readonly Dictionary<string, byte[]> _images = [];
    private readonly Dictionary<string, int> _ids = [];

    // fast path: the handle usually matches the previous call's
    private nint _lastHandle;
    private int _lastId;

    public IReadOnlyList<Clap.Core.PointerTrack.Cursor> Cursors
    {
        get { lock (_gate) return [.. _cursors]; }
    }

    public IReadOnlyDictionary<string, byte[]> Images
    {
        get { lock (_gate) return new Dictionary<string, byte[]>(_images); }
    }

    /// <summary>The cursor's id: reused when this look (handle or
    /// bitmap) was seen before, minted with its PNG bytes otherwise.</summary>
    public int Id(CursorShape cursor)
    {
        lock (_gate)
        {
            // Handle 0 never takes the fast path, since a zero handle cannot tell two looks apart.
            if (cursor.Handle != 0 && cursor.Handle == _lastHandle)
                return _lastId;
            string print = Fingerprint(cursor);
            if (!_ids.TryGetValue(print, out int id))
            {
                // Ids are minted in list order, so an id is always its index in _cursors.
                id = _cursors.Count;
                _ids[print] = id;
                string file = $"cursor-{id}.png";
                _images[file] = ImageCodec.EncodePng(cursor.Image, 1.0, null, null, true);
                // The stored scale is image pixels per logical unit, taken from the bitmap; a
                // 64-pixel image at Width 32 gives 2. The 1e-9 floor avoids dividing by zero.
                _cursors.Add(new(id, file, cursor.Width, cursor.Height, cursor.HotX, cursor.HotY, cursor.Image.Width / Math.Max(cursor.Width, 1e-9)));
            }
            // Updated on every path, so the next call with the same handle returns this id without
            // hashing.
            _lastHandle = cursor.Handle;
            _lastId = id;
            return id;
        }
    }

    /// <summary>Writes every minted image into the folder.</summary>
    public void Write(string folder)
    {
        foreach ((string name, byte[] png) in Images)
            File.WriteAllBytes(Path.Combine(folder, name), png);
    }

    /// <summary>Cheap identity for a look: size, hot spot, and a fixed
    /// 24x24 grid of sampled pixels, hashed.</summary>
    public static string Fingerprint(CursorShape cursor)
    {
        // 2336 = 32 bytes for the four doubles plus 24 x 24 x 4 = 2304 pixel bytes.
        Span<byte> buffer = stackalloc byte[2336]; // 4 doubles + 24x24x4 samples
        BitConverter.TryWriteBytes(buffer[0..], cursor.Width);
        BitConverter.TryWriteBytes(buffer[8..], cursor.Height);
        BitConverter.TryWriteBytes(buffer[16..], cursor.HotX);
        BitConverter.TryWriteBytes(buffer[24..], cursor.HotY);
        BgraImage image = cursor.Image;
        int k = 32;
        for (int y = 0; y < 24; y++)
        {
            // Samples the centre of each of 24 rows; for a 48-pixel image y = 0 reads row 1. Min
            // keeps the index in range on small images.
            int py = Math.Min(image.Height - 1, (int)((y + 0.5) * image.Height / 24.0));
            for (int x = 0; x < 24; x++)
            {
                int px = Math.Min(image.Width - 1, (int)((x + 0.5) * image.Width / 24.0));
                // Four bytes per pixel in BGRA order; Stride accounts for any row padding.
                int at = py * image.Stride + px * 4;
                buffer[k++] = image.Pixels[at];
                buffer[k++] = image.Pixels[at + 1];
                buffer[k++] = image.Pixels[at + 2];
                buffer[k++] = image.Pixels[at + 3];
            }
        }
        return Convert.ToBase64String(System.Security.Cryptography.SHA256.HashData(buffer));
    }
}
