namespace Clap.Media.Playback;

using Clap.Core;

/// <summary>The media-owned fact sheet for a decodable video file.</summary>
public sealed record VideoFacts(
	CGSize NaturalSize,
	double Duration,
	string Codec,
	string CodecName,
	CGAffineTransform Transform,
	FrameTimes? Frames,
	bool IsDecodable,
	int SoundTracks,
	bool IsHdr)
{
	/// <summary>The track's loop length.</summary>
	public double TrackDuration { get; init; }

	/// <summary>The fixed frame cadence (the media default until the stream says otherwise).</summary>
	public double FrameRate => Frames?.Rate ?? 60;
}
