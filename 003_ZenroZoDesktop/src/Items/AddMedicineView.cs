/*
 * Runs the add and edit medicine form: with no product id it creates a medicine, and with one it
 * loads that product and saves changes over it. Build lays out the fields and registers each
 * field's error line under a form key; Load then fills the category list and, for an edit, fills
 * the fields from the fetched product. Save reads the fields into a MedicineForm, checks it and
 * shows errors and warnings. It then finds or creates the category and posts or patches; for a new
 * medicine, any further stocked batches follow as stock adjustments. While the name is typed on a
 * new form, a debounced lookup lists kept medicines with a matching name.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using ZenroZo.Application;
using ZenroZo.Desktop.Accounts;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Items;

/// <summary>
/// The add/edit medicine form: a new medicine without a product id (POST /products, its first
/// stocked batch as the opening stock), that product's edit with one (GET then PATCH /products/{id}).
/// The rules — checks, bodies, the money and month maths — are AddMedicineRules'.
/// </summary>
public sealed class AddMedicineView : UserControl
{
    /// <summary>
    /// Source of the API client, the signed-in user's permissions, navigation and the status
    /// message shown after saving.
    /// </summary>
    private readonly ShellView _shell;
    private readonly ShopServer _api;
    /// <summary>
    /// Null for a new medicine, and that choice decides the title, the batch section, the name
    /// lookup and whether Save posts or patches.
    /// </summary>
    private readonly string? _productId;
    // One key for this form's create, so a save retried after a lost answer makes one medicine.
    private readonly string _key = Guid.NewGuid().ToString();
    /// <summary>
    /// Error lines by form key, added by Field; ShowErrors puts each message under the line with
    /// the same key and sends any message with no such key to _problem.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _errors = [];
    private readonly TextBox _name = Box(120), _company = Box(80), _salt = Box(200), _hsn = Box(8), _barcode = Box(48),
        _mrp = Box(12), _sale = Box(12), _purchase = Box(12), _wholesale = Box(12), _strip = Box(4), _minStock = Box(14), _rack = Box(30);
    private readonly ComboBox _form = Pick(), _category = Pick(), _schedule = Pick(), _gst = Pick(), _unit = Pick();
    private readonly CheckBox _active = new() { IsChecked = true, Margin = new Thickness(0, 10, 0, 0) };
    private readonly StackPanel _batches = new(), _warnings = new();
    private readonly TextBlock _problem = GridKit.Words("", 12.5, GridKit.B("Danger")), _similar = GridKit.Words("", 12, GridKit.B("Ink2"));
    /// <summary>
    /// The batch lines in display order; position i here matches the batches.{i} error keys and
    /// f.Batches[i] from Read, which is what lets Save flag an unreadable month on the right line.
    /// </summary>
    private readonly List<(BatchRow Row, TextBox No, TextBox Mfg, TextBox Expiry, TextBox Qty)> _rows = [];
    /// <summary>
    /// Debounce for the similar-name lookup: each keystroke restarts it, so Similar runs once, 300
    /// ms after typing stops.
    /// </summary>
    private readonly DispatcherTimer _typing = new() { Interval = TimeSpan.FromMilliseconds(300) };
    /// <summary>
    /// Categories as loaded; CategoryId appends any it creates, so a second save from this form
    /// reuses them instead of posting the name again.
    /// </summary>
    private List<JsonNode> _categories = [];
    /// <summary>
    /// The product as fetched for an edit; Save refuses to run while it is null, and EditBody
    /// receives it alongside the form.
    /// </summary>
    private JsonNode? _product;
    /// <summary>
    /// _unitPicked stops a form change from replacing the unit; _saving blocks a second save while
    /// one is still awaiting the server.
    /// </summary>
    private bool _unitPicked, _saving;

    public AddMedicineView(ShellView shell, string? productId = null)
    {
        _shell = shell;
        _api = shell.Api;
        _productId = productId;
        Content = Build();
        // The tick stops the timer first, so a single pause gives a single lookup.
        _typing.Tick += async (_, _) => { _typing.Stop(); await Similar(); };
        // Only a new medicine is checked against the ones already kept.
        if (productId is null) _name.TextChanged += (_, _) => { _typing.Stop(); _typing.Start(); };
        // Loading waits for the control to be shown, and Unloaded stops the timer so no lookup
        // fires after the form is left.
        Loaded += async (_, _) => await Load();
        Unloaded += (_, _) => _typing.Stop();
    }

    private static string T(string key, params (string Key, object? Value)[] values) => GridKit.T(key, values);
    /// <summary>
    /// With no shell info, every permission reads as not granted.
    /// </summary>
    private bool Can(string permission) => _shell.Info?.Can(permission) ?? false;
    /// <summary>
    /// Today's date as India.Today gives it for the current UTC instant; Check receives it.
    /// </summary>
    private static string Today => India.Today(DateTimeOffset.UtcNow);

    private static TextBox Box(int max) => new()
    {
        Height = 28, FontSize = 13, MaxLength = max, Padding = new Thickness(6, 0, 6, 0),
        VerticalContentAlignment = VerticalAlignment.Center, BorderBrush = GridKit.B("LineStrong"),
    };

    private static ComboBox Pick() => new() { Height = 28, FontSize = 13, VerticalContentAlignment = VerticalAlignment.Center };

    private static void Fill(ComboBox box, IEnumerable<(object Tag, string Shown)> items)
    {
        foreach (var (tag, shown) in items) box.Items.Add(new ComboBoxItem { Content = shown, Tag = tag });
        // Each filled box opens on its first item.
        box.SelectedIndex = 0;
    }

    /// <summary>
    /// Equals compares boxed tags by value, so an int GstBp finds the item with the same int tag;
    /// with no match, the current selection stays.
    /// </summary>
    private static void Choose(ComboBox box, object tag) =>
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => Equals(i.Tag, tag)) ?? box.SelectedItem;

    /// <summary>
    /// Null when no item is selected.
    /// </summary>
    private static object? Picked(ComboBox box) => (box.SelectedItem as ComboBoxItem)?.Tag;

    /// <summary>A labelled field with its own error line under it, kept by the form key Check uses.</summary>
    private StackPanel Field(string key, string label, Control box)
    {
        // The label doubles as the control's automation name, so assistive tools announce the
        // field by it.
        AutomationProperties.SetName(box, label);
        var error = GridKit.Words("", 11.5, GridKit.B("Danger"));
        error.TextWrapping = TextWrapping.Wrap;
        error.Visibility = Visibility.Collapsed;
        // A key registered twice keeps only the later line.
        _errors[key] = error;
        var head = GridKit.Words(label, 12, GridKit.B("Ink2"), FontWeights.Medium);
        head.Margin = new Thickness(0, 8, 0, 3);
        return new StackPanel { Margin = new Thickness(0, 0, 10, 0), Children = { head, box, error } };
    }

    /// <summary>Fields side by side, sharing the width evenly.</summary>
    private static Grid Line(params UIElement[] fields)
    {
        var grid = new Grid();
        // Each field gets its own star column, so four fields take a quarter of the width each.
        for (var i = 0; i < fields.Length; i++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(GridKit.At(fields[i], i));
        }
        return grid;
    }

    private static Border Section(string title, params UIElement[] parts)
    {
        var body = new StackPanel();
        body.Children.Add(GridKit.Words(title, 13.5, GridKit.B("Ink"), FontWeights.SemiBold));
        foreach (var p in parts) body.Children.Add(p);
        var card = GridKit.Card(body, new Thickness(14, 10, 4, 12));
        card.Margin = new Thickness(0, 0, 0, 10);
        return card;
    }

    private UIElement Build()
    {
        Fill(_form, AddMedicineRules.Forms.Select(f => ((object)f, f)));
        Fill(_unit, AddMedicineRules.Units.Select(u => ((object)u.Code, u.Label)));
        Fill(_gst, AddMedicineRules.Gst.Select(g => ((object)g.Item1, g.Item2)));
        // The empty schedule is shown with the no-schedule text rather than as a blank item.
        Fill(_schedule, AddMedicineRules.Schedules.Select(s => ((object)s, s.Length == 0 ? T("am.noSchedule") : s)));
        // Editable so that a category not yet kept can be typed; CategoryId creates it at save.
        _category.IsEditable = true;
        // The tax rate starts at the default a fresh MedicineForm holds.
        Choose(_gst, new MedicineForm().GstBp);
        // The form box is already on its first item here, so the unit starts as the one that form
        // implies.
        Choose(_unit, AddMedicineRules.UnitForForm((string)Picked(_form)!));
        // The unit follows the form until it is picked by hand.
        _form.SelectionChanged += (_, _) => { if (!_unitPicked && Picked(_form) is string f) Choose(_unit, AddMedicineRules.UnitForForm(f)); };
        // Closing the dropdown counts as a hand pick even if the same unit stays selected.
        _unit.DropDownClosed += (_, _) => _unitPicked = true;
        _active.Content = T("md.active");

        var page = new DockPanel { Margin = new Thickness(12, 10, 12, 12) };
        TextElement.SetForeground(page, GridKit.B("Ink"));
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var save = GridKit.Primary("Icon.Save", T("ct.save"), async () => await Save());
        var back = GridKit.Outline("Icon.X", T("am.cancel"), () => _shell.Navigate("/medicines"));
        back.Margin = new Thickness(0, 0, 8, 0);
        head.Children.Add(GridKit.Docked(new StackPanel { Orientation = Orientation.Horizontal, Children = { back, save } }, Dock.Right));
        head.Children.Add(GridKit.Words(T(_productId is null ? "md.add" : "am.editTitle"), 15, GridKit.B("Ink"), FontWeights.Bold));
        page.Children.Add(GridKit.Docked(head, Dock.Top));

        var form = new StackPanel { MaxWidth = 920, HorizontalAlignment = HorizontalAlignment.Stretch };
        _similar.TextWrapping = TextWrapping.Wrap;
        form.Children.Add(Section(T("am.medicine"),
            Line(Field("name", T("am.name") + " *", _name), Field("form", T("am.form"), _form)),
            _similar,
            Line(Field("company", T("md.company") + " *", _company), Field("salt", T("md.salt") + " *", _salt)),
            Line(Field("category", T("md.category") + " *", _category), Field("schedule", T("am.schedule"), _schedule))));
        form.Children.Add(Section(T("am.price"),
            Line(Field("mrp", T("md.colMrp") + " *", _mrp), Field("sale", T("md.colSale") + " *", _sale),
                Field("purchase", T("md.bPurchase"), _purchase), Field("wholesale", T("am.wholesale"), _wholesale))));
        form.Children.Add(Section(T("am.taxPack"),
            Line(Field("hsn", T("md.hsn"), _hsn), Field("gst", T("am.gst"), _gst), Field("barcode", T("md.barcode"), _barcode)),
            Line(Field("unit", T("am.unit"), _unit), Field("strip", T("am.strip"), _strip),
                Field("minStock", T("am.minStock"), _minStock), Field("rack", T("md.rack"), _rack))));
        // Batches are entered only for a new medicine; an edit shows the active checkbox instead.
        if (_productId is null)
        {
            var add = GridKit.Outline("Icon.Plus", T("md.addBatch"), () => AddBatch(new BatchRow()));
            add.HorizontalAlignment = HorizontalAlignment.Left;
            add.Margin = new Thickness(0, 10, 0, 0);
            form.Children.Add(Section(T("md.batches"), _batches, add));
            // A new form opens with one empty batch line.
            AddBatch(new BatchRow());
        }
        else form.Children.Add(_active);
        _problem.TextWrapping = TextWrapping.Wrap;
        // Warnings sit above the problem line at the foot of the form.
        form.Children.Add(_warnings);
        form.Children.Add(_problem);
        page.Children.Add(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false });
        return page;
    }

    /// <summary>One batch line: number, mfg and expiry months as typed (read back as months), quantity.</summary>
    private void AddBatch(BatchRow row)
    {
        // Read before the row is added, so i is the new row's index and matches its position in
        // _rows.
        var i = _rows.Count;
        TextBox Month(string month)
        {
            var box = Box(10);
            // An empty month shows as a blank box, not as formatted text.
            box.Text = month.Length > 0 ? AddMedicineRules.MonthText(month) : "";
            box.ToolTip = T("am.monthHint");
            // A month typed in any common spelling settles to how it is shown.
            box.LostFocus += (_, _) => { if (AddMedicineRules.ParseMonth(box.Text) is { } m) box.Text = AddMedicineRules.MonthText(m); };
            return box;
        }
        var no = Box(30); no.Text = row.BatchNo;
        var mfg = Month(row.Mfg);
        var expiry = Month(row.Expiry);
        var qty = Box(14); qty.Text = row.Qty;
        _rows.Add((row, no, mfg, expiry, qty));
        _batches.Children.Add(Line(Field($"batches.{i}.batchNo", T("md.bNo"), no), Field($"batches.{i}.mfg", T("xp.colMfg"), mfg),
            Field($"batches.{i}.expiry", T("md.bExpiry"), expiry), Field($"batches.{i}.qty", T("md.bStock"), qty)));
    }

    private async Task Load()
    {
        try
        {
            // A missing items array leaves the list empty, and every category typed then is
            // created at save.
            _categories = (await _api.Get("/categories"))["items"]?.AsArray().Select(n => n!).ToList() ?? [];
            foreach (var c in _categories) _category.Items.Add(new ComboBoxItem { Content = (string?)c["name"] ?? "", Tag = (string?)c["id"] });
            // A new form stops here with the cursor in the name box.
            if (_productId is null) { _name.Focus(); return; }
            _product = (await _api.Get($"/products/{_productId}"))["product"];
            // If the answer carries no product, the fields stay blank and Save does nothing.
            if (_product is not null) Show(AddMedicineRules.FormOf(_product));
        }
        catch (Exception e) when (AccKit.Expected(e)) { _problem.Text = ItemActions.Problem(e); }
    }

    private void Show(MedicineForm f)
    {
        _name.Text = f.Name; _company.Text = f.Company; _salt.Text = f.Salt; _category.Text = f.Category;
        _hsn.Text = f.Hsn; _barcode.Text = f.Barcode; _mrp.Text = f.Mrp; _sale.Text = f.Sale; _purchase.Text = f.Purchase;
        _wholesale.Text = f.Wholesale; _strip.Text = f.Strip; _minStock.Text = f.MinStock; _rack.Text = f.Rack;
        // The unit is chosen after the form, because choosing the form fires its change handler,
        // which would otherwise leave the unit at that form's default.
        Choose(_form, f.Form); Choose(_schedule, f.Schedule); Choose(_gst, f.GstBp); Choose(_unit, f.Unit);
        // From here on, a change of form keeps the product's own unit.
        _unitPicked = true;
        _active.IsChecked = f.Active;
    }

    /// <summary>
    /// Months are parsed here, and one that can't be read becomes an empty string; the category is
    /// trimmed so that CategoryId matches names without their outer spaces.
    /// </summary>
    private MedicineForm Read() => new()
    {
        Name = _name.Text, Form = Picked(_form) as string ?? "", Company = _company.Text, Salt = _salt.Text,
        Category = _category.Text.Trim(), Hsn = _hsn.Text, Barcode = _barcode.Text, Schedule = Picked(_schedule) as string ?? "",
        Mrp = _mrp.Text, Sale = _sale.Text, Purchase = _purchase.Text, Wholesale = _wholesale.Text,
        Unit = Picked(_unit) as string ?? "", Strip = _strip.Text, MinStock = _minStock.Text, Rack = _rack.Text,
        GstBp = Picked(_gst) is int bp ? bp : 0, Active = _active.IsChecked == true,
        Batches = _rows.Select(r => new BatchRow
        {
            BatchNo = r.No.Text, Qty = r.Qty.Text,
            Mfg = AddMedicineRules.ParseMonth(r.Mfg.Text) ?? "", Expiry = AddMedicineRules.ParseMonth(r.Expiry.Text) ?? "",
        }).ToList(),
    };

    /// <summary>Medicines already kept under a word of the typed name, so the same one isn't added twice.</summary>
    private async Task Similar()
    {
        var typed = _name.Text.Trim();
        // Under three characters, suggestions are cleared without asking the server.
        if (typed.Length < 3) { _similar.Text = ""; return; }
        try
        {
            // At most five stock lines for the typed text.
            var page = await _api.Get("/stock", ("q", typed), ("limit", "5"));
            // Only non-empty labels that NamesMatch accepts against the typed name are listed.
            var names = page["items"]?.AsArray().Select(l => (string?)l?["label"] ?? "")
                .Where(l => l.Length > 0 && AddMedicineRules.NamesMatch(typed, l)).ToList() ?? [];
            // The name may have changed while the request was out; an answer for older text is not
            // shown.
            if (typed == _name.Text.Trim()) _similar.Text = names.Count == 0 ? "" : T("am.similar", ("names", string.Join(", ", names)));
        }
        catch (Exception e) when (AccKit.Expected(e)) { _similar.Text = ""; }
    }

    private void ShowErrors(IReadOnlyDictionary<string, string> errors)
    {
        // Every registered line is set, so errors from an earlier attempt are cleared as well.
        foreach (var (key, line) in _errors)
        {
            line.Text = errors.GetValueOrDefault(key) ?? "";
            // Only a line with text takes up room in the form.
            line.Visibility = line.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        // A problem with no field of its own is said at the foot.
        _problem.Text = string.Join(" ", errors.Where(e => !_errors.ContainsKey(e.Key)).Select(e => e.Value));
    }

    private async Task Save()
    {
        // An edit saves over the product it read; with nothing read, the load's problem stands.
        if (_saving || (_productId is not null && _product is null)) return;
        // The permission to adjust stock is passed to Check along with today's date.
        var f = Read();
        var (errors, warnings) = AddMedicineRules.Check(f, Today, Can("stock.adjust"));
        // Walks the rows in parallel with f.Batches, which Read built from the same rows in the
        // same order.
        for (var i = 0; i < _rows.Count; i++)
        {
            // A month that was typed but can't be read is not the same as no month.
            if (_rows[i].Mfg.Text.Trim().Length > 0 && f.Batches[i].Mfg.Length == 0) errors[$"batches.{i}.mfg"] = T("am.e.month");
            if (_rows[i].Expiry.Text.Trim().Length > 0 && f.Batches[i].Expiry.Length == 0) errors[$"batches.{i}.expiry"] = T("am.e.month");
        }
        // The product body needs a category to file the medicine under.
        if (f.Category.Length == 0) errors["category"] = T("am.e.category");
        // Runs even with no errors, to clear what an earlier attempt showed.
        ShowErrors(errors);
        // Warnings are replaced on each attempt and don't stop the save.
        _warnings.Children.Clear();
        foreach (var w in warnings) _warnings.Children.Add(GridKit.Advice(w, "amber"));
        // Any error stops the save before anything is sent.
        if (errors.Count > 0) return;
        // Set only once the checks pass, and cleared in finally whether the save succeeds or
        // fails.
        _saving = true;
        try
        {
            // The category is resolved first; if creating it fails, no product request is sent.
            var categoryId = await CategoryId(f.Category);
            if (_productId is null)
            {
                // The created product is passed on so that the further batches attach to its first
                // variant.
                var made = await _api.Post("/products", AddMedicineRules.ProductBody(f, categoryId), _key);
                await MoreBatches(f, made["product"]);
            }
            else await _api.Patch($"/products/{_productId}", AddMedicineRules.EditBody(f, categoryId, _product!));
            // The message uses the trimmed name, then the view returns to the medicine list.
            _shell.Say(T("am.saved", ("name", f.Name.Trim())));
            _shell.Navigate("/medicines");
        }
        catch (ServerError e) when (e.Fields.Count > 0)
        {
            // Server field names are mapped to form keys; where several map to one key, the first
            // message is the one shown.
            ShowErrors(e.Fields.GroupBy(p => AddMedicineRules.FieldOf(p.Key)).ToDictionary(g => g.Key, g => g.First().Value));
        }
        catch (Exception e) when (AccKit.Expected(e)) { _problem.Text = ItemActions.Problem(e); }
        finally { _saving = false; }
    }

    /// <summary>The typed category's id; a name not yet kept becomes a new category.</summary>
    private async Task<string> CategoryId(string name)
    {
        // Matching ignores case, so a typed name that differs from a kept one only in letter case
        // uses the kept category.
        var kept = _categories.FirstOrDefault(c => string.Equals((string?)c["name"], name, StringComparison.OrdinalIgnoreCase));
        // A kept entry with no id falls through to creating the category.
        if ((string?)kept?["id"] is { } id) return id;
        var made = await _api.Post("/categories", new JsonObject { ["name"] = name }, Guid.NewGuid().ToString());
        var category = made["category"]!;
        // Appended so that a later save from this form finds it without posting again.
        _categories.Add(category);
        return (string)category["id"]!;
    }

    /// <summary>The opening stock carries only the first stocked batch; the others come in as received.</summary>
    private async Task MoreBatches(MedicineForm f, JsonNode? product)
    {
        // StockBatches(f) is skipped past its first entry, because that batch went in with the
        // product as opening stock.
        var rest = AddMedicineRules.StockBatches(f).Skip(1).ToList();
        // Nothing is posted when no further batches exist or when the answer has no first variant
        // id.
        if (rest.Count == 0 || (string?)product?["variants"]?[0]?["id"] is not { } variantId) return;
        // The first branch in the root answer receives the stock.
        var branch = (string)(await _api.Get(""))["branches"]![0]!["id"]!;
        foreach (var b in rest)
        {
            // Each extra batch is posted as a received addition with its quantity, batch number
            // and the end of its expiry month; its manufacture month is not sent.
            var (body, _) = AdjustRules.Body(branch, variantId, "received", "add", b.Qty, "", b.BatchNo, AddMedicineRules.MonthEnd(b.Expiry));
            // The key joins the form's key with the trimmed, upper-cased batch number, so a
            // repeated save sends the same key for each batch.
            await _api.Post("/stock/adjustments", body, _key + "-" + b.BatchNo.Trim().ToUpperInvariant());
        }
    }
}
