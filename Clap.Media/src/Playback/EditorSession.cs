using Clap.Core;
using Clap.Media.Editing;
using Clap.Platform;
using Vortice.Direct3D11;

namespace Clap.Media.Playback;

/// Everything that lasts while a recording is being edited — the document, the cursors,
/// and the player. One per editor window.
///
/// The editing rules themselves live in Clap.Core's RecordingEditor; this wraps it, and
/// wires the player to it.
///
/// The `post` given to the constructor runs its action on the thread that owns the
/// session.
public sealed class EditorSession : IDisposable
{
	public RecordingEditor Editor { get; }
	public RecordingEditorModel Model => Editor.Model;
	public RecordingDocument Document => Model.Document;
	public PlaybackEngine Engine { get; }
	/// The pointer's pictures, as the export composites them.
	public IReadOnlyDictionary<int, PointerImage> Cursors { get; }
	/// The picture the preview is rendered for, in the editor pane's real pixels.
	public CGSize PreviewPixels { get; private set; } = new(1280, 720);
	/// The last size the player was planned for.
	public CGSize RenderSize { get; private set; }
	/// What the picture shows when it isn't playing: a moment, or the whole frame.
	public StillMode Mode { get; private set; }

	public enum StillMode { Edit, WholePicture, Cropping }

	/// Whether the webcam's circle is being dragged.
	public bool DraggingWebcam { get; set; }
	/// While the webcam is being dragged, the circle its picture is drawn at. Dropped
	/// once the drag ends.
	public WebcamOverlay? WebcamDraft { get; set; }

	public EditorSession(RecordingDocument document, RecordingEdit edit, Action<Action> post,
		Settings? settings = null,
		bool sound = true, double timelineWidth = 600)
	{
		_post = post;
		_settings = settings;
		Cursors = PointerImage.Load(document.Track?.Cursors ?? [], document.Project?.CursorsFolder);
		Engine = new PlaybackEngine(new EditorSources(document), sound);
		Editor = new RecordingEditor(document, edit, Engine, settings, timelineWidth);
		Editor.OnClipsChanged = Load;
		Editor.OnPlanChanged = PlanChanged;
		Editor.OnCropModeChanged = PlanChanged;
		Editor.OnDrawingChanged = PlanChanged;
		// Starting playback always returns the still to the edited picture, so a crop or drawing
		// still never plays.
		Editor.OnWillPlay = () => { Mode = StillMode.Edit; PlanChanged(); };
		// The model's own selection handler is kept and called first; replacing it would drop
		// whatever was wired before this session.
		var selectionChanged = Model.OnSelectionChange;
		Model.OnSelectionChange = () => { selectionChanged?.Invoke(); PlanChanged(); };
		Engine.Looping = Editor.IsLooping;
		Editor.Inspector.Canvas = () => RenderSize;
		var area = Editor.WebcamArea;
		// Kept so a finished drag still reaches the editor's own change handler after the draft is
		// cleared.
		var moved = area.OnChange;
		// Stopping while a moving circle is being dragged — a jump in the middle of a
		// drag looks like a bug.
		area.OnBegin = () =>
		{
			if (Editor.IsPlaying)
			{
				var m = Model.Edit;
				if (m.Webcam?.Moves == true) TogglePlay();
			}
			DraggingWebcam = true;
		};
		// Only while a drag is moving it — a release is a change, not a draft.
		area.OnDraft = overlay => { WebcamDraft = overlay; PlanChanged(); };
		area.OnChange = (overlay, continuing) =>
		{
			// The draft is dropped before the change is passed on, so the next plan draws the
			// committed circle rather than the draft.
			DraggingWebcam = false; WebcamDraft = null;
			moved?.Invoke(overlay, continuing);
			PlanChanged();
		};
		// Seeks finish off the session's thread; the work is posted back, and nothing runs once
		// the session is disposed.
		Engine.SeekDone += t => _post(() =>
		{
			if (_disposed) return;
			// Only a seek that landed on the time still shown settles the editor; an older seek
			// overtaken by a newer one is ignored.
			if (Math.Abs(Editor.ShownTime - t) < 1e-9) Editor.SeekFinished();
			Changed?.Invoke();
		});
		// A frame has been drawn; posted like the seek above.
		Engine.FrameDrawn += t => _post(() => { if (!_disposed) FrameShown?.Invoke(t); });
		// The engine stopping on its own refreshes the plan.
		Engine.Stopped += () => _post(() => { if (_disposed) return; PlanChanged(); Changed?.Invoke(); });
		RenderSize = Editor.RenderSize(PreviewPixels);
		// Loading first gives the engine its clips before the first seek asks for a frame at zero.
		Load(); Editor.TimeChanged(0); Editor.Seek(0, pause: true);
	}
	public event Action? Changed;
	/// A frame at this time has been shown.
	public event Action<double>? FrameShown;
	private readonly Action<Action> _post;
	private readonly Settings? _settings;

	public static EditorSession Open(string file, Action<Action> post,
		Settings? settings = null, bool sound = true,
		string? root = null, PresetStore? presets = null)
	{
		var document = RecordingDocument.Open(file, EditorMedia.Shared, root);
		var (frame, video, webcamStyle) = NewLook(settings, presets);
		var edit = document.InitialEdit(video.Pointer, frame, video.MotionBlur,
			video.Shape, video.Webcam ?? webcamStyle);
		return new EditorSession(document, edit, post, settings, sound);
	}

	// The look a new recording opens with: the frame and the picture. The default preset
	// wins; one that didn't keep its look falls back to the settings.
	public static (FrameSettings frame, VideoLook video, WebcamStyle webcamStyle)
		NewLook(Settings? settings, PresetStore? presets)
	{
		var frame = settings != null ? RecordingEditorSettings.SavedFrame(settings) : new FrameSettings();
		// A default preset whose id the store no longer has leaves preset null, so the settings'
		// look is used.
		var preset = settings?.DefaultPreset is { } presetId ? presets?.Preset(presetId) : null;
		if (preset is { } picked) frame = frame.Adopting(picked.Frame);
		var video = preset?.Video ?? new VideoLook(
			settings != null ? RecordingEditorSettings.RecordingPointer(settings) : new PointerStyle(),
			settings?.RecordingMotionBlur ?? 0.5, default);
		return (frame, video,
			settings != null ? RecordingEditorSettings.RecordingWebcam(settings) : new WebcamStyle());
	}

	public void SetPreviewPixels(CGSize pixels) { PreviewPixels = pixels; PlanChanged(); }

	private EditSequence? _loadedSequence;
	private SoundLevels? _loadedLevels;

	private void Load()
	{
		// The sequence changes rarely; the render plan follows every change.
		var sequence = Model.Sequence;
		// Compared by reference: only a new sequence object reloads the engine's clips.
		if (_loadedSequence != sequence)
		{
			_loadedSequence = sequence;
			Engine.SetClips(Model.Edit.Clips, Model.Edit.SlowMos, Document.WebcamOffset);
		}
		PlanChanged();
	}

	public void PlanChanged()
	{
		if (_disposed) return;
		// A plan built against an old sequence would not match the engine's clips, so the reload
		// comes first and plans itself.
		if (_loadedSequence != Model.Sequence) { Load(); return; }   // the edits changed too
		Mode = Editor.IsCropping ? StillMode.Cropping
			: (Editor.EditsZoomArea || Editor.IsDrawing) ? StillMode.WholePicture
			: StillMode.Edit;
		// Cropping shows the whole screen; everything else the editor's own picture.
		RenderSize = Mode == StillMode.Cropping
			? Editor.CropStillSize(PreviewPixels)
			: Editor.RenderSize(PreviewPixels);
		var edit = Model.Edit;
		// The whole-picture still ignores zoom sections. This assumes the model hands out a copy;
		// otherwise the stored zooms would be cleared.
		if (Mode == StillMode.WholePicture) edit.Zooms = [];
		// While the circle is being dragged, its picture is drawn at the draft.
		if (DraggingWebcam && WebcamDraft is { } webcamDraft) edit.Webcam = webcamDraft;
		Engine.SetPlan(Plan(RenderSize, Mode, edit, marks: Editor.IsDrawing
			? RecordingRenderPlan.MarkDrawing.RedactionsOnly : RecordingRenderPlan.MarkDrawing.All));
		// Sound levels are pushed only when the object changes, since the engine rebuilds its
		// sound on each set.
		if (_loadedLevels != Model.Edit.Sound)
		{
			_loadedLevels = Model.Edit.Sound;
			Engine.SetSoundLevels(Model.Edit.Sound);
		}
		Engine.Looping = Editor.IsLooping;
		// During a drag the area keeps the drag's own position; resetting it here would make the
		// circle jump under the pointer.
		if (!Editor.WebcamArea.IsDragging)
		{
			// The size the plan decided on.
			Editor.ShowWebcamArea(canvas: RenderSize);
			// The still picture is the whole screen: the webcam's last sampled position
			// would draw it in the middle of that.
			if (Editor.EditsZoomArea || Editor.IsDrawing) Editor.WebcamArea.Overlay = null;
		}
		Changed?.Invoke();
	}

	/// The picture for the current edits, sized to `size` — the shared source of the
	/// still and the playback. `marks` is the editor's drawing layer.
	public RecordingRenderPlan Plan(CGSize size, StillMode mode = StillMode.Edit,
		RecordingEdit? edit = null, bool highQuality = false,
		RecordingRenderPlan.MarkDrawing marks = default)
	{
		var paths = Model.Paths;
		var source = edit ?? Model.Edit;
		var camera = mode switch
		{
			StillMode.WholePicture => WholeCamera(Model.Picture),
			// Cropping hides the zoom sections; an empty path whose bounds are the frame's.
			StillMode.Cropping => WholeCamera(new CGRect(CGPoint.Zero, Document.Size)),
			_ => paths.Camera,
		};
		// Cropping renders the whole screen — only the rectangle on top of it means that.
		if (mode == StillMode.Cropping) source = RecordingEditor.Uncropped(source);
		// High quality doubles the samples, 8 instead of 4, for the save.
		return new RecordingRenderPlan(source,
			camera, paths.Pointer, Cursors, Document.Size, size,
			Document.PixelsPerPoint, highQuality, highQuality ? 8 : 4,
			Document.Track?.VisibleClicks ?? [], Document.Orientation, Engine.Sources.Frames,
			webcam: Document.Webcam != null && mode == StillMode.Edit,
			webcamSpan: Document.WebcamSpan, beneath: Document.BeneathForSource?.Item2,
			marks: marks,
			pointerPixelsPerPoint: Document.PointerPixelsPerPoint);
	}

	private CameraPath WholeCamera(CGRect bounds)
	{
		// Reused while the bounds match, so repeated plans for the same still don't build a new
		// path each time.
		if (_wholeCamera is { } cached && cached.Bounds == bounds) return cached;
		var built = new CameraPath([], _ => null, [], Model.Duration, bounds);
		_wholeCamera = built;
		return built;
	}
	private CameraPath? _wholeCamera;

	/// Whether the editor handled the key; the caller draws.
	public bool Key(EditorKey key, char? character = null, EditorModifiers modifiers = EditorModifiers.None)
	{
		var handled = Editor.HandleKey(key, character, modifiers);
		if (handled) { Engine.Looping = Editor.IsLooping; PlanChanged(); }
		return handled;
	}

	public void TogglePlay() { Editor.TogglePlay(); PlanChanged(); }
	public void SetLooping(bool on) { Editor.SetLooping(on); Engine.Looping = on; Changed?.Invoke(); }
	public double ShownTime => Editor.ShownTime;

	/// A frame went by: while playing, the editor's time follows the engine's clock,
	/// held at the end of the edit.
	public void Tick()
	{
		if (!Editor.IsPlaying) return;
		// The engine's clock can run past the end of the edit; the editor's time is clamped to the
		// edit's length.
		Editor.TimeChanged(Math.Min(Engine.CurrentTime, Model.Edit.Length));
	}

	private RecordingExport? _export;

	public bool IsSaving => _export != null;

	/// The frame interpolation handed to the save, when there is one.
	public System.Func<ID3D11Texture2D, ID3D11Texture2D, double, ID3D11Texture2D>? ExportInterpolate { get; set; }

	/// What the last save measured: how long the frames took, and how many there were.
	public (TimeSpan Elapsed, int Frames)? LastSave { get; private set; }
	/// The facts from the last save.
	public Dictionary<string, object>? LastSaveFacts { get; private set; }

	public bool Save(Action<double> progress, Action<string?, Exception?> done,
		string? root = null)
	{
		// Only one save runs at a time; a second call returns false without calling done.
		if (_export != null) return false;
		var run = Editor.BeginSave(Cursors, root, interpolates: ExportInterpolate is not null, out var prepFailure);
		if (run is null)
		{
			// A save that couldn't start reports through done only when there is a reason;
			// otherwise nothing is reported.
			if (prepFailure != null) done(null, prepFailure);
			return false;
		}

		var export = new RecordingExport(run.Job)
		{
			Interpolate = ExportInterpolate,
			// Handed over rather than read: the same matte the preview draws, so
			// what is seen is what is kept.
			PersonMask = Engine.PersonMask,
			OnProgress = p => _post(() => { if (!_disposed) progress(p); }),
		};
		_export = export;
		// Replanned so the view can pick up IsSaving now being true.
		PlanChanged();
		Task.Run(() =>
		{
			string? file = null; Exception? failure = null;
			try { file = export.Run(); }
			catch (Exception exception) when (exception is not OutOfMemoryException) { failure = exception; }
			_post(() =>
			{
				// Cleared on the session's thread, so IsSaving and a new Save see the same state.
				_export = null;
				if (file != null) LastSave = (export.Elapsed, export.FramesWritten);
				// The exporter's own failures are expected results and are not logged.
				if (failure != null && failure is not RecordingExporter.Failure)
					Clap.Platform.Log.Error("editor", "saving", failure);
				LastSaveFacts = Editor.FinishSave(run, file, failure);
				if (!_disposed) PlanChanged();
				// done is called even after disposal, so a caller waiting on the save is always
				// answered.
				done(file, failure);
			});
		});
		return true;
	}

	/// Stop the save in flight; Save still reports.
	public void CancelSave() => _export?.Cancel();

	public void Dispose()
	{
		if (_disposed) return;
		_disposed = true;
		// The save is cancelled before the engine and sources are disposed.
		_export?.Cancel();   // the background save decodes what these dispose below
		Engine.Dispose();
		Engine.Sources.Dispose();
	}
	private bool _disposed;
}
