using Clap.Core.Mp4;

namespace Clap.Media.Recording;

/// <summary>
/// Settings written into a finished MP4's header without touching its media.
/// </summary>
public static class Mp4Settings
{
	/// <summary>
	/// Turns sound tracks of <paramref name="path"/> off, so a player sounds only the rest:
	/// the tracks at <paramref name="tracks"/> (counted among the sound tracks from 0), or, when
	/// null, every one but the first, which is the mix. The header is rewritten in front of the
	/// media with <paramref name="edit"/> applied as well.
	/// </summary>
	/// <returns>Whether it was done; false when <paramref name="cancelled"/> stopped it, and
	/// the file is then as it was.</returns>
	public static bool Mute(string path, IReadOnlyCollection<int>? tracks, Action<Mp4Box>? edit,
		Func<bool>? cancelled)
	{
		try
		{
			Mp4File.RewriteMoov(path, moov =>
			{
				int sound = 0;
				foreach (var trak in moov.Children.Where(b => b.Type == "trak"))
				{
					if (!IsSound(trak)) continue;
					bool off = tracks?.Contains(sound) ?? sound > 0;
					sound++;
					if (off && trak.Child("tkhd") is { Payload.Length: >= 4 } header)
						// The low bit of the header's flags is "track enabled".
						header.Payload[3] &= 0xFE;
				}
				edit?.Invoke(moov);
			}, true, cancelled);
			return true;
		}
		catch (OperationCanceledException)
		{ return false; }
	}

	/// <summary>Whether the track's handler is sound (<c>soun</c>): version and flags, a
	/// predefined field, then the handler type.</summary>
	static bool IsSound(Mp4Box trak) =>
		trak.Find("mdia", "hdlr") is { Payload.Length: >= 12 } handler
		&& handler.Payload.AsSpan(8, 4).SequenceEqual("soun"u8);
}
