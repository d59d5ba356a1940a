/*
 * Exports an edited recording to an MP4 or a GIF. It opens frame streams for the main video and
 * any webcam, beneath and pointer-patch files, then builds a sequence composition that maps each
 * output tick to a source time. It draws every output frame with a renderer and hands it to the
 * chosen writer. For MP4, sound chunks are written alongside so that sound stays about half a
 * second ahead of the frames. A volatile cancel flag is checked between steps and turned into a
 * Cancelled failure, and a finally block disposes everything and deletes the temporary output
 * unless it was placed.
 */
namespace Clap.Media.Editing;

using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Core.Mp4;
using Clap.Media.Playback;
using Clap.Platform;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.Mathematics;

// Exports an edited recording: draws its edited timeline once for every output frame and lets
// the encoder stream it out.
public sealed class RecordingExport
{
	private readonly RecordingExporter.Job _job;
	/// <summary>
	/// Volatile so that a Cancel from another thread is seen by the frame loop and by the callbacks
	/// given to EditedSound and VideoExportWriter.Finish.
	/// </summary>
	private volatile bool _cancelled;
	/// <summary>
	/// These four fields are running totals of Stopwatch ticks for waiting on frames, drawing,
	/// encoding and sound; Spent converts them to seconds.
	/// </summary>
	private long _waiting;
	private long _drawing;
	private long _encoding;
	private long _sounding;

	public Action<double>? OnProgress { get; set; }

	/// <summary>
	/// Receives the two cleaned frames and the blend phase and returns a new texture; Draw disposes
	/// that texture after each render.
	/// </summary>
	public Func<ID3D11Texture2D, ID3D11Texture2D, double, ID3D11Texture2D>? Interpolate { get; set; }

	/// <summary>
	/// Receives the webcam texture and its frame time; a failure is logged and the frame is drawn
	/// without a mask.
	/// </summary>
	public Func<ID3D11Texture2D, double, ID3D11Texture2D>? PersonMask { get; set; }

	public TimeSpan Elapsed { get; private set; }

	public int FramesWritten { get; private set; }

	public (double Waiting, double Drawing, double Encoding, double Sound) Spent =>
		(Seconds(_waiting), Seconds(_drawing), Seconds(_encoding), Seconds(_sounding));

	/// <summary>
	/// For example, ticks equal to Stopwatch.Frequency give 1.0 seconds.
	/// </summary>
	private static double Seconds(long ticks) => ticks / (double)Stopwatch.Frequency;

	public RecordingExport(RecordingExporter.Job job)
	{
		_job = job;
	}

	public void Cancel()
	{
		_cancelled = true;
	}

	public bool IsCancelled => _cancelled;

	/// <summary>
	/// Raising an exception ends Run at once, and its finally block releases resources and the
	/// temporary file.
	/// </summary>
	private void CheckCancelled()
	{
		if (_cancelled)
			throw RecordingExporter.Failure.Cancelled();
	}

	public string Run()
	{
		// The duration is clamped to at least 0.001 s, so an empty or negative source still yields
		// a non-empty range.
		static MediaTimeRange SourceRange(double seconds) =>
			new MediaTimeRange(MediaTime.Zero, MediaTime.FromSeconds(Math.Max(seconds, 0.001), 600000));

		var clock = Stopwatch.StartNew();
		var job = _job;
		// An edited export reads the project's recording for as long as it runs; a recording's
		// own placing is not one.
		using var exporting = MediaExporting.Begin(job.IsRecording ? null : job.ProjectID);
		var sequence = job.Sequence;
		var plan = job.Plan;
		FrameStream? main = null;
		FrameStream? webcam = null;
		FrameStream? beneath = null;
		FrameStream? pointerPatch = null;
		VideoExportWriter? video = null;
		GifExportWriter? gif = null;
		RecordingFrameRenderer? renderer = null;
		string? temporary = null;
		var gifOptions = job.Gif;
		// GIF options bring their own frame rate, which replaces the job's for frame count and
		// timing.
		int frameRate = gifOptions?.FrameRate ?? job.FrameRate;
		try
		{
			try
			{
				// Decoder errors while opening any stream become a ReadFailure; streams already
				// opened are disposed in the finally block.
				main = new FrameStream(job.Video, 1073741824L) { Lookahead = 1 };
				if (job.Webcam is { } webcamPath)
					webcam = new FrameStream(webcamPath, 268435456L) { Lookahead = 1 };
				if (job.Beneath is { } beneathPath)
					beneath = new FrameStream(beneathPath, 134217728L) { Lookahead = 1 };
				if (job.PointerPatch is { } patchPath)
					pointerPatch = new FrameStream(patchPath, 134217728L) { Lookahead = 1 };
			}
			catch (Exception e) when (e is NotSupportedException or SharpGenException or COMException or InvalidDataException)
			{
				throw RecordingExporter.Failure.ReadFailure(e.Message);
			}

			// Frame timing facts are loaded only when the sequence needs them; otherwise the plan
			// receives null.
			var frames = RecordingExporter.NeedsFrames(sequence) ? EditorMedia.Facts(job.Video)?.Frames : null;
			plan.Use(frames);
			var composition = SequenceComposition.Make(
				sequence,
				SourceRange(EditorSources.VideoDuration(main)),
				null,
				frames,
				webcam != null ? SourceRange(EditorSources.VideoDuration(webcam)) : null,
				job.WebcamOffset,
				beneath != null ? SourceRange(EditorSources.VideoDuration(beneath)) : null,
				pointerPatch != null ? SourceRange(EditorSources.VideoDuration(pointerPatch)) : null);
			double duration = composition.Duration;
			// Written as a negation so that a NaN duration is rejected as well.
			if (!(duration > 0))
				throw RecordingExporter.Failure.ReadFailure("no video");

			EditedSound? sound = null;
			// Sound is used only for MP4, only if the audio file exists, and only when it reports
			// at least one channel.
			if (gifOptions == null && job.Audio is { } audio && File.Exists(audio))
			{
				try
				{
					var (open, channels, span) = RecordingSound.For(audio, job.Sounds, job.Levels);
					if (channels > 0)
						sound = EditedSound.Make(sequence, open, channels, span, () => _cancelled);
				}
				catch (Exception e) when (e is InvalidDataException or SharpGenException or COMException)
				{
					throw RecordingExporter.Failure.ReadFailure(e.Message);
				}
			}

			// Computed before writing, so PlaceFinished later knows what the export may replace.
			var kept = RecordingExporter.StillOurs(job.Replacing, job.ProjectID, EditorMedia.Shared.ReadLink);
			CheckCancelled();

			var size = plan.OutputSize;
			int width = (int)size.Width;
			int height = (int)size.Height;
			try
			{
				Directory.CreateDirectory(job.Folder);
				if (gifOptions != null)
				{
					gif = new GifExportWriter(job.Folder, width, height);
					temporary = gif.WorkPath;
				}
				else
				{
					temporary = CaptureFiles.TemporaryPath(job.Folder, "mp4");
					video = new VideoExportWriter(temporary, width, height, job.Bitrate, job.FrameRate, sound != null ? 1 : 0, job.IsRecording ? 0.5 : 2.0);
				}
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException or SharpGenException or COMException)
			{
				throw RecordingExporter.Failure.WriteFailure(e.Message);
			}

			renderer = new RecordingFrameRenderer(width, height);
			// The epsilon stops float error from adding a frame: 2.0 s at 30 fps gives
			// ceil(59.999999) = 60, while 2.01 s gives ceil(60.3) = 61; there is never less than
			// one frame.
			int frameCount = Math.Max(1, (int)Math.Ceiling(duration * frameRate - 1e-06));
			double soundUntil = 0;
			bool soundDone = sound == null;
			double reported = -1;
			for (int index = 0; index < frameCount; index++)
			{
				CheckCancelled();
				double time = index / (double)frameRate;
				// Ticks are sixty-thousandths of a second, truncated: frame 45 at 30 fps is 45 *
				// 60000 / 30 = 90000 ticks, which is 1.5 s.
				long ticks = index * 60000L / frameRate;
				Draw(renderer, plan, composition, time, ticks, main, webcam, beneath, pointerPatch);

				long encodeStart = Stopwatch.GetTimestamp();
				if (gif != null)
					gif.WriteFrame(renderer.Output, Math.Min(1.0 / frameRate, Math.Max(0, duration - time)));
				else
					video!.WriteFrame(renderer.Output, index);
				_encoding += Stopwatch.GetTimestamp() - encodeStart;
				FramesWritten = index + 1;

				long soundStart = Stopwatch.GetTimestamp();
				// Sound is kept written up to half a second past the current frame. Chunk
				// positions count 48 kHz sample frames, so a chunk starting at 96000 with 4800
				// frames moves soundUntil to 2.1 s.
				while (!soundDone && soundUntil < time + 0.5)
				{
					if (sound!.Next() is { } chunk)
					{
						video!.WriteSound(0, chunk.Samples, chunk.Start);
						soundUntil = (chunk.Start + chunk.Frames) / 48000.0;
					}
					else
					{
						soundDone = true;
					}
				}
				_sounding += Stopwatch.GetTimestamp() - soundStart;

				double progress = (index + 1) / (double)frameCount;
				// Progress is reported in steps of at least 0.5%, for example every 5 frames out
				// of 1000, and always on the last frame.
				if (progress - reported >= 0.005 || index == frameCount - 1)
				{
					reported = progress;
					OnProgress?.Invoke(progress);
				}
			}

			// Writes the sound that remains after the final video frame, checking for cancellation
			// between chunks.
			while (!soundDone)
			{
				CheckCancelled();
				if (sound!.Next() is { } chunk)
					video!.WriteSound(0, chunk.Samples, chunk.Start);
				else
					soundDone = true;
			}
			CheckCancelled();

			if (gif != null)
			{
				string finished;
				try
				{
					finished = gif.Finish();
				}
				catch (Exception e) when (e is IOException or UnauthorizedAccessException)
				{
					throw RecordingExporter.Failure.WriteFailure(e.Message);
				}
				CheckCancelled();
				string placed = RecordingExporter.PlaceGif(finished, job);
				// Cleared once the file has been placed, so the finally block does not delete it.
				temporary = null;
				Elapsed = clock.Elapsed;
				Log.Info("editor", $"saved a GIF: {frameCount} frames at {frameRate} fps, {new FileInfo(placed).Length / 1024L} KB, in {Elapsed.TotalSeconds:F1} s");
				return placed;
			}

			// A sound error is raised only after all frames are written; GIF exports never reach
			// this check because they have no sound.
			if (sound?.Failure is { } soundFailure)
				throw RecordingExporter.Failure.ReadFailure(soundFailure.Message);

			string? software = job.ProjectID is { } project ? ProjectLink.Software(project, !job.IsRecording) : null;
			string written;
			try
			{
				// Finish also polls the cancel flag, and its OperationCanceledException is
				// reported as a Cancelled failure.
				written = video!.Finish(software, () => _cancelled);
			}
			catch (OperationCanceledException)
			{
				throw RecordingExporter.Failure.Cancelled();
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException or SharpGenException or COMException or Mp4Exception)
			{
				throw RecordingExporter.Failure.WriteFailure(e.Message);
			}
			CheckCancelled();
			string saved = RecordingExporter.PlaceFinished(written, job, kept);
			temporary = null;
			Elapsed = clock.Elapsed;
			var spent = Spent;
			Log.Info("editor", $"saved {frameCount} frames {width}x{height} in {Elapsed.TotalSeconds:F1} s ({duration:F1} s of video): {spent.Waiting:F1} s waiting for frames, {spent.Drawing:F1} s drawing, {spent.Encoding:F1} s encoding, {spent.Sound:F1} s sound");
			return saved;
		}
		finally
		{
			renderer?.Dispose();
			video?.Dispose();
			gif?.Dispose();
			main?.Dispose();
			webcam?.Dispose();
			beneath?.Dispose();
			pointerPatch?.Dispose();
			// A temporary file that was never placed is removed; if it cannot be deleted, that is
			// ignored so the original exception or result is kept.
			if (temporary != null)
			{
				try
				{
					if (File.Exists(temporary))
						File.Delete(temporary);
				}
				catch (IOException)
				{
				}
				catch (UnauthorizedAccessException)
				{
				}
			}
		}
	}

	/// <summary>Clears the renderer's output to opaque black.</summary>
	internal static void ClearBlack(RecordingFrameRenderer renderer)
	{
		var device = GraphicsDevice.Shared;
		// The shared immediate context is not thread-safe, so both creating the view and clearing
		// the target happen under its lock.
		using (device.ContextLock.EnterScope())
		{
			using var target = device.Device.CreateRenderTargetView(renderer.Output);
			device.Context.ClearRenderTargetView(target, new Color4(0f, 0f, 0f, 1f));
		}
	}

	/// <summary>
	/// Gathers the source textures for one output tick and renders them; where the main track has
	/// no source at that tick, the output is cleared to black.
	/// </summary>
	private void Draw(RecordingFrameRenderer renderer, RecordingRenderPlan plan, SequenceComposition.Plan composition, double t, long ticks, FrameStream main, FrameStream? webcam, FrameStream? beneath, FrameStream? pointerPatch)
	{
		var wait = TimeSpan.FromSeconds(20);

		// Waits up to 20 s for a frame; on a miss it checks for cancellation first, so a cancel
		// during the wait reports Cancelled rather than a read failure.
		CachedFrame? FrameAt(FrameStream stream, double seconds)
		{
			long start = Stopwatch.GetTimestamp();
			var frame = stream.WaitFrameAt(seconds, wait);
			_waiting += Stopwatch.GetTimestamp() - start;
			if (frame == null)
			{
				CheckCancelled();
				throw RecordingExporter.Failure.ReadFailure($"no frame at {seconds:F3} s");
			}
			return frame;
		}

		if (composition.Main.SourceTime(ticks) is not { } source)
		{
			ClearBlack(renderer);
			return;
		}

		(double First, double Second, double Phase)? pair = null;
		// When the plan gives a smoothing pair for this tick, the two frame times come from the
		// frame table, each nudged 1e-6 s later, together with the blend phase.
		if (composition.Next != null && plan.Frames is { } frames && plan.SmoothFrame(ticks) is { } smooth)
			pair = (frames.Times[smooth.Item1] + 1e-06, frames.Times[smooth.Item2] + 1e-06, smooth.Item3);

		var current = FrameAt(main, pair?.First ?? source)!;
		var currentTexture = current.Texture;
		CachedFrame? next = pair is { } smoothPair ? FrameAt(main, smoothPair.Second) : null;
		var nextTexture = next?.Texture;

		ID3D11Texture2D? webcamTexture = null;
		double webcamTime = 0;
		if (webcam != null && composition.Webcam?.SourceTime(ticks) is { } webcamSource)
		{
			var frame = FrameAt(webcam, webcamSource);
			webcamTexture = frame?.Texture;
			webcamTime = frame?.Time ?? 0;
		}

		ID3D11Texture2D? beneathTexture = null;
		if (beneath != null && composition.Beneath?.SourceTime(ticks) is { } beneathSource)
			beneathTexture = FrameAt(beneath, beneathSource)?.Texture;

		ID3D11Texture2D? patch = null;
		ID3D11Texture2D? nextPatch = null;
		if (pointerPatch != null && composition.PointerPatch != null)
		{
			// Pointer patches are fetched at the actual times of the main frames chosen above,
			// which keeps each patch aligned with its frame.
			patch = FrameAt(pointerPatch, current.Time)?.Texture;
			if (next != null && composition.NextPointerPatch != null)
				nextPatch = FrameAt(pointerPatch, next.Time)?.Texture;
		}

		ID3D11Texture2D? between = null;
		// Interpolation runs only when there is a next frame, the plan asks for it, a callback is
		// set and the phase wants an in-between frame; a failure is logged and rendering goes on
		// without it.
		if (nextTexture != null && plan.Interpolates && Interpolate is { } interpolate && pair is { } blend && FrameInterpolator.WantsFrame(blend.Phase))
		{
			try
			{
				between = interpolate(renderer.Clean(currentTexture, patch, 0), renderer.Clean(nextTexture, nextPatch, 1), blend.Phase);
			}
			catch (Exception e) when (e is not OutOfMemoryException)
			{
				Log.Warn("editor", "frame interpolation: " + e.Message);
			}
		}

		ID3D11Texture2D? personMask = null;
		if (webcamTexture != null && plan.WantsPerson && PersonMask is { } mask)
		{
			try
			{
				personMask = mask(webcamTexture, webcamTime);
			}
			catch (Exception e) when (e is not OutOfMemoryException)
			{
				Log.Warn("editor", "person mask: " + e.Message);
			}
		}

		long drawStart = Stopwatch.GetTimestamp();
		try
		{
			renderer.Render(plan, t, new FrameSources(currentTexture)
			{
				Next = nextTexture,
				Phase = nextTexture != null ? pair?.Phase : null,
				Between = between,
				Webcam = webcamTexture,
				Beneath = beneathTexture,
				PersonMask = personMask,
				PointerPatch = patch,
				NextPointerPatch = nextPatch,
			});
		}
		finally
		{
			_drawing += Stopwatch.GetTimestamp() - drawStart;
			// The in-between texture belongs to this method: the renderer forgets it and it is
			// disposed after each render, even when Render throws.
			if (between != null)
			{
				renderer.Forget(between);
				between.Dispose();
			}
		}
	}
}

/// <summary>
/// Holds the textures for one output frame; only the main source is required, and every other layer
/// may be null.
/// </summary>
public sealed record FrameSources(ID3D11Texture2D Source)
{
	public ID3D11Texture2D? Next { get; init; }

	public double? Phase { get; init; }

	public ID3D11Texture2D? Between { get; init; }

	public ID3D11Texture2D? Webcam { get; init; }

	public ID3D11Texture2D? Beneath { get; init; }

	public ID3D11Texture2D? PointerPatch { get; init; }

	public ID3D11Texture2D? NextPointerPatch { get; init; }

	public ID3D11Texture2D? PersonMask { get; init; }
}
