using System.Globalization;
using System.Text.RegularExpressions;

namespace Pelvolio.Desktop.Rules;

/// <summary>
/// Stock is kept in thousandths ("milli") as a whole number, so "1.250" can't pick up
/// rounding. Up to 3 decimal places are accepted.
/// </summary>
public static partial class Qty
{
    /// <summary>"1.5" or "0.125" → 1500, 125. Assumes the shape has already been checked.</summary>
    public static long ToMilli(string q)
    {
        string s = q.Trim();
        bool neg = s.StartsWith('-');
        string[] intF = (neg ? s.Substring(1) : s).Split('.');
        // A bare ".5" has an empty whole part, read as zero.
        long whole = intF[0].Length == 0 ? 0 : long.Parse(intF[0], CultureInfo.InvariantCulture);
        // Extra digits past three are cut off, not rounded: "1.2345" gives 1234.
        string frac = (intF.Length > 1 ? intF[1] : "").PadRight(3, '0').Substring(0, 3);
        long milli = whole * 1000 + long.Parse(frac, CultureInfo.InvariantCulture);
        return neg ? -milli : milli;
    }

    /// <summary>1500 → 1.500, 125 → 0.125, 3000 → 3.000. Plain number, no unit name.</summary>
    public static string FromMilli(long m)
    {
        long a = Math.Abs(m);
        // The fraction is padded to three digits, so 5 becomes 0.005 and never 0.5.
        return $"{(m < 0 ? "-" : "")}{a / 1000}.{a % 1000:000}";
    }

    /// <summary>2500 → 2 and 500/1000: the whole units and the thousandths over.</summary>
    public static (long Whole, long Num, long Den) Decimal(long m) => (m / 1000, m % 1000, 1000);

    public static bool UnitAllowsDecimal(string unit) => DecimalUnits.Contains(unit);

    /// <summary>
    /// Units as the shopkeeper sees and picks them, most used first. The code is what gets
    /// stored and sent to GST; the label is what the dropdown shows; <c>Decimal</c> means
    /// quantity can be in fractions (0.5 kg, 2.250 m).
    /// </summary>
    public static readonly IReadOnlyList<(string Code, string Label, bool Decimal)> Units = new[]
    {
        ("PCS","Pieces",false), ("NOS","Numbers",false), ("PRS","Pairs",false),
        ("SET","Sets",false), ("DOZ","Dozens",false), ("BOX","Box",false),
        ("PAC","Packs",false), ("BAG","Bags",false), ("BTL","Bottles",false),
        ("CAN","Cans",false), ("CTN","Cartons",false), ("BUN","Bunches",false),
        ("ROL","Rolls",false), ("TBS","Tablets",false), ("UNT","Units",false),
        ("KGS","Kilograms",true), ("GMS","Grams",true), ("QTL","Quintal",true),
        ("TON","Tonnes",true), ("LTR","Litres",true), ("MLT","Millilitres",true),
        ("KLR","Kilolitres",true), ("MTR","Metres",true), ("KME","Kilometres",true),
        ("YDS","Yards",true), ("SQF","Square feet",true), ("SQM","Square metres",true),
        ("OTH","Others",true),
    };

    private static readonly HashSet<string> DecimalUnits = Units.Where(u => u.Decimal).Select(u => u.Code).ToHashSet();

    /// <summary>
    /// Eleven whole digits times 1000 still fit in a long.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{1,11}(\.[0-9]{1,3})?$")] private static partial Regex Pattern();

    /// <summary>
    /// Error message, or null when the quantity is acceptable. Up to 3 decimal places; a
    /// non-decimal unit takes no fractional part. Zero and negative values are refused unless allowed.
    /// </summary>
    public static string? Error(string qty, string unit, bool allowNegative = false, bool allowZero = false)
    {
        bool neg = qty.StartsWith('-');
        string t = neg ? qty.Substring(1) : qty;
        // The sign is taken off first, so "--1" and "+1" fail the pattern.
        if (!Pattern().IsMatch(t)) return "Up to 3 decimals, e.g. 1.250";
        if (neg && !allowNegative) return "Cannot be negative";
        decimal n = decimal.Parse(t, CultureInfo.InvariantCulture);
        if (n == 0 && !allowZero) return "Must be more than 0";
        // "2.000" passes for a whole-number unit because its fraction is zero.
        if (!UnitAllowsDecimal(unit) && t.Contains('.') && n % 1 != 0)
            return unit + " must be a whole number";
        return null;
    }

    /// <summary>
    /// The quantity that a rupee amount buys at the given rate, to 3 decimals.
    /// null for a whole-number unit, a non-positive amount or rate, or an amount that rounds to no stock.
    /// </summary>
    public static string? ForAmount(long amountPaise, long ratePaise, string unit)
    {
        if (!UnitAllowsDecimal(unit) || amountPaise <= 0 || ratePaise <= 0) return null;
        // ₹100 at ₹40 per kg: 10000 × 1000 / 4000 = 2500, i.e. "2.5".
        long m = Js.Round((double)amountPaise * 1000 / ratePaise);
        // Trailing zeros are dropped here, unlike FromMilli.
        return m <= 0 ? null : ((m / 1000d).ToString(CultureInfo.InvariantCulture));
    }
}
