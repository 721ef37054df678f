namespace Pelvolio.Desktop.Rules;

/// <summary>
/// The pricing engine's input bill. The engine re-prices everything from scratch.
/// </summary>
public sealed record BillInput(
    string? PartyId,
    BillCustomer? Customer,
    string PriceTier,
    IReadOnlyList<BillLineInput> Lines,
    long BillDiscountPaise);
