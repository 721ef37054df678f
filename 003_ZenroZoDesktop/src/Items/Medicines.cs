/*
 * Holds the editable data of one medicine entry as plain mutable properties: name and
 * classification fields, prices and stock settings stored as text, a list of batch lines, an
 * integer tax value and an active flag. Every string starts empty and the batch list starts empty,
 * so a new instance has no null property.
 */
namespace ZenroZo.Desktop.Items;

/// <summary>One batch line of a medicine.</summary>
public sealed class BatchRow
{
    public string BatchNo { get; set; } = "";
    public string Mfg { get; set; } = "";
    public string Expiry { get; set; } = "";
    public string Qty { get; set; } = "";
}

/// <summary>The editable fields of a medicine, with one or more batch lines.</summary>
public sealed class MedicineForm
{
    public string Name { get; set; } = "";
    public string Form { get; set; } = "";
    public string Company { get; set; } = "";
    public string Salt { get; set; } = "";
    public string Category { get; set; } = "";
    public string Hsn { get; set; } = "";
    public string Barcode { get; set; } = "";
    public string Schedule { get; set; } = "";
    /// <summary>
    /// Starts with no rows; callers add each batch line themselves.
    /// </summary>
    public List<BatchRow> Batches { get; set; } = [];
    public string Purchase { get; set; } = "";
    public string Mrp { get; set; } = "";
    public string Sale { get; set; } = "";
    public string Wholesale { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Strip { get; set; } = "";
    public string MinStock { get; set; } = "";
    public string Rack { get; set; } = "";
    /// <summary>
    /// The only numeric field besides the flag, so it is not typed as text like the prices.
    /// </summary>
    public int GstBp { get; set; } = 1200;
    public bool Active { get; set; } = true;
}
