using System.Globalization;

namespace Pelvolio.Desktop.Items;

/// String helpers for the import file that reproduce what the web's
/// JavaScript would produce for the same values.
public static class ImportFile
{
    /// String(double).
    public static string JsString(double x)
    {
        if (double.IsNaN(x)) return "NaN";
        if (double.IsPositiveInfinity(x)) return "Infinity";
        if (double.IsNegativeInfinity(x)) return "-Infinity";
        // Also catches -0, which JavaScript prints as "0".
        if (x == 0) return "0";
        // JS prints Number ToString as the shortest round-trip, switching to
        // exponent form beyond 21 integer digits / tiny decimals — replicate
        // from the round-trip digits.
        var neg = x < 0;
        // "R" yields round-trip digits, possibly in exponent form such as "1.5E-07", which is
        // split apart below.
        var a = Math.Abs(x).ToString("R", CultureInfo.InvariantCulture);
        var exp = 0;
        var ei = a.IndexOfAny(new[] { 'E', 'e' });
        if (ei >= 0)
        {
            exp = int.Parse(a[(ei + 1)..], CultureInfo.InvariantCulture);
            a = a[..ei];
        }
        var dot = a.IndexOf('.');
        var intPart = dot < 0 ? a : a[..dot];
        var frac = dot < 0 ? "" : a[(dot + 1)..];
        var digits = (intPart + frac).TrimEnd('0');
        // point is where the decimal point sits relative to the digit string; e.g. "1.5E-07" gives
        // digits "15" and point -6.
        var point = intPart.Length + exp;
        // Leading zeros lower the point.
        var lead = digits.Length - digits.TrimStart('0').Length;
        digits = digits.TrimStart('0');
        point -= lead;
        var s = digits.Length;
        string num;
        // Integers up to 21 digits print in full with trailing zeros; e.g. digits "12", point 4
        // gives "1200".
        if (s <= point && point <= 21)
            num = digits + new string('0', point - s);
        else if (0 < point && point <= 21)
            num = digits[..point] + "." + digits[point..];
        else if (-6 < point && point <= 0)
            num = "0." + new string('0', -point) + digits;
        else
            num = digits[..1] + (s > 1 ? "." + digits[1..] : "") + "e" +
                  (point - 1 >= 0 ? "+" : "-") + Math.Abs(point - 1).ToString(CultureInfo.InvariantCulture);
        return neg ? "-" + num : num;
    }

    /// JS String.prototype.trim whitespace set.
    const string JsSpace = "\t\n\u000B\u000C\r \u00A0\u1680\u2000\u2001\u2002\u2003\u2004\u2005\u2006\u2007\u2008\u2009\u200A\u2028\u2029\u202F\u205F\u3000\uFEFF";

    /// <summary>
    /// The set includes non-breaking and ideographic spaces so imported cells trim exactly as in
    /// the browser.
    /// </summary>
    public static string JsTrim(string s) => s.Trim(JsSpace.ToCharArray());
}
