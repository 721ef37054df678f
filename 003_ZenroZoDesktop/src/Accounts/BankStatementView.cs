/*
 * Loads the user's active bank accounts and fetches the chosen account's statement from the
 * server. It lists that statement's lines under a tab filter, with a side pane for acting on one
 * line. The Loaded handler fetches accounts, builds the account picker and calls Load. Load stores
 * the response in _view, and Render rebuilds the header stats, tabs, rows, footer and side hint
 * from it, so any change to _tab or _picked is followed by Render. Import maps columns of a local
 * statement file and posts the resulting lines. PickLine offers match, create, ignore or unmatch
 * actions, and each successful post reloads the statement.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using ZenroZo.Application;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Accounts;

/// <summary>
/// Bank statement: import rows, match them to receipts/payments, post bank charges etc.,
/// and see what is still open.
/// </summary>
public sealed class BankStatementView : UserControl
{
    /// <summary>
    /// Supplies the API client and the permission checks made through Info.Can.
    /// </summary>
    private readonly ShellView _shell;
    private readonly ShopServer _api;
    private readonly HeadBar _header = new();
    /// <summary>
    /// _said receives status messages through ListPage.Say; _tabs and _heads have their content
    /// replaced on every Render.
    /// </summary>
    private readonly ContentControl _said = new(), _tabs = new(), _heads = new();
    private readonly StackPanel _rows = new();
    private readonly ContentControl _foot = new();
    /// <summary>
    /// Holds either the import pane, a line's action pane or the pick hint; a Border tagged
    /// "import" is left alone by Render.
    /// </summary>
    private readonly ContentControl _side = new();

    /// <summary>
    /// Stays null until LoadAccounts finds at least one active account, and while null Acc returns
    /// "".
    /// </summary>
    private ComboBox? _account;
    private List<JsonNode> _accounts = [];
    /// <summary>
    /// Last statement response, or null before loading or after a failed fetch; every part of
    /// Render reads from it.
    /// </summary>
    private JsonNode? _view;
    /// <summary>
    /// One of open, matched, ignored, all or only; the first three are compared directly with each
    /// line's status.
    /// </summary>
    private string _tab = "open";
    /// <summary>
    /// Id of the selected line, which is highlighted in the list; it is cleared when the account or
    /// tab changes and after any successful action.
    /// </summary>
    private string? _picked;
    /// <summary>
    /// Settable so the file source can be replaced; a null result makes Import return without doing
    /// anything.
    /// </summary>
    public Func<string?> PickFile { get; set; } = () =>
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Bank statement (CSV, Excel)|*.csv;*.txt;*.xlsx" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    };

    public BankStatementView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        Content = Build();
        Loaded += async (_, _) => await LoadAccounts();
    }

    /// <summary>
    /// A null Info counts as no permission, which hides import and all line actions.
    /// </summary>
    private bool Manage => _shell.Info?.Can("bank.manage") ?? false;
    private string Acc => _account is null ? "" : AccKit.Picked(_account);

    private UIElement Build()
    {
        // Without bank.view the control shows only a notice card, and the header, tabs and list
        // are never placed in the layout.
        if (_shell.Info?.Can("bank.view") != true) return GridKit.Card(GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));
        RenderHeader();
        return ListPage.Screen(_header, _said, ListPage.Body(GridKit.ListCard(_tabs, _heads, _rows, _foot), _side, 330));
    }

    private void RenderHeader()
    {
        _header.Clear();
        _header.AddLeft(GridKit.Words(GridKit.T("ac.statement"), 15, GridKit.B("Ink"), FontWeights.Bold));
        if (_account is not null) _header.AddLeft(_account);
        // Import needs both the manage permission and a picked account, because the post goes to
        // that account's statement path.
        if (Manage && Acc.Length > 0) _header.AddRight(GridKit.Primary("Icon.Upload", GridKit.T("bs.import"), Import));

        var s = _view?["summary"];
        // Returns null while there is no summary, so the stats show no value until a statement has
        // loaded.
        static string? N(JsonNode? j, string k) => j is null ? null : GridKit.Count(Js.Whole(j[k]));
        // The bank balance shows nothing before a summary exists and "—" when the summary has no
        // bankClosingPaise.
        var stats = GridKit.Stats([
            GridKit.Stat("Icon.FileUp", GridKit.T("bs.lines"), N(s, "lines")),
            GridKit.Stat("Icon.Link2Off", GridKit.T("bs.open"), N(s, "open"), _tab == "open", () => Open("open")),
            GridKit.Stat("Icon.Link2", GridKit.T("bs.matched"), N(s, "matched"), _tab == "matched", () => Open("matched")),
            GridKit.Stat("Icon.Landmark", GridKit.T("bs.bankBalance"), s is null ? null : s["bankClosingPaise"] is null ? "—" : MedicineRules.Rupees(Js.Whole(s["bankClosingPaise"])))]);
        stats.VerticalAlignment = VerticalAlignment.Center;
        _header.SetStats(stats, stats.Children.Count);
    }

    private async Task LoadAccounts()
    {
        try
        {
            var r = await _api.Get("/bank-accounts");
            // Only accounts whose active flag is explicitly false are dropped; a missing flag
            // counts as active.
            _accounts = r!["accounts"]?.AsArray().Select(n => n!).Where(a => (bool?)a["active"] != false).ToList() ?? [];
        }
        catch (Exception ex) when (AccKit.Expected(ex))
        {
            // The failure is reported in the list area, and the account picker is never built.
            _rows.Children.Add(new Border { Padding = new Thickness(14), Child = GridKit.Words(GridKit.T("rp.failed"), 13, GridKit.Hex("#b3261e")) });
            return;
        }
        // With no accounts, _account stays null, so no statement is requested and Import is never
        // offered.
        if (_accounts.Count == 0) { _rows.Children.Clear(); _rows.Children.Add(GridKit.Empty(GridKit.T("bs.noAccount"))); return; }
        // Prefers the account flagged isDefault, else the first one; a missing id falls back to
        // "".
        var picked = (string?)(_accounts.FirstOrDefault(a => (bool?)a["isDefault"] == true) ?? _accounts[0])["id"] ?? "";
        _account = AccKit.Combo(GridKit.T("cb.c.account"), _accounts.Select(a => ((string?)a["id"] ?? "", (string?)a["name"] ?? "")), picked);
        _account.Width = 180;
        // Changing account drops the selected line, since line ids belong to the previous
        // statement.
        _account.SelectionChanged += async (_, _) => { _picked = null; await Load(); };
        await Load();
    }

    /// <summary>
    /// Tab changes only re-render from the cached _view; nothing is fetched.
    /// </summary>
    private void Open(string tab) { _tab = tab; _picked = null; Render(); }

    private async Task Load()
    {
        try
        {
            _view = await _api.Get("/bank-accounts/" + Acc + "/statement");
        }
        catch (Exception ex) when (AccKit.Expected(ex))
        {
            // A failed fetch leaves _view null, so Render shows no rows and also skips the
            // empty-state messages, which require a loaded view.
            _view = null;
        }
        Render();
    }

    /// <summary>
    /// Parsed again on every access, so it always reflects the current _view.
    /// </summary>
    private List<JsonNode> Lines => _view?["lines"]?.AsArray().Select(n => n!).ToList() ?? [];

    private void Render()
    {
        RenderHeader();
        var s = _view?["summary"];
        // Tab counts come from the summary, except "all", which uses the summary's line total, and
        // "only", which counts the pelvolioOnly array.
        _tabs.Content = GridKit.Tabs(
            [("open", "bs.t.open"), ("matched", "bs.t.matched"), ("ignored", "bs.t.ignored"), ("all", "bs.t.all"), ("only", "bs.t.only")],
            _tab,
            s is null ? null : new JsonObject { ["open"] = Js.Whole(s["open"]), ["matched"] = Js.Whole(s["matched"]), ["ignored"] = Js.Whole(s["ignored"]), ["all"] = Js.Whole(s["lines"]), ["only"] = _view?["pelvolioOnly"]?.AsArray().Count ?? 0 },
            Open);

        _rows.Children.Clear();
        // The "only" tab lists the pelvolioOnly entries of the response; these rows are plain
        // borders that cannot be selected.
        if (_tab == "only")
        {
            GridLength[] cols = [new(32), new(86), new(46, GridUnitType.Star), new(14, GridUnitType.Star), new(100), new(100)];
            _heads.Content = GridKit.Heads(cols, ["#", GridKit.T("rp.c.date"), GridKit.T("bs.c.entry"), GridKit.T("cb.c.ref"), GridKit.T("bs.c.in"), GridKit.T("bs.c.out")], [4, 5]);
            var rows = _view?["pelvolioOnly"]?.AsArray().Select(n => n!).ToList() ?? [];
            for (var i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                var g = GridKit.RowGrid(cols);
                // Amounts are in paise, and a value of zero or below leaves its cell blank.
                var inP = Js.Whole(r["inPaise"]); var outP = Js.Whole(r["outPaise"]);
                g.Children.Add(ListPage.Text((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), 0, cols.Length, GridKit.B("Ink2")));
                g.Children.Add(ListPage.Text(InvoiceRules.Dmy((string?)r["date"] ?? ""), 1, cols.Length));
                g.Children.Add(ListPage.Text((string?)r["title"] ?? "", 2, cols.Length, null, FontWeights.Medium, false, true));
                g.Children.Add(ListPage.Text((string?)r["ref"] ?? "—", 3, cols.Length, GridKit.B("Ink2")));
                g.Children.Add(ListPage.Text(inP > 0 ? MedicineRules.Rupees(inP) : "", 4, cols.Length, GridKit.B("Sales"), right: true));
                g.Children.Add(ListPage.Text(outP > 0 ? MedicineRules.Rupees(outP) : "", 5, cols.Length, GridKit.Hex("#b3261e"), right: true));
                _rows.Children.Add(new Border { Child = g, BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 0, 0, 1) });
            }
            if (_view is not null && rows.Count == 0) _rows.Children.Add(GridKit.Empty(GridKit.T("bs.noneOnly")));
        }
        else
        {
            GridLength[] cols = [new(32), new(86), new(34, GridUnitType.Star), new(96), new(96), new(104), new(22, GridUnitType.Star)];
            _heads.Content = GridKit.Heads(cols, ["#", GridKit.T("rp.c.date"), GridKit.T("bs.c.narration"), GridKit.T("bs.c.out"), GridKit.T("bs.c.in"), GridKit.T("bs.c.balance"), GridKit.T("bs.c.match")], [3, 4, 5]);
            // "all" keeps every line, while other tabs keep lines whose status equals the tab
            // name.
            var shows = Lines.Where(l => _tab == "all" || (string?)l["status"] == _tab).ToList();
            for (var i = 0; i < shows.Count; i++)
            {
                var l = shows[i];
                var id = (string?)l["id"] ?? "";
                // A line with no status is treated as open for both the label and the colour.
                var st = (string?)l["status"] ?? "open";
                var debit = Js.Whole(l["debitPaise"]); var credit = Js.Whole(l["creditPaise"]);
                var row = GridKit.RowGrid(cols);
                row.Children.Add(ListPage.Text((i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), 0, cols.Length, GridKit.B("Ink2")));
                row.Children.Add(ListPage.Text(InvoiceRules.Dmy((string?)l["lineDate"] ?? ""), 1, cols.Length));
                row.Children.Add(ListPage.Text((string?)l["description"] is { Length: > 0 } n ? n : "—", 2, cols.Length, null, null, false, true));
                row.Children.Add(ListPage.Text(debit > 0 ? MedicineRules.Rupees(debit) : "", 3, cols.Length, GridKit.Hex("#b3261e"), right: true));
                row.Children.Add(ListPage.Text(credit > 0 ? MedicineRules.Rupees(credit) : "", 4, cols.Length, GridKit.B("Sales"), right: true));
                row.Children.Add(ListPage.Text(l["balancePaise"] is null ? "" : MedicineRules.Rupees(Js.Whole(l["balancePaise"])), 5, cols.Length, GridKit.B("Ink2"), right: true));
                // A matched line shows a tick and its match text; other statuses use the bs.s.
                // text key, amber for open and muted for ignored.
                row.Children.Add(ListPage.Text(st == "matched" ? $"✓ {(string?)l["match"]}" : GridKit.T("bs.s." + st), 6, cols.Length, st == "open" ? GridKit.Amber : st == "ignored" ? GridKit.B("Ink2") : GridKit.B("Sales"), null, false, true));
                // Clicking a row calls PickLine, and the row is drawn selected when its id equals
                // _picked.
                _rows.Children.Add(GridKit.Line(row, _picked == id, $"{InvoiceRules.Dmy((string?)l["lineDate"] ?? "")} {(string?)l["description"]}", () => PickLine(id)));
            }
            // Tells apart a statement with no lines at all, which gets an extra hint, from a
            // filter that hides every line.
            if (_view is not null && shows.Count == 0) _rows.Children.Add(GridKit.Empty(Js.Whole(s?["lines"]) == 0 ? GridKit.T("bs.none") : GridKit.T("bs.noneHere"), Js.Whole(s?["lines"]) == 0 ? GridKit.T("bs.noneHint") : null));
        }

        // Without a summary start date the footer shows the no-range text; otherwise it shows the
        // from–to range and the bank closing date, or "—".
        _foot.Content = GridKit.Words(s?["from"] is null
            ? GridKit.T("bs.footNone")
            : GridKit.T("bs.foot", ("from", InvoiceRules.Dmy((string?)s["from"] ?? "")), ("to", InvoiceRules.Dmy((string?)s["to"] ?? "")), ("date", (string?)s["bankClosingDate"] is { } d ? InvoiceRules.Dmy(d) : "—")), 12.5, GridKit.B("Ink2"));
        // Restores the pick hint unless a line is selected or the import pane is open, so Render
        // never discards those panes.
        if (_picked is null && _side.Content is not Border { Tag: "import" })
            _side.Content = AccKit.Pane(GridKit.T("ac.statement"), Wrap(GridKit.T("bs.pick")));
    }

    private static TextBlock Wrap(string s)
    {
        var text = GridKit.Words(s, 12.5, GridKit.B("Ink2"));
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }

    // ---------------- import

    private void Import()
    {
        var path = PickFile();
        if (path is null) return;

        AccountRules.Table? table;
        // These read errors and a null result both end with the bad-file message; other exceptions
        // are not caught here.
        try { table = AccountRules.ReadStatement(path); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or System.Xml.XmlException) { table = null; }
        if (table is null)
        {
            ListPage.Say(_said, GridKit.T("bs.badFile"));
            return;
        }

        // Copied so that changing a column in this pane never alters table.Mapping; it maps each
        // statement field to a column index, or null when unmapped.
        var mapping = new Dictionary<string, int?>(table.Mapping);
        var sum = GridKit.Words("", 12.5, GridKit.B("Ink"), FontWeights.SemiBold);
        sum.TextWrapping = TextWrapping.Wrap;
        var problem = AccKit.Problem();
        // Declared before the button exists so the click handler can refer to it.
        var add = (Button?)null;

        void Refresh()
        {
            // Rebuilds the lines from the table and the current mapping on every change, showing
            // their count, the credit and debit totals, and any skipped rows.
            var (lines, skipped) = AccountRules.ToLines(table, mapping);
            sum.Text = GridKit.T("bs.willAdd", ("n", GridKit.Count(lines.Count)))
                       + " · " + GridKit.T("bs.inOut", ("in", MedicineRules.Rupees(lines.Sum(l => Js.Whole(l["creditPaise"])))),
                            ("out", MedicineRules.Rupees(lines.Sum(l => Js.Whole(l["debitPaise"])))))
                       + (skipped.Count > 0 ? " · " + GridKit.T("bs.skippedRows", ("n", GridKit.Count(skipped.Count))) : "");
        }

        var pane = new WrapPanel();
        foreach (var field in AccountRules.StatementFields)
        {
            // Offers "—" for unmapped, then each column keyed by its zero-based index, with blank
            // headers shown by 1-based position; headers Date, "" and Amt give 0→Date, 1→#2 and
            // 2→Amt.
            var box = AccKit.Combo(GridKit.T("bs.f." + field),
                new[] { ("", "—") }.Concat(table.Header.Select((h, i) => (i.ToString(System.Globalization.CultureInfo.InvariantCulture), h.Length > 0 ? h : $"#{i + 1}"))),
                mapping[field]?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "");
            box.Width = 140;
            box.SelectionChanged += (_, _) =>
            {
                var v = AccKit.Picked(box);
                // Converts the picked key back to a column index, with the empty key meaning
                // unmapped, then refreshes the summary.
                mapping[field] = v.Length == 0 ? null : int.Parse(v, System.Globalization.CultureInfo.InvariantCulture);
                Refresh();
            };
            var fieldPanel = AccKit.Field(GridKit.T("bs.f." + field), box, 8);
            fieldPanel.Margin = new Thickness(0, 0, 8, 6);
            pane.Children.Add(fieldPanel);
        }
        Refresh();

        add = AccKit.Wide(GridKit.Primary("Icon.Check", GridKit.T("bs.add"), async () =>
        {
            // The lines are rebuilt at click time from the current mapping, and nothing is posted
            // when none result.
            var (lines, _) = AccountRules.ToLines(table, mapping);
            if (lines.Count == 0) return;
            // Disabled during the post so the lines cannot be sent twice; finally re-enables it
            // even after a refusal.
            add!.IsEnabled = false;
            try
            {
                // The file name is cut to 120 characters, and each click passes a fresh Guid
                // string as the third argument, where line actions pass null.
                var r = await _api.Post("/bank-accounts/" + Acc + "/statement",
                    new JsonObject { ["fileName"] = Path.GetFileName(path) is { Length: > 120 } x ? x[..120] : Path.GetFileName(path),
                        ["lines"] = new JsonArray([.. lines]) }, Guid.NewGuid().ToString());
                ListPage.Say(_said, GridKit.T("bs.imported", ("added", Js.Whole(r!["added"])), ("skipped", Js.Whole(r["skipped"])), ("matched", Js.Whole(r["matched"]))));
                // Clearing the pane before Load lets Render put back the pick hint, and the tab
                // returns to open.
                _side.Content = null;
                _tab = "open";
                await Load();
            }
            catch (Exception ex) when (AccKit.Expected(ex)) { AccKit.Say(problem, AccKit.Refusal(ex)); }
            finally { add!.IsEnabled = true; }
        }));

        var side = AccKit.Pane(GridKit.T("bs.importTitle", ("file", Path.GetFileName(path))),
            Wrap(GridKit.T("bs.mapHint")), pane, sum, problem,
            AccKit.Two(GridKit.Outline("Icon.X", GridKit.T("ct.cancel"), () => { _side.Content = null; Render(); }, 28), add));
        // This tag is what Render checks to keep the import pane in place.
        side.Tag = "import";
        _side.Content = side;
    }

    // ---------------- a line, and what to do with it

    private async void PickLine(string id)
    {
        // Rendering first highlights the row; because _picked is now set, Render leaves the side
        // pane for the code below.
        _picked = id;
        Render();
        // Without manage permission the row is only highlighted, and the side pane keeps its
        // previous content.
        var l = Manage ? Lines.FirstOrDefault(x => (string?)x["id"] == id) : null;
        if (l is null) return;

        var debit = Js.Whole(l["debitPaise"]); var credit = Js.Whole(l["creditPaise"]);
        // Direction depends only on debit: debit 0 and credit 150000 give a "+" heading and credit
        // treatment.
        var isOut = debit > 0;
        var money = MedicineRules.Rupees(isOut ? debit : credit);
        var problem = AccKit.Problem();
        var status = (string?)l["status"] ?? "open";
        var head = InvoiceRules.Dmy((string?)l["lineDate"] ?? "") + " · " + (isOut ? "−" : "+") + money;
        var narration = Wrap((string?)l["description"] ?? "—");
        narration.Foreground = GridKit.B("Ink");

        // Posts the action to this line, then on success shows the message, clears the selection
        // and reloads; a refusal is shown inside the open pane.
        async Task Act(JsonObject body, string text)
        {
            try
            {
                await _api.Post("/bank-accounts/" + Acc + "/statement/" + id, body, null);
                ListPage.Say(_said, text);
                _picked = null;
                await Load();
            }
            catch (Exception ex) when (AccKit.Expected(ex)) { AccKit.Say(problem, AccKit.Refusal(ex)); }
        }

        // Matched and ignored lines both send the same unmatch action, differing only in wording.
        if (status != "open")
        {
            _side.Content = AccKit.Pane(head, narration,
                Wrap(status == "matched" ? GridKit.T("bs.isMatched", ("what", (string?)l["match"] ?? "—")) : GridKit.T("bs.isIgnored")),
                problem, AccKit.Wide(GridKit.Outline("Icon.Link2Off", GridKit.T(status == "matched" ? "bs.unmatch" : "bs.reopen"), () => Act(new JsonObject { ["action"] = "unmatch" }, GridKit.T("bs.reopened")), 28)));
            return;
        }

        StackPanel list = new();
        // Outgoing lines offer charge or other_out with charge picked; incoming lines offer
        // interest or other_in with interest picked.
        var kind = AccKit.Combo(GridKit.T("rp.c.type"),
            (isOut ? new[] { "charge", "other_out" } : new[] { "interest", "other_in" }).Select(k => (k, AccountRules.KindWord(k))),
            isOut ? "charge" : "interest");
        var note = AccKit.Box(GridKit.T("ex.note"), 300, false);
        var description = (string?)l["description"] ?? "";
        // Pre-filled from the narration and cut to 300 characters.
        note.Text = description.Length > 300 ? description[..300] : description;

        // The pane is shown before candidates are fetched, and the list inside it is filled in
        // place afterwards.
        _side.Content = AccKit.Pane(head, narration,
            GridKit.Words(GridKit.T("bs.candidates"), 12.5, GridKit.B("Ink"), FontWeights.SemiBold), list,
            GridKit.Words(GridKit.T("bs.makeEntry"), 12.5, GridKit.B("Ink"), FontWeights.SemiBold),
            AccKit.Two(kind, note), AccKit.Wide(GridKit.Outline("Icon.Plus", GridKit.T("bs.makeEntryBtn"), () =>
                Act(new JsonObject { ["action"] = "create", ["kind"] = AccKit.Picked(kind), ["note"] = note.Text.Trim() is { Length: > 0 } n ? n : null },
                    GridKit.T("bs.entryMade", ("what", AccountRules.KindWord(AccKit.Picked(kind))), ("amount", money))), 28)),
            new Border { Height = 6 },
            AccKit.Wide(GridKit.Outline("Icon.EyeOff", GridKit.T("bs.ignore"), () => Act(new JsonObject { ["action"] = "ignore" }, GridKit.T("bs.ignoredOne")), 28)),
            problem);

        try
        {
            var r = await _api.Get($"/bank-accounts/{Acc}/statement/{id}/candidates");
            foreach (var c in r!["items"]?.AsArray().Select(n => n!) ?? [])
            {
                var src = (string?)c["src"] ?? ""; var matchId = (string?)c["id"] ?? ""; var title = (string?)c["title"] ?? "";
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
                // Matching sends the candidate's src as matchType and its id as matchId.
                row.Children.Add(GridKit.Docked(GridKit.Primary("Icon.Link2", GridKit.T("bs.match"), () => Act(new JsonObject { ["action"] = "match", ["matchType"] = src, ["matchId"] = matchId }, GridKit.T("bs.matchedWith", ("what", title)))), Dock.Right));
                var details = new StackPanel();
                details.Children.Add(GridKit.Words(title, 12.5, GridKit.B("Ink"), FontWeights.Medium));
                // A candidate's amount is shown as the sum of its in and out paise.
                details.Children.Add(GridKit.Words(InvoiceRules.Dmy((string?)c["date"] ?? "") + ((string?)c["ref"] is { Length: > 0 } r2 ? " · " + r2 : "") + " · " + MedicineRules.Rupees(Js.Whole(c["inPaise"]) + Js.Whole(c["outPaise"])), 11.5, GridKit.B("Ink2")));
                row.Children.Add(details);
                list.Children.Add(row);
            }
            // An empty candidate list gets an explanatory line instead.
            if (list.Children.Count == 0) list.Children.Add(Wrap(GridKit.T("bs.noCandidates")));
        }
        catch (Exception ex) when (AccKit.Expected(ex)) { list.Children.Add(Wrap(GridKit.T("rp.failed"))); }
    }
}
