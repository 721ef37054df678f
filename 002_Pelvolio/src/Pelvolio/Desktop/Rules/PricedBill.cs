using System.Collections.Generic;
using Pelvolio.Desktop.Rules;

namespace Pelvolio.Desktop.Rules;

/// <summary>
/// A validated, priced bill line. Quantities are in milli-units, money in integer paise and
/// rates in basis points.
/// </summary>
public sealed record PricedLine(
    // ---- identity ----
    string VariantId,
    PricedItem Item,
    // ---- quantity ----
    string Unit,
    long UnitFactorMilli,
    long QtyMilli,
    long BaseQtyMilli,
    // ---- money (all integer paise / basis points) ----
    long RatePaise,
    string RateSource,
    bool RateIncludesTax,
    long DiscountBp,
    // ---- tax snapshot ----
    long GstRateBp,
    long CessRateBp,
    GstPriceBand GstPriceBand,
    // ---- product and stock context ----
    string ProductId,
    string CategoryId,
    bool TrackStock,
    long? PurchasePricePaise,
    string BaseUnit);

/// <summary>The validated bill: context + priced lines + the computed GST result.</summary>
public sealed record PricedBill(
    bool ChargeTax,
    PricedPartySnapshot Snapshot,
    string PlaceOfSupply,
    bool Interstate,
    IReadOnlyList<PricedLine> Priced,
    GstBillResult Result);

/// <summary>
/// Typed pricing failure: <see cref="Code"/> is a machine-readable discriminator;
/// <see cref="Fields"/> carries (Field, Message) pairs.
/// </summary>
public sealed class PricingError(string Code, string message,
    IReadOnlyList<KeyValuePair<string, string>>? Fields = null) : Exception(message)
{
    /// <summary>
    /// Primary-constructor parameter Code is captured into this read-only property, so the
    /// discriminator cannot change after the error is thrown; callers branch on it rather than on
    /// the message text.
    /// </summary>
    public string Code { get; } = Code;

    /// <summary>The pricer's form: the first field's message stands as the message.</summary>
    public PricingError(string code, IReadOnlyList<KeyValuePair<string, string>> fields)
        : this(code, fields.Count > 0 ? fields[0].Value : code, fields) { }

    /// <summary>
    /// A null Fields argument becomes an empty list, so consumers can enumerate field errors
    /// without a null check; each pair is (Field, Message).
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Fields { get; } = Fields ?? [];
}
