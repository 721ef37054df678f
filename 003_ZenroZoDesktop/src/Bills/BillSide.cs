/*
 * Fetches one invoice from the shop server and turns it into a read-only side panel. Load requests
 * the invoice by id and returns null on server, HTTP or cancellation errors. Panel accepts that
 * result directly: on null it shows a not-found placeholder, otherwise it stacks a status header,
 * a facts list, a line-item table and totals, with a button that opens the full invoice view in
 * the shell.
 */
using System.Net.Http;
using ZenroZo.Application;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;

namespace ZenroZo.Desktop.Bills;

/// <summary>An invoice opened in the slim side panel from the register — the same
/// summary slot the payments list uses.</summary>
public static class BillSide
{
    /// <summary>The full invoice, or null when it can't be had (deleted, or no
    /// network) — the caller says "nothing" rather than failing.</summary>
    public static async Task<JsonNode?> Load(ShopServer api, string id)
    {
        // Only the response's "invoice" property is returned; exceptions other than the three
        // filtered types still reach the caller.
        try { return (await api.Get("/sales/invoices/" + id))["invoice"]; }
        catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException) { return null; }
    }

    public static UIElement Panel(ShellView shell, JsonNode? inv, FrameworkElement room)
    {
        // A null from Load lands here, so a failed fetch shows the placeholder instead of
        // throwing.
        if (inv is null) return GridKit.Nothing("medicine-jar", GridKit.T("iv.notFound"));
        // A missing id becomes an empty string, which is the value the open button later hands to
        // InvoiceView.
        string id = (string?)inv["id"] ?? "";

        var stack = new StackPanel();

        // Status pill and doc type — glanceable before any reading.
        bool cancelled = (string?)inv["status"] == "cancelled";
        // Cancelled takes precedence over due, so a cancelled invoice with a positive balance
        // still shows the cancelled pill. A zero or negative balance counts as paid. For example,
        // balancePaise 5000 with status "issued" gives the amber due pill.
        bool due = Js.Whole(inv["balancePaise"]) > 0;
        var head = new DockPanel();
        head.Children.Add(GridKit.Docked(new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 1, 8, 2),
            VerticalAlignment = VerticalAlignment.Top,
            Background = cancelled ? GridKit.B("DangerSoft") : due ? GridKit.Hex("#fbf1d3") : GridKit.B("SalesSoft"),
            Child = GridKit.Words(cancelled ? GridKit.T("bh.statusCancelled") : due ? GridKit.T("bh.statusDue") : GridKit.T("bh.statusPaid"),
                12, cancelled ? GridKit.B("Danger") : due ? GridKit.Amber : GridKit.B("Sales"), FontWeights.SemiBold),
        }, Dock.Right));
        head.Children.Add(GridKit.Words(InvoiceRules.DocTitle((string?)inv["docType"]), 12, GridKit.B("Ink2")));
        stack.Children.Add(head);

        // Catalogue facts, same order everywhere.
        string pay = string.Join(" + ", (inv["payments"]?.AsArray() ?? new JsonArray()).Select(p => InvoiceRules.PayText((string?)p!["mode"])));
        // When, customer and payment always appear, as does the created-by row, with "—" as its
        // fallback. Mobile and note rows are added only when those strings are non-empty.
        var rows = new List<(string, TextBlock)>
        {
            (GridKit.T("bh.colWhen"), GridKit.Words(ListPage.When(inv["createdAt"]))),
            (GridKit.T("bh.colCustomer"), GridKit.Words(((string?)inv["partySnapshot"]?["name"]) is { Length: > 0 } n ? n : GridKit.T("iv.walkIn"))),
        };
        if ((string?)inv["partySnapshot"]?["phone"] is { Length: > 0 } ph) rows.Add((GridKit.T("bh.colMobile"), GridKit.Words(ph)));
        // Two payments render as their two PayText words joined by " + ", and an invoice with no
        // payments shows "—".
        rows.Add((GridKit.T("bh.colPayment"), GridKit.Words(pay.Length > 0 ? pay : "—")));
        if ((string?)inv["notes"] is { Length: > 0 } note) rows.Add((GridKit.T("bh.note"), GridKit.Words(note)));
        rows.Add((GridKit.T("bh.colBy"), GridKit.Words((string?)inv["createdByName"] ?? "—")));
        stack.Children.Add(GridKit.Facts(rows, 100));

        // Items — a row in place, like the payment's allocation list.
        var lines = GridKit.MiniTable([56, 20, 24], [GridKit.T("bh.medicine"), GridKit.T("bh.qty"), GridKit.T("bh.colAmount")],
            [1, 2], (inv["lines"]?.AsArray() ?? new JsonArray()).Select(l => new FrameworkElement[]
            {
                GridKit.Words((string?)l!["item"]?["label"] ?? "", 12),
                GridKit.Words(InvoiceRules.QtyShort((string?)l["qty"]) + " " + InvoiceRules.UnitWord((string?)l["unit"] ?? ""), 12),
                GridKit.Words(MedicineRules.Rupees(Js.Whole(l["lineTotalPaise"])), 12),
            }));
        lines.Margin = new Thickness(0, 10, 0, 0);
        stack.Children.Add(lines);
        // Totals come from the server's gross, discount and total fields rather than being summed
        // from the lines above.
        stack.Children.Add(GridKit.Facts(
        [
            (GridKit.T("nb.gross"), GridKit.Words(MedicineRules.Rupees(Js.Whole(inv["grossPaise"])))),
            (GridKit.T("nb.discount"), GridKit.Words(MedicineRules.Rupees(Js.Whole(inv["discountPaise"])))),
            (GridKit.T("nb.total"), GridKit.Words(MedicineRules.Rupees(Js.Whole(inv["totalPaise"])), 14, GridKit.B("MedStrong"), FontWeights.Bold)),
        ], 110));

        // The lambda captures id, so a click opens the full invoice view at "/bills/invoice" for
        // this invoice.
        var open = GridKit.Primary("Icon.Printer", GridKit.T("bh.open"), () => shell.Open("/bills/invoice", new InvoiceView(shell, id)));
        // Stretching the button and its Border makes it span the panel, while the inner child
        // stays centred. The casts rely on Primary building a Border whose Child is a
        // FrameworkElement.
        open.HorizontalAlignment = HorizontalAlignment.Stretch;
        ((Border)open.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
        ((FrameworkElement)((Border)open.Content).Child).HorizontalAlignment = HorizontalAlignment.Center;

        // The panel title is the invoice number, or an empty string when it is absent.
        return GridKit.SidePanel(((string?)inv["invoiceNo"]) ?? "", stack, open, room);
    }
}
