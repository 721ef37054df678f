namespace Pelvolio.Desktop.Rules;

/// <summary>
/// A priced bill's party snapshot: name / phone / GSTIN / state / address. Every GSTIN on a
/// PelvoLio bill is optional.
/// </summary>
public sealed record PricedPartySnapshot(
    string Name,
    string? Phone,
    string? Gstin,
    string? StateCode,
    string? Address);

/// <summary>
/// One item's printable details for the bill snapshot.
/// </summary>
public sealed record PricedItem(
    string? Name,
    string? Label,
    string? Sku,
    string? Barcode,
    string? HsnCode,
    long? MrpPaise,
    string? Details);
