/*
 * Runs the cash close for one day at one branch. When loaded, it takes the first branch id from
 * the API root and calls Load, which fetches that day's preview and the branch's close history,
 * clears the count boxes, lists other open days and rebuilds the body, side pane and totals in
 * that order. Edits to the note, coin and opening boxes call Recount, which compares counted with
 * expected cash and refreshes the header, difference banner, reason field and close-button text.
 * RenderSide either summarises an existing close or builds the close form, whose Save posts the
 * close and calls Load again. RenderSide sets _reason, _close and _closeLabel, and Recount reads
 * them, so RenderSide must run first.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ZenroZo.Application;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Accounts;

// Day close: the cash that should be in the drawer, the notes and coins counted, a reason if
// there is any difference, what is handed over and to whom, and the last days still not closed.
public sealed class DayCloseView : UserControl
{
    private readonly ShellView _shell;
    private readonly ShopServer _api;
    private readonly HeadBar _header = new();
    /// <summary>
    /// Slots filled later: _said takes the success message, _open the strip of unclosed days, _tabs
    /// the tab bar, _body the chosen tab and _side the close form or the closed summary.
    /// </summary>
    private readonly ContentControl _said = new() { Focusable = false },
                                    _open = new() { Focusable = false },
                                    _tabs = new() { Focusable = false },
                                    _body = new() { Focusable = false },
                                    _side = new() { Focusable = false };
    private readonly DatePicker _date;
    /// <summary>
    /// One box per note value in AccountRules.Notes. The boxes are created once and re-parented on
    /// every Render, so typed counts survive tab switches until Load clears them.
    /// </summary>
    private readonly Dictionary<int, TextBox> _notes = new();
    private readonly TextBox _coins = AccKit.Box(GridKit.T("dc.coins"), 12, true),
                             _opening = AccKit.Box(GridKit.T("dc.firstOpening"), 14, true);
    private readonly TextBlock _counted = GridKit.Words("", 12.5, weight: System.Windows.FontWeights.Bold),
                               _variance = new() { FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold,
                                                   Padding = new Thickness(10, 6, 10, 6) },
                               _expected = GridKit.Words("", 12.5, weight: System.Windows.FontWeights.Bold);
    private string? _branch;
    /// <summary>
    /// _preview stays null until the first successful Load; the header then shows empty stats and
    /// Render and RenderSide build nothing below the tabs.
    /// </summary>
    private JsonNode? _preview, _history;
    private string _tab = "count";
    /// <summary>
    /// Set only by RenderSide while the day is open and reset to null once it is closed, which is
    /// why Recount checks them for null.
    /// </summary>
    private TextBox? _reason;
    private Button? _close;
    private TextBlock? _closeLabel;

    public DayCloseView(ShellView shell)
    {
        _shell = shell; _api = shell.Api;
        _date = AccKit.Date(GridKit.T("rp.c.date"), ListPage.Today());
        _date.Width = 130;
        foreach (int n in AccountRules.Notes)
        {
            TextBox b = AccKit.Box(GridKit.T("dc.notesOf", ("n", n)), 5, true);
            b.Width = 80;
            b.TextChanged += (_, _) => Recount();
            _notes[n] = b;
        }
        _coins.Width = 80; _coins.TextChanged += (_, _) => Recount();
        _opening.TextChanged += (_, _) => Recount();
        // Any date change, whether from the picker, an open-day button or a past row, reloads
        // everything for that date.
        _date.SelectedDateChanged += async (_, _) => await Load();
        Content = Build();
        Loaded += async (_, _) =>
        {
            // Only the first branch in the list is used. If the call fails in an expected way,
            // _branch stays null and Load returns at once, so the screen stays empty.
            try { _branch = (string?)(await _api.Get(""))!["branches"]?[0]?["id"]; }
            catch (Exception x) when (AccKit.Expected(x)) { _branch = null; }
            await Load();
        };
    }

    private UIElement Build()
    {
        // Permission is checked once, at construction. Without it the view is only a notice card,
        // and none of the slots below are placed.
        if (_shell.Info?.Can("dayclose.approve") != true)
            return GridKit.Card(GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));
        var pane = new DockPanel();
        pane.Children.Add(GridKit.Docked(new Border
        {
            Child = _tabs, BorderBrush = GridKit.B("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(4, 0, 6, 0),
        }, Dock.Top));
        pane.Children.Add(new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                                             Padding = new Thickness(12, 10, 12, 10) });
        RenderHeader();
        return ListPage.Screen(_header, _said, _open, ListPage.Body(GridKit.Card(pane), _side, 330));
    }

    private string PickedDay => AccKit.Day(_date);

    /// <summary>
    /// Note counts that are blank, not whole numbers or negative count as zero. A blank coin box is
    /// read as "0", and coin text that cannot be parsed also gives zero.
    /// </summary>
    private long Counted() => AccountRules.Counted(
        _notes.ToDictionary(n => n.Key, n => int.TryParse(n.Value.Text.Trim(), out var v) && v >= 0 ? v : 0),
        AccountRules.PaiseOfText(_coins.Text.Trim().Length == 0 ? "0" : _coins.Text) ?? 0);

    /// <summary>
    /// A typed opening amount is used only on the first close of the branch and only when the box
    /// is not blank. If it does not parse, the server's openingCashPaise is used instead; in every
    /// other case the server value is used.
    /// </summary>
    private long Opening() => _preview is not null && (bool?)_preview["firstClose"] == true && _opening.Text.Trim().Length > 0
        ? AccountRules.PaiseOfText(_opening.Text) ?? Js.Whole(_preview["openingCashPaise"]) : Js.Whole(_preview?["openingCashPaise"]);

    /// <summary>
    /// All amounts are in paise. Example: opening 50000, cash in 120000, cash out 20000 gives
    /// 150000 expected, shown as ₹1,500.
    /// </summary>
    private long ExpectedCash() => Opening() + Js.Whole(_preview?["cashInPaise"]) - Js.Whole(_preview?["cashOutPaise"]);

    private void Recount()
    {
        // A negative difference means the drawer is short. Example: 148000 counted against 150000
        // expected gives −2000, and the banner shows "short" with ₹20 in red.
        long difference = Counted() - ExpectedCash();
        _counted.Text = MedicineRules.Rupees(Counted());
        _expected.Text = MedicineRules.Rupees(ExpectedCash());
        _variance.Text = difference == 0 ? GridKit.T("dc.matches")
            : difference < 0 ? GridKit.T("dc.short", ("amount", MedicineRules.Rupees(-difference)))
            : GridKit.T("dc.extra", ("amount", MedicineRules.Rupees(difference)));
        _variance.Foreground = difference == 0 ? GridKit.B("Sales") : GridKit.Hex("#b3261e");
        _variance.Background = difference == 0 ? GridKit.Hex("#e3f3ea") : GridKit.Hex("#fdecea");
        // The box's container is hidden rather than the box itself, so its label goes with it.
        // Save asks for a reason under the same rule, a nonzero difference.
        if (_reason?.Parent is FrameworkElement r) r.Visibility = difference == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Only the text inside the existing button changes, so the side form and anything typed
        // into it are not rebuilt on each keystroke.
        if (_closeLabel is not null) _closeLabel.Text = GridKit.T("dc.close", ("amount", MedicineRules.Rupees(Counted())));
        RenderHeader();
    }

    private void RenderHeader()
    {
        // The header is rebuilt from scratch on every Recount. The date picker is detached from
        // its old parent before being added again.
        _header.Clear();
        _header.AddLeft(GridKit.Words(GridKit.T("ac.dayClose"), 15, GridKit.B("Ink"), System.Windows.FontWeights.Bold));
        _header.AddLeft(AccKit.Detach(_date));
        // Once the day is closed, the stats show the stored close figures, not the live boxes,
        // which Load has cleared and Render has disabled.
        var closed = _preview?["closed"];
        var stats = GridKit.Stats(new List<FrameworkElement>
        {
            GridKit.Stat("Icon.Wallet", GridKit.T("dc.expected"), _preview is not null ? MedicineRules.Rupees(closed is null ? ExpectedCash() : Js.Whole(closed["expectedCashPaise"])) : null),
            GridKit.Stat("Icon.Coins", GridKit.T("dc.counted"), _preview is not null ? MedicineRules.Rupees(closed is null ? Counted() : Js.Whole(closed["countedCashPaise"])) : null),
            GridKit.Stat("Icon.Percent", GridKit.T("dc.difference"), _preview is not null ? AccountRules.Signed(closed is null ? Counted() - ExpectedCash() : Js.Whole(closed["variancePaise"])) : null),
        });
        stats.VerticalAlignment = VerticalAlignment.Center;
        _header.SetStats(stats, stats.Children.Count);
    }

    private async Task Load()
    {
        if (_branch is null) return;
        try
        {
            // If either request fails in an expected way, the body shows the refusal and the rest
            // is skipped, so the count boxes and side pane keep what they showed.
            _preview = await _api.Get("/day-close/preview", ("branchId", _branch), ("date", PickedDay));
            _history = await _api.Get("/day-close", ("branchId", _branch));
        }
        catch (Exception x) when (AccKit.Expected(x))
        {
            _body.Content = GridKit.Words(AccKit.Refusal(x), 13, GridKit.Hex("#b3261e"));
            return;
        }
        // Clearing on every load means a new date, or a reload after saving, always starts from an
        // empty count.
        foreach (var b in _notes.Values) b.Text = "";
        _coins.Text = _opening.Text = "";
        // Lists up to eight open days other than the one picked, in the order the server returns
        // them.
        var open = (_history?["openDays"]?.AsArray().Select(n => (string?)n ?? "") ?? []).Where(d => d != PickedDay).Take(8).ToList();
        if (open.Count > 0)
        {
            var row = new WrapPanel();
            row.Children.Add(GridKit.Words("⚠ " + GridKit.T("dc.openDays") + "  ", 13, GridKit.Hex("#7a5300")));
            foreach (string day in open)
            {
                var button = GridKit.Outline("Icon.CalendarDays", InvoiceRules.Dmy(day),
                    () => _date.SelectedDate = DateTime.ParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), 24);
                button.Margin = new Thickness(0, 0, 6, 0);
                row.Children.Add(button);
            }
            _open.Content = new Border
            {
                Child = row, Background = GridKit.Hex("#fff8e1"), BorderBrush = GridKit.Hex("#f0d58a"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 4, 8, 4), Margin = new Thickness(0, 0, 0, 8),
            };
        }
        else _open.Content = null;
        // The order matters: RenderSide creates the reason box and close button that Recount then
        // updates.
        Render();
        RenderSide();
        Recount();
    }

    // Three ways to read it. "Count" is the close: everything that should be in the drawer,
    // every note counted, the difference. "A day" is what came in and went out, and how it was
    // paid. "Past" lists the earlier closes.
    private void Render()
    {
        // The tab bar is rebuilt on each Render; picking a tab stores its key and rebuilds only
        // the body, not the side pane.
        _tabs.Content = GridKit.Tabs([("count", "dc.t.count"), ("day", "dc.t.day"), ("past", "dc.t.past")], _tab, null, k => { _tab = k; Render(); });
        if (_preview is null) return;
        // On a closed day the count boxes stay visible but disabled.
        bool closed = _preview["closed"] is not null;
        if (_tab == "count")
        {
            var b = _preview["breakdown"];
            string? prev = (string?)_preview["previousCloseDate"];
            var rows = new List<(string, string, Brush?, bool)>
            {
                ((bool?)_preview["firstClose"] == true ? GridKit.T("dc.openingFirst")
                    : GridKit.T("dc.opening", ("date", prev is { Length: >= 10 } ? InvoiceRules.Dmy(prev) : "—")),
                 MedicineRules.Rupees(Opening()), null, false),
            };
            // Each cash-in and cash-out line is read from breakdown by key; a line is coloured
            // only when its amount is nonzero.
            foreach (string key in AccountRules.CashIn)
                rows.Add(("+ " + GridKit.T("dc.b." + key), MedicineRules.Rupees(Js.Whole(b?[key])), Js.Whole(b?[key]) != 0 ? GridKit.B("Sales") : null, false));
            foreach (string key in AccountRules.CashOut)
                rows.Add(("− " + GridKit.T("dc.b." + key), MedicineRules.Rupees(Js.Whole(b?[key])), Js.Whole(b?[key]) != 0 ? GridKit.Hex("#b3261e") : null, false));
            var left = new StackPanel();
            left.Children.Add(GridKit.Words(GridKit.T("dc.shouldHave",
                ("from", InvoiceRules.Dmy((string?)_preview["fromDate"] ?? "")), ("to", InvoiceRules.Dmy((string?)_preview["date"] ?? ""))), 12.5, GridKit.B("Ink"), System.Windows.FontWeights.SemiBold));
            left.Children.Add(AccKit.Lines(rows));
            var expectedLine = new DockPanel { Background = GridKit.B("Paper") };
            expectedLine.Children.Add(GridKit.Docked(AccKit.Detach(_expected), Dock.Right));
            expectedLine.Children.Add(GridKit.Words(GridKit.T("dc.expected"), 12.5, GridKit.B("Ink"), System.Windows.FontWeights.SemiBold));
            left.Children.Add(expectedLine);
            // Two columns: the money that should be there on the left, the notes and coins
            // counted on the right.
            var col = new StackPanel { Margin = new Thickness(16, 0, 0, 0) };
            col.Children.Add(GridKit.Words(GridKit.T("dc.countNotes"), 12.5, GridKit.B("Ink"), System.Windows.FontWeights.SemiBold));
            foreach (int n in AccountRules.Notes)
            {
                var inner = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                // These boxes are shared across renders, so each one must leave its old row before
                // joining the new one.
                AccKit.Detach(_notes[n]).IsEnabled = !closed;
                var label = GridKit.Words($"₹{n}  ×", 12.5, GridKit.B("Ink"), System.Windows.FontWeights.Medium);
                label.Width = 56;
                inner.Children.Add(GridKit.Docked(label, Dock.Left, new Thickness(0, 0, 8, 0)));
                inner.Children.Add(GridKit.Docked(_notes[n], Dock.Left));
                // The empty Border is added last and takes the remaining width, so the box keeps
                // its own width and sits next to the label.
                inner.Children.Add(new Border());
                col.Children.Add(inner);
            }
            var coinRow = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            AccKit.Detach(_coins).IsEnabled = !closed;
            var coinLabel = GridKit.Words(GridKit.T("dc.coins"), 12.5, GridKit.B("Ink"), System.Windows.FontWeights.Medium);
            coinLabel.Width = 56;
            coinRow.Children.Add(GridKit.Docked(coinLabel, Dock.Left, new Thickness(0, 0, 8, 0)));
            coinRow.Children.Add(GridKit.Docked(_coins, Dock.Left));
            coinRow.Children.Add(new Border());
            col.Children.Add(coinRow);
            var counted = new DockPanel { Background = GridKit.B("Paper"), Margin = new Thickness(0, 4, 0, 4) };
            counted.Children.Add(GridKit.Docked(AccKit.Detach(_counted), Dock.Right));
            counted.Children.Add(GridKit.Words(GridKit.T("dc.counted"), 12.5, GridKit.B("Ink"), System.Windows.FontWeights.SemiBold));
            col.Children.Add(counted);
            col.Children.Add(new Border { Child = AccKit.Detach(_variance), CornerRadius = new CornerRadius(8) });
            // Two equal star columns: the first holds the expected side and the second the counted
            // side.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(left);
            Grid.SetColumn(col, 1);
            grid.Children.Add(col);
            _body.Content = grid;
            return;
        }
        if (_tab == "day")
        {
            var s = _preview["summary"];
            var rows = new List<(string, string, Brush?, bool)>
            {
                (GridKit.T("dc.s.bills"), Js.Whole(s?["bills"]).ToString(System.Globalization.CultureInfo.InvariantCulture), null, false),
                (GridKit.T("dc.s.sales"), MedicineRules.Rupees(Js.Whole(s?["salesPaise"])), null, false),
                (GridKit.T("dc.s.collected"), MedicineRules.Rupees(Js.Whole(s?["collectedPaise"])), null, false),
                (GridKit.T("dc.s.udhaar"), MedicineRules.Rupees(Js.Whole(s?["udhaarPaise"])), null, false),
                (GridKit.T("dc.s.avg"), MedicineRules.Rupees(Js.Whole(s?["avgBillPaise"])), null, false),
                (GridKit.T("dc.s.cancelled"), Js.Whole(s?["cancelled"]).ToString(System.Globalization.CultureInfo.InvariantCulture), null, false),
                (GridKit.T("dc.s.returns"), $"{Js.Whole(s?["returns"])} · {MedicineRules.Rupees(Js.Whole(s?["returnsPaise"]))}", null, false),
                (GridKit.T("dc.s.refunded"), MedicineRules.Rupees(Js.Whole(s?["refundedPaise"])), null, false),
                (GridKit.T("dc.s.expenses"), $"{Js.Whole(s?["expenses"])} · {MedicineRules.Rupees(Js.Whole(s?["expensesPaise"]))}", null, false),
            };
            // Each key of receivedByMode becomes a row named by ModeWord. A missing or non-object
            // value gives an empty list, and then the "no money" line is shown.
            var byMode = (s?["receivedByMode"] as JsonObject)?.Select(m => (AccountRules.ModeWord(m.Key), MedicineRules.Rupees(Js.Whole(m.Value)), (Brush?)null, false)).ToList()
                         ?? [];
            var right = new StackPanel();
            right.Children.Add(AccKit.Lines(rows));
            var modeHead = GridKit.Words(GridKit.T("dc.byMode"), 12.5, GridKit.B("Ink"), System.Windows.FontWeights.SemiBold);
            modeHead.Margin = new Thickness(0, 10, 0, 2);
            right.Children.Add(modeHead);
            right.Children.Add(byMode.Count > 0 ? AccKit.Lines(byMode) : GridKit.Words(GridKit.T("dc.noMoney"), 12.5, GridKit.B("Ink2")));
            _body.Content = right;
            return;
        }
        // A fixed 90-pixel date column, then star columns sharing the remaining width in the ratio
        // 16:16:14:24:16.
        GridLength[] widths =
        [
            new GridLength(90), new GridLength(16, GridUnitType.Star), new GridLength(16, GridUnitType.Star),
            new GridLength(14, GridUnitType.Star), new GridLength(24, GridUnitType.Star), new GridLength(16, GridUnitType.Star),
        ];
        var past = new StackPanel();
        past.Children.Add(new Border
        {
            Child = GridKit.Heads(widths, [GridKit.T("rp.c.date"), GridKit.T("dc.expected"), GridKit.T("dc.counted"), GridKit.T("dc.difference"),
                                           GridKit.T("dc.reason"), GridKit.T("dc.closedBy")], [1, 2, 3]),
            Background = GridKit.B("Band"),
        });
        // Missing history or items gives no rows, leaving only the header band.
        foreach (var r in (_history?["items"]?.AsArray().Select(n => n) ?? Enumerable.Empty<JsonNode?>()))
        {
            var line = GridKit.RowGrid(widths);
            // Takes the first ten characters of closeDate, the yyyy-MM-dd part, so it can be
            // parsed back when the row is clicked; shorter values are kept whole.
            string day = ((string?)r!["closeDate"] ?? "")[..Math.Min(10, ((string?)r["closeDate"] ?? "").Length)];
            long difference = Js.Whole(r["variancePaise"]);
            line.Children.Add(ListPage.Text(InvoiceRules.Dmy(day), 0, 6, null, System.Windows.FontWeights.SemiBold));
            line.Children.Add(ListPage.Text(MedicineRules.Rupees(Js.Whole(r["expectedCashPaise"])), 1, 6, right: true));
            line.Children.Add(ListPage.Text(MedicineRules.Rupees(Js.Whole(r["countedCashPaise"])), 2, 6, right: true));
            line.Children.Add(ListPage.Text(AccountRules.Signed(difference), 3, 6, difference != 0 ? GridKit.Hex("#b3261e") : null, right: true));
            line.Children.Add(ListPage.Text((string?)r["varianceReason"] ?? "—", 4, 6, GridKit.B("Ink2")));
            line.Children.Add(ListPage.Text((string?)r["closedBy"] ?? "—", 5, 6, GridKit.B("Ink2")));
            // Clicking a past close picks that date, which loads its preview with the read-only
            // summary.
            past.Children.Add(GridKit.Line(line, false, InvoiceRules.Dmy(day), () =>
                _date.SelectedDate = DateTime.ParseExact(day, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)));
        }
        _body.Content = past;
    }

    private void RenderSide()
    {
        if (_preview is null) return;
        string stamp = InvoiceRules.Dmy((string?)_preview["date"] ?? "");
        var closed = _preview["closed"];
        // For a closed day the form references are cleared, so Recount stops writing to controls
        // that are no longer shown.
        if (closed is not null)
        {
            _reason = null;
            _close = null;
            _closeLabel = null;
            var rows = new List<UIElement>
            {
                Wrap(GridKit.T("dc.closedSays", ("counted", MedicineRules.Rupees(Js.Whole(closed["countedCashPaise"]))),
                    ("expected", MedicineRules.Rupees(Js.Whole(closed["expectedCashPaise"])))))
            };
            // The difference line appears only for a nonzero variance, and the handover line only
            // when the close stored a kept amount.
            if (Js.Whole(closed["variancePaise"]) != 0)
                rows.Add(Wrap(GridKit.T("dc.closedDiff", ("amount", AccountRules.Signed(Js.Whole(closed["variancePaise"]))),
                    ("why", (string?)closed["varianceReason"] ?? "")), GridKit.Hex("#b3261e")));
            if (closed["keptCashPaise"] is not null)
                rows.Add(Wrap(GridKit.T("dc.closedKept", ("kept", MedicineRules.Rupees(Js.Whole(closed["keptCashPaise"]))),
                    ("to", GridKit.T("dc.to." + (string?)closed["handoverTo"])))));
            _side.Content = AccKit.Pane(GridKit.T("dc.closedTitle", ("date", stamp)), [.. rows]);
            return;
        }
        // The form is rebuilt on every RenderSide, so anything typed into these boxes is lost on
        // each Load, for example after a date change or a save.
        _reason = AccKit.Box(GridKit.T("dc.reasonNeeded"), 300);
        var outBox = AccKit.Box(GridKit.T("dc.takenOut"), 14, true);
        var to = AccKit.Combo(GridKit.T("dc.handoverTo"),
            AccountRules.HandoverTo.Select(h => (h, GridKit.T("dc.to." + h))), "owner");
        var handNote = AccKit.Box(GridKit.T("dc.handoverNote"));
        var kept = GridKit.Words("", 12, GridKit.B("Ink2"));
        // Kept cash is counted cash minus the amount taken out, never below zero. Example: ₹1,500
        // counted and ₹2,000 taken out shows ₹0 kept, and Save rejects that taken-out amount.
        void ShowKept()
        {
            long takenOut = AccountRules.PaiseOfText(outBox.Text.Trim().Length == 0 ? "0" : outBox.Text) ?? 0;
            kept.Text = GridKit.T("dc.keptWords", ("amount", MedicineRules.Rupees(Math.Max(0, Counted() - takenOut))));
        }
        outBox.TextChanged += (_, _) => ShowKept();
        ShowKept();
        // What the payment app says came in by UPI, card and bank, entered to be checked
        // against what the day's bills recorded.
        var checks = AccountRules.Modes.Where(m => m is "upi" or "card" or "bank")
                                       .ToDictionary(m => m, m => AccKit.Box(AccountRules.ModeWord(m) + ": " + GridKit.T("dc.appSays"), 14, true));
        var note = AccKit.Box(GridKit.T("ex.note"), 300);

        var problem = AccKit.Problem();
        // Checks run in order, and each failure shows one message and stops: taken-out text must
        // parse and lie between 0 and the counted total; a nonzero difference needs a reason of at
        // least three characters; a typed first opening must parse.
        async void Save()
        {
            AccKit.Say(problem, null);
            long now = Counted();
            long difference = now - ExpectedCash();
            long? takenOut = AccountRules.PaiseOfText(outBox.Text.Trim().Length == 0 ? "0" : outBox.Text);
            if (takenOut is null || takenOut < 0 || takenOut > now) { AccKit.Say(problem, GridKit.T("dc.err.out")); return; }
            if (difference != 0 && _reason.Text.Trim().Length < 3) { AccKit.Say(problem, GridKit.T("dc.err.reason")); return; }
            bool opening = (bool?)_preview["firstClose"] == true && _opening.Text.Trim().Length > 0;
            if (opening && AccountRules.PaiseOfText(_opening.Text) is null) { AccKit.Say(problem, GridKit.T("dc.err.opening")); return; }
            // The button is disabled while posting. The finally block re-enables whatever _close
            // refers to then; after the reload that is the rebuilt button, or nothing once the day
            // shows as closed.
            _close!.IsEnabled = false;
            try
            {
                // Each Save call makes a fresh key, used both as the path segment and as the third
                // argument to Post.
                string key = Guid.NewGuid().ToString();
                var notes = new JsonObject();
                foreach (var (n, b) in _notes)
                    if (int.TryParse(b.Text.Trim(), out int c) && c > 0) notes[n.ToString(System.Globalization.CultureInfo.InvariantCulture)] = c;
                var body = new JsonObject
                {
                    ["branchId"] = _branch, ["closeDate"] = (string?)_preview["date"], ["countedCashPaise"] = now,
                    ["denominations"] = new JsonObject { ["notes"] = notes, ["coinsPaise"] =
                        AccountRules.PaiseOfText(_coins.Text.Trim().Length == 0 ? "0" : _coins.Text) ?? 0 },
                };
                // The opening is sent only when the typed first opening is in use, the same rule
                // Opening() applies.
                if (opening) body["openingCashPaise"] = AccountRules.PaiseOfText(_opening.Text);
                if (difference != 0) body["varianceReason"] = _reason.Text.Trim();
                if (takenOut > 0)
                {
                    // Kept cash and handover details are sent only when something was taken out.
                    // Example: ₹1,500 counted, ₹1,000 taken out gives 50000 kept paise.
                    body["keptCashPaise"] = now - takenOut;
                    body["handoverTo"] = AccKit.Picked(to);
                    if (handNote.Text.Trim().Length > 0) body["handoverNote"] = handNote.Text.Trim();
                }
                var checkNode = new JsonObject();
                foreach (var (m, b) in checks)
                    if (b.Text.Trim().Length > 0) checkNode[m] = AccountRules.PaiseOfText(b.Text) ?? 0;
                if (checkNode.Count > 0) body["checks"] = checkNode;
                if (note.Text.Trim().Length > 0) body["note"] = note.Text.Trim();
                await _api.Post("/day-close/" + key, body, key);
                // After the success message, Load fetches the preview again, which now carries the
                // close, so the side pane switches to the summary.
                ListPage.Say(_said, GridKit.T("dc.done", ("date", InvoiceRules.Dmy((string?)_preview["date"] ?? "")), ("counted", MedicineRules.Rupees(now))));
                await Load();
            }
            catch (Exception x) when (AccKit.Expected(x)) { AccKit.Say(problem, AccKit.Refusal(x)); }
            finally { if (_close is not null) _close.IsEnabled = true; }
        }
        _close = AccKit.Wide(GridKit.Primary("Icon.IndianRupee", GridKit.T("dc.close", ("amount", MedicineRules.Rupees(Counted()))), Save));
        // The button starts disabled when the preview reports a later closed day.
        _close.IsEnabled = _preview["laterClosed"] == null;
        // The button's text block is kept so Recount can change its amount without rebuilding the
        // button.
        _closeLabel = Label(_close);

        var fields = new List<UIElement>();
        string? laterClosed = (string?)_preview["laterClosed"];
        if (laterClosed is not null)
            fields.Add(Wrap(GridKit.T("dc.laterClosed", ("date", InvoiceRules.Dmy(laterClosed))), GridKit.Hex("#b3261e")));
        if ((bool?)_preview["firstClose"] == true)
            fields.Add(AccKit.Field(GridKit.T("dc.firstOpening"), AccKit.Detach(_opening)));
        // The reason field is always added; Recount then shows or hides it depending on the
        // difference.
        fields.Add(AccKit.Field(GridKit.T("dc.reasonNeeded"), _reason));
        fields.Add(AccKit.Two(AccKit.Field(GridKit.T("dc.takenOut"), outBox), AccKit.Field(GridKit.T("dc.handoverTo"), to)));
        fields.Add(AccKit.Field(GridKit.T("dc.handoverNote"), handNote));
        fields.Add(kept);
        var checksHead = GridKit.Words(GridKit.T("dc.checks"), 12.5, GridKit.B("Ink"), System.Windows.FontWeights.SemiBold);
        checksHead.Margin = new Thickness(0, 8, 0, 2);
        fields.Add(checksHead);
        var checkCols = new FieldRow();
        // Each check field's label shows the amount the day's bills recorded for that mode, to
        // compare with what is typed.
        foreach (var (m, b) in checks) checkCols.Add(AccKit.Field(AccountRules.ModeWord(m) + " · " + MedicineRules.Rupees(Js.Whole(_preview["summary"]?["receivedByMode"]?[m])), b));
        fields.Add(checkCols.Grid);
        fields.Add(AccKit.Field(GridKit.T("ex.note"), note));
        fields.Add(problem);
        fields.Add(_close);
        fields.Add(Wrap(GridKit.T("dc.final")));
        _side.Content = AccKit.Pane(GridKit.T("dc.closeTitle", ("date", stamp)), [.. fields]);
    }

    /// <summary>
    /// Places fields left to right in equal star columns with 6-pixel gaps. Example: three adds
    /// give columns star, 6, star, 6, star, holding the fields in columns 0, 2 and 4.
    /// </summary>
    private sealed class FieldRow
    {
        public Grid Grid { get; } = new();
        public void Add(FrameworkElement f)
        {
            if (Grid.ColumnDefinitions.Count > 0) Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            Grid.ColumnDefinitions.Add(new ColumnDefinition());
            Grid.SetColumn(f, Grid.ColumnDefinitions.Count - 1);
            Grid.Children.Add(f);
        }
    }

    /// <summary>
    /// Searches the logical tree depth first and returns the first TextBlock found, or null if
    /// there is none.
    /// </summary>
    private static TextBlock? Label(DependencyObject root)
    {
        foreach (var c in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            if (c is TextBlock t) return t;
            var inner = Label(c);
            if (inner is not null) return inner;
        }
        return null;
    }

    /// <summary>
    /// Builds wrapping side-pane text in Ink2 unless another tone is given, with a 6-pixel gap
    /// below.
    /// </summary>
    private static TextBlock Wrap(string s, Brush? tone = null)
    {
        var text = GridKit.Words(s, 12.5, tone ?? GridKit.B("Ink2"));
        text.TextWrapping = TextWrapping.Wrap;
        text.Margin = new Thickness(0, 0, 0, 6);
        return text;
    }
}
