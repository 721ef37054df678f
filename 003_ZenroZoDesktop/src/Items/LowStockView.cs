/*
 * Shows the stock lines the server reports under "/stock/low", filtered by a show key, search
 * text, brand, category and supplier, and paged by limit and offset. Typing (debounced), the combo
 * boxes, stat cards, tabs, the clear button, page buttons and page size all end in Load. Load
 * numbers each request so that only the newest answer redraws the stats, tabs, headings, rows,
 * footer and detail pane. The same response supplies the filter option lists, which FillFilters
 * rebuilds while _filling mutes the boxes' handlers, and the summary's order value, whose presence
 * turns on the rate column. The selection is kept as a variant id, and the export and order list
 * fetch every offset of the same query.
 */
using System.Globalization;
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
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;

namespace ZenroZo.Desktop.Items;

// The low-stock report: what is low or out, with the quantity to order, how
// long the stock lasts and the last supplier and rate, and the purchase list
// the same query fills.
public sealed class LowStockView : UserControl
{
    /// <summary>
    /// Each key is sent as the "show" query value and each label is a text key. The order here sets
    /// the status box's item order, so index 0 is "all", which the clear button depends on when it
    /// resets the box.
    /// </summary>
    private static readonly (string Key, string Label)[] Tabs = new[]
    {
        ("all", "ls.tabAll"), ("low", "ls.tabLow"), ("out", "ls.tabOut"),
    };

    // The screen's grid and the caption above it, count for count.
    private GridLength[] Columns => _cost
        ? new[] { new GridLength(36), new GridLength(24, GridUnitType.Star),
            new GridLength(12, GridUnitType.Star), new GridLength(8, GridUnitType.Star),
            new GridLength(8, GridUnitType.Star), new GridLength(8, GridUnitType.Star),
            new GridLength(9, GridUnitType.Star), new GridLength(17, GridUnitType.Star),
            new GridLength(10, GridUnitType.Star), new GridLength(32) }
        : new[] { new GridLength(36), new GridLength(28, GridUnitType.Star),
            new GridLength(13, GridUnitType.Star), new GridLength(8, GridUnitType.Star),
            new GridLength(8, GridUnitType.Star), new GridLength(8, GridUnitType.Star),
            new GridLength(9, GridUnitType.Star), new GridLength(20, GridUnitType.Star),
            new GridLength(32) };
    /// <summary>
    /// The shell supplies the API client, the permission check through Info, and the host that the
    /// item actions open their dialogs on.
    /// </summary>
    private readonly ShellView _shell;
    private readonly ShopServer _api;
    /// <summary>
    /// Each keystroke restarts this timer, so the search only runs once typing has paused for 250
    /// ms.
    /// </summary>
    private readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly TextBox _search = new() { Height = 26, FontSize = 12.5,
        Padding = new Thickness(30, 0, 30, 0), VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ComboBox _status = new() { Height = 26, FontSize = 12.5,
        VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ComboBox _company = new() { Height = 26, FontSize = 12.5,
        VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ComboBox _category = new() { Height = 26, FontSize = 12.5,
        VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ComboBox _supplier = new() { Height = 26, FontSize = 12.5,
        VerticalContentAlignment = VerticalAlignment.Center };
    /// <summary>
    /// These hosts get a whole new Content on each render instead of being edited in place.
    /// </summary>
    private readonly ContentControl _stats = new() { Focusable = false };
    private readonly ContentControl _tabs = new() { Focusable = false };
    private readonly ContentControl _heads = new() { Focusable = false };
    private readonly StackPanel _rows = new();
    private readonly ContentControl _foot = new() { Focusable = false };
    private readonly ContentControl _details = new() { Focusable = false };
    /// <summary>
    /// Sent as the "show" parameter; SetShow is the only path that changes it apart from the clear
    /// button.
    /// </summary>
    private string _show = "all"; // all | low | out
    /// <summary>
    /// Holds the search as last applied, not as typed; the debounce tick copies the trimmed box
    /// text here, so the two can differ for up to 250 ms.
    /// </summary>
    private string _q = "";
    /// <summary>
    /// An empty string means no filter on that field; each one is sent as it stands.
    /// </summary>
    private string _brand = "";
    private string _cat = "";
    private string _sup = "";
    /// <summary>
    /// The page is 1-based and the offset is (_page - 1) * _size; page 3 at 50 per page asks for
    /// offset 100.
    /// </summary>
    private int _page = 1, _size = 50;
    /// <summary>
    /// Null until the first successful answer, which makes the stat cards and tab counts show as
    /// skeletons or bare labels.
    /// </summary>
    private JsonNode? _data;
    private List<JsonNode> _lines = new();
    /// <summary>
    /// _loaded turns the skeleton rows into real rows. _cost follows whether the summary carried
    /// orderValuePaise and adds the rate column.
    /// </summary>
    private bool _loaded, _cost;
    /// <summary>
    /// The selected line's variantId; null when the page is empty.
    /// </summary>
    private string? _picked;
    /// <summary>
    /// Each Load takes the next number. An answer is applied only if its number is still the latest
    /// one.
    /// </summary>
    private int _ask;
    /// <summary>
    /// While this is true, selection changes made by code are ignored by the filter boxes'
    /// handlers, so they neither reload nor recurse.
    /// </summary>
    private bool _filling;

    /// <summary>
    /// Build runs first so that every control exists before the handlers below are attached to it.
    /// </summary>
    public LowStockView(ShellView shell)
    {
        _shell = shell; _api = shell.Api;
        Content = Build();
        // The timer is stopped so it fires once per pause. An unchanged trimmed text, such as an
        // added trailing space, causes no request. A new search goes back to page 1.
        _typing.Tick += async (_, _) => { _typing.Stop(); var q = _search.Text.Trim(); if (q == _q) return; _q = q; _page = 1; await Load(); };
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        // Loaded can fire again each time the view is put back into the tree, and each time the
        // list is fetched afresh.
        Loaded += async (_, _) => await Load();
        // Stopping the timer here means a pending search cannot start a load after the view has
        // left the screen.
        Unloaded += (_, _) => _typing.Stop();
    }

    /// <summary>
    /// Looks the key up in the application's resources; FindResource throws when the key is
    /// missing.
    /// </summary>
    private static Brush B(string key) => (Brush)System.Windows.Application.Current.FindResource(key);
    /// <summary>
    /// Frozen brushes cannot be changed afterwards, so one brush can be reused across many
    /// elements.
    /// </summary>
    private static SolidColorBrush Hex(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }
    /// <summary>
    /// Turns the name/value pairs into the dictionary Texts.T expects, or passes null when there
    /// are none. A name given twice makes ToDictionary throw.
    /// </summary>
    private static string T(string key, params (string, object)[] values) =>
        Texts.T(key, values.Length == 0 ? null : values.ToDictionary(v => v.Item1, v => v.Item2));
    /// <summary>
    /// Returns false while the shell has no session info, so permission-gated buttons stay hidden.
    /// </summary>
    private bool Can(string permission) => _shell.Info?.Can(permission) ?? false;

    // Every offset of the same query at once, for the export and the order list.
    private Task<List<JsonNode>> AllLow() => ItemActions.AllOffsets(_api, "/stock/low",
        ("show", _show), ("q", _q), ("brand", _brand), ("category", _cat), ("supplier", _sup));

    // The export writes the whole query, not only the shown page.
    private Task Export() => ItemActions.Export(_shell, "low-stock", T("ls.title"),
        async () => (await AllLow()).Select(ItemActions.LowRow).ToList());

    /// <summary>
    /// With the en-IN culture the digits group as 3 then 2, so 1234567 becomes "12,34,567".
    /// </summary>
    private static string Count(long n) => n.ToString("#,##,##0", CultureInfo.GetCultureInfo("en-IN"));
    private static Border Card(UIElement child, Thickness? padding = null) =>
        GridKit.Card(child, padding);
    private static Image Pic(string name, double size) => new()
    { Source = Pictures.Get(name), Width = size, Height = size };
    private static TextBlock Words(string text, double size = 13, Brush? brush = null, FontWeight? weight = null) => new()
    { Text = text, FontSize = size, Foreground = brush ?? B("Ink"), FontWeight = weight ?? FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Changes the TextBlock in place and returns it, so it can wrap a Words call inline.
    /// </summary>
    private static TextBlock Right(TextBlock t) { t.TextAlignment = TextAlignment.Right; return t; }

    /// <summary>
    /// The margin is set only when one is given; otherwise the element keeps the margin it already
    /// has.
    /// </summary>
    private static T Docked<T>(T e, Dock side, Thickness? margin = null) where T : FrameworkElement
    {
        DockPanel.SetDock(e, side);
        if (margin is { } m) e.Margin = m;
        return e;
    }

    private static T At<T>(T e, int column) where T : UIElement { Grid.SetColumn(e, column); return e; }

    // Every bare clickable here is a Button, so Enter and click behave alike.
    private static Button Press(UIElement content, Brush back, Brush? border, Action go, double height = 28,
        Thickness? padding = null, string? name = null, double radius = -1) =>
        GridKit.Press(content, back, border, go, height, padding, name, radius);

    /// <summary>
    /// The icon comes first and the label second. RenderDetails indexes Children[0] and Children[1]
    /// on this order.
    /// </summary>
    private static StackPanel IconText(string icon, string text, Brush brush, double size = 15, FontWeight? weight = null)
    {
        var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        row.Children.Add(new Icon { Data = (System.Windows.Media.Geometry)System.Windows.Application.Current.FindResource(icon), Size = size, Foreground = brush, Margin = new Thickness(0, 0, 6, 0) });
        row.Children.Add(Words(text, 13, brush, weight ?? FontWeights.Medium));
        return row;
    }

    /// <summary>
    /// The node is read as a string before formatting, so a null node reaches MedicineRules.Qty as
    /// null.
    /// </summary>
    private static string Qty(JsonNode n) => MedicineRules.Qty((string?)n);
    /// <summary>
    /// A missing amount shows as a dash instead of a zero amount.
    /// </summary>
    private static string Rupees(JsonNode? paise) => paise is null ? "—" : MedicineRules.Rupees(Js.Whole(paise));

    /// <summary>
    /// The page has four rows: a header, the stat cards, the filter bar, and a results row that
    /// takes the remaining height.
    /// </summary>
    private UIElement Build()
    {
        var page = new Grid { Margin = new Thickness(12, 10, 12, 12) };
        foreach (var rowHeight in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            page.RowDefinitions.Add(new RowDefinition { Height = rowHeight });
        TextElement.SetForeground(page, B("Ink"));

        var head = new DockPanel();
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The order button appears only with purchase.manage. It passes AllLow itself rather than
        // its result, so nothing is fetched here.
        if (Can("purchase.manage"))
            actions.Children.Add(Press(IconText("Icon.ShoppingCart", T("ls.order"), System.Windows.Media.Brushes.White),
                B("MedStrong"), null, () => OrderList.Show(_shell, AllLow), 28, null,
                T("ls.order")));
        var export = Press(IconText("Icon.Upload", T("ls.export"), B("MedStrong")),
            System.Windows.Media.Brushes.White, B("LineStrong"), () => Export(), 28,
            null, T("ls.export"));
        export.Margin = new Thickness(8, 0, 0, 0);
        actions.Children.Add(export);
        // The actions are docked right before the title is added, so the title, as the DockPanel's
        // last child, fills the space left over.
        head.Children.Add(Docked(actions, Dock.Right));
        head.Children.Add(Words(T("ls.title"), 15, B("Ink"), FontWeights.Bold));
        page.Children.Add(head);

        _stats.Margin = new Thickness(0, 8, 0, 8);
        Grid.SetRow(_stats, 1);
        page.Children.Add(_stats);
        // Runs before any data exists, so the cards first appear as skeletons.
        RenderStats();

        var filter = FilterBar();
        Grid.SetRow(filter, 2);
        page.Children.Add(filter);

        // The list takes the width left after an 8 px gap and the 340 px detail pane.
        var results = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        results.ColumnDefinitions.Add(new ColumnDefinition());
        results.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        results.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
        results.Children.Add(ListCard());
        Grid.SetColumn(_details, 2);
        results.Children.Add(_details);
        Grid.SetRow(results, 3);
        page.Children.Add(results);

        // The detail pane shows its placeholder until Load picks a line.
        RenderDetails(null);
        return page;
    }

    // The summary's counts, one card each.  The order value shows only when
    // the server computed it, so a user without cost access is not shown a zero.
    private void RenderStats()
    {
        // Null before the first answer; each count then reads from it through CountOf.
        var s = _data?["summary"];
        var cards = new List<FrameworkElement>
        {
            Stat("Icon.Layers", T("ls.total"), CountOf("total"), "all"),
            Stat("Icon.TriangleAlert", T("ls.low"), CountOf("low"), "low"),
            Stat("Icon.PackageX", T("ls.out"), CountOf("out"), "out"),
        };
        // Before any data the value card shows as a skeleton. Once data arrives, it shows only if
        // the server sent orderValuePaise.
        if (s is null || s["orderValuePaise"] is not null)
            cards.Add(Stat("Icon.IndianRupee", T("ls.value"),
                s?["orderValuePaise"] is { } value ? Rupees(value) : null, null));
        // All cards share one row equally. Outer edges get no margin and inner edges get 4 px
        // each, so neighbours sit 8 px apart.
        var grid = new UniformGrid { Rows = 1, Columns = cards.Count };
        for (var i = 0; i < cards.Count; i++)
        {
            cards[i].Margin = new Thickness(i == 0 ? 0 : 4, 0, i == cards.Count - 1 ? 0 : 4, 0);
            grid.Children.Add(cards[i]);
        }
        _stats.Content = grid;

        // A missing key yields null, which Stat draws as a skeleton bar instead of a zero.
        string? CountOf(string key) => s?[key] is { } c ? Count(Js.Whole(c)) : null;
    }

    // An active card gets a border; a count not yet loaded waits as a skeleton.
    private FrameworkElement Stat(string icon, string title, string? value, string? show)
    {
        var face = new DockPanel();
        var disc = new Border { Width = 24, Height = 24, CornerRadius = new CornerRadius(12),
            Background = Hex("#26ffffff") };
        disc.Child = new Icon { Data = (System.Windows.Media.Geometry)FindResource(icon),
            Size = 14, Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center };
        face.Children.Add(Docked(disc, Dock.Left, new Thickness(0, 0, 8, 0)));
        // A null value becomes a 30 by 16 translucent placeholder bar, docked where the number
        // will later appear.
        face.Children.Add(Docked<FrameworkElement>(value is null
            ? new Border { Height = 16, Width = 30, CornerRadius = new CornerRadius(4), Background = Hex("#40ffffff") }
            : Words(value, 16, System.Windows.Media.Brushes.White, FontWeights.Bold),
            Dock.Right, new Thickness(8, 0, 0, 0)));
        face.Children.Add(Words(title, 12.5, Hex("#e6ffffff"), FontWeights.Medium));
        // A card with no show key (the order value card) is a plain border and not clickable.
        if (show is null)
        {
            return new Border { Child = face, Background = B("MedStrong"), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 0, 12, 0), Height = 32 };
        }
        var active = _show == show;
        // Only the card whose key matches the current filter gets a border brush. Clicking it goes
        // through SetShow like a tab does.
        var trigger = Press(face, B("MedStrong"), active ? B("OnMed") : null, async () => await SetShow(show), 32,
            new Thickness(12, 0, 12, 0), title, radius: 10);
        // The cast depends on Press wrapping the face in a Border. The thickness makes the active
        // card's border visible.
        if (active) ((Border)trigger.Content).BorderThickness = new Thickness(2);
        trigger.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
        return trigger;
    }

    // The search, with its scan button, and the filters in one row.
    private UIElement FilterBar()
    {
        // The search takes a double share of the width, each of the four boxes a single share, and
        // the clear button takes its natural width.
        var row = new Grid();
        foreach (var width in new[] { 2.0, 1, 1, 1, 1 })
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _search.BorderBrush = B("LineStrong");
        AutomationProperties.SetName(_search, T("ls.search"));
        // The hint stands in as placeholder text over the box. It is not hit-testable, so clicks
        // still reach the box.
        var hint = Words(T("ls.search"), 13, B("Ink3"));
        hint.Margin = new Thickness(31, 0, 30, 0);
        hint.IsHitTestVisible = false;
        // This second TextChanged handler sits alongside the debounce one and only shows or hides
        // the hint.
        _search.TextChanged += (_, _) => hint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var glyph = new Icon { Data = (System.Windows.Media.Geometry)FindResource("Icon.Search"), Size = 15,
            Foreground = B("Ink2"), HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(10, 0, 0, 0), IsHitTestVisible = false };
        // The scan button hands the search box to ItemActions.ReadyForScan.
        var capture = Press(new Icon { Data = (System.Windows.Media.Geometry)FindResource("Icon.ScanBarcode"),
            Size = 16, Foreground = B("Ink2") }, System.Windows.Media.Brushes.Transparent, null,
            () => ItemActions.ReadyForScan(_shell, _search), 26, new Thickness(6, 0, 6, 0),
            T("md.scan"));
        capture.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        capture.Margin = new Thickness(0, 0, 3, 0);
        // All four children share one grid cell. The box's 30 px left and right padding keeps
        // typed text clear of the glyph and the scan button.
        row.Children.Add(new Grid { Margin = new Thickness(0, 0, 8, 0), Children = { _search, hint, glyph, capture } });

        foreach (var (key, label) in Tabs)
            _status.Items.Add(new ComboBoxItem { Content = key == "all" ? T("ls.status") + ": " + T("ls.all") : T(label), Tag = key });
        _status.SelectedIndex = 0;
        _status.SelectionChanged += async (_, _) =>
        {
            // SetShow and the clear button change the selection by code; this guard stops that
            // from re-entering SetShow.
            if (_filling) return;
            if (_status.SelectedItem is ComboBoxItem { Tag: string key }) await SetShow(key);
        };
        _company.Items.Add(new ComboBoxItem { Content = T("ls.allCompanies"), Tag = "" });
        _category.Items.Add(new ComboBoxItem { Content = T("ls.category") + ": " + T("ls.all"), Tag = "" });
        _supplier.Items.Add(new ComboBoxItem { Content = T("ls.allSuppliers"), Tag = "" });
        // Each box is paired with the field it sets. The first entry's empty Tag means no filter.
        foreach (var (box, set) in new (ComboBox, Action<string>)[]
        {
            (_company, c => _brand = c), (_category, c => _cat = c), (_supplier, c => _sup = c),
        })
        {
            box.SelectedIndex = 0;
            box.SelectionChanged += async (_, _) =>
            {
                // Changes made by code, or an item without a string Tag, are ignored. A real
                // choice stores the value, goes back to page 1 and reloads.
                if (_filling || box.SelectedItem is not ComboBoxItem { Tag: string choice }) return;
                set(choice); _page = 1; await Load();
            };
        }
        // The four boxes fill columns 1 to 4 in this order and get an accessible name and tooltip
        // from the same label.
        var fields = new (ComboBox, string)[] { (_status, "ls.status"), (_company, "md.company"),
            (_category, "ls.category"), (_supplier, "ls.supplier") };
        var column = 1;
        foreach (var (box, label) in fields)
        {
            AutomationProperties.SetName(box, T(label));
            box.ToolTip = T(label);
            box.Margin = new Thickness(0, 0, 8, 0);
            row.Children.Add(At(box, column++));
        }

        // The clear button sets _filling so that resetting the four boxes does not start four
        // loads, then reloads once.
        var clear = Press(IconText("Icon.RotateCcw", T("ls.clear"), B("MedStrong")),
            System.Windows.Media.Brushes.White, B("LineStrong"), async () =>
            {
                // Emptying the box also restarts the debounce timer. By the time it fires, _q is
                // already "", so the tick sees no change and does not load again.
                _filling = true; _search.Text = "";
                foreach (ComboBox box in new[] { _status, _company, _category, _supplier }) box.SelectedIndex = 0;
                _filling = false; _q = _brand = _cat = _sup = ""; _show = "all"; _page = 1;
                await Load();
            }, 30, new Thickness(10, 0, 10, 0), T("ls.clear"));
        row.Children.Add(At(clear, 5));
        return row;
    }

    // A card, a tab and the status box all set the same filter.
    private async Task SetShow(string show)
    {
        // Choosing the filter already shown does nothing, so clicking the active card or tab does
        // not reload.
        if (show == _show) return;
        _show = show; _page = 1;
        _filling = true;
        // Keeps the status box in step when the change came from a card or tab. If no item's Tag
        // matches, the box is left with no selection.
        _status.SelectedItem = _status.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == show);
        _filling = false;
        await Load();
    }

    /// <summary>
    /// The tabs are docked at the top and the footer at the bottom before the heading band and the
    /// scroller, so the scroller fills what remains between them.
    /// </summary>
    private UIElement ListCard()
    {
        var card = new DockPanel();
        card.Children.Add(Docked(new Border { Child = _tabs, BorderBrush = B("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(6, 4, 6, 4) }, Dock.Top));
        card.Children.Add(Docked(new Border { Child = _foot, BorderBrush = B("Line"), BorderThickness = new Thickness(0, 1, 0, 0),
            Padding = new Thickness(12, 4, 10, 4) }, Dock.Bottom));

        // The heading band spans the card, the scrollbar lane included; the
        // rows below keep their width when no scrollbar shows.
        var band = new Border { Child = _heads, Background = Hex("#e4ebea"),
            BorderBrush = B("Line"), BorderThickness = new Thickness(0, 0, 0, 1) };
        card.Children.Add(Docked(band, Dock.Top));
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
        // When the vertical scrollbar shows, the band is padded by its width, so the heading
        // columns line up with the row columns below.
        scroll.ScrollChanged += (_, _) => band.Padding =
            new Thickness(0, 0, scroll.ComputedVerticalScrollBarVisibility == Visibility.Visible
                ? SystemParameters.VerticalScrollBarWidth : 0, 0);
        scroll.Content = _rows;
        card.Children.Add(scroll);

        RenderTabs();
        RenderHeads();
        return Card(card);
    }

    /// <summary>
    /// The headings hold 9 names, or 10 with the rate column, the same count as Columns. Cell draws
    /// the last column without a right border.
    /// </summary>
    private void RenderHeads()
    {
        var row = RowGrid();
        var names = new List<string> { "#", "ls.colMedicine", "ls.colCompany", "ls.colStock",
            "ls.colLevel", "ls.colSold", "ls.colOrder", "ls.colSupplier" };
        if (_cost) names.Add("ls.colRate");
        names.Add("");
        for (var i = 0; i < names.Count; i++)
        {
            // "#" and the blank action heading are shown as they are; the other names are
            // translated and upper-cased with the invariant culture.
            var head = Words(names[i] is "#" or "" ? names[i] : T(names[i]).ToUpper(CultureInfo.InvariantCulture),
                11, B("Ink2"), FontWeights.Medium);
            // The numeric columns (stock, level, sold, order) align right, and so does the rate
            // column when present, matching the row cells.
            if (i is >= 3 and <= 6 || (_cost && i == 8)) head.TextAlignment = TextAlignment.Right;
            if (i == 0) head.TextAlignment = TextAlignment.Center;
            if (names[i] == "ls.colSold") head.ToolTip = T("ls.sold");
            row.Children.Add(Cell(head, i, 28));
        }
        _heads.Content = row;
    }

    /// <summary>
    /// Builds a cell with a vertical grid line on its right, except in the last column. Columns is
    /// rebuilt on each call, so the last index follows the current _cost.
    /// </summary>
    private Border Cell(FrameworkElement child, int column, double height)
    {
        child.VerticalAlignment = VerticalAlignment.Center;
        var cell = new Border { Child = child, Height = height, Padding = new Thickness(8, 0, 8, 0),
            BorderBrush = GridKit.GridLine,
            BorderThickness = new Thickness(0, 0, column == Columns.Length - 1 ? 0 : 1, 0) };
        Grid.SetColumn(cell, column);
        return cell;
    }

    /// <summary>
    /// The column set is chosen from _cost at call time, so headings and rows have to be rebuilt
    /// after _cost changes, as Load does.
    /// </summary>
    private Grid RowGrid()
    {
        var grid = new Grid();
        foreach (var width in Columns)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        return grid;
    }

    // The counts travel in the list response, so every tab shows its count.
    private void RenderTabs()
    {
        // A tab with a count in the response reads like "Low (1,204)". Before data, or without
        // that key, it shows the bare label.
        var panel = new WrapPanel();
        var counts = _data?["counts"];
        foreach (var (key, label) in Tabs)
        {
            var active = _show == key;
            var node = counts?[key];
            var text = T(label) + (node is not null ? " (" + Count(Js.Whole(node)) + ")" : "");
            // Each tab is ONE button: only its face flips to the selected hue.
            var facing = GridKit.TabFace(text, active, 30);
            var face = new Button { Content = facing, Cursor = Cursors.Hand };
            face.SetResourceReference(FrameworkElement.StyleProperty, "BareButton");
            AutomationProperties.SetName(face, T(label));
            // Screen readers hear "selected" on the active tab and an empty status on the others.
            AutomationProperties.SetItemStatus(face, active ? "selected" : "");
            var keyCaptured = key;
            // A click reaches SetShow, which ignores the tab that is already active.
            face.Click += async (_, _) => await SetShow(keyCaptured);
            panel.Children.Add(face);
        }
        _tabs.Content = panel;
    }

    // The list for the current filters and page; an answer that a newer
    // request has overtaken is dropped.
    private async Task Load()
    {
        // This number is compared again after the await to tell whether a newer Load has started
        // in the meantime.
        var ask = ++_ask;
        JsonNode? data;
        try
        {
            // Every filter and the page window are sent together; page 2 at 25 per page sends
            // limit 25 and offset 25.
            data = await _api.Get("/stock/low",
                ("show", _show), ("q", _q), ("brand", _brand), ("category", _cat),
                ("supplier", _sup), ("limit", _size.ToString(CultureInfo.InvariantCulture)), ("offset", ((_page - 1) * _size).ToString(CultureInfo.InvariantCulture)));
        }
        catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException)
        {
            // Only the latest request reports its failure; the message stands in place of the rows.
            if (ask != _ask) return;
            // A failure replaces only the rows. The stats, tabs, footer and selection keep what
            // the previous answer drew.
            _rows.Children.Clear();
            var failed = Words(ex.Message, 13, B("Danger"));
            failed.TextWrapping = TextWrapping.Wrap;
            failed.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            failed.Margin = new Thickness(0, 24, 0, 24);
            _rows.Children.Add(failed);
            return;
        }
        // A success that a newer request has overtaken is dropped without touching any state.
        if (ask != _ask) return;
        _data = data;
        // A missing items array gives an empty page. AsArray throws if "items" is not an array.
        _lines = data?["items"]?.AsArray().Select(n => n!).ToList() ?? new();
        _loaded = true;
        // rates are read out only where the server agreed cost is shown at all
        _cost = data?["summary"]?["orderValuePaise"] is not null;
        // The selection survives a reload while its line is still on the page; otherwise it moves
        // to the first line, or to null if the page is empty.
        if (_picked is null || _lines.All(l => (string?)l["variantId"] != _picked))
            _picked = (string?)_lines.FirstOrDefault()?["variantId"];
        // The option lists are refreshed first. The headings and rows come after _cost is set so
        // that their columns agree.
        FillFilters();
        RenderStats();
        RenderTabs();
        RenderHeads();
        RenderRows();
        RenderFoot();
        // Passes the selected line, or null, which shows the placeholder on an empty page.
        RenderDetails(_lines.FirstOrDefault(l => (string?)l["variantId"] == _picked));
    }
    /// <summary>
    /// Rebuilds each filter box from the response's option list, skipping any box whose list is
    /// unchanged. Handlers are muted throughout, so these changes start no load.
    /// </summary>
    private void FillFilters()
    {
        _filling = true;
        foreach (var (box, key) in new (ComboBox, string)[]
        {
            (_company, "companies"), (_category, "categories"), (_supplier, "suppliers"),
        })
        {
            // Skip(1) leaves out the fixed "all" entry, so only the server-given options are
            // compared.
            var current = box.Items.OfType<ComboBoxItem>().Skip(1).Select(i => (string)i.Tag!).ToList();
            // A missing list counts as empty, and empty names are dropped so no blank option
            // appears.
            var next = _data?[key]?.AsArray().Select(n => (string)n! ?? "").Where(n => n.Length > 0).ToList() ?? new List<string>();
            if (current.SequenceEqual(next)) continue;
            // The previous pick is restored if it is still offered; otherwise the box falls back
            // to its first, unfiltered entry.
            var picked = (box.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
            while (box.Items.Count > 1) box.Items.RemoveAt(1);
            foreach (var n in next) box.Items.Add(new ComboBoxItem { Content = n, Tag = n });
            box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string?)i.Tag == picked)
                ?? box.Items[0];
        }
        _filling = false;
    }

    /// <summary>
    /// Zero until a response carries a total.
    /// </summary>
    private int Total => _data?["total"] is { } t ? (int)Js.Whole(t) : 0;
    /// <summary>
    /// There is always at least one page: a total of 0 gives 1, and 101 lines at 50 per page give
    /// 3.
    /// </summary>
    private int Pages => Math.Max(1, (int)Math.Ceiling(Total / (double)_size));

    /// <summary>
    /// Draws one of three states: eight skeleton bars before the first answer, a message for an
    /// empty page, or the lines.
    /// </summary>
    private void RenderRows()
    {
        _rows.Children.Clear();
        if (!_loaded)
        {
            for (var i = 0; i < 8; i++)
                _rows.Children.Add(new Border { Padding = new Thickness(10, 9, 10, 9),
                    BorderBrush = GridKit.GridLine,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Child = new Border { Height = 13, CornerRadius = new CornerRadius(4),
                    Background = B("Sunken") } });
            return;
        }
        if (_lines.Count == 0)
        {
            // The empty message names the search text when one is applied.
            var none = Words(_q.Length > 0 ? T("ls.noneSearch", ("q", _q)) : T("ls.none"), 13, B("Ink2"));
            none.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            none.Margin = new Thickness(0, 24, 0, 24);
            _rows.Children.Add(none);
            return;
        }
        // Numbering continues across pages, so page 3 at 25 per page starts at 51.
        for (var i = 0; i < _lines.Count; i++)
            _rows.Children.Add(Row(_lines[i], (_page - 1) * _size + i + 1));
    }

    /// <summary>
    /// Builds one list line from its JSON node; n is the running number shown in the first column.
    /// </summary>
    private UIElement Row(JsonNode b, int n)
    {
        var id = (string?)b["variantId"] ?? "";
        // A line whose status is "out" shows its stock in the danger colour; any other status
        // shows it in orange.
        var bad = (string?)b["status"] == "out";
        var row = RowGrid();
        var number = Words(n.ToString(CultureInfo.InvariantCulture), 12.5, B("Ink2"));
        number.TextAlignment = TextAlignment.Center;
        row.Children.Add(Cell(number, 0, 32));
        // The medicine's name, its tooltip the whole of it.
        var name = Words((string?)b["label"] ?? "");
        name.ToolTip = (string?)b["label"];
        row.Children.Add(Cell(name, 1, 32));
        row.Children.Add(Cell(Words((string?)b["brand"] ?? "—"), 2, 32));
        var qty = Words(Qty(b["qty"]), 13, bad ? B("Danger") : GridKit.Orange, FontWeights.SemiBold);
        row.Children.Add(Cell(Right(qty), 3, 32));
        // A line with no level set shows a dash.
        row.Children.Add(Cell(Right(Words(b["lowStockQty"] is null ? "—" : Qty(b["lowStockQty"]), 13, B("Ink2"))), 4, 32));
        row.Children.Add(Cell(Right(Words(Qty(b["sold30"]))), 5, 32));
        row.Children.Add(Cell(Right(Words(b["suggestQty"] is { } s2 ? Count(Js.Whole(s2)) : "—", 13, B("MedStrong"), FontWeights.SemiBold)), 6, 32));
        var supplier = (string?)b["lastSupplier"]?["name"];
        row.Children.Add(Cell(Words(supplier ?? "—", 13, supplier is null ? B("Ink2") : B("Ink")), 7, 32));
        // The column after the supplier: 8 normally, or 9 when the rate column takes 8. The menu
        // button always lands in the last column.
        var next = 8;
        if (_cost)
            row.Children.Add(Cell(Right(Words(Rupees(b["lastRatePaise"]))), next++, 32));
        // The row's other actions sit in one overflow menu.
        Button more = null!;
        // The menu is anchored to the button itself, so the variable is captured before it is
        // assigned. Load is passed so the menu's actions can refresh the list.
        more = Press(new Icon { Data = (System.Windows.Media.Geometry)FindResource("Icon.EllipsisVertical"),
            Size = 15, Foreground = B("Ink2") }, System.Windows.Media.Brushes.Transparent, null,
            () => ItemActions.Menu(more, ItemActions.LowMenu(_shell, b, Load)), 24,
            new Thickness(4, 0, 4, 0), T("md.more") + " " + (string?)b["label"], 4);
        more.ToolTip = T("md.more"); more.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        var actions = Cell(more, next, 32); actions.Padding = new Thickness(0);
        row.Children.Add(actions);

        // Only the selected line gets the soft highlight.
        var picked = id == _picked;
        var face = new Border { Child = row, BorderBrush = GridKit.GridLine,
            BorderThickness = new Thickness(0, 0, 0, 1), Background = picked ? B("MedSoft") : System.Windows.Media.Brushes.Transparent,
            Cursor = Cursors.Hand };
        // Hover colouring skips the selected line, so its highlight is not overwritten or cleared.
        face.MouseEnter += (_, _) => { if (id != _picked) face.Background = Hex("#f4fbfa"); };
        face.MouseLeave += (_, _) => { if (id != _picked) face.Background = System.Windows.Media.Brushes.Transparent; };
        // A click on a button is the button's own; a click elsewhere on the
        // row selects it.
        face.MouseLeftButtonUp += (_, e) =>
        {
            // Walks up from the clicked element so that a click on the menu button does not also
            // change the selection.
            if (e.OriginalSource is DependencyObject d && IsInButton(d)) return;
            // Rows are rebuilt so the highlight moves to the new line; the detail pane gets the
            // same node.
            _picked = id;
            RenderRows();
            RenderDetails(b);
        };
        AutomationProperties.SetName(face, (string?)b["label"] ?? "");
        return face;
    }

    /// <summary>
    /// Climbs the visual parents from the clicked element and reports whether any of them is a
    /// Button.
    /// </summary>
    private static bool IsInButton(DependencyObject d)
    {
        for (var p = d; p is not null; p = System.Windows.Media.VisualTreeHelper.GetParent(p))
            if (p is Button) return true;
        return false;
    }

    private void RenderFoot()
    {
        var foot = new DockPanel();
        // The range is 1-based. Page 2 at 50 per page with 50 lines shows 51 to 100, and an empty
        // page shows 0 to 0.
        var first = _lines.Count == 0 ? 0 : (_page - 1) * _size + 1;
        var last = first == 0 ? 0 : first + _lines.Count - 1;
        foot.Children.Add(Docked(Words(T("ls.showing", ("from", Count(first)), ("to", Count(last)), ("n", Count(Total))), 12.5, B("Ink2")), Dock.Left));
        var sizes = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The size box is rebuilt on each render with the current size already selected. Its
        // handler is attached afterwards, so that initial selection triggers no load.
        var size = new ComboBox { Height = 28, MinWidth = 104, FontSize = 12.5,
            VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        foreach (var option in new[] { 25, 50, 100 })
            size.Items.Add(new ComboBoxItem { Content = T("md.perPage", ("n", option)), Tag = option, IsSelected = option == _size });
        size.SelectionChanged += async (_, _) =>
        {
            // Choosing the size already in use does nothing. A new size goes back to page 1.
            if (size.SelectedItem is ComboBoxItem { Tag: int option } && option != _size)
            { _size = option; _page = 1; await Load(); }
        };
        sizes.Children.Add(size);
        // Previous is enabled only past page 1, and Next only before the last page.
        sizes.Children.Add(PageButton("Icon.ChevronLeft", null, T("md.prev"), _page > 1, false, () => _page - 1));
        // PageNumbers yields page numbers with 0 marking a gap, which is drawn as an ellipsis.
        foreach (var n in MedicineRules.PageNumbers(_page, Pages))
            sizes.Children.Add(n != 0
                ? PageButton(null, n.ToString(CultureInfo.InvariantCulture), n.ToString(CultureInfo.InvariantCulture), true, n == _page, () => n)
                : Words("…", 13, B("Ink2")));
        sizes.Children.Add(PageButton("Icon.ChevronRight", null, T("md.next"), _page < Pages, false, () => _page + 1));
        foot.Children.Add(Docked(sizes, Dock.Right));
        // The empty border is the last child, so it takes the middle space between the range text
        // and the pager.
        foot.Children.Add(new Border());
        _foot.Content = foot;
    }

    /// <summary>
    /// The target page comes from to() at click time. A click that resolves to the current page, or
    /// to a page below 1, is ignored.
    /// </summary>
    private Button PageButton(string? icon, string? text, string name, bool enabled, bool current, Func<int> to)
    {
        FrameworkElement face = icon is not null
            ? new Icon { Data = (System.Windows.Media.Geometry)FindResource(icon), Size = 14, Foreground = B("Ink"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center }
            : new TextBlock { Text = text, FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = current ? System.Windows.Media.Brushes.White : B("Ink"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        var badge = new Border { MinWidth = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Margin = new Thickness(2, 0, 2, 0), Padding = new Thickness(6, 0, 6, 0),
            Background = current ? B("MedStrong") : System.Windows.Media.Brushes.Transparent, Child = face, Opacity = enabled ? 1 : 0.4 };
        var button = new Button { Content = badge, Cursor = enabled ? Cursors.Hand : Cursors.Arrow, IsEnabled = enabled };
        button.SetResourceReference(FrameworkElement.StyleProperty, "BareButton");
        AutomationProperties.SetName(button, name);
        button.Click += async (_, _) =>
        { var n = to(); if (n == _page || n < 1) return; _page = n; await Load(); };
        return button;
    }

    // The selected line detailed; the placeholder stands until the list answered.
    private void RenderDetails(JsonNode? b)
    {
        // With no line to show, the pane holds a prompt to pick one.
        if (b is null)
        {
            _details.Content = Card(Words(T("ls.pick"), 13, B("Ink2")), new Thickness(14));
            return;
        }
        // A missing status counts as low. The tone is red for out of stock and amber otherwise,
        // and the labels, tip and icon use it.
        var state = (string?)b["status"] ?? "low";
        var bad = state == "out";
        var tone = bad ? "#b42318" : "#b4530a";
        var panel = new DockPanel();

        var titleRow = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        titleRow.Children.Add(Docked(Pic("lowstock", 16), Dock.Left, new Thickness(0, 0, 7, 0)));
        var customFields = b["custom"] as JsonObject;
        // The custom fields go to NeedsRx as a string dictionary, or as null when the line has no
        // custom object. A true result adds the Rx badge.
        if (MedicineRules.NeedsRx(customFields?.ToDictionary(p => p.Key, p => p.Value?.ToString() ?? "")))
        {
            titleRow.Children.Add(Docked(new Border { Background = Hex("#ffdad6"), CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 0, 6, 1), Child = Words("Rx", 12, B("Danger"), FontWeights.Bold) }, Dock.Right));
        }
        titleRow.Children.Add(Words(T("ls.details"), 14, B("Ink"), FontWeights.SemiBold));
        panel.Children.Add(Docked(titleRow, Dock.Top));

        // The actions work on the selected line, each shown only to those
        // allowed it.
        var actions = new UniformGrid { Columns = 3, Margin = new Thickness(0, 8, 0, 0) };
        foreach (var (icon, key) in new[] { ("Icon.ShoppingCart", "ls.addToOrder"),
            ("Icon.PackagePlus", "ls.addStock"), ("Icon.SlidersHorizontal", "ls.setLevel") })
        {
            // Adding stock needs stock.adjust and setting the level needs product.manage. Adding
            // to the order is always offered.
            if (key == "ls.addStock" && !Can("stock.adjust")) continue;
            if (key == "ls.setLevel" && !Can("product.manage")) continue;
            // Each action reads from the node captured at render time. SetLevel also gets Load so
            // the list can refresh afterwards.
            var go = key == "ls.addToOrder" ? (Action)(() => ItemActions.AddToOrder(_shell, b))
                : key == "ls.addStock" ? (Action)(() => ItemActions.Adjust(_shell, (string?)b["variantId"] ?? "",
                    (string?)b["label"] ?? "", "received", null, null))
                : () => ItemActions.SetLevel(_shell, (string?)b["productId"] ?? "",
                    (string?)b["label"] ?? "", (string?)b["unit"] ?? "",
                    (string?)b["lowStockQty"], Load);
            var button = Press(IconText(icon, T(key), B("MedStrong"), 13), System.Windows.Media.Brushes.White,
                B("LineStrong"), go, 30, new Thickness(2, 0, 2, 0), T(key));
            // This depends on Press wrapping content in a Border and on IconText putting the icon
            // before the label.
            var label = (StackPanel)((Border)button.Content).Child;
            label.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            ((TextBlock)label.Children[1]).FontSize = 11.5;
            ((FrameworkElement)label.Children[0]).Margin = new Thickness(0, 0, 4, 0);
            button.Margin = new Thickness(2, 0, 2, 0);
            actions.Children.Add(button);
        }
        panel.Children.Add(Docked(actions, Dock.Bottom));

        var summary = new StackPanel();
        var head = new DockPanel();
        var picture = new Border { Width = 48, Height = 48, CornerRadius = new CornerRadius(8),
            BorderBrush = B("Line"), BorderThickness = new Thickness(1), Background = Hex("#f4fbfa"),
            Child = Pic("salt", 28) };
        head.Children.Add(Docked(picture, Dock.Left, new Thickness(0, 0, 10, 0)));
        var who = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // Medicine first: the name, then the dosage form beneath and the state.
        var drugName = Words((string?)b["label"] ?? "", 14, B("Ink"), FontWeights.SemiBold);
        drugName.ToolTip = (string?)b["label"];
        who.Children.Add(drugName);
        var formAndState = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The dosage form comes from the custom "form" field, or else from the unit's name.
        formAndState.Children.Add(Words(((string?)customFields?["form"] ?? MedicineRules.UnitName((string?)b["unit"] ?? "")) + " · ", 12, B("Ink2")));
        formAndState.Children.Add(Words(T(bad ? "ls.tabOut" : "ls.tabLow"), 12, Hex(tone), FontWeights.Medium));
        who.Children.Add(formAndState);
        head.Children.Add(who);
        summary.Children.Add(head);

        var grid = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(124) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // When there is no last supplier, the supplier and purchase-date rows show dashes.
        var supplier = b["lastSupplier"];
        var fields = new List<(string Key, TextBlock Value)>
        {
            (T("ls.stock"), Words(Qty(b["qty"]), 12.5, Hex(tone), FontWeights.SemiBold)),
            (T("ls.level"), b["lowStockQty"] is null
                ? Words(T("ls.noLevel"), 12.5, B("Ink2")) : Words(Qty(b["lowStockQty"]), 12.5)),
            (T("ls.sold"), Words(Qty(b["sold30"]), 12.5)),
            (T("ls.lasts"), Words(LowStockRules.LastsText((string?)b["qty"], (string?)b["sold30"],
                k => T(k), d => T("ls.days", ("n", Count(d)))), 12.5)),
            (T("ls.suggest"), Words(b["suggestQty"] is { } s2 ? Count(Js.Whole(s2)) : "—", 12.5, B("MedStrong"), FontWeights.SemiBold)),
            (T("ls.supplier"), Words((string?)supplier?["name"] ?? "—", 12.5)),
            (T("ls.bought"), Words((string?)supplier?["date"] is { } date ? BatchRules.FullDate(date) : "—", 12.5)),
        };
        // The rate and order value rows appear when the line has a lastRatePaise key, even one
        // holding null, which Rupees shows as a dash.
        if (((JsonObject)b).ContainsKey("lastRatePaise"))
        {
            fields.Add((T("ls.rate"), Words(Rupees(b["lastRatePaise"]), 12.5)));
            fields.Add((T("ls.orderValue"), Words(Rupees(b["orderValuePaise"]), 12.5)));
        }
        fields.Add((T("md.company"), Words((string?)b["brand"] ?? "—", 12.5)));
        fields.Add((T("md.salt"), Words((string?)customFields?["salt"] ?? "—", 12.5)));
        fields.Add((T("md.rack"), Words((string?)b["rack"] ?? "—", 12.5)));
        // Each field takes its own auto-height row, with the label in the 124 px column and the
        // value beside it, both underlined.
        for (var i = 0; i < fields.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var label = new Border { Child = Words(fields[i].Key, 12.5, B("Ink2")),
                BorderBrush = Hex("#b3d5dfdd"),
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 3, 0, 3) };
            var value = new Border { Child = fields[i].Value, BorderBrush = Hex("#b3d5dfdd"),
                BorderThickness = new Thickness(0, 0, 0, 1), Padding = new Thickness(0, 3, 0, 3) };
            Grid.SetRow(label, i); Grid.SetRow(value, i); Grid.SetColumn(value, 1);
            grid.Children.Add(label); grid.Children.Add(value);
        }
        summary.Children.Add(grid);

        var tip = new DockPanel();
        tip.Children.Add(Docked(new Icon { Data = (System.Windows.Media.Geometry)FindResource("Icon.Lightbulb"),
            Size = 13, Foreground = Hex(tone), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 6, 0) }, Dock.Left));
        // The tip text comes from LowStockRules.Advice, given the line's state and its sold
        // quantity.
        tip.Children.Add(new TextBlock { Text = LowStockRules.Advice(state, (string?)b["sold30"]), FontSize = 12,
            Foreground = Hex(tone), TextWrapping = TextWrapping.Wrap });
        summary.Children.Add(new Border { Background = Hex(bad ? "#fde8e6" : "#fcebdc"),
            CornerRadius = new CornerRadius(8), Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 8, 0, 0), Child = tip });
        summary.Children.Add(new TextBlock { Text = T("ls.rule"), FontSize = 11.5,
            Foreground = B("Ink2"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });

        panel.Children.Add(new ScrollViewer
        { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false, Content = summary });
        var pane = Card(panel, new Thickness(10, 8, 10, 10));
        // Top alignment keeps the pane from stretching when its content is shorter than the list
        // beside it.
        pane.VerticalAlignment = VerticalAlignment.Top;
        // The pane is never taller than the space beside the list; its body
        // scrolls instead.
        pane.SetBinding(FrameworkElement.MaxHeightProperty,
            new System.Windows.Data.Binding(nameof(ActualHeight)) { Source = _details });
        // The binding reads _details' ActualHeight, so the cap follows as the window resizes.
        _details.Content = pane;
    }
}
