using System.Globalization;
using System.Text;

namespace ZenroZo.Desktop.Items;

/// <summary>
/// The shop Items screen's rules, with no UI in them, so they can be
/// unit-tested. Two of them are load-bearing clinically: the schedule letter
/// decides whether a custom medicine is sold without a prescription, and
/// quantity is decimal, because a strip of tablets is not a whole number.
/// </summary>
public static class MedicineRules
{
    public enum Tab { All, Low, Expiring, Out }
    public enum Tone { Expired, Near, Ok }

    /// <summary>Tab to the medicines query's filter.</summary>
    public static (string, string)[] TabQuery(Tab tab) => tab switch
    {
        Tab.Low => [("filter", "low")],
        Tab.Out => [("filter", "out")],
        Tab.Expiring => [("expiringDays", "30")],
        _ => [],
    };

    /// <summary>
    /// The cursor is the URL-safe base64 of the integer offset, with no
    /// padding; the first page needs none.
    /// </summary>
    public static string? PageCursor(int page, int size) => page <= 1 ? null :
        Convert.ToBase64String(Encoding.UTF8.GetBytes(
            ((page - 1) * size).ToString(CultureInfo.InvariantCulture)))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Page buttons with ellipses. 0 marks an ellipsis.
    /// </summary>
    public static List<int> PageNumbers(int current, int pages)
    {
        // Seven or fewer pages are all shown, and zero pages still yields a single button for page
        // 1.
        if (pages <= 7)
            return Enumerable.Range(1, Math.Max(1, pages)).ToList();
        // The window excludes the first and last page because edges and end always add them, and
        // Distinct would drop the duplicates anyway.
        var window = new[] { current - 1, current, current + 1 }.Where(n => n > 1 && n < pages);
        var edges = current <= 4 ? new[] { 1, 2, 3, 4, 5 } : new[] { 1 };
        // Near the end the last five pages are kept, mirroring the first five at the start, so a
        // window never sits beside a lone edge page. For example, current 20 of 20 keeps 16 to 20.
        var end = current >= pages - 3 ? new[] { pages - 4, pages - 3, pages - 2, pages - 1, pages } : new[] { pages };
        var keep = edges.Concat(window).Concat(end).Distinct().Order().ToList();
        var pagesOut = new List<int>();
        for (var i = 0; i < keep.Count; i++)
        {
            // A gap of more than one page becomes a 0, so 1 followed by 5 shows an ellipsis while
            // 4 followed by 5 does not. With current 10 of 20, the result is 1, 0, 9, 10, 11, 0,
            // 20.
            if (i > 0 && keep[i] - keep[i - 1] > 1) pagesOut.Add(0);
            pagesOut.Add(keep[i]);
        }
        return pagesOut;
    }

    /// <summary>
    /// The first non-empty value among the item's custom attributes for the given keys.
    /// </summary>
    static string? Own(IReadOnlyDictionary<string, string>? custom, params string[] keys) =>
        custom is null ? null :
        keys.Select(k => custom.GetValueOrDefault(k)).FirstOrDefault(v => !string.IsNullOrEmpty(v));

    /// <summary>The salt or composition, as entered.</summary>
    public static string? Salt(IReadOnlyDictionary<string, string>? custom) => Own(custom, "salt", "composition");

    /// <summary>
    /// The dosage form as entered, else the unit's name.
    /// </summary>
    public static string Form(IReadOnlyDictionary<string, string>? custom, string? unit) =>
        Own(custom, "form", "dosage_form") ?? UnitName(unit);

    /// <summary>
    /// H, H1 and X are the schedule lists that require one. This is a
    /// clinical gate: a medicine on one of them must not
    /// be sold without a prescription being asked for.
    /// </summary>
    public static bool NeedsRx(IReadOnlyDictionary<string, string>? custom)
    {
        // Trimming and upper-casing let " h1 " match, but "H 1" and "Schedule H" do not, so they
        // never require a prescription.
        var sched = Own(custom, "schedule")?.Trim().ToUpperInvariant();
        return sched is "H" or "H1" or "X";
    }

    /// <summary>
    /// Unit codes to their names; an unknown code shows as itself.
    /// </summary>
    static readonly Dictionary<string, string> Units = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PCS"] = "Piece", ["NOS"] = "Piece", ["TBS"] = "Tablet", ["STRIP"] = "Strip",
        ["TAB"] = "Tablet", ["CAP"] = "Capsule", ["BTL"] = "Bottle", ["BOX"] = "Box",
        ["PAC"] = "Pack", ["KGS"] = "Kg", ["GMS"] = "Gram", ["LTR"] = "Litre", ["MLT"] = "ml",
    };

    /// <summary>
    /// A null unit shows as an empty name.
    /// </summary>
    public static string UnitName(string? unit) =>
        unit is null ? "" : Units.GetValueOrDefault(unit, unit);

    static readonly string[] Months =
        ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];

    /// <summary>
    /// "2026-07-01" is a machine's date; "Jul 2026" is the one that lets a
    /// pharmacist make a decision with it.
    /// </summary>
    public static string ExpiryMonth(string day) =>
        Months[int.Parse(day.AsSpan(5, 2), CultureInfo.InvariantCulture) - 1] + " " + day[..4];

    /// <summary>
    /// ISO strings sort as dates, so no parsing is needed to find the expired ones;
    /// within 90 days is near.
    /// </summary>
    public static Tone ExpiryTone(string day, string today)
    {
        // Dates must be ISO yyyy-MM-dd with zero padding, so ordinal comparison matches date
        // order; a date equal to today is not expired.
        if (string.CompareOrdinal(day, today) < 0) return Tone.Expired;
        var days = (DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                  - DateTime.ParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture)).TotalDays;
        // The boundary is inclusive, so an expiry exactly 90 days after today is still near.
        return days <= 90 ? Tone.Near : Tone.Ok;
    }

    /// <summary>
    /// A decimal quantity without trailing zeros; one that does not parse shows as 0.
    /// </summary>
    public static string Qty(string? q) =>
        decimal.TryParse(q, NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
            ? n.ToString("0.###", CultureInfo.InvariantCulture) : "0";

    public static string Rupees(this long paise) => Money.Rupee(paise);
}
