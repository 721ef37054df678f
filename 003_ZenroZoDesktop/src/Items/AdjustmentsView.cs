/*
 * Shows stock adjustments from the server in a filtered, paged list and holds a side form for
 * recording a new one. The search box, reason and period combos, direction tiles and tabs, pager
 * and Clear button each write their value into a state field and call Load. Load queries the
 * adjustments endpoint, keeps the reply in _data and _lines, and redraws the stats, tabs, headers,
 * rows and footer. In the form, typing a medicine name starts a debounced lookup in Find, and
 * PickMatch or Start then locks _medicine. Save posts the change through AdjustRules.Body, clears
 * the form and calls Load again. The public Start, Choose, PickFirstMatch and read-only properties
 * let outside code fill the form and read it back.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Items;

// Stock changes outside a sale: goods that arrived, goods counted, breakage, expiry, theft. One list with
// the direction tabs (All / Out / In), the reason, the period and a search; tiles for the count and the
// units out and in, plus one for the rupees when the server sends them. Rows past the page come on demand.
// The form sits beside the list, because a recount is usually a run of them: pick, set, Save, and the
// form clears for the next. Saving posts the change under the first branch and reloads the list.
public sealed class AdjustmentsView : UserControl
{
    /// <summary>
    /// Each key is both the direction value sent to the server and the value SetDirection stores in
    /// _direction, and each Res is the resource key for the tab label.
    /// </summary>
    private static readonly (string Key, string Res)[] TabList =
    [
        ("all", "sa.tabAll"), ("out", "sa.tabOut"), ("in", "sa.tabIn"),
    ];

    /// <summary>
    /// The shell supplies the server client and the permission info that Can reads.
    /// </summary>
    private readonly ShellView _shell;
    private readonly ShopServer _api;

    /// <summary>
    /// _typing debounces the list search at 250 ms and _finding debounces the form's medicine
    /// lookup at 200 ms. Each keystroke restarts its timer, so a Tick fires only after a pause.
    /// </summary>
    private readonly DispatcherTimer _typing, _finding;
    private readonly TextBox _search;
    private readonly ComboBox _reasonFilter, _period;
    /// <summary>
    /// These hosts are built into the layout once, and each Render method replaces only their
    /// Content.
    /// </summary>
    private readonly ContentControl _stats, _tabs, _heads, _foot, _side;
    private readonly StackPanel _rows;
    private readonly TextBox _find;
    private readonly ListBox _matches;
    private readonly TextBlock _picked;
    private readonly ComboBox _reason;
    private readonly TextBox _qty;
    private readonly TextBlock _qtyLabel;
    private readonly StackPanel _modes;
    private readonly Grid _batchRow;
    private readonly TextBox _batchNo;
    private readonly DatePicker _expiry;
    private readonly TextBox _note;
    private readonly TextBlock _message;

    /// <summary>
    /// The first four fields are the filters sent with every list request. _chosen is the mode set
    /// with the toggle, and it applies only when the reason does not fix a mode.
    /// </summary>
    private string _direction = "all", _reasonPick = "all", _q = "", _chosen = "remove";
    /// <summary>
    /// _page counts from 1, so the offset is (_page - 1) * _size, e.g. page 3 at size 50 asks from
    /// offset 100. _ask is raised on every list request so that a slower, older reply can be told
    /// apart and dropped.
    /// </summary>
    private int _days = 30, _page = 1, _size = 50, _ask;
    private JsonNode? _data, _medicine; // what the server last said; the medicine locked onto, or null
    private List<JsonNode> _lines = [];
    /// <summary>
    /// _loaded stays false until the first reply arrives, even a null one, so the rows show loading
    /// placeholders until then. _cost adds the value column. _filling mutes the filter combo
    /// handlers while Clear resets them. _saving blocks a second Save while one is running.
    /// </summary>
    private bool _loaded, _cost, _filling, _saving;

    /// <summary>
    /// With the value column there are eight widths and without it seven, and the freed weight goes
    /// to the change, by and note columns. Row adds its cells and RenderHeads its titles in this
    /// same order: number, when, medicine, reason, change, value when shown, by, note.
    /// </summary>
    private GridLength[] Columns => _cost
        ?
        [
            new GridLength(34), new(17, GridUnitType.Star), new(20, GridUnitType.Star),
            new(17, GridUnitType.Star), new(9, GridUnitType.Star), new(10, GridUnitType.Star),
            new(11, GridUnitType.Star), new(16, GridUnitType.Star),
        ]
        :
        [
            new GridLength(34), new(17, GridUnitType.Star), new(22, GridUnitType.Star),
            new(17, GridUnitType.Star), new(9, GridUnitType.Star), new(12, GridUnitType.Star),
            new(23, GridUnitType.Star),
        ];

    public AdjustmentsView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;

        _typing = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _finding = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _search = new TextBox();
        _reasonFilter = new ComboBox { Height = 26, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center };
        _period = new ComboBox { Height = 26, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center };
        _stats = new ContentControl { Focusable = false };
        _tabs = new ContentControl { Focusable = false };
        _heads = new ContentControl { Focusable = false };
        _rows = new StackPanel();
        _foot = new ContentControl { Focusable = false };
        _side = new ContentControl { Focusable = false };
        _find = new TextBox { Height = 26, FontSize = 12.5, Padding = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
        _matches = new ListBox { MaxHeight = 220, FontSize = 13.0, Visibility = Visibility.Collapsed };
        _picked = GridKit.Words(string.Empty, 12.0, GridKit.B("Ink2"));
        _reason = new ComboBox { Height = 26, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center };
        _qty = new TextBox { Height = 26, FontSize = 12.5, Padding = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
        _qtyLabel = GridKit.Words(string.Empty, 12.0, GridKit.B("Ink2"), FontWeights.Medium);
        _modes = new StackPanel { Orientation = Orientation.Horizontal };
        _batchRow = new Grid { Visibility = Visibility.Collapsed };
        _batchNo = new TextBox { Height = 26, FontSize = 12.5, Padding = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center, MaxLength = 30 };
        _expiry = new DatePicker { Height = 26, FontSize = 12.5 };
        _note = new TextBox { Height = 26, FontSize = 12.5, Padding = new Thickness(8, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center, MaxLength = 300 };
        _message = GridKit.Words(string.Empty, 12.5, GridKit.B("Danger"));

        // Build attaches the filter SelectionChanged handlers only after setting each default
        // selection, so building the layout does not start a Load.
        Content = Build();

        // The timer stops first so it fires once per pause. The trimmed text is compared with _q,
        // so adding a trailing space does not query again. A new search always starts at page 1.
        _typing.Tick += async (_, _) => { _typing.Stop(); string q = _search.Text.Trim(); if (q == _q) return; _q = q; _page = 1; await Load(); };
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        _finding.Tick += async (_, _) => { _finding.Stop(); await Find(); };
        // Loaded can fire again each time the view is put back into the tree, and each time the
        // list is fetched fresh. Unloaded stops both timers so a pending tick does not run while
        // the view is detached.
        Loaded += async (_, _) => await Load();
        Unloaded += (_, _) => { _typing.Stop(); _finding.Stop(); };
    }

    /// <summary>
    /// Without shell info nothing is permitted.
    /// </summary>
    private bool Can(string permission) => _shell.Info?.Can(permission) ?? false;

    // The server's answer, or null when it is offline, refused or timed out.
    private async Task<JsonNode?> Ask(string rest, params (string Key, string Value)[] query)
    { try { return await _api.Get(rest, query); } catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException) { return null; } }

    private UIElement Build()
    {
        Grid root = new() { Margin = new Thickness(12, 10, 12, 12) };
        // There are four rows: title, tiles, filters, and the list with its form, which takes the
        // remaining height.
        for (int r = 0; r < 4; r++)
            root.RowDefinitions.Add(new RowDefinition { Height = r == 3 ? new GridLength(1, GridUnitType.Star) : GridLength.Auto });
        TextElement.SetForeground(root, GridKit.B("Ink"));

        root.Children.Add(GridKit.Words(GridKit.T("sa.title"), 15, GridKit.B("Ink"), FontWeights.Bold));
        _stats.Margin = new Thickness(0, 8, 0, 8);
        Grid.SetRow(_stats, 1);
        root.Children.Add(_stats);
        // At this point _data is null, so the tiles render with empty values and the rupee tile is
        // still included.
        RenderStats();

        Grid filters = new();
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        filters.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid search = GridKit.SearchBox(_search, GridKit.T("sa.search"));
        search.Margin = new Thickness(0, 0, 8, 0);
        filters.Children.Add(search);

        _reasonFilter.Items.Add(new ComboBoxItem { Content = GridKit.T("sa.reasonAll"), Tag = "all" });
        foreach (string value in AdjustRules.Reasons)
            _reasonFilter.Items.Add(new ComboBoxItem { Content = GridKit.T("sa.r." + value), Tag = value });
        // The default selection is set before the handler is attached, so it does not trigger a
        // load.
        _reasonFilter.SelectedIndex = 0;
        AutomationProperties.SetName(_reasonFilter, GridKit.T("sa.reasonFilter"));
        _reasonFilter.SelectionChanged += async (_, _) =>
        {
            // Changes made while _filling, or items without a string Tag, are ignored.
            if (_filling || _reasonFilter.SelectedItem is not ComboBoxItem { Tag: string r }) return;
            _reasonPick = r; _page = 1; await Load();
        };
        _reasonFilter.Margin = new Thickness(0, 0, 8, 0);
        filters.Children.Add(GridKit.At(_reasonFilter, 1));

        foreach (int days in new[] { 7, 30, 90, 365 })
            _period.Items.Add(new ComboBoxItem { Content = days == 365 ? GridKit.T("sa.year") : GridKit.T("sa.days", ("d", days)), Tag = days, IsSelected = days == 30 });
        AutomationProperties.SetName(_period, "Period");
        _period.SelectionChanged += async (_, _) =>
        {
            if (_filling || _period.SelectedItem is not ComboBoxItem { Tag: int d }) return;
            _days = d; _page = 1; await Load();
        };
        _period.Margin = new Thickness(0, 0, 8, 0);
        filters.Children.Add(GridKit.At(_period, 2));

        filters.Children.Add(GridKit.At(GridKit.Outline("Icon.RotateCcw", GridKit.T("ct.clear"), async () =>
        {
            // With _filling set, the combo resets do not each load. The fields are then written
            // directly and loaded once. The cleared search box still restarts _typing, but its
            // Tick then finds the text equal to the already-empty _q and returns.
            _filling = true;
            _search.Text = string.Empty;
            _reasonFilter.SelectedIndex = 0;
            _period.SelectedIndex = 1;
            _filling = false;
            _q = string.Empty; _reasonPick = "all"; _days = 30; _direction = "all"; _page = 1;
            await Load();
        }, 26), 3));
        Grid.SetRow(filters, 2);
        root.Children.Add(filters);

        Grid split = new() { Margin = new Thickness(0, 8, 0, 0) };
        split.ColumnDefinitions.Add(new ColumnDefinition());
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        // The form column is fixed at 356 wide and the list takes the rest.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(356) });

        split.Children.Add(GridKit.ListCard(_tabs, _heads, _rows, _foot));
        Grid.SetColumn(_side, 2);
        split.Children.Add(_side);

        Grid.SetRow(split, 3);
        root.Children.Add(split);
        RenderTabs();
        RenderHeads();
        // Without the stock.adjust permission Form is never called, so none of the form's handlers
        // are attached and there is no Save button.
        _side.Content = Can("stock.adjust") ? Form() : GridKit.Nothing("company-stock", GridKit.T("md.noAccess"));
        return root;
    }

    // A tile for the count, two for the units, and one for what they are worth when the server sends it.
    private void RenderStats()
    {
        // summary is null before the first reply or when the server did not answer, and each tile
        // then shows no value. The count tile switches to "all" and the unit tiles switch to "out"
        // and "in", each highlighted when it matches _direction.
        JsonNode? summary = _data?["summary"];
        List<FrameworkElement> kpis =
        [
            GridKit.Stat("Icon.ListChecks", GridKit.T("sa.adjustments", ("d", _days)), summary?["adjustments"] is { } a ? GridKit.Count(Js.Whole(a)) : null, _direction == "all", async () => await SetDirection("all")),
            GridKit.Stat("Icon.ArrowUpFromLine", GridKit.T("sa.unitsOut"), summary is null ? null : MedicineRules.Qty((string)summary["unitsOut"]!), _direction == "out", async () => await SetDirection("out")),
            GridKit.Stat("Icon.ArrowDownToLine", GridKit.T("sa.unitsIn"), summary is null ? null : MedicineRules.Qty((string)summary["unitsIn"]!), _direction == "in", async () => await SetDirection("in")),
        ];
        // The rupee tile is left out only when a summary arrived without lostPaise, so it shows
        // while waiting and when a value is present.
        if (summary is null || summary["lostPaise"] is not null)
            kpis.Add(GridKit.Stat("Icon.IndianRupee", GridKit.T("sa.lost"), summary?["lostPaise"] is { } p ? MedicineRules.Rupees(Js.Whole(p)) : null, false));

        _stats.Content = GridKit.Stats(kpis);
    }

    private async Task SetDirection(string d)
    { if (d == _direction) return; _direction = d; _page = 1; await Load(); }

    /// <summary>
    /// The server's per-direction counts are passed for the tab badges.
    /// </summary>
    private void RenderTabs() => _tabs.Content = GridKit.Tabs(TabList, _direction, _data?["counts"], async k => await SetDirection(k));

    private void RenderHeads()
    {
        List<string> heads = ["#", GridKit.T("sa.colWhen"), GridKit.T("sa.colMedicine"), GridKit.T("sa.colReason"), GridKit.T("sa.colChange")];
        if (_cost) heads.Add(GridKit.T("sa.colValue"));
        heads.Add(GridKit.T("sa.colBy"));
        heads.Add(GridKit.T("sa.colNote"));
        // Indexes 4 and 5 are the change and value columns that Row right-aligns. Without cost
        // only the change column, at 4, is right-aligned.
        _heads.Content = GridKit.Heads(Columns, [.. heads], _cost ? [4, 5] : [4]);
    }

    private async Task Load()
    {
        // The number is taken before the await so it can be compared with _ask once the reply
        // arrives.
        int ask = ++_ask;
        var data = await Ask("/stock/adjustments",
            ("direction", _direction), ("reason", _reasonPick), ("days", _days.ToString(CultureInfo.InvariantCulture)),
            ("q", _q), ("limit", _size.ToString(CultureInfo.InvariantCulture)), ("offset", ((_page - 1) * _size).ToString(CultureInfo.InvariantCulture)));
        // For example, a search starts request 1 and a tab click starts request 2. If request 1
        // answers last, _ask is already 2, so its reply is dropped and does not overwrite the
        // newer one.
        if (ask != _ask) return;
        _data = data;
        // A missing reply or a reply without items gives an empty list, so a server that did not
        // answer shows the same empty message as no results.
        _lines = data?["items"]?.AsArray().Select(n => n!).ToList() ?? [];
        _loaded = true;
        // Because _cost is recomputed on every reply, the column layout can change between loads,
        // which is why both the headers and the rows are redrawn after it.
        _cost = data?["summary"]?["lostPaise"] is not null;
        RenderStats();
        RenderTabs();
        RenderHeads();
        RenderRows();
        RenderFoot();
    }

    /// <summary>
    /// The server's total, or 0 when absent, drives the page count and the "of n" text.
    /// </summary>
    private int Total => _data?["total"] is { } t ? (int)Js.Whole(t) : 0;

    // ---- the table ----------------------------------------------------------------------------

    private void RenderRows()
    {
        _rows.Children.Clear();
        // Placeholders show only before the first reply. After that, an empty result gets a
        // message instead.
        if (!_loaded) { foreach (var l in GridKit.Loading()) _rows.Children.Add(l); return; }
        if (_lines.Count == 0)
        {
            // When a search is active, the message names the query.
            _rows.Children.Add(GridKit.Empty(_q.Length > 0 ? GridKit.T("sa.noneSearch", ("q", _q)) : GridKit.T("sa.none")));
            return;
        }
        // One clock reading is used for every row so the relative times agree with each other.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        for (int i = 0; i < _lines.Count; i++)
            _rows.Children.Add(Row(_lines[i], (_page - 1) * _size + i + 1, now));
    }

    private UIElement Row(JsonNode r, int n, DateTimeOffset now)
    {
        // Each cell gets its index and the column count, and c moves one step per cell so the
        // optional value cell shifts by and note to the right.
        int cols = Columns.Length;
        Grid grid = GridKit.RowGrid(Columns);
        int c = 0;
        TextBlock num = GridKit.Words(n.ToString(CultureInfo.InvariantCulture), 12.5, GridKit.B("Ink2"));
        num.TextAlignment = TextAlignment.Center;
        grid.Children.Add(GridKit.Cell(num, c++, 32, cols));

        TextBlock when = GridKit.Words(AdjustRules.WhenText((string?)r["at"] ?? "", now), 13, GridKit.B("Ink2"));
        // The branch name appears only as a tooltip on the time.
        when.ToolTip = (string?)r["branchName"];
        grid.Children.Add(GridKit.Cell(when, c++, 32, cols));

        TextBlock medicine = GridKit.Words((string?)r["label"] ?? "", 13, GridKit.B("Ink"), FontWeights.Medium);
        // The tooltip adds the brand after a middle dot when the server sends one.
        medicine.ToolTip = medicine.Text + (r["brand"] is { } b ? " · " + (string?)b : "");
        grid.Children.Add(GridKit.Cell(medicine, c++, 32, cols));

        // A row without a reason code shows a dash.
        grid.Children.Add(GridKit.Cell(GridKit.Words(r["reason"] is { } code ? GridKit.T("sa.r." + (string)code!) : "—", 13), c++, 32, cols));

        // Only "out" is coloured red and anything else gets the sales colour, while the sign
        // itself comes from ChangeText reading the qty string.
        bool outward = (string?)r["direction"] == "out";
        grid.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(AdjustRules.ChangeText((string?)r["qty"] ?? "0"), 13, outward ? GridKit.B("Danger") : GridKit.B("Sales"), FontWeights.SemiBold)), c++, 32, cols));
        // The value cell is added only with _cost, which keeps the cell count equal to the Columns
        // length.
        if (_cost)
            grid.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(r["valuePaise"] is { } v ? MedicineRules.Rupees(Js.Whole(v)) : "—", 13)), c++, 32, cols));

        TextBlock by = GridKit.Words((string?)r["by"] ?? "—", 13, GridKit.B("Ink2"));
        by.ToolTip = by.Text;
        grid.Children.Add(GridKit.Cell(by, c++, 32, cols));
        TextBlock note = GridKit.Words((string?)r["note"] ?? "—", 13, GridKit.B("Ink2"));
        note.ToolTip = note.Text;
        grid.Children.Add(GridKit.Cell(note, c, 32, cols));

        return new Border { Child = grid, BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 0, 0, 1) };
    }

    private void RenderFoot()
    {
        // For example, page 2 at size 50 with 37 rows gives "51–87", and an empty page gives 0 to
        // 0.
        int from = _lines.Count == 0 ? 0 : (_page - 1) * _size + 1;
        int to = from == 0 ? 0 : from + _lines.Count - 1;
        _foot.Content = GridKit.Pager(GridKit.T("sa.showing", ("from", GridKit.Count(from)), ("to", GridKit.Count(to)), ("n", GridKit.Count(Total))),
            _page, Math.Max(1, (int)Math.Ceiling(Total / (double)_size)), _size, async p => { _page = p; await Load(); }, async n => { _size = n; _page = 1; await Load(); });
    }

    // ---- the form -----------------------------------------------------------------------------

    private static TextBlock Label(string text)
    {
        TextBlock label = GridKit.Words(text, 12, GridKit.B("Ink2"), FontWeights.Medium);
        label.Margin = new Thickness(0, 0, 0, 2);
        return label;
    }

    /// <summary>
    /// A mode fixed by the reason wins over the toggle. Otherwise the toggle's pick, which starts
    /// as "remove", is used.
    /// </summary>
    private string Mode => AdjustRules.ModeFor(Reason) is { } pin ? pin : _chosen;
    /// <summary>
    /// Before any reason is selected, "damage" is used.
    /// </summary>
    private string Reason => _reason.SelectedItem is ComboBoxItem { Tag: string r } ? r : "damage";

    private UIElement Form()
    {
        StackPanel form = new();
        foreach (Control c in new Control[] { _find, _qty, _batchNo, _note }) c.BorderBrush = GridKit.B("LineStrong");

        form.Children.Add(Label(GridKit.T("sa.medicine")));
        AutomationProperties.SetName(_find, GridKit.T("sa.medicine"));
        _find.TextChanged += (_, _) =>
        {
            if (_medicine is not null && _find.Text == (string?)_medicine["label"]) return; // the picked name echoing back
            // Any other edit drops the locked medicine and its stock line and restarts the lookup
            // timer, so Find runs once typing pauses.
            _medicine = null;
            _picked.Text = string.Empty;
            _finding.Stop(); _finding.Start();
        };
        _find.KeyDown += (_, e) =>
        {
            // Pressing Down moves focus onto the first match so Enter on it can pick.
            if (e.Key == Key.Down && _matches.Visibility == Visibility.Visible && _matches.Items.Count > 0)
            {
                _matches.SelectedIndex = 0;
                (_matches.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
            }
        };
        form.Children.Add(_find);

        AutomationProperties.SetName(_matches, "Matches");
        // On mouse-up, the item the click just selected is picked.
        _matches.MouseLeftButtonUp += (_, _) => PickMatch();
        _matches.KeyDown += (_, e) => { if (e.Key == Key.Enter) PickMatch(); };
        form.Children.Add(_matches);

        _picked.TextWrapping = TextWrapping.Wrap;
        _picked.Margin = new Thickness(0, 3, 0, 0);
        form.Children.Add(_picked);

        Grid where = new() { Margin = new Thickness(0, 8, 0, 0) };
        where.ColumnDefinitions.Add(new ColumnDefinition());
        where.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        where.ColumnDefinitions.Add(new ColumnDefinition());

        // The list holds the same reasons as the filter without "all", so an index in
        // AdjustRules.Reasons equals SelectedIndex, which Start and Choose rely on.
        foreach (string value in AdjustRules.Reasons)
            _reason.Items.Add(new ComboBoxItem { Content = GridKit.T("sa.r." + value), Tag = value });
        _reason.SelectedIndex = 0;
        AutomationProperties.SetName(_reason, GridKit.T("sa.reason"));
        // A new reason can fix the mode and show or hide the batch row, so the toggle is redrawn.
        _reason.SelectionChanged += (_, _) => RenderModes();
        StackPanel reasonBox = new();
        reasonBox.Children.Add(Label(GridKit.T("sa.reason")));
        reasonBox.Children.Add(_reason);
        where.Children.Add(reasonBox);

        StackPanel qtyBox = new();
        _qtyLabel.Margin = new Thickness(0, 0, 0, 2);
        qtyBox.Children.Add(_qtyLabel);
        AutomationProperties.SetName(_qty, GridKit.T("sa.qty"));
        qtyBox.Children.Add(_qty);
        where.Children.Add(GridKit.At(qtyBox, 2));
        form.Children.Add(where);

        _modes.Margin = new Thickness(0, 8, 0, 0);
        form.Children.Add(_modes);
        // It is drawn once here so the quantity label and toggle match the initial reason.
        RenderModes();

        // Received: the batch the delivery brought, typed as printed, with its expiry.
        _batchRow.Margin = new Thickness(0, 8, 0, 0);
        _batchRow.ColumnDefinitions.Add(new ColumnDefinition());
        _batchRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        _batchRow.ColumnDefinitions.Add(new ColumnDefinition());
        StackPanel noBox = new();
        noBox.Children.Add(Label(GridKit.T("sa.batchNo")));
        AutomationProperties.SetName(_batchNo, GridKit.T("sa.batchNo"));
        noBox.Children.Add(_batchNo);
        _batchRow.Children.Add(noBox);
        StackPanel expBox = new();
        expBox.Children.Add(Label(GridKit.T("sa.expiry")));
        AutomationProperties.SetName(_expiry, GridKit.T("sa.expiry"));
        expBox.Children.Add(_expiry);
        _batchRow.Children.Add(GridKit.At(expBox, 2));
        form.Children.Add(_batchRow);

        TextBlock noteLabel = Label(GridKit.T("sa.note"));
        noteLabel.Margin = new Thickness(0, 8, 0, 2);
        form.Children.Add(noteLabel);
        AutomationProperties.SetName(_note, GridKit.T("sa.note"));
        _note.ToolTip = GridKit.T("sa.notePlaceholder");
        form.Children.Add(_note);

        _message.TextWrapping = TextWrapping.Wrap;
        _message.Margin = new Thickness(0, 8, 0, 0);
        _message.Visibility = Visibility.Collapsed;
        form.Children.Add(_message);

        Button save = GridKit.Primary("Icon.Save", GridKit.T("sa.save"), async () => await Save());
        save.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        ((FrameworkElement)((Border)save.Content).Child).HorizontalAlignment = HorizontalAlignment.Left;
        save.Margin = new Thickness(0, 8, 0, 0);
        form.Children.Add(save);
        form.Children.Add(GridKit.Advice(GridKit.T("sa.tip"), "green"));

        return GridKit.SidePanel(GridKit.T("sa.new"), form, null, _side);
    }

    // A reason that fixes the mode turns the toggle off; "counted" is never picked by hand.
    private void RenderModes()
    {
        // The mode is read once so the label, the batch row and the three segments all use the
        // same value.
        string mode = Mode;
        bool pinned = AdjustRules.ModeFor(Reason) is not null;
        // In counted mode the number is the level found rather than a change, and Save reports it
        // as "= n".
        _qtyLabel.Text = mode == "counted" ? GridKit.T("sa.qtyCounted") : GridKit.T("sa.qty");
        _batchRow.Visibility = Reason == "received" ? Visibility.Visible : Visibility.Collapsed; // a delivery, else not
        _modes.Children.Clear();
        // The three segments form one pill: remove has the rounded left corners, counted the
        // rounded right ones, and only counted draws a right border so neighbours share a single
        // line.
        foreach ((string m, string key, string fill) in new (string, string, string)[]
        {
            ("remove", "sa.remove", "Danger"), ("add", "sa.add", "Sales"), ("counted", "sa.counted", "MedStrong"),
        })
        {
            bool on = mode == m;
            Border shape = new()
            {
                Width = 108, Height = 28,
                BorderBrush = GridKit.B("LineStrong"), BorderThickness = new Thickness(1, 1, m == "counted" ? 1 : 0, 1),
                CornerRadius = new CornerRadius(m == "remove" ? 14 : 0, m == "counted" ? 14 : 0, m == "counted" ? 14 : 0, m == "remove" ? 14 : 0),
                Background = on ? GridKit.B(fill) : Brushes.White,
                Child = new TextBlock { Text = GridKit.T(key), FontSize = 12.5, FontWeight = FontWeights.Medium,
                    Foreground = on ? Brushes.White : GridKit.B("Ink2"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            };
            // A disabled segment still shows the current mode through its fill.
            Button b = new() { Content = shape, IsEnabled = !pinned && m != "counted", Cursor = System.Windows.Input.Cursors.Hand };
            b.SetResourceReference(FrameworkElement.StyleProperty, "BareButton");
            AutomationProperties.SetName(b, GridKit.T(key));
            // The item status tells screen readers which segment is on.
            AutomationProperties.SetItemStatus(b, on ? "selected" : "");
            string pick = m;
            // A click stores the mode and redraws all three segments.
            b.Click += (_, _) => { _chosen = pick; RenderModes(); };
            _modes.Children.Add(b);
        }
    }

    private async Task Find()
    {
        string word = _find.Text.Trim();
        // With fewer than two characters, or with a medicine already locked, the list is hidden
        // and the server is not asked.
        if (word.Length < 2 || _medicine is not null) { _matches.Visibility = Visibility.Collapsed; return; }
        // At most eight matches are requested.
        var page = await Ask("/stock", ("q", word), ("limit", "8"));
        if (word != _find.Text.Trim()) return; // typed on while it came

        // The list is rebuilt from scratch, and each item keeps its JSON node in Tag for
        // PickMatch.
        _matches.Items.Clear();
        foreach (JsonNode? n in page?["items"]?.AsArray() ?? new JsonArray())
        {
            DockPanel row = new();
            // The quantity is docked right before the name is added, so the name, as the last
            // child, fills the rest of the row.
            row.Children.Add(GridKit.Docked(GridKit.Words(MedicineRules.Qty((string)n!["qty"]!), 12.5, GridKit.B("Ink2")), Dock.Right));
            row.Children.Add(GridKit.Words((string?)n["label"] ?? "", 13));
            _matches.Items.Add(new ListBoxItem { Content = row, Tag = n, HorizontalContentAlignment = HorizontalAlignment.Stretch });
        }
        // No matches, or no reply, hides the list.
        _matches.Visibility = _matches.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Enter or a click takes the highlighted match.
    private void PickMatch()
    {
        // When nothing is selected the call does nothing.
        if (_matches.SelectedItem is not ListBoxItem { Tag: JsonNode n }) return;
        _medicine = n;
        // The text is set after _medicine, so the TextChanged it raises is treated as the picked
        // name and keeps the lock.
        _find.Text = (string?)n["label"] ?? "";
        _matches.Visibility = Visibility.Collapsed;
        JsonNode? batch = n["firstBatch"];
        _picked.Inlines.Clear();
        _picked.Inlines.Add(new Run(GridKit.T("sa.inStock", ("q", MedicineRules.Qty((string)n["qty"]!))))
            { FontWeight = FontWeights.Medium, Foreground = GridKit.B("Ink") });
        // The first-batch note is added only when both the batch number and the expiry are
        // present.
        if ((string?)batch?["batchNo"] is { } bn && (string?)batch["expiry"] is { } exp)
            _picked.Inlines.Add(new Run(" · " + GridKit.T("sa.firstBatch", ("b", bn), ("e", BatchRules.FullDate(exp)))));
        // Focus moves on to the quantity for the pick, set, Save run.
        _qty.Focus();
    }

    /// <summary>
    /// Fills the form for a medicine, a reason and optionally a quantity and a batch, then reads the
    /// medicine's stock and first batch from the server.
    /// </summary>
    public async Task Start(string variantId, string label, string reason, string? qty = null, string? batchNo = null)
    {
        // A minimal medicine is locked before the text is set, so the TextChanged echo keeps it
        // and no lookup starts.
        _medicine = new JsonObject { ["variantId"] = variantId, ["label"] = label };
        _find.Text = label;
        int i = Array.IndexOf(AdjustRules.Reasons, reason);
        // An unknown reason falls back to the first one in the list.
        _reason.SelectedIndex = i < 0 ? 0 : i;
        _qty.Text = qty ?? "";
        // A batch number goes into the batch box only for "received", where that row is visible.
        if (reason == "received" && batchNo is not null) _batchNo.Text = batchNo;

        var page = await Ask($"/stock/variants/{variantId}");
        // Only the first batch the server lists is used, or null when there is none.
        JsonNode? batch = page?["batches"] is { } list ? list.AsArray().FirstOrDefault() : null;
        // The batch values are deep-cloned because a JsonNode can belong to only one parent.
        // Without a reply, the label falls back to the argument and the stock to "0".
        _medicine = new JsonObject
        {
            ["variantId"] = variantId,
            ["label"] = (string?)page?["item"]?["label"] ?? label,
            ["qty"] = (string?)page?["totalQty"] ?? "0",
            ["firstBatch"] = batch is null ? null : new JsonObject { ["batchNo"] = batch["batchNo"]?.DeepClone(), ["expiry"] = batch["expiry"]?.DeepClone() },
        };
        // The label from the server is set, still as an echo of the locked medicine.
        _find.Text = (string?)_medicine["label"] ?? label;
        _matches.Visibility = Visibility.Collapsed;
        _picked.Inlines.Clear();
        _picked.Inlines.Add(new Run(GridKit.T("sa.inStock", ("q", MedicineRules.Qty((string?)_medicine["qty"])))) { FontWeight = FontWeights.Medium, Foreground = GridKit.B("Ink") });
        if ((string?)batch?["batchNo"] is { } bn && (string?)batch["expiry"] is { } exp)
            _picked.Inlines.Add(new Run(" · " + GridKit.T("sa.firstBatch", ("b", bn), ("e", BatchRules.FullDate(exp)))));

        // For other reasons a given batch number goes into the note instead, and only when the
        // note is empty, so text already typed is kept.
        if (batchNo is not null && reason != "received" && _note.Text.Length == 0)
            _note.Text = GridKit.T("sa.batchNote", ("b", batchNo));

        _qty.Focus();
    }

    /// <summary>Sets the reason, when it is a known one, and puts the caret in the medicine box.</summary>
    public void Choose(string reason)
    {
        int i = Array.IndexOf(AdjustRules.Reasons, reason);
        if (i >= 0) _reason.SelectedIndex = i;
        // Focus is queued at Loaded priority so it runs after the dispatcher's higher-priority
        // layout work, such as when the view has just been shown.
        Dispatcher.BeginInvoke(() => _find.Focus(), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// These read-only views let outside code see what the form currently holds.
    /// </summary>
    public string ChosenReason => Reason;
    public (string Qty, string Note) Typed => (_qty.Text, _note.Text);
    // The stock line shown for the picked medicine.
    public string PickedLine => _picked.Inlines.Count > 0 ? string.Concat(_picked.Inlines.OfType<Run>().Select(r => r.Text)) : _picked.Text;
    public string? PickedVariant => (string?)_medicine?["variantId"];

    // Takes the first match, as Enter on it would.
    public void PickFirstMatch()
    {
        // With no matches the call does nothing.
        if (_matches.Items.Count == 0) return;
        _matches.SelectedIndex = 0;
        PickMatch();
    }

    /// <summary>
    /// Success shows in green medium weight and an error in red normal weight. The next call
    /// replaces the text.
    /// </summary>
    private void Say(bool ok, string text)
    {
        _message.Text = text;
        _message.Foreground = ok ? GridKit.B("Sales") : GridKit.B("Danger");
        _message.FontWeight = ok ? FontWeights.Medium : FontWeights.Normal;
        _message.Visibility = Visibility.Visible;
    }

    private async Task Save()
    {
        // A second click while a post is running returns at once, and finally clears the flag
        // however the save ends.
        if (_saving) return;
        _saving = true;
        try
        {
            // The change is filed under the first branch the server's root answer lists, and a
            // server error while fetching it is handled by the catch below.
            string branch = (string)(await _api.Get(""))["branches"]![0]!["id"]!;
            // The expiry is sent as an ISO date in invariant culture, or null when none is picked.
            string? expiry = _expiry.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // AdjustRules.Body checks the inputs and returns either a request body or a resource
            // key for the error, which is shown without posting.
            var (body, errorKey) = AdjustRules.Body(branch, (string?)_medicine?["variantId"], Reason, Mode, _qty.Text, _note.Text, _batchNo.Text, expiry);
            if (body is null) { Say(false, GridKit.T(errorKey!)); return; }

            // The trimmed quantity is kept for the confirmation text.
            string qty = _qty.Text.Trim();
            // A new GUID string is generated for every post.
            await _api.Post("/stock/adjustments", body, Guid.NewGuid().ToString());
            // For example, 5 removed gives ChangeText("-5"), 5 added gives ChangeText("5"), and a
            // count of 5 gives "= 5".
            string change = Mode == "counted" ? "= " + qty : AdjustRules.ChangeText(Mode == "remove" ? "-" + qty : qty);
            Say(true, GridKit.T("sa.saved", ("m", (string?)_medicine!["label"] ?? ""), ("c", change)));

            // The medicine, quantity, batch, expiry and note are cleared, while the reason and
            // mode stay for the next entry. Emptying the medicine box restarts the lookup timer,
            // and Find then hides the matches because the text is shorter than two characters.
            _medicine = null;
            _find.Text = string.Empty;
            _picked.Text = string.Empty;
            _qty.Text = string.Empty;
            _batchNo.Text = string.Empty;
            _expiry.SelectedDate = null;
            _note.Text = string.Empty;
            // The list reloads so the new row and the updated totals appear.
            await Load();
        }
        catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException)
        { Say(false, ex is ServerError se && se.Fields.Count > 0 ? se.Fields.Values.First() : ex.Message); }
        finally { _saving = false; }
    }
}
