/*
 * These tests check the item screens' rules. AddMedicineRules turns a medicine form into the
 * create or edit body and checks it field by field. Each body is parsed with ProductSchemas to
 * show the server contract accepts it. ImportRules reads a workbook that MiniExcel saves in
 * memory. Barcode, AdjustRules, LabelRules, BatchRules and MedicineRules are tested on small
 * inputs. Dolo() builds a fresh form on every call, so tests that change it cannot affect each
 * other.
 */
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Offline;
using ZenroZo.Desktop.Items;

namespace ZenroZo.Tests;

public class ItemsTests
{
    /// <summary>
    /// The same category id appears inside the edit test's product, so the edit keeps it.
    /// </summary>
    private const string Category = "6f1c1d2e-8a3b-4c5d-9e6f-7a8b9c0d1e2f";

    /// <summary>
    /// The name is padded, the MRP carries a rupee sign and the purchase price is empty, so
    /// ProductBody must clean all three. GstBp 500 is 5%.
    /// </summary>
    private static MedicineForm Dolo() => new()
    {
        Name = " Dolo 650 ", Form = "Tablet", Company = "Micro Labs", Salt = "Paracetamol (650 mg)", Unit = "TBS",
        Strip = "10", Mrp = "₹33.60", Sale = "30", Purchase = "", Hsn = "3004", GstBp = 500, Schedule = "H",
        Batches = [new BatchRow { BatchNo = "DOL2511", Mfg = "2025-10", Expiry = "2027-09", Qty = "200" }, new BatchRow()],
    };

    [Fact]
    public void A_medicine_with_a_strip_of_ten_becomes_the_product_the_server_takes()
    {
        var body = AddMedicineRules.ProductBody(Dolo(), Category);
        // The server's own create contract reads it without a complaint.
        var read = ProductSchemas.Create.Parse(body.DeepClone())!;
        Assert.Equal("Dolo 650", (string?)read["name"]);
        // A strip of 10 becomes altUnit PAC with factor "10" over the base unit TBS.
        Assert.Equal("PAC", (string?)read["altUnit"]);
        Assert.Equal("10", (string?)read["altUnitFactor"]);
        Assert.Equal("TBS", (string?)read["baseUnit"]);
        // "₹33.60" becomes 3360 paise and "30" becomes 3000. The empty purchase price is sent as
        // null.
        Assert.Equal(3360, (long)read["variants"]![0]!["mrpPaise"]!);
        Assert.Equal(3000, (long)read["variants"]![0]!["salePricePaise"]!);
        Assert.Null(read["variants"]![0]!["purchasePricePaise"]);
        Assert.Equal("200", (string?)read["openingQty"]![0]);
        // The expiry month "2027-09" becomes its last day, 2027-09-30. The mfg month "2025-10" is
        // sent as "10/2025".
        Assert.Equal("2027-09-30", (string?)read["openingBatch"]!["expiry"]);
        Assert.Equal("10/2025", (string?)read["details"]!["mfg"]);
        // The schedule has no field of its own and goes under details.custom.
        Assert.Equal("H", (string?)read["details"]!["custom"]!["schedule"]);
    }

    [Fact]
    public void A_form_is_refused_field_by_field()
    {
        var f = Dolo();
        f.Name = "";
        f.Hsn = "30041";
        // Check takes today's date and whether the user may enter stock. An empty name and the
        // five-digit HSN "30041" are refused, and the keys are sorted for the comparison.
        var (errors, _) = AddMedicineRules.Check(f, "2026-12-13", canStock: true);
        Assert.Equal(["hsn", "name"], errors.Keys.Order());

        // A strip of one is no strip; a pack can't come in strips; stock needs the right to enter it.
        f = Dolo();
        f.Strip = "1";
        Assert.Contains("strip", AddMedicineRules.Check(f, "2026-12-13", true).Errors.Keys);
        f.Strip = "10";
        f.Unit = "PAC";
        Assert.Contains("strip", AddMedicineRules.Check(f, "2026-12-13", true).Errors.Keys);
        // Without the stock right, the opening quantity of batch 0 is refused as well. Its key
        // names the row index.
        Assert.Equal(["batches.0.qty", "strip"], AddMedicineRules.Check(f, "2026-12-13", false).Errors.Keys.Order());

        // Sale over MRP, and an expiry already past.
        f = Dolo();
        // A sale of ₹40 is above the ₹33.60 MRP. An expiry of 2026-11 is before today, 2026-12-13.
        f.Sale = "40";
        f.Batches[0].Expiry = "2026-11";
        Assert.Equal(["batches.0.expiry", "sale"], AddMedicineRules.Check(f, "2026-12-13", true).Errors.Keys.Order());
    }

    [Fact]
    public void An_edit_keeps_what_the_server_holds_and_clears_a_dropped_strip()
    {
        // This is the product as the server holds it. The factor and low-stock quantity carry
        // three decimals, there is a custom key the form has no field for, and there is a second
        // variant.
        var product = JsonNode.Parse("""
            {"name":"Dolo 650","brand":"Micro Labs","baseUnit":"TBS","altUnit":"PAC","altUnitFactor":"10.000","gstRateBp":500,
             "category":{"id":"6f1c1d2e-8a3b-4c5d-9e6f-7a8b9c0d1e2f","name":"Fever"},"lowStockQty":"50.000",
             "details":{"custom":{"salt":"Paracetamol","form":"Tablet","schedule":"H","maker_code":"ML7"}},
             "variants":[{"id":"1b2c3d4e-0000-4000-8000-000000000001","sku":"DOLO","mrpPaise":3360,"salePricePaise":3000},
                         {"id":"1b2c3d4e-0000-4000-8000-000000000002","sku":"DOLO-15","mrpPaise":5000,"salePricePaise":4500}]}
            """)!;
        // A snapshot of the product, compared at the end to show that EditBody does not change its
        // input.
        var held = product.ToJsonString();
        var f = AddMedicineRules.FormOf(product);
        // FormOf shortens "10.000" to "10" and "50.000" to "50", and shows 3360 paise as "33.60".
        Assert.Equal("10", f.Strip);
        Assert.Equal("50", f.MinStock);
        Assert.Equal("33.60", f.Mrp);
        f.Strip = "";
        f.Schedule = "";
        f.Sale = "29.50";
        f.Batches = [new BatchRow { BatchNo = "X1", Expiry = "2028-01", Qty = "5" }];
        // EditBody lays the form over the server's product, so anything the form does not cover is
        // kept.
        var body = AddMedicineRules.EditBody(f, Category, product);

        var read = ProductSchemas.Update.Parse(body.DeepClone())!;
        // An edit sends no opening stock, even though a batch row was filled in.
        Assert.False(body.ContainsKey("openingQty"));
        Assert.True(body.ContainsKey("altUnit"));
        // The altUnit key is present with a null value. That tells the server to clear the strip
        // rather than leave it as it is.
        Assert.Null(body["altUnit"]);
        // The custom key the form knows nothing about survives. The emptied schedule goes out as
        // null.
        Assert.Equal("ML7", (string?)read["details"]!["custom"]!["maker_code"]);
        Assert.Null(read["details"]!["custom"]!["schedule"]);
        // The first variant takes the form's sale price, 29.50 → 2950, and keeps its id. The
        // second variant keeps its 4500.
        Assert.Equal(2950, (long)read["variants"]![0]!["salePricePaise"]!);
        Assert.Equal("1b2c3d4e-0000-4000-8000-000000000001", (string?)read["variants"]![0]!["id"]);
        Assert.Equal(4500, (long)read["variants"]![1]!["salePricePaise"]!);
        // What the server gave is left as it was.
        Assert.Equal(held, product.ToJsonString());
    }

    [Fact]
    public void A_workbook_is_read_under_its_own_headers_below_a_title()
    {
        // Cells are keyed by column letter, and null stands for an empty cell. A title row sits
        // above the headers, column C has no header, "Remarks" matches no import column and the
        // last row has no name.
        var sheet = new List<IDictionary<string, object>>
        {
            new Dictionary<string, object> { ["A"] = "Stock as on 13-12-2026", ["B"] = null!, ["C"] = null!, ["D"] = null!, ["E"] = null! },
            new Dictionary<string, object> { ["A"] = "Item Name", ["B"] = "MRP (Rs.)", ["C"] = null!, ["D"] = "Exp Date", ["E"] = "Remarks" },
            new Dictionary<string, object> { ["A"] = "Dolo 650", ["B"] = 33.6m, ["C"] = null!, ["D"] = new DateTime(2027, 9, 30), ["E"] = "front" },
            new Dictionary<string, object> { ["A"] = null!, ["B"] = 12m, ["C"] = null!, ["D"] = null!, ["E"] = "no name" },
        };
        using var file = new MemoryStream();
        // With printHeader off, the column letters are not written as a row, so the title is the
        // sheet's first line.
        MiniExcelLibs.MiniExcel.SaveAs(file, sheet, printHeader: false);
        // The stream is rewound so that ReadXlsx reads from the start.
        file.Position = 0;

        var read = ImportRules.ReadSheet(ImportRules.ReadXlsx(file));
        // Each matched header is paired with the import key it maps to. The header-less column C
        // shows up in neither list.
        Assert.Equal([("Item Name", "name"), ("MRP (Rs.)", "mrp"), ("Exp Date", "expiry")], read.Matched);
        Assert.Equal(["Remarks"], read.Ignored);
        // The nameless row is dropped, which leaves a single row.
        var row = Assert.Single(read.Rows);
        Assert.Equal("Dolo 650", row["name"]);
        // The decimal cell is read back as the text "33.6".
        Assert.Equal("33.6", row["mrp"]);
        // The date cell comes back as the month the import sends.
        Assert.Equal("09/2027", row["expiry"]);
        Assert.Equal(3, read.LineOf(2));
    }

    [Fact]
    public void Barcode_gives_the_code_128_bars_or_none()
    {
        // Start B, A, B, C, check 1 ((104 + 33 + 2·34 + 3·35) mod 103), stop.
        Assert.Equal("11010010000" + "10100011000" + "10001011000" + "10001000110" + "11001101100" + "1100011101011",
            Barcode.BarsFor("ABC")!.Bits);
        Assert.Null(Barcode.BarsFor(""));
        // Empty input has no bars, and "₹" is not in the Code 128 set, so both give null.
        Assert.Null(Barcode.BarsFor("₹12"));
    }

    [Fact]
    public void An_adjustment_moves_stock_the_way_its_reason_says()
    {
        // Body returns the body and an error key. For damage, ModeFor's mode makes the quantity,
        // after trimming, go out as "-2" under the mode "change".
        var (body, error) = AdjustRules.Body("b1", "v1", "damage", AdjustRules.ModeFor("damage")!, " 2 ", "", "B7", "2027-01-31");
        Assert.Null(error);
        Assert.Equal("change", (string?)body["mode"]);
        Assert.Equal("-2", (string?)body["lines"]![0]!["qty"]);
        // Only a delivery carries its batch.
        Assert.Null(body["lines"]![0]!["batchNo"]);
        (body, _) = AdjustRules.Body("b1", "v1", "received", "add", "3", "", " B7 ", "2027-01-31");
        Assert.Equal("B7", (string?)body["lines"]![0]!["batchNo"]);
        // A count may be 0, but removing 0 is refused. The reason "other" needs a note that is not
        // blank.
        Assert.Equal("count", (string?)AdjustRules.Body("b1", "v1", "count", "counted", "0", "", "", "").Body["mode"]);
        Assert.Equal("sa.qtyNeeded", AdjustRules.Body("b1", "v1", "damage", "remove", "0", "", "", "").ErrorKey);
        Assert.Equal("sa.noteNeeded", AdjustRules.Body("b1", "v1", "other", "add", "1", " ", "", "").ErrorKey);
    }

    [Fact]
    public void Labels_and_the_expiry_tracker_show_their_dates_and_codes()
    {
        // LabelCode takes the first value that is not blank, trimmed. If every value is blank it
        // gives null.
        Assert.Equal("DOLO", LabelRules.LabelCode(" ", " DOLO "));
        Assert.Null(LabelRules.LabelCode(null, ""));
        Assert.Equal("09/27", LabelRules.ExpiryShort("2027-09-30"));
        // Each code is repeated by its count, so a count of 0 adds nothing.
        Assert.Equal(["a", "a", "b"], LabelRules.Expand([("a", 2), ("b", 1), ("c", 0)]));
        Assert.Equal("Oct 2025", BatchRules.MfgText("10/2025"));
        // Month 13 is refused.
        Assert.Null(BatchRules.MfgText("13/2025"));
        Assert.Equal("5 Aug 2026", BatchRules.FullDate("2026-08-05"));
        // The window may be named by its text "d30" or by Win.D30, with the same result.
        Assert.Equal(BatchRules.Tone("d30"), BatchRules.Tone(Win.D30));
        // An expiry three months after today counts as near.
        Assert.Equal(MedicineRules.Tone.Near, MedicineRules.ExpiryTone("2027-03-13", "2026-12-13"));
    }
}
