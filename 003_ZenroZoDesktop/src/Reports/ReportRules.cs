using System.Globalization;
using System.Text.Json.Nodes;
using ZenroZo.Desktop.Bills;

namespace ZenroZo.Desktop.Reports;

/// <summary>
/// Pure arithmetic and shaping for the Reports workspace. Dates are yyyy-MM-dd, always.
/// </summary>
public static class ReportRules
{
    /// <summary>Inclusive range for a period in today's terms — calendar months exact; "fy" runs from 1 April of the Indian business year to today.</summary>
    public static (string From, string To) Dates(string period, string today) => period switch
    {
        "yesterday" => (HistoryRules.AddDays(today, -1), HistoryRules.AddDays(today, -1)),
        "week" => (HistoryRules.AddDays(today, -6), today),
        "month" => (HistoryRules.AddDays(today, -29), today),
        "thisMonth" => (today[..8] + "01", today),
        "lastMonth" => Last(today),
        "fy" => FiscalYear(today),
        _ => (today, today),
    };

    private static (string From, string To) Last(string today)
    {
        // The day before the 1st of this month is the last day of the previous month, and that
        // holds across a year boundary too.
        string last = HistoryRules.AddDays(today[..8] + "01", -1);
        return (last[..8] + "01", last);
    }

    private static (string From, string To) FiscalYear(string today)
    {
        int year = int.Parse(today[..4], CultureInfo.InvariantCulture);
        // January to March belong to the fiscal year that began the April before. For 2026-02-15
        // the range starts 2025-04-01.
        if (int.Parse(today[5..7], CultureInfo.InvariantCulture) < 4) year--;
        return ($"{year}-04-01", today);
    }

    /// <summary>One month at a time (GSTR-1-style) from the per-day buckets; newest first.</summary>
    public static List<JsonNode?> SalesMonths(IEnumerable<JsonNode?> days)
    {
        var byMonth = new Dictionary<string, JsonObject>();
        foreach (var d in days)
        {
            // Buckets group on the yyyy-MM prefix. A bucket with no date throws here, because
            // slicing an empty string fails.
            var ym = ((string?)d!["date"] ?? "")[..7];
            if (!byMonth.TryGetValue(ym, out var b))
            {
                b = new JsonObject { ["month"] = ym };
                // Every field starts at zero, so a month has all of its keys even when the day
                // rows lack some.
                foreach (var f in SalesSums) b[f] = 0L;
                byMonth[ym] = b;
            }
            foreach (var f in SalesSums) b[f] = Js.Whole(b[f]) + Js.Whole(d[f]);
        }
        // Ordinal order on yyyy-MM keys is also chronological order, so descending puts the newest
        // month first.
        return byMonth.OrderByDescending(p => p.Key, StringComparer.Ordinal).Select(p => (JsonNode?)p.Value).ToList();
    }

    /// <summary>Union of the received and refunded per-mode maps, largest receipts first; either map may be missing.</summary>
    public static List<JsonNode?> ModeRows(JsonObject? received, JsonObject? refunded) =>
        (received?.Select(p => p.Key) ?? []).Concat(refunded?.Select(p => p.Key) ?? [])
            .Distinct(StringComparer.Ordinal)
            .Select(m => (JsonNode?)new JsonObject
            {
                // A mode found in only one map reads zero in the other through Js.Whole of null.
                ["mode"] = m, ["name"] = ModeName(m),
                ["receivedPaise"] = Js.Whole(received?[m]), ["refundedPaise"] = Js.Whole(refunded?[m]),
            })
            .OrderByDescending(r => Js.Whole(r!["receivedPaise"]))
            .ToList();

    /// <summary>One row per party with its ageing buckets, open balance and oldest days; no parties gives no rows.</summary>
    public static List<JsonNode?> AgeRows(JsonArray? parties) =>
        (parties ?? new JsonArray())
            .Select(p => (JsonNode?)new JsonObject
            {
                ["partyId"] = (string?)p!["partyId"], ["name"] = (string?)p["name"], ["phone"] = (string?)p["phone"],
                ["d0"] = Js.Whole(p["buckets"]?["d0"]), ["d31"] = Js.Whole(p["buckets"]?["d31"]),
                ["d61"] = Js.Whole(p["buckets"]?["d61"]), ["d91"] = Js.Whole(p["buckets"]?["d91"]),
                ["openPaise"] = Js.Whole(p["openPaise"]), ["oldestDays"] = Js.Whole(p["oldestDays"]),
            })
            .ToList();

    /// <summary>Display name for a payment mode: blank is a dash, the known modes their counter text, anything else its head word.</summary>
    public static string ModeName(string? mode) => mode switch
    {
        "" or null => "—",
        "cash" or "upi" or "card" or "bank" or "cheque" => InvoiceRules.PayText(mode),
        _ => HeadWord(mode),
    };

    /// <summary>'state_out' → 'State out'.</summary>
    public static string HeadWord(string category) =>
        category.Replace('_', ' ') is { Length: > 0 } s ? char.ToUpperInvariant(s[0]) + s[1..] : category;

    /// <summary>Filter rows by free text across the given keys; blank passes all.</summary>
    public static List<JsonNode?> Matching(List<JsonNode?> rows, string q, string[] keys)
    {
        string want = q.Trim();
        // A blank query returns the same list instance, not a copy.
        if (want.Length == 0) return rows;
        // A missing or null key matches as empty text, and an empty string never contains a
        // non-blank query.
        return rows.Where(r => keys.Any(k => (r?[k]?.ToString() ?? "").Contains(want, StringComparison.OrdinalIgnoreCase))).ToList();
    }

    /// <summary>
    /// ym must be yyyy-MM with a month from 01 to 12, otherwise the index falls outside MonthNames.
    /// </summary>
    public static string MonthName(string ym) => MonthNames[int.Parse(ym[5..7], CultureInfo.InvariantCulture) - 1] + " " + ym[..4];

    public static readonly string[] Periods = ["today", "yesterday", "week", "month", "thisMonth", "lastMonth", "fy"];

    public static readonly int[] ExpiryDays = [0, 30, 60, 90, 180];

    /// <summary>Pickable GST-return periods: 'm:' months newest-first, back to April of the previous Indian fiscal year, then one 'q:' quarter for each listed month that starts a quarter.</summary>
    public static List<(string Value, string Label)> ReturnPeriods(string today)
    {
        int year = int.Parse(today[..4], CultureInfo.InvariantCulture), m = int.Parse(today[5..7], CultureInfo.InvariantCulture);
        int fyStart = m >= 4 ? year : year - 1;
        var months = new List<(string, string)>();
        // Walks back one month per pass, stopping after April of the year before fyStart. For
        // today 2026-02-10, fyStart is 2025, so it lists 2026-02 back to 2024-04, 23 months.
        for (int y = year, mo = m; y > fyStart - 1 || (y == fyStart - 1 && mo >= 4); mo--)
        {
            string ym = $"{y}-{mo:00}";
            months.Add(("m:" + ym, MonthName(ym)));
            // Wraps January to December of the prior year; the loop's mo-- then lands on 12.
            if (mo == 1) { mo = 13; y--; }
        }
        var quarters = new List<(string, string)>();
        foreach (var (v, _) in months)
        {
            string ym = v[2..];
            int q = int.Parse(ym[5..7], CultureInfo.InvariantCulture);
            // Only months 1, 4, 7 and 10 open a quarter, so each quarter is listed once, newest
            // first like the months.
            if ((q - 1) % 3 != 0) continue;
            // The end month is q + 2 in the same year, which never passes 12 because q is at most
            // 10. For 2025-10 the label is "Oct–Dec 2025".
            quarters.Add(("q:" + ym, MonthName(ym)[..3] + "–" + MonthName($"{ym[..5]}{q + 2:00}")));
        }
        return [.. months, .. quarters];
    }

    /// <summary>Inclusive range for a stored month ('m:2026-04') or quarter ('q:2026-04') value.</summary>
    public static (string From, string To) ReturnDates(string value)
    {
        string ym = value[2..];
        int y = int.Parse(ym[..4], CultureInfo.InvariantCulture), m = int.Parse(ym[5..7], CultureInfo.InvariantCulture);
        // A quarter value names its first month, so it ends two months later. 'q:2026-04' runs
        // 2026-04-01 to 2026-06-30.
        int end = value.StartsWith("q:", StringComparison.Ordinal) ? m + 2 : m;
        // DaysInMonth gives the true last day, including 29 February in leap years.
        return (ym + "-01", $"{y}-{end:00}-{DateTime.DaysInMonth(y, end):00}");
    }

    /// <summary>
    /// This is always the month before today's, for example 'm:2025-12' for any day in January
    /// 2026.
    /// </summary>
    public static string LastReturnPeriod(string today) => "m:" + HistoryRules.AddDays(today[..8] + "01", -1)[..7];

    /// <summary>Integer paise off a rupee JSON value, rounded half away from zero; a missing value is zero.</summary>
    public static long PaiseOf(JsonNode? rupees) =>
        rupees is null ? 0L :
        (long)Math.Round(decimal.Parse(rupees.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture) * 100m, MidpointRounding.AwayFromZero);

    /// <summary>Sum of a field across JSON rows, parsed whether stored as a JSON number or string; missing or unparsable values count as zero.</summary>
    public static decimal Sum(IEnumerable<JsonNode?> rows, string key) =>
        rows.Sum(r => r![key] is { } a && decimal.TryParse(a is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : a.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0m);

    /// <summary>
    /// These keys are summed across days, so the daily counts and paise totals add up to monthly
    /// totals.
    /// </summary>
    private static readonly string[] SalesSums = ["bills", "cancelled", "taxablePaise", "taxPaise", "salesPaise", "paidAtCounterPaise", "returnsPaise", "netPaise"];
    private static readonly string[] MonthNames = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];
}
