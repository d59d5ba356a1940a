using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Core.Mp4;
using Clap.Media.Playback;
using Clap.Platform;


namespace Clap.Media.Recording;


// THE RECORDINGS A CAPTURE LEFT UNFINISHED. A recording is finished by placing its screen file,
// drawing its pointer, webcam and sounds into it, or by moving its index to the front of the file.
// One background thread works through them one at a time. Whatever is left when Clap goes away is
// picked up again the next time Clap launches.
public sealed class UnfinishedRecordings
{
    public static UnfinishedRecordings Shared { get; } = new();
    public UnfinishedRecordings() {}

    // THE RECORDINGS OPEN RIGHT NOW: one of them is not changed while it is open. NULL HOLDS NOTHING BACK.
    public Func<IReadOnlySet<Guid>>? InUse { get; set; }

    // ONE THREAD WORKING ON ONE RECORDING AT A TIME.
    private readonly Lock _gate = new();
    private readonly List<RecordingProject> _waiting = [];
    private bool _running, _stopped;
    // THE MAKING UNDER WAY, so that it can be stopped when Clap is going away.
    private PlacedRecording.Making? _making;

    public bool IsIdle
    {
        get { lock (_gate) return !_running; }
    }

    // A PROJECT A CAPTURE LEFT TO BE FINISHED.
    public void Add(RecordingProject project)
    {
        // A list of exactly one, so the single project goes through the same duplicate check and
        // thread start as a batch.
        var one = new List<RecordingProject>(1); CollectionsMarshal.SetCount(one, 1);
        CollectionsMarshal.AsSpan(one)[0] = project; Add(one);
    }

    // THE WORK LEFT BEHIND when Clap launches: the project folders the last run never got to finish.
    public void Resume(string? root = null)
    {
        // Resume undoes an earlier Stop, so the work left behind can be taken on again.
        lock (_gate) _stopped = false;
        Add(RecordingProject.Unfinished(root));
    }

    private void Add(List<RecordingProject> projects)
    {
        lock (_gate)
        {
            if (_stopped) return;
            // A project already waiting is not queued twice, so Resume after Add does not finish
            // one recording twice.
            _waiting.AddRange(projects.Where(p => !_waiting.Contains(p)).ToList());
            // Only one thread ever runs: a thread that is already running takes the new projects
            // from the list itself.
            if (_running || _waiting.Count == 0) return;
            _running = true;
        }
        var thread = new Thread(Run)
            { IsBackground = true, Name = "unfinished-recordings", Priority = ThreadPriority.BelowNormal };
        thread.Start();
    }

    private void Run()
    {
        while (true)
        {
            RecordingProject project; PlacedRecording.Making making;
            lock (_gate)
            {
                // Once stopped, the queue is left as it is; clearing _making lets Stop find
                // nothing to stop after the thread has ended.
                if (_stopped || _waiting.Count == 0) { _running = false; _making = null; return; }
                project = _waiting[0]; _waiting.RemoveAt(0);
                _making = making = new();
            }
            // ONE RECORDING THAT CAN’T BE FINISHED DOESN’T STOP THE REST.
            try { Finish(project, making, InUse); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            { Log.Error("recorder", "finishing a recording", ex); }
        }
    }

    // CLAP IS GOING AWAY for good: the recordings not yet finished are found the next time Clap launches.
    public void Stop()
    {
        PlacedRecording.Making? making;
        // The queue is cleared under the lock, so the running thread stops after its current
        // recording; the making is stopped outside the lock.
        lock (_gate) { _stopped = true; _waiting.Clear(); making = _making; }
        making?.Stop();
    }

    // EVERYTHING A CAPTURE LEFT TO DO AFTER IT STOPPED: placing its screen, drawing what goes over
    // it, moving its index to the front. If the recording is open this returns, and the recording
    // is finished the next time Clap launches.
    public static void Finish(RecordingProject project, PlacedRecording.Making making,
        Func<IReadOnlySet<Guid>>? inUse = null)
    {
        var info = project.ReadInfo();
        if (info?.Unfinished is not { } left) return;
        var original = info.Value.Original;
        if (original == null) { project.MarkFinished(); return; }
        var editor = EditorMedia.Shared;

        // INDEX ONLY: the file is where it should be and only its index is left to move.
        if (left.IndexOnly)
        {
            if (!File.Exists(original) || !RecordingDocument.IsRecording(original, project.Id, editor))
            { project.MarkFinished(); return; }
            // A recording that is open is left unmarked, so it is tried again the next time Clap
            // launches.
            if (inUse?.Invoke().Contains(project.Id) != true) MoveIndex(original, project, making);
            return;
        }

        // PLACE THE SCREEN first, then make the rest a part of it.
        if (project.HasScreen)
        {
            // A file already at the original path is never overwritten; the project is given up
            // rather than replacing it.
            if (File.Exists(original)) { project.MarkFinished(); return; }
            try { File.Move(project.ScreenPath, original); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { project.MarkFinished(); return; }
        }

        // The file must still be this project's recording; anything else there is not touched.
        if (!File.Exists(original) || !RecordingDocument.IsRecording(original, project.Id, editor))
        { project.MarkFinished(); return; }
        if (inUse?.Invoke().Contains(project.Id) == true) return;

        // THE POINTER, only if the recording is one that had a pointer drawn from its track.
        PlacedRecording.PointerFile? pointer = null;
        if (left.PointerFrom is { } pointerFrom)
            try
            {
                var track = project.ReadTrack();
                pointer = new PlacedRecording.PointerFile(track, project.CursorsFolder,
                    track.Geometry.PixelsPerPoint, pointerFrom);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or System.Text.Json.JsonException or PointerTrack.Failure)
            {
                Log.Warn("recorder", "no track to draw the pointer from: " + ex.Message);
            }

        PlacedRecording.CameraFile? camera = left.WebcamStyle is { } style
            ? new PlacedRecording.CameraFile(project.WebcamPath, left.WebcamOffset ?? 0,
                editor.Duration(project.WebcamPath), style)
            : null;
        var sounds = info.Value.Sounds?.ToList();
        double duration = editor.Duration(original);
        // With nothing to draw over the screen, or no length to draw over, the placed screen
        // already is the finished recording.
        if (!PlacedRecording.Needed(camera != null, sounds?.Count ?? 0, pointer != null) || !(duration > 0))
        { project.MarkFinished(); return; }
        // WAITING for the making to finish before the next recording is taken on.
        using var finished = new ManualResetEventSlim();
        PlacedRecording.Make(original, project, camera, sounds, pointer, duration,
            new CGSize(left.Width, left.Height), left.FrameRate, left.Bitrate, making,
            left.KeepsCapture, progress: null, _ => finished.Set());
        // Blocks this thread until the making reports back, so no two recordings are made at once.
        finished.Wait();
    }

    // THE INDEX BEING PUT AT THE FRONT OF A FILE THAT HAS IT AFTER ITS MEDIA: written to a scratch
    // copy which then replaces the file.
    private static void MoveIndex(string file, RecordingProject project, PlacedRecording.Making making)
    {
        string folder = Path.GetDirectoryName(file)!;
        string moved;
        try
        {
            // A file whose index is already at the front, or a disk without room for a full copy,
            // needs nothing more.
            if (!Mp4File.MoovIsAfterMedia(file) || !HasRoom(file, folder)) { project.MarkFinished(); return; }
            moved = CaptureFiles.ScratchFile(folder, "index.mp4");
        }
        catch (Exception ex) when (ex is Mp4Exception or IOException or UnauthorizedAccessException or ArgumentException)
        { Log.Warn("recorder", $"the index of {Path.GetFileName(file)} stays where it is: {ex.Message}"); project.MarkFinished(); return; }
        try
        {
            Mp4File.Faststart(file, moved, () => making.IsStopped);
            // THE FILE IN USE: left for the next launch.
            try { File.Replace(moved, file, null); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { Log.Info("recorder", $"left the index of {Path.GetFileName(file)} for the next launch (it's in use: {ex.Message})"); return; }
            project.MarkFinished();
            Log.Info("recorder", $"moved the index of {Path.GetFileName(file)} to the front");
        }
        catch (OperationCanceledException) { Log.Info("recorder", $"left the index of {Path.GetFileName(file)} for the next launch"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or Mp4Exception)
        { Log.Error("recorder", $"couldn’t move the index of {Path.GetFileName(file)}: {ex.Message}"); project.MarkFinished(); }
        finally
        {
            // The scratch copy's whole folder goes, whatever happened; a failed delete is not
            // worth failing over.
            try { Directory.Delete(Path.GetDirectoryName(moved)!, recursive: true); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {}
        }
    }

    // THE ROOM KEPT FREE on top of the copy itself.
    public const long SpareRoom = 1_000_000_000;
    private static bool HasRoom(string file, string folder)
    {
        string? root = Path.GetPathRoot(Path.GetFullPath(folder));
        if (string.IsNullOrEmpty(root)) return false;
        // Free space must exceed the file's size plus SpareRoom, e.g. a 3 GB file needs more than
        // 4 GB free.
        return new DriveInfo(root).AvailableFreeSpace > new FileInfo(file).Length + SpareRoom;
    }
}
