/*
 * Builds a printable WPF FlowDocument for a bill from a JSON invoice and an optional batch lookup
 * keyed by variant id. Build sizes the page, padding and font from the Paper, then hands the body
 * to Roll for thermal rolls or to MedicalInvoice.Fill for sheet designs. Roll writes blocks from
 * top to bottom through local helpers that share a current target collection, a usable width and
 * an open two-column table, so the order of its open, close, pair, add and rule calls decides
 * which box each block lands in. Fit can then shrink a page to its content by repeated pagination.
 * Pages wraps an A5 document's paginator in Scaled so its A4-sized layout prints reduced.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ZenroZo.Desktop.Items;

namespace ZenroZo.Desktop.Bills;

/// <summary>
/// Printable bill / A4 quotation, built as a <see cref="FlowDocument"/> for a
/// thermal roll or a sheet of paper.
/// </summary>
public static class InvoiceDocument
{
    /// <summary>The designs a paper size can carry — (key, name).</summary>
    public static (string Key, string Name)[] DesignsFor(Paper paper) =>
        paper.Roll ? RollLooks
            : MedicalInvoice.Looks.Select(l => (l.Key, l.Name)).ToArray();

    private static readonly Brush Ink = Brushes.Black;

    /// <summary>
    /// Entry point. The returned document still has a roll's placeholder height, so roll callers
    /// can pass it to Fit and printers can pass it to Pages.
    /// </summary>
    public static FlowDocument Build(
        JsonNode inv, JsonObject? batches, Paper paper, string? design = null)
    {
        // An a5 paper is laid out on a 210 × 297 page and scaled down later in Pages. Rolls start
        // 2000 tall so that nothing splits before Fit runs. An infinite ColumnWidth keeps
        // FlowDocument from flowing text into several columns. NaN LineHeight leaves line spacing
        // automatic. Base font sizes are 11.5 for a4, 9.5 for a5, 10.5 for t80 and 9.0 for any
        // other key.
        FlowDocument doc = new()
        {
            PageWidth = paper.Key == "a5" ? InvoiceRules.Dip(210) : InvoiceRules.Dip(paper.WidthMm),
            PageHeight = paper.Roll ? InvoiceRules.Dip(2000)
                : paper.Key == "a5" ? InvoiceRules.Dip(297) : InvoiceRules.Dip(paper.HeightMm),
            PagePadding = new Thickness(InvoiceRules.Dip(paper.MarginMm)),
            ColumnWidth = double.PositiveInfinity,
            Foreground = Ink,
            FontFamily = System.Windows.Application.Current?.TryFindResource("FontSans") as FontFamily
                ?? new FontFamily("Segoe UI"),
            FontSize = paper.Key == "a4" ? 11.5 : paper.Key == "a5" ? 9.5
                : paper.Key == "t80" ? 10.5 : 9.0,
            LineHeight = double.NaN,
            TextAlignment = TextAlignment.Left,
        };
        if (paper.Roll)
        {
            // A null or unknown design falls back to the first roll look, which is bands. Only the
            // t58 key counts as narrow.
            Roll(doc, inv, batches, narrow: paper.Key == "t58",
                design: RollLooks.Any(l => l.Key == design) ? design! : RollLooks[0].Key);
        }
        else
        {
            MedicalInvoice.Fill(doc, inv, batches, MedicalInvoice.LookOf(design));
        }
        return doc;
    }

    public static FlowDocument Fit(FlowDocument doc)
    {
        // The paginator is taken once, and OnePage reuses it for every trial height.
        var pager = ((IDocumentPaginatorSource)doc).DocumentPaginator;
        bool OnePage(double height)
        {
            doc.PageHeight = height;
            pager.ComputePageCount();
            // IsPageCountValid is checked as well, so a count that is still incomplete is never
            // accepted as one page.
            return pager.PageCount <= 1 && pager.IsPageCountValid;
        }
        // Binary-search the smallest page height that still keeps everything
        // on one page, then leave a little slack below it.
        double lo = InvoiceRules.Dip(40), hi = InvoiceRules.Dip(2000);
        // hi is always a height treated as fitting and lo one that does not. Each pass halves the
        // gap, so a gap of Dip(2000) − Dip(40) falls under Dip(1) in about eleven passes when Dip
        // scales linearly. If even the full height overflows, hi stays at its start value.
        while (hi - lo > InvoiceRules.Dip(1))
        {
            var mid = (lo + hi) / 2;
            if (OnePage(mid)) hi = mid; else lo = mid;
        }
        // Dip(3) of slack is added above the smallest fitting height found.
        doc.PageHeight = hi + InvoiceRules.Dip(3);
        // The paginator's own PageSize is set to the final page, so later printing uses the fitted
        // height and not the size from the last trial.
        pager.PageSize = new Size(doc.PageWidth, doc.PageHeight);
        return doc;
    }

    /// <summary>The designs a roll can carry — Bold Bands, Classic Dashed,
    /// Boxed and Compact. All draw from one printable width.</summary>
    public static readonly (string Key, string Name)[] RollLooks =
    {
        ("bands", "Bold Bands"),
        ("dashed", "Classic Dashed"),
        ("boxed", "Boxed"),
        ("compact", "Compact"),
    };

    /// <summary>One roll layout, four styles. <paramref name="design"/> is
    /// <c>bands</c> (black title and total bands), <c>dashed</c> (every
    /// divider dotted), <c>boxed</c> (shop, bill details and totals in
    /// ruled boxes) or <c>compact</c> (dotted, one line per item, smaller
    /// type and fewer extras).</summary>
    private static void Roll(FlowDocument doc, JsonNode inv, JsonObject? batches,
        bool narrow, string design)
    {
        // compact also sets dashed, so every divider it draws is dotted, and so is every test on
        // dashed further down.
        bool boxed = design == "boxed";
        bool dashed = design is "dashed" or "compact";
        bool compact = design == "compact";

        if (compact) doc.FontSize -= 1;
        // room is the width left inside the page padding, less one more unit.
        double room = doc.PageWidth - doc.PagePadding.Left - doc.PagePadding.Right - 1;
        double head = narrow ? 8.5 : 9.5;

        // One moving target per section: plain blocks go straight into
        // doc.Blocks, a box's rows go into the inner Section instead.
        BlockCollection into = doc.Blocks;
        double inner = room;
        // pairs is the two-column table that pair is filling. Every other helper sets it back to
        // null, so the next pair starts a new table below whatever was added.
        Table? pairs = null;
        Section? box = null;

        static Paragraph center(params Inline[] i)
        {
            var p = P(i);
            p.TextAlignment = TextAlignment.Center;
            return p;
        }

        // Creates a table on first use, split 36/64 of the current inner width. For inner 200 that
        // gives columns of 72 and 128. The label is left-aligned, the value right-aligned, and
        // both have zero padding.
        void pair(string label, string value, bool bold = false, double? size = null)
        {
            if (pairs is null)
            {
                pairs = Px(inner * 0.36, inner * 0.64);
                into.Add(pairs);
            }
            Add(pairs, Cell(P(R(label, bold, size)), pad: new Thickness(0)),
                Cell(P(R(value, bold, size)), TextAlignment.Right, new Thickness(0)));
        }

        // Dotted when the caller asks or when the design is dashed, so under dashed or compact
        // even dash: false gives a dotted line.
        void rule(bool dash = false)
        {
            pairs = null;
            into.Add(Line(dash || dashed));
        }

        void add(Paragraph p)
        {
            pairs = null;
            into.Add(p);
        }

        // Does nothing unless the design is boxed, so in the other designs the section's blocks go
        // straight into the document.
        void open()
        {
            if (!boxed) return;
            box = new Section
            {
                BorderBrush = Brushes.Black,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(5, 3, 5, 3),
                Margin = new Thickness(0, 5, 0, 0),
            };
            doc.Blocks.Add(box);
            into = box.Blocks;
            // 12 is the section's horizontal padding of 5 + 5 plus its 1 + 1 border. Tables inside
            // the box are sized to fit within it.
            inner = room - 12;
            pairs = null;
        }

        // Always sends output back to the document at full width, even when open did nothing.
        void close()
        {
            into = doc.Blocks;
            inner = room;
            pairs = null;
            box = null;
        }

        var shop = inv["shop"];
        bool tax = InvoiceRules.ShowsGst(S(inv["docType"]));

        // ── shop lockup — logo, then business lines ──
        open();
        {
            if (!compact)
            {
                var logo = MedicalInvoice.Mark(narrow ? 26 : 34, Brushes.Black);
                logo.HorizontalAlignment = HorizontalAlignment.Center;
                into.Add(new BlockUIContainer(logo) { Margin = new Thickness(0, 0, 0, 2) });
            }
            // legalName wins when it is non-empty; otherwise the shop name is used. The name is
            // the largest text in the lockup.
            add(center(R((S(shop["legalName"])) is { Length: > 0 } ln ? ln : S(shop["name"]),
                true, size: compact ? (narrow ? 11 : 13) : (narrow ? 13 : 16.5))));
            if (!compact) add(center(R("CHEMIST & DRUGGIST", size: head)));
            if (!compact) if (S(shop["address"]) is { Length: > 0 } a1) add(center(R(a1)));
            if (S(shop["phone"]) is { Length: > 0 } ph) add(center(R("Ph: " + ph)));
            if (S(shop["gstin"]) is { Length: > 0 } gst)
                add(center(R("GSTIN: " + gst, bold: true)));
            // A null licence line is skipped.
            if (InvoiceRules.DrugLicence(shop) is { } lic) add(center(R(lic)));
        }
        close();

        // ── document title band ──
        string title = InvoiceRules.DocTitle(S(inv["docType"])).ToUpperInvariant();
        // bands draws the title as white text on a black band. dashed puts it between two rules.
        // boxed and compact show it plain with a top margin.
        if (design == "bands")
        {
            var band = center(R(title, true, narrow ? 10 : 11.5));
            band.Background = Brushes.Black;
            band.Foreground = Brushes.White;
            band.Padding = new Thickness(0, 3, 0, 3);
            band.Margin = new Thickness(0, 5, 0, 4);
            add(band);
        }
        else if (design == "dashed")
        {
            rule(dash: false);
            add(center(R(title, true)));
            rule(dash: false);
        }
        else
        {
            var plain = center(R(title, true));
            plain.Margin = new Thickness(0, 5, 0, 0);
            add(plain);
        }

        // ── receipt meta rows ──
        open();
        {
            pair("Bill No.", S(inv["invoiceNo"]), bold: true);
            pair("Date", InvoiceRules.Dmy(S(inv["invoiceDate"]))
                + " " + InvoiceRules.TimeIst((string?)inv["createdAt"]));
            pair("Customer",
                S(inv["partySnapshot"]?["name"]) is { Length: > 0 } pn ? pn : "Walk-in Customer");
            if (S(inv["partySnapshot"]?["phone"]) is { Length: > 0 } pp) pair("Mobile", pp);
            // Each payment's mode goes through PayWord, and the results are joined with " + ". No
            // payments gives an empty string, which is shown as "Not paid".
            string payMode = string.Join(" + ",
                (inv["payments"]?.AsArray() ?? new JsonArray()).Select(p =>
                    InvoiceRules.PayWord((string?)p!["mode"])));
            pair("Payment", payMode.Length > 0 ? payMode : "Not paid");
            // Adding a paragraph ends the current pairs table, so the rows after it would start a
            // new table.
            if (S(inv["notes"]) is { Length: > 0 } note) add(P(R(note)));
            if (S(inv["priceTier"]) == "wholesale") add(P(R("Wholesale", bold: true)));
        }
        close();

        // The rules around the column header also end the meta table, so the header and the item
        // rows share their own table.
        rule();
        pair(compact ? "Item" : "Item · Qty × Rate", "Amount", bold: true);
        rule();

        // ── items — cased (not ALL-CAPS): batch/expiry/MRP sits on its own
        //    small line beneath the name — ALL-CAPS reads as SHOUTING on a
        //    customer bill ──
        var lines = inv["lines"]?.AsArray() ?? new JsonArray();
        foreach (var l in lines)
        {
            // Batch and expiry come from the batches object by the line's variantId. A missing
            // entry gives an empty batch.
            var (bat, exp) = BatchOf(batches, l!);
            string[] sub = { bat.Length > 0 ? "B: " + bat : "", exp.Length > 0 ? "Exp: " + exp : "",
                InvoiceRules.LineMrp(l) is { } mr ? "MRP " + InvoiceRules.Amount(mr) : "" };
            // Empty parts are dropped, so a line with no batch data adds no sub-line.
            var bits = sub.Where(x => x.Length > 0).ToList();
            if (compact)
            {
                // Compact: the item is one line, batch and expiry a small
                // second line beneath it.
                pair(
                    $"{S(l!["item"]?["label"])} ×{InvoiceRules.QtyShort((string?)l["qty"])} {InvoiceRules.UnitWord(S(l["unit"]))}",
                    InvoiceRules.Amount(M(l["lineTotalPaise"])));
                // pair builds tables at 36/64, and the compact layout widens the item column to
                // 70/30. Repeated pair calls reuse the same table, so each item sets the same
                // widths again.
                pairs!.Columns[0].Width = new GridLength(inner * 0.7);
                pairs.Columns[1].Width = new GridLength(inner * 0.3);
                var rows = pairs.RowGroups[0].Rows;
                // Bolds the amount cell of the row that pair has just appended.
                rows[rows.Count - 1].Cells[1].FontWeight = FontWeights.Bold;
                if (bits.Count > 0)
                    add(P(R(string.Join(" · ", bits.Take(2)), false, head)));
                continue;
            }
            add(P(R(S(l!["item"]?["label"]), true)));
            if ((string?)batches?[S(l["variantId"])]?["salt"] is { Length: > 0 } salt)
                add(P(R(salt, size: head)));
            // The discount is read as basis points: 1250 becomes " -12.5%" and 0 adds nothing.
            long lineDisc = M(l["discountBp"]);
            string discNote = lineDisc > 0 ? $" -{(decimal)lineDisc / 100:0.##}%" : "";
            pair($"{InvoiceRules.QtyShort((string?)l["qty"])} "
                 + $"{InvoiceRules.UnitWord(S(l["unit"]))} × "
                 + $"{InvoiceRules.Amount(M(l["ratePaise"]))}{discNote}",
                 InvoiceRules.Amount(M(l["lineTotalPaise"])));
            var itemRow = pairs!.RowGroups[0].Rows;
            itemRow[itemRow.Count - 1].Cells[1].FontWeight = FontWeights.Bold;
            if (bits.Count > 0)
                add(P(R(string.Join(" · ", bits), size: head)));
        }

        rule();
        // Each line adds MRP × qty, rounded away from zero, or its line total when it has no MRP.
        // An MRP of 1050 with qty "2.5" adds 2625. A blank qty counts as 0.
        long mrpTotal = 0;
        foreach (var l in inv["lines"]?.AsArray() ?? new JsonArray())
        {
            long? mrp = InvoiceRules.LineMrp(l);
            mrpTotal += mrp is { } m
                ? (long)Math.Round((decimal)m * decimal.Parse(S(l!["qty"]) is { Length: > 0 } q ? q : "0", CultureInfo.InvariantCulture),
                    MidpointRounding.AwayFromZero)
                : M(l!["lineTotalPaise"]);
        }

        // ── totals ──
        open();
        {
            // Compact omits the item count, the MRP total and the taxable amount.
            if (!compact)
                pair("Items", (inv["lines"]?.AsArray().Count ?? 0).ToString(
                    CultureInfo.InvariantCulture));
            if (!compact) pair("Total MRP", InvoiceRules.Amount(mrpTotal));
            pair("Sub Total", InvoiceRules.Amount(M(inv["grossPaise"])));
            // A discount row appears only when the discount is positive. The round-off row below
            // appears for any nonzero value, positive or negative.
            if (M(inv["discountPaise"]) > 0)
                pair("Discount", "- " + InvoiceRules.Amount(M(inv["discountPaise"])));
            if (tax && !compact) pair("Taxable", InvoiceRules.Amount(M(inv["taxablePaise"])));
            // CGST and SGST are shown as one summed row, and only on document types where ShowsGst
            // is true.
            if (tax && M(inv["cgstPaise"]) + M(inv["sgstPaise"]) > 0)
                pair("CGST + SGST", InvoiceRules.Amount(M(inv["cgstPaise"]) + M(inv["sgstPaise"])));
            if (tax && M(inv["igstPaise"]) > 0) pair("IGST", InvoiceRules.Amount(M(inv["igstPaise"])));
            if (M(inv["roundOffPaise"]) != 0) pair("Round off", InvoiceRules.Amount(M(inv["roundOffPaise"])));
        }
        close();

        double totalSize = narrow ? 11.5 : 13.5;
        string rupees = MedicineRules.Rupees(M(inv["totalPaise"]));
        // boxed shows the total centred in its own section with a thicker border. The other
        // designs use a half-and-half table.
        if (boxed)
        {
            var grand = new Section { BorderBrush = Brushes.Black, BorderThickness = new Thickness(2),
                Padding = new Thickness(0, 3, 0, 3), Margin = new Thickness(0, 5, 0, 3) };
            grand.Blocks.Add(center(R("GRAND TOTAL", true, size: head)));
            grand.Blocks.Add(center(R(rupees, true, size: narrow ? 15 : 19)));
            pairs = null;
            doc.Blocks.Add(grand);
        }
        else
        {
            var grand = Px(room * 0.5, room * 0.5);
            grand.Margin = new Thickness(0, 5, 0, 3);
            // Under bands both cells are white on black with no border. Otherwise both carry
            // 3-thick top and bottom rules.
            var label = new TableCell(P(R(compact ? "TOTAL" : "GRAND TOTAL", true, size: totalSize)))
            {
                Background = design == "bands" ? Brushes.Black : null,
                Foreground = design == "bands" ? Brushes.White : Brushes.Black,
                Padding = new Thickness(design == "bands" ? 5 : 0, 3, 0, 3),
                BorderBrush = Brushes.Black,
                BorderThickness = design == "bands" ? new Thickness(0) : new Thickness(0, 3, 0, 3),
            };
            // Value shares the 50-% value column, aligned hard Right into
            // that half.
            var amount = P(R(rupees, true, size: totalSize));
            amount.TextAlignment = TextAlignment.Right;
            var figure = new TableCell(amount)
            {
                Background = design == "bands" ? Brushes.Black : null,
                Foreground = design == "bands" ? Brushes.White : Brushes.Black,
                Padding = new Thickness(0, 3, design == "bands" ? 5 : 0, 3),
                BorderBrush = Brushes.Black,
                BorderThickness = design == "bands" ? new Thickness(0) : new Thickness(0, 3, 0, 3),
            };
            Add(grand, label, figure);
            // The grand-total table is added directly, so pairs is cleared to stop the next pair
            // from writing into it.
            pairs = null;
            doc.Blocks.Add(grand);
        }

        // pairs is null here, so the paid rows start a new table in the document after the grand
        // total.
        if (!compact) foreach (var py in inv["payments"]?.AsArray() ?? new JsonArray())
            pair("Paid (" + InvoiceRules.PayWord((string?)py!["mode"]) + ")",
                InvoiceRules.Amount(M(py["amountPaise"])));
        // The amount in words is left out on 58-mm rolls and in the compact design.
        if (!narrow && !compact)
        {
            var words = P(R(InvoiceRules.AmountInWords(M(inv["totalPaise"]))));
            words.FontStyle = FontStyles.Italic;
            add(words);
        }

        // The MRP saving gets its own box unless the design is dashed.
        long saved = InvoiceRules.YouSave(inv);
        if (saved > 0)
        {
            var save = center(R("You saved " + MedicineRules.Rupees(saved) + " on MRP", true));
            // dashed is also true for compact, so neither of those designs draws a border round
            // the saving.
            if (!dashed)
            {
                save.BorderBrush = Brushes.Black;
                save.BorderThickness = new Thickness(1);
                save.Padding = new Thickness(0, 2, 0, 2);
            }
            save.Margin = new Thickness(0, 5, 0, 0);
            add(save);
        }

        // ── UPI QR — its own payment destination, outside any box ──
        if (!compact) if (S(shop["upiId"]) is { Length: > 0 } upi)
        {
            // The QR image is 72 units square on narrow rolls and 96 otherwise. The UPI link
            // carries the shop name, the bill total and the bill number.
            double qrPx = narrow ? 72 : 96;
            var img = new Image
            {
                Source = MedicalInvoice.Qr(MedicalInvoice.UpiLink(upi,
                    S(shop["name"]), M(inv["totalPaise"]), S(inv["invoiceNo"]))),
                Width = qrPx, Height = qrPx,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 2),
            };
            // The image is added without add, so pairs is cleared by hand.
            pairs = null;
            doc.Blocks.Add(new BlockUIContainer(img) { Margin = new Thickness(0) });
            add(center(R("Scan to pay · " + upi, true)));
        }

        // ── terms & footer ──
        rule(dash: true);
        if (!compact)
        {
            // Shop terms are split on newlines, trimmed and stripped of blank lines. If none are
            // set, MedicalInvoice.Terms is used. At most two lines are printed.
            string tm = S(shop["terms"]).Trim();
            var terms = tm.Length > 0
                ? tm.Split('\n').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray()
                : MedicalInvoice.Terms;
            foreach (var t in terms.Take(2))
                add(center(R(t, size: head)));
        }
        // A blank shop footer falls back to the built-in thank-you line.
        var footer = center(R(S(shop["footer"]).Trim() is { Length: > 0 } ft ? ft
            : "Thank you! Get well soon.", true));
        footer.Margin = new Thickness(0, 4, 0, 0);
        add(footer);
    }

    /// <summary>
    /// Sets the paginator's page to the document's page. For a5 the 210-wide layout is scaled by
    /// WidthMm / 210, so a paper with WidthMm 148 prints at about 0.705 size on its own page.
    /// </summary>
    public static DocumentPaginator Pages(FlowDocument doc, Paper paper)
    {
        var pager = ((IDocumentPaginatorSource)doc).DocumentPaginator;
        pager.PageSize = new Size(doc.PageWidth, doc.PageHeight);
        return paper.Key == "a5"
            ? new Scaled(pager, paper.WidthMm / 210d,
                new Size(InvoiceRules.Dip(paper.WidthMm), InvoiceRules.Dip(paper.HeightMm)))
            : pager;
    }

    /// <summary>
    /// A null size leaves the run at the paragraph's or document's font size.
    /// </summary>
    private static Run R(string text, bool bold = false, double? size = null)
    {
        var run = new Run(text)
        {
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        };
        if (size is { } s) run.FontSize = s;
        return run;
    }

    private static Paragraph P(params Inline[] inlines)
    {
        // The margin is set to zero so that stacked paragraphs don't pick up FlowDocument's
        // default paragraph spacing.
        var p = new Paragraph { Margin = new Thickness(0) };
        foreach (var i in inlines) p.Inlines.Add(i);
        return p;
    }

    /// <summary>
    /// A divider is an empty paragraph with only a top border. FontSize 2 keeps its line short, and
    /// dotted dividers get a thinner 0.8 border.
    /// </summary>
    private static Paragraph Line(bool dashed) => new()
    {
        Margin = new Thickness(0, 3, 0, 3),
        FontSize = 2,
        BorderBrush = Ink,
        BorderThickness = new Thickness(0, dashed ? 0.8 : 1, 0, 0),
    };

    /// <summary>
    /// Positive values become star widths and zero or negative values become Auto. The single row
    /// group is where Add puts its rows.
    /// </summary>
    private static Table Grid(params double[] stars)
    {
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0) };
        foreach (var s in stars)
            t.Columns.Add(new TableColumn
            { Width = s > 0 ? new GridLength(s, GridUnitType.Star) : GridLength.Auto });
        t.RowGroups.Add(new TableRowGroup());
        return t;
    }

    private static TableCell Cell(Block b, TextAlignment align = TextAlignment.Left,
        Thickness? pad = null, Thickness? border = null)
    {
        // The alignment is set on the passed block itself before it is wrapped in a cell.
        b.TextAlignment = align;
        return new TableCell(b)
        {
            Padding = pad ?? new Thickness(2, 1, 2, 1),
            BorderBrush = Ink,
            BorderThickness = border ?? new Thickness(0),
        };
    }

    /// <summary>
    /// Rows always go into the first row group that Grid or Px created.
    /// </summary>
    private static void Add(Table t, params TableCell[] cells)
    {
        var r = new TableRow();
        foreach (var c in cells) r.Cells.Add(c);
        t.RowGroups[0].Rows.Add(r);
    }

    /// <summary>
    /// A missing node reads as an empty string, so callers can test Length and never null.
    /// </summary>
    private static string S(JsonNode? n) => (string?)n ?? "";
    /// <summary>
    /// A missing node counts as zero paise.
    /// </summary>
    private static long M(JsonNode? n) => n is null ? 0 : Js.Whole(n);

    private static (string Batch, string Expiry) BatchOf(JsonObject? batches, JsonNode line)
    {
        var b = batches?[S(line["variantId"])];
        // A batch without batchNo gives an empty batch string. The expiry is passed to ExpShort
        // even when it is null.
        return ((string?)b?["batchNo"] ?? "", InvoiceRules.ExpShort((string?)b?["expiry"]));
    }

    /// <summary>
    /// Columns get fixed widths, not star widths, so callers size them from room or inner.
    /// </summary>
    private static Table Px(params double[] widths)
    {
        var t = new Table { CellSpacing = 0, Margin = new Thickness(0) };
        foreach (var w in widths) t.Columns.Add(new TableColumn { Width = new GridLength(w) });
        t.RowGroups.Add(new TableRowGroup());
        return t;
    }

    /// <summary>
    /// Wraps a paginator so that each page it returns is scaled and reported at a fixed size.
    /// </summary>
    private sealed class Scaled : DocumentPaginator
    {
        private readonly DocumentPaginator inner;
        private readonly double scale;
        private readonly Size size;
        public Scaled(DocumentPaginator inner, double scale, Size size) { this.inner = inner; this.scale = scale; this.size = size; }

        public override DocumentPage GetPage(int pageNumber)
        {
            var page = inner.GetPage(pageNumber);
            // A Visual can have only one parent, so a page visual still held by an earlier wrapper
            // is detached before it is wrapped again.
            if (VisualTreeHelper.GetParent(page.Visual) is ContainerVisual old) old.Children.Remove(page.Visual);
            var v = new ContainerVisual
            {
                Transform = new ScaleTransform(scale, scale)
            };
            v.Children.Add(page.Visual);
            // The page, bleed box and content box all report the target size, not the inner page's
            // size.
            return new DocumentPage(v, size, new Rect(size), new Rect(size));
        }
        public override bool IsPageCountValid => inner.IsPageCountValid;
        public override int PageCount => inner.PageCount;
        /// <summary>
        /// The setter ignores assignments, so the size given at construction always stays in force.
        /// </summary>
        public override Size PageSize { get => size; set { } }
        public override IDocumentPaginatorSource Source => inner.Source;
        public override void ComputePageCount() => inner.ComputePageCount();
    }
}
