using System.Globalization;

// Rules for the Low / Out-of-Stock queue. A plain "n left" answers a
// question the pharmacist does not ask; this answers "how long do I have?":
// a last pack that moves three times a month is a crisis, a slow mover on the
// same last pack is not.
namespace ZenroZo.Desktop.Items;

public static class LowStockRules
{
    /// <summary>
    /// Unparseable or empty text reads as zero, using invariant culture so "1.5" parses the same on
    /// every machine locale.
    /// </summary>
    private static decimal Num(string text) =>
        decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    /// <summary>Days the remaining stock covers at the recent 30-day rate.
    /// Null when the product has seen no sales in the window — “no signal”,
    /// not “infinite”.</summary>
    public static decimal? LastsDays(string qty, string sold30)
    {
        var rate = Num(sold30);
        // Zero, negative or unparseable sales all mean no signal, which also keeps the division
        // below from hitting zero.
        if (rate <= 0) return null;
        // Negative on-hand counts clamp to zero so runway never goes negative. Example: 4 left, 12
        // sold in 30 days gives 4 * 30 / 12 = 10 days.
        return Math.Max(0m, Num(qty)) * 30m / rate;
    }

    /// <summary>Runway for the "lasts" label: days, under a day, or an em dash
    /// in the no-signal case. Texts arrive pre-localised.</summary>
    public static string LastsText(string qty, string sold30,
                                   Func<string, string> under, Func<long, string> days)
    {
        var l = LastsDays(qty, sold30);
        if (l is null) return "—";
        if (l < 1m) return under("ls.today");
        // Floors to whole days, so 9.8 shows as 9 and the label never overstates runway.
        return days((long)Math.Floor(l.Value));
    }

    /// <summary>Common-language advice per status and velocity.</summary>
    public static string Advice(string status, string sold30)
    {
        bool hasRate = Num(sold30) > 0;
        // Any status other than "out" gets the low-stock advice.
        return status == "out"
            ? GridKit.T(hasRate ? "ls.adv.outAsked" : "ls.adv.outQuiet")
            : GridKit.T(hasRate ? "ls.adv.lowSelling" : "ls.adv.lowQuiet");
    }
}
