/*
 * Shows one page of categories from the server and a side panel for the picked one. The page
 * depends on the tab, search, page and size fields. Load fetches the page, redraws the summary
 * tiles, tabs, rows and footer, then calls LoadDetails, which fetches the picked category's
 * medicines. Each fetch takes a number from its own counter, and an answer is dropped once a newer
 * fetch has started, so quick clicks draw only the last answer. The _filling flag is set while the
 * code itself changes the search box or status box, so their change handlers don't start a second
 * load.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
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

namespace ZenroZo.Desktop.Items;

/// <summary>
/// Items → Categories. One row a category with its medicine, salt and company counts, stock, low/out and value, filtered by tab
/// and search and paged. Picking a row shows its details and medicines on the side; "No category" shows the medicines without one.
/// New category creates one on the server and picks it; Rename changes the picked one. Export writes the current tab and search.
/// </summary>
public sealed class CategoriesView : UserControl
{
    private readonly ShellView _shell;
    private readonly ShopServer _api;
    /// <summary>
    /// Every keystroke restarts this timer, so Tick fires only once, 250 ms after the last change.
    /// Tick stops the timer first so it does not repeat.
    /// </summary>
    private readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly TextBox _search;
    private readonly ComboBox _status;
    private readonly TextBox _newName;
    private readonly TextBlock _addError;
    private readonly Border _adding;
    private readonly ContentControl _stats;
    private readonly ContentControl _tabs;
    private readonly StackPanel _rows;
    private readonly ContentControl _foot;
    private readonly ContentControl _details;

    /// <summary>
    /// Key is both the server's "show" value and the status item's Tag, and Label is a text key.
    /// "all" must stay first, because every reset sets the status box to index 0 and assumes it
    /// means "all".
    /// </summary>
    private static readonly (string Key, string Label)[] TabList =
    [
        ("all", "ct.tabAll"),
        ("reorder", "ct.tabReorder"),
        ("empty", "ct.tabEmpty"),
    ];

    /// <summary>
    /// These four values are the query sent by Load. _page counts from 1 and the offset is (_page -
    /// 1) * _size, so page 3 at size 50 asks from offset 100. Export sends only _show and _q.
    /// </summary>
    private string _show = "all";
    private string _q = "";
    private int _page = 1;
    private int _size = 50;
    /// <summary>
    /// Holds the last whole answer. It is null before the first load and after a failed read, and
    /// then the counts, tab figures and Total fall back.
    /// </summary>
    private JsonNode? _data;
    private List<JsonNode> _lines = new();
    /// <summary>
    /// Stays false until the first answer, even a failed one, so RenderRows shows loading
    /// placeholders only before then.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Holds a category id, the string "none" for medicines without a category, or null when
    /// nothing is picked.
    /// </summary>
    private string? _picked;
    /// <summary>
    /// Each request takes the next number from its counter. Its answer is used only if that number
    /// is still the latest when it returns.
    /// </summary>
    private int _ask;
    private int _askMeds;
    /// <summary>
    /// True only while code sets the search text or status selection, so the status box's
    /// SelectionChanged does not start its own SetShow.
    /// </summary>
    private bool _filling;

    public CategoriesView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        _search = new TextBox();
        _status = new ComboBox { Height = 26, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center };
        _newName = new TextBox
        {
            Height = 26,
            FontSize = 12.5,
            Width = 260,
            Padding = new Thickness(8, 0, 8, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            MaxLength = 60,
        };
        // AddRow uses _newName and _addError, so both must exist before _adding is built. Build in
        // turn places every control created above.
        _addError = GridKit.Words("", 12.5, GridKit.B("Danger"));
        _adding = AddRow();
        _stats = new ContentControl { Focusable = false };
        _tabs = new ContentControl { Focusable = false };
        _rows = new StackPanel();
        _foot = new ContentControl { Focusable = false };
        _details = new ContentControl { Focusable = false };
        Content = Build();

        // one search after typing pauses, not one per keystroke
        _typing.Tick += async (_, _) =>
        {
            _typing.Stop();
            string q = _search.Text.Trim();
            // If only surrounding spaces changed, the trimmed text equals the current query and
            // nothing reloads. This also covers resets that clear the box in code, because they
            // set _q to "" before the timer fires.
            if (q == _q) return;
            _q = q;
            _page = 1;
            await Load();
        };
        _search.TextChanged += (_, _) =>
        {
            _typing.Stop();
            _typing.Start();
        };
        // Every Loaded reloads, so coming back to this view fetches fresh figures.
        Loaded += async (_, _) => await Load();
        // Stopping the timer keeps a pending search from firing while the view is off screen.
        Unloaded += (_, _) => _typing.Stop();
    }

    /// <summary>
    /// With no shell Info, every permission counts as denied.
    /// </summary>
    private bool Can(string permission) => _shell.Info?.Can(permission) ?? false;

    /// <summary>
    /// AllOffsets gathers rows for the current tab and search across offsets, ignoring page and
    /// size. Each triple gives a header text key, the JSON field and a one-letter kind that is
    /// passed on to ItemActions.Row.
    /// </summary>
    private Task Export() =>
        ItemActions.Export(_shell, "categories", GridKit.T("ct.title"), async () =>
            (await ItemActions.AllOffsets(_api, "/stock/categories",
                    [("show", _show), ("q", _q)]).ConfigureAwait(true))
                .Select(r => ItemActions.Row(r,
                    ("ct.colName", "name", 't'), ("ct.colMedicines", "medicines", 'n'),
                    ("ct.colSalts", "salts", 'n'), ("ct.colCompanies", "companies", 'n'),
                    ("ct.colInStock", "inStock", 'n'), ("co.colLow", "low", 'n'),
                    ("xl.out", "out", 'n'), ("ct.colQty", "qty", 'n'), ("ct.colValue", "valuePaise", 'r')))
                .ToList());

    /// <summary>The read must not throw: when the server can't be reached or refuses, it answers null.</summary>
    private async Task<JsonNode?> Ask(string rest, params (string Name, string Value)[] query)
    {
        // ConfigureAwait(true) resumes on the UI thread, which every caller needs because it
        // touches controls next. Only these three exception kinds become null; any other exception
        // still reaches the caller.
        try { return await _api.Get(rest, query).ConfigureAwait(true); }
        catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException) { return null; }
    }

    /// <summary>The server's word on the name, else the exception's own.</summary>
    private static string NameError(Exception e) =>
        e is ServerError se && se.Fields.TryGetValue("name", out string? field) ? field : e.Message;

    private UIElement Build()
    {
        var root = new Grid { Margin = new Thickness(12, 10, 12, 12) };
        // Five rows: the header, summary tiles, the new-category row, the filter bar, and the list
        // with the side panel filling the rest.
        foreach (GridLength h in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            root.RowDefinitions.Add(new RowDefinition { Height = h });
        TextElement.SetForeground(root, GridKit.B("Ink"));

        var head = new DockPanel();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // Only users with product.manage get New category. Export is always shown.
        if (Can("product.manage"))
            buttons.Children.Add(GridKit.Primary("Icon.Plus", GridKit.T("ct.add"), () =>
            {
                _adding.Visibility = Visibility.Visible;
                _addError.Text = "";
                _newName.Focus();
            }));
        // Export runs without being awaited, so the click returns at once.
        var export = GridKit.Outline("Icon.Upload", GridKit.T("co.export"), () => _ = Export(), 28);
        export.Margin = new Thickness(8, 0, 0, 0);
        buttons.Children.Add(export);
        head.Children.Add(GridKit.Docked(buttons, Dock.Right));
        head.Children.Add(GridKit.Words(GridKit.T("ct.title"), 15, GridKit.B("Ink"), FontWeights.Bold));
        root.Children.Add(head);

        _stats.Margin = new Thickness(0, 8, 0, 8);
        Grid.SetRow(_stats, 1);
        root.Children.Add(_stats);
        RenderStats();

        _adding.Margin = new Thickness(0, 0, 0, 8);
        _adding.Visibility = Visibility.Collapsed;
        Grid.SetRow(_adding, 2);
        root.Children.Add(_adding);

        UIElement filter = FilterBar();
        Grid.SetRow(filter, 3);
        root.Children.Add(filter);

        var split = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        split.ColumnDefinitions.Add(new ColumnDefinition());
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        // The list takes the remaining width, with an 8 px gap and a side panel fixed at 356 px.
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(356) });
        // The ten headers match the ten widths in Columns. The indexes 2, 3, 4, 5, 7 and 8 are the
        // same columns that Row right-aligns.
        var heads = GridKit.Heads(Columns,
            new[]
            {
                "#", GridKit.T("ct.colName"), GridKit.T("ct.colMedicines"), GridKit.T("ct.colSalts"), GridKit.T("ct.colCompanies"),
                GridKit.T("ct.colInStock"), GridKit.T("ct.colLow"), GridKit.T("ct.colQty"), GridKit.T("ct.colValue"), "",
            },
            [2, 3, 4, 5, 7, 8]);
        split.Children.Add(GridKit.ListCard(_tabs, heads, _rows, _foot));
        Grid.SetColumn(_details, 2);
        split.Children.Add(_details);
        Grid.SetRow(split, 4);
        root.Children.Add(split);
        // This first drawing has no data yet: the tabs have no counts and the panel shows the pick
        // prompt.
        RenderTabs();
        RenderDetails(null, null);
        return root;
    }

    /// <summary>The small row New category opens on: one name field, Enter saving it and Escape shutting it.</summary>
    private Border AddRow()
    {
        AutomationProperties.SetName(_newName, GridKit.T("ct.newName"));
        _newName.BorderBrush = GridKit.B("LineStrong");
        // Enter awaits AddCategory, so an empty name shows its error here. Escape only hides the
        // row and keeps the typed text.
        _newName.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter) await AddCategory();
            if (e.Key == Key.Escape) _adding.Visibility = Visibility.Collapsed;
        };
        var inner = new StackPanel { Orientation = Orientation.Horizontal };
        var label = GridKit.Words(GridKit.T("ct.add"), 13, GridKit.B("Ink"), FontWeights.SemiBold);
        label.Margin = new Thickness(0, 0, 10, 0);
        inner.Children.Add(label);
        inner.Children.Add(_newName);
        var save = GridKit.Press(GridKit.Words(GridKit.T("ct.save"), 13, Brushes.White, FontWeights.Medium),
            GridKit.B("MedStrong"), null, async () => await AddCategory(), 30, new Thickness(12, 0, 12, 0), GridKit.T("ct.save"));
        save.Margin = new Thickness(8, 0, 0, 0);
        inner.Children.Add(save);
        var cancel = GridKit.Outline("Icon.X", GridKit.T("ct.cancel"), () => _adding.Visibility = Visibility.Collapsed, 26);
        cancel.Margin = new Thickness(6, 0, 0, 0);
        inner.Children.Add(cancel);
        _addError.Margin = new Thickness(10, 0, 0, 0);
        inner.Children.Add(_addError);
        return GridKit.Card(inner, new Thickness(10, 6, 10, 6));
    }

    /// <summary>Creates the category on the server, clears the filters and picks the new one; a refusal shows beside the field.</summary>
    private async Task AddCategory()
    {
        string name = _newName.Text.Trim();
        // A name of only spaces trims to empty and is refused before any request.
        if (name.Length == 0)
        {
            _addError.Text = GridKit.T("ct.nameNeeded");
            return;
        }
        try
        {
            JsonNode data = await _api.Post("/categories",
                new JsonObject { ["name"] = name }, Guid.NewGuid().ToString()).ConfigureAwait(true);
            _adding.Visibility = Visibility.Collapsed;
            _newName.Text = "";
            _addError.Text = "";
            // The search box and status box are reset under _filling, so the status handler does
            // not load. The search timer still starts, but its Tick finds the text equal to _q and
            // returns.
            _filling = true;
            _search.Text = "";
            _status.SelectedIndex = 0;
            _filling = false;
            _q = "";
            _show = "all";
            _page = 1;
            // The new id is picked before Load, so Load keeps it if it is on the first page and
            // otherwise picks the first row. An answer without category.id leaves null, which also
            // falls back to the first row.
            _picked = (string?)data["category"]?["id"];
            await Load();
        }
        catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException)
        {
            _addError.Text = NameError(ex);
        }
    }

    /// <summary>
    /// The summary tiles: categories, medicines, to reorder, empty, and "No category", which picks the medicines without a
    /// category instead of switching the tab.
    /// </summary>
    private void RenderStats()
    {
        JsonNode? s = _data?["summary"];
        // Before the first load or after a failed read there is no summary, so each count is
        // passed as null.
        string? CountOf(string key) => s?[key] is { } n ? GridKit.Count(Js.Whole(n)) : null;
        _stats.Content = GridKit.Stats(
        [
            GridKit.Stat("Icon.FolderTree", GridKit.T("ct.categories"), CountOf("categories"), _show == "all" && _picked != "none",
                async () => { _picked = null; await SetShow("all", true); }),
            GridKit.Stat("Icon.Pill", GridKit.T("ct.medicines"), CountOf("medicines"), false),
            GridKit.Stat("Icon.TriangleAlert", GridKit.T("ct.reorder"), CountOf("reorder"), _show == "reorder",
                async () => await SetShow("reorder")),
            GridKit.Stat("Icon.CircleOff", GridKit.T("ct.empty"), CountOf("empty"), _show == "empty",
                async () => await SetShow("empty")),
            GridKit.Stat("Icon.FolderTree", GridKit.T("ct.noCategory"), CountOf("noCategory"), _picked == "none",
                async () => { _picked = "none"; RenderStats(); RenderRows(); await LoadDetails(); }),
        ]);
    }

    private UIElement FilterBar()
    {
        var grid = new Grid();
        // The search box gets three parts of the width, the status box one part, and Clear its own
        // width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid search = GridKit.SearchBox(_search, GridKit.T("ct.search"));
        search.Margin = new Thickness(0, 0, 8, 0);
        grid.Children.Add(search);
        // Items are added in TabList order, so index 0 is "all". That item reads "status: all" and
        // the others show their own label.
        foreach ((string key, string label) in TabList)
            _status.Items.Add(new ComboBoxItem
            {
                Content = key == "all"
                    ? $"{GridKit.T("ct.status")}: {GridKit.T("ct.all")}"
                    : GridKit.T(label),
                Tag = key,
            });
        _status.SelectedIndex = 0;
        _status.SelectionChanged += async (_, _) =>
        {
            if (!_filling && _status.SelectedItem is ComboBoxItem { Tag: string key }) await SetShow(key);
        };
        AutomationProperties.SetName(_status, GridKit.T("ct.status"));
        _status.ToolTip = GridKit.T("ct.status");
        _status.Margin = new Thickness(0, 0, 8, 0);
        grid.Children.Add(GridKit.At(_status, 1));
        // Clear resets search, tab and page and always reloads, even when nothing changed. It
        // leaves _picked alone, so Load keeps the pick if it is still on the page.
        grid.Children.Add(GridKit.At(GridKit.Outline("Icon.RotateCcw", GridKit.T("ct.clear"), async () =>
        {
            _filling = true;
            _search.Text = "";
            _status.SelectedIndex = 0;
            _filling = false;
            _q = "";
            _show = "all";
            _page = 1;
            await Load();
        }, 26), 2));
        return grid;
    }

    /// <summary>A different tab: its first page, the status box following along, then the same Load.</summary>
    private async Task SetShow(string show, bool always = false)
    {
        // Picking the current tab does nothing unless always is set.
        if (show == _show && !always) return;
        _show = show;
        _page = 1;
        _filling = true;
        // The status item is found by its Tag. _filling keeps this selection from calling SetShow
        // again.
        _status.SelectedItem = _status.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == show);
        _filling = false;
        await Load();
    }

    private void RenderTabs() =>
        _tabs.Content = GridKit.Tabs(TabList, _show, _data?["counts"], async k => await SetShow(k));

    /// <summary>
    /// Asks the server for the current tab, search and page; only the latest answer is drawn, and a failed read shows an empty list.
    /// </summary>
    private async Task Load()
    {
        // The number is taken before the await, so a Load started later always holds a higher one.
        int ask = ++_ask;
        JsonNode? data = await Ask("/stock/categories",
            ("show", _show), ("q", _q), ("limit", _size.ToString(CultureInfo.InvariantCulture)),
            ("offset", ((_page - 1) * _size).ToString(CultureInfo.InvariantCulture)));
        // A newer Load began while this one waited, so its answer is dropped. For example, if
        // request 4 returns after request 5 started, only request 5's answer is drawn.
        if (ask != _ask) return;
        _data = data;
        // A failed read leaves _data null and _lines empty, which draws the empty list with Total
        // at 0.
        _lines = data?["items"]?.AsArray().Select(n => n!).ToList() ?? [];
        _loaded = true;
        // keep the picked category while it is on this page, else pick the first row
        if (_picked != "none" && (_picked is null || _lines.All(l => (string?)l["id"] != _picked)))
            _picked = (string?)_lines.FirstOrDefault()?["id"];
        RenderStats();
        RenderTabs();
        RenderRows();
        RenderFoot();
        // Details load after the rows, so the side panel follows the pick settled just above.
        await LoadDetails();
    }

    private int Total
    {
        get
        {
            JsonNode? n = _data?["total"];
            // A missing total, or no data at all, counts as 0.
            return n is null ? 0 : (int)Js.Whole(n);
        }
    }

    private void RenderRows()
    {
        _rows.Children.Clear();
        // Rows have three states: placeholders before any answer, an empty message (with a hint
        // when a search is active), or the page's rows.
        if (!_loaded)
        {
            foreach (UIElement e in GridKit.Loading())
                _rows.Children.Add(e);
            return;
        }
        if (_lines.Count == 0)
        {
            _rows.Children.Add(GridKit.Empty(
                _q.Length > 0 ? GridKit.T("ct.noneSearch", ("q", _q)) : GridKit.T("ct.none"),
                _q.Length > 0 ? GridKit.T("ct.noneHint") : null));
            return;
        }
        for (int i = 0; i < _lines.Count; i++)
            _rows.Children.Add(Row(_lines[i], (_page - 1) * _size + i + 1));
    }

    private UIElement Row(JsonNode r, int n)
    {
        // A missing id becomes "", which never parses as a Guid, so that row gets a blank cell in
        // place of the menu.
        string id = (string?)r["id"] ?? "";
        string name = (string?)r["name"] ?? "";
        int cols = Columns.Length;
        long meds = GridKit.N(r["medicines"]);
        long inStock = GridKit.N(r["inStock"]);
        Grid main = GridKit.RowGrid(Columns);
        var number = GridKit.Words(n.ToString(CultureInfo.InvariantCulture), 12.5, GridKit.B("Ink2"));
        number.TextAlignment = TextAlignment.Center;
        main.Children.Add(GridKit.Cell(number, 0, 32, cols));
        var title = GridKit.Words(name, 13, GridKit.B("Ink"), FontWeights.Medium);
        title.ToolTip = name;
        main.Children.Add(GridKit.Cell(title, 1, 32, cols));
        main.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(GridKit.Count(meds), 13, meds == 0 ? GridKit.B("Ink2") : GridKit.B("Ink"))), 2, 32, cols));
        main.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(GridKit.Count(GridKit.N(r["salts"])), 13, GridKit.B("Ink2"))), 3, 32, cols));
        main.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(GridKit.Count(GridKit.N(r["companies"])), 13, GridKit.B("Ink2"))), 4, 32, cols));
        // A category with medicines but none in stock shows red and semibold. One with no
        // medicines shows a dash.
        bool gone = meds > 0 && inStock == 0;
        main.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(
                meds == 0 ? "—" : GridKit.T("co.inStockOf", ("n", GridKit.Count(inStock)), ("m", GridKit.Count(meds))), 13,
                gone ? GridKit.B("Danger") : GridKit.B("Ink"), gone ? FontWeights.SemiBold : FontWeights.Normal)),
            5, 32, cols));
        (Brush tone, FontWeight weight) = GridKit.LowOutTone(r);
        main.Children.Add(GridKit.Cell(GridKit.Words(GridKit.LowOut(r), 13, tone, weight), 6, 32, cols));
        main.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(MedicineRules.Qty((string?)r["qty"]), 13)), 7, 32, cols));
        main.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(GridKit.Value(r), 13)), 8, 32, cols));
        // Only rows with a Guid id get the menu, which acts on medicines filtered to this category
        // id and name.
        if (Guid.TryParse(id, out _))
            main.Children.Add(GridKit.MoreCell(9, 32, cols, name,
                b => ItemActions.Menu(b, ItemActions.GroupMenu(_shell, new MedicineFilter(null, null, id, name), name))));
        else
            main.Children.Add(GridKit.Cell(new TextBlock(), 9, 32, cols));
        // The row is highlighted when its id is the pick. Clicking the picked row does nothing.
        // Any other click redraws tiles and rows for the highlight and loads details, without
        // refetching the list.
        return GridKit.Line(main, id == _picked, name, async () =>
        {
            if (_picked == id) return;
            _picked = id;
            RenderStats();
            RenderRows();
            await LoadDetails();
        });
    }

    private void RenderFoot()
    {
        // For example, with Total 120, size 50, page 3 and 20 rows, this shows 101 to 120 of 120
        // over 3 pages. An empty page shows 0 to 0 and still one page.
        int first = _lines.Count == 0 ? 0 : (_page - 1) * _size + 1;
        int last = first == 0 ? 0 : first + _lines.Count - 1;
        int pages = Math.Max(1, (int)Math.Ceiling(Total / (double)_size));
        _foot.Content = GridKit.Pager(GridKit.T("ct.showing", ("from", GridKit.Count(first)), ("to", GridKit.Count(last)), ("n", GridKit.Count(Total))),
            _page, pages, _size,
            async p => { _page = p; await Load(); },
            async n => { _size = n; _page = 1; await Load(); });
    }

    /// <summary>The picked category's row on the current page, if it is there.</summary>
    private JsonNode? Picked => _lines.FirstOrDefault(l => (string?)l["id"] == _picked);

    /// <summary>
    /// Draws the picked category's panel at once, then asks for its medicines and redraws with them if no newer pick came in;
    /// "No category" asks for the medicines without one.
    /// </summary>
    private async Task LoadDetails()
    {
        JsonNode? line = _picked == "none" ? null : Picked;
        // With no usable pick, only the prompt is drawn and no medicines are requested.
        if (_picked != "none" && line is null)
        {
            RenderDetails(null, null);
            return;
        }
        // The facts are drawn at once with no medicine list, then redrawn when the medicines
        // arrive.
        RenderDetails(line, null);
        int ask = ++_askMeds;
        // Here _picked is either "none", which is sent as the categoryId for loose medicines, or
        // an id found on the page, so it is never null.
        JsonNode? data = await Ask("/stock/categories/medicines", ("categoryId", _picked!));
        // A newer pick started its own request, so this answer is dropped.
        if (ask != _askMeds) return;
        RenderDetails(line, data?["items"]?.AsArray());
    }

    /// <summary>
    /// The side panel: name and counts, stock facts and values, the medicines with stock and first expiry, advice on what needs
    /// doing, and for managers Add Medicine and Rename. "No category" shows only its count, medicines and advice; Rename is off.
    /// </summary>
    private void RenderDetails(JsonNode? r, JsonArray? meds)
    {
        bool loose = _picked == "none";
        // With a "none" pick, r is null. Every later use of r! sits behind a !loose check.
        if (r is null && !loose)
        {
            _details.Content = GridKit.Nothing("company-stock", GridKit.T("ct.pick"));
            return;
        }
        var body = new StackPanel();
        var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        string title = loose ? GridKit.T("ct.looseTitle") : (string?)r!["name"] ?? "";
        TextBlock name = GridKit.Words(title, 15, GridKit.B("Ink"), FontWeights.SemiBold);
        name.ToolTip = title;
        who.Children.Add(name);
        who.Children.Add(GridKit.Words(loose
                ? GridKit.T("ct.looseCounts", ("n", GridKit.Count(GridKit.N(_data?["summary"]?["noCategory"]))))
                : GridKit.T("ct.counts", ("n", GridKit.Count(GridKit.N(r!["medicines"]))),
                    ("s", GridKit.Count(GridKit.N(r!["salts"]))), ("c", GridKit.Count(GridKit.N(r!["companies"])))),
            12, GridKit.B("Ink2")));
        var error = GridKit.Words("", 12, GridKit.B("Danger"));
        who.Children.Add(error);
        body.Children.Add(GridKit.Banner("company-stock", who));
        if (!loose)
        {
            long totalMeds = GridKit.N(r!["medicines"]);
            long inStock = GridKit.N(r!["inStock"]);
            (Brush tone, FontWeight weight) = GridKit.LowOutTone(r!);
            var detail = new List<(string, TextBlock)>
            {
                (GridKit.T("ct.colInStock"), totalMeds == 0
                    ? GridKit.Words("—", 12.5)
                    : GridKit.Words(GridKit.T("co.inStockOf", ("n", GridKit.Count(inStock)), ("m", GridKit.Count(totalMeds))), 12.5,
                        inStock == 0 ? GridKit.B("Danger") : GridKit.B("Sales"), FontWeights.SemiBold)),
                (GridKit.T("ct.colLow"), GridKit.Words(GridKit.LowOut(r!), 12.5, tone, weight)),
                (GridKit.T("ct.colQty"), GridKit.Words(MedicineRules.Qty((string?)r!["qty"]), 12.5)),
            };
            // The cost value line appears only when the row has a valuePaise key at all. A present
            // but null value shows a dash.
            if (r is JsonObject ro && ro.ContainsKey("valuePaise"))
                detail.Add((GridKit.T("co.costValue"), GridKit.Words(r["valuePaise"] is { } v ? MedicineRules.Rupees(Js.Whole(v)) : "—", 12.5)));
            detail.Add((GridKit.T("co.saleValue"), GridKit.Words(MedicineRules.Rupees(GridKit.N(r!["saleValuePaise"])), 12.5)));
            body.Children.Add(GridKit.Facts(detail, 104));
        }

        var medsTitle = GridKit.Words(GridKit.T("ct.meds"), 12.5, GridKit.B("Ink"), FontWeights.SemiBold);
        medsTitle.Margin = new Thickness(0, 8, 0, 4);
        body.Children.Add(medsTitle);
        // Today's date comes from the current UTC time through India.Today, and each expiry is
        // shown against it.
        string today = India.Today(DateTimeOffset.UtcNow);
        // The four widths add up to 100, and index 2 is the quantity column. The medicines stay
        // null until the second drawing in LoadDetails.
        body.Children.Add(GridKit.MiniTable([38, 28, 13, 21],
            new[] { GridKit.T("ct.medName"), GridKit.T("ct.medCompany"), GridKit.T("ct.medQty"), GridKit.T("ct.medExpiry") }, [2],
            meds?.Select(n => n!).Select(m =>
            {
                TextBlock label = GridKit.Words((string?)m["label"] ?? "", 12);
                // The tooltip adds the salt after the label when one is given.
                label.ToolTip = (string?)m["salt"] is { } salt ? $"{label.Text} · {salt}" : label.Text;
                return new FrameworkElement[]
                {
                    label,
                    GridKit.Words((string?)m["brand"] ?? "—", 12, GridKit.B("Ink2")),
                    GridKit.StockText((string?)m["qty"], (string?)m["status"]),
                    GridKit.ExpiryText((string?)m["firstBatch"]?["expiry"], today),
                };
            })));

        // The advice is chosen in order: loose; then low plus out above zero, for example 3 low
        // and 2 out gives 5 to reorder; then no medicines; then fine.
        long attention = loose ? 0 : GridKit.N(r!["low"]) + GridKit.N(r!["out"]);
        bool thin = !loose && GridKit.N(r!["medicines"]) == 0;
        body.Children.Add(loose
            ? GridKit.Advice(GridKit.T("ct.adviceLoose"), "amber")
            : attention > 0
                ? GridKit.Advice(GridKit.T("ct.adviceReorder", ("n", GridKit.Count(attention))), "orange")
                : thin
                    ? GridKit.Advice(GridKit.T("ct.adviceEmpty"), "amber")
                    : GridKit.Advice(GridKit.T("ct.adviceFine"), "green"));

        // Without product.manage, the panel gets no tiles, and null is passed.
        UniformGrid? tiles = null;
        if (Can("product.manage"))
        {
            tiles = new UniformGrid { Columns = 2 };
            tiles.Children.Add(GridKit.Tile("Icon.Plus", GridKit.T("co.addMedicine"), () => _shell.Navigate("/medicines/new")));
            // Rename captures this drawing's name line, error line and row, so it edits the panel
            // currently shown. It is disabled for "No category", so r! is never reached there.
            UIElement rename = GridKit.Tile("Icon.Pencil", GridKit.T("ct.rename"), () => StartRename(who, name, error, r!));
            rename.IsEnabled = !loose;
            tiles.Children.Add(rename);
        }
        _details.Content = GridKit.SidePanel(GridKit.T("ct.details"), body, tiles, _details);
    }

    /// <summary>Turns the name line into a box with Save; saving renames on the server and reloads, a refusal shows below.</summary>
    private void StartRename(StackPanel who, TextBlock name, TextBlock error, JsonNode r)
    {
        var box = new TextBox
        {
            Text = (string?)r["name"] ?? "",
            Height = 28,
            FontSize = 13,
            MaxLength = 60,
            VerticalContentAlignment = VerticalAlignment.Center,
            BorderBrush = GridKit.B("LineStrong"),
        };
        AutomationProperties.SetName(box, GridKit.T("ct.rename"));
        box.KeyDown += async (_, e) => { if (e.Key == Key.Enter) await Rename(); };
        var save = GridKit.Press(GridKit.Words(GridKit.T("ct.save"), 12.5, Brushes.White, FontWeights.Medium),
            GridKit.B("MedStrong"), null, async () => await Rename(), 28, new Thickness(10, 0, 10, 0), GridKit.T("ct.save"), 6);
        var line = new DockPanel();
        line.Children.Add(GridKit.Docked(save, Dock.Right, new Thickness(4, 0, 0, 0)));
        line.Children.Add(box);
        // If the name line was already swapped for an editor by an earlier click, it is no longer
        // found and the click does nothing.
        int at = who.Children.IndexOf(name);
        if (at < 0) return;
        who.Children.RemoveAt(at);
        who.Children.Insert(at, line);
        box.Focus();
        box.SelectAll();

        async Task Rename()
        {
            string text = box.Text.Trim();
            if (text.Length == 0)
            {
                error.Text = GridKit.T("ct.nameNeeded");
                return;
            }
            try
            {
                // The id comes from the row captured when the panel was drawn.
                await _api.Patch($"/categories/{(string?)r["id"]}", new JsonObject { ["name"] = text }).ConfigureAwait(true);
                await Load();
            }
            catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException)
            {
                error.Text = NameError(ex);
            }
        }
    }

    /// <summary>
    /// Ten widths shared by the headers and every row: a fixed 34 px number column, eight star
    /// columns, and a fixed 32 px menu column. Cell indexes 0 to 9 in Row refer to these positions.
    /// </summary>
    private static readonly GridLength[] Columns =
    [
        new GridLength(34), new GridLength(19, GridUnitType.Star), new GridLength(12, GridUnitType.Star),
        new GridLength(8, GridUnitType.Star), new GridLength(13, GridUnitType.Star), new GridLength(10, GridUnitType.Star),
        new GridLength(13, GridUnitType.Star), new GridLength(9, GridUnitType.Star), new GridLength(13, GridUnitType.Star),
        new GridLength(32),
    ];
}
