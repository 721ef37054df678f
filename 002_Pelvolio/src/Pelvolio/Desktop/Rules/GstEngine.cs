namespace Pelvolio.Desktop.Rules;

/// <summary>Tax tier on MRP.</summary>
public sealed record GstPriceBand(long LimitPaise, long AboveRateBp);

/// <summary>One bill line.</summary>
public sealed record GstLineInput(
    long QtyMilli, long RatePaise, bool RateIncludesTax, long DiscountBp,
    long GstRateBp, long CessRateBp, GstPriceBand? PriceBand = null);

/// <summary>Whole-bill inputs.</summary>
public sealed record GstBillInput(
    IReadOnlyList<GstLineInput> Lines, long BillDiscountPaise, bool ChargeTax, bool Interstate, bool RoundOff);
