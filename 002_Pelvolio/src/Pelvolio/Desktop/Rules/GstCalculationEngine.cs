using System.Collections.Generic;

namespace Pelvolio.Desktop.Rules;

/// <summary>
/// One computed line of a GST bill. Money is in integer paise, the rate in basis points.
/// </summary>
public sealed record GstLineResult(
    long GrossPaise,
    long DiscountPaise,
    long BillDiscountSharePaise,
    long GstRateBp,
    long TaxablePaise,
    long CgstPaise,
    long SgstPaise,
    long IgstPaise,
    long CessPaise,
    long TotalPaise);

/// <summary>
/// One row of the per-rate tax summary, keyed by GST rate in basis points. Money is in integer
/// paise, matching GstLineResult, so rows for one rate can be summed exactly.
/// </summary>
public sealed record GstRateRow(
    long GstRateBp,
    long TaxablePaise,
    long CgstPaise,
    long SgstPaise,
    long IgstPaise,
    long CessPaise);

/// <summary>Result of the GST bill math.</summary>
public sealed record GstBillResult(
    IReadOnlyList<GstLineResult> Lines,
    long GrossPaise,
    long DiscountPaise,
    long TaxablePaise,
    long CgstPaise,
    long SgstPaise,
    long IgstPaise,
    long CessPaise,
    long RoundOffPaise,
    long TotalPaise,
    IReadOnlyList<GstRateRow> TaxSummary,
    string EngineVersion);
