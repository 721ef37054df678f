using Pelvolio.Desktop.Offline;
using ZenroZo.Infrastructure.Offline;
using static ZenroZo.Tests.LocalShopTests;

namespace ZenroZo.Tests;

public sealed class StartReviewTests : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"zenrozo-{Guid.NewGuid()}.db");

    public void Dispose() => ShopDb.Delete(_file);

    /// <summary>The home page's week chart, offline: the page kept online already holds the server's bills.</summary>
    [Fact]
    public async Task Sales_report_kept_online_does_not_count_the_servers_bills_twice_offline()
    {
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
        Assert.Equal((1L, 2000L), ((long)day["bills"]!, (long)day["netPaise"]!));
    }
}
