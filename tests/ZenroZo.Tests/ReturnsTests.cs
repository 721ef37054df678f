/*
 * Tests LocalShop's returns made offline against a cash bill of quantity 2 finalized on this PC. A
 * return takes its number from the credit-note series the pull brought in, puts stock back, and is
 * queued for the sync. A return larger than what is left on the line is refused, and so is one
 * against a bill the copy lacks. Sold builds the pulled copy and the bill, and Return builds the
 * request body.
 */
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Api;
using Pelvolio.Desktop.Offline;
using ZenroZo.Infrastructure.Offline;
using static ZenroZo.Tests.LocalShopTests;

namespace ZenroZo.Tests;

/// <summary>A customer's return on this PC, against a bill of 2 made here while the server was gone.</summary>
public sealed class ReturnsTests : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"zenrozo-{Guid.NewGuid()}.db");

    public void Dispose() => ShopDb.Delete(_file);

    /// <summary>The copy pulled from a server that gives this PC a credit-note series and the user returns, and a cash bill of 2 on it.</summary>
    private async Task<(Server Server, OfflineSync Sync, ShopCopy Copy, LocalShop Shop, JsonObject Bill)> Sold()
    {
        var server = new Server();
        server.Detail["me"]!["permissions"]!.AsArray().Add("sales.return");
        server.Series.AsArray().Add(J($"{{ 'id': 'cn1', 'branchId': '{Branch}', 'docType': 'credit_note', 'financialYear': '2026-27', 'prefix': 'CN1/', 'nextNumber': 7 }}"));
        var copy = new ShopCopy(new ShopDb(_file), "b1");
        var sync = new OfflineSync(copy, server);
        await sync.Run(pull: true);
        // LocalShop is given a clock returning Now, and the bill of 2 totalling 4000 paise is
        // finalized through it directly.
        var shop = new LocalShop(copy, () => Now);
        return (server, sync, copy, shop, shop.FinalizeOffline(Guid.NewGuid().ToString(), Sale("2", 4000))["invoice"]!.AsObject());
    }

    /// <summary>
    /// Returns the first line of the bill at the given quantity, to be restocked, with one cash
    /// refund of the whole amount, which is also the expected total.
    /// </summary>
    private static JsonObject Return(JsonNode bill, string qty, long paise) => new()
    {
        ["invoiceId"] = bill["id"]!.DeepClone(), ["reason"] = "Not needed",
        ["lines"] = new JsonArray(new JsonObject { ["invoiceLineId"] = bill["lines"]![0]!["id"]!.DeepClone(), ["qty"] = qty, ["disposition"] = "restock" }),
        ["refunds"] = new JsonArray(new JsonObject { ["mode"] = "cash", ["amountPaise"] = paise }),
        ["expectedTotalPaise"] = paise,
    };

    [Fact]
    public async Task Part_of_a_line_comes_back_on_a_numbered_credit_note_to_the_stock_and_is_queued()
    {
        var (server, sync, copy, shop, bill) = await Sold();
        var id = Guid.NewGuid().ToString();
        server.Down = true;

        var note = (await new OfflineServer(server, shop, sync).Send("POST", $"businesses/b1/sales/returns/{id}", Return(bill, "1", 2000)))["creditNote"]!;
        await sync.Current;

        // Worked number: the note number is the prefix "CN1/" joined to nextNumber 7. One of the 2
        // on a 4000 bill is 2000 returned and 2000 refunded. The stock reads 9.000 once the one
        // unit is restocked.
        Assert.Equal(("CN1/7", 2000L, 2000L), ((string?)note["returnNo"], (long)note["totalPaise"]!, (long)note["refundedPaise"]!));
        Assert.Equal("9.000", (string?)shop.StockList(new Dictionary<string, string>())["items"]![0]!["qty"]);
        var row = copy.Outbox()[0];
        // The queued row carries the sequence number 7, so the server learns which number the note
        // used.
        Assert.Equal(("return", $"/businesses/b1/sync/returns/{id}", 7), (row.Kind, row.Path, (int)row.Body!["returnSeq"]!));
    }

    [Fact]
    public async Task A_return_past_what_is_left_on_the_line_is_refused_and_one_of_a_bill_not_here_is_not_found()
    {
        var (_, _, copy, shop, bill) = await Sold();
        shop.CreateReturnOffline(Guid.NewGuid().ToString(), Return(bill, "1", 2000));

        // After one of the 2 is returned, one is left, so asking for 2 gets a 422 with the message
        // keyed to the line's qty field.
        var more = Assert.Throws<ApiException>(() => shop.CreateReturnOffline(Guid.NewGuid().ToString(), Return(bill, "2", 4000)));
        Assert.Equal((422, "Only 1 PCS left to return"), (more.Status, more.Fields["lines.0.qty"]));
        bill["id"] = Guid.NewGuid().ToString();
        // With the bill's id changed to a new Guid, the copy has no such bill and answers 404.
        Assert.Equal(404, Assert.Throws<ApiException>(() => shop.CreateReturnOffline(Guid.NewGuid().ToString(), Return(bill, "1", 2000))).Status);
        // The two refused returns leave the outbox at 2 rows.
        Assert.Equal(2, copy.Outbox().Count);
    }
}
