/*
 * Shows the shop's audit events, read from the server's /audit-events endpoint, as a numbered
 * table with a detail pane on the right. Three pickers filter the events by period, record kind
 * and member. When the control loads, it fills the member picker and then fetches the first page.
 * Load either replaces or extends the loaded events, then Render rebuilds the rows and footer and
 * calls RenderSide for the chosen event. The methods share _items, _cursor and _picked, while
 * _filling and _ask stop unwanted or outdated loads.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using ZenroZo.Application;
using ZenroZo.Desktop.Accounts;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Reports;
using ZenroZo.Desktop.Shell;

using static ZenroZo.Desktop.Items.GridKit;

namespace ZenroZo.Desktop.Settings;


/// Activity — a filtered, paged view of recent actions on the shop's
/// records: who did what, on which record, and the values before and after.
/// One event per row.
public sealed class ActivityLogView : UserControl
{
    /// <summary>
    /// Six widths: a fixed 32 for the row number, then star shares. Both the header and every row
    /// use them, so their order must match the header labels in Build and the column indexes in
    /// Render.
    /// </summary>
    private static readonly GridLength[] Cols =
    [
        new GridLength(32), new GridLength(17, GridUnitType.Star), new GridLength(18, GridUnitType.Star),
        new GridLength(24, GridUnitType.Star), new GridLength(22, GridUnitType.Star), new GridLength(19, GridUnitType.Star),
    ];

    private readonly ShellView _shell;

    private readonly ShopServer _api;

    private readonly ComboBox _period;

    private readonly ComboBox _kind;

    private readonly ComboBox _who;

    private readonly StackPanel _rows = new();

    private readonly DockPanel _foot = new();

    private readonly ContentControl _side = new() { Focusable = false };

    /// <summary>
    /// Events loaded so far, in server order, across all fetched pages.
    /// </summary>
    private readonly List<JsonNode> _items = [];

    /// <summary>
    /// The nextCursor from the last page. When it is null, the footer shows no "more" button.
    /// </summary>
    private string? _cursor;

    /// <summary>
    /// Id of the event chosen in the list. A fresh load resets it.
    /// </summary>
    private string? _picked;

    /// <summary>
    /// True while code changes the pickers' selection or items, so their SelectionChanged handlers
    /// skip loading.
    /// </summary>
    private bool _filling;

    /// <summary>
    /// Each Load takes the next number. A reply whose number is no longer current is dropped: if
    /// filters change twice quickly, load 1 returning after load 2 started sees 1 != 2 and leaves
    /// the list alone.
    /// </summary>
    private int _ask;

    public ActivityLogView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        // Period options come from ReportRules.Periods, each labelled by its "rp.p." key, and
        // start on "thisMonth".
        _period = AccKit.Combo(T("bh.period"),
            [.. ReportRules.Periods.Select(p => (p, T("rp.p." + p)))], "thisMonth");
        // The empty kind id gets the "al.k.all" label and is the default choice.
        _kind = AccKit.Combo(T("al.kind"),
            [.. SettingsRules.Kinds.Select(k => (k,
                T("al.k." + (k.Length > 0 ? k : "all"))))], "");
        // Starts with only the everyone entry. People adds members after loading.
        _who = AccKit.Combo(T("al.who"),
            [("", T("al.everyone"))], "");
        foreach (var c in new[] { _period, _kind, _who })
        {
            c.SelectionChanged += async (_, _) => { if (!_filling) await Load(false); };
        }

        Content = Build();
        // People is awaited first, so the member list is filled before the first page is fetched.
        Loaded += async (_, _) => { await People(); await Load(false); };
    }

    private UIElement Build()
    {
        // Without audit.view, the screen is only a notice card and the filters and table are not
        // shown.
        if (_shell.Info?.Can("audit.view") != true)
        {
            return GridKit.Card(GridKit.Words(T("rp.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));
        }

        var clear = GridKit.Outline("Icon.RotateCcw", T("ct.clear"), () =>
        {
            // Raising _filling around the three resets stops each Pick from starting its own load,
            // so only the single Load below runs.
            _filling = true;
            AccKit.Pick(_period, "thisMonth");
            AccKit.Pick(_kind, "");
            AccKit.Pick(_who, "");
            _filling = false;
            _ = Load(false);
        }, 26);
        var title = GridKit.Words(T("st.activity"), 15, GridKit.B("Ink"), FontWeights.Bold);
        title.VerticalAlignment = VerticalAlignment.Center;
        var bar = ListPage.Filters(
            (title, GridLength.Auto), (_period, new GridLength(1, GridUnitType.Star)),
            (_kind, new GridLength(1, GridUnitType.Star)), (_who, new GridLength(1, GridUnitType.Star)), (clear, GridLength.Auto));
        title.Margin = new Thickness(0, 0, 12, 0);
        // Header labels in the same order as Cols.
        var grid = SettingsKit.Table(Cols,
            ["#", T("al.when"), T("al.who"), T("al.what"), T("al.on"), T("al.reason")],
            [], _rows, _foot);
        // Nothing is picked yet, so this puts the pick-an-event hint in the side pane.
        RenderSide();
        return ListPage.Screen(bar, ListPage.Body(grid, _side, 330));
    }

    /// The shop's members — the picker's options.
    private async Task People()
    {
        // Without member.view, the picker keeps only its everyone entry.
        if (_shell.Info?.Can("member.view") != true)
        {
            return;
        }

        try
        {
            var users = ListPage.Items(await _api.Get("/members"));
            _filling = true;
            foreach (var u in users)
            {
                // Label is the member's name when it is non-empty, else the phone. Tag holds the
                // user id, or "" when it is missing.
                _who.Items.Add(new ComboBoxItem
                {
                    Content = (string?)u["name"] is { Length: > 0 } n ? n : (string?)u["phone"],
                    Tag = (string?)u["userId"] ?? "",
                });
            }

            _filling = false;
        }
        catch (Exception e) when (AccKit.Expected(e))
        {
            // On an expected failure the picker keeps what it had and _filling is reset so the
            // pickers respond again.
            _filling = false;
        }
    }

    /// Loads the newest log page — or the next one — for the current filters.
    private async Task Load(bool more)
    {
        var ask = ++_ask;
        // The picked period is turned into a from/to pair relative to today.
        var (from, to) = ReportRules.Dates(AccKit.Picked(_period), ListPage.Today());
        try
        {
            // Pages of 50. The cursor is sent only when extending, so a fresh load starts from the
            // newest events.
            var page = await _api.Get("/audit-events",
            [
                ("from", from), ("to", to),
                ("entityType", AccKit.Picked(_kind)),
                ("actorUserId", AccKit.Picked(_who)),
                ("limit", "50"), ("cursor", more ? _cursor : null),
            ]);
            if (ask != _ask) return;

            // A fresh load replaces the list and clears the choice, while "more" appends and keeps
            // it.
            if (!more)
            {
                _items.Clear();
                _picked = null;
            }

            _items.AddRange(ListPage.Items(page));
            _cursor = (string?)page["nextCursor"];
        }
        catch (Exception e) when (AccKit.Expected(e))
        {
            // Any handled failure, fresh or "more", empties the list and drops the cursor. A stale
            // failure changes nothing.
            if (ask != _ask) return;
            _items.Clear();
            _cursor = null;
        }

        // Reached after success or a current failure, never after a stale reply.
        Render();
    }

    /// <summary>
    /// Uses the actor's name if it is non-empty, else the phone, else the system label. For
    /// example, name "" with no phone shows "al.system".
    /// </summary>
    private static string Actor(JsonNode e) =>
        ((string?)e["actor"]?["name"] is { Length: > 0 } a ? a : (string?)e["actor"]?["phone"]) ?? T("al.system");

    /// Fills the list from what is loaded so far.
    private void Render()
    {
        // The whole list is rebuilt each time, including after a click on a row.
        _rows.Children.Clear();
        for (var r = 0; r < _items.Count; r++)
        {
            var e = _items[r];
            var id = (string?)e["id"];
            var row = GridKit.RowGrid(Cols);
            // Row numbers are 1-based positions in the loaded list, formatted with the invariant
            // culture.
            row.Children.Add(ListPage.Text((r + 1).ToString(CultureInfo.InvariantCulture), 0, Cols.Length,
                GridKit.B("Ink2")));
            row.Children.Add(ListPage.Text(ListPage.When(e["createdAt"]), 1, Cols.Length));
            row.Children.Add(ListPage.Text(Actor(e), 2, Cols.Length));
            row.Children.Add(ListPage.Text(SettingsRules.ActionWord((string?)e["action"] ?? ""), 3, Cols.Length,
                weight: FontWeights.SemiBold, wrap: true));
            row.Children.Add(ListPage.Text((string?)e["entityLabel"] is { Length: > 0 } l ? l : "—", 4, Cols.Length,
                wrap: true));
            row.Children.Add(ListPage.Text((string?)e["reason"] is { Length: > 0 } r2 ? r2 : "—", 5, Cols.Length,
                GridKit.B("Ink2"), wrap: true));
            // A click stores the row's id and rebuilds everything, so the highlight moves and the
            // side pane shows that event.
            _rows.Children.Add(GridKit.Line(row, id == _picked,
                $"{T("al.what")}: {SettingsRules.ActionWord((string?)e["action"] ?? "")} {(string?)e["entityLabel"]}",
                () => { _picked = id; Render(); }));
        }

        // Shown only when nothing is loaded, including after a failed load.
        if (_items.Count == 0)
        {
            _rows.Children.Add(GridKit.Empty(T("al.none")));
        }

        _foot.Children.Clear();
        // The "more" button appears only while the server has returned a next cursor.
        if (_cursor is not null)
        {
            var more = GridKit.Outline("Icon.ChevronDown", T("al.more"), () => _ = Load(true), 24);
            _foot.Children.Add(GridKit.Docked(more, Dock.Right));
        }

        // The count is of loaded events, not of all matching ones.
        _foot.Children.Add(GridKit.Words(T("rp.showing", ("n", _items.Count)), 12.5, GridKit.B("Ink2")));
        RenderSide();
    }

    /// The chosen event in detail, or the usual pick-an-event hint.
    private void RenderSide()
    {
        // The chosen event is looked up by id in the loaded list. If no event matches, the hint is
        // shown.
        var e = _items.FirstOrDefault(x => (string?)x["id"] == _picked);
        if (e is null)
        {
            var hint = GridKit.Card(GridKit.Words(T("al.pick"), 13, GridKit.B("Ink2")), new Thickness(16));
            hint.VerticalAlignment = VerticalAlignment.Top;
            _side.Content = hint;
            return;
        }

        var body = new List<UIElement>
        {
            BranchesView.Hint(ListPage.When(e["createdAt"]) + " · " + Actor(e)),
        };
        if ((string?)e["entityLabel"] is { Length: > 0 } on)
        {
            body.Add(GridKit.Words(on, 13, GridKit.B("Ink"), FontWeights.Medium));
        }

        if ((string?)e["reason"] is { Length: > 0 } why)
        {
            body.Add(BranchesView.Hint($"{T("al.reason")}: {why}"));
        }

        // Change returns null for a missing snapshot, so that section is left out.
        if (Change(T("al.before"), e["before"]) is { } before)
        {
            body.Add(before);
        }

        if (Change(T("al.after"), e["after"]) is { } after)
        {
            body.Add(after);
        }

        // The pane is titled with the action word.
        _side.Content = AccKit.Pane(SettingsRules.ActionWord((string?)e["action"] ?? ""), [.. body]);
    }

    /// One snapshot as a small table. Null when there is nothing to show.
    private static Border? Change(string title, JsonNode? value)
    {
        // An object becomes one row per property. String values are shown as they are, and others
        // as JSON text, or "null". For example, {"qty":3,"name":"Tea"} gives rows qty/3 and
        // name/Tea. Any other value becomes a single row with an empty key.
        if (value is null) return null;
        List<(string, string)> rows = value is JsonObject o
            ? [.. o.Select(p => (p.Key, p.Value is JsonValue v && v.GetValueKind() == JsonValueKind.String
                ? (string)v!
                : p.Value?.ToJsonString() ?? "null"))]
            : [("", value.ToJsonString())];
        var stack = new StackPanel();
        stack.Children.Add(new Border
        {
            Child = GridKit.Words(title.ToUpperInvariant(), 11, GridKit.B("Ink2"), FontWeights.SemiBold),
            Background = GridKit.B("Band"),
            Padding = new Thickness(8, 3, 8, 3),
            BorderBrush = GridKit.B("Line"),
            BorderThickness = new Thickness(0, 0, 0, 1),
        });
        var grid = new Grid { Margin = new Thickness(8, 4, 8, 4) };
        // Keys take 40% of the width and values 60%.
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(40, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(60, GridUnitType.Star) });
        for (var i = 0; i < rows.Count; i++)
        {
            grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
            var key = GridKit.Words(rows[i].Item1, 12, GridKit.B("Ink2"));
            // Long keys are cut with an ellipsis and the full key shows as a tooltip, while values
            // wrap instead.
            key.TextTrimming = TextTrimming.CharacterEllipsis;
            key.ToolTip = rows[i].Item1;
            key.Margin = new Thickness(0, 1, 8, 1);
            var val = GridKit.Words(rows[i].Item2, 12, GridKit.B("Ink"));
            val.TextWrapping = TextWrapping.Wrap;
            val.Margin = new Thickness(0, 1, 0, 1);
            // Key and value share row i, with the value in the second column.
            Grid.SetRow(key, i);
            Grid.SetRow(val, i);
            Grid.SetColumn(val, 1);
            grid.Children.Add(key);
            grid.Children.Add(val);
        }

        stack.Children.Add(grid);
        return new Border
        {
            Child = stack,
            BorderBrush = GridKit.B("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 0, 8),
            ClipToBounds = true,
        };
    }

    private async void Reload(object _, SelectionChangedEventArgs __)
    {
        if (!_filling) await Load(false);
    }

    private async void Start(object _, RoutedEventArgs __)
    {
        await People();
        await Load(false);
    }

}
