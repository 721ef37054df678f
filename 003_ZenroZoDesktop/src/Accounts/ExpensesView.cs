/*
 * A WPF screen that lists expenses for one site over a chosen period and head, with a side form to
 * add an entry and a per-row cancel. When the view loads it reads the first branch id, then Load
 * fetches entries from "/expenses" into _items and calls Render. Render rebuilds the header stats,
 * tabs, rows, totals and footer from the search-filtered list. Changing a filter fetches again,
 * while typing in search only re-renders locally after a pause. Save and Cancel post to the server
 * and, on success, call Load again; Save does nothing until the branch id is known.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.Json.Nodes;
using ZenroZo.Application;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Reports;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Accounts;

/// Day spending — the head, how much, how it was paid. Saved → say + clear.
/// A live entry can be cancelled with a reason. One form of work per screen.
public sealed class ExpensesView : UserControl
{
    readonly ShellView _shell;
    readonly ShopServer _api;
    /// <summary>
    /// Debounce for search: each keystroke restarts the timer, so Render runs once, 200 ms after
    /// the last change.
    /// </summary>
    readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(200) };
    readonly TextBox _search = new();
    readonly HeadBar _header = new();
    /// <summary>
    /// _said carries success messages; _tabs and _heads hold the tab strip and column headers that
    /// Render replaces on every pass.
    /// </summary>
    readonly ContentControl _said = new() { Focusable = false }, _tabs = new() { Focusable = false }, _heads = new() { Focusable = false };
    readonly StackPanel _rows = new();
    readonly ContentControl _foot = new() { Focusable = false };
    readonly ComboBox _headFilter, _period, _head, _mode;
    readonly DatePicker _date;
    readonly TextBox _amount = AccKit.Box(GridKit.T("ex.amount"), 14, money: true), _paidTo = AccKit.Box(GridKit.T("ex.paidTo"), 80), _note = AccKit.Box(GridKit.T("ex.note"), 300);
    readonly TextBlock _problem = AccKit.Problem();
    readonly Button _save;
    /// <summary>
    /// Null means no load has finished yet or the last one failed. In that case the stats show no
    /// values and the "none" message is held back.
    /// </summary>
    List<JsonNode>? _items;
    /// <summary>
    /// Each Load takes the next number and drops its result if another Load started meanwhile. This
    /// stops a slow, older reply from overwriting a newer one.
    /// </summary>
    int _loadSeq;
    /// <summary>
    /// Either "list" or "heads". It is set from the tab strip and kept across renders and reloads.
    /// </summary>
    string _tab = "list";
    /// The one site — fetched on Loaded.
    string? _branchId;

    public ExpensesView(ShellView shell)
    {
        _shell = shell; _api = shell.Api;
        // The empty key stands for all heads. With it, Load sends a null category.
        _headFilter = AccKit.Combo(GridKit.T("ex.allHeads"), [("", GridKit.T("ex.allHeads")), .. AccountRules.Heads.Select(h => (h, AccountRules.HeadWord(h)))], "");
        _period = AccKit.Combo(GridKit.T("bh.period"), [.. ReportRules.Periods.Select(p => (p, GridKit.T("rp.p." + p)))], "thisMonth");
        _date = AccKit.Date(GridKit.T("rp.c.date"), ListPage.Today());
        _head = AccKit.Combo(GridKit.T("ex.head"), [.. AccountRules.Heads.Select(h => (h, AccountRules.HeadWord(h)))], "rent");
        _mode = AccKit.Combo(GridKit.T("rp.c.mode"), [.. AccountRules.Modes.Select(m => (m, AccountRules.ModeWord(m)))], "cash");
        // The button discards the task. Save catches expected failures itself and shows them in
        // _problem.
        _save = AccKit.Wide(GridKit.Primary("Icon.IndianRupee", GridKit.T("ex.save"), () => _ = Save()));
        Content = Build();
        // Stopping first makes the tick fire once per pause rather than every 200 ms.
        _typing.Tick += (_, _) => { _typing.Stop(); Render(); };
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        // Filter changes fetch from the server, while search only narrows what is already loaded.
        _headFilter.SelectionChanged += async (_, _) => await Load();
        _period.SelectionChanged += async (_, _) => await Load();
        // The form's Enter saves.
        foreach (var box in new[] { _amount, _paidTo, _note })
            box.PreviewKeyDown += async (_, e) => { if (e.Key != System.Windows.Input.Key.Enter) return; e.Handled = true; await Save(); };
        Loaded += async (_, _) =>
        {
            // Takes the id of the first entry under "branches" from the root call. On an expected
            // failure it stays null, and Save then returns without a message.
            try { _branchId = (string?)(await _api.Get(""))["branches"]?[0]?["id"]; } catch (Exception e) when (AccKit.Expected(e)) { _branchId = null; }
            await Load();
        };
        // Stops a pending tick from rendering into a view that is no longer shown.
        Unloaded += (_, _) => _typing.Stop();
    }

    UIElement Build()
    {
        // Without this permission the screen is only a notice card; no list, filters or form are
        // placed.
        if (_shell.Info?.Can("expense.manage") != true) return GridKit.Card(GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")), new(14));
        // Resets the search text and puts both filters back to their defaults, "" and "thisMonth".
        var clear = GridKit.Outline("Icon.RotateCcw", GridKit.T("ct.clear"), () =>
        {
            _search.Text = ""; AccKit.Pick(_headFilter, ""); AccKit.Pick(_period, "thisMonth");
        }, 26);
        // Runs before any data arrives, so the stats start out blank because _items is null.
        RenderHeader();
        var list = GridKit.ListCard(_tabs, _heads, _rows, _foot);
        var form = AccKit.Pane(GridKit.T("ex.add"),
            AccKit.Two(AccKit.Field(GridKit.T("rp.c.date"), _date), AccKit.Field(GridKit.T("ex.head"), _head)),
            AccKit.Field(GridKit.T("ex.amount"), _amount),
            AccKit.Field(GridKit.T("rp.c.mode"), _mode),
            AccKit.Field(GridKit.T("ex.paidTo"), _paidTo),
            AccKit.Field(GridKit.T("ex.note"), _note),
            _problem, _save);
        // Filter widths follow a 3:1:1:auto ratio.
        return ListPage.Screen(_header,
            // 3:1:1:auto — "All heads" would clip in a narrower column.
            ListPage.Filters((GridKit.SearchBox(_search, GridKit.T("ex.search")), new(3, GridUnitType.Star)), (_headFilter, new(1, GridUnitType.Star)), (_period, new(1, GridUnitType.Star)), (clear, GridLength.Auto)),
            _said, ListPage.Body(list, form, sideWidth: 300));
    }

    /// <summary>
    /// Keeps an entry when the trimmed search occurs, ignoring case, in its paid-to, note, head
    /// word or mode word. For example, "shop" matches a note "shop rent". An empty search keeps
    /// every entry, and a null _items gives an empty list.
    /// </summary>
    List<JsonNode> Shown()
    {
        string want = _search.Text.Trim();
        return _items?.Where(e => want.Length == 0 || new[] { (string?)e["paidTo"], (string?)e["note"], AccountRules.HeadWord((string?)e["category"]), AccountRules.ModeWord((string?)e["mode"]) }.Any(x => (x ?? "").Contains(want, StringComparison.OrdinalIgnoreCase))).ToList() ?? new();
    }

    // Cancelled rows stay listed (the number and its reason stay) but leave the rupee total.
    static bool Live(JsonNode e) => (string?)e["status"] == "final";

    void RenderHeader()
    {
        _header.Clear();
        _header.AddLeft(GridKit.Words(GridKit.T("ac.expenses"), 15, GridKit.B("Ink"), FontWeights.Bold));
        // Stats count only entries that pass the search and are final. For example, final entries
        // of 50000 paise by cash and 20000 paise by another mode give 2 entries, 70000 paise spent
        // and 50000 paise cash.
        var shown = Shown().Where(Live).ToList();
        var stats = GridKit.Stats([
            GridKit.Stat("Icon.Receipt", GridKit.T("ex.entries"), _items is null ? null : GridKit.Count(shown.Count)),
            GridKit.Stat("Icon.IndianRupee", GridKit.T("ex.spent"), _items is null ? null : MedicineRules.Rupees(shown.Sum(e => Js.Whole(e["amountPaise"])))),
            GridKit.Stat("Icon.Wallet", GridKit.T("ex.cash"), _items is null ? null : MedicineRules.Rupees(shown.Where(e => (string?)e["mode"] == "cash").Sum(e => Js.Whole(e["amountPaise"])))),
        ]);
        stats.VerticalAlignment = VerticalAlignment.Center;
        _header.SetStats(stats, stats.Children.Count);
    }

    async Task Load()
    {
        // The period key is turned into a from/to day pair relative to today. The footer in Render
        // repeats this same calculation.
        var (from, to) = ReportRules.Dates(AccKit.Picked(_period), ListPage.Today());
        // For example, two quick filter changes give seq 5 and 6. If the reply for 5 arrives last,
        // it finds _loadSeq at 6 and is dropped.
        int seq = ++_loadSeq;
        List<JsonNode>? items;
        try
        {
            string head = AccKit.Picked(_headFilter);
            // The category is null when all heads are picked. At most 200 entries come back, so
            // totals cover only what was returned.
            items = ListPage.Items(await _api.Get("/expenses",
                ("from", from), ("to", to), ("category", head.Length > 0 ? head : null), ("limit", "200")));
        }
        catch (Exception e) when (AccKit.Expected(e)) { items = null; }
        if (seq != _loadSeq) return;
        _items = items;
        Render();
    }

    void Render()
    {
        RenderHeader();
        // Clicking a tab sets _tab and re-renders from the loaded items without fetching again.
        _tabs.Content = GridKit.Tabs([("list", "ex.t.list"), ("heads", "ex.t.heads")], _tab, null, k => { _tab = k; Render(); });
        _rows.Children.Clear();
        var shown = Shown();
        var live = shown.Where(Live).ToList();
        long total = live.Sum(e => Js.Whole(e["amountPaise"]));
        if (_tab == "list")
        {
            // There are nine columns; the last, unlabelled one holds the cancel button. Only the
            // amount header, index 7, is right-aligned.
            var cols = new GridLength[] { new(32), new(86), new(15, GridUnitType.Star), new(17, GridUnitType.Star), new(66), new(22, GridUnitType.Star), new(12, GridUnitType.Star), new(104), new(34) };
            _heads.Content = GridKit.Heads(cols, ["#", GridKit.T("rp.c.date"), GridKit.T("ex.head"), GridKit.T("ex.paidTo"), GridKit.T("rp.c.mode"), GridKit.T("ex.note"), GridKit.T("ex.by"), GridKit.T("rp.c.amount"), ""], right: [7]);
            for (int i = 0; i < shown.Count; i++)
            {
                var e = shown[i];
                // Any status other than "final", including a missing one, counts as cancelled: the
                // row is muted, struck through and left out of totals.
                bool dead = !Live(e);
                var g = GridKit.RowGrid(cols);
                var muted = dead ? GridKit.B("Ink3") : null;
                // For a cancelled row, the note column shows the cancel word and the reason
                // instead of the note.
                var vals = new[] { (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), Bills.InvoiceRules.Dmy((string?)e["expenseDate"] ?? ""), AccountRules.HeadWord((string?)e["category"]), (string?)e["paidTo"] ?? "—", AccountRules.ModeWord((string?)e["mode"]), dead ? GridKit.T("ex.cancelledWord") + ": " + (string?)e["cancelReason"] : (string?)e["note"] ?? "—", (string?)e["createdBy"] ?? "—", MedicineRules.Rupees(Js.Whole(e["amountPaise"])) };
                for (int c = 0; c < vals.Length; c++)
                {
                    // The row number always uses Ink2. Head and amount are bold only on live rows,
                    // and columns 5 and 7 are right-aligned.
                    var t = ListPage.Text(vals[c], c, cols.Length, c == 0 ? GridKit.B("Ink2") : muted, (c == 2 || c == 7) && !dead ? FontWeights.SemiBold : null, right: c == 7 || c == 5);
                    // Every cell except the note/reason column is struck through, so the reason
                    // stays readable.
                    if (dead && c != 5) if (t.Child is TextBlock tb) tb.TextDecorations = TextDecorations.Strikethrough;
                    g.Children.Add(t);
                }
                // Only a live one can be cancelled.
                if (!dead)
                {
                    var x = e;
                    // The cancel button goes in column 8. Its label names the head so each row's
                    // button can be told apart.
                    g.Children.Add(GridKit.Cell(GridKit.Press(new ZenroZo.Desktop.Ui.Icon { Data = GridKit.Shape("Icon.Ban"), Size = 14, Foreground = GridKit.B("Ink2") },
                        Brushes.Transparent, null, () => _ = Cancel(x), 24, new(4, 0, 4, 0), GridKit.T("ex.cancel") + ": " + AccountRules.HeadWord((string?)e["category"])), 8, 30, cols.Length, 2));
                }
                _rows.Children.Add(new Border { Child = g, BorderBrush = GridKit.GridLine, BorderThickness = new(0, 0, 0, 1) });
            }
            // The total row shows the live sum under the amount column and is added only when at
            // least one live entry is shown.
            if (live.Count > 0)
                _rows.Children.Add(TotalRow(cols, 7, GridKit.Count(live.Count), MedicineRules.Rupees(total)));
        }
        else
        {
            var cols = new GridLength[] { new(32), new(50, GridUnitType.Star), new(20, GridUnitType.Star), new(120) };
            _heads.Content = GridKit.Heads(cols, ["#", GridKit.T("ex.head"), GridKit.T("ex.entries"), GridKit.T("rp.c.amount")], right: [2, 3]);
            // Groups live entries by category, with a missing one grouped under "", and sums each
            // group. Groups are ordered by amount, largest first. For example, rent 90000 and
            // other 10000 put rent first.
            var buckets = live.GroupBy(e => (string?)e["category"] ?? "").Select(g => (g.Key, Count: g.Count(), Amount: g.Sum(e => Js.Whole(e["amountPaise"])))).OrderByDescending(h => h.Amount).ToList();
            for (int i = 0; i < buckets.Count; i++)
            {
                var (head, count, amount) = buckets[i];
                var g = GridKit.RowGrid(cols);
                g.Children.Add(ListPage.Text((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), 0, cols.Length, GridKit.B("Ink2")));
                g.Children.Add(ListPage.Text(AccountRules.HeadWord(head), 1, cols.Length, null, FontWeights.SemiBold));
                g.Children.Add(ListPage.Text(count.ToString(System.Globalization.CultureInfo.InvariantCulture), 2, cols.Length, null, null, right: true));
                g.Children.Add(ListPage.Text(MedicineRules.Rupees(amount), 3, cols.Length, null, FontWeights.SemiBold, right: true));
                _rows.Children.Add(new Border { Child = g, BorderBrush = GridKit.GridLine, BorderThickness = new(0, 0, 0, 1) });
            }
            // Here the total row also shows the live count, under the entries column at index 2.
            if (buckets.Count > 0)
                _rows.Children.Add(TotalRow(cols, 3, live.Count.ToString(System.Globalization.CultureInfo.InvariantCulture), MedicineRules.Rupees(total), countAt: 2));
        }
        // The empty message appears only after a successful load, and it names the search text
        // when there is one.
        if (_items is not null && shown.Count == 0)
            _rows.Children.Add(GridKit.Empty(_search.Text.Trim().Length > 0 ? GridKit.T("rp.noneSearch", ("q", _search.Text.Trim())) : GridKit.T("ex.none")));
        var (from, to) = ReportRules.Dates(AccKit.Picked(_period), ListPage.Today());
        _foot.Content = GridKit.Words(Bills.InvoiceRules.Dmy(from) + " – " + Bills.InvoiceRules.Dmy(to), 12.5, GridKit.B("Ink2"));
    }

    /// <summary>
    /// Places the "total" label in column 1, the money at moneyAt, and the count only when countAt
    /// is 0 or more.
    /// </summary>
    static Border TotalRow(GridLength[] cols, int moneyAt, string count, string money, int countAt = -1)
    {
        var g = GridKit.RowGrid(cols);
        g.Children.Add(ListPage.Text(GridKit.T("rp.total"), 1, cols.Length, null, FontWeights.SemiBold));
        if (countAt >= 0) g.Children.Add(ListPage.Text(count, countAt, cols.Length, null, FontWeights.SemiBold, right: true));
        g.Children.Add(ListPage.Text(money, moneyAt, cols.Length, null, FontWeights.SemiBold, right: true));
        return new Border { Child = g, Background = GridKit.B("Band"), BorderBrush = GridKit.B("Line"), BorderThickness = new(0, 1, 0, 1) };
    }

    async Task Cancel(JsonNode e)
    {
        string what = AccountRules.HeadWord((string?)e["category"]) + " " + MedicineRules.Rupees(Js.Whole(e["amountPaise"]));
        // A dismissed prompt, or a reason shorter than 3 characters after trimming, ends the
        // cancel with no message.
        string? why = AccKit.AskText(GridKit.T("ex.cancelWhy", ("what", what)))?.Trim();
        if (why is null || why.Length < 3) return;
        try
        {
            // Each attempt passes a new Guid as the third argument.
            await _api.Post("/expenses/" + (string?)e["id"] + "/cancel",
                new JsonObject { ["reason"] = why }, Guid.NewGuid().ToString());
            // Shows the confirmation, then reloads so the row comes back struck through and the
            // totals drop.
            ListPage.Say(_said, GridKit.T("ex.cancelled", ("what", AccountRules.HeadWord((string?)e["category"])), ("amount", MedicineRules.Rupees(Js.Whole(e["amountPaise"])))));
            await Load();
        }
        catch (Exception ex) when (AccKit.Expected(ex)) { MessageBox.Show(AccKit.Refusal(ex), GridKit.T("ac.expenses")); }
    }

    /// One expense. The date cannot be in the future — the field catches it before sending.
    async Task Save()
    {
        // Clears any earlier problem before checking the form again.
        AccKit.Say(_problem, null);
        // A null result from parsing, zero or a negative amount are all refused with the amount
        // message.
        long? paise = AccountRules.PaiseOfText(_amount.Text);
        string head = AccKit.Picked(_head);
        if (paise is null || paise <= 0) { AccKit.Say(_problem, GridKit.T("ex.err.amount")); return; }
        // The "other" head needs a note that is not blank.
        if (head == "other" && _note.Text.Trim().Length == 0) { AccKit.Say(_problem, GridKit.T("ex.err.note")); return; }
        // Day strings are compared ordinally, so any picked day that sorts after today's string is
        // refused.
        if (string.CompareOrdinal(AccKit.Day(_date), ListPage.Today()) > 0) { AccKit.Say(_problem, GridKit.T("ex.err.future")); return; }
        // With no branch id, or a save already under way, it returns silently. The disabled button
        // stops a second Enter from posting twice.
        if (_branchId is null || !_save.IsEnabled) return;
        _save.IsEnabled = false;
        try
        {
            // One Guid serves as both the id in the path and the third argument to Post.
            var id = Guid.NewGuid().ToString();
            var item = new JsonObject { ["branchId"] = _branchId, ["expenseDate"] = AccKit.Day(_date),
                ["category"] = head, ["amountPaise"] = paise, ["mode"] = AccKit.Picked(_mode) };
            // Blank paid-to and note fields are left out of the body instead of sent empty.
            if (_paidTo.Text.Trim().Length > 0) item["paidTo"] = _paidTo.Text.Trim();
            if (_note.Text.Trim().Length > 0) item["note"] = _note.Text.Trim();
            await _api.Post("/expenses/" + id, item, id);
            ListPage.Say(_said, GridKit.T("ex.saved", ("what", AccountRules.HeadWord(head)), ("amount", MedicineRules.Rupees(paise.Value)), ("mode", AccountRules.ModeWord(AccKit.Picked(_mode)))));
            // Only amount, paid-to and note are cleared. Date, head and mode stay for the next
            // entry.
            _amount.Text = _paidTo.Text = _note.Text = "";
            _amount.Focus();
            await Load();
        }
        catch (Exception e) when (AccKit.Expected(e)) { AccKit.Say(_problem, AccKit.Refusal(e)); }
        finally { _save.IsEnabled = true; }
    }
}
