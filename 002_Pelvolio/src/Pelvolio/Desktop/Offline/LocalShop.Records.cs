/*
 * Turns a JSON bill request into a typed BillInput, filling defaults for missing fields, and holds
 * helpers that read a named pending list from the local store and copy a GST bill result back into
 * JSON. Two private records group loaded catalogue data and a priced bill with its context.
 */
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Rules;

namespace Pelvolio.Desktop.Offline;

public sealed partial class LocalShop
{
    private static BillInput BillInputOf(JsonObject body)
    {
        string? partyId = (string?)body["partyId"];
        JsonObject? c = body["customer"] as JsonObject;
        // "lines" must be present and be a JSON array; otherwise AsArray throws here.
        JsonArray lines = body["lines"]!.AsArray();
        string priceTier = (string?)body["priceTier"] ?? "retail";
        long? discPaise = Js.WholeOrNull(body["billDiscountPaise"]);

        IReadOnlyList<BillLineInput> billLines = [.. lines.Select(line =>
        {
            string? variantId = (string?)line!["variantId"];
            string? qtyText = (string?)line["qty"];
            // A line without a unit is taken in the "base" unit, and a missing discountBp counts
            // as zero basis points.
            string unit = (string?)line["unit"] ?? "base";
            long? ratePaise = Js.WholeOrNull(line["ratePaise"]);
            long discountBp = Js.WholeOrNull(line["discountBp"]) ?? 0;
            return new BillLineInput(variantId, qtyText, unit, ratePaise, discountBp);
        })];

        return new BillInput(
            partyId,
            c is not null ? new BillCustomer((string?)c["name"], (string?)c["phone"]) : null,
            priceTier,
            billLines,
            discPaise ?? 0);
    }

    /// <summary>
    /// Invariant-culture comparison gives the same ordering whatever the machine's locale.
    /// </summary>
    private static readonly System.Globalization.CompareInfo Collation =
        System.Globalization.CultureInfo.InvariantCulture.CompareInfo;

    private static readonly string[] ReportKeys = ["bills", "cancelled", "taxablePaise",
        "taxPaise", "salesPaise", "paidAtCounterPaise", "returnsPaise", "netPaise"];

    /// <summary>This computer's list of notes held here.</summary>
    private JsonArray PendingList(string name) =>
        Db.Read(t => t.Kv("pending:" + name) as JsonArray) ?? new JsonArray();

    /// <summary>
    /// Each paise total is copied under its camel-case key.
    /// </summary>
    private static JsonObject Summarise(GstBillResult r) => new()
    {
        ["grossPaise"] = r.GrossPaise, ["discountPaise"] = r.DiscountPaise, ["taxablePaise"] = r.TaxablePaise, ["cgstPaise"] = r.CgstPaise,
        ["sgstPaise"] = r.SgstPaise, ["igstPaise"] = r.IgstPaise, ["cessPaise"] = r.CessPaise, ["roundOffPaise"] = r.RoundOffPaise, ["totalPaise"] = r.TotalPaise,
    };

    private sealed record Loaded(
        long Writes,
        System.Text.Json.Nodes.JsonObject Detail,
        System.Text.Json.Nodes.JsonObject Shops,
        System.Text.Json.Nodes.JsonArray Offers,
        System.Collections.Generic.List<System.Text.Json.Nodes.JsonObject> Products,
        System.Collections.Generic.Dictionary<string, (System.Text.Json.Nodes.JsonObject Product,
            System.Text.Json.Nodes.JsonObject Variant)> ByVariant);

    private sealed record PricedHere(
        System.Text.Json.Nodes.JsonObject Settings,
        string BranchId,
        System.Text.Json.Nodes.JsonObject PartyRow,
        System.DateTimeOffset Now,
        string Day,
        PricedBill Priced);
}
