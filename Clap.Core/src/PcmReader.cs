namespace Clap.Core;

/// <summary>
/// Interleaved stereo float PCM read in chunks between two frame positions, each chunk stamped with
/// its first frame. Reading ends at the requested end or where the samples run out, whichever
/// comes first.
/// </summary>
public sealed class PcmReader : IPcmReader
{
	readonly float[] _samples;
	readonly int _start;
	int _at;
	readonly int _end;
	readonly int _chunk;

	public PcmReader(float[] samples, int start, int from, int to, int chunk = 1024)
	{
		this._samples = samples;
		// Frames are stereo pairs, so frame f lives at samples index (f - start) * 2.
		this._start = start; // the frame the samples array begins with
		// The range is clamped to the frames the array holds: a from before start begins at start,
		// and a to past the last stored frame ends there.
		_at = System.Math.Max(from, start);
		_end = System.Math.Min(to, start + samples.Length / 2);
		this._chunk = chunk;
	}

	/// <summary>
	/// Interleaved tracks summed, each scaled by its own volume. The longest of them sets the
	/// result's length; shorter ones contribute their own length from index 0.
	/// </summary>
	public static float[] Mix(IReadOnlyList<(float[] Samples, float Volume)> tracks)
	{
		// No tracks gives an empty result rather than an exception from Max on an empty list.
		var mixed = new float[tracks.Count == 0 ? 0 : tracks.Max(t => t.Samples.Length)];
		foreach (var (samples, volume) in tracks)
			for (var j = 0; j < samples.Length; j++)
				mixed[j] += samples[j] * volume;
		return mixed;
	}

	public (int Frame, float[] Data)? Next()
	{
		if (_at >= _end)
			return null;

		// The last chunk can be shorter than the chunk size; a reversed or empty range makes Next
		// return null at once.
		var count = System.Math.Min(_chunk, _end - _at);
		const int channels = 2;
		var interleaved = new float[count * channels];
		Array.Copy(_samples, (_at - _start) * channels, interleaved, 0, count * channels);
		var frame = _at;
		_at += count;
		// A copy, so the caller never shares the reader's samples.
		return (frame, interleaved);
	}

	public void Dispose()
	{
	}
}
