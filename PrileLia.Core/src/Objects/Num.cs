using System.Globalization;

namespace PrileLia.Core.Objects;

/// <summary>
/// Writes numbers the way PDF wants them: fixed point, never scientific notation. A tiny double
/// prints as "1E-05", which a content stream's lexer reads back as the operands "1E" and "05",
/// silently dropping that operator.
/// </summary>
internal static class Num
{
    public static string F(double v)
    {
        // Near-integers print with no decimal point. The 1e15 bound keeps them exact within a
        // long.
        if (Math.Abs(v - Math.Round(v)) < 1e-9 && Math.Abs(v) < 1e15)
            return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
        // At most five decimals, so 0.1234567 prints "0.12346".
        string s = v.ToString("0.#####", CultureInfo.InvariantCulture);
        // Tiny negatives round to "-0", which is printed as "0".
        return s == "-0" ? "0" : s;
    }
}
