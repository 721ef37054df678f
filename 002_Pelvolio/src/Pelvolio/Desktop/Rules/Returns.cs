using System.Numerics;

namespace Pelvolio.Desktop.Rules;

public sealed record LineMoney(long TaxablePaise, long CgstPaise, long SgstPaise, long IgstPaise, long CessPaise);
/// <param name="TotalPaise">What this amount comes to, added up on its own rather than derived — rounding alone can throw them apart by a paisa.</param>
public sealed record ReturnedMoney(long TaxablePaise, long CgstPaise, long SgstPaise, long IgstPaise, long CessPaise, long TotalPaise);

/// <summary>
/// Returns work out what to give back against the ORIGINAL line's own totals, never against
/// the current rate card — the customer gets back what they paid, even if prices have moved.
/// </summary>
public static class Returns
{
    /// <summary>value × part / whole, rounded half up; the whole value when part equals whole.</summary>
    private static long Share(long value, long part, long whole)
    {
        // Returning the value as-is when the parts meet the whole avoids any rounding on the last
        // share.
        if (part == whole) return value;
        // Splitting a line proportionally must hand every paisa of the original to exactly
        // one of the parts, so the parts can never add up to more than the line did.
        BigInteger a = (BigInteger)value * part, b = whole;
        // Adding half the divisor before dividing rounds half up: 7 × 1 / 2 gives (14 + 2) / 4 =
        // 4.
        return (long)((2 * a + b) / (2 * b));  // round half up
    }

    /// <summary>What one part of an original line is worth, of that line's own numbers.</summary>
    public static ReturnedMoney LineAmounts(LineMoney original, long originalQtyMilli, long alreadyMilli, long qtyMilli)
    {
        // Differences of running shares telescope, so all returns of a line add up to exactly the
        // line's own figure.
        long Part(long v) => Share(v, alreadyMilli + qtyMilli, originalQtyMilli) - Share(v, alreadyMilli, originalQtyMilli);

        long total = Part(original.TaxablePaise + original.CgstPaise + original.SgstPaise + original.IgstPaise + original.CessPaise);
        long cgst = Part(original.CgstPaise), sgst = Part(original.SgstPaise), igst = Part(original.IgstPaise), cess = Part(original.CessPaise);
        // Taxable is what is left of the total, so a return's parts always sum to its own total.
        return new ReturnedMoney(total - cgst - sgst - igst - cess, cgst, sgst, igst, cess, total);
    }

    /// <summary>
    /// What the customer takes back: the bill's own remaining figure once it covers the whole bill,
    /// otherwise the lines' total, rounded half up to whole rupees when round-off is on.
    /// </summary>
    public static (long Total, long RoundOffPaise) Total(long linesTotalPaise, bool roundOff, bool completesBill, long billLeftPaise)
    {
        // Adding 50 paise before flooring rounds to the nearest rupee, 1250 → 1300, 1249 → 1200.
        long total = completesBill ? billLeftPaise
            : roundOff ? (long)Math.Floor((linesTotalPaise + 50) / 100d) * 100
            : linesTotalPaise;
        // The round-off can be negative; on a completing return it absorbs any gap to the bill's
        // remainder.
        return (total, total - linesTotalPaise);
    }
}
