using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Clap.Core;
using Clap.Core.Mp4;
using Clap.Platform;
using SharpGen.Runtime;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Clap.Media.Recording;

/// Encodes a screen recording into an H.264 MP4 file, with optional desktop
/// and microphone sound tracks, an optional larger master file and an
/// optional camera file written alongside. The file is made in a scratch
/// folder of its own and moved into the save folder when it's finished.
public sealed class ScreenRecordingWriter
{
	public const int SampleRate = 48_000;
	private const long TicksPerSecond = 10_000_000L;
	// How far past the last frame's end a requested end has to be before the
	// last frame is repeated there (1 ms).
	private const long HoldThreshold = 10_000L;

	/// <summary>
	/// The folder a recording is saved in, and its name parts.
	///
	/// <para>
	/// The recording is encoded into a folder of its own under the save
	/// folder — <see cref="_scratch"/>, made when the writer is created —
	/// and <see cref="Finish"/> moves its file out with the finished
	/// name and deletes the folder.
	/// </para>
	///
	/// <para>
	/// <see cref="TemporaryFile"/> is the path into that folder, and
	/// <see cref="CaptureFiles.Place"/> picks the final name inside the
	/// save folder.
	/// </para>
	/// </summary>
	private readonly string _folder;
	private readonly string _prefix;
	private readonly DateTime _date;
	private readonly string _scratch;
	private readonly string? _software;

	private readonly H264Writer _writer;
	private readonly VideoScaler _scaler;

	private readonly long _frame;   // ticks per frame
	private readonly int _soundTracks;
	private readonly bool _voiceTrack;
	private readonly long[] _soundEnd;   // end of the last frame written, per track
	private readonly long[] _soundFrames;
	private readonly bool _fastFinish;
	private long? _sessionStart;   // first frame's time
	private ID3D11Texture2D? _last; // most recent nv12 (held until the next arrives or Finish)
	private long _lastTime;
	private Exception? _failure;    // first failure; makes further calls no-ops
	private MasterWriter? _master;
	private WebcamWriter? _webcam;
	// Where sound is cut off at a stop — see CutMaster.
	private long? _soundCutoff;
	private bool _finished;
	private readonly Lock _gate = new();

	/// Where the recording is being encoded while it's in progress — in its
	/// own folder inside the save folder (see _scratch) rather than at the
	/// final path; the file moves into the save folder when the recording ends.
	public string TemporaryFile { get; }

	public int Width { get; }
	public int Height { get; }
	public int FrameRate { get; }

	/// Frames written, and frames that couldn't be written: the writer
	/// backed up, or a time no later than the previous frame's.
	public int FrameCount { get; private set; }
	public int DroppedFrames { get; private set; }
	public int OutOfOrderFrames { get; private set; }

	/// Called once when writing the movie fails. Every later call is a
	/// no-op, and Finish reports the failure.
	public Action<Exception>? OnFailure { get; set; }

	/// Called when the master file breaks while the recording goes on: it's
	/// abandoned and its partial file deleted. The recording itself carries
	/// on — the master is optional by design.
	public Action<Exception>? OnMasterFailure { get; set; }

	/// The master file's path and counts, once it's finished. Null when
	/// there is no master, when it couldn't be written, or when it had to be
	/// abandoned.
	public string? MasterFile { get; private set; }
	public int MasterFrameCount { get; private set; }
	public int MasterDroppedFrames { get; private set; }

	/// The camera's file and counts, finished alongside the master.
	public string? WebcamFile { get; private set; }
	public int WebcamFrameCount { get; private set; }
	public int WebcamDroppedFrames { get; private set; }
	/// Where the camera began (WebcamWriter.StartOffset), or 0.
	public double WebcamStart { get; private set; }

	/// The H.264 encoder the file was made with — forwards the encode
	/// writer's.
	public string EncoderName => _writer.EncoderName;

	/// <param name="width">Final width (the region, or the whole screen).</param>
	/// <param name="height">Final height.</param>
	/// <param name="bitrate">Bits per second.</param>
	/// <param name="audio">Include the desktop-audio track.</param>
	/// <param name="voice">Also keep the microphone on its own track.</param>
	/// <param name="software">The app's wording for the file's software tag
	///   (see <see cref="Mp4Metadata.SetSoftware"/>); null for no tag.</param>
	/// <param name="master">An extra file written at its own size in the same
	///   pass (see <see cref="MasterSpec"/>). Failing to prepare it makes no
	///   master rather than no movie.</param>
	/// <param name="frameRate">Frames per second.</param>
	/// <param name="prefix">The placed file's stem — "Recording" by default.</param>
	/// <param name="date">The placed name's stamp; now when not given.</param>
	/// <param name="maxInFlight">How many frames at most may wait for the
	///   encoder — see H264Writer.</param>
	/// <param name="webcam">A camera to record alongside, if any — its own
	///          file, written by WebcamWriter. Makes no file if it can't be
	///          prepared, same as the master.</param>
	/// <param name="fastFinish">Try to tag the finished file in place
	///   (<see cref="Mp4File.ReplaceTrailingMoov"/>) instead of rewriting
	///   it to a copy.</param>
	public ScreenRecordingWriter(string folder, int width, int height, int bitrate, bool audio, bool voice = false,
		string? software = null, MasterSpec? master = null, int frameRate = 60, string prefix = "Recording",
		DateTime? date = null, WebcamWriter.Spec? webcam = null, int maxInFlight = 5, bool fastFinish = false)
	{
		_folder = folder;
		_fastFinish = fastFinish;
		_prefix = prefix;
		_date = date ?? DateTime.Now;
		_software = software;
		Width = width;
		Height = height;
		FrameRate = frameRate;
		_frame = TicksPerSecond / frameRate;
		// The random name keeps concurrent recordings into the same folder from sharing a scratch
		// folder.
		_scratch = Path.Combine(folder, ".snappy-recording-" + Guid.NewGuid().ToString("D").ToUpperInvariant());
		// Before its file, so the encoder finds the folder. A denied or
		// unwritable save folder is a start failure, like the file itself.
		try
		{
			Directory.CreateDirectory(_scratch);
			CaptureFiles.MarkHidden(_scratch);
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
			throw Failure.Start(e.Message);
		}
		TemporaryFile = Path.Combine(_scratch, "recording.mp4");
		// Desktop sound takes track 0; voice takes track 1 only when desktop sound is on too,
		// otherwise voice is track 0.
		_soundTracks = (audio ? 1 : 0) + (voice ? 1 : 0);
		_voiceTrack = audio && voice;
		_soundEnd = new long[_soundTracks];
		_soundFrames = new long[_soundTracks];

		try
		{
			_writer = new H264Writer(TemporaryFile, width, height, bitrate, frameRate, _soundTracks, maxInFlight);
			// NV12 out, BT.709 studio range.
			_scaler = new VideoScaler(width, height, 8, Format.NV12, false, ColorSpaceType.YcbcrStudioG22LeftP709);
		}
		catch (Exception e) when (IsMediaError(e))
		{
			// Without this, a failed start would leave the scratch folder behind, because no
			// Finish or Cancel will follow.
			TryDeleteFolder(_scratch);
			throw Failure.Start(e.Message);
		}

		if (master is not null)
		{
			try { _master = new MasterWriter(master); }
			catch (Exception e) when (IsMediaError(e))
			{
				// The recording proceeds without a master — optional by design.
				Log.Warn("recorder", $"no master: {e.Message}");
			}
		}

		if (webcam is not null)
		{
			try { _webcam = new WebcamWriter(webcam); }
			catch (Exception e) when (IsMediaError(e))
			{
				// The recording proceeds without a camera file — optional by design.
				Log.Warn("recorder", $"no camera file: {e.Message}");
			}
		}
	}

	/// <summary>
	/// Whether <b>e</b> is a failure the video machinery raises — every
	/// operation below that touches the encoder, the texture scaler, or a
	/// file catches exactly these.
	/// </summary>
	internal static bool IsMediaError(Exception e) =>
		e is COMException or SharpGenException or IOException or UnauthorizedAccessException
		or InvalidOperationException or ArgumentException;

	/// <summary>
	/// The first frame's time — recording-local times are relative to
	/// it. Null until the recording has one. Read under the lock.
	/// </summary>
	public long? StartTime
	{
		get { using (_gate.EnterScope()) return _sessionStart; }
	}

	/// <summary>
	/// Where the recording ended, on the writer's timeline. <see cref="Finish"/>
	/// can end it past the last captured frame rather than at it, by
	/// repeating the last frame there.
	/// </summary>
	public long? EndTime { get; private set; }

	/// Whether an extra file is being written alongside this recording.
	public bool HasMaster
	{
		get { using (_gate.EnterScope()) return _master is not null; }
	}

	/// The number of sound tracks — fixed for the recording.
	public int SoundTracks => _soundTracks;

	/// Whether <see cref="AppendVideo"/> would take a frame right now.
	/// False when the recording is finished or the encoder is backed up.
	public bool IsReadyForVideo
	{
		get { using (_gate.EnterScope()) return !_finished && _writer.IsReadyForVideo; }
	}

	/// Whether the master would take a frame rather than drop one.
	public bool IsReadyForMasterVideo
	{
		get { using (_gate.EnterScope()) return _master?.IsReady ?? true; }
	}

	/// Whether a camera file is being written alongside this recording.
	public bool HasWebcam
	{
		get { using (_gate.EnterScope()) return _webcam is not null; }
	}

	/// Whether the webcam file would take a frame rather than drop one.
	public bool IsReadyForWebcamVideo
	{
		get { using (_gate.EnterScope()) return _webcam?.IsReady ?? true; }
	}

	/// <summary>
	/// Adds one desktop frame. <paramref name="frame"/> is the D3D11 texture
	/// the capture delivered and <paramref name="crop"/> its region within
	/// it; <paramref name="time"/> its arrival time. A frame arriving no
	/// later than the one already written, or while the encoder is backed
	/// up, is dropped (counted in <see cref="DroppedFrames"/>). Safe from
	/// another thread.
	/// </summary>
	public bool AppendVideo(ID3D11Texture2D frame, RectI crop, long time)
	{
		using var _ = _gate.EnterScope();
		if (_failure is not null || _finished) return false;
		if (_sessionStart is null)
		{
			// The first accepted frame fixes time 0 for the video, the sound, the master and the
			// camera.
			_sessionStart = time;
			// The master and the camera file run from the same first frame.
			_master?.Start(time);
			if (_master is { Failed: true }) DropMaster(report: true);
			_webcam?.Start(time);
			if (_webcam is { Failed: true }) DropWebcam();
		}
		// A duplicate or regressing time is dropped and counted.
		if (_last is not null && time <= _lastTime)
		{
			DroppedFrames++;
			OutOfOrderFrames++;
			return false;
		}
		if (!_writer.IsReadyForVideo) { DroppedFrames++; return false; }
		try
		{
			// The scaler output is kept in _last so Finish can repeat it. Each call may replace
			// what that texture holds.
			var scaled = _scaler.Process(frame, crop);
			_writer.WriteVideo(scaled, time - _sessionStart.Value);
			FrameCount++; _last = scaled;
			_lastTime = time;
			return true;
		}
		catch (Exception e) when (IsMediaError(e))
		{
			Fail(e);
			return false;
		}
	}

	/// <summary>
	/// Adds one frame to the master file. No-op with no master.
	/// </summary>
	public bool AppendMasterVideo(ID3D11Texture2D frame, RectI crop, long time)
	{
		using var _ = _gate.EnterScope();
		if (_master is not { } master || _failure is not null || _finished) return false;
		bool taken = master.Append(frame, crop, time);
		// A master failure is never the recording's failure: the master is
		// optional by design, its file gets abandoned, the recording goes on.
		if (master.Failed) DropMaster(report: true);
		// After DropMaster, _master is null, so a frame taken just before a failure still reports
		// false.
		return taken && _master is not null;
	}

	/// <summary>
	/// Adds one camera frame at its arrival time. No-op with no camera file.
	/// </summary>
	public void AppendWebcam(ID3D11Texture2D frame, RectI crop, long time)
	{
		using var _ = _gate.EnterScope();
		if (_webcam is not { } webcam || _failure is not null || _finished) return;
		webcam.Append(frame, crop, time);
		if (webcam.Failed) DropWebcam();
	}

	/// Abandons the camera file. No-op with none.
	public void AbandonWebcam()
	{
		using var _ = _gate.EnterScope();
		DropWebcam();
	}

	/// <summary>
	/// Abandons the camera file and records its counts: the recording
	/// continues without it.
	/// </summary>
	private void DropWebcam()
	{
		if (_webcam is not { } webcam) return;
		_webcam = null;
		WebcamFrameCount = webcam.FrameCount;
		WebcamDroppedFrames = webcam.DroppedFrames;
		webcam.Cancel();
	}

	/// <summary>
	/// Cuts the master file, the camera file and the sound off at
	/// <paramref name="time"/>, so they end together
	/// (see <see cref="_soundCutoff"/>).
	/// </summary>
	public void CutMaster(long time)
	{
		using var _ = _gate.EnterScope();
		// Cutoff is absolute time, compared against raw arrival times in MasterWriter.Append.
		if (_master is { } master) master.Cutoff = time;
		if (_webcam is { } webcam) webcam.Cutoff = time;
		_soundCutoff = time;
	}

	/// Abandons the master, deleting its partial file, without reporting it
	/// as a failure.
	public void AbandonMaster()
	{
		using var _ = _gate.EnterScope();
		if (_master is not null) DropMaster(report: false);
	}

	/// <summary>
	/// Abandons the master file and records its counts. The recording goes
	/// on without a master.
	/// </summary>
	private void DropMaster(bool report = true)
	{
		if (_master is not { } master) return;
		_master = null;
		MasterFrameCount = master.FrameCount;
		MasterDroppedFrames = master.DroppedFrames;
		// With no stored error, a generic write failure is reported, so OnMasterFailure always
		// gets a cause.
		var cause = master.Error ?? Failure.Write("master");
		master.Cancel();
		if (report) OnMasterFailure?.Invoke(cause);
	}

	/// <summary>
	/// Adds sound — <paramref name="interleaved"/> is 48kHz stereo (the
	/// desktop's mix, or the voice track), and <paramref name="time"/> is
	/// the time of its first frame. Sound that starts before this track's
	/// last written frame ended has that much cut off its front first, and
	/// sound entirely before it is dropped. Safe from another thread.
	/// </summary>
	public void AppendAudio(ReadOnlySpan<float> interleaved, long time, bool voice = false)
	{
		using var _ = _gate.EnterScope();
		// Sound before the first video frame is dropped, since stamps are relative to that frame's
		// time.
		if (_failure is not null || _finished || _sessionStart is not { } session || _soundTracks == 0) return;
		// With only one of desktop or voice enabled, every call goes to track 0; voice gets track
		// 1 only when both tracks exist.
		int track = voice && _voiceTrack ? 1 : 0;
		int frames = interleaved.Length / 2;
		long stamp = time - session;
		// A little slack, so that rounding between consecutive buffers
		// doesn't cut anything.
		long soundEnd = Math.Max(0, _soundEnd[track] - 416);
		if (stamp < soundEnd)
		{
			// Rounds the cut up so no frame before the track's end is written twice. Example: a
			// buffer 1000 ticks early gives ceil(1000 × 48000 / 10,000,000) = ceil(4.8) = 5 frames
			// cut.
			int cut = (int)Math.Ceiling((soundEnd - stamp) * (double)SampleRate / TicksPerSecond);
			if (cut >= frames) return; // entirely redundant
			interleaved = interleaved[(cut * 2)..];
			frames -= cut;
			// The stamp moves forward by the frames cut, truncated to whole ticks, so the written
			// start stays at or after the previous end.
			stamp += cut * TicksPerSecond / SampleRate;
		}
		// After a stop's cutoff: what lies past it is dropped.
		if (_soundCutoff is { } cutoff)
		{
			// Rounds down so no frame past the cutoff is kept. The cutoff is absolute, and the
			// stamp is session-relative, so the session start is subtracted first.
			long keep = (long)Math.Floor((cutoff - session - stamp) * (double)SampleRate / TicksPerSecond);
			if (keep <= 0) return;
			if (keep < frames)
			{
				frames = (int)keep;
				interleaved = interleaved[..(frames * 2)];
			}
		}
		try
		{
			_writer.WriteAudio(track, interleaved, stamp);
			// The end is truncated to whole ticks. Example: 480 frames at 48 kHz give 480 ×
			// 10,000,000 / 48000 = 100,000 ticks (10 ms) past the stamp.
			_soundEnd[track] = stamp + frames * TicksPerSecond / SampleRate;
			_soundFrames[track] += frames;
		}
		catch (Exception e) when (IsMediaError(e)) { Fail(e); }
	}

	/// <summary>
	/// Ends the recording at <paramref name="end"/> — repeating the last
	/// frame there when it lies past the last frame — fills any sound track
	/// that never got sound with silence, and finalizes on a thread of its
	/// own, handing the result to <paramref name="completion"/>.
	/// </summary>
	public void Finish(long? end, Action<RecordingResult> completion)
	{
		MasterWriter? master;
		WebcamWriter? webcam;
		long stop;
		using (_gate.EnterScope())
		{
			// A second Finish or a Finish after Cancel reports NothingRecorded, because the files are
			// already gone.
			if (_finished) { completion(RecordingResult.Failure(new RecordingError(RecordingError.Kinds.NothingRecorded))); return; }   // Cancel already tore them down
			if (_failure is not null) { CancelLocked(); completion(RecordingResult.Failure(_failure)); return; }
			// With no frame ever written there is nothing to save, so the partial files are
			// discarded.
			if (_last is not { } last || _sessionStart is not { } session) { CancelLocked(); completion(RecordingResult.Failure(new RecordingError(RecordingError.Kinds.NothingRecorded))); return; }
			// By default the recording ends one frame period after the last frame's time. Example:
			// at 60 fps the period is 166,666 ticks.
			stop = _lastTime + _frame;
			// The last frame is repeated only when the requested end lies more than 1 ms past that
			// default, so tiny overshoots don't add a frame.
			if (end is { } e && e > stop + HoldThreshold)
			{
				stop = e;
				// Waits at most about 200ms for the encoder to take the frame.
				for (int wait = 0; wait < 200 && !_writer.IsReadyForVideo; wait++)
					Thread.Sleep(1);
				if (_writer.IsReadyForVideo)
				{
					// The repeated frame is timed one period before the end, so its own duration
					// reaches exactly the end.
					try { _writer.WriteVideo(last, e - _frame - session); FrameCount++; }
					catch (Exception ex) when (IsMediaError(ex)) { Fail(ex); }
				}
			}
			// Already taken so Append refuses; the writer is stopped on its own
			// thread below.
			_last = null;
			// Set before the writer is stopped, so any Append that arrives afterwards is refused
			// rather than racing with finalizing.
			_finished = true;
			EndTime = stop;
			// Any track that never got sound gets a track of silence.
			for (int t = 0; t < _soundTracks; t++)
			{
				if (_soundFrames[t] > 0) continue;
				// Silence covers the whole recording. Example: a 2.5 s recording gives 120,000
				// frames, written as chunks of 48000, 48000 and 24000 from a one-second buffer.
				long frames = (stop - session) * SampleRate / TicksPerSecond;
				var silence = new float[2 * SampleRate];
				try
				{
					for (long at = 0; at < frames; at += SampleRate)
						_writer.WriteAudio(t, silence.AsSpan(0, (int)Math.Min(SampleRate, frames - at) * 2),
							at * TicksPerSecond / SampleRate);
				}
				catch (Exception ex) when (IsMediaError(ex)) { Fail(ex); }
			}
			// The master and camera are detached under the lock, so Append and Cancel can no
			// longer reach them once Finish has taken them.
			master = _master;
			_master = null;
			// The camera file ends with the recording too.
			webcam = _webcam;
			_webcam = null;
		}
		// The failure is read after the lock is released, so it includes any failure from the
		// repeated frame or the silence written above.
		var failed = _failure;
		// Off the calling thread: stopping the encoder waits for its queued
		// frames.
		Task.Run(async () =>
		{
			RecordingResult result = await Complete(master, webcam, stop, failed).ConfigureAwait(false);
			// The folder goes whether the file was placed or the recording
			// failed.
			TryDeleteFolder(_scratch);
			completion(result);
		});
	}

	/// <summary>
	/// Stops the writers, tags the finished recording and moves the file out
	/// of the scratch folder into the save folder under its finished name.
	/// Never throws: a failure comes back as the Result's error, and the
	/// master and camera files are deleted then.
	/// </summary>
	private async Task<RecordingResult> Complete(MasterWriter? master, WebcamWriter? webcam, long stop, Exception? failed)
	{
		try
		{
			// The master and camera files finish in parallel with the main writer. Each one's
			// Finish blocks until its queued frames are encoded.
			var masterDone = master is null ? Task.CompletedTask
				: Task.Run(() =>
				{
					MasterFile = master.Finish(stop);
					MasterFrameCount = master.FrameCount;
					MasterDroppedFrames = master.DroppedFrames;
				});
			var webcamDone = webcam is null ? Task.CompletedTask
				: Task.Run(() =>
				{
					WebcamStart = webcam.StartOffset ?? 0;
					WebcamFile = webcam.Finish(stop);
					WebcamFrameCount = webcam.FrameCount;
					WebcamDroppedFrames = webcam.DroppedFrames;
				});
			// After an earlier failure the main writer isn't finished, only disposed, and the
			// partial file is removed with the scratch folder.
			var error = failed;
			if (error is null)
			{
				try { _writer.Finish();  }
				catch (Exception e) when (IsMediaError(e)) { error = Failure.Write(e.Message); }
			}
			// The writer and scaler are disposed on every path before tagging, so the file is
			// closed before it is reopened or moved.
			_writer.Dispose();
			_scaler.Dispose();
			// Both side tasks are awaited before MasterFile and WebcamFile are read below, so
			// their deletion sees the final paths.
			await masterDone.ConfigureAwait(false);
			await webcamDone.ConfigureAwait(false);
			if (error is null)
			{
				try
				{
					var tagged = TemporaryFile;
					// If tagging in place is refused or fails, a rewritten copy is used instead,
					// and TemporaryFile is left behind for the folder deletion.
					if (!_fastFinish || !TagInPlace(TagSoftware))
					{
						// The tagged copy is made in the scratch folder and
						// placed from there.
						tagged = Path.Combine(_scratch, "placed.mp4");
						Mp4File.RewriteMoov(TemporaryFile, tagged, TagSoftware);
					}
					return RecordingResult.Success(CaptureFiles.Place(tagged, _folder, _prefix, "mp4", _date));
				}
				catch (Exception e) when (e is IOException or UnauthorizedAccessException or Mp4Exception)
				{
					// A placement failure from CaptureFiles keeps its own type and message;
					// anything else becomes a write failure.
					error = e is CaptureFiles.Failure ? e : Failure.Write(e.Message);
				}
			}
			// The done path returns above; everything here tears the files down.
			if (MasterFile is { } masterPartial) TryDelete(masterPartial);
			MasterFile = null;
			if (WebcamFile is { } webcamPartial) TryDelete(webcamPartial);
			WebcamFile = null;
			return RecordingResult.Failure(error);
		}
		catch (Exception e)
		{
			Log.Error("recorder", "finishing the recording failed", e);
			return RecordingResult.Failure(e);
		}
	}

	/// <summary>
	/// Writes the recording's tags in place
	/// (<see cref="Mp4File.ReplaceTrailingMoov"/>). False where that isn't
	/// possible, or on an I/O failure.
	/// </summary>
	private bool TagInPlace(Action<Mp4Box> tag)
	{
		try { return Mp4File.ReplaceTrailingMoov(TemporaryFile, tag); }
		catch (IOException e)
		{
			Log.Warn("recorder", $"the recording's index couldn't be changed in place: {e.Message}");
			return false;
		}
	}

	/// <summary>
	/// The tagging's edit — the software wording, and nothing else. Null
	/// leaves the index as it is.
	/// </summary>
	private void TagSoftware(Mp4Box moov)
	{
		if (_software is not null) Mp4Metadata.SetSoftware(moov, _software);
	}

	/// <summary>
	/// Same as <see cref="Finish"/>, as a task.
	/// </summary>
	public Task<RecordingResult> FinishAsync(long? end)
	{
		// Asynchronous continuations keep the awaiting code off the finishing thread, which is
		// still holding the scratch folder at that point.
		var done = new TaskCompletionSource<RecordingResult>(TaskCreationOptions.RunContinuationsAsynchronously);
		Finish(end, r => done.TrySetResult(r));
		return done.Task;
	}

	/// <summary>
	/// Throws away the recording so far — stops the writers, closes the
	/// scaler, deletes the partial file. Safe after Finish and idempotent.
	/// </summary>
	public void Cancel()
	{
		using var _ = _gate.EnterScope();
		CancelLocked();
	}

	private void CancelLocked()
	{
		_last = null;   // already taken so Append refuses
		// Only the first call disposes the writer and scaler; later calls only repeat the folder
		// and file cleanup.
		if (!_finished)
		{
			_finished = true;
			try { _writer.Dispose(); }
			catch (Exception e) when (IsMediaError(e)) { }
			_scaler.Dispose();
		}
		// The scratch folder holds the recording's file and anything a finish
		// left behind in it.
		TryDeleteFolder(_scratch);
		_master?.Cancel();
		_master = null;
		_webcam?.Cancel();
		_webcam = null;
	}

	/// <summary>
	/// Length so far, in seconds — 0 if nothing has been written yet.
	/// </summary>
	public double Duration(long end)
	{
		using var _ = _gate.EnterScope();
		return _sessionStart is { } session ? Math.Max(0, (end - session) / (double)TicksPerSecond) : 0;
	}

	/// Records the first failure, logs it and reports it through
	/// <see cref="OnFailure"/>; later ones are ignored.
	private void Fail(Exception cause)
	{
		// Only the first failure is kept and reported; later ones are not logged.
		if (_failure is not null) return;
		var failure = Failure.Write(cause.Message);
		_failure = failure;
		// Releasing the last frame makes Finish report no frames instead of repeating a frame into
		// a broken file.
		_last = null;
		Log.Error("recorder", "writing the recording failed", cause);
		OnFailure?.Invoke(failure);
	}

	private static void TryDelete(string path)
	{
		try { File.Delete(path); }
		catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
	}

	/// Deletes the folder and everything in it, retrying for a while when a
	/// file in it is still held open.
	private static void TryDeleteFolder(string path)
	{
		// Retries for about one second in all, 20 tries with 50 ms apart, then gives up silently
		// and leaves the folder.
		for (int attempt = 0; attempt < 20; attempt++)
		{
			try
			{
				if (Directory.Exists(path)) Directory.Delete(path, true);
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				Thread.Sleep(50);
				continue;
			}
			break;
		}
	}

	/// A recording that couldn't be started or written.
	public sealed class Failure : IOException
	{
		public bool AtStart { get; }

		private Failure(string message, bool atStart) : base(message)
		{
			AtStart = atStart;
		}

		public static Failure Start(string s) => new("Couldn’t create the video file (" + s + ").", true);

		public static Failure Write(string s) => new("Couldn’t write the video (" + s + ").", false);
	}

	/// Where and how a master file is written: its final path, the path it's
	/// encoded into, its size, bitrate and frame rate.
	public sealed record MasterSpec(string Path, string PartialPath, int Width, int Height, int Bitrate, int FrameRate = 60);

	// An extra recording written alongside the main file, at its own shape
	// and bitrate, timed from the recording's first frame.
	private sealed class MasterWriter
	{
		private readonly MasterSpec _spec;
		private readonly H264Writer _writer;
		private readonly VideoScaler _scaler;
		private readonly long _frame;
		private long? _start;
		// A frame scaled before the recording's own first frame arrived: its
		// time can't be answered yet, so it's kept and written at the
		// recording's start (see Start).
		private ID3D11Texture2D? _pending;
		private ID3D11Texture2D? _last;
		private long _lastTime;
		private bool _ended;

		public int FrameCount { get; private set; }
		public int DroppedFrames { get; private set; }
		public bool Failed { get; private set; }
		public Exception? Error { get; private set; }
		/// <summary>
		/// The time beyond which frames are refused — set when the
		/// recording stops (CutMaster).
		/// </summary>
		public long? Cutoff { get; set; }

		/// <summary>
		/// Whether the writer would take a frame right now.
		/// </summary>
		public bool IsReady => _writer.IsReadyForVideo;

		/// <param name="spec">path, partial path, size, bitrate and frame rate.</param>
		public MasterWriter(MasterSpec spec)
		{
			_spec = spec;
			// Integer division. Example: 60 fps gives 166,666 ticks per frame.
			_frame = TicksPerSecond / spec.FrameRate;
			// A leftover partial file from an earlier run is never inherited.
			TryDelete(spec.PartialPath);
			_writer = new H264Writer(spec.PartialPath, spec.Width, spec.Height, spec.Bitrate, spec.FrameRate, 0, 5);
			_scaler = new VideoScaler(spec.Width, spec.Height, 8, Format.NV12, false, ColorSpaceType.YcbcrStudioG22LeftP709);   // as the recording's above
		}

		/// <summary>
		/// The recording's first frame time — writes the pending frame there,
		/// if any (see <see cref="MasterWriter"/>'s _pending).
		/// </summary>
		public void Start(long time)
		{
			if (_start is not null || Failed) return;
			_start = time;
			// The pending copy is written at the recording's start, so the master begins on the
			// same frame time as the main file.
			if (_pending is { } pending) Write(pending, time);
		}

		/// <summary>
		/// Scales one frame into the master. Before the recording's start the
		/// frame is kept pending; after it, frames past the cutoff, before
		/// the start or no later than the last one are refused, and the first
		/// written frame is timed at the start.
		/// </summary>
		public bool Append(ID3D11Texture2D frame, RectI crop, long time)
		{
			if (Failed) return false;
			try
			{
				var start = _start;
				if (start is null)
				{
					// The recording's origin not yet known: this frame waits.
					var scaled = _scaler.Process(frame, crop);
					var d = GraphicsDevice.Shared;
					// The frame is copied into a texture of its own because the scaler's output
					// can be replaced by the next Process call. The texture is created once and
					// reused.
					_pending ??= d.Device.CreateTexture2D(scaled.Description);
					using (d.ContextLock.EnterScope())
					{
						d.Context.CopyResource(_pending, scaled);
					}
					return true;
				}
				if (Cutoff is { } cutoff && time > cutoff) return false;
				long when;
				// The first frame written after the start is moved back to the start time, so the
				// master has no lead-in gap.
				if (_last is null) when = start.Value;
				else
				{
					// Frames from before the start are refused only once a frame has already been
					// written.
					if (time < start.Value) return false;
					if (time <= _lastTime) return false;
					when = time;
				}
				if (!_writer.IsReadyForVideo) { DroppedFrames++; return false; }
				return Write(_scaler.Process(frame, crop), when);
			}
			catch (Exception e) when (Recording.ScreenRecordingWriter.IsMediaError(e)) { Fail(e); return false; }
		}

		private bool Write(ID3D11Texture2D nv12, long time)
		{
			if (!_writer.IsReadyForVideo) { DroppedFrames++; return false; }
			try
			{
				_writer.WriteVideo(nv12, time - _start!.Value);
				FrameCount++;
				_last = nv12;
				_lastTime = time;
				return true;
			}
			catch (Exception e) when (Recording.ScreenRecordingWriter.IsMediaError(e)) { Fail(e); return false; }
		}

		/// <summary>
		/// Records the failure; the master stops taking frames.
		/// </summary>
		private void Fail(Exception e)
		{
			Failed = true;
			Error = ScreenRecordingWriter.Failure.Write(e.Message);
		}

		/// <summary>
		/// Stops encoding at <paramref name="end"/> — the recording's own
		/// end — and returns the file's path, or null if it never got a
		/// frame or couldn't be written (the partial file is deleted then).
		/// </summary>
		public string? Finish(long end)
		{
			if (Failed || _last is not { } last || _start is not { } start)
			{
				Cancel();
				return null;
			}
			// The main file's rule: the last frame holds until the recording's
			// own end.
			if (_lastTime + _frame + HoldThreshold < end)
			{
				// Waits at most about 200ms for the encoder to take the frame.
				for (int wait = 0; wait < 200 && !_writer.IsReadyForVideo; wait++)
					Thread.Sleep(1);
				if (_writer.IsReadyForVideo)
				{
					try { _writer.WriteVideo(last, end - _frame - start); FrameCount++; }
					catch (Exception e) when (Recording.ScreenRecordingWriter.IsMediaError(e)) { Fail(e); }
				}
			}
			_last = null;
			_ended = true;
			try
			{
				// An earlier failure, including one from the repeated frame, goes to the same
				// clean-up as a Finish failure.
				if (Failed) throw Error!;
				// Blocks until every queued frame is encoded and written.
				_writer.Finish();
			}
			catch (Exception e) when (Recording.ScreenRecordingWriter.IsMediaError(e))
			{
				Dispose();
				TryDelete(_spec.PartialPath);
				return null;
			}
			Dispose();
			try
			{
				// Overwrites any existing file at the final path.
				File.Move(_spec.PartialPath, _spec.Path, true);
				return _spec.Path;
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException)
			{
				TryDelete(_spec.PartialPath);
				return null;
			}
		}

		/// <summary>
		/// Throws away the master — stops the writer, closes the scaler,
		/// deletes the partial file. Safe after Finish and idempotent.
		/// </summary>
		public void Cancel()
		{
			_last = null;   // already taken so Append refuses
			if (!_ended)
			{
				_ended = true;
				Dispose();
			}
			// Retries for up to about a second, because the encoder may still hold the file open
			// after Dispose.
			for (int i = 0; i < 20 && File.Exists(_spec.PartialPath); i++)
			{
				TryDelete(_spec.PartialPath);
				if (File.Exists(_spec.PartialPath)) Thread.Sleep(50);   // an encoder may still have it
			}
		}

		// Disposes the writer, the scaler and the pending frame, if any.
		private void Dispose()
		{
			try { _writer.Dispose(); }
			catch (Exception e) when (Recording.ScreenRecordingWriter.IsMediaError(e)) { }
			_scaler.Dispose();
			_pending?.Dispose();
			_pending = null;
		}

	}
}
