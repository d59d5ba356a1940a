using Vortice.Direct3D11;
using Vortice.Mathematics;
using Clap.Core;
using Clap.Media.Recording;
using Clap.Platform;

namespace Clap.Media.Camera;

/// <summary>One camera's part of a recording: the capture itself, the burner drawing it into the video,
/// the file for the area it covers, the writer the recording goes to and the clock its pictures are timed
/// by. Everything here is read and written under one gate, since the capture's frames arrive on a thread
/// of their own.</summary>
public sealed class RecordingCamera : IDisposable
{
	readonly Action<CameraEvent> _report;
	WebcamCapture? _capture;
	WebcamBurner? _burner;
	BeneathWriter? _beneath;
	ScreenRecordingWriter? _writer;
	Func<long, long?>? _clock;

	/// <summary>The answer of <see cref="Start"/>'s request for frames: whether the source delivered
	/// anything at all.</summary>
	Task<bool>? _started;

	readonly Lock _gate = new();

	RecordingCamera(WebcamCapture capture, WebcamStyle style, Action<CameraEvent> report)
	{
		_capture = capture;
		_report = report;
		Name = capture.Source.Name;
		Style = style;
		Format = capture.Format;
		// Lost can fire after a deliberate stop; the IsRunning check keeps that from being
		// reported as a loss, and StopCapture clears the capture so a second Lost is ignored too.
		capture.Lost += why =>
		{
			if (!IsRunning) return;
			StopCapture();
			report(new CameraEvent.Lost(why));
		};
	}

	/// <summary>The camera's name, as its source gives it.</summary>
	public string Name { get; }

	public WebcamStyle Style { get; }

	public WebcamFormat Format { get; }

	/// <summary>Whether it's capturing.</summary>
	public bool IsRunning { get { lock (_gate) return _capture is not null; } }

	/// <summary>The burner drawing the webcam into the video, when there is one.</summary>
	public WebcamBurner? Burner { get { lock (_gate) return _burner; } }

	/// <summary>Opens the camera, without turning its frames on, and waits for that synchronously. A camera
	/// that can't be opened is reported and gives null.</summary>
	public static RecordingCamera? Open(ICameraSource source, WebcamStyle style, int width, int height, Action<CameraEvent> report)
	{
		var capture = new WebcamCapture(source);
		try
		{
			// Blocks the caller until the open finishes, so the camera is either fully opened or
			// reported before anything else uses it.
			capture.OpenAsync(width, height).GetAwaiter().GetResult();
			return new RecordingCamera(capture, style, report);
		}
		catch (UnauthorizedAccessException)
		{
			Log.Error("recorder", "no camera: Windows' camera privacy keeps Clap from it");
			// The capture is released here because no RecordingCamera exists yet to own it.
			capture.Dispose();
			report(new CameraEvent.Denied());
			return null;
		}
		catch (Exception inside)
		{
			Log.Error("recorder", $"no camera: {inside.Message}");
			capture.Dispose();
			report(new CameraEvent.Failed(inside.Message));
			return null;
		}
	}

	/// <summary>Asks for its frames; <see cref="WaitForStart"/> waits for the answer.</summary>
	public void Start()
	{
		// The capture, read once and reported before the start is asked for
		WebcamCapture? capture;
		lock (_gate)
		{
			if (_capture is null) return;
			capture = _capture;
		}
		// Started is reported outside the gate, before frames are asked for, so the report runs
		// under no lock.
		_report(new CameraEvent.Started(capture));
		_started = capture.StartAsync();
	}

	/// <summary>Hooks the camera up to the writer the recording is made through: with <paramref name="burnIn"/>
	/// a burner draws the webcam into the video and the area it covers goes to a file of its own, and every
	/// camera picture is then timed by <paramref name="clock"/> and appended to the writer.</summary>
	/// <param name="appended">Hears every burnt frame after it was handed on.</param>
	/// <param name="next">Takes the burnt frames in place of the writer's video when given.</param>
	public void Attach(ScreenRecordingWriter writer, RecordingProject project, int width, int height, int frameRate,
		int bitrate, Func<long, long?>? clock, Action<ID3D11Texture2D, RectI, long> appended, bool burnIn = true,
		Action<ID3D11Texture2D, RectI, long>? next = null)
	{
		WebcamCapture? capture;
		lock (_gate)
		{
			capture = _capture;
			if (capture is null) return;
			_writer = writer;
			_clock = clock;
			// The burner is only kept when its covered-area file could be created; otherwise it's
			// released and the webcam is still appended unburnt.
			if (burnIn && WebcamBurner.Create(Style, width, height) is { } burner)
			{
				var beneathArea = burner.BeneathFromTop;
				// The covered area gets a bitrate of its own, worked out from its size against the
				// full video's width, height and bitrate.
				var beneathBitrate = BeneathWriter.Bitrate((int)beneathArea.Width, (int)beneathArea.Height,
					width, height, bitrate);
				_beneath = BeneathWriter.Create(project.PatchPath, project.PartialPatchPath,
					(int)beneathArea.Width, (int)beneathArea.Height, frameRate, beneathBitrate);
				if (_beneath is { } beneath)
				{
					_burner = burner;
					burner.OnFrame = (frame, crop, time, below) =>
					{
						// With next given, burnt frames go there instead of the writer's video;
						// appended still hears every frame either way.
						if (next is not null) next(frame, crop, time);
						else writer.AppendVideo(frame, crop, time);
						if (below is not null) beneath.Append(below, time, writer.StartTime);
						appended(frame, crop, time);
					};
				}
				else burner.Dispose();
			}
			// Hooked up last, inside the gate, so no frame arrives before the writer, clock and
			// burner are in place.
			capture.OnFrame = CameraFrame;
		}
	}

	void CameraFrame(ID3D11Texture2D picture, long time)
	{
		// One read of the burner, the writer, the clock
		WebcamBurner? burner;
		ScreenRecordingWriter? writer;
		Func<long, long?>? clock;
		// Taken as one snapshot under the gate, then used outside it, so burning and appending
		// never hold the lock against the capture's thread.
		lock (_gate)
		{
			var current = _burner;
			var recording = _writer;
			clock = _clock;
			writer = recording;
			burner = current;
		}
		if (writer is null) return;
		// A picture the recording's clock doesn't count isn't wanted
		if (clock?.Invoke(time) is not { } at) return;
		burner?.CameraFrame(picture, at);
		// The whole camera picture is appended, its crop always the full format size.
		writer.AppendWebcam(picture, new RectI(0, 0, Format.Width, Format.Height), at);
	}

	/// <summary>Waits for the answer of <see cref="Start"/>: whether the camera is delivering pictures at
	/// all. A camera that isn't is stopped here, its webcam track abandoned and reported.</summary>
	public bool WaitForStart()
	{
		// Blocks until the start is answered; without a Start there is no answer and it counts as
		// not delivering.
		var delivering = _started?.GetAwaiter().GetResult() ?? false;
		// A camera lost or stopped while waiting has already been dealt with, so nothing more is
		// reported.
		if (!IsRunning) return false;
		if (delivering) return true;

		Log.Error("recorder", $"the camera didn't deliver a frame in {4d} s");
		StopCapture();
		lock (_gate)
			_writer?.AbandonWebcam();
		_report(new CameraEvent.NoFrame());
		return false;
	}

	/// <summary>Ends what Start turned on: the capture's frames are unhooked, the burner stops drawing, and
	/// the capture is stopped and released. Blocks until that's done.</summary>
	public void StopCapture()
	{
		// Unhooks first so frames stop reaching the burner
		WebcamCapture? capture;
		WebcamBurner? burner;
		lock (_gate)
		{
			capture = _capture;
			// Clearing the capture under the gate makes a second call, or Lost racing this one,
			// find nothing and return.
			_capture = null;
			burner = _burner;
		}
		if (capture is null) return;
		// Frames are unhooked before the burner stops and the capture stops, so no late frame
		// reaches a stopped burner.
		capture.OnFrame = null;
		capture.OnPicture = null;
		burner?.StopDrawing();
		capture.Stop();
		capture.Dispose();
	}

	/// <summary>Flushes the burner, when there is one.</summary>
	public void Flush() => Burner?.Flush();

	/// <summary>Cuts the file of the area the camera covers at <paramref name="time"/>.</summary>
	public void Cut(long time)
	{
		lock (_gate)
		{
			if (_beneath is null) return;
			_beneath.Cut(time);
		}
	}

	/// <summary>Finishes the file of the area the camera covers, deleting it when the camera was never drawn,
	/// and gives the webcam's details for the recording along with whether it was drawn at all.</summary>
	public (RecordingProject.Info.WebcamInfo Info, bool Active) Finish(ScreenRecordingWriter writer, long end)
	{
		BeneathWriter? beneath;
		WebcamBurner? burner;
		lock (_gate)
		{
			beneath = _beneath;
			burner = _burner;
		}
		var video = beneath?.Finish(end);
		// Counts as active only when the file was finished and at least one frame was drawn; a
		// file with nothing drawn is deleted.
		var active = video is not null && burner is { FramesDrawn: > 0 };
		if (!active && video is not null) TryDelete(video);
		Log.Info("recorder",
			$"camera drawn into {burner?.FramesDrawn ?? 0} frames, {burner?.FramesMade ?? 0} more made while the screen was still");
		return (new RecordingProject.Info.WebcamInfo(
			writer.WebcamStart,
			0,
			Name,
			active ? Style : null,
			active ? new RecordingProject.Info.WebcamInfo.Area(burner!.BeneathFromTop) : null), active);
	}

	static void TryDelete(string path)
	{
		try { File.Delete(path); }
		catch (Exception inside) when (inside is IOException or UnauthorizedAccessException) { }
	}

	/// <summary>Ends the capture if it's still on, cancels the file of the covered area if it wasn't
	/// finished, and releases the burner.</summary>
	public void Dispose()
	{
		StopCapture();
		BeneathWriter? beneath;
		WebcamBurner? burner;
		lock (_gate)
		{
			beneath = _beneath;
			burner = _burner;
			_beneath = null;
			_burner = null;
		}
		// Cancel is applied whether or not Finish ran, since the writer is always held until here.
		beneath?.Cancel();
		burner?.Dispose();
	}
}
