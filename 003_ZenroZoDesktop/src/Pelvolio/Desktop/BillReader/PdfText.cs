namespace Pelvolio.Desktop.BillReader;

// The text layer of each page of a PDF, as boxes with a top-left origin.
public static class PdfText
{
    public static IEnumerable<PdfPageText> Read(byte[] pdf) => throw new NotImplementedException();
}
