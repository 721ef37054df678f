/*
 * Helpers for a shop that works offline against a local database. Bills, products, parties and
 * stock moves are written through a ShopTx that the caller passes in. Each save writes the local
 * document or stock and balance deltas, then a pending outbox row addressed to a business sync or
 * create path. The remaining helpers read data back: stock balances built from synced rows plus
 * deltas, earlier returns, stored invoices, and report rows per day. InvoiceDoc and SaveInvoice
 * share the series number, which SaveInvoice reads and then advances.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Rules;

namespace Pelvolio.Desktop.Offline;

public sealed partial class LocalShop
{
    /// <summary>
    /// Reads a return already recorded on an invoice as its date, total and refunds. A return with
    /// no refunds array gives an empty list instead of failing.
    /// </summary>
    private static (string ReturnDate, long TotalPaise, List<(string Mode, long AmountPaise)> Refunds) OriginalReturn(JsonNode r)
    {
        var refunds = r["refunds"];
        return (
            (string)r["returnDate"]!,
            Js.Whole(r["totalPaise"]),
            refunds is null ? [] : refunds.AsArray().Select(x => ((string)x!["mode"]!, Js.Whole(x["amountPaise"]))).ToList()
        );
    }

    /// <summary>
    /// Uses the same mode and amountPaise keys that OriginalReturn reads back, and adds the payment
    /// reference.
    /// </summary>
    private static JsonNode RefundOf(RefundInput r) => new JsonObject
    {
        ["mode"] = r.Mode,
        ["amountPaise"] = r.AmountPaise,
        ["reference"] = r.Reference,
    };

    /// <summary>One money figure of a return, summed over its priced lines.</summary>
    private static long ReturnedTotal(List<(ReturnLineInput, JsonObject, long, long, ReturnedMoney)> priced, Func<ReturnedMoney, long> f)
        => priced.Sum(p => f(p.Item5));

    /// <summary>
    /// Stock on hand per variant: the synced rows, then the local deltas in the order they were made, narrowed to the given branches and variants when those are set.
    /// </summary>
    private static Dictionary<string, long> StockBalances(ShopTx t, ICollection<string>? branchIds, ICollection<string>? variantIds)
    {
        // Keyed by variant only, so stock in every branch that passes the filter is summed. For
        // example, 5000 milli in branch A plus 2000 milli in branch B for one variant gives 7000.
        var output = new Dictionary<string, long>();
        void Add(string branch, string variant, long amount)
        {
            // A null filter means no narrowing. An empty collection filters out every row.
            if (branchIds != null && !branchIds.Contains(branch)) return;
            if (variantIds != null && !variantIds.Contains(variant)) return;
            output[variant] = output.GetValueOrDefault(variant) + amount;
        }
        // Synced stock rows come first, then the local deltas are added on top of them.
        foreach (var (branch, variant, qty) in t.Rows("SELECT branch_id, variant_id, qty_milli FROM stock", r => (r.GetString(0), r.GetString(1), r.GetInt64(2))))
        {
            Add(branch, variant, qty);
        }
        // For stock deltas, columns a and b are read here as branch and variant.
        foreach (var (branch, variant, amount) in t.Rows("SELECT a, b, amount FROM deltas WHERE kind = 'stock' ORDER BY seq", r => (r.GetString(0), r.GetString(1), r.GetInt64(2))))
        {
            Add(branch, variant, amount);
        }
        return output;
    }

    /// <summary>
    /// Counts a bill for the day only if it is kept, dated exactly that day and still final. A
    /// cancelled bill fails the status test.
    /// </summary>
    private static bool IsFinalOn(string day, (JsonObject Invoice, bool Kept) i)
        => i.Kept && (string?)i.Invoice["invoiceDate"] == day && (string?)i.Invoice["status"] == "final";

    /// <summary>
    /// Adds v to the figure already under key and writes the sum back onto the day row.
    /// </summary>
    private static void AddToDay(JsonObject day, string key, long v) => day[key] = Js.Whole(day[key]) + v;

    /// <summary>
    /// Used as an existence check. The result is non-null when a local invoice row with this id
    /// exists.
    /// </summary>
    private static object? InvoiceRow(ShopTx t, string id) => t.Scalar("SELECT 1 FROM invoices WHERE id = $1", id);

    /// <summary>
    /// Builds the stored bill. docType depends on ChargeTax, and invoiceNo is the series prefix
    /// followed by seq, so prefix "A-" and seq 12 give "A-12". supplyType is b2b only when the
    /// party row has a non-empty gstin, so a bill with no party is b2c. Returns start empty, and
    /// the cancellation and share fields start null.
    /// </summary>
    private JsonObject InvoiceDoc(int seq, string id, string branchId, PricedBill priced, DeviceSeries s, string day, JsonObject? partyRow, JsonObject body, GstBillResult totals, long paid, long udhaar, string at, string userName, JsonArray pays) => new()
    {
        ["id"] = id,
        ["branchId"] = branchId,
        ["docType"] = priced.ChargeTax ? "tax_invoice" : "bill_of_supply",
        ["invoiceNo"] = $"{s.Prefix}{seq}",
        ["invoiceDate"] = day,
        ["partyId"] = partyRow?["id"]?.DeepClone(),
        ["partySnapshot"] = JsonSerializer.SerializeToNode(priced.Snapshot, Api.Json.Options),
        ["supplyType"] = string.IsNullOrEmpty((string?)partyRow?["gstin"]) ? "b2c" : "b2b",
        ["placeOfSupply"] = priced.PlaceOfSupply,
        ["isInterstate"] = priced.Interstate,
        ["priceTier"] = body["priceTier"]?.DeepClone(),
        ["grossPaise"] = totals.GrossPaise,
        ["discountPaise"] = totals.DiscountPaise,
        ["billDiscountPaise"] = body["billDiscountPaise"]?.DeepClone(),
        ["taxablePaise"] = totals.TaxablePaise,
        ["cgstPaise"] = totals.CgstPaise,
        ["sgstPaise"] = totals.SgstPaise,
        ["igstPaise"] = totals.IgstPaise,
        ["cessPaise"] = totals.CessPaise,
        ["roundOffPaise"] = totals.RoundOffPaise,
        ["totalPaise"] = totals.TotalPaise,
        ["paidPaise"] = paid,
        ["balancePaise"] = udhaar,
        ["taxSummary"] = JsonSerializer.SerializeToNode(totals.TaxSummary, Api.Json.Options),
        ["notes"] = body["notes"]?.DeepClone(),
        ["stockWarnings"] = null,
        ["status"] = "final",
        ["createdAt"] = at,
        ["createdByName"] = userName,
        ["cancelledAt"] = null,
        ["cancelReason"] = null,
        ["sharePath"] = null,
        ["returns"] = new JsonArray(),
        ["lines"] = new JsonArray(priced.Priced.Select((x, i) =>
        {
            // totals.Lines is read at the same index as priced.Priced, so both lists must hold the
            // same lines in the same order.
            var line = totals.Lines[i];
            // Quantities are stored as strings from milli values. returnedQty starts at "0.000",
            // and FullyReturned later adds this return's quantity to it.
            return (JsonNode)new JsonObject
            {
                // Each line gets a fresh id, which later returns use to match lines (see
                // FullyReturned).
                ["id"] = _newId(),
                ["lineNo"] = i + 1,
                ["variantId"] = x.VariantId,
                ["item"] = JsonSerializer.SerializeToNode(x.Item, Api.Json.Options),
                ["unit"] = x.Unit,
                ["unitFactor"] = Qty.FromMilli(x.UnitFactorMilli),
                ["qty"] = Qty.FromMilli(x.QtyMilli),
                ["baseQty"] = Qty.FromMilli(x.BaseQtyMilli),
                ["ratePaise"] = x.RatePaise,
                ["rateIncludesTax"] = x.RateIncludesTax,
                ["rateSource"] = x.RateSource,
                ["discountBp"] = x.DiscountBp,
                ["discountPaise"] = line.DiscountPaise,
                ["billDiscountSharePaise"] = line.BillDiscountSharePaise,
                ["taxablePaise"] = line.TaxablePaise,
                ["gstRateBp"] = line.GstRateBp,
                ["cessRateBp"] = x.CessRateBp,
                ["cgstPaise"] = line.CgstPaise,
                ["sgstPaise"] = line.SgstPaise,
                ["igstPaise"] = line.IgstPaise,
                ["cessPaise"] = line.CessPaise,
                ["lineTotalPaise"] = line.TotalPaise,
                ["returnedQty"] = "0.000",
            };
        }).ToArray()),
        ["payments"] = new JsonArray(pays.Select(p => (JsonNode)new JsonObject
        {
            // Each payment gets a new id and the posted status. Mode, amount and reference are
            // copied from the request.
            ["id"] = _newId(),
            ["mode"] = p!["mode"]?.DeepClone(),
            ["amountPaise"] = p["amountPaise"]?.DeepClone(),
            ["reference"] = p["reference"]?.DeepClone(),
            ["status"] = "posted",
        }).ToArray()),
    };

    /// <summary>
    /// Works on a deep copy so the request line is left unchanged. Its rate is replaced by the
    /// priced rate at the same index.
    /// </summary>
    private static JsonNode WithPricedRate(JsonNode line, int i, PricedBill priced)
    {
        var copy = (JsonObject)line.DeepClone();
        copy["ratePaise"] = priced.Priced[i].RatePaise;
        return copy;
    }

    /// <summary>
    /// A bill, written in one transaction: the document under the series' next number, a stock delta per tracked line, the party's balance delta, the advanced number and the outbox row that replays it on the server.
    /// </summary>
    private JsonObject SaveInvoice(ShopTx t, string id, string branchId, PricedBill priced, DeviceSeries s, string day, JsonObject? partyRow, JsonObject body, GstBillResult totals, long paid, long udhaar, string at, string userName, JsonArray pays, List<PricedLine> tracked, Device device, JsonObject send)
    {
        var seq = (int?)t.Kv("seq:" + s.Id) ?? s.NextNumber;
        var doc = InvoiceDoc(seq, id, branchId, priced, s, day, partyRow, body, totals, paid, udhaar, at, userName, pays);
        // pending = 1 marks the row as made locally and not yet confirmed by the server.
        t.Exec("INSERT INTO invoices (id, doc, pending, created_at) VALUES ($1, $2, 1, $3)", id, doc, at);
        foreach (var line in tracked)
        {
            // Only stock-tracked lines take stock out, by the negative base quantity. Selling
            // 2.500 base units writes -2500 milli.
            ShopCopy.AddDelta(t, id, "stock", branchId, line.VariantId, -line.BaseQtyMilli, false);
        }
        if (partyRow != null)
        {
            // The unpaid part of the bill is added to the party's balance. The second key is empty
            // for balance deltas.
            ShopCopy.AddDelta(t, id, "balance", (string)partyRow["id"]!, "", udhaar, false);
        }
        t.PutKv("seq:" + s.Id, seq + 1);
        // The outbox row reuses the invoice id, and the path carries it too. The body sends the
        // series and sequence so the server can record the same number. The label is the readable
        // invoice number.
        t.Exec("INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)\nVALUES ($1, 'invoice', 'POST', $2, $3, $4, $5, 'pending', NULL, $6)",
            id,
            $"/businesses/{Copy.BusinessId}/sync/invoices/{id}",
            new JsonObject
            {
                ["deviceId"] = device.Id,
                ["invoice"] = send,
                ["seriesId"] = s.Id,
                ["invoiceSeq"] = seq,
                ["invoiceDate"] = day,
                ["at"] = at,
            },
            _newId(),
            (string)doc["invoiceNo"]!,
            at);
        return doc;
    }

    /// <summary>
    /// The branch must be given, inside the scope when a scope is set, and present among the loaded
    /// business's branches.
    /// </summary>
    private static bool IsBranchInScope(string? b, HashSet<string>? scope, Loaded l)
        => b != null && (scope == null || scope.Contains(b)) && l.Detail["branches"]!.AsArray().Any(x => (string?)x!["id"] == b);

    /// <summary>
    /// Every delta of the move is filed under the same work id, and that id also becomes the id of
    /// the single outbox row.
    /// </summary>
    private void SaveStockMove(ShopTx t, string work, List<(string Branch, string Variant, long Milli)> deltas, string path, JsonObject body, string label)
    {
        foreach (var (branch, variant, milli) in deltas)
        {
            ShopCopy.AddDelta(t, work, "stock", branch, variant, milli, false);
        }
        t.Exec("INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)\nVALUES ($1, 'stock', 'POST', $2, $3, $4, $5, 'pending', NULL, $6)",
            work, path, body, _newId(), label, Iso(_now()));
    }

    private void SaveParty(ShopTx t, string id, JsonObject party, JsonObject raw)
    {
        // The upsert replaces an existing party document and marks it pending again.
        t.Exec("INSERT INTO parties (id, doc, pending) VALUES ($1, $2, 1) ON CONFLICT (id) DO UPDATE SET doc = excluded.doc, pending = 1", id, party);
        // The outbox body is the raw input, not the stored document, and the label is the party
        // name.
        t.Exec("INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)\nVALUES ($1, 'party', 'POST', $2, $3, $4, $5, 'pending', NULL, $6)",
            id, $"/businesses/{Copy.BusinessId}/parties", raw, _newId(), (string)party["name"]!, Iso(_now()));
    }

    /// <summary>
    /// An existing id is kept; otherwise a new one is made. Input that is not an object yields an
    /// object carrying only the id.
    /// </summary>
    private JsonNode VariantWithId(JsonNode? v)
    {
        var copy = v is JsonObject o ? (JsonObject)o.DeepClone() : new JsonObject();
        copy["id"] = v?["id"]?.DeepClone() ?? (JsonNode)_newId();
        return copy;
    }

    /// <summary>
    /// Keeps one message per field, and a later message for the same field replaces the earlier
    /// one.
    /// </summary>
    private static void AddClash(List<(string Field, string Message)> clash, string field, string message)
    {
        clash.RemoveAll(c => c.Field == field);
        clash.Add((field, message));
    }

    /// <summary>
    /// A branch with no active flag counts as closed. all skips the check against mine.
    /// </summary>
    private static bool IsOpenBranch(JsonNode b, bool all, HashSet<string> mine)
        => ((bool?)b["active"] ?? false) && (all || mine.Contains((string)b["id"]!));

    /// <summary>
    /// A product, written in one transaction: the document, the opening stock of each variant when the product tracks stock and a branch is known, and the outbox row.
    /// </summary>
    private void SaveProduct(ShopTx t, string id, JsonObject product, JsonObject input, JsonNode? branch, List<(string Amount, int Variant)> opening, List<JsonNode> variants, JsonObject raw)
    {
        // Upsert, as with parties: a repeated save replaces the document and sets pending again.
        t.Exec("INSERT INTO products (id, doc, pending) VALUES ($1, $2, 1) ON CONFLICT (id) DO UPDATE SET doc = excluded.doc, pending = 1", id, product);
        // Opening stock is written only when a branch is known and the input asks to track stock.
        // Otherwise opening is ignored.
        if (branch != null && ((bool?)input["trackStock"] ?? false))
        {
            foreach (var (amount, variant) in opening)
            {
                // The Variant part of each opening entry is an index into variants, and the amount
                // string is converted to milli.
                ShopCopy.AddDelta(t, id, "stock", (string)branch["id"]!, (string)variants[variant]["id"]!, Qty.ToMilli(amount), false);
            }
        }
        t.Exec("INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)\nVALUES ($1, 'product', 'POST', $2, $3, $4, $5, 'pending', NULL, $6)",
            id, $"/businesses/{Copy.BusinessId}/products", raw, _newId(), (string)input["name"]!, Iso(_now()));
    }

    /// <summary>
    /// Builds one opening-stock row for the outgoing request, from the same opening entries
    /// SaveProduct writes as deltas.
    /// </summary>
    private static JsonNode OpeningRow((string Amount, int Variant) x, JsonNode? branch, List<JsonNode> variants)
    {
        var row = new JsonObject();
        // branchId is left out when no branch is known.
        if (branch != null)
        {
            row["branchId"] = (string)branch["id"]!;
        }
        row["variantId"] = (string)variants[x.Variant]["id"]!;
        // The round trip through milli writes the quantity in the same normalised form used for
        // bill lines.
        row["qty"] = Qty.FromMilli(Qty.ToMilli(x.Amount));
        return row;
    }

    /// <summary>
    /// Inclusive ordinal comparison. This is correct only when all three strings share one
    /// fixed-width, largest-unit-first date format.
    /// </summary>
    private static bool InRange(string d, string from, string to)
        => string.CompareOrdinal(d, from) >= 0 && string.CompareOrdinal(d, to) <= 0;

    /// <summary>
    /// With kept null every invoice in range counts. Otherwise only kept ones do.
    /// </summary>
    private static bool IsInPeriod((JsonObject Invoice, bool Kept) i, string from, string to, JsonNode? kept)
        => InRange((string)i.Invoice["invoiceDate"]!, from, to) && (kept == null || i.Kept);

    /// <summary>The day's row of a report, created with every report figure at zero the first time the day is seen.</summary>
    private static JsonObject DayRow(Dictionary<string, JsonObject> byDay, string d)
    {
        if (!byDay.TryGetValue(d, out var row))
        {
            row = new JsonObject { ["date"] = d };
            foreach (var key in ReportKeys)
            {
                row[key] = 0;
            }
            byDay[d] = row;
        }
        return row;
    }

    /// <summary>
    /// Returns the stored document text, or null when there is no row or the value is not a string.
    /// </summary>
    private static string? StoredInvoice(ShopTx t, string invoiceId)
        => t.Scalar("SELECT doc FROM invoices WHERE id = $1", invoiceId) as string;

    /// <summary>Whether a bill line is returned in full once this return's quantity is added to what was returned before.</summary>
    private static bool FullyReturned(JsonObject x, Dictionary<string, long> thisMilli)
        => Qty.ToMilli((string?)x["returnedQty"] ?? "0") + thisMilli.GetValueOrDefault((string)x["id"]!) == Qty.ToMilli((string)x["qty"]!);

    /// <summary>
    /// A series qualifies only when branch, financial year and credit_note type all match.
    /// </summary>
    private static bool IsCreditNoteSeries(DeviceSeries s, string branchId, string fy)
        => s.BranchId == branchId && s.FinancialYear == fy && s.DocType == "credit_note";

    /// <summary>
    /// False for a null variant, a variant missing from the loaded data, or one without a true
    /// trackStock flag.
    /// </summary>
    private static bool TracksStock(Loaded l, string? variantId)
        => variantId != null && l.ByVariant.TryGetValue(variantId, out var v) && ((bool?)v.Item1["trackStock"] ?? false);
}
