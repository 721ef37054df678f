/*
 * Shows cash drawers and bank accounts with their balances, a list of cash and bank entries, and a
 * side panel that holds an account's book, a new-entry form or a new-account form. Load fetches
 * the overview from /bank-accounts and, when the Entries tab is open, the entries from
 * /bank-entries, then rebuilds the header figures and the list. The state they share is _overview,
 * _entries (null means "fetch again"), _tab and _book, the account whose book is open; that
 * account's row is highlighted and its book reopens on reload. The "bank.view" permission gates
 * the whole screen and "bank.manage" gates every button and form that changes data.
 */
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Reports;
using ZenroZo.Desktop.Shell;
using ZenroZo.Application;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenroZo.Desktop.Accounts;

/// <summary>
/// Cash &amp; Bank, inside Accounts. Accounts tab = cash drawers and every account with its balance;
/// Entries tab = every cash and bank entry. The side panel shows one account's book with running balances.
/// </summary>
public sealed class CashBankView : UserControl
{
    private readonly ShellView _shell;
    private readonly ShopServer _api;
    private readonly HeadBar _header = new();
    private readonly ContentControl _said = new() { Focusable = false };
    private readonly ContentControl _tabs = new() { Focusable = false };
    private readonly ContentControl _heads = new() { Focusable = false };
    private readonly StackPanel _rows = new();
    private readonly ContentControl _foot = new() { Focusable = false };
    private readonly ContentControl _side = new() { Focusable = false };

    private JsonNode? _overview;
    private List<JsonNode>? _entries;
    private string _tab = "accounts";    // "accounts" | "entries"
    private string? _book;               // account being inspected in the side panel

    /// <summary>
    /// Build runs before the first Load, so the header first shows its three figures empty and
    /// fills them once the overview arrives.
    /// </summary>
    public CashBankView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        Content = Build();
        Loaded += async (_, _) => await Load();
    }

    /// <summary>
    /// Read again on each use, so a change in the shell's permissions shows up at the next render;
    /// a missing Info counts as no permission.
    /// </summary>
    private bool Manage => _shell.Info?.Can("bank.manage") ?? false;

    private UIElement Build()
    {
        // Comparing with "!= true" makes a null Info or a false result both fall through to the
        // no-access card.
        if (_shell.Info?.Can("bank.view") != true)
        {
            return GridKit.Card(GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")), new(14));
        }

        RenderHeader();
        return ListPage.Screen(_header, _said,
            ListPage.Body(GridKit.ListCard(_tabs, _heads, _rows, _foot), _side));
    }

    /// <summary>
    /// Reads key k from the node, turns it into a whole number with Js.Whole and formats it with
    /// MedicineRules.Rupees; every key passed here ends in "Paise".
    /// </summary>
    private static string? Money(JsonNode? n, string k) => MedicineRules.Rupees(Js.Whole(n?[k]));

    private void RenderHeader()
    {
        _header.Clear();
        _header.AddLeft(GridKit.Words(GridKit.T("ac.banks"), 15, GridKit.B("Ink"), FontWeights.Bold));
        if (Manage)
        {
            _header.AddRight(GridKit.Primary("Icon.Plus", GridKit.T("cb.newEntry"), () => ShowEntry()));
            _header.AddRight(GridKit.Outline("Icon.Plus", GridKit.T("cb.addAccount"), ShowAccount));
        }
        // Before the overview has loaded, t is null, so each stat gets a null value rather than a
        // figure.
        var t = _overview?["totals"];
        var stats = GridKit.Stats([
            GridKit.Stat("Icon.Wallet", GridKit.T("cb.cash"), t is null ? null : Money(t, "cashPaise")),
            GridKit.Stat("Icon.Landmark", GridKit.T("cb.bank"), t is null ? null : Money(t, "bankPaise")),
            GridKit.Stat("Icon.Building2", GridKit.T("cb.all"), t is null ? null : Money(t, "allPaise"))]);
        stats.VerticalAlignment = VerticalAlignment.Center;
        _header.SetStats(stats, stats.Children.Count);
    }

    /// <summary>
    /// Parsed again from _overview on every access; a missing overview or a missing "accounts"
    /// array gives an empty list.
    /// </summary>
    private List<JsonNode> Accounts => _overview?["accounts"]?.AsArray().Select(n => n!).ToList() ?? [];

    /// <summary>
    /// Cash-in-hand drawers from the overview, listed above the accounts.
    /// </summary>
    private List<JsonNode> Drawers => _overview?["cash"]?.AsArray().Select(n => n!).ToList() ?? [];

    /// <summary>
    /// On an expected failure only the list area shows the error; the header, tabs and side panel
    /// keep whatever they showed before.
    /// </summary>
    private async Task Load()
    {
        try
        {
            // Overview for figures and account names; entries only for the tab being looked at.
            _overview = await _api.Get("/bank-accounts");
            // The entries are refetched only when their tab is open; otherwise a null _entries
            // stays null until the tab is opened.
            if (_tab == "entries")
            {
                _entries = ListPage.Items(await _api.Get("/bank-entries"));
            }
        }
        catch (Exception ex) when (AccKit.Expected(ex))
        {
            _rows.Children.Clear();
            _rows.Children.Add(new Border { Padding = new(14), Child = GridKit.Words(GridKit.T("rp.failed"), 13, GridKit.Hex("#b3261e")) });
            return;
        }
        RenderHeader();
        Render();
        // The side panel is filled only when it is empty: on the first load, or after ShowAccount
        // clears it on save. An open form or book is left in place, so a new entry's form stays
        // open after saving.
        if (_side.Content is null)
        {
            if (_book is not null)
            {
                ShowBook(_book);
            }
            else
            {
                ShowEntry();
            }
        }
    }

    private void Render()
    {
        // The first switch to Entries fetches the list once; if that fails, _entries becomes an
        // empty list, so the tab shows the empty state and does not fetch again until Load sets it
        // to null.
        _tabs.Content = GridKit.Tabs([("accounts", "cb.t.accounts"), ("entries", "cb.t.entries")], _tab,
            null, async k =>
            {
                _tab = k;
                if (k == "entries" && _entries is null)
                {
                    try { _entries = ListPage.Items(await _api.Get("/bank-entries")); }
                    catch (Exception ex) when (AccKit.Expected(ex)) { _entries = []; }
                }
                Render();
            });
        _rows.Children.Clear();

        if (_tab == "accounts")
        {
            // Six columns: number, name, bank, account number, IFSC and balance. Index 5, the
            // balance, is the one passed in the set to Heads and the one right-aligned in each
            // row.
            GridLength[] acc = [new(32), new(28, GridUnitType.Star), new(20, GridUnitType.Star),
                new(92), new(104), new(120)];
            _heads.Content = GridKit.Heads(acc,
                ["#", GridKit.T("cb.c.name"), GridKit.T("cb.c.bank"), GridKit.T("cb.c.no"), GridKit.T("cb.c.ifsc"),
                    GridKit.T("cb.c.balance")], new() { 5 });
            // One counter runs through drawers and then accounts, so two drawers and three
            // accounts are numbered 1 to 5.
            var r = 0;
            // Cash in hand first, then the accounts.
            foreach (var drawer in Drawers)
            {
                var row = GridKit.RowGrid(acc);
                row.Children.Add(ListPage.Text((++r).ToString(System.Globalization.CultureInfo.InvariantCulture), 0, acc.Length, GridKit.B("Ink2")));
                row.Children.Add(ListPage.Text(
                    GridKit.T("cb.drawer", ("branch", (string?)drawer["name"] ?? "")), 1, acc.Length,
                    GridKit.B("Sales"), FontWeights.SemiBold));
                // Only a value of at least ten characters counts; its first ten are passed to
                // InvoiceRules.Dmy, and a shorter or missing value shows the never-closed text.
                var last = ((string?)drawer["lastCloseDate"]) is { Length: >= 10 } d
                    ? GridKit.T("cb.lastClose", ("date", InvoiceRules.Dmy(d[..10]))) : GridKit.T("cb.neverClosed");
                // A drawer has no bank, number or IFSC, so its last-close text spans those three
                // columns (2 to 4).
                var span = ListPage.Text(last, 2, acc.Length, GridKit.B("Ink2")); Grid.SetColumnSpan(span, 3);
                row.Children.Add(span);
                row.Children.Add(ListPage.Text(Money(drawer, "cashPaise"), 5, acc.Length,
                    null, FontWeights.SemiBold, right: true));
                // Drawer rows are plain borders and cannot be clicked; only account rows below
                // open a book.
                _rows.Children.Add(new Border
                {
                    Child = row, BorderBrush = GridKit.GridLine, BorderThickness = new(0, 0, 0, 1),
                });
            }
            foreach (var a in Accounts)
            {
                var id = (string?)a["id"] ?? "";
                var row = GridKit.RowGrid(acc);
                var name = (string?)a["name"] ?? "";
                // Both suffixes can apply, so a closed default account shows "(default)" and then
                // "(closed)".
                if (((bool?)a["isDefault"]).GetValueOrDefault())
                {
                    name += "  (" + GridKit.T("cb.default") + ")";
                }
                if ((bool?)a["active"] is false)
                {
                    name += "  (" + GridKit.T("cb.closed") + ")";
                }
                var bal = Js.Whole(a["balancePaise"]);
                row.Children.Add(ListPage.Text((++r).ToString(System.Globalization.CultureInfo.InvariantCulture), 0, acc.Length, GridKit.B("Ink2")));
                row.Children.Add(ListPage.Text(name, 1, acc.Length, null, FontWeights.SemiBold));
                row.Children.Add(ListPage.Text((string?)a["bankName"] ?? "—", 2, acc.Length));
                // The number goes through AccountRules.MaskNo rather than being shown as stored.
                row.Children.Add(ListPage.Text(AccountRules.MaskNo((string?)a["accountNo"]), 3, acc.Length));
                row.Children.Add(ListPage.Text((string?)a["ifsc"] ?? "—", 4, acc.Length));
                // A negative balance is shown in red; zero or positive uses the default colour.
                row.Children.Add(ListPage.Text(MedicineRules.Rupees(bal), 5, acc.Length,
                    bal < 0 ? GridKit.Hex("#b3261e") : null, FontWeights.SemiBold, right: true));
                // The row is marked selected when its id matches the open book, and clicking it
                // opens that account's book in the side panel.
                _rows.Children.Add(GridKit.Line(row, _book == id, GridKit.T("cb.c.account") + ": " + (string?)a["name"],
                    () => ShowBook(id)));
            }
            // The empty hint waits for the overview, so it does not flash while loading, and it
            // depends only on accounts: drawers alone still show it.
            if (_overview is not null && Accounts.Count == 0)
            {
                _rows.Children.Add(GridKit.Empty(GridKit.T("cb.noAccounts"), GridKit.T("cb.noAccountsHint")));
            }
            _foot.Content = GridKit.Words(GridKit.T("cb.footAccounts"), 12.5, GridKit.B("Ink2"));
            return;
        }

        // Eight columns: number, date, type, account, reference, note, amount, and a narrow last
        // one for the cancel button.
        GridLength[] move = [new(32), new(86), new(13, GridUnitType.Star), new(24, GridUnitType.Star),
            new(12, GridUnitType.Star), new(27, GridUnitType.Star), new(104), new(34)];
        _heads.Content = GridKit.Heads(move,
            ["#", GridKit.T("rp.c.date"), GridKit.T("rp.c.type"), GridKit.T("cb.c.account"), GridKit.T("cb.c.ref"),
                GridKit.T("ex.note"), GridKit.T("rp.c.amount"), ""], new() { 6 });
        var list = _entries ?? [];
        for (var i = 0; i < list.Count; i++)
        {
            var e = list[i];
            var cancelled = (string?)e["status"] == "cancelled";
            var kind = (string?)e["kind"] ?? "";
            var row = GridKit.RowGrid(move);
            // A transfer shows "from → to", with "—" when the target account is missing; other
            // kinds show just the account.
            var line = kind == "transfer"
                ? (string?)e["account"] + " → " + ((string?)e["toAccount"] ?? "—")
                : (string?)e["account"] ?? "";
            // Cash kinds with a non-empty branch get " · branch" appended.
            if (AccountRules.CashKinds.Contains(kind) && ((string?)e["branch"]) is { Length: > 0 } where)
            {
                line += " · " + where;
            }
            // Cancelled entries are grey, incoming kinds use the Sales brush, transfers the
            // default colour, and any other kind red.
            var tone = cancelled ? GridKit.B("Ink3")
                : AccountRules.InKinds.Contains(kind) ? GridKit.B("Sales")
                : kind == "transfer" ? null : GridKit.Hex("#b3261e");
            // Seven text cells; index 6 is the amount, which the colour, weight and alignment
            // rules below pick out.
            string[] cells = [(i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                InvoiceRules.Dmy((string?)e["entryDate"] ?? ""), AccountRules.KindWord(kind), line,
                (string?)e["reference"] ?? "—", (string?)e["note"] ?? "—",
                MedicineRules.Rupees(Js.Whole(e["amountPaise"]))!];
            for (var c = 0; c < cells.Length; c++)
            {
                // The amount cell takes the tone above, the number cell is always Ink2, and the
                // other cells of a cancelled entry turn grey. Type and amount are semibold, and
                // only the amount is right-aligned.
                var cell = ListPage.Text(cells[c], c, move.Length,
                    c == 6 ? tone : c == 0 ? GridKit.B("Ink2") : cancelled ? GridKit.B("Ink3") : null,
                    c is 2 or 6 ? FontWeights.SemiBold : null, right: c == 6);
                // The strike-through is applied only when the cell's child is a TextBlock.
                if (cancelled && cell.Child is TextBlock text)
                {
                    text.TextDecorations = TextDecorations.Strikethrough;
                }
                row.Children.Add(cell);
            }
            // The cancel button goes in column 7, and only for entries that are not already
            // cancelled, and only for users who can manage.
            if (!cancelled && Manage)
            {
                var entry = e;
                row.Children.Add(GridKit.Cell(GridKit.Press(new Ui.Icon
                {
                    Data = GridKit.Shape("Icon.Ban"), Size = 14, Foreground = GridKit.B("Ink2"),
                }, Brushes.Transparent, null, () => Cancel(entry), 24, new Thickness(4, 0, 4, 0),
                    GridKit.T("ex.cancel") + ": " + AccountRules.KindWord(kind)), 7, 30,
                    move.Length, 2));
            }
            _rows.Children.Add(new Border
            {
                Child = row, BorderBrush = GridKit.GridLine, BorderThickness = new(0, 0, 0, 1),
            });
        }
        if (list.Count == 0)
        {
            _rows.Children.Add(GridKit.Empty(GridKit.T("cb.noEntries"), null));
        }
        _foot.Content = GridKit.Words(GridKit.T("cb.footEntries"), 12.5, GridKit.B("Ink2"));
    }

    /// <summary>
    /// Cancels one entry after asking for a reason; then it drops the cached entries and reloads
    /// everything.
    /// </summary>
    private async Task Cancel(JsonNode e)
    {
        var what = AccountRules.KindWord((string?)e["kind"]) + " " + MedicineRules.Rupees(Js.Whole(e["amountPaise"]));
        var reason = AccKit.AskText(GridKit.T("cb.cancelWhy", ("what", what)))?.Trim();
        // A dismissed prompt or a reason shorter than three characters after trimming stops here
        // without a message.
        if (reason is null || reason.Length < 3)
        {
            return;
        }
        try
        {
            // Each attempt sends a fresh GUID as the call's third argument.
            await _api.Post("/bank-entries/" + (string)e["id"] + "/cancel", new JsonObject { ["reason"] = reason }, Guid.NewGuid().ToString());
            ListPage.Say(_said, GridKit.T("cb.cancelled", ("what", AccountRules.KindWord((string?)e["kind"])), ("amount", MedicineRules.Rupees(Js.Whole(e["amountPaise"])))));

            // Clearing the list makes Load fetch the entries again, if the Entries tab is open, so
            // the struck-through row appears.
            _entries = null;
            await Load();
        }
        catch (Exception ex) when (AccKit.Expected(ex))
        {
            // A refusal is shown in a message box, because this runs from the list and has no form
            // to hold an error.
            MessageBox.Show(AccKit.Refusal(ex), GridKit.T("ac.banks"));
        }
    }

    /// <summary>
    /// Setting _book and rendering first highlights the account's row before its book arrives.
    /// </summary>
    private async Task ShowBook(string id)
    {
        _book = id;
        Render();
        // The period defaults to "thisMonth"; each change of period runs load again for the same
        // account.
        var period = AccKit.Combo(GridKit.T("bh.period"),
            [.. ReportRules.Periods.Select(p => (p, GridKit.T("rp.p." + p)))], "thisMonth");
        var body = new ContentControl { Focusable = false };
        period.SelectionChanged += async (_, _) => await load();
        // Closing clears the selection, redraws the list without the highlight and puts the
        // new-entry form back.
        var close = GridKit.Outline("Icon.X", GridKit.T("common.close"), () =>
        {
            _book = null;
            Render();
            ShowEntry();
        }, 26);
        // The pane title is the account's name from the overview, or empty if the id is no longer
        // listed.
        _side.Content = AccKit.Pane((string?)Accounts.FirstOrDefault(a => (string?)a["id"] == id)?["name"] ?? "",
            AccKit.Two(period, close), body);
        await load();

        async Task load()
        {
            // ReportRules.Dates turns the picked period and today into the from/to range sent as
            // query values.
            var (from, to) = ReportRules.Dates(AccKit.Picked(period), ListPage.Today());
            JsonNode b;
            try
            {
                b = await _api.Get($"/bank-accounts/{id}/book", ("from", from), ("to", to));
            }
            catch (Exception ex) when (AccKit.Expected(ex))
            {
                // A failed fetch replaces only the book's body; the period picker and close button
                // stay so another period can be tried.
                body.Content = GridKit.Words(GridKit.T("rp.failed"), 12.5, GridKit.Hex("#b3261e"));
                return;
            }
            var stack = new StackPanel();
            // Four summary lines: opening at the start date, money in, money out, and closing at
            // the end date; the last flag marks closing as the stressed line. Both dates come from
            // the response.
            stack.Children.Add(AccKit.Lines([(GridKit.T("cb.opening", ("date", InvoiceRules.Dmy((string?)b["from"] ?? ""))),
                    Money(b, "openingPaise"), null, false),
                (GridKit.T("cb.in"), Money(b, "inPaise"), GridKit.B("Sales"), false),
                (GridKit.T("cb.out"), Money(b, "outPaise"), GridKit.Hex("#b3261e"), false),
                (GridKit.T("cb.closing", ("date", InvoiceRules.Dmy((string?)b["to"] ?? ""))), Money(b, "closingPaise"),
                    GridKit.B("MedStrong"), true)]));
            var moves = b["entries"]?.AsArray().Select(n => n!).ToList() ?? [];
            var list = new StackPanel { Margin = new(0, 8, 0, 0) };
            foreach (var m in moves)
            {
                // A move counts as incoming when inPaise is above zero; otherwise the row shows
                // outPaise with a minus sign.
                var inRow = Js.Whole(m["inPaise"]) > 0;
                var row = new Grid();
                // Columns are a 44-wide date, a title taking the rest, and two 78-wide columns for
                // amount and running balance.
                row.ColumnDefinitions.Add(new() { Width = new(44) });
                row.ColumnDefinitions.Add(new());
                row.ColumnDefinitions.Add(new() { Width = new(78) });
                row.ColumnDefinitions.Add(new() { Width = new(78) });
                // Reconciled entries carry a quiet mark beside the description.
                var title = ((bool?)m["reconciled"]).GetValueOrDefault() ? "✓ " : "";
                title += (string?)m["title"];
                FrameworkElement[] cells =
                [
                    GridKit.Words(InvoiceRules.Dmy((string?)m["date"] ?? "")[..5], 12, GridKit.B("Ink2")),
                    GridKit.Words(title, 12, GridKit.B("Ink")),
                    GridKit.Words(inRow ? "+" + MedicineRules.Rupees(Js.Whole(m["inPaise"]))
                        : "−" + Money(m, "outPaise"), 12, inRow ? GridKit.B("Sales") : GridKit.Hex("#b3261e")),
                    GridKit.Words(Money(m, "balancePaise"), 12, GridKit.B("Ink"), FontWeights.Medium),
                ];
                ((TextBlock)cells[1]).TextTrimming = TextTrimming.CharacterEllipsis;
                // The title is cut with an ellipsis, so the tooltip carries the full text, mark
                // included.
                cells[1].ToolTip = title;
                ((TextBlock)cells[2]).TextAlignment = ((TextBlock)cells[3]).TextAlignment = TextAlignment.Right;
                for (var c = 0; c < cells.Length; c++)
                {
                    Grid.SetColumn(cells[c], c);
                    row.Children.Add(cells[c]);
                }
                list.Children.Add(new Border
                {
                    Child = row, BorderBrush = GridKit.B("Line"), BorderThickness = new(0, 0, 0, 1),
                    Padding = new(0, 2, 0, 2),
                });
            }
            if (moves.Count == 0)
            {
                list.Children.Add(GridKit.Words(GridKit.T("cb.noMoves"), 12.5, GridKit.B("Ink2")));
            }
            stack.Children.Add(list);
            // The footer states how many moves fall in the period.
            var foot = GridKit.Words(GridKit.T("cb.bookFoot", ("n", GridKit.Count(moves.Count))), 11.5,
                GridKit.B("Ink2"));
            foot.Margin = new(0, 6, 0, 0);
            stack.Children.Add(foot);
            body.Content = stack;
        }
    }

    /// <summary>
    /// Builds the new-entry form; it clears _book first so no account row stays highlighted.
    /// </summary>
    private void ShowEntry()
    {
        _book = null;
        // Without the manage permission the panel only asks the user to pick an account.
        if (!Manage)
        {
            _side.Content = AccKit.Pane(GridKit.T("ac.banks"),
                GridKit.Words(GridKit.T("cb.pick"), 12.5, GridKit.B("Ink2")));
            return;
        }
        // An account counts as active unless its "active" value is exactly false; a missing value
        // counts as active.
        var active = Accounts.Where(a => (bool?)a["active"] is not false).ToList();
        if (active.Count == 0)
        {
            _side.Content = AccKit.Pane(GridKit.T("cb.newEntry"), Wrap(GridKit.T("cb.noAccountsHint")));
            return;
        }
        var kind = AccKit.Combo(GridKit.T("rp.c.type"),
            [.. AccountRules.Kinds.Select(k => (k, AccountRules.KindWord(k) + " — " + GridKit.T("cb.kindHint." + k)))], "deposit");
        // The preselected account is the active default one, else the first active account;
        // active[0] is safe because the empty case returned above.
        var account = AccKit.Combo(GridKit.T("cb.c.account"),
            [.. active.Select(a => ((string?)a["id"] ?? "", (string?)a["name"] ?? ""))],
            (string?)(active.FirstOrDefault(a => ((bool?)a["isDefault"]).GetValueOrDefault()) ?? active[0])["id"] ?? "");
        // The target list starts with a blank choice, so a transfer needs an explicit target,
        // which Save checks.
        var to = AccKit.Combo(GridKit.T("cb.to"),
            [("", GridKit.T("cb.pickAccount")),
                .. active.Select(a => ((string?)a["id"] ?? "", (string?)a["name"] ?? ""))], "");
        // Drawers are picked by branchId, the first drawer preselected, or an empty id when there
        // are none.
        var drawer = AccKit.Combo(GridKit.T("cb.drawerOf"),
            [.. Drawers.Select(c => ((string?)c["branchId"] ?? "", (string?)c["name"] ?? ""))],
            (string?)Drawers.FirstOrDefault()?["branchId"] ?? "");
        var date = AccKit.Date(GridKit.T("rp.c.date"), ListPage.Today());
        var amount = AccKit.Box(GridKit.T("ex.amount"), 14, money: true);
        var reference = AccKit.Box(GridKit.T("cb.c.ref"));
        var note = AccKit.Box(GridKit.T("ex.note"), 300);
        var problem = AccKit.Problem();
        var toField = AccKit.Field(GridKit.T("cb.to"), to);
        var drawerField = AccKit.Field(GridKit.T("cb.drawerOf"), drawer);
        // Shows the target field only for transfers and the drawer field only for cash kinds; it
        // runs on every change of kind and once now, for the default "deposit".
        void layout()
        {
            var k = AccKit.Picked(kind);
            toField.Visibility = k == "transfer" ? Visibility.Visible : Visibility.Collapsed;
            drawerField.Visibility = AccountRules.CashKinds.Contains(k) ? Visibility.Visible : Visibility.Collapsed;
        }
        kind.SelectionChanged += (_, _) => layout();
        layout();
        // Set to null first because Save captures save and is turned into a delegate on the next
        // line, where C# needs save to be definitely assigned.
        Button save = null!;
        save = AccKit.Wide(GridKit.Primary("Icon.Check", GridKit.T("cb.saveEntry"), Save));
        _side.Content = AccKit.Pane(GridKit.T("cb.newEntry"), AccKit.Field(GridKit.T("rp.c.type"), kind), AccKit.Field(GridKit.T("cb.c.account"), account),
            toField, drawerField, AccKit.Two(AccKit.Field(GridKit.T("rp.c.date"), date), AccKit.Field(GridKit.T("ex.amount"), amount)),
            AccKit.Field(GridKit.T("cb.c.ref"), reference), AccKit.Field(GridKit.T("ex.note"), note), problem, save);
        // Redraws the list so the highlight cleared with _book goes away.
        Render();

        async void Save()
        {
            AccKit.Say(problem, null);
            var kindV = AccKit.Picked(kind);
            // "is not > 0" rejects both a text that does not parse (null) and zero or negative
            // amounts.
            var paise = AccountRules.PaiseOfText(amount.Text);
            if (paise is not > 0)
            {
                AccKit.Say(problem, GridKit.T("ex.err.amount"));
                return;
            }
            if (kindV == "transfer" && AccKit.Picked(to).Length == 0)
            {
                AccKit.Say(problem, GridKit.T("cb.err.to"));
                return;
            }
            // The two "other" kinds need a non-blank note; every other kind may leave it empty.
            if (kindV is "other_in" or "other_out" && note.Text.Trim().Length == 0)
            {
                AccKit.Say(problem, GridKit.T("cb.err.note"));
                return;
            }
            // The button stays disabled until the request ends, and the finally block enables it
            // again even on failure.
            save.IsEnabled = false;
            try
            {
                // One new GUID goes both into the URL and into the call's third argument.
                var key = Guid.NewGuid().ToString();
                JsonObject body = new()
                {
                    ["accountId"] = AccKit.Picked(account),
                    ["kind"] = kindV,
                    ["entryDate"] = AccKit.Day(date),
                    ["amountPaise"] = paise.Value,
                };
                // branchId is sent only for cash kinds and toAccountId only for transfers, even if
                // those hidden fields still hold a value.
                if (AccountRules.CashKinds.Contains(kindV))
                {
                    body["branchId"] = AccKit.Picked(drawer);
                }
                if (kindV == "transfer")
                {
                    body["toAccountId"] = AccKit.Picked(to);
                }
                if (reference.Text.Trim().Length > 0)
                {
                    body["reference"] = reference.Text.Trim();
                }
                if (note.Text.Trim().Length > 0)
                {
                    body["note"] = note.Text.Trim();
                }
                await _api.Post("/bank-entries/" + key, body, key);
                ListPage.Say(_said, GridKit.T("cb.saved", ("what", AccountRules.KindWord(kindV)), ("amount", MedicineRules.Rupees(paise.Value))));

                // Amount, reference and note are cleared, but kind, account, date, target and
                // drawer stay for the next entry.
                amount.Text = reference.Text = note.Text = "";
                _entries = null;
                await Load();
            }
            catch (Exception ex) when (AccKit.Expected(ex))
            {
                AccKit.Say(problem, AccKit.Refusal(ex));
            }
            finally
            {
                save.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Small grey text that wraps, used for hints in the side panel.
    /// </summary>
    private static TextBlock Wrap(string s)
    {
        var t = GridKit.Words(s, 12.5, GridKit.B("Ink2"));
        t.TextWrapping = TextWrapping.Wrap;
        return t;
    }

    /// <summary>
    /// Builds the add-account form; clearing _book first means the Load after saving opens the
    /// new-entry form.
    /// </summary>
    private void ShowAccount()
    {
        _book = null;
        var name = AccKit.Box(GridKit.T("cb.c.name"));
        var bank = AccKit.Box(GridKit.T("cb.c.bank"));
        var no = AccKit.Box(GridKit.T("cb.c.no"), 20);
        var ifsc = AccKit.Box(GridKit.T("cb.c.ifsc"), 11);
        // The IFSC box turns whatever is typed into upper case before the IfscRe check.
        ifsc.CharacterCasing = CharacterCasing.Upper;
        var opening = AccKit.Box(GridKit.T("cb.openingBal"), 16, money: true);
        opening.Text = "0";
        var date = AccKit.Date(GridKit.T("cb.openingDate"), ListPage.Today());
        var isDefault = AccKit.Combo(GridKit.T("cb.isDefault"),
            new[] { ("no", GridKit.T("cb.no")), ("yes", GridKit.T("cb.yes")) }, "no");
        var problem = AccKit.Problem();
        Button save = null!;
        save = AccKit.Wide(GridKit.Primary("Icon.Check", GridKit.T("cb.saveAccount"), async () =>
        {
            AccKit.Say(problem, null);
            // A blank opening balance is read as "0", so only text that does not parse gives null.
            var open = AccountRules.PaiseOfText(opening.Text.Trim().Length == 0 ? "0" : opening.Text);
            // Checks run in order: name of at least two characters, then account number and IFSC
            // against their patterns only when filled in, then the opening balance; the first
            // failure is the one shown.
            if (name.Text.Trim().Length < 2)
            {
                AccKit.Say(problem, GridKit.T("cb.err.name"));
                return;
            }
            if (no.Text.Trim().Length > 0 && !AccountRules.AccountNoRe.IsMatch(no.Text.Trim()))
            {
                AccKit.Say(problem, GridKit.T("cb.err.no"));
                return;
            }
            if (ifsc.Text.Trim().Length > 0 && !AccountRules.IfscRe.IsMatch(ifsc.Text.Trim()))
            {
                AccKit.Say(problem, GridKit.T("cb.err.ifsc"));
                return;
            }
            if (open is null)
            {
                AccKit.Say(problem, GridKit.T("cb.err.opening"));
                return;
            }
            save.IsEnabled = false;
            try
            {
                var key = Guid.NewGuid().ToString();
                // Blank optional fields are sent as JSON null, and isDefault is true only when
                // "yes" is picked.
                await _api.Post("/bank-accounts/" + key, new JsonObject
                {
                    ["name"] = name.Text.Trim(),
                    ["bankName"] = bank.Text.Trim().Length > 0 ? bank.Text.Trim() : null,
                    ["accountNo"] = no.Text.Trim().Length > 0 ? no.Text.Trim() : null,
                    ["ifsc"] = ifsc.Text.Trim().Length > 0 ? ifsc.Text.Trim() : null,
                    ["openingBalancePaise"] = open,
                    ["openingDate"] = AccKit.Day(date),
                    ["isDefault"] = AccKit.Picked(isDefault) == "yes",
                }, key);
                ListPage.Say(_said, GridKit.T("cb.accountSaved", ("name", name.Text.Trim())));

                // Emptying the panel lets Load fill it again; with _book null, that is the
                // new-entry form.
                _side.Content = null;
                await Load();
            }
            catch (Exception ex) when (AccKit.Expected(ex))
            {
                AccKit.Say(problem, AccKit.Refusal(ex));
            }
            finally
            {
                save.IsEnabled = true;
            }
        }));
        _side.Content = AccKit.Pane(GridKit.T("cb.addAccount"),
            AccKit.Field(GridKit.T("cb.c.name"), name), AccKit.Field(GridKit.T("cb.c.bank"), bank),
            AccKit.Two(AccKit.Field(GridKit.T("cb.c.no"), no), AccKit.Field(GridKit.T("cb.c.ifsc"), ifsc)),
            AccKit.Two(AccKit.Field(GridKit.T("cb.openingBal"), opening), AccKit.Field(GridKit.T("cb.openingDate"), date)),
            AccKit.Field(GridKit.T("cb.isDefault"), isDefault), Wrap(GridKit.T("cb.defaultHint")), problem, save);
        // Redraws the list so the highlight of a book that was open goes away.
        Render();
    }
}
