using System.Globalization;
using System.Text;
using ExcelDataReader;

namespace ZenroZo.Desktop.Items;

// Old Excel (.xls) workbooks, read into the rows ImportRules.ReadXlsx gives for .xlsx: the first
// sheet, every cell as text, dates in the given format.
public static class XlsReader
{
    public static List<List<string>> Read(byte[] xls, string dateFormat)
    {
        // .xls keeps its strings in the workbook's Windows code page.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        try
        {
            using var reader = ExcelReaderFactory.CreateBinaryReader(new MemoryStream(xls));
            var rows = new List<List<string>>();
            while (reader.Read())
            {
                var cells = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i) switch
                {
                    DateTime d => d.ToString(dateFormat, CultureInfo.InvariantCulture),
                    double n => n.ToString(CultureInfo.InvariantCulture),
                    bool b => b ? "1" : "0",
                    var v => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
                }).ToList();
                // A row ends at its last filled cell, as in .xlsx, where blank cells aren't written.
                while (cells.Count > 0 && cells[^1].Length == 0) cells.RemoveAt(cells.Count - 1);
                rows.Add(cells);
            }
            return rows;
        }
        // A damaged workbook is an unreadable file, as a damaged .xlsx is.
        catch (ExcelDataReader.Exceptions.ExcelReaderException e) { throw new InvalidDataException(e.Message, e); }
    }
}
