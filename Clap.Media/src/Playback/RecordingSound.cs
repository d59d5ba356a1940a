namespace Clap.Media.Playback;

using System;
using System.Collections.Generic;

using Clap.Core;

/// <summary>Wires the pure selection and loudness model to the FFmpeg audio track reader.</summary>
public static class RecordingSound
{
	/// <summary>
	/// The selected speaker-level tracks as ONE mixed reader, the count, and
	/// the SAMPLE-exact full duration of the first track.
	/// </summary>
	public static (Func<double, double, IPcmReader> Reader, int Sources, (double From, double To) FullTime)
		For(string file, IReadOnlyList<string>? sounds, SoundLevels? levels)
	{
		int count = AudioTrackReader.Count(file);
		// Unless more than one sound is chosen, at most one track is mixed, even when the file
		// holds several.
		var mixed = RecordingExporter.MixedTracks(sounds is not { Count: > 1 } ? Math.Min(count, 1) : count, sounds, levels);

		if (mixed.Count == 0)
			return (static (_, _) => new PcmReader([], 0, 0, 0), 0, (0d, 0d));

		double duration;

		// Length comes from the first mixed track only.
		using (var probe = new AudioTrackReader(file, mixed[0].Item1))
			duration = probe.Duration;

		// The factory opens every track for the span; any later failure disposes the readers
		// already opened before rethrowing, so none are left open.
		return (
			(from, to) => {
				var readers = new List<(IPcmReader Reader, float Level)>();

				try
				{
					foreach (var (index, level) in mixed)
						readers.Add((new AudioTrackReader(file, index, from, to), level));
				}
				catch
				{
					foreach (var (reader, _) in readers)
						reader.Dispose();

					throw;
				}

				// Mixed clamped to the source's own reference window.
				return new MixedPcmReader(readers, EditedSound.Sample(from), EditedSound.Sample(to));
			},
			mixed.Count,
			(0d, duration > 0 ? duration : double.MaxValue / 4));
	}
}
