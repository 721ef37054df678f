/*
 * Lists prescription-carrying bills fetched page by page from /sales/invoices, filtered by a
 * search text and a period. Reload resets paging and fetches the totals shown in the header, then
 * Load fetches the page at the last cursor in _cursors. Render rebuilds the rows and the pager,
 * and RenderSide fills the side panel for the picked bill. Typing is debounced by a 250 ms timer
 * before a reload. The counters _ask and _askBill are bumped for each request, and a reply that
 * arrives after a newer request is dropped.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using static ZenroZo.Desktop.Items.GridKit;

namespace ZenroZo.Desktop.Bills;

/// <summary>Every bill that carries a prescription — who wrote it, the RX, its
/// date. Enter or a double-click on a row opens the bill.</summary>
public sealed class RxView : UserControl
{
    /// <summary>
    /// Ten widths: a fixed 32 for the row number and star weights for the rest. The order must
    /// match the header titles in Build and the cells Render adds.
    /// </summary>
    private static readonly GridLength[] Columns =
    [
        new(32), new(14, GridUnitType.Star), new(15, GridUnitType.Star), new(14, GridUnitType.Star),
        new(11, GridUnitType.Star), new(12, GridUnitType.Star), new(7, GridUnitType.Star),
        new(10, GridUnitType.Star), new(6, GridUnitType.Star), new(10, GridUnitType.Star),
    ];
    /// <summary>
    /// Page size sent as the limit, also used to work out the row numbers of later pages.
    /// </summary>
    private const int Size = 50;

    private readonly ShellView _shell;
    private readonly ShopServer _api;
    /// <summary>
    /// Each keystroke restarts this timer, so a reload runs only 250 ms after the last change.
    /// </summary>
    private readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly TextBox _search = new();
    private readonly DockPanel _header = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly StackPanel _rows = new();
    private readonly ContentControl _foot = new() { Focusable = false };
    private readonly ContentControl _side = new() { Focusable = false };
    /// <summary>
    /// Set in Build only when the user has sales.view.
    /// </summary>
    private ComboBox _period = null!;
    private Border _list = null!;
    private string _q = "", _periodKey = "month";
    /// <summary>
    /// Stack of page cursors, where the first entry, null, means the first page. The last entry is
    /// the cursor for the current page, and Count - 1 is the zero-based page index.
    /// </summary>
    private readonly List<string?> _cursors = [null];
    private List<JsonNode> _items = [];
    private JsonNode? _page, _totals;
    private string? _picked;
    /// <summary>
    /// Generation numbers for list fetches and side-panel fetches. They are kept separate so that
    /// picking a bill does not drop a list reply.
    /// </summary>
    private int _ask, _askBill;

    public RxView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        Focusable = true;
        Content = Build();

        _typing.Tick += async (_, _) =>
        {
            _typing.Stop();
            // Comparing trimmed text skips a reload when only surrounding spaces changed.
            if (_search.Text.Trim() == _q) return;
            _q = _search.Text.Trim();
            await Reload();
        };
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        PreviewKeyDown += (_, e) =>
        {
            // Arrow keys are left to a focused combo box so the period can still be changed by
            // keyboard.
            if (Keyboard.FocusedElement is ComboBox) return;
            if (e.Key is Key.Down or Key.Up)
            {
                e.Handled = true;
                // FindIndex gives -1 when nothing is picked, so Down lands on 0 and Up clamps to
                // 0. With 3 rows and row 2 picked, Down clamps and stays on 2.
                var at = _items.FindIndex(r => (string?)r["id"] == _picked);
                if (_items.Count > 0)
                    Pick((string?)_items[Math.Clamp(at + (e.Key == Key.Down ? 1 : -1), 0, _items.Count - 1)]["id"]);
                return;
            }
            if (e.Key != Key.Enter || _picked is not { } id) return;
            e.Handled = true;
            _shell.Open("/bills/invoice", new InvoiceView(_shell, id, null));
        };
        // Taking focus first lets arrow keys and Enter reach PreviewKeyDown.
        Loaded += async (_, _) => { Focus(); await Reload(); };
        Unloaded += (_, _) => _typing.Stop();
    }

    /// <summary>Null when the server can't be reached or answers with an error,
    /// so one call's failure doesn't blank the screen.</summary>
    private async Task<JsonNode?> Ask(string rest, params (string, string?)[] query)
    {
        // Only these three failures become null; any other exception still propagates.
        try { return await _api.Get(rest, query); }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException) { return null; }
    }

    private UIElement Build()
    {
        // Without sales.view the whole view is a no-access card, and _period and _list stay unset.
        if (_shell.Info?.Can("sales.view") != true)
            return Card(Words(T("md.noAccess"), 13, B("Ink2"))!, new Thickness(14));

        _period = ListPage.Combo(T("bh.period"), ListPage.Periods, "month", async k =>
        { _periodKey = k; await Reload(); });
        var clear = Outline("Icon.RotateCcw", T("ct.clear"), () =>
        { _search.Text = ""; ListPage.Set(_period, "month"); }, 26);

        _list = ListCard(new Border(), new ContentControl { Content = Heads(Columns,
            ["#", T("bh.colNo"), T("bh.colWhen"), T("rx.colPatient"), T("bh.colMobile"), T("rx.colDoctor"),
            T("rx.colRxNo"), T("rx.colRxDate"), T("rx.colRxItems"), T("bh.colAmount")], new HashSet<int> { 8, 9 }) }, _rows, _foot);
        RenderHeader();
        _side.Content = Nothing("medicine-jar", T("bh.pick"));
        return ListPage.Screen(_header,
            ListPage.Filters(
                (SearchBox(_search, T("rx.search")), new(3, GridUnitType.Star)),
                (_period, new(1.2, GridUnitType.Star)),
                (clear, GridLength.Auto)),
            ListPage.Body(_list, _side, 320));
    }

    /// <summary>Headline numbers for the current search and period.</summary>
    private void RenderHeader()
    {
        // _totals is null before the first reply or after a failed call, so each stat gets a null
        // value.
        var s = _totals?["summary"];
        _header.Children.Clear();
        _header.Children.Add(Docked(Words(T("rx.title"), 15, B("Ink"), FontWeights.Bold)!, Dock.Left, new Thickness(0, 0, 12, 0)));
        if (_shell.Info?.Can("sales.create") == true)
            _header.Children.Add(Docked(Primary("Icon.Plus", T("mb.new"), () => _shell.Navigate("/bills/new")), Dock.Right, new Thickness(12, 0, 0, 0)));
        var stats = Stats(new List<FrameworkElement>
        {
            Stat("Icon.FileText", T("rx.bills"), s == null ? null : Count(Js.Whole(s["bills"])), false, null, true),
            Stat("Icon.IndianRupee", T("rx.amount"), s == null ? null : MedicineRules.Rupees(Js.Whole(s["totalPaise"])), false, null, true),
            Stat("Icon.Ban", T("bh.cancelled"), s == null ? null : Count(Js.Whole(s["cancelled"])), false, null, true),
        });
        stats.VerticalAlignment = VerticalAlignment.Center;
        _header.Children.Add(stats);
    }

    /// <summary>Only bills carrying an RX, within the search and the period.</summary>
    private (string, string?)[] Filters()
    {
        var (from, to) = HistoryRules.PeriodDates(_periodKey, ListPage.Today());
        // rx=1 limits results to bills with a prescription, and an empty search is passed as null.
        return [("rx", "1"), ("q", _q.Length > 0 ? _q : null), ("from", from), ("to", to)];
    }

    private async Task Reload()
    {
        // New filters make the old cursors meaningless, so paging restarts at the first page.
        _cursors.Clear();
        _cursors.Add(null);
        var my = ++_ask;
        // limit 1 because only the summary of this reply is used. This call also omits the status
        // filter that the page query adds.
        var totals = await Ask("/sales/invoices", [.. Filters(), ("limit", "1")]);
        // A newer Reload or Load started while this one waited, so its reply is dropped.
        if (my != _ask) return;
        _totals = totals;
        RenderHeader();
        await Load();
    }

    private async Task Load()
    {
        // Taking a fresh number here also makes any earlier request that is still pending stale.
        var my = ++_ask;
        var page = await Ask("/sales/invoices",
            [.. Filters(), ("status", "final"), ("limit", Size.ToString(CultureInfo.InvariantCulture)), ("cursor", _cursors[^1])]);
        if (my != _ask) return;
        _page = page;
        _items = ListPage.Items(page);
        // The selection is kept if it is still on the page. Otherwise the first row is picked, or
        // nothing when the page is empty.
        if (!_items.Any(r => (string?)r["id"] == _picked))
            _picked = _items.Count > 0 ? (string?)_items[0]["id"] : null;
        Render();
        await RenderSide();
    }

    private void Render()
    {
        _rows.Children.Clear();
        if (_items.Count == 0)
            _rows.Children.Add(Empty(_q.Length > 0 ? T("rx.noneSearch", ("q", _q)) : T("rx.none"), T("rx.noneHint")));

        // Example: on the third page _cursors holds 3 entries, so offset = 2 * 50 + 1 = 101.
        var offset = (_cursors.Count - 1) * Size + 1;
        int n = Columns.Length;
        foreach (var (r, i) in _items.Select((r, i) => (r, i)))
        {
            // An RX with no number yet (the cashier checked “got an RX” but
            // left the field blank) reads as a tick — the paper exists even
            // if the figure wasn't typed.
            var note = RegisterRules.Note((string?)r["notes"]);
            var g = RowGrid(Columns);
            int c = 0;
            var no = Words((offset + i).ToString(CultureInfo.InvariantCulture), 12.5, B("Ink2"))!;
            no.TextAlignment = TextAlignment.Center;
            g.Children.Add(Cell(no, c++, 30, n, 7));
            g.Children.Add(ListPage.Text((string?)r["invoiceNo"] ?? "", c++, n, null, FontWeights.SemiBold));
            g.Children.Add(ListPage.Text(ListPage.When(r["createdAt"]), c++, n, B("Ink2")));
            g.Children.Add(ListPage.Text((string?)r["customerName"] is { Length: > 0 } nm ? nm : T("iv.walkIn"), c++, n, null, null, false, true));
            g.Children.Add(ListPage.Text((string?)r["customerPhone"] is { Length: > 0 } ph ? ph : "—", c++, n, B("Ink2")));
            g.Children.Add(ListPage.Text(note.Doctor ?? "—", c++, n, null, null, false, true));
            g.Children.Add(ListPage.Text(note.RxNo ?? (note.Rx ? "✓" : "—"), c++, n));
            g.Children.Add(ListPage.Text(note.RxDate ?? "—", c++, n, B("Ink2")));
            // Shown as RX items over all items, for example 2/5, and drawn in the danger colour
            // whenever any item needs an RX.
            var needRx = Js.Whole(r["rxItems"]);
            g.Children.Add(ListPage.Text($"{needRx}/{Js.Whole(r["items"])}", c++, n,
                needRx > 0 ? B("Danger") : B("Ink"), needRx > 0 ? FontWeights.SemiBold : null, true));
            // The last column uses c without incrementing it.
            g.Children.Add(ListPage.Text(MedicineRules.Rupees(Js.Whole(r["totalPaise"])), c, n, null, FontWeights.SemiBold, true));
            var id = (string?)r["id"] ?? "";
            var line = Line(g, id == _picked, (string?)r["invoiceNo"] ?? "", () => Pick(id));
            line.MouseLeftButtonDown += (_, e) =>
            { if (e.ClickCount == 2) _shell.Open("/bills/invoice", new InvoiceView(_shell, id, null)); };
            _rows.Children.Add(line);
        }

        // shown is the first row number, or 0 when the page is empty. The range then runs to shown
        // + count - 1, for example 101 to 150.
        int shown = _items.Count == 0 ? 0 : offset;
        var next = (string?)_page?["nextCursor"];
        _foot.Content = ListPage.Pager(
            T("rx.showing", ("from", Count(shown)), ("to", Count(shown == 0 ? 0 : shown + _items.Count - 1)), ("n", Count(Js.Whole(_totals?["summary"]?["bills"])))),
            _cursors.Count, next != null,
            async () => { if (_cursors.Count > 1) { _cursors.RemoveAt(_cursors.Count - 1); await Load(); } },
            async () => { if (next != null) { _cursors.Add(next); await Load(); } });
    }

    private void Pick(string? id)
    {
        // Re-picking the same row skips a re-render and a new side-panel fetch.
        if (id == null || id == _picked) return;
        _picked = id;
        Render();
        // Not awaited; a stale reply is discarded through _askBill.
        _ = RenderSide();
    }

    private async Task RenderSide()
    {
        var id = _picked;
        // _list is null when Build returned the no-access card.
        if (id == null || _list == null)
        {
            _side.Content = Nothing("medicine-jar", T("bh.pick"));
            return;
        }
        var my = ++_askBill;
        var bill = await BillSide.Load(_api, id);
        // A newer pick started while this bill was loading, so this panel is discarded.
        if (my != _askBill) return;
        _side.Content = BillSide.Panel(_shell, bill, _list);
    }
}
