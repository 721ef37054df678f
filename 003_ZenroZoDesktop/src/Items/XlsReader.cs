namespace ZenroZo.Desktop.Items;

// Old Excel (.xls) workbooks, read into the rows ImportRules.ReadXlsx gives for .xlsx.
public static class XlsReader
{
    public static List<List<string>> Read(byte[] xls, string dateFormat) => throw new NotImplementedException();
}
