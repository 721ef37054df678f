/*
 * Drives OfflineServer over the fake Server, a ShopCopy kept in a temp database file, and an
 * OfflineSync bound to both. Most tests pull the copy while the server answers. Then they set
 * Server.Down so calls fall through to LocalShop, and check what comes back offline and what the
 * next sync pushes. Pages the server answered while it was up are kept by OfflineServer and given
 * back offline, merged with what the copy knows. The last test builds the same pieces by hand, so
 * it can store an invoice in the copy before OfflineServer exists.
 */
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Offline;
using ZenroZo.Application;
using ZenroZo.Desktop.Purchase;
using ZenroZo.Infrastructure.Offline;
using static ZenroZo.Tests.LocalShopTests;

namespace ZenroZo.Tests;

/// <summary>The shop's routes through OfflineServer: answered by the server while it is there, by LocalShop when it is gone.</summary>
public sealed class OfflineRoutesTests : IDisposable
{
    /// <summary>
    /// A fresh Guid in the name gives each test instance its own database, so tests that run side
    /// by side never share a copy; Dispose removes it through ShopDb.Delete.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"zenrozo-{Guid.NewGuid()}.db");

    public void Dispose() => ShopDb.Delete(_file);

    /// <summary>
    /// The permissions are added to the server's "me" detail before the pull runs, so whatever the
    /// pull takes from that detail already holds them. The Ready check stops a test from going on
    /// against a copy the pull did not fill.
    /// </summary>
    private async Task<(Server Server, ShopCopy Copy, OfflineSync Sync, OfflineServer Offline)> Pulled()
    {
        var server = new Server();
        foreach (var p in new[] { "party.view", "party.manage", "payment.create", "party.balance.manage", "purchase.manage" })
            server.Detail["me"]!["permissions"]!.AsArray().Add(p);
        var copy = new ShopCopy(new ShopDb(_file), "b1");
        var sync = new OfflineSync(copy, server);
        await sync.Run(pull: true);
        Assert.True(copy.Ready);
        return (server, copy, sync, new OfflineServer(server, new LocalShop(copy), sync));
    }

    /// <summary>
    /// Returns the id found under "party" in the response. The 50000 paise opening balance is the
    /// udhaar that the dues and payment tests start from.
    /// </summary>
    private static async Task<string> Customer(OfflineServer offline) =>
        (string)(await offline.Send("POST", "businesses/b1/parties",
            J("{ 'name': 'Ramesh Kumar', 'phone': '9876543210', 'openingBalancePaise': 50000 }")))["party"]!["id"]!;

    [Fact]
    public async Task Customer_added_offline_shows_in_the_parties_and_the_dues_and_goes_to_the_server_at_the_next_sync()
    {
        var (server, copy, sync, offline) = await Pulled();
        // With Down set, the fake server stops answering, so the customer below is made by
        // LocalShop in the copy.
        server.Down = true;
        var id = await Customer(offline);
        // Awaiting Current lets any sync run that is under way finish before the assertions read
        // the copy.
        await sync.Current;

        var listed = Assert.Single((await offline.Get("businesses/b1/parties?kind=customer"))["items"]!.AsArray())!;
        Assert.Equal(id, (string?)listed["id"]);
        var due = Assert.Single((await offline.Get("businesses/b1/dues?kind=customer"))["items"]!.AsArray())!;
        // The opening balance alone makes the due: 50000 paise against the new party's id.
        Assert.Equal((id, 50000L), ((string?)due["partyId"], (long)due["duePaise"]!));

        server.Down = false;
        // Back online, Run pushes the outbox. The server gets the party post carrying the id made
        // offline, and the outbox is left empty.
        await sync.Run();
        Assert.Equal(id, (string?)Assert.Single(server.Sent, s => s.Path == "businesses/b1/parties").Body["id"]);
        Assert.Empty(copy.Outbox());
    }

    [Fact]
    public async Task Payment_in_offline_lowers_the_udhaar_and_pages_kept_online_are_given_back()
    {
        var (server, _, sync, offline) = await Pulled();
        // Both pages are fetched below while the server is up, so OfflineServer keeps them for the
        // offline reads and for the reversal later.
        server.Pages["businesses/b1/payments"] = J("{ 'items': [ { 'id': 'p0', 'amountPaise': 100 } ], 'nextCursor': null }");
        server.Pages["businesses/b1/payments/p0"] = J("{ 'payment': { 'id': 'p0', 'direction': 'in', 'amountPaise': 100, 'status': 'posted' } }");
        await offline.Get("businesses/b1/payments");
        await offline.Get("businesses/b1/payments/p0");
        server.Down = true;
        var party = await Customer(offline);
        var pay = Guid.NewGuid().ToString();
        await offline.Send("POST", $"businesses/b1/payments/{pay}",
            J($"{{ 'direction': 'in', 'partyId': '{party}', 'branchId': '{Branch}', 'mode': 'cash', 'amountPaise': 20000 }}"));
        await sync.Current;

        // Worked number: an opening balance of 50000 less a 20000 payment in leaves 30000, both on
        // the party and in the dues total.
        Assert.Equal(30000, (long)(await offline.Get($"businesses/b1/parties/{party}"))["party"]!["balancePaise"]!);
        Assert.Equal(30000, (long)(await offline.Get("businesses/b1/dues?kind=customer"))["totalPaise"]!);
        // The payment made offline is listed first, ahead of p0 from the page kept online.
        Assert.Equal([pay, "p0"], (await offline.Get("businesses/b1/payments"))["items"]!.AsArray().Select(p => (string?)p!["id"]));
        // the reversal finds the payment's page kept while online
        var undone = await offline.Send("POST", "businesses/b1/payments/p0/reverse", J("{ 'reason': 'entered twice' }"));
        Assert.Equal("reversed", (string?)undone["payment"]!["status"]);
    }

    [Fact]
    public async Task Udhaar_bills_listed_online_stay_under_the_party_in_the_dues_offline()
    {
        var (server, _, _, offline) = await Pulled();
        // A fixed party id lets the party posted offline match the partyId in the dues page kept
        // online.
        const string party = "66666666-6666-4666-8666-666666666666", path = "businesses/b1/dues?kind=customer&bills=1";
        server.Pages[path] = J($"{{ 'items': [ {{ 'partyId': '{party}', 'bills': [ {{ 'id': 'i1', 'duePaise': 50000 }} ] }} ] }}");
        await offline.Get(path);
        server.Down = true;
        await offline.Send("POST", "businesses/b1/parties", J($"{{ 'id': '{party}', 'name': 'Ramesh Kumar', 'openingBalancePaise': 50000 }}"));

        // The bill i1 from the kept page is still found under the party after it is created
        // offline.
        Assert.Equal("i1", (string?)(await offline.Get(path))["items"]![0]!["bills"]![0]!["id"]);
    }

    /// <summary>The purchase screen's Save with no internet: the preview's total, then the purchase at it.</summary>
    [Fact]
    public async Task Purchase_saved_offline_after_its_preview_is_listed_with_its_stock_added_and_cancelled_takes_it_back()
    {
        var (server, _, sync, offline) = await Pulled();
        server.Down = true;
        var supplier = (string)(await offline.Send("POST", "businesses/b1/parties",
            J("{ 'name': 'Medplus Distributors', 'kind': 'supplier' }")))["party"]!["id"]!;
        // Worked number: 5 at rate 10 is 5000 paise, and GST at 12% adds 600, giving 5600. The
        // bill has one line, so its total equals the line's total.
        var line = PurchaseRules.LineOf(J($"{{ 'variantId': '{Variant}', 'label': 'Paracetamol 500', 'unit': 'PCS' }}"));
        line.Qty = "5"; line.Rate = "10"; line.Gst = 12;
        var head = new PurchaseRules.Head(supplier, "INV-7", "2026-06-01", true, false, "", "", "");

        var preview = await offline.Send("POST", "businesses/b1/purchases/preview", PurchaseRules.PreviewBody(head, [line]));
        var total = (long)preview["bill"]!["totalPaise"]!;
        Assert.Equal((5600L, 5600L), (total, (long)preview["bill"]!["lines"]![0]!["totalPaise"]!));
        var id = Guid.NewGuid().ToString();
        // The preview's total goes in as the expected total, so the save is made at the amount the
        // preview showed. The id is given again as the last argument.
        await offline.Send("POST", $"businesses/b1/purchases/{id}", PurchaseRules.SaveBody(Branch, head, [line], "cash", total), id);
        await sync.Current;

        var listed = Assert.Single((await offline.Get("businesses/b1/purchases"))["items"]!.AsArray())!;
        Assert.Equal((id, 5600L), ((string?)listed["id"], (long)listed["totalPaise"]!));
        // 15.000 is the 10.000 the copy holds once the purchase is cancelled, plus the 5 bought.
        Assert.Equal("15.000", (string?)(await offline.Get("businesses/b1/stock"))["items"]![0]!["qty"]);
        // Cancelled, its stock goes back: the product, not the variant, says the item tracks stock.
        await offline.Send("POST", $"businesses/b1/purchases/{id}/cancel", J("{ 'reason': 'entered twice' }"));
        Assert.Equal("10.000", (string?)(await offline.Get("businesses/b1/stock"))["items"]![0]!["qty"]);
    }

    /// <summary>What the copy can't answer (the Rx filter, units and expiring, a line's batches) comes from the page kept online.</summary>
    [Fact]
    public async Task Offline_reads_keep_what_only_the_page_kept_online_knows()
    {
        var (server, copy, _, offline) = await Pulled();
        // Because the copy holds a bill of its own, the empty Rx result below can only come from
        // the page kept online.
        copy.KeepServerInvoice(J($"{{ 'id': 'i1', 'invoiceNo': 'A/1', 'invoiceDate': '2026-06-15', 'status': 'final', 'branchId': '{Branch}', 'totalPaise': 2000, 'paidPaise': 2000, 'lines': [] }}"));
        const string rx = "businesses/b1/sales/invoices?rx=1", summary = "businesses/b1/stock/summary", card = $"businesses/b1/stock/variants/{Variant}";
        server.Pages[rx] = J("{ 'items': [], 'nextCursor': null }");
        server.Pages[summary] = J("{ 'items': 1, 'units': '10', 'expiring': 1 }");
        server.Pages[card] = J("{ 'batches': [ { 'batchNo': 'B1' } ], 'history': [] }");
        // Each page is read once while online so OfflineServer keeps it.
        foreach (var path in new[] { rx, summary, card }) await offline.Get(path);
        server.Down = true;

        Assert.Empty((await offline.Get(rx))["items"]!.AsArray());
        Assert.Equal(1, (int)(await offline.Get(summary))["expiring"]!);
        Assert.Equal("B1", (string?)(await offline.Get(card))["batches"]![0]!["batchNo"]);
        // The medicines list's cursor is the server's: offset 1 in URL-safe base64, past the one line.
        Assert.Empty((await offline.Get("businesses/b1/stock?limit=1&cursor=MQ"))["items"]!.AsArray());
    }

    [Fact]
    public async Task Route_the_copy_does_not_serve_still_needs_the_internet()
    {
        var (server, _, _, offline) = await Pulled();
        server.Down = true;
        // A route that LocalShop does not answer and that has no kept page fails with a
        // ServerError whose code is "OFFLINE".
        Assert.Equal("OFFLINE", (await Assert.ThrowsAsync<ServerError>(() => offline.Get("businesses/b1/reports/ageing"))).Code);
    }

    /// <summary>The home page's week chart, offline: the page kept online already holds the server's bills.</summary>
    [Fact]
    public async Task Sales_report_kept_online_does_not_count_the_servers_bills_twice_offline()
    {
        // Built by hand instead of through Pulled, so only report.view is granted and the invoice
        // can be stored before the OfflineServer is made.
        var server = new Server();
        server.Detail["me"]!["permissions"]!.AsArray().Add("report.view");
        var copy = new ShopCopy(new ShopDb(_file), "b1");
        var sync = new OfflineSync(copy, server);
        await sync.Run(pull: true);
        copy.KeepServerInvoice(J($"{{ 'id': 'i1', 'invoiceNo': 'A/1', 'invoiceDate': '2026-06-15', 'status': 'final', 'branchId': '{Branch}', 'totalPaise': 2000, 'paidPaise': 2000, 'lines': [], 'createdAt': '2026-06-15T05:00:00Z' }}"));
        const string path = "businesses/b1/reports/sales?from=2026-06-15&to=2026-06-15";
        server.Pages[path] = J("{ 'rows': [ { 'date': '2026-06-15', 'bills': 1, 'salesPaise': 2000, 'netPaise': 2000 } ] }");
        var offline = new OfflineServer(server, new LocalShop(copy), sync);
        await offline.Get(path);

        server.Down = true;
        var day = (await offline.Get(path))["rows"]![0]!;
        // The kept row already counts i1, and the copy holds i1 as well, yet the day stays at 1
        // bill and 2000 paise rather than 2 and 4000.
        Assert.Equal((1L, 2000L), ((long)day["bills"]!, (long)day["netPaise"]!));
    }
}
