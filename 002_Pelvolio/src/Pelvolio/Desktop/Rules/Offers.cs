/*
 * Works out a sale's discounts from offers live on a given day: each line keeps its largest
 * covering item discount in basis points, then one bill discount is picked against the goods total
 * left after them.
 */
namespace Pelvolio.Desktop.Rules;

/// Engine 2025-07-01 — live offers applied at sale. Deterministic;
/// the BEST covering item discount is kept per line, and the best bill
/// discount is capped at the goods subtotal.
public sealed record OffersApplied(
    IReadOnlyList<long> LineBp, IReadOnlyList<string?> LineOffer,
    long BillPaise, string? BillOffer);

public static class Offers
{
    /// <summary>
    /// Ordinal string compare needs sortable dates; both ends are inclusive, and an empty EndsOn
    /// means open-ended.
    /// </summary>
    private static bool Live(Offer o, string today)
        => o.Active && string.CompareOrdinal(o.StartsOn, today) <= 0
           && (string.IsNullOrEmpty(o.EndsOn) || string.CompareOrdinal(today, o.EndsOn) <= 0);

    private static bool Covers(Offer o, OfferLine l)
        => o.Target == "all"
           || (o.Target == "category" && o.TargetId == l.CategoryId)
           || (o.Target == "product" && o.TargetId == l.ProductId);

    public static OffersApplied Apply(
        IReadOnlyList<OfferLine> lines, IEnumerable<Offer> offers, string today)
    {
        var live = offers.Where(o => Live(o, today)).ToList();

        // 1. item discounts — best covering discount per line
        var lineBp = new List<long>();
        var lineOffer = new List<string?>();
        foreach (var l in lines)
        {
            long best = 0; string? bestName = null;
            foreach (var o in live)
            {
                if (!Covers(o, l)) continue;
                long d = 0;
                // Basis points, 10000 being all. buy_get spreads the free units of complete sets
                // over the line: buy 2 get 1 on 7000 milli is 2 sets, 2000 milli free, about 2857
                // bp.
                if (o.Kind == "item_pct") d = o.PctBp ?? 0;
                else if (o.Kind == "buy_get" && o.BuyQty is not (null or 0) && o.GetQty is not (null or 0) && l.QtyMilli > 0)
                    d = Js.Round(
                        (double)((long)Math.Floor(l.QtyMilli / 1000.0 / (o.BuyQty.Value + o.GetQty.Value))
                            * o.GetQty.Value * 1000L * 10000L) / l.QtyMilli);
                // Strict comparison keeps the first of equal offers; a line with no positive
                // discount keeps a null name.
                if (d > best) { best = d; bestName = o.Name; }
            }
            lineBp.Add(best); lineOffer.Add(bestName);
        }

        // goods total after item discounts (paise)
        long goods = 0;
        for (int i = 0; i < lines.Count; i++)
        {
            // 1500 milli at 2000 paise grosses 3000; 1000 bp then removes 300, adding 2700 to
            // goods.
            var gross = Js.Round(lines[i].QtyMilli * lines[i].RatePaise / 1000.0);
            goods += gross - Js.Round(gross * lineBp[i] / 10000.0);
        }

        // 2. bill discount — best, capped at goods
        long billPaise = 0; string? billOffer = null;
        foreach (var o in live)
        {
            // Offers with no MinBillPaise never give a bill discount.
            if (o.MinBillPaise is not { } min || goods < min) continue;
            long raw = o.Kind switch
            {
                "bill_pct" => Js.Round(goods * (o.PctBp ?? 0) / 10000.0),
                "bill_flat" => o.FlatPaise ?? 0,
                _ => 0
            };
            // The stored amount is capped, so a flat offer above goods makes the bill zero.
            if (raw > billPaise) { billPaise = Math.Min(raw, goods); billOffer = o.Name; }
        }

        return new OffersApplied(lineBp, lineOffer, billPaise, billOffer);
    }
}
