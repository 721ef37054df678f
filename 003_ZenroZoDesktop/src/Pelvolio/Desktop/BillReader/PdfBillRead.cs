namespace Pelvolio.Desktop.BillReader;

/// <summary>What a bill PDF gave: its lines, its head, and whether any page had to be recognized.</summary>
public sealed record PdfBillRead(List<BillLine> Lines, BillHead Head, bool Scanned);
