using System;

namespace Clap.Core;

/// <summary>
/// The error function and its complement - erf by its Maclaurin series below 2.5,
/// erfc by its continued fraction beyond, so the complement keeps its precision
/// deep in the tail instead of being computed as <c>1 - erf</c>.
/// </summary>
public static class SpecialFunctions
{
    public static double Erfc(double x)
    {
        if (double.IsNaN(x)) return double.NaN;
        // erfc(-x) = 2 - erfc(x) reduces negative inputs to the positive tail.
        if (x < 0) return 2 - Erfc(-x);
        // For x >= 2.5 the continued fraction (modified Lentz form):  1/(x+ (1/2)/(x+ 1/(x+ 3/2(x+ ...
        if (x < 2.5) return 1 - Erf(x);
        // Far in the tail the result underflows; return zero outright.
        if (x > 27) return 0;
        // exp(-x*x)/sqrt(pi)/(x + (1/2)/(x+ (1/2)/(x+ ...
        double tiny = 1e-300;
        double r = x, a = 0, b = x;
        for (int j = 1; j < 500; j++)
        {
            double term = j / 2.0;
            a = x + term * a;
            // These floors are the Lentz guard against dividing by zero.
            if (Math.Abs(a) < tiny) a = tiny;
            b = x + term / b;
            if (Math.Abs(b) < tiny) b = tiny;
            a = 1 / a;
            double step = b * a;
            r *= step;
            // The loop stops once a step no longer changes the product at double precision, or
            // after 499 rounds.
            if (Math.Abs(step - 1) < 1e-16) break;
        }
        return Math.Exp(-x * x) / Math.Sqrt(Math.PI) / r;
    }

    /// <summary>Gauss's error function: its Maclaurin series, summed until a term no longer counts, below 2.5; the complement beyond.</summary>
    public static double Erf(double x)
    {
        if (double.IsNaN(x)) return double.NaN;
        // Erf uses the same 2.5 threshold, so the two functions never recurse into each other.
        if (Math.Abs(x) >= 2.5) return x > 0 ? 1 - Erfc(x) : Erfc(-x) - 1;
        double total = 0, term = x;
        double xx = x * x;
        for (int n = 0; n < 200; n++)
        {
            double add = term / (2 * n + 1);
            total += add;
            // A relative cut-off ends the sum once terms stop changing it; 200 terms caps the
            // loop.
            if (Math.Abs(add) < 1e-17 * Math.Abs(total)) break;
            // Each pass multiplies by -x^2 / (n + 1), building x^(2n+1) * (-1)^n / n! for the next
            // term.
            term *= -xx / (n + 1);
        }
        return 2 / Math.Sqrt(Math.PI) * total;
    }
}
