namespace Clap.Overlay;

public sealed class Curve
{
	public static readonly Curve Linear = new(0, 0, 1, 1);
	public static readonly Curve EaseIn = new(0.42, 0, 1, 1);
	public static readonly Curve EaseOut = new(0, 0, 0.58, 1);
	public static readonly Curve EaseInEaseOut = new(0.42, 0, 0.58, 1);
	public static readonly Curve Default = new(0.25, 0.1, 0.25, 1.0);
	public static readonly Curve Gentle = new(0.22, 1.0, 0.36, 1.0);

	public Curve(double x1, double y1, double x2, double y2) { X1 = x1; Y1 = y1; X2 = x2; Y2 = y2; }

	public double X1 { get; }
	public double Y1 { get; }
	public double X2 { get; }
	public double Y2 { get; }

	private static double Bezier(double t, double p1, double p2) => ((1 - 3 * p2 + 3 * p1) * t + (3 * p2 - 6 * p1)) * t * t + 3 * p1 * t;
	private static double Slope(double t, double p1, double p2) => 3 * (1 - 3 * p2 + 3 * p1) * t * t + 2 * (3 * p2 - 6 * p1) * t + 3 * p1;

	// Newton iterations then bisection fallback
	public double Y(double x)
	{
		if (x <= 0) return 0;
		if (x >= 1) return 1;
		double t = x;
		for (int i = 0; i < 8; i++)
		{
			double d = Bezier(t, X1, X2) - x;
			if (Math.Abs(d) < 1e-7) return Bezier(t, Y1, Y2);
			double s = Slope(t, X1, X2);
			if (Math.Abs(s) < 1e-6) break;
			t -= d / s;
		}
		// Bisection restarts from t = x over [0, 1] when Newton's method neither converges nor has
		// a usable slope.
		double lo = 0, hi = 1;
		t = x;
		for (int i = 0; i < 40; i++)
		{
			double d = Bezier(t, X1, X2);
			if (Math.Abs(d - x) < 1e-7) break;
			if (d < x) lo = t; else hi = t;
			t = (lo + hi) / 2;
		}
		return Bezier(t, Y1, Y2);
	}
}

public sealed class AnimatedValue
{
	private double _from;
	private double _to;
	private double _start;
	private double _duration;
	private Curve? _curve;
	private Spring? _spring;
	private double _velocity;

	public AnimatedValue(double value) { _from = value; _to = value; }
	public double Target => _to;

	public double Value(double now)
	{
		if (_duration <= 0 || now >= _start + _duration) return _to;
		double e = now - _start;
		if (e <= 0) return _from;
		// The spring is given elapsed seconds, while the curve is given progress from 0 to 1. With
		// a 0.2 s Linear curve from 0 to 10, at 0.1 s this returns 5.
		double p = _spring != null ? _spring.Value(e, _velocity) : _curve!.Y(e / _duration);
		return _from + (_to - _from) * p;
	}

	public bool IsAnimating(double now) => _duration > 0 && now < _start + _duration;

	public void Set(double v) { _from = _to = v; _duration = 0; _spring = null; }

	public void Animate(double to, double duration, Curve curve, double now, double? from = null)
	{
		if (duration <= 0) { Set(to); return; }
		// Starting from the current value lets a retarget mid-animation continue without a jump.
		_from = from ?? Value(now);
		_to = to;
		_start = now;
		_duration = duration;
		_curve = curve;
		_spring = null;
	}

	// Spring from the current value and (possibly negative) velocity toward the target
	public void Spring(double to, Spring spring, double now, double initialVelocity = 0)
	{
		_from = Value(now);
		_to = to;
		_start = now;
		_spring = spring;
		_velocity = initialVelocity;
		// Once this duration passes, Value returns the target exactly.
		_duration = spring.SettlingDuration(0.001);
		_curve = null;
	}
}

// Accessibility: honour the global "reduce motion" setting so animation becomes an instant change
public static class Motion
{
	private const uint SpiGetClientAreaAnimation = 0x1042;

	// null follows the system setting
	public static bool? Override { get; set; }

	public static bool Reduced
	{
		get
		{
			if (Override is { } v) return v;
			try
			{
				// A zero value means client-area animation is off. If the call fails, the result
				// is false.
				return SystemParametersInfoW(SpiGetClientAreaAnimation, 0, out int value, 0) && value == 0;
			}
			catch (EntryPointNotFoundException) { return false; }
		}
	}

	[System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)]
	private static extern bool SystemParametersInfoW(uint action, uint param, out int value, uint winIni);
}

// One-shot delay on the UI thread - the callback gets posted back to the
// captured synchronization context. Dispose before it fires to cancel.
public static class UiDelay
{
	public static IDisposable After(double seconds, Action action)
	{
		var ctx = System.Threading.SynchronizationContext.Current ?? throw new InvalidOperationException("UiDelay needs the UI thread's context");
		var handle = new Handle();
		// Negative delays become zero. An infinite period makes the timer fire only once.
		handle.Timer = new System.Threading.Timer(_ =>
		{
			handle.Timer?.Dispose();
			ctx.Post(_ =>
			{
				// Cancelled is checked on the UI thread, so a Dispose between the timer firing and
				// the post running still cancels the action.
				if (handle.Cancelled) return;
				// Setting the flag here makes the action run at most once.
				handle.Cancelled = true;
				try { action(); }
				catch (Exception e) { Clap.Platform.Log.Error("overlay", "delayed action", e); }
			}, null);
		}, null, TimeSpan.FromSeconds(Math.Max(0, seconds)), System.Threading.Timeout.InfiniteTimeSpan);
		return handle;
	}

	private sealed class Handle : IDisposable
	{
		public System.Threading.Timer? Timer;
		public volatile bool Cancelled;
		public void Dispose() { Cancelled = true; Timer?.Dispose(); }
	}
}
