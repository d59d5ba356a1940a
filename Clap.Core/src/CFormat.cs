using System.Globalization;

namespace Clap.Core;

/// <summary>
/// Number → string in plain culture-invariant form, so the result doesn't change
/// under a comma-decimal locale.
/// </summary>
static class CFormat
{
    /// <summary>Fixed notation with the given number of decimals.</summary>
    public static string Fixed(double v, int decimals) =>
        v.ToString("F" + decimals, CultureInfo.InvariantCulture);

    /// <summary>
    /// A double in general form: fixed notation when the exponent lies from -4 up to
    /// below <paramref name="precision"/>, exponent notation (e±NN) otherwise;
    /// trailing zeros trimmed.
    /// </summary>
    public static string G(double v, int precision = 6)
    {
        // A precision of 0 is treated as 1 significant digit.
        if (precision == 0) precision = 1;
        // Returned early so zero never reaches the exponent parse.
        if (v == 0) return "0";
        // NaN and infinities have no exponent to parse.
        if (!double.IsFinite(v)) return v.ToString(CultureInfo.InvariantCulture);
        // With "E" and precision-1 decimals, the digits are rounded first, so the exponent
        // reflects any carry, e.g. 9.9999999 at precision 6 gives 1.00000E+001.
        var sci = v.ToString("E" + (precision - 1), CultureInfo.InvariantCulture);
        var i = sci.IndexOf('E');
        var exp = int.Parse(sci[(i + 1)..], CultureInfo.InvariantCulture);
        if (exp < -4 || exp >= precision) return
            Trim(sci[..i]) + $"e{(exp < 0 ? '-' : '+')}{Math.Abs(exp):00}";
        // Decimals = precision-1-exp keeps precision significant digits, e.g. 123.456 at 6 gives
        // F3, "123.456".
        var fixedS = v.ToString("F" + (precision - 1 - exp), CultureInfo.InvariantCulture);
        return Trim(fixedS);
    }

    /// <summary>
    /// Only strip zeros after a decimal point, so "100" stays intact.
    /// </summary>
    static string Trim(string s) =>
        s.Contains('.') ? s.TrimEnd('0').TrimEnd('.') : s;
}
