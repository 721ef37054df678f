/*
 * Shows an MSME payables report from the shop server: summary totals in the header, one grid row
 * for each open bill of each supplier, and the chosen supplier's details in a side pane. Load is
 * the central step. It turns the bank-rate box into basis points, requests /reports/msme, stores
 * the JSON in _report, then redraws the header and the rows. The render methods and Pick all read
 * that shared field. Users with party.manage also get a form that patches a supplier's Udyam
 * details and then reloads the report.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenroZo.Application;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Accounts;

// MSME 43B(h) — overdue supplier bills, interest at the bank rate and the supplier MSME register.
public sealed class MsmeView : UserControl
{
    private readonly ShellView _shell;
    private readonly ShopServer _api;
    private readonly HeadBar _header = new();
    /// <summary>
    /// Message area where MarkForm's confirmation is shown after a successful save.
    /// </summary>
    private readonly ContentControl _said = new() { Focusable = false };
    private readonly ContentControl _heads = new() { Focusable = false };
    private readonly StackPanel _rows = new();
    private readonly ContentControl _foot = new() { Focusable = false };

    private readonly StackPanel _side = new();
    /// <summary>
    /// Holds the rate as a percentage typed by the user; Load converts it to basis points before
    /// each request.
    /// </summary>
    private readonly TextBox _rate = AccKit.Box(GridKit.T("ms.bankRate"), 6, true);
    private readonly ContentControl _supplier = new() { Focusable = false };
    /// <summary>
    /// Last report received; null before the first load and after an expected failure, and every
    /// render path checks for that.
    /// </summary>
    private JsonNode? _report;
    /// <summary>
    /// partyId of the selected supplier; it survives reloads, so Render can highlight the same
    /// supplier's rows again.
    /// </summary>
    private string? _picked;

    public MsmeView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        _rate.Width = 60;
        // Leaving the box or pressing Enter both reload, so the server recomputes interest at the
        // new rate.
        _rate.LostFocus += async (_, _) => await Load();
        _rate.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Load(); };
        Content = Build();
        // The first load runs on Loaded rather than in the constructor because Load is async.
        Loaded += async (_, _) => await Load();
    }

    private UIElement Build()
    {
        // Without purchase.view only a no-access card is returned, and the header, list and side
        // pane are never placed on screen.
        if (_shell.Info?.Can("purchase.view") != true)
            return GridKit.Card(GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));

        _side.Children.Add(_supplier);
        // A null Info counts as no permission, so the marking form stays hidden.
        if (_shell.Info?.Can("party.manage") ?? false)
            _side.Children.Add(MarkForm());
        RenderHeader();
        return ListPage.Screen([
            _header, _said,
            ListPage.Body(GridKit.ListCard(new Border(), _heads, _rows, _foot), new ScrollViewer
            { Content = _side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, 284),
        ]);
    }

    private void RenderHeader()
    {
        _header.Clear();
        _header.AddLeft(GridKit.Words(GridKit.T("ac.msme"), 15, GridKit.B("Ink"), FontWeights.Bold));
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(GridKit.Words(GridKit.T("ms.bankRate") + " ", 12.5, GridKit.B("Ink2")));
        // RenderHeader runs again on every load but reuses the same _rate instance, which goes
        // through AccKit.Detach before being added again.
        right.Children.Add(AccKit.Detach(_rate));
        right.Children.Add(GridKit.Words(" %", 12.5, GridKit.B("Ink2")));
        _header.AddRight(right);
        var s = _report?["summary"];
        // Report amounts are whole paise formatted as rupees; with no report Of gives null, so the
        // stats start empty.
        string? Of(string k) => s == null ? null : MedicineRules.Rupees(Js.Whole(s[k]));
        var stats = GridKit.Stats([
            GridKit.Stat("Icon.Wallet", GridKit.T("ms.open"), Of("openPaise")),
            GridKit.Stat("Icon.TriangleAlert", GridKit.T("ms.overdue"), Of("overduePaise")),
            GridKit.Stat("Icon.CalendarClock", GridKit.T("ms.dueSoon"), Of("dueSoonPaise")),
            GridKit.Stat("Icon.Percent", GridKit.T("ms.interest"), Of("interestPaise")),
            GridKit.Stat("Icon.IndianRupee", GridKit.T("ms.risk43b"), Of("atRisk43bPaise")),
        ]);
        stats.VerticalAlignment = VerticalAlignment.Center;
        _header.SetStats(stats, stats.Children.Count);
    }

    private async Task Load()
    {
        var t = _rate.Text.Trim();
        // Example: "8.5" gives 850; "8.125" gives 812.5, which decimal.Round rounds to even,
        // giving 812; blank, unparsable or negative text gives null.
        string? bp = t.Length > 0 && decimal.TryParse(t, NumberStyles.Number, CultureInfo.InvariantCulture,
            out var pct) && pct >= 0 ? ((long)decimal.Round(pct * 100)).ToString(CultureInfo.InvariantCulture) : null;
        // An expected failure clears the report, so the screen shows empty values rather than
        // figures computed at an older rate.
        try { _report = await _api.Get("/reports/msme", ("bankRateBp", bp)); }
        catch (Exception x) when (AccKit.Expected(x)) { _report = null; }
        // Only when the box is blank is it filled with the rate the server used, e.g. 650 shows as
        // "6.5" and 600 as "6", since "0.##" drops trailing zeros.
        if (t.Length == 0 && _report != null)
            _rate.Text = ((decimal)Js.Whole(_report["bankRateBp"]) / 100m).ToString("0.##", CultureInfo.InvariantCulture);
        RenderHeader();
        Render();
    }

    /// <summary>
    /// Re-reads the array from _report on each access and gives an empty list when there is no
    /// report or no suppliers key.
    /// </summary>
    private List<JsonNode> Suppliers => _report?["suppliers"]?.AsArray().Select(n => n!).ToList() ?? [];

    private void Render()
    {
        GridLength[] cols = [new(32), new(3, GridUnitType.Star), new(2, GridUnitType.Star), new(82), new(88), new(90), new(68), new(68)];
        _heads.Content = GridKit.Heads(cols, ["#", GridKit.T("rp.c.supplier"), GridKit.T("ms.bill"), GridKit.T("ms.payBy"),
            GridKit.T("ms.days"), GridKit.T("ms.openCol"), GridKit.T("ms.interest"), GridKit.T("ms.s43b")], [4, 5, 6]);
        _rows.Children.Clear();
        // n numbers the rows across all suppliers and later tells whether any bill was shown at
        // all.
        var n = 0;
        var fy = (string?)_report?["fy"]?["label"] ?? "";
        foreach (var s in Suppliers)
        {
            var pid = (string?)s["partyId"] ?? "";
            foreach (var h in s["bills"]?.AsArray().Select(x => x!) ?? [])
            {
                var row = GridKit.RowGrid(cols);
                var late = Js.Whole(h["lateDays"]);
                var daysLeft = Js.Whole(h["daysLeft"]);
                var interest = Js.Whole(h["interestPaise"]);
                var risk = (bool?)h["atRisk43b"] == true;
                row.Children.Add(ListPage.Text((++n).ToString(CultureInfo.InvariantCulture), 0, cols.Length, GridKit.B("Ink2")));
                row.Children.Add(ListPage.Text((string?)s["name"] ?? "", 1, cols.Length, null, FontWeights.SemiBold, tip: true));
                row.Children.Add(ListPage.Text(((string?)h["ref"] ?? "—") + " · " + InvoiceRules.Dmy((string?)h["date"] ?? ""), 2, cols.Length, null, null, tip: true));
                row.Children.Add(ListPage.Text(InvoiceRules.Dmy((string?)h["dueDate"] ?? ""), 3, cols.Length, null, FontWeights.Medium));
                // A late bill shows its days late in red; otherwise it shows the days left, in
                // amber at 7 or fewer, so 7 is amber and 8 is plain.
                row.Children.Add(ListPage.Text(late > 0 ? GridKit.T("ms.late", ("n", late)) : GridKit.T("ms.left", ("n", daysLeft)),
                    4, cols.Length, late > 0 ? GridKit.Hex("#b3261e") : daysLeft <= 7 ? GridKit.Amber : null,
                    late > 0 ? FontWeights.SemiBold : null, true));
                row.Children.Add(ListPage.Text(MedicineRules.Rupees(Js.Whole(h["openPaise"])), 5, cols.Length, null, FontWeights.SemiBold, true));
                row.Children.Add(ListPage.Text(interest > 0 ? MedicineRules.Rupees(interest) : "—", 6, cols.Length,
                    interest > 0 ? GridKit.Hex("#b3261e") : null, null, true));
                // At-risk takes precedence; otherwise suppliers marked applies43b show the ok
                // text, and all others show a dash; the tooltip below follows the same three
                // cases.
                var verdict = risk ? GridKit.T("ms.short.risk") : (bool?)s["applies43b"] == true ? GridKit.T("ms.short.ok") : "—";
                var cell = ListPage.Text(verdict, 7, cols.Length, risk ? GridKit.Hex("#b3261e") : GridKit.B("Ink2"),
                    risk ? FontWeights.SemiBold : null);
                cell.ToolTip = risk ? GridKit.T("ms.atRisk", ("fy", fy)) : (bool?)s["applies43b"] == true ? GridKit.T("ms.inTime") : GridKit.T("ms.notApplies");
                row.Children.Add(cell);
                // Every bill row of a supplier carries the same pid, so clicking any of them picks
                // the supplier and highlights all of its rows.
                _rows.Children.Add(GridKit.Line(row, _picked == pid, (string?)s["name"] ?? "", () => Pick(pid)));
            }
        }
        // The empty message appears only once a report exists: suppliers with no bills give the
        // all-paid text, no suppliers give the none text plus a hint.
        if (_report != null && n == 0)
            _rows.Children.Add(GridKit.Empty(GridKit.T(Suppliers.Count > 0 ? "ms.allPaid" : "ms.none"),
                Suppliers.Count > 0 ? null : GridKit.T("ms.noneHint")));
        _foot.Content = GridKit.Words(_report == null ? "" : GridKit.T("ms.foot",
            ("date", InvoiceRules.Dmy((string?)_report["asOf"] ?? "")), ("fy", fy), ("end", InvoiceRules.Dmy((string?)_report["fy"]?["end"] ?? ""))),
            12.5, GridKit.B("Ink2"));
    }

    private void Pick(string pid)
    {
        _picked = pid;
        // Render runs first so the highlight moves even if the supplier is no longer in the
        // report, in which case the side pane keeps its previous content.
        Render();
        var s = Suppliers.FirstOrDefault(s => (string?)s["partyId"] == pid);
        if (s == null) return;
        var cat = (string?)s["category"];
        var act = (string?)s["activity"];
        // The pay button only opens the payments page; it passes nothing about this supplier.
        var pay = AccKit.Wide(GridKit.Primary("Icon.IndianRupee", GridKit.T("ms.pay"), () => _shell.Navigate("/purchases/payments")));
        pay.Margin = new Thickness(0, 8, 0, 0);
        var pane = AccKit.Pane((string?)s["name"] ?? "", [
            AccKit.Lines([
                (GridKit.T("ms.udyam"), (string?)s["udyam"] ?? "—", null, false),
                (GridKit.T("ms.kind"), (cat == null ? "—" : GridKit.T("ms.cat." + cat)) + " · " + (act == null ? "—" : GridKit.T("ms.act." + act)), null, false),
                (GridKit.T("ms.payWithin"), GridKit.T("ms.daysWord", ("n", Js.Whole(s["dueDays"]))), null, false),
                (GridKit.T("ms.openCol"), MedicineRules.Rupees(Js.Whole(s["openPaise"])), GridKit.B("MedStrong"), true),
                (GridKit.T("ms.overdue"), MedicineRules.Rupees(Js.Whole(s["overduePaise"])), GridKit.Hex("#b3261e"), false)]),
            pay]);
        pane.Margin = new Thickness(0, 0, 0, 8);
        _supplier.Content = pane;
    }

    private UIElement MarkForm()
    {
        // The placeholder entry has an empty tag, so an empty Picked value means no supplier was
        // chosen.
        var party = AccKit.Combo(GridKit.T("rp.c.supplier"), [("", GridKit.T("ms.pickSupplier"))], "");
        var udyam = AccKit.Box(GridKit.T("ms.udyam"), 22);
        udyam.CharacterCasing = CharacterCasing.Upper;
        var cat = AccKit.Combo(GridKit.T("ms.category"), new[] { "micro", "small", "medium" }.Select(c => (c, GridKit.T("ms.cat." + c))), "micro");
        var act = AccKit.Combo(GridKit.T("ms.activity"), new[] { "trading", "manufacturing", "services" }.Select(a => (a, GridKit.T("ms.act." + a))), "trading");
        var days = AccKit.Box(GridKit.T("ms.agreedDays"), 3);
        var problem = AccKit.Problem();
        var hint = GridKit.Words(GridKit.T("ms.markHint"), 11.5, GridKit.B("Ink2"));
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Margin = new Thickness(0, 0, 0, 6);
        // Up to 100 suppliers are fetched when the view loads; a " ✓" suffix marks those that
        // already have a Udyam number, and an expected failure leaves only the placeholder.
        Loaded += async (_, _) =>
        {
            try
            {
                foreach (var p in ListPage.Items(await _api.Get("/parties", ("kind", "supplier"), ("limit", "100"))))
                    party.Items.Add(new ComboBoxItem
                    {
                        Content = (string?)p["name"] + ((string?)p["msmeUdyam"] is { Length: > 0 } ? " ✓" : ""),
                        Tag = (string?)p["id"] ?? ""
                    });
            }
            catch (Exception ex) when (AccKit.Expected(ex)) { }
        };
        // The button is declared before it is built so the click handler can disable it during the
        // request.
        Button save = null!;
        save = AccKit.Wide(GridKit.Outline("Icon.BadgeCheck", GridKit.T("ms.markSave"), async () =>
        {
            AccKit.Say(problem, null);
            // The number is trimmed and upper-cased before it is checked against UdyamRe and sent.
            var u = udyam.Text.Trim().ToUpperInvariant();
            if (AccKit.Picked(party).Length == 0) { AccKit.Say(problem, GridKit.T("ms.err.party")); return; }
            if (!AccountRules.UdyamRe.IsMatch(u)) { AccKit.Say(problem, GridKit.T("ms.err.udyam")); return; }
            // Agreed days are optional, but when given they must be one to three digits ("45"
            // passes, "4.5" and "1000" fail), which also keeps the int.Parse below from throwing.
            if (days.Text.Trim().Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(days.Text.Trim(), @"^[0-9]{1,3}$"))
            { AccKit.Say(problem, GridKit.T("ms.err.days")); return; }
            // Disabled while the PATCH runs to stop a second submit; the finally block re-enables
            // it even after a refusal.
            save.IsEnabled = false;
            try
            {
                var body = new JsonObject { ["msmeUdyam"] = u, ["msmeCategory"] = AccKit.Picked(cat), ["msmeActivity"] = AccKit.Picked(act) };
                if (days.Text.Trim().Length > 0) body["creditDays"] = int.Parse(days.Text.Trim(), System.Globalization.CultureInfo.InvariantCulture);
                await _api.Patch($"/parties/{AccKit.Picked(party)}", body);
                // The confirmation uses the combo text with any trailing spaces and check marks
                // trimmed, so the name appears without the " ✓" suffix.
                ListPage.Say(_said, GridKit.T("ms.marked", ("name", ((party.SelectedItem as ComboBoxItem)?.Content as string ?? "").TrimEnd(' ', '✓'))));
                // Only the Udyam and days boxes are cleared; the supplier, category and activity
                // choices remain, and Load refreshes the report with the new marking.
                udyam.Text = days.Text = "";
                await Load();
            }
            catch (Exception x) when (AccKit.Expected(x)) { AccKit.Say(problem, AccKit.Refusal(x)); }
            finally { save.IsEnabled = true; }
        }));
        return AccKit.Pane(GridKit.T("ms.markTitle"), [
            AccKit.Field(GridKit.T("rp.c.supplier"), party),
            AccKit.Field(GridKit.T("ms.udyam"), udyam),
            AccKit.Two(AccKit.Field(GridKit.T("ms.category"), cat), AccKit.Field(GridKit.T("ms.activity"), act)),
            AccKit.Field(GridKit.T("ms.agreedDays"), days),
            hint, problem, save]);
    }
}
