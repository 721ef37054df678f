/*
 * Lists the bills held for later, which it reads as a JSON array from the shell's stored data for
 * the current business, and lets the user pick one up into a new bill or delete it. The
 * constructor reads the holds, builds the layout once and wires the keys. After that, Render
 * rebuilds the header stats, the filtered rows and the side panel whenever the search text or the
 * pick changes. The fields _picked and _asking hold ids that Render, RenderSide and the key
 * handler share, and every change of pick clears _asking. Delete writes the stored array back
 * without the chosen hold and then reloads it.
 */
using System.Text.Json.Nodes;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using S = System.Windows;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static ZenroZo.Desktop.Items.GridKit;

namespace ZenroZo.Desktop.Bills;

/// <summary>
/// Bills on hold. Lists them with their count, amount and wait, shows the
/// picked one's lines, and either picks it up into a new bill or deletes it
/// after asking.
/// </summary>
public sealed class HeldView : UserControl
{
    /// <summary>
    /// The shell supplies Info (business id and permissions), Prefs (where holds are stored) and
    /// navigation.
    /// </summary>
    readonly ShellView _shell;
    readonly TextBox _search = new();
    readonly DockPanel _header = new() { Margin = new Thickness(0, 0, 0, 8) };
    /// <summary>
    /// Shows the message that Delete passes to ListPage.Say.
    /// </summary>
    readonly ContentControl _said = new() { Focusable = false };

    readonly StackPanel _rows = new();
    readonly ContentControl _side = new() { Focusable = false };
    /// <summary>
    /// Set in Build. While it is null (before Build, or when access is refused), RenderSide shows
    /// only the placeholder.
    /// </summary>
    Border? _list;

    /// <summary>
    /// Every hold for the current business, in stored order. It is empty when there is no business
    /// id or the stored text is not a JSON array.
    /// </summary>
    List<JsonNode> _held = new();

    // Narrowing keeps the picking: the first of the shown is chosen again
    // rather than dropped.
    List<JsonNode> _shown = new();
    /// <summary>
    /// Id of the picked hold, or null when no hold is shown.
    /// </summary>
    string? _picked;

    // One hold waiting on "delete?" — keyed by id, so moving the pick
    // withdraws the question instead of answering it for a different bill.
    string? _asking;

    public HeldView(ShellView shell)
    {
        _shell = shell;
        Focusable = true;
        // Read must run before Build, because Build calls Render, which reads _held.
        Read();
        Content = Build();

        // Each keystroke refilters and redraws the whole page, not just the rows.
        _search.TextChanged += (_, _) => Render();
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Up or Key.Down)
            {
                e.Handled = true;
                // FindIndex gives -1 when nothing is picked, so both Up and Down clamp to the
                // first row. With 3 shown and the last picked, Down gives Clamp(3, 0, 2) = 2, and
                // Pick ignores the same id.
                var i = _shown.FindIndex(h => (string)h["id"]! == _picked);
                if (_shown.Count > 0)
                    Pick((string)_shown[Math.Clamp(i + (e.Key == Key.Down ? 1 : -1), 0, _shown.Count - 1)]["id"]!);
            }
            else if (e.Key == Key.Enter && Picked() is { } r)
            {
                // Enter takes the picked hold, or confirms a pending delete.
                e.Handled = true;
                // Enter deletes only when the pending question is for this same hold. Otherwise it
                // picks the hold up.
                if (_asking == (string)r["id"]!) Delete(r) ;
                else Recall(r) ;
            }
            else if (e.Key == Key.Delete
                && Keyboard.FocusedElement is not TextBox
                && Picked() is { } d)
            {
                // The Delete key is ignored while a text box has focus, so it still erases text in
                // the search box. The first press asks, and a second press on the same hold
                // deletes it.
                e.Handled = true;
                if (_asking == (string)d["id"]!) Delete(d) ;
                else Ask(d) ;
            }
            else if (e.Key == Key.Escape && _asking is not null)
            {
                e.Handled = true;
                // Escape withdraws only the question. The list and pick are unchanged, so only the
                // side panel is redrawn.
                _asking = null;
                RenderSide();
            }
        };

        // Focus on land, or the page's own keys have nowhere to arrive to.
        Loaded += (_, _) => Focus();
    }

    /// <summary>
    /// Returns null when the picked id is not among the shown holds, for example after a search
    /// hides it.
    /// </summary>
    JsonNode? Picked() => _shown.FirstOrDefault(h => (string)h["id"]! == _picked);

    void Read()
    {
        // A stored JSON null parses to null, fails the JsonArray test and yields an empty list, as
        // does a missing business id.
        _held = _shell.Info?.BusinessId is { } biz && JsonNode.Parse(_shell.Prefs.Held(biz)) is JsonArray a
            ? a.Select((JsonNode n) => n).ToList()
            : new();
    }

    // # · when · who · mobile · lines · amount · wait.
    static readonly GridLength[] Columns =
    [
        new GridLength(32), new GridLength(18, GridUnitType.Star),
        new GridLength(22, GridUnitType.Star), new GridLength(15, GridUnitType.Star),
        new GridLength(12, GridUnitType.Star), new GridLength(15, GridUnitType.Star),
        new GridLength(11, GridUnitType.Star),
    ];

    UIElement Build()
    {
        // Without sales.create only a notice is returned. Render is never called and _list stays
        // null.
        if (_shell.Info?.Can("sales.create") != true)
            return GridKit.Card(GridKit.Words(T("sr.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));

        var find = GridKit.SearchBox(_search, T("hb.search"));

        // Setting the text to empty fires TextChanged, which re-renders with no filter.
        var clear = GridKit.Outline("Icon.RotateCcw", T("ct.clear"), () => _search.Text = "", 26);

        var bar = ListPage.Filters((find, new GridLength(1, GridUnitType.Star)), (clear, GridLength.Auto));
        var where = GridKit.Words(T("hb.where"), 12, GridKit.B("Ink2"));

        var head = GridKit.Heads(Columns,
        [
            "#", T("hb.colAt"), T("bh.colCustomer"), T("bh.colMobile"), T("hb.colItems"),
            T("hb.colAmount"), T("hb.colWait"),
        ], [4, 5, 6]);

        var list = GridKit.ListCard(new Border(), new ContentControl { Content = head }, _rows, where);
        // Kept so that RenderSide can pass the list card to GridKit.SidePanel.
        _list = list;

        var screen = ListPage.Screen(_header, bar, _said, ListPage.Body(list, _side, 330));
        // The first fill happens here, before the screen is returned.
        Render();
        return screen;
    }

    // ---- Fill ------------------------------------------------------------

    void Render()
    {
        // The oldest hold is the ordinal minimum of the non-empty "at" strings. Holds without a
        // time are skipped, and when none has one the result is "", which shows as a dash.
        var oldest = _held.Select(h => (string)h["at"]! ?? "").Where(s => s.Length > 0).DefaultIfEmpty("").Min(StringComparer.Ordinal)!;
        // The header stats cover all holds, not only the ones the search shows.
        var amount = _held.Sum(RegisterRules.HeldAmount);
        var stats = GridKit.Stats(
        [
            GridKit.Stat("Icon.PauseCircle", T("hb.count"), GridKit.Count(_held.Count)),
            GridKit.Stat("Icon.IndianRupee", T("hb.amount"), MedicineRules.Rupees(amount)),
            GridKit.Stat("Icon.CalendarClock", T("hb.oldest"),
                oldest.Length == 0 ? "—" : RegisterRules.Ago(oldest, DateTimeOffset.Now)),
            GridKit.Stat("Icon.Pill", T("hb.lines"), GridKit.Count(_held.Sum(h => h["lines"]?.AsArray().Count ?? 0))),
        ]);
        stats.VerticalAlignment = S.VerticalAlignment.Center;
        // The header is rebuilt from scratch on every render: title docked left, new-bill button
        // docked right, and the stats fill the rest.
        _header.Children.Clear();
        _header.Children.Add(GridKit.Docked(GridKit.Words(T("hb.title"), 15, GridKit.B("Ink"), FontWeights.Bold), Dock.Left, new(0, 0, 12, 0)));
        _header.Children.Add(GridKit.Docked(
            GridKit.Primary("Icon.Plus", T("mb.new"), () => _shell.Navigate("/bills/new")), Dock.Right, new(12, 0, 0, 0)));
        _header.Children.Add(stats);

        // Narrowing keeps the pick if it is still shown, otherwise falls to the first shown hold,
        // or to null when none is shown. If B is picked and the search leaves [A, C], A becomes
        // picked.
        _shown = _held.Where(h => RegisterRules.HeldMatches(h, _search.Text)).ToList();
        if (!_shown.Any(h => (string)h["id"]! == _picked))
            _picked = _shown.Count > 0 ? (string)_shown[0]["id"]! : null;

        _rows.Children.Clear();
        if (_shown.Count == 0)
            _rows.Children.Add(GridKit.Empty(_search.Text.Trim().Length > 0 ? T("hb.noneSearch", ("q", _search.Text.Trim())) : T("hb.none"), _search.Text.Trim().Length > 0 ? null : T("hb.noneHint")));

        // Must equal the number of entries in Columns.
        const int cols = 7;
        for (var at = 0; at < _shown.Count; at++)
        {
            var h = _shown[at];
            var row = GridKit.RowGrid(Columns);

            // n advances once per cell, so each cell lands in the next column. The last cell uses
            // n without incrementing it.
            var n = 0;
            // The position is 1-based within the shown list, so the numbers change as the search
            // narrows the list.
            var pos = GridKit.Words((at + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), 12.5, GridKit.B("Ink2"));
            pos.TextAlignment = TextAlignment.Center;
            row.Children.Add(GridKit.Cell(pos, n++, 30, cols));
            row.Children.Add(ListPage.Text(ListPage.When(h["at"]), n++, cols, GridKit.B("Ink2")));
            row.Children.Add(ListPage.Text(RegisterRules.HeldWho(h), n++, cols, null, FontWeights.SemiBold, false, true));
            row.Children.Add(ListPage.Text(((string?)h["who"]?["phone"])?.Trim() is { Length: > 0 } p ? p : "—", n++, cols, GridKit.B("Ink2")));
            row.Children.Add(ListPage.Text(GridKit.Count(h["lines"]?.AsArray().Count ?? 0), n++, cols, right: true));
            row.Children.Add(ListPage.Text(MedicineRules.Rupees(RegisterRules.HeldAmount(h)), n++, cols, null, FontWeights.SemiBold, true));
            row.Children.Add(ListPage.Text(RegisterRules.Ago((string)h["at"]! ?? "", DateTimeOffset.Now), n, cols, GridKit.B("Ink2"), right: true));

            var id = (string)h["id"]!;
            // The picked hold's row is drawn as chosen, and clicking a row picks it.
            var line = GridKit.Line(row, id == _picked, RegisterRules.HeldName(h), () => Pick(id));
            // A double click picks up the hold captured for this row.
            line.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) Recall(h); };
            _rows.Children.Add(line);
        }

        // The side panel is redrawn on every render so it follows the current pick.
        RenderSide();
    }

    void Pick(string? id)
    {
        // Returning early on the same id skips a re-render and leaves a pending question in place.
        if (id is null || id == _picked) return;
        _picked = id;
        // A new pick withdraws any pending delete question.
        _asking = null;
        Render();
    }

    // ---- Side panel ------------------------------------------------------

    void RenderSide()
    {
        if (Picked() is not { } h || _list is null) { _side.Content = GridKit.Nothing("medicine-jar", T("hb.pick")); return; }

        // The price tier decides which unit price BillRules shows for each line.
        var wholesale = (string)h["tier"]! == "wholesale";
        var body = new StackPanel();
        body.Children.Add(GridKit.Words(ListPage.When(h["at"]), 12, GridKit.B("Ink2")));
        var rows = new List<(string, TextBlock)>();
        // The mobile row is always present and shows a dash when blank. The doctor row is added
        // only when a doctor is recorded.
        rows.Add((T("bh.colMobile"), GridKit.Words(((string?)h["who"]?["phone"])?.Trim() is { Length: > 0 } phone ? phone : "—", 12.5)));
        if (((string?)h["who"]?["doctor"])?.Trim() is { Length: > 0 } doc)
            rows.Add((T("rx.colDoctor"), GridKit.Words(doc, 12.5)));
        rows.Add((T("hb.colWait"), GridKit.Words(RegisterRules.Ago((string)h["at"]! ?? "", DateTimeOffset.Now), 12.5)));
        body.Children.Add(GridKit.Facts(rows, 100));

        // Column widths for medicine, quantity and rate, with the last two right-aligned.
        var table = GridKit.MiniTable([54, 20, 26],
        [
            T("bh.medicine"), T("bh.qty"), T("nb.colRate"),
        ],
        right: [1, 2],
        lines: (h["lines"]?.AsArray() ?? new JsonArray()).Select(l => (FrameworkElement[])
        [
            GridKit.Words((string?)l["label"]! ?? ""),
            GridKit.Words(RegisterRules.HeldQty(l)),
            GridKit.Words(MedicineRules.Rupees(BillRules.UnitPrice(BillRules.LineOf(l), wholesale))),
        ]));
        table.Margin = new(0, 10, 0, 0);
        body.Children.Add(table);
        body.Children.Add(GridKit.Facts([(T("hb.colAmount"),
            GridKit.Words(MedicineRules.Rupees(RegisterRules.HeldAmount(h)), 14, GridKit.B("MedStrong"), FontWeights.Bold))], 110));
        var note = GridKit.Words(T("hb.approx"), 11.5, GridKit.B("Ink2"));
        note.Margin = new(0, 4, 0, 0);
        body.Children.Add(note);

        FrameworkElement foot;
        // The foot shows the delete question only when it is pending for this hold. Otherwise it
        // shows the pick-up and delete buttons.
        if (_asking == (string)h["id"]!)
        {
            var ask = new StackPanel();
            ask.Children.Add(GridKit.Words(T("hb.deleteAsk", ("name", RegisterRules.HeldName(h))), 12.5, GridKit.B("Danger"), FontWeights.Medium));
            var actions = new DockPanel { Margin = new(0, 6, 0, 0) };
            // Cancel clears the question and redraws only the side panel.
            actions.Children.Add(GridKit.Docked(
                GridKit.Outline("Icon.X", T("ct.cancel"), () => { _asking = null; RenderSide(); }, 28), Dock.Right, new(8, 0, 0, 0)));
            actions.Children.Add(GridKit.Press(
                GridKit.IconText("Icon.Trash2", T("hb.delete"), Brushes.White), GridKit.B("Danger"), null,
                () => Delete(h), 28, name: T("hb.delete") + ": yes"));
            ask.Children.Add(actions);
            foot = ask;
        }
        else
        {
            // Pickup is the action this page exists for — its side lead
            // row, and the default for Enter and a double click on the row.
            var pick = new DockPanel
            {
                Children = { GridKit.Docked(
                    GridKit.Outline("Icon.Trash2", T("hb.delete"), () => Ask(h), 28), Dock.Right, new(8, 0, 0, 0)) },
            };
            // The pick-up button is stretched to fill the rest of the row beside delete.
            var open = GridKit.Primary("Icon.Undo2", T("hb.recall"), () => Recall(h));
            ((Border)open.Content).HorizontalAlignment = S.HorizontalAlignment.Stretch;
            pick.Children.Add(open);
            foot = pick;
        }

        _side.Content = GridKit.SidePanel(RegisterRules.HeldWho(h), body, foot, _list);
    }

    // ---- Delete and pickup -------------------------------------------

    void Ask(JsonNode h) { _asking = (string)h["id"]!; RenderSide(); }

    void Delete(JsonNode h)
    {
        // Re-reads storage first, so the write starts from the latest stored holds rather than the
        // list read earlier.
        Read();
        // DeepClone is needed because a JsonNode can belong to only one parent, and these nodes
        // still sit in the parsed array.
        var rest = _held.Where(x => (string)x["id"]! != (string)h["id"]!).Select(n => (JsonNode)n.DeepClone()).ToArray();
        // Without a business id nothing is saved, yet the deleted message still shows.
        if (_shell.Info?.BusinessId is { } biz)
            _shell.Prefs.SaveHeld(biz, new JsonArray(rest).ToJsonString());
        _asking = null;
        // Reloads from storage so _held matches what was just saved.
        Read();
        // The name comes from h, which is still held even though it is no longer in storage.
        ListPage.Say(_said, T("hb.deleted", ("name", RegisterRules.HeldName(h))));
        Render();
    }

    // Pickup opens the hold in a new bill view of its own.
    void Recall(JsonNode h) => _shell.Open("/bills/new", new NewBillView(_shell, (string)h["id"]!));
}
