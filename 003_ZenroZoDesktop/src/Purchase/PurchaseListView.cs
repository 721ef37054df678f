/*
 * Shows a paged list of final purchase bills, filtered by search text, by period and, in supplier
 * mode, by one chosen supplier, with a totals header and the selected bill's detail beside the
 * list. Reload first asks for the period totals with a one-row query and then calls Load, which
 * fetches the page named by the last entry in _cursors, keeps or moves the selection, and redraws
 * the rows and the side panel. Typing is debounced by a timer, and the arrow keys walk the rows.
 * The counters _ask and _askOne let a late server answer be dropped once a newer request has
 * started.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Purchase;

// ── Purchase list: the line grid with filters, a period total strip,
//    optionally one supplier at a time, a pager, and the chosen bill opened
//    beside it. ──
public sealed class PurchaseListView : UserControl
{
    const int Size = 50;
    /// <summary>
    /// Nine widths, one per column, shared by the header row and every data row so they line up;
    /// Columns.Length is the cell count each row is built with.
    /// </summary>
    static readonly GridLength[] Columns =
    [
        new(32), new(14, GridUnitType.Star), new(12, GridUnitType.Star), new(24, GridUnitType.Star),
        new(12, GridUnitType.Star), new(11, GridUnitType.Star), new(11, GridUnitType.Star),
        new(9, GridUnitType.Star), new(7, GridUnitType.Star),
    ];

    readonly ShellView _shell;
    readonly ShopServer _api;
    readonly bool _bySupplier;
    /// <summary>
    /// Every keystroke restarts this timer, so Tick fires only after 250 ms without typing.
    /// </summary>
    readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(250) };
    readonly TextBox _search = new();
    readonly DockPanel _header = new() { Margin = new Thickness(0, 0, 0, 8) };
    readonly StackPanel _rows = new();
    readonly ContentControl _foot = new() { Focusable = false };
    readonly ContentControl _side = new() { Focusable = false };
    readonly ComboBox _supplier = new()
    {
        Height = 26, FontSize = 12.5, FontWeight = FontWeights.SemiBold, VerticalContentAlignment = VerticalAlignment.Center,
    };
    ComboBox _period = null!;
    Border? _list;
    /// <summary>
    /// _q holds the trimmed search text last sent to the server; _periodKey is a key into
    /// ListPage.Periods.
    /// </summary>
    string _q = "", _periodKey;
    /// <summary>
    /// Supplier id for the query; while it is null in supplier mode, Reload fetches nothing.
    /// </summary>
    string? _party;
    /// <summary>
    /// One cursor per page visited, starting with null for page 1: the last entry names the current
    /// page, and Count is the page number.
    /// </summary>
    readonly List<string?> _cursors = [null];
    List<JsonNode> _items = new();
    JsonNode? _page, _totals;
    string? _picked;
    /// <summary>
    /// Each request takes the next number and drops its answer if the counter has moved on; _askOne
    /// serves only the side-panel detail, so detail requests never void list requests.
    /// </summary>
    int _ask, _askOne;

    public PurchaseListView(ShellView shell, bool bySupplier = false)
    {
        _shell = shell; _api = shell.Api; _bySupplier = bySupplier; _periodKey = bySupplier ? "all" : "month";
        Focusable = true;
        AutomationProperties.SetName(_supplier, GridKit.T("pl.supplier"));
        Content = Build();

        // Comparing against _q means edits that only add or remove surrounding spaces cause no
        // refetch.
        _typing.Tick += async (_, _) => { _typing.Stop(); if (_search.Text.Trim() != _q) { _q = _search.Text.Trim(); await Reload(); } };
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        // Selecting index 0 in Loaded raises this handler, and that is what triggers the first
        // Reload in supplier mode.
        _supplier.SelectionChanged += async (_, _) => { if (_supplier.SelectedItem is ComboBoxItem { Tag: string id } && id != _party) { _party = id; await Reload(); } };
        // A purchase is picked from the keyboard too: ↑/↓ walk the list, unless
        // focus is in the supplier box, where the arrows open its drop-down.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key is not (Key.Down or Key.Up) || Keyboard.FocusedElement is ComboBox) return;
            e.Handled = true;
            // at is -1 when nothing is picked, so Down lands on row 0 and Up clamps to 0. On row
            // 49, Down clamps back to 49, and Pick ignores the unchanged id; the keys never change
            // page.
            var at = _items.FindIndex(r => (string?)r["id"] == _picked);
            if (_items.Count > 0) Pick((string)_items[Math.Clamp(at + (e.Key == Key.Down ? 1 : -1), 0, _items.Count - 1)]["id"]!);
        };
        Loaded += async (_, _) =>
        {
            Focus();
            if (_bySupplier)
            {
                // Up to 100 suppliers are offered. With none, Reload only resets the cursors and
                // returns, because _party stays null.
                var list = await Ask("/parties", ("kind", "supplier"), ("limit", "100"));
                foreach (var s in ListPage.Items(list)) _supplier.Items.Add(new ComboBoxItem { Content = (string)s["name"]!, Tag = (string)s["id"]! });
                if (_supplier.Items.Count > 0) _supplier.SelectedIndex = 0; else await Reload();
            }
            else await Reload();
        };
        Unloaded += (_, _) => _typing.Stop();
    }

    /// <summary>
    /// True only when the shell has Info and it grants the permission.
    /// </summary>
    bool Can(string p) => _shell.Info?.Can(p) == true;

    /// <summary>What this screen asked of the server, or null when the server
    /// could not answer.</summary>
    async Task<JsonNode?> Ask(string rest, params (string, string)[] query)
    {
        // These three failure kinds become null, which callers draw as empty or not-found; any
        // other exception propagates.
        try { return await _api.Get(rest, query); }
        catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException) { return null; }
    }

    UIElement Build()
    {
        // Without view rights _list is never built, so RenderSide keeps showing the pick
        // placeholder.
        if (!Can("purchase.view")) return GridKit.Card(GridKit.Words(GridKit.T("pu.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));

        var periods = ListPage.Combo(GridKit.T("bh.period"), ListPage.Periods, _periodKey, async k => { _periodKey = k; await Reload(); });
        _period = periods;
        var reset = GridKit.Outline("Icon.RotateCcw", GridKit.T("ct.clear"), () =>
        {
            // Clearing the text goes through the same debounce before _q changes.
            _search.Text = ""; ListPage.Set(_period, _bySupplier ? "all" : "month");
        }, height: 26);

        _list = GridKit.ListCard(
            new Border(),
            new ContentControl { Content = GridKit.Heads(Columns,
                ["#", GridKit.T("pl.colNo"), GridKit.T("pl.colDate"), GridKit.T("pl.supplier"), GridKit.T("bh.colAmount"), GridKit.T("pl.paid"), GridKit.T("pl.due"), GridKit.T("bh.colStatus"), GridKit.T("bh.colBy")],
                [4, 5, 6]) },
            _rows, _foot);
        RenderHeader();
        _side.Content = GridKit.Nothing("company-stock", GridKit.T("pl.pick"));

        var filterEls = _bySupplier
            ? ListPage.Filters((_supplier, new GridLength(1.5, GridUnitType.Star)), (GridKit.SearchBox(_search, GridKit.T("pl.search")), new GridLength(3, GridUnitType.Star)), (periods, new GridLength(1.2, GridUnitType.Star)), (reset, GridLength.Auto))
            : ListPage.Filters((GridKit.SearchBox(_search, GridKit.T("pl.search")), new GridLength(3, GridUnitType.Star)), (periods, new GridLength(1.2, GridUnitType.Star)), (reset, GridLength.Auto));

        return ListPage.Screen(
            _header,
            filterEls,
            ListPage.Body(_list, _side, 330));
    }

    /// <summary>Title and totals. The totals are the header's answer — appears once
    /// per load, not again on every page.</summary>
    void RenderHeader()
    {
        var s = _totals?["summary"];
        // With no totals yet, every money stat gets null instead of a zero amount.
        string? Rp(string k) => s == null ? null : MedicineRules.Rupees(Js.Whole(s[k]));
        _header.Children.Clear();
        _header.Children.Add(GridKit.Docked(
            GridKit.Words(GridKit.T(_bySupplier ? "pl.titleParty" : "pl.title"), 15, GridKit.B("Ink"), FontWeights.Bold), Dock.Left, new Thickness(0, 0, 12, 0)));
        if (Can("purchase.manage"))
            _header.Children.Add(GridKit.Docked(
                GridKit.Primary("Icon.Plus", GridKit.T("pu.title"), () => _shell.Navigate("/purchases/new")),
                Dock.Right, new Thickness(12, 0, 0, 0)));
        var stats = GridKit.Stats([
            GridKit.Stat("Icon.ReceiptText", GridKit.T("pl.bills"), s == null ? null : GridKit.Count(Js.Whole(s["bills"]))),
            GridKit.Stat("Icon.IndianRupee", GridKit.T("pl.amount"), Rp("totalPaise")),
            GridKit.Stat("Icon.Wallet", GridKit.T("pl.paid"), Rp("paidPaise")),
            GridKit.Stat("Icon.Undo2", GridKit.T("pl.due"), Rp("duePaise"), open: () => _shell.Navigate("/purchases/payments")),
        ]);
        stats.VerticalAlignment = VerticalAlignment.Center;
        _header.Children.Add(stats);
    }

    (string, string)[] Filters()
    {
        // Turns the period key into from/to dates counted from today.
        var dates = HistoryRules.PeriodDates(_periodKey, ListPage.Today());
        return [
            ("q", _q.Length > 0 ? _q : null),
            ("partyId", _party), ("from", dates.From), ("to", dates.To),
            ("status", "final"),
        ];
    }

    /// <summary>Fresh page: the period totals plus page 1 — the two answer the
    /// same filters, so they travel together and the totals never disagree
    /// with a half-typed search.</summary>
    async Task Reload()
    {
        // The cursors are reset before the early return, so the pager is back on page 1 either
        // way.
        _cursors.Clear(); _cursors.Add(null);
        if (_bySupplier && _party == null) return;
        var ask = ++_ask;
        // Limit 1 keeps the row payload small; only the summary of this answer is used, for the
        // header.
        _totals = await Ask("/purchases", [.. Filters(), ("limit", "1")]);
        if (ask != _ask) return;
        RenderHeader();
        // Load takes a fresh _ask number, so a Reload started during this one also discards this
        // page.
        await Load();
    }

    // One page of the currently-filtered list. The period totals are asked
    // for once, at Reload: they answer over the whole filtered set, so every
    // page would only repeat them.
    async Task Load()
    {
        var ask = ++_ask;
        var page = await Ask("/purchases", [.. Filters(), ("limit", Size.ToString(CultureInfo.InvariantCulture)),
            ("cursor", _cursors[^1]!)]);
        if (ask != _ask) return;
        _page = page;
        _items = ListPage.Items(page);
        // The selection survives a page load when that bill is still listed; otherwise the first
        // row is picked, or none if the page is empty.
        if (!_items.Any(r => (string?)r["id"] == _picked)) _picked = _items.Count > 0 ? (string?)_items[0]["id"] : null;
        Render();
        await RenderSide();
    }

    void Render()
    {
        _rows.Children.Clear();
        if (_items.Count == 0)
            _rows.Children.Add(PurchaseScreens.Empty(_q.Length > 0 ? GridKit.T("pl.noneSearch", ("q", _q)) : GridKit.T("pl.none"), GridKit.T("pl.noneHint")));

        // Row numbers continue across pages: on page 3, first is 2 × 50 + 1 = 101.
        var first = (_cursors.Count - 1) * Size + 1;
        var n = Columns.Length;
        for (var i = 0; i < _items.Count; i++)
        {
            var r = _items[i];
            // A positive balance marks the bill as due, drawing its balance and status in amber.
            var due = Js.Whole(r["balancePaise"]) > 0;
            var row = GridKit.RowGrid(Columns);
            var at = 0;
            var number = GridKit.Words((first + i).ToString(CultureInfo.InvariantCulture), 12.5, GridKit.B("Ink2"));
            number.TextAlignment = TextAlignment.Center;
            row.Children.Add(GridKit.Cell(number, at++, 30, n, 7));
            row.Children.Add(ListPage.Text((string?)r["supplierInvoiceNo"] ?? "", at++, n, null, FontWeights.SemiBold));
            row.Children.Add(ListPage.Text(RegisterRules.Dmy((string?)r["supplierInvoiceDate"] ?? ""), at++, n, GridKit.B("Ink2")));
            row.Children.Add(ListPage.Text((string?)r["supplierName"] ?? "", at++, n, tip: true));
            row.Children.Add(ListPage.Text(MedicineRules.Rupees(Js.Whole(r["totalPaise"])), at++, n, null, FontWeights.SemiBold, right: true));
            row.Children.Add(ListPage.Text(MedicineRules.Rupees(Js.Whole(r["paidPaise"])), at++, n, right: true));
            row.Children.Add(ListPage.Text(MedicineRules.Rupees(Js.Whole(r["balancePaise"])), at++, n, due ? GridKit.Amber : null, due ? FontWeights.SemiBold : null, right: true));
            row.Children.Add(ListPage.Text(due ? GridKit.T("pl.statusDue") : GridKit.T("pl.statusPaid"), at++, n, due ? GridKit.Amber : GridKit.B("Sales"), FontWeights.Medium));
            row.Children.Add(ListPage.Text((string?)r["createdBy"] ?? "—", at, n, GridKit.B("Ink2"), tip: true));
            var id = (string)r["id"]!;
            // Drawn highlighted when it is the picked bill; a click goes through Pick.
            _rows.Children.Add(GridKit.Line(row, id == _picked, (string?)r["supplierInvoiceNo"] ?? "", () => Pick(id)));
        }

        // For page 2 with 30 rows this shows 51 to 80; an empty page shows 0 to 0. The overall
        // count comes from the header totals, not from this page.
        var shown = _items.Count == 0 ? 0 : first;
        var next = (string?)_page?["nextCursor"];
        // Back drops the last cursor and reloads; Next pushes the nextCursor captured when this
        // footer was drawn.
        _foot.Content = ListPage.Pager(GridKit.T("pl.showing", ("from", GridKit.Count(shown)), ("to", GridKit.Count(shown == 0 ? 0 : shown + _items.Count - 1)), ("n", GridKit.Count(Js.Whole(_totals?["summary"]?["bills"])))),
            _cursors.Count, next != null, async () => { if (_cursors.Count > 1) { _cursors.RemoveAt(_cursors.Count - 1); await Load(); } }, async () => { if (next != null) { _cursors.Add(next); await Load(); } });
    }

    void Pick(string? id)
    {
        // Picking the current bill again does nothing, so no redraw or detail request follows.
        if (id == null || id == _picked) return;
        _picked = id; Render();
        // Not awaited: the detail arrives later, and _askOne drops it if another pick follows.
        _ = RenderSide();
    }

    async Task RenderSide()
    {
        var id = _picked;
        if (id == null || _list == null) { _side.Content = GridKit.Nothing("company-stock", GridKit.T("pl.pick")); return; }
        var ask = ++_askOne;
        var detail = (await Ask("/purchases/" + id))?["purchase"];
        if (ask != _askOne) return;
        // A failed request or an answer without "purchase" both show the not-found placeholder.
        _side.Content = detail == null
            ? GridKit.Nothing("company-stock", GridKit.T("pl.notFound"))
            : PurchaseScreens.Panel(_shell, detail, _list);
    }
}
