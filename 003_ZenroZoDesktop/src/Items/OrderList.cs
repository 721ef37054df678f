using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using ZenroZo.Application;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Shell;
using ZenroZo.Desktop.Ui;

namespace ZenroZo.Desktop.Items;

/// <summary>
/// The order list — medicines to buy, kept in the prefs per business, shared as a message grouped by
/// supplier, exported as a workbook, or printed as an A4 sheet for the supplier.
/// </summary>
public sealed class OrderList(Prefs prefs, string businessId)
{
    private string PrefKey => "order-" + businessId;

    /// <summary>The list — light rows (id · medicine · company · supplier · stock · min · qty · unit), in
    /// the order they were added.</summary>
    public List<JsonObject> Items { get; } = Load(prefs.Kept("order-" + businessId));

    private static List<JsonObject> Load(string? json)
    {
        // A missing pref reads as an empty array, and corrupt JSON or a non-array root gives an
        // empty list instead of failing the window; array entries that are not objects are dropped
        // silently.
        try { return JsonNode.Parse(json ?? "[]") is JsonArray a ? a.OfType<JsonObject>().ToList() : []; }
        catch (System.Text.Json.JsonException) { return []; }
    }

    /// <summary>
    /// Each row is deep-cloned because a JsonNode can belong to only one parent, and the rows stay
    /// in Items after saving.
    /// </summary>
    private void Save() => prefs.Keep(PrefKey, new JsonArray(Items.Select(i => (JsonNode?)i.DeepClone()).ToArray()).ToJsonString());

    /// <summary>Append a medicine, or refresh its row if it is already listed.</summary>
    public int Add(JsonNode low)
    {
        var line = Line(low);
        // Rows are keyed by variantId, so adding the same medicine twice replaces its row in place
        // and keeps its position. The replacement is a fresh Line, so an order quantity edited
        // earlier is lost.
        var at = Items.FindIndex(i => (string?)i["variantId"] == (string?)line["variantId"]);
        if (at >= 0) Items[at] = line; else Items.Add(line);
        Save();
        return Items.Count;
    }

    /// <summary>Append what's missing now; an existing row refreshes its stock and suggestion.</summary>
    public int AddAll(IEnumerable<JsonNode> lows)
    {
        foreach (JsonNode low in lows)
        {
            var line = Line(low);
            // Matching is against Items as it grows, so a duplicate variantId within one batch
            // also collapses to a single row, and the later entry wins.
            var at = Items.FindIndex(i => (string?)i["variantId"] == (string?)line["variantId"]);
            if (at >= 0) Items[at] = line; else Items.Add(line);
        }
        // A single save after the whole batch, not one per row.
        Save();
        return Items.Count;
    }

    public void Remove(string variantId)
    {
        // Every row with this id is removed, and an unknown id only re-saves the list unchanged.
        Items.RemoveAll(i => (string?)i["variantId"] == variantId);
        Save();
    }

    /// <summary>The worksheet's small editing job — quantity only. False (nothing touched) for junk.</summary>
    public bool SetQty(string variantId, string qty)
    {
        // The text is checked by ItemRules.IsQty before any lookup, so a rejected value or an
        // unknown id leaves both the row and the saved prefs untouched.
        if (!ItemRules.IsQty(qty) || Items.FirstOrDefault(i => (string?)i["variantId"] == variantId) is not { } line) return false;

        // The trimmed text is stored, so " 12 " is saved and later copied as "12".
        line["order"] = qty.Trim();
        Save();
        return true;
    }

    public void Clear()
    {
        Items.Clear();
        Save();
    }

    /// <summary>The row a list holds, taken from a low-stock row; a missing field reads blank, never zero.</summary>
    public static JsonObject Line(JsonNode low)
    {
        var line = new JsonObject
        {
            ["variantId"] = (string?)low["variantId"],
            ["productId"] = (string?)low["productId"],
            ["label"] = (string?)low["label"],
            ["brand"] = (string?)low["brand"],
            ["unit"] = (string?)low["unit"],
            ["stock"] = (string?)low["qty"],
            ["min"] = (string?)low["lowStockQty"],
        };
        // A row whose low-stock source has no lastSupplier gets a null supplier, which groups
        // under Others in the message and shows as blank on paper.
        line["supplier"] = (string?)low["lastSupplier"]?["name"];   // where you bought it before — the basis for who to order from
        // The suggestion is kept as text from the JSON value, so 12 is stored as "12". With no
        // suggestion the default is 1, never 0.
        line["order"] = low["suggestQty"] is JsonValue sq ? sq.ToString() : "1";
        return line;
    }

    /// <summary>The WhatsApp message — the shop's own words, the medicines grouped by supplier (no
    /// supplier → trailing “Others”), each one line of order + unit.</summary>
    public static string Message(string shop, string today, IEnumerable<JsonObject> items)
    {
        var message = new StringBuilder();
        message.Append(GridKit.T("or.msgHead", ("shop", shop), ("date", BatchRules.FullDate(today)))).Append('\n');
        // An empty or missing supplier becomes the "" key. Sorting on Length == 0 puts false
        // before true, so named suppliers come first, A–Z ignoring case, and "" lands last as
        // Others.
        var groups = items
            .GroupBy(item => (string?)item["supplier"] is { Length: > 0 } s ? s : "")
            .OrderBy(g => g.Key.Length == 0)
            .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase);
        foreach (var group in groups)
        {
            message.Append('\n').Append('*').Append(group.Key.Length > 0 ? group.Key : GridKit.T("or.others")).Append("*\n");

            // Numbering restarts at 1 in every supplier group.
            var number = 0;
            foreach (JsonObject item in group)
                message.Append(CultureInfo.InvariantCulture,
                    $"{++number}. {(string?)item["label"]}{((string?)item["brand"] is { Length: > 0 } b ? $" ({b})" : "")} — {(string?)item["order"]} {(string?)item["unit"]}\n");
        }
        // Only the trailing newline is trimmed, so the message ends on the last medicine line.
        return message.ToString().TrimEnd('\n');
    }

    /// <summary>The sheet a list exports to — the stock's header names for the shared columns (re-reading
    /// works); supplier leads, then what there is, what to ask for.</summary>
    public static List<JsonObject> Rows(IEnumerable<JsonObject> items) => items.Select(i => new JsonObject
    {
        [GridKit.T("md.colName")] = (string?)i["label"],
        [GridKit.T("md.colCompany")] = (string?)i["brand"],
        [GridKit.T("or.supplier")] = (string?)i["supplier"],
        [GridKit.T("md.colStock")] = decimal.TryParse((string?)i["stock"], NumberStyles.Number, CultureInfo.InvariantCulture, out var s) ? (JsonNode)s : null,
        [GridKit.T("xl.min")] = decimal.TryParse((string?)i["min"], NumberStyles.Number, CultureInfo.InvariantCulture, out var m) ? (JsonNode)m : null,
        [GridKit.T("or.qty")] = decimal.TryParse((string?)i["order"], NumberStyles.Number, CultureInfo.InvariantCulture, out var o) ? (JsonNode)o : null,
        [GridKit.T("xl.unit")] = (string?)i["unit"],
    }).ToList();

    /// <summary>The printable sheet for the supplier — a title, the shop and date, then one table row per
    /// medicine.</summary>
    public static FlowDocument Paper(string shop, string today, IEnumerable<JsonObject> items)
    {
        var number = 0;
        // There are six widths, one for each cell of a row. Changing the cell count means changing
        // this list too.
        return Sheet(GridKit.T("or.title"), shop, today, [30, 220, 120, 120, 60, 80],
        [
            ["#", GridKit.T("md.colName"), GridKit.T("md.colCompany"), GridKit.T("or.supplier"), GridKit.T("md.colStock"), GridKit.T("or.qty")],
            .. items.Select(item => new[] { (++number).ToString(CultureInfo.InvariantCulture), (string?)item["label"] ?? "", (string?)item["brand"] ?? "", (string?)item["supplier"] ?? "", MedicineRules.Qty((string?)item["stock"]), $"{(string?)item["order"]} {(string?)item["unit"]}" }),
        ]);
    }

    /// <summary>A printed list on A4: the title, the shop and date, then a bordered table whose
    /// first row is the heading.</summary>
    internal static FlowDocument Sheet(string title, string shop, string today, double[] widths, IEnumerable<string[]> rows)
    {
        var document = new FlowDocument { FontFamily = new FontFamily("Segoe UI"), FontSize = 11, PagePadding = new Thickness(40) };
        document.Blocks.Add(new Paragraph(new Run(title)) { FontSize = 16, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 2) });
        document.Blocks.Add(new Paragraph(new Run(shop + " · " + BatchRules.FullDate(today))) { Foreground = Brushes.DimGray, Margin = new Thickness(0, 0, 0, 10) });

        var table = new Table { CellSpacing = 0, BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.5) };
        foreach (var width in widths)
            table.Columns.Add(new TableColumn { Width = new GridLength(width) });
        var group = new TableRowGroup();
        var head = true;
        foreach (var cells in rows) { group.Rows.Add(Row(head, cells)); head = false; }
        table.RowGroups.Add(group);
        document.Blocks.Add(table);
        return document;
    }

    internal static TableRow Row(bool head, params string[] cells)
    {
        var r = new TableRow { Background = head ? new SolidColorBrush(Color.FromRgb(0xE4, 0xEB, 0xEA)) : Brushes.White };
        for (var i = 0; i < cells.Length; i++)
            r.Cells.Add(new TableCell(new Paragraph(new Run(cells[i]))
            {
                Margin = new Thickness(4, 2, 4, 2),
                TextAlignment = i < 4 ? TextAlignment.Left : TextAlignment.Center,
                FontWeight = head ? FontWeights.SemiBold : FontWeights.Normal,
            }) { BorderBrush = Brushes.Gray, BorderThickness = new Thickness(0.5) });
        return r;
    }

    /// <summary>What the copy button puts on the clipboard; the host may replace it.</summary>
    public static Action<string> CopyText { get; set; } = text => Clipboard.SetText(text);

    /// <summary>The Print action — the default opens a stock print dialog; the host may replace it.</summary>
    public static Action<FlowDocument, string> PrintPage { get; set; } = (doc, name) =>
    {
        var dialog = new PrintDialog();
        // If the dialog is cancelled, nothing is printed and the document is left unsized.
        if (dialog.ShowDialog() != true) return;
        doc.PageWidth = dialog.PrintableAreaWidth;
        doc.PageHeight = dialog.PrintableAreaHeight;
        // An infinite column width keeps the flow document in one column across the printable
        // width. Otherwise WPF would split it into newspaper-style columns.
        doc.ColumnWidth = double.PositiveInfinity;
        dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, name);
    };

    /// <summary>The worksheet — a toolbar with Add all and the count, then a bordered table: # / medicine /
    /// company / stock / order quantity / remove; the footer row Clear, then Copy / Excel / Print.</summary>
    public static Window Show(ShellView shell, Func<Task<List<JsonNode>>>? allLow = null)
    {
        var list = new OrderList(shell.Prefs, shell.Info?.BusinessId ?? "");
        var shop = shell.Info?.ShopName ?? "";
        var today = ListPage.Today();
        var rows = new StackPanel();
        var count = GridKit.Words("", 12.5, GridKit.B("Ink2"));
        GridLength[] cols = [new(30), new(1, GridUnitType.Star), new(110), new(70), new(96), new(34)];

        void Fill()
        {
            rows.Children.Clear();
            count.Text = GridKit.T("or.count", ("n", list.Items.Count));
            if (list.Items.Count == 0)
            {
                var empty = GridKit.Words(GridKit.T("or.empty"), 12.5, GridKit.B("Ink2"));
                empty.TextWrapping = TextWrapping.Wrap;
                empty.Margin = new Thickness(8, 10, 8, 10);
                rows.Children.Add(empty);
            }
            var number = 0;
            // The loop runs over a snapshot, so a Remove during iteration cannot change the
            // collection being enumerated. Remove also calls Fill again, which rebuilds every row.
            foreach (var item in list.Items.ToList())
            {
                var id = (string?)item["variantId"] ?? "";
                var grid = GridKit.RowGrid(cols);
                grid.Children.Add(GridKit.Cell(GridKit.Words((++number).ToString(CultureInfo.InvariantCulture), 12.5, GridKit.B("Ink2")), 0, 30, cols.Length));
                var name = GridKit.Words((string?)item["label"] ?? "", 12.5, GridKit.B("Ink"), FontWeights.Medium);
                name.ToolTip = (string?)item["supplier"] is { Length: > 0 } sup ? GridKit.T("or.supplier") + ": " + sup : null;
                grid.Children.Add(GridKit.Cell(name, 1, 30, cols.Length));
                grid.Children.Add(GridKit.Cell(GridKit.Words((string?)item["brand"] ?? "—", 12.5, GridKit.B("Ink2")), 2, 30, cols.Length));
                grid.Children.Add(GridKit.Cell(GridKit.Right(GridKit.Words(MedicineRules.Qty((string?)item["stock"]), 12.5)), 3, 30, cols.Length));
                var qty = new TextBox { Text = (string?)item["order"] ?? "", Height = 22, FontSize = 12.5, TextAlignment = TextAlignment.Center, Padding = new Thickness(4, 0, 4, 0), VerticalContentAlignment = VerticalAlignment.Center, BorderBrush = GridKit.B("LineStrong") };
                AutomationProperties.SetName(qty, GridKit.T("or.qty") + ": " + (string?)item["label"]);
                // A rejected edit puts back the stored value. The stored row object is the same
                // instance that SetQty updates, so after a valid edit this reads the new value.
                qty.LostFocus += (_, _) => { if (!list.SetQty(id, qty.Text)) qty.Text = (string?)item["order"] ?? ""; };
                qty.KeyDown += (_, e) => { if (e.Key == Key.Enter && !list.SetQty(id, qty.Text)) qty.Text = (string?)item["order"] ?? ""; };
                var inner = new DockPanel();
                inner.Children.Add(GridKit.Docked(GridKit.Words((string?)item["unit"] ?? "", 11, GridKit.B("Ink2")), Dock.Right, new Thickness(4, 0, 0, 0)));
                inner.Children.Add(qty);
                grid.Children.Add(GridKit.Cell(inner, 4, 30, cols.Length, 4));
                var removeCell = GridKit.Cell(GridKit.Press(new Icon { Data = GridKit.Shape("Icon.X"), Size = 13, Foreground = GridKit.B("Ink2") }, Brushes.Transparent, null, () => { list.Remove(id); Fill(); }, 22, new Thickness(3, 0, 3, 0), name: GridKit.T("or.remove") + ": " + (string?)item["label"]), 5, 30, cols.Length);
                removeCell.Padding = new Thickness(0);
                grid.Children.Add(removeCell);
                rows.Children.Add(new Border { Child = grid, BorderBrush = GridKit.GridLine, BorderThickness = new Thickness(0, 0, 0, 1) });
            }
        }

        async void FromLow()
        {
            // The null-forgiving operator holds because the Add all button is created only when
            // allLow is supplied. Network and server failures are reported to the shell, and other
            // exceptions are not caught.
            try { list.AddAll(await allLow!()); Fill(); }
            catch (Exception ex) when (ex is ServerError or HttpRequestException or TaskCanceledException) { shell.Say(ItemActions.Problem(ex)); }
        }
        // Add all sits on the right of the toolbar, with the count beside it.
        var toolbar = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        if (allLow is not null) toolbar.Children.Add(GridKit.Docked(GridKit.Outline("Icon.Plus", GridKit.T("or.addAll"), FromLow, 28), Dock.Right));
        // The count is added after the docked button, so it takes the remaining space as the
        // DockPanel's last child.
        toolbar.Children.Add(count);

        // The header never scrolls; the crate is bordered and the rows scroll inside it.
        var head = GridKit.Heads(cols, ["#", GridKit.T("md.colName"), GridKit.T("md.colCompany"), GridKit.T("md.colStock"), GridKit.T("or.qty"), ""], right: [3]);
        var body = new StackPanel();
        body.Children.Add(toolbar);
        // The header is docked outside the ScrollViewer, so it stays put while the rows scroll.
        // The 360 cap keeps the dialog's height bounded.
        body.Children.Add(new Border { BorderBrush = GridKit.B("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), ClipToBounds = true, Child = new DockPanel { Children = { GridKit.Docked(head, Dock.Top), new ScrollViewer { Content = rows, MaxHeight = 360, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } } } });

        // Copy, Excel and Print do nothing on an empty list, so an empty message, sheet or page is
        // never produced.
        var copyButton = GridKit.Outline("Icon.Copy", GridKit.T("or.copy"), () => { if (list.Items.Count > 0) { CopyText(Message(shop, today, list.Items)); shell.Say(GridKit.T("or.copied")); } }, 28);
        var excel = GridKit.Outline("Icon.FileSpreadsheet", GridKit.T("or.excel"), () =>
        {
            if (list.Items.Count > 0)
                ItemActions.Export(shell, "order", GridKit.T("or.title"), () => Task.FromResult(Rows(list.Items)));
        }, 28);
        var print = GridKit.Outline("Icon.Printer", GridKit.T("or.print"), () => { if (list.Items.Count > 0) PrintPage(Paper(shop, today, list.Items), GridKit.T("or.title")); }, 28);
        // Clear asks for no confirmation and saves the empty list at once.
        var clear = GridKit.Outline("Icon.Trash2", GridKit.T("or.clear"), () => { list.Clear(); Fill(); }, 28);

        var foot = new DockPanel { Margin = new Thickness(0, 12, 0, 0) };
        foot.Children.Add(GridKit.Docked(clear, Dock.Left));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var b in new[] { copyButton, excel, print }) { b.Margin = new Thickness(8, 0, 0, 0); actions.Children.Add(b); }
        foot.Children.Add(actions);

        body.Children.Add(foot);
        // The first fill runs after all the controls are built, because Fill writes into rows and
        // count.
        Fill();
        return ItemActions.Dialog(shell, GridKit.T("or.title"), body, 680);
    }
}
