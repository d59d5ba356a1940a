using Clap.Core.Imaging;

namespace Clap.Core;

/// <summary>
/// Assembles a scrolling capture on the disk rather than in memory. Each frame is converted to
/// sRGB in turn and written out at its offset, with rows the file already has left out. The file
/// is read back as the result. Beyond the current frame, only the newest one is held, until the
/// next frame shows how far it reaches.
/// </summary>
public sealed class Stitcher : IDisposable
{
    public const string Software = "Snappy";

    private readonly CGRect _crop;              // in window points
    private readonly double _viewportWidth;
    private readonly string _scratch;           // where the scrolled area accumulates
    private readonly ColorSpace? _source;
    private FileStream? _out;
    private FileRaster? _result;
    private (int X, int Y, int Width, int Height) _cropPx;
    private (int Width, int Height) _frameSize;
    private (byte[] Pixels, int At)? _pending;  // the newest frame, still overlapping

    public double Scale { get; private set; }
    public int Width { get; private set; }
    public int Height { get; private set; }
    public int FrameCount { get; private set; }
    private int RowBytes => Width * 4;

    /// <summary>The scratch file is created or emptied when the first frame arrives.</summary>
    public Stitcher(CGRect crop, double viewportWidth, string scratch, ColorSpace? source = null)
    {
        _crop = crop;
        _viewportWidth = viewportWidth;
        _scratch = scratch;
        _source = source;
    }

    public void Dispose()
    {
        _out?.Dispose();
        _out = null;
        _result?.Dispose();
        _result = null;
    }

    /// <summary>pos is the scroll offset of that frame in window points.</summary>
    public void Add(BgraImage image, double pos)
    {
        if (FrameCount == 0) Start(image);
        if (image.Width != _frameSize.Width || image.Height != _frameSize.Height) throw Failure.SizeChanged();

        // Rounded to whole pixels so that a frame's place in the file matches the row arithmetic
        // in Commit.
        var at = (int)CGMath.Rounded(pos * Scale);
        // Rendered before the pending strip is committed, so a failure here leaves the file
        // untouched.
        var pixels = Render(image);   // the whole strip, before the previous one goes out
        // The previous strip is written only up to where this one begins; the rows it shares with
        // this frame come from this frame instead.
        if (_pending is { } previous) Commit(previous, at);   // only now is its overlap known
        _pending = (pixels, at);
        FrameCount++;
    }

    /// <summary>The assembled image, read back from the disk.</summary>
    public RasterImage Finish()
    {
        // With no later frame to cut it short, the last strip is written out to its full height.
        if (_pending is { } last) Commit(last, int.MaxValue);
        _pending = null;
        try { _out?.Dispose(); }
        catch (IOException e) { throw Failure.Io(e.Message); }
        _out = null;
        // A capture with no frames never ran Start, so Width and Height are still zero and this
        // throws.
        if (Height <= 0 || Width <= 0) throw Failure.EmptyCrop();
        if (!File.Exists(_scratch)) throw Failure.Io("image");
        _result?.Dispose();
        _result = new FileRaster(_scratch, Width, Height) { HasAlpha = false, ColorSpace = ColorSpace.SRGB };
        return _result;
    }

    /// <summary>Abandons the capture and discards the scratch file.</summary>
    public void Discard()
    {
        try { _out?.Dispose(); } catch (IOException) { }
        _out = null;
        _result?.Dispose();
        _result = null;
        try { File.Delete(_scratch); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private void Start(BgraImage image)
    {
        _frameSize = (image.Width, image.Height);
        // Device pixels per window point, taken from the first frame; a 2000 pixel frame over a
        // 1000 point viewport gives 2.
        Scale = image.Width / _viewportWidth;
        // The crop is clamped to the frame, and an area that lies entirely outside it is rejected
        // just below.
        var x0 = Math.Max(0, (int)CGMath.Rounded(_crop.MinX * Scale));
        var y0 = Math.Max(0, (int)CGMath.Rounded(_crop.MinY * Scale));
        var x1 = Math.Min(image.Width, (int)CGMath.Rounded(_crop.MaxX * Scale));
        var y1 = Math.Min(image.Height, (int)CGMath.Rounded(_crop.MaxY * Scale));
        if (x1 <= x0 || y1 <= y0) throw Failure.EmptyCrop();
        _cropPx = (x0, y0, x1 - x0, y1 - y0);
        Width = _cropPx.Width;

        _out?.Dispose();
        try
        {
            // Sharing delete keeps cancellation (File.Delete while the stream is open) working.
            _out = new FileStream(_scratch, FileMode.OpenOrCreate, FileAccess.Write,
                                  FileShare.Read | FileShare.Delete);
            // OpenOrCreate keeps an existing file, so it is truncated here to stop old rows from
            // showing after the new ones.
            _out.SetLength(0);
            CaptureFiles.MarkHidden(_scratch);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { throw Failure.Io("scratch file"); }
    }

    private byte[] Render(BgraImage image)
    {
        var (cx, cy, w, h) = _cropPx;
        var source = _source ?? image.ColorSpace;
        var strip = new byte[w * h * 4];
        var stride = image.Stride;
        for (var row = 0; row < h; row++)
        {
            var s = image.Pixels.AsSpan((cy + row) * stride + cx * 4, w * 4);
            var d = strip.AsSpan(row * w * 4, w * 4);
            s.CopyTo(d);
            // Each translucent pixel is flattened onto black by premultiplying its colour by alpha
            // with rounding, and then made opaque. For example, 200 at alpha 128 becomes
            // (200·128+127)/255 = 100.
            for (var i = 3; i < d.Length; i += 4)
            {
                var a = d[i];
                if (a == 255) continue;
                d[i - 3] = (byte)((d[i - 3] * a + 127) / 255);
                d[i - 2] = (byte)((d[i - 2] * a + 127) / 255);
                d[i - 1] = (byte)((d[i - 1] * a + 127) / 255);
                d[i] = 255;
            }
        }
        // The conversion works in place on premultiplied, opaque pixels; a null converter leaves
        // the strip as it is.
        SrgbConverter.Create(source)?.Convert(strip, w * h);
        return strip;
    }

    /// <summary>
    /// Writes the part of a strip that the file has not got yet, capped at until: the rest comes with a later frame.
    /// </summary>
    private void Commit((byte[] Pixels, int At) p, int until)
    {
        var stream = _out;
        if (stream is null) return;
        var stripRows = _cropPx.Height;
        // A strip that starts below the end of the file leaves a gap, and the gap is filled with
        // white so that rows stay at their offsets.
        if (p.At > Height) WriteWhite(p.At - Height, stream);
        // Rows the file already has are skipped. When a strip begins above Height, only its lower
        // part is written.
        var from = Math.Max(Height, p.At);
        // The sum is done in long because until may be int.MaxValue.
        var to = (int)Math.Min(until, (long)p.At + stripRows);
        // Nothing is written when the strip ends at or above the rows already on disk, for example
        // after scrolling back up.
        if (to <= from) return;
        try { stream.Write(p.Pixels.AsSpan((from - p.At) * RowBytes, (to - from) * RowBytes)); }
        catch (IOException e) { throw Failure.Io(e.Message); }
        // Height is the number of rows on disk and is advanced only after a write succeeds.
        Height = to;
    }

    /// <summary>Fills document rows that no frame has reached with white.</summary>
    private void WriteWhite(int rows, FileStream @out)
    {
        var white = new byte[RowBytes];
        Array.Fill(white, (byte)255);
        for (var i = 0; i < rows; i++)
        {
            try { @out.Write(white); }
            catch (IOException e) { throw Failure.Io(e.Message); }
        }
        // Advanced once, after all the rows are written, so that Commit reads the new end of the
        // file.
        Height += rows;
    }

    /// <summary>
    /// Writes a capture as PNG through a hidden temporary file in the target folder, then moves
    /// it into place and returns the path actually used.
    /// </summary>
    public static string WritePng(RasterImage image, string path, double scale,
                                  string? description = null)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        try { Directory.CreateDirectory(folder); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        var temporary = CaptureFiles.TemporaryPath(folder, "png");
        try
        {
            // CreateNew fails instead of overwriting if the temporary name is already taken.
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                CaptureFiles.MarkHidden(temporary);
                Png.Write(image, stream, new PngWriteOptions
                {
                    HasAlpha = image.HasAlpha,
                    Color = image.ColorSpace,
                    Scale = scale,
                    Software = Software,
                    Description = description,
                });
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or PngException)
        {
            // The partly written temporary file is removed so that no hidden leftovers build up in
            // the target folder.
            TryDelete(temporary);
            throw Failure.Io("PNG");
        }
        // The path returned may differ from the one requested.
        try { return CaptureFiles.MoveIntoPlace(temporary, path); }
        catch (Exception e) { TryDelete(temporary); throw Failure.Io(e.Message); }
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public enum FailureKind { BadImage, SizeChanged, EmptyCrop, Io }

    public sealed class Failure : Exception, IEquatable<Failure>
    {
        public FailureKind Kind { get; }
        public string? Detail { get; }
        private Failure(FailureKind kind, string? detail) : base(Describe(kind, detail)) { Kind = kind; Detail = detail; }

        public static Failure BadImage() => new(FailureKind.BadImage, null);
        public static Failure SizeChanged() => new(FailureKind.SizeChanged, null);
        public static Failure EmptyCrop() => new(FailureKind.EmptyCrop, null);
        public static Failure Io(string detail) => new(FailureKind.Io, detail);

        private static string Describe(FailureKind kind, string? detail) => kind switch
        {
            FailureKind.BadImage => "A screenshot couldn’t be read.",
            FailureKind.SizeChanged => "The window changed size during the capture.",
            FailureKind.EmptyCrop => "The area to capture is empty.",
            _ => "Couldn’t write the image (" + detail + ").",
        };

        /// <summary>
        /// Two failures are equal when their kind and detail match; the message is derived from
        /// those two.
        /// </summary>
        public bool Equals(Failure? other) =>
            other is not null && other.Kind == Kind && other.Detail == Detail;

        public override bool Equals(object? obj) => Equals(obj as Failure);
        public override int GetHashCode() => HashCode.Combine(Kind, Detail);
    }
}
