using System.Globalization;
using System.Text.Json.Nodes;

namespace ZenroZo.Desktop.Bills;

/// <summary>
/// Bill History's pure rules. No I/O, no WPF, nothing positional.
/// </summary>
public static class HistoryRules
{
    /// <summary>Short English month names — "Jan Feb Mar … Sept Oct Nov Dec".</summary>
    private static readonly string[] Months =
        { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sept", "Oct", "Nov", "Dec" };

    /// <summary>The chips, in order.</summary>
    public static readonly string[] Periods = { "today", "yesterday", "week", "month", "thisMonth", "all" };

    /// <summary>
    /// Shifts a "yyyy-MM-dd" day by a number of days. PeriodDates takes today as an argument rather than
    /// asking the clock itself.
    /// </summary>
    public static string AddDays(string day, int days)
    {
        var d = DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture).AddDays(days);
        return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Ranges are inclusive of both ends: "week" spans 7 days counting today, "month" 30 days.
    /// "all" and unknown chips give no bounds.
    /// </summary>
    public static (string? From, string? To) PeriodDates(string period, string today) =>
        period switch
        {
            "today" => (today, today),
            "yesterday" => (AddDays(today, -1), AddDays(today, -1)),
            "week" => (AddDays(today, -6), today),
            "month" => (AddDays(today, -29), today),
            "thisMonth" => (today[..8] + "01", today),
            _ => (null, null),
        };

    /// <summary>
    /// The sale's payment modes joined as "Card + Cash + UPI", with the credit mode added when a balance is due.
    /// </summary>
    public static string ModesWord(JsonNode row)
    {
        var modes = (row["modes"]?.AsArray() ?? new JsonArray()).Select(m => InvoiceRules.PayText((string)m!)).ToList();
        // A due balance adds the credit mode even when no modes were paid.
        if (row["balancePaise"] is { } balance && Js.Whole(balance) > 0) modes.Add(Texts.T("mode.udhaar"));
        return modes.Count > 0 ? string.Join(" + ", modes) : "—";
    }

    /// <summary>"15 Sept, 3:18 pm" with the year added once it is not this one — the bill's time is read in IST.</summary>
    public static string BillTime(string iso, DateTimeOffset now)
    {
        // An unparseable stamp is shown as it came rather than failing the whole row.
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)) return iso;
        // IST is a fixed UTC+5:30 offset with no daylight saving, so 330 minutes always holds and
        // no time zone lookup is needed.
        var offset = TimeSpan.FromMinutes(330);
        var at = parsed.ToOffset(offset);
        // The year is compared in IST on both sides, so a bill from 31 Dec 20:00 UTC already
        // counts as next year's 1 Jan.
        var year = at.Year == now.ToOffset(offset).Year ? "" : $" {at.Year}";
        // Maps 0 to 12 and 13 to 1, so midnight reads "12:05 am" and noon "12:05 pm".
        var hour = at.Hour % 12 == 0 ? 12 : at.Hour % 12;
        return $"{at.Day} {Months[at.Month - 1]}{year}, {hour}:{at.Minute:00} {(at.Hour < 12 ? "am" : "pm")}";
    }

    /// <summary>The chip's own count — null until the summary has come back.</summary>
    public static long? TabCount(JsonNode? summary, string status)
    {
        if (summary is null) return null;
        var bills = Js.Whole(summary["bills"]);
        var cancelled = Js.Whole(summary["cancelled"]);
        // Any status other than final or cancelled counts both.
        return status switch { "final" => bills, "cancelled" => cancelled, _ => bills + cancelled };
    }
}
