/*
 * Builds WPF content for purchase screens: an empty-state placeholder, and a side panel that
 * summarises one purchase read from a JSON node. Panel reads the node top-down. It builds a header
 * with the party name and a due/paid badge, then a facts list and a table of lines. A totals list
 * and, for permitted users, return and pay buttons follow, and GridKit.SidePanel wraps it all
 * under the supplier invoice number. Money fields are whole paise counts turned to display text by
 * MedicineRules.Rupees, and the outstanding balance decides the badge, the due row and the pay
 * button together.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Purchase;

public static class PurchaseScreens
{
    /// <summary>
    /// Adds the hint line only when hint is not null, so an empty string still adds a blank line.
    /// </summary>
    public static UIElement Empty(string title, string? hint = null)
    {
        var v = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 24) };
        v.Children.Add(GridKit.Art("company-stock", 96));
        var head = GridKit.Words(title, 13, GridKit.B("Ink"), FontWeights.Medium);
        head.HorizontalAlignment = HorizontalAlignment.Center;
        head.Margin = new Thickness(0, 8, 0, 0);
        v.Children.Add(head);
        if (hint != null)
        {
            var sub = GridKit.Words(hint, 12.5, GridKit.B("Ink2"), null);
            sub.HorizontalAlignment = HorizontalAlignment.Center;
            sub.Margin = new Thickness(0, 4, 0, 0);
            v.Children.Add(sub);
        }
        return v;
    }

    public static UIElement Panel(ShellView shell, JsonNode p, FrameworkElement room)
    {
        // Falls back to an empty string when absent; the return screen receives this value.
        var id = p["id"]?.GetValue<string>() ?? "";
        // Any value above zero counts as owed; zero or a negative balance shows the paid badge and
        // hides the due row and pay button.
        var due = Js.Whole(p["balancePaise"]);
        var v = new StackPanel();
        var head = new DockPanel();
        head.Children.Add(GridKit.Docked(new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 1, 8, 2), VerticalAlignment = VerticalAlignment.Top,
            Background = due > 0 ? GridKit.Hex("#fbf1d3") : GridKit.B("SalesSoft"),
            Child = GridKit.Words(due > 0 ? GridKit.T("pl.statusDue") : GridKit.T("pl.statusPaid"), 12, due > 0 ? GridKit.Amber : GridKit.B("Sales"), FontWeights.SemiBold) }, Dock.Right));
        head.Children.Add(GridKit.Words(p["partySnapshot"]?["name"]?.GetValue<string>() ?? "", size: 12, brush: GridKit.B("Ink2")));
        v.Children.Add(head);

        var facts = new List<(string, TextBlock)>
        {
            (GridKit.T("pl.colDate"), GridKit.Words(RegisterRules.Dmy(p["supplierInvoiceDate"]?.GetValue<string>() ?? ""), size: 12.5)),
            (GridKit.T("pu.gst"), GridKit.Words(p["withGst"]?.GetValue<bool>() == true ? GridKit.T("pu.withGst") : GridKit.T("pu.noGst"), size: 12.5)),
        };
        // Only a string of exactly ten characters adds the due-date row; a missing, shorter or
        // longer value skips it.
        if (p["dueDate"]?.GetValue<string>() is { Length: 10 } dd) facts.Add((GridKit.T("pu.due"), GridKit.Words(RegisterRules.Dmy(dd), size: 12.5)));
        if (p["notes"]?.GetValue<string>() is { Length: > 0 } nt) facts.Add((GridKit.T("bh.note"), GridKit.Words(nt, size: 12.5)));
        // A missing creator name shows as a dash, followed by the formatted creation time.
        facts.Add((GridKit.T("bh.colBy"), GridKit.Words((p["createdByName"]?.GetValue<string>() ?? "—") + " · " + ListPage.When(p["createdAt"]), size: 12.5)));
        v.Children.Add(GridKit.Facts(facts, 100));

        var lines = p["lines"]?.AsArray() ?? new JsonArray();
        // Three columns: medicine label, quantity text and line amount.
        var table = GridKit.MiniTable([46, 22, 32],
            [GridKit.T("bh.medicine"), GridKit.T("bh.qty"), GridKit.T("bh.colAmount")],
            [1, 2],
            lines.Select(l =>
            {
                // A free quantity other than "0" is appended after a plus sign, so qty 10 with 2
                // free reads "10+2" followed by the unit word.
                var free = InvoiceRules.QtyShort(l!["freeQty"]?.GetValue<string>()!);
                return new FrameworkElement[]
                {
                    GridKit.Words(l["item"]?["label"]?.GetValue<string>() ?? "", size: 12),
                    GridKit.Words(InvoiceRules.QtyShort(l["qty"]?.GetValue<string>()!) + (free != "0" ? "+" + free : "") + " " + InvoiceRules.UnitWord(l["unit"]?.GetValue<string>() ?? ""), size: 12),
                    GridKit.Words(MedicineRules.Rupees(Js.Whole(l["lineTotalPaise"])), size: 12),
                };
            }));
        table.Margin = new Thickness(0, 10, 0, 0);
        v.Children.Add(table);

        var sum = new List<(string, TextBlock)>
        {
            (GridKit.T("pu.taxable"), GridKit.Words(MedicineRules.Rupees(Js.Whole(p["taxablePaise"])), size: 12.5)),
        };
        // Adds all four tax parts, e.g. 900 CGST plus 900 SGST gives 1800, and the GST row appears
        // only when this sum is positive.
        var tax = Js.Whole(p["cgstPaise"]) + Js.Whole(p["sgstPaise"]) + Js.Whole(p["igstPaise"]) + Js.Whole(p["cessPaise"]);
        if (tax > 0) sum.Add((GridKit.T("nb.gst"), GridKit.Words(MedicineRules.Rupees(tax), size: 12.5)));
        // Shown for any nonzero value, so negative charges or round-off also appear.
        if (Js.Whole(p["otherChargesPaise"]) != 0) sum.Add((GridKit.T("pu.other"), GridKit.Words(MedicineRules.Rupees(Js.Whole(p["otherChargesPaise"])), size: 12.5)));
        if (Js.Whole(p["roundOffPaise"]) != 0) sum.Add((GridKit.T("nb.round"), GridKit.Words(MedicineRules.Rupees(Js.Whole(p["roundOffPaise"])), size: 12.5)));
        // The total row always appears and is the only one in larger bold type.
        sum.Add((GridKit.T("nb.total"), GridKit.Words(MedicineRules.Rupees(Js.Whole(p["totalPaise"])), 14, GridKit.B("MedStrong"), FontWeights.Bold)));
        sum.Add((GridKit.T("pl.paid"), GridKit.Words(MedicineRules.Rupees(Js.Whole(p["paidPaise"])), size: 12.5)));
        if (due > 0) sum.Add((GridKit.T("pl.due"), GridKit.Words(MedicineRules.Rupees(due), size: 12.5)));
        v.Children.Add(GridKit.Facts(sum, 110));

        FrameworkElement? acts = null;
        // Without the permission, or when shell.Info is null, acts stays null and the panel gets
        // no action bar.
        if (shell.Info?.Can("purchase.manage") == true)
        {
            var bar = new UniformGrid { Rows = 1 };
            var ret = GridKit.Outline("Icon.Undo2", GridKit.T("pl.return"), () => shell.Open("/purchases/return", new PurchaseReturnView(shell, id)));
            ret.Margin = new Thickness(0, 0, 4, 0);
            bar.Children.Add(ret);
            // The pay button is added only while a balance is owed, and it opens the payments page
            // rather than this purchase.
            if (due > 0)
            {
                var pay = GridKit.Primary("Icon.Wallet", GridKit.T("pl.pay"), () => shell.Navigate("/purchases/payments"));
                pay.Margin = new Thickness(4, 0, 0, 0);
                bar.Children.Add(pay);
            }
            acts = bar;
        }

        return GridKit.SidePanel(p["supplierInvoiceNo"]?.GetValue<string>() ?? "", v, acts, room);
    }
}
