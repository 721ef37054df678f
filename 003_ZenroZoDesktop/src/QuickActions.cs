/*
 * A fixed table of quick actions, each pairing a key with an icon name, a label text key, a route
 * path, an optional Alt letter and the permission it needs; Default lists every key of that table
 * in the same order.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

using ZenroZo.Desktop.Ui;

namespace ZenroZo.Desktop;

public sealed record QuickAction(string Key, string Icon, string Label, string Path, char? Alt, string Permission);

public static class QuickActions
{
    public static readonly IReadOnlyList<QuickAction> All =
    [
        new("sale", "sales", "pq.newSale", "/bills/new", 'B', "sales.create"),
        new("history", "history", "pq.billHistory", "/bills/history", 'H', "sales.view"),
        new("return", "salereturn", "pq.saleReturn", "/bills/return", 'R', "sales.return"),
        new("medicines", "items", "pq.medicines", "/medicines", 'I', "product.view"),
        new("addMedicine", "additem", "pq.addMedicine", "/medicines/new", 'N', "product.manage"),
        new("purchase", "purchase", "pq.purchase", "/purchases/new", 'P', "purchase.manage"),
        new("khata", "khata", "pq.khata", "/bills/udhaar", 'K', "party.view"),
        new("stock", "stock", "pq.stock", "/batches", 'S', "stock.view"),
        new("parties", "customers", "pq.parties", "/customers", 'C', "party.view"),
        new("reports", "reports", "pq.reports", "/reports/sales", 'G', "report.view")
    ];

    /// <summary>
    /// Static initializers run in textual order, so this must stay below All; above it, All would
    /// still be null and the type would fail to load.
    /// </summary>
    public static readonly IReadOnlyList<string> Default = [.. All.Select(a => a.Key)];
}
