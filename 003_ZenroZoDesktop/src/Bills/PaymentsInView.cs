/*
 * Shows money received from customers in a list, filtered by period and search text, with summary
 * figures in a header, paged rows and a side panel showing the selected payment's details. When
 * the view loads it fetches customer dues once and then calls Reload. Reload fetches the period
 * totals, then Load fetches the current page and keeps or picks a selection. Load then calls
 * Render to draw the rows and pager, and RenderSide to fetch and show the detail. The cursor stack
 * and two request counters are shared across these steps, so replies from superseded requests are
 * dropped instead of overwriting newer data.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Bills;

/// <summary>Views → Payments In — money received against a customer's account.</summary>
public sealed class PaymentsInView : UserControl
{
    /// <summary>
    /// Rows per page; Render also multiplies by it to number rows across pages.
    /// </summary>
    private const int Size = 50;
    /// <summary>
    /// One fixed 32-unit column for the row number, then seven star-sized shares; Render fills
    /// cells in exactly this order and the header labels in Build must match this count of eight.
    /// </summary>
    private static readonly GridLength[] Columns =
    [
        new(32), new(14, GridUnitType.Star), new(18, GridUnitType.Star),
        new(24, GridUnitType.Star), new(10, GridUnitType.Star), new(14, GridUnitType.Star),
        new(13, GridUnitType.Star), new(10, GridUnitType.Star),
    ];

    private readonly ShellView _shell;
    private readonly ShopServer _api;
    /// <summary>
    /// Search debounce: every keystroke restarts the timer, so a search runs only once typing
    /// pauses for 250 ms.
    /// </summary>
    private readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly TextBox _search = new();
    private readonly DockPanel _header = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly StackPanel _rows = new();
    private readonly ContentControl _foot = new() { Focusable = false };
    private readonly ContentControl _side = new() { Focusable = false };
    private ComboBox? _period; private Border? _list;
    private string _q = "";
    private string _periodKey = "month";
    /// <summary>
    /// Cursor stack: the first entry is null for the first page, the last entry is the cursor of
    /// the page on screen, and Count - 1 is how many pages in the user is.
    /// </summary>
    private readonly List<string?> _cursors = [null];
    /// <summary>
    /// Request generation shared by Reload and Load; a reply is applied only if no newer list
    /// request began while it was awaited.
    /// </summary>
    private int _ask;
    private List<JsonNode> _items = [];
    private JsonNode? _page, _totals, _dues;
    private string? _picked;
    /// <summary>
    /// Kept apart from _ask so that detail fetches and list fetches do not cancel each other's
    /// replies.
    /// </summary>
    private int _askOne;

    public PaymentsInView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        Focusable = true;
        Content = Build();

        // Comparing trimmed text with _q skips a reload when only spaces changed or the text ended
        // up as before.
        _typing.Tick += async (_, _) => { _typing.Stop(); if (_search.Text.Trim() == _q) return; _q = _search.Text.Trim(); await Reload(); };
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };

        PreviewKeyDown += (_, e) =>
        {
            // Arrow keys are left to a focused combo box so the period list still works with the
            // keyboard.
            if (e.Key is not (Key.Up or Key.Down) || Keyboard.FocusedElement is ComboBox) return;
            e.Handled = true;
            // With no selection FindIndex gives -1, so Down lands on row 0; the clamp keeps Up at
            // row 0 and Down at the last row.
            var at = _items.FindIndex(r => (string?)r["id"] == _picked);
            if (_items.Count > 0)
                Pick((string)_items[Math.Clamp(at + (e.Key == Key.Down ? 1 : -1), 0, _items.Count - 1)]["id"]!);
        };

        Loaded += async (_, _) =>
        {
            Focus();
            // Dues are read once per load; on failure they stay null and the two dues stats show
            // no value.
            try { _dues = await _api.Get("/dues", ("kind", "customer")); }
            catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException)
            { _dues = null; }
            await Reload();
        };
        Unloaded += (_, _) => _typing.Stop();
    }

    /// <summary>
    /// A missing shell Info counts as no permission.
    /// </summary>
    private bool Can(string p) => _shell.Info?.Can(p) ?? false;

    /// <summary>
    /// Server, network and timeout errors become null, so every caller treats a failed fetch the
    /// same as an empty reply.
    /// </summary>
    private async Task<JsonNode?> Ask(string rest, params (string Key, string? Value)[] query)
    {
        try { return await _api.Get(rest, query); }
        catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException)
        { return null; }
    }

    private UIElement Build()
    {
        // Without party.view only a notice card is built, so _period and _list stay null, and
        // RenderSide then shows its placeholder.
        if (!Can("party.view")) return GridKit.Card(GridKit.Words(GridKit.T("ud.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));

        _period = ListPage.Combo(GridKit.T("bh.period"), ListPage.Periods, _periodKey,
            async k => { _periodKey = k; await Reload(); });
        // Clearing the text goes through the debounce timer like typing does.
        var reset = GridKit.Outline("Icon.RotateCcw", GridKit.T("ct.clear"),
            () => { _search.Text = ""; ListPage.Set(_period, "month"); });

        _list = GridKit.ListCard(new Border(),
            new ContentControl
            {
                Content = GridKit.Heads(Columns, ["#", GridKit.T("pi.colNo"), GridKit.T("bh.colWhen"),
                    GridKit.T("bh.colCustomer"), GridKit.T("pi.colMode"), GridKit.T("pi.colRef"),
                    GridKit.T("bh.colAmount"), GridKit.T("bh.colStatus")], right: [6]),
            },
            _rows, _foot);
        // Drawn before any totals arrive; with _totals null the receipt stats get null values
        // until Reload redraws the header.
        RenderHeader();
        _side.Content = GridKit.Nothing("medicine-jar", GridKit.T("pi.pick"));

        return ListPage.Screen(_header,
            ListPage.Filters((GridKit.SearchBox(_search, GridKit.T("pi.search")), new GridLength(3, GridUnitType.Star)),
                (_period, new GridLength(1.2, GridUnitType.Star)), (reset, GridLength.Auto)),
            ListPage.Body(_list, _side, 330));
    }

    private void RenderHeader()
    {
        var s = _totals?["summary"];
        _header.Children.Clear();
        _header.Children.Add(GridKit.Docked(GridKit.Words(GridKit.T("pi.title"), 15, GridKit.B("Ink"),
            FontWeights.Bold), Dock.Left, new Thickness(0, 0, 12, 0)));
        if (Can("payment.create"))
            _header.Children.Add(GridKit.Docked(GridKit.Primary("Icon.IndianRupee", GridKit.T("pi.receive"),
                () => _shell.Navigate("/bills/udhaar")), Dock.Right, new Thickness(12, 0, 0, 0)));

        var stats = GridKit.Stats([
            GridKit.Stat("Icon.ReceiptText", GridKit.T("pi.receipts"), s is null ? null : GridKit.Count(Js.Whole(s["inCount"]))),
            GridKit.Stat("Icon.IndianRupee", GridKit.T("pi.received"), s is null ? null : MedicineRules.Rupees(Js.Whole(s!["inPaise"]))),
            GridKit.Stat("Icon.Wallet", GridKit.T("pi.toCollect"), _dues is null ? null : MedicineRules.Rupees(Js.Whole(_dues["totalPaise"])),
                false, () => _shell.Navigate("/bills/udhaar")),
            GridKit.Stat("Icon.Users", GridKit.T("pi.owing"), _dues is null ? null : GridKit.Count(Js.Whole(_dues["count"]))),
        ]);
        stats.VerticalAlignment = VerticalAlignment.Center;
        _header.Children.Add(stats);
    }

    private (string Key, string? Value)[] Filters()
    {
        // Dates are recomputed from today on every request, for totals and for each page turn.
        var (from, to) = HistoryRules.PeriodDates(_periodKey, ListPage.Today());
        // An empty search is sent as a null value rather than an empty string.
        return [("direction", "in"), ("q", _q.Length > 0 ? _q : null), ("from", from), ("to", to)];
    }

    private async Task Reload()
    {
        // Any reload, whether from search, period or load, returns to the first page.
        _cursors.Clear();
        _cursors.Add(null);
        var ask = ++_ask;
        // A one-row request used only for the summary in its reply, which covers the whole filter
        // rather than one page.
        var totals = await Ask("/payments", [.. Filters(), ("limit", "1")]);
        if (ask != _ask) return;
        _totals = totals;
        RenderHeader();
        // Load takes a fresh generation itself, so a page reply still pending from before is
        // discarded.
        await Load();
    }

    private async Task Load()
    {
        var ask = ++_ask;
        // The last cursor is null on the first page; the null-forgiving mark only quiets the
        // compiler.
        var page = await Ask("/payments", [.. Filters(), ("limit", Size.ToString(CultureInfo.InvariantCulture)), ("cursor", _cursors[^1]!)]);
        if (ask != _ask) return;
        _page = page;
        _items = ListPage.Items(page);
        // The selection survives a reload when its row is still on the page; otherwise the first
        // row is picked, or nothing when the page is empty.
        if (!_items.Any(r => (string?)r["id"] == _picked)) _picked = _items.Count > 0 ? (string?)_items[0]["id"] : null;
        Render();
        await RenderSide();
    }

    private void Render()
    {
        _rows.Children.Clear();
        if (_items.Count == 0)
            _rows.Children.Add(GridKit.Empty(_q.Length > 0 ? GridKit.T("pi.noneSearch", ("q", _q)) : GridKit.T("pi.none"),
                GridKit.T("pi.noneHint")));

        // Example: on the third page _cursors holds three entries, so offset is 100 and rows are
        // numbered 101 to 150.
        var offset = (_cursors.Count - 1) * Size;
        var n = Columns.Length;
        for (var i = 0; i < _items.Count; i++)
        {
            var r = _items[i];
            // Any status other than "posted", a missing one included, is drawn as reversed: grey
            // text, struck-through receipt number and a Danger label.
            var void_ = (string?)r["status"] != "posted";
            var ink = void_ ? GridKit.B("Ink2") : GridKit.B("Ink");
            var g = GridKit.RowGrid(Columns);
            var c = 0;
            var num = GridKit.Words((offset + i + 1).ToString(CultureInfo.InvariantCulture), 12.5, GridKit.B("Ink2"));
            num.TextAlignment = TextAlignment.Center;
            g.Children.Add(GridKit.Cell(num, c++, 30, n));
            var receipt = GridKit.Words((string?)r["receiptNo"] ?? "—", 12.5, ink, FontWeights.SemiBold);
            if (void_) receipt.TextDecorations = TextDecorations.Strikethrough;
            g.Children.Add(GridKit.Cell(receipt, c++, 30, n));
            g.Children.Add(ListPage.Text(ListPage.When(r["createdAt"]), c++, n, GridKit.B("Ink2")));
            g.Children.Add(ListPage.Text((string?)r["partyName"] ?? "—", c++, n, ink, weight: FontWeights.SemiBold));
            g.Children.Add(ListPage.Text(InvoiceRules.PayText((string?)r["mode"]), c++, n, ink));
            g.Children.Add(ListPage.Text((string?)r["reference"] is { Length: > 0 } rf ? rf : "—", c++, n, GridKit.B("Ink2")));
            g.Children.Add(ListPage.Text(MedicineRules.Rupees(Js.Whole(r["amountPaise"])), c++, n, ink,
                FontWeights.SemiBold, right: true));
            g.Children.Add(ListPage.Text(void_ ? GridKit.T("pi.reversed") : GridKit.T("pi.posted"), c, n,
                void_ ? GridKit.B("Danger") : GridKit.B("Sales"), FontWeights.Medium));
            var id = (string?)r["id"];
            _rows.Children.Add(GridKit.Line(g, id == _picked, (string?)r["receiptNo"] ?? "", () => Pick(id)));
        }

        // Example: a second page of 50 rows shows 51 to 100; an empty page shows 0 to 0, and the
        // total comes from the summary count.
        var from = _items.Count == 0 ? 0 : offset + 1;
        var next = (string?)_page?["nextCursor"];
        // Back pops one cursor and refetches; Next pushes the nextCursor captured at render time,
        // which is only offered when the page reported one.
        _foot.Content = ListPage.Pager(
            GridKit.T("pi.showing", ("from", GridKit.Count(from)), ("to", GridKit.Count(from == 0 ? 0 : from + _items.Count - 1)),
                ("n", GridKit.Count(Js.Whole(_totals?["summary"]?["inCount"])))),
            _cursors.Count, next is not null,
            async () => { if (_cursors.Count > 1) { _cursors.RemoveAt(_cursors.Count - 1); await Load(); } },
            async () => { if (next is not null) { _cursors.Add(next); await Load(); } });
    }

    private void Pick(string? id)
    {
        // Re-picking the current row is ignored, which avoids a redraw and a repeat detail fetch.
        if (id is null || id == _picked) return;
        _picked = id;
        Render();
        // Not awaited; a stale result is dropped by the _askOne check inside RenderSide.
        _ = RenderSide();
    }

    private async Task RenderSide()
    {
        // The id is copied before awaiting, so the request uses the selection as it was when
        // asked.
        var picked = _picked;
        if (picked is null || _list is null) { _side.Content = GridKit.Nothing("medicine-jar", GridKit.T("pi.pick")); return; }
        var ask = ++_askOne;
        var p = (await Ask($"/payments/{picked}"))?["payment"];
        if (ask != _askOne) return;
        // A failed fetch or a reply without "payment" falls back to the placeholder.
        if (p is null) { _side.Content = GridKit.Nothing("medicine-jar", GridKit.T("pi.pick")); return; }

        // The same rule as the row list: anything not "posted" is shown as reversed.
        var void_ = (string?)p["status"] != "posted";
        var body = new StackPanel();
        var head = new DockPanel();
        head.Children.Add(GridKit.Docked(new Border
        {
            Background = void_ ? GridKit.B("DangerSoft") : GridKit.B("SalesSoft"),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 1, 8, 2),
            Child = GridKit.Words(void_ ? GridKit.T("pi.reversed") : GridKit.T("pi.posted"), 12,
                void_ ? GridKit.B("Danger") : GridKit.B("Sales"), FontWeights.SemiBold),
        }, Dock.Right));
        head.Children.Add(GridKit.Words(ListPage.When(p["createdAt"]), 12, GridKit.B("Ink2")));
        body.Children.Add(head);

        var facts = new List<(string Label, TextBlock Value)>
        {
            (GridKit.T("bh.colCustomer"), GridKit.Words((string?)p["party"]?["name"] ?? "—", 12.5)),
        };
        // Mobile, reference and note rows appear only when non-empty, so the facts list varies in
        // length.
        if ((string?)p["party"]?["phone"] is { Length: > 0 } mob) facts.Add((GridKit.T("bh.colMobile"), GridKit.Words(mob, 12.5)));
        facts.Add((GridKit.T("pi.colMode"), GridKit.Words(InvoiceRules.PayText((string?)p["mode"]), 12.5)));
        facts.Add((GridKit.T("bh.colAmount"), GridKit.Words(MedicineRules.Rupees(Js.Whole(p["amountPaise"])), 14,
            GridKit.B("MedStrong"), FontWeights.Bold)));
        if ((string?)p["reference"] is { Length: > 0 } rf) facts.Add((GridKit.T("pi.colRef"), GridKit.Words(rf, 12.5)));
        if ((string?)p["notes"] is { Length: > 0 } note) facts.Add((GridKit.T("bh.note"), GridKit.Words(note, 12.5)));
        // Shown only when the field is present; a negative balance is clamped, so -500 paise
        // displays as zero.
        if (p["balanceNowPaise"] is { } bal) facts.Add((GridKit.T("ud.dueNow"), GridKit.Words(
            MedicineRules.Rupees(Math.Max(0, Js.Whole(bal))), 12.5)));
        facts.Add((GridKit.T("bh.colBy"), GridKit.Words((string?)p["createdByName"] ?? "—", 12.5)));
        body.Children.Add(GridKit.Facts(facts, 110));

        // The receipt number becomes the panel title, with an empty string when it is missing.
        _side.Content = GridKit.SidePanel((string?)p["receiptNo"] ?? "", body, null, _list);
    }
}
