using System.Diagnostics;
using Clap.Core;
using Clap.Media.Editing;
using Clap.Media.Recording;
using Clap.Platform;
using Vortice.Direct3D11;

namespace Clap.Media.Playback;

/// The editor's player: a clock over the edit, and a thread that draws the frame for the
/// clock's time through the same renderer the save uses, and hands it to the presenter.
///
/// Paused, it draws once for each seek or change of plan, waiting for the decoder; playing,
/// it draws at the display's pace and skips a frame the decoder hasn't got ready yet.
public sealed class PlaybackEngine : IEditorPlayer, IDisposable
{
	/// How long a paused draw waits for its frames.
	static readonly TimeSpan StillWait = TimeSpan.FromSeconds(5);

	readonly object _gate = new();
	readonly AutoResetEvent _wake = new(false);
	readonly Thread _thread;
	readonly PreciseTimer _pace = new();
	readonly bool _sound;
	RecordingFrameRenderer? _renderer;
	RecordingRenderPlan? _plan;
	SequenceComposition.Plan? _composition;
	SoundLevels? _levels;
	EditSequence? _sequence;
	SoundOutput? _output;
	int _soundGeneration;
	double _rate;
	// While playing, the time is _anchor plus the time since _anchorStamp at the rate.
	double _anchor;
	long _anchorStamp;
	double? _seek;
	double _lastTime;
	bool _dirty;
	bool _disposed;

	public PlaybackEngine(EditorSources sources, bool sound)
	{
		Sources = sources;
		_sound = sound;
		_thread = new Thread(Run) { IsBackground = true, Name = "playback" };
		_thread.Start();
	}

	public EditorSources Sources { get; }

	/// Where the drawn frames go; none draws into Output only.
	public IFramePresenter? Presenter
	{
		get { lock (_gate) return _presenter; }
		set { lock (_gate) { _presenter = value; _dirty = true; } _wake.Set(); }
	}
	IFramePresenter? _presenter;

	/// Whether playing on past the end starts over.
	public bool Looping { get; set; }

	/// Makes the frame between two frames at a phase, for smooth slow motion.
	public Func<ID3D11Texture2D, ID3D11Texture2D, double, ID3D11Texture2D?>? Interpolate { get; set; }

	/// The person matte of a camera picture at a time.
	public Func<ID3D11Texture2D, double, ID3D11Texture2D>? PersonMask { get; set; }

	/// The last frame drawn; null before the first.
	public ID3D11Texture2D? Output { get { lock (_gate) return _drawnOnce ? _renderer?.Output : null; } }
	bool _drawnOnce;

	public long FramesDrawn { get; private set; }
	/// Frames that were due while playing but whose picture the decoder didn't have yet.
	public long FramesMissed { get; private set; }
	/// Whether the picture shown is the one for the current time.
	public bool ShowsCurrent { get; private set; }

	/// A seek has drawn its frame; the time asked for.
	public event Action<double>? SeekDone;
	/// A frame was drawn for this time.
	public event Action<double>? FrameDrawn;
	/// Playing stopped by itself at the end of the edit.
	public event Action? Stopped;

	public bool HasItem { get { lock (_gate) return _composition is not null; } }
	public bool CanPlayReverse => true;
	public bool CanPlayFastForward => true;
	// Fast reverse would seek for nearly every frame.
	public bool CanPlayFastReverse => false;

	double Duration => _composition?.Duration ?? 0;

	public double Rate
	{
		get { lock (_gate) return _rate; }
		set
		{
			lock (_gate)
			{
				if (value == _rate) return;
				// The clock restarts from where it is, at the new rate.
				_anchor = Now();
				_anchorStamp = Stopwatch.GetTimestamp();
				_rate = value;
				_dirty = true;
			}
			_wake.Set();
			Resound();
		}
	}

	public double CurrentTime { get { lock (_gate) return Now(); } }

	/// The clock's time (under the lock).
	double Now()
	{
		if (_rate == 0) return _anchor;
		double t = _anchor + Stopwatch.GetElapsedTime(_anchorStamp).TotalSeconds * _rate;
		double duration = Duration;
		if (Looping && duration > 0 && _rate > 0 && t >= duration) return t % duration;
		return Math.Clamp(t, 0, duration);
	}

	public void Seek(double t)
	{
		lock (_gate)
		{
			_anchor = Math.Clamp(t, 0, Math.Max(Duration, 0));
			_anchorStamp = Stopwatch.GetTimestamp();
			_seek = t;
			_dirty = true;
		}
		_wake.Set();
		Resound();
	}

	/// The edit's clips: what the player plays, and where the camera's own file starts.
	public void SetClips(IReadOnlyList<Clip> clips, IReadOnlyList<SlowMo> slowMos, double webcamOffset)
	{
		var sequence = new EditSequence(clips, slowMos);
		var composition = Sources.Composition(sequence, webcamOffset);
		lock (_gate)
		{
			_sequence = sequence;
			_composition = composition;
			_anchor = Math.Clamp(_anchor, 0, composition.Duration);
			_dirty = true;
		}
		_wake.Set();
		Resound();
	}

	/// What each frame shows.
	public void SetPlan(RecordingRenderPlan plan)
	{
		lock (_gate) { _plan = plan; _dirty = true; }
		_wake.Set();
	}

	/// The sound's levels, for the sound played with the picture.
	public void SetSoundLevels(SoundLevels? levels)
	{
		lock (_gate) _levels = levels;
		Resound();
	}

	/// Starts the sound again from the clock's time when playing at normal speed, and stops
	/// it otherwise. The sound is made on a worker, read from the start of the edit up to the
	/// time, and a newer call drops what an older one was making.
	void Resound()
	{
		SoundOutput? old;
		int generation;
		bool wanted;
		EditSequence? sequence;
		SoundLevels? levels;
		lock (_gate)
		{
			old = _output;
			_output = null;
			generation = ++_soundGeneration;
			wanted = _sound && _rate == 1 && _sequence is not null && !_disposed;
			sequence = _sequence;
			levels = _levels;
		}
		old?.Dispose();
		if (!wanted) return;
		Task.Run(() =>
		{
			bool Stale() => Volatile.Read(ref _soundGeneration) != generation;
			if (Sources.SoundAt(levels) is not { read: { } read } built) return;
			var edited = EditedSound.Make(sequence!, read, built.channels, built.shifted, Stale);
			if (edited is null) return;
			// Everything before the clock's time is passed over, read up to the time it is by then.
			float[]? first = null;
			while (!Stale() && edited.Next() is { } chunk)
			{
				int at = EditedSound.Sample(CurrentTime);
				if (chunk.Start + chunk.Frames <= at) continue;
				int skip = Math.Max(0, at - chunk.Start);
				first = chunk.Samples[(skip * EditedSound.Channels)..];
				break;
			}
			if (first is null || Stale()) return;
			var output = SoundOutput.Start(() =>
			{
				if (first is { } pending) { first = null; return pending; }
				return Stale() ? null : edited.Next()?.Samples;
			});
			lock (_gate)
			{
				if (generation == _soundGeneration) { _output = output; output = null; }
			}
			output?.Dispose();
		});
	}

	void Run()
	{
		while (true)
		{
			bool playing;
			lock (_gate) playing = _rate != 0;
			IFramePresenter? presenter = Presenter;
			if (playing)
			{
				// A presenter that paces itself holds the loop to the display; otherwise a
				// sixtieth of a second.
				if (presenter is { PacesItself: true }) presenter.WaitForRoom();
				else _pace.Wait(1 / 60.0);
			}
			else _wake.WaitOne();

			double t;
			double? seek;
			bool wrapped = false;
			bool stopped = false;
			RecordingRenderPlan? plan;
			SequenceComposition.Plan? composition;
			lock (_gate)
			{
				if (_disposed) return;
				playing = _rate != 0;
				if (!playing && !_dirty) continue;
				_dirty = false;
				t = Now();
				// A loop back to the start plays the sound from there again.
				wrapped = playing && _rate > 0 && t < _lastTime - 0.5;
				_lastTime = t;
				// Playing forward into the end without looping, or back into the start, stops.
				if (playing && !Looping && ((_rate > 0 && t >= Duration) || (_rate < 0 && t <= 0)))
				{
					_anchor = t;
					_rate = 0;
					stopped = true;
				}
				seek = _seek;
				_seek = null;
				plan = _plan;
				composition = _composition;
			}
			if (wrapped || stopped) Resound();
			if (plan is null || composition is null) continue;
			bool drawn;
			try { drawn = Draw(plan, composition, t, wait: !playing || seek is not null, presenter); }
			catch (Exception exception) when (exception is not OutOfMemoryException)
			{
				Log.Error("editor", "drawing a frame", exception);
				drawn = false;
			}
			if (drawn) FrameDrawn?.Invoke(t);
			if (seek is { } asked) SeekDone?.Invoke(asked);
			if (stopped) Stopped?.Invoke();
		}
	}

	/// Draws the frame at edit time <paramref name="t"/>; false when playing and a frame wasn't
	/// decoded yet, leaving the last picture up.
	bool Draw(RecordingRenderPlan plan, SequenceComposition.Plan composition, double t, bool wait, IFramePresenter? presenter)
	{
		int width = (int)plan.OutputSize.Width, height = (int)plan.OutputSize.Height;
		if (width <= 0 || height <= 0) return false;
		if (_renderer is null || _renderer.Width != width || _renderer.Height != height)
		{
			lock (_gate)
			{
				_renderer?.Dispose();
				_renderer = new RecordingFrameRenderer(width, height);
				_drawnOnce = false;
			}
		}
		var renderer = _renderer;
		long ticks = SequenceComposition.Time(t);
		bool missed = false;

		CachedFrame? FrameAt(FrameStream stream, double seconds)
		{
			var frame = wait ? stream.WaitFrameAt(seconds, StillWait) : stream.FrameAt(seconds);
			if (frame is null) missed = true;
			return frame;
		}

		if (composition.Main.SourceTime(ticks) is not { } source)
		{
			// A time that maps to no source is drawn black.
			RecordingExport.ClearBlack(renderer);
			return Shown(renderer, t, presenter, current: true);
		}

		(double First, double Second, double Phase)? pair = null;
		if (composition.Next != null && plan.Frames is { } frames && plan.SmoothFrame(ticks) is { } smooth)
			pair = (frames.Times[smooth.Item1] + 1e-06, frames.Times[smooth.Item2] + 1e-06, smooth.Item3);

		var main = Sources.Main;
		var current = FrameAt(main, pair?.First ?? source);
		if (current is null)
		{
			FramesMissed++;
			ShowsCurrent = false;
			return false;
		}
		CachedFrame? next = pair is { } smoothPair ? FrameAt(main, smoothPair.Second) : null;

		CachedFrame? webcam = Sources.Webcam is { } webcamStream && composition.Webcam?.SourceTime(ticks) is { } webcamSource
			? FrameAt(webcamStream, webcamSource) : null;
		ID3D11Texture2D? beneath = Sources.Beneath is { } beneathStream && composition.Beneath?.SourceTime(ticks) is { } beneathSource
			? FrameAt(beneathStream, beneathSource)?.Texture : null;
		ID3D11Texture2D? patch = null, nextPatch = null;
		if (Sources.PointerPatch is { } patchStream && composition.PointerPatch != null)
		{
			// Looked up at the time of the main frame drawn, so the two match.
			patch = FrameAt(patchStream, current.Time)?.Texture;
			if (next != null && composition.NextPointerPatch != null)
				nextPatch = FrameAt(patchStream, next.Time)?.Texture;
		}

		ID3D11Texture2D? between = null;
		if (next != null && plan.Interpolates && Interpolate is { } interpolate && pair is { } blend && FrameInterpolator.WantsFrame(blend.Phase))
		{
			try { between = interpolate(renderer.Clean(current.Texture, patch, 0), renderer.Clean(next.Texture, nextPatch, 1), blend.Phase); }
			catch (Exception e) when (e is not OutOfMemoryException) { Log.Warn("editor", "frame interpolation: " + e.Message); }
		}

		ID3D11Texture2D? personMask = null;
		if (webcam != null && plan.WantsPerson && PersonMask is { } mask)
		{
			try { personMask = mask(webcam.Texture, webcam.Time); }
			catch (Exception e) when (e is not OutOfMemoryException) { Log.Warn("editor", "person mask: " + e.Message); }
		}

		renderer.Render(plan, t, new FrameSources(current.Texture)
		{
			Next = next?.Texture,
			Phase = next != null ? pair?.Phase : null,
			Between = between,
			Webcam = webcam?.Texture,
			Beneath = beneath,
			PointerPatch = patch,
			NextPointerPatch = nextPatch,
			PersonMask = personMask,
		});
		// Drawn with what there was: a missing camera or patch frame shows next time.
		return Shown(renderer, t, presenter, current: !missed);
	}

	bool Shown(RecordingFrameRenderer renderer, double t, IFramePresenter? presenter, bool current)
	{
		lock (_gate) _drawnOnce = true;
		presenter?.Present(renderer.Output, renderer.Width, renderer.Height);
		FramesDrawn++;
		ShowsCurrent = current;
		return true;
	}

	public void Dispose()
	{
		lock (_gate)
		{
			if (_disposed) return;
			_disposed = true;
		}
		_wake.Set();
		_thread.Join();
		Resound();
		_renderer?.Dispose();
		_pace.Dispose();
		_wake.Dispose();
	}
}
