using System;

namespace ZenroZo.Desktop.Purchase;

public sealed class PurLine
{
    /// <summary>
    /// Each line gets a new GUID string as its key unless an initializer supplies one, so two lines
    /// built separately never share a default key.
    /// </summary>
    public string Key { get; init; } = Guid.NewGuid().ToString();
    public required string VariantId { get; init; }
    public required string Label { get; init; }
    public required string Unit { get; init; }
    public string? AltUnit { get; init; }
    public int? AltFactor { get; init; }
    public bool ByStrip { get; set; }
    public bool IsNew { get; init; }
    public string? Barcode { get; init; }
    /// <summary>
    /// The quantity, price and batch fields are kept as raw strings with no parsing or checking
    /// here; the quantity starts as "1" and the others start empty.
    /// </summary>
    public string Qty { get; set; } = "1";
    public string Free { get; set; } = "";
    public string Rate { get; set; } = "";
    public string Disc { get; set; } = "";
    public int Gst { get; set; } = 5;
    public string Batch { get; set; } = "";
    public string Expiry { get; set; } = "";
    public string Mrp { get; set; } = "";
    public string? Made { get; set; }
}
