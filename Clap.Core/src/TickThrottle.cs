namespace Clap.Core;

/*
 * A scroll of thirty wheel notches into eight rendered rows would otherwise be a burst
 * of identical ticks. A bump that comes within the minimum interval of the last one is
 * dropped; every other bump draws the NEXT of N voices in turn, so rapid ticks spread
 * across the pool instead of hammering one.
 */
public sealed class TickThrottle
{
    public const int Pool = 4;
    public const double MinimumInterval = 0.035;
    public const double Volume = 0.07;

    private readonly int _pool;
    private readonly double _interval;

    private int _next;
    private double _last;

    public TickThrottle(int pool = Pool, double minimumInterval = MinimumInterval)
    {
        _pool = pool;
        _interval = minimumInterval;
        _last = double.NegativeInfinity;
    }

    /// <summary>The voice to play now, or null when the previous one is still too recent.</summary>
    public int? Next(double now)
    {
        // The negated test also drops a call whose time is NaN; the first call always passes,
        // since anything minus negative infinity is infinite.
        if (!(now - _last > _interval)) return null;
        _last = now;
        var voice = _next;
        // Voices cycle 0, 1, 2, 3, 0 with the default pool; a pool of zero or less would fail
        // here.
        _next = (_next + 1) % _pool;
        return voice;
    }
}
