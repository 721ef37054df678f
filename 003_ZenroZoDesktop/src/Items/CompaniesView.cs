/*
 * Shows stock grouped by company as a paged table fetched from "/stock/companies", with a strip of
 * stats, status tabs, a search and status filter bar, a pager and a side panel for one chosen
 * firm. Loaded triggers Load, which sends the current show key, search text, page size and offset,
 * stores the response and rebuilds the stats, tabs, heads, rows and footer. It then calls
 * LoadDetails, which fetches the chosen firm's medicines from "/stock/companies/medicines". Every
 * control that filters or pages changes _show, _q, _page or _size and then calls Load again.
 * Counters discard answers that arrive after a newer request has started, and a flag stops
 * code-driven status-list changes from starting a load of their own.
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
using ZenroZo.Desktop.Ui;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Items;

/// <summary>The inventory by manufacturer — /items/companies. The table asks the server a page at a time, and
/// a click opens the firm along the right rather than leaving the register.</summary>
public sealed class CompaniesView : UserControl
{
    /// <summary>
    /// Gives this view the API client, the permission info behind Can, and navigation for the
    /// add-medicine button.
    /// </summary>
    readonly ShellView _shell;
    readonly ShopServer _api;
    /// <summary>
    /// Debounce for the search box: each keystroke restarts it, so a fetch goes out only after the
    /// text has stayed unchanged for 250 ms.
    /// </summary>
    readonly DispatcherTimer _typing;

    /// <summary>
    /// The 30 px left padding leaves room for the magnifier icon and hint text that FilterBar lays
    /// over this box.
    /// </summary>
    readonly TextBox _search = new()
    {
        Height = 26, FontSize = 12.5, Padding = new Thickness(30, 0, 10, 0),
        VerticalContentAlignment = VerticalAlignment.Center,
    };
    readonly ComboBox _status = new() { Height = 26, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Holders whose Content is replaced whole on every render, so each render builds fresh
    /// elements instead of updating old ones.
    /// </summary>
    readonly ContentControl _stats = new() { Focusable = false }, _tabs = new() { Focusable = false }, _heads = new() { Focusable = false };
    readonly StackPanel _rows = new();
    readonly ContentControl _foot = new() { Focusable = false }, _details = new() { Focusable = false };

    /// <summary>
    /// The active filter key, sent to the server as "show". It is always one of the Tabs keys:
    /// "all", "reorder" or "expiring".
    /// </summary>
    string _show = "all";
    /// <summary>
    /// The trimmed search text last sent. The debounce tick compares against it, so a change such
    /// as an added trailing space starts no fetch.
    /// </summary>
    string _q = "";
    /// <summary>
    /// _page is 1-based. The offset sent is (_page - 1) * _size, so page 3 at 50 per page asks for
    /// offset 100.
    /// </summary>
    int _page = 1, _size = 50;
    /// <summary>
    /// The last list response. It is null before the first load and after a failed request, because
    /// Ask returns null then.
    /// </summary>
    JsonNode? _data;
    List<JsonNode> _lines = [];
    /// <summary>
    /// _loaded turns true after the first Load finishes, even a failed one, and ends the
    /// placeholder rows. _cost records whether any row on the page carries "valuePaise", and it
    /// picks the value head's tooltip.
    /// </summary>
    bool _loaded, _cost;
    /// <summary>
    /// Company name of the firm shown in the side panel. It is matched by exact string against each
    /// row's "company".
    /// </summary>
    string? _picked;
    /// <summary>
    /// Request counters. Each Load or LoadDetails takes the next number before its await and drops
    /// its result if the counter has moved on by the time the answer arrives.
    /// </summary>
    int _ask, _askMeds;
    /// <summary>
    /// True while code sets the status list, so that list's SelectionChanged handler does not call
    /// SetShow and start a second load.
    /// </summary>
    bool _filling;

    public CompaniesView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        Content = Build();

        _typing = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        // Stops first so it fires once per pause in typing. It resets to page 1 because the old
        // page may lie past the end of the new result.
        _typing.Tick += async (_, _) =>
        {
            _typing.Stop();
            var q = _search.Text.Trim();
            if (q == _q) return;
            _q = q;
            _page = 1;
            await Load();
        };
        // Restarting on every change is what makes the timer a debounce: only the last pause in
        // typing reaches the Tick.
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        // Loads on every Loaded, so the view refetches when it is shown again. Unloaded stops a
        // pending debounce so it cannot fire a fetch after the view has gone.
        Loaded += async (_, _) => await Load();
        Unloaded += (_, _) => _typing.Stop();
    }

    /// <summary>
    /// Looks up an application-wide resource. FindResource throws when the key is missing, and the
    /// cast throws when the resource is not a Brush.
    /// </summary>
    static Brush B(string key) => (Brush)System.Windows.Application.Current.FindResource(key);
    /// <summary>
    /// Parses a "#rrggbb" or "#aarrggbb" string and freezes the brush, which makes it immutable and
    /// cheaper for WPF to render.
    /// </summary>
    static SolidColorBrush Hex(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Turns named pairs into the dictionary Texts.T expects, passing null when there are none.
    /// ToDictionary throws if the same name appears twice.
    /// </summary>
    static string T(string key, params (string k, object v)[] values) =>
        Texts.T(key, values.Length == 0 ? null : values.ToDictionary(v => v.k, v => v.v));
    /// <summary>
    /// Returns false when the shell has no Info yet, so actions that need a permission stay hidden
    /// until it is known.
    /// </summary>
    bool Can(string permission) => _shell.Info?.Can(permission) == true;

    // ------------------------------------------------------------------ chrome

    /// <summary>Same fetch, one page at a time, until the register is exhausted.</summary>
    Task Export() => ItemActions.Export(_shell, "companies", T("co.title"), async () =>
    {
        // Uses the current show and search but neither page nor page size, so the export covers
        // every match and not just the visible page.
        var rows = await ItemActions.AllOffsets(_api, "/stock/companies",
            ("show", _show), ("q", _q));
        // Each triple is a column heading key, the JSON field read and a one-letter kind handed to
        // ItemActions.Row. The export lists "out" and both values as separate columns, while the
        // screen folds "out" into the low cell.
        return rows.Select(r => ItemActions.Row(r,
            ("co.colCompany", "company", 't'),
            ("co.colMedicines", "medicines", 'n'),
            ("co.colSalts", "salts", 'n'),
            ("co.colInStock", "inStock", 'n'),
            ("co.colLow", "low", 'n'),
            ("xl.out", "out", 'n'),
            ("co.colExpiring", "expiring", 'n'),
            ("co.colQty", "qty", 'n'),
            ("co.colValue", "valuePaise", 'r'),
            ("xl.saleValue", "saleValuePaise", 'r'))).ToList();
    });

    /// <summary>
    /// The group sizes come from the en-IN culture (3, then 2), not from where the commas sit in
    /// the pattern. For example, 1234567 becomes "12,34,567".
    /// </summary>
    static string Count(long n) => n.ToString("#,##,##0", CultureInfo.GetCultureInfo("en-IN"));

    static System.Windows.Controls.Border Card(UIElement child, Thickness? padding = null) =>
        GridKit.Card(child, padding);

    /// <summary>
    /// Scales the named picture to the given height, keeping its aspect ratio.
    /// </summary>
    static Image Art(string name, double height) => new()
    {
        Source = Pictures.Art(name), Height = height, Stretch = System.Windows.Media.Stretch.Uniform,
    };

    /// <summary>
    /// Single-line text that ends in an ellipsis when too narrow. It defaults to the Ink brush and
    /// normal weight.
    /// </summary>
    static TextBlock Words(string text, double size = 13,
        Brush? brush = null, FontWeight? weight = null) => new()
    {
        Text = text,
        FontSize = size,
        Foreground = brush ?? B("Ink"),
        FontWeight = weight ?? FontWeights.Normal,
        TextTrimming = TextTrimming.CharacterEllipsis,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Changes the TextBlock in place and returns it, so it can wrap a Words call inline.
    /// </summary>
    static TextBlock Right(TextBlock t) { t.TextAlignment = TextAlignment.Right; return t; }
    /// <summary>
    /// Sets the dock side and sets a margin only when one is given. It returns the element so it
    /// can be added inline.
    /// </summary>
    static T Docked<T>(T e, Dock side, Thickness? margin = null) where T : FrameworkElement
    {
        DockPanel.SetDock(e, side);
        if (margin is { } m) e.Margin = m;
        return e;
    }
    static T At<T>(T e, int column) where T : UIElement { Grid.SetColumn(e, column); return e; }

    /// <summary>
    /// Passes everything to GridKit.Press. Stat and Tile later cast the button's Content to a
    /// Border, so they rely on Press wrapping the face in one.
    /// </summary>
    static Button Press(UIElement content, Brush back, Brush? border,
        Action go, double height = 28, Thickness? padding = null,
        string? name = null, double radius = -1) =>
        GridKit.Press(content, back, border, go, height, padding, name, radius);

    /// <summary>
    /// Icon, a 6 px gap, then a medium-weight label. Tile relies on this order: Children[1] is the
    /// TextBlock.
    /// </summary>
    static StackPanel IconText(string icon, string text, Brush brush,
        double size = 15, FontWeight? weight = null)
    {
        var p = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        p.Children.Add(new Ui.Icon { Data = (Geometry)System.Windows.Application.Current.FindResource(icon), Size = size, Foreground = brush, Margin = new Thickness(0, 0, 6, 0) });
        p.Children.Add(Words(text, 13, brush, weight ?? FontWeights.Medium));
        return p;
    }

    // ------------------------------------------------------------------ load

    static long N(JsonNode? n) => n is null ? 0 : Js.Whole(n);

    /// <summary>The low count with its zeroes named, as the server's advice does — so it says the same
    /// thing in the row and in the panel, in the staff's language.</summary>
    static string LowOut(JsonNode r) =>
        CompanyRules.LowOut(N(r["low"]), N(r["out"]), (k, n) => T(k, ("n", Count(n))));

    /// <summary>The value column: the cost once the rows carry it (the manager's `valuePaise`), else the
    /// selling value (staff's `saleValuePaise`).</summary>
    static string Value(JsonNode r) =>
        r is JsonObject o && o.ContainsKey("valuePaise")
            ? r["valuePaise"] is null ? "—" : MedicineRules.Rupees(Js.Whole(r["valuePaise"]!))
            : MedicineRules.Rupees(N(r["saleValuePaise"]));

    // ------------------------------------------------------------------ build

    UIElement Build()
    {
        // Four rows: title, stats and filter bar size to their content, and the star row gives the
        // list and side panel all remaining height.
        var root = new Grid { Margin = new Thickness(12, 10, 12, 12) };
        foreach (var h in new GridLength[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star) })
            root.RowDefinitions.Add(new RowDefinition { Height = h });
        // Set as an inherited property, so text that sets no foreground of its own takes Ink.
        TextElement.SetForeground(root, B("Ink"));

        // 1. Title over the two things a generic register has: adding a line, and getting the register out.
        var title = new DockPanel();
        var tools = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The add button appears only with the "product.manage" permission. Export is always
        // offered.
        if (Can("product.manage"))
            tools.Children.Add(Press(IconText("Icon.Plus", T("co.addMedicine"), System.Windows.Media.Brushes.White, 15, FontWeights.Medium),
                B("MedStrong"), null, () => _shell.Navigate("/medicines/new"), name: T("co.addMedicine")));
        var export = Press(IconText("Icon.Upload", T("co.export"), B("MedStrong"), 15),
            System.Windows.Media.Brushes.White, B("LineStrong"), () => Export(), name: T("co.export"));
        export.Margin = new Thickness(8, 0, 0, 0);
        tools.Children.Add(export);
        // The tools are added before the title because the last child of a DockPanel fills the
        // space that is left. Adding the title first would let it take the width the buttons need.
        title.Children.Add(Docked(tools, Dock.Right));
        title.Children.Add(Words(T("co.title"), 15, B("Ink"), FontWeights.Bold));
        root.Children.Add(title);

        // 2. Stats — the whole of stock; all but the medicines count are buttons that filter the list.
        _stats.Margin = new Thickness(0, 8, 0, 8);
        Grid.SetRow(_stats, 1);
        root.Children.Add(_stats);
        // Runs before any data exists: Figure returns null for every stat, so the cards show
        // placeholder bars until Load renders them again.
        RenderStats();

        // 3. Filters — the search, the status list, Clear.
        var bar = FilterBar();
        Grid.SetRow(bar, 2);
        root.Children.Add(bar);

        // 4. The list, and next to it the firm opened — the table never leaves the register.
        var body = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        // The list column takes all leftover width, then there is an 8 px gap and a fixed 356 px
        // column for the side panel.
        body.ColumnDefinitions.Add(new ColumnDefinition());
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(356) });

        body.Children.Add(ListCard());
        Grid.SetColumn(_details, 2);
        body.Children.Add(_details);

        Grid.SetRow(body, 3);
        root.Children.Add(body);

        // Shows the "pick a firm" prompt until the first Load chooses a firm and calls
        // LoadDetails.
        RenderDetails(null, null);
        return root;
    }

    // ------------------------------------------------------------------ stats

    void RenderStats()
    {
        // The "summary" object of the last response. It is null before loading and after a failed
        // request, and then every stat shows a placeholder.
        var sm = _data?["summary"];
        // The medicines stat passes show: null, so Stat makes it a plain card. The other three are
        // buttons that switch the filter.
        var items = new List<FrameworkElement>
        {
            Stat("Icon.Building2", T("co.companies"), Figure(sm, "companies"), "all"),
            Stat("Icon.Pill", T("co.medicines"), Figure(sm, "medicines"), show: null),
            Stat("Icon.TriangleAlert", T("co.reorder"), Figure(sm, "reorder"), "reorder"),
            Stat("Icon.CalendarClock", T("co.expiring"), Figure(sm, "expiring"), "expiring"),
        };
        var g = new System.Windows.Controls.Primitives.UniformGrid { Rows = 1, Columns = items.Count };
        for (var i = 0; i < items.Count; i++)
        {
            // Puts 4 px on each inner side and none on the outer edges, so neighbouring cards sit
            // 8 px apart and the strip lines up with the content below.
            items[i].Margin = new Thickness(i == 0 ? 0 : 4, 0, i == items.Count - 1 ? 0 : 4, 0);
            g.Children.Add(items[i]);
        }
        _stats.Content = g;
    }

    /// <summary>
    /// Returns null rather than "0" when the key is missing, so a missing figure shows a
    /// placeholder bar and not a misleading zero.
    /// </summary>
    static string? Figure(JsonNode? sm, string key)
    {
        var n = sm?[key];
        return n is null ? null : Count(Js.Whole(n));
    }

    /// <summary>One stat on its own primary card, white numerals; the filtering ones are buttons.</summary>
    FrameworkElement Stat(string icon, string title, string? value, string? show)
    {
        var face = new DockPanel();
        face.Children.Add(Docked(new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Background = Hex("#26ffffff"),
            Child = new Ui.Icon { Data = (Geometry)FindResource(icon), Size = 14,
                Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center },
        }, Dock.Left, new Thickness(0, 0, 8, 0)));
        // A null value shows a translucent bar in place of the number. Docked right, the value
        // stays at the card's far edge.
        face.Children.Add(Docked(value is null
            ? (FrameworkElement)new Border { Height = 16, Width = 30, CornerRadius = new CornerRadius(4), Background = Hex("#40ffffff") }
            : Words(value, 16, System.Windows.Media.Brushes.White, FontWeights.Bold), Dock.Right, new Thickness(8, 0, 0, 0)));
        face.Children.Add(Words(title, 12.5, Hex("#e6ffffff"), FontWeights.Medium));

        // With no filter key, the stat is a non-clickable Border with the same colour, corner and
        // height as the buttons.
        if (show is null)
            return new Border
            {
                Child = face, Background = B("MedStrong"), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 0, 12, 0), Height = 32,
            };

        // Marks the card whose filter is active. The 2 px border is set on the Border that Press
        // wraps around the content, and the cast throws if Press ever stops using one.
        var on = _show == show;
        var b = Press(face, B("MedStrong"), on ? B("OnMed") : null, async () => await SetShow(show), 32,
            new Thickness(12, 0, 12, 0), name: title, radius: 10);
        if (on) ((Border)b.Content).BorderThickness = new Thickness(2);
        // Stretching the content lets the face's DockPanel span the full button width, so the
        // value reaches the right edge.
        b.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        return b;
    }

    // ------------------------------------------------------------------ filters

    UIElement FilterBar()
    {
        // One standard filter row — search, status list, Clear.
        var bar = new Grid();
        // The search takes three parts of the width to the status list's one, and Clear takes only
        // what it needs.
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _search.BorderBrush = B("LineStrong");
        AutomationProperties.SetName(_search, T("co.search"));
        // A placeholder drawn over the empty box. It ignores hit tests so clicks reach the TextBox
        // under it.
        var hint = Words(T("co.search"), 13, B("Ink3"));
        // Left past the glass, so the hint sits clear of it, not under it.
        hint.Margin = new Thickness(31, 0, 10, 0);
        hint.IsHitTestVisible = false;
        // This second TextChanged handler only shows or hides the hint. The constructor's handler
        // drives the debounce.
        _search.TextChanged += (_, _) => hint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        var glass = new Ui.Icon
        {
            Data = (Geometry)FindResource("Icon.Search"),
            Size = 15, Foreground = B("Ink2"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(10, 0, 0, 0), IsHitTestVisible = false,
        };
        // All three share one grid cell, and later children draw on top: the box, then the hint,
        // then the magnifier.
        bar.Children.Add(new Grid { Margin = new Thickness(0, 0, 8, 0), Children = { _search, hint, glass } });

        // Each item's Tag holds its Tabs key, and SetShow later selects by that Tag. The "all"
        // item is labelled as the status heading followed by "all".
        foreach (var (key, label) in Tabs)
        {
            _status.Items.Add(new ComboBoxItem
            {
                Content = (key == "all" ? T("co.status") + ": " + T("co.all") : T(label)),
                Tag = key,
            });
        }
        // Set before the handler is attached, so choosing the first item here does not start a
        // load.
        _status.SelectedIndex = 0;
        // Ignores selections that code makes while _filling is set. Only a choice made by the user
        // calls SetShow.
        _status.SelectionChanged += async (_, _) =>
        {
            if (_filling) return;
            if (_status.SelectedItem is ComboBoxItem { Tag: string key }) await SetShow(key);
        };
        AutomationProperties.SetName(_status, T("co.status"));
        _status.ToolTip = T("co.status");
        _status.Margin = new Thickness(0, 0, 8, 0);
        bar.Children.Add(At(_status, 1));

        var clear = Press(IconText("Icon.RotateCcw", T("co.clear"), B("MedStrong")),
            System.Windows.Media.Brushes.White, B("LineStrong"), async () =>
            {
                // _filling keeps the status reset from calling SetShow. Clearing the text restarts
                // the debounce, but by the time it fires _q is already "", so it returns without
                // fetching. The result is exactly one Load, and the page size is left unchanged.
                _filling = true;
                _search.Text = "";
                _status.SelectedIndex = 0;
                _filling = false;
                _q = "";
                _show = "all";
                _page = 1;
                await Load();
            }, 30, new Thickness(10, 0, 10, 0), T("co.clear"));
        bar.Children.Add(At(clear, 2));
        return bar;
    }

    /// <summary>
    /// Returns early when the key is already active, so clicking the current tab, stat or list
    /// entry fetches nothing.
    /// </summary>
    async Task SetShow(string show)
    {
        if (show == _show) return;
        _show = show;
        _page = 1;
        _filling = true;
        // Keeps the status list in step when the filter changes from a tab or stat. _filling stops
        // this code-driven selection from calling SetShow again.
        _status.SelectedItem = _status.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string)i.Tag == show);
        _filling = false;
        await Load();
    }

    // ------------------------------------------------------------------ list

    UIElement ListCard()
    {
        // Dock order matters: tabs at the top, footer at the bottom, heads under the tabs, and the
        // scroll viewer, added last, fills the rest.
        var panel = new DockPanel();

        var tabs = new Border
        {
            Child = _tabs, BorderBrush = B("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(6, 4, 6, 4),
        };
        panel.Children.Add(Docked(tabs, Dock.Top));

        var foot = new Border
        {
            Child = _foot, BorderBrush = B("Line"), BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 4, 10, 4),
        };
        panel.Children.Add(Docked(foot, Dock.Bottom));

        // The heads sit in their own band that leaves room for the scroll bar, so they line up with the rows.
        var head = new Border
        {
            Child = _heads, Background = Hex("#e4ebea"), BorderBrush = B("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
        };
        panel.Children.Add(Docked(head, Dock.Top));

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false, Content = _rows };
        // Runs on every scroll change, which includes extent changes when rows are replaced. When
        // a vertical scroll bar appears, the heads get right padding of the same width.
        scroll.ScrollChanged += (_, _) => head.Padding = new Thickness(0, 0,
            scroll.ComputedVerticalScrollBarVisibility == Visibility.Visible ? SystemParameters.VerticalScrollBarWidth : 0, 0);
        panel.Children.Add(scroll);

        RenderTabs();
        RenderHeads();
        return Card(panel);
    }

    /// <summary>
    /// The keys are sent as the "show" parameter and looked up in the response's "counts". The
    /// labels are text keys.
    /// </summary>
    static readonly (string key, string label)[] Tabs =
    [
        ("all", "co.tabAll"),
        ("reorder", "co.tabReorder"),
        ("expiring", "co.tabExpiring"),
    ];

    /// <summary>
    /// Ten columns shared by the heads and every row through RowGrid so they line up: a fixed 34 px
    /// index, eight star-weighted data columns, then a fixed 32 px menu column.
    /// </summary>
    static readonly GridLength[] Columns =
    [
        new(34), new(22, GridUnitType.Star), new(12, GridUnitType.Star), new(7, GridUnitType.Star),
        new(10, GridUnitType.Star), new(13, GridUnitType.Star), new(11, GridUnitType.Star), new(8, GridUnitType.Star),
        new(13, GridUnitType.Star), new(32),
    ];

    /// <summary>
    /// Rebuilt on each Load because the value head's tooltip depends on _cost.
    /// </summary>
    void RenderHeads()
    {
        var head = RowGrid();
        // Parallel to Columns by index. "#" and "" are shown as they stand, and the rest are
        // translated and upper-cased with the invariant culture.
        var names = new[] { "#", "co.colCompany", "co.colMedicines", "co.colSalts", "co.colInStock",
            "co.colLow", "co.colExpiring", "co.colQty", "co.colValue", "" };
        for (var i = 0; i < names.Length; i++)
        {
            var l = Words(names[i] == "#" || names[i] == "" ? names[i] : T(names[i]).ToUpper(CultureInfo.InvariantCulture),
                11, B("Ink2"), FontWeights.Medium);
            // Matches the row cells: medicines, salts, in stock, expiring, quantity and value are
            // right-aligned. The low/out text in column 5 stays left.
            if (i is 2 or 3 or 4 or 6 or 7 or 8) l.TextAlignment = TextAlignment.Right;
            if (i == 0) l.TextAlignment = TextAlignment.Center;
            // Says whether the value column is cost or sale value, which matches what Value picks
            // for the rows.
            if (i == 8) l.ToolTip = T(_cost ? "co.costValue" : "co.saleValue");
            head.Children.Add(Cell(l, i, 28, Columns.Length));
        }
        _heads.Content = head;
    }

    /// <summary>
    /// Every cell except the last gets a 1 px right border, which draws the table's vertical lines.
    /// </summary>
    static Border Cell(FrameworkElement child, int column, double height, int columns, double pad = 7)
    {
        child.VerticalAlignment = VerticalAlignment.Center;
        var c = new Border { Child = child, Height = height, Padding = new Thickness(pad, 0, pad, 0),
            BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 0, column == columns - 1 ? 0 : 1, 0) };
        Grid.SetColumn(c, column);
        return c;
    }

    static Grid RowGrid()
    {
        var g = new Grid();
        foreach (var w in Columns) g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        return g;
    }

    /// <summary>
    /// Rebuilt on each Load so each tab shows its count and the active tab is highlighted.
    /// </summary>
    void RenderTabs()
    {
        var strip = new WrapPanel();
        var counts = _data?["counts"];
        foreach (var (key, label) in Tabs)
        {
            var on = _show == key;
            // Adds a count only when the response has one for this key. For example, a count of
            // 1234 adds " (1,234)".
            var count = counts?[key] is { } c ? $" ({Count(Js.Whole(c))})" : "";
            var face = GridKit.TabFace(T(label) + count, on, 30);
            var tab = new Button { Content = face, Cursor = System.Windows.Input.Cursors.Hand };
            // Applies the "BareButton" style as a resource reference, so it resolves from the
            // resources at run time.
            tab.SetResourceReference(FrameworkElement.StyleProperty, "BareButton");
            AutomationProperties.SetName(tab, T(label));
            // Tells screen readers which tab is the active one.
            AutomationProperties.SetItemStatus(tab, on ? "selected" : "");
            var tabKey = key;
            tab.Click += async (_, _) => await SetShow(tabKey);
            strip.Children.Add(tab);
        }
        _tabs.Content = strip;
    }

    /// <summary>
    /// Turns server errors, HTTP failures and cancellations or timeouts into null, and callers
    /// treat null as no data. Any other exception still propagates.
    /// </summary>
    async Task<JsonNode?> Ask(string rest, params (string, string)[] query)
    {
        try { return await _api.Get(rest, query); }
        catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException) { return null; }
    }

    async Task Load()
    {
        // Takes the next request number. If another Load starts before this answer comes back, the
        // check after the await drops this one, so the screen always matches the latest request.
        var ask = ++_ask;
        // For example, page 2 at 25 per page sends limit "25" and offset "25". Both are formatted
        // with the invariant culture so the query has plain digits.
        var data = await Ask("/stock/companies", ("show", _show), ("q", _q),
            ("limit", _size.ToString(CultureInfo.InvariantCulture)), ("offset", ((_page - 1) * _size).ToString(CultureInfo.InvariantCulture)));
        if (ask != _ask) return;

        _data = data;
        // A failed request leaves data null, which gives an empty page. Then the empty state shows
        // and Total reads 0.
        _lines = data?["items"] is { } items ? items.AsArray().Select(n => n!).ToList() : [];
        _loaded = true;
        // Only a row that has the "valuePaise" key counts. A row where that key is present but
        // null still counts, and its value shows as a dash.
        _cost = _lines.Any(l => l is JsonObject o && o.ContainsKey("valuePaise"));
        // The panel stays on the firm it opened — but if the reload moved away from it, the first one shows.
        if (_picked is null || _lines.All(l => (string?)l["company"] != _picked))
            _picked = (string?)_lines.FirstOrDefault()?["company"];

        // Every part is rebuilt from the new state. LoadDetails runs last because it awaits its
        // own fetch.
        RenderStats();
        RenderTabs();
        RenderHeads();
        RenderRows();
        RenderFoot();
        await LoadDetails();
    }

    /// <summary>
    /// The row of the current page whose company equals _picked, or null when that firm is not on
    /// this page.
    /// </summary>
    JsonNode? Picked => _lines.FirstOrDefault(l => (string?)l["company"] == _picked);

    // ------------------------------------------------------------------ details

    /// <summary>The firm's picture — its low and out counts, its value, and the medicine list behind them, fetched
    /// when the row is pressed rather than with the page, so thirty rows a screen don't mean thirty fetches.</summary>
    async Task LoadDetails()
    {
        // Draws the panel at once with a null medicine list, which shows a loading bar. That way
        // the panel switches firms before the fetch returns.
        var line = Picked;
        RenderDetails(line, null);
        if (line is null) return;

        // A separate counter from _ask, so a newer firm's medicines fetch discards an older one's
        // answer. A failed fetch passes null and leaves the loading bar in place.
        var ask = ++_askMeds;
        var meds = await Ask("/stock/companies/medicines", ("company", (string)line["company"]!));
        if (ask != _askMeds) return;
        RenderDetails(line, meds?["items"]?.AsArray());
    }

    // ------------------------------------------------------------------ foot

    int Total => _data?["total"] is { } t ? (int)Js.Whole(t) : 0;
    /// <summary>
    /// Never less than 1, so the pager always has a page. For example, a total of 101 at 50 per
    /// page gives ceil(2.02) = 3, and a total of 0 gives 1.
    /// </summary>
    int Pages => Math.Max(1, (int)Math.Ceiling((double)Total / _size));

    /// <summary>The page of rows: placeholders until the first load, then the lines or a note that there are none.</summary>
    void RenderRows()
    {
        // Rebuilt whole each time, including after a row click, because that is how the selected
        // row's highlight moves.
        _rows.Children.Clear();
        // Before the first load finishes, eight grey bars stand in for rows.
        if (!_loaded)
        {
            for (var i = 0; i < 8; i++)
                _rows.Children.Add(new Border
                {
                    Padding = new Thickness(10, 9, 10, 9), BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = new Border { Height = 13, CornerRadius = new CornerRadius(4), Background = B("Sunken") },
                });
            return;
        }
        // The message names the search text when there is one, and only then adds the hint line.
        if (_lines.Count == 0)
        {
            var empty = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 24) };
            empty.Children.Add(Art("medicine-jar", 96));
            var none = Words(_q.Length > 0 ? T("co.noneSearch", ("q", _q)) : T("co.none"),
                13, B("Ink"), FontWeights.Medium);
            none.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            none.Margin = new Thickness(0, 8, 0, 0);
            empty.Children.Add(none);
            if (_q.Length > 0)
            {
                var hint = Words(T("co.noneHint"), 12.5, B("Ink2"));
                hint.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                hint.Margin = new Thickness(0, 4, 0, 0);
                empty.Children.Add(hint);
            }
            _rows.Children.Add(empty);
            return;
        }
        // Numbers continue across pages: on page 2 at 50 per page the first row is numbered 51.
        for (var i = 0; i < _lines.Count; i++)
            _rows.Children.Add(Row(_lines[i], (_page - 1) * _size + i + 1));
    }

    UIElement Row(JsonNode r, int n)
    {
        // A row without a company name shows as "" and can only be picked under that empty name.
        var company = (string?)r["company"] ?? "";
        var columns = Columns.Length;

        var g = RowGrid();
        var number = Words(n.ToString(CultureInfo.InvariantCulture), 12.5, B("Ink2"));
        number.TextAlignment = TextAlignment.Center;
        g.Children.Add(Cell(number, 0, 32, columns));
        var name = Words(company, 13, B("Ink"), FontWeights.Medium);
        name.ToolTip = company;
        g.Children.Add(Cell(name, 1, 32, columns));
        g.Children.Add(Cell(Right(Words(Count(N(r["medicines"])), 13)), 2, 32, columns));
        g.Children.Add(Cell(Right(Words(Count(N(r["salts"])), 13, B("Ink2"))), 3, 32, columns));
        // A firm with nothing in stock shows its in-stock cell in the danger colour and semibold.
        var stock = N(r["inStock"]);
        g.Children.Add(Cell(Right(Words(T("co.inStockOf", ("n", Count(stock)), ("m", Count(N(r["medicines"])))), 13,
            stock == 0 ? B("Danger") : B("Ink"),
            stock == 0 ? FontWeights.SemiBold : FontWeights.Normal)), 4, 32, columns));
        // Colours follow severity: any out-of-stock medicine turns it red and semibold, otherwise
        // any low medicine turns it orange, and none leaves it grey.
        var low = LowOut(r);
        g.Children.Add(Cell(Words(low, 13,
            N(r["out"]) > 0 ? B("Danger") : N(r["low"]) > 0 ? GridKit.Orange : B("Ink2"),
            N(r["out"]) > 0 ? FontWeights.SemiBold : FontWeights.Normal), 5, 32, columns));
        // Zero expiring shows a dash, not "0".
        var expiring = N(r["expiring"]);
        g.Children.Add(Cell(Right(Words(expiring > 0 ? Count(expiring) : "—", 13,
            expiring > 0 ? GridKit.Amber : B("Ink2"),
            expiring > 0 ? FontWeights.Medium : FontWeights.Normal)), 6, 32, columns));
        g.Children.Add(Cell(Right(Words(MedicineRules.Qty((string?)r["qty"]), 13)), 7, 32, columns));
        g.Children.Add(Cell(Right(Words(Value(r), 13)), 8, 32, columns));
        // Declared before it is assigned so the click lambda can pass the button itself as the
        // menu's anchor.
        var more = default(Button)!;
        more = Press(new Ui.Icon { Data = (Geometry)FindResource("Icon.EllipsisVertical"), Size = 15, Foreground = B("Ink2") },
            System.Windows.Media.Brushes.Transparent, null, () =>
                ItemActions.Menu(more, ItemActions.GroupMenu(_shell, new MedicineFilter(company, null, null, null, null), company)),
            24, new Thickness(4, 0, 4, 0), T("md.more") + " " + company, 4);
        more.ToolTip = T("md.more");
        more.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        var moreCell = Cell(more, 9, 32, columns);
        // Removes the cell padding so the 24 px button fits the fixed 32 px column.
        moreCell.Padding = new Thickness(0);
        g.Children.Add(moreCell);

        var selected = company == _picked;
        var row = new Border
        {
            Child = g, BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 0, 0, 1),
            Background = selected ? B("MedSoft") : System.Windows.Media.Brushes.Transparent,
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // Hover tinting skips the picked row, so its highlight is never overwritten or cleared by
        // the mouse.
        row.MouseEnter += (_, _) => { if (company != _picked) row.Background = Hex("#f4fbfa"); };
        row.MouseLeave += (_, _) => { if (company != _picked) row.Background = System.Windows.Media.Brushes.Transparent; };
        row.MouseLeftButtonUp += async (_, e) =>
        {
            // Clicks that start inside a button, such as the row menu, do not pick the row.
            if (e.OriginalSource is DependencyObject d && IsInButton(d)) return;
            // Clicking the firm already shown does nothing, so no fetch is repeated.
            if (_picked == company) return;
            _picked = company;
            // Rendered again before the details load, so the highlight moves at once.
            RenderRows();
            await LoadDetails();
        };
        AutomationProperties.SetName(row, company);
        return row;
    }

    /// <summary>
    /// Walks up the visual tree from the clicked element and returns true at the first Button it
    /// finds.
    /// </summary>
    static bool IsInButton(DependencyObject d)
    {
        for (DependencyObject? p = d; p is not null; p = VisualTreeHelper.GetParent(p))
            if (p is Button) return true;
        return false;
    }

    void RenderFoot()
    {
        var foot = new DockPanel();
        // Range shown for the page. For example, page 2 at 50 per page with 37 rows gives 51 to
        // 87, and an empty page gives 0 to 0.
        var from = _lines.Count == 0 ? 0 : (_page - 1) * _size + 1;
        var to = from == 0 ? 0 : from + _lines.Count - 1;
        foot.Children.Add(Docked(Words(T("co.showing", ("from", Count(from)), ("to", Count(to)), ("n", Count(Total))),
            12.5, B("Ink2")), Dock.Left));

        var pager = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Recreated on every footer render. Each item's IsSelected is set before the handler is
        // attached, so marking the current size does not start a load.
        var size = new ComboBox { Height = 28, MinWidth = 104, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        foreach (var n in new[] { 25, 50, 100 })
        {
            var it = new ComboBoxItem { Content = T("md.perPage", ("n", n)), Tag = n };
            size.Items.Add(it);
            it.IsSelected = n == _size;
        }
        // A new size goes back to page 1, because the old page number may not exist at the new
        // size.
        size.SelectionChanged += async (_, _) =>
        {
            if (size.SelectedItem is not ComboBoxItem { Tag: int n }) return;
            if (n == _size) return;
            _size = n;
            _page = 1;
            await Load();
        };
        pager.Children.Add(size);

        // Previous is disabled on page 1 and Next on the last page. Their targets are worked out
        // at click time from _page.
        pager.Children.Add(PageButton("Icon.ChevronLeft", null, T("md.prev"), enabled: _page > 1, to: () => _page - 1));
        // MedicineRules.PageNumbers returns the page numbers to show, and 0 marks a gap that is
        // drawn as an ellipsis.
        foreach (var p in MedicineRules.PageNumbers(_page, Pages))
            pager.Children.Add(p == 0
                ? (UIElement)Words("…", 13, B("Ink2"))
                : PageButton(null, p.ToString(CultureInfo.InvariantCulture), p.ToString(CultureInfo.InvariantCulture), enabled: true, to: () => p, current: p == _page));
        pager.Children.Add(PageButton("Icon.ChevronRight", null, T("md.next"), enabled: _page < Pages, to: () => _page + 1));

        foot.Children.Add(Docked(pager, Dock.Right));
        // An empty filler added last takes the middle of the DockPanel, keeping the text on the
        // left and the pager on the right.
        foot.Children.Add(new Border());
        _foot.Content = foot;
    }

    Button PageButton(string? icon, string? text, string name, bool enabled, Func<int> to, bool current = false)
    {
        // Numbered buttons show text, white on the current page. Arrow buttons show an icon.
        var label = icon is null
            ? (FrameworkElement)new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = current ? System.Windows.Media.Brushes.White : B("Ink"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
            : new Ui.Icon { Data = (Geometry)FindResource(icon), Size = 14, Foreground = B("Ink"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center };

        var face = new Border
        {
            MinWidth = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Background = current ? B("MedStrong") : System.Windows.Media.Brushes.Transparent,
            Padding = new Thickness(6, 0, 6, 0), Margin = new Thickness(2, 0, 2, 0),
            Opacity = enabled ? 1 : 0.4, Child = label,
        };
        // A disabled button is dimmed to 0.4 opacity and keeps the normal arrow cursor.
        var b = new Button { Content = face, Cursor = enabled ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow, IsEnabled = enabled };
        b.SetResourceReference(FrameworkElement.StyleProperty, "BareButton");
        AutomationProperties.SetName(b, name);
        // Does nothing when the target equals the current page or is below 1.
        b.Click += async (_, _) =>
        {
            var p = to();
            if (p == _page || p < 1) return;
            _page = p;
            await Load();
        };
        return b;
    }

    void RenderDetails(JsonNode? r, JsonArray? meds)
    {
        // Without a firm, the panel shows the pick prompt card, aligned to the top of the column.
        if (r is null)
        {
            var none = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            none.Children.Add(Art("company-stock", 96));
            var t = Words(T("co.pick"), 13, B("Ink2"));
            t.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            t.Margin = new Thickness(0, 8, 0, 0);
            none.Children.Add(t);
            var noneCard = Card(none, new Thickness(14));
            noneCard.VerticalAlignment = VerticalAlignment.Top;
            _details.Content = noneCard;
            return;
        }

        var company = (string?)r["company"] ?? "";
        var stockIn = N(r["inStock"]);
        var medicineCount = N(r["medicines"]);
        var expiring = N(r["expiring"]);
        // Null while the medicines are loading or after their fetch failed. Otherwise it holds the
        // firm's medicine list.
        var all = meds?.Select(n => n!).ToList();

        var panel = new DockPanel();

        panel.Children.Add(Docked(Words(T("co.details"), 14, B("Ink"), FontWeights.SemiBold),
            Dock.Top, new Thickness(0, 0, 0, 6)));

        // Two equal columns. When add-medicine is hidden for lack of permission, the order tile
        // sits alone in the left half.
        var tools = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 0) };
        if (Can("product.manage"))
            tools.Children.Add(Tile("Icon.Plus", "co.addMedicine", () => _shell.Navigate("/medicines/new")));
        tools.Children.Add(Tile("Icon.ShoppingCart", "co.order", () => ItemActions.OrderCompany(_shell, company)));
        // Docked at the bottom before the scrolling body is added, so the tiles stay in view
        // however long the list is.
        panel.Children.Add(Docked(tools, Dock.Bottom));

        var body = new StackPanel();

        var head = new DockPanel();
        head.Children.Add(Docked(Art("company-stock", 60), Dock.Left, new Thickness(0, 0, 10, 0)));
        var firm = Words(company, 15, B("Ink"), FontWeights.SemiBold);
        firm.ToolTip = company;
        head.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
            firm,
            Words(T("co.counts", ("n", Count(medicineCount)), ("s", Count(N(r["salts"])))), 12, B("Ink2")),
            },
        });
        body.Children.Add(new Border { Background = Hex("#99cde8e6"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 8, 10, 8), Child = head });

        var stats = new Grid { Margin = new Thickness(0, 6, 0, 0) };
        // Labels sit in a fixed 104 px column, and values take the rest.
        stats.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(104) });
        stats.ColumnDefinitions.Add(new ColumnDefinition());
        var low = LowOut(r);
        // Label and value pairs. Expiring shows a dash for 0, the singular text for 1, and the
        // counted plural otherwise.
        var rowsOf = new List<(string, TextBlock)>
        {
            (T("co.colInStock"), Words(T("co.inStockOf", ("n", Count(stockIn)), ("m", Count(medicineCount))),
                12.5, stockIn == 0 ? B("Danger") : B("Sales"), FontWeights.SemiBold)),
            (T("co.colLow"), Words(low, 12.5,
                N(r["out"]) > 0 ? B("Danger") : N(r["low"]) > 0 ? GridKit.Orange : B("Ink"),
                N(r["out"]) > 0 ? FontWeights.SemiBold : FontWeights.Normal)),
            (T("co.colExpiring"), Words(expiring == 0 ? "—" : expiring == 1 ? T("co.batch1") : T("co.batches", ("n", Count(expiring))),
                12.5, expiring > 0 ? GridKit.Amber : B("Ink"),
                expiring > 0 ? FontWeights.Medium : FontWeights.Normal)),
            (T("co.colQty"), Words(MedicineRules.Qty((string?)r["qty"]), 12.5)),
        };
        // The cost shows only where the rows carry it.
        if (r is JsonObject o && o.ContainsKey("valuePaise"))
            rowsOf.Add((T("co.costValue"), Words(r["valuePaise"] is null ? "—" : MedicineRules.Rupees(Js.Whole(r["valuePaise"]!)), 12.5)));
        // The sale value is always listed. The cost appears above it only when the row carries
        // that key.
        rowsOf.Add((T("co.saleValue"), Words(MedicineRules.Rupees(N(r["saleValuePaise"])), 12.5)));
        // Each pair gets its own auto-height row: label in column 0, value in column 1, both with
        // a bottom rule.
        for (var i = 0; i < rowsOf.Count; i++)
        {
            stats.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new Border { Child = Words(rowsOf[i].Item1, 12.5, B("Ink2")), BorderBrush = Hex("#b3d5dfdd"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 3, 0, 3) };
            var val = new Border { Child = rowsOf[i].Item2, BorderBrush = Hex("#b3d5dfdd"), BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 3, 0, 3) };
            Grid.SetRow(label, i);
            Grid.SetRow(val, i);
            Grid.SetColumn(val, 1);
            stats.Children.Add(label);
            stats.Children.Add(val);
        }
        body.Children.Add(stats);

        var medsTitle = Words(T("co.meds"), 12.5, B("Ink"), FontWeights.SemiBold);
        medsTitle.Margin = new Thickness(0, 8, 0, 4);
        body.Children.Add(medsTitle);

        // The firm's medicines, fetched apart from the page.
        var cols = new[] { 36.0, 30.0, 13.0, 21.0 };
        GridLength W(double v) => new(v, GridUnitType.Star);
        // Builds a four-column grid with star widths 36:30:13:21, used by the list head and by
        // every medicine row.
        Grid Row()
        {
            var g = new Grid();
            foreach (var c in cols) g.ColumnDefinitions.Add(new ColumnDefinition { Width = W(c) });
            return g;
        }

        // Name, Salt, Qty, Expiry — the register's own names.

        var list = new StackPanel();
        var listHead = Row();
        var names = new[] { "co.medName", "co.medSalt", "co.medQty", "co.medExpiry" };
        for (var i = 0; i < names.Length; i++)
        {
            var l = Words(T(names[i]).ToUpper(CultureInfo.InvariantCulture), 10.5, B("Ink2"), FontWeights.Medium);
            if (i == 2) l.TextAlignment = TextAlignment.Right;
            // Cells use 6 px padding here rather than the main table's 7.
            listHead.Children.Add(Cell(l, i, 24, names.Length, 6));
        }
        list.Children.Add(new Border { Child = listHead, Background = Hex("#e4ebea"), BorderBrush = B("Line"), BorderThickness = new Thickness(0, 0, 0, 1) });

        // While the list is still null, one grey bar stands in for it under the heads.
        if (all is null)
            list.Children.Add(new Border { Height = 13, CornerRadius = new CornerRadius(4), Background = B("Sunken"), Margin = new Thickness(6, 7, 6, 7) });

        // The reference day that MedicineRules.ExpiryTone compares each batch's expiry against.
        var today = India.Today(DateTimeOffset.UtcNow);
        foreach (var m in all ?? [])
        {
            // The medicine's status sets its quantity colour: "out" is red and semibold, "low" is
            // orange, and anything else is plain.
            var status = (string?)m!["status"];
            var row = Row();
            var name = (string?)m["label"] ?? "";
            var nameText = Words(name, 12, null, FontWeights.Normal);
            var form = (string?)m["form"];
            // The tooltip adds the form after the name when the medicine has one.
            nameText.ToolTip = form is not null ? name + " · " + form : name;
            var salt = Words((string?)m["salt"] ?? "—", 12, B("Ink2")); salt.ToolTip = (string?)m["salt"];
            var qty = Right(Words(MedicineRules.Qty((string?)m["qty"]), 12,
                status == "out" ? B("Danger") : status == "low" ? GridKit.Orange : B("Ink"),
                status == "out" ? FontWeights.SemiBold : FontWeights.Normal));
            TextBlock expiry;
            // Takes the expiry of the medicine's "firstBatch". An expired date shows in red, a
            // near one in amber, and no batch expiry shows a dash.
            if (m["firstBatch"]?["expiry"] is { } exp)
            {
                expiry = MedicineRules.ExpiryTone((string)exp!, today) switch
                {
                    MedicineRules.Tone.Expired => Words(MedicineRules.ExpiryMonth((string)exp!), 12, Hex("#ba1a1a"), FontWeights.Medium),
                    MedicineRules.Tone.Near => Words(MedicineRules.ExpiryMonth((string)exp!), 12, GridKit.Amber, FontWeights.Medium),
                    _ => Words(MedicineRules.ExpiryMonth((string)exp!), 12),
                };
            }
            else expiry = Words("—", 12);

            // Order matches the four head columns: name, salt, quantity, expiry.
            FrameworkElement[] cells = [nameText, salt, qty, expiry];
            for (var i = 0; i < cells.Length; i++)
                row.Children.Add(Cell(cells[i], i, 26, cells.Length, 6));
            list.Children.Add(new Border { Child = row, BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 1, 0, 0) });
        }

        body.Children.Add(new Border
        {
            Child = list, BorderBrush = B("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            ClipToBounds = true,
        });

        // The advice: reorder, expiring, or all fine.
        var (adv, advBg, advText) = CompanyRules.AdviceKey(N(r["low"]), N(r["out"]), expiring) switch
        {
            "reorder" => ("#b4530a", "#fcebdc", T("co.adviceReorder", ("n", Count(N(r["low"]) + N(r["out"]))))),
            "expiring" => ("#9a6700", "#fbf1d3", T("co.adviceExpiring", ("n", Count(expiring)))),
            _ => ("#18794e", "#e3f3ea", T("co.adviceFine")),
        };
        // The advice key sets the text colour, background and message. For example, reorder with
        // low 3 and out 2 reports 5 medicines, and expiring reports the expiring count.
        var advice = new DockPanel();
        advice.Children.Add(Docked(new Ui.Icon { Data = (Geometry)FindResource("Icon.Lightbulb"), Size = 13, Foreground = Hex(adv), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 6, 0) }, Dock.Left));
        advice.Children.Add(new TextBlock { Text = advText, FontSize = 12, Foreground = Hex(adv), TextWrapping = TextWrapping.Wrap });
        body.Children.Add(new Border { Background = Hex(advBg), CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 8, 0, 0), Child = advice });

        // Added last, so it fills what the title and bottom tiles leave. The firm's body scrolls
        // inside that space.
        panel.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false, Content = body });

        var card = Card(panel, new Thickness(10, 8, 10, 10));
        card.VerticalAlignment = VerticalAlignment.Top;

        // The card never grows past the column it sits in; the body scrolls inside it.
        card.SetBinding(MaxHeightProperty, new System.Windows.Data.Binding("ActualHeight") { Source = _details });
        _details.Content = card;
    }

    /// <summary>One of the detail's action tiles: icon and label, centred.</summary>
    Button Tile(string icon, string label, Action go)
    {
        // Centres the icon and label in the tile and sets the label to 12 px. The casts depend on
        // Press wrapping its content in a Border and on IconText putting the TextBlock second.
        var c = Press(IconText(icon, T(label), B("MedStrong"), 13), System.Windows.Media.Brushes.White, B("LineStrong"), go,
            30, new Thickness(4, 0, 4, 0), T(label));
        var t = (StackPanel)((Border)c.Content).Child;
        t.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        ((TextBlock)t.Children[1]).FontSize = 12;
        c.Margin = new Thickness(2, 0, 2, 0);
        return c;
    }
}
