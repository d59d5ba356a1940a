using System;

namespace Clap.Core;

/// <summary>
/// The closing colour fade: a Gaussian-blurred step from full strength to none,
/// sampled as stops along a band and dithered into BGRA pixels in the light's colour.
/// </summary>
public static class ColourFade
{
    /// <summary>A Gaussian step over [-3, 3], renormalised to run exactly from 1 to 0.</summary>
    public static double Blurred(double z)
    {
        // 1/2 erfc(b / sqrt 2), the normal distribution's upper tail.
        static double Raw(double b) => 0.5 * SpecialFunctions.Erfc(b / Math.Sqrt(2));
        if (z <= -3) return 1;
        if (z >= 3) return 0;
        // Subtracting the tail at 3 and dividing by 1 - 2 * edge makes Blurred(-3) = 1 and
        // Blurred(3) = 0 exactly.
        double edge = Raw(3);
        return CGMath.Clamp((Raw(z) - edge) / (1 - 2 * edge), 0, 1);
    }

    /// <summary>The blurred fade on an even grid of positions, as (position, value) pairs.</summary>
    public static (double, double)[] Stops(int steps = 48)
    {
        // There are steps + 1 stops, so both ends, 0 and 1, are included.
        var result = new (double, double)[steps + 1];
        for (int i = 0; i <= steps; i++)
            result[i] = ((double)i / steps, Blurred(-3 + 6.0 * i / steps));
        return result;
    }

    /// <summary>The blurred fade at one position along the band.</summary>
    public static double At(double position, int steps = 48)
    {
        if (position <= 0) return 1;
        if (position >= 1) return 0;
        // Linear interpolation between the neighbouring stops.
        double f = position * steps;
        // The min keeps the index in range as position approaches 1, so i + 1 never passes steps.
        int i = Math.Min((int)Math.Floor(f), steps - 1);
        double lo = Blurred(-3 + 6.0 * i / steps), hi = Blurred(-3 + 6.0 * (i + 1) / steps);
        return lo + (hi - lo) * (f - i);
    }

    /// <summary>
    /// Interleaved BGRA pixels for a vertical run of fade stops in the light's colour, premultiplied:
    /// each row takes the fade's strength at its position along the band, dithered with noise.
    /// </summary>
    public static byte[] Dithered(double r, double g, double b, int width, int height, double firstRow, double rowStep)
    {
        var result = new byte[width * height * 4];
        // Stored BGRA, written straight into the bytes.
        double[] colour = { b, g, r };
        for (int y = 0; y < height; y++)
        {
            // Rows sample at their centres, half a row step in from the first row.
            double m = At(firstRow + (y + 0.5) * rowStep) * 255;
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;
                if (m >= 255)
                {
                    // Full strength: the plain colour, opaque.
                    for (int n = 0; n < 3; n++) result[i + n] = (byte)Math.Round(colour[n] * 255);
                    result[i + 3] = 255;
                    continue;
                }
                // Pixels the fade does not reach stay transparent.
                if (m <= 0) continue;
                // Alpha rounded with noise; each colour channel dithered and kept at or under it.
                double screen = CGMath.Clamp(Math.Round(m + Noise(x, y, 0)), 0, 255);
                double noise = Noise(x, y, 1);
                for (int n = 0; n < 3; n++)
                    result[i + n] = (byte)CGMath.Clamp(Math.Round(colour[n] * m + noise), 0, screen);
                result[i + 3] = (byte)screen;
            }
        }
        return result;
    }

    /// <summary>Two interleaved-gradient-noise samples summed, giving a value in (-1, 1); <paramref name="k"/> offsets the pattern.</summary>
    private static double Noise(int x, int y, int k)
    {
        static double Ign(double a, double b)
        {
            // The pattern varies pixel to pixel, so the same x and y always give the same dither.
            double f = 0.06711056 * a + 0.00583715 * b;
            f = 52.9829189 * (f - Math.Floor(f));
            return f - Math.Floor(f);
        }
        // Each Ign lies in [0, 1), so the sum minus 1 stays in [-1, 1). The k offsets decorrelate
        // the alpha and colour noise.
        return Ign(x + 37 * k, y + 17 * k) + Ign(x + 113 + 37 * k, y + 71 + 17 * k) - 1;
    }
}
