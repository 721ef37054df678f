/*
 * Serves a stock list, a stock summary, a per-variant stock card and a sales report from locally
 * held data, each behind a permission check made first through Require. Stock views build on
 * StockRows, which gives each row with its label, severity and value. StockCard and SalesReport
 * take an optional kept node, an earlier page, and build on it: the card reuses its history and
 * batches, and the report seeds its day rows and by-mode totals from it before adding local
 * figures.
 */
using System.Buffers.Text;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Rules;

namespace Pelvolio.Desktop.Offline;

public sealed partial class LocalShop
{
    public JsonObject StockList(IReadOnlyDictionary<string, string> q)
    {
        Require("stock.view");
        var raw = q.GetValueOrDefault("q");
        var text = (raw ?? "").Trim().ToLowerInvariant();
        var filter = q.GetValueOrDefault("filter") ?? "all";
        // A missing or zero limit gives 50, and any larger request is capped at 100, so a limit of
        // 500 yields 100.
        var asked = JsNumber(q.GetValueOrDefault("limit")) ?? 0;
        var limit = (int)Math.Min(asked != 0 ? asked : 50, 100);
        var rows = StockRows(q.GetValueOrDefault("branchId")).Where(r =>
        {
            var (row, label, severity, _) = r;
            // Empty text matches every row; otherwise label and alias match by substring, SKU by
            // prefix, and barcode only by exact, case-sensitive equality with the trimmed raw
            // query.
            var hit = text.Length == 0
                || label.ToLowerInvariant().Contains(text, StringComparison.Ordinal)
                || ((string?)row["alias"] ?? "").ToLowerInvariant().Contains(text, StringComparison.Ordinal)
                || (string?)row["barcode"] == raw?.Trim()
                || ((string?)row["sku"] ?? "").ToLowerInvariant().StartsWith(text, StringComparison.Ordinal);
            // "reorder" takes every severity except "ok", so both low and out rows; an
            // unrecognised filter value matches nothing.
            return hit && (filter == "all"
                || (filter == "out" && severity == "out")
                || (filter == "low" && severity == "low")
                || (filter == "reorder" && severity != "ok"));
        }).ToList();
        // The cursor is the row offset into the filtered list: plain as nextCursor hands it back, or
        // in the server's form, URL-safe base64 without padding. An empty or unreadable cursor
        // starts from 0.
        var start = q.TryGetValue("cursor", out var cursor) && cursor.Length > 0
            ? (int)(JsNumber(cursor) ?? (Base64Url.IsValid(cursor) ? JsNumber(Encoding.UTF8.GetString(Base64Url.DecodeFromChars(cursor))) : null)).GetValueOrDefault()
            : 0;
        return new JsonObject
        {
            ["items"] = new JsonArray(rows.Skip(start).Take(limit).Select(r => r.Item1.DeepClone()).ToArray()),
            ["nextCursor"] = start + limit < rows.Count ? (start + limit).ToString(CultureInfo.InvariantCulture) : null,
        };
    }

    public JsonObject StockSummary(IReadOnlyDictionary<string, string> q)
    {
        Require("stock.view");
        var rows = StockRows(q.GetValueOrDefault("branchId"));
        var summary = new JsonObject
        {
            ["items"] = rows.Count,
            ["low"] = rows.Count(r => r.Severity == "low"),
            ["out"] = rows.Count(r => r.Severity == "out"),
        };
        // Stock value is exposed only to callers who may view cost; rows with no value add 0.
        if (Can("product.cost.view"))
            summary["valuePaise"] = rows.Sum(r => r.ValuePaise ?? 0);
        return summary;
    }

    public JsonObject StockCard(string variantId, JsonNode? kept)
    {
        Require("stock.view");
        var loaded = Need();
        // An unknown variant id raises NotFound before any branch work.
        if (!loaded.ByVariant.TryGetValue(variantId, out var found)) throw NotFound();
        var (product, variant) = found;
        var scope = Scope();
        // A null scope means every branch is listed; otherwise only branches in the scope appear,
        // each with its stock for this variant in milli units, defaulting when StockMilli has no
        // entry.
        var branches = loaded.Detail["branches"]!.AsArray()
            .Where(b => scope is null || scope.Contains((string)b!["id"]!))
            .Select(b => (Id: (string)b!["id"]!, Name: b["name"]?.DeepClone(),
                          Qty: StockMilli([(string)b["id"]!], [variantId]).GetValueOrDefault(variantId)))
            .ToList();
        var name = (string)product["name"]!;
        var variantLabel = (string?)variant["label"];
        return new JsonObject
        {
            ["item"] = new JsonObject
            {
                ["variantId"] = variantId, ["productId"] = product["id"]?.DeepClone(),
                ["label"] = variantLabel is { Length: > 0 } ? $"{name} · {variantLabel}" : name,
                ["unit"] = product["baseUnit"]?.DeepClone(),
                ["lowStockQty"] = product["lowStockQty"]?.DeepClone(),
                ["trackStock"] = product["trackStock"]?.DeepClone(),
            },
            ["branches"] = new JsonArray(branches.Select(b => (JsonNode)new JsonObject
                { ["branchId"] = b.Id, ["branchName"] = b.Name, ["qty"] = Qty.FromMilli(b.Qty) }).ToArray()),
            ["totalQty"] = Qty.FromMilli(branches.Sum(b => b.Qty)),
            ["history"] = kept?["history"]?.DeepClone() ?? new JsonArray(),
            ["batches"] = kept?["batches"]?.DeepClone() ?? new JsonArray(),
        };
    }

    public JsonObject SalesReport(JsonNode? kept, IReadOnlyDictionary<string, string> q)
    {
        Require("report.view");
        // The defaults sort before and after any real day string, so a missing bound leaves that
        // side open; both bounds are inclusive, compared ordinally.
        var from = q.GetValueOrDefault("from") ?? "0000-00-00";
        var to = q.GetValueOrDefault("to") ?? "9999-99-99";
        bool In(string day) => string.Compare(day, from, StringComparison.Ordinal) >= 0
                            && string.Compare(day, to, StringComparison.Ordinal) <= 0;
        var all = AllInvoices();
        // Invoices are filtered and grouped by the day that Settings.IstDay gives for their
        // timestamp.
        // A kept page already counts the server's bills, so only those made here are added to it.
        var bills = all.Where(i => kept is null || i.pending)
            .Select(i => (Doc: i.doc, On: Settings.IstDay(Js.DateTime(i.doc["invoiceDate"])))).Where(b => In(b.On)).ToList();
        // With a kept page, only pending returns are counted; otherwise the returns inside every
        // invoice are. Their payment lists start empty here, so refunds change no mode totals in
        // the loops below.
        var returns = kept is not null ? PendingList("returns").Select(r => (Day: (string)r["returnDate"]!, Paise: Js.Whole(r["totalPaise"]), Pays: new List<(string Mode, long Paise)>())) : all.SelectMany(i => (i.doc["returns"] as JsonArray ?? new JsonArray()).Select(r => (Day: (string)r!["returnDate"]!, Paise: Js.Whole(r["totalPaise"]), Pays: new List<(string Mode, long Paise)>())));

        void Add(JsonObject o, string key, long add) => o[key] = Js.Whole(o[key]) + add;
        var byDay = new Dictionary<string, JsonObject>();
        JsonObject Day(string day)
        {
            if (!byDay.TryGetValue(day, out var row)) byDay[day] = row = new JsonObject { ["date"] = day };
            return row;
        }
        // Kept rows seed the day map, so local bills for a day already present add to the server's
        // figures rather than replacing them.
        foreach (var d in kept?["rows"]?.AsArray() ?? new JsonArray())
            byDay[(string)d!["date"]!] = (JsonObject)d.DeepClone();
        var rcvD = kept?["receivedByMode"] as JsonObject;
        var rcv = rcvD is not null ? (JsonObject)rcvD.DeepClone() : [];
        var refD = kept?["refundedByMode"] as JsonObject;
        var refs = refD is not null ? (JsonObject)refD.DeepClone() : [];

        foreach (var (inv, invoiceDay) in bills)
        {
            var o = Day(invoiceDay);
            // A cancelled bill only raises the cancelled count and adds nothing to money or
            // payment totals.
            if ((string)inv["status"]! == "cancelled") { Add(o, "cancelled", 1); continue; }
            Add(o, "bills", 1);
            Add(o, "taxablePaise", Js.Whole(inv["taxablePaise"]));
            Add(o, "taxPaise", Js.Whole(inv["cgstPaise"]) + Js.Whole(inv["sgstPaise"]) + Js.Whole(inv["igstPaise"]) + Js.Whole(inv["cessPaise"]));
            Add(o, "salesPaise", Js.Whole(inv["totalPaise"]));
            Add(o, "paidAtCounterPaise", Js.Whole(inv["paidPaise"]));
            // Reversed payments are left out of the received-by-mode totals.
            foreach (var p in inv["payments"]?.AsArray() ?? new JsonArray())
                if ((string)p!["status"]! != "reversed") Add(rcv, (string)p["mode"]!, Js.Whole(p["amountPaise"]));
        }
        foreach (var (day, totalPaise, pays) in returns)
        {
            // Returns are filtered on their returnDate string as stored, not through
            // Settings.IstDay.
            if (!In(day)) continue;
            Add(Day(day), "returnsPaise", totalPaise);
            foreach (var (mode, paise) in pays) { Add(rcv, mode, -paise); Add(refs, mode, paise); }
        }
        // Pending incoming payments are added to the received totals whether or not a kept page
        // was given, filtered by the day of their creation time.
        foreach (var p in PendingList("payments"))
            if ((string)p["direction"]! == "in"
                && In(Settings.IstDay(DateTimeOffset.Parse((string)p["createdAt"]!, CultureInfo.InvariantCulture))))
                Add(rcv, (string)p["mode"]!, Js.Whole(p["amountPaise"]));
        var rows = byDay.Values.OrderBy(r => (string)r["date"]!, StringComparer.Ordinal).ToList();
        // Net is worked out per row after all additions, e.g. sales 10000 and returns 2500 give
        // 7500.
        foreach (var r in rows) r["netPaise"] = Js.Whole(r["salesPaise"]) - Js.Whole(r["returnsPaise"]);
        var total = new JsonObject();
        // Totals are summed from the final rows, so they include both kept and local figures.
        foreach (var k in ReportKeys) total[k] = rows.Sum(r => Js.Whole(r[k]));
        return new JsonObject
        {
            ["from"] = from, ["to"] = to,
            ["rows"] = new JsonArray(rows.ToArray()),
            ["total"] = total, ["receivedByMode"] = rcv, ["refundedByMode"] = refs,
            ["offline"] = true,
        };
    }
}
