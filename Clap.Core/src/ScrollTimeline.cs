namespace Clap.Core;

/// The autoscroll's scripted motion: pause at the top, ramp up to a cruise speed, hold it, ramp back down to zero at a stop — trapezoid velocity, quadratic ramps. Knows nothing of how the motion is delivered; callers read `Position(t)`.
public readonly record struct ScrollTimeline
{
	public double Speed { get; init; }
	public double Distance { get; init; }
	public double HoldStart { get; init; }
	public double HoldEnd { get; init; }
	public double Ramp { get; init; }

	public ScrollTimeline(double speed, double distance, double holdStart = 0.6, double holdEnd = 1.0, double ramp = 0.4)
	{
		Speed = speed;
		Distance = Math.Max(0, distance);
		HoldStart = holdStart;
		HoldEnd = holdEnd;
		Ramp = ramp;
	}

	/// <summary>
	/// Ramps are shortened for short scrolls: at speed 100 and distance 20, ramp time is 0.2 rather
	/// than 0.4. Speed is floored at 1 to avoid dividing by zero.
	/// </summary>
	internal double RampTime => Math.Min(Ramp, Distance / Math.Max(1, Speed));

	/// Time spent actually scrolling (0 when there's nothing to scroll).
	public double MoveTime => Distance < 0.5 ? 0 : Distance / Math.Max(1, Speed) + RampTime;

	/// Total timeline length in seconds (pre-roll + motion + dwell), not counting message latency.
	public double Duration => HoldStart + MoveTime + HoldEnd;

	/// Cumulative pixels commanded by time `t` (seconds since the timeline began).
	public double Position(double t)
	{
		var e = t - HoldStart;
		var ramp = RampTime;
		var move = MoveTime;
		if (e <= 0 || move == 0) return 0;
		if (e >= move) return Distance;
		// Speed grows linearly during the ramp, so position grows quadratically and reaches
		// Speed*ramp/2 at the end of the ramp.
		if (e < ramp) return Speed * e * e / (2 * ramp);
		if (e < move - ramp) return Speed * ramp / 2 + Speed * (e - ramp);
		// Mirrors the opening ramp so position lands exactly on Distance when e reaches move.
		return Distance - Speed * (move - e) * (move - e) / (2 * ramp);
	}
}
