/*
 * Lists the document-numbering series in a table and edits one at a time in a side form. Load
 * fetches the branch list and the series list, sorts the series, then calls Render, which rebuilds
 * every row. Clicking a row stores its id in _picked and re-renders, so Form gets that series; the
 * add button clears _picked, so Form gets null and builds a create form. After a successful save,
 * Form clears the pick and calls Load, so the table and form are rebuilt from server data.
 */
using System.Net.Http;

using ZenroZo.Desktop.Accounts;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;
using ZenroZo.Application;

using System.Globalization;
using System.Text.Json.Nodes;

using WpfButton = System.Windows.Controls.Button;
using WpfComboBox = System.Windows.Controls.ComboBox;
using WpfTextBox = System.Windows.Controls.TextBox;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ZenroZo.Desktop.Settings;

/// <summary>Invoice numbering — one series per document type per branch per year, and the
/// first number each will print.</summary>
public sealed class InvoiceNumbersView : UserControl
{
    /// <summary>
    /// Seven columns shared by the header and every row; rows place cells at indices 0–6 and pass
    /// Cols.Length, so adding a column means changing both the header labels and Render.
    /// </summary>
    private static readonly GridLength[] Cols =
    [
        new GridLength(32), new GridLength(24, GridUnitType.Star), new GridLength(16, GridUnitType.Star),
        new GridLength(72), new GridLength(14, GridUnitType.Star), new GridLength(18, GridUnitType.Star), new GridLength(18, GridUnitType.Star),
    ];

    private readonly ShellView _shell;
    private readonly ShopServer _api;
    private readonly ContentControl _said = new() { Focusable = false };
    private readonly StackPanel _rows = new();
    private readonly ContentControl _side = new() { Focusable = false };
    /// <summary>
    /// _series keeps the sorted server order that Render numbers from 1; _picked is the selected
    /// series id, and null means the side form creates a new series.
    /// </summary>
    private List<JsonNode> _series = [];
    private List<JsonNode> _branches = [];
    private string? _picked;

    public InvoiceNumbersView(ShellView shell)
    {
        _shell = shell; _api = shell.Api;
        Content = Build();
        // Load runs on every Loaded event, so the lists are fetched again whenever the control is
        // loaded.
        Loaded += async (_, _) => await Load();
    }

    private bool CanManage => _shell.Info?.Can("series.manage") == true;

    private UIElement Build()
    {
        // The access check runs once, in the constructor, so a permission change needs a new view.
        if (_shell.Info?.Can("business.view") != true)
            return GridKit.Card(GridKit.Words(GridKit.T("rp.noAccess"), 13, GridKit.B("Ink2")), new Thickness(14));

        DockPanel head = ListPage.Header(GridKit.T("st.series"), [], CanManage
            ? GridKit.Primary("Icon.Plus", GridKit.T("inv.add"), () => { _picked = null; Render(); }) : null);
        Border list = SettingsKit.Table(Cols, ["#", GridKit.T("inv.doc"), GridKit.T("inv.branch"), GridKit.T("inv.year"),
            GridKit.T("inv.prefix"), GridKit.T("inv.next"), GridKit.T("rp.c.status")], [], _rows);
        return ListPage.Screen(head, _said, ListPage.Body(list, _side, 320));
    }

    private async Task Load()
    {
        try
        {
            // The branches come from the "branches" array of the root resource; a missing array
            // gives an empty list.
            JsonNode m = await _api.Get(""); _branches = m["branches"]?.AsArray().Select(n => n).ToList() ?? [];
            // Sorts by financial year descending using ordinal string comparison, then by position
            // in SettingsRules.DocTypes; a doc type not in that list gets index -1 and sorts first
            // within its year.
            JsonNode answer = await _api.Get("/document-series"); _series = ListPage.Items(answer).OrderByDescending(s => (string?)s["financialYear"], StringComparer.Ordinal)
                .ThenBy(s => Array.IndexOf(SettingsRules.DocTypes, (string?)s["docType"] ?? "")).ToList();
        }
        catch (Exception ex) when (AccKit.Expected(ex)) { ListPage.Say(_said, GridKit.T("rp.failed")); }
        // Render still runs after a failure, redrawing whatever lists were held before.
        Render();
    }

    /// <summary>
    /// An unknown branch id shows "—" instead of failing.
    /// </summary>
    private string BranchName(string id) => (string?)_branches.FirstOrDefault(b => (string?)b["id"] == id)?["name"] ?? "—";

    private void Render()
    {
        _rows.Children.Clear();
        for (int i = 0; i < _series.Count; i++)
        {
            JsonNode s = _series[i];
            string id = (string)s["id"]!;
            FontFamily mono = new("Consolas");
            Grid row = GridKit.RowGrid(Cols);
            row.Children.Add(ListPage.Text((i + 1).ToString(CultureInfo.InvariantCulture), 0, Cols.Length, GridKit.B("Ink2")));
            row.Children.Add(ListPage.Text(GridKit.T("inv.doc." + (string)s["docType"]!), 1, Cols.Length, null, FontWeights.SemiBold));
            row.Children.Add(ListPage.Text(BranchName((string)s["branchId"]!), 2, Cols.Length));
            row.Children.Add(ListPage.Text((string?)s["financialYear"] ?? "", 3, Cols.Length));
            Border prefixCell = ListPage.Text((string?)s["prefix"] is { Length: > 0 } pre ? pre : "—", 4, Cols.Length);
            ((TextBlock)prefixCell.Child).FontFamily = mono;
            row.Children.Add(prefixCell);
            Border nextCell = ListPage.Text((string?)s["nextDocumentNo"] ?? "", 5, Cols.Length, null, FontWeights.SemiBold);
            ((TextBlock)nextCell.Child).FontFamily = mono;
            row.Children.Add(nextCell);
            // Joins only the labels that apply, so a series that is both default and used shows
            // both labels separated by " · ", and one that is neither shows an empty cell.
            string tag = string.Join(" · ", new[] { (bool?)s["isDefault"] == true ? GridKit.T("inv.default") : null,
                (bool?)s["used"] == true ? GridKit.T("inv.used") : null }.Where(x => x != null));
            row.Children.Add(ListPage.Text(tag, 6, Cols.Length));
            _rows.Children.Add(GridKit.Line(row, id == _picked, $"{GridKit.T("inv.doc")}: {GridKit.T("inv.doc." + (string)s["docType"]!)} {(string)s["nextDocumentNo"]!}",
                () => { _picked = id; Render(); }));
        }
        // If the picked id is no longer in the list, FirstOrDefault gives null and the create form
        // is shown.
        _side.Content = CanManage ? Form(_series.FirstOrDefault(s => (string)s["id"]! == _picked)) : SettingsKit.LookOnly();
    }

    private Border Form(JsonNode? series)
    {
        string currentYear = SettingsRules.FinancialYear(ListPage.Today());
        // A used series is locked: prefix and start number are disabled, and saving patches only
        // isDefault.
        bool locked = (bool?)series?["used"] == true;
        WpfComboBox doc = AccKit.Combo(GridKit.T("inv.doc"), [.. SettingsRules.DocTypes.Select(d => (d, GridKit.T("inv.doc." + d)))], "sales_invoice");
        // A branch without an "active" flag counts as active, because only an explicit false is
        // dropped.
        List<JsonNode> active = _branches.Where(b => (bool?)b["active"] != false).ToList();
        WpfComboBox branch = AccKit.Combo(GridKit.T("inv.branch"),
            [.. active.Select(b => ((string?)b["id"] ?? "", (string?)b["name"] ?? ""))], (string?)active.FirstOrDefault()?["id"] ?? "");
        // The year choices are only the current financial year and the next one.
        WpfComboBox year = AccKit.Combo(GridKit.T("inv.year"), [(currentYear, currentYear), (SettingsRules.NextYear(currentYear), SettingsRules.NextYear(currentYear))], currentYear);
        WpfTextBox prefix = AccKit.Box(GridKit.T("inv.prefix"), 11, false); prefix.FontFamily = new FontFamily("Consolas"); prefix.Text = (string?)series?["prefix"] ?? "";
        WpfTextBox start = AccKit.Box(GridKit.T("inv.start"), 6, false); start.Text = series == null ? "1" : Js.Whole(series["startNumber"]).ToString(CultureInfo.InvariantCulture);
        prefix.IsEnabled = start.IsEnabled = !locked;
        SwitchRow main = new(GridKit.T("inv.isDefault"), GridKit.T("inv.defaultHint"), series == null || (bool?)series["isDefault"] == true);
        TextBlock first = GridKit.Words("", 12.5, GridKit.B("Ink")); first.TextWrapping = TextWrapping.Wrap;
        // Builds the preview number. A locked series shows the server's nextNumber. Otherwise it
        // uses the start box if it parses to a positive number, else 1, so prefix " INV- " with
        // start "abc" previews "INV-1".
        string FirstNo() => $"{prefix.Text.Trim()}{(locked && series != null ? Js.Whole(series["nextNumber"]) : long.TryParse(start.Text.Trim(), out long from) && from > 0 ? from : 1)}";
        void Preview() => first.Text = GridKit.T("inv.firstWill", ("no", FirstNo()));
        // The direct Preview call fills the text before the user types anything.
        prefix.TextChanged += (_, _) => Preview(); start.TextChanged += (_, _) => Preview(); Preview();
        TextBlock problem = AccKit.Problem();
        WpfButton? save = null;
        async void Save()
        {
            AccKit.Say(problem, null);
            if (!SettingsRules.PrefixRe.IsMatch(prefix.Text.Trim())) { AccKit.Say(problem, GridKit.T("inv.err.prefix")); return; }
            // NumberStyles.None rejects signs, spaces and separators. With the length limit of 6,
            // the start number ranges from 1 to 999999; "007" passes and becomes 7.
            if (!int.TryParse(start.Text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int from) || from < 1 || start.Text.Trim().Length > 6)
            { AccKit.Say(problem, GridKit.T("inv.err.start")); return; }
            // The button stays disabled after success because Load replaces the whole form; it is
            // re-enabled only when the server refuses the save.
            save!.IsEnabled = false;
            try
            {
                // Editing never sends branch, doc type or year, so those stay fixed once a series
                // exists.
                if (series != null) await _api.Patch("/document-series/" + (string)series["id"]!, locked
                    ? new JsonObject { ["isDefault"] = main.On }
                    : new JsonObject { ["prefix"] = prefix.Text.Trim(), ["startNumber"] = from, ["isDefault"] = main.On });
                else await _api.Post("/document-series", new JsonObject { ["branchId"] = AccKit.Picked(branch), ["docType"] = AccKit.Picked(doc), ["financialYear"] = AccKit.Picked(year),
                        ["prefix"] = prefix.Text.Trim(), ["startNumber"] = from, ["isDefault"] = main.On });
                // The confirmation shows the number computed from the form, not a value returned
                // by the server.
                ListPage.Say(_said, GridKit.T(series == null ? "inv.added" : "inv.saved", ("first", FirstNo())));
                _picked = null; await Load();
            }
            catch (Exception ex) when (AccKit.Expected(ex)) { AccKit.Say(problem, AccKit.Refusal(ex)); save!.IsEnabled = true; }
        }
        // Save captures save by closure, so it must be assigned here before the button can be
        // clicked.
        save = AccKit.Wide(GridKit.Primary("Icon.Save", series == null ? GridKit.T("inv.add") : GridKit.T("st.save"), Save));
        List<UIElement> body = [];
        // Document type, branch and year fields appear only when creating a series.
        if (series == null)
            body.AddRange([AccKit.Field(GridKit.T("inv.doc"), doc),
                AccKit.Two(AccKit.Field(GridKit.T("inv.branch"), branch), AccKit.Field(GridKit.T("inv.year"), year))]);
        body.Add(AccKit.Two(AccKit.Field(GridKit.T("inv.prefix"), prefix), AccKit.Field(GridKit.T("inv.start"), start)));
        body.Add(new Border { Child = first, Background = GridKit.B("Paper"), CornerRadius = new CornerRadius(8), Padding = new Thickness(10, 5, 10, 5), Margin = new Thickness(0, 0, 0, 8) });
        if (locked)
        {
            TextBlock lockedHint = BranchesView.Hint(GridKit.T("inv.lockedHint"));
            lockedHint.Foreground = GridKit.Amber;
            body.Add(lockedHint);
        }
        body.AddRange([main, problem, save]);
        return AccKit.Pane(series == null ? GridKit.T("inv.add") : GridKit.T("inv.doc." + (string)series["docType"]!), [.. body]);
    }
}
