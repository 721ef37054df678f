/*
 * Covers the ways a supplier bill is read into lines and a head. A fixed set of text boxes goes
 * straight to ReadBill.Of, and the same bill drawn into a PDF is read by PdfBill. A PDF holding
 * only an image is marked Scanned, PaddleOcr reads a drawn picture, and XlsReader reads a stored
 * .xls file. The box test and the PDF test both end in Check, so the parser must reach the same
 * result from either source.
 */
using Pelvolio.Desktop.BillReader;
using SkiaSharp;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using ZenroZo.Desktop.Items;

namespace ZenroZo.Tests;

public class PurchaseTests
{
    private const string Gstin = "27AAPFU0939F1ZV";   // checksum agrees

    // A supplier's bill as a recognizer gives it: one box per run of text, top-left origin.
    private static readonly (string Text, double X, double Y)[] Bill =
    [
        ("TAX INVOICE", 250, 10), ("MEDPLUS DISTRIBUTORS", 20, 40), ("GSTIN: " + Gstin, 20, 60),
        ("Invoice No: INV-1042", 20, 90), ("Date: 16-05-2026", 300, 90),
        ("Sr", 20, 130), ("Description", 50, 130), ("Batch", 200, 130), ("Exp", 270, 130), ("Qty", 330, 130),
        ("Rate", 380, 130), ("GST%", 440, 130), ("Amount", 500, 130),
        ("1", 20, 150), ("Dolo 650 Tablet", 50, 150), ("DL2405", 200, 150), ("08/27", 270, 150), ("10", 330, 150),
        ("30.50", 380, 150), ("12", 440, 150), ("341.60", 500, 150),
        ("2", 20, 170), ("Pan 40", 50, 170), ("PN77", 200, 170), ("11/2026", 270, 170), ("5", 330, 170),
        ("52.00", 380, 170), ("5", 440, 170), ("273.00", 500, 170),
        ("Grand Total 614.60", 380, 200),
    ];

    /// <summary>
    /// Amounts are expected in paise (30.50 gives 3050, and the grand total 614.60 gives 61460) and
    /// GST in basis points (12 gives 1200). A two-digit year is widened, so "08/27" reads as
    /// "08/2027" while "11/2026" is kept. The header row and the total row must not turn into
    /// lines.
    /// </summary>
    private static void Check(List<BillLine> lines, BillHead head)
    {
        Assert.Equal(2, lines.Count);
        var (l, m) = (lines[0], lines[1]);
        Assert.Equal(("Dolo 650 Tablet", "DL2405", "08/2027", "10", 3050L, 1200L),
            (l.Name, l.Batch, l.Expiry, l.Qty, l.RatePaise, l.GstBp));
        Assert.Equal(("Pan 40", "PN77", "11/2026", "5", 5200L, 500L), (m.Name, m.Batch, m.Expiry, m.Qty, m.RatePaise, m.GstBp));
        Assert.Equal(("MEDPLUS DISTRIBUTORS", Gstin, "INV-1042", "16-05-2026", 61460L),
            (head.Supplier, head.Gstin, head.InvoiceNo, head.Date, head.TotalPaise));
    }

    [Fact]
    public void ReadBillParsesTheBoxesOfASupplierBill()
    {
        // Each box is given a width of 6 per character and a height of 12. The boxes go in as a
        // single page inside the outer list.
        var boxes = Bill.Select(b => new TextBox(b.Text, b.X, b.Y, b.Text.Length * 6, 12)).ToList();
        var (lines, head) = ReadBill.Of([boxes]);
        Check(lines, head);
    }

    // The same bill typed into a PDF: PdfText's runs and flipped Y reach the parser as the boxes above.
    [Fact]
    public async Task PdfBillReadsATextPdfWithoutTheRecognizer()
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        var page = builder.AddPage(PageSize.A4);
        // PDF coordinates rise from the bottom, so each Y is taken from 800 to put the text in the
        // same top-to-bottom order as the boxes.
        foreach (var (text, x, y) in Bill) page.AddText(text, 9, new PdfPoint(x, 800 - y), font);

        // The scan callback throws, so the test fails if PdfBill falls back to recognition on a
        // page that has text.
        var read = await PdfBill.Read(builder.Build(), () => throw new InvalidOperationException("no scan here"));

        Assert.False(read.Scanned);
        Check(read.Lines, read.Head);
    }

    [Fact]
    public void APageWithOnlyAnImageIsScanned()
    {
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");
        var builder = new PdfDocumentBuilder();
        // The image covers the whole A4 page (595 by 842), so the page has an image and no text.
        builder.AddPage(PageSize.A4).AddPng(png, new PdfRectangle(0, 0, 595, 842));

        var page = Assert.Single(PdfText.Read(builder.Build()));

        Assert.True(page.Scanned);
        Assert.Empty(page.Boxes);
    }

    // A photo of a bill line: the recognizer finds each run of text where it stands.
    [Fact]
    public void PaddleOcrReadsAPicture()
    {
        using var bitmap = new SKBitmap(new SKImageInfo(600, 120, SKColorType.Bgra8888, SKAlphaType.Opaque));
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            using var font = new SKFont(SKTypeface.Default, 26);
            using var ink = new SKPaint { Color = SKColors.Black };
            canvas.DrawText("Invoice No: INV-1042", 10, 50, font, ink);
            canvas.DrawText("Qty", 420, 50, font, ink);
        }
        using var ocr = new PaddleOcr();

        // Sorted by X, so the assertion does not depend on the order in which the recognizer
        // returns its boxes.
        var boxes = ocr.Page(new Picture(600, 120, bitmap.Bytes)).OrderBy(b => b.X).ToList();

        Assert.Equal(["Invoice No: INV-1042", "Qty"], boxes.Select(b => b.Text));
        // "Qty" was drawn at x 420 with its baseline at y 50 in a size 26 font, so the box's
        // top-left is looked for a little left of 420 and above the baseline.
        Assert.InRange(boxes[1].X, 400, 425);
        Assert.InRange(boxes[1].Y, 10, 35);
    }

    [Fact]
    public void XlsReaderReadsAnOldWorkbookIntoRows()
    {
        // "MM/yyyy" is passed as the format for date cells, and the expiry comes back as
        // "08/2027". An empty row stays an empty list, and a short row is not padded. Bytes that
        // are not a workbook throw InvalidDataException.
        var rows = XlsReader.Read(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Data", "bill.xls")), "MM/yyyy");

        Assert.Equal(["Item", "Batch", "Expiry", "Qty", "Rate"], rows[0]);
        Assert.Equal(["Dolo 650", "DL2405", "08/2027", "10", "30.5"], rows[1]);
        Assert.Empty(rows[2]);
        Assert.Equal(["Pan 40", "", "", "5"], rows[3]);
        Assert.Throws<InvalidDataException>(() => XlsReader.Read([1, 2, 3, 4, 5, 6, 7, 8], "MM/yyyy"));
    }
}
