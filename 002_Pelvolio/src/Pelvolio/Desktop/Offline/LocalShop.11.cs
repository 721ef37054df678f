using System.Text.Json;
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Rules;

namespace Pelvolio.Desktop.Offline;

/// <summary>
/// The offline twin of the server's billing surface over the device's local SQLite. The outbox body is the
/// server's request shape, so the sync applier runs it unchanged; the document number is claimed on the
/// device from the series' counter, and the ledgers are moved by the server on apply.
/// </summary>
public sealed partial class LocalShop
{
    /// <summary>
    /// Records a customer return against a stored invoice inside one local transaction; any throw
    /// before the end leaves the invoice, pending list, counter and outbox untouched.
    /// </summary>
    public ReturnCreated CreateReturn(ReturnInput input)
    {
        using var t = Db.Begin();
        var shop = ShopJson(t);
        var series = Series(t);
        var device = Device(t);
        var inv = t.Row("SELECT * FROM invoices WHERE id = $1", input.InvoiceId)
            ?? throw new ReturnException("Original invoice not found.", 404);
        var preview = PreviewReturnIn(t, input.InvoiceId)!;
        var invLines = ((JsonArray?)inv["lines"] ?? []).Cast<JsonObject>().ToList();
        // ToDictionary throws on a repeated line id, so the stored invoice must carry unique line
        // ids.
        var byId = invLines.ToDictionary(x => (string)x["id"]!);

        // The SAME validator the server runs — line refs, quantities, the per-invoice return cost.
        List<ReturnLineInput> selected;
        try { selected = ReturnCalc.ValidateSelection(
            input.Lines.Select(l => new ReturnLine(l.InvoiceLineId, l.Qty, l.Disposition)).ToArray(), preview); }
        catch (ReturnCalcException e) { throw new ReturnException(e.Message); }

        // Tax reverses at each line's original per-line effective rate — ComputeReturn verbatim.
        var qtyByInvoiceLine = selected.ToDictionary(l => l.InvoiceLineId, l => l.Qty);
        // Lines are walked in invoice order, not selection order, so the return's lines follow the
        // original invoice.
        var priced = invLines.Where(x => qtyByInvoiceLine.ContainsKey((string)x["id"]!))
            .Select(x =>
            {
                var h = new LineTaxInput(
                    (string)x["unit"]!, (string)x["baseUnit"]!,
                    Qty.ToMilli((string)x["qty"]!), Qty.ToMilli((string)x["baseQty"]!),
                    (int?)(long?)x["mrpPaise"] ?? 0, (int?)(long?)x["ratePaise"] ?? 0,
                    (int)(long)x["discountPaise"]!, (int)(long)x["gstRateBp"]!,
                    (string)x["taxMode"]!, (string)x["hsnSac"]!,
                    ((JsonObject?)x["priceBand"])?.Select(b => new BandInput((int)b.Value!["minQty"]!, (int)b.Value!["ratePaise"]!)).ToArray());
                // returnQty is computed here but not used below; the tax call takes the
                // already-returned quantity and the line quantity instead.
                var returnQty = Qty.ToMilli((string)x["returnedQty"] ?? "0") + qtyByInvoiceLine[(string)x["id"]!];
                var returnBase = Qty.ToMilli((string)x["returnedBaseQty"] ?? "0")
                    + (long)Math.Round((decimal)qtyByInvoiceLine[(string)x["id"]!] * h.BaseQty / h.Qty);
                return (line: selected.First(l => l.InvoiceLineId == (string)x["id"]),
                    src: x, qty: qtyByInvoiceLine[(string)x["id"]!], baseQty: returnBase,
                    money: TaxCalc.ComputeReturn(h, Qty.ToMilli((string)x["returnedQty"] ?? "0"), Qty.ToMilli((string)x["qty"]!)));
            })
            .Where(p => p.money != null)
            .Select(p => (p.line, p.src, p.qty, p.baseQty, money: p.money!)).ToList();
        // Lines whose return money comes back null drop out above, so a count mismatch means some
        // selected line could not be priced.
        if (priced.Count != selected.Count) throw new ReturnException("An invoice line is not found on the original invoice.");

        var taxable = priced.Sum(p => p.money.TaxablePaise);
        var cgst = priced.Sum(p => p.money.CgstPaise);
        var sgst = priced.Sum(p => p.money.SgstPaise);
        var igst = priced.Sum(p => p.money.IgstPaise);
        var cess = priced.Sum(p => p.money.CessPaise);
        var total = priced.Sum(p => p.money.TotalPaise);
        var refunds = input.Refunds.Select(r => new ReturnRefund(r.Mode, r.AmountPaise)).ToArray();
        // Refunds are checked against the summed line totals, not against the rounded total.
        var refunded = ReturnCalc.ValidateRefunds(refunds, total);
        var roundOff = bool.TryParse(shop["billing"]?["roundOffCash"]?.GetValue<string>(), out var r1) && r1;
        // Round-off only applies when the shop's billing setting parses as true; a missing or
        // non-boolean value means no round-off.
        var roundOffPaise = roundOff ? InvoiceCalc.RoundOffPaise(total) : 0;

        var at = Iso(_now());
        var day = at[..10];
        var body = new JsonObject
        {
            ["invoiceId"] = input.InvoiceId,
            ["reason"] = input.Reason,
            ["lines"] = new JsonArray(selected.Select(r => (JsonNode)new JsonObject
            { ["invoiceLineId"] = r.InvoiceLineId, ["qty"] = r.Qty, ["disposition"] = r.Disposition }).ToArray()),
            ["refunds"] = new JsonArray(input.Refunds.Select(r => (JsonNode)new JsonObject
            { ["mode"] = r.Mode, ["amountPaise"] = r.AmountPaise }).ToArray()),
        };

        // Claim the series' number — on whichever device is holding the marker, online or not.
        var seq = (int)(t.Kv($"seq:{series.Id}") ?? series.NextNumber);
        var id = _newId();
        var returnNo = $"{series.Prefix}{seq}";

        var created = new ReturnCreated(new JsonObject
        {
            ["id"] = id, ["returnNo"] = returnNo, ["returnDate"] = day,
            ["partyId"] = (string?)inv["partyId"], ["partySnapshot"] = inv["partySnapshot"]?.DeepClone(),
            ["placeOfSupply"] = inv["placeOfSupply"]?.DeepClone(), ["isInterstate"] = inv["isInterstate"]?.DeepClone(),
            ["taxablePaise"] = taxable, ["cgstPaise"] = cgst, ["sgstPaise"] = sgst, ["igstPaise"] = igst, ["cessPaise"] = cess,
            ["roundOffPaise"] = roundOffPaise, ["totalPaise"] = total, ["refundedPaise"] = refunded,
            ["reason"] = input.Reason, ["createdAt"] = at, ["createdByName"] = Device(t).Name,
            ["invoice"] = new JsonObject { ["id"] = inv["id"]?.DeepClone(), ["invoiceNo"] = inv["invoiceNo"]?.DeepClone(),
                ["invoiceDate"] = inv["invoiceDate"]?.DeepClone(), ["docType"] = inv["docType"]?.DeepClone() },
            ["lines"] = new JsonArray(priced.Select(p => (JsonNode)new JsonObject
            {
                // Each return line gets a fresh id here, separate from the return's own id.
                ["id"] = _newId(), ["invoiceLineId"] = p.src["id"]?.DeepClone(),
                ["item"] = p.src["item"]?.DeepClone(), ["unit"] = p.src["unit"]?.DeepClone(),
                ["qty"] = Qty.FromMilli(p.qty), ["baseQty"] = Qty.FromMilli(p.baseQty),
                ["ratePaise"] = p.src["ratePaise"]?.DeepClone(), ["gstRateBp"] = p.src["gstRateBp"]?.DeepClone(),
                ["taxablePaise"] = p.money.TaxablePaise, ["cgstPaise"] = p.money.CgstPaise, ["sgstPaise"] = p.money.SgstPaise,
                ["igstPaise"] = p.money.IgstPaise, ["cessPaise"] = p.money.CessPaise, ["lineTotalPaise"] = p.money.TotalPaise,
                ["disposition"] = p.line.Disposition,
            }).ToArray()),
            ["refunds"] = new JsonArray(input.Refunds.Select(r => (JsonNode)new JsonObject { ["mode"] = r.Mode, ["amountPaise"] = r.AmountPaise }).ToArray()),
            ["shop"] = shop?.DeepClone(),
            ["offline"] = true,
        });

        // THE LOCAL EFFECT — the device's non-negotiable: a sale OFFLINE must not lose its return. The
        // invoice's updated doc, the pending return, the series number, and the queued request, in ONE transaction.
        var doc = (JsonObject)inv.DeepClone();
        // Keyed by invoice line id, this is the quantity returned now, in milli units, added to
        // the line's earlier returnedQty.
        var thisMilli = priced.ToDictionary(p => (string)p.src["id"]!, p => p.qty);
        doc["lines"] = new JsonArray(invLines.Select(x =>
        {
            var line = (JsonObject)x.DeepClone();
            if (thisMilli.TryGetValue((string)x["id"]!, out var q))
                line["returnedQty"] = Qty.FromMilli(Qty.ToMilli((string)x["returnedQty"] ?? "0") + q);
            return (JsonNode)line;
        }).ToArray());
        // Existing return summaries are kept and this one is appended, so the invoice shows every
        // return made against it.
        doc["returns"] = new JsonArray(((JsonArray?)doc["returns"] ?? []).Select(r => r?.DeepClone())
            .Concat([new JsonObject { ["id"] = id, ["returnNo"] = returnNo, ["returnDate"] = day,
                ["totalPaise"] = total, ["refundedPaise"] = refunded }]).Cast<JsonNode>().ToArray());
        t.Exec("UPDATE invoices SET doc = $2 WHERE id = $1", inv["id"]!.GetValue<string>(), doc);

        // The return's own document joins the pending list, so it's readable before sync.
        var pending = (t.Kv("pending:returns") as JsonArray) ?? new JsonArray();
        // The whole pending array is rewritten with the new document appended; an absent key
        // starts an empty list.
        t.PutKv("pending:returns", new JsonArray([.. pending.Select(x => x?.DeepClone()), created.Doc.DeepClone()]));

        // Restock echo (only for good stock) and party balance echo — the server moves the ledgers on
        // apply; this is the freshness the device shows until the next pull.
        foreach (var p in priced)
        {
            // Only restocked lines whose variant still exists locally add stock back; other
            // dispositions move no local stock.
            if (p.line.Disposition == "restock" && Has(t, "SELECT 1 FROM variants WHERE id = $1", (string)p.src["variantId"]!))
                ShopCopy.AddDelta(t, id, "stock", device.BranchId, (string)p.src["variantId"]!, p.baseQty, invert: false);
        }
        // The party balance moves by the unrefunded part, negated; e.g. a 1000-paise return with
        // 400 refunded gives -600.
        if (!string.IsNullOrEmpty(inv?["partyId"]?.GetValue<string>()))
            ShopCopy.AddDelta(t, id, "balance", (string)inv!["partyId"]!, "", -total + refunded, invert: false);
        // The counter is advanced in the same transaction as the return, so a number is never
        // claimed without its return.
        t.PutKv($"seq:{series.Id}", seq + 1);

        var body2 = (JsonObject)body.DeepClone();
        // The outbox copy rebuilds lines from the raw input and adds each line's lineNo; an input
        // line id absent from the invoice would throw here.
        body2["lines"] = new JsonArray(input.Lines.Select(r => (JsonNode)new JsonObject
        { ["invoiceLineId"] = r.InvoiceLineId, ["qty"] = r.Qty, ["disposition"] = r.Disposition,
          ["lineNo"] = byId[r.InvoiceLineId]["lineNo"]?.DeepClone() }).ToArray());
        // The outbox row shares the return's id, and its body carries the claimed sequence and
        // series so the server can apply the same number.
        t.Exec("INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)\n" +
            "VALUES ($1, 'return', 'POST', $2, $3, $4, $5, 'pending', NULL, $6)",
            id, $"/businesses/{Copy.BusinessId}/sync/returns/{id}",
            new JsonObject { ["deviceId"] = device.Id, ["return"] = body2, ["seriesId"] = series.Id, ["returnSeq"] = seq,
                ["returnDate"] = day, ["at"] = at },
            _newId(), returnNo, Iso(_now()));
        return created;
    }
}
