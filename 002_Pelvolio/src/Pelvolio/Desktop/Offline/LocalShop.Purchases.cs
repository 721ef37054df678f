/*
 * Creates purchase bills while offline, prices them for preview, and reads them back merged with
 * server data that was kept. Both the save and the preview go through PricePurchase, which checks
 * each line against the loaded copy's variants and then runs the GST bill and the round-off. The
 * save then checks the client's expected total and builds the stored purchase. A single Db.Write
 * appends it to the "pending:purchases" key, records stock and balance deltas, and inserts an
 * outbox row. Purchase and PurchasesList look in that pending list first and then fall back to the
 * kept server response.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Api;
using Pelvolio.Desktop.Rules;

namespace Pelvolio.Desktop.Offline;

/// <summary>
/// Purchase bills entered with no internet. Each one is checked and worked out with the
/// same rules the server uses, saved on this computer as "offline", and queued to send.
/// Stock and the supplier's balance move at once.
/// </summary>
public sealed partial class LocalShop
{
    /// <summary>
    /// The caller's id is used as the purchase id, as the key for the stock and balance deltas, as
    /// the outbox row id and in the outbox path, so a repeated id returns the bill saved earlier
    /// and does not post it twice.
    /// </summary>
    public JsonObject CreatePurchaseOffline(string id, JsonObject body)
    {
        Require("purchase.manage");
        Loaded loaded = Need();
        // The body is parsed before the repeat check, so a malformed body is rejected even when
        // its id is already saved.
        JsonObject input = PurchaseSchemas.Create.Parse(body).AsObject();

        // Asked twice with the same id: answer with the one already saved.
        JsonNode? saved = PendingList("purchases").FirstOrDefault(p => (string?)p?["id"] == id);
        // The saved entry is deep-cloned so the caller cannot change the pending list through the
        // result; priceChanges is empty on both of this method's return paths.
        if (saved != null)
            return new JsonObject { ["purchase"] = saved.DeepClone(), ["priceChanges"] = new JsonArray() };

        // A bill tied to a purchase order is refused outright offline.
        if (input["orderId"] != null)
            throw Invalid(new[] { ("orderId", "A purchase order needs the internet") });

        // Throws the "Choose a supplier" error unless the party is stored and active, so a bill
        // saved here always has a supplier.
        JsonObject party = Supplier((string?)input["partyId"]);

        string? invoiceDate = (string?)input["supplierInvoiceDate"];
        // Compares the date strings ordinally, so they must sort as dates in text form; a null
        // invoice date compares below any string and passes this check.
        if (string.CompareOrdinal(invoiceDate, Settings.IstDay(_now())) > 0)
            throw Invalid(new[] { ("supplierInvoiceDate", "Bill date cannot be in the future") });

        // The same pricing as the preview, now with a known supplier deciding interstate.
        var (interstate, lines, bill, otherCharges, beforeRounding, totalPaise) = PricePurchase(loaded, input, party);
        // The client sends the total it showed; a different recomputed total (for example after a
        // rate or setting changed) stops the save with a 409 that carries the new totalPaise, so
        // the screen can show it before the user saves again.
        if (totalPaise != Js.Whole(input["expectedTotalPaise"]))
        {
            throw new ApiException(409, "TOTAL_MISMATCH",
                "The bill total changed. Check and save again.",
                "बिल का कुल बदल गया। देखकर फिर सेव करें।",
                new Dictionary<string, string>(),
                new JsonObject { ["bill"] = new JsonObject { ["totalPaise"] = totalPaise } });
        }

        JsonArray payments = input["payments"]!.AsArray();
        // Paid may equal the total, which leaves a balance of zero, but may not exceed it.
        long paid = payments.Sum(p => Js.Whole(p!["amountPaise"]));
        if (paid > totalPaise)
            throw Invalid(new[] { ("payments", "Paid is more than the bill total") });

        string? dueDate = (string?)input["dueDate"];
        // A null invoice date makes CompareOrdinal positive here, so any due date passes.
        if (dueDate != null && string.CompareOrdinal(dueDate, invoiceDate) < 0)
            throw Invalid(new[] { ("dueDate", "Due date is before the bill date") });

        string createdAt = Iso(_now());
        string? branchId = (string?)input["branchId"];
        // When the branch id matches no branch in the copy, branchName is stored as null.
        JsonNode? branch = loaded.Detail["branches"]!.AsArray().FirstOrDefault(b => (string?)b!["id"] == branchId);
        // Only non-empty parts are joined, so parts A, empty, C give "A, C"; when all three are
        // empty, the snapshot address becomes null.
        string address = string.Join(", ",
            new[] { (string?)party["billingAddress"], (string?)party["city"], (string?)party["pincode"] }
                .Where(x => !string.IsNullOrEmpty(x)));

        // Values taken from party, input and the variants are deep-cloned because a JsonNode can
        // belong to only one parent, and adding one that is already attached would throw.
        JsonObject purchase = new JsonObject
        {
            ["id"] = id,
            ["branchId"] = branchId,
            ["branchName"] = branch?["name"]?.DeepClone(),
            ["partyId"] = party["id"]?.DeepClone(),
            ["partySnapshot"] = new JsonObject
            {
                ["name"] = party["name"]?.DeepClone(),
                ["phone"] = party["phone"]?.DeepClone(),
                ["gstin"] = party["gstin"]?.DeepClone(),
                ["stateCode"] = party["stateCode"]?.DeepClone(),
                ["address"] = address.Length > 0 ? address : null,
            },
            ["status"] = "final",
            ["supplierInvoiceNo"] = input["supplierInvoiceNo"]?.DeepClone(),
            ["supplierInvoiceDate"] = invoiceDate,
            ["withGst"] = input["withGst"]?.DeepClone(),
            ["ratesIncludeTax"] = input["ratesIncludeTax"]?.DeepClone(),
            ["isInterstate"] = interstate,
            ["grossPaise"] = bill.GrossPaise,
            ["discountPaise"] = bill.DiscountPaise,
            ["taxablePaise"] = bill.TaxablePaise,
            ["cgstPaise"] = bill.CgstPaise,
            ["sgstPaise"] = bill.SgstPaise,
            ["igstPaise"] = bill.IgstPaise,
            ["cessPaise"] = bill.CessPaise,
            ["otherChargesPaise"] = otherCharges,
            ["billDiscountPaise"] = Js.Whole(input["billDiscountPaise"]),
            ["roundOffPaise"] = totalPaise - beforeRounding,
            ["totalPaise"] = totalPaise,
            ["dueDate"] = input["dueDate"]?.DeepClone(),
            ["paidPaise"] = paid,
            ["balancePaise"] = totalPaise - paid,
            ["notes"] = input["notes"]?.DeepClone(),
            ["createdAt"] = createdAt,
            ["createdByName"] = Db.Read(t => (string?)t.Kv("userName")),
            ["cancelledAt"] = null,
            ["cancelReason"] = null,
            ["lines"] = new JsonArray(lines.Select((x, i) =>
            {
                // Lines and bill results are paired by index, which holds because CalculateBill
                // got its line inputs from this same list in the same order.
                GstLineResult result = bill.Lines[i];
                return (JsonNode?)new JsonObject
                {
                    // Each saved line gets a fresh id of its own.
                    ["id"] = _newId(),
                    ["lineNo"] = i + 1,
                    ["variantId"] = x.Variant["id"]?.DeepClone(),
                    ["item"] = new JsonObject
                    {
                        ["name"] = x.Item["name"]?.DeepClone(),
                        ["label"] = Label(x.Item, x.Variant),
                        ["sku"] = x.Variant["sku"]?.DeepClone(),
                        ["barcode"] = x.Variant["barcode"]?.DeepClone(),
                        ["hsnCode"] = x.Item["hsnCode"]?.DeepClone(),
                        ["mrpPaise"] = x.Variant["mrpPaise"]?.DeepClone(),
                    },
                    ["unit"] = x.Unit,
                    ["qty"] = Qty.FromMilli(x.QtyMilli),
                    ["freeQty"] = Qty.FromMilli(x.FreeMilli),
                    ["baseQty"] = Qty.FromMilli(x.BaseMilli),
                    ["ratePaise"] = x.Input["ratePaise"]?.DeepClone(),
                    ["discountBp"] = x.Input["discountBp"]?.DeepClone(),
                    ["discountPaise"] = result.DiscountPaise,
                    ["taxablePaise"] = result.TaxablePaise,
                    ["gstRateBp"] = result.GstRateBp,
                    ["cgstPaise"] = result.CgstPaise,
                    ["sgstPaise"] = result.SgstPaise,
                    ["igstPaise"] = result.IgstPaise,
                    ["cessPaise"] = result.CessPaise,
                    ["lineTotalPaise"] = result.TotalPaise,
                    ["unitCostPaise"] = x.BaseMilli != 0L ? Js.Round(result.TaxablePaise * 1000d / x.BaseMilli) : 0L,
                    ["returnedQty"] = "0.000",
                };
            }).ToArray()),
            ["payments"] = new JsonArray(payments.Select(p => (JsonNode?)new JsonObject
            {
                // Payments entered offline are stored as posted with the amounts sent in the body.
                ["mode"] = p!["mode"]?.DeepClone(),
                ["amountPaise"] = p["amountPaise"]?.DeepClone(),
                ["reference"] = p["reference"]?.DeepClone(),
                ["status"] = "posted",
            }).ToArray()),
            ["returns"] = new JsonArray(),
            ["order"] = null,
            ["offline"] = true,
        };

        // All four changes sit in one write, so the pending bill, its deltas and its outbox row
        // are kept together.
        Db.Write(t =>
        {
            // A read, add and put on the whole list: a missing key starts an empty list.
            JsonArray pending = t.Kv("pending:purchases") as JsonArray ?? new JsonArray();
            // The stored copy is a clone because the purchase object itself is returned to the
            // caller.
            pending.Add(purchase.DeepClone());
            t.PutKv("pending:purchases", pending);
            foreach (var line in lines)
            {
                // Only items with trackStock set gain stock; the quantity added is the base
                // quantity, free goods included.
                if (((bool?)line.Item["trackStock"]).GetValueOrDefault())
                    ShopCopy.AddDelta(t, id, "stock", branchId, (string?)line.Variant["id"], line.BaseMilli, false);
            }
            // The supplier's balance moves by the unpaid part, negated: a total of 11800 with 5000
            // paid records -6800.
            ShopCopy.AddDelta(t, id, "balance", (string?)party["id"], "", -(totalPaise - paid), false);
            // The outbox keeps the original request body rather than the computed bill, together
            // with a fresh key and a label of supplier name and invoice number.
            t.Exec(
                "INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)\n" +
                "VALUES ($1, 'purchase', 'POST', $2, $3, $4, $5, 'pending', NULL, $6)",
                new object?[]
                {
                    id,
                    "/businesses/" + Copy.BusinessId + "/purchases/" + id,
                    body,
                    _newId(),
                    (string?)party["name"] + " · " + (string?)input["supplierInvoiceNo"],
                    Iso(_now()),
                });
        });

        return new JsonObject { ["purchase"] = purchase, ["priceChanges"] = new JsonArray() };
    }

    /// <summary>
    /// Preview: the purchase priced as the save will price it, nothing written. The supplier only
    /// decides CGST and SGST or IGST, so the bill counts before one is chosen.
    /// </summary>
    public JsonObject PurchasePreviewOffline(JsonObject body)
    {
        // Unlike the save, the preview does not need a supplier; without partyId the bill is
        // priced as same-state.
        Require("purchase.manage");
        JsonObject input = PurchaseSchemas.Preview.Parse(body).AsObject();
        var party = (string?)input["partyId"] is { } partyId ? Supplier(partyId) : null;
        var (_, _, bill, otherCharges, beforeRounding, totalPaise) = PricePurchase(Need(), input, party);
        JsonObject summary = Summarise(bill);
        summary["otherChargesPaise"] = otherCharges;
        summary["roundOffPaise"] = totalPaise - beforeRounding;
        summary["totalPaise"] = totalPaise;
        // Only each line's total goes back per line; the bill-level figures come from Summarise.
        summary["lines"] = new JsonArray(bill.Lines.Select(l => (JsonNode?)new JsonObject { ["totalPaise"] = l.TotalPaise }).ToArray());
        return new JsonObject { ["bill"] = summary };
    }

    private JsonObject Supplier(string? id) =>
        StoredParty(id) is { } party && ((bool?)party["active"]).GetValueOrDefault()
            ? party
            : throw Invalid(new[] { ("partyId", "Choose a supplier") });

    /// <summary>
    /// QtyMilli and FreeMilli are thousandths of the chosen unit; BaseMilli is thousandths of the
    /// item's base unit after the alternate-unit factor.
    /// </summary>
    private sealed record PurchaseLine(JsonObject Input, JsonObject Item, JsonObject Variant, string Unit, long QtyMilli, long FreeMilli, long BaseMilli);

    /// <summary>
    /// The purchase as priced here, for the preview and the save alike: the lines checked against
    /// the copy's items, the GST bill, the other charges and the round-off. No supplier counts as
    /// same-state.
    /// </summary>
    private (bool Interstate, List<PurchaseLine> Lines, GstBillResult Bill, long OtherCharges, long BeforeRounding, long TotalPaise)
        PricePurchase(Loaded loaded, JsonObject input, JsonObject? party)
    {
        JsonNode business = loaded.Detail["business"]!;
        string? partyState = (string?)party?["stateCode"];
        bool interstate = !string.IsNullOrEmpty(partyState) && partyState != (string?)business["stateCode"];

        // Errors are gathered across all lines and thrown together; each failing line stops at its
        // first error through continue.
        var errors = new List<(string, string)>();
        var lines = new List<PurchaseLine>();
        JsonArray inputLines = input["lines"]!.AsArray();
        for (int i = 0; i < inputLines.Count; i++)
        {
            JsonObject line = inputLines[i]!.AsObject();
            if (!loaded.ByVariant.TryGetValue((string)line["variantId"]!, out var found))
            {
                errors.Add(($"lines.{i}.variantId", "Unknown item"));
                continue;
            }
            var (item, variant) = found;

            bool alt = (string?)line["unit"] == "alt";
            // The alternate unit is accepted only when the item has both a name for it and a
            // factor.
            if (alt && (string.IsNullOrEmpty((string?)item["altUnit"]) || string.IsNullOrEmpty((string?)item["altUnitFactor"])))
            {
                errors.Add(($"lines.{i}.unit", "\"" + (string?)item["name"] + "\" has no second unit"));
                continue;
            }

            string unit = alt ? (string)item["altUnit"]! : (string)item["baseUnit"]!;
            string qty = (string)line["qty"]!;
            string? qtyError = Qty.Error(qty, unit, false, false);
            if (qtyError != null)
            {
                errors.Add(($"lines.{i}.qty", qtyError));
                continue;
            }

            // A factor of 1000 milli means one to one, which is the case for the base unit.
            long factorMilli = alt ? Qty.ToMilli((string)item["altUnitFactor"]!) : 1000L;
            long qtyMilli = Qty.ToMilli(qty);
            string? rawFree = (string?)line["freeQty"];
            // The free quantity is parsed as a number only to test for a value above zero; zero or
            // negative counts as no free quantity.
            string? free = !string.IsNullOrEmpty(rawFree) && double.Parse(rawFree, CultureInfo.InvariantCulture) > 0d ? rawFree : null;
            if (free != null)
            {
                string? freeError = Qty.Error(free, unit, false, false);
                if (freeError != null)
                {
                    errors.Add(($"lines.{i}.freeQty", freeError));
                    continue;
                }
            }

            long freeMilli = free == null ? 0L : Qty.ToMilli(free);
            // Quantity thousandths times factor thousandths gives millionths of the base unit. For
            // example, 2500 × 12000 = 30,000,000, which becomes 30000 base milli; 333 × 1500 =
            // 499,500 leaves 500 over and is refused.
            long baseMicro = (qtyMilli + freeMilli) * factorMilli;
            if (baseMicro % 1000L != 0L)
            {
                errors.Add(($"lines.{i}.qty", "Too many decimals for this unit"));
                continue;
            }

            // A value on the line wins over the variant's own value. The lifted comparison is
            // false when sale is null, so the MRP check applies only when both are present.
            long? mrp = Js.WholeOrNull(line["mrpPaise"]) ?? Js.WholeOrNull(variant["mrpPaise"]);
            long? sale = Js.WholeOrNull(line["salePricePaise"]) ?? Js.WholeOrNull(variant["salePricePaise"]);
            if (mrp.HasValue && sale > mrp)
            {
                errors.Add(($"lines.{i}.salePricePaise", "Selling price cannot be more than MRP"));
                continue;
            }

            lines.Add(new PurchaseLine(line, item, variant, unit, qtyMilli, freeMilli, baseMicro / 1000L));
        }
        if (errors.Count > 0)
            throw Invalid(errors.ToArray());

        bool ratesIncludeTax = (bool)input["ratesIncludeTax"]!;
        // GST is worked on QtyMilli alone, so free quantity is not charged; the bill discount, the
        // with-GST flag and interstate come from the input and the supplier.
        GstBillResult bill = Gst.CalculateBill(new GstBillInput(
            lines.Select(x => new GstLineInput(
                x.QtyMilli,
                Js.Whole(x.Input["ratePaise"]),
                ratesIncludeTax,
                Js.Whole(x.Input["discountBp"]),
                Js.Whole(x.Input["gstRateBp"]),
                0L,
                null)).ToList(),
            Js.Whole(input["billDiscountPaise"]),
            (bool)input["withGst"]!,
            interstate,
            false));

        // Other charges are added after GST and so are not taxed here.
        long otherCharges = Js.Whole(input["otherChargesPaise"]);
        long beforeRounding = bill.TotalPaise + otherCharges;
        JsonObject settings = Settings.WithDefaults(business["settings"], (string?)business["businessType"]);
        // Rounds to the nearest 100 paise, with halves going up: 11849 becomes 11800 and 11850
        // becomes 11900.
        long totalPaise = ((bool?)settings["roundOff"]).GetValueOrDefault()
            ? (long)Math.Floor((beforeRounding + 50L) / 100d) * 100L
            : beforeRounding;
        return (interstate, lines, bill, otherCharges, beforeRounding, totalPaise);
    }

    public JsonNode Purchase(string id, JsonNode? kept)
    {
        // A pending offline bill takes precedence over a kept copy with the same id, and is
        // wrapped under "purchase".
        JsonNode? pending = PendingList("purchases").FirstOrDefault(p => (string?)p?["id"] == id);
        if (pending != null)
            return new JsonObject { ["purchase"] = pending.DeepClone() };

        // With neither a pending bill nor a kept copy, the lookup fails as not found.
        return kept?.DeepClone() ?? throw NotFound();
    }

    public JsonObject PurchasesList(JsonNode? kept)
    {
        // Pending bills are cut down to list rows; Reverse puts the most recently appended first.
        List<JsonNode> pending = PendingList("purchases")
            .Select(p => (JsonNode)new JsonObject
            {
                ["id"] = p!["id"]?.DeepClone(),
                ["supplierInvoiceNo"] = p["supplierInvoiceNo"]?.DeepClone(),
                ["supplierInvoiceDate"] = p["supplierInvoiceDate"]?.DeepClone(),
                ["status"] = p["status"]?.DeepClone(),
                ["partyId"] = p["partyId"]?.DeepClone(),
                ["supplierName"] = p["partySnapshot"]?["name"]?.DeepClone(),
                ["totalPaise"] = p["totalPaise"]?.DeepClone(),
                ["paidPaise"] = p["paidPaise"]?.DeepClone(),
                ["balancePaise"] = p["balancePaise"]?.DeepClone(),
                ["createdBy"] = p["createdByName"]?.DeepClone(),
                ["createdAt"] = p["createdAt"]?.DeepClone(),
                ["offline"] = true,
            })
            .Reverse()
            .ToList();

        // Without kept data the result starts with nextCursor null, so there is no further page to
        // fetch.
        JsonObject result = kept is JsonObject keptObject
            ? (JsonObject)keptObject.DeepClone()
            : new JsonObject { ["nextCursor"] = null };

        // Pending rows come before the kept server items in the combined list.
        var items = new List<JsonNode?>(pending);
        JsonArray keptItems = kept?["items"] as JsonArray ?? new JsonArray();
        items.AddRange(keptItems.Select(i => i!.DeepClone()));
        result["items"] = new JsonArray(items.ToArray());

        // The summary is rebuilt only when there is no kept response or the kept one already had a
        // summary; in the rebuild, pending bills with status final are added to the kept counts.
        if (kept == null || kept["summary"] != null)
        {
            JsonNode? summary = kept?["summary"];
            List<JsonNode> finalBills = pending.Where(m => (string?)m["status"] == "final").ToList();
            // A kept total of 50000 plus one pending final bill of 11800 gives 61800, and duePaise
            // is that total minus the combined paid.
            long total = Js.Whole(summary?["totalPaise"]) + finalBills.Sum(m => Js.Whole(m["totalPaise"]));
            long paid = Js.Whole(summary?["paidPaise"]) + finalBills.Sum(m => Js.Whole(m["paidPaise"]));
            result["summary"] = new JsonObject
            {
                ["bills"] = Js.Whole(summary?["bills"]) + finalBills.Count,
                ["totalPaise"] = total,
                ["paidPaise"] = paid,
                ["duePaise"] = total - paid,
            };
        }
        return result;
    }
}
