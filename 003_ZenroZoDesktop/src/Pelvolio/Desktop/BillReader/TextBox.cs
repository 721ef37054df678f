namespace Pelvolio.Desktop.BillReader;

/// <summary>One recognized word with its rectangle in source-image pixels.</summary>
public sealed record TextBox(string Text, double X, double Y, double W, double H);
