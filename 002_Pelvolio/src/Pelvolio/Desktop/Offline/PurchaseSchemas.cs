/*
 * Defines the validation shapes for purchase bills: a per-line shape, a shared list of priced
 * fields, and Preview and Create objects built from that list. Preview takes only the priced
 * fields and an optional partyId. Create adds the branch, the supplier's bill number and date,
 * payments and an expected total, so the same line and charge rules apply to both.
 */
using System.Text.Json.Nodes;

namespace Pelvolio.Desktop.Offline;

/// Purchase contracts.
public static class PurchaseSchemas
{
    /// Upper bound on the lines of one purchase.
    public const int MaxLines = 1000;

    static string? Str(JsonNode? v) => v is System.Text.Json.Nodes.JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;
    static Z Qty() => Z.String(c => c.Trim().Regex(QtyPattern, "Up to 3 decimals, e.g. 1.250"));
    static Z Paise() => Z.Number(c => c.Int().Min(0).Max(1e11));
    /// <summary>
    /// Accepts at most 5 payments, each of at least 1 paisa, with a mode from
    /// PartySchemas.PaymentModes; an omitted list defaults to an empty array.
    /// </summary>
    static Z Payments() =>
        Z.Array(Z.Object([
            ("mode", Z.Enum(PartySchemas.PaymentModes)),
            ("amountPaise", Z.Number(c => c.Int().Min(1).Max(1e11))),
            ("reference", Z.String(c => c.Trim().Max(60)).Optional())], false), max: 5).Default(() => new JsonArray());
    /// <summary>
    /// Up to 11 integer digits and up to 3 decimals, the same pattern the product quantities use.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex QtyPattern = new(@"^[0-9]{1,11}(\.[0-9]{1,3})?$");

    /// <summary>
    /// qty must parse above 0, while freeQty needs only the pattern, so a free quantity of "0" is
    /// allowed. discountBp runs from 0 to 10000, and gstRateBp takes any whole number from 0 to
    /// 4000 rather than a fixed list.
    /// </summary>
    public static readonly Z Line = Z.Object([
        ("variantId", Z.Uuid()),
        ("qty", Z.String(c => c.Trim().Regex(QtyPattern, "Up to 3 decimals, e.g. 1.250").Refine(v => double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) && x > 0, "Must be more than 0"))),
        ("unit", Z.Enum("base", "alt").Default(() => "base")),
        ("ratePaise", Paise()),
        ("discountBp", Z.Number(c => c.Int().Min(0).Max(10000)).Default(() => 0)),
        ("gstRateBp", Z.Number(c => c.Int().Min(0).Max(4000))),
        ("batchNo", Z.String(c => c.Trim().Max(30)).Optional()),
        ("expiry", Z.IsoDate().Optional()),
        ("freeQty", Qty().Optional()),
        ("mrpPaise", Paise().Optional()),
        ("salePricePaise", Paise().Optional())], false);

    /// <summary>What prices a purchase: the preview sends these alone, with the supplier when one is chosen.</summary>
    static readonly (string, Z)[] Priced = [
        ("ratesIncludeTax", Z.Bool().Default(() => false)),
        ("withGst", Z.Bool()),
        ("lines", Z.Array(Line, 1, "Add at least one item", MaxLines)),
        ("otherChargesPaise", Paise().Default(() => 0)),
        ("billDiscountPaise", Paise().Default(() => 0))];

    public static readonly Z Preview = Z.Object([("partyId", Z.Uuid().Optional()), .. Priced], false);

    /// <summary>
    /// supplierPartyId is required here, unlike in Preview. expectedTotalPaise is required and has
    /// a lower bound of 0 but no upper bound.
    /// </summary>
    public static readonly Z Create = Z.Object([
        ("branchId", Z.Uuid()),
        ("partyId", Z.Uuid()),
        ("supplierInvoiceNo", Z.String(c => c.Trim().Min(1, "Enter the supplier's bill number").Max(30))),
        ("supplierInvoiceDate", Z.IsoDate()),
        .. Priced,
        ("dueDate", Z.IsoDate().Optional()),
        ("payments", Payments()),
        ("updateCost", Z.Bool().Default(() => true)),
        ("expectedTotalPaise", Z.Number(c => c.Int().Min(0))),
        ("notes", Z.String(c => c.Trim().Max(300)).Optional()),
        ("orderId", Z.Uuid().Optional())], false);
}
