using System.Globalization;
using System.Text.RegularExpressions;

namespace Pelvolio.Desktop.Rules;

/// <summary>
/// Conversions between typed rupee amounts and whole paise, and their display.
/// </summary>
public static partial class Money
{
    /// <summary>
    /// Ten whole digits at most keeps rupees times 100 well inside a long, so the parse below
    /// cannot overflow.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{1,10}(\.[0-9]{1,2})?$")]
    private static partial Regex Rupees();

    [GeneratedRegex(@"[₹,\s]")]
    private static partial Regex Noise();

    /// <summary>
    /// Reads a typed rupee amount (up to ten whole digits and two decimals) as paise.
    /// </summary>
    /// <returns><c>null</c> when the text is not a valid amount.</returns>
    public static long? RupeesToPaise(string input)
    {
        // Drops the rupee sign, thousands separators and whitespace.
        string t = Noise().Replace(input, "");

        if (!Rupees().IsMatch(t))
        {
            return null;
        }

        // The pattern allows at most one dot, so there are one or two parts.
        var parts = t.Split('.');
        // Pads one decimal to two, so "12.5" gives 1250 paise, not 1205.
        string frac = parts.Length > 1 ? parts[1] : "";
        return long.Parse(parts[0], CultureInfo.InvariantCulture) * 100L
            + long.Parse(frac.PadRight(2, '0'), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The whole rupees, then the sub-rupee remainder only if it is not zero, with a
    /// trailing zero stripped.
    /// </summary>
    /// <returns><c>""</c> when <paramref name="paise"/> is null.</returns>
    public static string PaiseToInput(long? paise)
    {
        if (paise is null)
        {
            return "";
        }
        // Negatives are formatted as positive with a leading minus, so the floor and remainder
        // below only see values of zero or more.
        if (paise < 0)
        {
            return "-" + PaiseToInput(-paise);
        }
        long rupees = (long)Math.Floor(paise.Value / 100.0);
        long r = paise.Value % 100;
        if (r == 0)
        {
            return rupees.ToString(CultureInfo.InvariantCulture);
        }
        string frac = r.ToString(CultureInfo.InvariantCulture).PadLeft(2, '0');
        // 1250 paise gives "12.5" and 1205 gives "12.05"; only one trailing zero can be stripped
        // because a zero remainder returned earlier.
        return $"{rupees}." + (frac.EndsWith('0') ? frac[..^1] : frac);
    }

    /// <summary>
    /// Indian grouping, 2 decimals only when they exist, with an optional rupee sign.
    /// </summary>
    public static string FormatPaise(long paise, bool symbol = true)
    {
        long a = Math.Abs(paise);
        string abs = Group(a / 100) + (a % 100 == 0 ? "" : "." + (a % 100).ToString("00", CultureInfo.InvariantCulture));
        // A negative amount is shown with a minus sign; a result that prints as "0" never gets
        // one.
        if (paise < 0 && abs != "0")
        {
            abs = "-" + abs;
        }
        return symbol ? "₹" + abs : abs;
    }

    private static string Group(long rupees)
    {
        string s = rupees.ToString(CultureInfo.InvariantCulture);
        if (s.Length <= 3)
        {
            return s;
        }
        // Last three there; then two-and-two. "1,23,45,678", not "1,234,56,78".
        string head = s[..^3];
        var sb = new System.Text.StringBuilder();
        for (int i = 0; i < head.Length; i++)
        {
            // A comma goes before every pair counted from the end of the head, so "12345" gives
            // "1,23,45".
            if (i > 0 && (head.Length - i) % 2 == 0)
            {
                sb.Append(',');
            }
            sb.Append(head[i]);
        }
        return sb.Append(',').Append(s[^3..]).ToString();
    }
}
