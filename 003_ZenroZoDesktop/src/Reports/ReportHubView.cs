using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Purchase;
using ZenroZo.Desktop.Shell;
using static ZenroZo.Desktop.Items.GridKit;

namespace ZenroZo.Desktop.Reports;

/// <summary>The data hub: one host every data screen shares
/// - toolbar, date bar, stat cards, table, footer - with each screen a catalogue
/// entry rather than a file of its own.</summary>
public sealed class ReportHubView : UserControl
{
    private readonly ShellView _shell;
    private readonly ShopServer _api;
    private readonly string _title;
    private readonly Report[] _reports;
    // The filter waits 200 ms after the last keystroke before it redraws the
    // loaded rows; the date bar re-asks the server instead.
    private readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly TextBox _search = new();
    private readonly Grid _searchBox;
    private readonly DockPanel _header = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly ContentControl _dates = new() { Focusable = false };
    private readonly ContentControl _tabs = new() { Focusable = false };
    private readonly ContentControl _heads = new() { Focusable = false };
    private readonly StackPanel _rows = new();
    private readonly ContentControl _foot = new() { Focusable = false };
    private readonly Func<Ask, FrameworkElement>? _actions;
    private Report _report = null!;
    private string _period;
    private int _days = 30;
    private string _return;
    private List<JsonNode>? _all;
    private string[] _notes = [];
    private bool _failed;
    private string? _problem;
    private int _ask; // the ask in flight; an answer to an older one no longer draws
    private GridLength[] _columns = [];

    /// <param name="shell">The one shell the host runs in.</param>
    /// <param name="title">The window title - its heading in front of the stat
    /// cards.</param>
    /// <param name="reports">The hub's tabs, permission-gated.</param>
    /// <param name="actions">The window's own controls for the title line; null
    /// for none. It is built over the current ask.</param>
    public ReportHubView(ShellView shell, string title, IEnumerable<Report> reports,
        Func<Ask, FrameworkElement>? actions = null)
    {
        _actions = actions;
        _return = ReportRules.LastReturnPeriod(ListPage.Today());
        _shell = shell;
        _api = shell.Api;
        _title = title;
        // Server-gated: the window keeps only the tabs whose permission is held.
        _reports = reports
            .Where(r => r.Permission == null || (shell.Info?.Can(r.Permission) ?? false))
            .ToArray();
        // Null when every tab is gated away; Build and the Loaded handler both check for it, so
        // the host shows the no-access line and never loads.
        _report = _reports.FirstOrDefault()!;
        _period = _report?.Period ?? "thisMonth";
        _searchBox = GridKit.SearchBox(_search, "");
        Focusable = true;
        Content = Build();
        // The timer is one-shot: each keystroke restarts it, so only the text settled for 200 ms
        // redraws, and Tick stops it before the redraw.
        _typing.Tick += (_, _) => { _typing.Stop(); Render(); };
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        // The first tab loads once the host is shown.
        Loaded += async (_, _) =>
        {
            Focus();
            if (_report != null) await Load();
        };
        // Stopping on unload keeps a pending tick from redrawing a host that is no longer shown.
        Unloaded += (_, _) => _typing.Stop();
    }

    /// <summary>The report in front (the menu ticks its entry).</summary>
    public string Current => _report.Key;

    /// <summary>Without the report permission or any tab, a quiet line rather
    /// than a host the server answers refusal to.</summary>
    private UIElement Build()
    {
        if (_shell.Info?.Can("report.view") != true || _report == null)
            return Card(Words(T("rp.noAccess"), 13, B("Ink2")), new Thickness(14));
        var clear = Outline("Icon.RotateCcw", T("ct.clear"), () =>
        {
            _search.Text = "";
            _days = 30;
            // The period and return choices only trigger a reload when they actually change back;
            // the expiry report always reloads because its window was reset to 30 days without a
            // comparison.
            bool changed = _period != _report.Period
                || _return != ReportRules.LastReturnPeriod(ListPage.Today());
            _period = _report.Period;
            _return = ReportRules.LastReturnPeriod(ListPage.Today());
            RenderDates();
            // Fire-and-forget: the ask counter in Load discards the answer if another load starts
            // first.
            if (changed || _report.Dates == "expiry") _ = Load();
        }, height: 26);
        RenderHeader();
        RenderDates();
        RenderCard();
        var frame = ListCard(_tabs, _heads, _rows, _foot);
        return ListPage.Screen(_header,
            ListPage.Filters((_searchBox, new GridLength(3, GridUnitType.Star)),
                (_dates, new GridLength(1.2, GridUnitType.Star)),
                (clear, GridLength.Auto)),
            frame);
    }

    /// <summary>Brings the tab with this key to the front and loads it; a key
    /// that names none of these tabs does nothing.</summary>
    public async Task Open(string key)
    {
        if (_reports.FirstOrDefault(r => r.Key == key) is not { } report) return;
        _report = report;
        _period = report.Period;
        // Clearing the book before the new tab draws keeps the old tab's rows out of the new tab's
        // header counts and totals while the answer is out.
        _all = null; // the date bar belongs to the new tab
        RenderDates();
        RenderCard();
        RenderHeader();
        await Load();
    }

    /// <summary>The date bar follows the tab: period options for a dated report;
    /// the stock window for the expiry report; return-period options for the
    /// return reports; otherwise the "as of today" line.</summary>
    private void RenderDates()
    {
        // The search box's placeholder follows the tab.
        _searchBox.Children.OfType<TextBlock>().FirstOrDefault()
            ?.SetValue(TextBlock.TextProperty, T(_report.SearchHint));
        // A screen reader reads the same hint.
        AutomationProperties.SetName(_search, T(_report.SearchHint));
        _dates.Content = _report.Dates switch
        {
            "period" => ListPage.Combo(T("bh.period"),
                ReportRules.Periods.Select(p => (p, T("rp.p." + p))).ToArray(),
                _period, async k => { if (k != _period) { _period = k; await Load(); } }),
            "expiry" => ListPage.Combo(T("rp.window"),
                ReportRules.ExpiryDays.Select(d => (d.ToString(CultureInfo.InvariantCulture), T($"rp.e.{d}"))).ToArray(),
                _days.ToString(CultureInfo.InvariantCulture),
                async k => { int d = int.Parse(k, CultureInfo.InvariantCulture); if (d != _days) { _days = d; await Load(); } }),
            "return" => ListPage.Combo(T("gr.returnPeriod"), ReportRules.ReturnPeriods(ListPage.Today()).ToArray(),
                _return, async k => { if (k != _return) { _return = k; await Load(); } }),
            _ => new TextBlock { Text = T("rp.asOf"), FontSize = 12.5, Foreground = B("Ink2"),
                VerticalAlignment = VerticalAlignment.Center },
        };
    }

    /// <summary>(Re)draw the tabs and the column heads; rows are owned by Render.</summary>
    private void RenderCard()
    {
        // The marker column, then one fraction each (Report.Width); the marker
        // blank on a report that numbers no rows.
        _columns = [new GridLength(_report.NoIndex ? 0 : 32),
            .. _report.Cols.Select(static c => new GridLength(c.Width, GridUnitType.Star))];
        _tabs.Content = Tabs(_reports.Select(r => (r.Key, r.Label)).ToArray(),
            _report.Key, null, key => Open(key));
        // Numeric columns' heads flush right like their cells.
        var numeric = new HashSet<int>(_report.Cols
            .Select((c, i) => (c, i)).Where(x => x.c.Right).Select(x => x.i + 1));
        _heads.Content = Heads(_columns,
            [_report.NoIndex ? "" : "#", .. _report.Cols.Select(c => T(c.Head))], numeric);
        _rows.Children.Clear();
        _foot.Content = null;
    }

    /// <summary>A total in its own format - money in rupees, a quantity the way
    /// its stepper writes one, otherwise a count.</summary>
    static string Write(string fmt, decimal n) => fmt switch
    {
        "money" => MedicineRules.Rupees((long)n),
        "qty" => InvoiceRules.QtyShort(n.ToString(CultureInfo.InvariantCulture)),
        _ => Count((long)n),
    };

    /// <summary>The shown book in its server order, at the filter's settled text -
    /// the one set the rows, the stat cards and the totals line share.</summary>
    private List<JsonNode> Shown() => _all is { } all ? ReportRules.Matching(all, _search.Text, _report.Search) : [];

    /// <summary>The title, then a card for the row count and one per report
    /// stat in its own format (Report.Stat). Blank while the answer is out.</summary>
    private void RenderHeader()
    {
        _header.Children.Clear();
        _header.Children.Add(Docked(Words(T(_title), 15, B("Ink"), FontWeights.Bold),
            Dock.Left, new Thickness(0, 0, 12, 0)));
        if (_report == null) return;
        // The same filtered set as the rows, so the cards, the table and the totals line agree on
        // what is counted.
        var rows = Shown();
        // Rows are known only once an answer has landed; until then each card gets a null value
        // rather than a zero.
        bool got = _all != null;
        var stat = new List<FrameworkElement> { GridKit.Stat("Icon.Rows3", T("rp.rows"),
            got ? Count(rows.Count) : null) };
        // Each stat sums its key over the shown rows.
        foreach (var s in _report.Stats)
            stat.Add(Stat(s.Icon, T(s.Title),
                got ? Write(s.Fmt, ReportRules.Sum(rows, s.Key)) : null));
        // The screen's own controls sit apart from the cards - 12 px.
        if (_actions != null) _header.Children.Add(Docked(
            _actions(Asked()), Dock.Right, new Thickness(12, 0, 0, 0)));
        var cards = Stats(stat);
        // Centred on the title line.
        cards.VerticalAlignment = VerticalAlignment.Center;
        _header.Children.Add(cards);
    }

    /// <summary>The ask over the date bar: the return report asks its return
    /// period's date range, every other report its period's; both carry the
    /// expiry window's days. Immutable so a redraw can capture it - the actions
    /// closure keeps the ask it was built over.</summary>
    public Ask Asked()
    {
        // A null report falls through to the period dates, which keeps Asked callable before any
        // tab is chosen.
        var (from, to) = _report?.Dates == "return"
            ? ReportRules.ReturnDates(_return)
            : ReportRules.Dates(_period, ListPage.Today());
        return new Ask(from, to, _days);
    }

    private async Task Load()
    {
        // Each load takes a fresh number; if the user switches tab or period before this answer
        // arrives, a later load bumps the counter and this one is dropped on return.
        int ask = ++_ask;
        // The tab is captured before the await so the answer can be checked against the tab still
        // in front, not just the ask number.
        var report = _report;
        // A bad ask (a 4xx) says its own reason; any other failure leaves the
        // generic line.
        string? problem = null;
        Loaded? page;
        try { page = await report.Load(_api, Asked()); }
        catch (Exception ex) when (ex is ServerError or HttpRequestException
                                       or TaskCanceledException or InvalidOperationException)
        {
            page = null;
            // Only a 4xx carries its message to the screen; a 5xx, a dropped connection, a timeout
            // or a bad answer all fall back to the generic failure text.
            if (ex is ServerError e && e.Status is >= 400 and < 500) problem = e.Message;
        }
        // An answer to an older ask or another tab no longer draws.
        if (ask != _ask || report != _report) return;
        // A failed load leaves the book null, so the stat cards go blank and the empty-result line
        // is not shown over the failure line.
        _all = page?.Rows;
        _notes = page?.Notes ?? [];
        _failed = page == null;
        _problem = problem;
        Render();
    }

    /// <summary>Rows = visible rows from the loaded book.</summary>
    private void Render()
    {
        RenderHeader();
        _rows.Children.Clear();
        var rows = Shown();
        int columnCount = _columns.Length;
        if (_failed)
        {
            // A failed load says so in place of the rows, with the reason when
            // the server gave one.
            _rows.Children.Add(new Border { Child = Words(_problem ?? T("rp.failed"), 13, Hex("#b3261e")), Padding = new Thickness(14) });
        }
        else if (_all != null && rows.Count == 0)
        {
            var q = _search.Text.Trim();
            _rows.Children.Add(PurchaseScreens.Empty(q.Length > 0
                ? T("rp.noneSearch", ("q", q))
                : T(_report.Dates == "period" ? "rp.nonePeriod" : "rp.noneNow")));
        }
        for (int i = 0; i < rows.Count; i++)
        {
            var line = RowGrid(_columns);
            // A row the server marks with the _strong key is drawn semi-bold on the paper
            // background; the key's value is never read, only its presence.
            bool strong = rows[i]["_strong"] != null;
            // The marker counts the filtered rows from 1, so the numbers close up when the search
            // hides rows.
            var index = Words(!_report.NoIndex ? (i + 1).ToString(CultureInfo.InvariantCulture) : "",
                12.5, B("Ink2")); index.TextAlignment = TextAlignment.Center;
            line.Children.Add(GridKit.Cell(index, 0, 30, columnCount, 7));
            for (int c = 0; c < _report.Cols.Length; c++)
            {
                var col = _report.Cols[c];
                var cell = ListPage.Text(col.Show(rows[i]), c + 1, columnCount, col.Tone?.Invoke(rows[i]),
                    col.Bold || strong ? FontWeights.SemiBold : null, col.Right, true);
                // A marked cell takes its fill, with white words over it.
                if (col.MarkBg?.Invoke(rows[i]) is { } bg) { cell.Background = bg; ((TextBlock)cell.Child).Foreground = System.Windows.Media.Brushes.White; }
                line.Children.Add(cell);
            }
            _rows.Children.Add(new Border {
                Child = line, Background = strong ? B("Paper") : null,
                BorderBrush = GridLine, BorderThickness = new Thickness(0, 0, 0, 1) });
        }
        // The totals line over the shown rows: the label in the first column,
        // each summed column its total, the rest blank; marker cell blank.
        if (rows.Count > 0 && _report.Cols.Any(static c => c.Sum != null))
        {
            var sum = GridKit.RowGrid(_columns);
            sum.Children.Add(GridKit.Cell(new Border(), 0, 30, columnCount, 7));
            for (int c = 0; c < _report.Cols.Length; c++)
            {
                var col = _report.Cols[c];
                // The first column always carries the label, so a sum set on the first column is
                // never drawn.
                string text = c == 0 ? T("rp.total")
                    : col.Sum is (var key, var fmt) ? Write(fmt, ReportRules.Sum(rows, key)) : "";
                sum.Children.Add(ListPage.Text(text, c + 1, columnCount, null,
                    FontWeights.SemiBold, col.Right, false));
            }
            _rows.Children.Add(new Border {
                Child = sum, Background = B("Band"),
                BorderBrush = B("Line"), BorderThickness = new Thickness(0, 1, 0, 1)});
        }
        var foot = new DockPanel();
        var label = T("rp.showing", ("n", GridKit.Count(rows.Count)));
        if (_report.Dates is "period" or "return")
        { var w = Asked(); label += $"  ·  {InvoiceRules.Dmy(w.From)} – {InvoiceRules.Dmy(w.To)}"; }
        foot.Children.Add(GridKit.Docked(Words(label, 12.5, B("Ink2")), Dock.Left));
        // An empty border fills the dock panel's last slot so the label stays docked left instead
        // of stretching.
        foot.Children.Add(new Border());
        // Notes are shown only alongside a loaded book; after a failed load the failure line alone
        // stands.
        if (_notes.Length == 0 || _all == null) { _foot.Content = foot; return; }
        var block = new StackPanel();
        block.Children.Add(foot);
        var lines = new StackPanel();
        foreach (var n in _notes)
        {
            var t = GridKit.Words("⚠ " + n, 12.5, Hex("#7a5300"));
            t.TextWrapping = TextWrapping.Wrap;
            lines.Children.Add(t);
        }
        // The negative margins pull the note band out to the card's edges so it spans the full
        // footer width.
        block.Children.Add(new Border { Child = lines, Background = Hex("#fff8e1"),
            Margin = new Thickness(-12, 4, -10, -4), BorderBrush = B("Line"),
            BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(12, 3, 10, 3) });
        _foot.Content = block;
    }
}
