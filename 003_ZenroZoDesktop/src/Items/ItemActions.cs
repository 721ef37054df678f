using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ZenroZo.Application;
using ZenroZo.Desktop.Accounts;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Items;

/// <summary>
/// What the medicine screens do to a medicine or a group of them — the menus, the small dialogs,
/// the spreadsheet and the printed list — so every list offers the same actions the same way.
/// </summary>
public static class ItemActions
{
    private static string T(string key, params (string Key, object? Value)[] values) => GridKit.T(key, values);
    private static bool Can(ShellView shell, string permission) => shell.Info?.Can(permission) ?? false;
    private static CultureInfo Inv => CultureInfo.InvariantCulture;

    // ---------------------------------------------------------------- fetching whole lists

    /// <summary>Every row of a limit/offset list, page after page until one comes back short or again.</summary>
    public static async Task<List<JsonNode>> AllOffsets(ShopServer api, string path, params (string Key, string? Value)[] q)
    {
        const int size = 100;
        var all = new List<JsonNode>();
        var seen = new HashSet<string>();
        for (var offset = 0; ; offset += size)
        {
            var page = await api.Get(path, [.. q, ("limit", size.ToString(Inv)), ("offset", offset.ToString(Inv))]);
            // Offline, a list the copy can't answer gets the same kept page for every offset.
            if (!seen.Add(page.ToJsonString())) return all;
            var items = page["items"]?.AsArray().Select(n => n!).ToList() ?? [];
            all.AddRange(items);
            if (items.Count < size) return all;
        }
    }

    /// <summary>Every row of a cursor list (/stock), following nextCursor to the end or to a page come back again.</summary>
    public static async Task<List<JsonNode>> AllPages(ShopServer api, string path, params (string, string?)[] q)
    {
        var all = new List<JsonNode>();
        var seen = new HashSet<string>();
        string? cursor = null;
        do
        {
            var page = await api.Get(path, [.. q, ("limit", "100"), ("cursor", cursor)]);
            // Offline, a /stock query the copy can't answer gets the same kept page for every cursor.
            if (!seen.Add(page.ToJsonString())) break;
            all.AddRange(page["items"]?.AsArray().Select(n => n!) ?? []);
            cursor = (string?)page["nextCursor"];
        } while (cursor is { Length: > 0 });
        return all;
    }

    // ---------------------------------------------------------------- the spreadsheet

    /// <summary>A sheet row: each column's header (a text key) over the row's field, as text ('t'),
    /// a number ('n') or paise shown as rupees ('r').</summary>
    public static JsonObject Row(JsonNode r, params (string Head, string Field, char Kind)[] cols)
    {
        var row = new JsonObject();
        foreach (var (head, field, kind) in cols)
            row[T(head)] = kind switch
            {
                'n' => Num(r[field]),
                'r' => Num(r[field]) is { } p ? p / 100m : null,
                _ => Text(r[field]),
            };
        return row;
    }

    /// <summary>A /stock line under the import's own headers, so the sheet can be imported back.</summary>
    public static JsonObject StockRow(JsonNode l)
    {
        string H(string key) => ImportRules.ColumnLabel(key);
        var expiry = (string?)l["firstBatch"]?["expiry"];
        return new JsonObject
        {
            [H("name")] = Text(l["label"]),
            [H("cf.salt")] = Text(l["custom"]?["salt"] ?? l["custom"]?["composition"]),
            [H("brand")] = Text(l["brand"]),
            [H("unit")] = Text(l["unit"]),
            // The import reads GST as a percent: 1200 basis points is 12.
            [H("gst")] = Num(l["gstRateBp"]) is { } bp ? bp / 100m : null,
            [H("mrp")] = Num(l["mrpPaise"]) is { } mrp ? mrp / 100m : null,
            [H("sale_price")] = Num(l["salePricePaise"]) is { } sale ? sale / 100m : null,
            [H("purchase_price")] = Num(l["purchasePricePaise"]) is { } cost ? cost / 100m : null,
            [H("barcode")] = Text(l["barcode"]),
            [H("rack")] = Text(l["rack"]),
            [H("low_stock_qty")] = Num(l["lowStockQty"]),
            [H("opening_stock")] = Num(l["qty"]),
            [H("batch_no")] = Text(l["firstBatch"]?["batchNo"]),
            [H("expiry")] = expiry is { Length: >= 7 } ? expiry[5..7] + "/" + expiry[..4] : null,
        };
    }

    /// <summary>A low-stock line: the import's headers where the column is shared, then what was
    /// sold, what to order and from whom.</summary>
    public static JsonObject LowRow(JsonNode b)
    {
        var row = new JsonObject
        {
            [ImportRules.ColumnLabel("name")] = Text(b["label"]),
            [ImportRules.ColumnLabel("brand")] = Text(b["brand"]),
            [ImportRules.ColumnLabel("unit")] = Text(b["unit"]),
            [ImportRules.ColumnLabel("rack")] = Text(b["rack"]),
            [T("ls.colStock")] = Num(b["qty"]),
            [ImportRules.ColumnLabel("low_stock_qty")] = Num(b["lowStockQty"]),
            [T("ls.colSold")] = Num(b["sold30"]),
            [T("ls.colOrder")] = Num(b["suggestQty"]),
            [T("ls.colSupplier")] = Text(b["lastSupplier"]?["name"]),
        };
        // The rate is only there when the server shows this user costs.
        if (Num(b["lastRatePaise"]) is { } rate) row[T("ls.colRate")] = rate / 100m;
        return row;
    }

    private static string? Text(JsonNode? n) => n is JsonValue v
        ? v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString() : null;

    private static decimal? Num(JsonNode? n) =>
        n is JsonValue v && decimal.TryParse(v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString(),
            NumberStyles.Number | NumberStyles.AllowExponent, Inv, out var d) ? d : null;

    /// <summary>Rows as the first sheet of an .xlsx: a header row of every key the rows carry, in the
    /// order first met, then one row each. Numbers stay numbers; a missing field is a blank cell.</summary>
    internal static void WriteXlsx(Stream to, IEnumerable<JsonObject> rows)
    {
        var list = rows.ToList();
        var heads = list.SelectMany(r => r.Select(p => p.Key)).Distinct().ToList();
        var sheet = list.Select(r => (IDictionary<string, object>)heads.ToDictionary(h => h, h => Cell(r[h])!)).ToList();
        MiniExcelLibs.MiniExcel.SaveAs(to, sheet);
    }

    private static object? Cell(JsonNode? n) => n is not JsonValue v ? n?.ToJsonString() : v.GetValueKind() switch
    {
        JsonValueKind.Number => Num(v),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => Text(v),
    };

    /// <summary>Asks where, fetches the rows, writes the workbook and says how many went.</summary>
    public static async Task Export(ShellView shell, string fileName, string title, Func<Task<List<JsonObject>>> rows)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = title, FileName = $"{fileName}-{India.Today(DateTimeOffset.UtcNow)}.xlsx",
            Filter = "Excel (*.xlsx)|*.xlsx", DefaultExt = ".xlsx",
        };
        if (dialog.ShowDialog() != true) return;
        try
        {
            var list = await rows();
            using (var file = File.Create(dialog.FileName)) WriteXlsx(file, list);
            shell.Say(T("ia.exported", ("n", list.Count), ("file", Path.GetFileName(dialog.FileName))));
        }
        catch (Exception e) when (AccKit.Expected(e)) { shell.Say(Problem(e)); }
        // A file open in Excel can't be written over.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { shell.Say(T("ia.cantWrite", ("why", e.Message))); }
    }

    // ---------------------------------------------------------------- menus

    /// <summary>A drop-down of actions under the button that asked for it.</summary>
    public static void Menu(FrameworkElement anchor, IReadOnlyList<(string Label, Action Go)> items)
    {
        var menu = new ContextMenu { PlacementTarget = anchor, Placement = PlacementMode.Bottom };
        foreach (var (label, go) in items)
        {
            var item = new MenuItem { Header = label };
            item.Click += (_, _) => go();
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>A company's, rack's, category's or salt's menu: its medicines on the list, or on paper.</summary>
    public static List<(string Label, Action Go)> GroupMenu(ShellView shell, MedicineFilter filter, string title) =>
    [
        (T("ia.showMedicines"), () => shell.Open("/medicines", new MedicinesView(shell, filter))),
        (T("ia.printList"), () => PrintMedicines(shell, title, filter)),
    ];

    /// <summary>One medicine's menu on the list, each action only for those allowed it.</summary>
    public static List<(string Label, Action Go)> MedicineMenu(ShellView shell, string productId, string variantId, string label, string unit)
    {
        var items = new List<(string Label, Action Go)>();
        if (Can(shell, "product.manage")) items.Add((T("md.edit"), () => Edit(shell, productId)));
        if (Can(shell, "stock.adjust"))
        {
            items.Add((T("md.addStock"), () => Adjust(shell, variantId, label, "received")));
            items.Add((T("md.adjustStock"), () => Adjust(shell, variantId, label)));
        }
        if (Can(shell, "product.manage")) items.Add((T("ls.setLevel"), () => SetLevel(shell, productId, label, unit, null, () => Task.CompletedTask)));
        items.Add((T("md.printBarcode"), () => Label(shell, productId, variantId)));
        items.Add((T("md.history"), () => History(shell, variantId, label)));
        return items;
    }

    /// <summary>A low-stock line's menu; a new level reloads the list.</summary>
    public static List<(string Label, Action Go)> LowMenu(ShellView shell, JsonNode row, Func<Task> reload)
    {
        string Of(string key) => (string?)row[key] ?? "";
        var items = new List<(string Label, Action Go)> { (T("ls.addToOrder"), () => AddToOrder(shell, row)) };
        if (Can(shell, "stock.adjust")) items.Add((T("ls.addStock"), () => Adjust(shell, Of("variantId"), Of("label"), "received")));
        if (Can(shell, "product.manage"))
        {
            items.Add((T("ls.setLevel"), () => SetLevel(shell, Of("productId"), Of("label"), Of("unit"), (string?)row["lowStockQty"], reload)));
            items.Add((T("md.edit"), () => Edit(shell, Of("productId"))));
        }
        items.Add((T("md.history"), () => History(shell, Of("variantId"), Of("label"))));
        return items;
    }

    // ---------------------------------------------------------------- the actions

    /// <summary>The adjustment screen, filled for this medicine.</summary>
    public static void Adjust(ShellView shell, string variantId, string label, string? reason = null, string? qty = null, string? batchNo = null)
    {
        var view = new AdjustmentsView(shell);
        shell.Open("/adjustments", view);
        _ = view.Start(variantId, label, reason ?? "", qty, batchNo);
    }

    /// <summary>Asks for the low-stock level and saves it on the product.</summary>
    public static void SetLevel(ShellView shell, string productId, string label, string unit, string? current, Func<Task> reload)
    {
        var box = new TextBox
        {
            Text = current is null ? "" : MedicineRules.Qty(current), Height = 28, FontSize = 13,
            Margin = new Thickness(0, 8, 0, 4), VerticalContentAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(box, T("ls.setLevel"));
        var ask = GridKit.Words(T("ia.levelAsk", ("name", label), ("unit", MedicineRules.UnitName(unit))), 13);
        ask.TextWrapping = TextWrapping.Wrap;
        var error = GridKit.Words("", 12, GridKit.B("Danger"));
        Window? win = null;
        async void Save()
        {
            if (!ItemRules.IsQty(box.Text)) { error.Text = T("am.e.number"); return; }
            try
            {
                await shell.Api.Patch($"/products/{productId}", new JsonObject { ["lowStockQty"] = box.Text.Trim() });
                win?.Close();
                shell.Say(T("ia.levelSaved", ("name", label)));
                await reload();
            }
            catch (Exception e) when (AccKit.Expected(e)) { error.Text = Problem(e); }
        }
        var save = GridKit.Primary("Icon.Check", T("ct.save"), Save);
        save.IsDefault = true;
        save.HorizontalAlignment = HorizontalAlignment.Right;
        save.Margin = new Thickness(0, 8, 0, 0);
        win = Dialog(shell, T("ls.setLevel"), new StackPanel { Children = { ask, box, error, save } }, 380);
        box.Focus();
        box.SelectAll();
    }

    /// <summary>Puts a low-stock line on the order list.</summary>
    public static void AddToOrder(ShellView shell, JsonNode low)
    {
        var n = new OrderList(shell.Prefs, shell.Info?.BusinessId ?? "").Add(low);
        shell.Say(T("ia.onOrder", ("name", (string?)low["label"] ?? ""), ("n", n)));
    }

    /// <summary>The order list, with Add all taking this company's low medicines.</summary>
    public static void OrderCompany(ShellView shell, string company) =>
        OrderList.Show(shell, () => AllOffsets(shell.Api, "/stock/low", ("brand", company)));

    /// <summary>The medicines a filter holds, on A4: name, company, stock and MRP.</summary>
    public static async void PrintMedicines(ShellView shell, string title, MedicineFilter filter)
    {
        List<JsonNode> lines;
        try { lines = await AllPages(shell.Api, "/stock", filter.Query); }
        catch (Exception e) when (AccKit.Expected(e)) { shell.Say(Problem(e)); return; }
        var number = 0;
        var doc = OrderList.Sheet(title, shell.Info?.ShopName ?? "", India.Today(DateTimeOffset.UtcNow), [30, 240, 150, 120, 70, 80],
        [
            ["#", T("md.colName"), T("md.colCompany"), T("md.colSalt"), T("md.colStock"), T("md.colMrp")],
            .. lines.Select(l => new[] { (++number).ToString(Inv), (string?)l["label"] ?? "", (string?)l["brand"] ?? "",
                Text(l["custom"]?["salt"]) ?? "", MedicineRules.Qty((string?)l["qty"]),
                l["mrpPaise"] is { } mrp ? MedicineRules.Rupees(Js.Whole(mrp)) : "—" }),
        ]);
        OrderList.PrintPage(doc, title);
    }

    /// <summary>The medicine form, on this product.</summary>
    public static void Edit(ShellView shell, string productId) =>
        shell.Open("/medicines/new", new AddMedicineView(shell, productId));

    /// <summary>The labels screen with this medicine on it.</summary>
    public static async void Label(ShellView shell, string productId, string variantId)
    {
        var view = new LabelsView(shell);
        shell.Open("/labels", view);
        JsonNode? product;
        try { product = (await shell.Api.Get($"/products/{productId}"))["product"]; }
        catch (Exception e) when (AccKit.Expected(e)) { shell.Say(Problem(e)); return; }
        var variant = product?["variants"]?.AsArray().FirstOrDefault(v => (string?)v?["id"] == variantId);
        await view.Add(new JsonObject
        {
            ["variantId"] = variantId,
            ["label"] = (string?)product?["name"] ?? "",
            ["barcode"] = variant?["barcode"]?.DeepClone(),
            ["sku"] = variant?["sku"]?.DeepClone(),
            ["mrpPaise"] = variant?["mrpPaise"]?.DeepClone(),
            ["salePricePaise"] = variant?["salePricePaise"]?.DeepClone(),
            ["rack"] = product?["rack"]?.DeepClone(),
        });
    }

    /// <summary>The medicine's stock moves, newest first as the server gives them.</summary>
    public static async void History(ShellView shell, string variantId, string label)
    {
        JsonNode card;
        try { card = await shell.Api.Get($"/stock/variants/{variantId}"); }
        catch (Exception e) when (AccKit.Expected(e)) { shell.Say(Problem(e)); return; }
        var rows = new StackPanel();
        var moves = card["history"]?.AsArray() ?? [];
        if (moves.Count == 0) rows.Children.Add(GridKit.Words(T("ia.noHistory"), 12.5, GridKit.B("Ink2")));
        var now = DateTimeOffset.UtcNow;
        foreach (var h in moves)
        {
            if (h is null) continue;
            var line = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var qty = Text(h["qty"]);
            var change = GridKit.Words(qty is null ? "" : AdjustRules.ChangeText(qty), 13,
                qty?.StartsWith('-') == true ? GridKit.B("Danger") : GridKit.B("Sales"), FontWeights.SemiBold);
            line.Children.Add(GridKit.Docked(change, Dock.Right, new Thickness(12, 0, 0, 0)));
            var when = (string?)h["at"] is { } at ? AdjustRules.WhenText(at, now) : "";
            var what = string.Join(" · ", new[] { when, Text(h["kind"]) ?? Text(h["reason"]), Text(h["ref"]) ?? Text(h["note"]) }
                .Where(s => !string.IsNullOrEmpty(s)));
            line.Children.Add(GridKit.Words(what, 12.5, GridKit.B("Ink")));
            rows.Children.Add(line);
        }
        var total = GridKit.Words(T("ia.inStock", ("n", MedicineRules.Qty(Text(card["totalQty"])))), 12.5, GridKit.B("Ink2"));
        total.Margin = new Thickness(0, 0, 0, 10);
        Dialog(shell, label, new StackPanel
        {
            Children = { total, new ScrollViewer { Content = rows, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } },
        }, 480);
    }

    /// <summary>The search box, focused with its text selected, so the scanner's keystrokes land in it.</summary>
    public static void ReadyForScan(ShellView shell, TextBox search)
    {
        search.Focus();
        search.SelectAll();
        shell.Say(T("ia.scanNow"));
    }

    /// <summary>What to tell the user about a failed call.</summary>
    public static string Problem(Exception e) => e is ServerError s
        ? s.Fields.Count > 0 ? s.Fields.Values.First() : s.Message
        : T("ia.noServer");

    /// <summary>A small window over the shell with the body inside; it stays open beside the screen.</summary>
    public static Window Dialog(ShellView shell, string title, UIElement body, double width)
    {
        var win = new Window
        {
            Title = title, Width = width, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            Owner = Window.GetWindow(shell), WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = GridKit.B("Paper"), Content = new Border { Padding = new Thickness(16), Child = body },
            ShowInTaskbar = false,
        };
        win.Show();
        return win;
    }
}
