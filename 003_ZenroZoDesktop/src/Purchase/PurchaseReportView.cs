/*
 * Shows one of several purchase reports as a grid, with header stats, a search box and a period
 * picker. The constructor picks a report definition by key, and Build lays out the screen. Load
 * fetches the grouped rows and totals from the server, keeps them in _page, then redraws the
 * header and the rows. Search typing is debounced, and each period change or settled search
 * triggers a fresh Load. A request counter makes sure only the newest response is drawn.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using Brushes = System.Windows.Media.Brushes;

namespace ZenroZo.Desktop.Purchase;

/// <summary>
/// A tabular summary of the purchases recorded in the period: one row per month,
/// supplier, item, category, item and supplier, or purchase line. The server answers
/// the whole grouping; the screen only frames and renders it.
/// </summary>
public sealed class PurchaseReportView : UserControl
{
    private readonly ShellView _shell;
    private readonly ShopServer _api;
    private readonly Report _report;
    /// <summary>
    /// The trimmed search text last sent to the server; an empty string means the search parameter
    /// is left out.
    /// </summary>
    private string _q = "";
    /// <summary>
    /// The period key currently selected; it starts as the report's default period and changes
    /// through the combo box.
    /// </summary>
    private string _periodKey;

    /// <summary>
    /// Debounce timer: every keystroke restarts it, so a search only runs after 250 ms without
    /// typing.
    /// </summary>
    private readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly TextBox _search = new();
    private readonly DockPanel _header = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly StackPanel _rows = new();
    private readonly ContentControl _foot = new() { Focusable = false };
    /// <summary>
    /// Grid column widths shared by the headings, every data row and the total row, so they stay
    /// aligned.
    /// </summary>
    private readonly GridLength[] _columns;

    private ComboBox _period = null!;
    /// <summary>
    /// The last server response, holding items, totals and a more flag. It is null before the first
    /// response and after a failed request.
    /// </summary>
    private JsonNode? _page;
    /// <summary>
    /// Counts Load calls so that a response which arrives after a newer request has started is
    /// thrown away.
    /// </summary>
    private int _ask;

    /// <summary>
    /// Column definitions shared across several reports. Each one reads the same field name from a
    /// row and from the totals object, so its period total lines up under its rows.
    /// </summary>
    private static readonly Col Bills = new("rp.bills", 8, true, false,
        r => Num(r, "bills"), x => Num(x, "bills"));
    private static readonly Col Lines = new("rp.lines", 8, true, false,
        r => Num(r, "lines"), x => Num(x, "lines"));
    private static readonly Col QtyCol = new("rp.qty", 9, true, false,
        r => Qty(r, "qty"), x => Qty(x, "qty"));
    private static readonly Col Free = new("rp.free", 7, true, false,
        r => Qty(r, "freeQty"), x => Qty(x, "freeQty"));
    private static readonly Col Taxable = new("rp.taxable", 12, true, false,
        r => Money(r, "taxablePaise"), x => Money(x, "taxablePaise"));
    private static readonly Col Gst = new("nb.gst", 10, true, false,
        r => Money(r, "gstPaise"), x => Money(x, "gstPaise"));
    private static readonly Col TotalCol = new("nb.total", 12, true, true,
        r => Money(r, "totalPaise"), x => Money(x, "totalPaise"));
    /// <summary>
    /// Average rate and last date have no Total function, so their cells stay blank in the period
    /// total row.
    /// </summary>
    private static readonly Col Avg = new("rp.avgRate", 10, true, false,
        r => Money(r, "avgRatePaise"));
    private static readonly Col Last = new("rp.last", 10, false, false,
        r => Day(r, "lastDate"));

    /// <summary>
    /// Report definitions by key: title text key, the grouping sent to the server as "by", the
    /// default period, and the columns in display order.
    /// </summary>
    private static readonly Dictionary<string, Report> Reports = new()
    {
        ["month"] = new(
            "pm.monthly", "month", "all",
            [
                new("rp.month", 18, false, true,
                    r => PurchaseRules.MonthWord((string?)r["month"] ?? "")),
                Bills, Lines, QtyCol, Free, Taxable, Gst, TotalCol,
            ]),
        ["party"] = new(
            "pm.partySummary", "party", "thisMonth",
            [
                new("pl.supplier", 30, false, true, r => Text(r, "supplier")),
                Bills, Lines, Taxable, Gst, TotalCol, Last,
            ]),
        ["item"] = new(
            "pm.itemSummary", "item", "thisMonth",
            [
                new("bh.medicine", 26, false, true, r => Text(r, "medicine")),
                new("pu.col.unit", 6, false, false,
                    r => InvoiceRules.UnitWord((string?)r["unit"] ?? "")),
                new("rp.suppliers", 8, true, false,
                    r => Num(r, "suppliers")),
                Bills, QtyCol, Free, Avg, TotalCol, Last,
            ]),
        ["category"] = new(
            "pm.categorySummary", "category", "thisMonth",
            [
                new("rp.category", 26, false, true,
                    r => string.IsNullOrEmpty((string?)r["category"])
                        ? GridKit.T("rp.noCategory")
                        : (string)r["category"]!),
                new("h1.medicines", 9, true, false,
                    r => Num(r, "medicines")),
                Bills, QtyCol, Taxable, Gst, TotalCol,
            ]),
        ["itemParty"] = new(
            "pm.itemPartyWise", "itemParty", "thisMonth",
            [
                new("bh.medicine", 24, false, true, r => Text(r, "medicine")),
                new("pl.supplier", 20, false, false, r => Text(r, "supplier")),
                Bills, QtyCol, Free, Avg, TotalCol, Last,
            ]),
        ["line"] = new(
            "pm.itemDetails", "line", "thisMonth",
            [
                new("pl.colDate", 9, false, false, r => Day(r, "date")),
                new("pl.colNo", 11, false, true, r => Text(r, "billNo")),
                new("pl.supplier", 16, false, false, r => Text(r, "supplier")),
                new("bh.medicine", 20, false, true, r => Text(r, "medicine")),
                new("rp.qty", 9, true, false, r =>
                    Qty(r, "qty") + " "
                    + InvoiceRules.UnitWord((string?)r["unit"] ?? ""),
                    x => Qty(x, "qty")),
                Free,
                new("pu.col.rate", 8, true, false, r => Money(r, "ratePaise")),
                new("pu.col.disc", 6, true, false, r =>
                {
                    // Discount arrives in basis points: 1250 becomes 12.5m and shows as "12.5%",
                    // while zero or a negative value shows a dash.
                    var bp = Js.Whole(r["discountBp"]);
                    return bp <= 0 ? "—" : $"{(decimal)bp / 100m:0.##}%";
                }),
                new("pu.col.gst", 6, true, false,
                    r => $"{(decimal)Js.Whole(r["gstRateBp"]) / 100m:0.##}%"),
                TotalCol,
            ]),
    };

    public PurchaseReportView(ShellView shell, string key)
    {
        _shell = shell;
        _api = shell.Api;
        // An unknown key falls back to the monthly report instead of failing.
        _report = Reports.GetValueOrDefault(key) ?? Reports["month"];
        _periodKey = _report.Period;
        // Column 0 is a fixed 32-pixel row-number column, and the report columns share the rest by
        // star weight. The monthly report's eight columns give nine widths.
        _columns = [new(32), .. _report.Cols.Select(c => new GridLength(c.Width, GridUnitType.Star))];
        Focusable = true;
        Content = Build();

        _typing.Tick += async (_, _) =>
        {
            _typing.Stop();
            // Text that trims to the current query, such as an added trailing space, does not
            // trigger another request.
            if (_search.Text.Trim() == _q) return;
            _q = _search.Text.Trim();
            await Load();
        };
        // Stop then Start restarts the 250 ms interval on every change.
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        Loaded += async (_, _) => { Focus(); await Load(); };
        // Stopping the timer when the view leaves the tree keeps a pending tick from firing a load
        // afterwards.
        Unloaded += (_, _) => _typing.Stop();
    }

    private UIElement Build()
    {
        // Without the purchase.view permission, only a notice card is built, and the period combo
        // and list are not created.
        if (_shell.Info?.Can("purchase.view") != true)
            return GridKit.Card(GridKit.Words(GridKit.T("pu.noAccess"), 13, GridKit.B("Ink2")),
                new Thickness(14));

        // Choosing another period stores its key and reloads at once, without waiting for the
        // debounce.
        _period = ListPage.Combo(GridKit.T("bh.period"), ListPage.Periods, _periodKey, async k =>
        {
            _periodKey = k;
            await Load();
        });

        var clear = GridKit.Outline("Icon.RotateCcw", GridKit.T("ct.clear"), () =>
        {
            _search.Text = "";
            ListPage.Set(_period, _report.Period);
        });

        // Right-aligned indices are shifted by one because heading 0 is "#". The monthly report's
        // Bills column at index 1 becomes grid column 2.
        var heads = GridKit.Heads(_columns,
            ["#", .. _report.Cols.Select(c => GridKit.T(c.Head))],
            new HashSet<int>(_report.Cols.Select((c, i) => (c, i))
                .Where(x => x.c.RightAlign).Select(x => x.i + 1)));

        // RenderHeader runs here with _page still null, so the stats first appear with no values.
        var list = GridKit.ListCard(new Border(), heads, _rows, _foot);
        RenderHeader();

        return ListPage.Screen([
            _header,
            ListPage.Filters([
                (GridKit.SearchBox(_search, GridKit.T("rp.search")), new GridLength(3, GridUnitType.Star)),
                (_period, new GridLength(1.2, GridUnitType.Star)),
                (clear, GridLength.Auto),
            ]),
            list]);
    }

    private void RenderHeader()
    {
        // totals is null until a response with totals arrives, and each stat then receives null
        // instead of a number.
        var totals = _page?["totals"];
        _header.Children.Clear();
        _header.Children.Add(GridKit.Docked(
            GridKit.Words(GridKit.T(_report.Title), 15, GridKit.B("Ink"), FontWeights.Bold),
            Dock.Left, new Thickness(0, 0, 12, 0)));

        var stats = GridKit.Stats(
        [
            GridKit.Stat("Icon.ReceiptText", GridKit.T("rp.bills"),
                totals is null ? null : Num(totals, "bills")),
            GridKit.Stat("Icon.Rows3", GridKit.T("rp.lines"),
                totals is null ? null : Num(totals, "lines")),
            GridKit.Stat("Icon.Layers", GridKit.T("rp.taxable"),
                totals is null ? null : Money(totals, "taxablePaise")),
            GridKit.Stat("Icon.IndianRupee", GridKit.T("rp.purchaseAmt"),
                totals is null ? null : Money(totals, "totalPaise"),
                open: () => _shell.Navigate("/purchases")),
        ]);
        stats.VerticalAlignment = VerticalAlignment.Center;
        _header.Children.Add(stats);
    }

    private async Task Load()
    {
        // Takes this call's ticket before awaiting; the check after the await compares it with the
        // latest ticket.
        var ask = ++_ask;
        var (from, to) = HistoryRules.PeriodDates(_periodKey, ListPage.Today());
        JsonNode? page;
        try
        {
            // The limit of 500 matches the count named in the footer's "more" note.
            page = await _api.Get("/purchases/report",
                ("by", _report.By),
                ("q", _q.Length > 0 ? _q : null),
                ("from", from),
                ("to", to),
                ("limit", "500"));
        }
        catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException) { page = null; }
        // A newer Load has started during the await, so this response is stale and is dropped.
        if (ask != _ask) return;

        _page = page;
        RenderHeader();
        Render();
    }

    private void Render()
    {
        _rows.Children.Clear();
        var rows = ListPage.Items(_page);
        // last is the total column count, passed with each cell's index when placing it in the row
        // grid.
        int last = _columns.Length;
        // The empty message names the search text when there is one, and otherwise uses the
        // generic no-rows text.
        if (rows.Count == 0)
            _rows.Children.Add(PurchaseScreens.Empty(
                _q.Length > 0 ? GridKit.T("rp.noneSearch", ("q", _q)) : GridKit.T("rp.none"),
                GridKit.T("pl.noneHint")));

        for (int i = 0; i < rows.Count; i++)
        {
            var grid = GridKit.RowGrid(_columns);
            // Row numbers are 1-based and formatted with the invariant culture.
            var n = GridKit.Words((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                12.5, GridKit.B("Ink2"));
            n.TextAlignment = TextAlignment.Right;
            grid.Children.Add(GridKit.Cell(n, 0, 30, last));
            for (int j = 0; j < _report.Cols.Length; j++)
            {
                var c = _report.Cols[j];
                grid.Children.Add(ListPage.Text(c.Show(rows[i]), j + 1, last,
                    weight: c.Bold ? FontWeights.SemiBold : null,
                    right: c.RightAlign));
            }
            _rows.Children.Add(new Border
            {
                Child = grid,
                BorderBrush = GridKit.GridLine,
                BorderThickness = new Thickness(0, 0, 0, 1),
            });
        }

        // A period total under the rows, read from the totals the server sent
        // with the page.
        var totals = _page?["totals"];
        // The total row needs at least one row and a totals object. Its first column shows the
        // period-total label, and columns without a Total show an empty string.
        if (rows.Count > 0 && totals is not null)
        {
            var grid = GridKit.RowGrid(_columns);
            grid.Children.Add(GridKit.Cell(new Border(), 0, 30, last));
            for (int j = 0; j < _report.Cols.Length; j++)
            {
                var c = _report.Cols[j];
                grid.Children.Add(ListPage.Text(j == 0 ? GridKit.T("rp.periodTotal") : c.Total?.Invoke(totals) ?? "",
                    j + 1, last, weight: FontWeights.SemiBold, right: c.RightAlign));
            }
            _rows.Children.Add(new Border
            {
                Child = grid,
                Background = GridKit.B("Band"),
                BorderBrush = GridKit.B("Line"),
                BorderThickness = new Thickness(0, 1, 0, 1),
            });
        }

        var foot = new DockPanel();
        foot.Children.Add(GridKit.Docked(
            GridKit.Words(GridKit.T("rp.showing", ("n", GridKit.Count(rows.Count))), 12.5, GridKit.B("Ink2")),
            Dock.Left));
        // The server sets "more" when rows were left out beyond the 500 limit; only then does the
        // amber note appear.
        if (_page?["more"] is JsonValue v && (bool)v)
            foot.Children.Add(GridKit.Docked(
                GridKit.Words(GridKit.T("h1.more", ("n", GridKit.Count(500L))), 12.5,
                    GridKit.Amber, FontWeights.Medium),
                Dock.Left, new Thickness(12, 0, 0, 0)));
        // An empty last child takes up the DockPanel's leftover space, so the docked texts stay on
        // the left.
        foot.Children.Add(new Border());
        _foot.Content = foot;
    }

    /// <summary>
    /// Amounts arrive as whole paise and are formatted by MedicineRules.Rupees.
    /// </summary>
    private static string Money(JsonNode r, string k) => MedicineRules.Rupees(Js.Whole(r[k]));

    private static string Num(JsonNode r, string k) => GridKit.Count(Js.Whole(r[k]));

    /// <summary>
    /// Quantities are read as strings, and a missing value is treated as "0".
    /// </summary>
    private static string Qty(JsonNode r, string k) =>
        InvoiceRules.QtyShort((string?)r[k] ?? "0");

    /// <summary>
    /// A missing or empty text field shows as a dash.
    /// </summary>
    private static string Text(JsonNode r, string k)
    {
        var value = (string?)r[k];
        return string.IsNullOrEmpty(value) ? "—" : value;
    }

    /// <summary>
    /// A date string shorter than 10 characters, or a missing one, shows as a dash instead of being
    /// passed to RegisterRules.Dmy.
    /// </summary>
    private static string Day(JsonNode r, string k)
    {
        var value = (string?)r[k];
        return value is null || value.Length < 10 ? "—" : RegisterRules.Dmy(value);
    }

    /// <summary>
    /// One column of a report: its heading, width and alignment, how a row shows it
    /// in <see cref="Show"/>, and, where a period total makes sense, how the totals
    /// show it in <see cref="Total"/>.
    /// </summary>
    private sealed record Col(string Head, double Width, bool RightAlign, bool Bold,
        Func<JsonNode, string> Show, Func<JsonNode, string>? Total = null);

    /// <summary>
    /// A report definition: Title is a text key, By is sent as the "by" query value, Period is the
    /// default period key, and Cols gives the columns in display order.
    /// </summary>
    private sealed record Report(string Title, string By, string Period, Col[] Cols);
}
