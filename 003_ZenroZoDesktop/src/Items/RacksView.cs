/*
 * A WPF panel that lists storage racks from "/stock/racks" with a search box, a status filter,
 * paging and a side panel showing the selected rack's facts and medicines. Typing is debounced by
 * a 250 ms timer. Filter, tab, stat and pager changes all end in Load. Load fetches one page,
 * picks a rack, redraws stats, tabs, rows and footer, and then calls LoadDetails, which fetches
 * that rack's medicines. Both fetches carry sequence counters so a slower, older answer never
 * overwrites a newer one. The field _filling stops programmatic changes to the status box from
 * starting a second load, and _note carries the last move result across redraws.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using ZenroZo.Application;
using ZenroZo.Desktop.Shell;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace ZenroZo.Desktop.Items;

public sealed class RacksView : UserControl
{
    /// <summary>
    /// Supplies the API client, the user's permission info and navigation.
    /// </summary>
    private readonly ShellView _shell;
    private readonly ShopServer _api;
    /// <summary>
    /// Debounce timer: each keystroke restarts it, so it ticks only after 250 ms without typing.
    /// </summary>
    private readonly DispatcherTimer _typing = new() { Interval = System.TimeSpan.FromMilliseconds(250) };
    private readonly TextBox _search = new();
    private readonly ComboBox _status = new()
    {
        Height = 26,
        FontSize = 12.5,
        VerticalContentAlignment = VerticalAlignment.Center,
    };
    private readonly ContentControl _stats = new() { Focusable = false };
    private readonly ContentControl _tabs = new() { Focusable = false };
    private readonly StackPanel _rows = new();
    private readonly ContentControl _foot = new() { Focusable = false };
    private readonly ContentControl _details = new() { Focusable = false };

    /// <summary>
    /// The current filter key, one of the TabList keys. It is sent as the "show" query value.
    /// </summary>
    private string _show = "all";
    /// <summary>
    /// The trimmed search text last sent to the server, not the live box text.
    /// </summary>
    private string _q = "";
    /// <summary>
    /// Pages are 1-based. The offset is (page − 1) × size, so page 3 at 50 rows asks for offset
    /// 100.
    /// </summary>
    private int _page = 1;
    private int _size = 50;
    /// <summary>
    /// The last list response, holding summary, counts, total, items and racks. It is null before
    /// the first answer or after a failed call.
    /// </summary>
    private JsonNode? _data;
    private List<JsonNode> _lines = [];
    /// <summary>
    /// Rows show loading placeholders until the first Load finishes. A failed call also sets this,
    /// so the empty message appears instead.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// The selected rack name. Null means nothing is picked, and "none" is a pseudo-selection for
    /// medicines without a rack.
    /// </summary>
    private string? _picked;
    /// <summary>
    /// Sequence numbers for list requests (_ask) and medicine requests (_askMeds). An answer is
    /// applied only if no newer request of its kind has started.
    /// </summary>
    private int _ask;
    private int _askMeds;
    /// <summary>
    /// True while code itself sets the status box, so its SelectionChanged handler does not reload.
    /// </summary>
    private bool _filling;
    /// <summary>
    /// Outcome of the last move. It lives in a field because MoveBox is rebuilt on every details
    /// redraw and reads it back.
    /// </summary>
    private (bool Ok, string Text)? _note;

    public RacksView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        Content = Build();
        _typing.Tick += async (_, _) =>
        {
            // Stopping first makes the timer fire once per pause in typing.
            _typing.Stop();
            var q = _search.Text.Trim();
            // Adding only surrounding spaces leaves the trimmed text unchanged, so no request is
            // made.
            if (q == _q)
            {
                return;
            }
            _q = q;
            // A new search always starts again from page 1.
            _page = 1;
            await Load();
        };
        _search.TextChanged += (_, _) =>
        {
            _typing.Stop();
            _typing.Start();
        };
        // Loads every time the control is attached. Unloading stops the timer so a pending tick
        // does not fire.
        Loaded += async (_, _) => await Load();
        Unloaded += (_, _) => _typing.Stop();
    }

    /// <summary>
    /// With no user info every permission is refused, so manage-only controls are hidden.
    /// </summary>
    private bool Can(string permission) => _shell.Info?.Can(permission) ?? false;

    /// <summary>Spreadsheet, the whole filtered list, first page or last.</summary>
    private Task Export() => ItemActions.Export(_shell, "racks", GridKit.T("rk.title"),
        async () => (await ItemActions.AllOffsets(_api, "/stock/racks",
                ("show", _show), ("q", _q)))
            .Select(r => ItemActions.Row(r, [
                (r: "rk.colRack", f: "rack", k: 't'),
                (r: "rk.colMedicines", f: "medicines", k: 'n'),
                (r: "rk.colInStock", f: "inStock", k: 'n'),
                (r: "co.colLow", f: "low", k: 'n'),
                (r: "xl.out", f: "out", k: 'n'),
                (r: "rk.colExpiring", f: "expiring", k: 'n'),
                (r: "rk.colQty", f: "qty", k: 'n'),
                (r: "rk.colValue", f: "valuePaise", k: 'r'),
            ])).ToList());

    // ---------------------------------------------------------------- helpers

    private static readonly (string Key, string Label)[] TabList =
    [
        ("all", "rk.tabAll"),
        ("reorder", "rk.tabReorder"),
        ("expiring", "rk.tabExpiring"),
    ];

    /// <summary>
    /// Nine columns: running number, rack, medicines, in stock, low/out, expiring, quantity, value
    /// and the row menu. The first and last have fixed widths and the rest share the width by
    /// stars. Row fills cells 0 to 8 in this order.
    /// </summary>
    private static readonly GridLength[] Columns =
    [
        new(34),
        new(16, GridUnitType.Star),
        new(13, GridUnitType.Star),
        new(13, GridUnitType.Star),
        new(17, GridUnitType.Star),
        new(12, GridUnitType.Star),
        new(11, GridUnitType.Star),
        new(15, GridUnitType.Star),
        new(32),
    ];

    /// <summary>A null answer means the call failed.</summary>
    private async Task<JsonNode?> Ask(string rest,
                params (string Key, string Value)[] query)
    {
        // Only server, HTTP and cancellation errors become null. Any other exception still
        // propagates to the caller.
        try
        {
            return await _api.Get(rest, query);
        }
        catch (Exception e) when (e is ServerError or HttpRequestException
            or TaskCanceledException)
        {
            // Load turns this null into an empty list, and LoadDetails into no medicines.
            return null;
        }
    }

    /// <summary>Same trim and case as the server — the label has to match the
    /// filter to show anything.</summary>
    public static string RackName(string rack) =>
        string.Join(' ', rack.Split(' ', System.StringSplitOptions.RemoveEmptyEntries))
            .ToUpperInvariant();

    // ------------------------------------------------------------------- shaping

    private UIElement Build()
    {
        // Four rows: header, stats, search bar, and the list with details filling the remaining
        // height.
        var root = new Grid { Margin = new Thickness(12, 10, 12, 12) };
        foreach (var h in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
        {
            root.RowDefinitions.Add(new RowDefinition { Height = h });
        }
        // Sets the inherited text colour for everything inside the root.
        TextElement.SetForeground(root, GridKit.B("Ink"));

        // Add medicine, plus the export beside it.
        var head = new DockPanel();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        // Adding a medicine needs product.manage. The export button beside it is always shown.
        if (Can("product.manage"))
        {
            buttons.Children.Add(GridKit.Primary("Icon.Plus", GridKit.T("co.addMedicine"),
                () => _shell.Navigate("/medicines/new")));
        }
        // The export task is discarded, so the click handler returns at once.
        var share = GridKit.Outline("Icon.Upload", GridKit.T("co.export"), () => _ = Export(), 28);
        share.Margin = new Thickness(8, 0, 0, 0);
        buttons.Children.Add(share);
        // The buttons are docked before the title is added, so the title, as the last child, fills
        // the remaining width.
        head.Children.Add(GridKit.Docked(buttons, Dock.Right));
        head.Children.Add(GridKit.Words(GridKit.T("rk.title"), 15, GridKit.B("Ink"), FontWeights.Bold));
        root.Children.Add(head);

        // Stats
        _stats.Margin = new Thickness(0, 8, 0, 8);
        Grid.SetRow(_stats, 1);
        root.Children.Add(_stats);
        // At build time _data is null, so every badge starts empty.
        RenderStats();

        // Search + status
        var bar = new Grid();
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var box = GridKit.SearchBox(_search, GridKit.T("rk.search"));
        box.Margin = new Thickness(0, 0, 8, 0);
        bar.Children.Add(box);
        // One status item per tab key, with the key in Tag. Only "all" gets the combined "status:
        // all" label.
        foreach (var (key, label) in TabList)
        {
            _status.Items.Add(new ComboBoxItem
            {
                Content = key == "all"
                    ? $"{GridKit.T("rk.status")}: {GridKit.T("rk.all")}"
                    : GridKit.T(label),
                Tag = key,
            });
        }
        // Set before the handler is attached, so building the control does not trigger a load.
        _status.SelectedIndex = 0;
        _status.SelectionChanged += async (_, _) =>
        {
            // Skipped while code is changing the selection, such as in SetShow or Clear.
            if (!_filling && _status.SelectedItem is ComboBoxItem { Tag: string key })
            {
                await SetShow(key);
            }
        };
        AutomationProperties.SetName(_status, GridKit.T("rk.status"));
        _status.Margin = new Thickness(0, 0, 8, 0);
        bar.Children.Add(GridKit.At(_status, 1));
        bar.Children.Add(GridKit.At(GridKit.Outline("Icon.RotateCcw", GridKit.T("ct.clear"), async () =>
        {
            // Clearing the text restarts the debounce timer. Its tick then finds "" equal to the
            // reset _q and does nothing, so this handler's Load is the only one.
            _filling = true;
            _search.Text = "";
            _status.SelectedIndex = 0;
            _filling = false;
            _q = "";
            _show = "all";
            _page = 1;
            await Load();
        }, 26), 2));
        Grid.SetRow(bar, 2);
        root.Children.Add(bar);

        // List on the left taking the remaining width, an 8 px gap, and a fixed 356 px details
        // panel.
        var wide = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        wide.ColumnDefinitions.Add(new ColumnDefinition());
        wide.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        wide.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(356) });
        // The numeric columns 2, 3, 5, 6 and 7 are right-aligned.
        var heads = GridKit.Heads(Columns,
            ["#", GridKit.T("rk.colRack"), GridKit.T("rk.colMedicines"),
            GridKit.T("rk.colInStock"), GridKit.T("rk.colLow"),
            GridKit.T("rk.colExpiring"), GridKit.T("rk.colQty"),
            GridKit.T("rk.colValue"), ""],
            right: [2, 3, 5, 6, 7]);
        wide.Children.Add(GridKit.ListCard(_tabs, heads, _rows, _foot));
        Grid.SetColumn(_details, 2);
        wide.Children.Add(_details);
        Grid.SetRow(wide, 3);
        root.Children.Add(wide);

        // Drawn before any data exists: tabs without counts, and details showing the pick prompt
        // because _picked is still null.
        RenderTabs();
        RenderDetails(null, null);
        return root;
    }

    private void RenderStats()
    {
        // Counts for the stat badges come from the response summary. They are null until a list
        // has loaded.
        var s = _data?["summary"];
        // A badge stays empty until the summary has counted it.
        string? Badge(string key)
        {
            var v = s?[key];
            return v == null ? null : GridKit.Count(Js.Whole(v));
        }
        // The racks stat is active only for "all" without the no-rack pick. Clicking it clears the
        // pick and forces a reload even when already on "all", so Load picks the first rack again.
        _stats.Content = GridKit.Stats([
            GridKit.Stat("Icon.Rows3", GridKit.T("rk.racks"), Badge("racks"),
                _show == "all" && _picked != "none", async () =>
                {
                    _picked = null;
                    await SetShow("all", always: true);
                }),
            GridKit.Stat("Icon.Pill", GridKit.T("rk.medicines"), Badge("medicines")),
            GridKit.Stat("Icon.TriangleAlert", GridKit.T("rk.reorder"), Badge("reorder"),
                _show == "reorder", () => _ = SetShow("reorder")),
            GridKit.Stat("Icon.CalendarClock", GridKit.T("rk.expiring"), Badge("expiring"),
                _show == "expiring", () => _ = SetShow("expiring")),
            GridKit.Stat("Icon.MapPinOff", GridKit.T("rk.noRack"), Badge("noRack"),
                _picked == "none", async () =>
                {
                    // Choosing loose medicines does not reload the list. It redraws stats and rows
                    // so no row stays highlighted, clears the old move note and fetches the
                    // no-rack medicines.
                    _picked = "none";
                    _note = null;
                    RenderStats();
                    RenderRows();
                    await LoadDetails();
                }),
        ]);
    }

    /// <summary>Switches the list and keeps the status box in step.</summary>
    private async Task SetShow(string show, bool always = false)
    {
        // Repeating the current filter is a no-op unless forced, as the racks stat does.
        if (show == _show && !always)
        {
            return;
        }
        _show = show;
        _page = 1;
        // Guards the selection change below. A key with no matching item leaves the box with no
        // selection.
        _filling = true;
        _status.SelectedItem = _status.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == show);
        _filling = false;
        await Load();
    }

    /// <summary>
    /// Counts per tab come from the response's "counts" node and are absent before the first load.
    /// </summary>
    private void RenderTabs() => _tabs.Content = GridKit.Tabs(TabList, _show, _data?["counts"],
        async key => await SetShow(key));

    private async Task Load()
    {
        // Taken before awaiting, so a later call bumps the number while this one is in flight.
        var ask = ++_ask;
        var data = await Ask("/stock/racks",
            ("show", _show), ("q", _q),
            ("limit", _size.ToString(CultureInfo.InvariantCulture)),
            ("offset", ((_page - 1) * _size).ToString(CultureInfo.InvariantCulture)));
        // For example, if a search starts request 2 while request 1 is pending, request 1's late
        // answer is dropped here.
        if (ask != _ask)
        {
            return;
        }
        // A failed call gives null data and an empty list, so the empty message and zero totals
        // appear.
        _data = data;
        _lines = data?["items"]?.AsArray().Select(n => n!).ToList() ?? new List<JsonNode>();
        _loaded = true;
        // The no-rack pick survives reloads. Otherwise the current rack is kept only if it appears
        // on this page, else the first row's rack is picked, or null when the page is empty.
        if (_picked != "none" &&
            (_picked == null || _lines.All(l => (string?)l["rack"] != _picked)))
        {
            _picked = (string?)_lines.FirstOrDefault()?["rack"];
        }
        RenderStats();
        RenderTabs();
        RenderRows();
        RenderFoot();
        // Runs last because it reads the _lines and _picked just set.
        await LoadDetails();
    }

    /// <summary>
    /// Total matching racks across all pages. It is 0 when missing, which the pager treats as one
    /// page.
    /// </summary>
    private int Total
    {
        get
        {
            var t = _data?["total"];
            return t == null ? 0 : (int)Js.Whole(t);
        }
    }

    /// <summary>
    /// Three states: loading placeholders, an empty message, or one row per rack.
    /// </summary>
    private void RenderRows()
    {
        _rows.Children.Clear();
        if (!_loaded)
        {
            foreach (var el in GridKit.Loading())
            {
                _rows.Children.Add(el);
            }
            return;
        }
        if (_lines.Count == 0)
        {
            // With a search active, the message names the query and adds a hint.
            _rows.Children.Add(GridKit.Empty(
                _q.Length > 0 ? GridKit.T("rk.noneSearch", ("q", _q)) : GridKit.T("rk.none"),
                _q.Length > 0 ? GridKit.T("rk.noneHint") : null));
            return;
        }
        for (var i = 0; i < _lines.Count; i++)
        {
            // Numbering continues across pages, so at size 50 page 2 starts at 51.
            _rows.Children.Add(Row(_lines[i], ((_page - 1) * _size) + i + 1));
        }
    }

    /// <summary>
    /// Builds one list row; n is the running number across pages.
    /// </summary>
    private UIElement Row(JsonNode r, int n)
    {
        var rack = (string?)r["rack"] ?? "";
        var count = Columns.Length;
        var picked = rack == _picked;
        var inStock = GridKit.N(r["inStock"]);
        var expiring = GridKit.N(r["expiring"]);

        var row = GridKit.RowGrid(Columns);
        var number = GridKit.Words(
            n.ToString(CultureInfo.InvariantCulture), 12.5, GridKit.B("Ink2"), null);
        number.TextAlignment = TextAlignment.Center;
        row.Children.Add(GridKit.Cell(number, 0, 32, count, 7));
        row.Children.Add(GridKit.Cell(
            GridKit.Words(rack, 13, GridKit.B("Ink"), FontWeights.SemiBold), 1, 32, count, 7));
        row.Children.Add(GridKit.Cell(
            GridKit.Right(GridKit.Words(GridKit.Count(GridKit.N(r["medicines"])), 13)), 2, 32, count, 7));
        // Shown as "n of m" medicines in stock, in red semibold when none are.
        row.Children.Add(GridKit.Cell(
            GridKit.Right(GridKit.Words(
                GridKit.T("co.inStockOf", ("n", GridKit.Count(inStock)),
                    ("m", GridKit.Count(GridKit.N(r["medicines"])))), 13,
                inStock == 0 ? GridKit.B("Danger") : GridKit.B("Ink"),
                inStock == 0 ? FontWeights.SemiBold : FontWeights.Normal)), 3, 32, count, 7));
        var (tone, weight) = GridKit.LowOutTone(r);
        row.Children.Add(GridKit.Cell(
            GridKit.Words(GridKit.LowOut(r), 13, tone, weight), 4, 32, count, 7));
        // A dash replaces zero expiring batches, and any positive count is amber.
        row.Children.Add(GridKit.Cell(
            GridKit.Right(GridKit.Words(expiring > 0 ? GridKit.Count(expiring) : "—",
                13, expiring > 0 ? GridKit.Amber : GridKit.B("Ink2"),
                expiring > 0 ? FontWeights.Medium : FontWeights.Normal)), 5, 32, count, 7));
        row.Children.Add(GridKit.Cell(
            GridKit.Right(GridKit.Words(MedicineRules.Qty((string?)r["qty"]), 13)), 6, 32, count, 7));
        row.Children.Add(GridKit.Cell(
            GridKit.Right(GridKit.Words(GridKit.Value(r), 13)), 7, 32, count, 7));

        // The rack's own shortcuts lead to the medicine list, already
        // filtered to this rack.
        if (rack.Length > 0 && rack != "none")
        {
            // Only a named rack gets the menu, which opens the medicine list filtered to it. A
            // blank or "none" rack gets an empty cell instead.
            row.Children.Add(GridKit.MoreCell(8, 32, count, rack, b =>
                ItemActions.Menu(b, ItemActions.GroupMenu(_shell,
                    new MedicineFilter(null, rack, null, null, null), $"{GridKit.T("mf.rack")} {rack}"))));
        }
        else
        {
            row.Children.Add(GridKit.Cell(new TextBlock(), 8, 32, count, 7));
        }

        // Clicking the already-picked rack does nothing. Picking another rack only redraws rows to
        // move the highlight and fetches its medicines, without reloading the list.
        return GridKit.Line(row, picked, rack, async () =>
        {
            if (_picked == rack)
            {
                return;
            }
            _picked = rack;
            _note = null;
            RenderStats();
            RenderRows();
            await LoadDetails();
        });
    }

    private void RenderFoot()
    {
        // Example: page 2, size 50, 30 rows, total 80 gives 51 to 80 and ceil(80/50) = 2 pages. An
        // empty page gives 0 to 0, and pages never drop below 1.
        var from = _lines.Count == 0 ? 0 : ((_page - 1) * _size) + 1;
        var to = from == 0 ? 0 : from + _lines.Count - 1;
        var pages = System.Math.Max(1, (int)System.Math.Ceiling(Total / (double)_size));
        // Choosing a page keeps the size. Changing the size returns to page 1 so the offset stays
        // within range.
        _foot.Content = GridKit.Pager(GridKit.T("rk.showing",
            ("from", GridKit.Count(from)), ("to", GridKit.Count(to)), ("n", GridKit.Count(Total))),
            _page, pages, _size,
            async p => { _page = p; await Load(); },
            async n => { _size = n; _page = 1; await Load(); });
    }

    // ------------------------------------------------------------------ details

    private JsonNode? Picked => _lines.FirstOrDefault(l => (string?)l["rack"] == _picked);

    private async Task LoadDetails()
    {
        // The no-rack pick has no list row, so line is null for it.
        var line = _picked == "none" ? null : Picked;
        // No pick, or a pick missing from the page, shows the prompt and asks nothing.
        if (_picked != "none" && line == null)
        {
            RenderDetails(null, null);
            return;
        }
        // Shows the rack's facts at once while its medicines load.
        RenderDetails(line, null);
        var ask = ++_askMeds;
        // _picked is non-null here: it is either "none" or matched a row.
        var data = await Ask("/stock/racks/medicines", ("rack", _picked!));
        // A newer pick made while this request was pending wins.
        if (ask != _askMeds)
        {
            return;
        }
        RenderDetails(line, data?["items"]?.AsArray());
    }

    private void RenderDetails(JsonNode? r, JsonArray? meds)
    {
        // Loose mode shows the no-rack medicines: a banner and table only, without rack facts.
        var loose = _picked == "none";
        if (r == null && !loose)
        {
            _details.Content = GridKit.Nothing("company-stock", GridKit.T("rk.pick"));
            return;
        }
        var items = meds?.Select(n => n!).ToList();

        var panel = new StackPanel();
        // The rack banner counts medicines and companies, while the loose banner uses the
        // summary's no-rack count.
        panel.Children.Add(GridKit.Banner("company-stock", new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                GridKit.Words(loose ? GridKit.T("rk.looseTitle") : (string?)r!["rack"] ?? "",
                    15, GridKit.B("Ink"), FontWeights.SemiBold),
                GridKit.Words(loose ? GridKit.T("rk.looseCounts",
                        ("n", GridKit.Count(GridKit.N(_data?["summary"]?["noRack"])))) :
                    GridKit.T("rk.counts", ("n", GridKit.Count(GridKit.N(r!["medicines"]))),
                        ("c", GridKit.Count(GridKit.N(r!["companies"])))), 12, GridKit.B("Ink2")),
            },
        }));
        if (!loose)
        {
            var inStock = GridKit.N(r!["inStock"]);
            var expiring = GridKit.N(r!["expiring"]);
            var (tone, weight) = GridKit.LowOutTone(r!);
            var fields = new List<(string Label, TextBlock Value)>
            {
                (GridKit.T("rk.colInStock"), GridKit.Words(
                    GridKit.T("co.inStockOf", ("n", GridKit.Count(inStock)),
                        ("m", GridKit.Count(GridKit.N(r!["medicines"])))), 12.5,
                    inStock == 0 ? GridKit.B("Danger") : GridKit.B("Sales"), FontWeights.SemiBold)),
                (GridKit.T("rk.colLow"), GridKit.Words(GridKit.LowOut(r!), 12.5, tone, weight)),
                (GridKit.T("rk.colExpiring"), GridKit.Words(expiring == 0 ? "—" :
                    expiring == 1 ? GridKit.T("co.batch1") :
                    GridKit.T("co.batches", ("n", GridKit.Count(expiring))), 12.5,
                    expiring > 0 ? GridKit.Amber : GridKit.B("Ink"))),
                (GridKit.T("rk.colQty"), GridKit.Words(MedicineRules.Qty((string?)r!["qty"]), 12.5)),
            };
            // Cost value appears only when the response carries the valuePaise key. A null value
            // there shows a dash.
            if (r is JsonObject obj && obj.ContainsKey("valuePaise"))
            {
                fields.Add((GridKit.T("co.costValue"),
                    GridKit.Words(r!["valuePaise"] is { } v ? MedicineRules.Rupees(Js.Whole(v)) : "—", 12.5)));
            }
            panel.Children.Add(GridKit.Facts(fields, 104));
        }

        var medsTitle = GridKit.Words(GridKit.T("rk.meds"), 12.5, GridKit.B("Ink"), FontWeights.SemiBold);
        medsTitle.Margin = new Thickness(0, 8, 0, 4);
        panel.Children.Add(medsTitle);
        // Today's date in India, computed from UTC, is what the expiry cells compare against.
        var today = ZenroZo.Application.India.Today(System.DateTimeOffset.UtcNow);
        panel.Children.Add(GridKit.MiniTable([38, 28, 13, 21],
            [GridKit.T("ct.medName"), GridKit.T("ct.medCompany"), GridKit.T("ct.medQty"), GridKit.T("ct.medExpiry")],
            right: [2],
            items?.Select(m => new FrameworkElement[]
            {
                GridKit.Words((string?)m["label"] ?? "", 12),
                GridKit.Words((string?)m["brand"] ?? "—", 12, GridKit.B("Ink2")),
                GridKit.StockText((string?)m["qty"], (string?)m["status"], 12),
                GridKit.ExpiryText((string?)m["firstBatch"]?["expiry"], today, 12),
            }).ToList()));

        // Moving needs the product to change, and that's manage's call alone.
        if (Can("product.manage") && items is { Count: > 0 })
        {
            // Shown only to managers, and only once a non-empty medicine list has arrived, so not
            // while loading.
            panel.Children.Add(MoveBox(items));
        }
        // Advice priority: loose first, then shortfall (low plus out, e.g. 2 + 1 = 3 to reorder),
        // then expiring batches, else all fine.
        var shortfall = loose ? 0L : GridKit.N(r!["low"]) + GridKit.N(r!["out"]);
        var soon = loose ? 0L : GridKit.N(r!["expiring"]);
        panel.Children.Add(loose ? GridKit.Advice(GridKit.T("rk.adviceLoose"), "amber")
            : shortfall > 0 ? GridKit.Advice(GridKit.T("rk.adviceReorder", ("n", GridKit.Count(shortfall))), "orange")
            : soon > 0 ? GridKit.Advice(GridKit.T("rk.adviceExpiring", ("n", GridKit.Count(soon))), "amber")
            : GridKit.Advice(GridKit.T("rk.adviceFine"), "green"));

        // Without product.manage the side panel gets no action tiles.
        UniformGrid? actions = null;
        if (Can("product.manage"))
        {
            actions = new UniformGrid { Columns = 1 };
            actions.Children.Add(GridKit.Tile("Icon.Plus", GridKit.T("co.addMedicine"),
                () => _shell.Navigate("/medicines/new")));
        }
        _details.Content = GridKit.SidePanel(GridKit.T("rk.details"), panel, actions, _details);
    }

    /// <summary>Moves one medicine to another rack. A name typed on the spot
    /// is a rack that doesn't exist yet.</summary>
    private Border MoveBox(List<JsonNode> items)
    {
        // The medicine to move; each item's Tag holds the productId.
        var which = new ComboBox
        {
            Height = 28,
            FontSize = 12.5,
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        // The placeholder has an empty tag and is preselected, so Move refuses until a real
        // medicine is chosen.
        which.Items.Add(new ComboBoxItem
        {
            Content = GridKit.T("rk.moveWhich"),
            Tag = "",
        });
        foreach (var m in items)
        {
            which.Items.Add(new ComboBoxItem
            {
                Content = (string?)m["label"],
                Tag = (string?)m["productId"],
            });
        }
        which.SelectedIndex = 0;
        AutomationProperties.SetName(which, GridKit.T("rk.moveWhich"));

        // Editable so a new rack name can be typed. The list holds the racks from the last
        // response.
        var to = new ComboBox
        {
            Height = 28,
            FontSize = 12.5,
            IsEditable = true,
            VerticalContentAlignment = VerticalAlignment.Center,
            Margin = new Thickness(6, 0, 6, 0),
        };
        // Null rack entries become empty strings, and a missing list adds nothing.
        foreach (var rack in _data?["racks"]?.AsArray().Select(n => (string?)n ?? "")
                     ?? Enumerable.Empty<string>())
        {
            to.Items.Add(rack);
        }
        AutomationProperties.SetName(to, GridKit.T("rk.moveTo"));
        to.ToolTip = GridKit.T("rk.moveTo");

        // Restores the last move result, since Load after a move rebuilds this box.
        var note = GridKit.Words(_note?.Text ?? "", 12,
            _note is { Ok: true } ? GridKit.B("Sales") : GridKit.B("Danger"));
        note.TextWrapping = TextWrapping.Wrap;
        note.Visibility = _note == null ? Visibility.Collapsed : Visibility.Visible;

        // Async void because it is fired from a button callback. Only server, HTTP and
        // cancellation errors are caught and shown.
        async void Move()
        {
            var picked = which.SelectedItem as ComboBoxItem;
            if (picked is not { Tag: string id } || string.IsNullOrEmpty(id))
            {
                Show(false, GridKit.T("rk.pickMedicine"));
                return;
            }
            // Normalized like the server does it: "  a  1 " becomes "A 1". Text that is only
            // spaces ends empty and is refused.
            var rack = RackName(to.Text ?? "");
            if (rack.Length == 0)
            {
                Show(false, GridKit.T("rk.rackNeeded"));
                return;
            }
            try
            {
                await _api.Patch($"/products/{id}", new JsonObject { ["rack"] = rack });
                // Saved before Load so the rebuilt box shows the success text.
                _note = (true, GridKit.T("rk.moved", ("m", (string?)picked.Content ?? ""), ("r", rack)));
                // Reloads the list and this rack's details.
                await Load();
            }
            catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException)
            {
                // A field error for "rack" from the server is preferred over the general message.
                Show(false, e is ServerError s && s.Fields.TryGetValue("rack", out var m)
                    ? m
                    : e.Message);
            }
        }

        // Updates the field and the visible note together, so the text also survives a later
        // rebuild.
        void Show(bool ok, string text)
        {
            _note = (ok, text);
            note.Text = text;
            note.Foreground = ok ? GridKit.B("Sales") : GridKit.B("Danger");
            note.Visibility = Visibility.Visible;
        }

        var save = GridKit.Press(GridKit.Words(GridKit.T("rk.moveSave"),
            12.5, Brushes.White, FontWeights.Medium), GridKit.B("MedStrong"), null,
            () => Move(), 28, new Thickness(10, 0, 10, 0), GridKit.T("rk.moveSave"), 6);

        // Medicine picker 3 parts, rack box 2 parts, button at its own width.
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(which);
        row.Children.Add(GridKit.At(to, 1));
        row.Children.Add(GridKit.At(save, 2));

        var stack = new StackPanel();
        var title = GridKit.Words(GridKit.T("rk.move"), 12.5, GridKit.B("Ink"), FontWeights.SemiBold);
        stack.Children.Add(title);
        title.Margin = new Thickness(0, 0, 0, 4);
        stack.Children.Add(row);
        note.Margin = new Thickness(0, 4, 0, 0);
        stack.Children.Add(note);

        // A rounded, bordered card that sets the move controls apart below the medicine table.
        return new Border
        {
            Child = stack,
            BorderBrush = GridKit.B("Line"),
            BorderThickness = new Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(8),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 8, 0, 0),
        };
    }
}
