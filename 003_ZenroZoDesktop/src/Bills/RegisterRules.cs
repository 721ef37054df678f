// What the till's daily register knows, lifted out of its window: a held bill's worth and the
// lines it will say; how long ago it was parked, read off the clock it is handed, never the clock
// itself; who a parked bill belongs to and whether a search wants it; what a line's notes tell us
// about its prescription; and what is still open on credit accounts, as of a given day.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZenroZo.Desktop.Items;

namespace ZenroZo.Desktop.Bills;

/// <summary>The register's readings of held bills, prescription notes and open credit.</summary>
public static partial class RegisterRules
{
    /// <summary>What a held bill is worth at its own tier, to the rupee: each line's discount
    /// taken off its gross, then the bill's discount, never below zero.</summary>
    public static long HeldAmount(JsonNode h)
    {
        bool wholesale = ((string?)h["tier"]) == "wholesale";
        long amount = 0;
        foreach (var l in h["lines"]?.AsArray() ?? [])
        {
            var line = BillRules.LineOf(l!);
            // A line whose quantity fails the check adds nothing to the amount instead of stopping
            // the whole bill.
            if (!BillRules.QtyOk(line.Qty)) continue;
            // The gross is rounded to a whole rupee, half away from zero, so a unit price of 12.50
            // on a quantity of 3 gives 37.5, which becomes 38. The quantity is parsed with the
            // invariant culture, so the decimal point is always '.'.
            long gross = (long)Math.Round(BillRules.UnitPrice(line, wholesale) * decimal.Parse(line.Qty.Trim(), System.Globalization.CultureInfo.InvariantCulture), MidpointRounding.AwayFromZero);
            // A rupee discount is capped at the line's gross, so one line never goes below zero. A
            // percentage is held in basis points, so 1250 on a gross of 200 takes off 25.
            long cut = line.InRupees
                ? Math.Min(BillRules.Money(line.Discount) ?? 0, gross)
                : (long)Math.Round(gross * (BillRules.DiscountBp(line.Discount) ?? 0) / 10000m, MidpointRounding.AwayFromZero);
            amount += gross - cut;
        }
        // The bill's discount comes off only after all the lines are summed. A missing or empty
        // value counts as zero, and the total is clamped at zero.
        return Math.Max(0, amount - (BillRules.Money((string?)h["billDisc"] ?? "") ?? 0));
    }

    /// <summary>A held line, read: '2 Strip' on a split pack, '3 Tab' on a whole one.</summary>
    public static string HeldQty(JsonNode line)
    {
        var l = BillRules.LineOf(line);
        // An empty quantity reads as '0'. 'Strip' needs both the split flag and a known strip
        // size, otherwise the line reads 'Tab'.
        return (l.Qty.Length > 0 ? l.Qty : "0") + " " + (l.ByStrip && l.StripOf != null ? "Strip" : "Tab");
    }

    /// <summary>How long a held bill has been waiting, as the bay words it: 'min', 'h', 'd'.</summary>
    public static string Ago(string iso, DateTimeOffset now)
    {
        // Minutes are floored, and a parked time later than the given clock reads as 0. For
        // example, 59 min shows '59 min', 125 shows '2 h' and 1500 shows '1 d'.
        long mins = Math.Max(0, (long)Math.Floor((now - DateTimeOffset.Parse(iso, System.Globalization.CultureInfo.InvariantCulture)).TotalMinutes));
        if (mins < 60) return mins + " min";
        return mins < 1440 ? mins / 60 + " h" : mins / 1440 + " d";
    }

    /// <summary>Who a parked bill belongs to: the name it was parked under, else the walk-in
    /// guest.</summary>
    public static string HeldWho(JsonNode? h)
    {
        string who = ((string?)h?["who"]?["name"])?.Trim() ?? "";
        return who.Length > 0 ? who : "Walk-in Customer";
    }

    /// <summary>What a held bill shows under its number: the name it was parked under, else the
    /// phone, else its first line's label, else '—'.</summary>
    public static string HeldName(JsonNode? h)
    {
        string who = ((string?)h?["who"]?["name"])?.Trim() ?? "";
        if (who.Length > 0) return who;
        string phone = ((string?)h?["who"]?["phone"])?.Trim() ?? "";
        // The first line's label is used untrimmed. With no lines, or no label, the bill shows
        // '—'.
        return phone.Length > 0 ? phone : (string?)(h?["lines"] is JsonArray { Count: > 0 } ls ? ls[0]?["label"] : null) ?? "—";
    }

    /// <summary>Whether a parked bill is wanted by a search box's words: empty wants everything,
    /// words lowercased, and trimmed each side, and matched against the name, the phone, and any
    /// line's label by plain containment.</summary>
    public static bool HeldMatches(JsonNode? h, string word)
    {
        string w = word.Trim().ToLowerInvariant();
        if (w.Length == 0) return true;
        string name = ((string?)h?["who"]?["name"] ?? "").ToLowerInvariant(),
            phone = (string?)h?["who"]?["phone"] ?? "";
        // The phone is not lowercased; the search words already are, so only digits and symbols in
        // a phone can match.
        return name.Contains(w, StringComparison.Ordinal)
               || phone.Contains(w, StringComparison.Ordinal)
               || (h?["lines"]?.AsArray() ?? []).Any(l => ((string?)l!["label"] ?? "").ToLowerInvariant().Contains(w, StringComparison.Ordinal));
    }

    // The note's wording: 'Doctor: …', 'Prescription …', 'No. X', and a date as dd/MM/yyyy.
    [GeneratedRegex("Doctor:\\s*([^·]+)")] private static partial Regex DoctorPattern();
    [GeneratedRegex("Prescription\\b([^·]*)")] private static partial Regex RxPattern();
    [GeneratedRegex("No\\.\\s*(\\S+)")] private static partial Regex NoPattern();
    [GeneratedRegex("(\\d{2}/\\d{2}/\\d{4})")] private static partial Regex DatePattern();

    /// <summary>What a line's notes tell the register: the doctor, the Rx number and the date it
    /// was written, each when the notes carry one, and whether the line was by prescription at all.</summary>
    public static RxNote Note(string? notes)
    {
        string text = notes ?? "";
        var doc = DoctorPattern().Match(text);
        // The doctor's name runs up to the next '·' separator, and a name that is only spaces
        // gives null.
        string? doctor = doc is { Success: true } && doc.Groups[1].Value.Trim() is { Length: > 0 } d ? d : null;
        var rx = RxPattern().Match(text);
        // The number and the date are looked for only in the text after 'Prescription', so a date
        // elsewhere in the notes is ignored.
        string rest = rx.Success ? rx.Groups[1].Value : "";
        var no = NoPattern().Match(rest);
        var on = DatePattern().Match(rest);
        // The Rx flag is true whenever 'Prescription' appears, even when no number or date follows
        // it.
        return new RxNote(doctor, no is { Success: true } ? no.Groups[1].Value : null, on is { Success: true } ? on.Groups[1].Value : null, rx.Success);
    }

    /// <summary>Whole days between two yyyy-MM-dd dates; today is 0, never negative.</summary>
    public static int DaysSince(string day, string today)
    {
        // Both dates parse to midnight, so the difference is a whole number of days. A day later
        // than today counts as 0.
        return Math.Max(0, (int)Math.Round((DateTime.ParseExact(today, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                                            - DateTime.ParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)).TotalDays));
    }

    /// <summary>What is still open as of <paramref name="today"/>: one line per unsettled bill or
    /// carried line of every customer in the dues, oldest first, ties broken by label so the day
    /// never reshuffles between reads.</summary>
    public static List<UdhaarLine> UdhaarLines(JsonNode? dues, string today)
    {
        // The key joins the party id with the bill id, or with the bill's position when it has no
        // id, so every line has a key. A bill without a date is taken as today and counts 0 days.
        return (dues?["items"]?.AsArray() ?? [])
               .SelectMany(c => (c!["bills"]?.AsArray() ?? []).Select((b, i) => new UdhaarLine(
                    (string)c!["partyId"]! + ":" + ((string?)b!["id"] ?? i.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                    (string?)b["kind"] ?? "", (string?)b["id"],
                    (string?)b["date"] ?? today, (string?)b["label"] ?? "",
                    Js.Whole(b["totalPaise"]), Js.Whole(b["duePaise"]),
                    DaysSince((string?)b["date"] ?? today, today), c)))
               .OrderByDescending(l => l.Days).ThenBy(l => l.Label, StringComparer.Ordinal)
               .ToList();
    }

    /// <summary>A carried-over line's label: the carried-over phrase rather than the row's place-holder.</summary>
    public static string OpenLabel(string kind, string label) =>
        kind == "opening" ? GridKit.T("reg.opening") : label;

    /// <summary>yyyy-MM-dd as dd/MM/yyyy, for the receipt a payment line prints.</summary>
    public static string Dmy(string day) =>
        day.Length < 10 ? day : day[8..10] + "/" + day[5..7] + "/" + day[0..4];

    /// <summary>What a line's notes wrote down, for the till's register: the doctor, the
    /// Rx number, the date the script carries, each when there is one to show, and whether the
    /// line was by prescription at all.</summary>
    public sealed record RxNote(string? Doctor, string? RxNo, string? RxDate, bool Rx);

    /// <summary>One open balance, flattened for the screen: its kind (<see cref="Kind"/>,
    /// "opening" for a carried line), which bill it is (null when it has no id), its date,
    /// and everything the payment entry needs to pay it.</summary>
    public sealed record UdhaarLine(string Key, string Kind, string? Id, string Date, string Label,
        long TotalPaise, long DuePaise, int Days, JsonNode Customer);
}
