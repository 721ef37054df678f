/*
 * Rebuilds the API's list and detail replies for categories, parties, party rates and invoices
 * from the local SQLite tables and from the product data that Need() returns. Each public handler
 * first checks a permission with Require, then reads stored JSON docs through Db.Read, filters and
 * orders them, and returns a fresh JsonObject. Party balances come from Balances() when it has an
 * entry, and the stored balancePaise is only the fallback. Invoice reads respect the branch scope
 * from Scope(). List handlers cap the page at 100 rows and add a summary only for an unsearched or
 * first page.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Rules;
using Microsoft.Data.Sqlite;

namespace Pelvolio.Desktop.Offline;

/// <summary>
/// The shop's books as the API serves them, rebuilt locally. Each method is the
/// matching list or detail handler, with the same shaping, so every query a
/// Party or Invoice screen asks for resolves the same offline as against the cloud.
/// </summary>
public sealed partial class LocalShop
{
    /// Mirrors listProductCategories: the master's categories, every one
    /// listed including the ones no product uses, with the count of active
    /// products in each.
    public JsonObject Categories(JsonNode? kept)
    {
        Require("product.view");
        var d = Need();
        // Keyed by category id. Seeding it from the kept items with a count of 0 is what keeps
        // categories that no product uses in the reply.
        var acc = new Dictionary<string, JsonObject>();
        // A null kept, or one without items, seeds nothing, so only categories found on products
        // are listed.
        foreach (var c in kept?["items"]?.AsArray() ?? new JsonArray())
            acc[(string)c!["id"]!] = new JsonObject
            {
                ["id"] = c["id"]?.DeepClone(), ["name"] = c["name"]?.DeepClone(),
                ["productCount"] = 0,
            };
        // Products whose category is not an object are skipped entirely.
        foreach (var p in d.Products)
            if (p["category"] is JsonObject c)
            {
                var id = (string)c["id"]!;
                // A category seen only on a product gets a row cloned from that product's embedded
                // category, so the row carries whatever fields that object has.
                if (!acc.TryGetValue(id, out var row))
                {
                    // The clone is needed because a node already attached to a parent cannot be
                    // added to another, and setting productCount on it would also change the
                    // product.
                    row = (JsonObject)c.DeepClone()!;
                    row["productCount"] = 0;
                    acc[id] = row;
                }
                // Only an explicit active true counts. For example, three products in one category
                // with two active gives a productCount of 2.
                if (((bool?)p["active"]).GetValueOrDefault()) row["productCount"] = Js.Whole(row["productCount"]) + 1;
            }
        // categories.list: name ASC.
        return new JsonObject
        { ["items"] = new JsonArray(acc.Values.OrderBy(c => (string)c["name"]!,
            Comparer<string>.Create((a, b) => Collation.Compare(a, b))).Select(c => (JsonNode)c!).ToArray()) };
    }

    /// The stored party docs, in id order.
    private List<JsonObject> StoredParties() => Db.Read(t => t.Rows("SELECT doc FROM parties ORDER BY id",
        r => JsonNode.Parse(r.GetString(0))!.AsObject()));

    public JsonObject Parties(IReadOnlyDictionary<string, string> q)
    {
        Require("party.view");
        // Missing query keys fall back to the same defaults the list screen relies on.
        var kind = q.GetValueOrDefault("kind") ?? "all";
        var status = q.GetValueOrDefault("status") ?? "active";
        var due = q.GetValueOrDefault("due") ?? "all";
        var text = (q.GetValueOrDefault("q") ?? "").Trim().ToLowerInvariant();
        // Only the ASCII digits of the search are kept for phone matching, so "98 765" becomes
        // "98765".
        var digits = new string(text.Where(char.IsAsciiDigit).ToArray());
        // Missing, blank, zero or unparsable limits all become 30, and anything above 100 becomes
        // 100. For example, "250" gives 100 and "12.7" truncates to 12.
        var limit = Math.Min(JsNumber(q.GetValueOrDefault("limit")) is { } n && n != 0 ? (long)n : 30, 100);
        var bal = Balances();
        var all = StoredParties().Select(p =>
        {
            // The fresh parse is mutated in place, so every later filter and the summary see the
            // overlaid balance.
            p["balancePaise"] = bal.TryGetValue((string)p["id"]!, out var v) ? v : Js.Whole(p["balancePaise"]);
            return p;
        }).Where(p =>
            (status == "all" || (bool?)p["active"] == (status == "active")) &&
            (kind == "all" || (string)p["kind"]! == kind || (string)p["kind"]! == "both")).ToList();
        // Balance band and search, ranked by name; with a search, name-prefix
        // matches come first.
        var filtered = all.Where(p =>
        {
            var b = Js.Whole(p["balancePaise"]);
            // "receive" keeps positive balances and any other value except "all" keeps negative
            // ones, so a zero balance is dropped by every band.
            if (due != "all" && !(due == "receive" ? b > 0 : b < 0)) return false;
            if (text.Length == 0) return true;
            if (((string)p["name"]!).ToLowerInvariant().Contains(text, StringComparison.Ordinal)) return true;
            // GSTIN matches only as a prefix, while the name matches anywhere.
            if (((string?)p["gstin"])?.ToLowerInvariant().StartsWith(text, StringComparison.Ordinal) == true) return true;
            // Phone search needs at least four digits, so a short number in the query does not
            // match most phones.
            return digits.Length >= 4 && ((string?)p["phone"])?.Contains(digits, StringComparison.Ordinal) == true;
        }).OrderBy(p => (string)p["name"]!, Comparer<string>.Create((a, b) => Collation.Compare(a, b))).ToList();
        // OrderByDescending is stable, so name-prefix matches move ahead while both groups stay in
        // collation order. Searching "ra" puts "Ramesh" before "Abra".
        if (text.Length > 0)
            filtered = filtered.OrderByDescending(p => ((string)p["name"]!).ToLowerInvariant().StartsWith(text, StringComparison.Ordinal)).ToList();
        // This handler does not page, so nextCursor is always null.
        var res = new JsonObject
        {
            ["items"] = new JsonArray(filtered.Take((int)limit).Select(p => (JsonNode)p).ToArray()),
            ["nextCursor"] = null,
        };
        // The summary covers every party left after the status and kind filters, not just the
        // due-filtered page. payPaise is the magnitude of the negative balances.
        if (text.Length == 0 && string.IsNullOrEmpty(q.GetValueOrDefault("cursor")))
            res["summary"] = new JsonObject
            {
                ["parties"] = all.Count,
                ["receiveCount"] = all.Count(p => Js.Whole(p["balancePaise"]) > 0),
                ["receivePaise"] = all.Sum(p => Math.Max(0, Js.Whole(p["balancePaise"]))),
                ["payCount"] = all.Count(p => Js.Whole(p["balancePaise"]) < 0),
                ["payPaise"] = all.Sum(p => Math.Max(0, -Js.Whole(p["balancePaise"]))),
                ["overLimit"] = all.Count(p => p["creditLimitPaise"] is { } lim && Js.Whole(p["balancePaise"]) > Js.Whole(lim)),
            };
        return res;
    }

    /// Number() over a raw query string: blank reads as 0, an unparsable
    /// value as null.
    private static double? JsNumber(string? s) =>
        s is null ? null : s.Trim().Length == 0 ? 0 : double.TryParse(s.Trim(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

    public JsonObject Party(string id)
    {
        Require("party.view");
        // With no matching row the scalar is not a string, so raw is null.
        var raw = Db.Read(t => t.Scalar("SELECT doc FROM parties WHERE id = $1", id) as string);
        if (raw is null) throw NotFound();
        var o = JsonNode.Parse(raw)!.AsObject();
        // The same balance overlay as the list, so detail and list agree.
        o["balancePaise"] = Balances().TryGetValue(id, out var v) ? v : Js.Whole(o["balancePaise"]);
        return new JsonObject { ["party"] = o };
    }

    public JsonObject PartyRates(string partyId)
    {
        Require("party.view");
        var d = Need();
        // Each row is a (variant id, rate) pair in variant order.
        var lines = Db.Read(t => t.Rows(
            "SELECT variant_id, rate_paise FROM party_rates WHERE party_id = $1 ORDER BY variant_id",
            r => (r.GetString(0), r.GetInt64(1)), partyId));
        return new JsonObject
        {
            ["items"] = new JsonArray(lines.Where(r => d.ByVariant.ContainsKey(r.Item1)).Select(r =>
            {
                var (p, v) = d.ByVariant[r.Item1];
                return (JsonNode)new JsonObject
                {
                    ["variantId"] = r.Item1,
                    ["productId"] = p["id"]?.DeepClone(),
                    ["label"] = Label(p, v),
                    ["ratePaise"] = r.Item2,
                    ["salePricePaise"] = v["salePricePaise"]?.DeepClone(),
                    ["wholesalePricePaise"] = v["wholesalePricePaise"]?.DeepClone(),
                    ["mrpPaise"] = v["mrpPaise"]?.DeepClone(),
                };
            }).ToArray()),
        };
    }

    /// Every stored invoice with its pending flag, in id order; with a branch
    /// scope, only the bills of the branches in it.
    private List<(JsonObject doc, bool pending)> AllInvoices()
    {
        // A null scope means no branch restriction. With a scope, invoices that have no branchId
        // are excluded.
        var scope = Scope();
        return Db.Read(t => t.Rows("SELECT doc, pending FROM invoices ORDER BY id",
                r => (doc: JsonNode.Parse(r.GetString(0))!.AsObject(), pending: r.GetInt64(1) == 1)))
            .Where(i => scope is null || (string?)i.doc["branchId"] is { } b && scope.Contains(b)).ToList();
    }

    /// Mirrors listInvoices: the from–to range over the billing day, status
    /// and party filters, bill-number / customer / phone search, newest first.
    /// The summary counts final bills only; the rest are reported as cancelled.
    public JsonObject Invoices(IReadOnlyDictionary<string, string> q)
    {
        Require("sales.view");
        var text = (q.GetValueOrDefault("q") ?? "").Trim().ToLowerInvariant();
        var status = q.GetValueOrDefault("status") ?? "all";
        // The limit is computed in double and then truncated. For example, "12.7" gives 12 and
        // "500" gives 100.
        var pageSize = (int)Math.Min(JsNumber(q.GetValueOrDefault("limit")) is { } n && n != 0 ? n : 30.0, 100.0);
        var from = q.GetValueOrDefault("from");
        var to = q.GetValueOrDefault("to");
        var party = q.GetValueOrDefault("partyId");
        var all = AllInvoices().Where(r =>
        {
            var i = r.doc;
            var day = (string?)i["invoiceDate"] ?? "";
            // Dates are compared as ordinal strings with both bounds inclusive. This matches date
            // order only when every date uses one fixed-width format. A missing invoiceDate reads
            // as "", which fails any non-empty from.
            if (!string.IsNullOrEmpty(from) && string.CompareOrdinal(day, from) < 0) return false;
            if (!string.IsNullOrEmpty(to) && string.CompareOrdinal(day, to) > 0) return false;
            if (status != "all" && (string)i["status"]! != status) return false;
            if (!string.IsNullOrEmpty(party) && (string)i["partyId"]! != party) return false;
            if (text.Length == 0) return true;
            // Unlike party search, a phone match here uses the whole search text, not its digits.
            if (((string)i["invoiceNo"]! ?? "").ToLowerInvariant().Contains(text, StringComparison.Ordinal)) return true;
            if (((string?)i["partySnapshot"]?["name"]) is var n && n?.ToLowerInvariant().Contains(text, StringComparison.Ordinal) == true) return true;
            return ((string?)i["partySnapshot"]?["phone"] ?? "").Contains(text, StringComparison.Ordinal);
        }).OrderByDescending(r => (string?)r.doc["createdAt"] ?? "", StringComparer.Ordinal).ToList();
        // An unparsable cursor reads as offset 0.
        var p = q.GetValueOrDefault("cursor");
        // The cursor is a plain row offset. For example, "30" skips 30 rows and "12.9" skips 12.
        var offset = string.IsNullOrEmpty(p) ? 0 : (int)JsNumber(p).GetValueOrDefault();
        // Totals are taken over every matching bill, not only the rows on this page.
        var finalBills = all.Where(r => (string)r.doc["status"]! == "final").ToList();
        var totalPaise = finalBills.Sum(r => Js.Whole(r.doc["totalPaise"]));
        var paidPaise = finalBills.Sum(r => Js.Whole(r.doc["paidPaise"]));
        var res = new JsonObject
        {
            ["items"] = new JsonArray(all.Skip(offset).Take(pageSize).Select(r =>
            {
                var i = r.doc;
                var row = new JsonObject
                {
                    ["id"] = i["id"]?.DeepClone(), ["invoiceNo"] = i["invoiceNo"]?.DeepClone(),
                    ["invoiceDate"] = i["invoiceDate"]?.DeepClone(), ["status"] = i["status"]?.DeepClone(),
                    ["docType"] = i["docType"]?.DeepClone(), ["partyId"] = i["partyId"]?.DeepClone(),
                    ["customerName"] = i["partySnapshot"]?["name"]?.DeepClone(),
                    ["customerPhone"] = i["partySnapshot"]?["phone"]?.DeepClone(),
                    ["totalPaise"] = i["totalPaise"]?.DeepClone(), ["paidPaise"] = i["paidPaise"]?.DeepClone(),
                    ["balancePaise"] = Js.Whole(i["totalPaise"]) - Js.Whole(i["paidPaise"]),
                    ["replacedByNo"] = i["replacedBy"]?["invoiceNo"]?.DeepClone(),
                    ["createdBy"] = i["createdByName"]?.DeepClone(), ["createdAt"] = i["createdAt"]?.DeepClone(),
                    // What the bill lists show of each row, as the server's list gives it.
                    ["items"] = i["lines"]?.AsArray().Count ?? 0, ["notes"] = i["notes"]?.DeepClone(),
                    ["modes"] = new JsonArray((i["payments"]?.AsArray() ?? []).Select(p => (string?)p?["mode"]).Distinct().Select(m => (JsonNode?)m).ToArray()),
                };
                if (r.pending) row["offline"] = true;  // ui-shell stamps `offline: true`
                return (JsonNode)row;
            }).ToArray()),
            ["nextCursor"] = offset + pageSize < all.Count ? (offset + pageSize).ToString(CultureInfo.InvariantCulture) : null,
        };
        // Later pages omit the summary, so the screen keeps the one from the first page.
        if (offset == 0)
            res["summary"] = new JsonObject
            {
                ["bills"] = finalBills.Count,
                ["cancelled"] = all.Count - finalBills.Count,
                ["totalPaise"] = totalPaise,
                ["paidPaise"] = paidPaise,
                ["udhaarPaise"] = totalPaise - paidPaise,
            };
        return res;
    }

    /// Mirrors getInvoice: the stored doc with its shop attached; a missing
    /// bill, or one outside the branch scope, is a 404.
    public JsonObject Invoice(string id)
    {
        Require("sales.view");
        // With no row, FirstOrDefault yields the default tuple, whose doc is null.
        var row = Db.Read(t => t.Rows("SELECT doc, pending FROM invoices WHERE id = $1",
            r => (doc: JsonNode.Parse(r.GetString(0))!.AsObject(), pending: r.GetInt64(1) == 1), id)).FirstOrDefault();
        var i = row.doc;
        if (i is null) throw NotFound();
        var scope = Scope();
        var branch = (string?)i["branchId"];
        // An out-of-scope bill, or one with no branch under a scope, gets the same 404 as a
        // missing bill.
        if (scope is not null && (branch is null || !scope.Contains(branch))) throw NotFound();
        // The shop is looked up from the bill's branch, and a bill without a branch gets a null
        // shop.
        i["shop"] = branch is null ? null : ShopOf(branch);
        if (row.pending) i["offline"] = true;  // ui-shell stamps `offline: true`
        return new JsonObject { ["invoice"] = i };
    }
}
