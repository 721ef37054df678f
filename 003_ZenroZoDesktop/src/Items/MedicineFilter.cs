namespace ZenroZo.Desktop.Items;

/// <summary>
/// The Medicines tile's four filters, as the stack's URL carries them. A null part is "any".
/// </summary>
public sealed record MedicineFilter(
    string? Company = null, string? Rack = null, string? CategoryId = null, string? CategoryName = null, string? Salt = null)
{
    /// <summary>True if any filter is set.</summary>
    public bool Any => Company is not null || Rack is not null || CategoryId is not null || Salt is not null;

    /// <summary>The server's wire names, for the destination's filter.</summary>
    public (string Key, string? Value)[] Query => [("brand", Company), ("rack", Rack), ("categoryId", CategoryId), ("salt", Salt)];

    /// <summary>The filter's names, joined for the header.</summary>
    public string Words => string.Join(" · ", new[] { Company, Rack, CategoryName, Salt }.Where(x => !string.IsNullOrEmpty(x)));
}
