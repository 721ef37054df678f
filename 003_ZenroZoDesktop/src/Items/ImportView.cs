/*
 * Lets the user pick a spreadsheet, checks its rows with the server and then brings the medicines
 * in. A picked .xlsx or .csv file is read into a table of strings and turned into a sheet of keyed
 * rows. Those rows are posted to the validate endpoint, and the report that comes back fills the
 * counts, a medicine preview, a problem list and a side panel. Import posts the same rows to the
 * commit endpoint, and the created counts replace the side panel with a done banner. All screen
 * state lives in the fields, and every change ends in Render, which rebuilds the three areas from
 * those fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using ZenroZo.Application;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Items;

/// <summary>
/// Bring medicines in from a spreadsheet. The server decides what is in the file; this
/// screen shows the decision. Check the file — it raises nothing — then say what to bring.
/// </summary>
public sealed class ImportView : UserControl
{
    private readonly ShellView _shell;
    private readonly ShopServer _api;
    /// <summary>
    /// Hosts that Render refills on every pass; Build only places them in the layout.
    /// </summary>
    private readonly ContentControl _stats = new() { Focusable = false };
    private readonly ContentControl _tabs = new() { Focusable = false };
    private readonly ContentControl _heads = new() { Focusable = false };
    private readonly StackPanel _rows = new();
    private readonly ContentControl _side = new() { Focusable = false };
    /// <summary>
    /// One checkbox kept across renders and moved into each new side panel, so its checked state
    /// survives a re-render.
    /// </summary>
    private readonly CheckBox _skipBad = new() { FontSize = 12.5 };
    /// <summary>
    /// Empty until a file is picked; the side panel shows a dash for it.
    /// </summary>
    private string _fileName = "";
    /// <summary>
    /// Rows of the last file read; Body reads it, so Check must set it before any request is made.
    /// </summary>
    private ImportRules.Sheet? _sheet;
    /// <summary>
    /// The validate response. It stays null until a check succeeds, and while it is null the list
    /// shows the start screen.
    /// </summary>
    private JsonNode? _report;
    /// <summary>
    /// Either "medicines" or "problems": the tab the list shows and the stat that is marked.
    /// </summary>
    private string _view = "medicines";
    /// <summary>
    /// "checking", "importing" or null. It picks the titles and disables the import button while a
    /// request is out.
    /// </summary>
    private string? _busy;
    /// <summary>
    /// Message of the last failure; Check and BringIn clear it when they start.
    /// </summary>
    private string? _error;
    /// <summary>
    /// The "created" part of the commit response; once set, the side panel shows the done banner
    /// instead of the report.
    /// </summary>
    private JsonNode? _done;

    /// <summary>
    /// Render needs the hosts that Build places, so Build runs first.
    /// </summary>
    public ImportView(ShellView shell)
    {
        _shell = shell;
        _api = shell.Api;
        _skipBad.Content = GridKit.T("im.skipBad");
        AutomationProperties.SetName(_skipBad, GridKit.T("im.skipBad"));
        // CanImport and the import count depend on this box, so each click rebuilds the screen.
        _skipBad.Click += (_, _) => Render();
        Content = Build();
        Render();
    }

    // ----------  the layout  ----------

    private UIElement Build()
    {
        // Three rows: the head and the stats take their own height, and the work area takes all
        // the rest.
        var grid = new Grid { Margin = new Thickness(12, 10, 12, 12) };
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star) })
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = height });
        }
        // Set on the grid so every text inside inherits this colour unless it sets its own.
        TextElement.SetForeground(grid, GridKit.B("Ink"));

        // Head: title, template download and file choice.
        var head = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(GridKit.Outline("Icon.Download", GridKit.T("im.template"), SaveTemplate, 28));
        // The upload button awaits Choose, which may go on to await the server check.
        var choose = GridKit.Primary("Icon.Upload", GridKit.T("im.choose"), async () => await Choose());
        choose.Margin = new Thickness(8, 0, 0, 0);
        actions.Children.Add(choose);
        // The actions are docked right before the title is added, so the title, as the last child,
        // fills the remaining width.
        head.Children.Add(GridKit.Docked(actions, Dock.Right));
        head.Children.Add(GridKit.Words(GridKit.T("im.title"), 15, GridKit.B("Ink"), FontWeights.Bold));
        grid.Children.Add(head);

        // Stats: rows, medicines, need attention, new categories.
        _stats.Margin = new Thickness(0, 8, 0, 8);
        Grid.SetRow(_stats, 1);
        grid.Children.Add(_stats);

        // Work: what is there (tabs + table), what is wrong (side).
        var work = new Grid();
        work.ColumnDefinitions.Add(new ColumnDefinition());
        work.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        // The table column takes the free width; the side panel has a fixed 356 width after an 8
        // wide gap.
        work.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(356) });
        {
            var table = new DockPanel();
            table.Children.Add(GridKit.Docked(new Border
            {
                BorderBrush = GridKit.B("Line"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(6, 4, 6, 4),
                Child = _tabs,
            }, Dock.Top));
            // The header strip sits under the tabs and stays in place while the rows scroll.
            table.Children.Add(GridKit.Docked(new Border { Background = GridKit.Hex("#e4ebea"), Child = _heads }, Dock.Top));
            // Only the rows scroll; the tabs and the column heads stay fixed above them.
            table.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Focusable = false,
                Content = _rows,
            });
            work.Children.Add(GridKit.Card(table));
        }
        // Column 2 is the side panel; column 1 is only the gap.
        Grid.SetColumn(_side, 2);
        work.Children.Add(_side);
        Grid.SetRow(work, 2);
        grid.Children.Add(work);
        return grid;
    }

    private void SaveTemplate()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            FileName = "zenrozo-medicines-template.csv",
            Filter = "CSV (*.csv)|*.csv",
        };
        if (dialog.ShowDialog() == true)
        {
            // UTF8Encoding(false) writes UTF-8 with no byte order mark.
            File.WriteAllText(dialog.FileName, ImportRules.TemplateCsv(), new UTF8Encoding(false));
        }
    }

    // ----------  check the file  ----------

    private async Task Choose()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Excel or CSV (*.xlsx;*.csv)|*.xlsx;*.csv",
        };
        // A cancelled dialog leaves the screen as it was.
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        List<List<string>> table;
        try
        {
            await using var stream = File.OpenRead(dialog.FileName);
            // The file name's ending picks the reader; any file not ending in .xlsx is read as CSV
            // text.
            table = dialog.FileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)
                ? ImportRules.ReadXlsx(stream, "MM/yyyy")
                : ImportRules.ReadCsv(await new StreamReader(stream).ReadToEndAsync());
        }
        catch (Exception failure) when (failure is IOException or InvalidDataException
                                             or System.Xml.XmlException or UnauthorizedAccessException)
        {
            // A file shared with another programme, a renamed file, a folder being chosen.
            _fileName = Path.GetFileName(dialog.FileName);
            // A read failure drops the old sheet, report and result, so the start screen shows the
            // unsupported-file message.
            _sheet = null;
            _report = null;
            _done = null;
            _error = GridKit.T("im.unsupported");
            Render();
            return;
        }
        // The check runs only after the file has been read without error.
        await Check(Path.GetFileName(dialog.FileName), table);
    }

    /// <summary>
    /// Ask the server about the file's rows. Public so a test can run it with rows instead
    /// of a picked file.
    /// </summary>
    public async Task Check(string fileName, List<List<string>> table)
    {
        // Everything from a previous file is cleared before the new rows are sent.
        _fileName = fileName;
        _sheet = ImportRules.ReadSheet(table);
        _report = null;
        _done = null;
        _error = null;
        _busy = "checking";
        // Unchecked for each new file, so skipping bad rows is never carried over from the last
        // one.
        _skipBad.IsChecked = false;
        // Rendering before the await shows the checking title while the request is out.
        Render();
        try
        {
            // A sheet with no rows is never sent; the return still runs the finally, which clears
            // the busy state and renders.
            if (_sheet.Rows.Count == 0)
            {
                _error = GridKit.T("im.noName");
                return;
            }
            // Validation always sends skipBad as false, and each call gets a fresh Guid string.
            _report = await _api.Post("/imports/products/validate", Body(false), Guid.NewGuid().ToString());
            // An errors array with one or more entries opens the problems tab. If errors is
            // missing, the comparison of null with 0 is false and the medicines tab opens.
            _view = _report["errors"]?.AsArray().Count > 0 ? "problems" : "medicines";
        }
        catch (Exception failure) when (failure is ServerError or HttpRequestException or TaskCanceledException)
        {
            // The failure message is shown on the start screen or in the side panel, depending on
            // whether a report exists.
            _error = failure.Message;
        }
        finally
        {
            // Runs on success, failure and the no-rows return alike, so the screen never stays
            // busy.
            _busy = null;
            Render();
        }
    }

    /// <summary>
    /// The checked rows, as the server reads them — every cell of each row.
    /// <paramref name="skipBad"/> asks the server to leave out the rows with a mistake.
    /// </summary>
    private JsonObject Body(bool skipBad)
    {
        // Each sheet row becomes a JSON object of its keys and cells. If a key repeats, the later
        // cell overwrites the earlier one.
        var rows = new JsonArray();
        foreach (var cells in _sheet!.Rows)
        {
            var row = new JsonObject();
            foreach (var (key, value) in cells)
            {
                row[key] = value;
            }
            rows.Add(row);
        }
        var body = new JsonObject { ["rows"] = rows };
        if (skipBad)
        {
            // The key is only sent when true, so a body without it is the plain row list.
            body["skipBad"] = true;
        }
        return body;
    }

    // ----------  bring it in  ----------

    private bool Ok => _report?["ok"]?.GetValue<bool>() ?? false;

    /// <summary>
    /// A clean report counts all its products; a report with problems counts only
    /// summary.importable.products. For example, a report that is not ok with 7 importable products
    /// gives 7.
    /// </summary>
    private long Coming =>
        _report == null ? 0 : Ok ? GridKit.N(_report["summary"]?["products"]) : GridKit.N(_report["summary"]?["importable"]?["products"]);

    /// <summary>
    /// Import is possible with a report and no finished import, and then either when the report is
    /// ok or when skip is checked and at least one product would come in. With skip checked and 0
    /// importable, it stays off.
    /// </summary>
    private bool CanImport => _report != null && _done == null
        && (Ok ? true : _skipBad.IsChecked == true && Coming > 0);

    /// <summary>
    /// Checks again here, so a call made while import is not possible does nothing.
    /// </summary>
    private async Task BringIn()
    {
        if (!CanImport)
        {
            return;
        }
        _busy = "importing";
        _error = null;
        Render();
        try
        {
            // The same rows as the check, now with the skip choice as the box stands.
            var node = await _api.Post("/imports/products/commit", Body(_skipBad.IsChecked == true), Guid.NewGuid().ToString());
            // If the response has no created member, _done stays null and the side panel keeps
            // showing the report.
            _done = node["created"];
        }
        catch (Exception failure) when (failure is ServerError or HttpRequestException or TaskCanceledException)
        {
            _error = failure.Message;
        }
        finally
        {
            _busy = null;
            Render();
        }
    }

    // ----------  what it found  ----------

    private void Render()
    {
        // Each stat shows a dash until a report exists. The medicines and problems stats switch
        // tabs only once there is a report.
        var s = _report?["summary"];
        _stats.Content = GridKit.Stats([
            GridKit.Stat("Icon.FileSpreadsheet", GridKit.T("im.rows"),
                _sheet == null ? "—" : GridKit.Count(_sheet.Rows.Count), false, null),
            GridKit.Stat("Icon.Pill", GridKit.T("im.medicines"),
                s == null ? "—" : GridKit.Count(GridKit.N(s["products"])), _view == "medicines" && _report != null,
                _report == null ? null : () => { _view = "medicines"; Render(); }),
            GridKit.Stat("Icon.TriangleAlert", GridKit.T("im.problems"),
                s == null ? "—" : GridKit.Count(GridKit.N(s["errorRows"])), _view == "problems",
                _report == null ? null : () => { _view = "problems"; Render(); }),
            GridKit.Stat("Icon.FolderPlus", GridKit.T("im.newCategories"),
                s == null ? "—" : GridKit.Count(s["newCategories"]?.AsArray().Count ?? 0), false, null),
        ]);
        // The stats are set first, then the list and the side, all from the same fields.
        RenderList();
        RenderSide();
    }

    private void RenderList()
    {
        // The list is rebuilt from nothing on every render.
        _rows.Children.Clear();
        // An empty list stands in when there is no report or no errors array, so the code below
        // never sees null.
        var errors = _report?["errors"]?.AsArray().Select(n => n!).ToList() ?? [];
        // Without a report the list is a start screen: the checking title while busy, otherwise
        // the start title with a hint, and any error under it.
        if (_report == null)
        {
            _tabs.Visibility = Visibility.Collapsed;
            _heads.Content = null;
            var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 36, 0, 24) };
            panel.Children.Add(GridKit.Art("medicine-jar", 112));
            var title = GridKit.Words(_busy == "checking" ? GridKit.T("im.checking") : GridKit.T("im.start"),
                13, GridKit.B("Ink"), FontWeights.Medium);
            title.HorizontalAlignment = HorizontalAlignment.Center;
            title.Margin = new Thickness(0, 8, 0, 0);
            panel.Children.Add(title);
            if (_busy == null)
            {
                var hint = GridKit.Words(GridKit.T("im.startHint"), 12.5, GridKit.B("Ink2"));
                hint.HorizontalAlignment = HorizontalAlignment.Center;
                hint.Margin = new Thickness(0, 4, 0, 0);
                panel.Children.Add(hint);
            }
            if (_error != null)
            {
                var error = GridKit.Words(_error, 12.5, GridKit.B("Danger"));
                error.HorizontalAlignment = HorizontalAlignment.Center;
                error.Margin = new Thickness(0, 4, 0, 0);
                panel.Children.Add(error);
            }
            _rows.Children.Add(panel);
            return;
        }
        _tabs.Visibility = Visibility.Visible;
        // The medicines count is the number of preview entries, not the summary's product count.
        var counts = new JsonObject
        {
            ["medicines"] = _report["preview"]?.AsArray().Count ?? 0,
            ["problems"] = errors.Count,
        };
        _tabs.Content = GridKit.Tabs([("medicines", "im.tabMedicines"), ("problems", "im.tabProblems")], _view, counts, key =>
        {
            _view = key;
            Render();
        });
        if (_view == "medicines")
        {
            _heads.Content = GridKit.Heads(MedicineColumns,
                [GridKit.T("im.colLine"), GridKit.T("im.colMedicine"), GridKit.T("im.colCompany"),
                 GridKit.T("im.colCategory"), GridKit.T("im.colGst"), GridKit.T("im.colPrice")],
                [4, 5]);
            foreach (var m in _report["preview"]?.AsArray() ?? new JsonArray())
            {
                // A medicine is marked bad when any error carries the same row number; this search
                // runs once for each preview entry.
                var row = (int)GridKit.N(m!["row"]);
                var bad = errors.Any(e => GridKit.N(e!["row"]) == row);
                var grid = GridKit.RowGrid(MedicineColumns);
                // The line of the file the medicine came from, so a name out of order is
                // traceable. Grey: it reads, it does not speak.
                var line = GridKit.Words(_sheet!.LineOf(row).ToString(CultureInfo.InvariantCulture),
                    12.5, GridKit.B("Ink2"));
                line.TextAlignment = TextAlignment.Right;
                grid.Children.Add(GridKit.Cell(line, 0, 32, MedicineColumns.Length));
                grid.Children.Add(GridKit.Cell(GridKit.Words((string?)m!["name"] ?? "",
                    13, bad ? GridKit.B("Danger") : GridKit.B("Ink"), FontWeights.Medium), 1, 32, MedicineColumns.Length));
                grid.Children.Add(GridKit.Cell(GridKit.Words((string?)m["brand"] ?? "—", 13, GridKit.B("Ink2")), 2, 32, MedicineColumns.Length));
                grid.Children.Add(GridKit.Cell(GridKit.Words((string?)m["category"] ?? "—", 13, GridKit.B("Ink2")), 3, 32, MedicineColumns.Length));
                // The rate is divided by 100 and trailing zeros are dropped: 1200 shows as "12%",
                // 550 as "5.5%". A missing rate shows a dash.
                grid.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(m["gstRateBp"] is {} g
                    ? (GridKit.N(g) / 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%" : "—", 13)), 4, 32, MedicineColumns.Length));
                // With equal lowest and highest prices one price is shown; with no lowest price a
                // dash is shown.
                var min = m["minSalePaise"] is {} a ? Js.Whole(a) : (long?)null;
                var max = m["maxSalePaise"] is {} b ? Js.Whole(b) : (long?)null;
                grid.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(
                    min.HasValue
                        ? (min != max ? MedicineRules.Rupees(min.Value) + " – " + MedicineRules.Rupees(max ?? min.Value)
                                      : MedicineRules.Rupees(min.Value))
                        : "—", 13)), 5, 32, MedicineColumns.Length));
                // Rows with a mistake get a tinted background as well as the red name.
                _rows.Children.Add(new Border
                {
                    BorderBrush = GridKit.GridLine,
                    BorderThickness = new Thickness(0, 0, 0, 1),
                    Background = bad ? GridKit.Hex("#0db42318") : Brushes.Transparent,
                    Child = grid,
                });
            }
        }
        else
        {
            // The problems table has only line, column and message columns.
            _heads.Content = GridKit.Heads(ProblemColumns,
                [GridKit.T("im.colLine"), GridKit.T("im.colColumn"), GridKit.T("im.colProblem")], []);
            // With no errors the empty message is shown and the loop below adds nothing.
            if (errors.Count == 0)
            {
                _rows.Children.Add(GridKit.Empty(GridKit.T("im.noProblems")));
            }
            foreach (var e in errors)
            {
                var grid = GridKit.RowGrid(ProblemColumns);
                // The server's row number is turned back into the file's line, the same way as in
                // the medicine table.
                var line = GridKit.Words(_sheet!.LineOf((int)GridKit.N(e!["row"])).ToString(CultureInfo.InvariantCulture),
                    12.5, GridKit.B("Ink2"));
                line.TextAlignment = TextAlignment.Right;
                grid.Children.Add(GridKit.Cell(line, 0, 32, 3));
                // The field the server names is shown under the column label that ImportRules
                // gives it.
                grid.Children.Add(GridKit.Cell(GridKit.Words(ImportRules.ColumnLabel((string?)e!["field"] ?? ""),
                    13, GridKit.B("Ink"), FontWeights.Medium), 1, 32, 3));
                var message = GridKit.Words((string?)e["message"] ?? "", 13, GridKit.B("Danger"));
                message.ToolTip = message.Text; // read the whole mistake when the window is narrow
                grid.Children.Add(GridKit.Cell(message, 2, 32, 3));
                _rows.Children.Add(new Border { BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 0, 0, 1), Child = grid });
            }
        }
    }

    /// <summary>
    /// The line number column is 52 wide; the other columns share the rest in star ratios of 32,
    /// 22, 20, 9 and 17.
    /// </summary>
    private static readonly GridLength[] MedicineColumns =
        [new GridLength(52), new GridLength(32, GridUnitType.Star), new GridLength(22, GridUnitType.Star),
         new GridLength(20, GridUnitType.Star), new GridLength(9, GridUnitType.Star), new GridLength(17, GridUnitType.Star)];
    /// <summary>
    /// The line number column is 52 wide, and the column and message columns share the rest in the
    /// ratio 24 to 76.
    /// </summary>
    private static readonly GridLength[] ProblemColumns =
        [new GridLength(52), new GridLength(24, GridUnitType.Star), new GridLength(76, GridUnitType.Star)];

    /// <summary>
    /// Each word becomes a small rounded tag. The back colour is a hex string, and the panel wraps
    /// the tags onto as many lines as they need.
    /// </summary>
    private static WrapPanel Chips(IEnumerable<string> words, string back, Brush fore)
    {
        var panel = new WrapPanel { Margin = new Thickness(0, 2, 0, 0) };
        foreach (var word in words)
        {
            panel.Children.Add(new Border
            {
                Background = GridKit.Hex(back),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(6, 1, 6, 2),
                Margin = new Thickness(0, 0, 4, 4),
                Child = GridKit.Words(word, 11.5, fore),
            });
        }
        return panel;
    }

    private void RenderSide()
    {
        // Done: what we made, and where to see it.
        if (_done != null)
        {
            var done = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            var made = GridKit.Words(GridKit.T("im.done",
                    ("p", GridKit.Count(GridKit.N(_done["products"]))), ("s", GridKit.Count(GridKit.N(_done["stockLines"])))),
                13, GridKit.B("Sales"), FontWeights.SemiBold);
            made.TextWrapping = TextWrapping.Wrap;
            done.Children.Add(made);
            // The new category names come from the check report, not from the commit response.
            var categories = _report?["summary"]?["newCategories"]?.AsArray();
            if (categories is { Count: > 0 })
            {
                var names = GridKit.Words(GridKit.T("im.doneCategories",
                        ("c", string.Join(", ", categories.Select(x => (string)x!)))), 12, GridKit.B("Ink2"));
                names.TextWrapping = TextWrapping.Wrap;
                done.Children.Add(names);
            }
            var panelBody = new StackPanel();
            panelBody.Children.Add(GridKit.Banner("company-stock", done));
            // Two tiles that leave this screen for the medicine and batch lists.
            var go = new UniformGrid { Columns = 2, Margin = new Thickness(0, 8, 0, 0) };
            go.Children.Add(GridKit.Tile("Icon.Pill", GridKit.T("im.seeMedicines"),
                () => _shell.Navigate("/medicines")));
            go.Children.Add(GridKit.Tile("Icon.CalendarDays", GridKit.T("im.seeBatches"),
                () => _shell.Navigate("/batches")));
            panelBody.Children.Add(go);
            // Picking another file goes through Check, which clears _done and brings back the
            // report panel.
            var again = GridKit.Tile("Icon.Upload", GridKit.T("im.another"), async () => await Choose());
            again.Margin = new Thickness(2, 6, 2, 0);
            panelBody.Children.Add(again);
            _side.Content = GridKit.SidePanel(GridKit.T("im.side"), panelBody, null, _side);
            return;
        }

        var body = new StackPanel();
        body.Children.Add(GridKit.Words(GridKit.T("im.file"), 12, GridKit.B("Ink2"), FontWeights.Medium));
        body.Children.Add(GridKit.Words(_fileName.Length > 0 ? _fileName : "—", 13, GridKit.B("Ink"), FontWeights.SemiBold));
        // Matched headers are shown by the label of the key they were matched to (Item2). Ignored
        // headers are shown as they stand in the file.
        if (_sheet is { Matched.Count: > 0 })
        {
            var understood = GridKit.Words(GridKit.T("im.understood"), 12, GridKit.B("Ink2"), FontWeights.Medium);
            understood.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(understood);
            body.Children.Add(Chips(_sheet.Matched.Select(m => ImportRules.ColumnLabel(m.Item2)), "#e3f3ea", GridKit.B("Sales")));
        }
        if (_sheet is { Ignored.Count: > 0 })
        {
            var ignored = GridKit.Words(GridKit.T("im.ignored"), 12, GridKit.B("Ink2"), FontWeights.Medium);
            ignored.Margin = new Thickness(0, 4, 0, 0);
            body.Children.Add(ignored);
            body.Children.Add(Chips(_sheet.Ignored, "#efece5", GridKit.B("Ink2")));
        }
        var existing = _report?["summary"]?["existing"];
        // The count only shows when it is above zero, and its tooltip lists the names the report
        // gives.
        if (existing != null && GridKit.N(existing) > 0)
        {
            var known = GridKit.Words(GridKit.T("im.existing", ("n", GridKit.Count(GridKit.N(existing)))), 12.5, GridKit.B("Ink2"));
            known.ToolTip = string.Join(", ", _report?["summary"]?["existingNames"]?.AsArray().Select(x => (string)x!) ?? []);
            body.Children.Add(known);
        }
        // Skip bad rows: only the bad rows go.
        if (_report != null && !Ok)
        {
            _skipBad.Margin = new Thickness(0, 6, 0, 0);
            // A WPF element can have only one parent, and the previous side panel may still hold
            // the checkbox, so it is taken out before it is added again.
            if (_skipBad.Parent is Panel p)
            {
                p.Children.Remove(_skipBad);
            }
            body.Children.Add(_skipBad);
        }
        // Ready or not: what to do next.
        if (_report != null)
        {
            // Green with the count when import is possible, otherwise orange advice to fix the
            // file first.
            body.Children.Add(CanImport ? GridKit.Advice(GridKit.T("im.ready", ("n", GridKit.Count(Coming))), "green") : GridKit.Advice(GridKit.T("im.fixFirst"), "orange"));
        }
        // Errors with no report are already shown on the start screen, so here they only appear
        // alongside a report.
        if (_error != null && _report != null)
        {
            var error = GridKit.Words(_error, 12.5, GridKit.B("Danger"));
            error.TextWrapping = TextWrapping.Wrap;
            error.Margin = new Thickness(0, 6, 0, 0);
            body.Children.Add(error);
        }
        body.Children.Add(GridKit.Advice(GridKit.T("im.tip"), "amber"));
        var action = GridKit.Primary("Icon.Upload", _busy == "importing"
            ? GridKit.T("im.importing") : GridKit.T("im.import", ("n", GridKit.Count(Coming))), async () => await BringIn());
        // Disabled while a request is out or while import is not possible, and dimmed to half
        // opacity when disabled.
        action.IsEnabled = CanImport && _busy == null;
        action.Opacity = action.IsEnabled ? 1 : 0.5;
        ((FrameworkElement)((Border)action.Content).Child).HorizontalAlignment = HorizontalAlignment.Center;
        action.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // The automation name is the fixed word "Import", whatever the label says.
        AutomationProperties.SetName(action, "Import");
        // The import button goes to the side panel as its action, next to the body built above.
        _side.Content = GridKit.SidePanel(GridKit.T("im.side"), body, action, _side);
    }
}
