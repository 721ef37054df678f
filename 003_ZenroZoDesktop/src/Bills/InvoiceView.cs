/*
 * Shows a saved bill as a printable receipt. The user can pick a paper template and a design, page
 * through a preview, print it, and move on to a new bill. When the view loads it takes focus,
 * fetches the invoice into _inv, restores the last template, and then redraws the template tiles,
 * the design cards and the paper, in that order. Every render, and printing, builds the document
 * from the same inputs: _inv, _batches, _template and Design. That is why the preview and the
 * printout match. Template and design choices are saved in the shell's Prefs store, so they
 * persist across bills.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using System.Text.Json.Serialization;
using System.Text.Unicode;
using System.Text.Encodings.Web;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Documents;
using ZenroZo.Application;
using ZenroZo.Desktop.Ui;
using ZenroZo.Desktop.Shell;
using ZenroZo.Desktop.Items;
namespace ZenroZo.Desktop.Bills;

/// <summary>The receipt of a completed bill: pick a printable paper size and a design, preview it page by page (the same flow document we paginate),
/// print it to the shop printer, and hand the counter its fresh blank bill.</summary>
public sealed class InvoiceView : UserControl
{
    /// <summary>
    /// Prefs key for the last chosen template. It is one value shared by every bill, not stored per
    /// invoice.
    /// </summary>
    private const string TemplateKey = "invoice-template";
    /// <summary>
    /// Prefs key for a JSON object that maps each invoice id to the batches object it was rung
    /// with.
    /// </summary>
    private const string BatchesKey = "bill-batches";

    private readonly Shell.ShellView _shell;
    private readonly ShopServer _api;
    private readonly string _invoiceId;
    public string InvoiceId => _invoiceId;
    /// <summary>
    /// Passed to every InvoiceDocument.Build call. It comes from the constructor argument or from
    /// the Prefs store, and it can be null.
    /// </summary>
    private readonly JsonObject _batches;

    private readonly TextBlock _title = GridKit.Words(GridKit.T("iv.loading"), 15, GridKit.B("Ink"), FontWeights.Bold);
    private readonly TextBlock _sub = GridKit.Words("", 12.5, GridKit.B("Ink2"));
    private readonly TextBlock _total = GridKit.Words("", 22, GridKit.B("MedStrong"), FontWeights.Bold);
    private readonly StackPanel _templates = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl _paper = new() { Focusable = false };
    /// <summary>
    /// Stays null until Load succeeds, and every render and print path returns early while it is
    /// null.
    /// </summary>
    private JsonNode? _inv;
    /// <summary>
    /// The first template is only a placeholder; Load replaces it with the kept choice or the
    /// shop's print format.
    /// </summary>
    private Paper _template = InvoiceRules.Templates[0];
    /// <summary>
    /// The preview's paginator and its zero-based page index; RenderPaper resets the index to the
    /// first page.
    /// </summary>
    private DocumentPaginator? _pages;
    private int _page;
    /// <summary>
    /// Prefs key for a JSON object mapping each template key to its chosen design key, so each
    /// template remembers its own look.
    /// </summary>
    private const string DesignsKey = "invoice-designs";
    private readonly StackPanel _leftDesigns = new() { Margin = new Thickness(0, 8, 8, 0) };
    private readonly StackPanel _rightDesigns = new() { Margin = new Thickness(8, 8, 0, 0) };
    private readonly TextBlock _pageNo = GridKit.Words("", 12, GridKit.B("Ink2"));
    /// <summary>
    /// Assigned in the constructor rather than as a field initializer, because it binds the
    /// instance method Print; it must exist before Build places it in the toolbar.
    /// </summary>
    private readonly Button _print;

    /// <summary>Print the receipt WITHOUT a dialog. Set by the host window; null falls back to the print dialog.</summary>
    public static Action<FlowDocument, string>? PrintTo { get; set; }

    public InvoiceView(Shell.ShellView shell, string invoiceId, JsonObject? batches = null)
    {
        _shell = shell;
        _api = shell.Api;
        _invoiceId = invoiceId;
        // A caller that already holds the batches passes them in; otherwise they are read back
        // from what KeepBatches stored for this invoice id.
        _batches = batches ?? BatchesOf(shell.Prefs, invoiceId);

        _print = GridKit.Outline("Icon.Printer", GridKit.T("iv.print") + "   Ctrl+P", Print, 36);
        AutomationProperties.SetName(_print, GridKit.T("iv.print"));
        Focusable = true;
        // Build runs before any data arrives, so the title shows the loading text and the paper
        // stays empty until Load fills them.
        Content = Build();

        // The keys belong to the bill you just saved — not to whichever input still has focus:
        //   Ctrl+P            — print the receipt (the desktop print shortcut)
        //   Enter / Esc / F2  — ring up a fresh bill
        //   1…4               — the same templates, in button order
        //   ← →               — switch the design preview
        PreviewKeyDown += (_, e) =>
        {
            // The equality check matches Ctrl alone, so Ctrl+Shift+P is not treated as print.
            if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control)
            { e.Handled = true; Print(); return; }
            if (e.Key is Key.Enter or Key.Escape or Key.F2)
            { e.Handled = true; NextBill(); return; }
            // Subtracting Key.D1 turns the digit into a template index: for example, Key.D3 minus
            // Key.D1 gives 2, which picks the third template.
            if (e.Key >= Key.D1 && e.Key <= Key.D4)
            { e.Handled = true; Pick(InvoiceRules.Templates[e.Key - Key.D1]); return; }
            if (e.Key >= Key.NumPad1 && e.Key <= Key.NumPad4)
            { e.Handled = true; Pick(InvoiceRules.Templates[e.Key - Key.NumPad1]); return; }
            if (e.Key is Key.Left or Key.Right)
            {
                e.Handled = true;
                var designs = InvoiceDocument.DesignsFor(_template);
                var i = Array.FindIndex(designs, d => d.Key == Design);
                // Adding Length − 1 steps backward without a negative modulo. With 3 designs and
                // the current one at index 0, Left gives (0 + 2) % 3 = 2 and Right gives 1. Design
                // always returns a key from this list, so the index is never −1.
                PickDesign(designs[(i + (e.Key == Key.Right ? 1 : designs.Length - 1)) % designs.Length].Key);
            }
        };
        // Focusing first lets PreviewKeyDown receive the shortcuts before any button is clicked;
        // Load then fills the view.
        Loaded += async (_, _) => { Focus(); await Load(); };
    }

    // ── the batches the bill was rung with (one reprint re-finds the batch the counter picked — not the shop's current one) ─────────────────

    // The batches kept for this bill at save time, or null when none were kept.
    public static JsonObject? BatchesOf(Prefs prefs, string invoiceId)
        => (JsonNode.Parse(prefs.Kept(BatchesKey) ?? "{}") as JsonObject)?[invoiceId]?.DeepClone() as JsonObject; // read-only — never round-trip the single JSON store

    /// <summary>
    /// Does a read-modify-write of the whole batches store. The clone is needed because a
    /// System.Text.Json node can belong to only one parent.
    /// </summary>
    public static void KeepBatches(Prefs prefs, string invoiceId, JsonObject batches)
    {
        var all = (JsonNode.Parse(prefs.Kept(BatchesKey) ?? "{}") as JsonObject) ?? new JsonObject();
        all[invoiceId] = batches.DeepClone();
        while (all.Count > 500) all.Remove(all.First().Key); // bounded, oldest out first
        prefs.Keep(BatchesKey, all.ToJsonString());
    }

    // ── the actions: start the next bill ───────────────────────────────

    private void NextBill() => _shell.Navigate("/bills/new");

    // ── picking a design: each template is a series of looks ───────────

    private string Design
    {
        get
        {
            // A kept key counts only if it is still one of this template's designs; otherwise the
            // template's first design is used.
            var designs = InvoiceDocument.DesignsFor(_template);
            var kept = ((JsonNode.Parse(_shell.Prefs.Kept(DesignsKey) ?? "{}") as JsonObject)?[_template.Key])?.GetValue<string>();
            return designs.Any(d => d.Key == kept) ? kept! : designs[0].Key;
        }
    }

    /// <summary>
    /// Saves the choice under the current template only, then redraws the cards so the highlight
    /// moves, and then redraws the paper.
    /// </summary>
    private void PickDesign(string key)
    {
        var all = (JsonNode.Parse(_shell.Prefs.Kept(DesignsKey) ?? "{}") as JsonObject) ?? new JsonObject();
        all[_template.Key] = key;
        _shell.Prefs.Keep(DesignsKey, all.ToJsonString());
        RenderDesigns();
        RenderPaper();
    }

    /// <summary>Each design, rendered on actual paper at its real page proportions — pick by sight. A roll fits to its receipt.</summary>
    private void RenderDesigns()
    {
        // The columns are cleared before the null check, so a view without an invoice shows no
        // stale cards.
        _leftDesigns.Children.Clear();
        _rightDesigns.Children.Clear();
        if (_inv is null) return;
        var designs = InvoiceDocument.DesignsFor(_template);
        var current = Design;
        for (var i = 0; i < designs.Length; i++)
        {
            var (key, label) = designs[i];
            var selected = key == current;
            // Each card builds and paginates its own full document, so the work grows with the
            // number of designs.
            var doc = InvoiceDocument.Build(_inv, _batches, _template, key);
            // A roll is fitted before pagination, as in RenderPaper and Print, so the thumbnail
            // has the same page size as the real receipt.
            if (_template.Roll) InvoiceDocument.Fit(doc);
            var paginator = InvoiceDocument.Pages(doc, _template);
            paginator.ComputePageCount();
            var pageSize = paginator.PageSize;
            // The view is sized to the full page so the Viewbox can scale it uniformly into the
            // 150-wide card. For example, a 794 × 1123 page scales by about 0.189 to roughly 212
            // high, which fills the card; a taller roll is clipped at the bottom.
            var view = new DocumentPageView { DocumentPaginator = paginator, PageNumber = 0, Width = pageSize.Width, Height = pageSize.Height };
            // The page at its true size, scaled down to a fixed thumbnail card clipped to its bounds.
            var page = new Border
            {
                Width = 150, Height = 212, ClipToBounds = true,
                Background = Brushes.White, BorderBrush = GridKit.B("Line"), BorderThickness = new Thickness(1),
                Child = new Viewbox
                {
                    Width = 150, Stretch = Stretch.Uniform, VerticalAlignment = VerticalAlignment.Top,
                    Child = new Border { Background = Brushes.White, Width = pageSize.Width, Height = pageSize.Height, Child = view },
                },
            };
            var caption = GridKit.Words(label, 12.5, selected ? GridKit.B("OnMedFull") : GridKit.B("Ink"), FontWeights.SemiBold);
            caption.Margin = new Thickness(2, 0, 0, 5);
            var card = new StackPanel
            {
                Children =
                {
                    caption,
                    page,
                },
            };
            var pick = key;
            var btn = GridKit.Press(card,
                selected ? GridKit.B("MedSoft") : Brushes.White,
                selected ? GridKit.B("MedStrong") : GridKit.B("Line"),
                () => PickDesign(pick), 248, new Thickness(8, 6, 8, 6), label, 12);
            // The selected card gets a 2-unit border on the Border that Press puts in the button's
            // Content.
            if (selected) ((Border)btn.Content).BorderThickness = new Thickness(2);
            btn.Margin = new Thickness(0, 0, 0, 8);
            btn.HorizontalContentAlignment = HorizontalAlignment.Center;
            // Gives screen readers the selection state, which the card otherwise shows only
            // through colour.
            AutomationProperties.SetItemStatus(btn, selected ? "selected" : "");
            // The first two cards sit on the left of the receipt, the rest on the right.
            (i < 2 ? _leftDesigns : _rightDesigns).Children.Add(btn);
        }
    }

    private UIElement Build()
    {
        var root = new Grid { Margin = new Thickness(12, 10, 12, 10) };
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        TextElement.SetForeground(root, GridKit.B("Ink")); // its children inherit this, not the window's default

        var bar = new Grid();
        // Two equal star columns flank an auto-sized middle column, so the template picker stays
        // centered however wide the summary and actions are.
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        var summary = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
        summary.Children.Add(GridKit.Docked(new Icon { Data = (Geometry)FindResource("Icon.CircleCheck"), Size = 20, Foreground = GridKit.B("Sales"), VerticalAlignment = VerticalAlignment.Center }, Dock.Left, new Thickness(0, 0, 10, 0)));
        _total.Margin = new Thickness(12, 0, 12, 0);
        _total.VerticalAlignment = VerticalAlignment.Center;
        // The total is docked right before the text stack is added, so the stack, as the last
        // child, fills the remaining width.
        summary.Children.Add(GridKit.Docked(_total, Dock.Right));
        summary.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { _title, _sub } });
        bar.Children.Add(summary);

        // the template tiles, centered in the bar
        var pickLabel = GridKit.Words(GridKit.T("iv.template").ToUpperInvariant(), 11, GridKit.B("Ink2"), FontWeights.SemiBold);
        pickLabel.Margin = new Thickness(0, 0, 8, 0);
        var pick = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), Children = { pickLabel, _templates }, ToolTip = GridKit.T("iv.tip") };
        Grid.SetColumn(pick, 1);
        bar.Children.Add(pick);

        // the keys: print the receipt, ring up the next bill
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        var nextBill = GridKit.Primary("Icon.Plus", GridKit.T("iv.next") + "   Enter", () => NextBill());
        ((Border)nextBill.Content).Height = 32;
        AutomationProperties.SetName(nextBill, GridKit.T("iv.next"));
        _print.Margin = new Thickness(0, 0, 8, 0);
        actions.Children.Add(_print);
        actions.Children.Add(nextBill);
        Grid.SetColumn(actions, 2);
        bar.Children.Add(actions);
        // The bar goes in the grid's first, auto-height row; the receipt area takes the star row
        // below it.
        root.Children.Add(GridKit.Card(bar, new Thickness(12, 8, 12, 8)));

        // the receipt on its table — the paper sits bare on the "Band" background, centered; one page of a multi-page receipt
        // at a time (a single page hides the chevrons)
        var table = new Grid { Margin = new Thickness(0, 8, 0, 0), Background = GridKit.B("Band"), ClipToBounds = true };
        // the design previews, on both sides of the receipt
        var sidesRow = new Grid();
        sidesRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        sidesRow.ColumnDefinitions.Add(new ColumnDefinition());
        sidesRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        sidesRow.Children.Add(_leftDesigns);
        var stage = new Border
        {
            CornerRadius = new CornerRadius(12), Background = GridKit.B("Band"),
            Margin = new Thickness(0, 8, 0, 0), Child = table,
        };
        Grid.SetColumn(stage, 1);
        sidesRow.Children.Add(stage);
        Grid.SetColumn(_rightDesigns, 2);
        sidesRow.Children.Add(_rightDesigns);
        Grid.SetRow(sidesRow, 1);
        root.Children.Add(sidesRow);
        // This replaces the top-only margin set when the table was created, giving 16 on every
        // side.
        table.Margin = new Thickness(16);
        table.Children.Add(_paper);
        // The pager starts collapsed and sits at the bottom of the same grid cell as the paper;
        // ShowPage decides whether to show it.
        var pager = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Visibility = Visibility.Collapsed, Children =
        {
            GridKit.Press(new Icon { Data = (Geometry)FindResource("Icon.ChevronLeft"), Size = 14, Foreground = GridKit.B("Ink") }, Brushes.White, GridKit.B("LineStrong"),
                () => Turn(-1), 26, new Thickness(6, 0, 6, 0), "Previous page"),
            _pageNo,
            GridKit.Press(new Icon { Data = (Geometry)FindResource("Icon.ChevronRight"), Size = 14, Foreground = GridKit.B("Ink") }, Brushes.White, GridKit.B("LineStrong"),
                () => Turn(1), 26, new Thickness(6, 0, 6, 0), "Next page"),
        } };
        _pageNo.Margin = new Thickness(10, 0, 10, 0);
        _pageNo.Tag = pager; // ShowPage hides the row on a single-page paper
        table.Children.Add(pager);
        // Tiles are drawn now with the placeholder template so the bar is not empty while the
        // invoice loads. Designs and paper wait for _inv.
        RenderTemplates();
        return root;
    }

    // ── the bill ───────────────────────────────────────────────────────

    private async Task Load()
    {
        JsonNode? inv;
        // Only server, HTTP and cancellation failures are turned into "not found"; any other
        // exception escapes the Loaded handler.
        try { inv = (await _api.Get($"/sales/invoices/{_invoiceId}"))["invoice"]; }
        catch (Exception e) when (e is ServerError or HttpRequestException or TaskCanceledException) { inv = null; }
        _inv = inv;
        if (inv is null)
        {
            _title.Text = GridKit.T("iv.notFound"); _title.Foreground = GridKit.B("Danger");
        }
        else
        {
            _title.Text = GridKit.T("iv.saved", ("n", (string?)inv["invoiceNo"] ?? ""));
            // Each payment mode becomes display text, joined with " + ". A bill with no payments
            // gives an empty string, which is shown as unpaid.
            var modes = string.Join(" + ", (inv["payments"]?.AsArray() ?? new JsonArray()).Select(p => InvoiceRules.PayText((string?)p!["mode"])));
            var to = (string?)inv["partySnapshot"]?["name"];
            // A missing or empty party name counts as a walk-in customer.
            var party = to is { Length: > 0 } ? to : GridKit.T("iv.walkIn");
            _sub.Text = $"{InvoiceRules.DocTitle((string?)inv["docType"])} · {party} · {inv["lines"]?.AsArray().Count ?? 0} {GridKit.T("iv.items")} · {(modes.Length > 0 ? modes : GridKit.T("iv.unpaid"))}";
            if ((bool?)inv["offline"] == true) _sub.Text += " · " + GridKit.T("ol.madeHere");
            // A missing totalPaise shows as zero rupees.
            _total.Text = MedicineRules.Rupees(inv["totalPaise"] is { } tp ? Js.Whole(tp) : 0);
            // A template kept in Prefs takes precedence over the shop's configured print format.
            // Either one is resolved through InvoiceRules.Template.
            _template = InvoiceRules.Template(_shell.Prefs.Kept(TemplateKey) ?? InvoiceRules.FromShop((string?)inv["shop"]?["printFormat"]));
            // The template is set before these calls because Design and all three renders read
            // _template.
            RenderTemplates();
            RenderDesigns();
            RenderPaper();
        }
    }

    private void Pick(Paper p)
    {
        // The choice is saved globally, so the next bill opens on the same template.
        _template = p;
        _shell.Prefs.Keep(TemplateKey, p.Key);
        RenderTemplates();
        // Designs are redrawn too, since each template has its own list of designs.
        RenderDesigns();
        RenderPaper();
    }

    private void RenderTemplates()
    {
        _templates.Children.Clear();
        for (var i = 0; i < InvoiceRules.Templates.Length; i++)
        {
            var p = InvoiceRules.Templates[i];
            // The digit badge below shows i + 1, which matches the 1…4 shortcuts in the key
            // handler.
            var on = p == _template;

            var label = new StackPanel { Orientation = Orientation.Horizontal, Children =
            {
                new Icon { Data = (Geometry)FindResource(p.Roll ? "Icon.Receipt" : "Icon.FileText"), Size = 14, Foreground = on ? GridKit.B("OnMedFull") : GridKit.B("Ink2"), Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center },
                GridKit.Words(p.Roll ? $"{p.WidthMm:0} mm" : p.Key.ToUpperInvariant(), 12.5, on ? GridKit.B("OnMedFull") : GridKit.B("Ink2"), FontWeights.Medium),
                // its keystroke (1…4; numpad too)
                new Border
                {
                    Background = on ? GridKit.Hex("#b3ffffff") : GridKit.B("Sunken"), CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 0, 5, 1),
                    Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Child = GridKit.Words($"{i + 1}", 10.5, GridKit.B("Ink2")),
                },
            } };
            var pick = p;
            var btn = GridKit.Press(label,
                on ? GridKit.B("MedSoft") : Brushes.White,
                on ? GridKit.B("MedStrong") : GridKit.B("LineStrong"),
                () => Pick(pick), 30, new Thickness(10, 0, 8, 0), p.Name, 8);
            btn.Margin = new Thickness(0, 0, 6, 0);
            // The tooltip text is looked up per template key, as iv.about. followed by the key.
            btn.ToolTip = p.Name + ": " + GridKit.T($"iv.about.{p.Key}");
            AutomationProperties.SetItemStatus(btn, on ? "selected" : "");
            _templates.Children.Add(btn);
        }
    }

    /// <summary>Show the current template. The preview IS the paper at its real size, so the page is shown as itself,
    /// and <see cref="Print"/> sends the same paper to the printer.</summary>
    private void RenderPaper()
    {
        if (_inv is null) return;
        var doc = InvoiceDocument.Build(_inv, _batches, _template, Design);
        // The fit must happen before Pages, so the paginator measures the fitted roll.
        if (_template.Roll) InvoiceDocument.Fit(doc);
        _pages = InvoiceDocument.Pages(doc, _template);
        _pages.ComputePageCount();
        // The view goes back to the first page whenever the template or design changes, since the
        // page count may differ.
        _page = 0;
        ShowPage();
    }

    private void Turn(int by)
    {
        if (_pages is null) return;
        // Clamps the page within range: with 3 pages, Turn(1) on the last page (index 2) stays on
        // index 2.
        _page = Math.Clamp(_page + by, 0, _pages.PageCount - 1);
        ShowPage();
    }

    private void ShowPage()
    {
        if (_pages is null) return;
        var size = _pages.PageSize;
        // A new view is made for each page shown, at the paginator's own page size, so the Viewbox
        // can scale it to the space available.
        var view = new DocumentPageView { DocumentPaginator = _pages, PageNumber = _page, Width = size.Width, Height = size.Height };
        var page = new Border
        {
            Background = Brushes.White, Width = size.Width, Height = size.Height, Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Direction = 270, Opacity = 0.18 },
            Child = view,
        };
        // The 34-unit bottom margin keeps the scaled page clear of the pager, which sits over the
        // same cell when there is more than one page.
        _paper.Content = new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.Both, Child = page, Margin = new Thickness(0, 0, 0, _pages.PageCount > 1 ? 34 : 0) };
        ((StackPanel)_pageNo.Tag!).Visibility = _pages.PageCount > 1 ? Visibility.Visible : Visibility.Collapsed;
        // _page is zero-based, so the first page reads "Page 1 of n".
        _pageNo.Text = $"Page {_page + 1} of {_pages.PageCount}";
    }

    /// <summary>Ctrl+P / the toolbar button: hand the chosen design to the printer the host wires in (no dialog).
    /// Without a host, the classic print dialog.</summary>
    private void Print()
    {
        if (_inv is null) return;
        // The document is built fresh from the same inputs as the preview rather than reusing
        // _pages, so the printout uses the chosen design.
        var doc = InvoiceDocument.Build(_inv, _batches, _template, Design);
        if (_template.Roll) InvoiceDocument.Fit(doc);
        var job = $"Bill {(string?)_inv["invoiceNo"]}";
        // The static hook is read once into a local, so the null check and the call see the same
        // delegate.
        var send = PrintTo;
        if (send is not null) { send(doc, job); return; }
        var dialog = new PrintDialog();
        if (!(dialog.ShowDialog() ?? false)) return; // the shopkeeper cancelled
        // The dialog path paginates with the template's page size, the same paging the preview
        // shows.
        dialog.PrintDocument(InvoiceDocument.Pages(doc, _template), job);
    }
}
