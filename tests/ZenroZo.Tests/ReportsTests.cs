/*
 * Checks the GstRules builders for GSTR-3B tables 3.1, 3.2 and 6.1, the estimate and credit-use
 * rows, tax heads by place of supply, the GSTIN and HSN patterns, register rows for bills and
 * credit notes, and the GSTR-1 b2b table. It also checks ReportRules' return periods. Input is
 * written as JSON with single quotes through J, and amounts are read back with P.
 */
using System.Text.Json.Nodes;
using ZenroZo.Desktop.Reports;

namespace ZenroZo.Tests;

public class ReportsTests
{
    /// <summary>
    /// Single quotes are swapped for double, so no text in these fixtures may hold an apostrophe.
    /// </summary>
    static JsonNode J(string json) => JsonNode.Parse(json.Replace('\'', '"'))!;
    /// <summary>
    /// Parses the value's JSON text as a long, so a key that is missing fails the test.
    /// </summary>
    static long P(JsonNode r, string k) => long.Parse(r[k]!.ToJsonString());

    [Fact]
    public void Gstr3b_31_nets_credit_notes_and_keeps_intra_and_inter_heads()
    {
        var s = J("""
            {'sales':[
              {'gstRateBp':1200,'placeOfSupply':'27','isInterstate':false,'supplyType':'b2c','taxablePaise':100000,'cgstPaise':6000,'sgstPaise':6000},
              {'gstRateBp':500,'placeOfSupply':'24','isInterstate':true,'supplyType':'b2c','taxablePaise':40000,'igstPaise':2000},
              {'gstRateBp':500,'placeOfSupply':'29','isInterstate':true,'supplyType':'b2b','taxablePaise':8000,'igstPaise':400},
              {'gstRateBp':0,'placeOfSupply':'27','isInterstate':false,'supplyType':'b2c','taxablePaise':5000}],
             'creditNotes':[{'gstRateBp':1200,'placeOfSupply':'27','isInterstate':false,'taxablePaise':10000,'cgstPaise':600,'sgstPaise':600}]}
            """);
        var t31 = GstRules.T31Rows(s);
        Assert.Equal(["(a)", "(b)", "(c)", "(d)", "(e)"], t31.Select(r => (string?)r["no"]));
        var a = t31[0];
        // Worked number for row (a): taxable 100000 + 40000 + 8000 less the credit note's 10000 is
        // 138000. IGST is 2000 + 400 = 2400, and CGST and SGST are each 6000 − 600 = 5400. The
        // nil-rated 5000 goes to row (c), and row (b) stays at 0.
        Assert.Equal(138000, P(a, "taxablePaise"));
        Assert.Equal(2400, P(a, "igstPaise"));
        Assert.Equal(5400, P(a, "cgstPaise"));
        Assert.Equal(5400, P(a, "sgstPaise"));
        Assert.Equal(5000, P(t31[2], "taxablePaise"));
        Assert.Equal(0, P(t31[1], "taxablePaise"));

        // 3.2 holds only the inter-state sales to unregistered buyers, by place.
        var t32 = Assert.Single(GstRules.T32Rows(s));
        // The place is shown as its code joined to the state name.
        Assert.Equal("24-Gujarat", (string?)t32["place"]);
        Assert.Equal(40000, P(t32, "taxablePaise"));
        Assert.Equal(2000, P(t32, "igstPaise"));
    }

    [Fact]
    public void Gstr3b_set_off_spends_igst_credit_first_where_own_credit_falls_short_and_never_cgst_on_sgst()
    {
        var s = J("""
            {'sales':[{'gstRateBp':1200,'taxablePaise':90000,'igstPaise':2000,'cgstPaise':5400,'sgstPaise':5400}],
             'purchases':[{'gstRateBp':1200,'taxablePaise':80000,'igstPaise':5000,'cgstPaise':8000}]}
            """);
        var t61 = GstRules.T61Rows(s);
        Assert.Equal(["IGST", "CGST", "SGST/UTGST", "Cess"], t61.Select(r => (string?)r["head"]));
        // Worked set-off: credit is IGST 5000 and CGST 8000, with no SGST credit. IGST 2000 takes
        // 2000 of the IGST credit, leaving 3000. CGST 5400 is met by its own credit, so it uses no
        // IGST. SGST 5400 cannot use CGST credit, so it takes the remaining 3000 IGST and 2400 in
        // cash.
        Assert.Equal(2000, P(t61[0], "byIgstPaise"));
        Assert.Equal(0, P(t61[1], "byIgstPaise"));
        Assert.Equal(5400, P(t61[1], "byCgstPaise"));
        Assert.Equal(3000, P(t61[2], "byIgstPaise"));
        Assert.Equal(0, P(t61[2], "byCgstPaise"));
        Assert.Equal(2400, P(t61[2], "cashPaise"));
        Assert.Equal(0, P(t61[1], "cashPaise"));

        var est = GstRules.EstimateRows(s);
        // CGST credit 8000 less the 5400 spent leaves 2600. The IGST credit of 5000 is spent in
        // full, 2000 on IGST and 3000 on SGST.
        Assert.Equal(2600, P(est[1], "leftPaise"));
        var use = GstRules.CreditUseRows(s);
        Assert.Equal(5000, P(use[0], "havePaise"));
        Assert.Equal(0, P(use[0], "leftPaise"));
    }

    [Fact]
    public void Place_of_supply_in_a_union_territory_is_utgst_at_home_and_igst_from_elsewhere()
    {
        // The same code for seller and place gives the intra-state pair, and differing codes give
        // IGST either way.
        Assert.Equal("CGST + UTGST", GstRules.TaxAt("04", "04"));
        Assert.Equal("IGST", GstRules.TaxAt("04", "27"));
        Assert.Equal("IGST", GstRules.TaxAt("27", "04"));
        // Delhi is a UT with its own legislature: SGST, not UTGST.
        Assert.Equal("CGST + SGST", GstRules.TaxAt("07", "07"));
        Assert.Equal("CGST + SGST", GstRules.TaxAt("27", "27"));
    }

    [Fact]
    public void Gstin_and_hsn_of_the_wrong_shape_are_refused()
    {
        Assert.Matches(GstRules.GstinRe, "27AAPFU0939F1ZV");
        // One changed character, lower case, or a missing leading digit each fail the GSTIN
        // pattern. The HSN pattern takes 8 digits and refuses 5.
        Assert.DoesNotMatch(GstRules.GstinRe, "27AAPFU0939F1AV");
        Assert.DoesNotMatch(GstRules.GstinRe, "27aapfu0939f1zv");
        Assert.DoesNotMatch(GstRules.GstinRe, "7AAPFU0939F1ZV");
        Assert.Matches(GstRules.HsnRe, "30049099");
        Assert.DoesNotMatch(GstRules.HsnRe, "30049");
    }

    [Fact]
    public void Register_rows_of_a_bill_and_its_credit_note()
    {
        var bills = J("""
            {'items':[{'no':'INV-7','date':'2026-11-03','party':'Asha','placeOfSupply':'27','totalPaise':32900,
              'taxSummary':[{'gstRateBp':1200,'taxablePaise':20000,'cgstPaise':1200,'sgstPaise':1200},
                            {'gstRateBp':500,'taxablePaise':10000,'cgstPaise':250,'sgstPaise':250}]}]}
            """);
        var bill = Assert.Single(GstRules.RegisterDocs(bills));
        // Rates are listed in ascending order. Code 27 gives the state name alone here, unlike the
        // code-name form in table 3.2. Taxable is 20000 + 10000, CGST is 1200 + 250 = 1450, and
        // tax is CGST plus SGST, 2900. The total 32900 is the bill's own.
        Assert.Equal("5%, 12%", (string?)bill["rates"]);
        Assert.Equal("Maharashtra", (string?)bill["place"]);
        Assert.Equal(30000, P(bill, "taxablePaise"));
        Assert.Equal(1450, P(bill, "cgstPaise"));
        Assert.Equal(2900, P(bill, "taxPaise"));
        Assert.Equal(32900, P(bill, "totalPaise"));
        var rates = GstRules.RegisterRates(bills);
        Assert.Equal(["5%", "12%"], rates.Select(r => (string?)r["rate"]));
        // One row for each rate, and docs counts the bills that carry it.
        Assert.Equal(1, P(rates[0], "docs"));

        var notes = J("""
            {'items':[{'no':'CN-1','date':'2026-11-05','party':'Asha','against':'INV-7','totalPaise':5600,
              'taxSummary':[{'gstRateBp':1200,'taxablePaise':5000,'cgstPaise':300,'sgstPaise':300}]}]}
            """);
        var note = Assert.Single(GstRules.RegisterDocs(notes));
        Assert.Equal("INV-7", (string?)note["against"]);
        Assert.Equal("12%", (string?)note["rates"]);
        // The note's tax is 300 CGST + 300 SGST.
        Assert.Equal(600, P(note, "taxPaise"));
    }

    [Fact]
    public void Gstr1_b2b_rows_come_out_of_the_upload_file_in_paise_and_iso_dates()
    {
        var g1 = J("""
            {'fileName':'GSTR1.json','file':{'b2b':[{'ctin':'24AAPFU0939F1ZV','inv':[{'inum':'INV-9','idt':'03-11-2026','val':354.5,'pos':'24',
              'itms':[{'num':1,'itm_det':{'rt':18,'txval':300.42,'iamt':54.08,'csamt':0}}]}]}]}}
            """);
        // Rupee decimals become paise (354.5 gives 35450, 300.42 gives 30042, 54.08 gives 5408).
        // The dd-MM-yyyy date becomes ISO, rt 18 becomes "18%", and pos 24 gives Gujarat.
        var r = Assert.Single(GstRules.Gstr1Table(g1, "b2b"));
        Assert.Equal("24AAPFU0939F1ZV", (string?)r["gstin"]);
        Assert.Equal("INV-9", (string?)r["no"]);
        Assert.Equal("2026-11-03", (string?)r["date"]);
        Assert.Equal("Gujarat", (string?)r["place"]);
        Assert.Equal("18%", (string?)r["rate"]);
        Assert.Equal(35450, P(r, "valuePaise"));
        Assert.Equal(30042, P(r, "taxablePaise"));
        Assert.Equal(5408, P(r, "taxPaise"));
    }

    [Fact]
    public void Return_periods_give_whole_months_and_quarters()
    {
        // A "q:" key names a quarter's first month, and "m:2028-02" ends on the 29th because 2028
        // is a leap year. The last return period steps back across the year end to 2025-12. The
        // periods start with the current month and reach back to April 2024 but not March.
        Assert.Equal(("2026-01-01", "2026-03-31"), ReportRules.ReturnDates("q:2026-01"));
        Assert.Equal(("2028-02-01", "2028-02-29"), ReportRules.ReturnDates("m:2028-02"));
        Assert.Equal("m:2025-12", ReportRules.LastReturnPeriod("2026-01-15"));
        var periods = ReportRules.ReturnPeriods("2026-02-10");
        Assert.Equal("m:2026-02", periods[0].Value);
        Assert.Contains(periods, p => p.Value == "m:2024-04");
        Assert.DoesNotContain(periods, p => p.Value == "m:2024-03");
        Assert.Contains(periods, p => p.Value == "q:2025-10");
    }
}
