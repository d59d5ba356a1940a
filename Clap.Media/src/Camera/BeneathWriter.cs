namespace Clap.Media.Camera;

using Clap.Media.Recording;
using Vortice.Direct3D11;
using Vortice.Mathematics;

/// <summary>
/// Records the webcam beside a screen recording; every member takes the one lock, and a failed or
/// cancelled writer is dropped so later calls become no-ops.
/// </summary>
public sealed class BeneathWriter
{
    readonly Lock _gate = new();
    WebcamWriter? _writer; // null после Finish и после Drop
    readonly int _width, _height;
    bool _started;
    public string Path { get; }
    public string? File { get; private set; }
    public int FrameCount { get; private set; }

    /// <summary>Оно осталось на полпути и объявлено файлом собирать нельзя, иначе собиралец порвётся о него.</summary>
    public bool Failed { get; private set; }

    /// <summary>
    /// Битрейт не своя забота: поведение ровно то же, что у экрана сверху, потому что картинка та же — только
    /// маленькая, так что двойной счёт значил бы два разных файла по качеству, и вилку это не обосновало бы.
    /// </summary>
    public static int Bitrate(int width, int height, int recordingWidth, int recordingHeight, int recordingBitrate)
        => (int)Math.Max(500_000, (double)recordingBitrate * width * height / Math.Max(1, (long)recordingWidth * recordingHeight));

    /// <summary>
    /// Как и всякое "вместе с записью": сбой писаря запись не валит — файла будет без.
    /// </summary>
    public static BeneathWriter? Create(string path, string partialPath, int width, int height,
                                        int frameRate, int bitrate)
    {
        // Only media errors become a null result with a log line; any other exception still
        // reaches the caller.
        try { return new BeneathWriter(path, partialPath, width, height, frameRate, bitrate); }
        catch (Exception e) when (ScreenRecordingWriter.IsMediaError(e))
        {
            Platform.Log.Warn("recorder", $"no file for the screen beneath ({System.IO.Path.GetFileName(path)}): {e.Message}");
            return null;
        }
    }

    BeneathWriter(string path, string partialPath, int width, int height,
                  int frameRate, int bitrate)
    {
        Path = path;
        _width = width; _height = height;
        // das gleiche Soll wie im Film darüber (siehe dort): nichts davon hier verrechnen
        _writer = new(new(path, partialPath, width, height, bitrate, frameRate), false);
    }

    /// <summary>
    /// Ohne Schreiber gilt er als bereit.
    /// </summary>
    public bool IsReady
    {
        // With no writer left this reports ready, so a finished or dropped camera never holds back
        // the recording.
        get { using (_gate.EnterScope()) return _writer?.IsReady != false; }
    }

    /// <summary>
    /// Einhaken erst beim ersten echten Bild: nur dann gibt es einen Anfang, und dessen Uhr ist auch die
    /// des Hauptschreibers — die Nullen sind die der Aufnahme, nicht die der Kamera, die schon länger läuft.
    /// </summary>
    public bool Append(ID3D11Texture2D patch, long time, long? recordingStart)
    {
        using (_gate.EnterScope())
        {
            if (_writer is not { } writer) return false;
            // The writer is started once, on the first call that carries a recording start, so its
            // clock zero is the recording's, not the camera's.
            if (!_started && recordingStart is { } origin) { writer.Start(origin); _started = true; }
            var before = writer.FrameCount;
            writer.Append(patch, new RectI(0, 0, _width, _height), time);
            FrameCount = writer.FrameCount;
            // A writer failure drops the file and sets Failed, so the partial output is never
            // handed on as a finished file.
            if (writer.Failed) Drop();
            // True only when this call actually added a frame.
            return FrameCount > before;
        }
    }

    public void Cut(long time)
    {
        using (_gate.EnterScope())
        {
            if (_writer is { } writer) writer.Cutoff = time;
        }
    }

    public string? Finish(long end)
    {
        using (_gate.EnterScope())
        {
            if (_writer is not { } writer) return null;
            // The writer is cleared before finishing, so a second Finish returns null instead of
            // finishing twice.
            _writer = null;
            File = writer.Finish(end);
            FrameCount = writer.FrameCount;
            return File;
        }
    }

    public void Cancel() { using (_gate.EnterScope()) Drop(); }

    /// <summary>
    /// Does nothing once the writer is gone, so Cancel after Finish or after a failure leaves
    /// Failed unchanged.
    /// </summary>
    void Drop()
    { if (_writer is not { } writer) return; Failed = true; _writer = null; writer.Cancel(); }
}
