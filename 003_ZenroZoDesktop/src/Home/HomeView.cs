/*
 * Builds a shop's home dashboard: a header, a row of figure cards, a weekly sales chart,
 * quick-action tiles, the latest bills and a low-stock list, each held in its own ContentControl.
 * Build lays out the page once. On Loaded the view starts two timers, and LoadAll starts
 * independent fetches through Ask; each fetch stores its JSON answer in a field and calls the
 * matching Render method, which rebuilds its box from those fields. A field still null renders as
 * a placeholder, so a Render method can run before or after its data arrives. The shell's
 * permissions decide which boxes, fetches and shortcuts appear, and _period picks the spans that
 * Compare and BillSpan work out on yyyy-MM-dd strings.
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
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Ui;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Home;

/// <summary>
/// A view of six boxes rebuilt independently from shared fields; the shell supplies the server
/// connection, permissions, preferences and navigation.
/// </summary>
public sealed class HomeView : UserControl
{
    /// <summary>
    /// The most quick-action tiles shown and the most actions the customize list lets a user tick;
    /// the tile grid is five by two, so ten fills it exactly.
    /// </summary>
    public const int MaxQuick = 10;

    /// <summary>
    /// Kept for permissions, preferences, navigation and logout; Can reads its Info on every call,
    /// so permissions are never cached here.
    /// </summary>
    private readonly ShellView _shell;
    /// <summary>
    /// Taken from the shell once in the constructor; every request goes through Ask, which wraps
    /// this.
    /// </summary>
    private readonly ShopServer _api;
    /// <summary>
    /// Each tick rebuilds the whole header, so the clock text and the date it shows are at most
    /// thirty seconds stale.
    /// </summary>
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// Each tick reloads the recent bills and the sale figure; purchases, stock and the chart are
    /// loaded only once per Loaded.
    /// </summary>
    private readonly DispatcherTimer _recentTimer = new() { Interval = TimeSpan.FromSeconds(60) };

    private readonly Grid _back = new(); // the wallpaper's colour
    /// <summary>
    /// Never takes the pointer, and clips its children, so shapes placed at negative or oversized
    /// offsets by PlaceOrbs stay inside the view.
    /// </summary>
    private readonly Canvas _orbs = new() { IsHitTestVisible = false, ClipToBounds = true };
    /// <summary>
    /// The page grid inside the scroll viewer; Build binds its height to the viewport through Fit.
    /// </summary>
    private readonly Grid _page = new();
    private readonly ContentControl _head = new() { Focusable = false }; // business + date, and who's signed in
    private readonly ContentControl _cards = new() { Focusable = false }; // sale · purchase · to collect · in stock
    private readonly ContentControl _chart = new() { Focusable = false }; // sales, this week beside last
    private readonly ContentControl _quick = new() { Focusable = false }; // the new-bill tiles
    private readonly ContentControl _recent = new() { Focusable = false }; // latest bills
    private readonly ContentControl _low = new() { Focusable = false }; // what's running out
    /// <summary>
    /// Stored on Loaded so Unloaded unhooks OnAlt from the same window it was attached to, without
    /// looking the window up again.
    /// </summary>
    private Window? _window;
    /// <summary>
    /// The server's business node; RenderHead uses its name only when the shell has no shop name.
    /// </summary>
    private JsonNode? _business;
    private bool _light; // the desk's wallpaper, by its tone rather than the theme
    /// <summary>
    /// The period's sales summary; null while loading, after a failed request or right after the
    /// period changes, and in each case the sale card shows placeholders.
    /// </summary>
    private JsonNode? _sale;
    /// <summary>
    /// The sales summary for the span the period is compared with; the change chip needs both this
    /// and _sale.
    /// </summary>
    private JsonNode? _salePrev;
    private JsonNode? _buy;
    private JsonNode? _buyPrev;
    /// <summary>
    /// Customer dues; only fetched, and only read, when the user has party.view.
    /// </summary>
    private JsonNode? _receive;
    /// <summary>
    /// Stock counts (items, low, out) shared by the stock card and the low-stock box's link label.
    /// </summary>
    private JsonNode? _stockSum;
    private JsonNode? _customers;
    /// <summary>
    /// Sales report rows from last week's Monday through today, read by RenderChart for both lines.
    /// </summary>
    private JsonNode? _week;
    private JsonNode? _recentBills;
    private JsonNode? _lowList;
    /// <summary>
    /// Set once the recent-bills request has finished, even when it returned null, so the box can
    /// tell still loading (placeholder rows) from loaded with nothing (the no-bills text).
    /// </summary>
    private bool _recentLoaded;
    /// <summary>
    /// Same role as _recentLoaded, for the low-stock list.
    /// </summary>
    private bool _lowLoaded;
    /// <summary>
    /// One of the keys in Periods; PeriodButton and RenderCards look it up with First, so it must
    /// always be one of them.
    /// </summary>
    private string _period = "today";

    /// <summary>
    /// PaintWallpaper reads Via as the background colour and Light to choose the ink and accent
    /// shades.
    /// </summary>
    public sealed record Wall(string From, string Via, string To, string Glow, bool Light = false);

    // The wallpapers by name; the page is laid on the one called « surface ».
    public static readonly IReadOnlyDictionary<string, Wall> Wallpapers = new Dictionary<string, Wall>
    {
        ["surface"] = new Wall("#f4fbfa", "#f4fbfa", "#f4fbfa", "#f4fbfa", Light: true),
    };

    // The periods the figures can be read over: key, label, and what it is set against.
    private static readonly (string Key, string Label, string Line)[] Periods =
    {
        ("today", "home.pToday", "home.vsYesterday"),
        ("yesterday", "home.pYesterday", "home.vsDayBefore"),
        ("week", "home.pWeek", "home.vsLastWeek"),
        ("month", "home.pMonth", "home.vsLastMonth"),
    };

    private static readonly string[] MonthsShort = { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sept", "Oct", "Nov", "Dec" };
    /// <summary>
    /// RenderHead indexes this by month minus one for the English date, so the month names don't
    /// depend on the culture's own names.
    /// </summary>
    private static readonly string[] MonthsLong = { "January", "February", "March", "April", "May", "June", "July", "August", "September", "October", "November", "December" };

    // bill no · customer · time · status · amount
    private static readonly GridLength[] BillColumns =
    {
        new(1.25, GridUnitType.Star),
        new(1.6, GridUnitType.Star),
        new(0.85, GridUnitType.Star),
        new(0.85, GridUnitType.Star),
        new(1, GridUnitType.Star),
    };

    /// <summary>
    /// Build runs first, so every box exists and shows placeholders before any data is asked for.
    /// </summary>
    public HomeView(ShellView shell)
    {
        // The shell must already carry its Api, since it is read here and not again.
        _shell = shell;
        _api = shell.Api;
        Build();
        // Timer handlers are attached here and detached on Unloaded, so a view that is unloaded
        // and loaded again never ticks twice per interval.
        Loaded += async (_, _) => {
            _clock.Tick += OnClock;
            _clock.Start();
            _recentTimer.Tick += OnRecentTimer;
            _recentTimer.Start();
            // LoadAll runs without waiting for anything else; the handlers below still run as soon
            // as this one reaches its first await.
            await LoadAll();
        };
        // Loaded handlers run in the order they were added, so _window is set here before the next
        // handler reads it.
        Loaded += (_, _) => _window = Window.GetWindow(this);
        // PreviewKeyDown on the window lets Alt shortcuts work wherever focus is inside it.
        Loaded += (_, _) => { if (_window != null) _window.PreviewKeyDown += OnAlt; };
        Unloaded += (_, _) => { if (_window != null) _window.PreviewKeyDown -= OnAlt; };
        // Stops both timers and detaches them, so a view taken out of the tree stops refreshing
        // and rebuilding itself.
        Unloaded += (_, _) => { _clock.Stop(); _clock.Tick -= OnClock; _recentTimer.Stop(); _recentTimer.Tick -= OnRecentTimer; };
    }

    /// <summary>
    /// Rebuilding the whole header also rebuilds the period button and its popup.
    /// </summary>
    private void OnClock(object? sender, EventArgs e) => RenderHead();

    // the latest bills and the sale figure come in on their own every minute
    private async void OnRecentTimer(object? sender, EventArgs e)
        => await Task.WhenAll(LoadRecent(), LoadSale());

    // One frozen brush per colour; the opacity comes per use.
    private static SolidColorBrush Hex(string hex, double opacity = 1)
    {
        // ConvertFromString takes the #rrggbb or #aarrggbb text and throws on anything it can't
        // parse; a new brush is made on every call.
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)) { Opacity = opacity };
        // A frozen brush can't be changed afterwards and can be shared freely between elements.
        brush.Freeze();
        return brush;
    }
    /// <summary>
    /// White at the given opacity, whatever the wallpaper; used for text on the dark tooltip.
    /// </summary>
    private static Brush White(double opacity) => Hex("#ffffff", opacity);

    // The ink a page wears depends on its wallpaper: light on a dark desk, dark on a light one.
    private Brush Ink(double opacity) => _light ? Hex("#161d1d", opacity) : White(opacity);

    // The colours read against the wallpaper, each in a shade that suits its tone.
    private Brush Up => _light ? Hex("#18794e") : Hex("#86e3b0");
    /// <summary>
    /// Each colour gives its first shade on a light wallpaper and its second on a dark one; _light
    /// must be set by PaintWallpaper before any of them is read.
    /// </summary>
    private Brush Khata => _light ? Hex("#9a6700") : Hex("#f8d27a");
    private Brush Buying => _light ? Hex("#b4530a") : Hex("#ffb98f");
    private Brush Danger => _light ? Hex("#ba1a1a") : Hex("#ffa59a");
    /// <summary>
    /// On a dark wallpaper this is the stock white brush, which is still a SolidColorBrush, so Draw
    /// can cast it to read its colour.
    /// </summary>
    private Brush Trend => _light ? Hex("#006a67") : Brushes.White;

    /// <summary>
    /// Rebuilds a solid brush from its colour text with a new opacity; Color.ToString gives
    /// #AARRGGBB, so any alpha the colour carries is kept. Any other brush is returned unchanged,
    /// without the opacity.
    /// </summary>
    private static Brush Faded(Brush b, double opacity)
        => b is SolidColorBrush s ? Hex(s.Color.ToString(), opacity) : b;

    /// <summary>
    /// Named values become a dictionary for Texts.T, or null when there are none; passing the same
    /// name twice makes ToDictionary throw.
    /// </summary>
    private static string T(string key, params (string, object?)[] values)
        => Texts.T(key, values.Length == 0 ? null : values.ToDictionary(v => v.Item1, v => v.Item2));

    /// <summary>
    /// False while the shell has no Info yet, so every permission-gated box stays hidden until it
    /// does.
    /// </summary>
    private bool Can(string permission) => _shell.Info?.Permissions.Contains(permission) ?? false;

    /// <summary>
    /// The sign is put in front here so Money.Rupee only ever sees a non-negative amount: -12345
    /// becomes "-" followed by the text for 12345. Math.Abs throws OverflowException for
    /// long.MinValue.
    /// </summary>
    public static string Rupees(long paise) => (paise < 0 ? "-" : "") + Money.Rupee(Math.Abs(paise));

    // "one bill" / "2 bills" — the language reads the number itself.
    // « 1 bill » / « 2 bills » / « १ चालान » / « 2 चालान »
    private static string BillCount(long n) => n == 1 ? T("home.oneBill") : T("home.nBills", ("n", n));

    // The desk's whole counts, grouped the Indian way in lakhs and thousands.
    // 5,23,640 / 9,876
    private static string Count(long n)
        => n.ToString("#,##,##0", CultureInfo.GetCultureInfo("en-IN"));

    // Assembled once; each box is filled again from the server's answers after that.
    private void Build()
    {
        // One cell holding layers in order: the background, the orbs, and (added at the end) the
        // scroll viewer, so the page is drawn on top.
        var layers = new Grid();
        layers.Children.Add(_back);
        layers.Children.Add(_orbs);
        // The orbs' sizes and offsets are fractions of the view's size, so they are recomputed on
        // every resize.
        SizeChanged += (_, _) => PlaceOrbs();

        // Top and bottom margins add up to 32, the same amount the Fit converter takes off the
        // viewport height, so the page fills the viewport exactly.
        _page.Margin = new Thickness(22, 14, 22, 18);
        // Rows: the header and the cards take their own height, and the work area below takes
        // whatever is left.
        _page.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _page.RowDefinitions.Add(new() { Height = GridLength.Auto });
        _page.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });

        Place(_page, _head, 0);
        _cards.Margin = new Thickness(0, 12, 0, 0);
        Place(_page, _cards, 1);

        // Two columns with a 14-pixel gutter. With 1000 pixels across, 986 are shared 1.6 to 1,
        // about 607 on the left and 379 on the right; the right never goes below 360, so on narrow
        // windows the left shrinks first.
        var work = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        work.ColumnDefinitions.Add(new() { Width = new GridLength(1.6, GridUnitType.Star) });
        work.ColumnDefinitions.Add(new() { Width = new GridLength(14) });
        work.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star), MinWidth = 360 });

        // The chart and the recent bills share the left column in equal halves, with a 14-pixel
        // gap.
        var left = new Grid();
        left.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        left.RowDefinitions.Add(new() { Height = new GridLength(14) });
        left.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        Place(left, _chart, 0);
        Place(left, _recent, 2);
        work.Children.Add(left);

        // Quick actions take their own height on the right, and the low-stock list takes what
        // remains below them.
        var right = new Grid();
        right.RowDefinitions.Add(new() { Height = GridLength.Auto });
        right.RowDefinitions.Add(new() { Height = new GridLength(14) });
        right.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        Place(right, _quick, 0);
        Place(right, _low, 2);
        Grid.SetColumn(right, 2);
        work.Children.Add(right);
        Place(_page, work, 2);

        // Scrolls only when the page's least height is more than the viewport can show.
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false, Content = _page };
        // The page height follows the viewport: 900 pixels of viewport give a 868-pixel page that
        // fills it; 500 give the 600-pixel minimum, and the viewer scrolls.
        _page.SetBinding(HeightProperty,
            new System.Windows.Data.Binding("ViewportHeight") { Source = scroll, Converter = new Fit(32, 600) });
        layers.Children.Add(scroll);
        Content = layers;

        // Must come before RenderAll, since every Ink and accent colour depends on the _light flag
        // set here.
        PaintWallpaper();
        RenderAll();
    }

    /// <summary>
    /// Sets the row before adding, so the element lands in its row of the grid.
    /// </summary>
    private static void Place(Grid g, UIElement e, int row)
    {
        Grid.SetRow(e, row);
        g.Children.Add(e);
    }

    private void PaintWallpaper()
    {
        // Clears both layers so painting again never stacks a second copy of the wallpaper.
        _back.Children.Clear();
        _orbs.Children.Clear();
        // The indexer throws KeyNotFoundException if no wallpaper is registered under this name.
        var desk = Wallpapers["surface"];
        // Everything rendered after this reads _light for its ink, so boxes drawn before a repaint
        // keep their earlier colours until rendered again.
        _light = desk.Light;

        // The background is a single solid colour taken from the wall's Via value.
        _back.Background = Hex(desk.Via);
    }

    // The desk grows and shrinks with the window, so the glow is put back where it belongs after it does.
    private void PlaceOrbs()
    {
        double w = ActualWidth > 0 ? ActualWidth : 1200, h = ActualHeight > 0 ? ActualHeight : 800;
        (double X, double Y, double D)[] at =
        {
            (-0.06 * w, -0.18 * h, 0.46 * w),
            (w - 0.40 * w, h - 0.22 * w, 0.52 * w),
            (0.40 * w, 0.25 * h, 0.22 * w),
        };
        // Stops at whichever runs out first, the canvas's children or the positions, so a
        // different number of children never indexes past either array.
        for (int i = 0; i < _orbs.Children.Count && i < at.Length; i++)
        {
            // Every orb must be a FrameworkElement, since its Width and Height are set here.
            var g = (FrameworkElement)_orbs.Children[i];
            g.Width = g.Height = at[i].D;
            Canvas.SetLeft(g, at[i].X);
            Canvas.SetTop(g, at[i].Y);
        }
    }

    // A white board with a hairline edge and rounded corners that holds one box of the desk.
    private Border Glass(UIElement child, double radius = 12) => new()
    {
        Child = child,
        CornerRadius = new CornerRadius(radius),
        ClipToBounds = true,
        Background = Brushes.White,
        BorderBrush = (Brush)FindResource("Line"),
        BorderThickness = new Thickness(1),
    };

    /// <summary>
    /// Square image from the shared picture store, in the given size.
    /// </summary>
    private static Image Pic(string name, double size) => new() { Source = Pictures.Get(name), Width = size, Height = size };

    // A title across a box's top, in caps.
    private TextBlock Caps(string text) => new()
    {
        Text = text.ToUpper(CultureInfo.CurrentCulture),
        FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = Ink(0.75), VerticalAlignment = VerticalAlignment.Center,
    };

    // A placeholder bar shown while a figure is on its way.
    private Border Skeleton(double width, double height) => new()
    {
        Width = width, Height = height, CornerRadius = new CornerRadius(4),
        Background = Ink(0.14), VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    // A flat button that lights up under the pointer.
    private Button Hot(UIElement content, Action go, double radius = 8, Thickness? padding = null)
    {
        // The border carries the background, so the hover tint set below shows behind the content.
        var face = new Border
        {
            Child = content, CornerRadius = new CornerRadius(radius),
            Padding = padding ?? new Thickness(10, 3, 10, 3),
            Background = Brushes.Transparent,
        };
        // Content stretches across the button, so rows such as a bill's fill the whole width; the
        // foreground is passed on to text inside.
        var b = new Button { Content = face, Cursor = Cursors.Hand, HorizontalContentAlignment = HorizontalAlignment.Stretch, Foreground = Ink(1) };
        // The style is looked up by key as a resource reference, so it follows any later change to
        // that resource.
        b.SetResourceReference(StyleProperty, "BareButton");
        // A faint tint of the ink under the pointer, cleared again when the pointer leaves.
        b.MouseEnter += (_, _) => face.Background = Ink(0.08);
        b.MouseLeave += (_, _) => face.Background = Brushes.Transparent;
        b.Click += (_, _) => go();
        return b;
    }

    // A box's "see all" link, with a chevron after the words.
    private Button More(string text, Action go)
    {
        // Words then a right chevron, in a row handed to Hot so the whole link reacts to the
        // pointer.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = text, FontSize = 12, Foreground = Ink(0.8), VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(new Icon { Data = (Geometry)FindResource("Icon.ChevronRight")!, Size = 14, Foreground = Ink(0.6), Margin = new Thickness(2, 0, 0, 0) });
        // Tighter corners and padding than Hot's defaults, so the link fits inside a box's header.
        return Hot(row, go, 6, new Thickness(6, 2, 4, 2));
    }

    // The head of a box: icon, title, and an optional control on the right.
    private DockPanel BoxHead(string icon, string title, FrameworkElement? right = null)
    {
        // With LastChildFill the child added last, the title, takes the space between the icon on
        // the left and the optional control on the right.
        var row = new DockPanel { Margin = new Thickness(16, 12, 12, 6), LastChildFill = true };
        row.Children.Add(Docked(Pic(icon, 16), Dock.Left, new Thickness(0, 0, 8, 0)));
        // The right-hand control has to be added before the title, or the title would fill that
        // space instead.
        if (right != null) row.Children.Add(Docked(right, Dock.Right));
        row.Children.Add(Caps(title));
        return row;
    }

    // a small tinted label in the tone's own colour
    private static Border Chip(string text, Brush tone) => new()
    {
        CornerRadius = new(6), Padding = new(7, 1, 7, 2), Background = Faded(tone, 0.16),
        HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = tone },
    };

    // Sets where an element docks, and its margin if one is given.
    private static T2 Docked<T2>(T2 e, Dock side, Thickness? margin = null) where T2 : FrameworkElement
    {
        // The dock side only has an effect when the element's parent is a DockPanel; the margin is
        // replaced only when one is given.
        DockPanel.SetDock(e, side);
        // A null margin leaves the element's own margin as it is.
        if (margin is { } m) e.Margin = m;
        return e;
    }

    /// <summary>
    /// All navigation from the desk's boxes goes through the shell with a route path.
    /// </summary>
    private void Go(string path) => _shell.Navigate(path);

    // Alt+letter opens the quick action that carries the letter.
    public void OnAlt(object? sender, KeyEventArgs e)
    {
        // WPF reports a key held with Alt as Key.System, and the letter itself as the SystemKey
        if (e.Key != Key.System || Keyboard.Modifiers != ModifierKeys.Alt) return;
        // The key's enum name: a letter key gives one character such as "S", while digits give
        // names such as "D1", so the length check below lets only letters through.
        var letter = e.SystemKey.ToString();
        // Marked handled only when a tile actually opened, so any other Alt combination is left to
        // the rest of the window.
        if (letter.Length == 1 && AltOpen(letter[0])) e.Handled = true;
    }

    /// <summary>
    /// Public, so a key can be fed in without a keyboard event; returns whether anything opened.
    /// </summary>
    public bool AltOpen(char letter)
    {
        // only a tile the desk is showing right now opens — shortcuts go with what the shop can reach
        var chosen = _shell.Prefs.Quick ?? QuickActions.Default;
        // Matches letters without regard to case and picks the first action in QuickActions.All
        // that also is among the chosen keys and is permitted, so the order of that list settles
        // any clash between shortcuts.
        var a = QuickActions.All.FirstOrDefault(x => x.Alt is { } c
            && char.ToUpperInvariant(c) == char.ToUpperInvariant(letter)
            && chosen.Contains(x.Key)
            && (x.Permission == null || Can(x.Permission)));
        // Nothing matched: no navigation, and OnAlt leaves the key unhandled.
        if (a == null) return false;
        Go(a.Path);
        return true;
    }

    // A server error, a failed request or a timeout leaves that part of the desk empty; any other
    // exception goes on to the caller.
    private async Task<JsonNode?> Ask(string path, params (string Key, string Value)[] query)
    {
        // Null stands for "no answer" throughout this view; every Render method treats it the same
        // as data not yet loaded.
        try { return await _api.Get(path, query); }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException) { return null; }
    }
    /// <summary>
    /// Worked out afresh on every read, from the current UTC instant through India.Today.
    /// </summary>
    private string Today => India.Today(DateTimeOffset.UtcNow);

    // A day moved a number of days either way. Arithmetic on the wire's own words, never on a
    // DateTime that still remembers the machine's zone.
    private static string AddDay(string d, int n)
    {
        // ParseExact throws FormatException for anything not written exactly as four-digit year,
        // month and day.
        var dt = DateTime.ParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // AddDays carries across month and year ends, so the first of a month moved back a day
        // gives the last day of the month before, leap days included.
        dt = dt.AddDays(n);
        return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    // The span a period names — read against what the shop's own clock says, not a client's.
    public static (string From, string To) BillSpan(string p, string today, string day, string from, string to)
    {
        // Year and month are read from their fixed places in the yyyy-MM-dd text; only the
        // financial-year case uses them.
        var y = int.Parse(today[..4], CultureInfo.InvariantCulture);
        var m = int.Parse(today.Substring(5, 2), CultureInfo.InvariantCulture);
        switch (p)
        {
            // Yesterday on its own, as a one-day span.
            case "yesterday": return (AddDay(today, -1), AddDay(today, -1));
            // From this week's Monday through today, so on a Monday it is a single day.
            case "week":      return (Monday(today), today);
            // today[..8] keeps the year, month and both dashes, so adding 01 gives the first of
            // the month.
            case "month":     return (today[..8] + "01", today);
            case "lastMonth":
            {
                // The day before the first of this month is the last day of the month before; its
                // own first day then opens the span.
                var before = AddDay(today[..8] + "01", -1);
                return (before[..8] + "01", before);
            }
            case "year":
            {
                // the financial year begins on the first of April
                var start = (m >= 4 ? y : y - 1) + "-04-01";
                return (start, today);
            }
            // The day passed in, used only by the day period.
            case "day":   return (day, day);
            // Fixed-width digit strings sort in date order under an ordinal comparison, so
            // reversed bounds are swapped rather than rejected.
            case "range": return string.CompareOrdinal(from, to) > 0 ? (to, from) : (from, to);
            // Today and any key not listed above give today alone.
            default:      return (today, today);
        }
    }

    public static string Monday(string day)
    {
        var d = DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // DayOfWeek counts Sunday as 0, so Sunday steps back six days, Monday none and Wednesday
        // two.
        var back = ((int)d.DayOfWeek + 6) % 7; // the week opens on a Monday, as the shops keep it
        return AddDay(day, -back);
    }

    // The span a period names with what it is measured against: a week against the week before,
    // a month to date against the same days of the month before (cut at that month's last day),
    // anything else against the day before.
    public static (string From, string To, string PrevFrom, string PrevTo) Compare(string p, string today)
    {
        // Only the period and today matter here, so today is passed for the day and range bounds
        // as well.
        var (from, to) = BillSpan(p, today, today, today, today);
        switch (p)
        {
            case "week":
                // The same weekdays a week earlier: on a Wednesday, Monday to Wednesday is set
                // against last week's Monday to Wednesday.
                return (from, to, AddDay(from, -7), AddDay(to, -7));
            case "month":
            {
                // Stepping back a day from this month's first gives the month before's last day.
                var before = AddDay(from, -1); // the last day of the month before
                var pFrom = before[..8] + "01";
                // The month before's first day through the same day number as today. If today is
                // the 31st and the month before has 30 days, day 31 compares after its last day,
                // so the span is cut at day 30.
                var pTo = before[..8] + to[8..];
                return (from, to, pFrom, string.CompareOrdinal(pTo, before) > 0 ? before : pTo);
            }
            default:
                // Any other period is shifted back by a single day: today against yesterday,
                // yesterday against the day before.
                return (from, to, AddDay(from, -1), AddDay(to, -1));
        }
    }

    // Percentage movement, or null where there is no earlier figure to measure against.
    public static double? Change(long now, long before) => before > 0 ? (now - before) * 100.0 / before : null;

    // -- a figure arrives the moment it does, and a failure to get one is that item's own problem --
    private async Task LoadAll()
    {
        // The root request fills only the business node, which the header uses for the shop name;
        // each item renders its own box as soon as its answer is in.
        var loads = new List<Task> { Fill(async () => { var b = await Ask(""); _business = b?["business"]; }, RenderHead), LoadSale(), LoadBuy(), LoadRecent(), LoadWeek(), LoadLow() };
        // dues and customers need party rights, the stock summary needs stock rights
        if (Can("party.view")) loads.Add(Fill(async () => _receive = await Ask("/dues", ("kind", "customer")), RenderCards));
        // One party is asked for only because the card reads just the summary's party count.
        if (Can("party.view")) loads.Add(Fill(async () => _customers = await Ask("/parties", ("kind", "customer"), ("limit", "1")), RenderCards));
        // The stock summary feeds the stock card and also the count shown on the low-stock link,
        // so both boxes are rendered.
        if (Can("stock.view")) loads.Add(Fill(async () => _stockSum = await Ask("/stock/summary"), () => { RenderCards(); RenderLow(); }));
        // Waits for every load, so an exception Ask does not catch comes out of LoadAll and
        // reaches the Loaded handler.
        await Task.WhenAll(loads);
    }
    /// <summary>
    /// The box is rendered only once its own load has finished, and not at all if the load throws.
    /// </summary>
    private static async Task Fill(Func<Task> load, Action render) { await load(); render(); }

    // The period's sales beside those of the span it is compared with. An answer for a period
    // that has since been changed is dropped.
    private async Task LoadSale()
    {
        // Without sales rights nothing is asked for, and the sale card is not shown.
        if (!Can("sales.view")) return;
        // Remembers which period the request belongs to, so the check below can spot a change of
        // period made meanwhile.
        var asked = _period;
        var (from, to, pFrom, pTo) = Compare(asked, Today);
        // Both spans are asked for at once; limit 1 keeps the list short, since only the summary
        // is read.
        var now = Ask("/sales/invoices", ("from", from), ("to", to), ("limit", "1"));
        var before = Ask("/sales/invoices", ("from", pFrom), ("to", pTo), ("limit", "1"));
        await Task.WhenAll(now, before);
        if (asked != _period) return; // the picker was changed while this was on its way back
        // Result does not block here, since both tasks have already finished.
        _sale = now.Result?["summary"];
        _salePrev = before.Result?["summary"];
        RenderCards();
    }

    // The period's purchases beside those of the span it is compared with.
    private async Task LoadBuy()
    {
        // Without purchase rights no request is sent and there is no purchase card.
        if (!Can("purchase.view")) return;
        var asked = _period;
        var (from, to, pFrom, pTo) = Compare(asked, Today);
        var now = Ask("/purchases", ("from", from), ("to", to), ("limit", "1"));
        var before = Ask("/purchases", ("from", pFrom), ("to", pTo), ("limit", "1"));
        await Task.WhenAll(now, before);
        // An answer for a period that has since changed is thrown away, the same check as in
        // LoadSale.
        if (asked != _period) return;
        _buy = now.Result?["summary"];
        _buyPrev = before.Result?["summary"];
        RenderCards();
    }

    // the latest twenty bills; the table shows as many as fit
    private async Task LoadRecent()
    {
        // Runs once on Loaded and again on every tick of the one-minute timer; without sales
        // rights it does nothing.
        if (!Can("sales.view")) return;
        // No period is involved, so an answer is never stale and is always stored.
        _recentBills = await Ask("/sales/invoices", ("limit", "20"));
        // Marked loaded even when the request failed, so the box shows the empty-state text rather
        // than placeholders.
        _recentLoaded = true;
        RenderRecent();
    }

    private async Task LoadWeek()
    {
        if (!Can("report.view")) return;
        // Starts at last week's Monday, so the answer covers every day the chart's last-week line
        // needs as well as this week so far; on a Wednesday that is ten days.
        _week = await Ask("/reports/sales", ("from", AddDay(Monday(Today), -7)), ("to", Today));
        // The chart is redrawn even when the answer is null, and in that case it keeps its
        // placeholder total.
        RenderChart();
    }

    private async Task LoadLow()
    {
        if (!Can("stock.view")) return;
        // Only the first eight items marked for reorder; the box shows as many as fit.
        _lowList = await Ask("/stock", ("filter", "reorder"), ("limit", "8"));
        // Set whatever the answer was, so the box swaps its placeholder rows for either the list
        // or the all-stocked text.
        _lowLoaded = true;
        RenderLow();
    }

    // Choosing the period already shown does nothing; another one clears the sale and purchase
    // figures and fetches them again.
    private async Task ChangePeriod(string p)
    {
        // The same period again does nothing, so figures already shown are not fetched a second
        // time.
        if (p == _period) return;
        _period = p;
        // Clearing all four makes the cards show placeholders at once, instead of the old period's
        // figures under the new period's label.
        _sale = _salePrev = _buy = _buyPrev = null;
        // The header holds the period button, whose label and tick come from _period.
        RenderHead();
        RenderCards();
        // Each load checks the period on return, so a later change of period drops these answers.
        await Task.WhenAll(LoadSale(), LoadBuy());
    }

    // -- the boxes ───────────────────────────────────────────────────────

    private void RenderAll()
    {
        // a cell without its own colour takes the page's ink
        TextElement.SetForeground(_page, Ink(1));
        // Each Render method replaces its box's content as a whole, so calling them in any order
        // gives the same page.
        RenderHead();
        RenderCards();
        RenderChart();
        RenderQuick();
        RenderRecent();
        RenderLow();
    }

    /// <summary>
    /// Re-renders every box, keeping the wallpaper as it is.
    /// </summary>
    private void Rebuild() => RenderAll();

    // -- Business · date and time ───────
    private void RenderHead()
    {
        // Throws TimeZoneNotFoundException if the system can't resolve this zone id.
        var ist = TimeZoneInfo.FindSystemTimeZoneById("Asia/Kolkata");
        var now = TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, ist);
        var hi = Lang.Hindi;
        // In Hindi the culture's own day and month names are used; in English the weekday, day,
        // full month name from MonthsLong, and year are joined by hand.
        var ci = CultureInfo.GetCultureInfo(hi ? "hi-IN" : "en-IN");
        var nameDate = hi ? now.ToString("dddd, d MMMM yyyy", ci) : $"{now:dddd}, {now.Day} {MonthsLong[now.Month - 1]} {now.Year}";
        // The current instant is passed as ISO 8601 round-trip text.
        var timeNow = Words.Time(DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture), hi);

        var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
        // a long shop name is cut short with an ellipsis
        titleRow.Children.Add(new TextBlock
        {
            Text = _shell.Info?.ShopName ?? (string?)_business?["name"] ?? "",
            FontSize = 24, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Bottom,
        });
        // The time sits after the shop name, both aligned to the bottom so they share a baseline.
        titleRow.Children.Add(new TextBlock
        {
            Text = timeNow, FontSize = 15, Foreground = Ink(0.8), Margin = new Thickness(14, 0, 0, 3),
            VerticalAlignment = VerticalAlignment.Bottom,
        });
        // The name and time line, then the meta line below it.
        left.Children.Add(titleRow);
        // "<user> · <role> · <date>"
        var meta = new TextBlock { FontSize = 13, Foreground = Ink(0.8), Margin = new Thickness(0, 1, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis };
        // Each part is added only when present, and a separator goes before a part only if
        // something already precedes it: with no user name the role starts the line, and with
        // neither the date stands alone.
        if (_shell.Info?.UserName is { Length: > 0 } userName) meta.Inlines.Add(new Run(userName) { FontWeight = FontWeights.SemiBold, Foreground = Ink(1) });
        if (_shell.Info?.Role is { Length: > 0 } role) meta.Inlines.Add(new Run((meta.Inlines.Count > 0 ? " · " : "") + T("role." + role)));
        meta.Inlines.Add(new Run((meta.Inlines.Count > 0 ? " · " : "") + nameDate));
        left.Children.Add(meta);

        var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The period only affects the sale and purchase cards, so the button shows only when at
        // least one of them can show.
        if (Can("sales.view") || Can("purchase.view")) tools.Children.Add(PeriodButton());
        // Logout is always on offer.
        tools.Children.Add(Pill("Icon.LogOut", T("nav.logout"), _shell.RequestLogout));

        // The tools are docked right before the left side is added, so the left side takes what is
        // left and its lines are trimmed first.
        var head = new DockPanel();
        head.Children.Add(Docked(tools, Dock.Right, new Thickness(12, 0, 0, 0)));
        head.Children.Add(left);
        _head.Content = head;
    }

    // A button on the desk's top line.
    private Button Pill(string icon, string text, Action run, bool chevron = false)
    {
        // The icon, the words, and an optional chevron, side by side.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // One tonal brush from resources for the icon, the words and the chevron.
        var ink = (Brush)FindResource("MedStrong");
        // An icon is shown whenever a resource key is given.
        if (icon != null) row.Children.Add(new Icon
        {
            Data = (Geometry)FindResource(icon)!, Size = 15, Foreground = ink,
            Margin = new Thickness(0, 0, 7, 0),
        });
        row.Children.Add(new TextBlock { Text = text, FontSize = 13, FontWeight = FontWeights.Medium, Foreground = ink, VerticalAlignment = VerticalAlignment.Center });
        if (chevron) row.Children.Add(new Icon
        {
            Data = (Geometry)FindResource("Icon.ChevronDown")!, Size = 14, Foreground = ink, // tonal like the label, not a flat grey
            Margin = new Thickness(6, 0, 0, 0),
        });
        // A corner radius of half the 34-pixel height gives fully round ends.
        var face = new Border
        {
            Height = 34, CornerRadius = new CornerRadius(17), Padding = new Thickness(14, 0, 14, 0),
            Background = Brushes.White, BorderBrush = (Brush)FindResource("LineStrong"), BorderThickness = new Thickness(1),
            Child = row,
        };
        // The left margin spaces pills that stand side by side.
        var b = new Button { Content = face, Cursor = Cursors.Hand, Margin = new Thickness(8, 0, 0, 0) };
        b.SetResourceReference(StyleProperty, "BareButton");
        Ripple.Add(b, face);
        b.Click += (_, _) => run();
        // Screen readers get the visible text as the button's name.
        AutomationProperties.SetName(b, text);
        return b;
    }

    // « Today ▾ » on the desk's top right — the period the sale and purchase figures are read over.
    private Button PeriodButton()
    {
        // First throws InvalidOperationException if _period is not a key in Periods; ChangePeriod
        // is only ever called with those keys.
        var label = T(Periods.First(p => p.Key == _period).Label);
        // StaysOpen false closes the popup on a click outside it; transparency lets the sheet's
        // shadow show.
        var popup = new Popup { Placement = PlacementMode.Bottom, VerticalOffset = 6, StaysOpen = false, AllowsTransparency = true };

        // The popup is made first, so the click can open it; the button becomes its anchor just
        // after.
        var b = Pill("Icon.CalendarClock", label, () => popup.IsOpen = true, chevron: true);
        popup.PlacementTarget = b;

        // one row per period, the chosen one ticked
        var list = new StackPanel { Width = 180 };
        // One row per period, in the order of Periods.
        foreach (var (key, name, _) in Periods)
        {
            // A copy per pass, so each row's click handler keeps its own key.
            var k = key;
            var row = new DockPanel();
            // The tick is docked right before the name is added, so the name fills the rest of the
            // row.
            if (k == _period) row.Children.Add(Docked(new Icon { Data = (Geometry)FindResource("Icon.Check")!, Size = 14, Foreground = (Brush)FindResource("MedStrong") }, Dock.Right));
            row.Children.Add(new TextBlock { Text = T(name), FontSize = 13.5, Foreground = Ink(1) });
            var item = new Button { Content = new Border { Child = row, Padding = new Thickness(14, 8, 14, 8), Background = Brushes.Transparent }, Cursor = Cursors.Hand, HorizontalContentAlignment = HorizontalAlignment.Stretch };
            item.SetResourceReference(StyleProperty, "BareButton");
            // The hover tint goes on the row's own border, found through the button's content.
            item.MouseEnter += (_, _) => ((Border)item.Content).Background = (Brush)FindResource("Sunken");
            item.MouseLeave += (_, _) => ((Border)item.Content).Background = Brushes.Transparent;
            // Closes the popup first; ChangePeriod then rebuilds the header, which replaces this
            // button and popup with new ones.
            item.Click += async (_, _) => { popup.IsOpen = false; await ChangePeriod(k); };
            list.Children.Add(item);
        }
        // No padding, so each row's hover tint reaches the sheet's edges.
        popup.Child = Sheet(list, 0);
        return b;
    }

    // A pop-up's own surface: white, rounded, with a soft shadow and dark text.
    private static Border Sheet(UIElement child, double padding = 12)
    {
        // Six more pixels of padding top and bottom than at the sides.
        var sheet = new Border
        {
            Background = Brushes.White, CornerRadius = new CornerRadius(4),
            Padding = new Thickness(padding, padding + 6, padding, padding + 6),
            Margin = new Thickness(4, 0, 10, 10), Child = child,
            Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Direction = 270, Opacity = 0.22 },
        };
        // The sheet is always white, so its text is given a fixed dark ink whatever the
        // wallpaper's tone.
        TextElement.SetForeground(sheet, Hex("#161d1d"));
        return sheet;
    }

    // The row of figure cards, each beside what it is compared with where that applies.
    private void RenderCards()
    {
        // The comparison wording of the current period, shared by the sale and purchase card
        // notes.
        var s = T(Periods.First(p => p.Key == _period).Line);
        var row = new List<FrameworkElement>();
        if (Can("sales.view"))
        {
            // Null stays null, so the card shows a placeholder rather than zero.
            long? now = _sale == null ? null : Js.Whole(_sale["totalPaise"]);
            long? before = _salePrev == null ? null : Js.Whole(_salePrev["totalPaise"]);
            // Sales use the accent shade for the figure, and a rise counts as good; the change
            // chip needs both spans known. The note reads, for example, the comparison words then
            // the bill count.
            row.Add(Card("sales", T("home.sale"), now == null ? null : Rupees(now.Value), Up,
                now != null && before != null ? Change(now.Value, before.Value) : null,
                true, _sale == null ? null : $"{s} · {BillCount(Js.Whole(_sale["bills"]))}", "/bills/history"));
        }
        // for purchases a rise is not read as good or bad
        if (Can("purchase.view"))
        {
            long? now = _buy == null ? null : Js.Whole(_buy["totalPaise"]);
            long? before = _buyPrev == null ? null : Js.Whole(_buyPrev["totalPaise"]);
            // No tone of its own, so the figure takes the page ink; upIsGood false gives the chip
            // its fixed purchase tone.
            row.Add(Card("purchase", T("home.purchase"), now == null ? null : Rupees(now.Value), null,
                now != null && before != null ? Change(now.Value, before.Value) : null, false,
                _buy == null ? null : $"{s} · {BillCount(Js.Whole(_buy["bills"]))}", "/purchases"));
        }
        // Dues have no comparison, so there is no chip; the note gives how many customers owe.
        if (Can("party.view"))
            row.Add(Card("khata", T("home.toCollect"), _receive == null ? null : Rupees(Js.Whole(_receive["totalPaise"])),
                Khata, null, true, _receive == null ? null : T("home.fromCustomers", ("n", Js.Whole(_receive["count"]))),
                "/bills/udhaar"));
        if (Can("stock.view"))
        {
            // Read once into a local for the checks below.
            var sum = _stockSum;
            // the customer count where known, then how many items are low or out
            string? note = null;
            if (sum != null)
            {
                // Low and out are added into one count, so 8 low and 5 out read as 13.
                var low = T("home.lowOnStock", ("n", Js.Whole(sum["low"]) + Js.Whole(sum["out"])));
                // Present only when the party request came back with a summary; without it the
                // note is the low count alone.
                var customers = _customers?["summary"]?["parties"];
                note = customers != null
                    ? $"{T("home.customersN", ("n", Count(Js.Whole(customers))))} · {low}"
                    : low;
            }
            // Items less those out: 120 items with 5 out shows 115.
            row.Add(Card("stock", T("home.itemsInStock"), sum == null ? null : Count(Js.Whole(sum["items"]) - Js.Whole(sum["out"])),
                null, null, true, note, "/batches"));
        }
        // One equal column per card that is shown.
        var grid = new Grid();
        for (int i = 0; i < row.Count; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            // Seven pixels on each inner side, so neighbouring cards are 14 apart while the outer
            // edges stay flush.
            row[i].Margin = new Thickness(i == 0 ? 0 : 7, 0, i == row.Count - 1 ? 0 : 7, 0);
            Grid.SetColumn(row[i], i);
            grid.Children.Add(row[i]);
        }
        // No permitted cards leaves the row empty rather than showing an empty grid.
        _cards.Content = row.Count == 0 ? null : grid;
    }

    private FrameworkElement Card(string icon, string title, string? big, Brush? tone, double? change,
        bool upIsGood, string? note, string path)
    {
        // The title, the big figure, then a line holding the chip and the note.
        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        body.Children.Add(new TextBlock { Text = title, FontSize = 12.5, Foreground = Ink(0.8), TextTrimming = TextTrimming.CharacterEllipsis });
        // While the figure is missing a 120 by 20 bar stands in, inside a 30-pixel box so the card
        // keeps the height the text would give it.
        FrameworkElement figure = big != null
            ? new TextBlock { Text = big, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = tone ?? Ink(1), TextTrimming = TextTrimming.CharacterEllipsis }
            : new Border { Height = 30, Child = Skeleton(120, 20) };
        body.Children.Add(figure);

        // the change chip, green when the move is good and red when bad; purchases keep one tone
        var sub = new StackPanel { Orientation = Orientation.Horizontal };
        // No chip at all when change is null, as for dues, stock or a zero earlier figure.
        if (change is { } c)
        {
            // A change of exactly zero counts as up. A sale down 12.34 percent shows "▼ 12.3%" in
            // the danger shade, since a fall is bad when up is good.
            bool up = c >= 0, good = up == upIsGood;
            sub.Children.Add(Docked(Chip((up ? "▲" : "▼") + " " + Math.Abs(c).ToString("0.0", CultureInfo.InvariantCulture) + "%",
                upIsGood ? (good ? Up : Danger) : Buying), Dock.Left, new Thickness(0, 0, 6, 0)));
        }
        // A placeholder bar is shown only when both the note and the figure are missing.
        if (note != null) sub.Children.Add(new TextBlock { Text = note, FontSize = 11.5, Foreground = Ink(0.7), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        else if (big == null) sub.Children.Add(Skeleton(90, 10));
        // The fixed 20-pixel height keeps every card's second line level, with or without a chip.
        body.Children.Add(new Border { Height = 20, Child = sub });

        // A tinted rounded square holding the card's picture.
        var badge = new Border { Width = 44, Height = 44, CornerRadius = new CornerRadius(12), Background = Ink(0.1), Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center, Child = new Image { Source = Pictures.Get(icon), Width = 26, Height = 26 } };
        var inner = new DockPanel { Children = { Docked(badge, Dock.Left), body } };
        // The whole card is a button that goes to the card's route.
        var card = Hot(inner, () => Go(path), 16, new Thickness(14, 10, 12, 10));
        var glass = Glass(card);
        // The name goes on the button, which is what takes focus, not on the outer board.
        AutomationProperties.SetName(card, title);
        return glass;
    }

    // -- the week's sales, day by day ──────────────────────────────────

    // This week so far against the one before it.
    private void RenderChart()
    {
        // Without report rights the chart box is emptied, and the space stays blank.
        if (!Can("report.view")) { _chart.Content = null; return; }

        var today = Today;
        var monday = Monday(today);
        // Days since Monday, 0 to 6: Wednesday gives 2.
        var dow = (int)(DateTime.ParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture)
                      - DateTime.ParseExact(monday, "yyyy-MM-dd", CultureInfo.InvariantCulture)).TotalDays;

        // Net paise and bill count per date; rows for the same date are added together.
        var byDay = new System.Collections.Generic.Dictionary<string, (long Net, long Bills)>();
        // With no answer the loop sees an empty array, so every day counts as zero.
        foreach (var r in (_week?["rows"]?.AsArray() ?? new JsonArray()))
        {
            // The cast throws if a row lacks its date.
            var d = (string)r!["date"]!;
            var t = byDay.GetValueOrDefault(d);
            byDay[d] = (t.Net + Js.Whole(r!["netPaise"]), t.Bills + Js.Whole(r!["bills"]));
        }

        // Monday through Sunday of this week.
        var days = Enumerable.Range(0, 7).Select(i => AddDay(monday, i)).ToList();
        var thisWeek = days.Select(d => byDay.GetValueOrDefault(d)).ToList();
        // Last week's figures lined up by weekday, so index i always means the same day of the
        // week.
        var lastWeek = days.Select(d => byDay.GetValueOrDefault(AddDay(d, -7))).ToList();
        // Sums only up to today in both weeks: on a Wednesday, Monday to Wednesday against Monday
        // to Wednesday.
        long ToDate = thisWeek.Take(dow + 1).Sum(v => v.Net);
        long LastToDate = lastWeek.Take(dow + 1).Sum(v => v.Net);

        var g = new Grid();
        g.RowDefinitions.Add(new() { Height = GridLength.Auto });
        g.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });

        var legend = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        legend.Children.Add(new Rectangle { Width = 14, Height = 3, RadiusX = 1.5, RadiusY = 1.5, Fill = Trend, VerticalAlignment = VerticalAlignment.Center });
        legend.Children.Add(new TextBlock { Text = T("home.thisWeek"), FontSize = 11.5, Foreground = Ink(0.75), Margin = new Thickness(6, 0, 14, 0) });
        // A dashed sample matching last week's dashed line.
        legend.Children.Add(new Rectangle { Width = 14, Height = 2, Stroke = Ink(0.5), StrokeThickness = 2, StrokeDashArray = new() { 2, 1.5 }, VerticalAlignment = VerticalAlignment.Center });
        legend.Children.Add(new TextBlock { Text = T("home.lastWeek"), FontSize = 11.5, Foreground = Ink(0.75), Margin = new Thickness(6, 0, 0, 0) });

        var totals = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right };
        // A placeholder total while the report is missing.
        if (_week == null) totals.Children.Add(Skeleton(110, 20));
        else
        {
            totals.Children.Add(new TextBlock { Text = Rupees(ToDate), FontSize = 18, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Right });
            // Change is null when last week's total so far is zero or below, and then no
            // comparison line is shown.
            if (Change(ToDate, LastToDate) is { } moved) totals.Children.Add(new TextBlock
            {
                Text = (moved >= 0 ? "▲" : "▼") + " " + Math.Abs(moved).ToString("0.0", CultureInfo.InvariantCulture) + "% " + T("home.onLastWeek"),
                FontSize = 11.5, Foreground = moved >= 0 ? Up : Danger, HorizontalAlignment = HorizontalAlignment.Right,
            });
        }

        // Totals are docked right first, so the title and legend take the rest.
        var head = new DockPanel { Margin = new Thickness(16, 12, 16, 0) };
        head.Children.Add(Docked(totals, Dock.Right));
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0) };
        titleRow.Children.Add(Docked(Pic("reports", 16), Dock.Left, new Thickness(0, 0, 8, 0)));
        // The title itself is a link to the sales report.
        titleRow.Children.Add(Hot(Caps(T("home.salesWeek")), () => Go("/reports/sales"), 4, new Thickness(0)));
        titleRow.Children.Add(legend);
        head.Children.Add(titleRow);
        g.Children.Add(head);

        // A 46-pixel gutter on the left holds the axis labels, and a 20-pixel row at the bottom
        // the day names.
        var chart = new Grid { Margin = new Thickness(12, 4, 18, 10) };
        chart.ColumnDefinitions.Add(new() { Width = new GridLength(46) });
        chart.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        chart.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        chart.RowDefinitions.Add(new() { Height = new GridLength(20) });

        var axis = new Canvas();
        // The transparent background makes the whole plot hit-testable, so MouseLeave fires when
        // the pointer leaves it, not only when it leaves a line.
        var plot = new Canvas { ClipToBounds = false, Background = Brushes.Transparent };
        AutomationProperties.SetName(plot, T("home.salesWeek"));
        Grid.SetColumn(plot, 1);
        chart.Children.Add(axis);
        chart.Children.Add(plot);

        // seven day names, a seventh of the width each
        var dayNames = new Grid { Margin = new Thickness(0) };
        Grid.SetRow(dayNames, 1);
        Grid.SetColumn(dayNames, 1);
        // Equal columns, matching the x positions Draw uses for each day's centre; today's name is
        // set in bold full ink.
        for (int i = 0; i < 7; i++)
        {
            dayNames.ColumnDefinitions.Add(new ColumnDefinition());
            var name = new TextBlock { Text = DayName(days[i]), FontSize = 11, TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 5, 0, 0), Foreground = i == dow ? Ink(1) : Ink(0.6),
                FontWeight = i == dow ? FontWeights.SemiBold : FontWeights.Normal };
            Grid.SetColumn(name, i);
            dayNames.Children.Add(name);
        }
        chart.Children.Add(dayNames);
        Grid.SetRow(chart, 1);
        g.Children.Add(chart);

        // The plot has no size until layout, so drawing happens on SizeChanged, the first layout
        // included, and again on every resize.
        plot.SizeChanged += (_, _) => Draw(plot, axis, days, thisWeek, lastWeek, dow);
        // Draw leaves the reset action in the plot's Tag; before the first draw the Tag is null
        // and nothing happens.
        plot.MouseLeave += (_, _) => (plot.Tag as Action)?.Invoke();
        _chart.Content = Glass(g);
    }

    private static string DayName(string day)
    {
        // The day's short name in the current language's culture.
        var d = DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        return d.ToString("ddd", CultureInfo.GetCultureInfo(Lang.Hindi ? "hi-IN" : "en-IN"));
    }

    // a round figure at or above the tallest point, split into five even steps
    public static long NiceTop(long paise)
    {
        // With no sales at all the scale tops out at 500,000 paise, so the gridlines still have
        // labels.
        if (paise <= 0) return 5000_00;
        // A fifth of the peak, rounded up to 1, 2, 2.5, 5 or 10 times a power of ten, then times
        // five. A peak of 123,456 paise gives a step of 24,691.2, a power of 10,000, the factor
        // 2.5, and so a top of 125,000 with lines every 25,000.
        var step = paise / 5.0; // five segments of the gridline
        var power = Math.Pow(10, Math.Floor(Math.Log10(step)));
        return (long)Math.Ceiling(new[] { 1, 2, 2.5, 5, 10 }.First(f => f * power >= step) * power * 5);
    }

    public static string ShortRupees(long paise)
    {
        // At most one decimal, and none when it would be zero.
        static string N(double x) => x.ToString("0.#", CultureInfo.InvariantCulture);
        // Paise to rupees, then the largest unit the amount reaches: crores from ten million,
        // lakhs from a hundred thousand, thousands from a thousand. 12,345,678 paise is 123,456.78
        // rupees, which shows as ₹1.2L.
        var r = paise / 100.0;
        if (r >= 1e7) return "₹" + N(r / 1e7) + "Cr";
        if (r >= 1e5) return "₹" + N(r / 1e5) + "L";
        if (r >= 1e3) return "₹" + N(r / 1e3) + "k";
        // Below a thousand rupees the amount shows whole or with one decimal; negative amounts end
        // up here too, with their minus sign after the symbol.
        return "₹" + N(r);
    }

    private void Draw(Canvas canvas, Canvas axis, List<string> days,
        List<(long Net, long Bills)> thisWeek, List<(long Net, long Bills)> lastWeek, int dow)
    {
        // Both canvases are cleared, since this runs again on every resize.
        canvas.Children.Clear();
        axis.Children.Clear();
        var w = canvas.ActualWidth;
        var h = canvas.ActualHeight;
        // Too small to draw in: the canvases stay empty until a larger size arrives.
        if (w < 20 || h < 20) return;
        // Both weeks share one scale, so the two lines can be compared by height; each list always
        // holds seven days.
        var top = NiceTop(Math.Max(thisWeek.Max(v => v.Net), lastWeek.Max(v => v.Net)));

        // gridlines with the shop's money on them, in the rupee symbol throughout
        double Y(long paise) => h - 4 - (h - 8) * Math.Min(1, (double)paise / top);
        // Y keeps a 4-pixel inset at top and bottom and clamps values above the top at the top
        // edge. With h 200 and top 125,000, 50,000 paise lands at 196 - 192 × 0.4 = 119.2.
        for (int i = 0; i <= 5; i++)
        {
            double y = Y(top * i / 5);
            // The baseline is drawn stronger than the five lines above it.
            canvas.Children.Add(new Line { X1 = 0, X2 = w, Y1 = y, Y2 = y, Stroke = Ink(i == 0 ? 0.2 : 0.09), StrokeThickness = 1 });
            var label = new TextBlock { Text = ShortRupees(top * i / 5), FontSize = 10.5, Foreground = Ink(0.55) };
            // Moved up 8 pixels, so the label sits about level with its line.
            Canvas.SetTop(label, y - 8);
            // the labels go on the axis canvas in the gutter, not on the plot
            Canvas.SetLeft(label, 0);
            axis.Children.Add(label);
        }

        // Gridlines still show while the report is missing, but no lines, dots or tooltip.
        if (_week == null) return;
        // the week before, dashed behind this one
        Polyline lastLine = new()
        {
            Stroke = Ink(0.5), StrokeThickness = 2, StrokeDashArray = new() { 3, 2.5 },
            StrokeLineJoin = PenLineJoin.Round,
        };
        // Day i is centred at w × (i + 0.5) / 7, the middle of its seventh, matching the day-name
        // columns below.
        for (int i = 0; i < 7; i++) lastLine.Points.Add(new(w * (i + 0.5) / 7, Y(lastWeek[i].Net)));
        canvas.Children.Add(lastLine);

        Polyline line = new() { Stroke = Trend, StrokeThickness = 2.5, StrokeLineJoin = PenLineJoin.Round };
        // The cast holds, since Trend is always a SolidColorBrush.
        var trendColor = ((SolidColorBrush)Trend).Color;
        // A 90-degree gradient runs top to bottom, from the trend colour at about 22 percent alpha
        // to fully transparent.
        Polygon fill = new() { Fill = new LinearGradientBrush(Color.FromArgb((byte)(0.22 * 255), trendColor.R, trendColor.G, trendColor.B), Color.FromArgb(0, 255, 255, 255), 90) };
        // The filled area starts on the baseline under Monday (w / 14 is the first column's
        // centre), follows this week's points, and closes on the baseline under today.
        fill.Points.Add(new(w / 14, Y(0)));
        for (int i = 0; i <= dow; i++)
        {
            var pt = new Point(w * (i + 0.5) / 7, Y(thisWeek[i].Net));
            line.Points.Add(pt);
            fill.Points.Add(pt);
        }
        fill.Points.Add(new(w * (dow + 0.5) / 7, Y(0)));
        // The fill is added before the line, so the line is drawn over it.
        canvas.Children.Add(fill);
        canvas.Children.Add(line);

        // dots only on the days so far, today's larger
        for (int i = 0; i <= dow; i++)
        {
            // Today's dot is larger and filled with the accent shade; earlier days' dots use the
            // surface colour with a trend-coloured ring.
            bool today = i == dow;
            int r = today ? 11 : 8;
            var dot = new Ellipse { Width = r, Height = r, Fill = today ? Up : (_light ? Brushes.White : Hex("#0f2a4c")), Stroke = today ? Brushes.White : Trend, StrokeThickness = 2, IsHitTestVisible = false };
            // Offsets of half the diameter centre each dot on its point.
            Canvas.SetLeft(dot, w * (i + 0.5) / 7 - r / 2.0);
            Canvas.SetTop(dot, Y(thisWeek[i].Net) - r / 2.0);
            canvas.Children.Add(dot);
        }

        // the tooltip that follows the pointer along the line: the day's sales and bill count
        Border tip = new()
        {
            CornerRadius = new CornerRadius(8), Padding = new Thickness(9, 4, 9, 5),
            Background = Hex("#0b1d36", 0.92), IsHitTestVisible = false,
        };
        // Added after the lines and dots, so it is drawn over them.
        canvas.Children.Add(tip);

        void Show(int i)
        {
            // Days after today have no sales yet, so hovering them shows last week's figures for
            // that weekday.
            var (net, bills) = i <= dow ? thisWeek[i] : lastWeek[i];
            // « Today » instead of the day's name for today
            var when = i == dow ? T("home.pToday") : DayName(days[i]);
            // the rupee writes the whole crores out — ₹2,03,65,765 in both languages
            var say = new TextBlock { Foreground = Brushes.White, FontSize = 12 };
            // The amount in full rupees, followed by a fainter bill count.
            say.Inlines.Add(new Run(when + " " + Rupees(net)) { FontWeight = FontWeights.SemiBold });
            say.Inlines.Add(new Run("  " + BillCount(bills)) { Foreground = White(0.7), FontSize = 11 });
            tip.Child = say;
            // Measured with no limits so DesiredSize is known before layout, which placing it
            // needs.
            tip.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var bx = w * (i + 0.5) / 7;
            // Centred over the day and clamped inside the plot; if the tip is wider than the plot,
            // it starts at the left edge.
            Canvas.SetLeft(tip, Math.Clamp(bx - tip.DesiredSize.Width / 2, 0, Math.Max(0, w - tip.DesiredSize.Width)));
            // Ten pixels above the day's point, but never above the top of the plot.
            Canvas.SetTop(tip, Math.Max(0, Y(net) - tip.DesiredSize.Height - 10));
        }
        // today is shown before the pointer comes near the chart
        Show(dow);
        for (int i = 0; i < 7; i++)
        {
            // A copy per pass, so each handler shows its own day.
            int index = i;
            // One full-height strip per day column, so hovering anywhere in a column picks that
            // day.
            var hit = new Rectangle { Width = w / 7, Height = h, Fill = Brushes.Transparent, ToolTip = null };
            Canvas.SetLeft(hit, w * i / 7);
            hit.MouseEnter += (_, _) => Show(index);
            // Inserted at the front, so the strips lie under everything already drawn.
            canvas.Children.Insert(0, hit);
        }
        // when the pointer leaves the chart the tooltip goes back to today
        canvas.Tag = new Action(() => Show(dow));
    }

    // -- quick actions ────────────────────────

    private void RenderQuick()
    {
        // Only actions this user may use; the customize list gets the same set.
        var allowed = QuickActions.All.Where(a => a.Permission == null || Can(a.Permission)).ToList();
        // Without a saved choice the default set is used.
        var chosen = _shell.Prefs.Quick ?? QuickActions.Default;
        // Tiles follow the order of QuickActions.All, not the order they were ticked, and stop at
        // MaxQuick.
        var row = allowed.Where(a => chosen.Contains(a.Key)).Take(MaxQuick).ToList();

        var box = new StackPanel();
        // Made first, because each empty tile opens this same control.
        var customize = Customize(allowed);
        box.Children.Add(BoxHead("home", T("home.quick"), customize));
        // Five by two, so MaxQuick tiles fill it exactly.
        var grid = new UniformGrid { Columns = 5, Rows = 2, Margin = new Thickness(10, 0, 10, 10) };
        foreach (var a in row) grid.Children.Add(QuickTile(a));
        // Every slot not used by an action gets an empty tile, so the grid always shows ten
        // places.
        for (int i = row.Count; i < MaxQuick; i++) grid.Children.Add(EmptyTile(customize));
        box.Children.Add(grid);

        var board = Glass(box);
        AutomationProperties.SetName(board, T("home.quick"));
        _quick.Content = board;
    }

    // One tile: the action's picture and name, and its Alt key if it has one.
    private Button QuickTile(QuickAction a)
    {
        // One cell holding the caption and, over it in the corner, the shortcut label.
        var glyph = new Grid();
        var caption = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 15, 2, 6),
        };
        // The action's picture, centred above its name.
        caption.Children.Add(new Image { Source = Pictures.Get(a.Icon), Width = 26, Height = 26, HorizontalAlignment = HorizontalAlignment.Center });
        // at most two lines of caption, so the tiles' rows stay lined up
        caption.Children.Add(new TextBlock
        {
            Text = T(a.Label), FontSize = 11.5, FontWeight = FontWeights.Medium, TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.WrapWithOverflow, MaxHeight = 30, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 5, 0, 0), LineHeight = 14, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        });
        // The caption first, so the shortcut label is drawn over it.
        glyph.Children.Add(caption);

        // the shortcut, small in the tile's top right corner
        if (a.Alt is { } letter) glyph.Children.Add(new TextBlock
        {
            Text = $"Alt+{letter}", FontSize = 9, Foreground = Ink(0.5),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 4, 6, 0),
        });

        // A fixed height keeps every tile in both rows the same size.
        var face = new Border
        {
            Height = 84, CornerRadius = new CornerRadius(12), Child = glyph, Margin = new Thickness(3),
            Background = (Brush)FindResource("Sunken"),
        };
        // The tooltip adds the shortcut when the action has one.
        var b = new Button { Content = face, Cursor = Cursors.Hand, Foreground = Ink(1), Tag = a.Path,
            ToolTip = a.Alt is { } c ? $"{T(a.Label)} (Alt+{c})" : T(a.Label) };
        b.SetResourceReference(StyleProperty, "BareButton");
        // Hover swaps the surface between two shades taken from resources.
        b.MouseEnter += (_, _) => face.Background = (Brush)FindResource("Band");
        b.MouseLeave += (_, _) => face.Background = (Brush)FindResource("Sunken");
        b.Click += (_, _) => Go(a.Path);
        AutomationProperties.SetName(b, T(a.Label));
        // This only tells assistive technology about the shortcut; OnAlt is what handles the key
        // itself.
        if (a.Alt is { } k) AutomationProperties.SetAcceleratorKey(b, $"Alt+{k}");
        return b;
    }

    // An open place: a dashed outline with a plus that opens the customize list.
    private Button EmptyTile(ToggleButton customize)
    {
        // A transparent background makes the whole tile clickable, not just the outline and the
        // plus.
        var face = new Grid
        {
            Height = 84, Margin = new Thickness(3), Background = Brushes.Transparent,
            Children =
            {
                new Rectangle
                {
                    // The dashed outline is not hit-testable, so clicks fall through to the tile.
                    RadiusX = 12, RadiusY = 12, Stroke = (Brush)FindResource("LineStrong"), StrokeThickness = 1,
                    StrokeDashArray = new() { 4, 3 }, IsHitTestVisible = false,
                },
                new Icon
                {
                    Data = (Geometry)FindResource("Icon.Plus")!, Size = 18, Foreground = Ink(0.55),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                },
            },
        };
        // The same words for the tooltip and the screen-reader name as the customize control.
        var b = new Button { Content = face, Cursor = Cursors.Hand, ToolTip = T("qa.customize") };
        b.SetResourceReference(StyleProperty, "BareButton");
        // Checking the toggle fires its Checked handler, which opens the list.
        b.Click += (_, _) => customize.IsChecked = true;
        AutomationProperties.SetName(b, T("qa.customize"));
        return b;
    }

    // The pencil that opens the list of quick actions to show, with a tick per action.
    private ToggleButton Customize(List<QuickAction> allowed)
    {
        // a pencil with its words, so it reads as a control
        var label = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // A pencil icon and the customize words side by side.
        label.Children.Add(new Icon
        {
            Data = (Geometry)FindResource("Icon.Pencil")!, Size = 13, Foreground = Ink(0.8),
            Margin = new Thickness(0, 0, 6, 0),
        });
        label.Children.Add(new TextBlock { Text = T("qa.customize"), FontSize = 12, Foreground = Ink(0.85), VerticalAlignment = VerticalAlignment.Center });
        // a soft slab shows behind the words under the pointer
        var face = new Border { CornerRadius = new CornerRadius(6), Padding = new Thickness(6, 2, 6, 2), Background = Brushes.Transparent, Child = label };
        // BareToggle gives a template that shows only the content, so no default toggle chrome is
        // drawn.
        var button = new ToggleButton { Cursor = Cursors.Hand, Content = face, Template = BareToggle() };
        button.MouseEnter += (_, _) => face.Background = Ink(0.08);
        button.MouseLeave += (_, _) => face.Background = Brushes.Transparent;
        AutomationProperties.SetName(button, T("qa.customize"));

        // The rows, rebuilt by Paint after every change.
        var list = new StackPanel();
        // how many of the keys name an action this shop may use
        int Count(IEnumerable<string> keys) => keys.Count(k => allowed.Any(a => a.Key == k));
        // A note shown only when a tick would go past the cap.
        var full = new TextBlock
        {
            Text = T("home.quickMax"), FontSize = 12, Foreground =
              Hex("#9a6700"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 0, 4, 8), Visibility = Visibility.Collapsed,
        };
        // Anchored under the pencil; it closes on an outside click as well as on Done.
        var popup = new Popup { PlacementTarget = button, Placement = PlacementMode.Bottom, VerticalOffset = 8, StaysOpen = false, AllowsTransparency = true };

        // Reads the preferences afresh each time, so the ticks always show the saved set.
        void Paint()
        {
            list.Children.Clear();
            // only the actions this shop may use are listed
            var chosen = _shell.Prefs.Quick ?? QuickActions.Default;
            // One row per allowed action, in the order of QuickActions.All.
            foreach (var a in allowed)
            {
                // A chosen key may be in the saved set or, when nothing is saved, in the default
                // one.
                var on = chosen.Contains(a.Key);
                var tick = new Border
                {
                    Width = 18, Height = 18, CornerRadius = new CornerRadius(2),
                    // a square tick box, filled when chosen
                    BorderBrush = on ? (Brush)FindResource("MedStrong") : Hex("#3f4948"),
                    Background = on ? (Brush)FindResource("MedStrong") : Brushes.Transparent,
                    BorderThickness = new Thickness(2), Margin = new Thickness(0, 0, 12, 0),
                    Child = on ? new Icon
                    {
                        Data = (Geometry)FindResource("Icon.Check")!, Size = 12, Foreground = Brushes.White,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                    } : null,
                };
                var row = new DockPanel();
                row.Children.Add(Docked(tick, Dock.Left));
                row.Children.Add(Docked(Pic(a.Icon, 20), Dock.Left, new Thickness(0, 0, 12, 0)));
                if (a.Alt is { } k) row.Children.Add(Docked(new Border
                {
                    CornerRadius = new CornerRadius(4), BorderBrush = (Brush)FindResource("Line"),
                    BorderThickness = new Thickness(1), Background = (Brush)FindResource("Sunken"),
                    Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(8, 0, 0, 0),
                    Child = new TextBlock
                    {
                        Text = $"Alt+{k}", FontSize = 11, FontWeight = FontWeights.Medium,
                        Foreground = Ink(0.75),
                    },
                }, Dock.Right));
                row.Children.Add(new TextBlock { Text = T(a.Label), VerticalAlignment = VerticalAlignment.Center, Foreground = Ink(1) });

                // A copy per row for the click handler.
                var key = a.Key;
                var rowFace = new Border { Child = row, CornerRadius = new CornerRadius(8), Padding = new Thickness(8), Background = Brushes.Transparent };
                var tile = new Button
                {
                    Content = rowFace, Cursor = Cursors.Hand,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                };
                tile.SetResourceReference(StyleProperty, "BareButton");
                tile.MouseEnter += (_, _) => rowFace.Background = (Brush)FindResource("Sunken");
                tile.MouseLeave += (_, _) => rowFace.Background = Brushes.Transparent;
                // A tick removes the key when it is present and otherwise adds it, unless that
                // would go past the cap.
                tile.Click += (_, _) =>
                {
                    // the saved set, or the default one if none has been made yet
                    var next = (_shell.Prefs.Quick ?? QuickActions.Default).ToList();
                    if (!next.Remove(key))
                    {
                        // At the cap the note shows and nothing changes.
                        if (Count(next) >= MaxQuick) { full.Visibility = Visibility.Visible; return; }
                        next.Add(key);
                    }
                    // any change that goes through hides the "full" note
                    full.Visibility = Visibility.Collapsed;
                    // The tiles behind the popup are not redrawn here; that happens when the popup
                    // closes.
                    _shell.Prefs.Quick = next;
                    // Repaints the rows so the tick follows the change at once.
                    Paint();
                };
                AutomationProperties.SetName(tile, T(a.Label));
                list.Children.Add(tile);
            }
        }
        Paint();

        // Text-only button for reset.
        var reset = new Button { Content = new TextBlock { Text = T("qa.reset"), FontSize = 14, FontWeight = FontWeights.Medium, Foreground = (Brush)FindResource("MedStrong") }, Cursor = Cursors.Hand, Padding = new Thickness(12, 6, 12, 6) };
        reset.SetResourceReference(StyleProperty, "BareButton");
        // Clearing the saved set brings back the default one, and the cap note goes.
        reset.Click += (_, _) => { _shell.Prefs.Quick = null; full.Visibility = Visibility.Collapsed; Paint(); };
        // The slab's colour lives in the template, so the button's own Background has no effect on
        // it.
        var done = new Button { Content = new TextBlock { Text = T("qa.done"), FontSize = 14, FontWeight = FontWeights.Medium, Foreground = Brushes.White }, Cursor = Cursors.Hand, Template = PillTemplate((Brush)FindResource("MedStrong"), 16, new Thickness(18, 6, 18, 6)) };
        // Closing the popup triggers its Closed handler, which unchecks the toggle and redraws the
        // tiles.
        done.Click += (_, _) => popup.IsOpen = false;
        // Done docked right and reset docked left, under a hairline rule.
        var foot = new Border
        {
            BorderBrush = (Brush)FindResource("Line"), BorderThickness = new Thickness(0, 1, 0, 0),
            Margin = new Thickness(0, 8, 0, 0), Padding = new Thickness(0, 8, 0, 0),
            Child = new DockPanel { Children = { Docked(done, Dock.Right), Docked(reset, Dock.Left) } },
        };

        // A fixed width for the heading, hint, note, list and foot.
        var col = new StackPanel { Width = 320 };
        col.Children.Add(new TextBlock { Text = T("qa.customizeTitle"), FontWeight = FontWeights.Medium, Margin = new Thickness(4, 0, 4, 0) });
        col.Children.Add(new TextBlock { Text = T("qa.customizeHint"), FontSize = 12, Foreground = Ink(0.7), Margin = new Thickness(4, 0, 4, 8), TextWrapping = TextWrapping.Wrap });
        col.Children.Add(full);
        // The list scrolls past 360 pixels, so a long list of actions doesn't push the foot off
        // the popup.
        col.Children.Add(new ScrollViewer { MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = list, Focusable = false });
        col.Children.Add(foot);

        // Wrapped in the popup's white sheet with its padding and shadow.
        popup.Child = Sheet(col);
        // Only Checked opens the popup; unchecking is done by the Closed handler.
        button.Checked += (_, _) => popup.IsOpen = true;
        // Unchecking here is what lets the next click check the toggle and open the popup again.
        popup.Closed += (_, _) => { button.IsChecked = false; RenderQuick(); }; // also re-draws if esc or an outside click closed it

        return button;
    }

    private static ControlTemplate BareToggle()
    {
        // Only a content presenter: no background, border or focus chrome.
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        return new ControlTemplate(typeof(ToggleButton)) { VisualTree = presenter };
    }

    // A filled rounded slab under its own words, with no border.
    private static ControlTemplate PillTemplate(Brush background, double radius, Thickness padding)
    {
        // A border with a fixed fill, corners and padding around the button's content.
        var slab = new FrameworkElementFactory(typeof(Border));
        slab.SetValue(Border.BackgroundProperty, background);
        slab.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
        slab.SetValue(Border.PaddingProperty, padding);
        slab.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        // Targets ButtonBase, so any button can use it.
        return new ControlTemplate(typeof(ButtonBase)) { VisualTree = slab };
    }

    // -- recent bills / low stock — a line per item ──

    // The bill table's columns, shared by the head and every row so they line up.
    private static Grid BillGrid()
    {
        // Star widths share the width in proportion: out of 5.55 in all, the bill number takes
        // 1.25, about 22.5 percent, and the customer 1.6, about 29 percent.
        var g = new Grid();
        foreach (var c in BillColumns) g.ColumnDefinitions.Add(new ColumnDefinition { Width = c });
        return g;
    }
    /// <summary>
    /// Sets the column and returns the same element, so it can be added in one step.
    /// </summary>
    private static T2 At<T2>(T2 e, int column) where T2 : UIElement { Grid.SetColumn(e, column); return e; }

    // Recent bills: a head, a tinted column band, and as many rows as fit.
    private void RenderRecent()
    {
        // Without sales rights the box is emptied, matching LoadRecent, which asks nothing.
        if (!Can("sales.view")) { _recent.Content = null; return; }
        var columns = BillGrid();
        // Header keys in column order: bill number, customer, time, status, amount.
        string[] names = { "home.billNo", "home.customer", "home.time", "home.status", "home.amount" };
        for (int i = 0; i < names.Length; i++)
        {
            var head = new TextBlock { Text = T(names[i]).ToUpper(CultureInfo.CurrentCulture), FontSize = 10.5, FontWeight = FontWeights.SemiBold, Foreground = Ink(0.6), TextTrimming = TextTrimming.CharacterEllipsis };
            // The amount header is right-aligned, like the amounts in the rows.
            if (i == names.Length - 1) head.TextAlignment = TextAlignment.Right;
            columns.Children.Add(At(head, i));
        }
        // the column names sit on a lightly tinted, rounded band
        var headRow = new Border { Margin = new Thickness(10, 0, 10, 2), Padding = new Thickness(10, 6, 10, 6), CornerRadius = new CornerRadius(8), Background = Ink(0.07), Child = columns };
        // The header band goes in the second row, under the box head.
        Grid.SetRow(headRow, 1);

        // Shows only the rows that fit whole, so a short box cuts the list at a row boundary.
        var stack = new FitStack { Margin = new Thickness(10, 0, 10, 8) };
        // Null while loading and after a failed request.
        var items = _recentBills?["items"]?.AsArray();
        // placeholder rows while the answer is on its way
        if (!_recentLoaded)
            for (int i = 0; i < 4; i++)
                stack.Children.Add(new Border { Padding = new Thickness(10, 9, 10, 9), Child = new Border { Height = 13, CornerRadius = new CornerRadius(4), Background = Ink(0.12) } });
        else if (items is null || items.Count == 0)
            stack.Children.Add(new TextBlock { Text = T("home.noBills"), FontSize = 13, Foreground = Ink(0.65), Margin = new Thickness(10, 10, 10, 8), TextWrapping = TextWrapping.Wrap });
        // An empty array stands in for null, so this adds nothing while loading or when there are
        // no bills.
        foreach (JsonNode? b in items ?? new JsonArray())
        {
            stack.Children.Add(BillRow(b!));
        }

        // Rows: the box head, the column header, then the bill rows taking what is left.
        var rows = new Grid();
        rows.RowDefinitions.Add(new() { Height = GridLength.Auto });
        rows.RowDefinitions.Add(new() { Height = GridLength.Auto });
        rows.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        rows.Children.Add(BoxHead("bills", T("home.recent"), More(T("home.allBills"), () => Go("/bills/history"))));
        rows.Children.Add(headRow);
        Grid.SetRow(stack, 2);
        rows.Children.Add(stack);

        // Rebuilt from scratch on each call, the one-minute timer's included.
        _recent.Content = Glass(rows);
    }

    // One recent bill as a row that opens it.
    private Button BillRow(JsonNode b)
    {
        // Only the exact status text "cancelled" counts as cancelled.
        var cancelled = (string?)b["status"] == "cancelled";
        // Any unpaid balance above zero makes a live bill show as owed.
        var balance = Js.Whole(b["balancePaise"]);
        var grid = BillGrid();

        // Every cell shares trimming, vertical centring and an 8-pixel gap after it.
        Func<string, double, Brush, FontWeight, TextBlock> say = (text, size, brush, weight) => new TextBlock
        {
            Text = text, FontSize = size, Foreground = brush, FontWeight = weight,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        // An empty number when the bill has none.
        grid.Children.Add(At(say((string?)b["invoiceNo"] ?? "", 12.5, Ink(0.9), FontWeights.Medium), 0));
        // A missing or empty customer name shows as a walk-in.
        grid.Children.Add(At(say(((string?)b["customerName"] is { Length: > 0 } n) ? n : T("home.walkIn"), 12.5, Ink(0.9), FontWeights.Normal), 1));
        grid.Children.Add(At(say(When((string?)b["createdAt"]!), 12, Ink(0.7), FontWeights.Normal), 2));
        // Cancelled beats an open balance; a live bill with nothing owed shows as paid.
        grid.Children.Add(At(cancelled ? Chip(T("home.cancelled"), Danger) : balance > 0 ? Chip(T("home.udhaar"), Khata) : Chip(T("home.paid"), Up), 3));
        // A cancelled bill's amount is faded and struck through, so it reads as not counting.
        var amount = say(Rupees(Js.Whole(b["totalPaise"])), 12.5, cancelled ? Ink(0.45) : Ink(1), FontWeights.SemiBold);
        amount.TextAlignment = TextAlignment.Right;
        amount.Margin = new Thickness(0); // the last column needs no gap after it
        if (cancelled) amount.TextDecorations = TextDecorations.Strikethrough;
        grid.Children.Add(At(amount, 4));

        // The cast throws if a bill has no id.
        var id = (string)b["id"]!;
        // the row opens the bill itself
        var row = Hot(grid, () => _shell.Open("/bills/invoice", new Bills.InvoiceView(_shell, id, null)), 8, new(10, 6, 10, 6));
        // The tooltip gives the amount still owed, for live bills only.
        if (balance > 0 && !cancelled) ToolTipService.SetToolTip(row, T("home.due", ("amount", Rupees(balance)))); // "due amount"
        return row;
    }

    private string When(string iso)
    {
        // The instant is converted to this zone before its day is compared with Today.
        var ist = TimeZoneInfo.FindSystemTimeZoneById("Asia/Kolkata");
        var t = TimeZoneInfo.ConvertTime(DateTimeOffset.Parse(iso, CultureInfo.InvariantCulture), ist);
        // A bill from today shows only its time.
        if (t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) == Today) return Words.Time(iso, Lang.Hindi);
        var d = Words.Date(t.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), Lang.Hindi);
        // Removes the last five characters, the space and the four-digit year; a date text shorter
        // than five would throw.
        return d[..^5]; // without the year — "5 Jun" / "५ जून"
    }

    private void RenderLow()
    {
        // Without stock rights the box is emptied, matching LoadLow, which asks nothing.
        if (!Can("stock.view")) { _low.Content = null; return; }
        // Null until the stock summary arrives; the link text then gets an empty count and Trim
        // removes the space left behind it.
        long? count = _stockSum == null ? null : Js.Whole(_stockSum["low"]) + Js.Whole(_stockSum["out"]);

        var rows = new Grid();
        rows.RowDefinitions.Add(new() { Height = GridLength.Auto });
        rows.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });

        // Shows only whole rows, like the recent-bills list.
        var line = new FitStack { Margin = new Thickness(10, 0, 10, 8) };
        var items = _lowList?["items"]?.AsArray();
        // the "see all" link carries the count of items low or out, once it is known
        rows.Children.Add(BoxHead("lowstock", T("home.runningLow"), More(T("home.allN", ("n", count?.ToString(CultureInfo.InvariantCulture) ?? "")).Trim(),
            () => Go("/low-stock"))));
        // Four placeholder rows until the list has been asked for.
        if (!_lowLoaded)
            for (int i = 0; i < 4; i++)
                line.Children.Add(new Border { Padding = new Thickness(8, 10, 8, 10),
                    Child = new Border { Height = 14, CornerRadius = new CornerRadius(4), Background = Ink(0.12) } });
        else if (items is null || items.Count == 0)
            line.Children.Add(new TextBlock { Text = T("home.allStocked"), FontSize = 13, Foreground = Ink(0.65), Margin = new Thickness(8, 10, 8, 8), TextWrapping = TextWrapping.Wrap });
        // The first row gets no top divider, so the rule only ever falls between two rows.
        bool first = true;
        // An empty array stands in for null, so nothing is added while loading.
        foreach (var item in items ?? new JsonArray()) { line.Children.Add(LowRow(item!, first)); first = false; }
        Grid.SetRow(line, 1);
        rows.Children.Add(line);

        _low.Content = Glass(rows);
    }

    private FrameworkElement LowRow(JsonNode item, bool first)
    {
        // A missing label gives an empty name, and so empty initials.
        var name = (string?)item["label"] ?? "";
        // two initials from the name's first two words
        var initials = string.Concat(name.Split(new[] { ' ', '·', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).Take(2).Select(w => char.ToUpper(w[0], CultureInfo.CurrentCulture)));
        // The initials are the first characters of the first two words, after splitting on spaces,
        // middle dots and brackets and skipping words that start with neither a letter nor a
        // digit: "Blue Pen (Box)" gives "BP".
        var avatar = new Border
        {
            Width = 34, Height = 34, CornerRadius = new CornerRadius(17), Background = (Brush)FindResource("MedSoft"),
            Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = initials, FontSize = 12, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("OnMedFull"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };

        // The name above, the code below.
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = name, FontSize = 13, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        // the SKU, or the barcode when there is no SKU
        string detail = string.Join(" · ", new[] { (string?)item["sku"], (string?)item["barcode"] }
            .Where(x => !string.IsNullOrEmpty(x)).Take(1));
        // Take(1) keeps the first non-empty of SKU and barcode, so the join never has a second
        // part; with neither, no line is added.
        if (detail.Length > 0) text.Children.Add(new TextBlock { Text = detail, FontSize = 11, Foreground = Ink(0.6), TextTrimming = TextTrimming.CharacterEllipsis });

        // out of stock, or how much is left
        bool soldOut = (string?)item["status"] == "out";
        // The quantity node's text read with invariant rules; 2.500 shows as "2.5", and a missing
        // or unreadable quantity shows as 0.
        string left = decimal.TryParse(item["qty"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var qty) ? qty.ToString("0.###", CultureInfo.InvariantCulture) : "0";
        var stock = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        // Out of stock gets the danger chip; anything else gets the amount left in the dues shade.
        var stockBadge = soldOut ? Chip(T("home.outStock"), Danger) : Chip(T("home.left", ("n", left)), Khata);
        stockBadge.HorizontalAlignment = HorizontalAlignment.Right;
        stock.Children.Add(stockBadge);
        // an underlined "order more" link under the badge, for those who may buy stock
        if (Can("purchase.manage"))
        {
            // The link text is underlined to read as a link.
            var orderMore = new TextBlock { Text = T("home.orderMore"), FontSize = 11, Foreground = Ink(0.75), TextDecorations = TextDecorations.Underline };
            var order = new Button { Content = orderMore, Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 2, 0, 0) };
            order.SetResourceReference(StyleProperty, "BareButton");
            // Opens a blank new purchase; the item is not passed along.
            order.Click += (_, _) => Go("/purchases/new");
            stock.Children.Add(order);
        }

        // The avatar on the left, the stock side on the right, and the name and code filling the
        // middle.
        var inner = new DockPanel { Children = { Docked(avatar, Dock.Left), Docked(stock, Dock.Right, new Thickness(10, 0, 0, 0)), text } };
        // A one-pixel top rule separates a row from the one above.
        return new Border { Child = inner, Padding = new Thickness(6, 7, 6, 7),
            BorderBrush = Ink(0.1), BorderThickness = new Thickness(0, first ? 0 : 1, 0, 0) };
    }

    // The page is as tall as the viewport less the margins, but never shorter than the least height.
    private sealed class Fit : System.Windows.Data.IValueConverter
    {
        /// <summary>
        /// The amount taken off the viewport and the least height the page may have.
        /// </summary>
        public Fit(double margins, double least) { _margins = margins; _least = least; }
        private readonly double _margins, _least;
        /// <summary>
        /// With 32 and 600: a 900 viewport gives 868, and a 500 one gives 600.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Math.Max(_least, (double)value - _margins);
        /// <summary>
        /// Only used in a one-way binding, so it never converts back.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => throw new NotSupportedException();
    }

    // Stacks its children top to bottom and moves those that don't fit in full out of sight.
    private sealed class FitStack : Panel
    {
        public FitStack() => ClipToBounds = true; // rows past the edge would show otherwise
        /// <summary>
        /// Children are measured with unlimited height so each reports its full height; the panel
        /// asks for their total, but never more than it is offered.
        /// </summary>
        protected override Size MeasureOverride(Size available)
        {
            double height = 0, widest = 0;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(new Size(available.Width, double.PositiveInfinity));
                height += child.DesiredSize.Height;
                widest = Math.Max(widest, child.DesiredSize.Width);
            }
            // With unlimited width it takes its widest child; otherwise all the width it is given.
            return new Size(double.IsInfinity(available.Width) ? widest : available.Width, Math.Min(height, available.Height));
        }
        protected override Size ArrangeOverride(Size final)
        {
            // Once a row has been hidden every later row is hidden too, so a short row can't show
            // after a gap.
            double top = 0; bool overflow = false;
            foreach (UIElement child in InternalChildren)
            {
                double h = child.DesiredSize.Height;
                // +0.5 — rounding would otherwise drop a row that just fits
                if (!overflow && top + h <= final.Height + 0.5)
                {
                    // Each fitting row gets the full width and its measured height, stacked under
                    // the one before.
                    child.Arrange(new Rect(0, top, final.Width, h));
                    top += h;
                }
                else
                {
                    // a row that doesn't fit goes out of sight rather than being cut in half
                    overflow = true;
                    // Placed 10 pixels below the bottom edge, where the panel's clipping hides it.
                    // With 200 pixels and 36-pixel rows, five fit (180) and the sixth would end at
                    // 216, so it goes out of sight.
                    child.Arrange(new Rect(0, final.Height + 10, final.Width, h));
                }
            }
            // Takes all the space it was given, whatever the rows used.
            return final;
        }
    }
}
