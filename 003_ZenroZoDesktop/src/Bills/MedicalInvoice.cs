/*
 * Builds a printable invoice by appending blocks to a FlowDocument the caller supplies, reading
 * every value from a JSON invoice node and a per-variant batch object. Fill drives the whole flow.
 * It first overwrites the static palette brushes from the chosen Look, then draws the "brand"
 * header itself or hands other headers to Top, then appends bill-to and bill details, the item
 * table, GST summary and totals, amount in words, payment and terms, the signature line, and the
 * footer built by Foot. The helpers R, P, Grid, Cell, Cells and Row create the runs, paragraphs
 * and single-row-group tables every section uses, and they read the palette fields at call time,
 * so they pick up whatever Fill last assigned. PushDown runs last and paginates the finished
 * document repeatedly to size a spacer above the footer. Money arrives in paise and rates in basis
 * points, and InvoiceRules turns them into text.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Ui;
using Path = System.Windows.Shapes.Path;
namespace ZenroZo.Desktop.Bills;
/// <summary>
/// A4 tax invoice as a FlowDocument: a header chosen by the paper design, bill-to and bill
/// details, the item table with batch and expiry, GST summary beside the totals sheet,
/// amount in words, UPI QR with terms, the signature line and a footer pushed to the page bottom.
///
/// The arithmetic and wording come from InvoiceRules. Batch and expiry come from the
/// variant data passed in per line.
/// </summary>
public static class MedicalInvoice
{
    /// <summary>
    /// One paper design. <c>Header</c>, <c>Table</c> and <c>Footer</c> pick the composition;
    /// the four colours replace the palette while the sheet is drawn.
    /// </summary>
    /// <param name="Key">Stored choice.</param>
    /// <param name="Name">Picker label.</param>
    /// <param name="Dark">Darkest brand tone (hex) — headers, bands, totals.</param>
    /// <param name="Mid">Brand tone (hex) — marks, figures, icons.</param>
    /// <param name="Soft">Tint (hex) — bands, chips, footer bar.</param>
    /// <param name="Line">Rule brush (hex) for borders and dividers.</param>
    /// <param name="Header">"brand" | "bar" | "split" | "center".</param>
    /// <param name="Table">"solid" | "soft" | "grid".</param>
    /// <param name="Footer">"wave" | "bar" | "line" | "plain".</param>
    public sealed record Look(string Key, string Name, string Dark, string Mid, string Soft, string Line,
        string Header, string Table, string Footer);
    /// <summary>Palette of the paper being drawn; <see cref="Fill"/> sets it from the chosen design.</summary>
    private static SolidColorBrush Dark = GridKit.Hex("#0b5d3b");
    /// <summary>
    /// These brushes are not readonly because Fill reassigns them on every call. Cell defaults its
    /// border brush to LineBrush and Corner paints with Soft, so anything built after Fill uses the
    /// chosen paper's colours. The initial values only matter before the first Fill.
    /// </summary>
    private static SolidColorBrush Green = GridKit.Hex("#14804f");
    private static SolidColorBrush Soft = GridKit.Hex("#e6f4ec");
    private static SolidColorBrush LineBrush = GridKit.Hex("#d3e8dc");
    private static SolidColorBrush Divider = GridKit.Hex("#c9d6cf");
    /// <summary>
    /// Sub and Text stay the same on every paper. Sub colours the secondary lines (salt/HSN, notes,
    /// "For shop"), and Text becomes the document foreground inherited by runs drawn without a
    /// brush.
    /// </summary>
    private static readonly SolidColorBrush Sub = GridKit.Hex("#56645c");
    private static readonly SolidColorBrush Text = GridKit.Hex("#1d2420");
    /// <summary>
    /// Indexed by the month number minus one in DayMonth and MonthYear, so the month digits of an
    /// ISO date must be 01 to 12.
    /// </summary>
    private static readonly string[] Months =
        ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];
    /// <summary>
    /// Category labels drawn as chips in the brand, bar and split headers, and joined with dots in
    /// the centred header.
    /// </summary>
    private static readonly string[] Kinds = ["Allopathic", "Generic", "Surgical", "Healthcare"];
    /// <summary>
    /// Fallback list, used only when the shop's own "terms" text is empty after trimming.
    /// </summary>
    public static readonly string[] Terms =
        ["Medicines once sold will not be taken back.",
            "Store in a cool, dry place, away from direct sunlight.",
            "Use only as prescribed by a registered medical practitioner.",
            "Please check the expiry date before use."];
    /// The four paper designs; the first is the default.
    public static readonly Look[] Looks = [
        new("green", "Green Classic", "#0b5d3b", "#14804f", "#e6f4ec", "#d3e8dc", "brand", "solid", "wave"),
        new("navy", "Navy Corporate", "#1b2a4a", "#2f4b7c", "#e9eef6", "#d6deea", "bar", "solid", "bar"),
        new("teal", "Teal Elegant", "#0a5c58", "#0f7c76", "#e3f4f2", "#d0e6e3", "split", "soft", "line"),
        new("mono", "Ink Saver", "#111111", "#333333", "#f0f0f0", "#b8b8b8", "center", "grid", "plain")];
    /// <summary>Key lookup for the chosen paper, falling back to Green for unknown keys.</summary>
    public static Look LookOf(string key) => Looks.FirstOrDefault(l => l.Key == key) ?? Looks[0];
    /// <summary>
    /// A missing or JSON-null node reads as "", so callers test Length rather than null.
    /// </summary>
    private static string S(JsonNode? n) => (string?)n ?? "";
    /// <summary>
    /// A missing node reads as 0 paise or 0 basis points; present nodes go through Js.Whole.
    /// </summary>
    private static long M(JsonNode? n) => n is null ? 0 : Js.Whole(n);
    /// <summary>"2026-05-15" → "15 May 2026".</summary>
    public static string DayMonth(string d) =>
        d.Length >= 10 ? $"{int.Parse(d[8..10], System.Globalization.CultureInfo.InvariantCulture)} {Months[int.Parse(d[5..7], System.Globalization.CultureInfo.InvariantCulture) - 1]} {d[..4]}" : d;
    /// <summary>
    /// Takes characters 5–6 as the month and the first four as the year, so "2027-03-31" gives "Mar
    /// 2027". A null or shorter value gives an em dash, which the item table shows when a variant
    /// has no expiry.
    /// </summary>
    public static string MonthYear(string? d) =>
        d is { Length: >= 7 } ? $"{Months[int.Parse(d[5..7], System.Globalization.CultureInfo.InvariantCulture) - 1]} {d[..4]}" : "—";
    /// <summary>
    /// Converts basis points to a two-decimal percentage, e.g. 1250 gives "12.50". It is used for
    /// the line discount column.
    /// </summary>
    private static string Pct(long bp) => ((decimal)bp / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Every text piece in the sheet goes through here. A null brush leaves Foreground unset, so
    /// the run inherits the document's Text colour set in Fill.
    /// </summary>
    private static Run R(string text, double size,
        Brush? brush = null, bool bold = false, bool italic = false)
    {
        var run = new Run(text) { FontSize = size, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal, FontStyle = italic ? FontStyles.Italic : FontStyles.Normal };
        if (brush != null) run.Foreground = brush;
        return run;
    }
    /// <summary>
    /// A null margin becomes zero, replacing FlowDocument's default paragraph spacing, so blocks
    /// stack only by the margins given explicitly.
    /// </summary>
    private static Paragraph P(Thickness? margin, params Inline[] inlines)
    {
        var p = new Paragraph { Margin = margin ?? new(0) };
        foreach (var i in inlines) p.Inlines.Add(i);
        return p;
    }
    /// <summary>One vector icon inline, centred on the text line.</summary>
    private static InlineUIContainer Glyph(string icon, double size, Brush brush, double gap = 8d) => new(
        new Icon { Data = (Geometry)System.Windows.Application.Current.FindResource(icon), Size = size, Foreground = brush,
            Margin = new(0, 0, gap, 0) })
    { BaselineAlignment = BaselineAlignment.Center };
    /// <summary>
    /// Every table has fixed DIP column widths, zero cell spacing, zero margin and exactly one row
    /// group. Row appends to RowGroups[0], and later code that restyles RowGroups[0].Rows[0] relies
    /// on that single group.
    /// </summary>
    private static Table Grid(params double[] widths)
    {
        var t = new Table { CellSpacing = 0 };
        t.Margin = new(0);
        foreach (var w in widths) t.Columns.Add(new TableColumn { Width = new(w) });
        t.RowGroups.Add(new());
        return t;
    }
    /// <summary>
    /// Sets TextAlignment on the block passed in, so the caller's block is changed. Border
    /// thickness defaults to zero, but the brush defaults to the current LineBrush, so passing only
    /// a thickness draws the rule in the paper's line colour.
    /// </summary>
    private static TableCell Cell(Block b, TextAlignment align = TextAlignment.Left,
        Thickness? pad = null, Brush? back = null, Thickness? border = null, Brush? borderBrush = null)
    {
        b.TextAlignment = align;
        var c = new TableCell(b) { Padding = pad ?? new(0), BorderThickness = border ?? new(0), BorderBrush = borderBrush ?? LineBrush };
        if (back != null) c.Background = back;
        return c;
    }
    /// <summary>
    /// Multi-block counterpart of Cell with padding only: no alignment, border or background is
    /// set.
    /// </summary>
    private static TableCell Cells(Thickness pad, params Block[] blocks)
    {
        var c = new TableCell { Padding = pad };
        foreach (var b in blocks) c.Blocks.Add(b);
        return c;
    }
    /// <summary>
    /// Appends the row to the table's only row group as a side effect. The returned row is unused
    /// by the callers here.
    /// </summary>
    private static TableRow Row(Table t, params TableCell[] cells)
    {
        var r = new TableRow();
        foreach (var c in cells) r.Cells.Add(c);
        t.RowGroups[0].Rows.Add(r);
        return r;
    }
    /// <summary>
    /// The brand mark: a cross in the brand colour with a leaf and its stem. The paths are
    /// drawn on a 64-unit square and scaled to the wanted size.
    /// </summary>
    /// <param name="size">Drawn width/height in DIPs.</param>
    /// <param name="color">Cross fill and stem stroke (defaults to Green).</param>
    /// <param name="leaf">Leaf fill (defaults to White).</param>
    public static Canvas Mark(double size, Brush? color = null, Brush? leaf = null)
    {
        // Maps the 64-unit path coordinates to the requested size; for example, size 66 gives a
        // scale of 1.03125.
        var scale = size / 64;
        // The outer canvas carries the real Width and Height, because a RenderTransform does not
        // affect WPF layout. Without it, the flow layout would reserve no space for the scaled
        // inner canvas.
        var host = new Canvas { Width = size, Height = size, RenderTransform = new ScaleTransform(1, 1) };
        var pack = new Canvas { RenderTransform = new ScaleTransform(scale, scale) };
        // Drawing order matters: the cross first, then the leaf painted over it, then the stem
        // stroke on top of the leaf.
        pack.Children.Add(new Path { Fill = color ?? Green,
            Data = Geometry.Parse("M23 4h18a3 3 0 0 1 3 3v16h16a3 3 0 0 1 3 3v12a3 3 0 0 1-3 3H44v16a3 3 0 0 1-3 3H23a3 3 0 0 1-3-3V41H4a3 3 0 0 1-3-3V26a3 3 0 0 1 3-3h16V7a3 3 0 0 1 3-3z") });
        pack.Children.Add(new Path { Fill = leaf ?? Brushes.White,
            Data = Geometry.Parse("M22 44c0-12 8-20 22-22-2 13-9 21-22 22z") });
        pack.Children.Add(new Path { Stroke = color ?? Green, StrokeThickness = 2d,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            Data = Geometry.Parse("M24 42c5-6 10-10 16-14") });
        host.Children.Add(pack);
        return host;
    }
    public static string UpiLink(string upiId, string payee, long paise, string note)
    {
        var parts = string.Join('&', new[] {
            ("pn", payee), ("am", ((decimal)paise / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)),
            ("cu", "INR"), ("tn", note) }
            .Select(p => p.Item1 + "=" + Uri.EscapeDataString(p.Item2)));
        return "upi://pay?pa=" + upiId + "&" + parts;
    }
    /// <summary>
    /// A vector QR code — each dark module its own rect in one geometry over a white square,
    /// so it prints as paths, not a pixel grid.
    /// </summary>
    /// <param name="text">UPI deep link to encode.</param>
    public static System.Windows.Media.DrawingImage Qr(string text)
    {
        // The generator and the QR data are both disposable. ModuleMatrix is read into geometry
        // before the using scope ends at the return.
        using var gen = new QRCoder.QRCodeGenerator();
        using var shared = gen.CreateQrCode(text, QRCoder.QRCodeGenerator.ECCLevel.M);
        var matrix = shared.ModuleMatrix;
        // The existing quiet-zone comment assumes a square matrix with a four-module border on
        // every side. A version-1 code of 21 modules arrives as 29 rows, giving n = 21.
        var n = matrix.Count - 8; // drop the 4-module quiet zone on each side
        var dots = new GeometryGroup { FillRule = FillRule.Nonzero };
        // Each dark module becomes a unit rectangle at (column, row), so the drawing measures n by
        // n units and is scaled by the Image size it is placed in.
        for (var r = 0; r < n; r++) for (var c = 0; c < n; c++)
            if (matrix[r + 4][c + 4])
                dots.Children.Add(new RectangleGeometry(new Rect(c, r, 1, 1)));
        var group = new DrawingGroup();
        // The white square is added before the dots so it sits underneath them. Nonzero fill keeps
        // touching module rectangles solid instead of cancelling each other out.
        group.Children.Add(new GeometryDrawing(Brushes.White, null, new RectangleGeometry(new Rect(0, 0, n, n))));
        group.Children.Add(new GeometryDrawing(Brushes.Black, null, dots));
        var image = new DrawingImage(group);
        // Freezing makes the image unmodifiable, which lets WPF share it without change tracking.
        image.Freeze();
        return image;
    }
    /// <summary>Two overlapping leaf shapes pinned to the top-right corner of the contact band.</summary>
    private static DrawingBrush Corner()
    {
        // Reads Soft when called, so it must run after Fill has set the palette; the second leaf
        // keeps a fixed tint on every paper.
        var d = new DrawingGroup();
        d.Children.Add(new GeometryDrawing(
            Soft, null,
            Geometry.Parse("M230 0v200c-60 0-110-30-120-90C100 50 150 10 230 0z")));
        d.Children.Add(new GeometryDrawing(
            GridKit.Hex("#d6eee0"), null,
            Geometry.Parse("M230 60v140c-30 0-60-20-70-60C150 100 190 70 230 60z")));
        // The transparent 230×200 rectangle fixes the drawing's bounds, so with Stretch None and
        // right/top alignment the leaves keep their place in the corner.
        d.Children.Add(new GeometryDrawing(
            Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 230, 200))));
        return new DrawingBrush(d) { Stretch = Stretch.None, AlignmentX = AlignmentX.Right, AlignmentY = AlignmentY.Top, TileMode = TileMode.None };
    }
    /// <param name="inv">Parsed Invoice (Lines, Totals, Shop snapshot).</param>
    /// <param name="batches">Variant id → { salt, batchNo, expiry }.</param>
    /// <param name="design">Paper design (<see cref="Looks"/>); null = Green Classic.</param>
    public static void Fill(FlowDocument doc, JsonNode inv, JsonObject batches, Look? design = null)
    {
        // A null design falls back to the first entry of Looks.
        var look = design ?? Looks[0];
        // Palette assigned per paper.
        Dark = GridKit.Hex(look.Dark);
        Green = GridKit.Hex(look.Mid);
        Soft = GridKit.Hex(look.Soft);
        LineBrush = GridKit.Hex(look.Line);
        // The "grid" table style switches the whole sheet to the ink-saving treatment: black
        // borders, full cell grids and outlines instead of tints.
        var mono = look.Table == "grid";
        Divider = GridKit.Hex(mono ? "#9a9a9a" : "#c9d6cf");
        // Indexing with ! means an invoice without a "shop" object fails at the first shop field
        // read.
        var shop = inv["shop"]!;
        // Decides both whether the GST summary table is drawn and whether the taxable and
        // CGST/SGST/IGST rows appear in the totals.
        var gst = InvoiceRules.ShowsGst(S(inv["docType"]));
        var rawName = S(shop["legalName"]);
        // The legal name wins when present, otherwise the trading name is used. The result also
        // appears in "For …" above the signature.
        var name = rawName is { Length: > 0 } ? rawName : S(shop["name"]);
        // Splits at the first space into at most two parts, so "Alpha Beta Care" is drawn as
        // "Alpha" in the dark tone and " Beta Care" in the brand tone.
        var words = name.Split(' ', 2);
        var party = inv["partySnapshot"];
        // A missing "lines" array gives an empty item table rather than an error.
        var lines = inv["lines"]?.AsArray().Select(l => l!).ToList() ?? [];
        doc.Foreground = Text;
        // Identifiers with empty values are dropped. A non-breaking space joins each label to its
        // value so a wrap cannot separate "PAN:" from the number.
        var ids = new[] { ("GSTIN", S(shop["gstin"])), ("PAN", S(shop["pan"])), ("FSSAI", S(shop["fssai"])) }
            .Where(x => x.Item2.Length > 0).Select(x => x.Item1 + ":\u00A0" + x.Item2).ToList();
        // The drug-licence text from InvoiceRules is appended after GSTIN, PAN and FSSAI only when
        // it is non-null.
        var dl = InvoiceRules.DrugLicence(shop); if (dl != null) ids.Add(dl);
        // Only the "brand" header is built inline below. The other headers come from Top, after
        // which both paths continue with the same bill details.
        if (look.Header != "brand") Top(doc, inv, look, name, words, ids);
        else
        {
        // Three columns: the crest, the name with tagline and chips, and the contact band painted
        // with the corner leaves.
        var tbl = Grid(92, 365, 300);
        tbl.Margin = new(36, 0, 0, 12);
        var crest = new BlockUIContainer(Mark(66));
        crest.Margin = new(0, 26, 12, 0);
        var brandName = new Section();
        brandName.Blocks.Add(P(new(0, 30, 0, 0), R(words[0], 30, GridKit.Hex("#17221c"), true), R(words.Length > 1 ? " " + words[1] : "", 30, Green, true)));
        brandName.Blocks.Add(P(null, R("Chemist & Druggist", 15, Green)));
        var chips = new WrapPanel { Margin = new(0, 10, 0, 0) };
        // A "|" separator goes before every chip except the first, so the four kinds produce three
        // separators.
        for (var i = 0; i < Kinds.Length; i++)
        {
            if (i > 0) chips.Children.Add(new TextBlock { Text = "|", Foreground = GridKit.Hex("#9bb8a8"), Margin = new(6, 2, 6, 0), FontSize = 12.5 });
            chips.Children.Add(new Border { Background = Soft, CornerRadius = new(11), Padding = new(12, 2, 12, 3),
                Child = new TextBlock { Text = Kinds[i], FontSize = 12.5, Foreground = Dark } });
        }
        brandName.Blocks.Add(new BlockUIContainer(chips) { Margin = new(0) });
        var meta = new Section();
        foreach (var (ic, t) in new[]
        {
                ("Icon.MapPin", S(shop["address"])),
                ("Icon.Phone", S(shop["phone"])), ("Icon.Mail", S(shop["email"]))
            })
            if (t.Length > 0)
                meta.Blocks.Add(P(new(0, 0, 0, 6), Glyph(ic, 15, Green, 10), R(t, 13)));
        // The left border divides the band from the name column, and Corner supplies the leaf
        // background in the current Soft tint.
        var band = new TableCell(meta) { Padding = new(20, 34, 12, 8), BorderThickness = new(1, 0, 0, 0), BorderBrush = Divider, Background = Corner() };
        Row(tbl, new TableCell(crest), new TableCell(brandName), band);
        doc.Blocks.Add(tbl);
        var board = Grid(300, 28, 433);
        board.Margin = new(16, 6, 16, 0);
        // The right triangle in Dark sits on a Soft cell and forms the slanted join between the
        // dark title cell and the tinted strip.
        var vee = new Polygon { Points = [new(0, 0), new(28, 0), new(0, 56)], Fill = Dark, Height = 56, Width = 28 };
        // The right cell shows the identifier list. With no identifiers it falls back to "Phone:
        // …", and with no phone either it shows the shop address.
        Row(board,
            Cell(P(null, R(InvoiceRules.DocTitle(S(inv["docType"])), 30, Brushes.White, true)),
                pad: new(30, 7, 18, 7), back: Dark),
            new TableCell(new BlockUIContainer(vee)) { Background = Soft, Padding = new(0) },
            Cell(P(null, R(ids.Count > 0
                ? string.Join("   |   ", ids) : S(shop["phone"]) is { Length: > 0 } p ? "Phone: " + p : S(shop["address"]), 14)),
                align: TextAlignment.Right, pad: new(12, 20 - 3, 24, 8), back: Soft));
        doc.Blocks.Add(board);
        }
        // Bill to | bill details
        var details = Grid(386, 359);
        // The two-column layout built here is kept only for the "brand" and "bar" headers. The
        // else branch below replaces it.
        details.Margin = new(24, 18, 24, 12);
        // customer[0] is always the "Bill To" heading. The layout branches later restyle it by
        // index, so it has to stay first.
        var customer = new List<Block>();
        customer.Add(P(new(0, 0, 120, 8), Glyph("Icon.UserRound", 17, Green), R("Bill To", 15, null, true), R("  (Customer)", 15)));
        // An empty or missing party name is printed as "Walk-in Customer".
        customer.Add(P(new(18, 2, 0, 0), R((string?)party?["name"] is { Length: > 0 } n ? n : "Walk-in Customer", 19, null, true)));
        ((Paragraph)customer[0]).Background = Soft; ((Paragraph)customer[0]).Padding = new(18, 6, 10, 6);
        // Address, mobile, party GSTIN and invoice notes each add a line only when non-empty.
        if (S(party?["address"]) is { Length: > 0 } a) customer.Add(P(new(18, 2, 0, 0), R(a, 13.5)));
        if (S(party?["phone"]) is { Length: > 0 } pp) customer.Add(P(new(18, 2, 0, 0), R("Mobile: " + pp, 13.5)));
        if (S(party?["gstin"]) is { Length: > 0 } pg) customer.Add(P(new(18, 2, 0, 0), R("GSTIN: " + pg, 13.5)));
        if (S(inv["notes"]) is { Length: > 0 } note) customer.Add(P(new(18, 4, 0, 0), R(note, 12.5, Sub)));
        // Four columns per row: icon, label, colon and value.
        var billDetails = Grid(26, 124, 14, 173);
        // Payment modes are joined with " + ", e.g. two payments give "UPI + Cash". A missing
        // payments array yields "" and shows "Not paid".
        var pays = string.Join(" + ", (inv["payments"]?.AsArray() ?? []).Select(p => InvoiceRules.PayWord((string?)p!["mode"])));
        // The invoice number is the only value drawn bold. Customer type depends only on whether
        // partyId is non-empty.
        foreach (var (icon, label, val, strong) in new[]
        {
            ("Icon.FileText", "Invoice No.", S(inv["invoiceNo"]), true),
            ("Icon.CalendarDays", "Invoice Date", DayMonth(S(inv["invoiceDate"])), false),
            ("Icon.UserRound", "Customer Type", S(inv["partyId"])!.Length > 0 ? "Regular Customer" : "Walk-in Customer", false),
            ("Icon.Wallet", "Payment Mode", pays.Length > 0 ? pays : "Not paid", false)
        })
            Row(billDetails,
                Cell(P(null, Glyph(icon, 17, Green, 0)), pad: new(0, 5, 0, 5)),
                Cell(P(null, R(label, 14)), pad: new(0, 5, 0, 5)),
                Cell(P(null, R(":", 14)), pad: new(0, 5, 0, 5)),
                Cell(P(null, R(val, 14, null, strong)), pad: new(0, 5, 0, 5)));
        // "brand" and "bar" keep one tinted heading band with a divider line. "split", "center"
        // and any other header value get two framed boxes.
        if (look.Header is "brand" or "bar")
        { Row(details, Cells(new(0, 0, 18, 0), [.. customer]), new(billDetails) { Padding = new(22, 0, 0, 0), BorderThickness = new(1, 0, 0, 0), BorderBrush = Divider }); }
        else
        {
            // Two framed boxes instead of one tinted band.
            ((Paragraph)customer[0]).Background = null; ((Paragraph)customer[0]).Padding = new(0);
            ((Paragraph)customer[0]).Margin = new(0, 0, 0, 6);
            // Removes the 18-DIP left indent from the detail lines, because the framed box padding
            // now provides the inset. Each top margin is kept.
            foreach (var b in customer.Skip(1)) { var m = b.Margin; b.Margin = new(0, m.Top, 0, 0); }
            // The earlier details table is discarded. Its 12-DIP cell spacing leaves a gap between
            // the two boxes.
            details = Grid(372, 361); details.CellSpacing = 12;
            details.Margin = new(12, 8, 12, 8);
            var col = mono ? Brushes.Black : LineBrush;
            Row(details, Cells(new(14), [.. customer]), new(billDetails) { Padding = new(14, 8, 14, 8) });
            // Both cells get a full one-DIP frame, black on the ink-saver paper and the line
            // colour otherwise.
            foreach (var c in details.RowGroups[0].Rows[0].Cells)
            { c.BorderBrush = col; c.BorderThickness = new(1); }
        }
        doc.Blocks.Add(details);
        // Nine columns. Their order must match heads, the cells array below and the indexes in
        // ColumnAlign.
        var items = Grid(34, 235, 78, 72, 62, 70, 58, 70, 82);
        items.Margin = new(16, 0, 16, 0);
        var heads = new[] { "#", "Medicine / Composition", "Batch No.", "Expiry", "Qty", "MRP (₹)", "Disc %", "Rate (₹)", "Amount (₹)" };
        // Header fill per table style: Dark for "solid", tint for "soft", light grey for "grid"
        // and any other value. headInk below pairs white, Dark or black text with it.
        var headBack = look.Table switch { "solid" => Dark, "soft" => Soft, _ => GridKit.Hex("#eeeeee") };
        var headInk = look.Table switch { "solid" => Brushes.White, "soft" => Dark, _ => Brushes.Black };
        // The ink-saver paper boxes every cell. The other papers draw only a bottom rule under
        // each cell.
        var cellLines = mono ? new Thickness(1) : new Thickness(0, 0, 0, 1);
        Row(items, heads.Select((h, i) => Cell(P(null, R(h, 12.5, headInk, true)), ColumnAlign(i),
            new(8, 9, 8, 9), headBack, mono ? cellLines : null)).ToArray());
        // zebra flips after every line, but shading is applied only on "soft" tables. The first
        // data row stays unshaded.
        var zebra = false;
        foreach (var line in lines)
        {
            // Looks up batch data by the line's variantId. A missing entry leaves v null, so batch
            // and expiry print as em dashes.
            var v = batches?[S(line["variantId"])];
            var salt = (string?)v?["salt"];
            // Salt and HSN are joined with a middle dot, and null or empty parts are dropped. A
            // line with no salt and HSN "3004" gets just "HSN 3004", and with neither the second
            // line is omitted.
            var sub = string.Join(" · ", new[] { salt,
                (string?)line!["item"]?["hsnCode"] is { Length: > 0 } code ? "HSN " + code : null }
                .Where(x => !string.IsNullOrEmpty(x)));
            var medicineName = P(null, R(S(line["item"]?["label"]), 13, null, true));
            if (sub.Length > 0) { medicineName.Inlines.Add(new LineBreak()); medicineName.Inlines.Add(R(sub, 12, Sub)); }
            // A null MRP prints as an em dash here and, in the Total MRP sum, counts as the line
            // total.
            var mrp = InvoiceRules.LineMrp(line);
            var cells = new Block[]
            {
                P(null, R(line["lineNo"]?.ToString()! ?? "", 13)),
                medicineName,
                P(null, R((string?)v?["batchNo"] ?? "—", 13)),
                P(null, R(MonthYear((string?)v?["expiry"]), 13)),
                P(null, R(InvoiceRules.QtyShort(S(line["qty"])) + " " + InvoiceRules.UnitWord(S(line["unit"])), 13)),
                P(null, R(mrp is { } x ? InvoiceRules.Amount(x) : "—", 13)),
                P(null, R(Pct(M(line["discountBp"])), 13)),
                P(null, R(InvoiceRules.Amount(M(line["ratePaise"])), 13)),
                P(null, R(InvoiceRules.Amount(M(line["lineTotalPaise"])), 13, null, true))
            };
            // Each cell takes its column's alignment, 8-DIP padding, optional zebra tint and the
            // paper's cell borders.
            Row(items, [.. cells.Select((c, i) => Cell(c, ColumnAlign(i), new(8), look.Table == "soft" && zebra ? GridKit.Hex("#f6fbfa") : null, cellLines))]);
            zebra = !zebra;
        }
        doc.Blocks.Add(items);
        // GST summary and savings on the left, totals sheet on the right.
        var foot = Grid(394, 30, 329);
        foot.Margin = new(20, 22, 20, 0);
        var left = new List<Block>();
        var sums = inv["taxSummary"]?.AsArray().Select(l => l!).ToList() ?? [];
        // The summary table appears only when the document type shows GST and the invoice carries
        // summary rows.
        if (gst && sums.Count > 0)
        {
        var gstSummary = Grid(64, 120, 112, 96);
        gstSummary.BorderBrush = mono ? Brushes.Black : LineBrush;
        gstSummary.BorderThickness = new(1);
        var head = new TableRow();
        // The title row is added directly rather than through Row, because it needs ColumnSpan 4
        // across the table.
        head.Cells.Add(new(P(null, Glyph("Icon.Layers", 17, Green), R("GST Summary", 15, null, true))) { ColumnSpan = 4, Background = Soft, Padding = new(14, 8, 14, 8) });
        gstSummary.RowGroups[0].Rows.Add(head);
        Row(gstSummary, new[] { "GST %", "Taxable Value (₹)", "GST Amount (₹)", "Total (₹)" }.Select(
            (h, i) => Cell(P(null, R(h, 12, null, true)), i == 0 ? TextAlignment.Left : TextAlignment.Right,
                new(i == 0 ? 12 : 6, 7, i == 3 ? 12 : 6, 7))).ToArray());
        foreach (var r in sums)
        {
            // Adds up CGST, SGST, IGST and cess. For 10000 paise taxable with 600 CGST and 600
            // SGST, tax is 1200 and the row total is 11200.
            var tax = M(r["cgstPaise"]) + M(r["sgstPaise"]) + M(r["igstPaise"]) + M(r["cessPaise"]);
            // The rate uses "0.##", so 1200 basis points print as "12%" and 250 as "2.5%".
            Row(gstSummary, [.. new[] { $"{(decimal)M(r["gstRateBp"]) / 100m:0.##}%", InvoiceRules.Amount(M(r["taxablePaise"])),
                InvoiceRules.Amount(tax), InvoiceRules.Amount(M(r["taxablePaise"]) + tax) }.Select(
                (v, i) => Cell(P(null, R(v, 13)), i == 0 ? TextAlignment.Left : TextAlignment.Right,
                    new(12, 7, 12, 7), null, new(0, 1, 0, 0)))]);
        }
        left.Add(gstSummary);
        }
        // A positive saving adds a highlighted note: boxed on the ink-saver paper, tinted
        // otherwise.
        var save = InvoiceRules.YouSave(inv);
        if (save > 0)
        {
            var savedNote = P(new(0, 12, 0, 0), R("You saved ₹" + InvoiceRules.Amount(save) + " on MRP", 13, Dark, true));
            if (mono) { savedNote.BorderBrush = Brushes.Black; savedNote.BorderThickness = new(1); } else savedNote.Background = Soft;
            savedNote.Padding = new(14, 5, 14, 5);
            left.Add(savedNote);
        }
        // Guarantees the left cell has at least one block when neither the summary nor the savings
        // note applies.
        if (left.Count == 0) left.Add(P(null));
        // Sums MRP × quantity per line, rounded half away from zero. MRP 1001 paise with qty "0.5"
        // gives 500.5, which rounds to 501. An empty qty parses as "0", and lines without MRP add
        // their line total.
        var mrpTotal = lines.Aggregate(0L, (s, l) => s + (InvoiceRules.LineMrp(l) is { } m
            ? (long)Math.Round(m * decimal.Parse(S(l["qty"]) is { Length: > 0 } q ? q : "0", System.Globalization.CultureInfo.InvariantCulture), MidpointRounding.AwayFromZero)
            : M(l["lineTotalPaise"])));
        // With a single GST rate the CGST/SGST/IGST labels name their share of it.
        var mixRates = sums.Select(r => M(r["gstRateBp"])).Distinct().ToList();
        // With exactly one distinct rate, 1200 basis points label CGST and SGST as "(6%)" and IGST
        // as "(12%)". With several rates, or none, the labels carry no percentage.
        var halfRatePart = mixRates.Count == 1 ? $" ({(decimal)mixRates[0] / 200:0.##}%)" : "";
        var igstRatePart = mixRates.Count == 1 ? $" ({(decimal)mixRates[0] / 100:0.##}%)" : "";
        var totalRows = new List<(string, string)> {
            ("Total MRP", "₹" + InvoiceRules.Amount(mrpTotal)),
            ("Sub Total", "₹" + InvoiceRules.Amount(M(inv["grossPaise"]))),
            ("Total Discount", "(₹" + InvoiceRules.Amount(M(inv["discountPaise"])) + ")") };
        if (gst) totalRows.Add(("Taxable Amount", "₹" + InvoiceRules.Amount(M(inv["taxablePaise"]))));
        // Interstate invoices show a single IGST row; otherwise the CGST and SGST rows are shown,
        // both only when GST applies.
        if (gst && (bool?)inv["isInterstate"] == true) totalRows.Add(("IGST" + igstRatePart, "₹" + InvoiceRules.Amount(M(inv["igstPaise"]))));
        else if (gst) { totalRows.Add(("CGST" + halfRatePart, "₹" + InvoiceRules.Amount(M(inv["cgstPaise"])))); totalRows.Add(("SGST" + halfRatePart, "₹" + InvoiceRules.Amount(M(inv["sgstPaise"])))); }
        // A zero round-off adds no row, and a negative one prints with its sign from
        // InvoiceRules.Amount.
        if (M(inv["roundOffPaise"]) != 0) totalRows.Add(("Round Off", "₹" + InvoiceRules.Amount(M(inv["roundOffPaise"]))));
        var sheet = Grid(200, 129);
        foreach (var (label, amount) in totalRows)
            Row(sheet, Cell(P(null, R(label, 14)), pad: new(0, 5, 0, 5), border: new(0, 0, 0, 1)), Cell(P(null, R(amount, 14)), TextAlignment.Right, new(0, 5, 0, 5), border: new(0, 0, 0, 1)));
        var grandTotal = Grid(150, 179);
        grandTotal.Margin = new(0, 10, 0, 0);
        // "solid" tables get a white-on-Dark grand total. "soft" and "grid" get an outline from
        // the branch below.
        var inverse = look.Table == "solid";
        var ink = inverse ? Brushes.White : Dark;
        Row(grandTotal, Cell(P(null, R("Grand Total", 18, ink, true)), pad: new(16, 10, 0, 10), back: inverse ? Dark : null),
            Cell(P(null, R("₹" + InvoiceRules.Amount(M(inv["totalPaise"])), 24, ink, true)),
                TextAlignment.Right, new(0, 6, 16, 6), back: inverse ? Dark : null));
        if (!inverse)
        {
            // Without a dark fill the grand total gets an outline instead.
            var cells = grandTotal.RowGroups[0].Rows[0].Cells;
            (cells[0].BorderBrush, cells[1].BorderBrush) = mono ? (Brushes.Black, Brushes.Black) : (Green, Green);
            (cells[0].BorderThickness, cells[1].BorderThickness) = mono
                ? (new Thickness(0, 3, 0, 3), new Thickness(0, 3, 0, 3))
                : (new Thickness(2, 2, 0, 2), new Thickness(0, 2, 2, 2));
        }
        // The empty middle cell is the 30-DIP gap column.
        Row(foot, Cells(new(0), [.. left]), new(), Cells(new(0), sheet, grandTotal));
        doc.Blocks.Add(foot);
        // Amount in words, led by a round rupee badge.
        var coin = new Border { Width = 24, Height = 24, CornerRadius = new(12), Background = Dark, Margin = new(0, 0, 12, 0),
            Child = new Icon { Data = (Geometry)System.Windows.Application.Current.FindResource("Icon.IndianRupee"), Size = 14, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        // The words come from InvoiceRules for the same totalPaise shown as the grand total, drawn
        // in italics.
        var amountInWords = P(new(20, 20, 20, 0), new InlineUIContainer(coin) { BaselineAlignment = BaselineAlignment.Center },
            R("Amount in Words:   ", 14, null, true), R(InvoiceRules.AmountInWords(M(inv["totalPaise"])), 14, null, false, true));
        // The ink-saver paper gets a black frame in place of the tint; both variants use the same
        // padding.
        if (mono)
        {
            amountInWords.BorderThickness = new(1); amountInWords.BorderBrush = Brushes.Black;
            amountInWords.Padding = new(16, 9, 16, 9);
        }
        else
        {
            amountInWords.Background = Soft;
            amountInWords.Padding = new(16, 9, 16, 9);
        }
        doc.Blocks.Add(amountInWords);
        // A non-empty UPI ID adds the QR column and the UPI detail lines. An empty one removes
        // both.
        var upi = S(shop["upiId"]);
        // Both layouts add up to 745 DIPs: 130+250+365 with the QR column, 250+495 without it.
        var paymentTerms = upi.Length > 0 ? Grid(130, 250, 365) : Grid(250, 495);
        paymentTerms.Margin = new(24, 22, 24, 0);
        var cols = new List<TableCell>();
        if (upi.Length > 0)
        {
            var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
            // The QR encodes a payment link for the trading name, the grand total and the invoice
            // number as the note. The 104-DIP image scales the n×n drawing from Qr.
            stack.Children.Add(new Image { Source = Qr(UpiLink(upi, S(shop["name"]), M(inv["totalPaise"]), S(inv["invoiceNo"]))), Width = 104, Height = 104 });
            stack.Children.Add(new TextBlock { Text = "Scan to Pay", FontSize = 12.5, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new(0, 6, 0, 0) });
            cols.Add(new TableCell(new BlockUIContainer(stack)) { Padding = new(0, 0, 16, 0), BorderThickness = new(0, 0, 1, 0), BorderBrush = Divider });
        }
        var terms = new List<Block>();
        if (upi.Length > 0)
        {
            terms.Add(P(null, Glyph("Icon.IndianRupee", 15, Green), R("Payment Details (UPI)", 13, null, true)));
            terms.Add(P(new(23, 2, 0, 14), R("UPI ID: " + upi, 13)));
        }
        terms.Add(P(null, Glyph("Icon.CreditCard", 15, Green), R("We Accept:", 13, null, true)));
        terms.Add(P(new(23, 2, 0, 0), R("UPI  |  Card  |  Cash", 13)));
        // This is the payment column that the next line fills through cols[^1]. It gets left
        // padding only when a QR column precedes it.
        cols.Add(new() { Padding = new(upi.Length > 0 ? 16 : 0, 0, 16, 0),
            BorderThickness = new(0, 0, 1, 0), BorderBrush = Divider });
        foreach (var block in terms) cols[^1].Blocks.Add(block);
        // The shop's own terms, one per line, or the standard ones.
        var tnc = S(shop["terms"]).Trim();
        var list = new List { MarkerStyle = TextMarkerStyle.Disc, Margin = new(0, 4, 0, 0), Padding = new(18, 0, 0, 0) };
        // Shop terms are split on '\n' and trimmed, which also strips a trailing '\r', and blank
        // lines are dropped. Otherwise the built-in Terms are used.
        foreach (var t in tnc is { Length: > 0 } ? tnc.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray() : Terms)
            list.ListItems.Add(new ListItem(P(new(0, 0, 0, 2), R(t, 12.5))));
        cols.Add(Cells(new(18, 0, 0, 0), P(null, Glyph("Icon.ScrollText", 15, Green), R("Terms & Conditions:", 14, null, true)), list));
        Row(paymentTerms, [.. cols]);
        doc.Blocks.Add(paymentTerms);
        // The empty first cell pushes the signature block into the 240-DIP right column.
        var end = Grid(477, 240);
        end.Margin = new(36, 22, 40, 16);
        var signature = new TableCell { Padding = new(0) };
        // The 34-DIP bottom margin leaves room for a handwritten signature above the signatory
        // rule.
        signature.Blocks.Add(P(new(0, 0, 0, 34), R("For " + name, 12, Sub)));
        var signatory = P(null, R("Authorized Signatory", 14, null, true));
        signatory.BorderBrush = GridKit.Hex("#3d4a43"); signatory.BorderThickness = new(0, 1, 0, 0);
        signatory.Padding = new(0, 4, 0, 0);
        signature.Blocks.Add(signatory);
        // Centres every signature block, including the ruled "Authorized Signatory" line.
        foreach (var b in signature.Blocks) b.TextAlignment = TextAlignment.Center;
        Row(end, new TableCell(), signature);
        doc.Blocks.Add(end);
        // The spacer above the footer is grown by PushDown so the footer lands at the page bottom.
        var footer = Foot(doc, shop, look, name);
        // The spacer starts at zero height and sits between the signature and the footer. PushDown
        // later resizes only this element.
        var spacer = new Border { Height = 0 };
        doc.Blocks.Add(new BlockUIContainer(spacer) { Margin = new(0) });
        doc.Blocks.Add(footer);
        // Must run last, once every block including the footer is in the document, because it
        // measures the real page count.
        PushDown(doc, spacer);
    }
    /// <summary>Header for the "bar", "split" and "center" papers.</summary>
    private static void Top(FlowDocument doc, JsonNode inv, Look look, string name, string[] words, List<string> ids)
    {
        // Reads the same shop object as Fill. The title text comes from the document type, so an
        // estimate and an invoice get different headings.
        var shop = inv["shop"]!;
        var title = InvoiceRules.DocTitle(S(inv["docType"]));
        // Contacts with empty values are dropped, so the joined lines below contain no stray
        // separators.
        var contacts = new[] { ("Icon.MapPin", S(shop["address"])), ("Icon.Phone", S(shop["phone"])), ("Icon.Mail", S(shop["email"])) }
            .Where(c => c.Item2.Length > 0).ToList();
        // onDark chips are transparent with a translucent white outline, for the bar header's dark
        // fill. Otherwise they use a Soft fill with Dark text. Eight-digit colours carry alpha
        // first.
        WrapPanel Chips(bool onDark)
        {
            var wrap = new WrapPanel { Margin = new(0, 10, 0, 0) };
            for (var i = 0; i < Kinds.Length; i++)
            {
                if (i > 0) wrap.Children.Add(new TextBlock { Text = "|", Foreground = onDark ? GridKit.Hex("#80ffffff") : GridKit.Hex("#9bb8a8"), Margin = new(6, 2, 6, 0), FontSize = 12.5 });
                wrap.Children.Add(new Border { Background = onDark ? Brushes.Transparent : Soft,
                    BorderBrush = onDark ? GridKit.Hex("#73ffffff") : Brushes.Transparent, BorderThickness = new(onDark ? 1 : 0),
                    CornerRadius = new(11), Padding = new(12, 2, 12, 3),
                    Child = new TextBlock { Text = Kinds[i], FontSize = 12.5, Foreground = onDark ? Brushes.White : Dark } });
            }
            return wrap;
        }
        // The first word is drawn near-black (pure black on the ink-saver paper) or white on dark.
        // The rest is in the brand tone, following the split made in Fill.
        Paragraph Name(double size, bool onDark) =>
            P(null, R(words[0], size, onDark ? Brushes.White : GridKit.Hex(look.Table == "grid" ? "#111111" : "#17221c"), true),
                R(words.Length > 1 ? " " + words[1] : "", size, onDark ? Brushes.White : Green, true));
        // The bar header is a full-width Dark ribbon with mark, name and contacts, followed by an
        // underlined title and identifier strip.
        if (look.Header == "bar")
        {
            var ribbon = Grid(92, 395, 307);
            ribbon.Margin = new(0);
            var brand = new Section();
            brand.Blocks.Add(Name(29, true));
            brand.Blocks.Add(P(null, R("Chemist & Druggist", 14, GridKit.Hex("#d9ffffff"))));
            brand.Blocks.Add(new BlockUIContainer(Chips(true)) { Margin = new(0) });
            var reach = new Section();
            foreach (var (icon, text) in contacts)
                reach.Blocks.Add(P(new(0, 0, 0, 6), Glyph(icon, 15, Brushes.White, 10), R(text, 13, GridKit.Hex("#ebffffff"))));
            // The mark is drawn in inverse colours: a white cross with a Dark leaf, so it shows on
            // the dark ribbon.
            Row(ribbon,
                new TableCell(new BlockUIContainer(Mark(62, Brushes.White, Dark))) { Background = Dark, Padding = new(36, 26, 8, 22) },
                new TableCell(brand) { Background = Dark, Padding = new(4, 30, 8, 22) },
                new TableCell(reach) { Background = Dark, Padding = new(8, 32, 24, 22) });
            doc.Blocks.Add(ribbon);
            // Both cells share a 2-DIP Dark bottom rule, which forms one continuous underline
            // across the strip.
            var strip = Grid(250, 468);
            strip.Margin = new(38, 18, 38, 0);
            Row(strip,
                Cell(P(null, R(title.ToUpperInvariant(), 26, Dark, true)), pad: new(0, 0, 0, 6), border: new(0, 0, 0, 2), borderBrush: Dark),
                Cell(P(null, R(string.Join("   |   ", ids), 13.5, GridKit.Hex("#3b4658"))), TextAlignment.Right, new(0, 12, 0, 6), border: new(0, 0, 0, 2), borderBrush: Dark));
            doc.Blocks.Add(strip);
            return;
        }
        if (look.Header == "split")
        {
            // An 8-DIP brand-coloured strip sized to the document's page width opens the split
            // header.
            doc.Blocks.Add(new BlockUIContainer(new Border { Height = 8, Background = Green, Width = doc.PageWidth }) { Margin = new(0) });
            var head = Grid(80, 400, 238);
            head.Margin = new(36, 18, 40, 6);
            var brand = new Section();
            brand.Blocks.Add(Name(28, false));
            brand.Blocks.Add(P(null, R("Chemist & Druggist", 14, Green)));
            brand.Blocks.Add(P(new(0, 8, 0, 0), R(string.Join("   ·   ", contacts.Select(c => c.Item2)), 12.5, Sub)));
            if (ids.Count > 0)
                brand.Blocks.Add(P(new(0, 2, 0, 0), R(string.Join("   ·   ", ids), 12.5, null, true)));
            brand.Blocks.Add(new BlockUIContainer(Chips(false)) { Margin = new(0) });
            // This is the only header that repeats the invoice number and date. All three lines
            // are right-aligned.
            var billNo = new Section();
            billNo.Blocks.Add(P(null, R(title.ToUpperInvariant(), 30, Dark)));
            billNo.Blocks.Add(P(new(0, 6, 0, 0), R("No. ", 14), R(S(inv["invoiceNo"]), 14, null, true)));
            billNo.Blocks.Add(P(null, R(DayMonth(S(inv["invoiceDate"])), 13.5, Sub)));
            foreach (var b in billNo.Blocks) b.TextAlignment = TextAlignment.Right;
            Row(head, new TableCell(new BlockUIContainer(Mark(58, Green))) { Padding = new(0, 4, 0, 0) },
                new TableCell(brand), new TableCell(billNo));
            doc.Blocks.Add(head);
            return;
        }
        // Reached for "center" and for any header value not handled above. It draws a centred
        // black masthead.
        var masthead = new Section { Margin = new(36, 24, 36, 6) };
        var crest = Mark(48, Brushes.Black);
        crest.HorizontalAlignment = HorizontalAlignment.Center;
        masthead.Blocks.Add(new BlockUIContainer(crest) { Margin = new(0) });
        masthead.Blocks.Add(Name(28, false));
        masthead.Blocks.Add(P(null, R("CHEMIST & DRUGGIST", 12.5)));
        masthead.Blocks.Add(P(new(0, 2, 0, 0), R(string.Join("  ·  ", Kinds), 12, GridKit.Hex("#444444"))));
        masthead.Blocks.Add(P(new(0, 4, 0, 0), R(string.Join("   |   ", contacts.Select(c => c.Item2)), 12.5)));
        foreach (var b in masthead.Blocks) b.TextAlignment = TextAlignment.Center;
        doc.Blocks.Add(masthead);
        // Identifiers on the left and the title on the right sit between 2-DIP black rules above
        // and below.
        var rule = Grid(470, 252);
        rule.Margin = new(36, 4, 36, 0);
        Row(rule,
            Cell(P(null, R(string.Join("   |   ", ids), 13)), pad: new(0, 10, 0, 6), border: new(0, 2, 0, 2), borderBrush: Brushes.Black),
            Cell(P(null, R(title.ToUpperInvariant(), 18, Brushes.Black, true)), TextAlignment.Right, new(0, 6, 0, 6), border: new(0, 2, 0, 2), borderBrush: Brushes.Black));
        doc.Blocks.Add(rule);
    }
    /// <summary>Bottom banner in the paper's footer style, carrying the shop's thank-you line.</summary>
    private static Block Foot(FlowDocument doc, JsonNode shop, Look look, string name)
    {
        // A trimmed shop footer text replaces the default thank-you line whenever it is non-empty.
        var shopFooter = S(shop["footer"]).Trim();
        var thanksText = shopFooter is { Length: > 0 } ? shopFooter : "Thank you for shopping with us!";
        // Builds the icon-plus-text line shared by the "bar", "line" and "wave" footers. Italics
        // apply only on the "wave" paper.
        StackPanel Thanks(Brush ink, double size, double icon)
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new Icon { Data = (Geometry)System.Windows.Application.Current.FindResource("Icon.HeartPulse"),
                Size = icon, Foreground = ink, Margin = new(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(new TextBlock { Text = thanksText, FontSize = size, FontWeight = FontWeights.SemiBold,
                FontStyle = look.Footer == "wave" ? FontStyles.Italic : FontStyles.Normal,
                Foreground = ink, VerticalAlignment = VerticalAlignment.Center });
            return sp;
        }
        // Any footer value other than "bar", "line" or "plain" falls to the wave footer.
        switch (look.Footer)
        {
            case "bar": { // solid 58px banner with the phone number on the right
                // The phone text is docked right and added first. The thanks panel, added last,
                // fills the rest of the DockPanel.
                var banner = new DockPanel { Width = doc.PageWidth, Height = 58, Background = Dark };
                var ph = new TextBlock { Text = S(shop["phone"]) is { Length: > 0 } p ? "Ph: " + p : name,
                    FontSize = 12.5, Foreground = GridKit.Hex("#ccffffff"), VerticalAlignment = VerticalAlignment.Center,
                    Margin = new(0, 0, 40, 0) };
                DockPanel.SetDock(ph, Dock.Right);
                banner.Children.Add(ph);
                var thanks = Thanks(Brushes.White, 16, 22);
                thanks.Margin = new(40, 0, 0, 0);
                banner.Children.Add(thanks);
                var bf = new BlockUIContainer(banner);
                bf.Margin = new(0);
                return bf;
            }
            // The hairline border sits 40 DIPs in from each side. The 8-DIP brand strip below
            // spans the full page width.
            case "line": {
                // Hairline above the thanks line and a thin brand rule under it.
                var col = new StackPanel { Width = doc.PageWidth };
                var msg = Thanks(Dark, 15, 20);
                msg.HorizontalAlignment = HorizontalAlignment.Center;
                col.Children.Add(new Border { BorderBrush = LineBrush, BorderThickness = new(0, 1, 0, 0),
                    Margin = new(40, 0, 40, 0), Padding = new(0, 12, 0, 12), Child = msg });
                col.Children.Add(new Border { Height = 8, Background = Green });
                var l = new BlockUIContainer(col);
                l.Margin = new(0);
                return l;
            }
            case "plain": { // an unadorned rule and the line under it
                // The ink-saver footer is an ordinary paragraph with a 2-DIP top rule. It always
                // adds " · Get well soon" to the thanks text.
                var p = P(new(40, 0, 40, 24), R(thanksText + " · Get well soon", 14, Brushes.Black, true));
                p.TextAlignment = TextAlignment.Center; p.BorderBrush = Brushes.Black;
                p.BorderThickness = new(0, 2, 0, 0); p.Padding = new(0, 8, 0, 0);
                return p;
            }
            default: { // "wave": two layered waves with the thanks line over them
                // Both wave paths use Stretch.Fill, so their 794-unit-wide coordinates are scaled
                // to the page width and 86-DIP band.
                var band = new Grid { Height = 86, Width = doc.PageWidth };
                band.Children.Add(new Path { Fill = Green,
                    Stretch = Stretch.Fill, Data = Geometry.Parse("M0 22C200 -6 420 52 794 14V86H0z") });
                // The Dark wave is offset 18 DIPs down so the Green wave shows above it as a
                // second layer.
                band.Children.Add(new Path { Fill = Dark, Stretch = Stretch.Fill, Margin = new(0, 18, 0, 0),
                    Data = Geometry.Parse("M0 40C220 10 470 66 794 30V86H0z") });
                var thanks = Thanks(Brushes.White, 18, 30);
                thanks.VerticalAlignment = VerticalAlignment.Bottom;
                thanks.Margin = new(40, 0, 0, 18);
                band.Children.Add(thanks);
                var bf = new BlockUIContainer(band);
                bf.Margin = new(0);
                return bf;
            }
        }
    }
    /// <summary>
    /// Grows the spacer above the footer as far as the sheet stays on one page, so the footer
    /// sits at the page bottom. When the content already needs more than one page the spacer
    /// stays at zero.
    /// </summary>
    private static void PushDown(FlowDocument doc, Border spacer)
    {
        // The paginator belongs to the document itself, so each ComputePageCount call repaginates
        // the current content.
        var pages = ((IDocumentPaginatorSource)doc).DocumentPaginator;
        // Sets the trial height, repaginates synchronously and reports whether everything still
        // fits on one page.
        bool One(double h) { spacer.Height = h; pages.ComputePageCount(); return pages.PageCount <= 1; }
        // If the content already spills past one page, no height can help, and the spacer is left
        // at zero.
        if (!One(0)) { spacer.Height = 0; return; }
        var lo = 0d; var hi = doc.PageHeight;
        // Binary search between 0 and the page height until the bracket is within 2 DIPs. A
        // 1123-DIP page needs about ten repaginations.
        while (hi - lo > 2) { var mid = (lo + hi) / 2; if (One(mid)) lo = mid; else hi = mid; }
        // Settles 4 DIPs below the largest height that still fit on one page, clamped so the
        // height never goes negative.
        spacer.Height = Math.Max(0, lo - 4);
    }
    /// <summary>Item table alignment: serial number and quantity centred, text left, money right.</summary>
    internal static TextAlignment ColumnAlign(int i)
    {
        // Columns 0 and 4 are centred, 1–3 left-aligned and 5–8 right-aligned. The header row uses
        // the same indexes, so header text lines up with the cells below.
        if (i is 0 or 4) return TextAlignment.Center;
        return i < 5 ? TextAlignment.Left : TextAlignment.Right;
    }
}
