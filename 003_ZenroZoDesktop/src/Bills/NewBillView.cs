using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using ZenroZo.Desktop.Ui;
using static ZenroZo.Desktop.Items.GridKit;

namespace ZenroZo.Desktop.Bills;

/// <summary>
/// The counter's bill: medicines found or scanned into lines, each sold by the strip or loose
/// with its own discount; the customer, the prescription and the payment beside them; the totals
/// as the server counts them. Saving opens the receipt. A bill can be put on hold and picked up
/// again from the held bills.
/// </summary>
public sealed class NewBillView : UserControl
{
    // # · medicine · sold by · qty · MRP · rate · discount · amount · remove.
    static readonly GridLength[] Columns =
    [
        new(28), new(30, GridUnitType.Star), new(13, GridUnitType.Star), new(8, GridUnitType.Star),
        new(9, GridUnitType.Star), new(9, GridUnitType.Star), new(13, GridUnitType.Star),
        new(10, GridUnitType.Star), new(30),
    ];

    static readonly string[] Modes = ["cash", "upi", "card", "split"];

    readonly ShellView _shell;
    readonly ShopServer _api;
    readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(250) };
    readonly DispatcherTimer _pricing = new() { Interval = TimeSpan.FromMilliseconds(300) };

    readonly TextBox _search = new();
    readonly StackPanel _matches = new() { Margin = new(0, 4, 0, 0) };
    readonly StackPanel _rows = new();
    readonly ContentControl _said = new() { Focusable = false };
    readonly TextBox _name = Box(T("nb.customer"), 120), _phone = Box(T("bh.colMobile"), 16);
    readonly TextBox _doctor = Box(T("rx.colDoctor"), 100), _rxNo = Box(T("nb.rxNo"), 40);
    readonly DatePicker _rxDate = new() { Height = 26, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center };
    readonly StackPanel _rxPart = new() { Visibility = Visibility.Collapsed };
    readonly StackPanel _tiers = new() { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 8) };
    readonly TextBox _billDisc = Box(T("nb.billDisc"), 12);
    readonly StackPanel _modes = new() { Orientation = Orientation.Horizontal, Margin = new(0, 4, 0, 8) };
    readonly TextBox _cash = Box(T("nb.cash"), 12), _upi = Box(T("nb.upi"), 12), _card = Box(T("nb.card"), 12);
    readonly StackPanel _splitPart = new() { Visibility = Visibility.Collapsed };
    readonly TextBlock _gap = Words("", 12, B("Danger"));
    readonly TextBox _received = Box(T("nb.received"), 12);
    readonly TextBlock _change = Words("—", 13, B("Ink"), FontWeights.SemiBold);
    readonly StackPanel _cashPart = new() { Visibility = Visibility.Collapsed };
    readonly TextBlock _gross = Words("—", 12.5), _discount = Words("—", 12.5), _gst = Words("—", 12.5),
        _round = Words("—", 12.5), _total = Words("—", 16, B("MedStrong"), FontWeights.Bold);
    readonly TextBlock _error = Words("", 12.5, B("Danger"));
    Border? _list;

    readonly List<BillLine> _lines = [];
    readonly Dictionary<BillLine, (TextBox Qty, TextBox Disc, TextBlock Mrp, TextBlock Rate, TextBlock Amount, TextBlock Note, string About)> _ui = [];
    List<JsonNode> _found = [];
    string? _foundFor;
    int _hi, _askFind, _askPrice;
    JsonNode? _bill;                 // the last preview's totals; null while they are not known
    string? _branchId;
    bool _allowNegative, _wholesale, _busy;
    string _mode = "cash";
    string? _heldId;                 // the hold this bill came from, dropped once it is sold
    // A new id only after a bill is saved, so a second F8 after a dropped answer replays the same bill.
    string _saleId = Guid.NewGuid().ToString();

    public NewBillView(ShellView shell, string? heldId = null)
    {
        _shell = shell;
        _api = shell.Api;
        Focusable = true;
        if (_shell.Info?.Can("sales.create") != true)
        {
            Content = Card(Words(T("sr.noAccess"), 13, B("Ink2")), new Thickness(14));
            return;
        }
        Content = Build();
        if (heldId is not null) Recall(heldId);
        RenderTiers();
        RenderModes();
        RenderRows();

        _typing.Tick += async (_, _) => { _typing.Stop(); await Find(); };
        _pricing.Tick += async (_, _) => { _pricing.Stop(); await Price(); };
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        _search.PreviewKeyDown += OnSearchKey;
        foreach (var box in new[] { _name, _phone, _billDisc }) box.TextChanged += (_, _) => Reprice();
        foreach (var box in new[] { _cash, _upi, _card, _received }) box.TextChanged += (_, _) => ShowPay();
        _billDisc.TextAlignment = _cash.TextAlignment = _upi.TextAlignment = _card.TextAlignment = _received.TextAlignment = TextAlignment.Right;
        PreviewKeyDown += OnKey;
        Loaded += OnLoaded;
        // No search or preview fires after the bill has left the screen.
        Unloaded += (_, _) => { _typing.Stop(); _pricing.Stop(); };
    }

    // ---- the kit the other screens borrow ---------------------------------

    /// <summary>A box with its own name written in it while it is empty.</summary>
    public static Grid Hinted(TextBox box)
    {
        var name = AutomationProperties.GetName(box);
        var hint = Words(name is { Length: > 0 } ? name : box.ToolTip as string ?? "", box.FontSize, B("Ink3"));
        // The words sit where the typing starts, inside whatever margin the box was given.
        hint.Margin = new Thickness(box.Margin.Left + box.Padding.Left + 3, box.Margin.Top, 0, box.Margin.Bottom);
        hint.HorizontalAlignment = HorizontalAlignment.Left;
        hint.IsHitTestVisible = false;
        if (!double.IsNaN(box.Width)) hint.MaxWidth = Math.Max(0, box.Width - box.Padding.Left - box.Padding.Right - 6);
        void Show() => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => Show();
        Show();
        return new Grid { Children = { box, hint } };
    }

    /// <summary>An edit box sized for a grid cell, named for the screen reader.</summary>
    public static TextBox LineBox(string value, string automationName)
    {
        var box = new TextBox
        {
            Text = value, Height = 24, FontSize = 12.5, Padding = new Thickness(4, 0, 4, 0),
            VerticalContentAlignment = VerticalAlignment.Center, BorderBrush = B("LineStrong"),
        };
        AutomationProperties.SetName(box, automationName);
        return box;
    }

    /// <summary>
    /// One button per choice drawn into the host as a joined strip, the current one filled.
    /// A click or the Left and Right arrows call <paramref name="pick"/>, which redraws.
    /// </summary>
    public static void Segments(Panel host, (string Key, string Shown)[] items, string current,
        Action<string> pick, double width, double height, double fontSize = 12.5, string? groupName = null)
    {
        // A redraw keeps the keyboard on the strip when it had it, so the arrows can go on walking.
        var had = host.IsKeyboardFocusWithin;
        host.Children.Clear();
        if (groupName is not null) AutomationProperties.SetName(host, groupName);
        Button? on = null;
        var r = Math.Min(6, height / 2);
        for (var i = 0; i < items.Length; i++)
        {
            var (key, shown) = items[i];
            var picked = key == current;
            var face = Words(shown, fontSize, picked ? Brushes.White : B("Ink2"), FontWeights.Medium);
            face.HorizontalAlignment = HorizontalAlignment.Center;
            var b = Press(face, picked ? B("MedStrong") : Brushes.White, picked ? B("MedStrong") : B("LineStrong"),
                () => pick(key), height, new Thickness(4, 0, 4, 0), shown, 0);
            // Only the two ends are rounded, and neighbours share one border line.
            ((Border)b.Content).CornerRadius = new CornerRadius(i == 0 ? r : 0, i == items.Length - 1 ? r : 0,
                i == items.Length - 1 ? r : 0, i == 0 ? r : 0);
            b.Width = width;
            b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            if (i > 0) b.Margin = new Thickness(-1, 0, 0, 0);
            AutomationProperties.SetItemStatus(b, picked ? "selected" : "");
            var at = i;
            b.PreviewKeyDown += (_, e) =>
            {
                if (e.Key is not (Key.Left or Key.Right)) return;
                e.Handled = true;
                var to = at + (e.Key == Key.Right ? 1 : -1);
                if (to >= 0 && to < items.Length) pick(items[to].Key);
            };
            if (picked) on = b;
            host.Children.Add(b);
        }
        if (had) on?.Focus();
    }

    static TextBox Box(string name, int max)
    {
        var box = new TextBox
        {
            Height = 26, FontSize = 12.5, Padding = new Thickness(6, 0, 6, 0), MaxLength = max,
            VerticalContentAlignment = VerticalAlignment.Center, ToolTip = name,
        };
        AutomationProperties.SetName(box, name);
        return box;
    }

    static bool NeedsRx(BillLine l) =>
        MedicineRules.NeedsRx(l.Custom?.ToDictionary(p => p.Key, p => p.Value?.ToString() ?? ""));

    static string Rupees(long paise) => MedicineRules.Rupees(paise);

    static string Problem(Exception e) =>
        e is ServerError s ? (s.Fields.Count > 0 ? s.Fields.Values.First() : s.Message) : T("ud.err.net");

    // ---- drawing -----------------------------------------------------------

    UIElement Build()
    {
        var head = new DockPanel { Margin = new(0, 0, 0, 8) };
        head.Children.Add(Docked(Words(T("nb.title"), 15, B("Ink"), FontWeights.Bold), Dock.Left, new(0, 0, 12, 0)));
        head.Children.Add(Docked(Outline("Icon.PauseCircle", T("mb.held"), () => _shell.Navigate("/bills/held"), 28), Dock.Right, new(12, 0, 0, 0)));

        var pick = new StackPanel { Margin = new(6) };
        pick.Children.Add(SearchBox(_search, T("nb.search")));
        _search.Height = 30;
        pick.Children.Add(_matches);

        var heads = Heads(Columns,
            ["#", T("bh.medicine"), T("nb.colUnit"), T("bh.qty"), T("pu.col.mrp"), T("nb.colRate"), T("nb.colDisc"), T("bh.colAmount"), ""],
            [3, 4, 5, 6, 7]);
        _list = ListCard(pick, heads, _rows, Words(T("nb.keys"), 11.5, B("Ink2")));
        return ListPage.Screen(head, _said, ListPage.Body(_list, Side(), 340));
    }

    FrameworkElement Side()
    {
        var star = new GridLength(1, GridUnitType.Star);
        var body = new StackPanel();
        body.Children.Add(ListPage.Filters((Hinted(_name), new GridLength(3, GridUnitType.Star)), (Hinted(_phone), new GridLength(2, GridUnitType.Star))));
        body.Children.Add(_tiers);

        // Asked for only while a medicine on the bill needs a prescription.
        _rxPart.Children.Add(Advice(T("nb.rxNeeded"), "amber"));
        var doctor = Hinted(_doctor);
        doctor.Margin = new(0, 8, 0, 8);
        _rxPart.Children.Add(doctor);
        AutomationProperties.SetName(_rxDate, T("nb.rxDate"));
        _rxDate.ToolTip = T("nb.rxDate");
        _rxPart.Children.Add(ListPage.Filters((Hinted(_rxNo), star), (_rxDate, star)));
        body.Children.Add(_rxPart);

        body.Children.Add(ListPage.Filters((Words(T("nb.billDisc"), 12.5, B("Ink2")), star), (_billDisc, star)));
        body.Children.Add(Words(T("nb.pay"), 12.5, B("Ink2")));
        body.Children.Add(_modes);
        _splitPart.Children.Add(ListPage.Filters((Hinted(_cash), star), (Hinted(_upi), star), (Hinted(_card), star)));
        _gap.TextWrapping = TextWrapping.Wrap;
        _splitPart.Children.Add(_gap);
        body.Children.Add(_splitPart);
        _change.TextAlignment = TextAlignment.Right;
        _cashPart.Children.Add(ListPage.Filters((Hinted(_received), star), (_change, star)));
        body.Children.Add(_cashPart);

        body.Children.Add(Facts(
        [
            (T("nb.gross"), _gross), (T("nb.discount"), _discount), (T("nb.gst"), _gst),
            (T("nb.round"), _round), (T("nb.total"), _total),
        ], 110));
        _error.TextWrapping = TextWrapping.Wrap;
        _error.Margin = new(0, 6, 0, 0);
        body.Children.Add(_error);

        var actions = new DockPanel();
        actions.Children.Add(Docked(Outline("Icon.PauseCircle", T("nb.hold") + "  F6", Hold, 28), Dock.Right, new(8, 0, 0, 0)));
        var save = Primary("Icon.Save", T("nb.save") + "  F8", async () => await Save());
        ((Border)save.Content).HorizontalAlignment = HorizontalAlignment.Stretch;
        actions.Children.Add(save);
        return SidePanel(T("nb.side"), body, actions, _list!);
    }

    void RenderTiers() => Segments(_tiers, [("retail", T("bp.retail")), ("wholesale", T("bp.wholesale"))],
        _wholesale ? "wholesale" : "retail", k => { _wholesale = k == "wholesale"; RenderTiers(); Reprice(); }, 90, 26, 12, T("nb.tier"));

    void RenderModes() => Segments(_modes, [.. Modes.Select(m => (m, T("nb." + m)))], _mode,
        m => { _mode = m; RenderModes(); ShowPay(); }, 62, 26, 12, T("nb.pay"));

    void RenderMatches()
    {
        _matches.Children.Clear();
        for (var i = 0; i < _found.Count; i++)
        {
            var item = _found[i];
            var row = new DockPanel { Margin = new(8, 0, 8, 0) };
            row.Children.Add(Docked(Words(item["mrpPaise"] is { } mrp ? "MRP " + Rupees(Js.Whole(mrp)) : "", 12, B("Ink2")), Dock.Right));
            row.Children.Add(Docked(Words(T("pu.inStock", ("n", InvoiceRules.QtyShort((string?)item["qty"] ?? "0"))), 12, B("Ink2")), Dock.Right, new(0, 0, 16, 0)));
            row.Children.Add(Docked(Words((string?)item["custom"]?["salt"] ?? "", 12, B("Ink2")), Dock.Right, new(0, 0, 16, 0)));
            row.Children.Add(Words((string?)item["label"] ?? "", 12.5, B("Ink"), FontWeights.Medium));
            var press = Press(row, i == _hi ? B("MedSoft") : Brushes.White, null, () => Add(item, false), 26, new(0), (string?)item["label"], 4);
            press.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // The arrows and Enter stay in the search box, which lights the hit through _hi.
            press.Focusable = false;
            _matches.Children.Add(press);
        }
    }

    void RenderRows()
    {
        _rows.Children.Clear();
        _ui.Clear();
        _rxPart.Visibility = _lines.Any(NeedsRx) ? Visibility.Visible : Visibility.Collapsed;
        if (_lines.Count == 0)
        {
            _rows.Children.Add(Empty(T("nb.empty"), T("nb.emptyHint")));
            return;
        }

        var n = Columns.Length;
        for (var i = 0; i < _lines.Count; i++)
        {
            var l = _lines[i];
            var row = RowGrid(Columns);
            var no = Words((i + 1).ToString(CultureInfo.InvariantCulture), 12.5, B("Ink2"));
            no.TextAlignment = TextAlignment.Center;
            row.Children.Add(Cell(no, 0, 40, n, 2));

            var name = new StackPanel();
            var top = new DockPanel();
            if (NeedsRx(l))
                top.Children.Add(Docked(new Border
                {
                    Background = Hex("#ffdad6"), CornerRadius = new(4), Padding = new(6, 0, 6, 1), ToolTip = T("md.rx"),
                    Child = Words("Rx", 11, B("Danger"), FontWeights.Bold),
                }, Dock.Right, new(6, 0, 0, 0)));
            top.Children.Add(Words(l.Label, 12.5, B("Ink"), FontWeights.Medium));
            name.Children.Add(top);
            var about = string.Join(" · ", new[]
            {
                l.BatchNo, InvoiceRules.ExpShort(l.Expiry), l.Rack is { Length: > 0 } rack ? T("nb.rack", ("r", rack)) : null,
            }.Where(s => !string.IsNullOrEmpty(s)));
            var note = Words(about, 11, B("Ink2"));
            name.Children.Add(note);
            row.Children.Add(Cell(name, 1, 40, n));

            if (l.StripOf is not null)
            {
                var units = new StackPanel { Orientation = Orientation.Horizontal };
                void Draw() => Segments(units, [("strip", T("nb.strip")), ("loose", BillRules.LooseWord(l.Unit))],
                    l.ByStrip ? "strip" : "loose", k => { l.ByStrip = k == "strip"; Draw(); Reprice(); }, 44, 22, 11.5, l.Label);
                Draw();
                row.Children.Add(Cell(units, 2, 40, n, 3));
            }
            else row.Children.Add(Cell(Words(BillRules.LooseWord(l.Unit), 12.5, B("Ink2")), 2, 40, n));

            var qty = LineBox(l.Qty, $"{T("bh.qty")}: {l.Label}");
            qty.TextAlignment = TextAlignment.Right;
            qty.TextChanged += (_, _) => { l.Qty = qty.Text; Reprice(); };
            row.Children.Add(Cell(qty, 3, 40, n, 3));
            var mrp = Right(Words("", 12.5, B("Ink2")));
            row.Children.Add(Cell(mrp, 4, 40, n));
            var rate = Right(Words("", 12.5));
            row.Children.Add(Cell(rate, 5, 40, n));

            var disc = LineBox(l.Discount, $"{T("nb.colDisc")}: {l.Label}");
            disc.TextAlignment = TextAlignment.Right;
            disc.TextChanged += (_, _) => { l.Discount = disc.Text; Reprice(); };
            var ins = new StackPanel { Orientation = Orientation.Horizontal };
            void DrawIn() => Segments(ins, [("pct", "%"), ("rs", "₹")], l.InRupees ? "rs" : "pct",
                k => { l.InRupees = k == "rs"; DrawIn(); Reprice(); }, 22, 22, 11.5, $"{T("nb.colDisc")}: {l.Label}");
            DrawIn();
            var discCell = new DockPanel();
            discCell.Children.Add(Docked(ins, Dock.Right, new(4, 0, 0, 0)));
            discCell.Children.Add(disc);
            row.Children.Add(Cell(discCell, 6, 40, n, 3));

            var amount = Right(Words("—", 12.5, B("Ink"), FontWeights.SemiBold));
            row.Children.Add(Cell(amount, 7, 40, n));
            var remove = Press(new Icon { Data = Shape("Icon.Trash2"), Size = 13, Foreground = B("Ink2") },
                Brushes.Transparent, null, () => Remove(l), 24, new(4, 0, 4, 0), T("pu.remove") + ": " + l.Label, 4);
            // Tab and Enter walk only the boxes.
            remove.Focusable = false;
            row.Children.Add(Cell(remove, 8, 40, n, 1));

            // Enter goes qty → discount → back to the search for the next medicine; Ctrl+Del drops the line.
            void Walk(TextBox box, Control? next) => box.PreviewKeyDown += (_, e) =>
            {
                if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control) { e.Handled = true; Remove(l); return; }
                if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
                e.Handled = true;
                if (next is not null) { next.Focus(); if (next is TextBox t) t.SelectAll(); }
                else _search.Focus();
            };
            Walk(qty, disc);
            Walk(disc, null);

            _ui[l] = (qty, disc, mrp, rate, amount, note, about);
            _rows.Children.Add(new Border { Child = row, BorderBrush = GridLine, BorderThickness = new Thickness(0, 0, 0, 1) });
        }
        foreach (var l in _lines) Show(l);
    }

    /// <summary>What stops a line from being sold, or null.</summary>
    string? LineProblem(BillLine l) =>
        !BillRules.QtyOk(l.Qty) ? T("nb.err.qty")
        : BillRules.LineDiscountBp(l, _wholesale) is null ? T("nb.err.disc")
        : null;

    /// <summary>A line's prices for its strip or loose choice and tier, its problem, and the stock warning.</summary>
    void Show(BillLine l)
    {
        if (!_ui.TryGetValue(l, out var ui)) return;
        ui.Rate.Text = Rupees(BillRules.UnitPrice(l, _wholesale));
        ui.Mrp.Text = BillRules.UnitMrp(l) is { } m ? Rupees(m) : "—";
        ui.Qty.BorderBrush = BillRules.QtyOk(l.Qty) ? B("LineStrong") : B("Danger");
        ui.Disc.BorderBrush = BillRules.LineDiscountBp(l, _wholesale) is null ? B("Danger") : B("LineStrong");
        var problem = LineProblem(l);
        // Selling past the stock is the shop's call: a warning where it is allowed, a stop where
        // it is not (the server refuses such a bill).
        var over = problem is null && BillRules.OverStock(l);
        var left = InvoiceRules.QtyShort(l.Stock) + " " + BillRules.LooseWord(l.Unit);
        ui.Note.Text = problem ?? (over ? T(_allowNegative ? "nb.overStockOk" : "nb.overStock", ("n", left)) : ui.About);
        ui.Note.Foreground = problem is not null || (over && !_allowNegative) ? B("Danger") : over ? Amber : B("Ink2");
    }

    // ---- the search --------------------------------------------------------

    async Task Find()
    {
        var text = _search.Text.Trim();
        // Taken before the empty check too, so a search still in flight can't refill a cleared box.
        var ask = ++_askFind;
        if (text.Length == 0) { _found = []; _foundFor = ""; RenderMatches(); return; }
        JsonNode? got = null;
        try { got = await _api.Get("/stock", ("q", text), ("limit", "8")); }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException) { got = null; }
        if (ask != _askFind) return;
        _found = BillRules.RankMatches(ListPage.Items(got), text);
        _foundFor = text;
        _hi = 0;
        RenderMatches();
    }

    async void OnSearchKey(object sender, KeyEventArgs e)
    {
        if ((e.Key is Key.Up or Key.Down) && _found.Count > 0)
        {
            e.Handled = true;
            _hi = Math.Clamp(_hi + (e.Key == Key.Down ? 1 : -1), 0, _found.Count - 1);
            RenderMatches();
            return;
        }
        if (e.Key == Key.Escape && _search.Text.Length > 0) { e.Handled = true; _search.Text = ""; return; }
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        var text = _search.Text.Trim();
        // Enter in an empty box moves on to the foot of the bill.
        if (text.Length == 0)
        {
            if (_lines.Count > 0) { _billDisc.Focus(); _billDisc.SelectAll(); }
            return;
        }
        // A scanner types the code and Enter faster than the search waits: search now, take the
        // best hit, and keep the keyboard here for the next scan.
        var scanned = _typing.IsEnabled;
        if (scanned || _foundFor != text)
        {
            _typing.Stop();
            await Find();
        }
        if (_hi < _found.Count) Add(_found[_hi], scanned);
        // Nothing found: the next scan replaces the code instead of joining it.
        else _search.SelectAll();
    }

    // ---- the lines ---------------------------------------------------------

    void Add(JsonNode hit, bool scanned)
    {
        var at = BillRules.Add(_lines, hit);
        _typing.Stop();
        _search.Text = "";
        _found = [];
        _foundFor = "";
        RenderMatches();
        _said.Content = null;
        RenderRows();
        Reprice();
        if (scanned) { _search.Focus(); return; }
        var line = _lines[at];
        // Queued so the rebuilt row is in the tree before its box takes the keyboard.
        Dispatcher.InvokeAsync(() =>
        {
            if (_ui.TryGetValue(line, out var ui)) { ui.Qty.Focus(); ui.Qty.SelectAll(); }
        }, DispatcherPriority.Input);
    }

    void Remove(BillLine l)
    {
        _lines.Remove(l);
        RenderRows();
        Reprice();
        _search.Focus();
    }

    // ---- the count ---------------------------------------------------------

    void Reprice()
    {
        foreach (var l in _lines) Show(l);
        // Restarted on every change, so a burst of keys asks the server once.
        _pricing.Stop();
        _pricing.Start();
    }

    /// <summary>The sale as the server reads it, for a preview (nothing expected, nothing paid) or the save.</summary>
    JsonObject Body(long expected, Split paid)
    {
        var rx = _lines.Any(NeedsRx);
        var day = _rxDate.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
        var note = BillRules.Note(rx ? _doctor.Text : "", rx, _rxNo.Text, day) ?? "";
        return BillRules.SaleBody(_branchId!, _lines, _name.Text, _phone.Text, note, paid, expected, _wholesale,
            BillRules.BillDiscPaise(_billDisc.Text) ?? 0);
    }

    /// <summary>The totals as the server counts them. A bill with a line still wrong shows dashes
    /// rather than a figure that changes once the line is put right.</summary>
    async Task Price()
    {
        var ask = ++_askPrice;
        if (_branchId is null || !BillRules.LinesOk(_lines, _wholesale) || BillRules.BillDiscPaise(_billDisc.Text) is null)
        {
            ShowTotals(null);
            return;
        }
        JsonNode? got = null;
        try { got = await _api.Post("/sales/invoices/preview", Body(0, BillRules.AllIn("cash", 0))); }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException)
        {
            if (ask == _askPrice) Fail(Problem(e));
        }
        // Only the newest ask may draw, or a slow answer would show the total of older lines.
        if (ask != _askPrice) return;
        if (got is not null) _error.Text = "";
        ShowTotals(got);
    }

    void ShowTotals(JsonNode? got)
    {
        _bill = got?["bill"];
        string Of(long paise) => _bill is null ? "—" : Rupees(paise);
        _gross.Text = Of(Js.Whole(_bill?["grossPaise"]));
        _discount.Text = Of(Js.Whole(_bill?["discountPaise"]));
        _gst.Text = Of(Js.Whole(_bill?["cgstPaise"]) + Js.Whole(_bill?["sgstPaise"]) + Js.Whole(_bill?["igstPaise"]) + Js.Whole(_bill?["cessPaise"]));
        _round.Text = Of(Js.Whole(_bill?["roundOffPaise"]));
        _total.Text = Of(Js.Whole(_bill?["totalPaise"]));
        // The server's lines come back in the order they were sent.
        var lines = got?["lines"]?.AsArray();
        for (var i = 0; i < _lines.Count; i++)
            if (_ui.TryGetValue(_lines[i], out var ui))
                ui.Amount.Text = lines is not null && i < lines.Count ? Rupees(Js.Whole(lines[i]?["lineTotalPaise"])) : "—";
        ShowPay();
    }

    /// <summary>How the total is paid: all on one mode, or split with cash taking what is left.</summary>
    Split? Paid(long total) => _mode == "split"
        ? BillRules.SplitOf(_cash.Text, _upi.Text, _card.Text, total)
        : BillRules.AllIn(_mode, total);

    void ShowPay()
    {
        _splitPart.Visibility = _mode == "split" ? Visibility.Visible : Visibility.Collapsed;
        var total = Js.Whole(_bill?["totalPaise"]);
        var paid = Paid(total);
        _gap.Text = _mode != "split" || _bill is null ? "" : PayProblem(paid, total);
        // Change is counted on the cash part only: UPI and card are paid exact.
        _cashPart.Visibility = paid is { Cash: > 0 } ? Visibility.Visible : Visibility.Collapsed;
        _change.Text = paid is not null && BillRules.Change(_received.Text, paid.Cash) is { } c
            ? T("nb.change") + " " + Rupees(c) : "—";
    }

    /// <summary>What is wrong with the payment against the total, or "".</summary>
    static string PayProblem(Split? paid, long total) =>
        paid is null ? T("nb.err.pay")
        : BillRules.PayGap(paid, total) != 0 ? T("nb.err.split", ("paid", Rupees(paid.Cash + paid.Upi + paid.Card)), ("total", Rupees(total)))
        : "";

    // ---- save, hold, recall ------------------------------------------------

    void Fail(string text) => _error.Text = text;

    async Task Save()
    {
        // F8 and the button both come here; a second press waits for the first.
        if (_busy) return;
        _error.Text = "";
        if (_lines.Count == 0) { Fail(T("nb.err.lines")); _search.Focus(); return; }
        if (_lines.FirstOrDefault(l => LineProblem(l) is not null) is { } dud)
        {
            Fail($"{dud.Label}: {LineProblem(dud)}");
            if (_ui.TryGetValue(dud, out var ui)) ui.Qty.Focus();
            return;
        }
        if (BillRules.BillDiscPaise(_billDisc.Text) is null) { Fail(T("nb.err.billDisc")); _billDisc.Focus(); return; }
        if (_branchId is null) { Fail(T("nb.err.branch")); return; }

        _busy = true;
        try
        {
            // Counted again now, so the total sent as expected is the one on the screen.
            _pricing.Stop();
            await Price();
            if (_bill is null) return;
            var total = Js.Whole(_bill["totalPaise"]);
            var paid = Paid(total);
            if (PayProblem(paid, total) is { Length: > 0 } why) { Fail(why); return; }
            var id = _saleId;
            var made = await _api.Post($"/sales/invoices/{id}/finalize", Body(total, paid!), id);
            id = (string?)made["invoice"]?["id"] ?? id;
            _saleId = Guid.NewGuid().ToString();
            Unhold();
            // The batches the counter sold from, so the receipt and its reprints show them.
            var batches = InvoiceRules.BatchesOf(_lines);
            InvoiceView.KeepBatches(_shell.Prefs, id, batches);
            if (made["warnings"]?.AsArray() is { Count: > 0 } warnings)
                _shell.Say(string.Join(" · ", warnings.Select(w => (string?)w)));
            _shell.Open("/bills/invoice", new InvoiceView(_shell, id, batches));
        }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException)
        {
            Fail(Problem(e));
            // A total that moved since the count is shown afresh.
            if (e is ServerError { Code: "TOTAL_MISMATCH" }) Reprice();
        }
        finally { _busy = false; }
    }

    JsonArray Held(string biz) => JsonNode.Parse(_shell.Prefs.Held(biz)) as JsonArray ?? [];

    /// <summary>Parks the bill in the held bills, under its own id when it came from there, and starts a fresh one.</summary>
    void Hold()
    {
        if (_lines.Count == 0) { Fail(T("nb.err.lines")); return; }
        if (_shell.Info?.BusinessId is not { } biz) return;
        var id = _heldId ?? Guid.NewGuid().ToString();
        var hold = new JsonObject
        {
            ["id"] = id,
            ["at"] = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            ["who"] = new JsonObject
            {
                ["name"] = _name.Text.Trim(), ["phone"] = _phone.Text.Trim(), ["doctor"] = _doctor.Text.Trim(),
                ["rxNo"] = _rxNo.Text.Trim(),
                ["rxDate"] = _rxDate.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            },
            ["tier"] = _wholesale ? "wholesale" : "retail",
            ["lines"] = new JsonArray(_lines.Select(l => (JsonNode)BillRules.LineJson(l)).ToArray()),
            ["billDisc"] = _billDisc.Text.Trim(),
        };
        // Clones, since each node still belongs to the array it was parsed into.
        var kept = Held(biz).Where(h => (string?)h?["id"] != id).Select(h => h!.DeepClone()).ToList();
        kept.Add(hold);
        _shell.Prefs.SaveHeld(biz, new JsonArray(kept.ToArray()).ToJsonString());
        Clear();
        ListPage.Say(_said, T("nb.heldSaid", ("name", RegisterRules.HeldName(hold))));
    }

    /// <summary>Takes a sold bill's hold off the held bills.</summary>
    void Unhold()
    {
        if (_heldId is null || _shell.Info?.BusinessId is not { } biz) return;
        var rest = Held(biz).Where(h => (string?)h?["id"] != _heldId).Select(h => h!.DeepClone()).ToArray();
        _shell.Prefs.SaveHeld(biz, new JsonArray(rest).ToJsonString());
        _heldId = null;
    }

    /// <summary>Picks up a held bill. It stays held until this bill is sold or held again.</summary>
    void Recall(string id)
    {
        if (_shell.Info?.BusinessId is not { } biz || Held(biz).FirstOrDefault(h => (string?)h?["id"] == id) is not { } h) return;
        _heldId = id;
        _name.Text = (string?)h["who"]?["name"] ?? "";
        _phone.Text = (string?)h["who"]?["phone"] ?? "";
        _doctor.Text = (string?)h["who"]?["doctor"] ?? "";
        _rxNo.Text = (string?)h["who"]?["rxNo"] ?? "";
        if (DateTime.TryParseExact((string?)h["who"]?["rxDate"], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            _rxDate.SelectedDate = day;
        _wholesale = (string?)h["tier"] == "wholesale";
        _billDisc.Text = (string?)h["billDisc"] ?? "";
        _lines.AddRange((h["lines"]?.AsArray() ?? []).Select(l => BillRules.LineOf(l!)));
    }

    void Clear()
    {
        _lines.Clear();
        _heldId = null;
        foreach (var box in new[] { _name, _phone, _doctor, _rxNo, _billDisc, _cash, _upi, _card, _received }) box.Text = "";
        _rxDate.SelectedDate = null;
        _wholesale = false;
        _mode = "cash";
        _error.Text = "";
        RenderTiers();
        RenderModes();
        RenderRows();
        Reprice();
        _search.Focus();
    }

    // ---- the keys and the start --------------------------------------------

    /// <summary>F2 the medicine search, F4 the customer, F6 hold, F8 save.</summary>
    async void OnKey(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.F2: e.Handled = true; _search.Focus(); break;
            case Key.F4: e.Handled = true; _name.Focus(); break;
            case Key.F6: e.Handled = true; Hold(); break;
            case Key.F8: e.Handled = true; await Save(); break;
        }
    }

    async void OnLoaded(object sender, RoutedEventArgs e)
    {
        _search.Focus();
        try
        {
            // Bills are made at the first branch of the signed-in account; the shop's setting says
            // whether stock may go below zero.
            var me = await _api.Get("");
            _branchId = (string?)me["branches"]?[0]?["id"];
            _allowNegative = (bool?)me["business"]?["settings"]?["allowNegativeStock"] == true;
        }
        catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            _branchId = null;
        }
        Reprice();
    }
}
