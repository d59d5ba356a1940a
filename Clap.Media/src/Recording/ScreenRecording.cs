using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Clap.Core;
using Clap.Media.Audio;
using Clap.Media.Camera;
using Clap.Platform;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Windows.Win32;
using Windows.Win32.Foundation;

namespace Clap.Media.Recording;

/// <summary>
/// One recording from start to finish: opens the camera, the project and the writer,
/// starts the frame sources and the sound, keeps a thumbnail of the first frame, and
/// finishes or discards everything cleanly.
///
/// Pausing does not stop the sources: frames and sound that arrive while paused are
/// left out by the pause timeline, so the movie carries on where it stopped.
/// </summary>
public sealed partial class ScreenRecording : IRecordingSession
{
    public RecordingTarget Target { get; }
    public VideoQuality Quality { get; }
    public AudioSource Audio { get; }
    public string Folder { get; }
    public int FrameRate { get; }

    /// <summary>
    /// Everything beyond what is recorded, where it is saved and how fast: the sources
    /// to capture from, extra output, and the choices the settings panel exposes.
    /// </summary>
    public Options Settings { get; }

    public sealed record Options
    {
        /// <summary>Where frames come from. Interchangeable for tests; the real one is WGC.</summary>
        public FrameSourceFactory? Frames { get; init; }

        /// <summary>Mouse, keyboard, scroll and cursor shape. Null uses the real ones.</summary>
        public IInputSource? Input { get; init; }

        /// <summary>Do not record where the mouse, keyboard and scrollwheel are.</summary>
        public bool NoInput { get; init; }

        /// <summary>The folder the editing project is created in.</summary>
        public string? ProjectRoot { get; init; }

        /// <summary>Also write a full fidelity master movie when there is a project.</summary>
        public bool Master { get; init; } = true;

        /// <summary>Show the mouse pointer in the movie.</summary>
        public bool Pointer { get; init; } = true;

        /// <summary>The name the movie starts with.</summary>
        public string Prefix { get; init; } = "Recording";

        /// <summary>Which microphone, by its identifier, as the system hands it out.</summary>
        public string? Microphone { get; init; }

        /// <summary>The process ID of the software not to record the sound of.</summary>
        public int ExcludedProcess { get; init; } = Environment.ProcessId;

        /// <summary>The screen areas to leave out, read when the recording stops.</summary>
        public Func<IReadOnlyList<CGRect>>? StopAreas { get; init; }

        /// <summary>Whether unchanged frames are found and skipped before they are encoded.</summary>
        public bool CompareFrames { get; init; } = true;

        /// <summary>How callbacks reach the caller's thread.</summary>
        public Action<Action> Post { get; init; } = a => a();

        /// <summary>The date the movie is named after; null is now.</summary>
        public DateTime? Date { get; init; }

        /// <summary>How long to wait before the movie is finished.</summary>
        public TimeSpan SaveDelay { get; init; }

        /// <summary>Opens the camera to record; null records none.</summary>
        public Func<ICameraSource?>? Camera { get; init; }

        /// <summary>How the camera is shown.</summary>
        public WebcamStyle WebcamStyle { get; init; } = new WebcamStyle();

        /// <summary>What the camera reports, posted to the caller.</summary>
        public Action<CameraEvent>? OnCamera { get; init; }

        /// <summary>Whether the camera is drawn into the movie.</summary>
        internal bool BurnIn { get; init; } = true;

        /// <summary>Whether the pointer is drawn into the movie while recording.</summary>
        internal bool BurnPointer { get; init; } = true;

        /// <summary>How long the pointer keeps being drawn past the last frame. Zero is no extension at all.</summary>
        internal double PointerExtraTime { get; init; }

        /// <summary>
        /// Used by partial parts of this class not shown here.
        /// </summary>
        internal UnfinishedRecordings? Unfinished { get; init; }
    }

    /// <summary>When saying what does not work, naming the setting that turns it off.</summary>
    public const string MicrophoneAccessOff =
        "Microphone access is off. Turn it on for Clap in Windows Settings › Privacy & security › Microphone, or pick a different audio source.";

    /// <summary>Called when the recording fails while it runs.</summary>
    public Action<Exception>? OnFailure { get; set; }

    /// <summary>The size of the movie, from the target and the quality.</summary>
    public (int Width, int Height) OutputSize { get; private set; }

    /// <summary>
    /// The editing project, live for the whole recording. Null when it could not be created.
    /// </summary>
    public RecordingProject? Project { get; private set; }

    /// <summary>
    /// Where geometry of <see cref="Target"/> is, once it has started- the same conversion
    /// the input log was made with, so burning the pointer in does not get it wrong.
    /// </summary>
    public RecordingGeometry? Geometry { get; private set; }

    private volatile bool _recordsCamera;
    /// <summary>Whether the camera was running when the movie began. Only meaningful once <see cref="StartAsync"/> returns.</summary>
    public bool RecordsCamera => _recordsCamera;

    /// <summary>
    /// Whether the movie is captured without the pointer, which is drawn over it instead.
    /// Then it is not done the instant the last frame is written.
    /// </summary>
    public bool PointerFree { get; private set; }

    /// <summary>What draws the pointer into the movie, while it is.</summary>
    public PointerBurner? Burner => _pointer;
    private volatile PointerBurner? _pointer;
    private BeneathWriter? _pointerPatch;
    private PreciseTicker? _pointerTicker;
    private CGRect? _pointerWindow;
    private volatile RecordingCamera? _camera;

    /// <summary>The camera, once <see cref="StartAsync"/> has run- for drawing its preview.</summary>
    public RecordingCamera? Camera => _camera;

    /// <summary>A small image of the first frame captured. Null until then.</summary>
    public BgraImage? Thumbnail
    {
        get { lock (_gate) return _firstFrame; }
    }

    public string AudioTag => RecordingRules.AudioTag(Audio, RecordsCamera);

    /// <summary>What the sound source records, for the log.</summary>
    public IReadOnlyList<string> SoundTracks => RecordingRules.SoundTracks(Audio);

    /// <summary>Whether the movie still has work to do after its last frame is written.</summary>
    public bool FinishesInAMoment => PointerFree;

    /// <summary>
    /// The frames written and dropped, across both movies. Zero before Start.
    /// </summary>
    public (int Written, int Dropped, int MasterWritten, int MasterDropped) Counts
        => _writer is { } w ? (w.FrameCount, w.DroppedFrames, w.MasterFrameCount, w.MasterDroppedFrames) : default;

    /// <summary>
    /// The frames left out without being written, for each movie.
    /// </summary>
    public (int Unchanged, int Compared, int MasterUnchanged, int MasterCompared, int Late) Idle
        => (_changes?.Unchanged ?? 0, _changes?.Compared ?? 0,
            _masterChanges?.Unchanged ?? 0, _masterChanges?.Compared ?? 0,
            (_changes?.Late ?? 0) + (_masterChanges?.Late ?? 0));

    /// <summary>Whether the full fidelity file is being written.</summary>
    public bool HasMaster => _writer?.HasMaster == true;

    /// <summary>What was chosen to encode the movies, once known (after the capture has started).</summary>
    public string? EncoderName => _writer?.EncoderName;

    /// <summary>How far saving has come, from zero to one; null until saving reports it.</summary>
    public double? SaveProgress { get; private set; }

    /// <summary>Called as saving progresses, from zero to one.</summary>
    public Action<double>? OnSaveProgress { get; set; }

    /// <summary>The microphone being recorded, once it has been opened.</summary>
    public string? MicrophoneDevice { get; private set; }

    private readonly PlacedRecording.Making _making = new();
    private readonly Lock _gate = new();
    private PauseTimeline _timeline = new();
    private readonly List<(AudioCapture Capture, AudioTimeline Timeline)> _sounds = [];

    private ScreenRecordingWriter? _writer;
    private IFrameSource? _main;
    private IFrameSource? _master;
    private InputRecorder? _input;

    private long? _lastTime;
    private long? _lastArrival;
    private FrameChanges? _changes;
    private FrameChanges? _masterChanges;

    private BgraImage? _firstFrame;
    private bool _thumbnailTried;
    private bool _finished;

    private Timer? _watchdog;
    private int _closedReported;

    /// <summary>
    /// A recording of <paramref name="target"/>, not yet started.
    /// </summary>
    /// <param name="target">What to record.</param>
    /// <param name="quality">How big to make the movie.</param>
    /// <param name="audio">What sound to record.</param>
    /// <param name="folder">Where to save it.</param>
    /// <param name="frameRate">Frames per second.</param>
    /// <param name="options">See <see cref="Options"/>.</param>
    public ScreenRecording(RecordingTarget target, VideoQuality quality, AudioSource audio, string folder,
        int frameRate = 60, Options? options = null)
    {
        Target = target;
        Quality = quality;
        Audio = audio;
        Folder = folder;
        FrameRate = frameRate;
        Settings = options ?? new Options();
    }

    public Task StartAsync() => Task.Run(StartCore);

    private void StartCore()
    {
        var (width, height) = Target.ExpectedSize(Quality);
        OutputSize = (width, height);
        Geometry = Target.Geometry(width, height);

        if (Settings.Camera is { } openCamera)
        {
            var opened = RecordingCamera.Open(openCamera(), Settings.WebcamStyle, width, height,
                cameraEvent => Settings.Post(() => Settings.OnCamera?.Invoke(cameraEvent)));
            if (opened != null)
            {
                _camera = opened;
                opened.Start();
            }
        }

        try
        {
            Project = RecordingProject.Create(null, Settings.ProjectRoot);
        }
        catch (Exception projectError) when (projectError is IOException or UnauthorizedAccessException)
        {
            Log.Error("recorder", "no editing project: " + projectError.Message);
        }

        // The pointer is left out of the capture only when it is to be shown and input is logged.
        // The project and the size can also rule this out.
        PointerFree = RecordingRules.CapturesWithoutPointer(Settings.Pointer && !Settings.NoInput, Project != null, width, height, Settings.Master);

        var project = Project;
        var masterSpec = project != null && Settings.Master && RecordingRules.RecordsMaster(width, height)
            ? new ScreenRecordingWriter.MasterSpec(project.MasterPath, project.PartialMasterPath, width, height,
                RecordingRules.MasterBitrate(FrameRate), FrameRate)
            : null;
        WebcamWriter.Spec? webcamSpec = _camera is { } webcam && Project is { } webcamProject
            ? webcam.Format.Spec(webcamProject.WebcamPath, webcamProject.PartialWebcamPath)
            : null;

        var linked = Project;
        var writer = new ScreenRecordingWriter(Folder, width, height, Quality.Bitrate(FrameRate),
            Audio.RecordsSystem(), Audio.RecordsMicrophone(),
            linked != null ? ProjectLink.Software(linked.Id, false) : null,
            masterSpec, FrameRate, Settings.Prefix, Settings.Date, webcamSpec, 5, PointerFree);
        writer.OnFailure = error =>
        {
            Log.Error("recorder", "writer failed: " + error.Message);
            Settings.Post(() => OnFailure?.Invoke(error));
        };
        writer.OnMasterFailure = error => Log.Error("recorder", "master dropped: " + error.Message);
        lock (_gate) _writer = writer;

        if (PointerFree && Settings.BurnPointer && Project is { } patchProject)
        {
            var beneath = BeneathWriter.Create(patchProject.PointerPatchPath, patchProject.PartialPointerPatchPath, 256, 272, FrameRate,
                BeneathWriter.Bitrate(256, 272, width, height, Quality.Bitrate(FrameRate)));
            if (beneath != null)
            {
                var drawer = new PointerBurner(width, height, Geometry!.PixelsPerPoint, FrameRate)
                {
                    ExtraFrameTime = Settings.PointerExtraTime
                };
                drawer.OnFrame = (texture, crop, time, patch) =>
                {
                    // The screen frame always goes into the movie first. The pointer patch is
                    // appended only when that worked, which keeps the patch in step with the
                    // movie. A failed patch writer stops the drawing altogether, rather than
                    // leaving it to fail on every frame.
                    var appended = writer.AppendVideo(texture, crop, time);
                    Appended(texture, crop, time);
                    if (patch == null) return true;
                    if (appended && beneath.Append(patch, time, writer.StartTime)) return true;
                    if (beneath.Failed) drawer.StopDrawingPointer();
                    return false;
                };
                drawer.WarmUp();
                _pointerPatch = beneath;
                _pointer = drawer;
            }
        }

        if (_camera is { } recordingCamera)
        {
            if (writer.HasWebcam && Project is { } cameraProject)
            {
                Action<ID3D11Texture2D, RectI, long> afterScreen = Appended;
                Action<ID3D11Texture2D, RectI, long>? screenFrame = null;
                if (_pointer is { } pointer)
                {
                    // With the pointer burner in use, the burner's own frame callback already
                    // records the last frame and the thumbnail, so the camera's callback must not
                    // do it a second time.
                    afterScreen = (_, _, _) => { };
                    screenFrame = pointer.ScreenFrame;
                }
                recordingCamera.Attach(writer, cameraProject, width, height, FrameRate, Quality.Bitrate(FrameRate),
                    CameraClock, afterScreen, Settings.BurnIn, screenFrame);
            }
            else
            {
                recordingCamera.Dispose();
                _camera = null;
            }
        }

        if (Audio.RecordsSystem())
            AddSound(AudioCapture.SystemExcluding(Settings.ExcludedProcess), false);

        if (Audio.RecordsMicrophone())
        {
            AudioCapture microphone;
            try
            {
                microphone = AudioCapture.Microphone(Settings.Microphone);
            }
            catch (InvalidOperationException)
            {
                throw new InvalidOperationException("No microphone found. Connect one, or pick a different audio source.");
            }
            MicrophoneDevice = microphone.Device;
            AddSound(microphone, true);
        }

        _changes = new FrameChanges("recording", Settings.CompareFrames, FrameRate);
        if (writer.HasMaster)
            _masterChanges = new FrameChanges("master", Settings.CompareFrames, FrameRate);

        var frames = Settings.Frames ?? WgcFrameSource.For(Target);
        // The pointer is captured by the system only when it is wanted and not drawn afterwards.
        var main = frames(Settings.Pointer && !PointerFree, FrameRate, OnFrame);
        lock (_gate) _main = main;

        if (Target is RecordingTarget.Window window)
        {
            // A window can vanish without the source noticing, so a poll every 250 ms backs up the
            // source's Closed event. Both go through WindowClosed, which reports only once.
            main.Closed += WindowClosed;
            _watchdog = new Timer(_ =>
            {
                if (!PInvoke.IsWindow(new HWND(window.Hwnd))) WindowClosed();
            }, null, TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(250));
        }

        if (writer.HasMaster)
        {
            try
            {
                // The master source never captures the pointer. It runs at the same rate but calls
                // its own handler.
                var masterSource = frames(false, FrameRate, OnMasterFrame);
                // Losing the master source drops only the master movie, not the recording.
                masterSource.Closed += writer.AbandonMaster;
                lock (_gate) _master = masterSource;
            }
            catch (Exception masterError) when (masterError is COMException or ArgumentException or InvalidOperationException)
            {
                Log.Error("recorder", "no master stream: " + masterError.Message);
                writer.AbandonMaster();
            }
        }

        if (!Settings.NoInput)
        {
            var source = Settings.Input ?? new SystemInputSource();
            var input = new InputRecorder(source, (Target as RecordingTarget.Window)?.Hwnd);
            if (_pointer is { } burner) FollowPointer(input, source, burner);
            input.Start(true);
            lock (_gate) _input = input;
        }

        // The sound sources start only after every source is set up, so the first packet finds the
        // writer and the timeline ready.
        foreach (var (capture, _) in _sounds)
        {
            try
            {
                capture.Start();
            }
            catch (COMException accessError) when (IsMicrophoneAccessOff(accessError, capture.Name))
            {
                // Access refused on the microphone becomes a message that names the setting to
                // change. Any other error is passed on unchanged.
                throw new UnauthorizedAccessException(MicrophoneAccessOff, accessError);
            }
        }

        // This waits for the camera, so RecordsCamera can be read once StartAsync returns.
        if (_camera is { } starting)
            _recordsCamera = starting.WaitForStart();

        var cameraTag = _recordsCamera && _camera is { } shown
            ? $"{shown.Format.Width}×{shown.Format.Height}{(shown.Format.HighQuality ? " high quality" : "")}"
                + (shown.Burner == null ? "" : ", drawn in")
            : "none";

        Log.Info("recorder",
            $"starting capture ({Target.Kind}, audio: {SwiftRawValue.Of(Audio)}, {width}×{height} at {FrameRate} fps, " +
            $"master: {(writer.HasMaster ? "own" : PointerFree ? "the recording" : "none")}, " +
            $"pointer: {(_pointer is { IsDrawing: true } ? "drawn as it goes" : PointerFree ? "drawn after" : "captured")}, " +
            $"camera: {cameraTag}, encoder: {writer.EncoderName})");

        // The master starts before the main source. A master that fails to start is dropped and
        // the recording carries on.
        if (_master is { } masterStream)
        {
            try
            {
                masterStream.Start();
            }
            catch (Exception startError) when (startError is COMException or ArgumentException or InvalidOperationException)
            {
                Log.Error("recorder", "master stream didn't start: " + startError.Message);
                writer.AbandonMaster();
            }
        }

        main.Start();
    }

    private void FollowPointer(InputRecorder input, IInputSource source, PointerBurner burner)
    {
        input.OnShape = (id, time, shape) =>
        {
            var cursor = input.Atlas.Cursors.FirstOrDefault(c => c.Id == id);
            if (cursor.File != null)
                burner.AddCursor(id, PointerImage.For(cursor, new CGSize(shape.Image.Width, shape.Image.Height), null), shape.Image);
            double at;
            // A shape change during a pause takes the time the pause timeline gives for a stop at
            // that moment, so the change is not lost.
            lock (_gate) at = _timeline.Shifted(time) ?? _timeline.Stop(time);
            burner.PointerShaped(id, at);
        };
        input.OnWindowFrame = frame =>
        {
            lock (_gate) _pointerWindow = frame;
        };
        // The pointer is sampled 120 times a second, twice the default frame rate.
        var ticker = new PreciseTicker(1 / 120d, () => PointerTick(source, burner), "pointer-burner");
        lock (_gate) _pointerTicker = ticker;
    }

    private void PointerTick(IInputSource source, PointerBurner burner)
    {
        double time;
        CGRect? window;
        lock (_gate)
        {
            // No pointer is drawn while paused or after finishing.
            if (_finished || _timeline.Shifted(source.Now) is not { } shifted) return;
            time = shifted;
            window = _pointerWindow;
        }
        if (Geometry is not { } geometry) return;
        burner.PointerMoved(geometry.VideoPoint(source.PointerLocation, window), time);
        // While the camera burner draws, it drives the pointer burner itself, so ticking here as
        // well would draw twice.
        if (_camera?.Burner is not { IsDrawing: true })
            burner.Tick(time);
    }

    internal static bool IsMicrophoneAccessOff(Exception e, string captureName)
        => e is COMException
        && e.HResult == unchecked((int)0x80070005)
        && captureName == "microphone";

    private void WindowClosed()
    {
        // Only the first caller gets through, whether it is the event or the timer, so the failure
        // is posted once.
        if (Interlocked.Exchange(ref _closedReported, 1) == 1) return;
        _watchdog?.Dispose();
        Settings.Post(() => OnFailure?.Invoke(new IOException("The window was closed.")));
    }

    private void AddSound(AudioCapture capture, bool voice)
    {
        var timeline = new AudioTimeline((chunk, ticks) => AppendSound(chunk, ticks, voice));
        capture.OnPacket = (buffer, frames, ticks) =>
            timeline.Push(buffer.AsSpan(0, frames * 2), frames, ticks);
        capture.Lost = why => Log.Warn("recorder", $"the {capture.Name} sound stopped ({why}): silence from here");
        lock (_gate) _sounds.Add((capture, timeline));
    }

    /// <summary>
    /// Hands a chunk of sound to the writer, moved back by the time spent paused; sound
    /// that falls in a pause is dropped.
    /// </summary>
    private void AppendSound(float[] chunk, long ticks, bool voice)
    {
        double? hidden;
        ScreenRecordingWriter? writer;
        lock (_gate)
        {
            writer = _writer;
            var frames = chunk.Length / 2;
            // Sound is taken as two interleaved channels at 48000 frames a second and ticks of 100
            // ns, so 960 floats are 480 frames, or 0.01 s. A null offset means the chunk falls in
            // a pause and is dropped.
            hidden = _timeline.Offset(new PauseTimeline.SampleTiming(ticks / 1e7, frames / 48000d, frames));
        }
        if (hidden is not { } skip || writer == null) return;
        // The chunk is moved back by the paused time it follows, for example 2.5 s paused moves it
        // back by 25,000,000 ticks.
        writer.AppendAudio(chunk, ticks - (long)Math.Round(skip * 1e7), voice);
    }

    private void OnFrame(CapturedFrame frame)
    {
        var changes = _changes!;
        ScreenRecordingWriter writer;
        long time;
        lock (_gate)
        {
            if (_finished || _writer == null) return;
            // Frames whose capture time falls inside a pause have no shifted time and are counted
            // as missed, so the paused stretch never reaches the movie.
            if (_timeline.ShiftedTicks(frame.Time.Ticks) is not { } shifted)
            {
                changes.Missed();
                return;
            }
            writer = _writer;
            time = shifted;
        }

        var crop = Target.Crop(frame.ContentSize.Width, frame.ContentSize.Height);
        if (!changes.HasChanged(frame.Texture, crop, frame.DirtyRegions))
            return;

        var pointer = _pointer;
        if (_camera?.Burner is { } cameraBurner)
        {
            var dropped = writer.DroppedFrames;
            // When the camera draws the screen, the frame reaches the writer only through the
            // camera burner, so a drop shows up solely as a change in the writer's dropped count
            // across the call.
            cameraBurner.ScreenFrame(frame.Texture, crop, time);
            if (writer.DroppedFrames == dropped) changes.Written(frame.Texture);
            else changes.Missed();
            return;
        }

        if (pointer != null)
        {
            var dropped = writer.DroppedFrames;
            // With the pointer drawn over the movie, the burner does the writing, so success is
            // judged by whether the writer's dropped count stayed the same.
            pointer.ScreenFrame(frame.Texture, crop, time);
            if (writer.DroppedFrames == dropped) changes.Written(frame.Texture);
            else changes.Missed();
            return;
        }

        if (writer.AppendVideo(frame.Texture, crop, time)) changes.Written(frame.Texture);
        else changes.Missed();
        Appended(frame.Texture, crop, time);
    }

    private void Appended(ID3D11Texture2D texture, RectI crop, long time)
    {
        lock (_gate)
        {
            _lastTime = time;
            _lastArrival = HostClock.Ticks;
        }
        // Only the first appended frame is tried. A failure is not retried.
        if (!_thumbnailTried)
            MakeThumbnail(texture, crop);
    }

    private long? CameraClock(long time)
    {
        lock (_gate) return _finished ? null : _timeline.ShiftedTicks(time);
    }

    public void TurnOffCamera()
    {
        var camera = _camera;
        if (camera == null || !camera.IsRunning) return;
        Log.Info("recorder", "camera turned off from its preview" + (_recordsCamera ? "" : ", before the recording's first frame"));
        camera.StopCapture();
        // Before the first frame, the webcam file would be empty, so it is dropped.
        if (!_recordsCamera)
            _writer?.AbandonWebcam();
    }

    private void OnMasterFrame(CapturedFrame frame)
    {
        var changes = _masterChanges!;
        ScreenRecordingWriter writer;
        long time;
        lock (_gate)
        {
            if (_finished || _writer == null) return;
            if (_timeline.ShiftedTicks(frame.Time.Ticks) is not { } shifted)
            {
                changes.Missed();
                return;
            }
            writer = _writer;
            time = shifted;
        }

        var crop = Target.Crop(frame.ContentSize.Width, frame.ContentSize.Height);
        if (!changes.HasChanged(frame.Texture, crop, frame.DirtyRegions))
            return;

        if (writer.AppendMasterVideo(frame.Texture, crop, time))
        {
            changes.Written(frame.Texture);
            return;
        }
        changes.Missed();
    }

    private void MakeThumbnail(ID3D11Texture2D texture, RectI crop)
    {
        _thumbnailTried = true;
        try
        {
            // The thumbnail is at most 480 wide and never scaled up. For example, a 1920×1080 crop
            // becomes 480×270. Both sides are at least 2.
            var scale = Math.Min(1d, 480d / Math.Max(1, crop.Width));
            var width = Math.Max(2, (int)Math.Round(crop.Width * scale));
            var height = Math.Max(2, (int)Math.Round(crop.Height * scale));
            using var scaler = new VideoScaler(width, height, 1, Format.B8G8R8A8_UNorm, false, ColorSpaceType.YcbcrStudioG22LeftP709);
            var scaled = scaler.Process(texture, crop, 0);
            var image = GraphicsDevice.Shared.ReadBack(scaled, null);
            image.MakeOpaque();
            lock (_gate) _firstFrame = image;
        }
        catch (Exception thumbnailError) when (thumbnailError is COMException or SharpGenException or ArgumentException)
        {
            Log.Warn("recorder", "no thumbnail: " + thumbnailError.Message);
        }
    }

    public void Pause()
    {
        var now = HostClock.Seconds;
        // Pending camera frames are flushed before the pause begins, so none of them fall into it.
        _camera?.Flush();
        lock (_gate) _timeline.Pause(now);
    }

    public void Resume()
    {
        var now = HostClock.Seconds;
        lock (_gate) _timeline.Resume(now);
    }

    public void Finish(Action<RecordingResult> completion)
    {
        var stopped = HostClock.Ticks;
        double stop;
        ScreenRecordingWriter? writer;
        lock (_gate)
        {
            // The stop time is read before any work that takes time, so the cut falls where the
            // user stopped. The master and the camera are cut at the same point as the main movie.
            stop = _timeline.Stop(stopped / 1e7);
            writer = _writer;
        }
        // Both cuts are made on the caller's thread, before the background finish begins.
        writer?.CutMaster(HostClock.ToTicks(stop));
        _camera?.Cut(HostClock.ToTicks(stop));
        var stopAreas = SafeStopAreas();
        Task.Run(() =>
        {
            try
            {
                // Any failure while finishing removes the project and reports a failure result, so
                // the completion is always called.
                FinishCore(stopped, stop, stopAreas, completion);
            }
            catch (Exception finishError)
            {
                Log.Error("recorder", "finishing the recording failed", finishError);
                Project?.Remove();
                completion(RecordingResult.Failure(finishError));
            }
        });
    }

    private IReadOnlyList<CGRect> SafeStopAreas()
    {
        try
        {
            // Null or failing stop areas are read as no areas, so finishing is never stopped by
            // them.
            return Settings.StopAreas?.Invoke() ?? Array.Empty<CGRect>();
        }
        catch (Exception areasError) when (areasError is COMException or InvalidOperationException)
        {
            return Array.Empty<CGRect>();
        }
    }

    private void FinishCore(long stopped, double stop, IReadOnlyList<CGRect> stopAreas, Action<RecordingResult> completion)
    {
        IFrameSource? main;
        IFrameSource? master;
        InputRecorder? input;
        PreciseTicker? ticker;
        lock (_gate)
        {
            main = _main;
            master = _master;
            input = _input;
            ticker = _pointerTicker;
            // The sources are cleared under the lock so a Discard that overlaps cannot dispose
            // them a second time.
            _main = null;
            _master = null;
            _input = null;
            _pointerTicker = null;
        }

        _watchdog?.Dispose();
        ticker?.Dispose();
        main?.Dispose();
        master?.Dispose();
        _changes?.Dispose();
        _masterChanges?.Dispose();

        var camera = _camera;
        camera?.StopCapture();
        camera?.Flush();
        var drawer = _pointer;
        var pointerPatch = _pointerPatch;
        drawer?.Finish(HostClock.ToTicks(stop));

        foreach (var (capture, soundTimeline) in _sounds)
        {
            capture.Stop();
            // Sound is padded up to the stop, so a source that went quiet or was lost still lasts
            // as long as the movie.
            soundTimeline.FillTo(stopped);
        }

        var log = input?.Stop();
        IReadOnlyDictionary<string, byte[]> images = input?.Atlas.Images ?? new Dictionary<string, byte[]>();

        long? lastFrame = null;
        ScreenRecordingWriter? writer;
        PauseTimeline timelineCopy;
        lock (_gate)
        {
            // Setting this under the lock stops any frame, tick or camera callback still running
            // from appending after the writer starts finishing.
            _finished = true;
            writer = _writer;
            timelineCopy = _timeline;
            // The last frame is carried on to the stop time by how long the screen went unchanged
            // after its last arrival. For example, a frame written at shifted 10 s that arrived at
            // shifted 9 s, with the stop at 12 s, gives a last frame at 13 s. Nothing is extended
            // when the stop is not past the arrival.
            if (_lastTime is { } last && _lastArrival is { } arrival
                && _timeline.Shifted(arrival / 1e7) is { } arrived && stop > arrived)
                lastFrame = last + HostClock.ToTicks(stop - arrived);
        }

        // Without a writer, Start never got far enough, so the project is removed.
        if (writer == null)
        {
            Project?.Remove();
            completion(RecordingResult.Failure(new RecordingError(RecordingError.Kinds.NothingRecorded)));
            return;
        }

        var project = Project;
        var geometry = Geometry;
        var sounds = SoundTracks;
        // The save delay blocks this background thread only, never the caller.
        if (Settings.SaveDelay > TimeSpan.Zero)
            Thread.Sleep(Settings.SaveDelay);

        writer.Finish(lastFrame, result => Saved(result, writer, project, geometry, log, images, sounds, stopAreas,
            timelineCopy, drawer, pointerPatch, camera, completion,
            progress: p =>
            {
                SaveProgress = p;
                OnSaveProgress?.Invoke(p);
            },
            placed: path => completion(RecordingResult.Success(path)),
            savingWithCamera: () => Settings.OnCamera?.Invoke(new CameraEvent.SavingWithCamera())));
    }

    public void LeaveTheRestForNextLaunch() => _making.Stop();

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    public void Discard()
    {
        PreciseTicker? ticker;
        IFrameSource? main;
        IFrameSource? master;
        InputRecorder? input;
        ScreenRecordingWriter? writer;
        lock (_gate)
        {
            // Marking the recording finished first keeps callbacks from writing while everything
            // is torn down.
            _finished = true;
            main = _main;
            master = _master;
            input = _input;
            writer = _writer;
            ticker = _pointerTicker;
            _main = null;
            _master = null;
            _input = null;
            _pointerTicker = null;
        }

        var project = Project;
        Task.Run(() =>
        {
            try
            {
                _watchdog?.Dispose();
                ticker?.Dispose();
                main?.Dispose();
                master?.Dispose();
                _changes?.Dispose();
                _masterChanges?.Dispose();
                _camera?.Dispose();
                _pointer?.Dispose();
                _pointerPatch?.Cancel();
                foreach (var (capture, _) in _sounds)
                    capture.Stop();
                input?.Stop();
                writer?.Cancel();
            }
            catch (Exception discardError)
            {
                Log.Error("recorder", "discarding the recording", discardError);
            }
            finally
            {
                // The project is always removed, even when tearing down throws.
                project?.Remove();
            }
        });
    }
}
