/*
 * Answers the party dues list and records sales returns (credit notes) on this computer while
 * offline. Dues merges parties stored locally with a kept server reply. CreateReturnOffline checks
 * a return against the stored bill, prices it through Returns, and then, in one write transaction,
 * updates the bill, stock and balance echoes, the pending list, the credit note number and an
 * outbox entry for the server. CreditNote and ReturnsList read the pending list first, so a note
 * saved here shows before the server knows of it.
 */
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Api;
using Pelvolio.Desktop.Rules;

namespace Pelvolio.Desktop.Offline;

/// <summary>
/// The shop's whole day-to-day, working with the screen closed.
/// Every write stays on the computer first and is handed to the server the next time it is there.
/// </summary>
public sealed partial class LocalShop
{
    public JsonObject Dues(JsonNode? kept, IReadOnlyDictionary<string, string> q)
    {
        // Customers are the default kind; any value other than "supplier" lists customers.
        Require("party.view");
        var kind = q.GetValueOrDefault("kind") == "supplier" ? "supplier" : "customer";
        var text = (q.GetValueOrDefault("q") ?? "").Trim().ToLowerInvariant();
        // Only ASCII digits are kept for the phone match, so a query of "98 76" searches phones
        // for "9876", and a query with no digits never matches on phone.
        var digits = new string(text.Where(char.IsAsciiDigit).ToArray());
        var bal = Balances();
        var before = new Dictionary<string, JsonNode>();

        // Indexes the kept server rows by party, so fields this computer cannot compute, such as
        // open bills and oldest due date, carry over; a duplicate partyId keeps the last row.
        foreach (var w in kept?["items"]?.AsArray() ?? new JsonArray()) before[(string)w["partyId"]!] = w;

        // A party's local balance wins; its stored balancePaise is used only when Balances has no
        // entry for it. Customers with a positive balance owe the shop, and suppliers with a
        // negative balance are owed by it, so for example -5000 lists a supplier with a 5000 due.
        var items = Db.Read(t => t.Rows("SELECT doc FROM parties ORDER BY id",
                r => JsonNode.Parse(r.GetString(0))!.AsObject()))
            .Where(p => (bool?)p["active"] == true && ((string)p["kind"] == kind || (string)p["kind"] == "both"))
            .Where(p => text.Length == 0 || ((string)p["name"]!).ToLowerInvariant().Contains(text, StringComparison.Ordinal)
                        || (digits.Length > 0 && ((string?)p["phone"] ?? "").Contains(digits, StringComparison.Ordinal)))
            .Select(p => (p, b: bal.TryGetValue((string)p["id"]!, out var x) ? x : Js.Whole(p["balancePaise"])))
            .Where(x => kind == "customer" ? x.b > 0 : x.b < 0)
            .OrderByDescending(x => Math.Abs(x.b))
            .Select(x =>
            {
                // Parties that are missing from the kept reply get 0 open bills and null dates and
                // bills.
                var w = before.GetValueOrDefault((string)x.p["id"]!);
                return (JsonNode)new JsonObject
                {
                    ["partyId"] = x.p["id"]?.DeepClone(), ["name"] = x.p["name"]?.DeepClone(), ["phone"] = x.p["phone"]?.DeepClone(),
                    ["kind"] = x.p["kind"]?.DeepClone(), ["duePaise"] = Math.Abs(x.b),
                    ["creditLimitPaise"] = x.p["creditLimitPaise"]?.DeepClone(),
                    ["openBills"] = w?["openBills"]?.DeepClone() ?? JsonValue.Create(0),
                    ["oldestDueDate"] = w?["oldestDueDate"]?.DeepClone(),
                    ["oldestDueDays"] = w?["oldestDueDays"]?.DeepClone(),
                    // The open bills a page asked with bills=1 listed, for the udhaar screen's lines.
                    ["bills"] = w?["bills"]?.DeepClone(),
                };
            })
            .ToList();
        // Starts from zero unpaid bills, but any key of the kept reply, unpaidBills included,
        // overwrites it; totalPaise, count and items are then always recomputed from the local
        // list.
        var stats = new JsonObject { ["unpaidBills"] = new JsonObject { ["count"] = 0, ["paise"] = 0 } };

        if (kept is JsonObject k) foreach (var (a, n) in k) stats[a] = n?.DeepClone();
        stats["totalPaise"] = items.Sum(i => Js.Whole(i!["duePaise"]));
        stats["count"] = items.Count;
        stats["items"] = new JsonArray(items.ToArray());
        return stats;
    }

    /// <summary>
    /// Save a sales return with the screen closed — the same numbers the server would compute.
    /// </summary>
    public JsonObject CreateReturnOffline(string id, JsonObject body)
    {
        // Need() gives the login details, whose business settings are read further down.
        Require("sales.return");
        var l = Need();
        var input = ReturnInput.Parse(body);
        // Saving the same id twice returns the held note unchanged, so a retried save takes no
        // second number and queues nothing.
        var held = PendingList("returns").FirstOrDefault(n => (string?)n?["id"] == id);
        if (held != null) return new JsonObject { ["creditNote"] = held.DeepClone() };
        var invDoc = Db.Read(t => StoredInvoice(t, input.InvoiceId));
        var inv = invDoc != null ? JsonNode.Parse(invDoc)!.AsObject() : null;
        var scope = Scope();
        var branchId = (string?)inv?["branchId"];

        // A bill outside the user's branch scope answers as not found rather than revealing that
        // it exists.
        if (inv == null || branchId == null || (scope != null && !scope.Contains(branchId)))
            throw NotFound();
        if ((string)inv["status"]! == "cancelled") throw Invalid(("invoiceId", "This bill is cancelled — nothing to return"));

        var invLines = inv["lines"]!.AsArray().Select(x => x!.AsObject()).ToList();
        // Invoice lines keyed by id; if an id repeats, the last line wins.
        var byId = invLines.GroupBy(x => (string)x["id"]!).ToDictionary(g => g.Key, g => g.Last());
        var errors = new List<(string path, string message)>();
        var priced = new List<(ReturnLineInput input, JsonObject line, long thisMilli, long baseThis, ReturnedMoney amounts)>();

        // Checks every line before failing, so the screen gets all line errors at once, keyed as
        // lines.N.field.
        for (var i = 0; i < input.Lines.Count; i++)
        {
            var r = input.Lines[i];
            if (!byId.TryGetValue(r.InvoiceLineId, out var line)) { errors.Add(($"lines.{i}.invoiceLineId", "This item is not on the bill")); continue; }
            var unit = (string)line["unit"]!;
            var qe = Qty.Error(r.Qty, unit, false, false);
            if (qe != null) { errors.Add(($"lines.{i}.qty", qe)); continue; }
            var total = Qty.ToMilli((string)line["qty"]!);
            var returned = Qty.ToMilli((string?)line["returnedQty"] ?? "0");
            var milli = Qty.ToMilli(r.Qty);
            // The quantity may not exceed billed minus already returned; e.g. billed 5, returned
            // 2, asking 4 fails with 3 left.
            if (milli > total - returned) { errors.Add(($"lines.{i}.qty", $"Only {PrettyQty(total - returned)} {unit} left to return")); continue; }
            var factor = Qty.ToMilli((string?)line["unitFactor"] ?? "1");
            // Quantities are in thousandths, and unitFactor is parsed the same way, so the product
            // is in millionths; e.g. 0.001 at factor 1.5 gives 1500, which is not whole and is
            // rejected.
            var baseMilli = milli * factor;
            if (baseMilli % 1000 != 0) { errors.Add(($"lines.{i}.qty", "Too many decimals for this unit")); continue; }

            priced.Add((r, line, milli, baseMilli / 1000,
                Returns.LineAmounts(new LineMoney(
                    Js.Whole(line["taxablePaise"]), Js.Whole(line["cgstPaise"]), Js.Whole(line["sgstPaise"]),
                    Js.Whole(line["igstPaise"]), Js.Whole(line["cessPaise"])), total, returned, milli)));
        }
        if (errors.Count > 0) throw Invalid(errors.ToArray());

        // Settings are filled with defaults for the business type, so roundOff can be read even
        // when it is unset.
        var business = l.Detail["business"]!; var s = Settings.WithDefaults(business["settings"], (string)business["businessType"]!);
        var thisMilli = priced.ToDictionary(p => (string)p.line["id"]!, p => p.thisMilli);
        // Only a bill with nothing at all left on any line is fully returned, as the screen counts it.
        var allReturned = invLines.All(lo => FullyReturned(lo, thisMilli));
        var returns = inv["returns"] as JsonArray ?? new JsonArray();
        var returnedBefore = returns.Sum(r => Js.Whole(r["totalPaise"]));
        // Returns.Total gets what remains of the bill after earlier returns, and whether this
        // return empties it, to settle the last rounding.
        var (returnTotal, roundOff) = Returns.Total(priced.Sum(p => p.amounts.TotalPaise), (bool?)s["roundOff"] ?? false, allReturned, Js.Whole(inv["totalPaise"]) - returnedBefore);

        // The screen's expected total must match exactly; the 409 carries the computed total so
        // the page can show it.
        if (returnTotal != input.ExpectedTotalPaise)
            throw new ApiException(409, "TOTAL_MISMATCH", "The return total changed. Check and save again.", "वापसी का कुल बदल गया। देखकर फिर सेव करें।", new Dictionary<string, string>(), new JsonObject { ["bill"] = new JsonObject { ["totalPaise"] = returnTotal } });

        var refunded = input.Refunds.Sum(r => r.AmountPaise);
        if (refunded > returnTotal) throw Invalid(("refunds", "Money back is more than the return total"));
        var partyId = (string?)inv["partyId"];

        // A bill with no party has no khata to credit, so the whole return must go back as money.
        if (string.IsNullOrEmpty(partyId) && refunded != returnTotal)
            throw Invalid(("refunds", "Pay back the full ₹" + (returnTotal / 100.0).ToString(CultureInfo.InvariantCulture) + " — this customer has no khata"));

        var now = _now();
        var day = Settings.IstDay(now);
        // The financial year starts in April unless the business sets another month, and the
        // default timezone is Asia/Kolkata.
        var fy = Settings.FinancialYear(now, (int?)Js.WholeOrNull(business["fyStartMonth"]) ?? 4, (string?)business["timezone"] ?? "Asia/Kolkata");
        var device = Copy.Device; var series = Db.Read(t => (t.Kv("series") is { } kv ? JsonSerializer.Deserialize<List<DeviceSeries>>(kv, Json.Options) : null) ?? new List<DeviceSeries>()).FirstOrDefault(x => IsCreditNoteSeries(x, branchId, fy));

        // Numbers come only from a series the server gave this device for the branch and year, so
        // without one the save stops before anything is written.
        if (device == null || series == null)
            throw new ApiException(503, "NETWORK", "This computer has no credit note numbers for this branch yet. Connect to the internet once.", "इस कंप्यूटर के पास इस ब्रांच के क्रेडिट नोट नंबर नहीं हैं। एक बार इंटरनेट से जोड़ें।", null, null);

        var at = Iso(now);

        var userName = Db.Read(t => (string?)t.Kv("userName"));

        var doc = Db.Write(t =>
        {
            // The next number is the stored counter, or the series start the first time; it is
            // read and bumped in the same transaction.
            var seq = (int?)t.Kv("seq:" + series.Id) ?? series.NextNumber;

            var outLines = priced.Select(p =>
            {
                // The billed quantity is also stored as whole, numerator and denominator parts.
                var billedQty = Qty.Decimal(Qty.ToMilli((string)p.line["qty"]!));
                var billedMilli = Qty.ToMilli((string)p.line["qty"]!);
                var returned = Qty.ToMilli((string?)p.line["returnedQty"] ?? "0");

                return (JsonNode)new JsonObject
                {
                    ["invoiceLineId"] = p.line["id"]!.DeepClone(), ["productId"] = p.line["productId"]?.DeepClone(), ["name"] = p.line["name"]?.DeepClone(),
                    ["nameHindi"] = p.line["nameHindi"]?.DeepClone(), ["batchId"] = p.line["batchId"]?.DeepClone(), ["qty"] = Qty.FromMilli(p.thisMilli),
                    ["item"] = p.line["item"]?.DeepClone(), ["disposition"] = p.input.Disposition,
                    ["unit"] = p.line["unit"]!.DeepClone(), ["unitPricePaise"] = p.line["unitPricePaise"]?.DeepClone(), ["invoiceQtyOfWhole"] = billedQty.Whole,
                    ["invoiceQtyOfNum"] = billedQty.Num, ["invoiceQtyOfDen"] = billedQty.Den, ["taxablePaise"] = p.amounts.TaxablePaise,
                    ["cgstPaise"] = p.amounts.CgstPaise, ["sgstPaise"] = p.amounts.SgstPaise, ["igstPaise"] = p.amounts.IgstPaise,
                    ["cessPaise"] = p.amounts.CessPaise, ["totalPaise"] = p.amounts.TotalPaise,
                    ["remainingQty"] = Qty.FromMilli(Math.Max(billedMilli - returned - p.thisMilli, 0)),
                };
            }).ToArray();
            // Refunds are mapped by RefundOf, in the order they were given.
            var outRefunds = input.Refunds.Select(RefundOf).ToArray();
            var result = new JsonObject
            {
                ["id"] = id, ["returnNo"] = $"{series.Prefix}{seq}", ["returnDate"] = day, ["invoice"] = new JsonObject { ["id"] = inv["id"]!.DeepClone(), ["invoiceNo"] = inv["invoiceNo"]!.DeepClone() },
                ["partyId"] = partyId, ["partySnapshot"] = inv["partySnapshot"]?.DeepClone(), ["placeOfSupply"] = inv["placeOfSupply"]?.DeepClone(), ["isInterstate"] = inv["isInterstate"]?.DeepClone(),
                ["applyRoundOff"] = (bool?)s["roundOff"] ?? false, ["reason"] = input.Reason, ["status"] = "submitted",
                ["totalPaise"] = returnTotal, ["roundOffPaise"] = roundOff, ["refundedPaise"] = refunded, ["knockedOffPaise"] = returnTotal - refunded,
                ["lines"] = new JsonArray(outLines), ["refunds"] = new JsonArray(outRefunds),
                ["createdByName"] = userName, ["createdAt"] = at,
            };

            // A copy goes into the bill's returns, so the next return's returnedBefore includes
            // it.
            returns.Add(result.DeepClone());
            // If the bill has a credit note, its knockedOffPaise is raised to this refund when
            // that is larger.
            var hit = (JsonObject?)inv["creditNote"]; if (hit != null) hit["knockedOffPaise"] = Math.Max(refunded, Js.Whole(hit["knockedOffPaise"]));
            // The bill's lines count what has gone back, so a later return can't take more than is left.
            foreach (var p in priced)
                p.line["returnedQty"] = Qty.FromMilli(Qty.ToMilli((string?)p.line["returnedQty"] ?? "0") + p.thisMilli);
            var by = inv["returnedPaise"] is JsonNode r ? Js.Whole(r) : 0;

            // Only when part of the return goes to khata, the bill's paidPaise drops by that part,
            // but not below returnedPaise; e.g. paid 2000, return 1000 with 400 refunded gives
            // 1400.
            if (refunded != returnTotal && Js.WholeOrNull(inv["paidPaise"]) is { } k) inv["paidPaise"] = Math.Max(k - (returnTotal - refunded), by);
            t.Exec("UPDATE invoices SET doc = $2 WHERE id = $1", input.InvoiceId, inv);

            // Restock echo (only for good stock) and party balance echo — the server moves the ledgers on
            // apply; this is the freshness the device shows until the next pull.
            foreach (var p in priced)
            {
                // Only restocked lines of a variant that tracks stock add stock back; other
                // dispositions move no local stock.
                if (p.input.Disposition == "restock" && TracksStock(l, (string?)p.line["variantId"]))
                    ShopCopy.AddDelta(t, id, "stock", device.BranchId, (string)p.line["variantId"]!, p.baseThis, false);
            }
            // Credit goes to the party only when some of the total stays unpaid; e.g. a 1000-paise
            // return with 400 refunded gives -600.
            if (!string.IsNullOrEmpty(partyId) && returnTotal - refunded > 0)
                ShopCopy.AddDelta(t, id, "balance", partyId, "", -returnTotal + refunded, false);
            // Pending notes are appended in save order; CreditNote and ReturnsList read this list.
            var pending = (JsonArray?)t.Kv("pending:returns") ?? new JsonArray(); pending.Add(result.DeepClone());
            t.PutKv("pending:returns", pending);
            t.PutKv($"seq:{series.Id}", seq + 1);

            // The queued body is the request as received, with its lines rebuilt from the parsed
            // input.
            var queuedBody = (JsonObject)body.DeepClone();
            // Each line also carries its lineNo, so the server can find the line of a bill this
            // computer made and it has since numbered.
            queuedBody["lines"] = new JsonArray(input.Lines.Select(r => (JsonNode)new JsonObject
            { ["invoiceLineId"] = r.InvoiceLineId, ["qty"] = r.Qty, ["disposition"] = r.Disposition,
              ["lineNo"] = byId[r.InvoiceLineId]["lineNo"]?.DeepClone() }).ToArray());
            // The outbox row posts to the sync route with the device, series and number used here,
            // so the server can keep this number; the label shows the return number.
            t.Exec("INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)\n" +
                "VALUES ($1, 'return', 'POST', $2, $3, $4, $5, 'pending', NULL, $6)",
                id, $"/businesses/{Copy.BusinessId}/sync/returns/{id}",
                new JsonObject { ["deviceId"] = device.Id, ["return"] = queuedBody, ["seriesId"] = series.Id, ["returnSeq"] = seq,
                    ["returnDate"] = day, ["at"] = at },
                _newId(), (string)result["returnNo"]!, at);
            return result;
        });
        return new JsonObject { ["creditNote"] = doc };
    }

    /// <summary>
    /// A held note wins over the kept server copy; with neither, the id is not found.
    /// </summary>
    public JsonNode? CreditNote(string id, JsonNode? kept)
    {
        var held = PendingList("returns").FirstOrDefault(x => (string?)x?["id"] == id);
        if (held != null) return new JsonObject { ["creditNote"] = held.DeepClone() };
        return kept?.DeepClone() ?? throw NotFound();
    }

    /// <summary>The saved notes, newest first — held ones on top.</summary>
    public JsonObject ReturnsList(JsonNode? kept)
    {
        // Pending notes are stored oldest first, so Reverse puts the newest on top, and each is
        // marked offline.
        var mine = PendingList("returns").Select(r => (JsonNode)new JsonObject
        {
            ["id"] = r["id"]?.DeepClone(), ["returnNo"] = r["returnNo"]?.DeepClone(), ["returnDate"] = r["returnDate"]?.DeepClone(),
            ["invoiceId"] = r["invoice"]?["id"]?.DeepClone(), ["invoiceNo"] = r["invoice"]?["invoiceNo"]?.DeepClone(),
            ["customerName"] = r["partySnapshot"]?["name"]?.DeepClone(), ["totalPaise"] = r["totalPaise"]?.DeepClone(),
            ["refundedPaise"] = r["refundedPaise"]?.DeepClone(), ["createdBy"] = r["createdByName"]?.DeepClone(),
            ["createdAt"] = r["createdAt"]?.DeepClone(), ["offline"] = true,
        }).Reverse().ToList();
        // With no kept reply the list has no next page; otherwise the kept reply's other fields
        // stay.
        var b = (kept as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject { ["nextCursor"] = null };

        // Held notes come before the kept items.
        b["items"] = new JsonArray([.. mine, .. (kept?["items"]?.AsArray() ?? new JsonArray()).Select(x => x?.DeepClone())]);

        // A summary is rebuilt only when there is no kept reply or the kept reply has one. The
        // amount to khata is total minus refunded, so a 1000 note with 400 back adds 600.
        if (kept == null || kept["summary"] != null) { var s = kept?["summary"]; b["summary"] = new JsonObject
        {
            ["notes"] = Js.Whole(s?["notes"]) + mine.Count, ["totalPaise"] = Js.Whole(s?["totalPaise"]) + MineSum(r => Js.Whole(r["totalPaise"])),
            ["refundedPaise"] = Js.Whole(s?["refundedPaise"]) + MineSum(r => Js.Whole(r["refundedPaise"])),
            ["toKhataPaise"] = Js.Whole(s?["toKhataPaise"]) + MineSum(r => Js.Whole(r["totalPaise"]) - Js.Whole(r["refundedPaise"])),
        }; }
        return b;

        long MineSum(Func<JsonNode, long> pick) => mine.Sum(pick);
    }
}
