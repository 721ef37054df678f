/*
 * Lets a user key in a purchase from a supplier's bill as a head (supplier, bill number and date,
 * GST and tax-inclusive settings), a grid of lines, and a foot with bill discount, other costs,
 * due date and payment mode. _lines is the only record of the lines, and RenderRows redraws every
 * row from it on each change, rebuilding _ui, which maps each line's key to its editors, amount
 * cell and problem note. Typing in the search box or any cost box restarts one of two timers, so a
 * stock search or a server-side preview of the total runs once the keys pause. Save creates any
 * new medicines, asks for a final preview and posts the purchase under a kept id. Bills can also
 * be imported from sheets, PDFs or photos, where each read line is matched against stock or added
 * as new.
 */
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
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using ZenroZo.Desktop.Ui;
using Pelvolio.Desktop.BillReader;
using Icon = ZenroZo.Desktop.Ui.Icon;
using BillLine = Pelvolio.Desktop.BillReader.BillLine;
using TextBox = System.Windows.Controls.TextBox;

namespace ZenroZo.Desktop.Purchase;

/// <summary>
/// Keyboard screen to enter a purchase from a supplier's bill.
/// The head stays on the screen, every line over the whole width as a
/// spreadsheet, totals recounted on the server.
/// </summary>
public sealed class NewPurchaseView : UserControl
{
    /// <summary>
    /// The order in which Enter moves through a line's editors; each name is also the key of that
    /// editor in the row's boxes dictionary, and after the last one ("mrp") Enter returns to the
    /// search box.
    /// </summary>
    private static readonly string[] Stops =
        { "batch", "expiry", "qty", "free", "rate", "disc", "gst", "mrp" };

    /// <summary>The ways to pay, in the order the arrows walk them.</summary>
    private static readonly string[] Modes =
        { "credit", "cash", "upi", "card", "bank" };

    /// <summary>
    /// Shortcut key and the translation key of its label, drawn in this order in the strip at the
    /// foot; the keys themselves are handled in OnKey and the line editors.
    /// </summary>
    private static readonly (string Key, string Label)[] Keys =
    {
        ("F2", "pu.k.medicine"), ("F3", "pu.k.supplier"), ("F4", "pu.k.billNo"),
        ("Alt+N", "pu.k.newSupplier"), ("Alt+P", "pu.k.payment"),
        ("F9", "pu.k.import"), ("Enter", "pu.k.next"),
        ("Ctrl+Del", "pu.k.remove"), ("F8", "pu.k.save"),
    };

    /// <summary>
    /// The thirteen grid columns by index: number, medicine, unit, batch, expiry, qty, free, rate,
    /// disc, gst, mrp, amount, remove. The two ends are fixed pixel widths and the middle columns
    /// share the rest in proportion to their star weights.
    /// </summary>
    private static readonly GridLength[] Columns =
    {
        new(28), new(20, GridUnitType.Star), new(10, GridUnitType.Star),
        new(9, GridUnitType.Star), new(7, GridUnitType.Star), new(6, GridUnitType.Star),
        new(6, GridUnitType.Star), new(8, GridUnitType.Star), new(6, GridUnitType.Star),
        new(7, GridUnitType.Star), new(8, GridUnitType.Star), new(9, GridUnitType.Star),
        new(30),
    };

    private readonly ShellView _shell;
    private readonly ShopServer _api;
    /// <summary>
    /// Also picks the title, the import button's style and wording, the empty-grid text and the
    /// file dialog filter.
    /// </summary>
    private readonly string? _import;              // excel | pdf | null, decided by which page sent us here
    /// <summary>
    /// _typing waits 200 ms after the last search key before searching, and _pricing waits 300 ms
    /// after the last change before asking the server for totals.
    /// </summary>
    private readonly DispatcherTimer _typing, _pricing;
    private readonly ComboBox _supplier;
    private readonly TextBox _billNo;
    private readonly DatePicker _billDate;
    private readonly StackPanel _gst, _rates, _adding;
    private readonly TextBox _newName, _newPhone, _newGstin;
    private readonly ContentControl _said;
    private readonly TextBox _search;
    private readonly StackPanel _matches, _rows;
    private readonly TextBox _billDisc, _other;
    private readonly DatePicker _due;
    private readonly StackPanel _modes;
    private readonly Border _payStop;
    private readonly TextBlock _total, _error;
    private readonly List<PurLine> _lines = [];
    /// <summary>
    /// Rebuilt by each RenderRows and keyed by line key, so lookups after a redraw find the new
    /// controls; Reprice and Price use it to reach a line's amount cell and problem note.
    /// </summary>
    private readonly Dictionary<string, (Dictionary<string, Control> Boxes, TextBlock Total, TextBlock Problem)> _ui = new();
    /// <summary>
    /// The current search hits, in the order drawn under the search box; _hi is the index of the
    /// highlighted one.
    /// </summary>
    private List<JsonNode> _found = [];
    /// <summary>Every supplier, so an imported bill can find his name as the
    /// head is read and fill it in.</summary>
    private List<JsonNode> _supplierRows = [];
    /// <summary>
    /// Index of the highlighted hit, reset to 0 by each new search and kept within the hit list by
    /// the arrow keys.
    /// </summary>
    private int _hi;
    private bool _withGst, _inclTax;            // same two tells as the bill head
    private string _mode = "credit";
    /// <summary>
    /// Sent both in the path and as the third argument of the save call. It is replaced only after
    /// a save succeeds, so a retry after a failure posts under the same id.
    /// </summary>
    private string _purchaseId = Guid.NewGuid().ToString();   // for a re-save after a dropped line
    /// <summary>
    /// Filled from the first branch on load. While it is null, Save stops after its checks without
    /// posting.
    /// </summary>
    private string? _branchId;
    /// <summary>
    /// Set for the whole of a save, so a second F8, Enter or click while one is running returns at
    /// once.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Request counters for the search and the preview. Each call takes a new number, and a reply
    /// whose number is no longer the latest is dropped.
    /// </summary>
    private int _askFind, _askPrice;

    /// <param name="import">"excel" or "pdf" when a page sent us here to import a bill.</param>
    public NewPurchaseView(ShellView shell, string? import = null)
    {
        // Every control is made here before Build runs at the end, because Build and the handlers
        // it wires reach these fields directly.
        _shell = shell; _api = shell.Api; _import = import; Focusable = true;
        // Both timers are restarted, not queued, on each change, and each tick handler stops its
        // timer first, so one pause gives one run.
        _typing = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _pricing = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _typing.Tick += OnTypingTick;
        _pricing.Tick += OnPricingTick;

        _supplier = new ComboBox { Width = 240, Height = 26, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_supplier, GridKit.T("pl.supplier"));
        _supplier.PreviewKeyDown += OnSupplierKey;
        _billNo = Box(GridKit.T("pu.k.billNo"), 130);
        _billNo.PreviewKeyDown += OnBillNoKey;
        _billDate = new DatePicker { Height = 26, Width = 130, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_billDate, GridKit.T("pu.billDate"));
        _gst = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };
        _rates = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 0, 0, 0) };

        _adding = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8), Visibility = Visibility.Collapsed };
        _newName = Box(GridKit.T("pu.newName"), 200);
        _newPhone = Box(GridKit.T("pu.newPhone"), 130);
        _newGstin = Box(GridKit.T("pu.newGstin"), 160);
        _newGstin.CharacterCasing = CharacterCasing.Upper;
        _said = new ContentControl { Focusable = false };

        _search = new TextBox();
        _search.TextChanged += OnSearchChanged;
        _search.PreviewKeyDown += OnSearchKey;
        _matches = new StackPanel();
        _rows = new StackPanel();

        _billDisc = Box(GridKit.T("pu.billDisc"), 80);
        _billDisc.PreviewKeyDown += OnBillDiscKey;
        _billDisc.TextChanged += OnCostChanged;
        _other = Box(GridKit.T("pu.other"), 80);
        _other.PreviewKeyDown += OnOtherKey;
        _other.TextChanged += OnCostChanged;
        _due = new DatePicker { Height = 26, Width = 130, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(_due, GridKit.T("pu.due"));

        // The way to pay is one stop for the keyboard: the arrows walk the modes.
        _modes = new StackPanel { Orientation = Orientation.Horizontal };
        // The border is what takes keyboard focus; its outline brush is switched in the focus
        // handlers so the stop shows when it is focused.
        _payStop = new Border
        {
            Child = _modes, Focusable = true, CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(2),
            BorderBrush = Brushes.Transparent, FocusVisualStyle = null, VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(_payStop, GridKit.T("pu.paid"));
        _payStop.GotKeyboardFocus += OnPayStopFocus;
        _payStop.LostKeyboardFocus += OnPayStopBlur;
        _payStop.PreviewKeyDown += OnPayStopKey;

        _total = GridKit.Words("—", 20, GridKit.B("MedStrong"), FontWeights.Bold);
        _error = GridKit.Words("", 12.5, GridKit.B("Danger"));
        _error.Visibility = Visibility.Collapsed;

        // The default factory makes a new OCR component on each call; a host can replace it
        // through the public property.
        Ocr = () => new PaddleOcr();
        PreviewKeyDown += OnKey;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        Content = Build();
    }

    /// <summary>A box shaped like the bill's, label over the box.</summary>
    private static TextBox Box(string name, double width)
    {
        // The label is given as both tooltip and automation name, because the box shows no text
        // label of its own.
        var box = new TextBox
        {
            Height = 26,
            Width = width,
            FontSize = 12.5,
            Padding = new Thickness(6, 0, 6, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = name,
        };
        AutomationProperties.SetName(box, name);
        return box;
    }

    /// <summary>
    /// False when the shell has no signed-in info, so every permission check fails closed.
    /// </summary>
    private bool Can(string p) => _shell.Info?.Can(p) == true;

    /// <summary>Focus a box and put its text under the keys, so the next digit
    /// replaces it instead of joining it.</summary>
    private static void Go(TextBox box)
    {
        // SelectAll after Focus means a typed value replaces the old one; for example, typing 5
        // into a box holding 12 gives 5, not 125.
        box.Focus();
        box.SelectAll();
    }

    // --- the suppliers -------------------------------------------------

    /// <summary>
    /// The suppliers for the picker. Picks one again after a new supplier
    /// was added.
    /// </summary>
    private async Task LoadSuppliers(string? pick)
    {
        // A failed request leaves result null and the picker is filled from that, so the screen
        // still opens when the server cannot be reached.
        JsonNode? result = null;
        try { result = await _api.Get("/parties", ("kind", "supplier"), ("limit", "100")); }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException) { result = null; }

        _supplier.Items.Clear();
        // The first entry's empty tag makes PartyId empty, which Save treats as no supplier
        // chosen.
        _supplier.Items.Add(new ComboBoxItem { Content = GridKit.T("pu.pickSupplier"), Tag = "" });
        _supplierRows = ListPage.Items(result);
        foreach (var p in _supplierRows)
            _supplier.Items.Add(new ComboBoxItem { Content = (string?)p["name"], Tag = (string?)p["id"] });

        // Asks for the given id or the empty placeholder; if nothing ends up selected, the
        // placeholder is chosen so the picker never shows a blank.
        ListPage.Set(_supplier, pick ?? "");
        if (_supplier.SelectedIndex < 0) _supplier.SelectedIndex = 0;
    }

    /// <summary>
    /// The selected entry's tag, or empty when nothing or the placeholder is selected.
    /// </summary>
    private string PartyId => (_supplier.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    // --- drawing -------------------------------------------------------

    private UIElement Build()
    {
        // Without the purchase right only a notice is returned, so none of the controls made in
        // the constructor are placed on the screen.
        if (!Can("purchase.manage"))
            return GridKit.Card(GridKit.Words(GridKit.T("pu.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));

        // Head, this screen's only, same bordered box as the bill's.
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(GridKit.Docked(GridKit.Words(
            GridKit.T(_import == "excel" ? "pu.titleExcel" : _import == "pdf" ? "pu.titlePdf" : "pu.title"),
            15, GridKit.B("Ink"), FontWeights.Bold), Dock.Left, new Thickness(0, 0, 10, 0)));
        // With no import kind this is a small outline button; when a page sent an import kind it
        // becomes the main button, worded for Excel or PDF.
        head.Children.Add(GridKit.Docked(_import is null
            ? GridKit.Outline("Icon.FileUp", GridKit.T("pu.import"), async () => await Import(), 28)
            : GridKit.Primary("Icon.FileUp", GridKit.T(_import == "excel" ? "pu.importExcel" : "pu.importPdf"), async () => await Import()), Dock.Right));

        var top = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        top.Children.Add(_supplier);
        // The button that opens the new-supplier panel is drawn only with the party right; Alt+N
        // in OnKey checks the same right.
        if (Can("party.manage"))
        {
            // Pressing it again hides the panel, so the one button both opens and closes it.
            var add = GridKit.Outline("Icon.Plus", "", () => _adding.Visibility = (_adding.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible), 26);
            AutomationProperties.SetName(add, GridKit.T("pu.newSupplier"));
            add.ToolTip = $"{GridKit.T("pu.newSupplier")} (Alt+N)";
            add.Margin = new Thickness(6, 0, 0, 0);
            top.Children.Add(add);
        }
        _billNo.Margin = new Thickness(8, 0, 0, 0);
        _billNo.MaxLength = 30;
        top.Children.Add(Hinted(_billNo));
        _billDate.Margin = new Thickness(2, 0, 0, 0);
        top.Children.Add(_billDate);
        top.Children.Add(_gst);
        top.Children.Add(_rates);
        head.Children.Add(top);
        // Draws the two setting switches into _gst and _rates, which were placed in the head just
        // above.
        RenderToggles();

        _adding.Children.Add(GridKit.Words(GridKit.T("pu.newSupplier"), 12.5, GridKit.B("Ink"), FontWeights.SemiBold));
        foreach (var box in new[] { _newName, _newPhone, _newGstin })
        {
            var held = Hinted(box);
            held.Margin = new Thickness(8, 0, 0, 0);
            _adding.Children.Add(held);
        }
        var addSupplier = GridKit.Primary("Icon.Plus", GridKit.T("pu.addSupplier"), async () => await AddSupplier());
        addSupplier.Margin = new Thickness(8, 0, 0, 0);
        _adding.Children.Add(addSupplier);
        var cancel = GridKit.Outline("Icon.X", GridKit.T("ct.cancel"), () => _adding.Visibility = Visibility.Collapsed, 28);
        cancel.Margin = new Thickness(6, 0, 0, 0);
        _adding.Children.Add(cancel);
        // Lines up the label, the three boxes and the two buttons on one centre line.
        foreach (var f in _adding.Children.OfType<FrameworkElement>()) f.VerticalAlignment = VerticalAlignment.Center;

        // Search box, with the hits hung under it.
        var pick = new StackPanel { Margin = new Thickness(6, 6, 6, 6) };
        pick.Children.Add(GridKit.SearchBox(_search, GridKit.T("pu.search")));
        _search.Height = 30;
        _matches.Margin = new Thickness(0, 4, 0, 0);
        pick.Children.Add(_matches);

        // The lines. Every box named after its column in the bill's own words
        // and drawn like the bill's, now that it needs the
        // room.
        var heads = GridKit.Heads(Columns,
            ["#", GridKit.T("bh.medicine"), GridKit.T("pu.col.unit"), GridKit.T("pu.col.batch"), GridKit.T("pu.col.expiry"),
             GridKit.T("pu.col.qty"), GridKit.T("pu.col.free"), GridKit.T("pu.col.rate"), GridKit.T("pu.col.disc"),
             GridKit.T("pu.col.gst"), GridKit.T("pu.col.mrp"), GridKit.T("bh.colAmount"), ""],
            [5, 6, 7, 8, 9, 10, 11]);             // numbers against the right edge of their own box

        // Rows are drawn once here so the empty-grid text is in place before the first line is
        // added.
        var card = GridKit.ListCard(pick, heads, _rows, Foot());
        RenderRows();
        return ListPage.Screen(head, _adding, _said, card);
    }

    /// <summary>Like the bill head's.</summary>
    private static Grid Hinted(TextBox box) => NewBillView.Hinted(box);

    /// <summary>
    /// The two settings of the bill: with or without GST, and rates
    /// excluding or including tax. Each change recounts the bill.
    /// </summary>
    private void RenderToggles()
    {
        // Choosing a segment sets the flag, redraws both switches so the chosen one shows lit,
        // then reprices, because GST and tax-inclusive rates change every line's amount.
        NewBillView.Segments(_gst, [("gst", GridKit.T("pu.withGst")), ("none", GridKit.T("pu.noGst"))],
            _withGst ? "gst" : "none", k => { _withGst = k == "gst"; RenderToggles(); Reprice(); },
            76, 26, 12, GridKit.T("pu.gst"));
        NewBillView.Segments(_rates, [("excl", GridKit.T("pu.excl")), ("incl", GridKit.T("pu.incl"))],
            _inclTax ? "incl" : "excl", k => { _inclTax = k == "incl"; RenderToggles(); Reprice(); },
            82, 26, 12, GridKit.T("pu.rates"));
    }

    /// <summary>
    /// Builds the foot: the cost boxes and payment stop on the left, the save button and total on
    /// the right, an error line below and the shortcut strip last.
    /// </summary>
    private UIElement Foot()
    {
        var foot = new StackPanel { Margin = new Thickness(-12, -4, -10, -4) };

        var row = new DockPanel { Margin = new Thickness(12, 6, 12, 6) };
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.VerticalAlignment = VerticalAlignment.Center;

        // The three lines the bill had, with its own labels.
        _billDisc.TextAlignment = TextAlignment.Right; _other.TextAlignment = TextAlignment.Right;
        // Adds a label and its box side by side to the left-hand row, with a gap after the box.
        void Cost(string text, FrameworkElement box)
        {
            var lab = GridKit.Words(text, 12.5, GridKit.B("Ink2"));
            lab.Margin = new Thickness(0, 0, 6, 0);
            lab.VerticalAlignment = VerticalAlignment.Center;
            left.Children.Add(lab);
            box.Margin = new Thickness(0, 0, 12, 0);
            left.Children.Add(box);
        }
        Cost(GridKit.T("pu.billDisc"), _billDisc);
        Cost(GridKit.T("pu.other"), _other);
        Cost(GridKit.T("pu.due"), _due);
        left.Children.Add(_payStop);
        RenderModes();
        row.Children.Add(GridKit.Docked(left, Dock.Left));

        // Docked right in this order, so the save button sits at the far right with the total and
        // then its label to its left.
        var save = GridKit.Primary("Icon.Save", GridKit.T("pu.save"), async () => await Save());
        row.Children.Add(GridKit.Docked(save, Dock.Right, new Thickness(12, 0, 0, 0)));
        row.Children.Add(GridKit.Docked(_total, Dock.Right, new Thickness(8, 0, 0, 0)));
        row.Children.Add(GridKit.Docked(
            GridKit.Words(GridKit.T("nb.total").ToUpper(CultureInfo.InvariantCulture), 12.5, GridKit.B("Ink2"), FontWeights.SemiBold),
            Dock.Right));
        // An empty last child that takes the remaining width between the left group and the
        // right-hand items.
        row.Children.Add(new Border());
        foot.Children.Add(row);
        foot.Children.Add(new Border { Child = _error, Padding = new Thickness(12, 2, 12, 2) });

        var strip = new WrapPanel();
        foreach (var (key, label) in Keys)
        {
            var shortcut = new StackPanel { Orientation = Orientation.Horizontal };
            shortcut.Margin = new Thickness(0, 0, 12, 0);
            shortcut.Children.Add(new Border
            {
                Child = GridKit.Words(key, 10.5, GridKit.B("Ink"), FontWeights.SemiBold),
                BorderBrush = GridKit.B("LineStrong"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3),
                Background = GridKit.B("Paper"), Padding = new Thickness(4, 0, 4, 0), Margin = new Thickness(0, 0, 4, 0),
            });
            shortcut.Children.Add(GridKit.Words(GridKit.T(label), 11.5, GridKit.B("Ink2")));
            strip.Children.Add(shortcut);
        }
        foot.Children.Add(new Border
        {
            Child = strip,
            Padding = new Thickness(12, 3, 12, 3), BorderBrush = GridKit.B("Line"), BorderThickness = new Thickness(0, 1, 0, 0),
        });
        return foot;
    }

    /// <summary>The ways to pay, one segment each.</summary>
    private void RenderModes() => NewBillView.Segments(_modes, Modes.Select(m => (m, ZenroZo.Desktop.Bills.InvoiceRules.PayText(m))).ToArray(),
        _mode, m => { _mode = m; RenderModes(); }, 58, 26, 12, GridKit.T("pu.paid"));

    // --- the search box ------------------------------------------------

    private async Task Find()
    {
        var text = _search.Text.Trim();
        // The number is taken before the empty check, so clearing the box also makes any reply
        // still in flight stale and it will not redraw old hits.
        var ask = ++_askFind;
        if (text.Length == 0) { _found = []; RenderMatches(); return; }
        JsonNode? result = null;
        try { result = await _api.Get("/stock", ("q", text), ("limit", "8")); }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException) { result = null; }
        // Stops here when a later search started while this one waited, so only the newest text's
        // hits are shown.
        if (ask != _askFind) return;

        _found = ListPage.Items(result);
        // A new hit list starts with its first entry highlighted, so Enter right after typing adds
        // the top hit.
        _hi = 0;
        RenderMatches();
    }

    private void RenderMatches()
    {
        // Redraws all hits; this runs after each arrow press, so only the row at _hi carries the
        // highlight brush.
        _matches.Children.Clear();
        for (var i = 0; i < _found.Count; i++)
        {
            var item = _found[i];
            var row = new DockPanel { Margin = new Thickness(8, 0, 8, 0) };
            var mrp = item["mrpPaise"];
            row.Children.Add(GridKit.Docked(GridKit.Words(mrp is not null ? "MRP " + MedicineRules.Rupees(Js.Whole(mrp)) : "", 12, GridKit.B("Ink2")), Dock.Right));
            row.Children.Add(GridKit.Docked(GridKit.Words(GridKit.T("pu.inStock", ("n", ZenroZo.Desktop.Bills.InvoiceRules.QtyShort((string)item["qty"]!))), 12, GridKit.B("Ink2")), Dock.Right, new Thickness(0, 0, 16, 0)));
            row.Children.Add(GridKit.Words((string?)item["label"] ?? "", 12.5, GridKit.B("Ink"), FontWeights.Medium));
            // A click adds that hit as a line, the same way Enter on the highlighted hit does.
            var press = GridKit.Press(row, i == _hi ? GridKit.B("MedSoft") : Brushes.White, null,
                () => Add(PurchaseRules.LineOf(item)), 26, new Thickness(0), (string?)item["label"], 4);
            press.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // Not focusable, so focus stays in the search box and the arrows and Enter keep
            // working there.
            press.Focusable = false;
            _matches.Children.Add(press);
        }
    }

    // --- the lines -----------------------------------------------------

    private void Add(PurLine line)
    {
        _lines.Add(line);
        // Clearing the text restarts the search timer, and the empty search that follows clears
        // the hits again through Find.
        _search.Text = "";
        _found = [];
        RenderMatches();
        RenderRows();
        Reprice();
        _said.Content = null;
        // Posted at input priority so it runs after RenderRows has rebuilt the rows; by then _ui
        // holds the new line's editors and the cursor lands in its batch box.
        Dispatcher.InvokeAsync(() => _ui[line.Key].Boxes["batch"].Focus(), DispatcherPriority.Input);
    }

    private void RenderRows()
    {
        // Every row is rebuilt from _lines, so any change to the list, such as adding or removing
        // a line, needs a call here to show it.
        _rows.Children.Clear();
        _ui.Clear();
        if (_lines.Count == 0)
        {
            _rows.Children.Add(PurchaseScreens.Empty(GridKit.T(_import is null ? "pu.empty" : "pu.emptyImport")));
            return;
        }

        // The column count, passed to each cell along with its column index.
        var n = Columns.Length;
        for (var i = 0; i < _lines.Count; i++)
        {
            var l = _lines[i];
            var row = GridKit.RowGrid(Columns);

            // The row number is one more than the list index, so the first line shows 1.
            var no = GridKit.Words((i + 1).ToString(CultureInfo.InvariantCulture), 12.5, GridKit.B("Ink2"));
            no.TextAlignment = TextAlignment.Center;
            row.Children.Add(GridKit.Cell(no, 0, 30, n, 2));

            var name = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            if (l.IsNew)
            {
                // A medicine not yet known to the shop carries a "new" tag.
                var badge = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(0xFF, 0xF4, 0xD6)),
                    CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 0, 4, 0), HorizontalAlignment = HorizontalAlignment.Left,
                    ToolTip = GridKit.T("pu.newTagHint"),
                    Child = GridKit.Words(GridKit.T("pu.newTag"), 10.5, GridKit.Amber, FontWeights.SemiBold),
                };
                var namePart = new StackPanel { Orientation = Orientation.Horizontal };
                namePart.Children.Add(badge);
                var labelT = GridKit.Words(l.Label, 12.5, GridKit.B("Ink"), FontWeights.Medium);
                labelT.Margin = new Thickness(4, 0, 0, 0);
                namePart.Children.Add(labelT);
                name.Children.Add(namePart);
            }
            else name.Children.Add(GridKit.Words(l.Label, 12.5, GridKit.B("Ink"), FontWeights.Medium));
            // Starts empty; Reprice writes this line's problem into it, or clears it when there is
            // none.
            var note = GridKit.Words("", 11, GridKit.B("Danger"), FontWeights.SemiBold);
            name.Children.Add(note);                       // what stops this line
            row.Children.Add(GridKit.Cell(name, 1, 30, n, 7));

            // Only medicines with a second unit get the strip or tab switch; others show their
            // unit as plain text.
            if (l.AltUnit is not null)
            {
                var units = new StackPanel { Orientation = Orientation.Horizontal };
                // Redraws the switch after a pick so the chosen unit shows lit, then reprices,
                // because the unit changes how the line is counted.
                void Draw()
                {
                    units.Children.Clear();
                    NewBillView.Segments(units, [("strip", GridKit.T("nb.strip")), ("tab", GridKit.T("pu.tab"))],
                        l.ByStrip ? "strip" : "tab", k => { l.ByStrip = k == "strip"; Draw(); Reprice(); }, 42, 22, 11.5, l.Label);
                }
                Draw();
                row.Children.Add(GridKit.Cell(units, 2, 30, n, 3));
            }
            else row.Children.Add(ListPage.Text(ZenroZo.Desktop.Bills.InvoiceRules.UnitWord(l.Unit), 2, n, GridKit.B("Ink2")));

            var boxes = new Dictionary<string, Control>();
            // Makes one editor for a column: each change writes the text into the line through set
            // and reprices, and the editor is stored under its stop name for the Enter walk below.
            TextBox Box(string stop, string value, Action<string> set, bool right = false)
            {
                var box = NewBillView.LineBox(value, $"{GridKit.T("pu.col." + stop)}: {l.Label}");
                box.TextAlignment = right ? TextAlignment.Right : TextAlignment.Left;
                box.TextChanged += (_, _) => { set(box.Text); Reprice(); };
                boxes[stop] = box;
                return box;
            }
            // Stored in capitals and also typed in capitals by the box's casing, so "ab12" is kept
            // as "AB12".
            var batch = Box("batch", l.Batch, v => l.Batch = v.ToUpperInvariant());   // batches are kept in capitals
            batch.CharacterCasing = CharacterCasing.Upper;
            row.Children.Add(GridKit.Cell(batch, 3, 30, n, 3));
            row.Children.Add(GridKit.Cell(Box("expiry", l.Expiry, v => l.Expiry = v), 4, 30, n, 3));
            row.Children.Add(GridKit.Cell(Box("qty", l.Qty, v => l.Qty = v, right: true), 5, 30, n, 3));
            row.Children.Add(GridKit.Cell(Box("free", l.Free, v => l.Free = v, right: true), 6, 30, n, 3));
            row.Children.Add(GridKit.Cell(Box("rate", l.Rate, v => l.Rate = v, right: true), 7, 30, n, 3));
            row.Children.Add(GridKit.Cell(Box("disc", l.Disc, v => l.Disc = v, right: true), 8, 30, n, 3));
            // The rate list is a ComboBox rather than a text box, but it sits in the same
            // dictionary under "gst", so the Enter walk reaches it like the others.
            ComboBox gst = new();                            // named and reachable like the box
            gst.Height = 24; gst.FontSize = 12; gst.VerticalContentAlignment = VerticalAlignment.Center;
            foreach (var rate in PurchaseRules.GstRates)
            {
                gst.Items.Add(new ComboBoxItem { Content = $"{rate}%", Tag = rate, IsSelected = rate == l.Gst });
            }
            // Only an entry whose tag is an int changes the line's rate.
            gst.SelectionChanged += (_, _) => { if (gst.SelectedItem is ComboBoxItem { Tag: int r }) { l.Gst = r; Reprice(); } };
            AutomationProperties.SetName(gst, $"{GridKit.T("pu.col.gst")}: {l.Label}");
            boxes["gst"] = gst;
            row.Children.Add(GridKit.Cell(gst, 9, 30, n, 3));
            row.Children.Add(GridKit.Cell(Box("mrp", l.Mrp, v => l.Mrp = v, right: true), 10, 30, n, 3));
            // Shows a dash until a preview from the server fills this line's amount.
            var amount = GridKit.Right(GridKit.Words("—", 12.5, GridKit.B("Ink"), FontWeights.SemiBold));
            row.Children.Add(GridKit.Cell(amount, 11, 30, n, 7));
            var key = l.Key;
            // The remove button drops lines by key rather than by position, so the captured key
            // still finds the right line after other lines were removed.
            var remove = GridKit.Press(
                new Icon { Data = GridKit.Shape("Icon.Trash2"), Size = 13, Foreground = GridKit.B("Ink2") },
                Brushes.Transparent, null, () => { _lines.RemoveAll(x => x.Key == key); RenderRows(); Reprice(); },
                24, new Thickness(4, 0, 4, 0), GridKit.T("pu.remove") + ": " + l.Label, 4);
            remove.Focusable = false;
            row.Children.Add(GridKit.Cell(remove, 12, 30, n, 1));

            // Enter walks the boxes, the last one back to the search box;
            // Ctrl+Del drops the line.
            for (var f = 0; f < Stops.Length; f++)
            {
                // The last stop has no next editor, so Enter there falls through to the search
                // box.
                var next = f + 1 < Stops.Length ? boxes[Stops[f + 1]] : null;
                boxes[Stops[f]].PreviewKeyDown += (_, e) =>
                {
                    // Ctrl+Del is checked first and drops the whole line, then returns focus to
                    // the search box, because this line's editors are gone after the redraw.
                    if (e.Key == Key.Delete && Keyboard.Modifiers == ModifierKeys.Control)
                    { e.Handled = true; _lines.RemoveAll(x => x.Key == key); RenderRows(); Reprice(); _search.Focus(); return; }
                    // Enter with any modifier, and every other key, is left for the editor itself.
                    if (e.Key != Key.Enter || Keyboard.Modifiers != ModifierKeys.None) return;
                    e.Handled = true;
                    if (next is not null) next.Focus(); else _search.Focus();
                };
            }

            // Filled only after the row is complete, so Reprice and Price find the editors, amount
            // cell and problem note together.
            _ui[l.Key] = (boxes, amount, note);
            _rows.Children.Add(new Border { Child = row, BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 0, 0, 1) });
        }
    }

    // --- keeping score -------------------------------------------------

    private PurchaseRules.Head Head() => new(PartyId, _billNo.Text,
        _billDate.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? ListPage.Today(),
        _withGst, _inclTax, _billDisc.Text, _other.Text, _due.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));

    /// <summary>
    /// Problem notes are updated at once on every change; only the server count waits for the
    /// timer.
    /// </summary>
    private void Reprice()
    {
        foreach (var l in _lines)
        {
            if (_ui.TryGetValue(l.Key, out var ui))
                ui.Problem.Text = PurchaseRules.Problem(l) ?? "";
        }
        _pricing.Stop();
        // For example, typing "12" into qty raises two changes within 300 ms, which restart the
        // timer twice and lead to one preview.
        _pricing.Start();                                  // two keys in, count once
    }

    /// <summary>
    /// Count the bill on the server. With a line still open the total waits
    /// rather than counting the rest on their own and disagreeing with itself
    /// when the line finishes.
    /// </summary>
    private async Task Price()
    {
        // The number is taken before the early return, so a preview still in flight from before a
        // line turned invalid is dropped when it comes back.
        var ask = ++_askPrice;
        if (_lines.Count == 0 || _lines.Any(l => PurchaseRules.Problem(l) is not null))
        {
            _total.Text = "—";
            foreach (var ui in _ui.Values) ui.Total.Text = "—";
            return;
        }

        JsonNode? bill = null;
        try { bill = (await _api.Post("/purchases/preview", PurchaseRules.PreviewBody(Head(), _lines)))["bill"]; }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException) { bill = null; }
        // A failed preview or a stale reply leaves the last totals shown unchanged.
        if (ask != _askPrice || bill is null) return;

        _total.Text = MedicineRules.Rupees(Js.Whole(bill["totalPaise"]));
        var lines = bill["lines"]?.AsArray() ?? new JsonArray();   // once, not per line
        // Server lines are matched to rows by position; the loop stops at the shorter of the two
        // lists, so an uneven reply fills only the rows both lists have.
        for (var i = 0; i < _lines.Count && i < lines.Count; i++)
        {
            if (_ui.TryGetValue(_lines[i].Key, out var ui))
                ui.Total.Text = MedicineRules.Rupees(Js.Whole(lines[i]!["totalPaise"]));
        }
    }

    /// <summary>
    /// The error stays visible until the next Save clears it.
    /// </summary>
    private void Fail(string text) { _error.Text = text; _error.Visibility = Visibility.Visible; }

    private async Task AddSupplier()
    {
        // A one-letter name such as "A" also does nothing; the name must be at least two
        // characters after trimming.
        if (_newName.Text.Trim().Length < 2) return;       // "Add supplier" with no name does nothing
        try
        {
            var body = new JsonObject { ["name"] = _newName.Text.Trim(), ["kind"] = "supplier" };
            if (_newPhone.Text.Trim().Length > 0) body["phone"] = _newPhone.Text.Trim();
            if (_newGstin.Text.Trim().Length > 0) body["gstin"] = _newGstin.Text.Trim().ToUpperInvariant();
            // Each press sends a new key as the third argument, so a repeated press is a new
            // request.
            var made = await _api.Post("/parties", body, Guid.NewGuid().ToString());
            // Reloads the picker and selects the new supplier by the id the server returned, then
            // closes and clears the panel only once that reload is done.
            await LoadSuppliers((string?)made["party"]?["id"]);
            _adding.Visibility = Visibility.Collapsed;
            _newName.Text = _newPhone.Text = _newGstin.Text = "";
        }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException)
        {
            // A server error shows its first field message when it has any, otherwise its own
            // message; any other failure shows the network text.
            Fail(e is ServerError s ? (s.Fields.Count > 0 ? s.Fields.Values.First() : s.Message) : GridKit.T("ud.err.net"));
        }
    }

    /// <summary>
    /// Checks the head and the lines, makes the medicines that are new, then
    /// saves the bill at the total the server counted.
    /// </summary>
    private async Task Save()
    {
        // The checks run in this order and stop at the first failure, moving focus to the box at
        // fault where there is one.
        if (_busy) return;
        _error.Visibility = Visibility.Collapsed;
        if (PartyId.Length == 0) { Fail(GridKit.T("pu.err.supplier")); _supplier.Focus(); return; }
        if (_billNo.Text.Trim().Length == 0) { Fail(GridKit.T("pu.err.billNo")); _billNo.Focus(); return; }
        if (_lines.Count == 0) { Fail(GridKit.T("pu.err.lines")); return; }
        // The first line with a problem is named in the message, for example "Paracetamol: "
        // followed by that line's problem.
        var dud = _lines.FirstOrDefault(l => PurchaseRules.Problem(l) is not null);
        if (dud is not null) { Fail($"{dud.Label}: {PurchaseRules.Problem(dud)}"); return; }
        if (_branchId is null) return;
        // New medicines are created as products during the save, so saving them needs the product
        // right as well.
        if (_lines.Any(l => l.IsNew) && !Can("product.manage")) { Fail(GridKit.T("pu.err.newRight")); return; }

        _busy = true;
        try
        {
            // New medicines first: each gets its product page, once, so a
            // dropped connection and a second press never make it twice.
            foreach (var nl in _lines.Where(l => l.IsNew && l.Made is null))
            {
                // The line's key is sent as the third argument and the first variant's id is kept
                // in Made. A retry after a failure skips lines already made, because the loop only
                // takes lines whose Made is null.
                var made = await _api.Post("/products", PurchaseRules.NewMedicineBody(nl), nl.Key);
                nl.Made = (string?)made["product"]?["variants"]?[0]?["id"];
            }

            // The total as the server counts it, saved with the bill.
            var head = Head();
            // The total is asked for again here rather than read from the screen, because the
            // shown total can lag the last key by the pricing wait.
            var preview = await _api.Post("/purchases/preview", PurchaseRules.PreviewBody(head, _lines));
            var total = Js.Whole(preview["bill"]?["totalPaise"]);
            await _api.Post("/purchases/" + _purchaseId, PurchaseRules.SaveBody(_branchId, head, _lines, _mode, total), _purchaseId);
            var sup = (_supplier.SelectedItem as ComboBoxItem)?.Content as string ?? "";
            ListPage.Say(_said, GridKit.T("pu.saved", ("no", head.BillNo.Trim()), ("name", sup), ("total", MedicineRules.Rupees(total))));
            // A new id for the next purchase, made only after the post succeeded.
            _purchaseId = Guid.NewGuid().ToString();
            // The bill date and the GST and tax settings are kept for the next bill; the lines,
            // bill number, costs, due date, supplier and mode are reset.
            _lines.Clear(); _billNo.Text = "";
            _billDisc.Text = ""; _other.Text = ""; _due.SelectedDate = null;
            _supplier.SelectedIndex = 0;
            _mode = "credit";
            RenderModes();
            RenderRows(); _total.Text = "—";
            _supplier.Focus();
        }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException)
        {
            Fail(e is ServerError s ? (s.Fields.Count > 0 ? s.Fields.Values.First() : s.Message) : GridKit.T("ud.err.net"));
        }
        finally { _busy = false; }
    }

    // --- importing a bill ----------------------------------------------

    /// <summary>
    /// Picks a bill file; the dialog's filter follows the page that opened
    /// this screen.
    /// </summary>
    private async Task Import()
    {
        // The filter follows _import: spreadsheets only, PDFs and photos only, or all of these
        // when no page chose.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = _import == "excel" ? "Excel or CSV (*.xlsx;*.xls;*.csv)|*.xlsx;*.xls;*.csv"
                : _import == "pdf" ? "PDF or photo (*.pdf;*.png;*.jpg;*.jpeg;*.webp)|*.pdf;*.png;*.jpg;*.jpeg;*.webp"
                : "Bill (*.xlsx;*.xls;*.csv;*.pdf;*.png;*.jpg;*.jpeg;*.webp)|*.xlsx;*.xls;*.csv;*.pdf;*.png;*.jpg;*.jpeg;*.webp",
        };
        // A cancelled dialog imports nothing.
        if (dialog.ShowDialog() != true) return;
        await ImportFile(dialog.FileName);
    }

    /// <summary>
    /// Reads a bill by path, the way the import button does, and adds its
    /// lines to the rows.
    /// </summary>
    public async Task ImportFile(string path)
    {
        // The file's kind chooses the reader; a kind other than sheet, pdf or photo is reported as
        // unreadable.
        switch (PurchaseRules.FileKind(path))
        {
            case "sheet":
                List<List<string>> sheet;
                try
                {
                    // Old .xls files are read from bytes by their own reader; .xlsx workbooks and
                    // CSV text are read from a stream.
                    if (path.EndsWith(".xls", StringComparison.OrdinalIgnoreCase))
                        sheet = ZenroZo.Desktop.Items.XlsReader.Read(await System.IO.File.ReadAllBytesAsync(path), "MM/yyyy");
                    else
                    {
                        await using var stream = File.OpenRead(path);
                        sheet = path.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                            ? ImportRules.ReadXlsx(stream, "MM/yyyy")     // a workbook keeps the dates Excel typed; CSV its text
                            : ImportRules.ReadCsv(await new StreamReader(stream).ReadToEndAsync());
                    }
                }
                catch (Exception e) when (e is IOException or InvalidDataException or System.Xml.XmlException or UnauthorizedAccessException)
                { Fail(GridKit.T("pu.err.read")); return; }
                // A sheet that cannot be read stops the import before any lines are added.
                await AddRead(PurchaseRules.ReadSheet(sheet));
                return;
            case "pdf":
            case "photo":
                await ImportBill(path);
                return;
            default: Fail(GridKit.T("pu.err.read")); return;
        }
    }

    /// <summary>The OCR component, handed in by the host; loading its models
    /// takes a few seconds.</summary>
    public Func<PaddleOcr>? Ocr { get; set; }

    /// <summary>
    /// A bill read from a PDF or a photo: its head fills what is still
    /// empty, then its lines are added.
    /// </summary>
    private async Task ImportBill(string path)
    {
        // Said right away, before the OCR component loads.
        ListPage.Say(_said, GridKit.T("pu.reading", ("name", Path.GetFileName(path))));
        // Both are filled by whichever branch runs below, from the PDF reader or from the photo's
        // single OCR page.
        List<BillLine> read;
        BillHead head;
        try
        {
            // The file is read and the OCR runs on a pool thread through Task.Run, so the screen
            // stays responsive while the models load and work.
            var bytes = await File.ReadAllBytesAsync(path);
            // Cached once in the host and passed in.
            var component = Ocr;
            if (PurchaseRules.FileKind(path) == "pdf")
                (read, head) = await Task.Run(async () =>
                {
                    var from = await PdfBill.Read(bytes, component);
                    return (from.Lines, from.Head);
                });
            else
                (read, head) = await Task.Run(() =>
                {
                    // A photo wider than 1600 pixels is scaled down before the OCR.
                    using var memory = new MemoryStream(bytes);
                    var picture = Picture.FromStream(memory);
                    // Keeps the aspect ratio: a 3200 by 2400 photo becomes 1600 by 1200, since
                    // 2400 × 1600 / 3200 = 1200.
                    if (picture.Width > 1600)
                        picture = picture.Scaled(0, 0, picture.Width, picture.Height, 1600, (int)Math.Round(picture.Height * 1600.0 / picture.Width));
                    // The component is disposed once the page is read, so each photo import loads
                    // its own.
                    using var model = component();
                    return ReadBill.Of([model.Page(picture)]);
                });
        }
        catch (Exception e) when (e is not OutOfMemoryException) { Fail(GridKit.T("pu.err.read")); return; }

        // The bill number is filled only when the box is empty, and cut to 40 characters.
        if (_billNo.Text.Trim().Length == 0 && head.InvoiceNo is { Length: > 0 } no)
            _billNo.Text = no.Length <= 40 ? no : no[..40];
        // Any date that converts is compared as text; yyyy-MM-dd strings sort in date order, so a
        // date after today in India is not set.
        var when = BillDates.IsoDate(head.Date);
        // Never set a future date from the OCR's reading of the paper.
        if (when is not null && string.CompareOrdinal(when, India.Today(DateTimeOffset.UtcNow)) <= 0
            && DateTime.TryParseExact(when, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
            _billDate.SelectedDate = day;

        // The supplier the bill is from, found by name, unless the owner
        // already chose one.
        if (PartyId.Length == 0)
        {
            var found = PurchaseRules.SupplierOf(head, _supplierRows);
            if (found is not null) ListPage.Set(_supplier, found);
        }
        await AddRead(read.Select(PurchaseRules.FromBill).ToList());
    }

    /// <summary>
    /// Adds read lines one by one. Each name is looked up in stock, and a match becomes a stock
    /// line filled with the read values; an unmatched name becomes a new medicine line.
    /// </summary>
    private async Task AddRead(List<PurchaseRules.SheetLine> read)
    {
        var fresh = 0;
        var added = 0;
        foreach (var s in read)
        {
            JsonNode? result = null;
            // One search per read line, in turn; names longer than 60 characters are searched by
            // their first 60.
            try { result = await _api.Get("/stock", ("q", s.Name.Length > 60 ? s.Name[..60] : s.Name), ("limit", "20")); }
            catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException) { result = null; }
            var matched = PurchaseRules.Match(s, ListPage.Items(result));
            if (matched is not null) _lines.Add(PurchaseRules.Fill(PurchaseRules.LineOf(matched), s));
            else
            {
                // Unmatched names shorter than two characters are skipped and are not counted in
                // added.
                if (s.Name.Trim().Length < 2) continue;
                _lines.Add(PurchaseRules.Fill(PurchaseRules.NewLine(s), s));
                fresh++;
            }
            added++;
        }
        // Rows are drawn and priced once, after all lines are in.
        RenderRows(); Reprice();
        // For example, 5 read lines with 1 skipped and 2 new give added 4 and fresh 2, so
        // "pu.readNew" is shown with all 4, n 2 and m 2.
        ListPage.Say(_said, read.Count == 0                   // said even when empty, and how many of the lines are new
            ? GridKit.T("pu.readNone")
            : fresh == 0 ? GridKit.T("pu.read", ("n", added), ("all", read.Count))
            : GridKit.T("pu.readNew", ("all", added), ("n", added - fresh), ("m", fresh)));
    }

    // --- the keys and the timers ---------------------------------------

    private async void OnTypingTick(object? sender, EventArgs e)
    {
        // Stopped first so the timer fires once per pause.
        _typing.Stop();
        await Find();
    }

    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        _typing.Stop();
        _typing.Start();                                   // search once the typing pauses
    }

    /// <summary>Up and Down walk the hits and Enter adds the lit one; Enter in
    /// an empty search box moves on to the bill discount.</summary>
    private void OnSearchKey(object sender, KeyEventArgs e)
    {
        // Arrows move the highlight only while there are hits, and the highlight is held within
        // the list: with 8 hits and the 8th lit, Down keeps it on the 8th.
        if ((e.Key is Key.Up or Key.Down) && _found.Count > 0)
        {
            e.Handled = true;
            _hi = Math.Clamp(_hi + (e.Key == Key.Down ? 1 : -1), 0, _found.Count - 1);
            RenderMatches();
            return;
        }
        // Enter in an empty search box ends line entry: with no lines it shows the error,
        // otherwise it moves to the bill discount.
        if (e.Key == Key.Enter && _search.Text.Trim().Length == 0)
        {
            e.Handled = true;
            if (_lines.Count == 0) { Fail(GridKit.T("pu.err.lines")); return; }
            Go(_billDisc);
            return;
        }
        // Enter with text but no hits yet does nothing, so it waits for the search.
        if (e.Key == Key.Enter && _hi < _found.Count)
        {
            e.Handled = true;
            Add(PurchaseRules.LineOf(_found[_hi]));
        }
    }

    private void OnBillDiscKey(object sender, KeyEventArgs e)
    {
        // Enter moves on from the bill discount to other costs, then to the payment stop, where
        // Enter saves.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Go(_other);
    }

    private void OnOtherKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        _payStop.Focus();
    }

    private async void OnPricingTick(object? sender, EventArgs e)
    {
        // Stopped first so the preview runs once per pause.
        _pricing.Stop();
        await Price();
    }

    /// <summary>
    /// The bill discount and other costs change the total, so their edits reprice like a line's.
    /// </summary>
    private void OnCostChanged(object sender, TextChangedEventArgs e) => Reprice();

    /// <summary>The screen's shortcuts, as listed in the strip at the foot.</summary>
    private async void OnKey(object sender, KeyEventArgs e)
    {
        // Alt combinations arrive as Key.System with the real key in SystemKey, so Alt+P and Alt+N
        // are read from this value.
        var system = e.Key == Key.System ? e.SystemKey : Key.None;
        // As a preview handler on the whole screen it runs before the focused box's own handlers,
        // so these keys act from any box; Enter and Ctrl+Del are not taken here and reach the line
        // editors.
        switch (e.Key)
        {
            case Key.F8:
                e.Handled = true;
                await Save();
                break;
            case Key.F2:
                e.Handled = true;
                _search.Focus();
                break;
            case Key.F3:
                e.Handled = true;
                _supplier.Focus();
                break;
            case Key.F4:
                e.Handled = true;
                _billNo.Focus();
                break;
            case Key.F9:
                e.Handled = true;
                await Import();
                break;
            default:
                if (system == Key.P)
                {
                    e.Handled = true;
                    _payStop.Focus();
                }
                else if (system == Key.N && Can("party.manage"))
                {
                    e.Handled = true;
                    _adding.Visibility = Visibility.Visible;
                    // Focus is moved after the panel has become visible, since a collapsed box
                    // cannot take focus.
                    await Dispatcher.InvokeAsync(() => _newName.Focus(), DispatcherPriority.Input);
                }
                break;
        }
    }

    private void OnSupplierKey(object sender, KeyEventArgs e)
    {
        // While the list is open Enter is left to the list to pick an entry; with it closed Enter
        // moves on to the bill number.
        if (e.Key != Key.Enter || _supplier.IsDropDownOpen) return;
        e.Handled = true;
        _billNo.Focus();
    }

    private void OnBillNoKey(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        _search.Focus();
    }

    private void OnPayStopFocus(object sender, KeyboardFocusChangedEventArgs e) =>
        _payStop.BorderBrush = GridKit.B("MedStrong");

    private void OnPayStopBlur(object sender, KeyboardFocusChangedEventArgs e) =>
        _payStop.BorderBrush = Brushes.Transparent;

    /// <summary>On the payment stop, Space or the arrows change the way to
    /// pay and Enter saves.</summary>
    private async void OnPayStopKey(object sender, KeyEventArgs e)
    {
        // Index of the current mode in Modes, used to step to the next or the previous one.
        var at = Array.IndexOf(Modes, _mode);
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            await Save();
        }
        else if (e.Key is Key.Space or Key.Right)
        {
            e.Handled = true;
            // Wraps around: from "bank" at index 4, (4 + 1) % 5 = 0 gives "credit".
            _mode = Modes[(at + 1) % Modes.Length];
            RenderModes();
        }
        else if (e.Key == Key.Left)
        {
            e.Handled = true;
            // Adding the length keeps the index from going negative: from "credit", (0 + 5 − 1) %
            // 5 = 4 gives "bank".
            _mode = Modes[(at + Modes.Length - 1) % Modes.Length];
            RenderModes();
        }
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Focus starts on the supplier picker, the first stop of the keyboard walk.
        _supplier.Focus();
        try
        {
            // The first branch in the reply is used; any failure leaves _branchId null, which
            // keeps Save from posting.
            var me = await _api.Get("");
            _branchId = (string?)me["branches"]?[0]?["id"];
        }
        catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            _branchId = null;
        }
        // Suppliers load after the branch, with none picked yet.
        await LoadSuppliers(null);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Stopping both timers means no search or preview runs after the screen has left.
        _typing.Stop();
        _pricing.Stop();
    }
}
