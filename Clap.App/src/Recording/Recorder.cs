/*
 * Drives screen recordings from the app side: it turns settings and a chosen target into a
 * recording session, starts it through the shared RecordingController, and reacts to that
 * controller's callbacks by showing or removing the HUD, the region frame, the camera preview, the
 * saving cards and the saved card. StateChanged is the hub: every controller change runs through
 * it to update those windows, the once-a-second ticker, the start and stop sounds and the tray
 * icon. Quitting and Windows logoff or shutdown are held back while the controller is busy, until
 * FinishAll reports back or the save allowance runs out. A test driver, when enabled, reaches the
 * same paths through registered commands that also report state as JSON.
 */
using Clap.App.Feedback;
using Clap.App.SettingsUI;
using Clap.Core;
using Clap.Media;
using Clap.Media.Camera;
using Clap.Media.Decoding;
using Clap.Media.Recording;
using Clap.Overlay;
using Clap.Overlay.Camera;
using Clap.Overlay.Cards;
using Clap.Overlay.Notices;
using Clap.Overlay.Recording;
using Clap.Platform;
using Microsoft.UI.Dispatching;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Vortice.Direct2D1;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.UI.Shell;
namespace Clap.App.Recording;

/// The app's half of recording. The state machine, the limit, the saving state and the segments live in
/// RecordingController; this drives it and shows the HUD, the frame, the camera preview and the cards.
public sealed class Recorder : IRecorderControl
{
    /// The editor's projects still open, which a sweep must keep.
    public static Func<IReadOnlySet<Guid>> ProjectsInUse { get; set; } = () => new HashSet<Guid>();

    /// <summary>
    /// Standard Windows message and PlaySound flag values, used by the session handler, the test
    /// commands and PlayTone.
    /// </summary>
    const uint WM_QUERYENDSESSION = 0x0011;
    const uint WM_ENDSESSION = 0x0016;
    const uint SND_ASYNC = 0x0001;
    const uint SND_MEMORY = 0x0004;

    readonly AppController _app;
    readonly DispatcherQueue _ui;
    RecordingHud? _hud;
    RegionFrame? _frame;
    ScreenRecording? _shownFor;
    bool _wasRecording;
    DispatcherQueueTimer? _ticker;
    SystemInputSource? _input;
    double? _testLimit;
    long? _testFreeSpace;
    TimeSpan _testSaveDelay;
    bool _testNoComparing;
    bool _quitPending;
    bool _quitApproved;
    bool _endSessionPending;
    bool _blockingShutdown;
    /// <summary>
    /// Unmanaged copy of the last generated tone; it stays allocated after PlaySound returns
    /// because the sound plays asynchronously from this memory.
    /// </summary>
    static nint _tone;

    [DllImport("winmm.dll", EntryPoint = "PlaySoundW", CharSet = CharSet.Unicode)]
    static extern bool PlaySound(nint sound, nint module, uint flags);

    /// <summary>Turn the camera on or off.</summary>
    /// <param name="done">What to do once the camera's answer is in.</param>
    public static void SetRecordsCamera(bool on, Action<bool>? done = null)
    {
        // Every exit path of SetRecordsCamera goes through here, so the Recording settings pane is
        // refreshed before the caller's callback sees the answer.
        void Finish(bool result)
        {
            SettingsWindow.Refresh(SettingsPane.Recording);
            done?.Invoke(result);
        }

        // A test camera answers what the choosing would, without waiting on an interactive picker.
        if (on && Shared?._testCamera != null)
        {
            // The test path turns the setting on directly and may switch the audio source to one
            // that includes the microphone, reporting that switch in a notice.
            var settings = Services.Settings;
            settings.RecordsCamera = true;
            if (WebcamFormat.WithMicrophone(settings.AudioSource) is { } sound)
            {
                settings.AudioSource = sound;
                Notice.Show("Camera on, with your microphone", $"Sound: {sound.Label()} (Settings → Recording)", 4);
            }
            Finish(true);
            return;
        }

        // Only checked when no settings hook is installed: with no camera present the setting is
        // forced off rather than opening a picker with nothing to pick.
        if (on && SettingsHooks.SetRecordsCamera is null && !AnyCamera())
        {
            // Choosing one - but there is nothing there to be chosen.
            Services.Settings.RecordsCamera = false;
            Notice.Show("No camera found", "Connect a camera", 4);
            Finish(false);
            return;
        }

        (SettingsHooks.SetRecordsCamera ?? CameraSwitch.Set)(on, Finish);
    }

    /// <summary>
    /// Runs the device listing on the thread pool and blocks for it, so this synchronous check can
    /// be called from the UI thread.
    /// </summary>
    static bool AnyCamera()
    {
        try { return Task.Run(Webcams.AllAsync).GetAwaiter().GetResult().Count > 0; }
        catch (Exception error)
        {
            // Can't ask: don't turn the camera off over a question that failed.
            Log.Warn("recorder", $"cameras: {error.Message}");
            // A failed lookup counts as a camera being there, so the caller goes on to the normal
            // switch instead of turning the setting off.
            return true;
        }
    }

    /// <summary>
    /// The new recording's camera, or nothing if the camera isn't chosen.
    /// </summary>
    Func<ICameraSource?>? CameraForRecording()
    {
        // Returns a factory rather than a camera, so the device is opened only when the controller
        // builds the session.
        if (!Services.Settings.RecordsCamera) return null;
        if (_testCamera is { } synthetic)
        {
            // Each call builds a new synthetic camera and remembers it, so the camera.unplug test
            // command can reach the one in use.
            return () =>
            {
                var made = new SyntheticCamera(synthetic);
                _lastTestCamera = made;
                return made;
            };
        }
        // Without Windows webcam permission no factory is returned and the recording goes ahead
        // without a camera.
        if (!PrivacyAccess.Allowed("webcam"))
        {
            ShowCameraDenied();
            return null;
        }
        // The chosen device is read now, at start; the device list is looked up only when the
        // factory runs, and a vanished device yields a MissingCamera, which fails on open.
        var chosen = Services.Settings.CameraDevice;
        return () =>
        {
            var device = Webcams.Chosen(Webcams.AllAsync().GetAwaiter().GetResult(), chosen);
            return device == null ? new MissingCamera() : new MediaCaptureCamera(device);
        };
    }

    /// <summary>
    /// Opening the camera was refused: ask the one place that can give the permission,
    /// instead of recording silently without it.
    /// </summary>
    void ShowCameraDenied()
    {
        // The test camera only records which settings page would have opened, so tests can check
        // it without a window opening.
        Notice.Show("Camera access is off for Clap", "Turn it on in Windows Settings › Privacy & security › Camera", 5);
        if (_testCamera != null) _openedSettings = "ms-settings:privacy-webcam";
        else ShellOps.Open("ms-settings:privacy-webcam");
    }

    /// What the camera had to say last.
    string? _lastCameraEvent;

    /// What the camera reports during a recording: the preview when it starts, a notice otherwise.
    void CameraEventFor(ScreenRecording session, CameraEvent e)
    {
        // The event's type name is kept for the camera.state test command.
        _lastCameraEvent = e.GetType().Name;
        switch (e)
        {
            case CameraEvent.Started started: ShowPreview(session, started.Capture); break;
            case CameraEvent.Denied: ShowCameraDenied(); break;
            // This text is the same as MissingCamera.Message, so a missing device gets its own
            // notice instead of the general failure one.
            case CameraEvent.Failed failed when failed.Why == "No camera found.":
                Notice.Show("No camera found", "Recording without the camera", 3);
                break;
            case CameraEvent.Failed: Notice.Show("The camera can’t be recorded", "Recording without it", 3); break;
            // Events that mean the camera stopped delivering close this session's preview; denial
            // and start failures only report.
            case CameraEvent.NoFrame: ClosePreview(session);
                Notice.Show("The camera didn’t start", "Recording without it", 3); break;
            case CameraEvent.Lost: ClosePreview(session);
                Notice.Show("The camera stopped", "The recording goes on without it", 4); break;
            case CameraEvent.SavingWithCamera: Notice.Show("Saving the recording with your camera…",
                "Its card shows when it’s ready", 3); break;
        }
    }

    /// <summary>
    /// Replaces any open preview, whatever recording it belongs to, and ties the new one to this
    /// session; its close button turns the camera off.
    /// </summary>
    void ShowPreview(ScreenRecording session, WebcamCapture capture)
    {
        ClosePreview(null);
        var preview = WebcamPreview.Create(session.Target.Screen, session.Target.FramedRegion,
            session.Settings.WebcamStyle);
        preview.OnTurnOff = () => TurnOffCamera(session);
        // The capture pushes each picture straight to the preview.
        capture.OnPicture = preview.SetPicture;
        // A preview opened while the app's own UI is hidden starts hidden, like the HUD and frame.
        _preview = preview; _previewFor = session; preview.SetShown(!Services.OwnUI.IsHidden);
    }

    /// <summary>
    /// A null session closes the preview unconditionally; a given session closes it only if it is
    /// the preview's own, so late events from an older recording leave a newer preview open.
    /// </summary>
    void ClosePreview(ScreenRecording? session)
    {
        if (_preview is not { } preview) return;
        if (session != null && session != _previewFor) return;
        preview.Close(); _preview = null; _previewFor = null;
    }

    /// <summary>
    /// Turn the camera off during a recording; the setting goes off too.
    /// </summary>
    public void TurnOffCamera(ScreenRecording session)
    {
        // The setting goes off first, even when this session has no running camera to stop.
        SetRecordsCamera(false);
        if (session.Camera is not { } camera || !camera.IsRunning) return;
        session.TurnOffCamera();
        ClosePreview(session);
        Notice.Show("Camera off", "Turn it back on with Record Camera in Clap's menu", 4);
    }

    /// <summary>
    /// The open camera preview and the session it belongs to; set and cleared together.
    /// </summary>
    WebcamPreview? _preview;
    ScreenRecording? _previewFor;

    /// <summary>
    /// Called on every state change; the preview closes once its session is neither starting nor
    /// recording, for example after stopping or a cancelled start.
    /// </summary>
    void UpdatePreview()
    {
        // The preview belongs with the recording whose capture it shows.
        ScreenRecording? current = Controller.State is
            { Kind: RecordingStateKind.Starting or RecordingStateKind.Recording } state ? state.Session : null;
        if (_previewFor != null && current != _previewFor) ClosePreview(null);
    }

    void SetPreviewShown(bool shown) => _preview?.SetShown(shown);

    /// The camera's drawing takes the overlays' Direct2D lock, so the two never draw at once.
    void StartCamera()
    {
        // The overlays' Direct2D factory is queried for its multithread lock, and the camera's
        // drawing is given a way to take it.
        var lockable = OverlayGraphics.Factory.QueryInterface<ID2D1Multithread>();
        SharedDrawing.Enter = () =>
        {
            // Enter is taken here; the returned Leaving releases it on dispose.
            lockable.Enter();
            return new Leaving(lockable);
        };
        RegisterCameraTestCommands();
    }

    /// <summary>
    /// The test driver's synthetic camera, used instead of a real one when set.
    /// </summary>
    SyntheticCamera.Options? _testCamera;
    SyntheticCamera? _lastTestCamera;

    /// <summary>
    /// The settings page a test camera would have opened, instead of opening it.
    /// </summary>
    string? _openedSettings;

    void RegisterCameraTestCommands()
    {
        // Camera test commands exist only while the test driver is enabled.
        if (!TestControl.Enabled) return;

        TestControl.Register("camera.use", o =>
        {
            // A "synthetic" object installs a fake camera with defaults of 1280x720, a 0.1 s start
            // delay and no ramp; any other value removes it, going back to real cameras.
            _testCamera = o["synthetic"] is JsonObject c ? new SyntheticCamera.Options
            {
                Width = c["width"]?.GetValue<int>() ?? 1280,
                Height = c["height"]?.GetValue<int>() ?? 720,
                StartDelay = c["startDelay"]?.GetValue<double>() ?? 0.1,
                RampSeconds = c["rampSeconds"]?.GetValue<double>() ?? 0,
                Silent = c["silent"]?.GetValue<bool>() ?? false,
                StopAfter = c["stopAfter"]?.GetValue<int>(),
                OpenFails = c["denied"]?.GetValue<bool>() == true ? new UnauthorizedAccessException() : null,
            } : null;
            return CameraState();
        });
        TestControl.Register("camera.unplug", _ =>
        {
            (_lastTestCamera ?? throw new InvalidOperationException("no synthetic camera")).Unplug();
            return CameraState();
        });
        TestControl.Register("camera.state", _ => CameraState());
        TestControl.Register("camera.preview", o =>
        {
            var p = _preview ?? throw new InvalidOperationException("no camera preview");
            // "press":"close" clicks the preview's close button, "moveTo" places it at a point,
            // and anything else needs "kind", "x" and "y" for a simulated pointer event.
            if (o["press"]?.GetValue<string>() == "close") p.PressClose();
            else if (o["moveTo"] is JsonArray m) p.PlaceAt(new CGPoint(m[0]!.GetValue<double>(), m[1]!.GetValue<double>()));
            else p.Simulate(o["kind"]!.GetValue<string>(), new CGPoint(o["x"]!.GetValue<double>(), o["y"]!.GetValue<double>()));
            return CameraState();
        });
        TestControl.Register("camera.set", o =>
        {
            SetRecordsCamera(o["on"]!.GetValue<bool>());
            return CameraState();
        });
    }

    /// <summary>
    /// Snapshot for tests: the setting, the audio source, the last camera event, the current
    /// notice, the recording's camera format and drawing state, and the preview's window geometry.
    /// </summary>
    JsonObject CameraState()
    {
        var session = Controller.State.Session;
        var camera = session?.Camera;
        return new JsonObject
        {
            ["recordsCameraSetting"] = Services.Settings.RecordsCamera,
            ["audio"] = SwiftRawValue.Of(Services.Settings.AudioSource),
            ["synthetic"] = _testCamera != null,
            ["lastEvent"] = _lastCameraEvent,
            ["openedSettings"] = _openedSettings,
            ["notice"] = Notice.Current is { } notice
                ? new JsonObject { ["title"] = notice.Title, ["detail"] = notice.Detail } : null,
            ["session"] = session == null ? null : new JsonObject
            {
                ["recordsCamera"] = session.RecordsCamera,
                ["running"] = camera?.IsRunning,
                ["width"] = camera?.Format.Width,
                ["height"] = camera?.Format.Height,
                ["highQuality"] = camera?.Format.HighQuality,
                ["drawnIn"] = camera?.Burner != null,
                ["framesDrawn"] = camera?.Burner?.FramesDrawn,
                ["beneath"] = camera?.Burner is { } b ? new JsonArray(b.BeneathFromTop.X, b.BeneathFromTop.Y,
                    b.BeneathFromTop.Width, b.BeneathFromTop.Height) : null,
                ["tag"] = session.AudioTag,
            },
            ["preview"] = _preview is { } p && !p.IsClosed ? new JsonObject
            {
                ["hwnd"] = (long)p.Handle,
                ["frame"] = new JsonArray(p.Frame.X, p.Frame.Y, p.Frame.Width, p.Frame.Height),
                ["bubble"] = new JsonArray(p.BubbleFrame.X, p.BubbleFrame.Y, p.BubbleFrame.Width, p.BubbleFrame.Height),
                ["close"] = new JsonArray(p.CloseFrame.X, p.CloseFrame.Y, p.CloseFrame.Width, p.CloseFrame.Height),
                ["shadowPad"] = WebcamPreview.ShadowPad,
                ["scale"] = p.Scale,
                ["visible"] = p.IsVisible,
                ["excluded"] = p.Style.HasFlag(OverlayStyle.ExcludeFromCapture),
                ["showsClose"] = p.ShowsClose,
                ["pictures"] = p.Pictures,
                ["shape"] = p.Look.Shape.RawValue(),
            } : null,
        };
    }
    /// <summary>
    /// Releases the Direct2D lock once only: Interlocked.Exchange lets the first Dispose through
    /// and makes every later one a no-op, so a double dispose cannot call Leave twice.
    /// </summary>
    sealed class Leaving : IDisposable
    {
        readonly ID2D1Multithread _lockable;
        int _left;
        public Leaving(ID2D1Multithread lockable) => _lockable = lockable;
        public void Dispose()
        { if (Interlocked.Exchange(ref _left, 1) == 0) _lockable.Leave(); }
    }

    /// <summary>
    /// Stands in when the chosen device is gone: opening fails with Message, starting and stopping
    /// do nothing, and it never reports being lost.
    /// </summary>
    sealed class MissingCamera : ICameraSource
    {
        /// Also what says there is no camera in the app's log.
        public const string Message = "No camera found.";
        public string Name => "";
        public event Action<string>? Lost { add { } remove { } }
        public Task<(int Width, int Height)> OpenAsync() => Task.FromException<(int, int)>(new InvalidOperationException(Message));
        public Task StartAsync(Action<CameraFrame> onFrame) => Task.CompletedTask;
        public void Stop() { }
        public void Dispose() { }
    }

    // --- Public surface --------------------------------------------------------------
    public static Recorder? Shared { get; private set; }

    /// <summary>
    /// Created once per Recorder; all state queries and commands below forward to it.
    /// </summary>
    public RecordingController<ScreenRecording> Controller { get; }

    /// <summary>
    /// Private: instances come only from the static Start, which also publishes Shared.
    /// </summary>
    Recorder(AppController app)
    {
        _app = app;
        _ui = app.UI;
        // Post moves the controller's callbacks onto the UI dispatcher, where the HUD, cards and
        // tray are touched.
        Controller = new RecordingController<ScreenRecording>
        {
            Post = action => _ui.TryEnqueue(() => action()),
            FreeSpace = FreeSpace,
            OnChange = StateChanged,
            OnSaved = Saved,
            OnFailed = Failed,
        };
    }

    /// <summary>
    /// Startup wiring, run once; Shared and Coordinator.Recorder must be set before anything asks
    /// for the recorder.
    /// </summary>
    public static void Start(AppController app)
    {
        RecordingProject.Root = AppPaths.Projects;
        var recorder = new Recorder(app);
        Shared = recorder;
        Coordinator.Recorder = recorder;

        // The editor's projects: one left by a crash as well as one a window still has open.
        var keepFor = Services.Settings.ProjectRetention.Seconds();
        var inUse = ProjectsInUse();
        Task.Run(() => SweepProjects(keepFor, inUse));

        // Unfinished-recordings recovery asks for projects in use through ProjectsInUseNow, which
        // marshals onto the UI thread, before it resumes.
        UnfinishedRecordings.Shared.InUse = recorder.ProjectsInUseNow;
        UnfinishedRecordings.Shared.Resume();

        // The encoder probe runs in the background, a few seconds after start.
        _ = Task.Run(async () =>
        {
            // Waits 3 s before probing, so the probe runs after startup.
            await Task.Delay(TimeSpan.FromSeconds(3));
            await EncoderProbe.RunInBackground();
        });

        // Quit and session handling are wired before the test commands that use them.
        recorder.WireQuitting();

        // Hide the HUD, the frame and the preview while the app's own UI is hidden.
        Services.OwnUI.Observe(hidden =>
        {
            // One observer keeps the HUD, frame and preview visibility in step with the app's
            // hidden state for the rest of the run.
            recorder._hud?.SetShown(!hidden);
            if (recorder._frame is { } frame)
            {
                if (hidden) frame.Hide(); else frame.Show();
            }
            recorder.SetPreviewShown(!hidden);
        });
        // StartCamera comes after the recorder's own test commands and registers the camera ones.
        recorder.RegisterTestCommands();
        recorder.StartCamera();
    }

    /// <summary>The projects in use, asked on the UI thread from any other; none if it can't answer in time.</summary>
    IReadOnlySet<Guid> ProjectsInUseNow()
    {
        // Continuations run asynchronously, so setting the result on the UI thread never runs the
        // waiter's code there.
        var answer = new TaskCompletionSource<IReadOnlySet<Guid>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // When the dispatcher won't accept the work, the answer is an empty set at once.
        if (!_ui.TryEnqueue(() => answer.TrySetResult(ProjectsInUse())))
            return new HashSet<Guid>();
        // Waits at most 5 s; a late UI thread also yields an empty set.
        if (!answer.Task.Wait(TimeSpan.FromSeconds(5))) return new HashSet<Guid>();
        return answer.Task.Result;
    }

    // Removes editing projects past their time, keeping those in use.
    // Also run as each recording starts, so the folder can't grow without bound.
    static void SweepProjects(double? keepFor, IReadOnlySet<Guid> inUse)
    {
        // All errors are logged here, since the sweep runs unobserved on a background task.
        try
        {
            var removed = RecordingProject.Sweep(AppPaths.Projects, keepFor, keep: inUse);
            if (removed.Count > 0) Log.Info("recorder", $"removed {removed.Count} editing project(s) past their time");
        }
        catch (Exception error) { Log.Warn("recorder", $"project sweep: {error.Message}"); }
    }
    /// <summary>
    /// The state properties below only forward to the controller.
    /// </summary>
    public bool IsRecording
    {
        get { return Controller.IsRecording; }
    }
    public bool IsStarting
    {
        get { return Controller.IsStarting; }
    }
    public bool IsSaving
    {
        get { return Controller.IsSaving; }
    }
    public bool IsPaused
    {
        get { return Controller.IsPaused; }
    }
    public bool IsBusy
    {
        get { return Controller.IsBusy; }
    }
    /// <summary>
    /// File, duration, stop note and card subtitle of the last saved recording; the recorder.state
    /// test command reports them.
    /// </summary>
    public (string File, double Duration, string? Note, string Subtitle)? LastSaved { get; private set; }

    /// <summary>The message of the last error, shown alone as the detail. Tests assert on it.</summary>
    public string? LastError { get; private set; }
    public double Elapsed
    {
        get { return Controller.Elapsed; }
    }
    public bool IsNearLimit
    {
        get { return Controller.IsNearLimit; }
    }
    /// <summary>
    /// The whole monitor: no region.
    /// </summary>
    public void StartScreen(MonitorInfo monitor)
    {
        Start(new RecordingTarget.Display(monitor, null));
    }
    /// <summary>
    /// The region's monitor is the one at its centre, truncated to whole pixels; a rect at x 100,
    /// width 50 is looked up at x 125.
    /// </summary>
    public void StartRegion(CGRect rect)
    {
        Start(new RecordingTarget.Display(Monitors.At((int)rect.MidX, (int)rect.MidY), rect));
    }
    /// <summary>
    /// The window's current frame is preferred, falling back to the frame from when it was picked.
    /// </summary>
    public void StartWindow(PickedWindow window)
    {
        Start(new RecordingTarget.Window(
            window.Hwnd,
            WindowFrames.Of(window.Hwnd) ?? window.Frame,
            Monitors.ForWindow(new(window.Hwnd)),
            window.Viewport));
    }
    /// <summary>
    /// Stop, cancel, pause and discard only forward to the controller, which reports back through
    /// StateChanged.
    /// </summary>
    public void Stop()
    {
        Controller.Stop();
    }
    public void CancelStart()
    {
        Controller.CancelStart();
    }
    public void TogglePause()
    {
        Controller.TogglePause();
    }
    public void Discard()
    {
        Controller.Discard();
    }

    /// <summary>
    /// The longest saving what is recorded and still saving may take as things stand:
    /// what a quit and a shutdown wait for at most.
    /// </summary>
    public double SaveAllowance =>
        RecordingRules.SaveAllowance(Controller.UnsavedSeconds, Controller.BytesPerSecond,
            Controller.Saving.Concat(Controller.Current == null ? Array.Empty<ScreenRecording>() : new[] { Controller.Current })
                .Any(s => !s.FinishesInAMoment));
    /// <param name="target">What to record.</param>
    /// <param name="audioOverride">What sound to record this time, instead of the saved choice: the test driver's recorder.start.audio.</param>
    public void Start(RecordingTarget target, AudioSource? audioOverride = null)
    {
        // Each start also sweeps expired projects in the background, keeping the ones in use.
        var settings = Services.Settings;
        var keepFor = settings.ProjectRetention.Seconds();
        var inUse = ProjectsInUse();
        Task.Run(() => SweepProjects(keepFor, inUse));

        var quality = settings.VideoQuality;
        // The given sound, else the saved choice.
        var audio = audioOverride ?? settings.AudioSource;
        // A test limit, when set, replaces the settings limit for this recording.
        Controller.Limit = _testLimit ?? settings.RecordingLimit.Seconds();

        // What the encoder probe found this machine can't do is stepped down, and logged.
        var (frameWidth, frameHeight) = target.ExpectedSize(quality);
        var capability = EncoderProbe.Current;
        int rate = RecordingRules.FrameRate(settings.RecordingFrameRate, target.DisplayRate,
            frameWidth, frameHeight);
        // A rate above 60 drops to 60 when the probe found no 120 fps support; 120 becomes 60,
        // while 60 or below is kept.
        if (rate > 60 && !capability.Fps120)
        { Log.Info("recorder", $"recording at 60 fps, not 120: {capability.Reason}"); rate = 60; }
        // Without master support the session is started with Master off, and only the reason is
        // logged.
        if (!capability.Master) Log.Info("recorder", $"no master: {capability.Reason}");

        // The camera factory is chosen now, so a missing permission shows its notice before the
        // recording starts.
        var camera = CameraForRecording();
        // The camera adds the bitrate of a 1280x720 webcam format to the byte-rate estimate; with
        // no camera it adds 0.
        int cameraRate = camera == null ? 0
            : new WebcamFormat(1280, 720, WebcamFormat.HighQualityBeside(frameWidth, frameHeight)).EncodedBitrate;
        // This starting estimate feeds the save allowance and the space checks.
        Controller.BytesPerSecond = RecordingRules.StartBytesPerSecond(quality, audio, frameWidth, frameHeight, rate, cameraRate);
        var microphone = settings.MicrophoneDevice;
        var style = settings.RecordingWebcam();
        // The controller runs this factory to build the session; a fresh input source is made for
        // each recording.
        Controller.Start(() =>
        {
            _input = new SystemInputSource();
            // Declared first so the OnCamera lambda can capture the variable; it reads the session
            // when an event arrives, after the assignment.
            ScreenRecording session = null!;
            session = new ScreenRecording(target, quality, audio, CaptureService.EnsureFolder(), rate,
                new ScreenRecording.Options
                {
                    Master = capability.Master,
                    Microphone = string.IsNullOrEmpty(microphone) ? null : microphone,
                    Input = _input,
                    StopAreas = StopAreas,
                    CompareFrames = !_testNoComparing,
                    Post = action => _ui.TryEnqueue(() => action()),
                    SaveDelay = _testSaveDelay,
                    Camera = camera,
                    WebcamStyle = style,
                    OnCamera = e => CameraEventFor(session, e),
                });
            return session;
        });
    }

    /// <summary>
    /// The notification-area icon now, in the app's coordinates: where finishing counts
    /// as stopping.
    /// </summary>
    IReadOnlyList<CGRect> StopAreas()
    {
        // Identifies the app's tray icon by the message window and its icon id to ask Windows for
        // its screen rectangle.
        var identifier = new NOTIFYICONIDENTIFIER
        {
            cbSize = (uint)Marshal.SizeOf<NOTIFYICONIDENTIFIER>(),
            hWnd = _app.MessageWindow.Handle,
            uID = 1,
        };
        // Converts Windows' left/top/right/bottom into an x, y, width, height rect; a failed query
        // gives no stop areas.
        return PInvoke.Shell_NotifyIconGetRect(in identifier, out var rect).Failed
            ? [] : [new(rect.left, rect.top, rect.right - rect.left, rect.bottom - rect.top)];
    }

    /// <summary>
    /// What the disk has left, in bytes - what the recorders watch so they can stop in
    /// time. The test driver can pretend a number.
    /// </summary>
    long? FreeSpace()
    {
        // A pretended number from the test driver wins over the real disk.
        if (_testFreeSpace is { } pretended) return pretended;
        // Measures the drive holding the capture folder; path or I/O errors return null rather
        // than throwing into the controller.
        try { return new System.IO.DriveInfo(System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(CaptureService.EnsureFolder()))!).AvailableFreeSpace; }
        catch (Exception error) when (error is System.IO.IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }

    /// <summary>
    /// How long a scene saves before its saving card shows.
    /// </summary>
    public static double SavingCardDelay => 0.25;

    /// <summary>
    /// Both keyed by reference, so each recording object is tracked on its own; cards for scenes
    /// still saving, and every saving scene already noticed.
    /// </summary>
    readonly Dictionary<ScreenRecording, Card> _savingCards = new(ReferenceEqualityComparer.Instance);
    readonly HashSet<ScreenRecording> _savingSeen = new(ReferenceEqualityComparer.Instance);

    /// <summary>Track every scene still saving: one card for it while it is.</summary>
    void TrackSaving()
    {
        // Runs on each state change: new saving scenes schedule a card, scenes that finished
        // schedule its removal.
        var saving = Controller.Saving;
        foreach (var session in saving)
        {
            // Add returns false for a scene already noticed, so each gets at most one card.
            if (!_savingSeen.Add(session)) continue;
            UiDelay.After(SavingCardDelay, () => _ui.TryEnqueue(() =>
            {
                // After the 0.25 s delay the card is shown only if the scene is still saving, so
                // quick saves never flash one.
                if (!Controller.Saving.Contains(session)) return;
                var monitor = Monitors.UnderPointer();
                // The card picture is sized for the scale of the monitor under the pointer, using
                // the session's first-frame thumbnail when there is one.
                var (cw, ch) = CardThumbnail.CardPixels(monitor.Scale);
                var picture = session.Thumbnail is { } first ? CardThumbnail.FromImage(first, cw, ch) : null;
                var card = CardStack.Show(CardItem.ForSaving(picture), monitor);
                if (card == null) return;
                _savingCards[session] = card;
                card.SetSavingProgress(session.SaveProgress);
                // Progress reports then arrive on the UI thread and update the card.
                session.OnSaveProgress = p => _ui.TryEnqueue(() => card.SetSavingProgress(p));
            }));
        }
        // Copied with ToList because the set is changed inside the loop.
        foreach (var session in _savingSeen.Where(s => !saving.Contains(s)).ToList())
        {
            _savingSeen.Remove(session);
            // A second later, so the saved card can replace the saving one first.
            UiDelay.After(1, () => _ui.TryEnqueue(() =>
            {
                // If Saved already took the card to replace it, nothing is left here to dismiss.
                if (_savingCards.Remove(session, out var card)) card.Dismiss(true);
            }));
        }
    }

    // --- State → windows ------------------------------------------------------------
    void StateChanged()
    {
        // Runs for every controller change, on the UI thread.
        TrackSaving();
        UpdatePreview();
        // Only a recording in the Recording state gets a HUD and frame; starting, paused-via-state
        // or saving kinds give null.
        var session = Controller.State.Kind == RecordingStateKind.Recording ? Controller.State.Session : null;
        // The HUD and frame are rebuilt only when the shown session changes, not on every tick.
        if (session != _shownFor)
        {
            (_frame as OverlayWindow)?.Dispose(); _frame = null;
            _hud?.Close(); _hud = null;
            _shownFor = session;
            if (session != null)
            {
                // The frame is only drawn for targets with a framed region; the HUD always appears
                // on the target's screen.
                if (session.Target.FramedRegion is { } region)
                    _frame = RegionFrame.Around(region, !Services.OwnUI.IsHidden);
                _hud = RecordingHud.Create(session.Target.Screen, TogglePause, Stop, !Services.OwnUI.IsHidden);
            }
        }
        _hud?.Update(Controller.Elapsed, Controller.IsPaused, Controller.IsNearLimit);
        // Sounds and the ticker react only to a change in IsRecording, not to every state change.
        if (Controller.IsRecording != _wasRecording)
        {
            _wasRecording = Controller.IsRecording;
            if (_wasRecording) Feedback.Feedback.PlayRecordingStarted();
            else Feedback.Feedback.PlayRecordingStopped();
            // Any old ticker is stopped first, so at most one ever runs.
            _ticker?.Stop(); _ticker = null;
            if (_wasRecording)
            {
                _ticker = _ui.CreateTimer();
                _ticker.Interval = TimeSpan.FromSeconds(1);
                _ticker.Tick += (_, _) =>
                {
                    // Each second the controller ticks, then the HUD and tray show the new elapsed
                    // time and near-limit state.
                    Controller.Tick();
                    _hud?.Update(Controller.Elapsed, Controller.IsPaused, Controller.IsNearLimit);
                    UpdateTray();
                };
                _ticker.Start();
            }
        }
        // The input source is dropped once nothing is starting or recording, so recorder.input
        // fails afterwards.
        if (!Controller.IsRecording && !Controller.IsStarting) _input = null;
        UpdateTray();
    }
    void UpdateTray()
    {
        var (kind, tooltip) = TrayState();
        _app.UpdateTray(kind, tooltip);
    }

    /// <summary>
    /// Paused is checked before recording, since a paused recording also counts as recording; near
    /// the limit the recording icon changes.
    /// </summary>
    public (TrayIcons.Kind Kind, string Tooltip) TrayState()
    {
        var t = RecordingRules.Format(Controller.Elapsed);
        if (Controller.IsRecording && Controller.IsPaused) return (TrayIcons.Kind.Paused, $"Clap · Recording paused · {t}");
        if (Controller.IsRecording) return (Controller.IsNearLimit ? TrayIcons.Kind.RecordingNearLimit : TrayIcons.Kind.Recording, $"Clap · Stop recording · {t}");
        if (Controller.IsSaving) return (TrayIcons.Kind.Idle, "Clap · Saving…");
        return (TrayIcons.Kind.Idle, "Clap");
    }

    // A saved recording shows as the app's draggable card.
    void Saved(ScreenRecording session, string file, double duration, RecordingStop stop)
    {
        // The subtitle is built from the output size, duration and audio tag, and is kept in
        // LastSaved as well.
        var (width, height) = session.OutputSize;
        var subtitle = RecordingRules.CardSubtitle(width, height, duration, session.AudioTag);
        LastSaved = (file, duration, stop.Note, subtitle);
        // The scene's saving card, for the new one to replace; taken off either way.
        _savingCards.Remove(session, out var replacing);
        // Not awaited: the card appears when its picture is ready.
        _ = ShowCardAsync(file, "Recording saved", subtitle, RecordingRules.Format(duration), stop.Note, session.Thumbnail, replacing);
        // The analytics event records duration, whether a note was set, and the recording's kind,
        // quality, rate, audio and camera.
        AnalyticsFeature.Capture(AnalyticsEvents.Recording(duration, stop.Note != null,
            new AnalyticsEvents.ScreenFacts(
                AnalyticsEvents.RecordingKind(session.Target is RecordingTarget.Window,
                    session.Target is RecordingTarget.Display { Region: not null }),
                session.Quality, session.FrameRate, session.Audio, session.RecordsCamera)));
    }

    /// Shows a recording's card: its picture from the given first frame, else decoded from the file.
    /// A card being replaced that is still open is replaced in place.
    public static async Task ShowCardAsync(string file, string title, string subtitle, string badge,
        string? note, BgraImage? firstFrame, Card? replacing = null)
    {
        // The monitor is read before any waiting, so the card goes where the pointer was when the
        // save finished.
        var monitor = Monitors.UnderPointer();
        var (cw, ch) = CardThumbnail.CardPixels(monitor.Scale);
        BgraImage? picture = null;
        try
        {
            // The picture is built on the thread pool: scaled from the given first frame, else
            // decoded from the file's first frame.
            picture = await Task.Run(() =>
            {
                if (firstFrame != null) return CardThumbnail.FromImage(firstFrame, cw, ch);
                using var reader = new VideoReader(file);
                using var frame = reader.ReadNext();
                // A file with no readable frame gives a card without a picture.
                if (frame == null) return null;
                var image = frame.ReadBack(reader.Width, reader.Height);
                // The decoded frame is made opaque before scaling for the card.
                image.MakeOpaque();
                return CardThumbnail.FromImage(image, cw, ch);
            });
        }
        catch (Exception error)
        {
            // A picture that can't be made is only logged; the card still shows.
            Log.Warn("cards", $"recording card picture: {error.Message}");
        }
        var item = new CardItem
        {
            Image = picture,
            Title = title,
            Subtitle = subtitle,
            File = file,
            Editable = true,
            Badge = badge,
            Note = note,
        };
        // A saving card still open is swapped for the saved one in place; a closed or absent one
        // means a new card.
        if (replacing is { IsClosed: false } stale) CardStack.Replace(stale, item);
        else CardStack.Show(item, monitor);
    }

    void Failed(Exception error)
    {
        // The raw message is kept for tests; the notice below picks words by error kind.
        LastError = error.Message;
        Log.Error("recorder", $"recording failed: {error.Message}");
        if (error is RecordingError { Kind: RecordingError.Kinds.NotEnoughSpace })
            Notice.Show("Not enough disk space to record", "Free up a few GB, then try again", 4);
        else if (error is RecordingError { Kind: RecordingError.Kinds.NothingRecorded })
            Notice.Show("Nothing was recorded", null, 2.2);
        else Notice.Show("Couldn’t record", error.Message, 5);
    }

    /// Quitting while busy saves first, then quits.
    void WireQuitting()
    {
        // Chains onto any earlier quit check, which still gets the first say.
        var previous = _app.ConfirmQuit;
        _app.ConfirmQuit = () =>
        {
            if (previous?.Invoke() == false) return false;
            // Recovery of unfinished recordings is stopped on every quit request, busy or not.
            UnfinishedRecordings.Shared.Stop();
            // After ReplyToQuit has approved, the next call lets the quit through.
            if (_quitApproved || !Controller.IsBusy) return true;
            // A second quit while the first still waits is refused without starting another save.
            if (_quitPending) return false;

            _quitPending = true;
            var allowance = SaveAllowance;
            Log.Info("recorder", $"quitting: saving the recording first (up to {allowance:F0} s)");
            // FinishAll and the allowance timer both call ReplyToQuit; whichever comes first
            // quits, and the pending flag makes the other a no-op.
            Controller.FinishAll(ReplyToQuit);
            UiDelay.After(allowance, ReplyToQuit);
            return false;
        };
        // Window messages for session ending are handled through the app's message window.
        _app.MessageWindow.AddHandler(OnSessionMessage);
    }

    void ReplyToQuit()
    {
        // Returns when nothing is pending, which is how the later of the two callers is ignored.
        if (!_quitPending) return;
        _quitPending = false;
        _quitApproved = true;
        _app.Quit();
    }

    /// <summary>
    /// Logoff or shutdown while busy: the recording is saved first, the ending held off with a
    /// block reason until the save is done or its allowance has passed, then the app quits.
    /// </summary>
    bool OnSessionMessage(uint msg, WPARAM wParam, LPARAM lParam, out LRESULT result)
    {
        // Returning true with a result answers the message here; returning false leaves it to
        // other handlers.
        result = default;
        if (msg == WM_QUERYENDSESSION)
        {
            // Recovery stops on every end-session query, like on quit.
            UnfinishedRecordings.Shared.Stop();
            if (!Controller.IsBusy)
            {
                result = (nint)1;           // Nothing to save: the session may end.
                return true;
            }

            // The block reason, save and timer start only on the first query; repeated queries
            // while saving just answer no again.
            if (!_blockingShutdown)
            {
                _blockingShutdown = true;
                PInvoke.ShutdownBlockReasonCreate(_app.MessageWindow.Handle, "Saving a recording…");
                var allowance = SaveAllowance;
                Log.Info("recorder", $"logoff/shutdown: saving the recording first (up to {allowance:F0} s)");
                Controller.FinishAll(EndSessionSaved);
                UiDelay.After(allowance, EndSessionSaved);
            }
            _endSessionPending = true;
            // Answering 0 asks Windows to hold the logoff or shutdown while the block reason is
            // shown.
            result = (nint)0;
            return true;
        }
        // WM_ENDSESSION with a wParam of 0 means the ending was cancelled.
        if (msg == WM_ENDSESSION && (nint)wParam.Value == 0)
        {
            // With the pending flag cleared, EndSessionSaved still removes the block reason but
            // does not quit.
            _endSessionPending = false;     // Cancelled: the recording continues.
            UnfinishedRecordings.Shared.Resume();
        }
        return false;
    }

    /// <summary>
    /// Called by both FinishAll and the allowance timer; the blocking flag makes the second call a
    /// no-op.
    /// </summary>
    void EndSessionSaved()
    {
        if (!_blockingShutdown) return;
        _blockingShutdown = false;
        PInvoke.ShutdownBlockReasonDestroy(_app.MessageWindow.Handle);
        if (!_endSessionPending) return;
        _endSessionPending = false;
        _quitApproved = true;
        _app.Quit();
    }

    // --- Test commands ----------------------------------------------------------------
    /// <summary>True while logoff or shutdown is held off for a save. Tests assert on it.</summary>
    public bool IsBlockingShutdown => _blockingShutdown;

    /// <summary>
    /// The recorder test commands exist only while the test driver is enabled; each returns the
    /// state JSON or a small answer.
    /// </summary>
    void RegisterTestCommands()
    {
        if (!TestControl.Enabled) return;

        TestControl.Register("recorder.start", o =>
        {
            var audioName = o["audio"]?.GetValue<string>();
            // An "audio" name overrides the saved audio choice for this recording only.
            AudioSource? audio = audioName == null ? null : SwiftRawValue.Parse<AudioSource>(audioName);
            // "region" needs x, y, w and h and records on the monitor at its centre; "window"
            // needs a handle; any other mode records a whole monitor, at the point given or under
            // the pointer.
            RecordingTarget target = o["mode"]?.GetValue<string>() switch
            {
                "region" => new RecordingTarget.Display(
                    Monitors.At((int)(N(o, "x") + N(o, "w") / 2), (int)(N(o, "y") + N(o, "h") / 2)),
                    new CGRect(N(o, "x"), N(o, "y"), N(o, "w"), N(o, "h"))),
                "window" => WindowTarget((nint)o["hwnd"]!.GetValue<long>()),
                _ => new RecordingTarget.Display(
                    o["x"] is { } x ? Monitors.At(x.GetValue<int>(), o["y"]!.GetValue<int>()) : Monitors.UnderPointer(),
                    null),
            };
            Start(target, audio);
            return State();
        });
        TestControl.Register("recorder.state", _ => State());
        TestControl.Register("recorder.stop", _ => { Stop(); return State(); });
        TestControl.Register("recorder.pause", o =>
        {
            var on = o["on"]?.GetValue<bool>();
            // Without "on" it toggles; true pauses and false resumes, whatever the current state.
            if (on == null) TogglePause();
            else if (on.Value) Controller.Pause();
            else Controller.Resume();
            return State();
        });
        TestControl.Register("recorder.cancel", _ => { CancelStart(); return State(); });
        TestControl.Register("recorder.discard", _ => { Discard(); return State(); });
        TestControl.Register("recorder.toggle", o =>
        {
            // Runs a capture kind through the coordinator, as a menu choice or shortcut would; the
            // name is case-insensitive and defaults to RecordScreen.
            Coordinator.Perform(Enum.Parse<CaptureKind>(o["kind"]?.GetValue<string>() ?? "RecordScreen", true));
            return State();
        });
        // A missing "seconds" clears the test limit; a running recording takes the new limit at
        // once, falling back to the settings limit.
        TestControl.Register("recorder.setLimit", o => { _testLimit = o["seconds"]?.GetValue<double>(); if (Controller.IsRecording) Controller.Limit = _testLimit ?? Services.Settings.RecordingLimit.Seconds(); return true; });
        TestControl.Register("recorder.setSaveDelay", o => { _testSaveDelay = TimeSpan.FromSeconds(o["seconds"]?.GetValue<double>() ?? 0); return true; });
        // A missing "bytes" clears the pretended free space, so the real disk is measured again.
        TestControl.Register("recorder.setFreeSpace", o => { _testFreeSpace = o["bytes"]?.GetValue<long>(); return true; });
        // Leaves the comparison of unchanged frames out for the next recordings; by default they compare.
        TestControl.Register("recorder.setCompareFrames", o => { _testNoComparing = !(o["on"]?.GetValue<bool>() ?? true); return true; });
        // How long the pointer's pixels keep getting drawn once it stops moving.
        TestControl.Register("recorder.slowPointer", o =>
        {
            // Returns false when there is no recording with a burner to adjust.
            if (Controller.State.Session?.Burner is not { } burner) return false;
            burner.ExtraFrameTime = o["seconds"]?.GetValue<double>() ?? 0;
            return true;
        });

        // The HUD, as the user does things.
        TestControl.Register("recorder.hud", o =>
        {
            // "press" clicks stop when it is "stop" and pause otherwise; without it a pointer
            // event of the given kind is simulated at x, y.
            var hud = _hud ?? throw new InvalidOperationException("no HUD");
            if (o["press"]?.GetValue<string>() is { } which)
                hud.Press(which == "stop" ? RecordingHud.Element.Stop : RecordingHud.Element.Pause);
            else hud.Simulate(o["kind"]!.GetValue<string>(), new CGPoint(N(o, "x"), N(o, "y")));
            return State();
        });

        // A click or a key in the running recording, stamped with the recording's clock now.
        TestControl.Register("recorder.input", o =>
        {
            var source = _input ?? throw new InvalidOperationException("not recording");
            // The injected event is stamped with the host clock now, which is also returned so
            // tests can match it in the recording.
            var now = HostClock.Seconds;
            // "down" needs x and y and takes a button, default 0; "up" takes a button; any other
            // kind is a key press.
            InputEvent input = o["kind"]!.GetValue<string>() switch
            {
                "down" => new InputEvent.Down(now, new(N(o, "x"), N(o, "y")), o["button"]?.GetValue<int>() ?? 0),
                "up" => new InputEvent.Up(now, o["button"]?.GetValue<int>() ?? 0),
                _ => new InputEvent.Key(now),
            };
            source.Inject(input);
            return now;
        });

        // Sends the session-end query and reports the answer, then (optionally) cancels
        // the ending, which must keep the app running.
        TestControl.Register("recorder.queryEndSession", o =>
        {
            // Only a JSON true cancels; missing or false leaves the query unanswered by a cancel.
            var cancel = (bool?)o["cancel"] == true;
            var result = PInvoke.SendMessage(_app.MessageWindow.Handle, WM_QUERYENDSESSION, default, default).Value;
            // Sends WM_ENDSESSION with a wParam of 0, which the handler treats as a cancelled
            // ending.
            if (cancel) PInvoke.SendMessage(_app.MessageWindow.Handle, WM_ENDSESSION, default, default);
            return new JsonObject { ["result"] = (long)result, ["blocking"] = IsBlockingShutdown };
        });
        TestControl.Register("recorder.quit", _ => { QuitSoon(); return true; });

        // Defaults: 600 Hz for 2 s at amplitude 0.06.
        TestControl.Register("recorder.tone", o => { PlayTone(o["frequency"]?.GetValue<double>() ?? 600, o["seconds"]?.GetValue<double>() ?? 2, o["amplitude"]?.GetValue<double>() ?? 0.06); return true; });
        TestControl.Register("recorder.probe", _ =>
        {
            var capability = EncoderProbe.Current;
            return new JsonObject
            {
                ["master"] = capability.Master,
                ["fps120"] = capability.Fps120,
                ["reason"] = capability.Reason,
                ["fps"] = capability.PairFps,
                ["encoder"] = capability.Encoder,
            };
        });
    }

    /// <summary>
    /// async void with a 300 ms delay lets the test command's answer go out before the app quits on
    /// the UI thread.
    /// </summary>
    async void QuitSoon()
    {
        // Returns to the test command first, then quits.
        await Task.Delay(300);
        _ui.TryEnqueue(() => _app.Quit());
    }

    /// <summary>
    /// Reads a required number; a missing key throws, which fails the test command.
    /// </summary>
    static double N(JsonObject o, string key) => o[key]!.GetValue<double>();

    /// A window by its handle, at its frame now.
    static RecordingTarget.Window WindowTarget(nint hwnd)
    {
        // A handle with no current frame fails the command instead of starting a recording.
        var frame = WindowFrames.Of(hwnd) ?? throw new InvalidOperationException("no such window");
        return new(hwnd, frame, Monitors.ForWindow(new(hwnd)), null);
    }

    /// <summary>
    /// A rect as an [x, y, width, height] array for the JSON reports.
    /// </summary>
    static JsonArray Rect(CGRect r) => new(r.X, r.Y, r.Width, r.Height);

    /// <summary>
    /// The full recorder snapshot every recorder test command returns: controller state, tray, HUD
    /// and frame windows, the session's counts and idle statistics, last save, stop areas, last
    /// error and shutdown blocking.
    /// </summary>
    JsonObject State()
    {
        var state = Controller.State;
        var (trayKind, trayTooltip) = TrayState();
        var session = state.Session;
        var counts = session?.Counts;
        var idle = session?.Idle;
        // The dot colour follows the HUD: yellow when paused, orange near the limit, red
        // otherwise; button rects are shifted by the HUD's shadow padding.
        return new JsonObject
        {
            ["state"] = state.Kind.ToString().ToLowerInvariant(),
            ["elapsed"] = Controller.Elapsed,
            ["paused"] = Controller.IsPaused,
            ["nearLimit"] = Controller.IsNearLimit,
            ["limit"] = Controller.Limit,
            ["saving"] = Controller.Saving.Count,
            ["tray"] = new JsonObject { ["kind"] = trayKind.ToString(), ["tooltip"] = trayTooltip },
            ["hud"] = _hud is { } h ? new JsonObject
            {
                ["hwnd"] = (long)h.Handle.Value,
                ["frame"] = Rect(h.Frame),
                ["pill"] = Rect(h.PillFrame),
                ["time"] = h.TimeText,
                ["paused"] = h.Paused,
                ["visible"] = h.IsVisible,
                ["pauseLabel"] = h.PauseLabel,
                ["scale"] = h.Scale,
                ["dot"] = h.Paused ? "yellow" : (h.NearLimit ? "orange" : "red"),
                ["excluded"] = h.Style.HasFlag(OverlayStyle.ExcludeFromCapture),
                ["stop"] = Rect(h.Layout.Stop.OffsetBy(RecordingHud.ShadowPad, RecordingHud.ShadowPad)),
                ["pause"] = Rect(h.Layout.Pause.OffsetBy(RecordingHud.ShadowPad, RecordingHud.ShadowPad)),
            } : null,
            ["frame"] = _frame is { } f ? new JsonObject
            {
                ["hwnd"] = (long)f.Handle.Value,
                ["frame"] = Rect(f.Frame),
                ["visible"] = f.IsVisible,
                ["excluded"] = f.Style.HasFlag(OverlayStyle.ExcludeFromCapture),
            } : null,
            ["session"] = session == null ? null : new JsonObject
            {
                ["kind"] = session.Target.Kind,
                ["width"] = session.OutputSize.Width,
                ["height"] = session.OutputSize.Height,
                ["frameRate"] = session.FrameRate,
                ["master"] = session.HasMaster,
                ["project"] = session.Project?.Folder,
                ["frames"] = counts?.Written,
                ["dropped"] = counts?.Dropped,
                ["masterFrames"] = counts?.MasterWritten,
                ["unchanged"] = idle?.Unchanged,
                ["compared"] = idle?.Compared,
                ["masterUnchanged"] = idle?.MasterUnchanged,
                ["masterCompared"] = idle?.MasterCompared,
                ["late"] = idle?.Late,
                ["encoder"] = session.EncoderName,
                ["audio"] = SwiftRawValue.Of(session.Audio),
            },
            ["lastSaved"] = LastSaved is { } saved ? new JsonObject { ["file"] = saved.File, ["duration"] = saved.Duration, ["note"] = saved.Note, ["subtitle"] = saved.Subtitle } : null,
            ["stopAreas"] = new JsonArray(StopAreas().Select(r => (JsonNode)Rect(r)).ToArray()),
            ["lastError"] = LastError,
            ["blockingShutdown"] = IsBlockingShutdown,
        };
    }

    /// A stereo 16-bit 48 kHz sine, faded in and out over 20 ms, played from memory.
    static void PlayTone(double frequency, double seconds, double amplitude)
    {
        const int SampleRate = 48000;
        const int BytesPerFrame = 4;
        // Sample frames for the whole tone: 2 s at 48000 gives 96000 frames, 384000 bytes at 4
        // bytes each.
        int frames = (int)(seconds * SampleRate);
        using var wave = new MemoryStream();
        using var writer = new BinaryWriter(wave);

        writer.Write("RIFF"u8);
        // The RIFF size counts the 36 header bytes after this field plus the sample data.
        writer.Write(36 + frames * BytesPerFrame);
        writer.Write("WAVEfmt "u8);
        // 16 is the length of the PCM fmt chunk that follows.
        writer.Write(16);
        writer.Write((short)1);                         // PCM
        writer.Write((short)2);                         // channels
        writer.Write(SampleRate);
        // 48000 frames of 4 bytes: 192000 bytes per second.
        writer.Write(SampleRate * BytesPerFrame);       // bytes per second
        writer.Write((short)BytesPerFrame);
        writer.Write((short)16);                        // bits per sample
        writer.Write("data"u8);
        writer.Write(frames * BytesPerFrame);

        for (int n = 0; n < frames; n++)
        {
            // The fade ramps over 960 frames, 20 ms at 48 kHz, from both ends; at frame 480 of a
            // long tone it is 0.5.
            double fade = Math.Min(1, Math.Min(n, frames - n) / 960.0);
            var sample = (short)(amplitude * fade * 32767 * Math.Sin(2 * Math.PI * frequency * n / SampleRate));
            // The same sample goes to the left and right channels.
            writer.Write(sample);
            writer.Write(sample);
        }
        writer.Flush();
        var bytes = wave.ToArray();

        // Stops any tone still playing before its memory is freed and replaced.
        PlaySound(0, 0, 0);
        if (_tone != 0) Marshal.FreeHGlobal(_tone);
        _tone = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, _tone, bytes.Length);
        // SND_MEMORY plays from the buffer and SND_ASYNC returns at once, which is why the buffer
        // is kept in _tone.
        PlaySound(_tone, 0, SND_ASYNC | SND_MEMORY);
    }
}
