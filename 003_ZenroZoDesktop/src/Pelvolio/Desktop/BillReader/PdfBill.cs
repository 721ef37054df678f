using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Pelvolio.Desktop.BillReader;

// Reads a bill PDF from start to end. Pages with digital glyphs are parsed as text. A scanned page
// is rendered to an image and read by the recognizer instead. Either way, the boxes that come out
// go to the same parser.
public static class PdfBill
{
    // `ocr` creates the recognizer when a scan needs one. Nothing would use a recognizer if no
    // scanned page came along, so it is only created once a scanned page has been found that has
    // no text layer to parse.
    public static async Task<PdfBillRead> Read(byte[] pdf, Func<PaddleOcr>? ocr = null)
    {
        var pages = PdfText.Read(pdf);
        var boxes = new List<IReadOnlyList<TextBox>>();

        var scanned = false;
        PaddleOcr? reader = null;

        try
        {
            foreach (var page in pages)
            {
                if (!page.Scanned)
                {
                    boxes.Add(page.Boxes);
                    continue;
                }

                scanned = true;
                var picture = await Draw(pdf, page);
                // Only one recognizer is created per read, and only once the first scanned page
                // turns up. Later scanned pages reuse it, and a PDF with no scanned pages never
                // builds one.
                reader ??= (ocr ?? (() => new PaddleOcr()))();
                boxes.Add(reader.Page(picture));
            }
        }
        finally
        {
            // The recognizer is disposed here even if drawing or recognizing a page throws.
            // Parsing happens after this block, so the recognizer is not held while the bill is
            // parsed.
            reader?.Dispose();
        }

        var (lines, head) = ReadBill.Of(boxes);

        return new PdfBillRead(lines, head, scanned);
    }

    public static async Task<Picture> Draw(byte[] pdf, PdfPageText page)
    {
        using var stream = new InMemoryRandomAccessStream();

        using (var writer = new DataWriter(stream))
        {
            writer.WriteBytes(pdf);

            await writer.StoreAsync();
            await writer.FlushAsync();

            // Detach before the writer is disposed. Disposing a DataWriter also closes the stream
            // it wraps, which would leave nothing for LoadFromStreamAsync to read.
            writer.DetachStream();
        }

        // StoreAsync leaves the position at the end of the stream. Without this seek the document
        // would be loaded from the end.
        stream.Seek(0);

        var document = await PdfDocument.LoadFromStreamAsync(stream);
        // Page numbers start at 1 and GetPage counts from 0, so page 3 is index 2.
        using var visual = document.GetPage((uint)(page.Number - 1));

        using var image = new InMemoryRandomAccessStream();

        await visual.RenderToStreamAsync(image, new PdfPageRenderOptions
        {
            DestinationWidth = (uint)Math.Round(page.Width),
            DestinationHeight = (uint)Math.Round(page.Height),
            BackgroundColor = Windows.UI.Color.FromArgb(255, 255, 255, 255),
        });

        // The render leaves the position at the end of the image, so it must be rewound before the
        // copy.
        image.Seek(0);

        using var source = image.AsStreamForRead();
        var buffer = new MemoryStream();

        await source.CopyToAsync(buffer);

        buffer.Position = 0;

        return Picture.FromStream(buffer);
    }
}

// One page that has been read: its number, whether a recognizer read it, its boxes, its size and
// its rotation.
public sealed record PdfPageText(int Number, bool Scanned, List<TextBox> Boxes, double Width, double Height, int Rotation);
