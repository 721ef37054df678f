/*
 * Runs the sales-return screen: it finds a final bill, either by typed search or from today's
 * list, opens it, and collects a quantity and a condition for each line plus a reason and a way to
 * pay the money back, then posts the return. The open bill in _inv, the raw quantity texts in _qty
 * and the damaged set in _damaged are the inputs to ReturnRules.Work. Every edit re-runs that into
 * _calc, which Recalc draws and Save posts. Loaded reads the roundOff setting before it opens any
 * bill, so Work sees it from the first calculation. The counters _askFind and _askBill make a slow
 * reply that has been overtaken drop itself.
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
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using static ZenroZo.Desktop.Items.GridKit;

namespace ZenroZo.Desktop.Bills;

/// <summary>Sales return.
///
/// <para>Open the bill, type how much came back against each line, pick why,
/// choose how to pay it, press <kbd>F8</kbd>. The total and the tax on it are
/// computed in <see cref="ReturnRules"/>.</para>
///
/// <para>A bill with no account to take the money back against goes back in
/// cash when the account was chosen.</para></summary>
public sealed class ReturnView : UserControl
{
    private readonly ShellView _shell;
    private readonly ShopServer _api;
    /// <summary>
    /// Debounces the search: each keystroke restarts this timer, so a lookup runs only after 200 ms
    /// with no typing.
    /// </summary>
    private readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(200) };

    // Toolbar and cards.
    private readonly TextBox _search;
    private readonly ContentControl _stats, _banner;
    private readonly ContentControl _top, _heads;
    private readonly StackPanel _rows = new();
    private readonly ContentControl _foot;
    private readonly ContentControl _side;
    /// <summary>
    /// One reason picker is built for the view's whole life and re-parented into each bill's footer
    /// by Foot.
    /// </summary>
    private readonly ReasonPick _reason = new(ReturnRules.Reasons);
    private List<string> _autoDamaged = new();                      // what the reason decided, so going back undoes only that

    // How the money goes back, and the stop that shows where focus sits.
    private readonly StackPanel _modes = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// Focusable holder for the refund-mode segments, so one tab stop covers every mode and arrow
    /// keys move between them.
    /// </summary>
    private readonly Border _moneyStop;

    private readonly TextBlock _total, _extra, _modeHint, _error;
    private readonly Border _errorBand;
    private Button _save;
    private Border _card;

    /// <summary>
    /// Bills in the finder list, with _hi the highlighted index into it and _word the trimmed text
    /// that list was fetched for.
    /// </summary>
    private List<JsonNode> _found = new();
    private int _hi;
    private string _word = "";
    /// <summary>
    /// Incremented on each Find; a reply whose number no longer matches is dropped.
    /// </summary>
    private int _askFind;

    private JsonNode _inv;                                          // no bill yet
    private bool _roundOff;
    /// <summary>
    /// Quantity text typed for each line, keyed by line id, kept raw so ReturnRules.Work can judge
    /// and report a bad entry.
    /// </summary>
    private readonly Dictionary<string, string> _qty = new();
    private readonly HashSet<string> _damaged = new();              // lines coming back damaged
    /// <summary>
    /// Controls of each line that can still take a return, keyed by line id, so Recalc updates them
    /// in place instead of rebuilding rows.
    /// </summary>
    private readonly Dictionary<string, (TextBox box, TextBlock total, Border problem, Border row)> _lines = new();
    private ReturnRules.Calc _calc;
    /// <summary>
    /// Id of the return being entered; it is also used in the post path and replaced only after a
    /// successful post.
    /// </summary>
    private string _mode = "cash", _returnId = Guid.NewGuid().ToString();

    /// <summary>
    /// True while a post is in flight; Save returns at once and Recalc keeps the save button off
    /// while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Incremented on each OpenBill so that only the bill asked for last is shown.
    /// </summary>
    private int _askBill;

    private StackPanel _finder;
    /// <summary>
    /// Each entry redraws one line's good/damaged segments from _damaged, for when something other
    /// than the line's own buttons changes that set.
    /// </summary>
    private readonly Dictionary<string, Action> _conds = new();    // refresh each returned line's own buttons

    public ReturnView(ShellView shell, string billId = null)
    {
        _search = new TextBox();
        _stats = new ContentControl { Focusable = false };
        _banner = new ContentControl { Focusable = false };
        _top = new ContentControl { Focusable = false };
        _heads = new ContentControl { Focusable = false };
        _foot = new ContentControl { Focusable = false };
        _side = new ContentControl { Focusable = false };
        _moneyStop = new Border
        {
            Focusable = true,
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(2),
            BorderBrush = Brushes.Transparent,
            FocusVisualStyle = null,
            VerticalAlignment = VerticalAlignment.Center,
        };
        _total = GridKit.Words("₹0.00", 20, GridKit.B("MedStrong"), FontWeights.Bold);
        _extra = GridKit.Words("", 12.5, GridKit.B("Ink2"));
        _modeHint = GridKit.Words("", 12, GridKit.B("Ink2"));
        _error = GridKit.Words("", 12.5, GridKit.B("Danger"));
        _errorBand = new Border
        {
            Visibility = Visibility.Collapsed,
            Padding = new Thickness(12, 5, 12, 5),
            BorderBrush = GridKit.B("Line"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Background = GridKit.Hex("#0dba1a1a"),
        };

        _shell = shell;
        _api = shell.Api;

        Focusable = true;
        // Build runs after the shared controls above exist, because it places several of them.
        Content = Build();

        // Find as they type.
        _typing.Tick += async (_, _) =>
        {
            _typing.Stop();
            string word = _search.Text.Trim();
            // The same trimmed text as last time, such as an added trailing space, fetches nothing
            // new.
            if (word == _word) return;
            _word = word;
            await Find();
        };
        _search.TextChanged += (_, _) =>
        {
            _typing.Stop();
            _typing.Start();
        };

        // Move the arrow under the finder; Enter opens it.
        _search.PreviewKeyDown += async (_, e) =>
        {
            if ((e.Key == Key.Down || e.Key == Key.Up) && _found.Count > 0)
            {
                e.Handled = true;
                // The highlight stays inside the list: with 3 bills at index 2, Down clamps 3 back
                // to 2, and Up at 0 stays at 0.
                _hi = Math.Clamp(_hi + (e.Key == Key.Down ? 1 : -1), 0, _found.Count - 1);
                RenderFound();
            }
            else if (e.Key == Key.Return && _hi < _found.Count)
            {
                e.Handled = true;
                await OpenBill((string)_found[_hi]["id"] ?? "");
            }
        };

        // Finishing or picking a reason hands focus to the refund modes, which keeps the keyboard
        // path going lines, reason, money, then Enter to save.
        _reason.Done += () => _moneyStop.Focus();
        _reason.Picked += _ => _moneyStop.Focus();
        // An expired or damaged reason marks every line now being returned as damaged and
        // remembers which lines it marked. Switching to another reason unmarks only those
        // remembered lines and then forgets them.
        _reason.Changed += () =>
        {
            HideError();
            bool damaged = _reason.Text == T("rr.expired") || _reason.Text == T("rr.damaged");
            // Lines is either the ids being returned now or, when the reason is not a damaging
            // one, the lines this handler marked earlier.
            List<string> lines = damaged ? (_calc?.Chosen ?? Array.Empty<ReturnRules.Row>()).Select(r => r.Id).ToList() : _autoDamaged;
            foreach (string line in lines)
            {
                if (damaged) _damaged.Add(line); else _damaged.Remove(line);
                // Each affected line redraws its own condition buttons so the change shows.
                if (_conds.TryGetValue(line, out Action refresh)) refresh();
            }
            _autoDamaged = damaged ? lines : new List<string>();
        };

        // The method is chosen on the stop itself; arrows and Space move it.
        _moneyStop.Child = _modes;
        AutomationProperties.SetName(_moneyStop, T("sr.money"));
        // The default focus rectangle is off, so this border colour is the only sign that the mode
        // stop has focus.
        _moneyStop.GotKeyboardFocus += (_, _) => _moneyStop.BorderBrush = GridKit.B("MedStrong");
        _moneyStop.LostKeyboardFocus += (_, _) => _moneyStop.BorderBrush = Brushes.Transparent;
        _moneyStop.PreviewKeyDown += async (_, e) =>
        {
            if (_inv == null) return;
            string[] how = ReturnRules.BackModes(_inv);
            // If the current mode is not in the list, IndexOf gives -1, so Right then lands on the
            // first mode.
            int here = Array.IndexOf(how, _mode);
            if (e.Key == Key.Return && Keyboard.Modifiers == ModifierKeys.None) { e.Handled = true; await Save(); }
            else if (e.Key == Key.Space || e.Key == Key.Right) { e.Handled = true; SetMode(how[(here + 1) % how.Length]); }
            else if (e.Key == Key.Left)         { e.Handled = true; SetMode(how[(here + how.Length - 1) % how.Length]); }
        };

        // Preview handling on the whole view, so these keys work whichever line or control has
        // focus.
        PreviewKeyDown += async (_, e) =>
        {
            if (_inv == null) return;                                // no bill yet: a key is for the finder
            if (e.Key == Key.F8)    { e.Handled = true; await Save(); }
            else if (e.Key == Key.F4) { e.Handled = true; AllBack(); }
            else if (e.Key == Key.Escape) { e.Handled = true; await Another(); }
        };

        Loaded += async (_, _) =>
        {
            _search.Focus();
            try
            {
                // The root read supplies the shop's settings for rounding.
                JsonNode fresh = await _api.Get("");
                // The shop's roundOff setting decides rounding in ReturnRules.Work. It is read
                // once when the screen loads and is off if the read fails; a setting never saved is
                // on, as the shop's defaults have it and the return is checked against.
                _roundOff = (bool?)fresh["business"]?["settings"]?["roundOff"] ?? true;
            }
            catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException or InvalidOperationException)
            {
                _roundOff = false;
            }
            // Today's returns and the counts are drawn before any bill opens.
            await Today();
            // With no bill id given, Find runs with an empty word and so lists today's final
            // bills.
            if (billId != null) await OpenBill(billId); else await Find();
        };
        Unloaded += (_, _) => _typing.Stop();
    }

    /// <summary>
    /// Without signed-in info, every permission reads as not granted.
    /// </summary>
    private bool Can(string permission) => _shell.Info?.Can(permission) ?? false;

    /// <summary>A read that failed comes back as null.</summary>
    private async Task<JsonNode> Ask(string rest, params (string, string)[] query)
    {
        // Only these network and server failures become null. Any other exception still reaches
        // the caller.
        try { return await _api.Get(rest, query); }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException) { return null; }
    }

    /// <summary>
    /// One day string serves as both from and to, so a query covers that single day.
    /// </summary>
    private static string Day() => India.Today(DateTimeOffset.UtcNow);

    /// <summary>
    /// Any mode other than cash, upi or card is shown with the khata word.
    /// </summary>
    private static string ModeWord(string m) => m switch
    {
        "cash" => T("nb.cash"),
        "upi" => T("nb.upi"),
        "card" => T("nb.card"),
        _ => T("sr.khata"),
    };

    // -- Screen ------------------------------------------------------------

    private UIElement Build()
    {
        // Without return permission the screen is only this notice. The finder and cards are never
        // placed, and Today stops after the stats because _card stays null.
        if (!Can("sales.return"))
            return GridKit.Card(GridKit.Words(T("sr.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));

        Grid root = new() { Margin = new Thickness(12, 10, 12, 12) };
        // Header and banner size to their content, and the bill card row takes the rest of the
        // height.
        foreach (GridLength height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
            root.RowDefinitions.Add(new RowDefinition { Height = height });
        TextElement.SetForeground(root, GridKit.B("Ink"));

        DockPanel head = new() { Margin = new Thickness(0, 0, 0, 8) };
        head.Children.Add(GridKit.Docked(GridKit.Words(T("sr.title"), 15, GridKit.B("Ink"), FontWeights.Bold), Dock.Left, new Thickness(0, 0, 12, 0)));
        if (Can("sales.view"))
            head.Children.Add(GridKit.Docked(GridKit.Outline("Icon.History", T("mb.history"), () => _shell.Navigate("/bills/history"), 28), Dock.Right, new Thickness(12, 0, 0, 0)));
        _stats.VerticalAlignment = VerticalAlignment.Center;
        head.Children.Add(_stats);
        root.Children.Add(head);

        Grid.SetRow(_banner, 2);
        root.Children.Add(_banner);

        // The bill and its lines, with today's returns beside them.
        Grid middle = new();
        middle.ColumnDefinitions.Add(new ColumnDefinition());
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        // The bill card stretches, an 8-pixel gap follows, and today's returns sit in a fixed
        // 320-pixel side column.
        middle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });

        _card = GridKit.ListCard(_top, _heads, _rows, _foot);
        middle.Children.Add(_card);

        Grid.SetColumn(_side, 2);
        middle.Children.Add(_side);
        Grid.SetRow(middle, 3);
        root.Children.Add(middle);

        // The stat tiles are drawn with null values until Today fills them.
        RenderStats(null);                                           // a blank "…" would look like a hang
        ShowFinder();
        return root;
    }

    /// <summary>Today's returns: how many came in and how much they handed
    /// back. <c>refundedPaise</c> is what was paid back; <c>toKhataPaise</c>
    /// is what went to the customer's account instead.</summary>
    private async Task Today()
    {
        string day = Day();
        JsonNode body = await Ask("/sales/returns", ("from", day), ("to", day), ("limit", "30"));
        RenderStats(body?["summary"]);
        // Without the bill card, permission was refused and there is no side panel to fill.
        if (_card == null) return;

        List<JsonNode> list;
        // A failed read, a missing items array and an empty array all fall through to the
        // empty-state panel below.
        if (body == null) { list = new List<JsonNode>(); }
        else
        {
            JsonNode items = body["items"];
            if (items == null) { list = new List<JsonNode>(); }
            else
            {
                list = new List<JsonNode>();
                foreach (JsonNode it in items.AsArray())
                    list.Add(it);
            }
        }
        if (list.Count == 0)
        {
            StackPanel none = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 6, 0, 8) };
            none.Children.Add(GridKit.Art("medicine-jar", 80));
            TextBlock a = GridKit.Words(T("sr.none"), 13, GridKit.B("Ink2"));
            a.HorizontalAlignment = HorizontalAlignment.Center;
            a.Margin = new Thickness(0, 8, 0, 0);
            none.Children.Add(a);
            _side.Content = GridKit.SidePanel(T("sr.today"), none, null, _card);
            return;
        }

        StackPanel recent = new();
        DateTimeOffset now = DateTimeOffset.UtcNow;
        foreach (JsonNode r in list)
        {
            DockPanel row = new() { Margin = new Thickness(2, 5, 2, 5) };
            StackPanel tail = new() { HorizontalAlignment = HorizontalAlignment.Right };
            tail.Children.Add(GridKit.Right(GridKit.Words(MedicineRules.Rupees(Js.Whole(r["totalPaise"])), 12.5, GridKit.B("Ink"), FontWeights.Bold)));
            // Refunded at or above the total reads as paid back, so with 5000 paise total, 5000
            // refunded is paid back and 0 refunded went to the account.
            tail.Children.Add(GridKit.Right(GridKit.Words(Js.Whole(r["refundedPaise"]) >= Js.Whole(r["totalPaise"]) ? T("sr.paidBack") : T("sr.toKhata"), 11.5, GridKit.B("Ink2"))));
            row.Children.Add(GridKit.Docked(tail, Dock.Right, new Thickness(8, 0, 0, 0)));
            StackPanel head = new();
            head.Children.Add(GridKit.Words((string)r["returnNo"] ?? "", 12.5, GridKit.B("Ink"), FontWeights.SemiBold));
            string party = (string)r["customerName"];
            head.Children.Add(GridKit.Words($"{(string)r["invoiceNo"]} · {(party is { Length: > 0 } ? party : T("iv.walkIn"))} · {HistoryRules.BillTime((string)r["createdAt"] ?? "", now)}", 12, GridKit.B("Ink2")));
            row.Children.Add(head);
            // A tap opens the bill the return was made against, not the return itself.
            string bill = (string)r["invoiceId"] ?? "";
            Button b = GridKit.Press(row, Brushes.Transparent, null, async () => await OpenBill(bill), 44, new Thickness(0), (string)r["returnNo"], 6);
            b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            b.ToolTip = T("sr.openBill");
            recent.Children.Add(new Border { Child = b, BorderBrush = GridKit.B("Line"), BorderThickness = new Thickness(0, 0, 0, 1) });
        }
        _side.Content = GridKit.SidePanel(T("sr.today"), recent, null, _card);
    }

    /// <summary>
    /// A null summary gives null values to all four tiles, which is how they are drawn before the
    /// first read.
    /// </summary>
    private void RenderStats(JsonNode s)
        => _stats.Content = GridKit.Stats(
        [
            GridKit.Stat("Icon.Undo2", T("sr.count"), s == null ? null : GridKit.Count(Js.Whole(s["notes"])), false, null, true),
            GridKit.Stat("Icon.IndianRupee", T("sr.amount"), Rupees(s, "totalPaise"), false, null, true),
            GridKit.Stat("Icon.Wallet", T("sr.paidBack"), Rupees(s, "refundedPaise"), false, null, true),
            GridKit.Stat("Icon.BookOpenText", T("sr.toKhata"), Rupees(s, "toKhataPaise"), false, null, true),
        ]);

    /// <summary>
    /// Null in, null out, so a tile with no data gets no rupee text.
    /// </summary>
    private static string Rupees(JsonNode s, string k) => s == null ? null : MedicineRules.Rupees(Js.Whole(s[k]));

    /// <summary>
    /// The six finder columns share width in the ratio 17:19:23:15:12:14, which adds to 100, in the
    /// order number, time, customer, mobile, payment, amount.
    /// </summary>
    private static readonly GridLength[] FindColumns =
    {
        new(17, GridUnitType.Star), new(19, GridUnitType.Star), new(23, GridUnitType.Star),
        new(15, GridUnitType.Star), new(12, GridUnitType.Star), new(14, GridUnitType.Star),
    };

    /// <summary>
    /// Shows a success notice in the banner row, with a close button that clears it. A new notice
    /// replaces the old one.
    /// </summary>
    private void Say(string text)
    {
        DockPanel n = new();
        n.Children.Add(GridKit.Docked(GridKit.Press(new Ui.Icon { Data = (Geometry)FindResource("Icon.X"), Size = 14, Foreground = GridKit.B("Sales") },
            Brushes.Transparent, null, () => _banner.Content = null, 24, new Thickness(4, 0, 4, 0), T("common.close")), Dock.Right));
        n.Children.Add(GridKit.Docked(new Ui.Icon { Data = (Geometry)FindResource("Icon.CircleCheck"), Size = 15, Foreground = GridKit.B("Sales") }, Dock.Left, new Thickness(0, 0, 8, 0)));
        n.Children.Add(GridKit.Words(text, 13, GridKit.B("Sales"), FontWeights.Medium));
        _banner.Content = new Border
        {
            Child = n,
            Background = GridKit.B("SalesSoft"),
            BorderBrush = GridKit.Hex("#b7dfc6"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 4, 8, 4),
            Margin = new Thickness(0, 0, 0, 8),
        };
    }

    // -- Find the bill -----------------------------------------------------

    private void ShowFinder()
    {
        // Clearing the bill makes the view-wide keys and the mode keys do nothing until a bill
        // opens.
        _inv = null;
        // The finder is built once and reused, so the search box keeps its handlers and text
        // across bills.
        if (_finder == null)
        {
            _finder = new StackPanel { Margin = new Thickness(6, 8, 6, 8) };
            _finder.Children.Add(GridKit.SearchBox(_search, T("sr.find")));
            _search.Height = 30;
            TextBlock hint = GridKit.Words(T("sr.findHint"), 12, GridKit.B("Ink2"));
            hint.Margin = new Thickness(0, 4, 0, 0);
            _finder.Children.Add(hint);
        }
        _top.Content = _finder;
        _heads.Content = GridKit.Heads(FindColumns, new[] { T("bh.colNo"), T("bh.colWhen"), T("bh.colCustomer"), T("bh.colMobile"), T("bh.colPayment"), T("bh.colAmount") }, new() { 5 });
        _foot.Content = null;
        RenderFound();
    }

    private async Task Find()
    {
        // The request number is taken before the await so a later Find can outdate this one.
        int ask = ++_askFind;
        string day = ReturnView.Day();
        // With text it searches up to 10 final bills by that text; without text it lists up to 10
        // final bills from today.
        JsonNode body = _word.Length > 0
            ? await Ask("/sales/invoices", ("q", _word), ("status", "final"), ("limit", "10"))
            : await Ask("/sales/invoices", ("status", "final"), ("from", day), ("to", day), ("limit", "10"));
        if (ask != _askFind) return;
        List<JsonNode> list;
        if (body == null)
        {
            list = null;
        }
        else
        {
            JsonNode items = body["items"];
            list = items == null ? null : new List<JsonNode>(from JsonNode n in items.AsArray() select n);
        }
        // A failed read or a reply without items shows as no results.
        _found = list ?? new();
        _hi = 0;
        // A late reply still refreshes the list data, but it is drawn only while no bill is open,
        // so it cannot cover an opened bill.
        if (_inv == null) RenderFound();
    }

    private void RenderFound()
    {
        _rows.Children.Clear();
        if (_found.Count == 0)
        {
            // The empty message names the search text when there is one, otherwise it says there
            // are no bills today.
            _rows.Children.Add(GridKit.Empty(_word.Length > 0 ? T("sr.noMatch", ("q", _word)) : T("sr.noToday"), null));
            return;
        }
        DateTimeOffset now = DateTimeOffset.UtcNow;
        for (int i = 0; i < _found.Count; i++)
        {
            JsonNode inv = _found[i];
            int n = FindColumns.Length; Grid g = GridKit.RowGrid(FindColumns); int at = 0;
            g.Children.Add(GridKit.Cell(GridKit.Words((string)inv["invoiceNo"] ?? "", 12.5, GridKit.B("Ink"), FontWeights.SemiBold), at++, height: 30, columns: n));
            g.Children.Add(GridKit.Cell(GridKit.Words(HistoryRules.BillTime((string)inv["createdAt"] ?? "", now), 12.5, GridKit.B("Ink2")), at++, height: 30, columns: n));
            g.Children.Add(GridKit.Cell(GridKit.Words(((string)inv["customerName"] is { Length: > 0 } c ? c : T("iv.walkIn")), 12.5), at++, height: 30, columns: n));
            g.Children.Add(GridKit.Cell(GridKit.Words(((string)inv["customerPhone"] is { Length: > 0 } ph ? ph : "—"), 12.5, GridKit.B("Ink2")), at++, height: 30, columns: n));
            g.Children.Add(GridKit.Cell(GridKit.Words(HistoryRules.ModesWord(inv), 12.5), at++, height: 30, columns: n));
            g.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(MedicineRules.Rupees(Js.Whole(inv["totalPaise"])), 12.5, GridKit.B("Ink"), FontWeights.SemiBold)), at, height: 30, columns: n));
            string id = (string)inv["id"] ?? "";
            // Only the row at _hi is highlighted, which the arrow keys in the search box move.
            _rows.Children.Add(GridKit.Line(g, i == _hi, (string)inv["invoiceNo"] ?? "", async () => await OpenBill(id)));
        }
    }

    // -- The bill ----------------------------------------------------------

    private async Task Another()
    {
        // Leaves the open bill and resets the per-bill state, then returns to the finder with a
        // fresh list of today's bills.
        _inv = null;
        _lines.Clear();
        _conds.Clear();
        HideError();
        ShowFinder();
        // Clearing the text starts the typing timer. _word is set to empty right after, so when
        // the timer fires it sees no change and does not search twice.
        _search.Text = "";
        _word = "";
        await Find();
        _search.Focus();
    }

    private async Task OpenBill(string id)
    {
        // Any earlier success notice is cleared as soon as another bill is opened.
        _banner.Content = null;
        int ask = ++_askBill;
        _top.Content = GridKit.Words(T("iv.loading"), 13, GridKit.B("Ink2"));
        JsonNode inv = (await Ask("/sales/invoices/" + id))?["invoice"];
        // If a newer OpenBill started while this one waited, this reply is dropped without
        // touching the screen.
        if (ask != _askBill) return;

        _inv = inv;
        // All per-bill entries are cleared before the new bill is drawn, so nothing carries over
        // from the last bill.
        _qty.Clear();
        _damaged.Clear();
        _lines.Clear();
        _conds.Clear();
        _reason.Reset();
        _autoDamaged = new List<string>();
        HideError();

        if (inv == null)
        {
            _top.Content = BillStrip(null);
            _heads.Content = null;
            _rows.Children.Clear();
            _rows.Children.Add(GridKit.Empty(T("iv.notFound"), null));
            _foot.Content = null;
            return;
        }

        // The refund mode starts as whatever ReturnRules.SameMode picks for this bill.
        _mode = ReturnRules.SameMode(inv);
        // The first calculation uses the empty quantity map, which gives each line's done and left
        // amounts before anything is typed.
        _calc = ReturnRules.Work(inv, _qty, _roundOff);
        _top.Content = BillStrip(inv);

        bool cancelled = (string)inv["status"] == "cancelled";
        // A cancelled bill, or one with nothing left to return, shows a message with no lines and
        // no footer.
        if (cancelled || _calc.NothingLeft)
        {
            _heads.Content = null;
            _rows.Children.Clear();
            _rows.Children.Add(GridKit.Empty(cancelled ? T("sr.cancelled") : T("sr.nothingLeft"), null));
            _foot.Content = null;
            return;
        }

        _heads.Content = GridKit.Heads(
            LineColumns,
            new[] { "#", T("bh.medicine"), T("sr.colUnit"), T("sr.colSold"), T("sr.colDone"), T("sr.colLeft"), T("sr.colQty"), T("sr.colCond"), T("bh.colAmount") },
            new() { 3, 4, 5, 8 });
        RenderLines();
        _foot.Content = Foot();
        // SetMode needs the footer just built, since it fills _moneyStop and _modeHint, which Foot
        // placed.
        SetMode(_mode);
        // Recalc runs after the footer exists so the save button starts in the right enabled
        // state.
        Recalc();

        // Start on the first line still open.
        ReturnRules.Row first = _calc.Open.FirstOrDefault();
        if (first != null)
            await Dispatcher.InvokeAsync(() => _lines[first.Id].box.Focus(), DispatcherPriority.Input);
    }

    /// <summary>
    /// Nine line columns: a fixed 32-pixel number, then star shares for medicine, unit, sold, done,
    /// left, quantity, condition and amount.
    /// </summary>
    private static readonly GridLength[] LineColumns =
    {
        new(32), new(25, GridUnitType.Star), new(7, GridUnitType.Star), new(7, GridUnitType.Star),
        new(8, GridUnitType.Star), new(7, GridUnitType.Star), new(15, GridUnitType.Star),
        new(17, GridUnitType.Star), new(11, GridUnitType.Star),
    };

    /// <summary>
    /// Builds the strip above the lines: a change-bill button and, for an opened bill, its number,
    /// time, customer, payments, total and any earlier returns. With null it shows only "…" and the
    /// button, so a missing bill can still be left.
    /// </summary>
    private FrameworkElement BillStrip(JsonNode inv)
    {
        DockPanel bar = new() { Margin = new Thickness(6, 5, 2, 5) };
        bar.Children.Add(GridKit.Docked(GridKit.Outline("Icon.X", T("sr.change"), async () => await Another(), 28), Dock.Right));
        WrapPanel line = new() { VerticalAlignment = VerticalAlignment.Center };
        void Title(TextBlock t) { t.Margin = new Thickness(0, 0, 16, 0); line.Children.Add(t); }
        if (inv == null)
        {
            Title(GridKit.Words("…", 14, GridKit.B("Ink"), FontWeights.Bold));
        }
        else
        {
            Title(GridKit.Words((string)inv["invoiceNo"] ?? "", 14, GridKit.B("Ink"), FontWeights.Bold));
            Title(GridKit.Words(HistoryRules.BillTime((string)inv["createdAt"] ?? "", DateTimeOffset.UtcNow), 12.5, GridKit.B("Ink2")));
            string name = (string)inv["partySnapshot"]?["name"];
            Title(GridKit.Words(name is { Length: > 0 } ? name : T("iv.walkIn"), 12.5, GridKit.B("Ink"), FontWeights.Medium));
            string phone = (string)inv["partySnapshot"]?["phone"];
            if (phone is { Length: > 0 }) Title(GridKit.Words(phone, 12.5, GridKit.B("Ink2")));
            // Payment modes are joined with " + ", for example cash and upi giving "Cash + UPI"
            // through InvoiceRules.PayText.
            string got = string.Join(" + ", (inv["payments"]?.AsArray() ?? new JsonArray())
                .Select(p => InvoiceRules.PayText((string)p["mode"])));
            // With no payments, a positive balance reads as udhaar and anything else as a dash.
            Title(GridKit.Words(got.Length > 0 ? got : Js.Whole(inv["balancePaise"]) > 0 ? T("mode.udhaar") : "—", 12.5, GridKit.B("Ink2")));
            Title(GridKit.Words(T("sr.billTotal") + " " + MedicineRules.Rupees(Js.Whole(inv["totalPaise"])), 12.5, GridKit.B("Ink2")));
            JsonArray returns = inv["returns"]?.AsArray() ?? new JsonArray();
            if (returns.Count > 0)
                Title(GridKit.Words(T("sr.before", ("n", returns.Count), ("total", MedicineRules.Rupees(returns.Sum(r => Js.Whole(r["totalPaise"]))))), 12.5, GridKit.Amber, FontWeights.Medium));
        }
        bar.Children.Add(line);
        return bar;
    }

    private void RenderLines()
    {
        _rows.Children.Clear();
        _lines.Clear();
        int n = LineColumns.Length;
        int at = 0;
        // Rows come from the current _calc, so OpenBill must have run Work before this.
        foreach (ReturnRules.Row row in _calc.Rows)
        {
            JsonNode line = row.Line;
            string label = (string)line["item"]?["label"] ?? "";
            // A line with nothing left is drawn greyed and gets no quantity box.
            bool spent = row.Left == 0;
            Brush ink = spent ? GridKit.B("Ink2") : GridKit.B("Ink");

            Grid grid = GridKit.RowGrid(LineColumns);
            int column = 0;
            TextBlock num = GridKit.Words((++at).ToString(CultureInfo.InvariantCulture), 12.5, GridKit.B("Ink2"));
            num.TextAlignment = TextAlignment.Center;
            grid.Children.Add(GridKit.Cell(num, column++, height: 30, columns: n));
            TextBlock name = GridKit.Words(label, 12.5, ink, FontWeights.Medium);
            name.ToolTip = label;                                       // a long name is cut off
            grid.Children.Add(GridKit.Cell(name, column++, height: 30, columns: n));
            grid.Children.Add(GridKit.Cell(GridKit.Words(InvoiceRules.UnitWord((string)line["unit"] ?? ""), 12.5, ink), column++, height: 30, columns: n));
            grid.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(InvoiceRules.QtyShort((string)line["qty"]), 12.5, ink)), column++, height: 30, columns: n));
            grid.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(row.Done > 0 ? ReturnRules.FromMilli(row.Done) : "—", 12.5, GridKit.B("Ink2"))), column++, height: 30, columns: n));
            grid.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(ReturnRules.FromMilli(row.Left), 12.5, ink, FontWeights.SemiBold)), column++, height: 30, columns: n));

            TextBlock rowTotal = GridKit.Right(GridKit.Words("—", 12.5, GridKit.B("Ink"), FontWeights.SemiBold));
            Border problemBand = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(8, 2, 8, 3), BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 0, 0, 1),
                Child = GridKit.Words("", 12, GridKit.B("Danger")) };
            Border rowBorder = new() { Child = grid, BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 0, 0, 1) };
            // The problem names the line, so a screen reader needs the same name.
            AutomationProperties.SetName(rowBorder, label);
            // A fully returned line keeps its place, and its number, in the list but is left out
            // of _lines, so Recalc skips it.
            if (spent)
            {
                // Everything has come back: nothing left to enter against.
                grid.Children.Add(GridKit.Cell(GridKit.Words(T("sr.allReturned"), 12, GridKit.B("Ink2")), column++, height: 30, columns: n));
                // An empty cell fills the condition column so the amount still lands in the last
                // column.
                grid.Children.Add(GridKit.Cell(new Border(), column++, height: 30, columns: n));
                grid.Children.Add(GridKit.Cell(rowTotal, column, height: 30, columns: n));
                _rows.Children.Add(rowBorder);
                _rows.Children.Add(problemBand);
                continue;
            }

            string id = row.Id;
            string qtyName = $"{T("sr.colQty")} · {label}";
            TextBox box = NewBillView.LineBox("", qtyName);
            box.TextChanged += (_, _) =>
            {
                // The raw text is stored even when invalid, and Recalc then shows the line's
                // problem under it.
                _qty[id] = box.Text;
                HideError();
                Recalc();
            };
            // Enter moves on to the next open line.
            box.PreviewKeyDown += (_, e) =>
            {
                if (e.Key != Key.Return || Keyboard.Modifiers != ModifierKeys.None) return;
                e.Handled = true;
                NextFrom(id);
            };
            // The All button fills the box with everything left on this line, which then flows
            // through TextChanged like typing.
            Button all = GridKit.Press(GridKit.Words(T("sr.all"), 11.5, GridKit.B("MedStrong"), FontWeights.Medium), Brushes.White, GridKit.B("LineStrong"),
                () => box.Text = ReturnRules.FromMilli(row.Left), 24, new Thickness(6, 0, 6, 0), T("sr.all") + " · " + label, 4);
            // Not focusable, so Tab goes from box to box and skips the button.
            all.Focusable = false;
            DockPanel qty = new();
            qty.Children.Add(GridKit.Docked(all, Dock.Right, new Thickness(4, 0, 0, 0)));
            qty.Children.Add(box);
            grid.Children.Add(GridKit.Cell(qty, column++, height: 30, columns: n, pad: 4));

            StackPanel condition = new() { Orientation = Orientation.Horizontal };
            // Redraws the good/damaged segments from _damaged. A click updates the set for this
            // line and redraws by calling itself again.
            void ConditionRow()
            {
                NewBillView.Segments(condition, new[] { ("restock", T("sr.good")), ("damaged", T("sr.damaged")) },
                    _damaged.Contains(id) ? "damaged" : "restock",
                    k => { if (k == "damaged") _damaged.Add(id); else _damaged.Remove(id); ConditionRow(); }, 58, 24, 12, label);
            }
            ConditionRow();
            // Registered so a reason change can redraw this line's buttons after it changes
            // _damaged.
            _conds[id] = ConditionRow;
            grid.Children.Add(GridKit.Cell(condition, column++, height: 30, columns: n, pad: 4));

            grid.Children.Add(GridKit.Cell(rowTotal, column, height: 30, columns: n));
            _lines[id] = (box, rowTotal, problemBand, rowBorder);

            _rows.Children.Add(rowBorder);
            _rows.Children.Add(problemBand);
        }
    }

    /// <summary>Focus the next line with anything still left on it. Past the
    /// last one is the way into why and how the money goes back.</summary>
    private void NextFrom(string id)
    {
        // Open lines are taken from the latest calculation. An id not in the list gives -1, which
        // focuses the first open line. With open lines a, b, c, Enter on b focuses c, and Enter on
        // c goes to the reason.
        List<string> open = _calc.Open.Select(r => r.Id).ToList();
        int at = open.IndexOf(id);
        if (at + 1 < open.Count) _lines[open[at + 1]].box.Focus();
        else _reason.FocusIn();
    }

    /// <summary>Back to everything still open.</summary>
    private void AllBack()
    {
        if (_calc == null) return;
        // Each box change runs Recalc and replaces _calc, so the open rows are copied first and
        // the loop keeps going over the rows as they were.
        foreach (ReturnRules.Row row in _calc.Open.ToList())
            if (_lines.TryGetValue(row.Id, out var got))
                got.box.Text = ReturnRules.FromMilli(row.Left);
    }

    private void Recalc()
    {
        if (_inv == null) return;
        // The whole return is recalculated from every typed quantity on each change, not just the
        // line that changed.
        _calc = ReturnRules.Work(_inv, _qty, _roundOff);
        foreach (ReturnRules.Row row in _calc.Rows)
        {
            if (!_lines.TryGetValue(row.Id, out var line)) continue;
            line.total.Text = row.Money != null ? MedicineRules.Rupees(row.Money.Total) : "—";
            ((TextBlock)line.problem.Child).Text = row.Problem == null ? "" : (string)row.Line["item"]?["label"] + ": " + row.Problem;
            line.problem.Visibility = row.Problem == null ? Visibility.Collapsed : Visibility.Visible;
            line.box.BorderBrush = row.Problem == null ? GridKit.B("LineStrong") : GridKit.B("Danger");
            // A line with something being returned now is tinted.
            line.row.Background = row.Now > 0 ? GridKit.Hex("#80cde8e6") : Brushes.Transparent;
        }
        _total.Text = MedicineRules.Rupees(_calc.Total);
        List<string> around = new();
        // Tax and rounding show only when non-zero; with both zero the text beside the total is
        // empty.
        if (_calc.Tax > 0) around.Add(T("sr.tax") + " " + MedicineRules.Rupees(_calc.Tax));
        if (_calc.RoundOff != 0) around.Add(T("nb.round") + " " + MedicineRules.Rupees(_calc.RoundOff));
        _extra.Text = string.Join("   ", around);
        if (_save != null)
        {
            // Save is enabled only when at least one line is being returned and no post is
            // running.
            bool on = _calc.Chosen.Any() && !_busy;
            _save.IsEnabled = on;
            _save.Opacity = on ? 1 : 0.4;
        }
    }

    /// <summary>
    /// Builds the footer for the opened bill: reason, refund mode, total with save, the error band
    /// and a key hint. The same reason picker, mode stop, hint, total, extra and error band move
    /// into each new footer, while the save button is created anew.
    /// </summary>
    private UIElement Foot()
    {
        StackPanel panel = new() { Margin = new Thickness(-12, -4, -10, -4) };

        DockPanel header = new() { Margin = new Thickness(12, 6, 12, 6) };
        header.Children.Add(GridKit.Docked(GridKit.Words(T("sr.reason"), 12.5, GridKit.B("Ink2"), FontWeights.Medium), Dock.Left, new Thickness(0, 0, 8, 0)));
        // A WPF element can have only one parent. The reason picker and the other reused footer
        // controls are taken out of the previous bill's footer before they are added to this one.
        if (_reason.Parent is Panel owner) owner.Children.Remove(_reason);
        foreach (FrameworkElement reused in new FrameworkElement[] { _moneyStop, _modeHint, _total, _extra, _errorBand })
            if (reused.Parent is Panel old) old.Children.Remove(reused);
        _reason.HorizontalAlignment = HorizontalAlignment.Left;
        header.Children.Add(_reason);
        panel.Children.Add(header);

        DockPanel money = new() { Margin = new Thickness(12, 6, 12, 6) };
        money.Children.Add(GridKit.Docked(GridKit.Words(T("sr.money"), 12.5, GridKit.B("Ink2"), FontWeights.Medium), Dock.Left, new Thickness(0, 0, 8, 0)));
        money.Children.Add(GridKit.Docked(_moneyStop, Dock.Left, default));
        _modeHint.Margin = new Thickness(10, 0, 0, 0);
        money.Children.Add(GridKit.Docked(_modeHint, Dock.Left, default));
        // A new save button replaces the last bill's, and Recalc drives its enabled state through
        // _save.
        _save = GridKit.Primary("Icon.Undo2", T("sr.save"), async () => await Save());
        // Right-docked items stack from the edge inward in order: save, then total, then the total
        // label; _extra fills what is left and aligns right.
        money.Children.Add(GridKit.Docked(_save, Dock.Right, new Thickness(12, 0, 0, 0)));
        money.Children.Add(GridKit.Docked(_total, Dock.Right, new Thickness(8, 0, 0, 0)));
        money.Children.Add(GridKit.Docked(GridKit.Words(T("sr.total").ToUpper(CultureInfo.InvariantCulture), 12.5, GridKit.B("Ink2"), FontWeights.SemiBold), Dock.Right, new Thickness(12, 0, 0, 0)));
        _extra.HorizontalAlignment = HorizontalAlignment.Right;
        _extra.VerticalAlignment = VerticalAlignment.Center;
        money.Children.Add(_extra);
        panel.Children.Add(new Border { Child = money, BorderBrush = GridKit.B("Line"), BorderThickness = new Thickness(0, 1, 0, 0) });

        _errorBand.Child = _error;
        panel.Children.Add(_errorBand);

        TextBlock keys = GridKit.Words(T("sr.keys"), 11.5, GridKit.B("Ink2"));
        panel.Children.Add(new Border { Child = keys, Padding = new Thickness(12, 3, 12, 3), BorderBrush = GridKit.B("Line"), BorderThickness = new Thickness(0, 1, 0, 0) });
        return panel;
    }

    // -- How the money goes back -------------------------------------------

    private void SetMode(string mode)
    {
        // The mode is stored even with no bill open, but the segments are drawn only once a bill
        // gives the allowed modes.
        _mode = mode;
        if (_inv == null) return;
        // SetMode is its own callback, so clicking a segment comes back here and redraws with the
        // new selection.
        NewBillView.Segments(
            _modes,
            ReturnRules.BackModes(_inv).Select(m => (m, ModeWord(m))).ToArray(),
            _mode, SetMode, 64, 28, 12.5, null);
        _modeHint.Text = _mode == "khata" ? T("sr.khataHint") : "";
    }

    private void ShowError(string text)
    {
        _error.Text = text;
        _errorBand.Visibility = Visibility.Visible;
    }

    private void HideError() => _errorBand.Visibility = Visibility.Collapsed;

    // -- Save --------------------------------------------------------------

    private async Task Save()
    {
        // A second F8 or Enter during a post does nothing because _busy is set.
        if (_inv == null || _calc == null || _busy) return;

        // The checks run in order: something chosen, then no line problem, then a reason; the
        // first that fails shows its error and stops the save.
        if (!_calc.Chosen.Any())
        {
            ShowError(T("sr.err.pick"));
            if (_calc.Open.FirstOrDefault() is { } first && _lines.TryGetValue(first.Id, out var line)) line.box.Focus();
            return;
        }

        string problem = _calc.Problem;
        if (problem != null) { ShowError(problem); return; }

        // A reason shorter than 3 characters after trimming is refused, and focus goes to the
        // picker.
        if (_reason.Text.Trim().Length < 3)
        {
            ShowError(T("sr.err.reason"));
            _reason.FocusIn();
            return;
        }

        // A khata refund on a bill with no partyId becomes cash; every other case keeps the chosen
        // mode.
        string how = (string)_inv["partyId"] is not ({ Length: > 0 }) && _mode == "khata" ? "cash" : _mode;
        _busy = true;
        // Recalc with _busy set turns the save button off for the whole post.
        Recalc();
        try
        {
            JsonNode reply = await _api.Post(
                "/sales/returns/" + _returnId,
                ReturnRules.Body(_inv, _calc, _qty, _damaged, _reason.Text, how, _calc.Total),
                _returnId);
            JsonNode note = reply["creditNote"];
            // The id changes only after a successful post. A failed post keeps it, so a retry
            // posts to the same path with the same id.
            _returnId = Guid.NewGuid().ToString();

            string words = how == "khata" ? "sr.savedKhata" : "sr.saved";
            // Back to the finder for the next return.
            _busy = false;
            await Another();
            // The notice is shown after Another, so it is not cleared by that reset, and it names
            // the return number, total and mode from the server's reply.
            Say(T(words, ("no", (string)note?["returnNo"] ?? ""), ("total", MedicineRules.Rupees(Js.Whole(note?["totalPaise"]))), ("how", ModeWord(how))));
            await Today();
        }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException)
        {
            _busy = false;
            // A server error shows its first field message if it has any, otherwise its own
            // message. A network failure or timeout shows the generic network text.
            ShowError(e is ServerError g
                ? g.Fields.Count > 0 ? g.Fields.Values.First() : g.Message
                : T("sr.err.net"));
            // Recalc turns the save button back on, and the typed lines stay so the same return
            // can be tried again.
            Recalc();
        }
    }
}
