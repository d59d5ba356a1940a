using Clap.Core;
using Info = Clap.Core.RecordingProject.Info;
using Clap.Media.Editing;
using Clap.Platform;
using Vortice.Mathematics;

namespace Clap.Media.Recording;

/// The numbers a recording is made with: its frame rates, bitrates and sizes, and what it
/// costs to write and to save.
public static class RecordingRules
{
	public const int MasterBitrateBase = 12_000_000;

	/// How long a recording waits, from the time it's asked to stop, before it shows its
	/// own card.
	public const double SavingCardDelay = 0.25;

	/// A picture-in-picture's own bitrate, frame rate and largest size.
	public const int WebcamBitrate = 4_000_000;
	public const int WebcamFrameRate = 30;
	public static readonly (int Width, int Height) WebcamBox = (1280, 720);

	/// The frame rate a recording asks for: 120 when the maximum is asked for on a display of
	/// at least 120 Hz and a picture no bigger than 1920 × 1080, and 60 otherwise.
	public static int FrameRate(RecordingFrameRate setting, int displayHz, int width, int height)
	{
		// The frame count limits 120 fps to 1920 × 1080 pixels or fewer; a 2560 × 1080 picture
		// stays at 60.
		if (setting != RecordingFrameRate.Fps120 || displayHz < 120 ||
		    width * height > 1920 * 1080)
			return 60;
		return 120;
	}

	/// The bitrate the master is written at: higher above 60 frames a second.
	public static int MasterBitrate(int frameRate) =>
		frameRate <= 60 ? MasterBitrateBase : 18_000_000;

	/// Whether a picture is small enough to keep a master of.
	public static bool RecordsMaster(int width, int height) =>
		width * height <= 1920 * 1080;

	/// Whether a recording captures the screen without its pointer.
	public static bool CapturesWithoutPointer(bool pointer, bool project, int width, int height,
		bool masterAllowed = true) =>
		pointer && project && (!masterAllowed || !RecordsMaster(width, height));

	/// Scales a size so neither side is bigger than the box's, rounding down to even sides.
	public static (int Width, int Height) Fit(int w, int h, (int Width, int Height) box)
	{
		// Never below 2 × 2, so a tiny or zero size still gives a picture an encoder can take.
		int Even(double v) => Math.Max(2, (int)v / 2 * 2);
		// Capped at 1, so smaller pictures are never scaled up; the Max(1, …) keeps a zero side
		// from dividing by zero.
		var scale = Math.Min(1,
			Math.Min(
				(double)box.Width / Math.Max(1, w),
				(double)box.Height / Math.Max(1, h)));
		// For example, 1920 × 1200 in a 1280 × 720 box scales by 0.6 and gives 1152 × 720.
		return (Even(w * scale), Even(h * scale));
	}

	/// The webcam's size, fitted to the box turned the camera's way.
	public static (int Width, int Height) WebcamSize(int width, int height) =>
		Fit(width, height, width >= height ? WebcamBox : (WebcamBox.Height, WebcamBox.Width));

	public static double BytesPerSecond(VideoQuality quality, AudioSource audio,
		bool master = false, int frameRate = 60, int webcamBitrate = 0)
	{
		// Both sources count as two 160 kb/s tracks.
		var audioBits = audio == AudioSource.Both
			? 320_000
			: audio == AudioSource.None
				? 0
				: 160_000;
		return (quality.Bitrate(frameRate) + audioBits
		        + (master ? MasterBitrate(frameRate) : 0) + webcamBitrate) / 8.0
			// 10%: saying how big a recording would be is an estimate anyway, and an
			// estimate that's low is the wrong direction to get wrong in.
		       * 1.1;
	}

	/// What this recording's files cost to write while it's being made, in bytes a second:
	/// the recording itself, with a second file's worth when there is a webcam, both kinds of
	/// sound, or no master.
	public static double StartBytesPerSecond(VideoQuality quality, AudioSource audio, int width,
		int height, int frameRate, int webcamBitrate = 0)
	{
		// In any of these cases a second file is written alongside, estimated as a microphone-only
		// recording with no master.
		var writesFile = webcamBitrate > 0 || audio == AudioSource.Both ||
		                 !RecordsMaster(width, height);
		return BytesPerSecond(
			       quality,
			       audio,
			       RecordsMaster(width, height),
			       frameRate,
			       webcamBitrate)
		       + (writesFile
			       ? BytesPerSecond(quality, AudioSource.Mic, false, frameRate)
			       : 0);
	}

	/// The time allowed for saving once the recording has stopped: ten seconds, and two more
	/// for every 150 MB written when the files are rewritten.
	public static double SaveAllowance(
		double unsavedSeconds,
		double bytesPerSecond,
		bool rewrites)
	{
		var writing = unsavedSeconds * bytesPerSecond;
		// For example, 600 s at 2 MB/s writes 1.2 GB: 10 + 16 = 26 seconds.
		return 10 + (rewrites ? writing / 150_000_000 * 2 : 0);
	}

	/// 3:07 under an hour, otherwise 1:03:07 — the way every card and label here shows a
	/// recording's length.
	public static string Format(double seconds)
	{
		// Rounded first, so 59.6 s shows as 1:00, not 0:60; negative lengths show as 0:00.
		var whole = (int)CGMath.Rounded(Math.Max(0, seconds));
		return whole < 3600
			? $"{whole / 60}:{whole % 60:00}"
			: $"{whole / 3600}:{whole / 60 % 60:00}:{whole % 60:00}";
	}

	public static string AudioTag(AudioSource audio, bool camera)
	{
		var clip = audio switch
		{
			AudioSource.Mic => " · mic",
			AudioSource.System => " · audio",
			AudioSource.Both => " · mic + audio",
			_ => "",
		};
		return clip + (camera ? " · camera" : "");
	}

	/// The finished recording's card, sizes in video pixels.
	public static string CardSubtitle(int width, int height, double seconds,
		string tag) =>
		$"{width} × {height} · {Format(seconds)}{tag}";

	/// The recording's sound tracks, by name.
	public static IReadOnlyList<string> SoundTracks(AudioSource audio) => audio switch
	{
		AudioSource.System => ["system"],
		AudioSource.Mic => ["microphone"],
		AudioSource.Both => ["system", "microphone"],
		_ => [],
	};

	/// Whether the recording's files have to be placed again once they are in the project:
	/// with a webcam, more than one sound track, or the pointer.
	public static bool PlacedAgain(bool webcam, int soundTracks, bool pointer = false) =>
		webcam || soundTracks > 1 || pointer;

	/// What the project records about the pointer once a recording is done.
	public static PointerOutcome PointerOutcome(
		bool captured, bool drawing, double? until, bool patch)
	{
		if (!captured) return new PointerOutcome(null, null, null, false, true);
		// An unknown stopping moment counts as never stopped; a stop at 0 or before means the
		// pointer was never in the recording.
		if (!drawing || until.GetValueOrDefault(1) <= 0)
			return new PointerOutcome(true, null, 0, true, true);
		// Drawn into the frames but with no patch to undo it, so the outcome is kept without drawn
		// info.
		if (!patch) return new PointerOutcome(null, null, until, false, false);
		return new PointerOutcome(
			null,
			new Info.PointerDrawnInfo(until),
			until,
			false,
			true);
	}
}
