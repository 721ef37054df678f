using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Api;
using Pelvolio.Desktop.Rules;

namespace Pelvolio.Desktop.Offline;

/// <summary>
/// The shop on this computer. Every read and write goes to the local SQLite store through
/// <see cref="ShopDb"/>. <b>Nothing here talks to the network.</b>
/// </summary>
public sealed partial class LocalShop
{
    /// <summary>Today, IST — the cashier's day. The kept blob is used when it is for today; otherwise a fresh
    /// one is made. The bill count and the sales, collected and udhaar totals are recomputed from the stored
    /// invoices.</summary>
    public JsonObject Today(JsonNode kept)
    {
        string day = Settings.IstDay(_now());
        // A kept blob from an earlier day is dropped. The count and sum fields are always
        // overwritten below, so only the other kept keys carry over.
        JsonObject blob = kept is JsonObject obj && (string)obj["date"]! == day
            ? (JsonObject)obj.DeepClone()
            : new JsonObject { ["date"] = day, ["bills"] = 0, ["salesPaise"] = 0 };
        // Cancelled invoices are left out. Each invoice's creation time is turned into the IST day
        // before comparing, so sales after midnight UTC still count on the right local day.
        List<JsonObject> todaysBills = AllInvoices().Where(i => Settings.IstDay(Js.DateTime(i.Item1["createdAt"])) == day && (string)i.Item1["status"]! != "cancelled").Select(i => i.Item1).ToList();
        blob["bills"] = todaysBills.Count;
        blob["salesPaise"] = todaysBills.Sum(i => Js.Whole(i["totalPaise"]));
        blob["collectedPaise"] = todaysBills.Sum(i => Js.Whole(i["paidPaise"]));
        // Udhaar is what was left unpaid: total minus paid, summed over today's bills.
        blob["udhaarPaise"] = todaysBills.Sum(i => Js.Whole(i["totalPaise"]) - Js.Whole(i["paidPaise"]));
        return blob;
    }

    /// <summary>Next document number at this device for today's financial year and the kind of bill being
    /// made; null when this device holds no series of that kind.</summary>
    public (DeviceSeries Series, int Next)? NextOffline(string branchId, bool chargeTax)
    {
        JsonNode biz = Need().Detail["business"]!;
        DateTimeOffset now = _now();
        // When the settings are missing, the financial year starts in April in Asia/Kolkata.
        string fy = Settings.FinancialYear(now, (int?)Js.WholeOrNull(biz["fyStartMonth"]) ?? 4, (string?)biz["timezone"] ?? "Asia/Kolkata");
        // Taxed bills and bills of supply are numbered in separate series.
        string docType = chargeTax ? "sales_invoice" : "bill_of_supply";
        return Db.Read(tx =>
        {
            List<DeviceSeries> all = tx.Kv("series")?.Deserialize<List<DeviceSeries>>(Pelvolio.Desktop.Api.Json.Options) ?? [];
            DeviceSeries? found = all.FirstOrDefault(x => x.BranchId == branchId && x.FinancialYear == fy && x.DocType == docType);
            // A stored "seq:" counter wins over the series' NextNumber, because it holds numbers
            // already given out offline.
            return found is null ? null : ((DeviceSeries Series, int Next)?)(found, (int?)tx.Kv("seq:" + found.Id) ?? found.NextNumber);
        });
    }

    /// <summary>The numbering picker: the kept series, none of them the default, with this device's series
    /// for each branch put first as the default, showing the next number it would give.</summary>
    public JsonObject SeriesList(JsonNode? kept)
    {
        Loaded got = Need();
        // Only regular GST businesses look up the taxed series. All others use the bill-of-supply
        // series.
        bool registered = (string)got.Detail["business"]["gstType"]! == "regular";
        JsonArray items = kept?["items"]?.AsArray() ?? [];
        List<JsonObject> rows = items.Select(s => { var c = (JsonObject)s!.DeepClone(); c["isDefault"] = false; return c; }).ToList();
        foreach (JsonNode b in got.Detail["branches"]!.AsArray())
        {
            var next = NextOffline((string)b!["id"]!, registered);
            if (next is { } planned)
            {
                JsonObject created = JsonSerializer.SerializeToNode(planned.Series, Pelvolio.Desktop.Api.Json.Options)!.AsObject();
                created["startNumber"] = 1; created["nextNumber"] = planned.Next;
                created["nextDocumentNo"] = $"{planned.Series.Prefix}{planned.Next}";
                created["isDefault"] = true; created["used"] = true;
                // Each device series is put at the front. With several branches, the last branch
                // listed ends up first.
                rows.Insert(0, created);
            }
        }
        return new JsonObject { ["items"] = new JsonArray(rows.Select(i => (JsonNode?)i).ToArray()) };
    }

    /// <summary>Payloads → the pricer's inputs: a product with one of its variants, and a party. A missing
    /// key is not set.</summary>
    private static PricingItem PricingItemOf(JsonNode prod, JsonNode variant) => new(
        (string)variant["id"]!, (string)prod["id"]!, (string?)prod["category"]?["id"],
        (bool?)prod["active"] == true && (bool?)variant["active"] == true,
        (string)prod["name"]!, (string?)variant["label"] ?? "",
        (string?)variant["sku"], (string?)variant["barcode"], (string?)prod["hsnCode"], (string?)prod["brand"],
        (string?)prod["alias"], prod["details"].Deserialize<ProductDetails?>(Pelvolio.Desktop.Api.Json.Options),
        (string?)prod["baseUnit"], (string?)prod["altUnit"], (string?)prod["altUnitFactor"],
        Js.WholeOrNull(variant["mrpPaise"]), Js.Whole(variant["salePricePaise"]), Js.WholeOrNull(variant["wholesalePricePaise"]),
        (string?)variant["wholesaleMinQty"], (bool?)prod["priceIncludesTax"] == true,
        Js.Whole(prod["gstRateBp"]), Js.Whole(prod["cessRateBp"]),
        prod["gstPriceBand"].Deserialize<GstPriceBand?>(Pelvolio.Desktop.Api.Json.Options),
        (bool?)prod["trackStock"] == true, Js.WholeOrNull(variant["purchasePricePaise"]));

    private static PricingParty PricingPartyOf(JsonNode p) => new(
        (string)p["id"]!, (bool?)p["active"] == true, (string)p["name"]!, (string?)p["phone"], (string?)p["gstin"],
        (string?)p["stateCode"], (string?)p["billingAddress"], (string?)p["city"], (string?)p["pincode"], (string?)p["priceTier"] ?? "retail");

    /// <summary>A quantity in thousandths for a reason line, as a plain invariant number.</summary>
    private static string PrettyQty(long milli) => (milli / 1000.0).ToString(CultureInfo.InvariantCulture);

    /// <summary>An exact instant as JSON time (UTC, ms, 'Z').</summary>
    private static string Iso(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

    /// <summary>Prices a bill body with the shop's settings, the chosen party and its party rates, and the
    /// catalogue rows of the bill's variants. A pricing error becomes the matching HTTP error.</summary>
    private PricedHere PriceBill(JsonObject body)
    {
        Loaded got = Need();
        JsonNode biz = got.Detail["business"]!;
        JsonObject settings = Settings.WithDefaults(biz["settings"], (string?)biz["businessType"]);
        ItemSettings itemSettings = Settings.Items(settings);
        string branchId = (string)body["branchId"]!;
        HashSet<string>? scope = Scope();
        // A branch outside the user's scope is refused. A null scope means no branch limit.
        if (scope is not null && !scope.Contains(branchId)) throw Invalid([("branchId", "Unknown branch")]);
        string? partyId = (string?)body["partyId"];
        JsonObject? partyRow = null;
        if (!string.IsNullOrEmpty(partyId))
        {
            string? doc = Db.Read(t => t.Scalar("SELECT doc FROM parties WHERE id = $1", partyId) as string);
            partyRow = doc is null ? null : JsonNode.Parse(doc)!.AsObject();
        }
        Dictionary<string, long> partyRates = new();
        // Party rates apply only when the item settings turn them on.
        if (partyRow is not null && itemSettings.PartyRate)
            foreach (JsonNode? r in PartyRates((string)partyRow["id"]!)["items"]!.AsArray())
                partyRates[(string)r!["variantId"]!] = Js.Whole(r["ratePaise"]);
        Dictionary<string, PricingItem> catalogue = new();
        // Variants missing from the catalogue are left out here. The pricer decides what to do
        // with them.
        foreach (JsonNode? line in body["lines"]!.AsArray())
            if (got.ByVariant.TryGetValue((string)line!["variantId"]!, out var row))
                catalogue[(string)line["variantId"]!] = PricingItemOf(row.Item1, row.Item2);
        DateTimeOffset at = _now();
        string day = Settings.IstDay(at);
        try
        {
            PricedBill priced = Pricing.PriceBill(BillInputOf(body),
                new PricingShop((string)biz["gstType"]!, (string?)biz["stateCode"], Js.Whole(settings["cashierMaxDiscountBp"]), (bool?)settings["roundOff"] == true, itemSettings),
                partyRow is null ? null : PricingPartyOf(partyRow), partyRates, catalogue, Can,
                JsonSerializer.Deserialize<List<Offer>>(got.Offers, Pelvolio.Desktop.Api.Json.Options), day, false);
            return new PricedHere(settings, branchId, partyRow, at, day, priced);
        }
        catch (PricingError e)
        {
            // The first field message, when there is one, becomes the message shown.
            string message = e.Fields.Count > 0 ? e.Fields[0].Value : e.Message;
            // A FORBIDDEN pricing error becomes 403. Every other pricing error becomes 422.
            throw new ApiException(e.Code == "FORBIDDEN" ? 403 : 422, e.Code, message, message, e.Fields.ToDictionary(f => f.Key, f => f.Value), null);
        }
    }

    /// <summary>Preview: prices the bill without saving it — the totals, and each line's rate and where the
    /// rate came from.</summary>
    public JsonObject PreviewOffline(JsonObject body)
    {
        Require("sales.finalize");
        var (shop, branchId, partyRow, at, day, priced) = PriceBill(body);
        GstBillResult got = priced.Result;
        return new JsonObject
        {
            ["bill"] = Summarise(got),
            ["isInterstate"] = priced.Interstate,
            ["lines"] = new JsonArray(priced.Priced.Select((x, i) => (JsonNode?)new JsonObject
            {
                ["variantId"] = x.VariantId, ["label"] = x.Item.Label, ["unit"] = x.Unit, ["ratePaise"] = x.RatePaise,
                ["rateSource"] = x.RateSource, ["lineTotalPaise"] = got.Lines[i].TotalPaise
            }).ToArray()),
        };
    }

    /// <summary>
    /// Confirm → one bill. The bill is priced and checked against the total the cashier saw, the payments,
    /// the party's credit limit and the stock; this device's next number is taken and the sale is saved in
    /// one write transaction. Returns the invoice with the warnings raised on the way.
    /// </summary>
    public JsonObject FinalizeOffline(string id, JsonObject body)
    {
        Require("sales.finalize");
        // A read-only or suspended plan blocks new bills, even offline.
        if ((string?)Need().Detail["plan"]?["status"] is "readonly" or "suspended")
            throw new ApiException(402, "SUBSCRIPTION_INACTIVE", "Your Pelvolio plan has ended. Renew to make new bills.", "आपका Pelvolio प्लान ख़त्म हो गया है। नए बिल के लिए प्लान बढ़ाएँ।");
        // A bill already saved under this id comes back as it is, with no warnings.
        if (Db.Read(t => t.Scalar("SELECT 1 FROM invoices WHERE id = $1", id)) is not null)
        {
            JsonObject replay = Invoice(id);
            replay["warnings"] = new JsonArray();
            return replay;
        }

        var (shop, branchId, partyRow, at, day, priced) = PriceBill(body);
        GstBillResult result = priced.Result;
        // The cashier's screen total must match the total worked out again here. If prices, offers
        // or the party changed since the preview, the save stops with 409 and the new summary.
        if (result.TotalPaise != Js.Whole(body["expectedTotalPaise"]))
            throw new ApiException(409, "TOTAL_MISMATCH", "The bill total changed. Check and save again.", "बिल का कुल बदल गया। देखकर फिर सेव करें।",
                new Dictionary<string, string>(), new JsonObject { ["bill"] = Summarise(result) });
        JsonArray pays = body["payments"]?.AsArray() ?? [];
        long paidTotal = pays.Sum(p => Js.Whole(p!["amountPaise"]));
        // Overpaying is refused. Any shortfall is udhaar, and udhaar needs a party, so a walk-in
        // bill must be paid in full.
        if (paidTotal > result.TotalPaise) throw Invalid([("payments", "Payments are more than the bill total")]);
        long outstanding = result.TotalPaise - paidTotal;
        if (outstanding > 0 && partyRow is null) throw Invalid([("payments", "Choose a customer to give udhaar (credit)")]);

        List<string> warnings = [];
        // The limit is checked only when the party has a credit limit and this bill leaves
        // something unpaid.
        if (partyRow is not null && outstanding > 0 && Js.WholeOrNull(partyRow["creditLimitPaise"]) is { } lim)
        {
            long owed = Balances().GetValueOrDefault((string)partyRow["id"]!);
            // Going over the credit limit only adds a warning; the sale is still saved. For
            // example, 1,500.00 owed plus 800.00 outstanding against a 2,000.00 limit warns
            // "₹2300".
            if (owed + outstanding > lim)
                warnings.Add($"Udhaar is now ₹{((owed + outstanding) / 100.0).ToString(CultureInfo.InvariantCulture)}, above the limit of ₹{(lim / 100.0).ToString(CultureInfo.InvariantCulture)}");
        }
        var tracked = priced.Priced.Where(x => x.TrackStock).ToList();
        Dictionary<string, long> current = StockMilli([branchId], tracked.Select(x => x.VariantId).ToHashSet());
        Dictionary<string, long>? takenMilli = new();
        foreach (var (ix, x) in priced.Priced.Index())
            if (x.TrackStock)
            {
                // The stored stock minus the amount earlier lines took for this variant minus this
                // line. All of these are in thousandths of the base unit.
                long left = current.GetValueOrDefault(x.VariantId) - takenMilli.GetValueOrDefault(x.VariantId) - x.BaseQtyMilli;
                // Add this line's quantity after working out `left`, so the next line of the same
                // variant sees it.
                takenMilli[x.VariantId] = takenMilli.GetValueOrDefault(x.VariantId) + x.BaseQtyMilli;
                if (left < 0)
                {
                    if ((bool?)shop["allowNegativeStock"] != true)
                        throw Invalid([($"lines.{ix}.qty", $"Only {PrettyQty(current.GetValueOrDefault(x.VariantId))} {x.BaseUnit} in stock")]);
                    warnings.Add($"{x.Item.Label}: stock is now {PrettyQty(left)} — please check");
                }
            }
        var next = NextOffline(branchId, priced.ChargeTax);
        Device? device = Copy.Device;
        // With no device or no series for this branch, year and kind, the bill cannot be numbered
        // offline. It is refused with 503 instead of being saved without a number.
        if (device is null || next is null)
            throw new ApiException(503, "NETWORK", "This computer has no bill numbers for offline use yet. Connect to the internet once.", "इस कंप्यूटर के पास ऑफ़लाइन बिल नंबर नहीं हैं। एक बार इंटरनेट से जोड़ें।");
        DeviceSeries series = next.Value.Series;
        string stamp = Iso(at);
        var userName = Db.Read(t => (string?)t.Kv("userName"));
        // The body queued for the server: each line as this computer priced it.
        JsonObject send = (JsonObject)body.DeepClone();
        // Only manual prices are pinned into the queued lines. Other lines are left for the server
        // to price. "unit" is removed from every line.
        send["lines"] = new JsonArray(body["lines"]!.AsArray().Select((l, i) => { JsonObject o = (JsonObject)l!.DeepClone(); var c = priced.Priced[i]; o.Remove("unit"); if (c.RateSource is "manual" or "offline") o["price"] = c.RatePaise; return (JsonNode?)o; }).ToArray());

        // The number is read and bumped inside the write transaction, so two saves cannot get the
        // same number.
        JsonObject invoice = Db.Write(tx => SaveInvoice(tx, id, branchId, priced, series, day, partyRow, body,
            result, paidTotal, outstanding, stamp, userName ?? "", pays, tracked, device, send));
        invoice["shop"] = ShopOf(branchId);
        invoice["offline"] = true;
        return new JsonObject { ["invoice"] = invoice, ["warnings"] = new JsonArray(warnings.Select(w => (JsonNode?)w).ToArray()) };
    }
}
