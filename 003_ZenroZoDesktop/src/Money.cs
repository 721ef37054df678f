using System.Globalization;

namespace ZenroZo.Desktop;

/// Indian digit grouping (last three, then pairs) on a rupee figure held in paise.
/// The symbol can be left off where a header already names the figure.
public static class Money
{
    /// <summary>
    /// Example: 123456789 paise gives "₹12,34,567.89"; 1200 gives "₹12" with no fraction.
    /// </summary>
    public static string FormatPaise(long paise, bool symbol = true)
    {
        // Math.Abs throws for long.MinValue.
        var v = Math.Abs(paise);
        var rupees = Group(v / 100);
        var fraction = v % 100 == 0 ? "" : "." + (v % 100).ToString("00", CultureInfo.InvariantCulture);
        var body = rupees + fraction;
        // The sign is checked against "0" so that "-0" is never produced.
        if (paise < 0 && body != "0") body = "-" + body;
        return symbol ? "₹" + body : body;
    }

    /// The same figure with the paise ALWAYS shown (₹12,340.00, ₹-340.50...).
    public static string Rupee(long paise) => FormatPaise(paise) + (paise % 100 == 0 ? ".00" : "");

    private static string Group(long rupees)
    {
        var s = rupees.ToString(CultureInfo.InvariantCulture);
        if (s.Length <= 3) return s;
        var head = s[..^3];
        var parts = new List<string>();
        // Pairs are cut from the right; e.g. rupees 1234567: head "1234" gives "12","34", so
        // "12,34,567".
        for (var end = head.Length; end > 0; end -= 2)
            parts.Insert(0, head[Math.Max(0, end - 2)..end]);
        return string.Join(',', parts) + "," + s[^3..];
    }
}
