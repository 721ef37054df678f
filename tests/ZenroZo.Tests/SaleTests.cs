/*
 * Drives one whole sale through the desktop's API wrapper while the fake server is down. The fake
 * Server's pull gains a tablet product and its stock, and OfflineSync copies that into a ShopCopy
 * over a temporary ShopDb. ShopServer over OfflineServer then answers the search, preview,
 * finalize and read calls from that copy. BillRules builds the lines and the sale body the way the
 * counter does. The test checks the priced preview, the saved invoice's lines, payments and notes,
 * the stock left and the bills list. The sync must run before server.Down is set, or the local
 * copy would lack the new product.
 */
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Offline;
using ZenroZo.Application;
using ZenroZo.Desktop.Bills;
using ZenroZo.Infrastructure.Offline;
using static ZenroZo.Tests.LocalShopTests;

namespace ZenroZo.Tests;

/// <summary>The till's job end to end as the program joins it: the counter's rules over OfflineServer with the server gone.</summary>
public sealed class SaleTests : IDisposable
{
    /// <summary>
    /// Variant id of the added tablet; both the product JSON and the stock row use it, so the stock
    /// joins that variant.
    /// </summary>
    private const string Dolo = "44444444-4444-4444-8444-444444444444";
    /// <summary>
    /// A fresh database file for each test instance, removed again by Dispose.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"zenrozo-{Guid.NewGuid()}.db");

    public void Dispose() => ShopDb.Delete(_file);

    [Fact]
    public async Task A_bill_found_priced_and_saved_offline_reads_back_as_the_counter_made_it()
    {
        var server = new Server();
        // A tablet sold by the strip of 10 beside the loose pieces the fake server already pulls.
        server.Pull = p =>
        {
            p["products"]!.AsArray().Add(J($$"""
                { 'id': '55555555-5555-4555-8555-555555555555', 'name': 'Dolo 650', 'active': true, 'trackStock': true,
                  'hsnCode': '3004', 'gstRateBp': 1200, 'cessRateBp': 0, 'priceIncludesTax': true, 'baseUnit': 'TBS',
                  'altUnit': 'PAC', 'altUnitFactor': '10', 'rack': 'A2', 'details': { 'custom': { 'salt': 'Paracetamol' } },
                  'variants': [ { 'id': '{{Dolo}}', 'label': '', 'active': true, 'salePricePaise': 300, 'mrpPaise': 350 } ] }
                """));
            // Forty pieces in the base unit for the test branch; selling two strips of 10 leaves
            // the 20.000 checked near the end.
            p["stock"]!.AsArray().Add(J($"{{ 'branchId': '{Branch}', 'variantId': '{Dolo}', 'qty': '40' }}"));
        };
        var copy = new ShopCopy(new ShopDb(_file), "b1");
        var sync = new OfflineSync(copy, server);
        // Pulls while the server still answers; from here on only the local copy can serve the
        // calls.
        await sync.Run(pull: true);
        var api = new ShopServer(new OfflineServer(server, new LocalShop(copy), sync), "b1");
        server.Down = true;

        // Returns the first search hit, which is the item BillRules.Add takes.
        async Task<JsonNode> Hit(string q) => (await api.Get("/stock", ("q", q), ("limit", "8")))["items"]![0]!;
        var lines = new List<BillLine>();
        // The same variant is added twice; the asserts show it raises the first line's quantity to
        // 2 and adds no second line, so "para" becomes lines[1].
        BillRules.Add(lines, await Hit("dolo"));
        BillRules.Add(lines, await Hit("dolo"));
        BillRules.Add(lines, await Hit("para"));
        lines[1].Qty = "3";
        lines[1].Discount = "10";
        // The tablet has an alternate unit, so its line starts by the strip; the rack and the
        // custom salt come from the product.
        Assert.Equal((true, "2", "A2", "Paracetamol"), (lines[0].ByStrip, lines[0].Qty, lines[0].Rack, (string?)lines[0].Custom?["salt"]));
        Assert.True(BillRules.LinesOk(lines));

        // The doctor's note is saved as "Doctor: Dr Rao"; a null note becomes an empty string.
        JsonObject Body(Split paid, long expected) =>
            BillRules.SaleBody(Branch, lines, "Ramesh", "9876543210", BillRules.Note("Dr Rao", false, "", "") ?? "", paid, expected);
        // The preview is sent with an all-cash split of 0 and an expected total of 0, only to read
        // back the priced total.
        var preview = await api.Post("/sales/invoices/preview", Body(BillRules.AllIn("cash", 0), 0));
        var total = (long)preview["bill"]!["totalPaise"]!;
        // Two strips at 10 × ₹3, three pieces at ₹20 less 10%.
        Assert.Equal(6000 + 5400, total);
        Assert.Equal([6000L, 5400L], preview["lines"]!.AsArray().Select(l => (long)l!["lineTotalPaise"]!));

        // ₹100 (10000 paise) goes to UPI and the rest of the total to cash, as the payments assert
        // shows.
        var paid = BillRules.SplitOf("", "100", "", total)!;
        var id = Guid.NewGuid().ToString();
        // The same client-made id goes both in the path and as the call's last argument.
        var made = await api.Post($"/sales/invoices/{id}/finalize", Body(paid, total), id);
        Assert.Empty(made["warnings"]!.AsArray());
        var inv = (await api.Get($"/sales/invoices/{(string)made["invoice"]!["id"]!}"))["invoice"]!;

        // Two PAC strips are kept as 20.000 base units at 3000 paise a strip, and the 10% discount
        // is stored as 1000 basis points.
        Assert.Equal([("PAC", "2.000", "20.000", 3000L, 0L), ("PCS", "3.000", "3.000", 2000L, 1000L)],
            inv["lines"]!.AsArray().Select(l => ((string)l!["unit"]!, (string)l["qty"]!, (string)l["baseQty"]!, (long)l["ratePaise"]!, (long)l["discountBp"]!)));
        // discountPaise 600 is 10% of the 6000 paise before the pieces' discount.
        Assert.Equal((total, 600L, total, "Ramesh", "Doctor: Dr Rao"), ((long)inv["totalPaise"]!, (long)inv["discountPaise"]!,
            (long)inv["paidPaise"]!, (string?)inv["partySnapshot"]!["name"], (string?)inv["notes"]));
        Assert.Equal([("cash", total - 10000), ("upi", 10000L)],
            inv["payments"]!.AsArray().Select(p => ((string)p!["mode"]!, (long)p["amountPaise"]!)));
        // 40 − 20 = 20 left after the sale.
        Assert.Equal("20.000", (string?)(await Hit("dolo"))["qty"]);
        // The bill lists show its items and how it was paid.
        var row = (await api.Get("/sales/invoices"))["items"]![0]!;
        Assert.Equal((2L, "cash upi"), ((long)row["items"]!, string.Join(' ', row["modes"]!.AsArray().Select(m => (string?)m))));
    }
}
