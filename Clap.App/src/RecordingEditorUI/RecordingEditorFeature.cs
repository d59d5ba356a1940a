/*
 * Runs the video editor on the app side. Start points Core and Media at the app's folders and
 * hooks, and redirects the app's open, edit and quit commands to this class. Open loads a video
 * into an EditorSession on a worker thread, then shows it in a RecordingEditorWindow on the UI
 * thread. The open windows live in Editors, which the quit check, the projects-in-use query and
 * the test commands all read; a window leaves the list when it raises Gone. Opening holds the full
 * paths still loading, so a second request for one is dropped until that load finishes. Under test
 * control, Start also registers JSON commands that drive, inspect and time the front editor.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Clap.Core;

using Clap.Media;
using Clap.Media.Playback;

using Clap.Platform;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Vortice.Direct3D11;
using FrameInterpolator = Clap.Core.FrameInterpolator;
using IOFile = System.IO.File;
using Path = System.IO.Path;

namespace Clap.App.RecordingEditorUI;

/// <summary>
/// The video-editor feature as a whole: choosing and opening videos, the check before quitting, and the
/// engine and HTTP test commands.
///
/// <para>Every editor is one of <see cref="Editors"/>.</para>
/// </summary>
public static class RecordingEditorFeature
{
	/// <summary>
	/// Open editor windows in the order they were added. A window is added in Open's UI step once
	/// its session has loaded, and its own Gone event removes it. Front takes the last one.
	/// </summary>
	private static readonly List<RecordingEditorWindow> Editors = [];
	/// <summary>
	/// Full paths whose sessions are still loading. The case-insensitive comparer agrees with Same,
	/// so C:\A.mp4 and c:\a.MP4 count as one request. Open's UI step removes the entry after a
	/// success and after a caught failure alike.
	/// </summary>
	private static readonly HashSet<string> Opening = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>Is there an editor window to bring forward?</summary>
	public static bool HasOpenEditors => Editors.Count > 0;

	/// <summary>Are there edits at risk — an unsaved one, or one being saved right now?</summary>
	public static bool HasUnsavedChanges => Editors.Any(e => e.Session.IsSaving || e.Session.Model.HasUnsavedChanges);

	/// <summary>The capture projects open editors work on.</summary>
	public static IReadOnlySet<Guid> ProjectsInUse =>
		Editors.Select(e => e.Session.Document.Project?.Id).OfType<Guid>().ToHashSet();

	/// <summary>
	/// The running recording of the scrubLog test command, or null. Starting a new one stops the
	/// old one first.
	/// </summary>
	private static ScrubLog? s_scrubLog;

	/// <summary>Start the editing service: wire the video branch into capture and file handling.</summary>
	public static void Start(AppController app)
	{
		// These static hooks are set before any session is opened. Hook reads
		// FrameInterpolator.IsSupported to decide whether to attach interpolation.
		RecordingProject.Root = AppPaths.Projects;
		// A lambda rather than a snapshot, so the recorder sees the projects in use at the moment
		// it asks.
		Clap.App.Recording.Recorder.ProjectsInUse = () => ProjectsInUse;
		RecordingDocument.CapturesFolder = AppPaths.Captures;
		Clap.Media.Editing.FrameBackgrounds.ImagesFolder = AppPaths.Backgrounds;
		Clap.Media.Editing.RecordingFrameRenderer.ShowcaseLayers = ShowcaseLayers.Make;
		Clap.Media.Editing.RecordingFrameRenderer.MarkPictures = Overlay.Scratch.VideoMarkPictures.Make;
		// Interpolation counts as supported when the model file sits either in the models folder
		// beside the app or in AppPaths.Models.
		Clap.Core.FrameInterpolator.IsSupported =
			IOFile.Exists(Path.Combine(System.AppContext.BaseDirectory, "models", "rife-v4.25.onnx")) ||
			IOFile.Exists(Path.Combine(AppPaths.Models, "rife-v4.25.onnx"));
		Clap.Core.RecordingInspector.FindPerson = Media.Ml.PersonSegmentation.FindPerson;

		// An outputs row opens a video in the editor, while anything else still opens as it did before.
		var openCapture = app.OpenCaptureCommand;
		// The previous handler is captured first so the new one can fall back to it. A video goes
		// to Open; anything else goes to the old command, or to the shell when there was none.
		app.OpenCaptureCommand = path =>
		{
			if (IsVideo(path)) Open(path);
			else if (openCapture != null) openCapture(path); else ShellOps.Open(path);
		};
		// The same chaining, for the app's file-open command.
		var openFile = app.OpenFileCommand;
		app.OpenFileCommand = path =>
		{
			if (IsVideo(path)) Open(path);
			else if (openFile != null) openFile(path); else ShellOps.Open(path);
		};
		// Both redirected commands use IsVideo to decide whether a path goes to Open.
		app.EditVideoCommand = () => ChooseVideos();

		// A quit first asks about a video with unsaved changes, and waits for one being saved.
		var confirmQuit = app.ConfirmQuit;
		// The && short-circuits, so the earlier quit check only runs once every editor is clear. A
		// missing earlier check counts as yes.
		app.ConfirmQuit = () => ConfirmDiscardingAll() && (confirmQuit?.Invoke() ?? true);

		TimelineView.RegisterTestCommands();
		// RegisterTestCommands returns at once unless TestControl is enabled.
		RegisterTestCommands();
	}

	private static bool IsVideo(string path) => RecordingEditor.CanOpen(path);

	/// <summary>Choose some videos in Explorer without an owner window, open each.</summary>
	public static void ChooseVideos() => ChooseVideos(0);

	/// <summary>Choose some videos in Explorer, open each.</summary>
	public static void ChooseVideos(nint owner)
	{
		// A refused licence check ends here, before the picker opens. Each chosen file then goes
		// through Open, which checks the licence again.
		if (!Services.Gate.Check(LicenceFeature.VideoEditor)) return;
		foreach (var file in VideoPicker.Choose(owner))
			Open(file);
	}

	/// <summary>Open a video in its own editor; one already open for the file is brought forward instead. The session
	/// opens off the main thread; the window is shown once it is ready.</summary>
	public static void Open(string file)
	{
		if (!Services.Gate.Check(LicenceFeature.VideoEditor)) return;
		// The event is recorded for every allowed request. That includes requests that only bring
		// an open window forward and requests dropped as already loading.
		AnalyticsFeature.Capture(AnalyticsEvents.Editor("recording"));
		// Full paths make the lookups below independent of how the file was named, for example
		// relative to the working folder.
		var path = Path.GetFullPath(file);
		// A path matching the document's file, its original or its placed copy all count as the
		// same video, so the request reaches the one window already showing it.
		var existing = Editors.FirstOrDefault(e => Same(e.Session.Document.File, path) ||
		                                           Same(e.Session.Document.Original, path) ||
		                                           Same(e.Session.Document.Placed, path));
		if (existing != null) { existing.BringForward(); return; }
		// Add returns false while the same path is still loading, so a second request during the
		// load is dropped rather than starting a second session.
		if (!Opening.Add(path)) return;
		var ui = AppController.Shared.UI;
		// Sound is on outside tests. Under test control it needs CLAP_TEST_SOUND set to exactly
		// "1".
		var sound = !TestControl.Enabled || Environment.GetEnvironmentVariable("CLAP_TEST_SOUND") == "1";
		// Loading runs on a pool thread, and every result comes back to the UI through
		// ui.TryEnqueue.
		Task.Run(() =>
		{
			EditorSession? session = null;
			Exception? failure = null;
			try
			{
				// The session gets a wrapper that posts its callbacks to the UI dispatcher. It
				// also gets the settings, the sound flag, the projects folder and a preset store
				// over the presets folder.
				session = EditorSession.Open(path,
					action => ui.TryEnqueue(() => action()),
					Services.Settings, sound,
					AppPaths.Projects, new PresetStore(AppPaths.Presets));
				// Hook also runs on the pool thread, so an exception in it is caught and reported
				// like a failed open.
				Hook(session);
			}
			catch (Exception e) when (e is not OutOfMemoryException) { failure = e; }
			ui.TryEnqueue(() =>
			{
				// Removed first, before any early return, so a later request for the same path can
				// try again after a failure or a duplicate.
				Opening.Remove(path);
				if (session == null)
				{
					Log.Warn("editor",
						$"couldn't open {Path.GetFileName(path)}: {failure?.Message}");
					CaptureService.Notice?.Invoke("Couldn’t open the video",
						(failure as RecordingDocument.Failure)?.Message ?? failure?.Message);
					return;
				}
				// Two files of one capture are one window — whether it was asked for by more than one
				// name, or was already open when its other file was chosen.
				var duplicate = Editors.FirstOrDefault(e =>
					session.Document.Original is { } original && Same(e.Session.Document.Original, original));
				// The fresh session is disposed, so only the existing window holds a session for
				// that capture.
				if (duplicate != null) { session.Dispose(); duplicate.BringForward(); return; }
				var window = new RecordingEditorWindow(session);
				Editors.Add(window);
				// Tying removal to Gone keeps Editors, HasOpenEditors and ProjectsInUse in step
				// with the windows that exist.
				window.Gone += () => Editors.Remove(window);
				window.Present();
				// Told once the window is up, before the user goes to save.
				if (session.Document.OriginalMissing)
					CaptureService.Notice?.Invoke(RecordingEditor.OriginalGoneNotice.Item1, RecordingEditor.OriginalGoneNotice.Item2);
				// Duration is written with one decimal; for example 12.345 is logged as 12.3 s.
				Log.Info("editor",
					$"opened {Path.GetFileName(path)} ({session.Document.Size.Width}×{session.Document.Size.Height}, {session.Document.Duration:F1} s)");
			});
		});
	}

	/// <summary>
	/// Both sides go through GetFullPath and are compared ignoring case. A null on either side
	/// never matches, so two documents that both lack a placed copy don't match through it.
	/// </summary>
	private static bool Same(string? a, string? b) =>
		a != null && b != null &&
		string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

	/// <summary>Attach the non-Core dependencies the feature needs.</summary>

	private static void Hook(EditorSession session)
	{
		// The player and the save share one interpolation.
		if (Clap.Core.FrameInterpolator.IsSupported)
		{
			// One delegate serves both the playback engine and the export. It returns null while
			// FrameInterpolation.Shared is null.
			Func<ID3D11Texture2D, ID3D11Texture2D, double, ID3D11Texture2D?> interpolate =
				(a, b, phase) => Media.Ml.FrameInterpolation.Shared?.Interpolate(a, b, phase);
			session.Engine.Interpolate = interpolate;
			session.ExportInterpolate = interpolate;
		}
		// One model read serves repeated calls about the same picture.
		var masks = new PersonMasks();
		// Each session gets its own cache, so a mask from one session never answers another
		// session's camera texture.
		session.Engine.PersonMask = masks.Mask;
	}

	/// <summary>Keeps the mask for a camera picture read several times in a row, so the model reads it once.</summary>
	private sealed class PersonMasks
	{
		private readonly Lock _lock = new();
		/// <summary>
		/// The last camera texture's native pointer and time, with the mask made for them. A hit
		/// needs both to match exactly, including the double time.
		/// </summary>
		private (IntPtr Texture, double Time, ID3D11Texture2D?)? _last;

		/// <summary>The mask before the last one, released once a newer one replaces it.</summary>
		private ID3D11Texture2D? _before;

		/// <summary>
		/// On a hit, returns the cached mask. On a miss, reads the camera texture back to memory,
		/// runs the model and uploads the result as a new texture. The model runs outside the lock,
		/// which is held only for the check and the swap. Null means no model is loaded or it gave
		/// no mask, and the cache is left as it was.
		/// </summary>
		public ID3D11Texture2D? Mask(ID3D11Texture2D camera, double time)
		{
			// The same camera texture at the same time was just read: give its mask again.
			using (_lock.EnterScope())
				if (_last is var (texture, at, value) && texture == camera.NativePointer && at == time)
					return value;
			var model = Media.Ml.PersonSegmentation.Shared;
			if (model == null) return null;
			// The read-back only happens on a miss, since it copies the GPU texture into CPU
			// memory.
			var picture = GraphicsDevice.Shared.ReadBack(camera);
			var mask = model.Mask(picture, true);
			if (mask is null) return null;
			var result = Upload(mask, picture.Width, picture.Height);
			using (_lock.EnterScope())
			{
				// The mask from two calls ago is released, and the one returned by the previous
				// call moves to _before. A returned mask therefore stays alive until two newer
				// masks have been made.
				_before?.Dispose();
				_before = _last?.Item3;
				_last = (camera.NativePointer, time, result);
			}
			return result;
		}

		/// <summary>The mask as a gray texture — what the model wrote, on every channel. A fresh one each call.</summary>
		private static unsafe ID3D11Texture2D Upload(byte[] mask, int width, int height)
		{
			// One value to every colour channel.
			var pixels = new byte[width * height * 4];
			// The loop runs over mask.Length, so the mask must hold one byte per pixel, width ×
			// height. For a 2×2 picture the buffer is 16 bytes, and a mask value of 128 at index 1
			// fills bytes 4 through 7.
			for (var i = 0; i < mask.Length; i++)
			{
				var value = mask[i];
				pixels[4 * i + 0] = pixels[4 * i + 1] = pixels[4 * i + 2] = pixels[4 * i + 3] = value;
			}
			// fixed pins the array so its address stays valid while the texture is created.
			// Direct3D copies initial data at creation, so the pin can end afterwards.
			fixed (byte* data = pixels)
			{
				var description = new Texture2DDescription
				{
					Width = (uint)width, Height = (uint)height, MipLevels = 1, ArraySize = 1,
					Format = Vortice.DXGI.Format.B8G8R8A8_UNorm, SampleDescription = new(1, 0),
					BindFlags = BindFlags.ShaderResource,
				};
				// The row pitch is width × 4 bytes, four bytes per pixel.
				var initial = new SubresourceData((IntPtr)data, (uint)(width * 4));
				return GraphicsDevice.Shared.Device.CreateTexture2D(description, [initial]);
			}
		}
	}


	/// <summary>
	/// Checks editors in list order and stops at the first one at risk. A save in progress refuses
	/// the quit without asking. The first unsaved editor is brought forward and asked, and the quit
	/// is refused for now. The list is copied because the dialog's answer can close a window, and
	/// its Gone changes Editors.
	/// </summary>
	private static bool ConfirmDiscardingAll()
	{
		foreach (var editor in Editors.ToList())
		{
			if (editor.Session.IsSaving) return false;
			if (editor.Session.Model.HasUnsavedChanges)
			{
				editor.BringForward();
				AskThenQuit(editor);
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Its caller doesn't await it, so the quit check returns at once and the answer is handled
	/// when the dialog closes. Primary starts a save and leaves the app running. Secondary closes
	/// the editor without saving, then quits. Any other answer does nothing.
	/// </summary>
	private static async Task AskThenQuit(RecordingEditorWindow editor)
	{
		switch (await editor.AskToSave())
		{
			case ContentDialogResult.Primary:
				// Save first.
				editor.Session.Editor.OnSaveRequested?.Invoke();
				break;
			case ContentDialogResult.Secondary:
				editor.CloseNow();
				AppController.Shared.Quit();
				break;
		}
	}

	/// <summary>The window on top, for acting on one from a test command.</summary>
	private static RecordingEditorWindow? Front => Editors.LastOrDefault();


	/// <summary>
	/// Each command is registered by name and receives its JSON arguments. Most act on Front, the
	/// editor added last, and answer false or null when no editor is open.
	/// </summary>
	private static void RegisterTestCommands()
	{
		if (!TestControl.Enabled) return;
		// Open returns before the session loads, so true only means the request was made.
		TestControl.Register("recordingEditor.open",
			a => { Open(a!["path"]!.GetValue<string>()); return JsonValue.Create(true); });
		// With no editor open, the state is just open: false.
		TestControl.Register("recordingEditor.state", _ => Front is { } w ? (JsonNode)State(w)
			: new JsonObject { ["open"] = false });
		// The entry commands get a function rather than the list, so they read Editors afresh at
		// each call.
		EntryTestCommands.Register(() => Editors);
		TestControl.Register("recordingEditor.key", a =>
		{
			if (Front is not { } w) return JsonValue.Create(false);
			// The key name is parsed against VirtualKey ignoring case. An unknown name throws.
			var key = Enum.Parse<Windows.System.VirtualKey>(a!["key"]!.GetValue<string>(), true);
			var modifiers = EditorModifiers.None;
			if (a["ctrl"]?.GetValue<bool>() ?? false) modifiers |= EditorModifiers.Ctrl;
			if (a["shift"]?.GetValue<bool>() ?? false) modifiers |= EditorModifiers.Shift;
			if (a["alt"]?.GetValue<bool>() ?? false) modifiers |= EditorModifiers.Alt;
			// The window flag routes the key through the window's own key handling instead of the
			// editor's.
			return (JsonNode)(a["window"]?.GetValue<bool>() ?? false
				? w.WindowKey(key, modifiers) : w.Key(key, modifiers));
		});
		// Gives keyboard focus to the first focusable field.
		TestControl.Register("recordingEditor.focusField", _ => Front is { } w && w.FocusFirstField()
			? JsonValue.Create(true) : JsonValue.Create(false));
		// Seeks the front editor, and answers true even when no editor is open.
		TestControl.Register("recordingEditor.seek", a =>
		{
			Front?.Session.Editor.Seek(a!["t"]!.GetValue<double>(), true);
			return (JsonNode?)JsonValue.Create(true);
		});
		// Sends the timeline one pointer event in its own coordinates.
		TestControl.Register("recordingEditor.timeline", a =>
		{
			if (Front is not { } w) return JsonValue.Create(false);
			var editor = w.Session.Editor;
			var timeline = editor.Timeline;
			var point = new CGPoint(a!["x"]!.GetValue<double>(), a["y"]!.GetValue<double>());
			var modifiers = EditorModifiers.None;
			if (a["ctrl"]?.GetValue<bool>() ?? false) modifiers |= EditorModifiers.Ctrl;
			if (a["alt"]?.GetValue<bool>() ?? false) modifiers |= EditorModifiers.Alt;
			// An unknown action touches nothing, but the timeline is still refreshed and the
			// command answers true.
			switch (a["action"]!.GetValue<string>())
			{
				case "down":
					// down also runs the window's press handling before the timeline sees the
					// event.
					w.PressTimeline();
					timeline.MouseDown(point, modifiers);
					break;
				case "drag":
					timeline.MouseDragged(point, modifiers);
					break;

				case "up": timeline.MouseUp(point, modifiers); break;
				case "move": timeline.MouseMoved(point); break;
				case "exit": timeline.MouseExited(); break;
				case "wheel":
					// Only a vertical delta is sent, and the point doubles as the wheel's
					// position.
					timeline.ScrollWheel(0, a["dy"]!.GetValue<double>(), modifiers, point.X, point.Y);
					break;
				case "esc": timeline.CancelMarksDrag(); break;
				case "modifiers": timeline.ModifiersChanged(modifiers); break;
			}
			w.Refresh();
			return (JsonNode)JsonValue.Create(true);
		});
		// The window pixels of a timeline or recording point, with the client area's pixel size.
		TestControl.Register("recordingEditor.where", a =>
		{
			// Null when no editor is open or the window can't place the given points.
			if (Front is not { } w) return null;
			var client = w.ClientPixelsForTests;
			// Either point may be absent, since PointOf gives null for anything that isn't an
			// array.
			if (w.WindowPixelsForTests(PointOf(a!["timeline"]), PointOf(a["recording"])) is not { } at) return null;
			return (JsonNode)new JsonArray(at.Item1, at.Item2, client.Item1, client.Item2);
		});
		TestControl.Register("recordingEditor.marksPerf", a =>
		{
			if (Front is not { } w) return null;
			// Without a counts array, the run measures 0, 10, 100 and 1000 marks.
			List<int> counts = a!["counts"] is JsonArray list
				? list.Select(n => n!.GetValue<int>()).ToList()
				: [0, 10, 100, 1000];
			return w.MarksPerfForTests(counts);
		});
		TestControl.Register("recordingEditor.timelinePoint", a =>
		{
			if (Front is not { } w) return (JsonNode?)null;
			var timeline = w.Session.Editor.Timeline;
			// Row names other than zooms, marks and ruler fall back to the film row, as does a
			// missing row.
			var row = (string?)a!["row"] ?? "clips";
			var rect = row == "zooms" ? timeline.ZoomRow
				: row == "marks" ? timeline.MarksRow
				: row == "ruler" ? timeline.RulerRow : timeline.FilmRow;
			return (JsonNode)new JsonObject
			{
				// x is time t through the timeline's scale, and y is the middle of the chosen row.
				["x"] = timeline.Scale.X(a["t"]!.GetValue<double>()),
				["y"] = rect.MidY,
				// The whole timeline's size.
				["width"] = timeline.Width, ["height"] = timeline.Height,
			};
		});
		TestControl.Register("recordingEditor.gif", a =>
		{
			if (Front is not { } w) return JsonValue.Create(false);
			var editor = w.Session.Editor;
			// A missing on flag turns GIF export on. A missing fps keeps the current rate, and the
			// rate goes through GifOptions.Valid.
			editor.ExportsGif = a!["on"]?.GetValue<bool>() ?? true;
			editor.Gif = RecordingExporter.GifOptions.Valid(a["fps"]?.GetValue<double>() ?? editor.Gif.FrameRate);
			w.Refresh();
			w.SayWhatSaveWrites();
			var size = editor.GifSize;
			return (JsonNode)new JsonObject { ["width"] = size.Width, ["height"] = size.Height,
				["fps"] = editor.Gif.FrameRate, ["title"] = editor.Gif.Title };
		});
		// Writes the frame the engine drew to a PNG.
		TestControl.Register("recordingEditor.frame", a =>
		{
			if (Front is not { } w) return null;
			// Null while the engine has no output texture.
			if (w.Session.Engine.Output is not { } output) return null;
			// The output is read back, unpremultiplied and encoded as PNG, then written to the
			// path the test gives.
			var image = GraphicsDevice.Shared.ReadBack(output);
			IOFile.WriteAllBytes(a!["path"]!.GetValue<string>(),
				ImageCodec.EncodePng(WindowShot.Unpremultiplied(image), 1, null, null));
			return (JsonNode)new JsonObject
			{
				["width"] = image.Width, ["height"] = image.Height, ["time"] = w.Session.Editor.ShownTime,
			};
		});
		TestControl.Register("recordingEditor.save", _ =>
		{
			Front?.Session.Editor.OnSaveRequested?.Invoke();
			return (JsonNode?)JsonValue.Create(true);
		});
		TestControl.Register("recordingEditor.close", a =>
		{
			if (Front is not { } w) return JsonValue.Create(false);
			// With discard, the window closes at once without the save question. Otherwise Close
			// goes through the window's normal closing.
			if (a!["discard"]?.GetValue<bool>() ?? false) w.CloseNow();
			else w.Close();
			return (JsonNode)JsonValue.Create(true);
		});
		// Plays for a while and logs how many frames were drawn and how many waits there were.
		TestControl.Register("recordingEditor.measure", a =>
		{
			if (Front is not { } w) return null;
			// Defaults to three seconds.
			var seconds = a!["seconds"]?.GetValue<double>() ?? 3;
			var engine = w.Session.Engine;
			// The counters are snapshotted so the log reports only what this run drew and missed.
			var before = (engine.FramesDrawn, engine.FramesMissed);
			var start = System.Diagnostics.Stopwatch.StartNew();
			// Play starts only if the editor is stopped. The command answers true at once, and the
			// numbers appear in the log after the delay.
			if (!w.Session.Editor.IsPlaying) w.Session.TogglePlay();
			Task.Delay(TimeSpan.FromSeconds(seconds)).ContinueWith(_ =>
				AppController.Shared.UI.TryEnqueue(() =>
				{
					// Back on the UI thread, play stops only if it is still running. For example,
					// 180 frames in 3.00 s with 2 waits logs a rate of 60 frames a second.
					if (w.Session.Editor.IsPlaying) w.Session.TogglePlay();
					Log.Info("editor", $"measured {engine.FramesDrawn - before.FramesDrawn} frames " +
					                     $"in {start.Elapsed.TotalSeconds:F2} s ({engine.FramesMissed - before.FramesMissed} waits)");
				}));
			return (JsonNode)JsonValue.Create(true);
		});
		// Records the times the timeline is scrubbed to and the frames the engine then draws; a call with the
		// action "stop" stops recording and returns the log.
		TestControl.Register("recordingEditor.scrubLog", a =>
		{
			if (Front is not { } w) return null;
			// A stop returns the log but leaves s_scrubLog set. A second stop reports the same
			// lists again, with decoder counts up to that call. The result is null when no log was
			// started.
			if (a!["action"]?.GetValue<string>() == "stop") return s_scrubLog?.Stop();
			// Any previous log is stopped first, so its hooks are undone before new ones wrap the
			// timeline.
			s_scrubLog?.Stop();
			s_scrubLog = new ScrubLog(w.Session);
			return JsonValue.Create(true);
		});
		TestControl.Register("recordingEditor.do", a =>
		{
			if (Front is not { } w) return JsonValue.Create(false);
			var model = w.Session.Model;
			var editor = w.Session.Editor;
			// These helpers read their fields only when called, so each action needs just the
			// arguments it uses. A missing one throws.
			double T() => a["t"]!.GetValue<double>();
			CGPoint At(string key) =>
				new(a[key]![0]!.GetValue<double>(), a[key]![1]!.GetValue<double>());
			int? Index() => a!["index"]?.GetValue<int?>();
			var ok = true;
			switch (a!["action"]!.GetValue<string>())
			{
				// Only split, addZoom and addSlowMo set ok from their result; every other action
				// leaves it true.
				case "split": ok = model.Split(T()); break;
				case "clipSpeed":
					// A missing index selects clip 0, and an index out of range throws.
					model.ClipSelection = model.Edit.Clips[Index().GetValueOrDefault()].Id;
					var speed = a["speed"]!.GetValue<double>();
					model.ChangeSelectedClip((ref Clip c) => c.Speed = speed);
					break;
				case "clearZooms":
					// Copied first because each delete changes Zooms; each zoom is selected and
					// then deleted.
					foreach (var z in model.Edit.Zooms.ToList())
					{
						model.Selection = z.Id; model.DeleteSelectedZoom();
					}
					break;
				case "addZoom": ok = model.AddZoom(T()); break;
				case "selectZoom":
					{
						// A missing index clears the selection.
						model.Selection = Index() is { } i ? model.Edit.Zooms[i].Id : null;
						break;
					}
				case "addSlowMo": ok = model.AddSlowMo(T()); break;
				case "selectSlowMo":
					{
						model.SlowMoSelection = Index() is { } i ? model.Edit.SlowMos[i].Id : null;
						break;
					}
				case "selectClip":
					{
						model.ClipSelection = Index() is { } i ? model.Edit.Clips[i].Id : null;
						break;
					}
				case "tab":
					editor.Inspector.Select(Enum.Parse<RecordingInspector.Tab>(a!["tab"]!.GetValue<string>(), true));
					break;
				case "hover":
					editor.Timeline.MouseMoved(new CGPoint(a!["x"]!.GetValue<double>(), a["y"]!.GetValue<double>()));
					break;
				case "frame":
					{
						var on = a!["on"]?.GetValue<bool>() ?? true;
						// A missing showcase keeps the current one, and on defaults to true.
						var showcase = a["showcase"]?.GetValue<string>() is { } raw
							? FrameSettings.ShowcaseFromRaw(raw) : null;
						model.Change((ref RecordingEdit e) =>
						{
							e.Frame = e.Frame with { Enabled = on, Showcase = showcase ?? e.Frame.Showcase };
						});
						break;
					}
				case "webcam":
					model.Change((ref RecordingEdit edit) =>
					{
						// Without a webcam overlay the change does nothing. Otherwise each field
						// given is applied and the others are kept.
						if (edit.Webcam is not { } o) return;
						if (a["shape"]?.GetValue<string>() is { } shape)
							o = o with { Shape = Enum.Parse<WebcamShape>(shape, true) };
						if (a["corner"] is { } corner)
							o = o with { Corner = corner.GetValue<string>() is { } raw ? Enum.Parse<WebcamCorner>(raw, true) : null };
						if (a["center"] is JsonArray c)
							o = o with { Center = new(c[0]!.GetValue<double>(), c[1]!.GetValue<double>()) };
						if (a["size"] is { } size) o = o with { Size = size.GetValue<double>() };
						if (a["ring"] is { } border) o = o with { Border = border.GetValue<bool>() };
						if (a["shadow"] is { } shadow) o = o with { Shadow = shadow.GetValue<bool>() };
						if (a["mirrored"] is { } mirrored) o = o with { Mirrored = mirrored.GetValue<bool>() };
						if (a["visible"] is { } visible) o = o with { Visible = visible.GetValue<bool>() };
						if (a["glide"] is { } glide) o = o with { Glide = glide.GetValue<double>() };
						// Each keyframe is an array of four numbers. The first and last go in as
						// given, the middle two make the point, and the constructor's second
						// argument is null.
						if (a["keyframes"] is JsonArray keys)
							o = o with
							{
								Keyframes = keys.Select(k => k!.AsArray())
									.Select(k => new WebcamKeyframe(k[0]!.GetValue<double>(), null,
										new(k[1]!.GetValue<double>(), k[2]!.GetValue<double>()),
										k[3]!.GetValue<double>())).ToValueArray()
							};
						edit.Webcam = o;
					});
					break;
				case "webcamHover": w.ShowWebcamHover(a!["on"]?.GetValue<bool>() ?? true); break;
				case "pointer":
					model.Change((ref RecordingEdit edit) =>
					{
						// The style is read into a local, changed field by field and written back
						// whole.
						var style = edit.Pointer;
						if (a["hidden"] is { } hidden) style.Hidden = hidden.GetValue<bool>();
						if (a["size"] is { } size) style.Size = size.GetValue<double>();
						if (a["smoothing"] is { } smoothing) style.Smoothing = smoothing.GetValue<double>();
						if (a["hidesWhenIdle"] is { } idle) style.HidesWhenIdle = idle.GetValue<bool>();
						if (a["clickEffect"] is { } click) style.ClickEffect = click.GetValue<bool>();
						if (a["clickRipple"] is { } ripple) style.ClickRipple = ripple.GetValue<bool>();
						if (a["alwaysArrow"] is { } arrow) style.AlwaysArrow = arrow.GetValue<bool>();
						edit.Pointer = style;
						if (a["motionBlur"] is { } blur) edit.MotionBlur = blur.GetValue<double>();
					});
					break;
				case "beginCrop": editor.BeginCrop(); break;
				case "cropAspect": editor.SetCropAspect(Enum.Parse<CropAspect>(a!["aspect"]!.GetValue<string>(), true)); break;
				case "applyCrop": editor.ApplyCrop(); break;
				case "savingLook": w.ShowSavingLook(a!["progress"]?.GetValue<double>()); break;
				case "draw": editor.ToggleDrawing(); break;
				case "drawDrag":
					{
						// A drag on the drawing board, with the tool the test names.
						var from = a["from"]!.AsArray();
						var to = a["to"]!.AsArray();
						w.DragOnDrawingForTests(
							a["tool"]?.GetValue<string>() is { } raw ? Overlay.Scratch.ScratchTools.FromRaw(raw) : null,
							new(from[0]!.GetValue<double>(), from[1]!.GetValue<double>()),
							new(to[0]!.GetValue<double>(), to[1]!.GetValue<double>()));
						break;
					}
				case "drawPress":
					w.PressOnDrawingForTests(
						a["tool"]?.GetValue<string>() is { } pressed ? Overlay.Scratch.ScratchTools.FromRaw(pressed) : null,
						At("at"));
					break;
				case "drawMove": w.MoveOnDrawingForTests(At("at")); break;
				case "drawRelease": w.ReleaseOnDrawingForTests(At("at")); break;
				case "drawType": w.TypeOnDrawingForTests(a!["text"]!.GetValue<string>()); break;
				case "marks":
					{
						// Marks given as JSON.
						var marks = a!["marks"]!.AsArray().Select(VideoMark.FromJson).ToList();
						model.Change((ref RecordingEdit edit) => edit.Marks = marks.ToValueArray());
						break;
					}
				case "marksDemo":
					{
						var set = a!["set"]?.GetValue<string>() ?? "many";
						var demo = MarksDemo(set, a["n"]?.GetValue<int>() ?? 80);
						model.Change((ref RecordingEdit edit) => edit.Marks = demo.ToValueArray());
						break;
					}
				// end scrolls to the full scroll range; otherwise the offset is y, or 0.
				case "scrollMarks": editor.Timeline.ScrollMarks(a!["end"]?.GetValue<bool>() ?? false ? editor.Timeline.MarksScrollRange : a["y"]?.GetValue<double>() ?? 0); break;
				case "resizeMarks":
					{
						// The handle's drag itself, straight to the height the test asks for.
						editor.Timeline.BeginResizingMarks();
						// The height is h if given, otherwise double.MaxValue when max is set,
						// otherwise 79. Begin and End bracket the resize the way a real drag
						// would.
						editor.Timeline.ResizeMarksRow(a!["h"]?.GetValue<double>() ?? (a["max"]?.GetValue<bool>() ?? false ? double.MaxValue : 79));
						editor.Timeline.EndResizingMarks();
						break;
					}
				case "marksMany":
					{
						// n defaults to 100 marks, spread over the model's duration.
						var many = MarksSpread(a!["n"]?.GetValue<int>() ?? 100, model.Duration).ToList();
						model.Change((ref RecordingEdit edit) => edit.Marks = many.ToValueArray());
						break;
					}
				case "splitter": w.DragSplitterForTests(a!["phase"]?.GetValue<string>() ?? "move", a["dy"]?.GetValue<double>() ?? 0); break;
				case "pickMarks":
					var number = a!["step"]?.GetValue<string>();
					// Picks the step marks whose text equals step, such as "2". Without a step,
					// the set comes out empty.
					editor.Timeline.PickedMarks = model.Edit.Marks
						.Where(k => number != null && k.Item.Kind == ScratchKind.Step && k.Item.Text == number)
						.Select(k => k.Id).ToHashSet();
					break;
				// An unknown action answers false without replanning or redrawing.
				default: return JsonValue.Create(false);
			}
			// After every command the session replans and the window redraws.
			w.Session.PlanChanged();
			w.Refresh();
			return (JsonNode)JsonValue.Create(ok);
		});
		// Reports both models' status and whether interpolation is supported. With run set, it
		// also times one interpolation and one mask on generated pictures.
		TestControl.Register("recordingEditor.ml", a =>
		{
			var comparison = new JsonObject
			{
				["interpolation"] = Media.Ml.FrameInterpolation.Status,
				["segmentation"] = Media.Ml.PersonSegmentation.Status,
				["supported"] = Clap.Core.FrameInterpolator.IsSupported,
			};
			if (a!["run"]?.GetValue<bool>() ?? false)
			{
				// Two test pictures: a ramp in blue and one in green.
				const int size = 256;
				var from = new BgraImage(size, size);
				var to = new BgraImage(size, size);
				for (var i = 0; i < from.Pixels.Length; i += 4)
				{
					// i / 4 is the pixel index, so in a 256-wide picture each row ramps from 0 to
					// 255 across. Pixel 300 (row 1, column 44) gets 44. Alpha is set to 255 in
					// both pictures.
					from.Pixels[i] = (byte)((i / 4) % 256); from.Pixels[i + 3] = 255;
					to.Pixels[i + 1] = (byte)((i / 4) % 256); to.Pixels[i + 3] = 255;
				}
				var clock = System.Diagnostics.Stopwatch.StartNew();
				var frame = Media.Ml.FrameInterpolation.Shared?.Interpolate(from, to, 0.5);
				// interpolated is true only for a 256×256 result; a missing model gives null and
				// so false.
				comparison["interpolated"] = frame is { Width: size, Height: size };
				comparison["interpolationMs"] = clock.Elapsed.TotalMilliseconds;
				clock.Restart();
				var masked = Media.Ml.PersonSegmentation.Shared?.Mask(from, false);
				// masked needs a non-empty result.
				comparison["masked"] = masked is { Length: > 0 };
				comparison["segmentationMs"] = clock.Elapsed.TotalMilliseconds;
			}
			return (JsonNode)comparison;
		});
		Log.Info("editor", "test commands registered");
	}

	/// <summary>A point given as a two-number JSON array, or none.</summary>
	internal static CGPoint? PointOf(JsonNode? node) =>
		node is JsonArray a ? new CGPoint(a[0]!.GetValue<double>(), a[1]!.GetValue<double>()) : null;

	/// <summary>Marks spread over the project, the kinds taking turns.</summary>
	public static List<VideoMark> MarksSpread(int n, double seconds)
	{
		// The eight kinds repeat in this order, so mark i has kind number i mod 8.
		ScratchKind[] kinds = [ScratchKind.Blur, ScratchKind.Line, ScratchKind.Text, ScratchKind.Step,
			ScratchKind.Rectangle, ScratchKind.Bubble, ScratchKind.Sticky, ScratchKind.Pen];
		var marks = new List<VideoMark>(n);
		for (var i = 0; i < n; i++)
		{
			var kind = kinds[i % kinds.Length];
			// Multiplication binds before %, so x = 10 + (37i mod 260) lies in 10–269 and y in
			// 10–149. For i = 8 that gives a Blur at (46, 14).
			var x = 10 + i * 37 % 260;
			var y = 10 + i * 53 % 140;
			var item = kind switch
			{
				ScratchKind.Line => new ScratchItem(ScratchKind.Line, [new(x, y, 0.5), new(x + 40, y + 20, 0.5)]),
				ScratchKind.Pen => new ScratchItem(ScratchKind.Pen,
					[.. Enumerable.Range(0, 6).Select(k => new ScratchPoint(x + k * 5, y + k % 2 * 6, 0.5))]),
				ScratchKind.Text => new ScratchItem(ScratchKind.Text, box: new(x, y, 60, 18), text: $"Note {i}"),
				_ => new ScratchItem(kind, box: new(x, y, 30, 20)),
			};
			// Starts are spaced evenly over the duration less three seconds, and each mark lasts
			// three seconds. With n = 100 over 13 s, mark 50 runs from 5.0 to 8.0. The 0.01 floor
			// keeps starts apart for videos of three seconds or less.
			var at = i * Math.Max(0.01, seconds - 3) / Math.Max(n, 1);
			marks.Add(new(item, at, at + 3));
		}
		return marks;
	}

	/// <summary>Demo marks for a test set: none, one (three marks), deep (a grid of many) or the default mix.</summary>

	private static List<VideoMark> MarksDemo(string set, int n = 80) => set switch
	{
		"none" => [],
		"deep" => Enumerable.Range(0, n).Select(ManyMark).ToList(),
		// Three marks, the last after the first two.
		"one" =>
		[
			Drawn(ScratchKind.Line, late: 4), Drawn(ScratchKind.Text, "Click Export", late: 4),
			Drawn(ScratchKind.Blur, early: 5, late: 8),
		],
		// Eight marks of the common kinds, overlapping in time.
		_ => [
			Drawn(ScratchKind.Sticky, early: 0, late: 12), Drawn(ScratchKind.Line),
			Drawn(ScratchKind.Text, "Click Export"),
			Drawn(ScratchKind.Step, "1", 1.5, 5),
			Drawn(ScratchKind.Step, "2", 5.5, 9),
			Drawn(ScratchKind.Blur, early: 3, late: 6.5),
			Drawn(ScratchKind.Text, "Then Share", 7, 10.5),
			Drawn(ScratchKind.Line, early: 8, late: 11),
		],
	};

	/// A mark with one drawn item of the kind, placed on a demo canvas.
	private static VideoMark Drawn(ScratchKind kind, string text = "", double early = 1, double late = 4)
	{
		// The editor starts with no items and is only used to fit the text mark through Fitted.
		var editor = new Overlay.Scratch.ScratchEditor([], Overlay.Scratch.DWriteScratchFonts.Shared);
		var red = new ScratchColor(0xFF453A, 1);
		ScratchItem item;
		switch (kind)
		{
			case ScratchKind.Line:
				item = new ScratchItem(ScratchKind.Line, [new(140, 90, 0.5), new(300, 180, 0.5)], default, 0, null, "", -24);
				item.Style.Color = red;
				item.Style.Size = ScratchSize.L;
				item.Style.EndHead = ScratchHead.Arrow;
				break;
			case ScratchKind.Text:
				// The box starts with zero width, and the item Fitted returns is the one used.
				item = new ScratchItem(ScratchKind.Text, box: new(60, 50, 0, 36), text: text);
				item.Style.Color = red;
				item.Style.Size = ScratchSize.Xl;
				item.Style.TextLook = ScratchTextLook.Plain;
				item = editor.Fitted(item);
				break;
			case ScratchKind.Step:
				// The step's box comes from ScratchSteps, for that point and size.
				item = new ScratchItem(ScratchKind.Step, box: ScratchSteps.Box(new(330, 200), ScratchSize.L), text: text);
				item.Style.Color = red;
				break;
			default:
				item = new ScratchItem(kind, box: new(300, 170, 120, 60));
				item.Style.Color = new(0xFFD60A, 1);
				item.Style.Size = ScratchSize.L;
				break;
		}
		// early and late become the mark's start and end; the defaults give 1 to 4 s.
		return new(item, early, late);
	}
	private static VideoMark ManyMark(int i)
	{
		// Yellow boxes in a grid over the canvas.
		var item = new ScratchItem(ScratchKind.Blur, box: new(40 + i % 10 * 52, 40 + i / 10 % 6 * 44, 40, 32));
		item.Style.Color = new(0xFFD60A, 1);
		// Ten columns 52 apart and six rows 44 apart, repeating after 60 marks. Mark 23 sits at
		// (196, 128) and starts at 0.96 s; every mark ends at 8 s.
		return new(item, 0.5 + i * 0.02, 8);
	}

	/// <summary>What the state test command reports of an editor window.</summary>
	private static JsonObject State(RecordingEditorWindow w)
	{
		var session = w.Session;
		var editor = session.Editor;
		var edit = session.Model.Edit;
		var engine = session.Engine;
		var position = w.AppWindow.Position;
		var size = w.AppWindow.Size;
		return new JsonObject
		{
			["open"] = true,
			["hwnd"] = w.Hwnd.ToString(),
			["typing"] = w.IsTyping,
			["x"] = position.X, ["y"] = position.Y,
			["width"] = size.Width, ["height"] = size.Height,
			["title"] = session.Document.Title,
			["subtitle"] = editor.Subtitle,
			["file"] = session.Document.File,
			["time"] = editor.ShownTime,
			["timeText"] = editor.TimeText,
			["length"] = edit.Length,
			["playing"] = editor.IsPlaying,
			["rate"] = engine.Rate,
			["looping"] = editor.IsLooping,
			["cropping"] = editor.IsCropping,
			["drawing"] = editor.IsDrawing,
			["marks"] = new JsonArray(edit.Marks.Select(k => (JsonNode)new JsonObject
			{
				// lineEnd is null for an item with at most one point. Further down, board is null
				// while the drawing layer isn't visible.
				["kind"] = SwiftRawValue.Of(k.Item.Kind),
				["start"] = k.Start, ["end"] = k.End,
				["box"] = new JsonArray(k.Item.Box.X, k.Item.Box.Y, k.Item.Box.Width, k.Item.Box.Height),
				["lineEnd"] = k.Item.Points.Length <= 1 ? null : new JsonArray(k.Item.LineEnd.X, k.Item.LineEnd.Y),
				["text"] = k.Item.Text,
			}).ToArray()),
			["board"] = w.DrawingLayer.Visibility != Microsoft.UI.Xaml.Visibility.Visible ? null : new JsonObject
			{
				["items"] = w.Drawing.Editor.Items.Count,
				["tool"] = w.Drawing.Tool.ToString(),
				["zoom"] = w.Drawing.Canvas.Zoom,
				["origin"] = new JsonArray(w.Drawing.Canvas.Origin.X, w.Drawing.Canvas.Origin.Y),
				["picture"] = new JsonArray(w.Drawing.PictureWorld.X, w.Drawing.PictureWorld.Y,
					w.Drawing.PictureWorld.Width, w.Drawing.PictureWorld.Height),
				["dock"] = new JsonArray(w.Drawing.Chrome.Dock.Frame.X, w.Drawing.Chrome.Dock.Frame.Y,
					w.Drawing.Chrome.Dock.Frame.Width, w.Drawing.Chrome.Dock.Frame.Height),
				["layer"] = new JsonArray(w.DrawingLayer.ActualWidth, w.DrawingLayer.ActualHeight),
				["typing"] = w.Drawing.Text.IsEditing,
				["picked"] = w.Drawing.Editor.Selection.Count,
			},
			["pickedMarks"] = editor.Timeline.PickedMarks.Count,
			["saveSays"] = w.SaysShown is { } says ? new JsonArray(says.Item1, says.Item2) : null,
			["timeline"] = new JsonObject
			{
				["width"] = editor.Timeline.Width, ["height"] = editor.Timeline.Height,
				["wanted"] = editor.Timeline.WantedHeight,
				["marksRow"] = editor.Timeline.MarksRow.Height,
				["lanes"] = editor.Timeline.MarkLaneCount,
				["marksScroll"] = editor.Timeline.MarksScroll,
				["marksScrollRange"] = editor.Timeline.MarksScrollRange,
				["marksRowSize"] = editor.Timeline.MarksRowSize,
				["marksRowLimit"] = editor.Timeline.MarksRowLimit,
				["knob"] = editor.Timeline.MarksKnobShown,
				["view"] = w.TimelineHeight,
				["resizing"] = editor.Timeline.IsResizingMarks,
				["splitter"] = w.SplitterShown,
				["panelTop"] = w.TimelinePanelTop,
				["previewHeight"] = w.PreviewHeight,
				["snapGuide"] = editor.Timeline.SnapGuide,
				["floating"] = editor.Timeline.MarksFloating,
				["landings"] = editor.Timeline.LandingOutlines().Count,
				["animating"] = editor.Timeline.IsAnimating,
			},
			["markBars"] = new JsonArray(editor.Timeline.VisibleMarkBars().Select(bar => (JsonNode)new JsonObject
			{
				// Each visible bar gives its mark in Item1 and its rectangle in Item3, reported by
				// centre and width.
				["label"] = RecordingTimeline.MarkLabel(bar.Item1),
				["x"] = bar.Item3.MidX, ["y"] = bar.Item3.MidY, ["width"] = bar.Item3.Width,
				["id"] = bar.Item1.Id.ToString(),
				["lane"] = editor.Timeline.LaneOf(bar.Item1.Id),
				["start"] = bar.Item1.Start, ["end"] = bar.Item1.End,
			}).ToArray()),
			["saving"] = session.IsSaving,
			["unsaved"] = session.Model.HasUnsavedChanges,
			["shows"] = engine.ShowsCurrent,
			["renderWidth"] = session.RenderSize.Width,
			["renderHeight"] = session.RenderSize.Height,
			["framesDrawn"] = engine.FramesDrawn,
			["framesMissed"] = engine.FramesMissed,
			["clips"] = new JsonArray(edit.Clips.Select(c => (JsonNode)new JsonObject
			{
				["start"] = c.Start, ["end"] = c.End, ["speed"] = c.Speed, ["muted"] = c.Muted,
			}).ToArray()),
			["zooms"] = new JsonArray(edit.Zooms.Select(z => (JsonNode)new JsonObject
			{
				["start"] = z.Start, ["end"] = z.End, ["scale"] = z.Scale,
			}).ToArray()),
			["slowMos"] = new JsonArray(edit.SlowMos.Select(z => (JsonNode)new JsonObject
			{
				["start"] = z.Start, ["end"] = z.End, ["speed"] = z.Speed,
			}).ToArray()),
			["crop"] = edit.Crop is { } crop ? new JsonArray(crop.X, crop.Y, crop.Width, crop.Height) : null,
			["shape"] = VideoShapes.RawValue(edit.Shape),
			["frame"] = edit.Frame.Enabled,
			["tab"] = RecordingInspector.Title(editor.Inspector.CurrentTab),
			["canUndo"] = session.Model.CanUndo,
			["lastSave"] = session.LastSave is { } last
				? new JsonObject { ["seconds"] = last.Item1.TotalSeconds, ["frames"] = last.Item2 }
				: null,
		};
	}

	/// <summary>What the scrub log is read from — the editor's own scrub handler and the frames the engine draws
	/// with, each stamped on one clock — and what it counted meanwhile: seeks, decodes, decode time.</summary>
	private sealed class ScrubLog
	{
		/// <summary>
		/// Scrubs in the order the timeline callback fires. Both lists use Stopwatch timestamps, so
		/// the gap between a scrub and the frame drawn after it can be read off directly.
		/// </summary>
		private readonly List<(long Ticks, double Time)> _scrubs = [];
		/// <summary>
		/// A concurrent queue, so FrameDrawn can add frames from any thread while Stop reads them.
		/// </summary>
		private readonly System.Collections.Concurrent.ConcurrentQueue<(long Ticks, double Time)> _frames = new();
		private readonly EditorSession _session;
		private readonly Action<double>? _onScrub;
		/// <summary>
		/// The decoder counters when the log began; Stop reports the difference from them.
		/// </summary>
		private readonly (long Seeks, long Decoded, TimeSpan Time) _decoder;
		private bool _stopped;

		public ScrubLog(EditorSession session)
		{
			_session = session;
			var timeline = session.Editor.Timeline;
			// The previous handler is kept so the wrapper can still call it and Stop can put it
			// back.
			_onScrub = timeline.OnScrub;
			timeline.OnScrub = t =>
			{
				_scrubs.Add((System.Diagnostics.Stopwatch.GetTimestamp(), t));
				_onScrub?.Invoke(t);
			};
			session.Engine.FrameDrawn += Drawn;
			_decoder = Decoder();
		}

		private void Drawn(double t) => _frames.Enqueue((System.Diagnostics.Stopwatch.GetTimestamp(), t));

		private (long Seeks, long Decoded, TimeSpan Time) Decoder()
		{
			// Reads the main source's seek count, decoded-frame count and decode time together.
			var stream = _session.Engine.Sources.Main;
			return (stream.Seeks, stream.FramesDecoded, stream.DecodeTime);
		}

		/// <summary>
		/// Unhooks only once, even when called again. It then reports both lists and the decoder
		/// counts gained since the log began; for example, 40 seeks at the start and 52 now gives
		/// 12.
		/// </summary>
		public JsonObject Stop()
		{
			if (!_stopped)
			{
				_stopped = true;
				_session.Editor.Timeline.OnScrub = _onScrub;
				_session.Engine.FrameDrawn -= Drawn;
			}
			var now = Decoder();
			return new JsonObject
			{
				["scrubs"] = Pairs(_scrubs), ["frames"] = Pairs(_frames),
				["seeks"] = now.Seeks - _decoder.Seeks, ["decoded"] = now.Decoded - _decoder.Decoded,
				["decodeMs"] = (now.Time - _decoder.Time).TotalMilliseconds,
			};
		}

		/// <summary>Each stamp and time as a two-number array.</summary>
		internal static JsonArray Pairs(IEnumerable<(long Ticks, double Time)> items) =>
			new(items.Select(x => (JsonNode)new JsonArray(x.Ticks, x.Time)).ToArray());
	}
}
