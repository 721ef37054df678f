/*
 * These tests check billing. BillRules turns /stock search hits into BillLine entries, checks
 * typed quantities and discounts, splits a payment and builds the sale body. The tests edit the
 * line list between calls, as a counter screen would. RegisterRules reads held lines and
 * prescription notes back, and InvoiceRules takes its receipt batches from the same lines. Offers
 * is checked on one open-ended offer.
 */
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Rules;
using ZenroZo.Desktop.Bills;

namespace ZenroZo.Tests;

public class BillsTests
{
    private static JsonNode J(string json) => JsonNode.Parse(json.Replace('\'', '"'))!;

    // Two /stock hits as the search gives them: a tablet packed 15 to a strip, and a loose bottle.
    private static readonly JsonNode Dolo = J("""
        { 'variantId': 'v1', 'productId': 'p1', 'label': 'Dolo 650', 'unit': 'TBS', 'qty': '100',
          'salePricePaise': 200, 'mrpPaise': 250, 'altUnit': 'PAC', 'altUnitFactor': '15',
          'custom': { 'salt': 'Paracetamol' }, 'firstBatch': { 'batchNo': 'B1', 'expiry': '2027-05-31' } }
        """);
    /// <summary>
    /// With no alternative unit, this item is sold loose.
    /// </summary>
    private static readonly JsonNode Syrup = J("""
        { 'variantId': 'v2', 'productId': 'p2', 'label': 'Cough syrup', 'unit': 'BTL', 'qty': '3',
          'salePricePaise': 9000, 'mrpPaise': 9500 }
        """);

    [Fact]
    public void A_strip_line_and_a_loose_discounted_line_make_the_sale_body_the_server_reads()
    {
        var lines = new List<BillLine>();
        // Add returns the index of the line it created or raised.
        Assert.Equal(0, BillRules.Add(lines, Dolo));
        Assert.Equal(1, BillRules.Add(lines, Syrup));
        // Picking the strip again raises its line rather than adding another.
        Assert.Equal(0, BillRules.Add(lines, Dolo));
        var (strip, loose) = (lines[0], lines[1]);
        Assert.True(strip.ByStrip);
        // The second Add raised the quantity to "2". The batch is taken from the hit's firstBatch.
        Assert.Equal(("2", 15, "B1"), (strip.Qty, strip.StripOf, strip.BatchNo));
        Assert.Equal(3000, BillRules.UnitPrice(strip, false));
        Assert.Equal(3750, BillRules.UnitMrp(strip));
        Assert.False(loose.ByStrip);
        loose.Qty = "2";
        loose.Discount = "18";   // ₹18 off ₹180 is 10%
        // InRupees makes the discount read as rupees. ₹18 off 2×₹90 = ₹180 is 10%, which is sent
        // as 1000 basis points.
        loose.InRupees = true;
        Assert.True(BillRules.LinesOk(lines));
        // Digits typed on a Hindi keyboard are refused, not a crash.
        Assert.False(BillRules.QtyOk("२"));

        // SplitOf reads three typed amounts, the first being cash and the second UPI. Cash left
        // empty takes the rest: 24000 − 10000 = 14000 paise.
        var paid = BillRules.SplitOf("", "100", "", 24000)!;
        // The customer name " Asha " is sent trimmed.
        var body = BillRules.SaleBody("b1", lines, " Asha ", "9876543210", "", paid, 24000, billDiscountPaise: 500);

        Assert.Equal("b1", (string?)body["branchId"]);
        Assert.Equal("Asha", (string?)body["customer"]!["name"]);
        var sent = body["lines"]!.AsArray();
        // The strip line is sent as 2 of the "alt" unit, not as 30 tablets. The loose line has no
        // unit.
        Assert.Equal(("v1", "2", "alt", 0), ((string?)sent[0]!["variantId"], (string?)sent[0]!["qty"], (string?)sent[0]!["unit"], (int)sent[0]!["discountBp"]!));
        Assert.Equal(("v2", "2", (string?)null, 1000), ((string?)sent[1]!["variantId"], (string?)sent[1]!["qty"], (string?)sent[1]!["unit"], (int)sent[1]!["discountBp"]!));
        Assert.Equal(500, (long)body["billDiscountPaise"]!);
        Assert.Equal(24000, (long)body["expectedTotalPaise"]!);
        // Only cash and UPI appear, so the empty third amount adds no payment.
        Assert.Equal("""[{"mode":"cash","amountPaise":14000},{"mode":"upi","amountPaise":10000}]""", body["payments"]!.ToJsonString());
        Assert.False(body.ContainsKey("notes"));
        // The receipt's batches come from the same lines.
        Assert.Equal("Paracetamol", (string?)InvoiceRules.BatchesOf(lines)["v1"]!["salt"]);
    }

    [Fact]
    public void A_split_that_does_not_add_up_is_refused_and_change_is_counted_on_cash()
    {
        // Cash typed as ₹200 beside ₹100 UPI on a ₹500 bill is ₹200 short.
        var typed = BillRules.SplitOf("200", "100", "", 50000)!;
        // PayGap is paid minus total: 20000 + 10000 − 50000 = −20000.
        Assert.Equal(-20000, BillRules.PayGap(typed, 50000));
        // Any typed amount with three decimals makes the whole split null.
        Assert.Null(BillRules.SplitOf("200", "1.234", "", 50000));
        // Left empty, cash takes the rest, and change is what was handed over above the cash part.
        var filled = BillRules.SplitOf("", "100", "", 50000)!;
        // Cash fills to 50000 − 10000 = 40000, which leaves a gap of 0.
        Assert.Equal((40000L, 0L), (filled.Cash, BillRules.PayGap(filled, 50000)));
        // Change is what was handed over minus the cash part: 50000 − 40000 = 10000. Nothing typed
        // gives 0, and ₹300 below the ₹400 cash part gives null.
        Assert.Equal(10000, BillRules.Change("500", filled.Cash));
        Assert.Equal(0, BillRules.Change("", filled.Cash));
        Assert.Null(BillRules.Change("300", filled.Cash));
        // AllIn puts the whole total into the named mode.
        Assert.Equal(new Split(0, 50000, 0), BillRules.AllIn("upi", 50000));
    }

    [Fact]
    public void A_held_line_reads_back_the_same_and_the_register_reads_it()
    {
        var lines = new List<BillLine>();
        BillRules.Add(lines, Dolo);
        var line = lines[0];
        line.Qty = "2";
        line.Discount = "12.5";
        // The line goes through text and back. Comparing the two LineJson outputs shows that
        // LineOf loses no field.
        var stored = JsonNode.Parse(BillRules.LineJson(line).ToJsonString())!;
        var back = BillRules.LineOf(stored);
        Assert.Equal(BillRules.LineJson(line).ToJsonString(), BillRules.LineJson(back).ToJsonString());
        Assert.Equal("2 Strip", RegisterRules.HeldQty(stored));
        // Two strips at ₹30 less 12.5%.
        var hold = new JsonObject { ["tier"] = "retail", ["lines"] = new JsonArray(stored.DeepClone()), ["billDisc"] = "" };
        // Two strips at 3000 paise make 6000. Less 12.5%, which is 750, that is 5250.
        Assert.Equal(5250, RegisterRules.HeldAmount(hold));
    }

    [Fact]
    public void The_rx_note_is_read_back_by_the_register()
    {
        // Note trims the doctor's name, writes the ISO date as dd/MM/yyyy and joins the parts with
        // " · ".
        var note = BillRules.Note(" Dr. Rao ", true, "RX-12", "2026-12-13");
        Assert.Equal("Doctor: Dr. Rao · Prescription No. RX-12 13/12/2026", note);
        // RegisterRules.Note parses that same text back into the doctor, the prescription number,
        // the date and the Rx flag.
        Assert.Equal(new RegisterRules.RxNote("Dr. Rao", "RX-12", "13/12/2026", true), RegisterRules.Note(note));
        // A bill with no prescription and no doctor carries no note at all.
        Assert.Null(BillRules.Note("", false, "RX-12", "2026-12-13"));
        // A null note reads as no prescription rather than failing.
        Assert.False(RegisterRules.Note(null).Rx);
    }

    [Fact]
    public void An_offer_with_no_end_day_is_live()
    {
        // The end day after the start day "2026-06-01" is null.
        Offer open = new("o1", "Monsoon", "item_pct", "all", null, 1000, null, null, null, null, "2026-06-01", null, true);
        Assert.Equal([1000L], Offers.Apply([new OfferLine("p1", "c1", 1000, 2000)], [open], "2026-06-15").LineBp);
    }
}
