using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZenroZo.Desktop.Bills;

namespace ZenroZo.Desktop.Purchase;

/// <summary>Pure rules for purchase bills: the lines, sums in paise, and the bodies of the preview, save and create-item calls. Also returns, and lines read from a sheet or a read bill. No file, no window, no network.</summary>
public static class PurchaseRules
{
    public sealed record Head(string PartyId, string BillNo, string BillDate, bool WithGst, bool RatesIncludeTax,
        string BillDisc, string Other, string DueDate);

    public static readonly int[] GstRates = [0, 5, 12, 18, 28, 40];

    private static readonly Regex QtyPattern = new(@"^[0-9]{1,9}(\.[0-9]{1,3})?$");
    private static readonly Regex PctPattern = new(@"^[0-9]{1,3}(\.[0-9]{1,2})?$");
    private static readonly Regex ExpiryPattern = new(@"^([0-9]{1,2})[/-]([0-9]{2}|[0-9]{4})$");

    /// <summary>One line for a found medicine. The rate is in rupees, per strip when the item has one.</summary>
    public static PurLine LineOf(JsonNode m)
    {
        // The strip factor counts only when the item names an alternate unit and the factor parses
        // above zero. The int cast drops any fraction, so 10.5 becomes 10.
        var factor = (string?)m["altUnit"] is { Length: > 0 } && decimal.TryParse((string?)m["altUnitFactor"], NumberStyles.Number, CultureInfo.InvariantCulture, out var f) && f > 0
            ? (int)f : (int?)null;
        // The stored price is per base unit. With 250 paise and a factor of 10, the rate shown is
        // 25 rupees per strip.
        var paise = m["purchasePricePaise"] is { } p ? Js.Whole(p) : (long?)null;
        return new PurLine
        {
            VariantId = (string?)m["variantId"] ?? "", Label = (string?)m["label"] ?? "", Unit = (string?)m["unit"] ?? "",
            AltUnit = (string?)m["altUnit"], AltFactor = factor, ByStrip = factor is not null,
            Rate = paise is null ? "" : (paise.Value * (factor ?? 1) / 100m).ToString("0.##", CultureInfo.InvariantCulture),
        };
    }

    /// <summary>The expiry in a purchase bill as MM/YY, stored as the last day of the month (yyyy-MM-dd), which is how it is sent: null for an empty box, "?" for something that does not read as a month.</summary>
    public static string? ExpiryDay(string text)
    {
        var s = text.Trim();
        if (s.Length == 0) return null;
        var m = ExpiryPattern.Match(s);
        if (!m.Success) return "?";
        var month = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        // A two-digit year is read as 20YY, so 03/26 becomes 2026-03-31.
        var year = m.Groups[2].Value.Length == 2 ? 2000 + int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        // A month of 0 or 13 matches the pattern, so it is rejected here instead.
        if (month is < 1 or > 12) return "?";
        // DaysInMonth gives the true last day, so 02/24 becomes 2024-02-29.
        return new DateTime(year, month, DateTime.DaysInMonth(year, month)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>The expiry day as the box reads it: MM/YY. Empty when there is none.</summary>
    public static string ExpiryShort(string? day) => day is { Length: >= 10 }
        ? day.Substring(5, 2) + "/" + day.Substring(2, 2)
        : "";

    /// <summary>What is wrong with this line, in view words, or null when it is ready to save.</summary>
    public static string? Problem(PurLine l)
    {
        // The checks run in order and only the first failing one is shown. The quantity allows up
        // to 9 digits and 3 decimals, and zero is refused.
        if (!QtyPattern.IsMatch(l.Qty.Trim()) || decimal.Parse(l.Qty.Trim(), CultureInfo.InvariantCulture) <= 0) return "Qty?";
        // Free may be empty or zero, but it must fit the same pattern as the quantity.
        if (l.Free.Trim().Length > 0 && !QtyPattern.IsMatch(l.Free.Trim())) return "Free?";
        if (l.Rate.Trim().Length == 0 || BillRules.Money(l.Rate) is null) return "Rate?";
        var disc = l.Disc.Trim();
        // The discount is a percent with at most two decimals and no more than 100.
        if (disc.Length > 0 && (!PctPattern.IsMatch(disc) || decimal.Parse(disc, CultureInfo.InvariantCulture) > 100)) return "Disc?";
        if (ExpiryDay(l.Expiry) == "?") return "Expiry MM/YY";
        if (l.Mrp.Trim().Length > 0 && BillRules.Money(l.Mrp) is null) return "MRP?";
        return null;
    }

    /// <summary>The body of the preview call: the head's amounts and the lines, and the party only when one is chosen.</summary>
    public static JsonObject PreviewBody(Head h, IEnumerable<PurLine> lines)
    {
        var o = new JsonObject
        {
            ["withGst"] = h.WithGst, ["ratesIncludeTax"] = h.RatesIncludeTax,
            ["billDiscountPaise"] = BillRules.Money(h.BillDisc) ?? 0, ["otherChargesPaise"] = BillRules.Money(h.Other) ?? 0,
            ["lines"] = new JsonArray(lines.Select(l => (JsonNode)LineBody(l)).ToArray()),
        };
        // The party is left out entirely when none is chosen.
        if (h.PartyId.Length > 0) o["partyId"] = h.PartyId;
        return o;
    }

    /// <summary>The purchase as the server takes it: the preview body with the branch, the supplier's bill number and dates, and one payment in the chosen mode for the total unless it goes on credit. The total is also sent as the one expected.</summary>
    public static JsonObject SaveBody(string branchId, Head h, IEnumerable<PurLine> lines, string mode, long total)
    {
        var o = PreviewBody(h, lines);
        o["branchId"] = branchId;
        // Unlike the preview, the save always carries partyId, even when it is empty.
        o["partyId"] = h.PartyId;
        o["supplierInvoiceNo"] = h.BillNo.Trim();
        o["supplierInvoiceDate"] = h.BillDate;
        if (h.DueDate is { Length: 10 } due) o["dueDate"] = due;
        var paid = new JsonArray();
        // On credit, or with a zero total, the payments array goes out empty.
        if (mode != "credit" && total > 0) paid.Add(new JsonObject { ["mode"] = mode, ["amountPaise"] = total });
        o["payments"] = paid;
        o["updateCost"] = true;
        o["expectedTotalPaise"] = total;
        return o;
    }

    /// <summary>A return against a purchase. Each line carries what was bought, what has gone back already, what may still go and the quantity typed against it. The refund total, its round-off and its tax come with it.</summary>
    public static ReturnRules.Calc ReturnWork(JsonNode purchase, IReadOnlyDictionary<string, string> qty, bool roundOff)
    {
        var rows = new List<ReturnRules.Row>();
        foreach (var line in purchase["lines"]?.AsArray() ?? new JsonArray())
        {
            // A line with no readable qty counts as zero bought.
            var bought = ReturnRules.Milli((string?)line!["qty"]) ?? 0;
            var back = ReturnRules.Milli((string?)line["returnedQty"] ?? "0") ?? 0;
            var typed = qty.TryGetValue((string?)line["id"] ?? "", out var t) ? t.Trim() : "";
            string? error = null;
            long take = 0;
            if (typed.Length > 0)
            {
                var milli = ReturnRules.Milli(typed);
                var wrong = ReturnRules.QtyError(typed, (string?)line["unit"] ?? "");
                // A format error from QtyError is shown before the generic type message.
                if (milli is null || wrong is not null) error = wrong ?? Items.GridKit.T("qt.type");
                else if (milli > bought - back) error = Items.GridKit.T("qt.left", ("n", ReturnRules.FromMilli(bought - back)));
                else take = milli.Value;
            }
            // Money stays null when nothing is taken, which keeps the line out of the refund and
            // tax sums below.
            rows.Add(new ReturnRules.Row(line, bought, back, bought - back, take, error, take > 0 ? ReturnRules.LineAmounts(line, bought, back, take) : null));
        }
        // Only lines with a quantity taken feed the refund total and its round-off.
        var (total, round) = ReturnRules.Total(rows.Where(r => r.Money is not null).Sum(r => r.Money!.Total), roundOff, false, 0);
        return new ReturnRules.Calc(rows, total, round, rows.Where(r => r.Money is not null).Sum(r => r.Money!.Tax));
    }

    /// <summary>One line as the server takes it: the quantity in the unit chosen, the rate, defaults filled in. A line for an item made for it goes under that item's id.</summary>
    public static JsonObject LineBody(PurLine l)
    {
        var o = new JsonObject
        {
            ["variantId"] = l.Made ?? l.VariantId, ["qty"] = l.Qty.Trim(), ["unit"] = l.ByStrip && l.AltUnit is not null ? "alt" : "base",
            ["ratePaise"] = BillRules.Money(l.Rate) ?? 0,
            ["discountBp"] = (int)Math.Round(decimal.Parse(l.Disc.Trim().Length > 0 ? l.Disc.Trim() : "0", CultureInfo.InvariantCulture) * 100),
            ["gstRateBp"] = l.Gst * 100,
        };
        if (l.Batch.Trim().Length > 0) o["batchNo"] = l.Batch.Trim();
        // An unreadable expiry ("?") is left out rather than sent.
        if (ExpiryDay(l.Expiry) is { } day && day != "?") o["expiry"] = day;
        // A free qty of zero is not sent.
        if (l.Free.Trim().Length > 0 && decimal.Parse(l.Free.Trim(), CultureInfo.InvariantCulture) > 0)
            o["freeQty"] = l.Free.Trim();
        if (l.Mrp.Trim().Length > 0 && BillRules.Money(l.Mrp) is { } mrp)
            o["mrpPaise"] = PerBase(l, mrp);
        return o;
    }

    /// <summary>The MRP per base unit: a strip's MRP is divided by the units in a strip.</summary>
    private static long PerBase(PurLine l, long paise) => l.ByStrip && l.AltFactor is { } k
        ? (long)Math.Round(paise / (decimal)k, MidpointRounding.AwayFromZero)
        : paise;

    // --- the lines from a sheet ---
    /// <summary>What purchase sheets call their columns, squashed to lower-case letters and digits. A column not named here is left alone.</summary>
    private static readonly (string, string[])[] Headers =
    [
        ("name", ["item", "itemname", "name", "product", "productname", "description", "particulars", "particular", "medicine", "medicinename", "itemdescription", "productdescription", "goods", "nameofitem", "itemdetails", "article", "articlename", "descriptionofgoods", "commodity", "नाम", "सामान", "आइटम", "वस्तु", "उत्पाद"]),
        ("barcode", ["barcode", "ean", "eancode", "barcodeno", "barcodenumber", "upc", "gtin"]),
        ("batch", ["batch", "batchno", "batchnumber", "lot", "lotno", "bno"]),
        ("expiry", ["exp", "expiry", "expirydate", "expdate", "expdt"]),
        ("qty", ["qty", "quantity", "pcs", "qtypcs", "qnty", "quantityreceived", "received", "nos", "totalqty", "purchaseqty", "billedqty", "pieces", "noofpcs", "quantitypcs", "मात्रा", "संख्या", "नग"]),
        ("free", ["free", "freeqty", "scheme", "schemeqty", "schqty", "freequantity", "bonus", "bonusqty", "sch"]),
        ("rate", ["rate", "price", "purchaseprice", "purchaserate", "cost", "prate", "costprice", "netrate", "unitprice", "unitcost", "rateperunit", "purrate", "purprice", "purchasecost", "landingcost", "landingprice", "costrate", "tradeprice", "ptr", "dealerprice", "buyprice", "buyingprice", "rateunit", "दर", "रेट", "खरीददर", "लागत"]),
        ("disc", ["disc", "discount", "dis", "cd", "discpct", "discountpct", "discountpercent", "discper"]),
        ("gst", ["gst", "gstpct", "gstrate", "tax", "taxpct", "taxrate", "igst", "gstpercent", "taxpercent", "gstper"]),
        ("mrp", ["mrp", "mrprs", "mrprate", "mrpprice", "maxretailprice", "maximumretailprice", "एमआरपी"]),
    ];

    /// <summary>
    /// Characters in the Devanagari block are kept, so Hindi headers such as नाम still match after
    /// squashing.
    /// </summary>
    private static string Squash(string s) =>
        new(s.ToLowerInvariant().Where(c => char.IsLetterOrDigit(c) || c is >= '\u0900' and <= '\u097F').ToArray());

    /// <summary>One line read from a sheet or a bill, as the boxes take it; null where the source says nothing.</summary>
    public sealed record SheetLine(string Name, string? Barcode, string? Batch, string? Expiry, string? Qty, string? Free, string? Rate, string? Disc, int? Gst, string? Mrp);

    /// <summary>Reads the rows of a purchase sheet into lines. A field's column is found by its header, case-blind and with spaces ignored. Totals and rows with no name are dropped. Expiry comes back as MM/YY, the way the box shows it. Nothing is saved and nothing is matched here.</summary>
    public static List<SheetLine> ReadSheet(List<List<string>> table)
    {
        // The header row is the first row with any cell that names the item column. Rows above it
        // are ignored, and a sheet without such a row gives no lines.
        var at = table.FindIndex(r => r.Any(c => Headers[0].Item2.Contains(Squash(c))));
        if (at < 0) return [];
        var cols = new Dictionary<string, int>();
        for (var i = 0; i < table[at].Count; i++)
        {
            var h = Squash(table[at][i]);
            foreach (var (f, names) in Headers)
                if (!cols.ContainsKey(f) && names.Contains(h)) cols[f] = i;
        }
        var lines = new List<SheetLine>();
        // A blank cell, or a row too short to reach the column, reads as null.
        string? Cell(List<string> r, string f) => cols.TryGetValue(f, out var i) && i < r.Count && r[i].Trim().Length > 0 ? r[i].Trim() : null;
        foreach (var row in table.Skip(at + 1))
        {
            var name = Cell(row, "name");
            // Rows without a name, and total rows, are skipped.
            if (name is null || Squash(name) is "total" or "grandtotal" or "subtotal" or "nettotal") continue;
            // A trailing % is allowed. The int cast truncates, so 12.5 becomes 12.
            var gst = decimal.TryParse(Cell(row, "gst")?.TrimEnd('%'), NumberStyles.Number, CultureInfo.InvariantCulture, out var g) ? (int?)g : null;
            var exp = Cell(row, "expiry");
            var month = exp is null ? null : Items.ImportRules.MonthText(exp);
            // MonthText's MM/yyyy becomes the box's MM/YY, so 03/2026 becomes 03/26. Any other
            // shape leaves the expiry null.
            lines.Add(new SheetLine(name, Cell(row, "barcode"), Cell(row, "batch"), month is { Length: 7 } ? month[..2] + "/" + month[5..] : null,
                Cell(row, "qty"), Cell(row, "free"), Plain(Cell(row, "rate")), Cell(row, "disc")?.TrimEnd('%'), gst, Plain(Cell(row, "mrp"))));
        }
        return lines;
    }

    /// <summary>A line the bill reader found, as a sheet line, so the same matcher and fill work on both.</summary>
    public static SheetLine FromBill(Pelvolio.Desktop.BillReader.BillLine l) => new(l.Name, null, l.Batch,
        l.Expiry is { } e && System.Text.RegularExpressions.Regex.Match(e.Trim(), @"^(\d{1,2})/(\d{4})$") is { Success: true } m
            ? m.Groups[1].Value.PadLeft(2, '0') + "/" + m.Groups[2].Value[2..] : null,
        l.Qty, l.Free, Rupees(l.RatePaise), l.DiscountBp is { } d ? (d / 100m).ToString("0.##", CultureInfo.InvariantCulture) : null,
        l.GstBp is { } g && g % 100 == 0 ? (int)(g / 100) : null, Rupees(l.MrpPaise));

    /// <summary>What a purchase is read from: a sheet, a PDF or a photo; null for any other file.</summary>
    public static string? FileKind(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".xlsx" or ".xls" or ".csv" => "sheet",
        ".pdf" => "pdf",
        ".jpg" or ".jpeg" or ".png" or ".webp" or ".bmp" => "photo",
        _ => null,
    };

    /// <summary>The supplier an invoice names, as the id this shop knows it under. The tax number is tried first, then the name when exactly one supplier carries it. Otherwise the result is null and the clerk chooses.</summary>
    public static string? SupplierOf(Pelvolio.Desktop.BillReader.BillHead head, IEnumerable<JsonNode> suppliers)
    {
        // The suppliers are listed once, since both lookups below walk them.
        var list = suppliers.ToList();
        // The first supplier whose GSTIN matches, ignoring case, wins outright.
        if (head.Gstin is { Length: > 0 } gst && list.FirstOrDefault(s =>
            string.Equals((string?)s["gstin"], gst, StringComparison.OrdinalIgnoreCase)) is { } byGst) return (string?)byGst["id"];
        // A name match counts only when exactly one supplier carries that name. Two suppliers with
        // the same name give null.
        if (head.Supplier is { Length: > 0 } name && list.Where(s =>
            string.Equals(((string?)s["name"])?.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase)) is { } byName
            && byName.ToList() is { Count: 1 } exact) return (string?)exact[0]["id"];
        return null;
    }

    /// <summary>
    /// Anything other than a-z, digits or Devanagari becomes a space, so "Para-500 Tab." reads as
    /// para 500 tab.
    /// </summary>
    private static string[] Words(string s) => Regex.Replace(s.ToLowerInvariant(), @"[^a-z0-9ऀ-ॿ ]", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>The medicine a line read off a sheet belongs to, among the few a search returned. A unique barcode decides, else a unique name. Anything ambiguous stays with the clerk.</summary>
    public static JsonNode? Match(SheetLine line, IReadOnlyList<JsonNode> found)
    {
        // A barcode decides only when exactly one result carries it. Otherwise matching falls
        // through to the name.
        if (line.Barcode is { } code && found.Where(m => (string?)m["barcode"] == code).ToList() is { Count: 1 } byCode) return byCode[0];
        var want = Words(line.Name);
        var byName = found.Where(m => string.Join(' ', Words((string?)m["label"] ?? "")) == string.Join(' ', want)).ToList();
        return byName.Count == 1 ? byName[0] : null;
    }

    /// <summary>A sheet line the register has no item for, as a new line. It takes a fresh id as key and variant, is marked new, and carries the sheet's name and barcode.</summary>
    public static PurLine NewLine(SheetLine r)
    {
        // The same fresh id serves as key and variant, and NewMedicineBody later sends that key as
        // the item's id.
        var key = Guid.NewGuid().ToString();
        return new PurLine { Key = key, VariantId = key, Label = r.Name.Trim(), Unit = "PAC", IsNew = true, Barcode = r.Barcode };
    }

    /// <summary>What the fields say, as the server's create-medicine takes it. The supplier's rate goes in as the item's purchase price. MRP and barcode come from the line. The sale price is the MRP, else the rate.</summary>
    public static JsonObject NewMedicineBody(PurLine l)
    {
        var purchase = l.Rate.Trim().Length > 0 ? BillRules.Money(l.Rate) : null;
        var mrp = l.Mrp.Trim().Length > 0 ? BillRules.Money(l.Mrp) : null;
        // The sale price falls back from MRP to the rate, and to 0 when both are empty.
        var variant = new JsonObject { ["salePricePaise"] = mrp ?? purchase ?? 0 };
        if (mrp is { } m) variant["mrpPaise"] = m;
        if (purchase is { } p) variant["purchasePricePaise"] = p;
        if (l.Barcode is { Length: > 0 } b) variant["barcode"] = b;
        return new JsonObject
        {
            ["id"] = l.Key, ["name"] = l.Label.Trim().Take(120).ToArray() is { } n ? new string(n) : l.Label.Trim(),
            ["baseUnit"] = l.Unit.Length > 0 ? l.Unit : "PAC", ["gstRateBp"] = l.Gst * 100,
            ["variants"] = new JsonArray(variant),
        };
    }

    /// <summary>The figures a sheet gives, over a line already on screen: quantity, free qty, rate, discount, GST, batch, expiry, MRP. A GST rate that is not one of the rates the box shows is left out.</summary>
    public static PurLine Fill(PurLine l, SheetLine r)
    {
        if (r.Qty is { } q) l.Qty = q;
        if (r.Free is { } f) l.Free = f;
        if (r.Rate is { } rate) l.Rate = rate;
        if (r.Disc is { } disc) l.Disc = disc;
        // A GST not in GstRates, such as 15, leaves the line's GST as it was.
        if (r.Gst is { } gt && GstRates.Contains(gt)) l.Gst = gt;
        // Batch numbers are kept in upper case.
        if (r.Batch is { } b) l.Batch = b.ToUpperInvariant();
        if (r.Expiry is { } e) l.Expiry = e;
        if (r.Mrp is { } mrp) l.Mrp = mrp;
        return l;
    }

    /// <summary>A month written as yyyy-MM, in words (Mar 2026); the text as it stands when it does not read as one.</summary>
    public static string MonthWord(string ym)
    {
        // Appending -01 lets the exact parse check the month. Text like 2026-13 comes back
        // unchanged.
        if (!DateTime.TryParseExact(ym + "-01", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return ym;
        return d.ToString("MMM yyyy", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The rupee sign and thousands commas are removed, so ₹1,250.50 becomes 1250.50.
    /// </summary>
    internal static string? Plain(string? s) => s?.Replace("₹", "", StringComparison.Ordinal).Replace(",", "", StringComparison.Ordinal).Trim();

    /// <summary>
    /// The value always has two decimals, so 12345 paise gives 123.45.
    /// </summary>
    internal static string? Rupees(long? paise) => paise is { } p ? (p / 100m).ToString("0.00", CultureInfo.InvariantCulture) : null;
}
