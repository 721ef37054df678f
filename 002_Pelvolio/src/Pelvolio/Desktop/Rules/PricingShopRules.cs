namespace Pelvolio.Desktop.Rules;

/// <summary>
/// Billing-settings facts the pricing engine consumes (<c>PricingShop.v1</c>).
/// </summary>
/// <param name="GstType">"cgst_sgst" | "igst" | "none" — the tax memo of a bill.</param>
/// <param name="StateCode">The shop's own GST state code, or null when unset.</param>
/// <param name="CashierMaxDiscountBp">Line/bill discounts above this need a manager override.</param>
/// <param name="RoundOff">Snap a bill's grand total to whole rupees.</param>
/// <param name="Items">Per-item pricing context.</param>
public sealed record PricingShop(
    string GstType,
    string? StateCode,
    long CashierMaxDiscountBp,
    bool RoundOff,
    ItemSettings Items);

/// <summary>
/// One raw bill line as the POS sent it — the engine parses and prices, nothing else is trusted.
///
/// <code>
///   new BillLineInput("PV-0001", "2");               // 2 strips at the item's MRP
///   new BillLineInput("PV-0036", "3", RatePaise: 12000);
/// </code>
/// </summary>
/// <param name="VariantId">The counter-scanned variant id.</param>
/// <param name="Qty">Exact decimal quantity — <c>Parse</c>d, never a float.</param>
/// <param name="Unit">The line's unit, as recorded.</param>
/// <param name="RatePaise">The cashier's override rate, or null to use the item's MRP.</param>
/// <param name="DiscountBp">This line's discount, basis points.</param>
public sealed record BillLineInput(
    string VariantId,
    string Qty,
    string Unit = "base",
    long? RatePaise = null,
    long DiscountBp = 0);

/// <summary>A walk-in customer as the POS sent it — inline, never a partyId load.</summary>
public sealed record BillCustomer(string? Name, string? Phone);
