using System.Globalization;
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Api;
using Pelvolio.Desktop.Offline;
using Microsoft.Data.Sqlite;
using ZenroZo.Application;

namespace ZenroZo.Infrastructure.Offline;

/// <summary>
/// The one seam. Every shop call still reads "server"; here a call goes to the
/// server and, when there is no internet, is answered from this till's copy of
/// it; a sale, or any other write the copy can make, is kept then and replayed when the till
/// can reach the server again.
/// Other businesses' views and signed-out calls pass through.
/// </summary>
public sealed class OfflineServer : IServer
{
    private readonly IServer server;
    private readonly OfflineSync sync;
    private (long writes, Dictionary<string, JsonNode> products)? _products;

    public OfflineServer(IServer server, LocalShop local, OfflineSync sync)
    {
        this.server = server;
        Local = local;
        this.sync = sync;
    }

    public LocalShop Local { get; }
    public OfflineSync Sync => sync;

    private string BusinessId => Local.Copy.BusinessId;
    private ShopDb Db => Local.Copy.Db;

    /// <summary>What a write needs when there is no internet to make it.</summary>
    public static ServerError NeedsInternet() =>
        new(0, "OFFLINE", "No internet. This needs the internet — bills can still be made.");

    public async Task<JsonNode> Get(string path)
    {
        if (!Mine(path, out var seg, out var q)) return await server.Get(path);
        // Pages are kept under the path with its leading '/', the form LocalShop looks them up by.
        var key = "/" + path;
        // The server is tried first while the till thinks it is online, and also while the copy is
        // not ready, since then there is nothing local to answer from. An unreachable server flips
        // the state to offline and falls through to the copy.
        if (sync.State.Online || !Local.Ready)
        {
            try
            {
                var live = await server.Get(path);
                sync.SetOnline(true);
                // Batch details appear only on live stock pages, so they are kept per variant for
                // Fill to use offline.
                if (seg is ["stock"]) KeepBatches(live);
                // Routes the copy can rebuild itself are not stored whole, so that a later offline
                // answer comes from the current copy rather than an old page.
                if (!LocalAnswers(seg, q)) Keep(key, live);
                return live;
            }
            catch (Exception x) when (OfflineSync.Unreachable(x)) { sync.SetOnline(false); }
        }
        return Here(() => Answer(seg, q, key));
    }

    public async Task<JsonNode> Send(
        string method, string path, JsonNode? body, string? idempotencyKey = null)
    {
        if (!Mine(path, out var seg, out _))
            return await server.Send(method, path, body, idempotencyKey);
        var offline = OfflineWrite(method, seg, body as JsonObject);
        // A write with no offline form always goes to the server. Offline, it then fails with
        // NeedsInternet instead of being queued.
        if (sync.State.Online || offline is null || !Local.Ready)
        {
            try
            {
                var result = await server.Send(method, path, body, idempotencyKey);
                sync.SetOnline(true);
                AfterWrite(seg, result);
                return result;
            }
            catch (Exception x) when (OfflineSync.Unreachable(x))
            {
                sync.SetOnline(false);
                // Reaching this line means the server was unreachable. Only a write with an
                // offline answer and a ready copy continues below.
                if (offline is null || !Local.Ready) throw NeedsInternet();
            }
        }
        // The null-forgiving operator holds here: every path that reaches this line with a null
        // offline answer has already returned or thrown.
        var made = Here(offline!);
        // a write stays unsynced until the server has it; a preview writes nothing
        if (seg is not (["sales", "invoices", "preview"] or ["purchases", "preview"])) { sync.Recount(); sync.Run(); }
        return made;
    }

    public async Task<JsonNode> SendBytes(string method, string path, byte[] bytes, string contentType)
    {
        try { return await server.SendBytes(method, path, bytes, contentType); }
        catch (Exception x) when (OfflineSync.Unreachable(x))
        {
            sync.SetOnline(false);
            throw NeedsInternet(); // an upload is online-only
        }
    }

    public Task<byte[]> GetBytes(string path) => server.GetBytes(path); // online only

    // ---- routing -------------------------------------------------------------

    /// <summary>Is this our business on this server, and if so what does the path say.</summary>
    private bool Mine(string path, out string[] seg, out Dictionary<string, string> q)
    {
        var prefix = $"businesses/{BusinessId}";
        var cut = path.IndexOf('?', StringComparison.Ordinal);
        var clean = cut < 0 ? path : path[..cut];
        q = [];
        seg = [];
        // The match is on a whole segment, so "businesses/12" does not claim "businesses/123/...".
        if (clean != prefix && !clean.StartsWith(prefix + "/", StringComparison.Ordinal)) return false;
        seg = clean[prefix.Length..].Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (cut >= 0)
            foreach (var pair in path[(cut + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=', StringComparison.Ordinal);
                var key = Uri.UnescapeDataString(eq < 0 ? pair : pair[..eq]);
                // A "+" is read as a space, as in form encoding. A key with an empty or missing
                // value is dropped, so "q=" counts the same as no q.
                var value = eq < 0 ? "" : Uri.UnescapeDataString(pair[(eq + 1)..].Replace('+', ' '));
                if (value.Length > 0) q[key] = value;
            }
        return true;
    }

    /// <summary>An answer out of this till's copy, in the form the server itself would give.</summary>
    private static JsonNode Here(Func<JsonNode?> answer)
    {
        try
        {
            var made = answer() ?? new JsonObject();
            // The answer is copied by serialising and parsing it again, so a caller that edits the
            // result cannot change a node held in the products cache.
            return JsonNode.Parse(made.ToJsonString())!; // nothing shared back to the caller
        }
        catch (ApiException x)
        {
            // On a 422 the message becomes the first field error, which is the one a form would
            // show, and the field map travels along.
            throw new ServerError(x.Status, x.Code,
                x.Fields.Count > 0 && x.Status == 422 ? x.Fields.Values.First() : x.English)
            { Fields = x.Fields };
        }
    }

    /// <summary>
    /// The offline answer for a write to the shop's own routes, or none. Each route is the one the
    /// LocalShop method's own outbox row queues.
    /// </summary>
    private Func<JsonNode?>? OfflineWrite(string method, string[] seg, JsonObject? body)
    {
        if (body is null) return null;
        return (method, seg) switch
        {
            ("POST", ["sales", "invoices", "preview"]) => () => Local.PreviewOffline(body),
            // A replacement invoice or one from a sales order is left to the server.
            ("POST", ["sales", "invoices", var id, "finalize"])
                when body["replacesInvoiceId"] is null && body["salesOrderId"] is null => () => Local.FinalizeOffline(id, body),
            ("POST", ["sales", "invoices", var id, "cancel"]) => () => Local.CancelInvoiceOffline(id, body),
            ("POST", ["sales", "returns", var id]) => () => Local.CreateReturnOffline(id, body),
            ("POST", ["stock", "transfers" or "opening" or "adjustments"]) => () => Local.StockOffline(seg[1], body),
            ("POST", ["offers"]) => () => Local.OfferOffline(null, body),
            ("PATCH", ["offers", var id]) => () => Local.OfferOffline(id, body),
            ("POST", ["parties"]) => () => Local.CreatePartyOffline(body),
            ("PATCH", ["parties", var id]) => () => Local.UpdatePartyOffline(id, body),
            ("PUT" or "DELETE", ["parties", var party, "item-rates", var variant]) => () => Local.SetRateOffline(party, variant,
                method == "PUT", double.TryParse(body["ratePaise"]?.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var rate) ? rate : null),
            ("POST", ["payments", var id]) => () => Local.RecordPaymentOffline(id, body),
            ("POST", ["payments", var id, "reverse"]) => () => Local.ReversePaymentOffline(id, body),
            ("POST", ["purchases", "preview"]) => () => Local.PurchasePreviewOffline(body),
            ("POST", ["purchases", var id]) => () => Local.CreatePurchaseOffline(id, body),
            ("POST", ["purchases", var id, "cancel"]) => () => Local.CancelPurchaseOffline(id, body),
            ("POST", ["expenses", var id]) => () => Local.CreateExpenseOffline(id, body),
            ("POST", ["expenses", var id, "cancel"]) => () => Local.CancelExpenseOffline(id, body),
            ("POST", ["products"]) => () => Local.CreateProductOffline(body),
            ("PATCH", ["products", var id]) => () => Local.UpdateProductOffline(id, body),
            _ => null,
        };
    }

    /// <summary>What the server answered a finalize, or for a party or product, kept in the copy, so it opens here too.</summary>
    private void AfterWrite(string[] seg, JsonNode r)
    {
        try
        {
            // Written into the copy only when a copy exists. A failure to write it leaves the
            // server's answer to the caller untouched.
            if (!Local.Ready) return;
            if (seg is ["sales", "invoices", _, "finalize"] && r["invoice"] is { } invoice)
                Local.Copy.KeepServerInvoice(invoice);
            else if (seg is ["parties"] or ["parties", _] && r["party"] is { } party)
                Local.Copy.KeepParty(party);
            else if (seg is ["products"] or ["products", _] && r["product"] is { } product)
                Local.Copy.KeepServerProduct(product);
        }
        catch (Exception x) when (x is SqliteException or IOException) { /* the answer is kept on the next pull */ }
    }

    /// <summary>
    /// Any other query key is a filter the local stock list does not know, so such a page is cached
    /// whole and replayed instead.
    /// </summary>
    private static bool StockQuery(IReadOnlyDictionary<string, string> q) =>
        q.Keys.All(k => k is "q" or "limit" or "cursor" or "filter" or "branchId");

    /// <summary>The bill list's filters the copy knows; any other (rx, mode) takes the kept page, as for /stock.</summary>
    private static bool InvoiceQuery(IReadOnlyDictionary<string, string> q) =>
        q.Keys.All(k => k is "q" or "status" or "limit" or "cursor" or "from" or "to" or "partyId");

    /// <summary>Answered from this till's copy only when the copy is all there is: the reads that take no kept page.</summary>
    private static bool LocalAnswers(string[] seg, IReadOnlyDictionary<string, string> q) =>
        seg is ["stock"] && StockQuery(q) || seg is ["sales", "invoices"] && InvoiceQuery(q)
            || seg is ["stock", "salts", "medicines"] or ["parties"] or ["parties", _] or ["parties", _, "item-rates"] or ["products", _];

    private JsonNode Answer(string[] seg, IReadOnlyDictionary<string, string> q, string key)
    {
        if (Local.Ready)
        {
            switch (seg)
            {
                case ["stock"] when StockQuery(q):
                    return StockLines(q);
                case ["stock", "salts", "medicines"] when q.TryGetValue("salt", out var salt):
                    return SaltLines(salt, q.GetValueOrDefault("branchId"));
                case []:
                    return Local.Detail();
                // The pattern matches any third segment, but "preview" is a write route and is
                // never read as an invoice id.
                case ["sales", "invoices", _] when seg[2] is var id and not "preview":
                    // An invoice the copy does not have can still be answered from a page kept
                    // while online.
                    try { return Local.Invoice(id); }
                    catch (ApiException) when (Kept(key) is { } yes) { return yes; }
                case ["sales", "invoices"] when InvoiceQuery(q):
                    return Local.Invoices(q);
                case ["parties"]:
                    return Local.Parties(q);
                case ["parties", var id]:
                    return Local.Party(id);
                case ["parties", var id, "item-rates"]:
                    return Local.PartyRates(id);
                case ["products", var id]:
                    return Local.Product(id);
                // The rest take the page kept while online.
                case ["stock", "summary"]:
                    // Counted off the copy; what it can't count (units, expiring) stays as kept.
                    var summary = Local.StockSummary(q);
                    foreach (var (k, v) in Kept(key)?.AsObject() ?? []) summary.TryAdd(k, v?.DeepClone());
                    return summary;
                case ["stock", "variants", var id]:
                    return Local.StockCard(id, Kept(key));
                case ["dues"]:
                    return Local.Dues(Kept(key), q);
                case ["sales", "returns"]:
                    return Local.ReturnsList(Kept(key));
                case ["sales", "returns", var id]:
                    return Local.CreditNote(id, Kept(key))!;
                case ["payments"]:
                    return Local.PaymentsList(Kept(key), q);
                case ["payments", var id]:
                    return Local.Payment(id, Kept(key))!;
                case ["expenses"]:
                    return Local.ExpensesList(Kept(key), q);
                case ["purchases"]:
                    return Local.PurchasesList(Kept(key));
                case ["purchases", var id] when id is not "report":
                    return Local.Purchase(id, Kept(key));
                case ["reports", "sales"]:
                    return Local.SalesReport(Kept(key), q);
                case ["document-series"]:
                    return Local.SeriesList(Kept(key));
                case ["categories"]:
                    return Local.Categories(Kept(key));
            }
        }
        // The order is exact kept page, then a nearby kept page, then failure.
        return Kept(key) ?? KeptNear(key, q) ?? throw NeedsInternet();
    }

    /// <summary>The stock screen's lines off this copy, the products going in once.</summary>
    private JsonObject StockLines(IReadOnlyDictionary<string, string> q)
    {
        var page = Local.StockList(q);
        var products = Products();
        foreach (var n in page["items"]!.AsArray()) Fill(n!.AsObject(), products);
        return page;
    }

    /// <summary>
    /// A salt's medicine page off this copy: every line of that salt, in the form the server gives.
    /// </summary>
    private JsonObject SaltLines(string salt, string? branchId)
    {
        var wanted = SaltKey(salt);
        var products = Products();
        var matches = new JsonArray();
        string? cursor = null;
        do
        {
            // All pages are walked because the salt lives on the product, not on the stock line,
            // so the filter cannot be pushed into the query.
            var q = new Dictionary<string, string> { ["limit"] = "100" };
            if (!string.IsNullOrEmpty(branchId)) q["branchId"] = branchId;
            if (cursor != null) q["cursor"] = cursor;
            var page = Local.StockList(q);
            foreach (var node in page["items"]!.AsArray())
            {
                var line = node!.AsObject();
                var product = Fill(line, products);
                var lineSalt = (string?)product?["details"]?["custom"]?["salt"];
                // Lines whose product has no salt are skipped, never matched to an empty key.
                if (string.IsNullOrWhiteSpace(lineSalt) || SaltKey(lineSalt) != wanted) continue;
                line["form"] = product?["details"]?["custom"]?["form"]?.DeepClone();
                line["category"] = product?["category"]?["name"]?.DeepClone();
                matches.Add(line.DeepClone());
            }
            cursor = (string?)page["nextCursor"];
        } while (cursor != null);
        return new JsonObject { ["items"] = matches };
    }

    /// <summary>Two words or ten, upper case or not, are one salt.</summary>
    public static string SaltKey(string salt) =>
        string.Join(' ', salt.Trim().Split(null as char[], StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();

    /// <summary>This business's products off the copy, read once until a sale changes them.</summary>
    private Dictionary<string, JsonNode> Products()
    {
        var at = Db.Writes;
        // The cache is keyed by the database's write count, so any write to the copy, such as a
        // sale, a pull or a kept batch, forces a rebuild on the next read. With no write in
        // between, repeated stock pages reuse one parse of every product.
        if (_products is { } cached && cached.writes == at) return cached.products;
        var built = Db.Read(t => t.Rows("SELECT id, doc FROM products", r =>
            (Id: r.GetString(0), Doc: JsonNode.Parse(r.GetString(1))!))).ToDictionary(x => x.Id, x => x.Doc);
        _products = (at, built);
        return built;
    }

    /// <summary>Whatever the answer has no memory of, out of the product it stands for — the salt too.</summary>
    private JsonNode? Fill(JsonObject line, Dictionary<string, JsonNode> products)
    {
        var productId = (string?)line["productId"];
        var variantId = (string?)line["variantId"];
        var product = productId is null ? null : products.GetValueOrDefault(productId);
        var variant = product?["variants"]?.AsArray()
            .FirstOrDefault(v => (string?)v?["id"] == variantId);
        line["altUnit"] = product?["altUnit"]?.DeepClone();
        line["altUnitFactor"] = product?["altUnitFactor"]?.DeepClone();
        line["wholesalePricePaise"] = variant?["wholesalePricePaise"]?.DeepClone();
        line["brand"] = product?["brand"]?.DeepClone();
        line["rack"] = product?["rack"]?.DeepClone();
        line["custom"] = product?["details"]?["custom"]?.DeepClone();
        var batch = variantId is null ? null : Kept("batch:" + variantId);
        line["firstBatch"] = batch?["firstBatch"]?.DeepClone();
        // With no count kept, a known first batch counts as one batch and none as zero.
        // KeepBatches applies the same rule.
        line["batches"] = batch?["batches"]?.DeepClone() ?? (batch?["firstBatch"] is null ? 0 : 1);
        return product;
    }

    /// <summary>Whatever a stock page has on record for a line this copy has none of.</summary>
    private void KeepBatches(JsonNode answer)
    {
        try
        {
            // Lines without a variant are skipped, because the batch key is the variant id.
            var lines = answer["items"]?.AsArray().Where(l => (string?)l?["variantId"] is not null).ToList() ?? [];
            if (lines.Count == 0) return;
            var at = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
            Db.Write(t =>
            {
                foreach (var line in lines)
                {
                    var kept = new JsonObject
                    {
                        ["firstBatch"] = line["firstBatch"]?.DeepClone(),
                        ["batches"] = line["batches"]?.DeepClone() ?? (line["firstBatch"] is null ? 0 : 1),
                    };
                    t.Exec("""
                        INSERT INTO cache (key, value, at) VALUES ($1, $2, $3)
                        ON CONFLICT (key) DO UPDATE SET value = excluded.value, at = excluded.at
                        """, "batch:" + (string)line["variantId"]!, kept.ToJsonString(), at);
                }
            });
        }
        catch (Exception x) when (x is SqliteException or IOException) { /* the page itself was answered */ }
    }

    /// <summary>
    /// Every batch one page at a time, at most once in six hours; when the server
    /// cannot be reached the till forgets it tried, so the next call walks the pages again.
    /// </summary>
    public async Task KeepAllBatches(Func<DateTimeOffset>? now = null)
    {
        now ??= () => DateTimeOffset.UtcNow;
        var at = now();
        // A stamp younger than six hours means the walk is skipped. For example, a stamp at 09:00
        // means no walk happens before 15:00.
        if (Db.Read(t => t.Kv("batchesAt")) is JsonValue v && v.TryGetValue<long>(out var stamp)
            && at - DateTimeOffset.FromUnixTimeMilliseconds(stamp) < TimeSpan.FromHours(6)) return;
        // The stamp is written before the walk so that a second call during the walk returns
        // early.
        Db.Write(t => t.PutKv("batchesAt", at.ToUnixTimeMilliseconds()));
        string? cursor = null;
        try
        {
            // a ceiling, not a condition: a server that would not end would fill the disk
            for (var pages = 0; pages < 200; pages++)
            {
                var page = await server.Get(ShopServer.Path(BusinessId, "/stock", ("limit", "100"), ("cursor", cursor)));
                KeepBatches(page);
                cursor = (string?)page["nextCursor"];
                if (cursor is null) break;
            }
        }
        catch (Exception x) when (OfflineSync.Unreachable(x)) { Db.Write(t => t.PutKv("batchesAt", null)); }
        catch (ServerError) { }
    }

    private void Keep(string key, JsonNode value)
    {
        try
        {
            Db.Write(t => t.Exec("""
                INSERT INTO cache (key, value, at) VALUES ($1, $2, $3)
                ON CONFLICT (key) DO UPDATE SET value = excluded.value, at = excluded.at
                """, key, value.ToJsonString(), DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture)));
        }
        catch (Exception x) when (x is SqliteException or IOException) { /* the page itself was answered */ }
    }

    private JsonNode? Kept(string key)
    {
        var row = Db.Read(t => t.Scalar("SELECT value FROM cache WHERE key = $1", key)) as string;
        return row is null ? null : JsonNode.Parse(row);
    }

    /// <summary>A list with no kept copy of its own still has the copies it was pulled from.</summary>
    private JsonNode? KeptNear(string key, IReadOnlyDictionary<string, string> q)
    {
        // A date-bounded list must not be answered with some other range's rows, so it gets no
        // near match.
        if (q.ContainsKey("from") || q.ContainsKey("to") || q.ContainsKey("date")) return null;
        var path = key.Split('?')[0];
        // Another kept page of the same path, with any query, stands in, and the newest one is
        // chosen. The "?" keeps "stock" from matching "stockx".
        var row = Db.Read(t => t.Scalar(
            "SELECT value FROM cache WHERE key = $1 OR substr(key, 1, $2) = $3 ORDER BY at DESC LIMIT 1",
            path, path.Length + 1, path + "?")) as string;
        return row is null ? null : JsonNode.Parse(row);
    }
}

/// <summary>What the header shows the staff.</summary>
/// <param name="Ready">This till has a copy it can sell from.</param>
/// <param name="Pending">Sales kept here the server has not seen yet.</param>
/// <param name="Failed">Of those, the server said no to.</param>
/// <param name="LastSync">The last time the server was reached, or never.</param>
/// <param name="Error">Why the last pull failed, if it did.</param>
public sealed record OfflineState(
    bool Online,
    bool Ready,
    int Pending,
    int Failed,
    DateTimeOffset? LastSync,
    string? Error)
{
    public static OfflineState Start { get; } = new(true, false, 0, 0, null, null);
}
