using System;
using System.IO;

namespace Clap.Media.Decoding;

/// <summary>Picks the decoder a file can actually be played with.</summary>
public static class VideoSource
{
	public static IVideoSource Open(string path)
	{
		// This test opens the file and decodes a frame, then opens it again; the cost comes before
		// every playback.
		if (VideoReader.CanDecode(path, out string reason))
			return new VideoReader(path);
		// Media Foundation can't play it: fall back to FFmpeg.
		Clap.Platform.Log.Info("video", $"Windows can't decode {Path.GetFileName(path)} ({reason}); trying FFmpeg");
		if (!FfmpegReader.IsAvailable)
			throw new NotSupportedException("Clap can’t decode this video’s format on this PC.");
		return new FfmpegReader(path);
	}
	/// <summary>The source's picture at <paramref name="seconds"/> - the LATEST frame
	/// starting at-or-before it, the contract every player shares.</summary>
	public static DecodedFrame? FrameAt(this IVideoSource source, double seconds)
	{
		source.Seek(seconds);
		const double tolerance = 1e-6;
		DecodedFrame? latest = null;
		while (true)
		{
			DecodedFrame? frame = source.ReadNext();
			if (frame is null)
				break;
			// Frames come in presentation order after a seek, so the first past the position ends
			// the search.
			if (frame.Time > seconds + tolerance)
			{
				// the first one past the position: the previous is IT when there
				// is one.
				if (latest is null)
					return frame; // nothing before the position.
				frame.Dispose();
				return latest;
			}
			latest?.Dispose();
			latest = frame;
		}
		return latest;
	}
}
