/*
 * These tests check the shop's copy kept on this PC. The nested Server plays the backend, and
 * OfflineSync pulls into a ShopCopy stored in a temporary ShopDb file. LocalShop, with a fixed
 * clock, answers from that copy. Writes made while the network is down go into the copy's outbox
 * as rows with a kind, a path and a key. The next sync sends them and empties the outbox. Pulled()
 * is the setup that every test runs first.
 */
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Api;
using Pelvolio.Desktop.Offline;
using ZenroZo.Application;
using ZenroZo.Desktop.Items;
using ZenroZo.Infrastructure.Offline;

namespace ZenroZo.Tests;

/// <summary>The shop's books on this PC: pulled from a server the test plays, used with it gone, sent back.</summary>
public sealed class LocalShopTests : IDisposable
{
    /// <summary>
    /// These ids recur in the pull, the series and Sale, so the sale bodies match the pulled copy.
    /// </summary>
    internal const string Branch = "11111111-1111-4111-8111-111111111111";
    internal const string Variant = "22222222-2222-4222-8222-222222222222";
    /// <summary>
    /// The fixed clock given to LocalShop.
    /// </summary>
    internal static readonly DateTimeOffset Now = new(2026, 6, 15, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own database file,
    /// and Dispose deletes it.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"zenrozo-{Guid.NewGuid()}.db");

    public void Dispose() => ShopDb.Delete(_file);

    internal static JsonNode J(string json) => JsonNode.Parse(json.Replace('\'', '"'))!;

    /// <summary>Serves the detail, the device, the pull and any of Pages; while Down, every call fails as with no network.</summary>
    internal sealed class Server : IServer
    {
        /// <summary>
        /// Setting Down partway through a test makes every call throw HttpRequestException, as a
        /// lost network would.
        /// </summary>
        public bool Down;
        /// <summary>
        /// The owner holds sales.finalize and the plan is active. The refusal test edits the detail
        /// stored in the copy, not this one.
        /// </summary>
        public JsonNode Detail = J($$"""
            { 'business': { 'id': 'b1', 'name': 'Shree Medicals', 'businessType': 'pharmacy', 'gstType': 'regular', 'stateCode': '27', 'settings': {} },
              'me': { 'role': 'owner', 'permissions': ['sales.finalize', 'sales.view', 'stock.view', 'stock.adjust', 'product.manage'], 'allBranches': true, 'branchIds': [] },
              'branches': [ { 'id': '{{Branch}}', 'name': 'Main', 'active': true, 'isDefault': true } ],
              'plan': { 'status': 'active' } }
            """);
        public List<(string Method, string Path, JsonNode Body, string? Key)> Sent { get; } = [];
        public Dictionary<string, JsonNode> Pages { get; } = [];
        /// <summary>Changes the pull before it is served, for a test that needs more in the copy.</summary>
        public Action<JsonObject>? Pull;

        /// <summary>
        /// The next number 41 with the prefix PC1/ is why the first offline invoice is PC1/41.
        /// </summary>
        public readonly JsonNode Series = J($"[{{ 'id': 's1', 'branchId': '{Branch}', 'docType': 'sales_invoice', 'financialYear': '2026-27', 'prefix': 'PC1/', 'nextNumber': 41 }}]");

        public Task<JsonNode> Get(string path)
        {
            if (Down) throw new HttpRequestException("no network");
            if (path == "businesses/b1") return Task.FromResult(Detail.DeepClone());
            if (Pages.TryGetValue(path, out var page)) return Task.FromResult(page.DeepClone());
            // Any GET that is neither the detail, a page nor the pull fails the test here.
            Assert.StartsWith("businesses/b1/sync/pull?", path);
            // The pull is the detail plus the copy's data: one product whose single variant sells
            // for 2000 paise, 10 in stock at the branch, and a full pull.
            var pull = Detail.DeepClone().AsObject();
            foreach (var (k, v) in J($$"""
                { 'shops': { '{{Branch}}': { 'name': 'Shree Medicals', 'gstin': '27ABCDE1234F1Z5' } }, 'offers': [], 'series': {{Series.ToJsonString()}},
                  'products': [ { 'id': '33333333-3333-4333-8333-333333333333', 'name': 'Paracetamol 500', 'active': true, 'trackStock': true,
                    'hsnCode': '3004', 'gstRateBp': 1200, 'cessRateBp': 0, 'priceIncludesTax': true, 'baseUnit': 'PCS',
                    'variants': [ { 'id': '{{Variant}}', 'label': '', 'active': true, 'salePricePaise': 2000, 'mrpPaise': 2500 } ] } ],
                  'stock': [ { 'branchId': '{{Branch}}', 'variantId': '{{Variant}}', 'qty': '10' } ],
                  'parties': [], 'partyRates': [], 'full': true, 'invoices': [], 'serverTime': '2026-06-15T09:00:00.000Z' }
                """).AsObject().ToList())
                pull[k] = v?.DeepClone();
            // This runs after the merge, so a test can overwrite any key of the pull.
            Pull?.Invoke(pull);
            return Task.FromResult<JsonNode>(pull);
        }

        public Task<JsonNode> Send(string method, string path, JsonNode body, string? idempotencyKey = null)
        {
            if (Down) throw new HttpRequestException("no network");
            Sent.Add((method, path, body.DeepClone(), idempotencyKey));
            // Device registration answers with device d1 and the series, which the sync keeps.
            // Every other send gets an empty object.
            return Task.FromResult<JsonNode>(path.Contains("/sync/devices/")
                ? new JsonObject { ["device"] = J($"{{ 'id': 'd1', 'code': 1, 'kind': 'pc', 'name': 'ZenroZo PC', 'branchId': '{Branch}' }}"), ["series"] = Series.DeepClone() }
                : new JsonObject());
        }
    }

    /// <summary>A copy pulled from the server the way the program opens a shop.</summary>
    private async Task<(Server Server, ShopCopy Copy, OfflineSync Sync, LocalShop Shop)> Pulled()
    {
        var server = new Server();
        var copy = new ShopCopy(new ShopDb(_file), "b1");
        var sync = new OfflineSync(copy, server);
        // Pulling on open has to finish without an error and leave the copy ready before LocalShop
        // is built on it.
        await sync.Run(pull: true);
        Assert.Null(sync.State.Error);
        Assert.True(copy.Ready);
        return (server, copy, sync, new LocalShop(copy, () => Now));
    }

    /// <summary>
    /// The quantity is in the base unit. Payment is all cash, for the expected total, or 0 when no
    /// total is given.
    /// </summary>
    internal static JsonObject Sale(string qty, long? expected = null) => new()
    {
        ["branchId"] = Branch, ["priceTier"] = "retail",
        ["lines"] = new JsonArray(new JsonObject { ["variantId"] = Variant, ["qty"] = qty, ["unit"] = "base" }),
        ["expectedTotalPaise"] = expected,
        ["payments"] = new JsonArray(new JsonObject { ["mode"] = "cash", ["amountPaise"] = expected ?? 0 }),
    };

    private static string Qty(JsonNode page) => (string)page["items"]![0]!["qty"]!;

    [Fact]
    public async Task Sale_made_offline_is_numbered_from_the_device_series_and_sent_at_the_next_sync()
    {
        var (server, copy, sync, shop) = await Pulled();
        // OfflineServer wraps the test Server, the local shop and the sync. When the network is
        // down, calls are answered from the copy.
        var offline = new OfflineServer(server, shop, sync);
        server.Down = true;

        var preview = await offline.Send("POST", "businesses/b1/sales/invoices/preview", Sale("2"));
        var total = (long)preview["bill"]!["totalPaise"]!;
        // 2 × 2000 = 4000. Prices include the 12% tax, so nothing is added on top.
        Assert.Equal(4000, total);
        var id = Guid.NewGuid().ToString();
        var made = await offline.Send("POST", $"businesses/b1/sales/invoices/{id}/finalize", Sale("2", total));
        // The checks wait for the sync's current run to settle first.
        await sync.Current;

        Assert.Equal("PC1/41", (string?)made["invoice"]!["invoiceNo"]);
        Assert.True((bool?)made["invoice"]!["offline"]);
        Assert.Equal("Shree Medicals", (string?)made["invoice"]!["shop"]!["name"]);
        // 10 − 2 leaves 8, written with three decimals.
        Assert.Equal("8.000", Qty(await offline.Get("businesses/b1/stock")));
        var row = Assert.Single(copy.Outbox());
        // The outbox path has a leading slash, and the path that is sent has none.
        Assert.Equal(("invoice", $"/businesses/b1/sync/invoices/{id}"), (row.Kind, row.Path));

        server.Down = false;
        await sync.Run();
        var sent = Assert.Single(server.Sent, s => s.Path.Contains("/sync/invoices/"));
        // The outbox row's key goes out as the idempotency key.
        Assert.Equal(("POST", $"businesses/b1/sync/invoices/{id}", row.Key), (sent.Method, sent.Path, sent.Key));
        // The sequence number comes from the series and the device id from registration.
        Assert.Equal(41, (int)sent.Body["invoiceSeq"]!);
        Assert.Equal("d1", (string?)sent.Body["deviceId"]);
        Assert.Empty(copy.Outbox());
    }

    [Fact]
    public async Task Sale_is_refused_on_a_changed_total_short_stock_a_missing_permission_and_a_readonly_plan()
    {
        var (_, copy, _, shop) = await Pulled();
        var id = Guid.NewGuid().ToString();

        // The expected 3900 does not match the recomputed 4000, so the sale is refused with 409,
        // and its details carry the bill as recomputed.
        var changed = Assert.Throws<ApiException>(() => shop.FinalizeOffline(id, Sale("2", 3900)));
        Assert.Equal(409, changed.Status);
        Assert.Equal(4000, (long)((JsonObject)changed.Details!)["bill"]!["totalPaise"]!);

        // Taking the total from a preview means only the stock check can fail. 50 is more than the
        // 10 in stock, so it fails with 422.
        var big = (long)shop.PreviewOffline(Sale("50"))["bill"]!["totalPaise"]!;
        var shortStock = Assert.Throws<ApiException>(() => shop.FinalizeOffline(id, Sale("50", big)));
        Assert.Equal(422, shortStock.Status);
        Assert.Equal("Only 10 PCS in stock", shortStock.Fields["lines.0.qty"]);

        // The stored detail is rewritten in one write, and LocalShop's next call reads the changed
        // detail from the copy.
        void Detail(Action<JsonNode> change) => copy.Db.Write(t =>
        {
            var d = t.Kv("detail")!;
            change(d);
            t.PutKv("detail", d);
        });
        Detail(d => d["plan"]!["status"] = "readonly");
        Assert.Equal(402, Assert.Throws<ApiException>(() => shop.FinalizeOffline(id, Sale("2", 4000))).Status);
        // The plan is still readonly here, so the 403 shows that the permission is checked before
        // the plan.
        Detail(d => d["me"]!["permissions"] = new JsonArray("sales.view"));
        Assert.Equal(403, Assert.Throws<ApiException>(() => shop.FinalizeOffline(id, Sale("2", 4000))).Status);
        // None of the refused sales left an outbox row.
        Assert.Empty(copy.Outbox());
    }

    [Fact]
    public async Task Product_made_offline_keeps_its_opening_stock_and_is_sent_at_the_next_sync()
    {
        var (server, copy, sync, shop) = await Pulled();
        // The body has no id, and the copy gives the product one.
        var made = shop.CreateProductOffline(J("""
            { 'name': 'Cough Syrup', 'hsnCode': '3004', 'gstRateBp': 1200, 'baseUnit': 'BTL',
              'variants': [ { 'salePricePaise': 9000, 'mrpPaise': 9500 } ], 'openingQty': ['5'] }
            """).AsObject());
        var id = (string)made["product"]!["id"]!;

        // The opening quantity "5" shows up as stock "5.000".
        Assert.Equal("5.000", (string?)shop.Product(id)["product"]!["variants"]![0]!["stockQty"]);
        var row = Assert.Single(copy.Outbox());
        Assert.Equal(("product", "/businesses/b1/products"), (row.Kind, row.Path));

        await sync.Run(pull: true);
        // The product is sent under the id the copy gave it.
        Assert.Equal(id, (string?)Assert.Single(server.Sent, s => s.Path == "businesses/b1/products").Body["id"]);
        Assert.Empty(copy.Outbox());
        // Not on the server's list yet, the product stays in the copy after the pull.
        Assert.Equal(id, (string?)shop.Product(id)["product"]!["id"]);
    }

    [Fact]
    public async Task Stock_counted_offline_moves_the_stock_to_the_count()
    {
        var (_, copy, _, shop) = await Pulled();
        // A count sets the stock to 7 rather than taking 7 away.
        shop.StockOffline("adjustments", J($"{{ 'branchId': '{Branch}', 'mode': 'count', 'reason': 'count', 'lines': [ {{ 'variantId': '{Variant}', 'qty': '7' }} ] }}").AsObject());

        Assert.Equal("7.000", Qty(shop.StockList(new Dictionary<string, string>())));
        var row = Assert.Single(copy.Outbox());
        Assert.Equal("/businesses/b1/stock/adjustments", row.Path);
    }

    [Fact]
    public async Task A_stock_line_in_the_backup_reads_back_with_every_column_the_import_needs()
    {
        var (_, _, _, shop) = await Pulled();
        // StockRow turns a stock item into column and value pairs. Here they are written as a
        // header row and a value row and read back by the import.
        var row = ItemActions.StockRow(shop.StockList(new Dictionary<string, string>())["items"]![0]!);
        var read = ImportRules.ReadSheet([[.. row.Select(c => c.Key)], [.. row.Select(c => c.Value?.ToString() ?? "")]]).Rows[0];

        // gstRateBp 1200 is read back as "12".
        Assert.Equal("12", read["gst"]);
        // Columns whose labels end in '*' are the required ones, and the backup row must carry
        // every one of them.
        Assert.Empty(ImportRules.Columns.Where(c => c.Label.EndsWith('*') && !read.ContainsKey(c.Key)).Select(c => c.Key));
    }
}
