/*
 * A WPF control for label printing. The user searches stock, picks medicine lines, sets a batch
 * and a copy count for each, chooses which fields show, previews the first label and prints one
 * fixed page per label copy. Each keystroke restarts a 200 ms timer, and its tick runs Find, which
 * fills the match list. Add appends a Pick and then fetches that variant's batches. Render
 * rebuilds the stats, rows and preview from the shared _picks, _show, _shop and size selection,
 * and Print turns the same state into pages through Document and Face.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using ZenroZo.Application;
using ZenroZo.Desktop.Shell;
using ZenroZo.Desktop.Ui;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text.Json.Nodes;

namespace ZenroZo.Desktop.Items;

/// <summary>
/// Labels view — <see cref="LabelsView"/> — find medicines by name or code, set how
/// many labels each gets, choose what prints on them, and send the labels to the
/// printer. Batch and expiry are optional and chosen per line.
/// </summary>
public sealed class LabelsView : UserControl
{
    // '#' · name · batch · code · MRP · qty · remove
    private static readonly GridLength[] Columns =
    [
        new(34), new(30, GridUnitType.Star), new(25, GridUnitType.Star),
        new(20, GridUnitType.Star), new(12, GridUnitType.Star),
        new(13, GridUnitType.Star), new(36),
    ];

    /// <summary>
    /// One picked stock line. Batches stays null until Add's fetch finishes, and Batch indexes into
    /// it, with -1 meaning no batch.
    /// </summary>
    private sealed class Pick
    {
        public required JsonNode Line { get; init; }
        /// <summary>
        /// A missing variantId reads as an empty string. Add's duplicate check compares these
        /// values, so a second line without an id counts as already picked.
        /// </summary>
        public string VariantId => (string?)Line["variantId"] ?? "";

        public List<JsonNode>? Batches { get; set; }
        /// <summary>
        /// The row's batch combo stores this value shifted by one, because its first entry is "no
        /// batch" with tag -1.
        /// </summary>
        public int Batch { get; set; } = -1;
        /// <summary>
        /// Copies of this label to print. The row's text box keeps it in 0–999 and falls back to 0.
        /// </summary>
        public int Count { get; set; } = 1;

        /// <summary>
        /// A batch is used only when the index falls inside the fetched list. A -1 index or a null
        /// list yields a face with no batch number or expiry.
        /// </summary>
        public LabelFace Face()
        {
            // Index 0 picks the first fetched batch, and -1 or an index past the end gives null,
            // so batchNo and expiry below read as null.
            JsonNode? batch = Batch >= 0 && Batches is { } b && Batch < b.Count ? b[Batch] : null;
            // MRP stays null when mrpPaise is absent, which lets Face skip the MRP line, while the
            // sale price always has a value.
            return new LabelFace((string?)Line["label"] ?? "",
                LabelRules.LabelCode((string?)Line["barcode"], (string?)Line["sku"]),
                Line["mrpPaise"] is { } mrp ? Js.Whole(mrp) : null,
                GridKit.N(Line["salePricePaise"]),
                (string?)batch?["batchNo"],
                (string?)batch?["expiry"],
                (string?)Line["rack"]);
        }
    }

    private readonly ShellView _shell;
    private readonly ShopServer _api;
    /// <summary>
    /// Debounce timer: a search runs only once typing has paused for 200 ms.
    /// </summary>
    private readonly DispatcherTimer _finding = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly TextBox _find = new();
    /// <summary>
    /// Hidden until Find has at least one match to show.
    /// </summary>
    private readonly ListBox _matches = new() { MaxHeight = 240, FontSize = 13, Visibility = Visibility.Collapsed };
    private readonly ContentControl _stats = new() { Focusable = false };
    private readonly StackPanel _rows = new();
    private readonly ComboBox _size = new() { Height = 26, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ContentControl _preview = new() { Focusable = false };
    /// <summary>
    /// Status line shown after a print is sent, and hidden again by the next Add.
    /// </summary>
    private readonly TextBlock _sent = GridKit.Words("", 12.5,
        GridKit.B("Sales"), System.Windows.FontWeights.Medium);
    private readonly List<Pick> _picks = [];
    /// <summary>
    /// Record of field toggles. Checkboxes read their start state from it through Shows, and each
    /// click replaces it with a modified copy.
    /// </summary>
    private LabelShow _show = new(false, true, true, false, false);
    /// <summary>
    /// Stays empty when the shell has no shop info, and Face then leaves out the shop line.
    /// </summary>
    private string _shop = "";

    public LabelsView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        _shop = shell.Info?.ShopName ?? "";
        // Build must run before Render, because Render writes into _stats, _rows and _preview and
        // reads the size combo that Setup fills.
        Content = Build();
        // The timer stops before searching, so one pause in typing gives one search, and the next
        // keystroke starts it again.
        _finding.Tick += async (_, _) => { _finding.Stop(); await Find(); };
        // Stops a pending search from firing after the view leaves the visual tree.
        Unloaded += (_, _) => _finding.Stop();
        Render();
    }

    // ── label size ──────────────────────────────────────────────────────

    private (double W, double H) Size
    {
        get
        {
            // Matches the selected item's Tag against the size names in LabelRules.Sizes. With
            // nothing selected or no match, the default tuple has a null name and the size falls
            // back to 38 × 25 mm.
            var (size, w, h) = LabelRules.Sizes.FirstOrDefault(
                s => s.Name == (_size.SelectedItem as ComboBoxItem)?.Tag as string);
            return size is null ? (38, 25) : (w, h);
        }
    }

    // ── layout ──────────────────────────────────────────────────────────

    private UIElement Build()
    {
        // Rows: header, stats, search with matches, and a star row that takes the rest of the
        // height for the list and setup panel.
        var page = new Grid { Margin = new Thickness(12, 10, 12, 12) };
        foreach (var h in new[] {
            GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            page.RowDefinitions.Add(new RowDefinition { Height = h });
        // Sets the inherited text colour once, so child text blocks need not set it.
        System.Windows.Documents.TextElement.SetForeground(page, GridKit.B("Ink"));

        var head = new DockPanel();
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Clears every pick at once, with no confirmation, then redraws.
        actions.Children.Add(GridKit.Outline("Icon.Trash2", GridKit.T("bc.clearAll"), () =>
        { _picks.Clear(); Render(); }, 28));
        var print = GridKit.Primary("Icon.Printer", GridKit.T("bc.print"), Print);
        print.Margin = new Thickness(8, 0, 0, 0);
        actions.Children.Add(print);
        head.Children.Add(GridKit.Docked(actions, Dock.Right));
        head.Children.Add(GridKit.Words(GridKit.T("bc.title"), 15,
            GridKit.B("Ink"), System.Windows.FontWeights.Bold));
        page.Children.Add(head);

        _stats.Margin = new Thickness(0, 8, 0, 8);
        Grid.SetRow(_stats, 1);
        page.Children.Add(_stats);

        var find = GridKit.SearchBox(_find, GridKit.T("bc.find"));
        // Every edit restarts the timer, so earlier pending ticks never fire.
        _find.TextChanged += (_, _) => { _finding.Stop(); _finding.Start(); };
        _find.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Enter searches at once, stopping the timer so the same text is not searched
                // twice, then adds the top match. If Find returned early because the text changed
                // meanwhile, the list still holds the previous results.
                _finding.Stop(); await Find();
                if (_matches.Items.Count > 0)
                    await Add((JsonNode)((ListBoxItem)_matches.Items[0]).Tag!);
            }
            // Down arrow moves keyboard focus into the list, so arrows and Enter then act on the
            // matches.
            if (e.Key == Key.Down && _matches.Items.Count > 0)
            {
                _matches.SelectedIndex = 0;
                (_matches.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
            }
        };
        AutomationProperties.SetName(_matches, "Matches");
        _matches.MouseLeftButtonUp += async (_, _) =>
        {
            // A click adds whichever match it selected. The pattern ignores clicks that leave no
            // item selected.
            if (_matches.SelectedItem is ListBoxItem { Tag: JsonNode node }) await Add(node);
        };
        _matches.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter && _matches.SelectedItem is ListBoxItem { Tag: JsonNode node })
                await Add(node);
        };

        var choice = new StackPanel();
        choice.Children.Add(find);
        choice.Children.Add(_matches);
        Grid.SetRow(choice, 2);
        page.Children.Add(choice);

        // List and settings share the row — the setup stays in view however long
        // the picked list grows.
        var split = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        // Three columns: the picked list takes the free width, then an 8-unit gap, then a fixed
        // 356-unit setup panel.
        split.ColumnDefinitions.Add(new ColumnDefinition());
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(356) });
        var heads = GridKit.Heads(Columns,
            ["#", GridKit.T("bc.colMedicine"), GridKit.T("bc.colBatch"), GridKit.T("bc.colCode"),
                GridKit.T("bc.colMrp"), GridKit.T("bc.colCount"), ""], [4, 5]);
        var table = new DockPanel();
        table.Children.Add(GridKit.Docked(new Border
            {
                Child = heads, Background = GridKit.Hex("#e4ebea"),
                BorderBrush = GridKit.B("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
            }, Dock.Top));
        table.Children.Add(new ScrollViewer
            { Focusable = false, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _rows });
        split.Children.Add(GridKit.Card(table));
        var side = new ContentControl { Focusable = false };
        Grid.SetColumn(side, 2);
        split.Children.Add(side);
        Grid.SetRow(split, 3);
        page.Children.Add(split);
        // The side host is passed into Setup as its room argument before being given the panel as
        // content.
        side.Content = Setup(side);
        return page;
    }

    private Border Setup(FrameworkElement room)
    {
        var body = new StackPanel();
        body.Children.Add(GridKit.Words(GridKit.T("bc.size"), 12,
            GridKit.B("Ink2"), System.Windows.FontWeights.Medium));
        // One combo entry per defined size, showing millimetres and tagged with the size name that
        // the Size property matches on.
        foreach (var (size, wMm, hMm) in LabelRules.Sizes)
            _size.Items.Add(new ComboBoxItem { Content = $"{wMm} × {hMm} mm", Tag = size });
        // The first size is selected before the change handler is attached, so building the panel
        // does not trigger a Render.
        _size.SelectedIndex = 0;
        AutomationProperties.SetName(_size, GridKit.T("bc.size"));
        _size.SelectionChanged += (_, _) => Render();
        _size.Margin = new Thickness(0, 2, 0, 8);
        body.Children.Add(_size);

        body.Children.Add(GridKit.Words(GridKit.T("bc.show"), 12,
            GridKit.B("Ink2"), System.Windows.FontWeights.Medium));
        var show = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2, Margin = new Thickness(0, 2, 0, 8) };
        // Each key names one LabelShow field. The click handler and Shows both send any unmatched
        // key to Shop.
        foreach (var (key, label) in new[]
        {
            ("mrp", "bc.showMrp"), ("batch", "bc.showBatch"), ("sale", "bc.showSale"),
            ("rack", "bc.showRack"), ("shop", "bc.showShop"),
        })
        {
            var box = new CheckBox
            {
                Content = GridKit.T(label), FontSize = 12.5, Margin = new Thickness(0, 2, 0, 2),
                IsChecked = Shows(key),
            };
            box.Click += (_, _) =>
            {
                bool on = box.IsChecked == true;
                // The record is replaced by a with-copy rather than changed in place, then
                // everything is redrawn so the preview reflects the toggle.
                _show = key switch
                {
                    "mrp" => _show with { Mrp = on },
                    "batch" => _show with { Batch = on },
                    "sale" => _show with { Sale = on },
                    "rack" => _show with { Rack = on },
                    _ => _show with { Shop = on },
                };
                Render();
            };
            show.Children.Add(box);
        }
        body.Children.Add(show);

        body.Children.Add(GridKit.Words(GridKit.T("bc.preview"), 12,
            GridKit.B("Ink2"), System.Windows.FontWeights.Medium));
        body.Children.Add(new Border
        {
            Background = GridKit.B("Sunken"), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12), Margin = new Thickness(0, 2, 0, 0),
            Child = _preview,
        });
        _sent.Margin = new Thickness(0, 8, 0, 0);
        _sent.Visibility = Visibility.Collapsed;
        body.Children.Add(_sent);
        body.Children.Add(GridKit.Advice(GridKit.T("bc.tip"), "amber"));

        var print = GridKit.Primary("Icon.Printer", GridKit.T("bc.print"), Print);
        ((FrameworkElement)((Border)print.Content).Child).HorizontalAlignment = HorizontalAlignment.Center;
        print.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        return GridKit.SidePanel(GridKit.T("bc.setup"), body, print, room);
    }

    /// <summary>
    /// Start state for each checkbox, using the same key mapping as the click handler.
    /// </summary>
    private bool Shows(string key) => key switch
    {
        "mrp" => _show.Mrp, "batch" => _show.Batch, "sale" => _show.Sale,
        "rack" => _show.Rack, _ => _show.Shop,
    };

    // ── searching and picking ───────────────────────────────────────────

    private async Task<JsonNode?> Ask(string rest, params (string, string)[] query)
    {
        // Server errors, HTTP failures and cancellations or timeouts all become null, which
        // callers treat as no data. Any other exception still propagates.
        try { return await _api.Get(rest, query); }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException)
        { return null; }
    }

    private async Task Find()
    {
        string word = _find.Text.Trim();
        // Fewer than two characters clears and hides the list without calling the server.
        if (word.Length < 2) { _matches.Items.Clear(); _matches.Visibility = Visibility.Collapsed; return; }
        // Asks /stock for at most eight matches to the trimmed text.
        var body = await Ask("/stock", ("q", word), ("limit", "8"));
        // If the text changed while the request was in flight, this response is dropped, so a slow
        // older result cannot replace a newer one.
        if (word != _find.Text.Trim()) return;
        _matches.Items.Clear();
        // A failed call or a body without items gives an empty array, and the list is then hidden.
        var items = body?["items"]?.AsArray() ?? new JsonArray();
        foreach (var node in items)
        {
            var line = new DockPanel();
            // Right-docked children stack from the edge inward in the order added: MRP sits
            // rightmost, the code to its left, and the name fills what remains.
            line.Children.Add(GridKit.Docked(GridKit.Words(
                    node["mrpPaise"] is { } m ? MedicineRules.Rupees(Js.Whole(m)) : "—", 12.5), Dock.Right,
                new Thickness(12, 0, 0, 0)));
            line.Children.Add(GridKit.Docked(GridKit.Words(
                    LabelRules.LabelCode((string?)node["barcode"], (string?)node["sku"]) ?? "—",
                    12.5, GridKit.B("Ink2")), Dock.Right, new Thickness(12, 0, 0, 0)));
            line.Children.Add(GridKit.Words((string?)node["label"] ?? "", 13));
            _matches.Items.Add(new ListBoxItem
                { Content = line, Tag = node, HorizontalContentAlignment = HorizontalAlignment.Stretch });
        }
        _matches.Visibility = _matches.Items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Public entry for adding a stock line. It clears the search, hides the match list and the
    /// print status, and ignores a variant that is already picked.
    /// </summary>
    public async Task Add(JsonNode line)
    {
        _find.Text = "";
        _matches.Visibility = _sent.Visibility = Visibility.Collapsed;
        string id = (string?)line["variantId"] ?? "";
        if (_picks.Any(p => p.VariantId == id)) return;
        var pick = new Pick { Line = line };
        // The pick is added and drawn before the batch fetch so it appears at once.
        _picks.Add(pick);
        Render();                       // the batch list replaces once it arrives
        // Fetches the variant's batches. A failed call leaves an empty list, so the pick keeps
        // batch -1.
        var body = await Ask($"/stock/variants/{id}");
        pick.Batches = body?["batches"]?.AsArray()
            .Select(n => n!).ToList() ?? [];
        // Defaults to the first batch when any exist. The row combo then shows index 1.
        pick.Batch = pick.Batches.Count > 0 ? 0 : -1;
        Render();
    }

    // ── rendering ───────────────────────────────────────────────────────

    private List<LabelFace> Labels => LabelRules.Expand(
        _picks.Select(p => (p.Face(), p.Count)));

    /// <summary>
    /// Rebuilds the stats, every row and the preview from current state. Each row's controls are
    /// recreated, so a control that triggers this is itself replaced.
    /// </summary>
    private void Render()
    {
        // Resolves the chosen size once for the size stat and the preview.
        var (w, h) = Size;
        var labels = Labels;

        _stats.Content = GridKit.Stats([
            GridKit.Stat("Icon.Tags", GridKit.T("bc.medicines"), GridKit.Count(_picks.Count)),
            GridKit.Stat("Icon.Barcode", GridKit.T("bc.labels"), GridKit.Count(labels.Count)),
            GridKit.Stat("Icon.TriangleAlert", GridKit.T("bc.noCode"),
                GridKit.Count(_picks.Count(p => p.Face().Code is null))),
            GridKit.Stat("Icon.Ruler", GridKit.T("bc.size"), $"{w} × {h} mm")]);

        _rows.Children.Clear();
        // Shows the empty placeholder instead of rows when nothing is picked.
        if (_picks.Count == 0) _rows.Children.Add(GridKit.Empty(GridKit.T("bc.none")));
        // Row numbers start at 1.
        for (int i = 0; i < _picks.Count; i++) _rows.Children.Add(Row(_picks[i], i + 1));

        // Scaled up for the screen — the printed page is the label itself, at size.
        _preview.Content = labels.Count > 0
            ? new Viewbox { Width = LabelRules.Dip(w) * 1.6, Height = LabelRules.Dip(h) * 1.6,
                HorizontalAlignment = HorizontalAlignment.Center,
                Child = new Border
                {
                    Background = System.Windows.Media.Brushes.White,
                    Child = Face(labels[0], w, h, _show, _shop),
                    Effect = new DropShadowEffect { BlurRadius = 3, ShadowDepth = 1, Opacity = 0.2 },
                },
            }
            : GridKit.Words(GridKit.T("bc.nothing"), 12.5, GridKit.B("Ink2"));
    }

    /// <summary>
    /// Builds one table row, wiring the batch combo, count box and remove button straight to this
    /// Pick. The column constants follow the order of Columns.
    /// </summary>
    private UIElement Row(Pick p, int n)
    {
        const int numberAt = 0, nameAt = 1, batchAt = 2, codeAt = 3, mrpAt = 4, countAt = 5, removeAt = 6;
        int cols = Columns.Length;
        var grid = GridKit.RowGrid(Columns);
        var num = GridKit.Words(n.ToString(System.Globalization.CultureInfo.InvariantCulture),
            12.5, GridKit.B("Ink2"));
        num.TextAlignment = TextAlignment.Center;
        grid.Children.Add(GridKit.Cell(num, numberAt, 34, cols, 7));
        grid.Children.Add(GridKit.Cell(GridKit.Words((string?)p.Line["label"] ?? "", 13,
            GridKit.B("Ink"), System.Windows.FontWeights.Medium), nameAt, 34, cols, 7));

        var batch = new ComboBox { Height = 26, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center };
        // Entry 0 is "no batch" with tag -1, then each batch with its list index as tag, so the
        // selected index is Batch + 1: Batch 0 selects entry 1, and -1 selects entry 0.
        batch.Items.Add(new ComboBoxItem { Content = GridKit.T("bc.noBatch"), Tag = -1 });
        for (int i = 0; i < (p.Batches?.Count ?? 0); i++)
        {
            var node = p.Batches![i];
            batch.Items.Add(new ComboBoxItem
            {
                Content = $"{(string?)node["batchNo"] ?? "—"}"
                    + (node["expiry"] is { } e ? $" · {LabelRules.ExpiryShort((string)e!)}" : ""),
                Tag = i,
            });
        }
        batch.SelectedIndex = p.Batch + 1;
        AutomationProperties.SetName(batch, GridKit.T("bc.colBatch") + ": " + (string?)p.Line["label"]);
        // Stores the chosen tag and redraws, which replaces this combo with a fresh one.
        batch.SelectionChanged += (_, _) =>
        {
            if (batch.SelectedItem is ComboBoxItem { Tag: int chosen }) p.Batch = chosen;
            Render();
        };
        var batchCell = GridKit.Cell(batch, batchAt, 34, cols, 7);
        batchCell.Padding = new Thickness(4, 0, 4, 0);
        grid.Children.Add(batchCell);

        // A line with no code shows the hint in the danger colour, and the tooltip repeats the
        // text in case it is trimmed.
        var code = p.Face().Code;
        var codeCell = GridKit.Words(code ?? GridKit.T("bc.noCodeHint"), 12.5,
            code is null ? GridKit.B("Danger") : GridKit.B("Ink"));
        codeCell.ToolTip = codeCell.Text;
        grid.Children.Add(GridKit.Cell(codeCell, codeAt, 34, cols, 7));
        grid.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(
                p.Line["mrpPaise"] is { } mrp ? MedicineRules.Rupees(Js.Whole(mrp)) : "—", 13)), mrpAt, 34, cols, 7));

        var count = new TextBox
        {
            Text = p.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Height = 26, FontSize = 13, TextAlignment = TextAlignment.Right,
            VerticalContentAlignment = VerticalAlignment.Center,
            BorderBrush = GridKit.B("LineStrong"),
        };
        AutomationProperties.SetName(count, GridKit.T("bc.colCount") + ": " + (string?)p.Line["label"]);
        // A full Render waits until the box loses focus. While typing, only the stats update, so
        // the box being edited is not rebuilt under the cursor.
        count.LostFocus += (_, _) => Render();
        count.TextChanged += (_, _) =>
        {
            // Keeps only ASCII digits, so "12a" gives 12, "5000" clamps to 999, and empty text or
            // too many digits to parse as an int gives 0. The box text is not rewritten until the
            // next Render rebuilds the row.
            string digits = new(count.Text.Where(char.IsAsciiDigit).ToArray());
            p.Count = int.TryParse(digits, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out int typed)
                ? Math.Clamp(typed, 0, 999) : 0;
            RenderNumbers();
        };
        var countCell = GridKit.Cell(count, countAt, 34, cols, 7);
        countCell.Padding = new Thickness(4, 0, 4, 0);
        grid.Children.Add(countCell);

        // Removes this pick by reference and redraws. The accessible name includes the medicine
        // label.
        var remove = GridKit.Press(
            new Icon { Data = (System.Windows.Media.Geometry)FindResource("Icon.X"), Size = 15,
                Foreground = GridKit.B("Ink2") },
            System.Windows.Media.Brushes.Transparent, null, () => { _picks.Remove(p); Render(); },
            24, new Thickness(4, 0, 4, 0),
            GridKit.T("bc.remove") + ": " + (string?)p.Line["label"], 4);
        remove.HorizontalAlignment = HorizontalAlignment.Center;
        var removeCell = GridKit.Cell(remove, removeAt, 34, cols, 7);
        removeCell.Padding = new Thickness(0);
        grid.Children.Add(removeCell);

        return new Border
        {
            Child = grid, BorderBrush = GridKit.GridLine,
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
    }

    /// <summary>
    /// Refreshes only the stat cards, using the same four stats as Render. The preview and rows
    /// stay as they are until the next full Render.
    /// </summary>
    private void RenderNumbers()
    {
        var (w, h) = Size;
        _stats.Content = GridKit.Stats([
            GridKit.Stat("Icon.Tags", GridKit.T("bc.medicines"), GridKit.Count(_picks.Count)),
            GridKit.Stat("Icon.Barcode", GridKit.T("bc.labels"), GridKit.Count(Labels.Count)),
            GridKit.Stat("Icon.TriangleAlert", GridKit.T("bc.noCode"),
                GridKit.Count(_picks.Count(p => p.Face().Code is null))),
            GridKit.Stat("Icon.Ruler", GridKit.T("bc.size"), $"{w} × {h} mm")]);
    }

    // ── the page that goes to the printer ───────────────────────────────

    /// <summary>
    /// One tag, sized from its millimetres — the only way the printed height lands
    /// on the right tag is the number itself. The bars come from
    /// <see cref="Barcode"/>; the code also prints as text beneath them.
    /// </summary>
    public static FrameworkElement Face(LabelFace l, double wMm, double hMm, LabelShow show, string shop)
    {
        // Labels 25 mm tall or shorter use smaller text and a shorter barcode. Sizes are given in
        // millimetres and converted with Dip.
        bool small = hMm <= 25;
        double fontSize = LabelRules.Dip(small ? 2.3 : 2.8);
        // Top items stack downward in the order added: shop, name, bars, code text. Bottom items
        // stack upward: the foot sits lowest and the batch line above it. With LastChildFill off,
        // nothing stretches into the gap between them.
        var dock = new DockPanel { LastChildFill = false };
        void Top(UIElement f) { DockPanel.SetDock(f, Dock.Top); dock.Children.Add(f); }
        void Bottom(UIElement f) { DockPanel.SetDock(f, Dock.Bottom); dock.Children.Add(f); }

        if (show.Shop && shop.Length > 0)
            Top(Words(shop, fontSize * 0.85, System.Windows.FontWeights.SemiBold, TextAlignment.Center));
        Top(Words(l.Name, fontSize, System.Windows.FontWeights.Bold));

        // Bars are drawn only when Barcode.BarsFor returns a pattern. The code text below is
        // printed whenever a code exists.
        if (l.Code is { } code && Barcode.BarsFor(code) is { } bars)
        {
            var data = new GeometryGroup();
            // Each '1' in the pattern becomes a one-unit bar, ten units tall. Width 1.02 makes
            // neighbouring bars overlap slightly, so runs of ones scale into solid blocks.
            for (int i = 0; i < bars.Bits.Length; i++)
                if (bars.Bits[i] == '1')
                    data.Children.Add(new RectangleGeometry(new Rect(i, 0, 1.02, 10)));
            // The frozen geometry cannot be changed after this point, and WPF can render it
            // without tracking changes.
            data.Freeze();
            var mark = new System.Windows.Shapes.Path
                { Data = data, Fill = System.Windows.Media.Brushes.Black };
            // Fill stretches the canvas, one unit per module, to the label's inner width and a
            // fixed 7 or 11 mm height.
            var barcode = new Viewbox
            {
                Stretch = Stretch.Fill,
                Height = LabelRules.Dip(small ? 7 : 11), Margin = new Thickness(0, LabelRules.Dip(0.6), 0, 0),
                Child = new Canvas { Width = bars.Bits.Length, Height = 10, Children = { mark } },
            };
            AutomationProperties.SetName(barcode, code);
            Top(barcode);
        }

        if (l.Code is { } shownCode)
            Top(Words(shownCode, fontSize * 0.85, align: TextAlignment.Center));

        // Foot: the rack on the left, sale and MRP stacked on the right.
        var foot = new DockPanel();
        var prices = new StackPanel();
        if (show.Sale)
            prices.Children.Add(Words(GridKit.T("bc.sale", ("p", MedicineRules.Rupees(l.SalePricePaise))),
                fontSize, align: TextAlignment.Right));
        if (show.Mrp && l.MrpPaise is { } mrp)
            prices.Children.Add(Words(GridKit.T("bc.mrp", ("p", MedicineRules.Rupees(mrp))), fontSize,
                System.Windows.FontWeights.Bold, TextAlignment.Right));
        // Prices dock right, stacked sale then MRP, and the rack text takes the remaining width on
        // the left.
        DockPanel.SetDock(prices, Dock.Right);
        foot.Children.Add(prices);
        // The rack text is empty when the toggle is off or the line has no rack, but the block is
        // still added so the foot keeps its layout.
        var txt = show.Rack ? l.Rack is { } r ? GridKit.T("bc.rack", ("r", r)) : ""
                    : "";
        var text = Words(txt, fontSize, align: TextAlignment.Left);
        text.VerticalAlignment = VerticalAlignment.Bottom;
        foot.Children.Add(text);
        Bottom(foot);

        // The batch line appears only when the toggle is on and a batch number or expiry exists.
        // The present parts are joined with a space.
        if (show.Batch && (l.BatchNo is { } || l.Expiry is { }))
        {
            string run = string.Join(" ",
                new[]
                {
                    l.BatchNo is { } b ? GridKit.T("bc.batch", ("b", b)) : null,
                    l.Expiry is { } e ? GridKit.T("bc.exp", ("e", LabelRules.ExpiryShort(e))) : null,
                }.Where(x => x is not null));
            Bottom(Words(run, fontSize, align: TextAlignment.Left));
        }

        // Sized to the exact label in millimetres and clipped, so text or bars that overflow are
        // cut off instead of spilling past the label. Padding is 1.5 mm at the sides and 1.2 mm
        // top and bottom.
        return new Border
        {
            Width = LabelRules.Dip(wMm), Height = LabelRules.Dip(hMm),
            Background = System.Windows.Media.Brushes.White, ClipToBounds = true,
            Padding = new Thickness(LabelRules.Dip(1.5), LabelRules.Dip(1.2), LabelRules.Dip(1.5), LabelRules.Dip(1.2)),
            Child = dock,
        };
    }

    /// <summary>
    /// One page per label copy, in the listed order.
    /// </summary>
    public FixedDocument Document()
    {
        var (w, h) = Size;
        var doc = new FixedDocument();
        // The paginator page size and each FixedPage both equal the label size, so every page is
        // exactly one label.
        doc.DocumentPaginator.PageSize = new System.Windows.Size(LabelRules.Dip(w), LabelRules.Dip(h));
        // Adds one page for each entry of Labels, in the order the list returns them.
        foreach (var face in Labels)
        {
            var page = new FixedPage { Width = LabelRules.Dip(w), Height = LabelRules.Dip(h),
                Background = System.Windows.Media.Brushes.White };
            page.Children.Add(Face(face, w, h, _show, _shop));
            doc.Pages.Add(new PageContent { Child = page });
        }
        return doc;
    }

    private void Print()
    {
        // Nothing happens when there are no labels, and the dialog does not open.
        int n = Labels.Count;
        if (n == 0) return;
        var dialog = new PrintDialog { };
        // Cancelling the dialog prints nothing and leaves the status line unchanged.
        if (dialog.ShowDialog() != true) return;
        dialog.PrintDocument(Document().DocumentPaginator, GridKit.T("bc.title"));
        // Reports the count computed before printing. It is shown once the document has been
        // handed to PrintDocument.
        _sent.Text = GridKit.T("bc.printing", ("n", GridKit.Count(n)));
        _sent.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Black text with ellipsis trimming. Block line height fixes each line at 1.15 × size, so
    /// spacing does not depend on the font's own metrics when measured in millimetres.
    /// </summary>
    internal static TextBlock Words(string s, double size, FontWeight? weight = null,
        TextAlignment align = TextAlignment.Left) => new()
        {
            Text = s, FontSize = size, FontWeight = weight ?? System.Windows.FontWeights.Normal,
            Foreground = System.Windows.Media.Brushes.Black,
            TextAlignment = align, TextTrimming = TextTrimming.CharacterEllipsis,
            LineHeight = size * 1.15, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        };
}
