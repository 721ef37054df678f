/*
 * Lets the user give goods from a final purchase bill back to its supplier. A finder searches
 * final purchases as the user types, with a short pause before each search. Open loads one bill
 * and asks PurchaseRules.ReturnWork how much of each line can still go back. It then builds a row
 * per line, with a quantity box on each line that still has stock left. Every keystroke stores the
 * raw text in _qty, and Recalc rebuilds _calc from _purchase and _qty, so the line amounts and the
 * total follow the input. Save checks the chosen lines, any problem and the reason, then posts the
 * note under a request id. After that it resets to the finder and reloads today's returns and the
 * header figures.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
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

using static ZenroZo.Desktop.Items.GridKit;

namespace ZenroZo.Desktop.Purchase;

/// <summary>
/// Ek → Vapsi — give goods back to a supplier.
/// </summary>
public sealed class PurchaseReturnView : UserControl
{
    /// <summary>
    /// _shell supplies the API client, the permission info and navigation for the whole view.
    /// </summary>
    readonly ShellView _shell;
    readonly ShopServer _api;
    /// <summary>
    /// Debounce for the finder: every text change restarts this 200 ms timer, so a search runs only
    /// once typing has paused for 200 ms.
    /// </summary>
    readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(200) };
    readonly TextBox _search = new();

    // ── card parts ──
    readonly DockPanel _header = new() { Margin = new Thickness(0, 0, 0, 8) };
    /// <summary>
    /// Holds the confirmation shown after a save; Open clears it.
    /// </summary>
    readonly ContentControl _said = new() { Focusable = false };
    readonly ContentControl _top = new() { Focusable = false };
    readonly ContentControl _heads = new() { Focusable = false };
    readonly StackPanel _rows = new();
    readonly ContentControl _foot = new() { Focusable = false };
    readonly ContentControl _side = new() { Focusable = false };

    // ── the end of the bill ──
    readonly ReasonPick _reason = new(Reasons);
    /// <summary>
    /// Holds the refund-mode segments; SetBack rebuilds them each time the mode changes.
    /// </summary>
    readonly StackPanel _backs = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// A focusable wrapper so the keyboard can land on the refund mode; with FocusVisualStyle off,
    /// the border colour set in the constructor is the only focus cue.
    /// </summary>
    readonly Border _moneyStop = new()
    {
        Focusable = true, CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(2),
        BorderBrush = Brushes.Transparent, FocusVisualStyle = null, VerticalAlignment = VerticalAlignment.Top
    };
    readonly TextBlock _total = Words("₹0.00", 20, B("MedStrong"), FontWeights.Bold), _error = Words("", 12.5, B("Danger"));
    /// <summary>
    /// _boxes and _amounts are keyed by purchase line id and only hold lines that still have
    /// something left; Open clears both together with _qty.
    /// </summary>
    readonly Dictionary<string, TextBox> _boxes = [];
    readonly Dictionary<string, TextBlock> _amounts = [];
    /// <summary>
    /// The raw text typed per line id; ReturnWork reads it on every Recalc and Save sends it
    /// trimmed.
    /// </summary>
    readonly Dictionary<string, string> _qty = [];
    StackPanel? _finder;
    Border? _card;

    /// <summary>
    /// The latest page of finder results; _hi is the highlighted index into it and is reset to 0
    /// with each new page.
    /// </summary>
    List<JsonNode> _found = [];
    int _hi;
    /// <summary>
    /// The last trimmed search text acted on; the timer tick compares against it to skip searches
    /// whose text did not really change.
    /// </summary>
    string _word = "";
    JsonNode? _purchase;
    /// <summary>
    /// Replaced on every Recalc, so it always reflects the current _qty.
    /// </summary>
    ReturnRules.Calc? _calc;
    bool _roundOff;
    string _back = "khata";
    // Sent on every Save and rotated after the note exists or when another bill is saved, so a
    // lost reply replays the same note instead of writing the same goods back twice.
    string _returnId = Guid.NewGuid().ToString();
    /// <summary>
    /// The bill id that the current _returnId belongs to; saving a different bill rotates the id
    /// first.
    /// </summary>
    string? _returnFor;
    /// <summary>
    /// Guards Save against running twice while a post is in flight, since F8, Enter on the refund
    /// mode and the save button all call it.
    /// </summary>
    bool _busy;
    /// <summary>
    /// A request counter for Find, used to drop replies that arrive out of order.
    /// </summary>
    int _askFind;

    /// <summary>
    /// The order here is the cycling order for Space and the arrow keys on the refund mode.
    /// </summary>
    static readonly string[] Backs = ["khata", "cash", "upi", "card", "bank"];
    static string BackWord(string b) => b == "khata" ? T("pr.khata") : InvoiceRules.PayWord(b);
    /// <summary>
    /// Built anew on each read, so the labels come from T at that moment.
    /// </summary>
    static string[] Reasons => [T("rr.expired"), T("rr.nearExpiry"), T("rr.damaged"), T("rr.wrongItem"), T("rr.excess")];

    public PurchaseReturnView(ShellView shell, string? purchaseId = null)
    {
        // The view itself is focusable so its PreviewKeyDown shortcuts can be reached.
        _shell = shell; _api = shell.Api; Focusable = true;
        AutomationProperties.SetName(_moneyStop, T("pr.money"));
        _moneyStop.Child = _backs;
        _moneyStop.GotKeyboardFocus += (_, _) => _moneyStop.BorderBrush = B("MedStrong");
        _moneyStop.LostKeyboardFocus += (_, _) => _moneyStop.BorderBrush = Brushes.Transparent;
        _error.Visibility = Visibility.Collapsed;
        Content = Build();

        _typing.Tick += async (_, _) =>
        {
            _typing.Stop();
            // Compares trimmed text, so adding or removing only spaces does not start a search.
            if (_search.Text.Trim() == _word) return;
            _word = _search.Text.Trim();
            await Find();
        };
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        // Down steps through the FOUND bills — it does not have to travel
        // to the list below the finder to choose one.
        _search.PreviewKeyDown += async (_, e) =>
        {
            // Up and Down move the highlight and are clamped to the list; with 3 results, Down on
            // index 2 stays at 2 and Up on 0 stays at 0.
            if (e.Key is Key.Down or Key.Up && _found.Count > 0)
            { e.Handled = true; _hi = Math.Clamp(_hi + (e.Key == Key.Down ? 1 : -1), 0, _found.Count - 1); RenderFound(); }
            else if (e.Key == Key.Enter && _hi < _found.Count) { e.Handled = true; await Open((string?)_found[_hi]["id"] ?? ""); }
        };

        // The reason ends on Enter and the cursor goes to the refund money.
        _reason.Done += () => _moneyStop.Focus();
        _reason.Picked += _ => _moneyStop.Focus();
        _reason.Changed += () => _error.Visibility = Visibility.Collapsed;
        _moneyStop.PreviewKeyDown += async (_, e) =>
        {
            // Cycling wraps around: from bank (index 4), Right gives (4+1)%5 = 0, which is khata;
            // from khata, Left gives (0+5-1)%5 = 4, which is bank.
            int at = Array.IndexOf(Backs, _back);
            if (e.Key == Key.Enter)
            {
                e.Handled = true; await Save();
            }
            else if (e.Key is Key.Space or Key.Right)
            { e.Handled = true; SetBack(Backs[(at + 1) % Backs.Length]); }
            else if (e.Key == Key.Left)
            { e.Handled = true; SetBack(Backs[(at + Backs.Length - 1) % Backs.Length]); }
        };

        PreviewKeyDown += async (_, e) =>
        {
            // The shortcuts only act while a bill is open; in finder mode the keys pass through.
            if (_purchase is null) return;
            if (e.Key == Key.F8) { e.Handled = true; await Save(); }
            else if (e.Key == Key.F4 && _calc is not null)
            {
                // "Give everything back" — F4 fills every open line with what is left.
                e.Handled = true;
                // The open rows are copied first because each Text assignment fires TextChanged,
                // and Recalc then replaces _calc in the middle of the loop.
                foreach (var r in _calc.Open.ToList()) if (_boxes.TryGetValue(r.Id, out var b)) b.Text = ReturnRules.FromMilli(r.Left);
            }
            else if (e.Key == Key.Escape) { e.Handled = true; await Another(); }
        };

        Loaded += async (_, _) =>
        {
            _search.Focus();
            try
            {
                // Only the business roundOff setting is taken from this reply; any of the caught
                // failures leaves rounding off.
                var me = await _api.Get("");
                _roundOff = (bool?)me?["business"]?["settings"]?["roundOff"] == true;
            }
            catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException or InvalidOperationException) { _roundOff = false; }
            // Today's returns are loaded before a bill opens, so the side list and the header
            // figures show either way.
            await Today();
            // Opening from a bill goes straight in — otherwise find the bill by its number.
            if (purchaseId is not null) await Open(purchaseId);
            else await Find();
        };
        // Stops the timer so no search fires after the view is gone.
        Unloaded += (_, _) => _typing.Stop();
    }

    // ────────────────────────────── API ──────────────────────────────

    async Task<JsonNode?> Ask(string rest, params (string, string?)[] query)
    {
        // Returns null on server, network or timeout errors; callers treat null as nothing found
        // or an empty day.
        try { return await _api.Get(rest, query); } catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException) { return null; }
    }

    // ───────────────────────────── build ─────────────────────────────

    UIElement Build()
    {
        // Without purchase.manage only a notice is built and _card stays null, so Today fills in
        // the figures but skips the side list.
        if (_shell.Info?.Can("purchase.manage") != true)
            return Card(Words(T("pu.noAccess"), 13, B("Ink2")), new Thickness(14));

        _card = ListCard(_top, _heads, _rows, _foot);
        RenderStats(null);
        ShowFinder();
        return ListPage.Screen(_header, _said, ListPage.Body(_card, _side, 310));
    }

    /// <summary>
    /// Rebuilds the whole header each time; with a null summary the four figures are passed null.
    /// </summary>
    void RenderStats(JsonNode? s)
    {
        _header.Children.Clear();
        _header.Children.Add(Docked(Words(T("pr.title"), 15, B("Ink"), FontWeights.Bold), Dock.Left, new Thickness(0, 0, 12, 0)));
        _header.Children.Add(Docked(Outline("Icon.History", T("pl.title"), () => _shell.Navigate("/purchases"), 28), Dock.Right, new Thickness(12, 0, 0, 0)));
        // Amounts arrive in paise and are formatted as rupees; with no summary this yields null.
        string? Money(string k) => s is null ? null : MedicineRules.Rupees(Js.Whole(s[k]));
        var stats = Stats([
            Stat("Icon.Undo2", T("sr.count"), s is null ? null : Count(Js.Whole(s["notes"]))),
            Stat("Icon.IndianRupee", T("sr.amount"), Money("totalPaise")),
            Stat("Icon.Wallet", T("pr.moneyBack"), Money("refundedPaise")),
            Stat("Icon.BookOpenText", T("pr.khata"), Money("adjustedPaise"))
        ]);
        stats.VerticalAlignment = VerticalAlignment.Center;
        _header.Children.Add(stats);
    }

    async Task Today()
    {
        var day = ListPage.Today();
        // Asks for up to 30 returns dated today, with today as both the start and the end of the
        // range.
        var today = await Ask("/purchase-returns", ("from", day), ("to", day), ("limit", "30"));
        RenderStats(today?["summary"]);
        if (_card is null) return;
        var rows = ListPage.Items(today);
        var list = new StackPanel();
        if (rows.Count == 0)
        {
            var empty = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 8) };
            empty.Children.Add(Art("company-stock", 80));
            var none = Words(T("sr.none"), 13, B("Ink2"));
            none.HorizontalAlignment = HorizontalAlignment.Center;
            empty.Children.Add(none);
            list.Children.Add(empty);
        }
        foreach (var r in rows)
        {
            var row = new DockPanel { Margin = new Thickness(2, 5, 2, 5), Children =
            {
                Docked(Right(Words(MedicineRules.Rupees(Js.Whole(r["totalPaise"])), 12.5, B("Ink"), FontWeights.Bold)), Dock.Right, new Thickness(8, 0, 0, 0))
            } };
            var left = new StackPanel();
            left.Children.Add(Words((string?)r["returnNo"] ?? "", 12.5, B("Ink"), FontWeights.SemiBold));
            left.Children.Add(Words($"{(string?)r["supplierInvoiceNo"]} · {(string?)r["supplierName"]}", 12, B("Ink2")));
            row.Children.Add(left);

            // Pressing a row opens the purchase bill behind that return, so another note can be
            // made against it.
            var pid = (string?)r["purchaseId"] ?? "";
            var btn = Press(row, Brushes.Transparent, null, async () => await Open(pid), 44, new Thickness(0), (string?)r["returnNo"]);
            btn.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            list.Children.Add(new Border { Child = btn, BorderBrush = B("Line"), BorderThickness = new Thickness(0, 0, 0, 1) });
        }
        _side.Content = SidePanel(T("sr.today"), list, null, _card);
    }

    void ShowFinder()
    {
        // Clearing _purchase switches off the bill shortcuts and the finder redraws; the finder
        // panel is built once and reused, which keeps _search and its handlers.
        _purchase = null;
        if (_finder is null)
        {
            _finder = new StackPanel { Margin = new Thickness(6, 8, 6, 8) };
            _finder.Children.Add(SearchBox(_search, T("pr.find")));
            _search.Height = 30;
            var hint = Words(T("pr.findHint"), 12, B("Ink2"));
            hint.Margin = new Thickness(0, 4, 0, 0);
            _finder.Children.Add(hint);
        }
        _top.Content = _finder;
        _heads.Content = Heads(FindColumns, [T("pl.colNo"), T("pl.colDate"), T("pl.supplier"), T("bh.colAmount"), T("pl.due")], [3, 4]);
        _foot.Content = null;
        RenderFound();
    }

    async Task Find()
    {
        // Each call takes a new number; a reply is used only if no newer Find started meanwhile.
        // For example, if "ab" then "abc" are searched and the "ab" reply comes last, its number 1
        // no longer matches 2.
        var ask = ++_askFind;
        // Only final purchases are searched, 10 at a time, and q is left null when nothing is
        // typed.
        var page = await Ask("/purchases", ("q", _word.Length > 0 ? _word : null), ("status", "final"), ("limit", "10"));
        if (ask != _askFind) return; // an older answer changes nothing
        _found = ListPage.Items(page); _hi = 0;
        // Results are kept even while a bill is open, but they are only drawn in finder mode.
        if (_purchase is null) RenderFound();
    }

    static readonly GridLength[] FindColumns = [new(18, GridUnitType.Star), new(14, GridUnitType.Star), new(36, GridUnitType.Star), new(16, GridUnitType.Star), new(16, GridUnitType.Star)];

    void RenderFound()
    {
        _rows.Children.Clear();
        if (_found.Count == 0)
            _rows.Children.Add(PurchaseScreens.Empty(_word.Length > 0 ? T("pr.noMatch", ("q", _word)) : T("pr.noRecent")));
        for (int i = 0; i < _found.Count; i++)
        {
            var r = _found[i];
            var grid = RowGrid(FindColumns);
            grid.Children.Add(ListPage.Text((string?)r["supplierInvoiceNo"] ?? "", 0, 5, null, FontWeights.SemiBold));
            grid.Children.Add(ListPage.Text(RegisterRules.Dmy((string?)r["supplierInvoiceDate"] ?? ""), 1, 5, B("Ink2")));
            grid.Children.Add(ListPage.Text((string?)r["supplierName"] ?? "", 2, 5));
            grid.Children.Add(ListPage.Text(MedicineRules.Rupees(Js.Whole(r["totalPaise"])), 3, 5, null, FontWeights.SemiBold, right: true));
            grid.Children.Add(ListPage.Text(MedicineRules.Rupees(Js.Whole(r["balancePaise"])), 4, 5, B("Ink2"), right: true));
            var id = (string?)r["id"] ?? "";
            // The highlighted row follows _hi, which the arrow keys in the search box move.
            _rows.Children.Add(Line(grid, i == _hi, (string?)r["supplierInvoiceNo"] ?? "", async () => await Open(id)));
        }
    }

    async Task Another()
    {
        _purchase = null; _error.Visibility = Visibility.Collapsed;
        // Clearing the box restarts the debounce timer, but _word is cleared right after, so the
        // tick sees no change and Find runs only once here.
        ShowFinder(); _search.Text = ""; _word = "";
        await Find(); _search.Focus();
    }

    async Task Open(string id)
    {
        _said.Content = null;
        var reply = await Ask($"/purchases/{id}");
        var p = reply?["purchase"];
        // State is reset before checking the reply, so a bill that fails to load leaves no stale
        // quantities, boxes or reason behind.
        _purchase = p; _qty.Clear(); _boxes.Clear(); _amounts.Clear(); _reason.Reset();
        _back = "khata"; _error.Visibility = Visibility.Collapsed;
        if (p is null) { _top.Content = Words(T("pl.notFound"), 13, B("Ink2")); return; }

        var head = new DockPanel { Margin = new Thickness(6, 5, 2, 5) };
        head.Children.Add(Docked(Outline("Icon.X", T("sr.change"), async () => await Another(), 28), Dock.Right));
        var meta = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        void Meta(TextBlock t) { t.Margin = new Thickness(0, 0, 16, 0); meta.Children.Add(t); }
        Meta(Words((string?)p["supplierInvoiceNo"] ?? "", 14, B("Ink"), FontWeights.Bold));
        Meta(Words(RegisterRules.Dmy((string?)p["supplierInvoiceDate"] ?? ""), 12.5, B("Ink2")));
        Meta(Words((string?)p["partySnapshot"]?["name"] ?? "", 12.5, B("Ink"), FontWeights.Medium));
        Meta(Words($"{T("sr.billTotal")} {MedicineRules.Rupees(Js.Whole(p["totalPaise"]))}", 12.5, B("Ink2")));
        head.Children.Add(meta);
        _top.Content = head;

        // _qty was just cleared, so this first calculation has nothing chosen and only gives each
        // line's bought, done and left amounts.
        _calc = PurchaseRules.ReturnWork(p, _qty, _roundOff);
        // Everything on this bill has already gone back.
        if (_calc.NothingLeft)
        {
            _heads.Content = null;
            _rows.Children.Clear();
            _rows.Children.Add(PurchaseScreens.Empty(T("pr.nothingLeft")));
            _foot.Content = null;
            return;
        }
        _heads.Content = Heads(LineColumns, ["#", T("bh.medicine"), T("sr.colUnit"), T("pr.colBought"), T("sr.colDone"), T("sr.colLeft"), T("sr.colQty"), T("bh.colAmount")], [3, 4, 5, 7]);
        _rows.Children.Clear();

        int idx = 0;
        foreach (var row in _calc.Rows)
        {
            var label = (string?)row.Line["item"]?["label"] ?? "";
            var grid = RowGrid(LineColumns);
            // Row numbers start at 1.
            var no = Words((++idx).ToString(CultureInfo.InvariantCulture), 12.5, B("Ink2")); no.TextAlignment = TextAlignment.Center;
            grid.Children.Add(Cell(no, 0, 30, 8, 7));
            grid.Children.Add(ListPage.Text(label, 1, 8, null, FontWeights.Medium, tip: true));
            grid.Children.Add(ListPage.Text(InvoiceRules.UnitWord((string?)row.Line["unit"] ?? ""), 2, 8));
            grid.Children.Add(ListPage.Text(InvoiceRules.QtyShort((string?)row.Line["qty"]), 3, 8, right: true));
            grid.Children.Add(ListPage.Text(row.Done > 0 ? ReturnRules.FromMilli(row.Done) : "—", 4, 8, B("Ink2"), right: true));
            grid.Children.Add(ListPage.Text(ReturnRules.FromMilli(row.Left), 5, 8, null, FontWeights.SemiBold, right: true));

            var money = Right(Words("—", 12.5, B("Ink"), FontWeights.SemiBold));
            // A line with nothing left gets a label instead of a box, so it never enters _boxes or
            // _amounts.
            if (row.Left == 0)
                grid.Children.Add(Cell(Words(T("sr.allReturned"), 12, B("Ink2")), 6, 30, 8, 7));
            else
            {
                // The id is copied into a local so each box's handlers keep their own line.
                var lineId = row.Id;
                var box = NewBillView.LineBox("", T("sr.colQty") + " · " + label);
                box.TextChanged += (_, _) =>
                {
                    _qty[lineId] = box.Text;
                    _error.Visibility = Visibility.Collapsed;
                    Recalc();
                };
                box.PreviewKeyDown += (_, e) =>
                {
                    if (e.Key != Key.Enter) return;
                    e.Handled = true;
                    // Lines with nothing left stop, so they cannot eat the Enter.
                    var open = _calc!.Open.Select(x => x.Id).ToList();
                    int at = open.IndexOf(lineId);
                    if (at + 1 < open.Count) _boxes[open[at + 1]].Focus(); else _reason.FocusIn();
                };
                // Captured per row so the All pill fills in that line's remaining quantity.
                var left = row.Left;
                var all = Press(Words(T("sr.all"), 11.5, B("MedStrong"), FontWeights.Medium), Brushes.White, B("LineStrong"),
                    () => box.Text = ReturnRules.FromMilli(left), 24, new Thickness(6, 0, 6, 0), T("sr.all") + " · " + label, 4);
                // The pill stays out of the Tab order; F4 does the same thing
                // from anywhere.
                all.Focusable = false;
                var qty = new DockPanel();
                qty.Children.Add(Docked(all, Dock.Right, new Thickness(4, 0, 0, 0)));
                qty.Children.Add(box);
                grid.Children.Add(Cell(qty, 6, 30, 8, 4));
                _boxes[lineId] = box; _amounts[lineId] = money;
            }
            // Every row gets an amount cell, but only open lines register theirs in _amounts, so
            // fully returned rows keep the dash.
            grid.Children.Add(Cell(money, 7, 30, 8, 7));
            _rows.Children.Add(new Border { Child = grid, BorderBrush = GridLine, BorderThickness = new Thickness(0, 0, 0, 1) });
        }

        // The foot is built before SetBack and Recalc so the segments and the total already sit in
        // it when they are filled.
        _foot.Content = Foot();
        SetBack("khata");
        Recalc();
        // First line's qty is where they usually start, so it gets focus —
        // one dispatcher beat later so it sticks.
        var first = _calc.Open.FirstOrDefault();
        if (first is not null)
            await Dispatcher.InvokeAsync(() => _boxes[first.Id].Focus(), DispatcherPriority.Input);
    }

    UIElement Foot()
    {
        // The foot is rebuilt on every Open, but _reason, _moneyStop, _total and _error are
        // long-lived; each is detached from its old panel before being added, since a WPF element
        // can have only one parent.
        var panel = new StackPanel { Margin = new Thickness(-12, -4, -10, -4) };

        var whyRow = new DockPanel { Margin = new Thickness(12, 6, 12, 6) };
        whyRow.Children.Add(Docked(Words(T("sr.reason"), 12.5, B("Ink2"), FontWeights.Medium), Dock.Left, new Thickness(0, 0, 8, 0)));
        (_reason.Parent as Panel)?.Children.Remove(_reason);
        _reason.HorizontalAlignment = HorizontalAlignment.Left;
        whyRow.Children.Add(_reason);
        panel.Children.Add(whyRow);

        var moneyRow = new DockPanel { Margin = new Thickness(12, 6, 12, 6) };
        moneyRow.Children.Add(Docked(Words(T("pr.money"), 12.5, B("Ink2"), FontWeights.Medium), Dock.Left, new Thickness(0, 0, 8, 0)));
        (_moneyStop.Parent as Panel)?.Children.Remove(_moneyStop);
        moneyRow.Children.Add(Docked(_moneyStop, Dock.Left));
        moneyRow.Children.Add(Docked(Primary("Icon.Undo2", T("sr.save"), async () => await Save()), Dock.Right, new Thickness(12, 0, 0, 0)));
        (_total.Parent as Panel)?.Children.Remove(_total);
        moneyRow.Children.Add(Docked(_total, Dock.Right, new Thickness(8, 0, 0, 0)));
        moneyRow.Children.Add(Docked(Words(T("sr.total").ToUpper(CultureInfo.InvariantCulture), 12.5, B("Ink2"), FontWeights.SemiBold), Dock.Right));
        // As the last DockPanel child, this empty Border takes the leftover width between the
        // refund mode and the total.
        moneyRow.Children.Add(new Border());
        panel.Children.Add(new Border { Child = moneyRow, BorderBrush = B("Line"), BorderThickness = new Thickness(0, 1, 0, 0) });

        // The error strip: always the last strip on the card.
        (_error.Parent as Panel)?.Children.Remove(_error);
        panel.Children.Add(new Border { Child = _error, Padding = new Thickness(12, 4, 12, 4) });
        return panel;
    }

    void SetBack(string b)
    {
        _back = b;
        // SetBack is passed as the click callback, so picking a segment stores the mode and
        // redraws the segments with the new one selected.
        NewBillView.Segments(_backs, [.. Backs.Select(x => (x, BackWord(x)))], _back, SetBack, 72, 28, 12.5, null);
    }

    // ────────────────────────────── money ──────────────────────────────

    void Recalc()
    {
        // Nothing to work out while in finder mode.
        if (_purchase is null) return;
        // Runs on every keystroke in a quantity box; the whole calculation is redone from _purchase and
        // _qty, and _calc is replaced, so Save and F4 always see the latest typed values.
        _calc = PurchaseRules.ReturnWork(_purchase, _qty, _roundOff);
        foreach (var row in _calc.Rows)
            if (_amounts.TryGetValue(row.Id, out var t))
                t.Text = row.Money is { } m ? MedicineRules.Rupees(m.Total) : (row.Problem ?? "—");
        // The footer total comes from the freshly computed _calc, so it matches what Save would
        // send as expectedTotalPaise.
        _total.Text = MedicineRules.Rupees(_calc.Total);
    }

    /// <summary>
    /// The strip hides again when a quantity or the reason changes or another bill opens.
    /// </summary>
    void Fail(string text) { _error.Text = text; _error.Visibility = Visibility.Visible; }

    /// <summary>
    /// The first column is a fixed 32 px for the row number; the rest share the width by star
    /// weights.
    /// </summary>
    static readonly GridLength[] LineColumns = [new(32), new(32, GridUnitType.Star), new(8, GridUnitType.Star), new(9, GridUnitType.Star), new(9, GridUnitType.Star), new(8, GridUnitType.Star), new(17, GridUnitType.Star), new(13, GridUnitType.Star)];

    async Task Save()
    {
        if (_purchase is null || _calc is null || _busy) return;
        // Checks run in order: at least one line chosen, then any problem from ReturnWork, then a
        // reason of at least three characters after trimming.
        if (!_calc.Chosen.Any()) { Fail(T("sr.err.pick")); return; }
        var problem = _calc.Problem;
        if (problem is not null) { Fail(problem); return; }
        // A missing reason is a mistake, not a choice.
        if (_reason.Text.Trim().Length < 3) { Fail(T("sr.err.reason")); _reason.FocusIn(); return; }

        _busy = true;
        try
        {
            // Each chosen line is sent with its purchase line id and the trimmed text the user
            // typed.
            var lines = new JsonArray(_calc.Chosen.Select(r => (JsonNode)new JsonObject { ["purchaseLineId"] = r.Id, ["qty"] = _qty[r.Id].Trim() }).ToArray());
            // Khata means no money moved, so there is no refund line for it.
            var refunds = new JsonArray();
            // For example, a total of 12,500 paise refunded by upi gives one entry of mode upi and
            // amount 12500; khata or a zero total sends an empty refunds array.
            if (_back != "khata" && _calc.Total > 0)
                refunds.Add(new JsonObject { ["mode"] = _back, ["amountPaise"] = _calc.Total });
            var billId = (string?)_purchase["id"];
            // Switching to another bill gets a fresh id, so a retry is only ever matched against
            // the same bill.
            if (_returnFor != billId) { _returnId = Guid.NewGuid().ToString(); _returnFor = billId; }

            // The same id goes in the path and as the final argument, so a resend after a lost
            // reply carries the same id again.
            var saved = await _api.Post($"/purchase-returns/{_returnId}", new JsonObject
            {
                ["purchaseId"] = (string?)_purchase["id"],
                ["reason"] = _reason.Text.Trim(), ["lines"] = lines, ["refunds"] = refunds,
                ["expectedTotalPaise"] = _calc.Total
            }, _returnId);
            // The id rotates only after a successful post; if the post throws, it is kept so a
            // retry reuses it.
            _returnId = Guid.NewGuid().ToString();

            // The mode and the note total are read from before the reset and from the server
            // reply, so the message shows what was actually saved.
            var how = _back; var total = Js.Whole(saved!["debitNote"]?["totalPaise"]);
            // Cleared before Another so the next bill can be saved without waiting.
            _busy = false;
            await Another();
            // The message is shown after the reset; only Open clears it.
            ListPage.Say(_said, T(how == "khata" ? "pr.savedKhata" : "pr.saved", ("no", (string?)saved!["debitNote"]?["returnNo"] ?? ""), ("total", MedicineRules.Rupees(total)), ("how", BackWord(how))));
            // Refreshes the header figures and the side list so the new note appears.
            await Today();
        }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException)
        { _busy = false; Fail(e is ServerError s ? (s.Fields.Count > 0 ? s.Fields.Values.First() : e.Message) : T("sr.err.net")); }
    }
}
