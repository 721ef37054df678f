/*
 * Validates JSON stock requests for opening stock, adjustments and transfers between branches. All
 * three share one line-list rule of 1 to 500 lines with no repeated variantId, and keep quantities
 * as strings checked by pattern. Cross-field passes then tie the reason, the mode and the sign of
 * each quantity together, or require two distinct branches.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;

namespace Pelvolio.Desktop.Offline;

public static class StockSchemas
{
    /// <summary>
    /// Allows at most 11 whole digits and 1 to 3 decimals: "1.250" passes, while "1.2500" and ".5"
    /// fail.
    /// </summary>
    static readonly Regex QtyPattern = new(@"^[0-9]{1,11}(\.[0-9]{1,3})?$");
    static readonly Regex SignedQtyPattern = new(@"^-?[0-9]{1,11}(\.[0-9]{1,3})?$");
    public static readonly string[] Reasons =
    ["count", "received", "damage", "theft", "expiry", "gift", "own_use", "found", "other"];

    static string? Str(JsonNode? v) => v is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;
    static Z Qty(Regex pattern) => Z.String(c => c.Trim().Regex(pattern, "Up to 3 decimals, e.g. 1.250"));
    static Z Note => Z.String(c => c.Trim().Max(300)).Optional();

    static Z Lines(Z line) => Z.Array(line, min: 1, minMessage: "Add at least one item", max: 500, maxMessage: "Max 500 items at once")
        .SuperRefine((list, add) =>
        {
            // Null ids are tracked as well, so two lines without a variantId count as a repeat.
            // Only the second and later copies are flagged, at their own index.
            var seen = new HashSet<string?>();
            var i = 0;
            foreach (var x in list.AsArray())
            {
                var id = Str(x?["variantId"]);
                if (!seen.Add(id)) add($"{i}.variantId", "Same item twice");
                i++;
            }
        });

    static IEnumerable<(string, Z)> Batch() =>
    [
        ("batchNo", Z.String(c => c.Trim().Max(30)).Optional()),
        ("expiry", Z.IsoDate().Optional()),
    ];

    /// <summary>
    /// Blank text reads as 0 and unparseable text as NaN. Since NaN never equals 0, the received
    /// check below does not flag an unparseable quantity.
    /// </summary>
    static double JsNumber(string s)
    {
        var t = s.Trim(); if (t.Length == 0) return 0;
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : double.NaN;
    }

    // Opening / receiving stock: branch + lines.
    public static readonly Z Opening = Z.Object(
    [
        ("branchId", Z.Uuid()),
        ("note", Note),
        ("lines", Lines(Z.Object(
        [
            ("variantId", Z.Uuid()), ("qty", Qty(QtyPattern)),
            ("unitCostPaise", Z.Number(c => c.Int().Min(0).Max(100_000_000_000)).Optional()),
            .. Batch(),
        ]))),
    ]);

    public static readonly Z Adjustment = Z.Object(
    [
        ("branchId", Z.Uuid()),
        ("mode", Z.Enum("count", "change")),
        ("reason", Z.Enum(Reasons)),
        ("note", Note),
        ("lines", Lines(Z.Object(
        [
            ("variantId", Z.Uuid()), ("qty", Qty(SignedQtyPattern)),
            .. Batch(),
        ]))),
    ]).SuperRefine((v, add) =>
    {
        var lines = v["lines"]!.AsArray();
        if (Str(v["reason"]) == "received")
        {
            // Received stock must be entered as a change, never as a count.
            if (Str(v["mode"]) != "change") add("mode", "New stock is added, not counted");
            for (int i = 0; i < lines.Count; i++)
            {
                var q = (Str(lines[i]?["qty"]) ?? "");
                // For example, "-2", "0.000" and an empty qty are flagged, while "5" passes.
                if (q.StartsWith('-') || JsNumber(q) == 0) add($"lines.{i}.qty", "Enter how much came in");
            }
        }
        if (Str(v["reason"]) == "other" && string.IsNullOrEmpty(Str(v["note"])))
            add("note", "Write what happened");
        // Apart from the received rules, a count cannot be negative, even though the signed
        // pattern allows a minus sign.
        if (Str(v["mode"]) == "count")
            for (int i = 0; i < lines.Count; i++)
                if ((Str(lines[i]?["qty"]) ?? "").StartsWith('-')) add($"lines.{i}.qty", "Counted quantity cannot be negative");
    });

    public static readonly Z Transfer = Z.Object(
    [
        ("fromBranchId", Z.Uuid()),
        ("toBranchId", Z.Uuid()),
        ("note", Note),
        ("lines", Lines(Z.Object(
        [
            ("variantId", Z.Uuid()),
            ("qty", Qty(QtyPattern)),
        ]))),
    ]).SuperRefine((v, add) =>
    {
        // Two missing branch ids compare equal here, so they are flagged too.
        if (Str(v["fromBranchId"]) == Str(v["toBranchId"])) add("toBranchId", "Choose a different branch");
    });
}
