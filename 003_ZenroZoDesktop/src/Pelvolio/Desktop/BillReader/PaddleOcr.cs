namespace Pelvolio.Desktop.BillReader;

// The recognizer for scanned pages and photos.
public sealed class PaddleOcr : IDisposable
{
    public PaddleOcr() { }

    public IReadOnlyList<TextBox> Page(Picture picture) => throw new NotImplementedException();

    public void Dispose() { }
}
