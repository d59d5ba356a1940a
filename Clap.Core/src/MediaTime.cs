/*
 * A time held as a whole count over an integer timescale, with a non-positive timescale marking a
 * non-numeric time whose seconds are NaN. Addition and subtraction move both operands onto one
 * shared scale before combining counts, while comparison and equality cross-multiply, so 1/2 and
 * 300/600 compare equal without any conversion.
 */
using System;
using System.Globalization;

namespace Clap.Core;

/// <summary>A rational media time: a value over a timescale, compared exactly.</summary>
public readonly struct MediaTime : IEquatable<MediaTime>, IComparable<MediaTime>
{
    public long Value { get; }
    public int Timescale { get; }

    public MediaTime(long value, int timescale)
    {
        Value = value;
        Timescale = timescale;
    }

    public bool IsNumeric => Timescale > 0;

    public double Seconds => Timescale <= 0 ? double.NaN : (double)Value / Timescale;

    /// <summary>
    /// Keeps the rounded count when it maps back to exactly the given seconds, else floors:
    /// FromSeconds(1.9999, 1) rounds to 2, which is not 1.9999, so it gives 1/1.
    /// </summary>
    public static MediaTime FromSeconds(double seconds, int timescale) =>
        new((long)(Math.Round(seconds * timescale) / timescale == seconds ? Math.Round(seconds * timescale) : Math.Floor(seconds * timescale)), timescale);

    /// <summary>
    /// Converting to a coarser scale rounds the count, so the result can differ slightly from the
    /// original time.
    /// </summary>
    public MediaTime ConvertScale(int timescale) =>
        timescale == Timescale ? this : new((long)CGMath.Rounded((double)Value * timescale / Timescale), timescale);

    /// <summary>The least common multiple of both scales, or the larger one when that overflows.</summary>
    static int CommonScale(int a, int b)
    {
        if (a == b) return a;
        var gcd = Gcd(a, b);
        // The product is formed in long, so it cannot overflow before the int check: for 600 and
        // 1000 the gcd is 200 and the result is 3 × 1000 = 3000.
        var lcm = a / gcd * b;
        return lcm > int.MaxValue ? Math.Max(a, b) : (int)lcm;
    }

    static long Gcd(long a, long b)
    {
        while (b != 0)
        {
            var t = b;
            b = a % b;
            a = t;
        }
        return Math.Abs(a);
    }

    public static MediaTime operator +(MediaTime a, MediaTime b)
    {
        var scale = CommonScale(a.Timescale, b.Timescale);
        return new(a.ConvertScale(scale).Value + b.ConvertScale(scale).Value, scale);
    }

    public static MediaTime operator -(MediaTime a, MediaTime b)
    {
        var scale = CommonScale(a.Timescale, b.Timescale);
        return new(a.ConvertScale(scale).Value - b.ConvertScale(scale).Value, scale);
    }

    /// <summary>
    /// Int128 holds any long × int product, so large counts compare without overflow.
    /// </summary>
    public int CompareTo(MediaTime other) =>
        ((Int128)Value * other.Timescale).CompareTo((Int128)other.Value * Timescale);

    public bool Equals(MediaTime other) => CompareTo(other) == 0;

    public override bool Equals(object? obj) => obj is MediaTime t && Equals(t);

    public override int GetHashCode() => Seconds.GetHashCode();

    public static bool operator ==(MediaTime a, MediaTime b) => a.Equals(b);
    public static bool operator !=(MediaTime a, MediaTime b) => !a.Equals(b);
    public static bool operator <(MediaTime a, MediaTime b) => a.CompareTo(b) < 0;
    public static bool operator >(MediaTime a, MediaTime b) => a.CompareTo(b) > 0;
    public static bool operator <=(MediaTime a, MediaTime b) => a.CompareTo(b) <= 0;
    public static bool operator >=(MediaTime a, MediaTime b) => a.CompareTo(b) >= 0;

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Value}/{Timescale}");

    public static readonly MediaTime Zero = new(0, 1);
}
