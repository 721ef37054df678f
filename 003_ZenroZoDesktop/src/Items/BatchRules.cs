using System.Globalization;

namespace ZenroZo.Desktop.Items;

/// <summary>What a batch's days-left number means, and how each date is shown — the expiry
/// tracker's rules, kept pure (and apart from the view's input polling) so they are testable.</summary>
public static class BatchRules
{
    /// <summary>The expiry-window keys, in the order the chips and the lists group by them — the single
    /// definition the grid's chip panel and the watchlist's list are both driven from.</summary>
    public static readonly string[] Windows = [Win.All, Win.Expired, Win.D30, Win.D90, Win.D180, Win.Later];
    /// <summary>
    /// Index is month number minus one, so FullDate and MfgText both subtract 1; the order must
    /// stay January first, and a month outside 1–12 would index out of range.
    /// </summary>
    private static readonly string[] Months = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// <summary>Days left as a phrase ("7 days left", "Expires today", "2 days ago", "None to track").</summary>
    public static string DaysText(int? days) => days switch
    {
        null => GridKit.T("xp.none"),
        < -1 => GridKit.T("xp.ago", ("n", -days.Value)),  // ago, as a number — English says it apart, Hindi doesn't
        -1 => GridKit.T("xp.yesterday"),
        0 => GridKit.T("xp.today"),
        1 => GridKit.T("xp.left1"),
        _ => GridKit.T("xp.left", ("n", days.Value.ToString("#,##,##0", CultureInfo.GetCultureInfo("en-IN")))),
    };

    /// <summary>Short form for the one-line rail ("7d left", "today", "3d ago", "—" for none).</summary>
    public static string DaysShort(int? days) => days switch
    {
        null => "—",
        < -1 => GridKit.T("xp.s.ago", ("n", -days.Value)),
        -1 => GridKit.T("xp.s.ago1"),
        0 => GridKit.T("xp.s.today"),
        1 => GridKit.T("xp.s.day1"),
        _ => GridKit.T("xp.s.days", ("n", days.Value.ToString("#,##,##0", CultureInfo.GetCultureInfo("en-IN")))),
    };

    /// <summary>A window's tone — the (ink, soft-fill) pair the rail pill, the chip-strip dot and a
    /// row's wash share, the one ladder: red for expired, orange ≤30, amber ≤90, violet ≤180, green later.</summary>
    public static (string Ink, string Fill) Tone(string window) => window switch
    {
        Win.Expired => ("#b42318", "#fde8e6"),
        Win.D30 => ("#b4530a", "#fcebdc"),
        Win.D90 => ("#9a6700", "#fbf1d3"),
        Win.D180 => ("#6941a8", "#eee8f8"),
        _ => ("#18794e", "#e3f3ea"),
    };

    /// <summary>The one-line advice to a window's group — a phrase, never the English noun itself, so a
    /// Hindi window still reads as a sentence.</summary>
    public static string Advice(string window)
        => GridKit.T("xp.adv." + (window is Win.Expired or Win.D30 or Win.D90 or Win.D180 ? window : "later"));

    /// <summary>"yyyy-MM-dd" as the full date the label shows ("5 Aug 2026").</summary>
    public static string FullDate(string day)
        => $"{int.Parse(day[8..10], CultureInfo.InvariantCulture)} {Months[int.Parse(day[5..7], CultureInfo.InvariantCulture) - 1]} {day[..4]}";

    /// <summary>A "MM/yyyy" manufacture month as "Aug 2026" — "MM" alone is too terse to tell a
    /// manufacture month from a day of the keyed date. Null when malformed, so the caller keeps the raw.</summary>
    public static string? MfgText(string mfg)
        => mfg is { Length: 7 } && mfg[2] == '/'
           && int.TryParse(mfg[..2], CultureInfo.InvariantCulture, out int m) && m is >= 1 and <= 12
            ? Months[m - 1] + " " + mfg[3..] : null;
}

/// <summary>The expiry windows' keys as constants, so the rules can switch on them.</summary>
public static class Win
{
    public const string All = "all", Expired = "expired", D30 = "d30", D90 = "d90", D180 = "d180", Later = "later";
}
