namespace Pelvolio.Desktop.Rules;

/// <summary>
/// The flattened, price-resolution view of ONE sellable unit (a product + its
/// variant): identity, catalogue fields, the pricing-basis fields, tax rates and
/// the stock-tracking data that ride along with the same row.
/// </summary>
/// <remarks>
/// Money is integer paise.
/// </remarks>
public sealed record PricingItem(
    string VariantId,
    string ProductId,
    string CategoryId,
    bool Active,
    string Name,
    string VariantLabel,
    string Sku,
    string Barcode,
    string HsnCode,
    string? Brand,
    string? Alias,
    ProductDetails Details,
    string BaseUnit,
    string AltUnit,
    string? AltUnitFactor,
    long? MrpPaise,
    long SalePricePaise,
    long? WholesalePricePaise,
    string? WholesaleMinQty,
    bool PriceIncludesTax,
    long GstRateBp,
    long CessRateBp,
    GstPriceBand GstPriceBand,
    bool TrackStock,
    long? PurchasePricePaise);
