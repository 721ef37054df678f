using UglyToad.PdfPig;

namespace Pelvolio.Desktop.BillReader;

// The text layer of each page of a PDF, as the boxes a recognizer would give: one box per run of
// words on a line, origin top-left, in the pixels PdfBill.Draw renders the page at.
public static class PdfText
{
    // Points to pixels: 144 dpi puts an A4 page near the 1600 pixels photos are read at.
    private const double Scale = 2;

    public static IEnumerable<PdfPageText> Read(byte[] pdf)
    {
        using var document = PdfDocument.Open(pdf);
        // Read whole before the document closes; PdfBill walks the pages after this returns.
        return document.GetPages().Select(Page).ToList();
    }

    private static PdfPageText Page(UglyToad.PdfPig.Content.Page page)
    {
        // A page with no glyphs but spaces has no text layer: it is a scan to recognize.
        var scanned = !page.Letters.Any(l => !string.IsNullOrWhiteSpace(l.Value));
        var runs = new List<(double Left, double Bottom, double Right, double Top, double Size, string Text)>();
        foreach (var w in page.GetWords().Where(w => w.Text.Trim().Length > 0).OrderBy(w => w.BoundingBox.Left))
        {
            var b = w.BoundingBox;
            var size = w.Letters.Max(l => l.PointSize);
            // Words a space apart join one run, as a recognizer reads "Invoice No: 12"; a wider
            // gap, like the one between two table columns, starts another.
            var at = runs.FindLastIndex(r => Math.Abs(r.Bottom - b.Bottom) < r.Size * 0.3
                && b.Left - r.Right > -r.Size * 0.1 && b.Left - r.Right < r.Size * 0.7);
            if (at < 0) { runs.Add((b.Left, b.Bottom, b.Right, b.Top, size, w.Text)); continue; }
            var r = runs[at];
            runs[at] = (r.Left, Math.Min(r.Bottom, b.Bottom), b.Right, Math.Max(r.Top, b.Top), r.Size, r.Text + " " + w.Text);
        }
        // PDF points grow up from the bottom-left corner; the boxes grow down from the top-left.
        var boxes = runs.Select(r => new TextBox(r.Text, r.Left * Scale, (page.Height - r.Top) * Scale,
            (r.Right - r.Left) * Scale, (r.Top - r.Bottom) * Scale)).ToList();
        return new PdfPageText(page.Number, scanned, boxes, page.Width * Scale, page.Height * Scale, page.Rotation.Value);
    }
}
