/*
 * Lists stock batches by how soon they expire, in a paged, searchable list with the picked batch's
 * details beside it. Load fetches one page from /stock/batches for the current window, search
 * text, page and size, keeps the items and summary counts, finds the picked batch again by KeyOf,
 * and calls Render. Render rebuilds the stat tiles, window chips, rows and pager from that state,
 * then RenderDetails fills the side panel. A change of window, search, page or size updates that
 * state and reloads, and a counter lets only the latest load's answer apply.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Accounts;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Items;

/// <summary>
/// The expiry tracker: every batch in stock by how long it has left, the windows as chips with
/// their counts, and the picked batch beside the list with what to do about it.
/// </summary>
public sealed class BatchesView : UserControl
{
    /// <summary>
    /// Eight columns: a fixed 36 for the row number, then star shares for the rest, matching the
    /// heads in Build and the cells Row places at indexes 0 to 7.
    /// </summary>
    private static readonly GridLength[] Columns =
    [
        new(36), new(24, GridUnitType.Star), new(13, GridUnitType.Star), new(10, GridUnitType.Star),
        new(9, GridUnitType.Star), new(9, GridUnitType.Star), new(10, GridUnitType.Star), new(8, GridUnitType.Star),
    ];

    private readonly ShellView _shell;
    private readonly ShopServer _api;
    /// <summary>
    /// Debounce for the search box: the search runs 250 ms after typing stops.
    /// </summary>
    private readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly TextBox _search = new();
    private readonly ContentControl _stats = new() { Focusable = false }, _chips = new() { Focusable = false },
        _foot = new() { Focusable = false }, _details = new() { Focusable = false };
    private readonly StackPanel _rows = new();
    /// <summary>
    /// Assigned in Build, then handed to the side panel by RenderDetails.
    /// </summary>
    private Border _list = null!;
    /// <summary>
    /// Win.All sends no window filter; _q is the search text last applied, not what is in the box.
    /// </summary>
    private string _win = Win.All, _q = "";
    /// <summary>
    /// _page starts at 1; _ask numbers each load so that a stale answer can be recognised.
    /// </summary>
    private int _page = 1, _size = 50, _ask;
    /// <summary>
    /// Null before the first answer and after a failed load, and in both cases Render shows loading
    /// bars.
    /// </summary>
    private JsonNode? _data;
    private List<JsonNode> _lines = [];
    /// <summary>
    /// Replaced after each load by the node for the same batch in the new lines.
    /// </summary>
    private JsonNode? _picked;
    // A batch is known by its medicine and number, so the pick survives a reload.
    private static string KeyOf(JsonNode b) => (string?)b["variantId"] + "|" + (string?)b["batchNo"];

    public BatchesView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        Content = Build();
        // One search per pause in the typing, from the first page.
        _typing.Tick += async (_, _) => { _typing.Stop(); var q = _search.Text.Trim(); if (q == _q) return; _q = q; _page = 1; await Load(); };
        // Each keystroke restarts the timer.
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        Loaded += async (_, _) => await Load();
        Unloaded += (_, _) => _typing.Stop();
    }

    private static string T(string key, params (string Key, object? Value)[] values) => GridKit.T(key, values);
    private static string Today => India.Today(DateTimeOffset.UtcNow);

    /// <summary>Days from today to the expiry day; null when the batch has no expiry.</summary>
    private static int? DaysLeft(JsonNode b) =>
        (string?)b["expiry"] is { Length: >= 10 } day
            ? (int)(DateTime.ParseExact(day[..10], "yyyy-MM-dd", CultureInfo.InvariantCulture)
                - DateTime.ParseExact(Today, "yyyy-MM-dd", CultureInfo.InvariantCulture)).TotalDays
            : null;

    /// <summary>The window a batch falls in, by the same edges as the chips.</summary>
    private static string WindowOf(int? days) => days switch
    {
        null => Win.Later,
        < 0 => Win.Expired,
        <= 30 => Win.D30,
        <= 90 => Win.D90,
        <= 180 => Win.D180,
        _ => Win.Later,
    };

    private UIElement Build()
    {
        // Four rows: header, stat tiles, search, and the list and details area, which takes the
        // remaining height.
        var page = new Grid { Margin = new Thickness(12, 10, 12, 12) };
        foreach (var h in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            page.RowDefinitions.Add(new RowDefinition { Height = h });
        TextElement.SetForeground(page, GridKit.B("Ink"));

        var head = new DockPanel();
        // The adjust button appears only for users with the stock.adjust permission.
        if (_shell.Info?.Can("stock.adjust") == true)
            head.Children.Add(GridKit.Docked(GridKit.Outline("Icon.SlidersHorizontal", T("md.adjustStock"),
                () => _shell.Navigate("/adjustments")), Dock.Right));
        head.Children.Add(GridKit.Words(T("mi.batches"), 15, GridKit.B("Ink"), FontWeights.Bold));
        page.Children.Add(head);

        _stats.Margin = new Thickness(0, 8, 0, 8);
        Grid.SetRow(_stats, 1);
        page.Children.Add(_stats);
        var search = GridKit.SearchBox(_search, T("xp.search"));
        search.Margin = new Thickness(0, 0, 0, 8);
        Grid.SetRow(search, 2);
        page.Children.Add(search);

        // The list fills the width left over after an 8-pixel gap and a 320-pixel details column.
        var work = new Grid();
        work.ColumnDefinitions.Add(new ColumnDefinition());
        work.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        work.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        work.Children.Add(_list = GridKit.ListCard(_chips,
            GridKit.Heads(Columns, ["#", T("md.colName"), T("md.colCompany"), T("md.colBatch"), T("xp.colMfg"),
                T("md.colExpiry"), T("xp.colLeft"), T("md.colStock")], [7]),
            _rows, _foot));
        Grid.SetColumn(_details, 2);
        work.Children.Add(_details);
        Grid.SetRow(work, 3);
        page.Children.Add(work);
        // Rendered before any data arrives, so the list opens with loading bars.
        Render();
        return page;
    }

    private async Task Load()
    {
        // Stamps this load; a later call to Load raises _ask and makes this answer stale.
        var ask = ++_ask;
        JsonNode? data;
        try
        {
            // A null window is sent for All. The offset is (page − 1) × size, so page 3 at size 50
            // asks from item 100.
            data = await _api.Get("/stock/batches", ("window", _win == Win.All ? null : _win), ("q", _q),
                ("limit", _size.ToString(CultureInfo.InvariantCulture)),
                ("offset", ((_page - 1) * _size).ToString(CultureInfo.InvariantCulture)));
        }
        catch (Exception e) when (AccKit.Expected(e)) { data = null; _shell.Say(ItemActions.Problem(e)); }
        // An answer overtaken by a newer ask is dropped whole.
        if (ask != _ask) return;
        // After a failed load, _data is null and the message has already gone to the shell.
        _data = data;
        _lines = data?["items"]?.AsArray().Select(n => n!).ToList() ?? [];
        // The pick stays on the same batch if it is on the new page; otherwise it moves to the
        // first line, or to null when the page is empty.
        _picked = _lines.FirstOrDefault(l => _picked is not null && KeyOf(l) == KeyOf(_picked)) ?? _lines.FirstOrDefault();
        Render();
    }

    private async Task Show(string window)
    {
        // Picking the current window again doesn't reload.
        if (window == _win) return;
        _win = window;
        // A new window starts from its first page.
        _page = 1;
        await Load();
    }

    private long Count(string window) => GridKit.N(_data?["summary"]?[window]);

    private void Render()
    {
        var loaded = _data is not null;
        // Expired and the nearest windows lead the tiles: they are what needs doing today.
        _stats.Content = GridKit.Stats([.. new[] { Win.Expired, Win.D30, Win.D90, Win.D180 }.Select(w =>
            GridKit.Stat("Icon.CalendarClock", T("xp.w." + w), loaded ? GridKit.Count(Count(w)) : null, _win == w, () => _ = Show(w)))]);

        var chips = new WrapPanel { Margin = new Thickness(2, 3, 2, 3) };
        foreach (var w in BatchRules.Windows)
        {
            var (ink, _) = BatchRules.Tone(w);
            var face = new StackPanel { Orientation = Orientation.Horizontal };
            // The All chip has no coloured dot.
            if (w != Win.All)
                face.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = GridKit.Hex(ink), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
            var on = w == _win;
            // The count is added only when the summary has an entry for that window.
            face.Children.Add(GridKit.Words(T("xp.w." + w) + (loaded && _data?["summary"]?[w] is not null ? $" ({GridKit.Count(Count(w))})" : ""),
                12.5, on ? GridKit.B("MedStrong") : GridKit.B("Ink2"), FontWeights.Medium));
            var chip = GridKit.Press(face, on ? GridKit.B("MedSoft") : Brushes.Transparent, on ? GridKit.B("MedStrong") : GridKit.B("Line"),
                () => _ = Show(w), 26, new Thickness(10, 0, 10, 0), T("xp.w." + w));
            chip.Margin = new Thickness(0, 0, 6, 0);
            // The chosen chip reports "selected" to assistive tools.
            AutomationProperties.SetItemStatus(chip, on ? "selected" : "");
            chips.Children.Add(chip);
        }
        _chips.Content = chips;

        _rows.Children.Clear();
        // With no data yet, loading bars stand in for rows; with data but no lines, the empty
        // message depends on whether a search is applied.
        if (!loaded) foreach (var bar in GridKit.Loading()) _rows.Children.Add(bar);
        else if (_lines.Count == 0)
            _rows.Children.Add(GridKit.Empty(T(_q.Length > 0 ? "xp.noneSearch" : "xp.empty"), _q.Length > 0 ? null : T("xp.emptyHint")));
        // Numbers run on across pages: at size 50 on page 2, the first row is 51.
        for (var i = 0; i < _lines.Count; i++) _rows.Children.Add(Row(_lines[i], (_page - 1) * _size + i + 1));

        // The total comes from the answer when it gives one, and otherwise from the window's
        // summary count.
        long total = _data?["total"] is { } t ? GridKit.N(t) : Count(_win);
        // At size 50 on page 2 with 20 lines, the footer reads 51 to 70; with no lines it reads 0
        // to 0.
        var from = _lines.Count == 0 ? 0 : (_page - 1) * _size + 1;
        _foot.Content = GridKit.Pager(T("xp.showing", ("from", GridKit.Count(from)), ("to", GridKit.Count(from == 0 ? 0 : from + _lines.Count - 1)), ("n", GridKit.Count(total))),
            _page, Math.Max(1, (int)Math.Ceiling(total / (double)_size)), _size,
            p => { _page = p; _ = Load(); }, n => { _size = n; _page = 1; _ = Load(); });
        RenderDetails();
    }

    private Border Row(JsonNode b, int n)
    {
        var cols = Columns.Length;
        var days = DaysLeft(b);
        // The row's colours come from its window, so they match the chip colours.
        var (ink, fill) = BatchRules.Tone(WindowOf(days));
        var grid = GridKit.RowGrid(Columns);
        var num = GridKit.Words(n.ToString(CultureInfo.InvariantCulture), 12.5, GridKit.B("Ink2"));
        num.TextAlignment = TextAlignment.Center;
        grid.Children.Add(GridKit.Cell(num, 0, 32, cols));
        grid.Children.Add(GridKit.Cell(GridKit.Words((string?)b["label"] ?? "", 13, GridKit.B("Ink"), FontWeights.Medium), 1, 32, cols));
        grid.Children.Add(GridKit.Cell(GridKit.Words((string?)b["brand"] ?? "—", 13, GridKit.B("Ink2")), 2, 32, cols));
        grid.Children.Add(GridKit.Cell(GridKit.Words((string?)b["batchNo"] ?? "—", 13), 3, 32, cols));
        var mfg = (string?)b["mfg"];
        // MfgText shapes the manufacture value, and the raw value is shown when it returns null.
        grid.Children.Add(GridKit.Cell(GridKit.Words(mfg is null ? "—" : BatchRules.MfgText(mfg) ?? mfg, 13, GridKit.B("Ink2")), 4, 32, cols));
        var expiry = (string?)b["expiry"];
        // Only an expiry of at least ten characters is shown as a month.
        grid.Children.Add(GridKit.Cell(GridKit.Words(expiry is { Length: >= 10 } ? MedicineRules.ExpiryMonth(expiry) : "—", 13), 5, 32, cols));
        // The pill carries the window's colour; the full phrase is its tooltip.
        var pill = new Border
        {
            Background = GridKit.Hex(fill), CornerRadius = new CornerRadius(9), Padding = new Thickness(8, 1, 8, 1),
            HorizontalAlignment = HorizontalAlignment.Left, ToolTip = BatchRules.DaysText(days),
            Child = GridKit.Words(BatchRules.DaysShort(days), 12, GridKit.Hex(ink), FontWeights.SemiBold),
        };
        grid.Children.Add(GridKit.Cell(pill, 6, 32, cols));
        grid.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(MedicineRules.Qty((string?)b["qty"]), 13)), 7, 32, cols));
        // The highlight compares nodes by reference, which holds because Load sets _picked to a
        // node from the current lines; a click sets the pick and re-renders the whole view.
        return GridKit.Line(grid, b == _picked, (string?)b["label"] ?? "", () => { _picked = b; Render(); });
    }

    private void RenderDetails()
    {
        // With no pick, the side panel is empty.
        if (_picked is not { } b) { _details.Content = null; return; }
        var days = DaysLeft(b);
        var window = WindowOf(days);
        var expiry = (string?)b["expiry"];
        var mfg = (string?)b["mfg"];
        var body = new StackPanel();
        body.Children.Add(GridKit.Facts(new List<(string, TextBlock)>
        {
            (T("md.company"), GridKit.Words((string?)b["brand"] ?? "—", 12.5)),
            (T("md.colBatch"), GridKit.Words((string?)b["batchNo"] ?? "—", 12.5)),
            (T("xp.colMfg"), GridKit.Words(mfg is null ? "—" : BatchRules.MfgText(mfg) ?? mfg, 12.5)),
            (T("md.colExpiry"), GridKit.Words(expiry is { Length: >= 10 } ? BatchRules.FullDate(expiry) : "—", 12.5)),
            (T("xp.colLeft"), GridKit.Words(BatchRules.DaysText(days), 12.5, GridKit.Hex(BatchRules.Tone(window).Ink), FontWeights.SemiBold)),
            (T("md.colStock"), GridKit.Words(MedicineRules.Qty((string?)b["qty"]) + " " + MedicineRules.UnitName((string?)b["unit"]), 12.5)),
            (T("md.rack"), GridKit.Words((string?)b["rack"] ?? "—", 12.5)),
        }));
        // The advice tone follows the window: red for expired, orange within 30 days, amber within
        // 90, and green otherwise.
        body.Children.Add(GridKit.Advice(BatchRules.Advice(window), window switch
        {
            Win.Expired => "red", Win.D30 => "orange", Win.D90 => "amber", _ => "green",
        }));
        UIElement? actions = null;
        // A batch with no variant id gets no action button.
        var variantId = (string?)b["variantId"] ?? "";
        var label = (string?)b["label"] ?? "";
        if (_shell.Info?.Can("stock.adjust") == true && variantId.Length > 0)
        {
            // An expired or near batch comes off the shelf whole: the adjustment opens with its
            // quantity and number filled.
            var take = GridKit.Outline("Icon.PackageX", T("xp.takeOff"),
                () => ItemActions.Adjust(_shell, variantId, label, "expiry", MedicineRules.Qty((string?)b["qty"]), (string?)b["batchNo"]));
            take.HorizontalAlignment = HorizontalAlignment.Stretch;
            actions = take;
        }
        // The side panel is titled with the batch's label and shows beside the list card.
        _details.Content = GridKit.SidePanel(label, body, actions, _list);
    }
}
