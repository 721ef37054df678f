/*
 * Checks that PurchaseRules.SaveBody turns a purchase screen's head and two lines into the body
 * the save posts. The whole body is compared with JsonNode.DeepEquals, and a credit payment mode
 * gives an empty payments list.
 */
using System.Text.Json.Nodes;
using ZenroZo.Desktop.Purchase;

namespace ZenroZo.Tests;

public class PurchaseRulesTests
{
    [Fact]
    public void SaveBodyOfATwoLineBill()
    {
        // A strip medicine found in stock, and a medicine the bill brought that was just made.
        var strip = PurchaseRules.LineOf(JsonNode.Parse("""
            { "variantId": "v1", "label": "Dolo 650", "unit": "tab", "altUnit": "strip", "altUnitFactor": "10", "purchasePricePaise": 255 }
            """)!);
        // The strip line is kept in the alt unit, at 255 paise per tab times the factor 10, so
        // ratePaise is 2550. Disc "5" becomes 500 bp and GST 12 becomes 1200 bp. The batch is
        // trimmed, and "08/27" becomes the month's last day, 2027-08-31. A free quantity of "0"
        // leaves freeQty out of the line.
        strip.Qty = "2"; strip.Disc = "5"; strip.Gst = 12; strip.Batch = " DL2405 "; strip.Expiry = "08/27"; strip.Mrp = "40"; strip.Free = "0";
        var made = PurchaseRules.LineOf(JsonNode.Parse("""{ "variantId": "", "label": "Pan 40", "unit": "tab" }""")!);
        // The variantId found in stock is empty, so the body takes the id from Made. The base-unit
        // rate "52" becomes 5200 paise, and the free quantity "1" is kept.
        made.Made = "v2"; made.Qty = "5"; made.Rate = "52"; made.Free = "1";
        // The padded invoice number is trimmed, and the discount "10.50" becomes billDiscountPaise
        // 1050.
        var head = new PurchaseRules.Head("p1", " INV-9 ", "2026-05-16", true, false, "10.50", "", "2026-06-15");

        var body = PurchaseRules.SaveBody("b1", head, [strip, made], "cash", 12345);

        var expected = JsonNode.Parse("""
            { "withGst": true, "ratesIncludeTax": false, "billDiscountPaise": 1050, "otherChargesPaise": 0,
              "lines": [
                { "variantId": "v1", "qty": "2", "unit": "alt", "ratePaise": 2550, "discountBp": 500, "gstRateBp": 1200,
                  "batchNo": "DL2405", "expiry": "2027-08-31", "mrpPaise": 400 },
                { "variantId": "v2", "qty": "5", "unit": "base", "ratePaise": 5200, "discountBp": 0, "gstRateBp": 500, "freeQty": "1" } ],
              "partyId": "p1", "branchId": "b1", "supplierInvoiceNo": "INV-9", "supplierInvoiceDate": "2026-05-16", "dueDate": "2026-06-15",
              "payments": [ { "mode": "cash", "amountPaise": 12345 } ], "updateCost": true, "expectedTotalPaise": 12345 }
            """);
        // On a mismatch, the actual body is printed as the failure message.
        Assert.True(JsonNode.DeepEquals(expected, body), body.ToJsonString());
        // On credit nothing is paid now.
        Assert.Empty(PurchaseRules.SaveBody("b1", head, [strip, made], "credit", 12345)["payments"]!.AsArray());
    }
}
