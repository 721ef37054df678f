using System.Runtime.InteropServices;
using RapidOcrNet;
using SkiaSharp;

namespace Pelvolio.Desktop.BillReader;

// PaddleOCR's PP-OCR models through RapidOcrNet, which ships them and copies them beside the
// program. Loading them takes a few seconds, so one instance reads every page of a bill.
public sealed class PaddleOcr : IDisposable
{
    private readonly RapidOcr _ocr = new();

    public PaddleOcr()
    {
        var models = Path.Combine(AppContext.BaseDirectory, "models", "v5");
        _ocr.InitModels(Path.Combine(models, "ch_PP-OCRv5_mobile_det.onnx"),
            Path.Combine(models, "ch_PP-LCNet_x0_25_textline_ori_cls_mobile.onnx"),
            Path.Combine(models, "latin_PP-OCRv5_rec_mobile_infer.onnx"),
            Path.Combine(models, "ppocrv5_latin_dict.txt"), Environment.ProcessorCount);
    }

    // One box per line of text the detector found, in the picture's pixels.
    public IReadOnlyList<TextBox> Page(Picture picture)
    {
        using var bitmap = new SKBitmap(new SKImageInfo(picture.Width, picture.Height, SKColorType.Bgra8888, SKAlphaType.Opaque));
        Marshal.Copy(picture.Bgra, 0, bitmap.GetPixels(), picture.Bgra.Length);
        var read = _ocr.Detect(bitmap, RapidOcrOptions.Default);
        return read.TextBlocks.Where(b => b.Text.Trim().Length > 0).Select(b =>
        {
            double left = b.BoxPoints.Min(p => p.X), top = b.BoxPoints.Min(p => p.Y);
            return new TextBox(b.Text.Trim(), left, top, b.BoxPoints.Max(p => p.X) - left, b.BoxPoints.Max(p => p.Y) - top);
        }).ToList();
    }

    public void Dispose() => _ocr.Dispose();
}
