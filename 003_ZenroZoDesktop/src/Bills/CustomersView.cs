/*
 * Shows the shop's customers as a paged list from "/parties" with kind=customer, filtered by
 * search text and a who combo, under a header of totals from a separate summary request. A side
 * pane shows the picked customer's details and ledger, or an add/edit form. The fields _items,
 * _picked, _cursors, _editing and _adding are shared: Load fills the list, Render draws the rows,
 * and RenderSide picks the pane from those flags. Load numbers each request through _ask so that
 * late replies are dropped, and Reload restarts paging at page one. Saving posts or patches the
 * customer, then reloads the totals and the list.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Accounts;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Reports;
using ZenroZo.Desktop.Settings;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Bills;

/// <summary>
/// Parties › Customers. A customer is a person we sell to, with the khata we
/// keep of what they owe and what they pay back. A row picks one, a pane on
/// the right shows it.
/// </summary>
public sealed class CustomersView : UserControl
{
    /// <summary>
    /// Seven column widths shared by the header table and every row grid. Their order matches the
    /// header labels in Build and the indexes 0 to 6 used in Render, so a new column has to be
    /// added in all three places.
    /// </summary>
    static readonly GridLength[] Cols =
    [
        new(32), new(25, GridUnitType.Star), new(16, GridUnitType.Star),
        new(12, GridUnitType.Star), new(80), new(14, GridUnitType.Star), new(84),
    ];

    /// <summary>
    /// _head holds the title and stat header, and _said holds the status message shown after a
    /// save.
    /// </summary>
    readonly ContentControl _head = new() { Focusable = false }, _said = new() { Focusable = false };
    readonly TextBox _search = new();
    /// <summary>
    /// Filter values are "all", "receive" and "archived", and Load turns them into the due and
    /// status query parameters.
    /// </summary>
    readonly ComboBox _who;
    readonly StackPanel _rows = new();
    readonly ContentControl _foot = new() { Focusable = false }, _side = new() { Focusable = false };
    /// <summary>
    /// Debounce for the search box: each keystroke restarts this timer, so Reload runs only once
    /// typing pauses for 250 ms.
    /// </summary>
    readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(250) };
    List<JsonNode> _items = [];
    JsonNode? _summary;
    /// <summary>
    /// Stack of page cursors. Entry 0 is null for the first page and the last entry is the current
    /// page's cursor, so Count − 1 is the zero-based page index used for row numbers.
    /// </summary>
    readonly List<string?> _cursors = [null];
    /// <summary>
    /// _next is the cursor the server gave for the following page, or null when there is none.
    /// _picked is the id of the selected customer.
    /// </summary>
    string? _next, _picked;
    /// <summary>
    /// Side-pane mode flags. While either one is set, the arrow keys do not move the selection.
    /// </summary>
    bool _editing, _adding;
    /// <summary>
    /// Request counter. Each Load takes the next number, and its reply is applied only if no later
    /// Load started in the meantime.
    /// </summary>
    int _ask;
    /// <summary>
    /// Page size. It is also used to number rows across pages.
    /// </summary>
    const int Size = 50;

    public CustomersView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        _who = AccKit.Combo(GridKit.T("cu.who"), [("all", GridKit.T("cu.w.all")), ("receive", GridKit.T("cu.w.receive")),
            ("archived", GridKit.T("cu.w.archived"))], "all");
        // _shell and _who are set before Build runs, because Build checks permissions through
        // _shell and places _who among the filters.
        Content = Build();

        // The timer stops itself first, so each pause in typing triggers exactly one reload.
        _typing.Tick += async (_, _) => { _typing.Stop(); await Reload(); };
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        _who.SelectionChanged += async (_, _) => await Reload();
        // Totals come before the list, and each one redraws the header when it finishes.
        Loaded += async (_, _) => { await Totals(); await Load(); };
        Unloaded += (_, _) => _typing.Stop();
        // Up and Down move the selection within the current page. They are ignored while the form
        // is open, and when the key comes from a combo box so the combo keeps its own arrow keys.
        PreviewKeyDown += (_, e) =>
        {
            bool typing = _editing || _adding || e.Key is not (Key.Down or Key.Up),
                 fromCombo = e.OriginalSource is ComboBox or ComboBoxItem;
            if (typing || fromCombo) return;
            if (_items.Count == 0) return;
            // FindIndex gives −1 when nothing is picked, so Down lands on row 0 and Up is clamped
            // to 0. On the last of 50 rows, Down stays at 49 and does not turn the page.
            int i = Math.Clamp(_items.FindIndex(r => (string?)r["id"] == _picked)
                + (e.Key == Key.Down ? 1 : -1), 0, _items.Count - 1);
            e.Handled = true;
            _picked = (string?)_items[i]["id"];
            Render();
        };
    }

    readonly ShellView _shell;
    readonly ShopServer _api;

    /// <summary>
    /// Returns false while the shell has no Info.
    /// </summary>
    bool Can(string p) => _shell.Info?.Can(p) ?? false;

    UIElement Build()
    {
        // Without party.view only a notice card is built, with no filters or table.
        if (!Can("party.view")) return GridKit.Card(GridKit.Words(GridKit.T("cu.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));
        RenderHead();
        // Clearing the text restarts the debounce timer, and picking "all" goes through the
        // combo's selection handler.
        var clear = GridKit.Outline("Icon.RotateCcw", GridKit.T("ct.clear"), () =>
        {
            _search.Text = ""; AccKit.Pick(_who, "all");
        }, 26);
        var table = SettingsKit.Table(Cols, ["#", GridKit.T("cu.name"), GridKit.T("bh.colMobile"), GridKit.T("cu.city"),
            GridKit.T("cu.price"), GridKit.T("cu.owes"), GridKit.T("cu.last")], [5], _rows, _foot);
        return ListPage.Screen(_head,
            ListPage.Filters(
                (GridKit.SearchBox(_search, GridKit.T("cu.search")), new(3, GridUnitType.Star)),
                (_who, new(1, GridUnitType.Star)),
                (clear, GridLength.Auto)),
            _said, ListPage.Body(table, _side, 340));
    }

    void RenderHead()
    {
        // The to-collect stat works as a toggle. It shows as active when "receive" is picked, and
        // clicking it switches between "receive" and "all". The amount is summary receivePaise
        // converted to rupees, and it stays empty while there is no summary.
        var owed = GridKit.Stat("Icon.IndianRupee", GridKit.T("cu.toCollect"), _summary == null ? null : MedicineRules.Rupees(Js.Whole(_summary["receivePaise"])),
            AccKit.Picked(_who) == "receive", () => AccKit.Pick(_who, AccKit.Picked(_who) == "receive" ? "all" : "receive"), true);
        _head.Content = ListPage.Header(GridKit.T("cu.title"),
            [GridKit.Stat("Icon.Users", GridKit.T("cu.count"), _summary == null ? null : GridKit.Count(Js.Whole(_summary["parties"]))),
             owed,
             GridKit.Stat("Icon.ShieldAlert", GridKit.T("cu.overLimit"), _summary == null ? null : GridKit.Count(Js.Whole(_summary["overLimit"])))],
            Can("party.manage") ? GridKit.Primary("Icon.UserPlus", GridKit.T("cu.add"), () => { _adding = true; _editing = false; RenderSide(); }) : null);
    }

    /// <summary>
    /// Requests the customer list with limit 1 only to read its summary block, and the returned
    /// item is ignored. On an expected failure the summary is cleared, so the stats show blank.
    /// </summary>
    async Task Totals()
    {
        try
        {
            var r = await _api.Get("/parties", ("kind", "customer"), ("limit", "1"));
            _summary = r["summary"];
        }
        catch (Exception e) when (AccKit.Expected(e)) { _summary = null; }
        RenderHead();
    }

    async Task Reload()
    {
        // Resets the cursor stack to the single null first-page entry, so a changed filter starts
        // again at page one.
        _cursors.Clear(); _cursors.Add(null);
        await Load();
    }

    async Task Load()
    {
        // The number is taken before the await so it can be compared once the reply arrives.
        int ask = ++_ask;
        string who = AccKit.Picked(_who);
        try
        {
            // "All" and "receive" both ask for active customers, and only "archived" asks for
            // archived ones. The cursor sent is the top of the stack, which is null on page one.
            var page = await _api.Get("/parties",
                ("kind", "customer"), ("q", _search.Text.Trim()),
                ("due", who == "receive" ? "receive" : null), ("status", who == "archived" ? "archived" : "active"),
                ("limit", Size.ToString(System.Globalization.CultureInfo.InvariantCulture)), ("cursor", _cursors[^1]));
            // A newer Load has started, so its reply wins and this one is discarded.
            if (ask != _ask) return;
            _items = ListPage.Items(page); _next = (string?)page["nextCursor"];
        }
        catch (Exception e) when (AccKit.Expected(e))
        {
            if (ask != _ask) return;
            _items = []; _next = null;
        }
        // Keeps the selection if it is still on this page. Otherwise it falls to the first row, or
        // to null when the page is empty.
        if (!_items.Any(r => (string?)r["id"] == _picked)) _picked = (string?)_items.FirstOrDefault()?["id"];
        RenderHead();
        Render();
    }

    void Render()
    {
        _rows.Children.Clear();
        // For example, on the third page _cursors holds 3 entries, so first = 2 × 50 + 1 = 101.
        int first = (_cursors.Count - 1) * Size + 1;
        for (int i = 0; i < _items.Count; i++)
        {
            var r = _items[i];
            string id = (string)r["id"]!;
            // A positive balance is money the customer owes, shown in amber. A negative one is an
            // advance, shown with a minus in the Sales colour.
            long owes = Js.Whole(r["balancePaise"]);
            int n = first + i;
            var row = GridKit.RowGrid(Cols);
            row.Children.Add(ListPage.Text(n.ToString(System.Globalization.CultureInfo.InvariantCulture), 0, Cols.Length, GridKit.B("Ink2"), null, false, false));
            row.Children.Add(ListPage.Text((string?)r["name"] ?? "", 1, Cols.Length, null, FontWeights.SemiBold, false, true));
            row.Children.Add(ListPage.Text((string?)r["phone"] ?? "—", 2, Cols.Length, null, null, false, false));
            row.Children.Add(ListPage.Text((string?)r["city"] ?? "—", 3, Cols.Length, GridKit.B("Ink2"), null, false, false));
            row.Children.Add(ListPage.Text((string?)r["priceTier"] == "wholesale" ? GridKit.T("bp.wholesale") : GridKit.T("bp.retail"), 4, Cols.Length, null, null, false, false));
            // For example, −12500 paise shows as "−" followed by Rupees(12500), and zero shows a
            // dash.
            row.Children.Add(ListPage.Text(owes == 0 ? "—" : owes > 0 ? MedicineRules.Rupees(owes) : "−" + MedicineRules.Rupees(-owes),
                5, Cols.Length, owes > 0 ? GridKit.Amber : owes < 0 ? GridKit.B("Sales") : null, FontWeights.SemiBold, true, false));
            var last = (string?)r["lastActivityDate"];
            // The date is formatted only when the text has at least the 10 characters of a date.
            // Otherwise a dash is shown.
            row.Children.Add(ListPage.Text(last != null && last.Length >= 10 ? InvoiceRules.Dmy(last) : "—", 6, Cols.Length, GridKit.B("Ink2"), null, false, false));
            // Clicking a row selects it, leaves edit and add mode, and redraws the whole list so
            // the highlight moves.
            _rows.Children.Add(GridKit.Line(row, id == _picked, GridKit.T("cu.name") + ": " + (string?)r["name"],
                () => { _picked = id; _editing = _adding = false; Render(); }));
        }
        if (_items.Count == 0) _rows.Children.Add(GridKit.Empty(_search.Text.Trim().Length > 0
            ? GridKit.T("cu.noneSearch", ("q", _search.Text.Trim())) : GridKit.T("cu.none")));
        // With 37 rows on page three, the pager shows 101 to 137, and an empty page shows 0 to 0.
        // Previous pops a cursor unless already on page one, and Next pushes _next when there is
        // one.
        _foot.Content = ListPage.Pager(GridKit.T("cu.showing", ("from", _items.Count == 0 ? 0 : first), ("to", _items.Count == 0 ? 0 : first + _items.Count - 1)),
            _cursors.Count, _next != null, async () => { if (_cursors.Count > 1) { _cursors.RemoveAt(_cursors.Count - 1); await Load(); } },
            async () => { if (_next != null) { _cursors.Add(_next); await Load(); } });
        RenderSide();
    }

    /// <summary>
    /// The picked customer's node on the current page, or null when it is not on this page.
    /// </summary>
    JsonNode? Sel => _items.FirstOrDefault(r => (string?)r["id"] == _picked);

    void RenderSide()
    {
        // Add mode takes priority over any selection.
        if (_adding) { _side.Content = Form(null); return; }
        var sel = Sel;
        if (sel == null)
        {
            var e = GridKit.Card(GridKit.Words(GridKit.T("cu.pick"), 13, GridKit.B("Ink2")), new Thickness(16));
            ((TextBlock)e.Child).TextWrapping = TextWrapping.Wrap; e.VerticalAlignment = VerticalAlignment.Top;
            _side.Content = e; return;
        }
        if (_editing) _side.Content = Form(sel);
        else _ = Details(sel);
    }

    async Task Details(JsonNode c)
    {
        string id = (string)c["id"]!;
        long owes = Js.Whole(c["balancePaise"]);
        var limitRaw = c["creditLimitPaise"];
        // A credit limit counts only when it is a JSON number. A null or missing value means no
        // limit.
        long? limit = limitRaw?.GetValueKind() == JsonValueKind.Number ? Js.Whole(limitRaw) : null;

        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var right = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        right.Children.Add(GridKit.Right(GridKit.Words(owes < 0 ? GridKit.T("cu.advance") : GridKit.T("cu.owes"), 12, GridKit.B("Ink2"))));
        right.Children.Add(GridKit.Right(GridKit.Words(MedicineRules.Rupees(Math.Abs(owes)), 17, owes > 0 ? GridKit.Amber : owes < 0 ? GridKit.B("Sales") : GridKit.B("Ink"), FontWeights.Bold)));
        top.Children.Add(GridKit.Docked(right, Dock.Right));
        var how = new StackPanel();
        how.Children.Add(GridKit.Words((string?)c["priceTier"] == "wholesale" ? GridKit.T("bp.wholesale") : GridKit.T("bp.retail"), 12, GridKit.B("Ink2")));
        top.Children.Add(how);

        var items = new List<UIElement> { top };
        // The note shows only when a limit exists and the balance is above it. A limit of 0 with
        // any positive balance qualifies.
        if (limit is { } lim && owes > lim)
        {
            var note = GridKit.Words(GridKit.T("cu.overBy", ("limit", MedicineRules.Rupees(lim))), 12, GridKit.Hex("#7a5300"));
            note.TextWrapping = TextWrapping.Wrap;
            items.Add(new Border { Child = note, Background = GridKit.Hex("#fff8e1"), BorderBrush = GridKit.Hex("#f0d58a"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 3, 8, 3), Margin = new Thickness(0, 0, 0, 6) });
        }
        var facts = new List<(string, TextBlock)> { (GridKit.T("bh.colMobile"), Words((string?)c["phone"] ?? "—")) };
        // Joins the non-empty parts among billing address, city and pincode with commas.
        string addr = string.Join(", ", new[] { (string?)c["billingAddress"], (string?)c["city"], (string?)c["pincode"] }.Where(x => !string.IsNullOrEmpty(x)));
        facts.Add((GridKit.T("cu.address"), Words(addr.Length > 0 ? addr : "—")));
        facts.Add(("GSTIN", Words((string?)c["gstin"] ?? "—")));
        facts.Add((GridKit.T("cu.limit"), Words(limit is { } n ? MedicineRules.Rupees(n) : GridKit.T("cu.noLimit"))));
        string? ns = (string?)c["notes"];
        if (ns != null && ns.Length > 0) facts.Add((GridKit.T("cu.notes"), Words(ns)));
        items.Add(GridKit.Facts(facts, 96));

        var ledger = GridKit.IconText("Icon.BookOpenText", GridKit.T("cu.khata"), GridKit.B("Ink"), 14, FontWeights.SemiBold);
        ledger.Margin = new Thickness(0, 8, 0, 4);
        items.Add(ledger);
        var table = GridKit.MiniTable([72, 110, 78, 80],
            [GridKit.T("rp.c.date"), GridKit.T("cu.what"), GridKit.T("cu.amount"), GridKit.T("cu.balance")], [2, 3], null);
        items.Add(table);
        // Remembers where the empty ledger table sits among the items. The later swap uses index
        // tablePlace + 1 in the pane's StackPanel, so it counts on exactly one child ahead of
        // these items there.
        int tablePlace = items.Count - 1;

        var big = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        if (Can("party.manage")) big.Children.Add(AccKit.Wide(GridKit.Outline("Icon.Pencil", GridKit.T("cu.edit"), () => { _editing = true; RenderSide(); }, 28)));
        if (owes > 0 && Can("payment.create"))
        {
            // Shown only when the customer owes money and the user may create payments. It
            // navigates to the udhaar page rather than taking the payment here.
            var receive = AccKit.Wide(GridKit.Primary("Icon.Wallet", GridKit.T("ud.receive"), () => _shell.Navigate("/bills/udhaar")));
            receive.Margin = new Thickness(0, 6, 0, 0);
            big.Children.Add(receive);
        }
        items.Add(big);
        _side.Content = AccKit.Pane((string?)c["name"] ?? "", [.. items]);

        // The customer's side of the khata, newest first.
        List<JsonNode> rows;
        // A failed fetch leaves the list empty, which shows the no-khata hint.
        try { rows = ListPage.Items(await _api.Get("/parties/" + id + "/ledger")); }
        catch (Exception e) when (AccKit.Expected(e)) { rows = []; }
        // After the await, the result is dropped if another customer was picked or a form was
        // opened, so a late reply cannot overwrite the newer pane.
        if (_picked != id || _editing || _adding) return;
        // Reverses the server's order and keeps the first 30 entries, so the pane shows the last
        // 30 rows of the server's list.
        var cells = rows.AsEnumerable().Reverse().Take(30).Select(l =>
        {
            long debit = Js.Whole(l["debitPaise"]), credit = Js.Whole(l["creditPaise"]), balance = Js.Whole(l["balancePaise"]);
            string on = (string?)l["entryDate"] ?? "";
            return new FrameworkElement[]
            {
                GridKit.Words(on.Length >= 10 ? $"{on[8..10]}/{on[5..7]}/{on[2..4]}" : on, 12, GridKit.B("Ink")),
                GridKit.Words(CustomerRules.SourceWord((string?)l["sourceType"] ?? ""), 12, GridKit.B("Ink")),
                GridKit.Right(GridKit.Words(debit > 0 ? MedicineRules.Rupees(debit) : "−" + MedicineRules.Rupees(credit), 12,
                    credit > 0 ? GridKit.B("Sales") : GridKit.B("Ink"))),
                GridKit.Right(GridKit.Words(balance < 0 ? "−" + MedicineRules.Rupees(-balance) : MedicineRules.Rupees(balance), 12, GridKit.B("Ink"), FontWeights.Medium)),
            };
        }).ToList();
        // Continues only if the pane still has the Border, ScrollViewer and StackPanel shape built
        // above. If the content was replaced meanwhile, there is nothing to update.
        if (_side.Content is not Border { Child: ScrollViewer { Content: StackPanel side } }) return;
        side.Children.RemoveAt(tablePlace + 1);
        side.Children.Insert(tablePlace + 1, cells.Count > 0 ? GridKit.MiniTable([72, 110, 78, 80],
            [GridKit.T("rp.c.date"), GridKit.T("cu.what"), GridKit.T("cu.amount"), GridKit.T("cu.balance")], [2, 3], cells) : BranchesView.Hint(GridKit.T("cu.noKhata")));
    }

    // The form

    Border Form(JsonNode? c)
    {
        // Only with party.balance.manage are the price tier, credit limit and opening balance
        // shown and sent.
        bool money = Can("party.balance.manage");
        TextBox name = AccKit.Box(GridKit.T("cu.name"), 120), phone = AccKit.Box(GridKit.T("bh.colMobile"), 16),
             gstin = AccKit.Box("GSTIN", 15), address = AccKit.Box(GridKit.T("cu.address"), 250),
             city = AccKit.Box(GridKit.T("cu.city"), 60), pin = AccKit.Box(GridKit.T("bp.pincode"), 6),
             limit = AccKit.Box(GridKit.T("cu.limitRs"), 14, true), opening = AccKit.Box(GridKit.T("cu.openingRs"), 14, true),
             notes = AccKit.Box(GridKit.T("cu.notes"), 500);
        gstin.CharacterCasing = CharacterCasing.Upper;
        var tier = AccKit.Combo(GridKit.T("cu.price"), [("retail", GridKit.T("bp.retail")), ("wholesale", GridKit.T("bp.wholesale"))], (string?)c?["priceTier"] ?? "retail");
        // The switch is on for new customers and whenever active is missing. Only an explicit
        // false turns it off.
        var active = new SwitchRow(GridKit.T("cu.active"), GridKit.T("cu.activeHint"), (bool?)c?["active"] != false);
        name.Text = (string?)c?["name"] ?? ""; phone.Text = (string?)c?["phone"] ?? ""; gstin.Text = (string?)c?["gstin"] ?? "";
        address.Text = (string?)c?["billingAddress"] ?? ""; city.Text = (string?)c?["city"] ?? ""; pin.Text = (string?)c?["pincode"] ?? "";
        var limitRaw = c?["creditLimitPaise"]; long? lim = limitRaw?.GetValueKind() == JsonValueKind.Number ? Js.Whole(limitRaw) : null;
        // Converts paise to rupee text. For example, 150050 becomes "1500.5", because "0.##" drops
        // trailing zeros and the invariant culture keeps the dot.
        limit.Text = lim is long paise ? ((decimal)paise / 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) : "";
        long oldOpening = c == null ? 0 : Js.Whole(c["openingBalancePaise"]);
        opening.Text = c == null ? "" : ((decimal)oldOpening / 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        notes.Text = (string?)c?["notes"] ?? "";
        // save is declared here so the Save closure can refer to the button created further down.
        var problem = AccKit.Problem(); Button save = null!;

        async Task Save()
        {
            AccKit.Say(problem, null);
            string gs = gstin.Text.Trim().ToUpperInvariant(), ph = SettingsRules.Mobile(phone.Text);
            // A blank limit or opening field is parsed as "0". A null result means the text could
            // not be read as an amount.
            long? credit = AccountRules.PaiseOfText(limit.Text.Trim().Length == 0 ? "0" : limit.Text), open = AccountRules.PaiseOfText(opening.Text.Trim().Length == 0 ? "0" : opening.Text);
            // The checks run in order and stop at the first failure, showing only its message.
            if (name.Text.Trim().Length < 2) { AccKit.Say(problem, GridKit.T("cu.err.name")); return; }
            if (ph.Length > 0 && !CustomerRules.MobileRe.IsMatch(ph)) { AccKit.Say(problem, GridKit.T("stf.err.phone")); return; }
            if (gs.Length > 0 && !GstRules.GstinRe.IsMatch(gs)) { AccKit.Say(problem, GridKit.T("cu.err.gstin")); return; }
            if (pin.Text.Trim().Length > 0 && !SettingsRules.PincodeRe.IsMatch(pin.Text.Trim())) { AccKit.Say(problem, GridKit.T("bp.err.pincode")); return; }
            // The limit must parse and be zero or more. The opening balance may be negative.
            if (credit is null || credit < 0) { AccKit.Say(problem, GridKit.T("cu.err.limit")); return; }
            if (open is null) { AccKit.Say(problem, GridKit.T("cu.err.opening")); return; }

            var body = new JsonObject
            {
                ["name"] = name.Text.Trim(), ["phone"] = ph.Length > 0 ? ph : null, ["gstin"] = gs.Length > 0 ? gs : null,
            };
            // The first two characters of a GSTIN are its state code.
            if (gs.Length > 0) body["stateCode"] = gs[..2];
            // Blank fields are sent as null.
            body["billingAddress"] = Txt(address); body["city"] = Txt(city); body["pincode"] = Txt(pin); body["notes"] = Txt(notes);
            if (money)
            {
                body["priceTier"] = AccKit.Picked(tier);
                // A blank limit field sends null for no limit, even though credit was parsed as 0.
                // A typed 0 sends 0.
                body["creditLimitPaise"] = limit.Text.Trim().Length > 0 ? credit : null;
                // The opening balance is sent only for a new customer or when it changed, so
                // editing other fields leaves it alone. A nonzero opening keeps its existing date
                // or uses today.
                if (c == null || open.Value != oldOpening)
                {
                    body["openingBalancePaise"] = open;
                    if (open.Value != 0) body["openingBalanceDate"] = (string?)c?["openingBalanceDate"] ?? ListPage.Today();
                }
            }

            try
            {
                // Disabling the button blocks a second submit by click or Enter. It is re-enabled
                // only on failure, because success replaces the pane.
                save.IsEnabled = false;
                if (c != null)
                {
                    bool now = active.On;
                    // active is sent only when the switch was flipped.
                    if (now != ((bool?)c["active"] != false)) body["active"] = active.On;
                    await _api.Patch("/parties/" + (string)c["id"]!, body);
                    ListPage.Say(_said, GridKit.T("cu.saved", ("name", name.Text.Trim())));
                }
                else
                {
                    body["kind"] = "customer";
                    // Each call to Save posts with a newly generated Guid string.
                    JsonNode res = await _api.Post("/parties", body, Guid.NewGuid().ToString());
                    // The new customer stays selected after the reload if it is on the current
                    // page. Otherwise Load falls back to the first row.
                    _picked = (string?)res["party"]?["id"];
                    ListPage.Say(_said, GridKit.T("cu.added", ("name", name.Text.Trim())));
                }
                // The modes are cleared before reloading so that Render draws details rather than
                // the form.
                _editing = _adding = false;
                await Totals();
                await Load();
            }
            catch (Exception e) when (AccKit.Expected(e)) { AccKit.Say(problem, AccKit.Refusal(e)); save.IsEnabled = true; }
        }

        save = AccKit.Wide(GridKit.Primary("Icon.Save", c == null ? GridKit.T("cu.add") : GridKit.T("st.save"), () => _ = Save()));
        foreach (var box in new[] { name, phone, gstin, address, city, pin, limit, opening, notes })
            box.PreviewKeyDown += (_, e) => { if (e.Key == Key.Enter) { e.Handled = true; if (save.IsEnabled) _ = Save(); } };
        // Cancel returns to the details or the pick prompt without reloading.
        var cancel = AccKit.Wide(GridKit.Outline("Icon.X", GridKit.T("ct.cancel"), () => { _editing = _adding = false; RenderSide(); }, 28));
        cancel.Margin = new Thickness(0, 6, 0, 0);
        var rows = new List<UIElement>
        {
            AccKit.Field(GridKit.T("cu.name"), name), AccKit.Two(AccKit.Field(GridKit.T("bh.colMobile"), phone), AccKit.Field("GSTIN", gstin)),
            AccKit.Field(GridKit.T("cu.address"), address), AccKit.Two(AccKit.Field(GridKit.T("cu.city"), city), AccKit.Field(GridKit.T("bp.pincode"), pin)),
        };
        if (money)
        {
            rows.Add(AccKit.Two(AccKit.Field(GridKit.T("cu.price"), tier), AccKit.Field(GridKit.T("cu.limitRs"), limit)));
            rows.Add(AccKit.Field(GridKit.T("cu.openingRs"), opening, 2));
            rows.Add(BranchesView.Hint(GridKit.T("cu.openingHint")));
        }
        rows.Add(AccKit.Field(GridKit.T("cu.notes"), notes));
        // The active switch is offered only when editing an existing customer.
        if (c != null) rows.Add(active);
        rows.AddRange([problem, save, cancel]);
        // Focus is posted at Input priority so it runs after the returned pane has been placed.
        Dispatcher.InvokeAsync(() => name.Focus(), DispatcherPriority.Input);
        return AccKit.Pane(c != null ? (string?)c["name"] ?? "" : GridKit.T("cu.add"), [.. rows]);
    }

    /// <summary>
    /// Wraps text so that long addresses and notes fit the pane.
    /// </summary>
    internal static TextBlock Words(string text)
    {
        var t = GridKit.Words(text, 12.5, GridKit.B("Ink"));
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    /// <summary>
    /// Returns the trimmed text, or null when it is blank. The string converts implicitly to a
    /// JsonNode.
    /// </summary>
    internal static JsonNode? Txt(TextBox b) { string i = b.Text.Trim(); return i is { Length: > 0 } ? i : null; }
}
