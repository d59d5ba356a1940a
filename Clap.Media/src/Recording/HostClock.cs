using System.Diagnostics;

namespace Clap.Media.Recording;

/// <summary>One timecode base for frames, voice and captions. 100 ns ticks, QPC-anchored</summary>
public static class HostClock
{
	/// <summary>
	/// Scale from Stopwatch ticks to 100 ns ticks; at 10 MHz the factor is exactly 1.0.
	/// </summary>
	static readonly double TicksPerTimestamp = 10_000_000.0 / Stopwatch.Frequency;

	/// <summary>
	/// The result is the QPC timestamp scaled to 100 ns, so it matches the time100ns values in
	/// H264Writer and does not depend on the wall clock.
	/// </summary>
	public static long Ticks => (long)(Stopwatch.GetTimestamp() * TicksPerTimestamp);
	public static double Seconds => Ticks / 1e7;

	public static double ToSeconds(long ticks) => ticks / 1e7;
	public static long ToTicks(double seconds) => (long)Math.Round(seconds * 1e7);
}
