/*
 * Computes a GST bill in integer paise. CalculateBill turns each line's quantity and rate into
 * gross and takes off the line discount, then Spread shares any bill discount across lines in
 * proportion to their net. Each line gets its effective rate from LineGstRateBp, which can swap in
 * a price band's rate, and TaxLine splits the line into taxable value, CGST/SGST or IGST, cess and
 * total. Bill totals and the per-rate summary are plain sums of the line results, so they agree
 * with the lines by construction. DefaultRate stands apart and picks a line's starting price.
 */
namespace Pelvolio.Desktop.Rules;

/// <summary>GST bill engine.</summary>
public static class Gst
{
    public const string EngineVersion = "v2-ca-review-pending";
    public static readonly GstPriceBand ClothingPriceBand = new(2_50_000, 1800);

    /// <summary>
    /// Records which input DefaultRate took the price from.
    /// </summary>
    public enum RateSource { Party, Wholesale, Retail }

    /// <summary>Largest-remainder spread — earlier lines absorb leftovers. Sums exactly to total.</summary>
    public static long[] Spread(long total, IReadOnlyList<long> weights)
    {
        // Each slot gets the floor of its exact proportional share, and the units lost to flooring
        // go one each to the largest fractional parts, with ties going to the lower index; for
        // total 10 over weights [1,1,1], each share is 3.33, the floors are [3,3,3], one unit is
        // left, and the result is [4,3,3].
        var sum = weights.Sum();
        // A zero weight sum would divide by zero, so both cases return all zeros with one slot per
        // weight.
        if (sum == 0 || total == 0) return new long[weights.Count];
        var f = weights.Select(w => total * (double)w / sum).ToArray();
        var b = f.Select(r => (long)Math.Floor(r)).ToArray();
        var leftover = total - b.Sum();
        var order = f.Select((r, i) => (rem: r - Math.Floor(r), i)).OrderByDescending(x => x.rem).ThenBy(x => x.i);
        foreach (var (_, i) in order)
        {
            if (leftover <= 0) break;
            b[i]++;
            leftover--;
        }
        return b;
    }

    public static long LineGstRateBp(GstLineInput l, long amountPaise)
    {
        var band = l.PriceBand;
        // Without a band, or with a zero or negative quantity that cannot give a unit price, the
        // line keeps its own rate.
        if (band is null || l.QtyMilli <= 0) return l.GstRateBp;
        // The unit price comes from the amount passed in, with tax backed out first when the rate
        // includes it (scaled by 10000 over 10000 plus GST and cess basis points); the amount is
        // multiplied by 1000 before dividing by QtyMilli.
        var each = Js.Div((l.RateIncludesTax ? Js.Div(amountPaise * 10000, (10000 + l.GstRateBp + l.CessRateBp)) : amountPaise) * 1000, l.QtyMilli);
        // A unit price at or below the limit keeps the base rate, and only a price above it takes
        // the band's rate.
        return each <= band.LimitPaise ? l.GstRateBp : band.AboveRateBp;
    }

    /// <summary>Tax one post-discount, post-share amount.</summary>
    private static Taxed TaxLine(long amount, long gstRateBp, GstLineInput l, GstBillInput bill)
    {
        // With tax off, or with both rates zero, the whole amount is taxable and is also the
        // total.
        if (!bill.ChargeTax || (gstRateBp == 0 && l.CessRateBp == 0))
            return new Taxed(amount, 0, 0, 0, 0, amount);

        if (l.RateIncludesTax)
        {
            // For tax-inclusive prices, the taxable base is backed out of the amount using GST and
            // cess together.
            var taxable = Js.Div(amount * 10000, 10000 + gstRateBp + l.CessRateBp);
            var cess = Js.Div(taxable * l.CessRateBp, 10000);
            if (bill.Interstate)
            {
                var igst = Js.Div(taxable * gstRateBp, 10000);
                // Taxable is set to the amount minus the taxes rather than to the backed-out
                // value, so taxable plus taxes always equals the amount charged.
                return new Taxed(amount - igst - cess, 0, 0, igst, cess, amount);
            }
            // One half is computed and used for both CGST and SGST, so the two always match.
            var half = Js.Div(taxable * gstRateBp, 10000 * 2);
            return new Taxed(amount - 2 * half - cess, half, half, 0, cess, amount);
        }

        // For tax-exclusive prices, the taxes are added on top, so the total grows beyond the
        // amount.
        var cessOnTop = Js.Div(amount * l.CessRateBp, 10000);
        if (bill.Interstate)
        {
            var igst = Js.Div(amount * gstRateBp, 10000);
            return new Taxed(amount, 0, 0, igst, cessOnTop, amount + igst + cessOnTop);
        }
        var halfOnTop = Js.Div(amount * gstRateBp, 10000 * 2);
        return new Taxed(amount, halfOnTop, halfOnTop, 0, cessOnTop, amount + 2 * halfOnTop + cessOnTop);
    }

    /// <summary>A line's tax at one rate.</summary>
    private readonly record struct Taxed(long Taxable, long Cgst, long Sgst, long Igst, long Cess, long Total);

    public static GstBillResult CalculateBill(GstBillInput bill)
    {
        // 1. Line gross + line discount, in paise.
        var gross = bill.Lines.Select(l => Js.Div(l.QtyMilli * l.RatePaise, 1000)).ToArray();
        var lineDisc = bill.Lines.Select((l, i) => Js.Div(gross[i] * l.DiscountBp, 10000)).ToArray();
        var net = gross.Select((g, i) => g - lineDisc[i]).ToArray();

        // min() — a discount can cover the whole bill, never more.
        var appliedBillDisc = Math.Min(bill.BillDiscountPaise, net.Sum());
        // The bill discount is shared by each line's net after its line discount, and the cap
        // keeps the shared amount from exceeding the lines' combined net.
        var shares = Spread(appliedBillDisc, net);

        // 2. Per-line GST.
        var lineResults = bill.Lines.Select((l, i) =>
        {
            var postDisc = net[i] - shares[i];
            // The band test sees the price after both discounts, so a bill discount can bring a
            // line under the band limit and back to its base rate.
            var gstRateBp = LineGstRateBp(l, postDisc);
            var (taxable, cgst, sgst, igst, cess, total) = TaxLine(postDisc, gstRateBp, l, bill);
            return new GstLineResult(gross[i], lineDisc[i], shares[i], gstRateBp, taxable, cgst, sgst, igst, cess, total);
        }).ToList();

        // 3. Bill totals — straight sums of the lines.
        var totalPreRound = lineResults.Sum(l => l.TotalPaise);
        // Rounding uses whole multiples of 100 paise, and RoundOffPaise records the difference, so
        // the pre-round total plus the round-off equals the grand total.
        var grandTotal = bill.RoundOff ? Js.Div(totalPreRound, 100) * 100 : totalPreRound;

        // Lines are grouped by the rate actually applied, so banded lines show under the band's
        // rate, and rows come out in ascending rate order.
        var rateBreakdown = lineResults.GroupBy(l => l.GstRateBp).OrderBy(g => g.Key).Select(g => new GstRateRow(
            g.Key,
            g.Sum(l => l.TaxablePaise),
            g.Sum(l => l.CgstPaise),
            g.Sum(l => l.SgstPaise),
            g.Sum(l => l.IgstPaise),
            g.Sum(l => l.CessPaise)
        )).ToList();

        return new GstBillResult(
            Lines: lineResults,
            GrossPaise: lineResults.Sum(l => l.GrossPaise),
            DiscountPaise: lineResults.Sum(l => l.DiscountPaise) + lineResults.Sum(l => l.BillDiscountSharePaise),
            TaxablePaise: lineResults.Sum(l => l.TaxablePaise),
            CgstPaise: lineResults.Sum(l => l.CgstPaise),
            SgstPaise: lineResults.Sum(l => l.SgstPaise),
            IgstPaise: lineResults.Sum(l => l.IgstPaise),
            CessPaise: lineResults.Sum(l => l.CessPaise),
            RoundOffPaise: grandTotal - totalPreRound,
            TotalPaise: grandTotal,
            TaxSummary: rateBreakdown,
            EngineVersion: EngineVersion
        );
    }

    /// <summary>
    /// Default rate at a terminal. Precedence: party → wholesale (toggle or quantity auto) →
    /// retail.
    /// </summary>
    public static (long RatePaise, RateSource Source) DefaultRate(
        long salePricePaise, long? wholesalePricePaise, long? wholesaleMinQtyMilli, long? partyRatePaise,
        bool wholesaleTier, long baseQtyMilli)
    {
        // A party rate wins outright, even when wholesale would also apply.
        if (partyRatePaise is { } party) return (party, RateSource.Party);
        // The quantity rule needs a minimum to be set and the base quantity to be at or above it;
        // a minimum of 12000 with a base of 12000 qualifies.
        var qtyAuto = wholesaleMinQtyMilli is { } min && baseQtyMilli >= min;
        // Without a wholesale price, neither the toggle nor the quantity rule has any effect, and
        // retail is used.
        if (wholesalePricePaise is { } ws && (wholesaleTier || qtyAuto)) return (ws, RateSource.Wholesale);
        return (salePricePaise, RateSource.Retail);
    }
}
