/*
 * Shows the shop's subscription screen. The constructor builds a shell with an empty header and
 * body, gated on the "business.view" permission. When the view loads, it fetches "/plan" and fills
 * in the header stats, an expiry banner, plan cards, payment instructions and a table of past
 * payments. Pay buttons on the cards post to "/plan/pay" and open the returned path, appended to
 * the billing web address, through OpenLink. The _busy flag and the shared _problem text block tie
 * each pay click to its error display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using ZenroZo.Application;
using ZenroZo.Desktop.Accounts;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using GridKit = ZenroZo.Desktop.Items.GridKit;
using InvoiceRules = ZenroZo.Desktop.Bills.InvoiceRules;

namespace ZenroZo.Desktop.Settings;

/// <summary>Your plan — what you pay ZenroZo (the shop owner by default; an admin can read it).
/// Plans · renewal · what you're charged · what you've paid · renew online (UPI).</summary>
public sealed class PlanView : UserControl
{
    private readonly ShellView _shell;
    private readonly ShopServer _api;
    private readonly ContentControl _head;
    private readonly StackPanel _body;
    private readonly TextBlock _problem;
    /// <summary>
    /// Set and cleared only inside Pay, so a second pay click made while a request is pending
    /// returns at once.
    /// </summary>
    private bool _busy;

    /// <summary>Opens a link in the default browser.</summary>
    public Action<string>? OpenLink { get; set; }

    /// <summary>
    /// Read fresh each time from the shell's HelpPage; receipt and payment paths returned by the
    /// server are appended to it.
    /// </summary>
    private string Web => SettingsRules.BillingWeb(_shell.HelpPage);

    public PlanView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        // Created once and reused: Build shows it with empty stats, and Load later swaps its
        // Content for a header with values.
        _head = new ContentControl { Focusable = false };
        _body = new StackPanel();
        _problem = AccKit.Problem();
        Content = Build();
        Loaded += OnLoaded;
    }

    private UIElement Build()
    {
        // Without "business.view", only a no-access card is returned, and the header and body are
        // not placed in the view.
        if (_shell.Info?.Can("business.view") != true)
            return GridKit.Card(GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));
        // Placeholder stats without values; Load replaces this whole header once the plan arrives.
        _head.Content = ListPage.Header(GridKit.T("st.plan"),
        [
            GridKit.Stat("Icon.BadgeIndianRupee", GridKit.T("pl2.plan")),
            GridKit.Stat("Icon.CalendarClock", GridKit.T("pl2.until")),
            GridKit.Stat("Icon.CalendarClock", GridKit.T("pl2.daysLeft")),
        ]);
        return ListPage.Screen(_head, new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
    }

    private async Task Load()
    {
        JsonNode o;
        try
        {
            // Failures that AccKit.Expected accepts replace the body with a failure card and leave
            // the placeholder header as it is. Other exceptions are not caught here.
            o = await _api.Get("/plan");
        }
        catch (Exception ex) when (AccKit.Expected(ex))
        {
            _body.Children.Clear();
            _body.Children.Add(GridKit.Card(GridKit.Words(GridKit.T("rp.failed"), 13, GridKit.B("Ink2")), new Thickness(14)));
            return;
        }
        // The response is read as if it always carries a "plan" object.
        var p = o["plan"]!;
        var name = (string?)p["name"] ?? "";
        // Only a JSON number counts. A missing, null or string value gives null, which shows as a
        // dash and skips the expiry banner below.
        var left = p["daysLeft"] is { } dl && dl.GetValueKind() == JsonValueKind.Number ? dl.Whole() : (long?)null;
        // The trial label is appended only when the name does not already say "trial" in any case.
        // For example, "Starter" on trial becomes "Starter (trial)", while "Free Trial" stays as
        // is. A periodEnd shorter than ten characters shows a dash.
        _head.Content = ListPage.Header(GridKit.T("st.plan"),
        [
            GridKit.Stat("Icon.BadgeIndianRupee", GridKit.T("pl2.plan"),
                (bool?)p["trial"] == true && !name.Contains("trial", StringComparison.OrdinalIgnoreCase) ? $"{name} ({GridKit.T("pl2.trial")})" : name),
            GridKit.Stat("Icon.CalendarClock", GridKit.T("pl2.until"),
                $"{((string?)p["periodEnd"] is { Length: >= 10 } pe ? InvoiceRules.Dmy(pe[..10]) : "—")}"),
            GridKit.Stat("Icon.CalendarClock", GridKit.T("pl2.daysLeft"), $"{left?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "—"}"),
        ]);
        _body.Children.Clear();
        // The subscription is ending or has ended.
        if (left is <= 7)
        {
            var say = GridKit.Words(left < 0 ? GridKit.T("pl2.ended") : GridKit.T("pl2.endsSoon", ("n", left)), 13,
                left < 0 ? GridKit.Hex("#b3261e") : GridKit.Hex("#7a5300"));
            say.TextWrapping = TextWrapping.Wrap;
            _body.Children.Add(new Border
            {
                Background = left < 0 ? GridKit.Hex("#fdecea") : GridKit.Hex("#fff8e1"),
                BorderBrush = left < 0 ? GridKit.Hex("#f2b8b5") : GridKit.Hex("#f0d58a"),
                BorderThickness = new(1), CornerRadius = new(8), Padding = new(12, 6, 12, 6), Margin = new(0, 0, 0, 8),
                Child = say,
            });
        }

        // Decides both whether the cards get pay buttons and whether the manual payment box is
        // considered at all.
        var online = (bool?)o["onlinePay"] == true;
        // A positive value picks the GST subtitle with the percentage filled in; zero or less
        // picks the no-GST subtitle.
        var gst = o["gstPercent"].Whole();
        var cards = new UniformGrid { Columns = 3 };
        // Null entries are skipped. A card is marked as the shop's own when its id equals the
        // current plan's planId.
        foreach (var n in o["plans"]?.AsArray() ?? [])
            if (n is not null) cards.Children.Add(PlanCard(n, (string?)n["id"] == (string?)p["planId"], online));
        // _problem sits right under the cards, so errors from Pay appear next to the buttons that
        // caused them.
        var billing = new List<UIElement> { cards, _problem };
        if (cards.Children.Count == 0) billing.Insert(0, BranchesView.Hint(GridKit.T("pl2.noPlans")));
        var how = o["howToPay"];
        var canEdit = _shell.Info?.Can("business.update") == true;
        if (!online)
        {
            // How to pay, when online payment isn't set up — and who can change it.
            if ((string?)how?["upiId"] is { Length: > 0 } || (string?)how?["note"] is { Length: > 0 }
                || (string?)how?["supportPhone"] is { Length: > 0 } || !canEdit)
            {
                var txt = new StackPanel();
                txt.Children.Add(GridKit.Words(GridKit.T("pl2.how"), 12.5, GridKit.B("Ink"), FontWeights.SemiBold));
                if ((string?)how?["upiId"] is { Length: > 0 } upi)
                    txt.Children.Add(GridKit.Words(GridKit.T("pl2.upi", ("upi", upi)), 12.5, GridKit.B("Ink")));
                if ((string?)how?["note"] is { Length: > 0 } note) txt.Children.Add(BranchesView.Hint(note));
                if ((string?)how?["supportPhone"] is { Length: > 0 } sp)
                    txt.Children.Add(GridKit.Words(GridKit.T("pl2.call", ("phone", sp)), 12.5, GridKit.B("Ink")));
                if (!canEdit) txt.Children.Add(GridKit.Words(GridKit.T("pl2.ownerPays"), 12.5, GridKit.B("Ink2")));
                billing.Add(new Border
                {
                    Background = GridKit.B("Paper"), CornerRadius = new(8), Padding = new(12, 6, 12, 6),
                    Margin = new(0, 4, 0, 0), Child = txt,
                });
            }
        }

        _body.Children.Add(SettingsKit.Section(GridKit.T("pl2.plans"),
            gst > 0 ? GridKit.T("pl2.gst", ("pct", gst)) : GridKit.T("pl2.noGst"), [.. billing]));

        // What they've paid.
        var list = new StackPanel();
        // Entries are taken as non-null.
        var pays = (o["payments"]?.AsArray() ?? []).Select(n => n!).ToList();
        foreach (var n in pays)
        {
            var dg = GridKit.RowGrid(Cols);
            var to = (string?)n["periodTo"];
            // Cut to at most ten characters before formatting, so a short or missing paidOn value
            // does not throw on the range.
            dg.Children.Add(ListPage.Text(InvoiceRules.Dmy(((string?)n["paidOn"] ?? "")[..Math.Min(10, ((string?)n["paidOn"] ?? "").Length)]), 0, Cols.Length));
            dg.Children.Add(ListPage.Text($"{((string?)n["receiptNo"] is { Length: > 0 } rn ? rn : "—")}", 1, Cols.Length, null, FontWeights.Medium));
            // The period shows only when both ends have at least ten characters; otherwise it
            // shows a dash.
            dg.Children.Add(ListPage.Text(((string?)n["periodFrom"]) is { Length: >= 10 } f && to is { Length: >= 10 } ? $"{InvoiceRules.Dmy(f[..10])} – {InvoiceRules.Dmy(to[..10])}" : "—", 2, Cols.Length));
            dg.Children.Add(ListPage.Text((string?)n["mode"] ?? "", 3, Cols.Length));
            dg.Children.Add(ListPage.Text((n["amountPaise"].Whole()).Rupees(), 4, Cols.Length, null, FontWeights.SemiBold, true));
            var path = (string?)n["receiptPath"] ?? "";
            // An empty receiptPath opens the bare billing address. The accessible name carries the
            // receipt number so each row's button can be told apart.
            dg.Children.Add(GridKit.Cell(GridKit.Press(GridKit.IconText("Icon.ExternalLink", GridKit.T("pl2.open"), GridKit.B("MedStrong"), 13), Brushes.Transparent, null,
                () => OpenLink!(Web + path), 24, new(6, 0, 6, 0), $"{GridKit.T("pl2.receipt")}: {(string?)n["receiptNo"]}"), 5, 30, Cols.Length, 7));
            list.Children.Add(new Border { BorderBrush = GridKit.GridLine, BorderThickness = new(0, 0, 0, 1), Child = dg });
        }
        if (pays.Count == 0)
            list.Children.Add(new Border { Child = GridKit.Words(GridKit.T("pl2.noPayments"), 12.5, GridKit.B("Ink2")), Padding = new(12), HorizontalAlignment = HorizontalAlignment.Center });
        var table = SettingsKit.Table(Cols, [GridKit.T("pl2.paidOn"), GridKit.T("pl2.receipt"), GridKit.T("pl2.period"), GridKit.T("rp.c.mode"), GridKit.T("rp.c.amount"), ""], [4], list);
        _body.Children.Add(SettingsKit.Section(GridKit.T("pl2.payments"), null, table));
    }

    /// <summary>One plan card. The shop's own plan is marked; an online shop
    /// can renew straight from a card, paying that plan's bill.</summary>
    private Border PlanCard(JsonNode n, bool mine, bool online)
    {
        var stack = new StackPanel();
        var top = new DockPanel { Margin = new(0, 0, 0, 4) };
        if (mine) top.Children.Add(GridKit.Docked(new Border
        {
            Background = GridKit.B("MedStrong"), CornerRadius = new(4), Padding = new(6, 1, 6, 1),
            Child = GridKit.Words(GridKit.T("pl2.yours"), 11, Brushes.White, FontWeights.SemiBold),
        }, Dock.Right));
        top.Children.Add(GridKit.Words((string?)n["name"] ?? "", 14, GridKit.B("Ink"), FontWeights.Bold));
        stack.Children.Add(top);
        // Cycles are checked in a fixed order, monthly then yearly, and a cycle the plan has no
        // price for is skipped. The yearly button uses the primary style and the monthly one the
        // outline style.
        foreach (var cycle in new[] { "monthly", "yearly" })
        {
            if (n["pay"]?[cycle] is not { } pay) continue;
            var row = new DockPanel { Margin = new(0, 2, 0, 2) };
            if (online)
            {
                var id = (string?)n["id"] ?? "";
                var btn = cycle == "yearly"
                    ? GridKit.Primary("Icon.CreditCard", GridKit.T("pl2.pay"), () => Pay(id, cycle))
                    : GridKit.Outline("Icon.CreditCard", GridKit.T("pl2.pay"), () => Pay(id, cycle));
                // Names the button with its plan and cycle, since every pay button shows the same
                // visible label.
                AutomationProperties.SetName(btn, $"{GridKit.T("pl2.pay")}: {(string?)n["name"]} {GridKit.T("pl2.per." + cycle)}");
                row.Children.Add(GridKit.Docked(btn, Dock.Right, new(8, 0, 0, 0)));
            }
            var amt = new StackPanel();
            var money = new TextBlock { FontSize = 12.5, Foreground = GridKit.B("Ink2") };
            // The total is shown large and bold, followed by the per-cycle label in the smaller
            // base style.
            money.Inlines.Add(new Run(((pay["totalPaise"].Whole())).Rupees()) { FontSize = 14, FontWeight = FontWeights.Bold, Foreground = GridKit.B("Ink") });
            money.Inlines.Add(new Run(" " + GridKit.T("pl2.per." + cycle)));
            amt.Children.Add(money);
            // The base-plus-GST breakdown appears only when the GST amount is positive.
            if (pay["gstPaise"].Whole() > 0)
                amt.Children.Add(GridKit.Words(GridKit.T("pl2.withGst", ("base", ((pay["basePaise"].Whole())).Rupees()),
                    ("gst", ((pay["gstPaise"].Whole())).Rupees())), 11.5, GridKit.B("Ink2")));
            amt.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(amt);
            stack.Children.Add(row);
        }
        // The shop's own plan gets a thicker accent border and a soft background.
        return new Border
        {
            BorderBrush = mine ? GridKit.B("MedStrong") : GridKit.B("Line"), BorderThickness = new(mine ? 1.5 : 1),
            CornerRadius = new(10), Background = mine ? GridKit.B("MedSoft") : Brushes.White,
            Padding = new(12, 8, 12, 10), Margin = new(0, 0, 8, 8), Child = stack,
        };
    }

    private async Task Pay(string planId, string cycle)
    {
        if (_busy) return;
        _busy = true;
        // Clears any earlier error before a new attempt.
        AccKit.Say(_problem, null);
        try
        {
            var o = await _api.Post("/plan/pay", new JsonObject { ["planId"] = planId, ["cycle"] = cycle });
            // The returned payPath is appended to the billing address; OpenLink is expected to be
            // set by the host.
            OpenLink!(Web + (string?)o["payPath"]);
        }
        catch (Exception ex) when (AccKit.Expected(ex))
        {
            // The error text from AccKit.Refusal is shown in _problem, under the plan cards.
            AccKit.Say(_problem, AccKit.Refusal(ex));
        }
        finally { _busy = false; }
    }

    /// <summary>
    /// The star weights add up to 100, so each column takes that percentage of the row width. For
    /// example, the period column gets 24 percent. The order matches the six header labels passed
    /// to SettingsKit.Table.
    /// </summary>
    private static readonly GridLength[] Cols =
        [new(14, GridUnitType.Star), new(16, GridUnitType.Star), new(24, GridUnitType.Star), new(12, GridUnitType.Star), new(16, GridUnitType.Star), new(18, GridUnitType.Star)];

    /// <summary>
    /// Async void so it fits the event signature; Load runs each time this handler fires.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) => await Load();
}
