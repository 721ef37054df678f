/*
 * Shows every active medicine's HSN code and GST rate from one whole-list fetch made on each
 * Loaded, and lets users with edit rights change them row by row. Render rebuilds the header
 * stats, tab strip, column heads and rows from the cached _items every time, so the tab, the
 * search box and each save all go through it. A pending search waits on a 200 ms timer before
 * Render runs. A row's Save patches the server and then writes the new values into the same
 * JsonNode, so later renders, counts and dirty checks read the saved values without a refetch.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Reports;

/// <summary>
/// GST › HSN. Every active medicine with its HSN code and GST rate, editable in
/// place, plus a tab of the medicines still missing a code and a tab grouped by code.
/// </summary>
public sealed class HsnMasterView : UserControl
{
    private readonly ShellView _shell;
    private readonly ShopServer _api;

    /// <summary>Waits for typing in the search box to pause.</summary>
    private readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly TextBox _search = new();
    private readonly DockPanel _header = new() { Margin = new Thickness(0, 0, 0, 8) };
    private readonly ContentControl _tabs = new() { Focusable = false };
    private readonly ContentControl _heads = new() { Focusable = false };
    private readonly StackPanel _rows = new();
    private readonly ContentControl _foot = new() { Focusable = false };

    /// <summary>Master, fetched whole: one snapshot keeps the counts in step
    /// with the list.</summary>
    private List<JsonNode>? _items;
    /// <summary>
    /// Holds "all", "missing" or "byHsn"; any value other than "byHsn" draws one row per medicine,
    /// and "missing" narrows those rows to medicines with no code.
    /// </summary>
    private string _tab = "all";
    /// <summary>
    /// Render replaces this in each branch before any row is built, and Line reads its length as
    /// the column count, so Line is only valid after Render has set the per-medicine columns.
    /// </summary>
    private GridLength[] _columns = [];

    public HsnMasterView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        Content = Build();
        // Stopping first makes the tick fire once per pause instead of repeating every 200 ms.
        _typing.Tick += (_, _) => { _typing.Stop(); Render(); };
        _search.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        Loaded += async (_, _) => await Load();
        // Stops a pending search render once the view is unloaded.
        Unloaded += (_, _) => _typing.Stop();
    }

    /// <summary>
    /// A null Info gives false here, so the fields stay disabled until rights are known.
    /// </summary>
    private bool CanEdit => _shell.Info?.Can("product.manage") == true;

    private UIElement Build()
    {
        // Without view rights only this message card is returned, and none of the list parts are
        // placed on screen.
        if (_shell.Info?.Can("product.view") != true)
        {
            return GridKit.Card(GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));
        }

        List<(FrameworkElement el, GridLength width)> filters =
        [
            (GridKit.SearchBox(_search, GridKit.T("gr.s.hsn")), new GridLength(1, GridUnitType.Star)),
        ];

        if (!CanEdit)
        {
            filters.Add((GridKit.Words(GridKit.T("gr.h.readOnly"), 12.5, GridKit.B("Ink2")), GridLength.Auto));
        }

        _foot.Content = GridKit.Words(GridKit.T("gr.h.foot"), 12.5, GridKit.B("Ink2"));

        RenderHeader();

        return ListPage.Screen(_header, ListPage.Filters([.. filters]), GridKit.ListCard(_tabs, _heads, _rows, _foot));
    }

    /// <summary>
    /// Only an explicit false hides a medicine; a missing or null "active" counts as active. With
    /// no list loaded this is empty rather than null.
    /// </summary>
    private List<JsonNode> Active => _items?.Where(p => (bool?)p["active"] != false).ToList() ?? [];

    /// <summary>
    /// Null or blank codes become "", which every missing-code count treats as no code. Groups
    /// builds on this: it skips empty codes, groups and orders codes ordinally, and keeps a group
    /// if its code contains the search text case-sensitively or if any one medicine name matches
    /// ignoring case, in which case the whole group is shown.
    /// </summary>
    private static string Hsn(JsonNode p) => ((string?)p["hsnCode"] ?? "").Trim();

    /// <summary>One row per code, in code order.</summary>
    private List<IGrouping<string, JsonNode>> Groups(string want) =>
        Active.Where(p => Hsn(p).Length > 0)
            .GroupBy(Hsn, StringComparer.Ordinal)
            .OrderBy(g => g.Key, StringComparer.Ordinal)
            .Where(g => want.Length == 0
                        || g.Key.Contains(want, StringComparison.Ordinal)
                        || g.Any(p => ((string?)p["name"] ?? "")
                                .Contains(want, StringComparison.OrdinalIgnoreCase)))
            .ToList();

    private void RenderHeader()
    {
        _header.Children.Clear();

        _header.Children.Add(GridKit.Docked(
            GridKit.Words(GridKit.T("gr.hsn"), 15, GridKit.B("Ink"), FontWeights.Bold),
            Dock.Left, new Thickness(0, 0, 12, 0)));

        // The codes stat uses Groups(""), so it ignores the search box. The missing stat is
        // highlighted while that tab is open, and clicking it opens the tab.
        bool loaded = _items is not null;

        // Without a list there is nothing for these to say — a `0` would read as
        // "every medicine is missing a code" rather than "we could not find out".
        UniformGrid stats = GridKit.Stats(
        [
            GridKit.Stat("Icon.Pill", GridKit.T("gr.c.medicines"), loaded ? GridKit.Count(Active.Count) : null,
                false, null, true),
            GridKit.Stat("Icon.CircleAlert", GridKit.T("gr.t.noHsn"), loaded ? GridKit.Count(Active.Count(p => Hsn(p).Length == 0)) : null,
                _tab == "missing", () => Open("missing"), true),
            GridKit.Stat("Icon.Hash", GridKit.T("gr.c.codes"), loaded ? GridKit.Count(Groups("").Count) : null,
                false, null, true)
        ]);
        stats.VerticalAlignment = VerticalAlignment.Center;
        _header.Children.Add(stats);
    }

    private void Open(string tab)
    {
        // Used both by the missing-code stat and by the tab strip; the tab persists across
        // searches and saves.
        _tab = tab;
        Render();
    }

    private async Task Load()
    {
        try
        {
            _items = await GstScreens.AllProducts(_api);
        }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException)
        {
            // The list is cleared so the header stats show no numbers. Render is skipped, so the
            // tab strip and column heads keep whatever they last showed, which is nothing after a
            // first failed load.
            _items = null;
            _rows.Children.Clear();

            _rows.Children.Add(new Border
            {
                Padding = new Thickness(14),
                Child = GridKit.Words(GridKit.T("rp.failed"), 13, GridKit.Hex("#b3261e"))
            });
            return;
        }

        Render();
    }

    private void Render()
    {
        RenderHeader();

        // The "all" and "missing" tab counts ignore the search, while the byHsn count follows it:
        // searching "Para" might leave the all badge at 120 but drop byHsn to 2 groups.
        int missing = Active.Count(p => Hsn(p).Length == 0);
        string want = _search.Text.Trim();
        List<IGrouping<string, JsonNode>> byHsn = Groups(want);

        _tabs.Content = GridKit.Tabs(
        [
            ("all", "gr.t.medicines"),
            ("missing", "gr.t.noHsn"),
            ("byHsn", "gr.t.byHsn")
        ], _tab, new JsonObject
        {
            ["all"] = Active.Count,
            ["missing"] = missing,
            ["byHsn"] = byHsn.Count
        }, Open);

        _rows.Children.Clear();

        // With no list the header and tabs are still drawn, but the row area is left empty.
        if (_items is null)
        {
            return;
        }

        // ———— One row per code ————
        if (_tab == "byHsn")
        {
            _columns = [new GridLength(32), new GridLength(14, GridUnitType.Star),
                new GridLength(24, GridUnitType.Star), new GridLength(10, GridUnitType.Star),
                new GridLength(12, GridUnitType.Star), new GridLength(40, GridUnitType.Star)];

            _heads.Content = GridKit.Heads(_columns, ["#", GridKit.T("gr.c.hsn"), GridKit.T("gr.c.desc"),
                GridKit.T("gr.c.medicines"), GridKit.T("gr.c.rates"), GridKit.T("gr.c.medicine")], [3]);

            int n = 0;

            foreach (IGrouping<string, JsonNode> g in byHsn)
            {
                Grid row = GridKit.RowGrid(_columns);

                (string? pharma, string why) =
                    GstRules.PharmaHsn.FirstOrDefault(h => g.Key.StartsWith(h.Prefix, StringComparison.Ordinal));

                // Rates are deduplicated and sorted ascending before wording, so a group holding
                // 1200, 500 and 1200 lists 500 then 1200. Names are joined in load order.
                string[] cells =
                [
                    (++n).ToString(CultureInfo.InvariantCulture),
                    g.Key,
                    pharma is null ? "—" : GridKit.T(why),
                    g.Count().ToString(CultureInfo.InvariantCulture),
                    string.Join(", ", g.Select(p => Js.Whole(p["gstRateBp"])).Distinct().Order()
                                       .Select(bp => GstRules.RateWord(bp))),
                    string.Join(", ", g.Select(p => (string)p["name"]!))
                ];

                // Column 0 is dimmed, the code in column 1 is semibold, and only the name list in
                // column 5 gets a tooltip, since it can be long.
                for (int i = 0; i < cells.Length; i++)
                {
                    row.Children.Add(ListPage.Text(cells[i], i, _columns.Length,
                        i == 0 ? GridKit.B("Ink2") : null,
                        i is 1 ? FontWeights.SemiBold : null,
                        tip: i == 5));
                }

                _rows.Children.Add(new Border
                {
                    Child = row,
                    BorderBrush = GridKit.GridLine,
                    BorderThickness = new Thickness(0, 0, 0, 1)
                });
            }

            if (byHsn.Count == 0)
            {
                _rows.Children.Add(GridKit.Empty(GridKit.T("rp.noneNow")));
            }

            return;
        }

        // ———— One row per medicine ————
        _columns = [new GridLength(32), new GridLength(38, GridUnitType.Star), new GridLength(18, GridUnitType.Star),
            new GridLength(16, GridUnitType.Star), new GridLength(12, GridUnitType.Star), new GridLength(16, GridUnitType.Star)];

        _heads.Content = GridKit.Heads(_columns, ["#", GridKit.T("gr.c.medicine"), GridKit.T("gr.c.hsn"),
            GridKit.T("gr.c.rate"), GridKit.T("gr.c.split"), ""]);

        // Search is applied after the tab filter. Names match ignoring case, while codes match as
        // a case-sensitive substring.
        List<JsonNode> rows = (_tab == "missing" ? Active.Where(p => Hsn(p).Length == 0) : Active)
            .Where(p => want.Length == 0
                        || ((string?)p["name"] ?? "").Contains(want, StringComparison.OrdinalIgnoreCase)
                        || Hsn(p).Contains(want, StringComparison.Ordinal))
            .ToList();

        int line = 0;

        foreach (JsonNode p in rows)
        {
            _rows.Children.Add(Line(p, ++line));
        }

        if (rows.Count == 0)
        {
            // "Every medicine has a code" is claimed only when nothing is being searched;
            // otherwise an empty missing tab may just mean the search found nothing.
            _rows.Children.Add(GridKit.Empty(
                _tab == "missing" && want.Length == 0 ? GridKit.T("gr.h.allHave") : GridKit.T("rp.noneNow")));
        }
    }

    private Border Line(JsonNode p, int n)
    {
        string name = (string?)p["name"] ?? "";
        // Taken from the six per-medicine columns Render has just set.
        int columnCount = _columns.Length;
        Grid row = GridKit.RowGrid(_columns);

        row.Children.Add(ListPage.Text(n.ToString(CultureInfo.InvariantCulture),
            0, columnCount, GridKit.B("Ink2")));
        row.Children.Add(ListPage.Text(name, 1, columnCount, weight: FontWeights.SemiBold, tip: true));

        // Starts from the trimmed stored code; the box is disabled rather than hidden for users
        // without manage rights.
        TextBox hsn = new()
        {
            Text = Hsn(p), MaxLength = 8,
            Height = 24, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center,
            IsEnabled = CanEdit
        };

        AutomationProperties.SetName(hsn, GridKit.T("gr.c.hsn") + ": " + name);
        // Hovering the code box lists each known prefix with its description as a guide for what
        // to type.
        hsn.ToolTip = string.Join("\n", GstRules.PharmaHsn.Select(h => h.Prefix + " — " + GridKit.T(h.Why)));

        ComboBox rate = new()
        {
            Height = 24, FontSize = 12.5, VerticalContentAlignment = VerticalAlignment.Center,
            IsEnabled = CanEdit
        };

        AutomationProperties.SetName(rate, GridKit.T("gr.c.rate") + ": " + name);

        // The rate the medicine carries now. It is the fallback when nothing is selected and the
        // baseline for the dirty check until a save replaces the stored value.
        int now = (int)Js.Whole(p["gstRateBp"]);
        List<(int bp, bool old)> rates = [.. GstRules.Rates];

        if (!rates.Any(r => r.bp == now)) // keep whatever the medicine already carries — old or unknown
        {
            rates.Add((now, true));
        }

        foreach ((int bp, bool old) in rates)
        {
            rate.Items.Add(new ComboBoxItem
            {
                Content = GstRules.RateWord(bp) + (old ? " (" + GridKit.T("gr.m.old") + ")" : ""),
                Tag = bp,
                IsSelected = bp == now
            });
        }

        TextBlock split = GridKit.Words(Split(now), 12.5, GridKit.B("Ink2"));

        // The button is created with an empty action; the real Save is attached to Click below. It
        // stays collapsed until the row differs from the stored values.
        Button save = GridKit.Primary("Icon.Save", GridKit.T("gr.h.save"), () => { });
        save.Height = 24;
        save.Visibility = Visibility.Collapsed;

        ContentControl state = new() { Focusable = false };

        // Compares against p rather than against the first-loaded values, so after a save updates
        // p the row counts as clean again. The status message is cleared only when something
        // differs, so "saved" stays shown until the next edit.
        void Dirty(object? _, object? _2)
        {
            int bp = rate.SelectedItem is ComboBoxItem { Tag: int t } ? t : now;
            split.Text = Split(bp);

            bool changed = hsn.Text.Trim() != Hsn(p) || bp != (int)Js.Whole(p["gstRateBp"]);
            save.Visibility = changed ? Visibility.Visible : Visibility.Collapsed;

            if (changed)
            {
                state.Content = null;
            }
        }

        async Task Save()
        {
            string code = hsn.Text.Trim();

            // An empty code passes, and is sent as null to clear the code; only non-empty input
            // must match HsnRe.
            if (code.Length > 0 && !GstRules.HsnRe.IsMatch(code))
            {
                state.Content = GridKit.Words(GridKit.T("gr.h.badHsn"), 11.5, GridKit.Hex("#b3261e"));
                return;
            }

            // Disabled while the request is in flight so a second click or Enter cannot send a
            // duplicate; finally re-enables it on every outcome.
            save.IsEnabled = false;
            int sent = rate.SelectedItem is ComboBoxItem { Tag: int s } ? s : now;

            try
            {
                await _api.Patch("/products/" + (string?)p["id"], new JsonObject
                {
                    ["hsnCode"] = code.Length > 0 ? code : null,
                    ["gstRateBp"] = sent
                });

                // So a second line keeps the codes already written, not the ones as loaded.
                p["hsnCode"] = code.Length > 0 ? code : null;
                p["gstRateBp"] = sent;
                // Runs after p is updated, so it finds no change and hides the button. The saved
                // message is set afterwards because a changed row would clear it.
                Dirty(null, null);
                state.Content = GridKit.Words("✓ " + GridKit.T("gr.h.saved"), 12, GridKit.B("Sales"));
                RenderHeader(); // missing-HSN went down by one
            }
            catch (ServerError e) when (e.Status is >= 400 and < 500)
            {
                state.Content = GridKit.Words(e.Fields.Count > 0 ? string.Join(" ", e.Fields.Values) : e.Message,
                    11.5, GridKit.Hex("#b3261e"));
            }
            catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException)
            {
                state.Content = GridKit.Words(GridKit.T("rp.failed"), 11.5, GridKit.Hex("#b3261e"));
            }
            finally
            {
                save.IsEnabled = true;
            }
        }

        // Attached after the combo items are filled, so the initial IsSelected does not run Dirty.
        hsn.TextChanged += Dirty;
        rate.SelectionChanged += Dirty;

        // Enter saves only while the button is visible, that is, when the row has changes; marking
        // it handled keeps the key from going further.
        hsn.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter && save.Visibility == Visibility.Visible)
            {
                e.Handled = true;
                await Save();
            }
        };

        save.Click += async (_, _) => await Save();

        row.Children.Add(GridKit.Cell(hsn, 2, 30, columnCount, 4));
        row.Children.Add(GridKit.Cell(rate, 3, 30, columnCount, 4));
        row.Children.Add(GridKit.Cell(split, 4, 30, columnCount, 7));

        StackPanel actions = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        actions.Children.Add(save);
        actions.Children.Add(state);
        row.Children.Add(GridKit.Cell(actions, 5, 30, columnCount, 4));

        return new Border
        {
            Child = row,
            BorderBrush = GridKit.GridLine,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
    }

    /// <summary>
    /// Splits the rate into two equal halves using decimal division, so an odd value such as 5
    /// becomes 2.5 + 2.5 instead of being truncated to 2 + 2.
    /// </summary>
    private static string Split(int bp) =>
        GstRules.RateWord(bp / 2m) + " + " + GstRules.RateWord(bp / 2m);
}
