using System.Diagnostics;
using Clap.Media.Decoding;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Clap.Media.Editing;

/// <summary>One video file's frames on demand: a decoder on its own thread that reads forward
/// (or seeks) to the times asked for, and keeps what it decoded as textures of its own, up to
/// a budget in bytes, dropping the least recently used first.</summary>
public sealed class FrameStream : IDisposable
{
	/// <summary>Asked times at most this far past the last decoded frame are read up to rather
	/// than sought to.</summary>
	const double ReadAhead = 2.0;

	/// <summary>The most recently handed-out frames are never dropped.</summary>
	const long Protected = 8;

	const double Tolerance = 1e-6;

	readonly IVideoSource _source;
	readonly long _budget;
	readonly long _frameBytes;
	readonly object _gate = new();
	readonly SortedList<double, CachedFrame> _cache = new();
	readonly Thread _thread;
	long _stamp;
	double? _wanted;
	CachedFrame? _lastDecoded;
	bool _atEnd;
	bool _failed;
	// A seek to a time before the stream's first frame finds it first: times before it show it.
	double _head = double.PositiveInfinity;
	// The time the decoder's current run was sought for; a new decoder starts at 0.
	double _reach;
	bool _disposed;

	/// <summary>Opens the file's decoder; throws as <see cref="VideoSource.Open"/> does.</summary>
	public FrameStream(string path, long budgetBytes)
	{
		Path = path;
		_source = VideoSource.Open(path);
		Width = _source.Width;
		Height = _source.Height;
		Duration = _source.Duration;
		_budget = budgetBytes;
		_frameBytes = (long)Width * Height * 4;
		_thread = new Thread(Run) { IsBackground = true, Name = "frame-stream" };
		_thread.Start();
	}

	public string Path { get; }
	public int Width { get; }
	public int Height { get; }
	public double Duration { get; }

	/// <summary>How many frames past an asked time are decoded ahead.</summary>
	public int Lookahead { get; init; } = 4;

	/// <summary>The decoder's counts, for measuring.</summary>
	public long Seeks { get; private set; }
	public long FramesDecoded { get; private set; }
	public TimeSpan DecodeTime { get; private set; }

	/// <summary>The frame showing at <paramref name="seconds"/> when it is decoded already,
	/// else null; either way the decoder works towards it.</summary>
	public CachedFrame? FrameAt(double seconds)
	{
		lock (_gate)
		{
			if (Find(seconds) is { } frame)
			{
				Ask(seconds, ahead: true);
				return Hand(frame);
			}
			Ask(seconds, ahead: false);
			return null;
		}
	}

	/// <summary>The frame showing at <paramref name="seconds"/>, waiting up to
	/// <paramref name="wait"/> for the decoder; null when it didn't come in time, the file
	/// can't be read there, or the stream is disposed.</summary>
	public CachedFrame? WaitFrameAt(double seconds, TimeSpan wait)
	{
		long deadline = Stopwatch.GetTimestamp() + (long)(wait.TotalSeconds * Stopwatch.Frequency);
		lock (_gate)
		{
			while (true)
			{
				if (_disposed) return null;
				if (Find(seconds) is { } frame)
				{
					Ask(seconds, ahead: true);
					return Hand(frame);
				}
				if (_failed) return null;
				Ask(seconds, ahead: false);
				long left = deadline - Stopwatch.GetTimestamp();
				if (left <= 0) return null;
				Monitor.Wait(_gate, TimeSpan.FromSeconds(Math.Min(left / (double)Stopwatch.Frequency, 0.1)));
			}
		}
	}

	CachedFrame Hand(CachedFrame frame)
	{
		frame.LastUsed = ++_stamp;
		frame.HandedOut = _stamp;
		return frame;
	}

	void Ask(double seconds, bool ahead)
	{
		// With the frame at hand, only the look-ahead is left to decode.
		if (ahead && _wanted is { } current && Math.Abs(current - seconds) < Tolerance) return;
		_wanted = seconds;
		_failed = false;
		Monitor.PulseAll(_gate);
	}

	/// <summary>The frame covering <paramref name="seconds"/>, or null (under the lock).</summary>
	CachedFrame? Find(double seconds)
	{
		if (_cache.Count == 0) return null;
		if (seconds < _head && _cache.TryGetValue(_head, out CachedFrame? first)) return first;
		IList<double> times = _cache.Keys;
		int lo = 0, hi = times.Count - 1, found = -1;
		while (lo <= hi)
		{
			int mid = (lo + hi) / 2;
			if (times[mid] <= seconds + Tolerance) { found = mid; lo = mid + 1; }
			else hi = mid - 1;
		}
		if (found < 0) return null;
		CachedFrame frame = _cache.Values[found];
		// The last frame of the file shows until the end.
		if (seconds < frame.End - Tolerance || (_atEnd && frame == _lastDecoded && !frame.NextKnown))
			return frame;
		return null;
	}

	/// <summary>How many frames past <paramref name="seconds"/> are decoded already, as far as
	/// the decoder's own run goes (under the lock).</summary>
	int DecodedAhead(double seconds)
	{
		if (_lastDecoded is null || _lastDecoded.Time < seconds - ReadAhead) return 0;
		int count = 0;
		foreach (double time in _cache.Keys)
			if (time > seconds + Tolerance && time <= _lastDecoded.Time) count++;
		return count;
	}

	void Run()
	{
		while (true)
		{
			double target;
			bool seek;
			lock (_gate)
			{
				while (!_disposed && !NeedsWork())
					Monitor.Wait(_gate);
				if (_disposed) return;
				target = _wanted!.Value;
				// Reading forward is cheaper than a seek while the time is a little ahead of
				// the decoder; anything behind it, or far ahead, is sought to.
				double at = _lastDecoded?.Time ?? _reach;
				seek = target < at - Tolerance || target > Math.Max(at, _reach) + ReadAhead;
			}
			try
			{
				if (seek)
				{
					_source.Seek(target);
					lock (_gate)
					{
						Seeks++;
						_reach = target;
						_lastDecoded = null;
						_atEnd = false;
					}
				}
				DecodeOne(target);
			}
			catch (Exception exception) when (exception is not OutOfMemoryException)
			{
				Clap.Platform.Log.Warn("video", $"decoding {System.IO.Path.GetFileName(Path)} at {target:F3} s: {exception.Message}");
				lock (_gate)
				{
					_failed = true;
					_wanted = null;
					Monitor.PulseAll(_gate);
				}
			}
		}
	}

	/// <summary>Whether the asked time still lacks its frame or its look-ahead (under the lock).</summary>
	bool NeedsWork()
	{
		if (_wanted is not { } wanted || _failed) return false;
		if (Find(wanted) is null) return !(_atEnd && _lastDecoded is not null && wanted >= _lastDecoded.Time);
		return !_atEnd && DecodedAhead(wanted) < Lookahead;
	}

	void DecodeOne(double target)
	{
		long started = Stopwatch.GetTimestamp();
		DecodedFrame? decoded = _source.ReadNext();
		if (decoded is null)
		{
			lock (_gate)
			{
				_atEnd = true;
				// The last frame lasts to the end of the file.
				if (_lastDecoded is { } last)
					last.Duration = Math.Max(last.Duration, Duration - last.Time);
				Monitor.PulseAll(_gate);
			}
			return;
		}
		CachedFrame frame;
		using (decoded)
		{
			ID3D11Texture2D copy = Copy(decoded);
			frame = new CachedFrame(copy, decoded.Time, decoded.Duration > 0 ? decoded.Duration : 1 / 60.0);
		}
		lock (_gate)
		{
			FramesDecoded++;
			DecodeTime += Stopwatch.GetElapsedTime(started);
			if (_lastDecoded is null && frame.Time > target + Tolerance)
				_head = Math.Min(_head, frame.Time);
			if (_lastDecoded is { } previous && previous.Time < frame.Time)
			{
				// The previous frame lasts until this one starts.
				previous.Duration = frame.Time - previous.Time;
				previous.NextKnown = true;
			}
			if (_cache.TryGetValue(frame.Time, out CachedFrame? known))
			{
				// Decoded again after a seek: the kept one stays, so its holders keep a live texture.
				frame.Texture.Dispose();
				known.Duration = Math.Max(known.Duration, frame.Duration);
				frame = known;
			}
			else
			{
				frame.LastUsed = _stamp;
				_cache.Add(frame.Time, frame);
				Trim();
			}
			_lastDecoded = frame;
			Monitor.PulseAll(_gate);
		}
	}

	/// <summary>Drops the least recently used frames over the budget (under the lock).</summary>
	void Trim()
	{
		while (_cache.Count * _frameBytes > _budget && _cache.Count > 1)
		{
			CachedFrame? oldest = null;
			foreach (CachedFrame candidate in _cache.Values)
				if (candidate != _lastDecoded && _stamp - candidate.LastUsed >= Protected
					&& (oldest is null || candidate.LastUsed < oldest.LastUsed))
					oldest = candidate;
			if (oldest is null) return;
			_cache.Remove(oldest.Time);
			oldest.Texture.Dispose();
		}
	}

	/// <summary>The decoder's picture copied into a texture of the stream's own, since the
	/// decoder reuses its textures.</summary>
	ID3D11Texture2D Copy(DecodedFrame decoded)
	{
		GraphicsDevice gpu = GraphicsDevice.Shared;
		Texture2DDescription description = decoded.Texture.Description;
		ID3D11Texture2D copy = gpu.Device.CreateTexture2D(new Texture2DDescription
		{
			Width = (uint)Width, Height = (uint)Height, MipLevels = 1, ArraySize = 1,
			Format = description.Format, SampleDescription = new SampleDescription(1, 0),
			Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource,
		});
		using (gpu.ContextLock.EnterScope())
			gpu.Context.CopySubresourceRegion(copy, 0, 0, 0, 0, decoded.Texture, (uint)decoded.Subresource,
				new Box(0, 0, 0, Math.Min(Width, (int)description.Width), Math.Min(Height, (int)description.Height), 1));
		return copy;
	}

	public void Dispose()
	{
		lock (_gate)
		{
			if (_disposed) return;
			_disposed = true;
			Monitor.PulseAll(_gate);
		}
		_thread.Join();
		lock (_gate)
		{
			foreach (CachedFrame frame in _cache.Values)
				frame.Texture.Dispose();
			_cache.Clear();
		}
		_source.Dispose();
	}
}
