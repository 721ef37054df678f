namespace Pelvolio.Desktop.Rules;

/// <summary>
/// The slice of a customer / profile used during price resolution: its id,
/// <c>Active</c> flag, contact and address details, GSTIN, state code and its
/// <c>PriceTier</c>.
/// </summary>
public sealed record PricingParty(
    string Id,
    bool Active,
    string? Name,
    string? Phone,
    string? Gstin,
    string StateCode,
    string? BillingAddress,
    string? City,
    string? Pincode,
    string PriceTier);
