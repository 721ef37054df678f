/*
 * Validates an offer given as a JSON object. A fixed field list sets each field's type, range and
 * default. A cross-field pass then checks the rules that depend on the chosen kind: which numbers
 * must be set, the date order, and when a target id is needed. Each broken rule goes to need with
 * a field name and a message.
 */
using System.Text.Json.Nodes;

namespace Pelvolio.Desktop.Offline;

public static class OfferSchemas
{
    public static readonly string[] Kinds = ["item_pct", "buy_get", "bill_pct", "bill_flat"];

    static string? Str(JsonNode? v) => v is JsonValue value && value.TryGetValue<string>(out var s) ? s : null;
    /// <summary>
    /// A value counts as missing when it yields no number, or when the number is zero or NaN, so an
    /// explicit 0 fails the required-field checks below.
    /// </summary>
    static bool Missing(JsonNode? v) { var n = Z.NumberOf(v); return n is null or 0 || double.IsNaN(n.Value); }

    static Z Paise => Z.Number(c => c.Int().Min(0).Max(10_000_000_000));

    public static readonly Z Offer = Z.Object(
    [
        ("name", Z.String(c => c.Trim().Min(2, "Give the offer a name").Max(60))),
        ("kind", Z.Enum(Kinds)),
        ("target", Z.Enum("all", "category", "product").Default(() => (JsonNode)"all")),
        ("targetId", Z.Uuid().Nullish()),
        ("pctBp", Z.Number(c => c.Int().Min(1).Max(10_000)).Nullish()),
        ("buyQty", Z.Number(c => c.Int().Min(1).Max(100)).Nullish()),
        ("getQty", Z.Number(c => c.Int().Min(1).Max(100)).Nullish()),
        ("minBillPaise", Paise.Nullish()),
        ("flatPaise", Paise.Nullish()),
        ("startsOn", Z.IsoDate()),
        ("endsOn", Z.IsoDate()),
        ("active", Z.Bool().Default(() => (JsonNode)true)),
    ]).SuperRefine((o, need) =>
    {
        var kind = Str(o["kind"]);
        // Ordinal comparison of fixed-width year-month-day strings follows date order. A null end
        // sorts before any start, so it is flagged too.
        if (string.CompareOrdinal(Str(o["endsOn"]), Str(o["startsOn"])) < 0)
            need("endsOn", "Ends before it starts");
        if ((kind is "item_pct" or "bill_pct") && Missing(o["pctBp"])) need("pctBp", "Enter the % off");
        if (kind == "buy_get")
        {
            if (Missing(o["buyQty"])) need("buyQty", "How many to buy");
            if (Missing(o["getQty"])) need("getQty", "How many free");
        }
        if ((kind is "bill_pct" or "bill_flat") && Missing(o["minBillPaise"])) need("minBillPaise", "Bill must be at least…");
        if (kind == "bill_flat" && Missing(o["flatPaise"])) need("flatPaise", "Enter the ₹ off");
        // Only the item-level kinds use a target, so the bill kinds skip this check even when
        // targetId is empty.
        if ((kind is "item_pct" or "buy_get") && Str(o["target"]) != "all" && string.IsNullOrEmpty(Str(o["targetId"])))
            need("targetId", "Choose the item or category");
    });
}
