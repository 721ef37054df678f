/*
 * Shows every salt the shop server returns from "/stock/salts" as a paged, searchable table,
 * beside a details column for the selected salt. The constructor builds the whole visual tree
 * once. Each Load fetches one page into _data and _lines, settles which salt is picked, redraws
 * the stats, tabs, rows and foot, and then calls LoadDetails, which fetches that salt's medicines
 * from "/stock/salts/medicines". The filter state (_show, _q, _page, _size) is shared by the
 * debounced search, the status box, the summary tiles, the tabs and the pager, and every change
 * ends in Load. The counters _ask and _askSubs drop stale answers, and _filling stops code-driven
 * selection changes from loading a second time.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Shell;
using ZenroZo.Desktop.Ui;

namespace ZenroZo.Desktop.Items;

/* SALTS — every chemical behind the medicines, with what each one costs.
 *
 *   left      stock by SALT — one row per chemical: how many medicines carry it, who makes
 *             them, how many of them are in stock and what they sell for
 *   right     the selected salt opened — its facts, the medicines that use it with the
 *             cheapest one in stock marked, and a line of advice
 *   foot      add a medicine, print this salt's medicines, export the list
 */

public sealed class SaltsView : UserControl
{
    /// <summary>
    /// Supplies the API client, the permission info, navigation, and the context handed to
    /// ItemActions for menus, printing and export.
    /// </summary>
    readonly ShellView _shell;
    readonly ShopServer _api;
    /// <summary>
    /// Debounce timer: each keystroke restarts it, so Tick fires only after 250 ms without typing.
    /// </summary>
    readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(250) };

    // The toolbar is built once, so typing keeps the caret and the selection of the field.
    readonly TextBox _search = new() { Height = 26, FontSize = 12.5, Padding = new Thickness(30, 0, 10, 0), VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Its items carry the keys of Tabs in their Tag, so a selection maps straight onto _show.
    /// </summary>
    readonly ComboBox _status = new() { Height = 26, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Placeholders whose Content is replaced whole by RenderStats and RenderTabs after each load.
    /// </summary>
    readonly ContentControl _stats = new() { Focusable = false }, _tabs = new() { Focusable = false };
    /// <summary>
    /// Holds one row per salt on the current page; RenderRows clears it and rebuilds it.
    /// </summary>
    readonly StackPanel _rows = new();
    /// <summary>
    /// Replaced whole by RenderFoot and RenderDetails, so the pager and the details panel always
    /// match the latest data.
    /// </summary>
    readonly ContentControl _foot = new() { Focusable = false }, _details = new() { Focusable = false };

    /// <summary>
    /// The stock filter sent as "show"; it is always one of the keys in Tabs.
    /// </summary>
    string _show = "all";
    /// <summary>
    /// The trimmed search text last sent. The typing Tick compares against it, so a pause that
    /// leaves the text unchanged fetches nothing.
    /// </summary>
    string _q = "";
    /// <summary>
    /// _page is 1-based and gives the offset: page 3 at a size of 50 asks for offset 100. _size is
    /// 25, 50 or 100. _ask numbers each Load so only the newest answer is used.
    /// </summary>
    int _page = 1, _size = 50, _ask;
    /// <summary>
    /// The last page response, with summary, counts, total and items. It is null before the first
    /// answer and after a failed fetch, and then the tiles and tabs fall back to placeholders.
    /// </summary>
    JsonNode _data;
    /// <summary>
    /// The items of the current page; an empty list when the fetch failed or matched nothing.
    /// </summary>
    List<JsonNode> _lines = new();
    /// <summary>
    /// False only until the first Load finishes; while false, RenderRows draws skeleton bars
    /// instead of a "none" message.
    /// </summary>
    bool _loaded;
    /// <summary>
    /// The selected salt, kept by name rather than by index, so the selection survives a reload as
    /// long as that salt is still on the page.
    /// </summary>
    string _picked;

    // Setting the status box in code fires SelectionChanged — which would call Load() and
    // fetch the page twice.
    bool _filling;

    // The three ways of looking at stock, in the order they read. Shared by the status box
    // and the tabs over the list.
    static readonly (string key, string label)[] Tabs =
    {
        ("all", "sc.tabAll"), ("instock", "sc.tabIn"), ("out", "sc.tabOut"),
    };

    // One column plan for heading and rows so a salt lines up under its own header
    // at every width.
    static readonly GridLength[] Columns =
    {
        new(34), new(24, GridUnitType.Star), new(10, GridUnitType.Star), new(21, GridUnitType.Star),
        new(11, GridUnitType.Star), new(9, GridUnitType.Star), new(20, GridUnitType.Star), new(32),
    };

    public SaltsView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        // The tree is built before any data exists, so the first frame shows placeholders until
        // Loaded triggers the first fetch.
        Content = Build();

        // One query per pause; an answer that arrives after a newer query is dropped. The
        // debounce is what makes search feel immediate without refetching on every key.
        _typing.Tick += async (_, _) => { _typing.Stop(); var q = _search.Text.Trim(); if (q == _q) return; _q = q; _page = 1; await Load(); };
        // A second TextChanged handler in FilterBar only toggles the hint; this one only restarts
        // the debounce.
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        // Loaded runs each time the control enters the visual tree, so coming back to the view
        // fetches again.
        Loaded += async (_, _) => await Load();
        // Stopping the timer means a pause that began just before leaving cannot load after the
        // view is gone.
        Unloaded += (_, _) => _typing.Stop();
    }

    /// <summary>
    /// Looks up an application-wide resource; a missing key throws rather than returning null.
    /// </summary>
    static Brush B(string key) => (Brush)System.Windows.Application.Current.FindResource(key);

    /// <summary>
    /// Parses "#aarrggbb" strings into a new brush each call; freezing it makes it immutable and
    /// shareable.
    /// </summary>
    static SolidColorBrush Hex(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Passes null instead of an empty dictionary when there are no values. Two values with the
    /// same name would make ToDictionary throw.
    /// </summary>
    static string T(string key, params (string name, object value)[] values)
        => Texts.T(key, values.Length == 0 ? null : values.ToDictionary(v => v.name, v => v.value));

    /// <summary>
    /// Treated as denied while the shell has no Info, so gated buttons stay hidden.
    /// </summary>
    bool Can(string permission) => _shell.Info?.Can(permission) ?? false;

    // What is on screen, with prices in rupees — "export the data in the list".
    // Every salt the current filter matches, not just the page on screen: the list is paged
    // for reading, the export is for acting on, so it carries all of them.
    Task Export() => ItemActions.Export(_shell, "salts", T("sc.title"),
        async () => (await ItemActions.AllOffsets(_api, "/stock/salts", ("show", _show), ("q", _q)))
            .Select(r => ItemActions.Row(r,
                ("sc.colSalt", "salt", 't'), ("sc.colMedicines", "medicines", 'n'),
                ("sc.colCompanies", "companies", 'n'), ("sc.colInStock", "inStock", 'n'),
                ("sc.colQty", "qty", 'n'),
                ("xl.mrpFrom", "minMrpPaise", 'r'), ("xl.mrpTo", "maxMrpPaise", 'r'),
                ("xl.saleFrom", "minSalePaise", 'r'), ("xl.saleTo", "maxSalePaise", 'r'))).ToList());

    /// <summary>
    /// Uses Indian digit grouping from en-IN: 7331 becomes "7,331" and 1234567 becomes "12,34,567".
    /// </summary>
    static string Count(long n) => n.ToString("#,##,##0", CultureInfo.GetCultureInfo("en-IN"));

    static Border Card(UIElement child, Thickness? padding = null) => GridKit.Card(child, padding);

    static Image Pic(string name, double size) => new Image { Source = Pictures.Get(name), Width = size, Height = size };

    /// <summary>
    /// Single-line text that ends in an ellipsis when too narrow, in Ink unless a brush is given.
    /// </summary>
    static TextBlock Words(string text, double size = 13, Brush brush = null, FontWeight? weight = null) => new()
    { Text = text, FontSize = size, Foreground = brush ?? B("Ink"), FontWeight = weight ?? FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };

    // Amounts right-align inside their own cell.
    static TextBlock Right(TextBlock t) { t.TextAlignment = TextAlignment.Right; return t; }

    /// <summary>
    /// Returns the same element, so it can be docked inline inside an Add call.
    /// </summary>
    static T Docked<T>(T e, Dock side, Thickness? margin = null) where T : FrameworkElement
    { DockPanel.SetDock(e, side); if (margin is { } m) e.Margin = m; return e; }

    // Places a child in one column of a grid.
    static T At<T>(T e, int column) where T : UIElement
    { Grid.SetColumn(e, column); return e; }

    static Button Press(UIElement content, Brush back, Brush border, Action go, double height = 28, Thickness? padding = null, string name = null, double radius = -1)
        => GridKit.Press(content, back, border, go, height, padding, name, radius);

    /// <summary>
    /// Glyph from a geometry resource, then the label, with a 6 px gap between them.
    /// </summary>
    static StackPanel IconText(string icon, string text, Brush brush, double size = 15, FontWeight? weight = null)
    {
        var p = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(new Ui.Icon
        {
            Data = (Geometry)System.Windows.Application.Current.FindResource(icon),
            Size = size, Foreground = brush, Margin = new Thickness(0, 0, 6, 0),
        });
        p.Children.Add(Words(text, 13, brush, weight ?? FontWeights.Medium));
        return p;
    }

    // Salt names and company names arrive as lists off the wire — joined into one string, so
    // the cell ellipsises as one line instead of wrapping a row that must stay one height.
    static string Join(JsonNode list) => list?.AsArray().Select(n => (string)n).Where(n => !string.IsNullOrEmpty(n)) is { } xs && xs.Any()
        ? string.Join(", ", xs) : "—";

    /// <summary>
    /// A missing price field counts as 0 paise rather than throwing.
    /// </summary>
    static long Paise(JsonNode n) => n is null ? 0 : Js.Whole(n);

    // ------------------------------------------------------------------ chrome
    UIElement Build()
    {
        // Four rows: the title bar, the summary tiles, the filter bar, then the split, which takes
        // all remaining height.
        var body = new Grid { Margin = new Thickness(12, 10, 12, 12) };
        foreach (var h in new GridLength[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star) })
            body.RowDefinitions.Add(new RowDefinition { Height = h });

        // Sets the inherited foreground, so text in the body that has no brush of its own draws in
        // Ink.
        TextElement.SetForeground(body, B("Ink"));

        // Title on the left; on the right, add (when allowed) and then Export.
        var head = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // The add button only exists for users allowed "product.manage"; Export is always shown.
        if (Can("product.manage"))
            actions.Children.Add(Press(IconText("Icon.Plus", T("sc.addMedicine"), Brushes.White, weight: FontWeights.Medium),
                B("MedStrong"), null, () => _shell.Navigate("/medicines/new"), name: T("sc.addMedicine")));
        var export = Press(IconText("Icon.Upload", T("sc.export"), B("MedStrong"), weight: FontWeights.Medium),
            Brushes.White, B("LineStrong"), () => Export(), 28, null, T("sc.export"));
        export.Margin = new Thickness(8, 0, 0, 0);
        actions.Children.Add(export);
        // Added before the title so the title, as the DockPanel's last child, fills the width left
        // over.
        head.Children.Add(Docked(actions, Dock.Right));
        head.Children.Add(Words(T("sc.title"), 15, B("Ink"), FontWeights.Bold));
        body.Children.Add(head);

        _stats.Margin = new Thickness(0, 8, 0, 8);
        Grid.SetRow(_stats, 1);
        body.Children.Add(_stats);
        // With _data still null, this draws the tiles with placeholder bars in place of numbers.
        RenderStats();

        var bar = FilterBar();
        Grid.SetRow(bar, 2);
        body.Children.Add(bar);

        var split = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        split.ColumnDefinitions.Add(new ColumnDefinition());
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        // The details column is fixed at 356 px; the list takes the rest, with an 8 px gutter.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(356) });
        split.Children.Add(ListCard());
        Grid.SetColumn(_details, 2);
        split.Children.Add(_details);
        Grid.SetRow(split, 3);
        body.Children.Add(split);
        // Shows the "pick a salt" prompt until Load picks one.
        RenderDetails(null, null);
        return body;
    }

    void RenderStats()
    {
        // A null summary leaves Num returning null for every tile, and Stat then draws
        // placeholders.
        var s = _data?["summary"];
        string Num(string key) => s?[key] is { } v ? Count(Js.Whole(v)) : null;
        // Only the first and third tiles filter (to "all" and "out"); the medicines and no-salt
        // tiles pass null and stay plain.
        var tiles = new List<FrameworkElement>
        {
            Stat("Icon.FlaskConical", T("sc.salts"), Num("salts"), "all"),
            Stat("Icon.Pill", T("sc.medicines"), Num("medicines"), null),
            Stat("Icon.CircleSlash", T("sc.outSalts"), Num("out"), "out"),
            Stat("Icon.TriangleAlert", T("sc.noSalt"), Num("noSalt"), null),
        };
        var strip = new UniformGrid { Rows = 1, Columns = tiles.Count };
        for (var i = 0; i < tiles.Count; i++)
        {
            // The outer edges get no margin and neighbours get 4 px each, giving even 8 px gaps.
            tiles[i].Margin = new Thickness(i == 0 ? 0 : 4, 0, i == tiles.Count - 1 ? 0 : 4, 0);
            strip.Children.Add(tiles[i]);
        }
        _stats.Content = strip;
    }

    // A summary tile is a button when it means a filter; until the numbers arrive it shows
    // a placeholder bar.
    FrameworkElement Stat(string icon, string title, string value, string show)
    {
        var row = new DockPanel();
        var glyphBg = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = Hex("#26ffffff"), Child = new Ui.Icon { Data = (Geometry)FindResource(icon), Size = 14, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        row.Children.Add(Docked(glyphBg, Dock.Left, new Thickness(0, 0, 8, 0)));
        row.Children.Add(Docked(value is null ? (FrameworkElement)new Border { Height = 16, Width = 30, CornerRadius = new CornerRadius(4), Background = Hex("#40ffffff") } : Words(value, 16, Brushes.White, FontWeights.Bold), Dock.Right, new Thickness(8, 0, 0, 0)));
        row.Children.Add(Words(title, 12.5, Hex("#e6ffffff"), FontWeights.Medium));

        // With no filter behind it, the tile is a plain rounded Border with no click.
        if (show is null)
            return new Border { Child = row, Background = B("MedStrong"), CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 0, 12, 0), Height = 32 };

        // The tile for the active filter gets a 2 px OnMed border, so it reads as pressed.
        var on = _show == show;
        var face = Press(row, B("MedStrong"), on ? B("OnMed") : null, async () => await SetShow(show),
            32, new Thickness(12, 0, 12, 0), title, 10);
        // The cast assumes GridKit.Press puts a Border as the button's content.
        if (on) ((Border)face.Content).BorderThickness = new Thickness(2);
        face.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        return face;
    }

    // Search, status and clear, one row, laid out once.
    UIElement FilterBar()
    {
        // Search gets three quarters of the width, the status box one quarter, and the clear
        // button its natural width.
        var bar = new Grid();
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _search.BorderBrush = B("LineStrong");
        AutomationProperties.SetName(_search, T("sc.search"));
        var hint = Words(T("sc.search"), 13, B("Ink3"));
        hint.Margin = new Thickness(31, 0, 10, 0);
        hint.IsHitTestVisible = false;
        // The hint acts as a placeholder, shown only while the box is empty; with hit testing off,
        // clicks pass through it to the box.
        _search.TextChanged += (_, _) => hint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        var magnifier = new Ui.Icon
        {
            Data = (Geometry)FindResource("Icon.Search"), Size = 15, Foreground = B("Ink2"),
            HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(10, 0, 0, 0), IsHitTestVisible = false,
        };
        // All three share one cell: the magnifier sits inside the box's 30 px left padding and the
        // hint sits over the caret area.
        bar.Children.Add(new Grid { Margin = new Thickness(0, 0, 8, 0), Children = { _search, hint, magnifier } });

        // Items follow the order of Tabs; only "all" is worded "Status: All" so the closed box
        // names what it filters.
        foreach (var (key, label) in Tabs)
        {
            var item = new ComboBoxItem
            {
                Content = key == "all" ? T("sc.status") + ": " + T("sc.all") : T(label),
                Tag = key,
            };
            _status.Items.Add(item);
        }
        // Set before the handler is attached, so the first selection triggers no Load.
        _status.SelectedIndex = 0;
        _status.SelectionChanged += async (_, _) =>
        {
            // Ignores changes made by SetShow or the clear button, which load on their own.
            if (_filling) return;
            // A user pick goes through SetShow, which also resets the page.
            if (_status.SelectedItem is ComboBoxItem { Tag: string key }) await SetShow(key);
        };
        AutomationProperties.SetName(_status, T("sc.status"));
        _status.ToolTip = T("sc.status");
        _status.Margin = new Thickness(0, 0, 8, 0);
        bar.Children.Add(At(_status, 1));

        var clear = Press(IconText("Icon.RotateCcw", T("sc.clear"), B("MedStrong"), weight: FontWeights.Medium),
            Brushes.White, B("LineStrong"), async () =>
            {
                // Resetting the text restarts the debounce. When it fires, the text is "" and
                // equals the _q set below, so that Tick returns without a second load.
                _filling = true;
                _search.Text = ""; _status.SelectedIndex = 0;
                _filling = false;
                // Sets the state directly and loads once, even when the filter was already "all".
                _q = ""; _show = "all"; _page = 1;
                await Load();
            }, 30, new Thickness(10, 0, 10, 0), T("sc.clear"));
        bar.Children.Add(At(clear, 2));
        return bar;
    }

    // A filter by another route — the summary tiles, the tabs — has to set the box
    // as well as the query, or the status box goes on saying something else.
    async Task SetShow(string show)
    {
        // Returning on an unchanged filter stops an echo from the status box from loading twice.
        if (show == _show) return;
        _show = show; _page = 1;
        _filling = true;
        // Selects the box item whose Tag matches, with _filling on so the box's own handler does
        // nothing.
        _status.SelectedItem = _status.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == show);
        _filling = false;
        await Load();
    }

    UIElement ListCard()
    {
        // Docking order matters: tabs on top, pager at the bottom, then the heading band, and the
        // scroll viewer last so it fills what is left.
        var card = new DockPanel();

        var toolbar = new Border { Child = _tabs, BorderBrush = B("Line"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(6, 4, 6, 4) };
        card.Children.Add(Docked(toolbar, Dock.Top));

        var bar = new Border { Child = _foot, BorderBrush = B("Line"), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(12, 4, 10, 4) };
        card.Children.Add(Docked(bar, Dock.Bottom));

        var heading = RowGrid();
        // One entry per column of Columns; "#" and the empty menu column are shown as is, and the
        // rest are localized and upper-cased.
        string[] headers = { "#", "sc.colSalt", "sc.colMedicines", "sc.colCompanies", "sc.colInStock", "sc.colQty", "sc.colPrice", "" };
        for (var i = 0; i < headers.Length; i++)
        {
            var cell = Words(headers[i] is "#" or "" ? headers[i] : T(headers[i]).ToUpper(CultureInfo.InvariantCulture),
                11, B("Ink2"), FontWeights.Medium);
            // Columns 2, 4, 5 and 6 hold numbers and are right-aligned to match the Right cells in
            // Row.
            if (i is 2 or >= 4 and <= 6) cell.TextAlignment = TextAlignment.Right;
            if (i == 0) cell.TextAlignment = TextAlignment.Center;
            // Passing the column count lets Cell leave the last column without a right divider.
            heading.Children.Add(Cell(cell, i, 28, Columns.Length));
        }
        var band = new Border { Child = heading, Background = Hex("#e4ebea"), BorderBrush = B("Line"), BorderThickness = new Thickness(0, 0, 0, 1) };
        card.Children.Add(Docked(band, Dock.Top));

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false, Content = _rows };

        // The band makes room for the scroll bar while the rows show one, so the headings
        // stay over their columns.
        scroll.ScrollChanged += (_, _) => band.Padding = new Thickness(0, 0,
            scroll.ComputedVerticalScrollBarVisibility == Visibility.Visible ? SystemParameters.VerticalScrollBarWidth : 0, 0);
        card.Children.Add(scroll);

        // Draws the tabs once without counts; Load redraws them with the counts.
        RenderTabs();
        return Card(card);
    }

    static Border Cell(FrameworkElement child, int column, double height, int columns, double pad = 7)
    {
        child.VerticalAlignment = VerticalAlignment.Center;
        // Every cell draws a 1 px right divider except the last, so a row shows no line at its
        // outer edge.
        var border = new Border { Child = child, Height = height, Padding = new Thickness(pad, 0, pad, 0), BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 0, column == columns - 1 ? 0 : 1, 0) };
        Grid.SetColumn(border, column);
        return border;
    }

    static Grid RowGrid()
    {
        var g = new Grid();
        // Every row and the heading use this same column set, so cells line up.
        foreach (var w in Columns) g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        return g;
    }

    // --------------------------------------------------------------- stock list
    // All / In stock / Out, each with its count; the current view is the one that is
    // pressed in.
    void RenderTabs()
    {
        var row = new WrapPanel();
        // Counts are keyed by tab key; a missing count leaves the label without a number in
        // brackets.
        var counts = _data?["counts"];
        foreach (var (key, label) in Tabs)
        {
            var on = _show == key;
            var shown = counts?[key] is { } c ? " (" + Count(Js.Whole(c)) + ")" : "";
            var face = GridKit.TabFace(T(label) + shown, on, 30);
            var tab = new Button { Content = face, Cursor = Cursors.Hand };
            tab.SetResourceReference(StyleProperty, "BareButton");
            AutomationProperties.SetName(tab, T(label));
            // Tells accessibility tools which tab is current, since the pressed look is only
            // visual.
            AutomationProperties.SetItemStatus(tab, on ? "selected" : "");
            var tabKey = key;
            // Clicking goes through SetShow, so the status box and tiles follow the tab.
            tab.Click += async (_, _) => await SetShow(tabKey);
            row.Children.Add(tab);
        }
        _tabs.Content = row;
    }

    async Task<JsonNode> Ask(string rest, params (string name, string value)[] query)
    {
        // Server errors, network failures and timeouts become null, which every caller treats as
        // "no data"; any other exception still propagates.
        try { return await _api.Get(rest, query); }
        catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException) { return null; }
    }

    async Task Load()
    {
        // Example: typing "para" and then "parac" starts Loads 1 and 2. If Load 1 answers last,
        // mine is 1 while _ask is 2, and that answer is dropped.
        var mine = ++_ask;
        // Offset comes from the 1-based page: page 2 at 25 per page asks for 25 rows from offset
        // 25.
        var data = await Ask("/stock/salts", ("show", _show), ("q", _q), ("limit", _size.ToString(CultureInfo.InvariantCulture)), ("offset", ((_page - 1) * _size).ToString(CultureInfo.InvariantCulture)));
        if (mine != _ask) return;
        _data = data;
        // A failed fetch or a response without items leaves an empty list, never null.
        _lines = data?["items"]?.AsArray().Select(n => n).ToList() ?? new List<JsonNode>();
        _loaded = true;
        // Keeps the selection while its salt is still on this page; otherwise it moves to the
        // first row, or to null when the page is empty.
        if (_picked is null || _lines.All(l => (string)l["salt"] != _picked)) _picked = (string)_lines.FirstOrDefault()?["salt"];

        RenderStats();
        RenderTabs();
        RenderRows();
        RenderFoot();
        // The list is drawn first, so it shows before the selected salt's medicines arrive.
        await LoadDetails();
    }

    /// <summary>
    /// Null when nothing is picked or the picked salt is no longer on the page.
    /// </summary>
    JsonNode Picked => _lines.FirstOrDefault(l => (string)l["salt"] == _picked);

    // The selected salt's medicines. A slow one must not repaint over a newer selection,
    // hence the ask id.
    async Task LoadDetails()
    {
        var line = Picked;
        // Draws the facts at once with no medicines, which shows a skeleton row in their table
        // until the answer arrives.
        RenderDetails(line, null);
        if (line is null) return;
        // Numbered apart from _ask, so clicking another salt drops this answer without affecting
        // page loads.
        var ask = ++_askSubs;
        var subs = await Ask("/stock/salts/medicines", ("salt", (string)line["salt"]));
        if (ask != _askSubs) return;
        // A failed fetch passes null, and the skeleton row stays in place of the medicines.
        RenderDetails(line, subs?["items"]?.AsArray());
    }

    int _askSubs;
    /// <summary>
    /// Zero until data arrives or when the response has no total.
    /// </summary>
    int Total => _data?["total"] is { } t ? (int)Js.Whole(t) : 0;
    /// <summary>
    /// Never less than 1, so the pager always has a page: a total of 7331 at 50 per page gives 147
    /// pages.
    /// </summary>
    int Pages => Math.Max(1, (int)Math.Ceiling(Total / (double)_size));

    void RenderRows()
    {
        _rows.Children.Clear();
        if (!_loaded)
        {
            // Eight skeleton bars stand in for rows until the first answer.
            for (var i = 0; i < 8; i++)
                _rows.Children.Add(new Border { Padding = new Thickness(10, 9, 10, 9), BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = new Border { Height = 13, CornerRadius = new CornerRadius(4), Background = B("Sunken") } });
            return;
        }
        if (_lines.Count == 0)
        {
            // With a search active, the message quotes the query; otherwise it uses the plain
            // "none" text.
            var none = Words(_q.Length > 0 ? T("sc.noneSearch", ("q", _q)) : T("sc.none"), 13, B("Ink2"));
            none.HorizontalAlignment = HorizontalAlignment.Center;
            none.Margin = new Thickness(0, 24, 0, 24);
            _rows.Children.Add(none);
            return;
        }
        for (var i = 0; i < _lines.Count; i++)
            _rows.Children.Add(Row(_lines[i], (_page - 1) * _size + i + 1));
    }

    UIElement Row(JsonNode r, int n)
    {
        var salt = (string)r["salt"] ?? "";
        // Any status other than "out" counts as stocked, including a missing one.
        var stocked = (string)r["status"] != "out";
        var columns = Columns.Length;
        var grid = RowGrid();

        var number = Words(n.ToString(CultureInfo.InvariantCulture), 12.5, B("Ink2"));
        number.TextAlignment = TextAlignment.Center;
        grid.Children.Add(Cell(number, 0, 32, columns));
        var name = Words(salt, 13, B("Ink"), FontWeights.Medium);
        name.ToolTip = salt;
        grid.Children.Add(Cell(name, 1, 32, columns));

        grid.Children.Add(Cell(Right(Words(Count(Js.Whole(r["medicines"])))), 2, 32, columns));
        var companies = Words(Join(r["companies"]));
        companies.ToolTip = companies.Text;
        grid.Children.Add(Cell(companies, 3, 32, columns));

        // Reads "n of m" in stock, drawn in the danger colour and semibold when the salt is out.
        grid.Children.Add(Cell(Right(Words(T("sc.inStockOf", ("n", Count(Js.Whole(r["inStock"]))), ("m", Count(Js.Whole(r["medicines"])))),
            13, stocked ? B("Ink") : B("Danger"), stocked ? FontWeights.Normal : FontWeights.SemiBold)), 4, 32, columns));
        grid.Children.Add(Cell(Right(Words(MedicineRules.Qty((string)r["qty"]), 13, stocked ? B("Ink") : B("Danger"))), 5, 32, columns));

        // One price, or a range.
        var price = Right(Words(SaltRules.PriceRange(Paise(r["minSalePaise"]), Paise(r["maxSalePaise"]))));
        // The tooltip carries the full text, since a narrow cell ellipsises the range.
        price.ToolTip = price.Text;
        grid.Children.Add(Cell(price, 6, 32, columns));

        // The row's own action: the salt's menu.
        Button more = null;
        // Declared first so the click lambda can pass the button itself as the menu's anchor; the
        // menu works on medicines filtered by this salt only.
        more = Press(new Ui.Icon { Data = (Geometry)FindResource("Icon.EllipsisVertical"), Size = 15, Foreground = B("Ink2") },
            Brushes.Transparent, null, () => ItemActions.Menu(more,
                ItemActions.GroupMenu(_shell, new MedicineFilter(null, null, null, null, salt), salt)),
            24, new Thickness(4, 0, 4, 0), $"{T("md.more")} {salt}", 4);
        more.ToolTip = T("md.more");
        more.HorizontalAlignment = HorizontalAlignment.Center;
        var menuCell = Cell(more, 7, 32, columns);
        menuCell.Padding = new Thickness(0);
        grid.Children.Add(menuCell);

        // The picked row keeps the MedSoft tint; RenderRows redraws every row when the pick
        // changes.
        var selected = salt == _picked;
        var face = new Border { Child = grid, BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 0, 0, 1),
            Background = selected ? B("MedSoft") : Brushes.Transparent, Cursor = Cursors.Hand };
        // Hover tinting skips the picked row, so leaving it does not wipe its selected background.
        face.MouseEnter += (_, _) => { if (salt != _picked) face.Background = Hex("#f4fbfa"); };
        face.MouseLeave += (_, _) => { if (salt != _picked) face.Background = Brushes.Transparent; };
        face.MouseLeftButtonUp += async (_, e) =>
        {
            // The action in the row owns its own clicks — do not select the row behind it.
            if (e.OriginalSource is DependencyObject d && IsInButton(d)) return;
            // Clicking the row already picked does nothing, so its medicines are not fetched
            // again.
            if (_picked == salt) return;
            _picked = salt;
            // Rebuilds the list so the tint moves to the new row before its medicines load.
            RenderRows();
            await LoadDetails();
        };
        AutomationProperties.SetName(face, salt);
        return face;
    }

    // Whether a click landed on a button — so the row behind it stays still.
    static bool IsInButton(DependencyObject d)
    {
        // Walks up the visual parents from the clicked element; any Button on the way counts,
        // including the row's menu button.
        for (DependencyObject p = d; p is not null; p = VisualTreeHelper.GetParent(p))
            if (p is Button) return true;
        return false;
    }

    // Count · page size · pages: "showing 1 to 50 of 7,331".
    void RenderFoot()
    {
        var bar = new DockPanel();
        // Example: page 3 at 50 per page with 50 rows gives 101 to 150; an empty page shows 0 to
        // 0.
        var from = _lines.Count == 0 ? 0 : (_page - 1) * _size + 1;
        var to = from == 0 ? 0 : from + _lines.Count - 1;
        bar.Children.Add(Docked(Words(T("sc.showing", ("from", Count(from)), ("to", Count(to)), ("n", Count(Total))), 12.5, B("Ink2")), Dock.Left));

        var nav = new StackPanel { Orientation = Orientation.Horizontal };

        // A new box on every render; IsSelected is set in the initializer before the handler is
        // attached, so building it loads nothing.
        var size = new ComboBox { Height = 28, MinWidth = 104, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        foreach (var n in new[] { 25, 50, 100 })
            size.Items.Add(new ComboBoxItem { Content = T("md.perPage", ("n", n)), Tag = n, IsSelected = n == _size });
        size.SelectionChanged += async (_, _) =>
        {
            // A new size restarts at page 1, because the old page number may not exist at the new
            // size.
            if (size.SelectedItem is ComboBoxItem { Tag: int n } && n != _size)
            { _size = n; _page = 1; await Load(); }
        };
        nav.Children.Add(size);

        // The previous arrow is disabled on page 1, and the next arrow on the last page.
        nav.Children.Add(PageButton("Icon.ChevronLeft", null, T("md.prev"), _page > 1, false, () => _page - 1));
        foreach (var n in MedicineRules.PageNumbers(_page, Pages))
            nav.Children.Add(n == 0 ? Words("…", 13, B("Ink2")) : PageButton(null, n.ToString(CultureInfo.InvariantCulture), n.ToString(CultureInfo.InvariantCulture), true, n == _page, () => n));
        nav.Children.Add(PageButton("Icon.ChevronRight", null, T("md.next"), _page < Pages, false, () => _page + 1));

        bar.Children.Add(Docked(nav, Dock.Right));
        // An empty last child fills the middle, keeping the count at the left edge and the pager
        // at the right.
        bar.Children.Add(new Border());
        _foot.Content = bar;
    }

    Button PageButton(string icon, string text, string name, bool enabled, bool current, Func<int> to)
    {
        // Number buttons show their text, white on the current page; arrow buttons show an icon.
        var inner = icon is null
            ? (UIElement)new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = current ? Brushes.White : B("Ink"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            : new Ui.Icon { Data = (Geometry)FindResource(icon), Size = 14, Foreground = B("Ink"), HorizontalAlignment = HorizontalAlignment.Center };
        var face = new Border { MinWidth = 28, Height = 28, CornerRadius = new CornerRadius(14), Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(6, 0, 6, 0),
            Background = current ? B("MedStrong") : Brushes.Transparent, Child = inner, Opacity = enabled ? 1 : 0.4 };
        var button = new Button { Content = face, Cursor = enabled ? Cursors.Hand : Cursors.Arrow, IsEnabled = enabled };
        button.SetResourceReference(StyleProperty, "BareButton");
        AutomationProperties.SetName(button, name);

        // The guard lives in the same handler as the work — a second route in with an equal
        // page does nothing.
        button.Click += async (_, _) =>
        {
            var next = to();
            // Ignores the current page and anything below 1; going past the last page is prevented
            // by the next arrow being disabled there.
            if (next == _page || next < 1) return;
            _page = next;
            await Load();
        };
        return button;
    }

    // ------------------------------------------------------------- stock column
    void RenderDetails(JsonNode r, JsonArray subs)
    {
        // With no salt, the column shows only the prompt card.
        if (r is null)
        {
            _details.Content = Card(Words(T("sc.pick"), 13, B("Ink2")), new Thickness(14));
            return;
        }
        var salt = (string)r["salt"] ?? "";
        var stocked = (string)r["status"] != "out";
        var medicines = Js.Whole(r["medicines"]);
        // Counts the companies from the array length; a missing array counts as 0.
        var companyCount = r["companies"]?.AsArray().Count ?? 0;
        // The cheapest is the first medicine that is not out of stock.
        var stocks = subs?.Select(n => n).ToList();
        // Null while the medicines are still loading, or when every one is out, and the fact then
        // shows "—".
        var cheapest = stocks?.FirstOrDefault(i => (string)i["status"] != "out");

        var column = new DockPanel();

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        head.Children.Add(Docked(Pic("salt", 16), Dock.Left, new Thickness(0, 0, 7, 0)));
        head.Children.Add(Words(T("sc.details"), 14, B("Ink"), FontWeights.SemiBold));
        column.Children.Add(Docked(head, Dock.Top));

        // Act on the salt from here: add a medicine, and print the list of its medicines.
        var tiles = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 0) };
        // Adding a medicine needs "product.manage"; printing is always offered.
        if (Can("product.manage"))
            tiles.Children.Add(Tile("Icon.Plus", "sc.addMedicine", () => _shell.Navigate("/medicines/new")));
        tiles.Children.Add(Tile("Icon.Printer", "sc.print",
            () => ItemActions.PrintMedicines(_shell, salt, new MedicineFilter(null, null, null, null, salt))));
        // Docked before the scroll viewer is added, so the tiles stay fixed at the bottom while
        // the facts scroll.
        column.Children.Add(Docked(tiles, Dock.Bottom));

        var panel = new StackPanel();

        // The name is the page's answer to "what am I looking at": Ink, bigger.
        var title = Words(salt, 14, B("Ink"), FontWeights.SemiBold);
        title.ToolTip = salt;
        panel.Children.Add(title);
        // Exactly one medicine uses the singular text; otherwise the text gives the medicine and
        // company counts.
        panel.Children.Add(Words(medicines == 1 ? T("sc.brand1")
            : T("sc.brands", ("n", Count(medicines)), ("c", Count(companyCount))), 12, B("Ink2")));

        // Two columns — label | value.
        var facts = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
        facts.ColumnDefinitions.Add(new ColumnDefinition());
        // Saving gives a pair read as a rupee amount and a second value, or null, which shows "—".
        var saving = SaltRules.Saving(Paise(r["minSalePaise"]), Paise(r["maxSalePaise"]));
        var lines = new List<(string label, TextBlock value)>
        {
            (T("sc.colInStock"), Words(T("sc.inStockOf", ("n", Count(Js.Whole(r["inStock"]))), ("m", Count(medicines))),
                12.5, stocked ? B("Sales") : B("Danger"), FontWeights.SemiBold)),
            (T("sc.colQty"), Words(MedicineRules.Qty((string)r["qty"]), 12.5)),
            (T("sc.colCompanies"), Words(Join(r["companies"]), 12.5)),
            (T("sc.colForms"), Words(Join(r["forms"]), 12.5)),
            (T("md.colMrp"), Words(r["minMrpPaise"] is { } mrpFrom && r["maxMrpPaise"] is { } mrpTo
                ? SaltRules.PriceRange(Js.Whole(mrpFrom), Js.Whole(mrpTo)) : "—", 12.5)),
            (T("sc.cheapest"), Words(cheapest is null ? "—" : (string)cheapest["label"] + " · " + MedicineRules.Rupees(Paise(cheapest["salePricePaise"])), 12.5)),
            (T("sc.saving"), Words(saving is { } v ? T("sc.savingText", ("r", MedicineRules.Rupees(v.Item1)), ("p", v.Item2)) : "—", 12.5)),
        };
        for (var i = 0; i < lines.Count; i++)
        {
            // One auto-height row per fact, label on the left and value on the right.
            facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The value is repeated as a tooltip, since long company or form lists ellipsise.
            lines[i].value.ToolTip = lines[i].value.Text;
            var labelCell = new Border { Child = Words(lines[i].label, 12.5, B("Ink2")), BorderBrush = Hex("#b3d5dfdd"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 3, 0, 3) };
            var valueCell = new Border { Child = lines[i].value, BorderBrush = Hex("#b3d5dfdd"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 3, 0, 3) };
            Grid.SetRow(labelCell, i);
            Grid.SetRow(valueCell, i);
            Grid.SetColumn(valueCell, 1);
            facts.Children.Add(labelCell);
            facts.Children.Add(valueCell);
        }
        panel.Children.Add(facts);

        // The medicines that carry it — the comparison the page exists for. The cheapest
        // brand in stock is marked, not moved: the order is the server's.
        var subsTitle = Words(T("sc.subs"), 12.5, B("Ink"), FontWeights.SemiBold);
        subsTitle.Margin = new Thickness(0, 8, 0, 4);
        panel.Children.Add(subsTitle);
        // Star widths in the proportion 38:26:14:22 for name, company, stock and price.
        var widths = new[] { 38d, 26, 14, 22 };
        Grid LGrid()
        {
            var g = new Grid();
            foreach (var w in widths) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star) });
            return g;
        }
        var table = new StackPanel();
        var theadGrid = LGrid();
        string[] subHeads = { "sc.subName", "sc.subCompany", "sc.subStock", "sc.subSale" };
        for (var i = 0; i < subHeads.Length; i++)
        {
            var hx = Words(T(subHeads[i]).ToUpper(CultureInfo.InvariantCulture), 10.5, B("Ink2"), FontWeights.Medium);
            if (i >= 2) hx.TextAlignment = TextAlignment.Right;
            // Smaller 6 px padding than the main list, which fits the narrower column.
            theadGrid.Children.Add(Cell(hx, i, 24, subHeads.Length, 6));
        }
        table.Children.Add(new Border { Child = theadGrid, Background = Hex("#e4ebea"), BorderBrush = B("Line"), BorderThickness = new Thickness(0, 0, 0, 1) });
        // While the medicines are unknown, a single skeleton bar fills the body of the table.
        if (stocks is null) table.Children.Add(new Border { Height = 13, CornerRadius = new CornerRadius(4), Background = B("Sunken"), Margin = new Thickness(6, 7, 6, 7) });
        foreach (var line in stocks ?? new List<JsonNode>())
        {
            var status = (string)line["status"];
            var lineOut = status == "out";
            // Compared by reference, so only the one row found as cheapest is marked.
            var cheap = line == cheapest;
            var lgrid = LGrid();
            var label = (string)line["label"] ?? "";
            var nameText = Words(label, 12);
            nameText.ToolTip = (string)line["form"] is { } f ? label + " · " + f : label;
            // Stock colour: out is danger red and semibold, "low" is orange, and anything else is
            // Ink.
            var stockText = Right(Words(MedicineRules.Qty((string)line["qty"]), 12, lineOut ? B("Danger")
                : status == "low" ? GridKit.Orange : B("Ink"), lineOut ? FontWeights.SemiBold : FontWeights.Normal));
            var priceText = Right(Words(MedicineRules.Rupees(Paise(line["salePricePaise"])), 12, cheap ? B("Sales") : B("Ink"), cheap ? FontWeights.SemiBold : FontWeights.Normal));
            if (cheap) priceText.ToolTip = T("sc.cheapTag");
            FrameworkElement[] texts = { nameText, Words((string)line["brand"] ?? "—", 12), stockText, priceText };
            for (var i = 0; i < texts.Length; i++) lgrid.Children.Add(Cell(texts[i], i, 26, texts.Length, 6));
            // The cheapest row also gets a soft green background, so the mark shows without
            // hovering.
            table.Children.Add(new Border { Child = lgrid, BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 1, 0, 0), Background = cheap ? Hex("#99e3f3ea") : Brushes.Transparent });
        }
        panel.Children.Add(new Border { Child = table, BorderBrush = B("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), ClipToBounds = true });

        // The advice box: out of stock in the danger tone, otherwise in the sales tone.
        (string ink, string fill) advice =
            !stocked ? ("#b42318", "#fde8e6")
            : ("#18794e", "#e3f3ea");
        // The lightbulb names this as advice.
        var note = new DockPanel();
        // Aligned to the top so the bulb stays by the first line when the advice wraps.
        note.Children.Add(Docked(new Ui.Icon { Data = (Geometry)FindResource("Icon.Lightbulb"), Size = 13, Foreground = Hex(advice.ink), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 6, 0) }, Dock.Left));
        // An out-of-stock salt gets the out advice; otherwise a single medicine gets its own text,
        // and more get the in-stock advice.
        note.Children.Add(new TextBlock { Text = T(!stocked ? "sc.adviceOut" : medicines == 1 ? "sc.one" : "sc.adviceIn"), FontSize = 12, Foreground = Hex(advice.ink), TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new Border { Background = Hex(advice.fill), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 8, 0, 0), Child = note });

        column.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false, Content = panel });
        // The panel sizes to its own content, but never taller than its column, so it never
        // reaches past the table beside it; the rest scrolls.
        var body = Card(column, new Thickness(10, 8, 10, 10));
        body.VerticalAlignment = VerticalAlignment.Top;
        // The binding follows the host's height, so resizing the window tightens or loosens the
        // limit.
        body.SetBinding(MaxHeightProperty, new System.Windows.Data.Binding("ActualHeight") { Source = _details });
        _details.Content = body;
    }

    // One of the panel's foot tiles — a bordered button with its glyph and label centred.
    Button Tile(string icon, string label, Action go)
    {
        var face = Press(IconText(icon, T(label), B("MedStrong"), 13), Brushes.White, B("LineStrong"), go,
            30, new Thickness(4, 0, 4, 0), T(label));
        // Relies on Press wrapping the content in a Border whose child is the IconText panel;
        // child 1 of that panel is the label.
        var content = (StackPanel)((Border)face.Content).Child;
        content.HorizontalAlignment = HorizontalAlignment.Center;
        ((TextBlock)content.Children[1]).FontSize = 12;
        face.Margin = new Thickness(2, 0, 2, 0);
        return face;
    }
}
