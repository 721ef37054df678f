/*
 * Builds the period analysis screen for a chosen report period. The constructor wires the period
 * picker and the control's Loaded event to Load, which fetches one JSON document from the server's
 * analysis report for the picked dates. Load then hands that same root node to Kpis, Trend, Modes
 * and Heat, which each read their own section and return a finished card. The page is built anew
 * on every load, and only _body's content and the comparison label are replaced. A failed fetch
 * replaces the body with an error card instead.
 */
using System.Windows;
using System.Windows.Controls;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Reports;
using ZenroZo.Desktop.Shell;
using ZenroZo.Desktop.Bills;
using ZenroZo.Application;
using System.Text.Json;
using System.Text.Json.Nodes;
using AppColor = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace ZenroZo.Desktop.Accounts;

/// <summary>
/// Period summary with month-on-month colouring and two simple visuals — a monthly
/// sales trend and a busyness-by-hour heat map — so the owner can see how this
/// period compares and when the shop is busy, without a chart library. Figures are
/// already scoped by the server; the cost-side lines show only when the server
/// sends <c>showCost</c>.
/// </summary>
public sealed class AnalysisView : UserControl
{
    private readonly ShellView _shell;
    private readonly ShopServer _api;
    private readonly ComboBox _period;
    /// <summary>
    /// Shows the dates of the comparison period; Load fills it from the response's "before" range.
    /// </summary>
    private readonly System.Windows.Controls.TextBlock _against = GridKit.Words("", 12.5, null);
    private readonly ContentControl _body = new() { Focusable = false };
    /// <summary>
    /// A property, so the localized names are looked up on each access. Index 0 is Monday, which
    /// matches Heat treating server day-of-week 1 as the first row.
    /// </summary>
    private static string[] Days => new[] { "mon", "tue", "wed", "thu", "fri", "sat", "sun" }
        .Select(d => GridKit.T("dy." + d)).ToArray();

    /// <summary>
    /// Both the Loaded event and every change of period trigger a full Load, so the first data
    /// arrives only once the control is shown.
    /// </summary>
    public AnalysisView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        _period = AccKit.Combo(GridKit.T("bh.period"),
            ReportRules.Periods.Select(p => (p, GridKit.T("rp.p." + p))),
            "thisMonth");
        _period.Width = 170;
        _period.SelectionChanged += async (_, _) => await Load();
        Content = Build();
        Loaded += async (_, _) => await Load();
    }

    private UIElement Build()
    {
        // Without the report permission the view is a single notice card, and _body never enters
        // the visual tree.
        if (_shell.Info?.Can("report.view") != true)
            return GridKit.Card(GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));
        var bar = new HeadBar();
        bar.AddLeft(GridKit.Words(GridKit.T("ac.analysis"), 15, GridKit.B("Ink"), FontWeights.Bold));
        bar.AddLeft(_period);
        _against.Foreground = GridKit.B("Ink2");
        _against.TextTrimming = TextTrimming.CharacterEllipsis;
        // Two shortcuts go to the same sales report; the labels differ but the target path does
        // not.
        foreach (var (label, path) in new[] { ("an.slowStock", "/reports/inventory"),
            ("an.topCustomers", "/reports/sales"), ("an.topItems", "/reports/sales") })
            bar.AddRight(GridKit.Outline("Icon.ArrowRight", GridKit.T(label), () => _shell.Navigate(path)));
        bar.SetStats(_against, 1);
        _body.Margin = new Thickness(0, 0, 8, 0);
        return ListPage.Screen(bar, new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    private async Task Load()
    {
        // The picked period key is turned into a from/to pair relative to today before it is sent
        // as query parameters.
        var (from, to) = ReportRules.Dates(AccKit.Picked(_period), ListPage.Today());
        JsonNode root;
        try { root = await _api.Get("/reports/analysis",
            new[] { ("from", from), ("to", to) }); }
        catch (Exception ex) when (AccKit.Expected(ex))
        {
            _body.Content = GridKit.Card(GridKit.Words(GridKit.T("rp.failed"), 13,
                GridKit.Hex("#b3261e")), new Thickness(14));
            return;
        }
        // A missing "before" range passes an empty string to the date formatter rather than
        // skipping the label.
        _against.Text = GridKit.T("an.against", ("from", InvoiceRules.Dmy((string?)root["before"]?["from"] ?? "")),
            ("to", InvoiceRules.Dmy((string?)root["before"]?["to"] ?? "")));
        var page = new StackPanel();
        page.Children.Add(Kpis(root));
        // Three columns: trend on the left, an 8-pixel gap, and payment modes on the right. Trend
        // stays in column 0 by default.
        var body = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        body.ColumnDefinitions.Add(new ColumnDefinition());
        var trend = Trend(root);
        var right = Modes(root);
        Grid.SetColumn(right, 2);
        body.Children.Add(trend);
        body.Children.Add(right);
        page.Children.Add(body);
        page.Children.Add(Heat(root));
        _body.Content = page;
    }

    /// <summary>
    /// A null value shows as a dash. "money" values are paise passed to the rupee formatter. "pct"
    /// values are hundredths of a percent: 1234 becomes "12.3%".
    /// </summary>
    private static string Write(long? v, string f) => v == null ? "—" : f switch
    {
        "money" => MedicineRules.Rupees(v.Value),
        "pct" => $"{v.Value / 100m:0.0}%",
        _ => GridKit.Count(v.Value)
    };

    /// <summary>
    /// Returns null when the section or the key is absent or holds JSON null, so a missing figure
    /// shows as a dash instead of zero.
    /// </summary>
    private static long? Val(JsonNode? k, string key) =>
        k?[key] is null ? null : Js.Whole(k[key]!);

    // ---- Period summary with month-on-month change ----
    private static UIElement Kpis(JsonNode a)
    {
        // (label, key, format, higherIsBetter)
        var specs = new List<(string, string, string, bool)>
        {
            ("an.sales", "salesPaise", "money", true), ("an.bills", "bills", "count", true),
            ("an.avgBill", "avgBillPaise", "money", true), ("an.customers", "customers", "count", true),
            ("an.repeat", "repeatCustomers", "count", true), ("an.walkin", "walkInBills", "count", true),
            ("an.udhaar", "creditPaise", "money", false), ("an.returns", "returnsPaise", "money", false),
        };
        // The gross and margin cards are added only when the server sets showCost to true.
        if (a["showCost"]?.GetValue<bool>() == true)
        {
            specs.Add(("an.gross", "grossPaise", "money", true));
            specs.Add(("an.margin", "marginBp", "pct", true));
        }
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 5 };
        // Below 900 pixels of width the cards reflow into three columns. The eight base cards fill
        // two rows of five; with cost figures there are ten.
        grid.SizeChanged += (_, e) => grid.Columns = e.NewSize.Width < 900 ? 3 : 5;
        foreach (var (label, key, f, higherIsBetter) in specs)
        {
            var now = Val(a["now"], key);
            var before = Val(a["before"], key);
            // The change is computed only when both periods have the figure; otherwise the card
            // shows the no-comparison text.
            var pct = now is null || before is null ? null : AccountRules.ChangePct(now.Value, before.Value);
            // up is null for an unknown or zero change, and otherwise true when the direction
            // matches the figure's preference. For example, credit dropping by 10% gives p = -10
            // with higherIsBetter false, so up is true and the line takes the Sales colour.
            var up = pct is { } p && p != 0 ? p > 0 == higherIsBetter : (bool?)null;
            var card = new StackPanel();
            card.Children.Add(GridKit.Words(GridKit.T(label), 11.5, GridKit.B("Ink2"), FontWeights.Medium));
            card.Children.Add(GridKit.Words(Write(now, f), 16, GridKit.B("Ink"), FontWeights.Bold));
            // Positive changes get an explicit plus sign; negative ones already carry their minus.
            card.Children.Add(GridKit.Words(pct is null ? GridKit.T("an.noBefore")
                : GridKit.T("an.vs", ("pct", $"{(pct > 0 ? "+" : "")}{pct}%"), ("before", Write(before, f))), 11.5,
                up is null ? GridKit.B("Ink2") : up.Value ? GridKit.B("Sales") : GridKit.Hex("#b3261e")));
            var chip = GridKit.Card(card, new Thickness(12, 8, 12, 8));
            chip.Margin = new Thickness(0, 0, 8, 8);
            grid.Children.Add(chip);
        }
        return grid;
    }

    // ---- Monthly trend: a simple vertical bar chart ----
    private static Border Trend(JsonNode a)
    {
        // A missing "trend" array becomes an empty list, which shows the no-sales text instead of
        // the chart.
        var months = (a["trend"]?.AsArray().Select(n => n!).ToList()) ?? [];
        // The tallest month sets the scale, floored at 1 so an all-zero series does not divide by
        // zero.
        var max = Math.Max(1, months.Count == 0 ? 1 : months.Max(m => (double)Js.Whole(m["salesPaise"])));
        var chart = new System.Windows.Controls.Primitives.UniformGrid
        {
            Rows = 1,
            Height = 160,
        };
        foreach (var m in months)
        {
            var month = (string?)m["month"] ?? "";
            var sales = Js.Whole(m["salesPaise"]);
            var col = new DockPanel { Margin = new Thickness(3, 0, 3, 0),
                ToolTip = $"{ReportRules.MonthName(month)}: {MedicineRules.Rupees(sales)} · " +
                          $"{GridKit.T("an.billsN", ("n", GridKit.Count(Js.Whole(m["bills"]))))}" };
            // The axis label is the first three characters of the month name; the tooltip carries
            // the full name, sales and bill count.
            var label = GridKit.Words(ReportRules.MonthName(month)[..3], 10.5, GridKit.B("Ink2"));
            label.HorizontalAlignment = HorizontalAlignment.Center;
            col.Children.Add(GridKit.Docked(label, Dock.Bottom));
            // Bars scale to at most 140 of the chart's 160 pixels, leaving room for the label,
            // with a 2-pixel minimum so zero months stay visible. Max 50,000 and sales 25,000 give
            // a 70-pixel bar.
            col.Children.Add(new Border { Background = GridKit.B("MedStrong"), CornerRadius = new CornerRadius(4, 4, 0, 0),
                VerticalAlignment = VerticalAlignment.Bottom, MaxWidth = 48,
                Height = Math.Max(2, 140d * sales / max) });
            chart.Children.Add(col);
        }
        var body = new StackPanel();
        body.Children.Add(GridKit.Words(GridKit.T("an.trend"), 13, GridKit.B("Ink"), FontWeights.Bold));
        body.Children.Add(months.Count == 0
            ? GridKit.Words(GridKit.T("an.noSales"), 12.5, GridKit.B("Ink2"))
            : chart);
        return GridKit.Card(body, new Thickness(12, 10, 12, 10));
    }

    // ---- Sales by payment mode ----
    private static Border Modes(JsonNode a)
    {
        // Modes are listed largest first by amount.
        var modes = (a["modes"]?.AsArray().Select(n => n!).OrderByDescending(m => Js.Whole(m["paise"])).ToList()) ?? [];
        var total = modes.Sum(m => Js.Whole(m["paise"]));
        var body = new StackPanel();
        body.Children.Add(GridKit.Words(GridKit.T("an.modes"), 13, GridKit.B("Ink"), FontWeights.Bold));
        foreach (var m in modes)
        {
            var paise = Js.Whole(m["paise"]);
            // Share of the total, or 0 when the total is zero. 30,000 of 120,000 paise gives 0.25,
            // shown as "25%".
            var pct = total == 0 ? 0 : (double)paise / total;
            var row = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            row.Children.Add(GridKit.Docked(GridKit.Words($"{MedicineRules.Rupees(paise)} · {Math.Round(pct * 100)}%", 12.5, GridKit.B("Ink")), Dock.Right));
            row.Children.Add(GridKit.Words(AccountRules.ModeWord((string?)m["mode"])!, 12.5, GridKit.B("Ink"), FontWeights.Medium));
            body.Children.Add(row);
            var bar = new Grid { Height = 8, Margin = new Thickness(0, 2, 0, 0) };
            // The bar is two star columns weighted by the share and its remainder. Both weights
            // are floored just above zero, so a 0% or 100% mode still renders both parts.
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(pct, 0.0001), GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(1 - pct, 0.0001), GridUnitType.Star) });
            bar.Children.Add(new Border { Background = GridKit.B("MedStrong"), CornerRadius = new CornerRadius(4) });
            var rest = new Border { Background = GridKit.B("Band"), CornerRadius = new CornerRadius(4) };
            Grid.SetColumn(rest, 1);
            bar.Children.Add(rest);
            body.Children.Add(bar);
        }
        if (modes.Count == 0)
            body.Children.Add(GridKit.Words(GridKit.T("an.noSales"), 12.5, GridKit.B("Ink2")));
        return GridKit.Card(body, new Thickness(12, 10, 12, 10));
    }

    // ---- Busyness by hour and day: a GitHub-style grid ----
    private static Border Heat(JsonNode a)
    {
        // Each heat entry carries dow, hour, bills and salesPaise; only combinations that are
        // present are coloured.
        var cells = (a["heat"]?.AsArray().Select(n => n!).ToList()) ?? [];
        var body = new StackPanel();
        body.Children.Add(GridKit.Words(GridKit.T("an.busy"), 13, GridKit.B("Ink"), FontWeights.Bold));
        if (cells.Count == 0)
        {
            body.Children.Add(GridKit.Words(GridKit.T("an.noSales"), 12.5, GridKit.B("Ink2")));
            return GridKit.Card(body, new Thickness(12, 10, 12, 10));
        }
        var hours = cells.Select(h => (int)Js.Whole(h["hour"])).ToList();
        // Columns cover only the span from the earliest to the latest hour present, including
        // empty hours in between.
        int from = hours.Min(), to = hours.Max();
        // Shading is relative to the busiest cell, floored at 1 bill.
        var max = Math.Max(1, cells.Max(h => Js.Whole(h["bills"])));
        var grid = new Grid { Margin = new Thickness(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // Column 0 holds the day names. Row 0 is a shorter header row for the hour labels, and
        // rows 1–7 are the days.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        for (int h = from; h <= to; h++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
        for (int d = 0; d < 8; d++)
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(d == 0 ? 18 : 26) });
        for (int h = from; h <= to; h++)
        {
            // Hours display on a 12-hour clock: 0 shows as "12a", 12 as "12p" and 13 as "1p".
            // Tooltips use h:00 instead.
            var label = GridKit.Words($"{(h % 12 == 0 ? 12 : h % 12)}{(h < 12 ? "a" : "p")}", 10.5, GridKit.B("Ink2"));
            label.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(label, h - from + 1);
            grid.Children.Add(label);
        }
        for (int d = 0; d < 7; d++)
        {
            var dayFmt = GridKit.Words(Days[d], 10.5, GridKit.B("Ink2"), FontWeights.Medium);
            dayFmt.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetRow(dayFmt, d + 1);
            grid.Children.Add(dayFmt);
            for (int h = from; h <= to; h++)
            {
                // Row d holds entries whose dow is d + 1, found by a linear search of all cells
                // for each slot.
                var cell = cells.FirstOrDefault(x => Js.Whole(x["dow"]) == d + 1 && Js.Whole(x["hour"]) == h);
                var bills = cell is null ? 0 : Js.Whole(cell["bills"]);
                var pct = (double)bills / max;
                var box = new Border
                {
                    Margin = new Thickness(1),
                    CornerRadius = new CornerRadius(4),
                    Background = cell is null ? GridKit.B("Band") : new SolidColorBrush(
                        AppColor.FromArgb((byte)(255 * (0.12 + pct * 0.80)), 0x00, 0x6A, 0x67)),
                    ToolTip = $"{Days[d]} {h}:00 — {GridKit.T("an.billsN", ("n", GridKit.Count(bills)))}" +
                              (cell is null ? "" : $", {MedicineRules.Rupees(Js.Whole(cell["salesPaise"]))}"),
                };
                if (bills > 0)
                {
                    var count = GridKit.Words(bills.ToString(System.Globalization.CultureInfo.InvariantCulture), 10.5,
                        pct > 0.5 ? Brushes.White : GridKit.B("Ink"));
                    count.HorizontalAlignment = HorizontalAlignment.Center;
                    count.VerticalAlignment = VerticalAlignment.Center;
                    box.Child = count;
                }
                Grid.SetRow(box, d + 1);
                Grid.SetColumn(box, h - from + 1);
                grid.Children.Add(box);
            }
        }
        // Vertical scrolling is disabled so the page's outer scroller handles it, while wide hour
        // spans scroll sideways inside the card.
        body.Children.Add(new ScrollViewer { Content = grid, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        body.Children.Add(GridKit.Words(GridKit.T("an.busyHint"), 11.5, GridKit.B("Ink2")));
        return GridKit.Card(body, new Thickness(12, 10, 12, 10));
    }
}
