using System.IO;
using Clap.Core;
using Clap.Core.Mp4;
using Clap.Media.Playback;
using Clap.Media.Recording;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Clap.Media.Editing;

/// <summary>Muxes rendered frames and decoded audio into one MP4 as they arrive, instead
/// of buffering every frame of the export in memory.</summary>
public sealed class VideoExportWriter : System.IDisposable
{
	readonly VideoScaler _scaler;
	readonly H264Writer _writer;
	readonly PreciseTimer _pace = new();
	readonly string _work, _destination;
	readonly int _fps;
	bool _finished;

	/// <summary>Starts the export into a temporary file beside the destination.
	/// <paramref name="soundTracks"/> is the number of audio tracks the file carries.</summary>
	public VideoExportWriter(string destination, int width, int height, int bitrate,
		int fps = 60, int soundTracks = 0,
		double keyFrameSeconds = 0.5)
	{
		_destination = destination;
		_fps = fps;
		string sibling = Path.GetDirectoryName(Path.GetFullPath(destination)) ?? ".";
		Directory.CreateDirectory(sibling);
		_work = CaptureFiles.TemporaryPath(sibling, "mp4");
		_scaler = new VideoScaler(width, height, 24, Format.NV12, false,
			ColorSpaceType.YcbcrStudioG22LeftP709);
		_writer = new H264Writer(_work, width, height, bitrate, fps, soundTracks, 10,
			keyFrameSeconds);
	}
	public int FramesWritten => _writer.FramesWritten;

	/// <summary>Converts the compositor's premultiplied-BGRA output to the NV12 the
	/// encoder takes, and hands the frame to the muxer at its place on the timeline.
	/// Blocks while the encoder is behind (see the loop below), so the caller should
	/// assume it takes as long as the encoder - check cancellation between frames.</summary>
	public void WriteFrame(ID3D11Texture2D bgra, int index)
	{
		int spins = 0;
		// Waits in half-millisecond steps, at most 40000 of them (about 20 seconds), then writes
		// the frame anyway rather than blocking forever.
		while (!_writer.IsReadyForVideo && spins++ < 40000)
			_pace.Wait(0.5);

		Texture2DDescription description = bgra.Description;
		ID3D11Texture2D nv12 = _scaler.Process(bgra,
			new RectI(0, 0, (int)description.Width, (int)description.Height), 0);
		// Timestamps are in 100 ns units: frame 90 at 60 fps is 90 * 1e7 / 60 = 15,000,000, i.e.
		// 1.5 s; rounding keeps fractional rates like 30000/1001 from drifting down.
		_writer.WriteVideo(nv12, (long)System.Math.Round(index * 1e7 / _fps));
	}

	/// <summary>Makes <paramref name="texture"/> safe to hand to a writer that returns
	/// before it's done with it. Readers hand frames out as pool-backed textures on the
	/// promise that the consumer copies; queueing them instead would let the next read
	/// scribble over a frame the encoder is still using - so a fresh copy owns its
	/// lifetime outright.</summary>
	public static ID3D11Texture2D Owned(ID3D11Texture2D texture)
	{
		GraphicsDevice gpu = GraphicsDevice.Shared;
		Texture2DDescription description = texture.Description;
		ID3D11Texture2D copy = gpu.Device.CreateTexture2D(description);
		lock (gpu.ContextLock)
			TextureCopy.Whole(gpu.Context, copy, texture, 0,
				(int)description.Width, (int)description.Height);
		return copy;
	}

	/// <summary>Writes interleaved float32 at 48 kHz from <paramref name="sampleOffset"/>
	/// (the start of this span) into output track <paramref name="track"/>.</summary>
	public void WriteSound(int track, System.ReadOnlySpan<float> interleaved, long sampleOffset)
		=> _writer.WriteAudio(track, interleaved, sampleOffset * 10000000L / 48000);

	/// <summary>Finishes the file - repositions it for streaming, stamps it, moves it over
	/// the destination (replacing it). Returns the destination path.</summary>
	public string Finish(string software, System.Func<bool>? cancelled = null)
	{
		// The writer must be finished and closed before the file is rewritten for streaming, or
		// its tail may be unwritten or still locked.
		_writer.Finish();
		_writer.Dispose();
		string fast = _work + ".fast";
		try
		{
			// A null cancellation callback means the export is never cancelled.
			Mp4File.Faststart(_work, fast, cancelled ?? (() => false));
			if (software != null)
				Mp4Metadata.WriteSoftware(fast, software, cancelled);
			File.Move(fast, _destination, true); // now complete, so safe to replace the old file
			// Set only after the move, so Dispose still deletes the temporary file if any step
			// before it throws.
			_finished = true;
			return _destination;
		}
		finally
		{
			// Both temporaries go whether or not the move happened; after a successful move
			// neither exists, so this is a no-op.
			TryDelete(_work);
			TryDelete(fast);
		}
	}

	static void TryDelete(string path)
	{
		// Cleanup is best effort: a file still held open is left behind rather than hiding the
		// original exception.
		try { if (File.Exists(path)) File.Delete(path); } catch (IOException) { }
	}

	public void Dispose()
	{
		_scaler.Dispose();
		_pace.Dispose();
		if (!_finished) // cancelled or failed before Finish: the partial file shouldn't linger
		{
			// The writer may already be disposed or in a broken state here, so any failure is
			// swallowed.
			try { _writer.Dispose(); } catch (System.Exception) { }
			TryDelete(_work);
		}
	}
}
