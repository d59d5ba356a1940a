using System.IO;
using System.Runtime.InteropServices;
using Clap.Core;
using Clap.Media.Editing;
using Clap.Platform;
using SharpGen.Runtime;

namespace Clap.Media.Playback;

/// The video sources of an edited recording, and its sound read on demand.
///
/// The video's decoders stay open while the sources do; the sound is opened
/// only when it is asked for.
public sealed class EditorSources : IDisposable
{
	public FrameStream Main { get; }
	public FrameStream? Webcam { get; }
	/// The video of the screen beneath the webcam's circle.
	public FrameStream? Beneath { get; }
	/// Like Beneath, for the screen beneath the pointer.
	public FrameStream? PointerPatch { get; }
	/// The main source's real frame times, when they could be read.
	public FrameTimes? Frames { get; }

	public EditorSources(RecordingDocument document, long budgetBytes = 1L << 30)
	{
		MainPath = document.Source.File;
		Main = new FrameStream(MainPath, budgetBytes);
		var facts = EditorMedia.Facts(MainPath);
		// A missing or zero track duration falls back to the stream's own duration.
		MainDuration = (facts?.TrackDuration is { } d && d > 0) ? d : Main.Duration;
		Frames = facts?.Frames;
		if (document.Webcam is { } webcamPath)
		{
			// One that can't be read is left out, with a warning. Its own budget: its
			// frames are a fraction of the screen's.
			try { Webcam = new FrameStream(webcamPath, 1L << 28); }
			catch (Exception ex) when (ex is NotSupportedException or COMException or SharpGenException)
			{
				Log.Warn("editor", $"the camera's file can't be read: {ex.Message}");
			}
		}
		if (document.BeneathForSource is { } beneath)
		{
			// The beneath-camera and pointer videos get 128 MiB each, against 256 MiB for the
			// webcam and 1 GiB by default for the screen.
			try { Beneath = new FrameStream(beneath.Item1, 1L << 27); }
			catch (Exception ex) when (ex is NotSupportedException or COMException or SharpGenException)
			{
				Log.Warn("editor", $"the screen beneath the camera can't be read: {ex.Message}");
			}
		}
		if (document.PointerPatchForSource is { } pointerPatch)
		{
			try { PointerPatch = new FrameStream(pointerPatch, 1L << 27); }
			catch (Exception ex) when (ex is NotSupportedException or COMException or SharpGenException)
			{
				Log.Warn("editor", $"the screen beneath the pointer can't be read: {ex.Message}");
			}
		}
		// The sound's own file, and the names of its two sounds when there are two.
		// Opened on demand.
		_soundFile = document.Original;
		_soundNames = document.HasTwoSounds ? document.Sounds : null;
	}
	private readonly string? _soundFile;
	private readonly IReadOnlyList<string>? _soundNames;

	public (Func<double, double, IPcmReader>? Read, int Channels, (double Source, double Edited) Shifted)? Sound { get; private set; }

	/// The edited sound at these levels — null when there is nothing to read (no
	/// sound at all, the file is gone, or it can't be decoded).
	public (Func<double, double, IPcmReader>? read, int channels, (double source, double edited) shifted)? SoundAt(SoundLevels? levels)
	{
		// Checked each call, so a sound file removed after opening gives null rather than an
		// error.
		if (_soundFile == null || !File.Exists(_soundFile)) return null;
		try
		{
			var built = RecordingSound.For(_soundFile, _soundNames, levels);
			// A decoder that finds no channels counts as no sound.
			return built.Sources <= 0 ? null : built;
		}
		catch (Exception ex) when (ex is InvalidDataException or SharpGenException or COMException)
		{
			Log.Warn("editor", $"the recording's sound can't be read: {ex.Message}");
			return null;
		}
	}

	/// The stream composition of the current edit, for the player.
	public SequenceComposition.Plan Composition(EditSequence sequence, double webcamOffset)
	{
		static MediaTimeRange Range(double length) => new(MediaTime.Zero,
			MediaTime.FromSeconds(Math.Max(length, 0.001), 600000));
		return SequenceComposition.Make(sequence,
			Range(MainDuration), null, Frames,
			Webcam is not null ? Range(VideoDuration(Webcam)) : null,
			webcamOffset,
			Beneath is not null ? Range(VideoDuration(Beneath)) : null,
			PointerPatch is not null ? Range(VideoDuration(PointerPatch)) : null);
	}

	public string MainPath { get; }
	public double MainDuration { get; }

	/// A source's duration from its own metadata, or Duration when it has none.
	public static double VideoDuration(FrameStream stream) =>
		EditorMedia.Facts(stream.Path)?.TrackDuration is { } d && d > 0 ? d : stream.Duration;

	public void Dispose()
	{
		Main.Dispose();
		Webcam?.Dispose();
		Beneath?.Dispose();
		PointerPatch?.Dispose();
	}
}
