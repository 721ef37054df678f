using System.Globalization;

namespace Pelvolio.Desktop.Rules;

/// <summary>
/// The one place that turns a bill the cashier typed into rupee amounts. It needs the database
/// (stock state, offers, which party gets which price list), but once it has those it hands
/// back a finished bill and never writes anything.
/// </summary>
public static class Pricing
{
    /// <summary>Basis points as a plain percentage number (1500 → "15").</summary>
    private static string Pct(long bp) => (bp / 100d).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The bill the cashier typed, against what the system knows. Checks every line (is the
    /// item there, the amount, the unit, the sale price, the discount cap) and every bill
    /// level field, then does the totals.
    /// </summary>
    /// <param name="items">The items ticked this bill, keyed by id.</param>
    /// <param name="partyRates">This customer's special prices, by item. Absent → the customer's price list applies.</param>
    /// <param name="can">Does this logged-in user have a given permission?</param>
    /// <param name="day">Today's date in the shop's own timezone, for the offers' day filter.</param>
    /// <param name="offline">
    /// When set, every permission check passes and inactive customers and items are not refused;
    /// the MRP cap is not applied either.
    /// </param>
    public static PricedBill PriceBill(
        BillInput input, PricingShop shop, PricingParty? party,
        IReadOnlyDictionary<string, long> partyRates, IReadOnlyDictionary<string, PricingItem> items,
        Func<string, bool> can, IEnumerable<Offer> offers, string day, bool offline)
    {
        // Offline mode skips every permission check, so a bill priced offline is never refused as
        // FORBIDDEN.
        bool sw(string p) => offline || can(p);

        // Only a shop on the "regular" GST type charges tax forward; any other value, including a
        // missing one, turns it off.
        var chargeTax = shop.GstType == "regular";

        // ---- Customer, who is paying -------------------------------------------------------
        PricedPartySnapshot? customer = null;
        if (!string.IsNullOrEmpty(input.PartyId))
        {
            // A party id that matches nothing, or an inactive party when online, stops the bill
            // before any line is checked.
            if (party == null || (!offline && !party.Active))
                throw new PricingError("VALIDATION_FAILED", new[] { new KeyValuePair<string, string>("partyId", "Unknown customer") });
            // Empty address parts are dropped, so a party with none of the three gets a null
            // address rather than an empty string.
            string? address = string.Join(", ", new[] { party.BillingAddress, party.City, party.Pincode }.Where(x => !string.IsNullOrEmpty(x)));
            customer = new PricedPartySnapshot(party.Name, party.Phone, party.Gstin, party.StateCode, address.Length > 0 ? address : null);
        }
        else if (!string.IsNullOrEmpty(input.Customer?.Name) || !string.IsNullOrEmpty(input.Customer?.Phone))
            customer = new PricedPartySnapshot(string.IsNullOrEmpty(input.Customer!.Name) ? "Customer" : input.Customer.Name!, input.Customer.Phone, null, null, null);

        // A party passed in without a party id on the bill is ignored, for state and price list
        // alike.
        var partyFor = string.IsNullOrEmpty(input.PartyId) ? null : party;
        // With no known party the sale counts as inside the shop's own state, so it is never
        // inter-state.
        string dest = partyFor?.StateCode ?? shop.StateCode, src = shop.StateCode;
        bool interState = dest != src;

        // ---- Price list ---------------------------------------------------------------------
        string tier = partyFor?.PriceTier ?? "retail";
        // Any price list other than the party's own, or retail for a walk-in, needs the rate
        // override right.
        if (input.PriceTier != tier && !sw("sales.rate.override"))
            throw new PricingError("FORBIDDEN", new[] { new KeyValuePair<string, string>("priceTier", "Only owner or manager can change the price list") });

        // ---- Each line -----------------------------------------------------------------------
        var fieldErrors = new FieldList();   // bad data / someone changed it → VALIDATION_FAILED
        // Kept apart from the data errors so that a permission failure is reported ahead of them.
        var fieldDenied = new FieldList();   // someone may not → FORBIDDEN
        // 10000 basis points is 100%, so an override holder has no line or bill discount cap.
        long maxBp = sw("sales.discount.override") ? 10000L : shop.CashierMaxDiscountBp;

        var lines = new List<PricedLine>();
        for (int idx = 0; idx < input.Lines.Count; idx++)
        {
            var l = input.Lines[idx];
            // An unknown or inactive item skips the rest of the line, so it adds nothing to the
            // lines list and later indexes can drift from input indexes.
            if (!items.TryGetValue(l.VariantId, out var v) || (!offline && !v.Active))
            {
                fieldErrors.Set($"lines.{idx}.variantId", "This item is not available");
                continue;
            }
            bool alt = l.Unit == "alt";
            if (alt && (string.IsNullOrEmpty(v.AltUnit) || string.IsNullOrEmpty(v.AltUnitFactor)))
            {
                fieldErrors.Set($"lines.{idx}.unit", $"\"{v.Name}\" has no second unit");
                continue;
            }
            string qUnit = alt ? v.AltUnit! : v.BaseUnit;
            string? qe = Qty.Error(l.Qty, qUnit);
            if (qe != null)
            {
                fieldErrors.Set($"lines.{idx}.qty", qe);
                continue;
            }
            // The alt factor is in milli too, so 1000 here means one base unit per line unit.
            long factor = alt ? Qty.ToMilli(v.AltUnitFactor!) : 1000L;
            long altMilli = Qty.ToMilli(l.Qty);
            // Milli × milli gives millionths: 2.5 boxes (2500) × 12 pcs per box (12000) =
            // 30,000,000, which is 30,000 milli pcs after the division below.
            long baseExact = altMilli * factor;
            // A remainder means the base quantity would need more than three decimals, which stock
            // cannot hold exactly.
            if (baseExact % 1000 != 0)
            {
                fieldErrors.Set($"lines.{idx}.qty", "Too many decimals for this unit");
                continue;
            }
            long baseMilli = baseExact / 1000;
            // Never let the matching deduct a bit less stock than the bill shows — that hides shrinkage.
            if (alt && Qty.Error(Qty.FromMilli(baseMilli), v.BaseUnit) != null)
            {
                // For example 0.5 box of 3 pcs each is 1.500 pcs, and pieces take no fraction.
                fieldErrors.Set($"lines.{idx}.qty", $"{l.Qty} {qUnit} is not a whole number of {v.BaseUnit}");
                continue;
            }

            long saleBase = v.SalePricePaise;
            long? wholesaleBase = v.WholesalePricePaise;
            long? minBase = v.WholesaleMinQty != null ? Qty.ToMilli(v.WholesaleMinQty) : null;
            long? agreedBase = partyRates.TryGetValue(v.VariantId, out long ar) ? ar : null;
            var (rateBase, defaultBy) = Gst.DefaultRate(saleBase, wholesaleBase, minBase, agreedBase, input.PriceTier == "wholesale", baseMilli);
            // The rate is stored per base unit; scaling by the factor gives the rate per typed
            // unit, e.g. ₹10 per pc × 12 = ₹120 per box.
            long defaultAlt = Js.Round(rateBase * factor / 1000d);

            long finalAlt = defaultAlt;
            string rateBy = defaultBy.ToString().ToLowerInvariant();  // changed by hand → offline or manual
            // A typed rate equal to the default is not treated as a change, so it needs no
            // permission.
            if (l.RatePaise is long newRate && newRate != defaultAlt)
            {
                if (!sw("sales.rate.override"))
                    fieldDenied.Set($"lines.{idx}.ratePaise", "You cannot change the price");
                // The new rate is kept even when refused, so the line is still built and its
                // discount still checked before FORBIDDEN is thrown.
                finalAlt = newRate;
                rateBy = offline ? "offline" : "manual";
            }

            if (!offline && v.PriceIncludesTax)
            {
                // The MRP is per base unit, so it is scaled the same way as the default rate
                // before comparing.
                if (v.MrpPaise is long mrpBase && finalAlt > Js.Round(mrpBase * factor / 1000d))
                    fieldErrors.Set($"lines.{idx}.ratePaise", "Price cannot be more than MRP (" + Money.FormatPaise(mrpBase, true) + ")");
            }

            lines.Add(new PricedLine(
                v.VariantId, new PricedItem(v.Name,
                    string.Join(" · ", new[] { v.Name, v.VariantLabel }.Where(x => !string.IsNullOrEmpty(x))), v.Sku, v.Barcode,
                    v.HsnCode, v.MrpPaise, ItemColumns.DetailsLine(shop.Items, v.Brand, v.Alias, v.Sku, v.Details)), qUnit, factor, altMilli, baseMilli, finalAlt, rateBy,
                v.PriceIncludesTax, l.DiscountBp, v.GstRateBp, v.CessRateBp, v.GstPriceBand, v.ProductId, v.CategoryId, v.TrackStock,
                v.PurchasePricePaise, v.BaseUnit));
        }

        // Data errors are thrown early only when nothing was denied yet; otherwise the discount
        // checks still run so all denials are listed together.
        if (fieldErrors.Count > 0 && fieldDenied.Count == 0)
            throw new PricingError("VALIDATION_FAILED", fieldErrors.ToList());

        // ---- Offers: the cheapest way to sell these lines, and how much each line carries of it -
        var forOffers = Offers.Apply(
            lines.Select(p => new OfferLine(p.ProductId, p.CategoryId, p.QtyMilli, p.RatePaise)).ToList(),
            offers, day);

        // ---- Per-line discount cap ----
        // An offer's discount is the system's to give, not the cashier's, so it is allowed on
        // top of whatever the cashier may give by hand.
        for (int i = 0; i < lines.Count; i++)
            if (lines[i].DiscountBp > Math.Max(maxBp, forOffers.LineBp[i]))
                fieldDenied.Set($"lines.{i}.discountBp", "Max discount you can give is " + Pct(maxBp) + "%");
        // Denials win over data errors when both exist.
        if (fieldDenied.Count > 0)
            throw new PricingError("FORBIDDEN", fieldDenied.ToList());
        if (fieldErrors.Count > 0)
            throw new PricingError("VALIDATION_FAILED", fieldErrors.ToList());

        // ---- Bill totals ---------------------------------------------------------------------
        var totals = Gst.CalculateBill(new GstBillInput(lines.Select(p => new GstLineInput(p.QtyMilli, p.RatePaise, p.RateIncludesTax, p.DiscountBp, p.GstRateBp, p.CessRateBp, p.GstPriceBand)).ToList(), input.BillDiscountPaise, chargeTax, interState, shop.RoundOff));

        // ---- Bill-level discount capped against the gross amount ----
        // Up to what the offers give, the bill discount needs no check.
        if (!sw("sales.discount.override") && input.BillDiscountPaise > 0
            && input.BillDiscountPaise > forOffers.BillPaise
            && Js.Round((double)input.BillDiscountPaise * 10000 / Math.Max(1, totals.GrossPaise)) > maxBp)
            throw new PricingError("FORBIDDEN", new[] { new KeyValuePair<string, string>("billDiscountPaise", "Max discount you can give is " + Pct(maxBp) + "%") });

        // The returned lines hold only items that passed every check.
        return new PricedBill(chargeTax, customer, dest, interState, lines, totals);
    }

    /// <summary>
    /// Keyed by field so the same field cannot be listed twice (the second occurrence overwrites the first).
    /// </summary>
    private sealed class FieldList
    {
        private readonly List<KeyValuePair<string, string>> _items = new();
        public void Set(string key, string message)
        {
            // Linear search keeps first-seen order of fields for the error list.
            int i = _items.FindIndex(kv => kv.Key == key);
            if (i >= 0) _items[i] = new(key, message);
            else _items.Add(new(key, message));
        }
        public int Count => _items.Count;
        /// <summary>
        /// A copy, so later Set calls do not change a list already handed out.
        /// </summary>
        public List<KeyValuePair<string, string>> ToList() => _items.ToList();
    }
}
