namespace ZenroZo.Desktop.Items;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

public static partial class AdjustRules
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // The fixed taxonomy of reasons for a manual change.
    public static readonly string[] Reasons = ["damage", "expiry", "theft", "count", "received", "found", "gift", "own_use", "other"];
    // India Standard Time, for shop-local display of changes made elsewhere. Looked up by Windows name,
    // with no fallback: the right answer is an exception.
    private static readonly TimeZoneInfo India = TimeZoneInfo.FindSystemTimeZoneById("India Standard Time");

    // The applying mode a reason carries. Null for "other" - its mode is the clerk's choice.
    public static string? ModeFor(string reason) => reason switch { "count" => "counted", "received" or "found" => "add", "other" => null, _ => "remove" };

    // The quantity rule: up to eleven whole digits and up to three decimals.
    [GeneratedRegex("^[0-9]{1,11}(\\.[0-9]{1,3})?$")] private static partial Regex QtyPattern();

    /// <summary>
    /// Returns either a body or a message key, never both; the caller decides the mode, because
    /// "other" has none of its own.
    /// </summary>
    public static (JsonObject Body, string? ErrorKey) Body(string branchId, string variantId, string reason,
                                                            string mode, string qty, string note,
                                                            string batchNo, string expiry) {
        if (string.IsNullOrEmpty(variantId)) return (null!, "sa.pickMedicine");
        qty = qty.Trim();
        // Counted mode may carry zero, since a count can set stock to nothing; the applying modes
        // must move something. The pattern check runs first, so Parse only ever sees digits with
        // an optional dot.
        if (!QtyPattern().IsMatch(qty) || (mode != "counted" && decimal.Parse(qty, Inv) == 0))
            return (null!, "sa.qtyNeeded");
        note = note.Trim();
        if (reason == "other" && note.Length == 0) return (null!, "sa.noteNeeded");
        var line = new JsonObject
        {
            ["variantId"] = variantId,
            // A counted line carries the new total as the clerk entered it; applying modes carry the signed
            // quantity that moves stock.
            ["qty"] = mode == "remove" ? "-" + qty : qty,
        };
        if (reason == "received")   // batch metadata rides on "received" only
        {
            // Blank or whitespace-only batch numbers are left out rather than sent empty.
            if (batchNo.Trim().Length > 0) line["batchNo"] = batchNo.Trim();
            if (!string.IsNullOrEmpty(expiry)) line["expiry"] = expiry;
        }
        var body = new JsonObject
        {
            ["branchId"] = branchId,
            ["mode"] = mode == "counted" ? "count" : "change",
            ["reason"] = reason,
        };
        // An empty note is omitted from the body instead of being sent as an empty string.
        if (note.Length > 0) body["note"] = note;
        body["lines"] = new JsonArray(line);
        return (body, null);
    }

    // The change a journal message carries, signed the way it moved stock. The invariant culture parses the JSON number.
    public static string ChangeText(string qty)
    {
        var n = decimal.Parse(qty, Inv);
        return (n < 0 ? "−" : "+") + MedicineRules.Qty(Math.Abs(n).ToString(Inv));
    }

    // "28 May, 10:42 am" here; "28 May 2026, …" outside the current year, both in India Standard Time.
    public static string WhenText(string iso, DateTimeOffset now)
    {
        var at = TimeZoneInfo.ConvertTime(DateTimeOffset.Parse(iso, Inv), India);
        // The year test uses the current moment in the same zone, so a change made on 31 Dec at
        // 20:00 UTC is already shown in the next year.
        var ist = TimeZoneInfo.ConvertTime(now, India);
        var day = at.Year == ist.Year
            ? at.ToString("d MMM", Inv)
            : at.ToString("d MMM yyyy", Inv);
        // The am/pm suffix is built by hand from the hour rather than taken from a culture
        // designator, so it is always lowercase.
        return $"{day}, {at.ToString("h:mm", Inv)} {(at.Hour < 12 ? "am" : "pm")}";
    }
}
