/*
 * Lists open unpaid bills for customers, or for suppliers when the flag is set, and shows a side
 * panel where a payment can be recorded against the picked party. Loaded first reads a branch id,
 * then Reload fetches dues, turns them into lines and calls RenderHeader and Render. Render
 * applies the age filter, keeps or moves the pick, rebuilds the rows and then RenderSide. Save
 * posts a payment for the picked party and calls Reload again. The methods share the pick, the
 * shown lines, the party the form was filled for, the payment key, the busy flag and a request
 * counter.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using static ZenroZo.Desktop.Items.GridKit;

namespace ZenroZo.Desktop.Bills;

public sealed class UdhaarView : UserControl
{
    /// <summary>
    /// Eight widths: a fixed 32-pixel serial column, then star ratios for bill, date, party,
    /// mobile, amount, due and days. Render's cols constant and the eight headings in Build match
    /// this count.
    /// </summary>
    private static readonly GridLength[] Columns =
    [
        new(32), new(16, GridUnitType.Star), new(13, GridUnitType.Star), new(22, GridUnitType.Star),
        new(15, GridUnitType.Star), new(13, GridUnitType.Star), new(13, GridUnitType.Star), new(8, GridUnitType.Star),
    ];

    private readonly ShellView _shell;
    private readonly bool _suppliers;
    private readonly ShopServer _api;
    /// <summary>
    /// Search debounce. Each keystroke restarts the 250 ms timer, so only a pause in typing reaches
    /// Reload.
    /// </summary>
    private readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly TextBox _search = new();
    private readonly DockPanel _header = new() { Margin = new(0, 0, 0, 8) };
    private readonly ContentControl _said = new() { Focusable = false };
    private readonly StackPanel _rows = new();
    private readonly ContentControl _side = new() { Focusable = false };

    /// <summary>
    /// Assigned in Build. When Build returns the no-access card they stay null, which is why
    /// RenderHeader's stat click and RenderSide check them.
    /// </summary>
    private ComboBox _age = null!;
    private Border _list = null!;
    /// <summary>
    /// The amount box, note box, mode strip and error text are created once and moved into each
    /// rebuilt form. This keeps typed text and focus across re-renders.
    /// </summary>
    private readonly TextBox _amount = new() { Height = 26, Width = 110, FontSize = 12.5, TextAlignment = TextAlignment.Right, VerticalContentAlignment = VerticalAlignment.Center, Padding = new(6, 0, 6, 0) };
    private readonly TextBox _note = new() { Height = 26, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center, Padding = new(6, 0, 6, 0), MaxLength = 300 };
    private readonly StackPanel _modes = new() { Orientation = Orientation.Horizontal, Margin = new(8, 0, 0, 0) };
    private readonly TextBlock _error = GridKit.Words("", 12.5, GridKit.B("Danger"));

    private string _q = "";
    /// <summary>
    /// Either "all" or a day count held as text, which Render parses.
    /// </summary>
    private string _ageKey = "all";
    private JsonNode? _dues;
    /// <summary>
    /// _all holds every line from the last reload. _shown is its age-filtered subset, which the
    /// rows, arrow keys and Save all read.
    /// </summary>
    private List<RegisterRules.UdhaarLine> _all = [], _shown = [];
    private string? _picked;
    private string? _branchId;
    private string _mode = "cash";
    /// <summary>
    /// Payment key sent with each save. It is replaced after a successful save and when the form is
    /// refilled for a different party. After a failure it is kept, so a retry reuses it.
    /// </summary>
    private string _key = Guid.NewGuid().ToString();
    private bool _busy;
    /// <summary>
    /// Request counter. Each Reload takes a new number and drops its response if a later Reload has
    /// started in the meantime.
    /// </summary>
    private int _ask;
    /// <summary>
    /// Party whose values are loaded in the form. Re-rendering for the same party keeps what the
    /// user typed.
    /// </summary>
    private string? _sideFor;
    private Grid? _noteBox;

    public UdhaarView(ShellView shell, bool suppliers = false)
    {
        _shell = shell;
        _suppliers = suppliers;
        _api = shell.Api;
        Focusable = true;
        AutomationProperties.SetName(_amount, T("ud.amount"));
        AutomationProperties.SetName(_note, T("ud.note"));
        _note.ToolTip = T("ud.note");
        _error.Visibility = Visibility.Collapsed;
        Content = Build();

        // The tick stops the timer first so it fires once per pause. It also skips the reload when
        // the trimmed text is unchanged, for example when only a trailing space was added.
        _typing.Tick += async (_, _) => { _typing.Stop(); if (_search.Text.Trim() == _q) return; _q = _search.Text.Trim(); await Reload(); };
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        foreach (var t in new[] { _amount, _note })
            t.PreviewKeyDown += async (_, e) => { if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None) { e.Handled = true; await Save(); } };
        _amount.TextChanged += (_, _) => _error.Visibility = Visibility.Collapsed;

        PreviewKeyDown += (_, e) =>
        {
            // Up and Down move the pick through the shown lines unless a ComboBox has focus, so
            // its own list still works. The index is clamped: with nothing picked (-1), Down gives
            // 0 and Up gives -2, clamped to 0. Up on the first row stays put.
            if (e.Key is not (Key.Down or Key.Up) || Keyboard.FocusedElement is ComboBox) return;
            e.Handled = true;
            var i = _shown.FindIndex(l => l.Key == _picked);
            if (_shown.Count > 0) Pick(_shown[Math.Clamp(i + (e.Key == Key.Down ? 1 : -1), 0, _shown.Count - 1)].Key);
        };
        Loaded += async (_, _) =>
        {
            Focus();
            // The branch is taken from the first entry of "branches" in the root response. If that
            // request fails it stays null, and Save then does nothing.
            try { _branchId = (await _api.Get(""))["branches"]?[0]?["id"]?.GetValue<string>(); }
            catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException) { _branchId = null; }
            await Reload();
        };
        Unloaded += (_, _) => _typing.Stop();
    }

    private bool Can(string p) => _shell.Info?.Can(p) ?? false;

    private UIElement Build()
    {
        // Without the view permission only a notice card is shown, and nothing else is built.
        if (!Can(_suppliers ? "purchase.view" : "party.view"))
            return Card(Words(T(_suppliers ? "po.noAccess" : "ud.noAccess"), 13, B("Ink2")), new(14));
        _age = ListPage.Combo(T("ud.age"),
        [
            ("all", T("ud.age.all")), ("30", T("ud.age.30")), ("60", T("ud.age.60")), ("90", T("ud.age.90")),
        ], "all", k => { _ageKey = k; Render(); });
        var reset = Outline("Icon.RotateCcw", T("ct.clear"), () => { _search.Text = ""; ListPage.Set(_age, "all"); }, 26);
        var foot = Words(T(_suppliers ? "po.oldestFirst" : "ud.oldestFirst"), 12, B("Ink2"));
        // The list 5, 6, 7 matches the amount, due and days columns, which Render right-aligns.
        _list = ListCard(new Border(), new ContentControl { Content = Heads(Columns, [
            "#", T("ud.colBill"), T("ud.colDate"), T(_suppliers ? "pl.supplier" : "bh.colCustomer"), T("bh.colMobile"), T("ud.colAmount"), T("ud.colDue"), T("ud.colDays"),
        ], [5, 6, 7]) }, _rows, foot);
        RenderHeader();
        _side.Content = Nothing(_suppliers ? "company-stock" : "medicine-jar", T(_suppliers ? "po.pick" : "ud.pick"));
        return ListPage.Screen([
            _header,
            ListPage.Filters([(SearchBox(_search, T(_suppliers ? "po.search" : "ud.search")), new(3, GridUnitType.Star)), (_age, new(1.2, GridUnitType.Star)), (reset, GridLength.Auto)]),
            _said,
            ListPage.Body(_list, _side),
        ]);
    }

    private void RenderHeader()
    {
        var due = _dues;
        // Sums dues older than 30 days across all lines, whatever age filter is active. Lines of
        // 45 days at ₹500 and 20 days at ₹300 give ₹500.
        var over30 = _all.Where(l => l.Days > 30).Sum(l => l.DuePaise);
        _header.Children.Clear();
        _header.Children.Add(Docked(Words(T(_suppliers ? "po.title" : "ud.title"), 15, B("Ink"), FontWeights.Bold), Dock.Left, new(0, 0, 12, 0)));
        _header.Children.Add(Docked(_suppliers
            ? Outline("Icon.Wallet", T("pl.title"), () => _shell.Navigate("/purchases"), 28)
            : Outline("Icon.Wallet", T("pi.title"), () => _shell.Navigate("/bills/payments"), 28), Dock.Right, new(12, 0, 0, 0)));
        // Stats show no value until a dues response has arrived, and again after a failed reload.
        // The old-dues stat toggles the age filter between "30" and "all".
        var stats = Stats([
            Stat("Icon.Users", T(_suppliers ? "po.suppliers" : "ud.customers"), due is null ? null : Count(Js.Whole(due["count"]))),
            Stat("Icon.ReceiptText", T(_suppliers ? "po.bills" : "ud.bills"), due is null ? null : Count(Js.Whole(due["unpaidBills"]?["count"]))),
            Stat("Icon.IndianRupee", T(_suppliers ? "po.total" : "ud.total"), due is null ? null : MedicineRules.Rupees(Js.Whole(due["totalPaise"]))),
            Stat("Icon.CalendarClock", T("ud.old"), due is null ? null : MedicineRules.Rupees(over30), _ageKey == "30", () => { if (_age is not null) ListPage.Set(_age, _ageKey == "30" ? "all" : "30"); }, true),
        ]);
        stats.VerticalAlignment = VerticalAlignment.Center;
        _header.Children.Add(stats);
    }

    private async Task Reload()
    {
        var ask = ++_ask;
        JsonNode due;
        try
        {
            // An empty search is sent as null for "q". Kind picks supplier or customer dues.
            due = await _api.Get("/dues", ("kind", _suppliers ? "supplier" : "customer"), ("bills", "1"), ("q", _q.Length > 0 ? _q : null));
        }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException) { due = null!; }
        // A newer Reload has started, so this response is dropped without touching state.
        if (ask != _ask) return;
        _dues = due;
        _all = RegisterRules.UdhaarLines(due, ListPage.Today());
        RenderHeader();
        Render();
    }

    private void Render()
    {
        // The filter keeps lines strictly older than the chosen count. With "30", a 30-day line is
        // hidden and a 31-day line is shown.
        _shown = _ageKey == "all" ? _all : _all.Where(l => l.Days > int.Parse(_ageKey, System.Globalization.CultureInfo.InvariantCulture)).ToList();
        // The pick survives only if its line is still shown. Otherwise it moves to the first shown
        // line, or to null when none are shown.
        if (!_shown.Any(l => l.Key == _picked)) _picked = _shown.Count > 0 ? _shown[0].Key : null;

        _rows.Children.Clear();
        // The empty message names the search text when there is one. The hint appears only when
        // there is no search.
        if (_shown.Count == 0)
            _rows.Children.Add(Empty(_q.Length > 0 ? T(_suppliers ? "po.noneSearch" : "ud.noneSearch", ("q", _q)) : T(_suppliers ? "po.none" : "ud.none"),
                _q.Length > 0 ? null : T(_suppliers ? "po.noneHint" : "ud.noneHint")));
        const int cols = 8;
        for (var i = 0; i < _shown.Count; i++)
        {
            var l = _shown[i];
            var r = RowGrid(Columns);
            var c = 0;
            var n = Words((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), 12.5, B("Ink2"));
            n.TextAlignment = TextAlignment.Center;
            r.Children.Add(Cell(n, c++, 30, cols));
            r.Children.Add(ListPage.Text(RegisterRules.OpenLabel(l.Kind, l.Label), c++, cols, weight: FontWeights.SemiBold));
            r.Children.Add(ListPage.Text(RegisterRules.Dmy(l.Date), c++, cols, B("Ink2")));
            r.Children.Add(ListPage.Text((string?)l.Customer["name"] ?? "", c++, cols, tip: true));
            r.Children.Add(ListPage.Text((string?)l.Customer["phone"] is { Length: > 0 } p ? p : "—", c++, cols, B("Ink2")));
            r.Children.Add(ListPage.Text(MedicineRules.Rupees(l.TotalPaise), c++, cols, right: true));
            r.Children.Add(ListPage.Text(MedicineRules.Rupees(l.DuePaise), c++, cols, weight: FontWeights.SemiBold, right: true));
            // Days are red above 60 and amber from 31 to 60, and they are semibold above 30.
            r.Children.Add(ListPage.Text(l.Days.ToString(System.Globalization.CultureInfo.InvariantCulture), c++, cols,
                l.Days > 60 ? B("Danger") : l.Days > 30 ? Amber : B("Ink2"), l.Days > 30 ? FontWeights.SemiBold : null, right: true));

            // Copied into a local so each row's click handler captures its own key.
            var key = l.Key;
            var line = Line(r, key == _picked, RegisterRules.OpenLabel(l.Kind, l.Label), () => Pick(key));
            // A double-click opens the invoice only for customer lines of kind sales_invoice that
            // carry an id.
            line.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2 && !_suppliers && l.Kind == "sales_invoice" && l.Id is { } s) _shell.Open("/bills/invoice", new InvoiceView(_shell, s)); };
            _rows.Children.Add(line);
        }
        // RenderSide still refills the form only when the party differs from the one it was last
        // filled for.
        RenderSide(fresh: true);
    }

    private void Pick(string key)
    {
        // Picking the row that is already picked skips a full rebuild.
        if (key == _picked) return;
        _picked = key;
        Render();
    }

    /// The picked party's open bills, oldest first, and, where allowed, a form for recording a payment.
    /// A fresh pick opens at the full due amount. Each save takes its own key, so pressing it twice records once.
    private void RenderSide(bool fresh)
    {
        var l = _shown.FirstOrDefault(x => x.Key == _picked);
        // Clearing _sideFor here means the next pick, even of the same party, refills the form.
        if (l is null || _list is null) { _sideFor = null; _side.Content = Nothing(_suppliers ? "company-stock" : "medicine-jar", T(_suppliers ? "po.pick" : "ud.pick")); return; }

        var p = l.Customer;
        var party = (string?)p["partyId"];
        if (fresh && _sideFor != party)
        {
            // The full due is shown in rupees. 12345 paise gives "123.45", and 10000 paise gives
            // "100".
            _amount.Text = ((decimal)Js.Whole(p["duePaise"]) / 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            _note.Text = "";
            _mode = "cash";
            _error.Visibility = Visibility.Collapsed;
            _key = Guid.NewGuid().ToString();
        }
        _sideFor = party;

        var facts = new StackPanel();
        facts.Children.Add(Words((string?)p["phone"] is { Length: > 0 } ph ? ph : "—", 12, B("Ink2")));
        var grid = new List<(string, TextBlock)> { (T(_suppliers ? "po.owe" : "ud.dueNow"), Words(MedicineRules.Rupees(Js.Whole(p["duePaise"])), 14, B("MedStrong"), FontWeights.Bold)) };
        // The credit limit row appears only when the limit is positive.
        if (Js.Whole(p["creditLimitPaise"]) > 0) grid.Add((T("ud.limit"), Words(MedicineRules.Rupees(Js.Whole(p["creditLimitPaise"])), 12.5)));
        grid.Add((T("ud.openBills"), Words(Count(Js.Whole(p["openBills"])), 12.5)));
        facts.Children.Add(Facts(grid));
        // Lists the party's bills from its own "bills" array, or an empty table when the array is
        // absent.
        var bills = MiniTable([38, 30, 32], [T("ud.colBill"), T("ud.colDate"), T("ud.colDue")], [2],
            (p["bills"]?.AsArray() ?? new JsonArray()).Select(b => new FrameworkElement[] {
                Words(RegisterRules.OpenLabel((string?)b!["kind"] ?? "", (string?)b["label"] ?? ""), 12, B("Ink"), FontWeights.Medium),
                Words(RegisterRules.Dmy((string?)b["date"] ?? ""), 12),
                Words(MedicineRules.Rupees(Js.Whole(b["duePaise"])), 12),
            }));
        bills.Margin = new(0, 10, 0, 0);
        facts.Children.Add(bills);

        FrameworkElement? actions = null;
        // Without the pay or receive permission, the panel shows facts only, with no form.
        if (Can(_suppliers ? "purchase.manage" : "payment.create"))
        {
            var form = new StackPanel();
            form.Children.Add(new Border { Height = 1, Background = B("Line"), Margin = new(0, 0, 0, 8) });
            form.Children.Add(IconText("Icon.BookOpenText", T(_suppliers ? "po.pay" : "ud.receive"), B("Ink"), 15, FontWeights.SemiBold));

            var withAmount = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 6, 0, 0) };
            (_amount.Parent as Panel)?.Children.Remove(_amount);
            (_modes.Parent as Panel)?.Children.Remove(_modes);
            withAmount.Children.Add(_amount);
            withAmount.Children.Add(_modes);
            RenderModes();
            form.Children.Add(withAmount);
            // The hinted note wrapper is built on first use and reused after that.
            _noteBox ??= NewBillView.Hinted(_note);
            (_noteBox.Parent as Panel)?.Children.Remove(_noteBox);
            _noteBox.Margin = new(0, 6, 0, 0);
            form.Children.Add(_noteBox);
            (_error.Parent as Panel)?.Children.Remove(_error);
            _error.Margin = new(0, 4, 0, 0);
            _error.TextWrapping = TextWrapping.Wrap;
            form.Children.Add(_error);

            // The label reads "saving" while _busy is set when this render runs.
            var save = Primary("Icon.IndianRupee", _busy ? T("ud.saving") : T(_suppliers ? "po.save" : "ud.save"), async () => await Save());
            save.Margin = new(0, 8, 0, 0);
            ((Border)save.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
            form.Children.Add(save);
            actions = form;
        }
        _side.Content = SidePanel((string?)p["name"] ?? "", facts, actions, _list);
    }

    /// Cash, UPI or card for customers; suppliers can also be paid by bank.
    private void RenderModes() => NewBillView.Segments(_modes, _suppliers
        ? [("cash", "Cash"), ("upi", "UPI"), ("card", "Card"), ("bank", "Bank")]
        : [("cash", T("nb.cash")), ("upi", T("nb.upi")), ("card", T("nb.card"))], _mode, m => { _mode = m; RenderModes(); }, 52, 26);

    private async Task Save()
    {
        var l = _shown.FirstOrDefault(x => x.Key == _picked);
        // Save does nothing when no line is picked, a save is already running, or no branch is
        // known.
        if (l is null || _busy || _branchId is null) return;
        var due = Js.Whole(l.Customer["duePaise"]);
        // The amount must parse to positive paise no larger than the party's due. With a due of
        // 50000 paise, typing "600" gives 60000 and shows the error.
        if (BillRules.Money(_amount.Text) is not { } paise || paise <= 0 || paise > due)
        {
            _error.Text = T("ud.err.amount", ("due", MedicineRules.Rupees(due)));
            _error.Visibility = Visibility.Visible;
            _amount.Focus();
            return;
        }
        _busy = true;
        try
        {
            // Direction "in" records money received from a customer; "out" records money paid to a
            // supplier.
            var body = new JsonObject
            {
                ["direction"] = _suppliers ? "out" : "in",
                ["partyId"] = (string?)l.Customer["partyId"],
                ["branchId"] = _branchId,
                ["mode"] = _mode,
                ["amountPaise"] = paise,
            };
            if (_note.Text.Trim().Length > 0) body["notes"] = _note.Text.Trim();
            // The same key is used in the path and as the request's key argument.
            var saved = await _api.Post("/payments/" + _key, body, _key);
            _key = Guid.NewGuid().ToString();
            _sideFor = null; // the next render refills the amount from the new balance
            ListPage.Say(_said, T(_suppliers ? "po.saved" : "ud.saved", ("amount", MedicineRules.Rupees(paise)), ("name", (string?)l.Customer["name"] ?? ""), ("no", (string?)saved["payment"]?["receiptNo"] ?? "—")));
            // _busy is cleared before Reload so the rebuilt side panel shows the normal save
            // label.
            _busy = false;
            await Reload();
        }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException)
        {
            _busy = false;
            // Shows the first field message when the server returned field errors, otherwise its
            // message; network failures and timeouts get a generic text. _key is unchanged, so a
            // retry sends the same key.
            _error.Text = e is ServerError se ? se.Fields.Count > 0 ? se.Fields.Values.First() : se.Message : T("ud.err.net");
            _error.Visibility = Visibility.Visible;
        }
    }
}
