/*
 * Shows past bills from the server in a WPF view: it builds its layout once in the constructor,
 * then fills it from server queries. The search, period and pay-mode filters call Reload, which
 * first asks for counts to fill the stats and tabs and then calls Load for one page of rows; the
 * status tabs and the pager call only Load. The counters _ask and _askBill drop replies that
 * arrive after a newer request was sent. _cursors is a stack of page cursors, and its length is
 * the current page number. Picking a row, by click or arrow key, fetches that bill and rebuilds
 * the side panel.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using ZenroZo.Desktop.Ui;

namespace ZenroZo.Desktop.Bills;

/// <summary>Bill history: the counts per pay mode, one filter row, a paged list of
/// bills with status tabs, and the picked bill's summary beside the list.</summary>
public sealed class HistoryView : UserControl
{
    /// <summary>
    /// Page size. Each list request asks for up to 50 bills, and row numbers and the "Showing"
    /// range are worked out as (page - 1) * 50 + 1.
    /// </summary>
    const int Size = 50;

    /// <summary>
    /// Each tab pairs the key sent as the status query value with the text key for its label;
    /// "final" is shown under the paid label.
    /// </summary>
    static readonly (string tab, string word)[] TabList =
    [
        ("all", "bh.tabAll"), ("final", "bh.tabPaid"), ("cancelled", "bh.tabCancelled"),
    ];

    /// <summary>
    /// Ten column widths: a fixed 32-pixel number column, then star shares. Row fills the cells in
    /// this order, and the heads given in Build must keep the same count and order, with 5 and 7
    /// (items and amount) right-aligned.
    /// </summary>
    static readonly GridLength[] Columns =
    [
        new(32), new(15, GridUnitType.Star), new(16, GridUnitType.Star), new(15, GridUnitType.Star),
        new(11, GridUnitType.Star), new(5, GridUnitType.Star), new(11, GridUnitType.Star), new(11, GridUnitType.Star),
        new(8, GridUnitType.Star), new(7, GridUnitType.Star),
    ];

    readonly ShellView    _shell;
    readonly ShopServer   _api;
    /// <summary>
    /// Search debounce: each keystroke restarts the timer, so a search runs only after typing has
    /// paused for 250 ms.
    /// </summary>
    readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(250) };

    readonly TextBox      _search = new();
    readonly ComboBox     _period = new() { Height = 26, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center };
    readonly ComboBox     _mode   = new() { Height = 26, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center };
    readonly ContentControl _stats  = new() { Focusable = false };
    readonly ContentControl _tabs   = new() { Focusable = false };
    readonly ContentControl _heads  = new() { Focusable = false };
    readonly StackPanel   _rows   = new();
    readonly ContentControl _foot   = new() { Focusable = false };
    readonly ContentControl _side   = new() { Focusable = false };
    /// <summary>
    /// The list card, which RenderBill passes to the side panel. It stays null when Build returns
    /// early for want of the sales.view permission, and RenderBill then shows the empty side.
    /// </summary>
    Border?                _list;

    /// <summary>
    /// The applied filters, kept apart from the controls. _q holds the trimmed search text, and the
    /// timer compares against it so an unchanged query does not reload.
    /// </summary>
    string                _q = "";
    string                _periodKey = "today";
    string                _modeKey = "all";

    string                _status = "all";
    /// <summary>
    /// One entry per page visited. The first is null, meaning the first page, and the last is the
    /// cursor the current page was fetched with, so Count is the page number.
    /// </summary>
    readonly List<string?> _cursors = [null];
    List<JsonNode>        _bills = [];
    JsonNode?             _page;
    JsonNode?             _totals;

    /// <summary>
    /// _loaded stays false until the first Load finishes, so RenderRows shows loading placeholders
    /// until then. _filling is set while code changes the combo boxes, so their SelectionChanged
    /// handlers do not start another reload.
    /// </summary>
    bool                  _loaded, _filling;
    string?               _picked;
    /// <summary>
    /// Request sequence numbers. Reload and Load share _ask, and the side panel uses _askBill; each
    /// call keeps its own number and ignores its reply if a newer request started meanwhile.
    /// </summary>
    int                   _ask, _askBill;

    public HistoryView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        Focusable = true;
        Content = Build();
        _typing.Tick += async (_, _) =>
        {
            // Stopping first makes the timer fire once per pause rather than every 250 ms.
            _typing.Stop();
            string q = _search.Text.Trim();
            // Whitespace-only edits trim to the same query, so they cause no request.
            if (q == _q)
                return;
            _q = q;
            await Reload();
        };
        _search.TextChanged += (_, _) =>
        {
            _typing.Stop();
            _typing.Start();
        };
        // Arrow keys move the pick within the current page only. Enter opens the picked bill,
        // except while a combo box has focus, where Enter belongs to the drop-down.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Up or Key.Down)
            {
                e.Handled = true;
                if (_bills.Count > 0)
                {
                    // FindIndex gives -1 when nothing is picked, so Down lands on 0 and Up gives
                    // -2, which is clamped to 0. On the last of 50 rows, Down gives 50, which is
                    // clamped to 49, and Pick ignores the unchanged id.
                    int idx = Math.Clamp(_bills.FindIndex(b => (string)b["id"]! == _picked)
                        + (e.Key == Key.Down ? 1 : -1), 0, _bills.Count - 1);
                    Pick((string)_bills[idx]["id"]!);
                }
            }
            else if (e.Key == Key.Enter && _picked is { } id && Keyboard.FocusedElement is not ComboBox)
            {
                e.Handled = true;
                Open(id);
            }
        };
        // Taking focus lets arrow keys reach PreviewKeyDown without a click first. The first data
        // load waits for Loaded rather than running in the constructor.
        Loaded += async (_, _) => { Focus(); await Reload(); };
        // Stops a pending search so it does not reload after the view has left the screen.
        Unloaded += (_, _) => _typing.Stop();
    }

    /// <summary>What the bearer may do before the screen offers it — the server is
    /// the authority, this only removes buttons it would refuse.</summary>
    bool Can(string permission)
        => _shell.Info?.Can(permission) == true;

    /// <summary>
    /// Turns server errors, network failures and cancellations into null. Callers read null as no
    /// data: an empty list, blank stats or the not-found side. Other exceptions still propagate.
    /// </summary>
    async Task<JsonNode?> Ask(string rest, params (string, string)[] query)
    {
        try { return await _api.Get(rest, query); }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException)
        { return null; }
    }

    /// To the bill's own page.
    void Open(string id)
        => _shell.Open("/bills/invoice", new InvoiceView(_shell, id, null));

    // ── composition ────────────────────────────────────────────────────────────

    UIElement Build()
    {
        // Without sales.view only a no-access card is shown. None of the controls are placed, and
        // the view's fields stay unfilled.
        if (!Can("sales.view"))
            return GridKit.Card(GridKit.Words(GridKit.T("md.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));

        var root = new Grid { Margin = new Thickness(12, 10, 12, 12) };
        // Four rows: the head sits in row 0, the filters in row 2 and the body in row 3, which
        // takes the remaining height.
        foreach (var h in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            root.RowDefinitions.Add(new RowDefinition { Height = h });
        TextElement.SetForeground(root, GridKit.B("Ink"));

        // the head carries the title, the counts and the action: the new bill sits
        // over the tabs, which select what the grid beneath restates.
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(GridKit.Docked(GridKit.Words(GridKit.T("bh.title"), 15, GridKit.B("Ink"), FontWeights.Bold), Dock.Left, new Thickness(0, 0, 12, 0)));
        // The new-bill button is offered only to users with sales.create.
        if (Can("sales.create"))
            top.Children.Add(GridKit.Docked(GridKit.Primary("Icon.Plus", GridKit.T("mb.new"), () => _shell.Navigate("/bills/new")), Dock.Right, new Thickness(12, 0, 0, 0)));
        _stats.VerticalAlignment = VerticalAlignment.Center;
        top.Children.Add(_stats);
        root.Children.Add(top);

        // the refinements are one row — search, a select per refinement,
        // and the reset that clears them.
        var filters = new Grid();
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var sbox = GridKit.SearchBox(_search, GridKit.T("bh.search"));
        sbox.Margin = new Thickness(0, 0, 8, 0);
        filters.Children.Add(sbox);
        // One item per period, pre-selected on the current key. The Tag holds the key that the
        // handler copies into _periodKey.
        foreach (string p in HistoryRules.Periods)
            _period.Items.Add(new ComboBoxItem { Content = GridKit.T("bh.p." + p), Tag = p, IsSelected = p == _periodKey });
        System.Windows.Automation.AutomationProperties.SetName(_period, GridKit.T("bh.period"));
        _period.SelectionChanged += async (_, _) =>
        {
            // Skipped while _filling, so reset and SetMode can set the box without firing a second
            // reload.
            if (!_filling && _period.SelectedItem is ComboBoxItem it && it.Tag is string k)
            { _periodKey = k; await Reload(); }
        };
        _period.Margin = new Thickness(0, 0, 8, 0);
        filters.Children.Add(GridKit.At(_period, 1));
        // These tags are the keys SetMode looks up by position and the keys RenderStats reads from
        // byMode, so all three lists must agree.
        foreach ((string v, string word) in new[]
        {
            ("all", "bh.modeAll"), ("cash", "nb.cash"), ("upi", "nb.upi"), ("card", "nb.card"),
        })
            _mode.Items.Add(new ComboBoxItem { Content = GridKit.T(word), Tag = v, IsSelected = v == "all" });
        System.Windows.Automation.AutomationProperties.SetName(_mode, GridKit.T("bh.mode"));
        _mode.SelectionChanged += async (_, _) =>
        {
            if (!_filling && _mode.SelectedItem is ComboBoxItem it && it.Tag is string k)
            { _modeKey = k; await Reload(); }
        };
        _mode.Margin = new Thickness(0, 0, 8, 0);
        filters.Children.Add(GridKit.At(_mode, 2));
        // Reset clears the controls under _filling. Clearing the search still restarts the timer,
        // but its tick finds "" equal to _q and returns, so only the final Reload queries.
        filters.Children.Add(GridKit.At(GridKit.Outline("Icon.RotateCcw", GridKit.T("ct.clear"), async () =>
        {
            _filling = true;
            _search.Text = "";
            _period.SelectedIndex = 0;
            _mode.SelectedIndex = 0;
            _filling = false;
            _q = "";
            _periodKey = "today";
            _modeKey = "all";
            _status = "all";
            await Reload();
        }, height: 26), 3));
        Grid.SetRow(filters, 2);
        root.Children.Add(filters);

        // the list holds the tabs, the rows and the footer; the open bill is the side.
        var body = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        // The side panel has a fixed 356-pixel width with an 8-pixel gap, and the list takes the
        // rest.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(356) });
        _list = GridKit.ListCard(_tabs, _heads, _rows, _foot);
        body.Children.Add(_list);
        Grid.SetColumn(_side, 2);
        body.Children.Add(_side);
        Grid.SetRow(body, 3);
        root.Children.Add(body);

        // the register's columns; the item count and the amount are right-aligned
        _heads.Content = GridKit.Heads(Columns,
            ["#", GridKit.T("bh.colNo"), GridKit.T("bh.colWhen"), GridKit.T("bh.colCustomer"),
             GridKit.T("bh.colMobile"), GridKit.T("bh.colItems"), GridKit.T("bh.colPayment"), GridKit.T("bh.colAmount"),
             GridKit.T("bh.colStatus"), GridKit.T("bh.colBy")],
            right: [5, 7]);

        // Runs with no totals yet, so the stats and tabs show without numbers until the first
        // Reload.
        RenderStats();
        RenderTabs();
        _side.Content = GridKit.Nothing("medicine-jar", GridKit.T("bh.pick"));
        return root;
    }

    (string, string)[] Filters()
    {
        // Turns the period key into from/to values using today's date from India.Today at the
        // current UTC time. q and mode are sent as null when the search is empty or the mode is
        // "all".
        var (from, to) = HistoryRules.PeriodDates(_periodKey, India.Today(DateTimeOffset.UtcNow));
        return [("q", _q.Length > 0 ? _q : null), ("from", from), ("to", to),
            ("mode", _modeKey == "all" ? null : _modeKey)];
    }

    /// Counts the filtered bills for the head and the tabs, then loads the first page.
    async Task Reload()
    {
        // Any filter change starts again from the first page.
        _cursors.Clear();
        _cursors.Add(null);
        int ask = ++_ask;
        // A count query with the same filters, no status and limit 1. Only its summary and byMode
        // totals are used, so the counts cover every tab.
        JsonNode? totals = await Ask("/sales/invoices", [.. Filters(), ("limit", "1")]);
        if (ask != _ask)
            return;
        _totals = totals;
        RenderStats();
        RenderTabs();
        // Load takes a fresh _ask number, so this reply's check has already been made.
        await Load();
    }

    async Task Load()
    {
        int ask = ++_ask;
        // The cursor is the last stack entry, null for the first page. The status is always sent,
        // including "all".
        JsonNode? page = await Ask("/sales/invoices", [.. Filters(), ("status", _status), ("limit", Size.ToString(System.Globalization.CultureInfo.InvariantCulture)), ("cursor", _cursors[^1]!)]);
        if (ask != _ask)
            return;
        _page = page;
        _bills = page?["items"]?.AsArray().Select(n => n!).ToList() ?? [];
        _loaded = true;
        // The pick survives if it is still on the page; otherwise it moves to the first bill, or
        // to null on an empty page.
        if (!_bills.Any(b => (string)b["id"]! == _picked))
            _picked = _bills.Count > 0 ? (string)_bills[0]["id"]! : null;
        RenderRows();
        RenderFoot();
        // Refreshes the side even when the pick is unchanged, so it follows the new data.
        await RenderBill();
    }

    /// The status tabs — the page's filter, so changing one re-counts the "Showing" line.
    private async Task SetStatus(string status)
    {
        // A status change does not refetch the totals, because the count query ignores status.
        // Stats still re-render because their highlight depends on _status.
        if (status == _status)
            return;
        _status = status;
        _cursors.Clear();
        _cursors.Add(null);
        RenderTabs();
        RenderStats();
        await Load();
    }

    /// A pay-mode stat doubles as a filter — the clerk counts the cash and the card
    /// she is actually holding without scanning the rows for the badge.
    private async Task SetMode(string mode)
    {
        _filling = true;
        // Finds the position in the same order as the combo items; for example "upi" gives index
        // 2.
        _mode.SelectedIndex = Array.IndexOf(["all", "cash", "upi", "card"], mode);
        _filling = false;
        _modeKey = mode;
        // A full Reload, because the pay mode changes the counts as well as the rows.
        await Reload();
    }

    // ── rendering ──────────────────────────────────────────────────────────────

    void RenderStats()
    {
        var s = _totals?["summary"];
        var by = _totals?["byMode"];
        // Gives null (a blank stat) when there is no summary, or else the mode's byMode amount in
        // rupees, using 0 when the mode is absent.
        string? Mode(string mode) => s is null ? null : MedicineRules.Rupees(by?[mode] is { } m ? Js.Whole(m) : 0);
        // The stats double as filters. The bills stat shows the paid tab, the cash, upi and card
        // stats toggle the pay mode, and the cancelled stat toggles its tab.
        _stats.Content = GridKit.Stats(
        [
            GridKit.Stat("Icon.ReceiptText", GridKit.T("bh.bills"), s is null ? null : GridKit.Count(Js.Whole(s["bills"])),
                on: _status == "final" && _modeKey == "all", open: async () => await SetStatus("final")),
            GridKit.Stat("Icon.IndianRupee", GridKit.T("bh.sales"), s is null ? null : MedicineRules.Rupees(Js.Whole(s["totalPaise"]))),
            GridKit.Stat("Icon.Wallet", GridKit.T("nb.cash"), Mode("cash"), on: _modeKey == "cash", open: async () => await SetMode(_modeKey == "cash" ? "all" : "cash")),
            GridKit.Stat("Icon.Smartphone", GridKit.T("nb.upi"), Mode("upi"), on: _modeKey == "upi", open: async () => await SetMode(_modeKey == "upi" ? "all" : "upi")),
            GridKit.Stat("Icon.CreditCard", GridKit.T("nb.card"), Mode("card"), on: _modeKey == "card", open: async () => await SetMode(_modeKey == "card" ? "all" : "card")),
            GridKit.Stat("Icon.Ban", GridKit.T("bh.cancelled"), s is null ? null : GridKit.Count(Js.Whole(s["cancelled"])), on: _status == "cancelled", open: async () => await SetStatus(_status == "cancelled" ? "all" : "cancelled")),
        ]);
    }

    void RenderTabs()
    {
        // Tab counts exist only once a summary has arrived; otherwise the tabs render without
        // numbers.
        JsonObject? counts = _totals?["summary"] is { } sum
            ? new JsonObject { ["all"] = HistoryRules.TabCount(sum, "all"), ["final"] = HistoryRules.TabCount(sum, "final"), ["cancelled"] = HistoryRules.TabCount(sum, "cancelled") }
            : null;
        _tabs.Content = GridKit.Tabs(TabList, _status, counts, async k => await SetStatus(k));
    }

    void RenderRows()
    {
        _rows.Children.Clear();
        if (!_loaded)
        {
            foreach (var row in GridKit.Loading())
                _rows.Children.Add(row);
            return;
        }
        if (_bills.Count == 0)
        {
            _rows.Children.Add(GridKit.Empty(_q.Length > 0 ? GridKit.T("bh.noneSearch", ("q", _q)) : GridKit.T("bh.none"), GridKit.T("bh.noneHint")));
            return;
        }
        var now = DateTimeOffset.UtcNow;
        // Numbers run on from earlier pages; on page 3 with three cursors, (3 - 1) * 50 + 1 = 101.
        int no = (_cursors.Count - 1) * Size + 1;
        for (int i = 0; i < _bills.Count; i++)
            _rows.Children.Add(Row(_bills[i], no + i, now));
    }

    UIElement Row(JsonNode r, int n, DateTimeOffset now)
    {
        int cols = Columns.Length;
        var grid = GridKit.RowGrid(Columns);
        // A cancelled bill is dimmed and struck through. Any balance above zero marks the bill as
        // due.
        bool cancelled = (string)r["status"]! == "cancelled";
        bool unpaid = Js.Whole(r["balancePaise"]) > 0;
        Brush ink = cancelled ? GridKit.B("Ink2") : GridKit.B("Ink");
        int col = 0;
        var no = GridKit.Words(n.ToString(System.Globalization.CultureInfo.InvariantCulture), 12.5, GridKit.B("Ink2"));
        no.TextAlignment = TextAlignment.Right;
        grid.Children.Add(GridKit.Cell(no, col++, 30, cols));
        var num = GridKit.Words((string?)r["invoiceNo"] ?? "", 12.5, ink, FontWeights.SemiBold);
        if (cancelled)
            num.TextDecorations = TextDecorations.Strikethrough;
        grid.Children.Add(GridKit.Cell(num, col++, 30, cols));
        grid.Children.Add(GridKit.Cell(GridKit.Words(HistoryRules.BillTime((string?)r["createdAt"] ?? "", now), 12.5, GridKit.B("Ink2")), col++, 30, cols));
        string? who = (string?)r["customerName"];
        var cust = GridKit.Words(who is { Length: > 0 } ? who : GridKit.T("iv.walkIn"), 12.5, ink);
        cust.ToolTip = cust.Text;
        grid.Children.Add(GridKit.Cell(cust, col++, 30, cols));
        grid.Children.Add(GridKit.Cell(GridKit.Words((string?)r["customerPhone"] is { Length: > 0 } phone ? phone : "—", 12.5, GridKit.B("Ink2")), col++, 30, cols));
        grid.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(GridKit.Count(Js.Whole(r["items"])), 12.5, ink)), col++, 30, cols));
        grid.Children.Add(GridKit.Cell(GridKit.Words(HistoryRules.ModesWord(r), 12.5, ink), col++, 30, cols));
        grid.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(MedicineRules.Rupees(Js.Whole(r["totalPaise"])), 12.5, ink, FontWeights.SemiBold)), col++, 30, cols));
        // Cancelled takes precedence over due, and due over paid.
        var status = GridKit.Words(
            cancelled ? GridKit.T("bh.statusCancelled")
            : unpaid ? GridKit.T("bh.statusDue")
            : GridKit.T("bh.statusPaid"),
            12.5, cancelled ? GridKit.B("Danger") : unpaid ? GridKit.Amber : GridKit.B("Sales"), FontWeights.Medium);
        // A bill with a replacedByNo gets a tooltip naming the replacing bill.
        if ((string?)r["replacedByNo"] is { } by)
            status.ToolTip = GridKit.T("bh.replaced", ("n", by));
        grid.Children.Add(GridKit.Cell(status, col++, 30, cols));
        var createdBy = GridKit.Words((string?)r["createdBy"] ?? "—", 12.5, GridKit.B("Ink2"));
        createdBy.ToolTip = createdBy.Text;
        grid.Children.Add(GridKit.Cell(createdBy, col, 30, cols));
        // A missing id becomes "", which Pick accepts and RenderBill then looks up.
        string id = (string?)r["id"] ?? "";
        // double-click opens the bill's own page
        var line = GridKit.Line(grid, id == _picked, (string?)r["invoiceNo"] ?? "", () => Pick(id));
        // A single click picks the row through Line's callback; the second click of a double-click
        // opens the bill.
        line.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) Open(id); };
        return line;
    }

    /// <summary>
    /// Ignores null and the current pick. It rebuilds every row to move the highlight and starts
    /// RenderBill without awaiting it; _askBill drops any reply that is out of date.
    /// </summary>
    void Pick(string? id)
    {
        if (id == null || id == _picked)
            return;
        _picked = id;
        RenderRows();
        _ = RenderBill();
    }

    void RenderFoot()
    {
        int pages = _cursors.Count;
        // The total is the count for the current status tab, or 0 before totals arrive.
        long total = HistoryRules.TabCount(_totals?["summary"], _status) ?? 0;
        // Page 2 with 30 bills shows from 51 to 80; an empty page shows 0 to 0.
        int from = _bills.Count == 0 ? 0 : (pages - 1) * Size + 1;
        var foot = new DockPanel();
        foot.Children.Add(GridKit.Docked(GridKit.Words(
            GridKit.T("bh.showing", ("from", GridKit.Count(from)), ("to", GridKit.Count(from == 0 ? 0 : from + _bills.Count - 1)), ("n", GridKit.Count(total))), 12.5, GridKit.B("Ink2")),
            Dock.Left));
        var pager = new StackPanel { Orientation = Orientation.Horizontal };
        var page = GridKit.Words(GridKit.T("bh.page", ("n", pages)), 12.5, GridKit.B("Ink2"));
        page.Margin = new Thickness(0, 0, 8, 0);
        pager.Children.Add(page);
        var prev = GridKit.Press(new Icon { Data = (Geometry)FindResource("Icon.ChevronLeft"), Size = 14, Foreground = GridKit.B("Ink") },
            Brushes.Transparent, null, async () =>
            {
                // Popping the last cursor makes the one below it current, which is the previous
                // page.
                if (_cursors.Count <= 1)
                    return;
                _cursors.RemoveAt(_cursors.Count - 1);
                await Load();
            }, 28, new Thickness(7, 0, 7, 0), name: GridKit.T("md.prev"));
        prev.IsEnabled = pages > 1;
        prev.Opacity = pages > 1 ? 1 : 0.4;
        // The next cursor is read at render time, and null disables the button.
        string? next = (string?)_page?["nextCursor"];
        var nextBtn = GridKit.Press(new Icon { Data = (Geometry)FindResource("Icon.ChevronRight"), Size = 14, Foreground = GridKit.B("Ink") },
            Brushes.Transparent, null, async () =>
            {
                if (next == null)
                    return;
                _cursors.Add(next);
                await Load();
            }, 28, new Thickness(7, 0, 7, 0), name: GridKit.T("md.next"));
        nextBtn.IsEnabled = next != null;
        nextBtn.Opacity = next != null ? 1 : 0.4;
        pager.Children.Add(prev);
        pager.Children.Add(nextBtn);
        foot.Children.Add(GridKit.Docked(pager, Dock.Right));
        // An empty last child takes the DockPanel's leftover width between the two docked parts.
        foot.Children.Add(new Border());
        _foot.Content = foot;
    }

    /// The open bill — its status, facts, lines and totals, the button that opens
    /// its page for printing, and the return for a bill that is not cancelled.
    async Task RenderBill()
    {
        // The id is read before the await, so the request and the buttons use the same bill even
        // if the pick changes.
        string? id = _picked;
        if (id == null || _list is null)
        {
            _side.Content = GridKit.Nothing("medicine-jar", GridKit.T("bh.pick"));
            return;
        }
        int ask = ++_askBill;
        var bill = (await Ask("/sales/invoices/" + id))?["invoice"];
        // A newer pick has started its own request, so this reply is dropped.
        if (ask != _askBill)
            return;
        if (bill == null)
        {
            _side.Content = GridKit.Nothing("medicine-jar", GridKit.T("iv.notFound"));
            return;
        }
        var body = new StackPanel();
        bool cancelled = (string)bill["status"]! == "cancelled";
        bool unpaid = Js.Whole(bill["balancePaise"]) > 0;
        var top = new DockPanel();
        top.Children.Add(GridKit.Docked(new Border
        {
            CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 1, 8, 2), VerticalAlignment = VerticalAlignment.Top,
            Background = cancelled ? GridKit.B("DangerSoft") : unpaid ? GridKit.Hex("#fbf1d3") : GridKit.B("SalesSoft"),
            Child = GridKit.Words(
                cancelled ? GridKit.T("bh.statusCancelled") : unpaid ? GridKit.T("bh.statusDue") : GridKit.T("bh.statusPaid"),
                12, cancelled ? GridKit.B("Danger") : unpaid ? GridKit.Amber : GridKit.B("Sales"), FontWeights.SemiBold),
        }, Dock.Right));
        top.Children.Add(GridKit.Words(InvoiceRules.DocTitle((string?)bill["docType"]), 12, GridKit.B("Ink2")));
        body.Children.Add(top);

        // Payment modes are joined with " + " for a split payment, and shown as "—" when there are
        // none.
        string pays = string.Join(" + ", (bill["payments"]?.AsArray() ?? []).Select(p => InvoiceRules.PayText((string?)p!["mode"])));
        var sideFacts = new List<(string Label, TextBlock Value)>
        {
            (GridKit.T("bh.colWhen"), GridKit.Words(HistoryRules.BillTime((string?)bill["createdAt"] ?? "", DateTimeOffset.UtcNow), 12.5)),
            (GridKit.T("bh.colCustomer"), GridKit.Words((string?)bill["partySnapshot"]?["name"] is { Length: > 0 } who ? who : GridKit.T("iv.walkIn"), 12.5)),
        };
        if ((string?)bill["partySnapshot"]?["phone"] is { Length: > 0 } phone)
            sideFacts.Add((GridKit.T("bh.colMobile"), GridKit.Words(phone, 12.5)));
        sideFacts.Add((GridKit.T("bh.colPayment"), GridKit.Words(pays.Length > 0 ? pays : "—", 12.5)));
        if ((string?)bill["notes"] is { Length: > 0 } note)
            sideFacts.Add((GridKit.T("bh.note"), GridKit.Words(note, 12.5)));
        sideFacts.Add((GridKit.T("bh.colBy"), GridKit.Words((string?)bill["createdByName"] ?? "—", 12.5)));
        body.Children.Add(GridKit.Facts(sideFacts, 100));

        double[] widths = [56, 20, 24];
        string[] heads = [GridKit.T("bh.medicine"), GridKit.T("bh.qty"), GridKit.T("bh.colAmount")];
        var lines = bill["lines"]?.AsArray() ?? [];
        var box = GridKit.MiniTable(widths, heads, [1, 2],
            lines.Select(l => new FrameworkElement[]
            {
                GridKit.Words((string?)l!["item"]?["label"] ?? "", 12),
                GridKit.Words(InvoiceRules.QtyShort((string?)l["qty"]) + " " + InvoiceRules.UnitWord((string?)l["unit"] ?? ""), 12),
                GridKit.Words(MedicineRules.Rupees(Js.Whole(l["lineTotalPaise"])), 12),
            }));
        box.Margin = new Thickness(0, 10, 0, 0);
        body.Children.Add(box);
        // GST is the sum of CGST, SGST, IGST and cess, and its row appears only when the sum is
        // positive.
        long tax = Js.Whole(bill["cgstPaise"]) + Js.Whole(bill["sgstPaise"]) + Js.Whole(bill["igstPaise"]) + Js.Whole(bill["cessPaise"]);
        var totals = new List<(string, TextBlock)>
        {
            (GridKit.T("nb.gross"), GridKit.Words(MedicineRules.Rupees(Js.Whole(bill["grossPaise"])), 12.5)),
            (GridKit.T("nb.discount"), GridKit.Words(MedicineRules.Rupees(Js.Whole(bill["discountPaise"])), 12.5)),
        };
        if (tax > 0)
            totals.Add((GridKit.T("nb.gst"), GridKit.Words(MedicineRules.Rupees(tax), 12.5)));
        // The round-off row appears only when it is non-zero, which can be either sign.
        if (Js.Whole(bill["roundOffPaise"]) != 0)
            totals.Add((GridKit.T("nb.round"), GridKit.Words(MedicineRules.Rupees(Js.Whole(bill["roundOffPaise"])), 12.5)));
        totals.Add((GridKit.T("nb.total"), GridKit.Words(MedicineRules.Rupees(Js.Whole(bill["totalPaise"])), 14, GridKit.B("MedStrong"), FontWeights.Bold)));
        body.Children.Add(GridKit.Facts(totals, 110));

        // The open button fills the side's width, with its icon and text centred inside.
        var open = GridKit.Primary("Icon.Printer", GridKit.T("bh.open"), () => Open(id));
        open.HorizontalAlignment = HorizontalAlignment.Stretch;
        ((Border)open.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
        ((FrameworkElement)((Border)open.Content).Child).HorizontalAlignment = HorizontalAlignment.Center;
        UIElement act = open;
        // a return is made only from a bill that is not cancelled
        if (Can("sales.return") && !cancelled)
        {
            // The return button is shown only with sales.return and only for a bill that is not
            // cancelled. It docks to the right of the open button.
            var ret = GridKit.Outline("Icon.Undo2", GridKit.T("bh.return"), () => _shell.Open("/bills/return", new ReturnView(_shell, id)), height: 28);
            ret.Margin = new Thickness(8, 0, 0, 0);
            act = new DockPanel { Children = { GridKit.Docked(ret, Dock.Right), open } };
        }
        // The side panel is built with the bill number as its title, the body and the actions, and
        // it is also given the list card.
        _side.Content = GridKit.SidePanel((string?)bill["invoiceNo"] ?? "", body, act, _list);
    }
}
