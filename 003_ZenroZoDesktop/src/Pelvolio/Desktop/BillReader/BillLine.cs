namespace Pelvolio.Desktop.BillReader;

/// <summary>One item on an invoice bill.</summary>
public sealed class BillLine {
    public string Hsn { get; set; }
    public string Name { get; set; } = "";
    public string? Batch { get; set; }
    public string? Expiry { get; set; }
    /// <summary>
    /// Quantities and expiry stay as read text; null means the field was not found.
    /// </summary>
    public string? Qty { get; set; }
    public string? Free { get; set; }
    public string? Unit { get; set; }
    /// <summary>
    /// Money is held as whole paise in a long so totals add up without floating-point rounding.
    /// </summary>
    public long? RatePaise { get; set; }
    /// <summary>
    /// Rates are in basis points: 1200 means 12%.
    /// </summary>
    public long? DiscountBp { get; set; }
    public long? GstBp { get; set; }
    public long? MrpPaise { get; set; }
    public long? AmountPaise { get; set; }
}

/// <summary>The invoice header on pharma bills: who billed, what the tax summary adds up to.</summary>
public sealed class BillHead {
    public string? Supplier { get; set; }
    public string? Gstin { get; set; }
    public string? Address { get; set; }
    public string? InvoiceNo { get; set; }
    public string? Date { get; set; }
    /// <summary>
    /// Null means the total was not read, which differs from a total of zero.
    /// </summary>
    public long? TaxablePaise { get; set; }
    public long? CgstPaise { get; set; }
    public long? SgstPaise { get; set; }
    public long? IgstPaise { get; set; }
    public long? TotalPaise { get; set; }
}
