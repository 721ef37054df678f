namespace Pelvolio.Desktop.Rules;

/// <summary>An active offer row.</summary>
public sealed record Offer(
    string Id,
    string Name,
    string Kind,
    string Target,
    string? TargetId,
    long? PctBp,
    long? BuyQty,
    long? GetQty,
    long? MinBillPaise,
    long? FlatPaise,
    string? StartsOn,
    string? EndsOn,
    bool Active);

/// <summary>
/// One line of the draft ticket an offer preview is computed over.
/// </summary>
public sealed record OfferLine(
    string ProductId,
    string CategoryId,
    long QtyMilli,
    long RatePaise);
