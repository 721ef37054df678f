/*
 * Holds the Add/Edit Medicine form's rules as static helpers, so they can be tested apart from the
 * view. Typed text is turned into paise, months and quantities, and Check validates a MedicineForm
 * into errors keyed by field. ProductBody builds the create request from that form. EditBody
 * reuses ProductBody and then merges the server's stored product so keys the form does not edit
 * survive. FormOf runs the other way, from a server product to form text, and FieldOf maps server
 * error paths back to the same keys that Check uses.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZenroZo.Infrastructure.Services;

namespace ZenroZo.Desktop.Items;

/// <summary>Pure rules behind the Add/Edit Medicine form: strip math, the money/date
/// maths, validation and the exact cloud product JSON — kept out of the view so they are testable.
/// Values are invariant strings; the money parser accepts "₹" and thousands commas.</summary>
public static partial class AddMedicineRules
{
    /// <summary>
    /// Form names the form offers; FormOf also uses this list to reject an unknown stored form and
    /// fall back to "Tablet".
    /// </summary>
    public static readonly string[] Forms =
        { "Tablet", "Capsule", "Syrup", "Suspension", "Injection", "Drops", "Ointment", "Cream", "Gel",
          "Powder", "Inhaler", "Lotion", "Spray", "Other" };

    /// <summary>
    /// Base-unit codes with their labels; the codes are what UnitForForm returns and what
    /// ProductBody sends as baseUnit.
    /// </summary>
    public static readonly (string Code, string Label)[] Units =
    {
        ("TBS", "Tablets"), ("BTL", "Bottles"), ("PCS", "Pieces (tube, vial)"),
        ("PAC", "Packs (strip)"), ("BOX", "Box"), ("UNT", "Units"),
        ("MLT", "Millilitres"), ("GMS", "Grams"),
    };

    /// <summary>Unit by the form's commonest count — the helper value, never forced.</summary>
    public static string UnitForForm(string form) => form switch
    {
        "Tablet" or "Capsule" => "TBS",
        "Syrup" or "Lotion" or "Suspension" or "Drops" or "Spray" => "BTL",
        "Ointment" or "Cream" or "Gel" or "Inhaler" or "Injection" => "PCS",
        "Powder" => "PAC",
        _ => "UNT",
    };

    /// <summary>
    /// GST rates in basis points with their labels, so 500 means 5%; FormOf defaults to 500 when
    /// the product has no rate.
    /// </summary>
    public static readonly (int, string)[] Gst = { (0, "0%"), (500, "5%"), (1200, "12% (old)"), (1800, "18%") };

    /// <summary>
    /// The empty entry means no schedule: ProductBody then leaves the key out, and EditBody removes
    /// it from the stored details.
    /// </summary>
    public static readonly string[] Schedules = { "", "H", "H1", "X", "G", "OTC" };

    /// <summary>Accepted month/expiry spellings (common Indian pharmacy formats).</summary>
    private static readonly string[] MonthFormats =
        { "MM/yyyy", "M/yyyy", "MM-yyyy", "M-yyyy", "MMM yyyy", "MMMM yyyy",
          "MMM-yyyy", "yyyy-MM", "MM/yy", "M/yy", "MMM yy" };

    /// <summary>
    /// Prices allow at most two decimals, so the value scaled to paise is always a whole number.
    /// </summary>
    [GeneratedRegex(@"^[0-9]+(\.[0-9]{1,2})?$")] private static partial Regex PriceText();
    /// <summary>
    /// Quantities allow up to three decimals and no sign, so a negative quantity never passes
    /// QtyOk.
    /// </summary>
    [GeneratedRegex(@"^[0-9]+(\.[0-9]{1,3})?$")] private static partial Regex QtyText();
    /// <summary>
    /// An HSN code is accepted only at 4, 6 or 8 digits, so a 5-digit entry fails.
    /// </summary>
    [GeneratedRegex(@"^(\d{4}|\d{6}|\d{8})$")] private static partial Regex HsnText();
    /// <summary>
    /// A barcode must be 3 to 48 ASCII letters or digits, with no spaces or dashes.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z0-9]{3,48}$")] private static partial Regex BarcodeText();
    /// <summary>
    /// A strip size is 1 to 4 digits; StripOf then also refuses 0 and 1.
    /// </summary>
    [GeneratedRegex(@"^[0-9]{1,4}$")] private static partial Regex StripText();

    /// <summary>Money field → paise, or null when it is not money-shaped.</summary>
    public static long? ToPaise(string text)
    {
        // The rupee sign and thousands commas are removed before matching, so "₹1,234.50" becomes
        // "1234.50" and then 123450 paise.
        var s = text.Replace("₹", "", StringComparison.Ordinal)
            .Replace(",", "", StringComparison.Ordinal).Trim();
        // Anything else that is not a plain positive amount, such as "12.345" or "-5", returns
        // null rather than throwing.
        if (!PriceText().IsMatch(s)) return null;
        return (long)Math.Round(decimal.Parse(s, CultureInfo.InvariantCulture) * 100m);
    }

    /// <summary>
    /// Trims before matching, so stray spaces around a quantity are allowed.
    /// </summary>
    private static bool QtyOk(string q) => QtyText().IsMatch(q.Trim());
    /// <summary>
    /// Text that is not a valid quantity counts as 0, which makes it look like a blank row to
    /// TotalQty, StockBatches and the batch loop in Check.
    /// </summary>
    private static decimal QtyOf(string q) => QtyOk(q) ? decimal.Parse(q.Trim(), CultureInfo.InvariantCulture) : 0m;

    /// <summary>The expiry a month-only pick denotes: its last day.</summary>
    public static string MonthEnd(string month)
    {
        // Expects the picker's "yyyy-MM" shape, with the year in characters 0–3 and the month in
        // 5–6; a shorter or different string throws.
        var y = int.Parse(month[..4], CultureInfo.InvariantCulture);
        var m = int.Parse(month[5..7], CultureInfo.InvariantCulture);
        // DaysInMonth gives the true last day, so a February in a leap year ends on the 29th.
        return new DateTime(y, m, DateTime.DaysInMonth(y, m))
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    /// <summary>A typed month parsed into the YYYY-MM picker value; null when unparsable.</summary>
    public static string? ParseMonth(string text)
    {
        // Whitespace-only input counts as empty and gives null.
        var s = text.Trim();
        if (s.Length == 0) return null;
        // Tries the invariant culture first, then en-IN, so month names written either way are
        // accepted.
        foreach (var culture in new[] { CultureInfo.InvariantCulture, CultureInfo.GetCultureInfo("en-IN") })
        {
            // The text must match one of MonthFormats exactly; the first culture and format that
            // parse win, and the result keeps only year and month.
            if (DateTime.TryParseExact(s, MonthFormats, culture, DateTimeStyles.None, out var d))
                return d.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        }
        // Null tells the caller that no format matched.
        return null;
    }

    /// <summary>The expiry as the field shows it.</summary>
    public static string MonthText(string month) => MedicineRules.ExpiryMonth(month + "-01");

    /// <summary>Stock on hand = the sum of the stocked batch rows.</summary>
    public static decimal TotalQty(MedicineForm f) => f.Batches.Sum(b => QtyOf(b.Qty));

    /// <summary>The rows that carry stock (Qty &gt; 0), in order.</summary>
    public static List<BatchRow> StockBatches(MedicineForm f) =>
        f.Batches.Where(b => QtyOf(b.Qty) > 0m).ToList();

    // ----- validation -------------------------------------------------------------

    /// <summary>Every field problem by its own key plus non-blocking warnings.
    /// Stocked batch rows are an error when <paramref name="canStock"/> is false.</summary>
    public static (Dictionary<string, string> Errors, List<string> Warnings) Check(
        MedicineForm f, string today, bool canStock)
    {
        // Each error has one slot per field key, so a later rule for the same key replaces an
        // earlier message.
        var errs = new Dictionary<string, string>();
        var warns = new List<string>();
        // A name of fewer than two characters, after trimming, is an error.
        if (f.Name.Trim().Length < 2) errs["name"] = "am.e.name".T();
        if (string.IsNullOrEmpty(f.Form)) errs["form"] = "am.e.form".T();
        if (f.Company.Trim().Length == 0) errs["company"] = "am.e.company".T();
        if (f.Salt.Trim().Length == 0) errs["salt"] = "am.e.salt".T();
        // HSN and barcode are optional: they are checked only when something was typed.
        if (f.Hsn.Trim().Length > 0 && !HsnText().IsMatch(f.Hsn.Trim())) errs["hsn"] = "am.e.hsn".T();
        if (f.Barcode.Trim().Length > 0 && !BarcodeText().IsMatch(f.Barcode.Trim())) errs["barcode"] = "am.e.barcode".T();
        // A blank purchase price is allowed and stays null; MRP and sale price below it are always
        // required.
        long? purchase = f.Purchase.Trim().Length > 0 ? ToPaise(f.Purchase) : null;
        long? mrp = ToPaise(f.Mrp);
        long? sale = ToPaise(f.Sale);
        // A purchase price that was typed but cannot be read as money is an error, which is
        // different from leaving it blank.
        if (f.Purchase.Trim().Length > 0 && purchase is null) errs["purchase"] = "am.e.price".T();
        // The `is null or <= 0` pattern catches both unreadable text and a zero amount.
        if (mrp is null or <= 0) errs["mrp"] = "am.e.mrp".T();
        if (sale is null or <= 0) errs["sale"] = "am.e.sale".T();
        // When both prices are readable and sale exceeds MRP, this replaces any earlier sale
        // message.
        if (mrp is > 0 and > 0 && sale > mrp) errs["sale"] = "am.e.saleOverMrp".T();
        // A purchase price above MRP replaces the purchase error slot.
        if (mrp is > 0 && purchase is > 0 && purchase > mrp) errs["purchase"] = "am.e.purchaseOverMrp".T();
        // A sale below purchase only warns, and only when the sale field has no error of its own.
        if (purchase is > 0 && sale is > 0 && sale < purchase && !errs.ContainsKey("sale"))
            warns.Add("am.w.loss".T());
        // A blank minimum stock is fine; typed text must be a valid quantity.
        if (f.MinStock.Trim().Length > 0 && !QtyOk(f.MinStock)) errs["minStock"] = "am.e.number".T();
        long? wholesale = f.Wholesale.Trim().Length > 0 ? ToPaise(f.Wholesale) : null;
        // The pattern binds as `wholesale is (null or <= 0)`, so typed wholesale text must be a
        // positive amount; the MRP comparison runs only when that first test passes.
        if (f.Wholesale.Trim().Length > 0 && wholesale is null or <= 0)
            errs["wholesale"] = "am.e.price".T();
        else if (mrp is > 0 && wholesale is > 0 && wholesale > mrp)
            errs["wholesale"] = "am.e.wholesaleOverMrp".T();
        // The else belongs to the inner if: an invalid strip such as "1" is an error, and a valid
        // strip on a PAC base unit is a different error.
        if (f.Strip.Trim().Length > 0)
            if (StripOf(f) is null) errs["strip"] = "am.e.strip".T();
            else if (f.Unit == "PAC")
                errs["strip"] = "am.e.stripPac".T();

        // Blank batch rows are free; only rows that carry stock are checked in full.
        var stocked = new HashSet<string>();
        // Errors are keyed by row index, such as "batches.2.qty", so the view can mark a single
        // row.
        for (var i = 0; i < f.Batches.Count; i++)
        {
            var b = f.Batches[i];
            // Unreadable quantity text is reported here; QtyOf then gives 0 and the row skips the
            // rest of the checks.
            if (b.Qty.Trim().Length > 0 && !QtyOk(b.Qty)) errs[$"batches.{i}.qty"] = "am.e.number".T();
            // Rows with no stock need no batch number or expiry.
            if (QtyOf(b.Qty) <= 0m) continue;
            // Users who may not stock are blocked on every stocked row, but the row's other checks
            // still run.
            if (!canStock) errs[$"batches.{i}.qty"] = "am.e.stockRole".T();
            if (b.BatchNo.Trim().Length == 0) errs[$"batches.{i}.batchNo"] = "am.e.batchNo".T();
            // Expiry is compared as its last day against today's "yyyy-MM-dd", using ordinal order
            // because ISO text sorts in date order; an expiry month that has already ended is an
            // error.
            if (b.Expiry.Length == 0) errs[$"batches.{i}.expiry"] = "am.e.expiry".T();
            else if (string.CompareOrdinal(MonthEnd(b.Expiry), today) < 0)
                errs[$"batches.{i}.expiry"] = "am.e.expired".T();
            else if ((DateTime.ParseExact(MonthEnd(b.Expiry), "yyyy-MM-dd", CultureInfo.InvariantCulture)
                      - DateTime.ParseExact(today, "yyyy-MM-dd", CultureInfo.InvariantCulture)).TotalDays <= 90)
                warns.Add("am.w.expiring".T(
                    ("b", b.BatchNo.Length > 0 ? b.BatchNo : (i + 1).ToString(CultureInfo.InvariantCulture))));
            // Both dates are "yyyy-MM" text, so a manufacture month equal to or after the expiry
            // month is an error.
            if (b.Mfg.Length > 0 && b.Expiry.Length > 0 && string.CompareOrdinal(b.Mfg, b.Expiry) >= 0)
                errs[$"batches.{i}.mfg"] = "am.e.mfgAfter".T();
            // today[..7] is the current "yyyy-MM"; a future manufacture month replaces the
            // mfgAfter message in the same slot.
            if (b.Mfg.Length > 0 && string.CompareOrdinal(b.Mfg, today[..7]) > 0) errs[$"batches.{i}.mfg"] = "am.e.mfgFuture".T();
            // Batch numbers are compared trimmed and upper-cased, so "ab1" and "AB1 " clash; the
            // second row holding the number gets the error.
            var key = b.BatchNo.Trim().ToUpperInvariant();
            if (key.Length > 0 && !stocked.Add(key)) errs[$"batches.{i}.batchNo"] = "am.e.sameBatch".T();
        }
        // Schedule X only warns and never blocks a save.
        if (f.Schedule == "X") warns.Add("am.w.scheduleX".T());
        return (errs, warns);
    }

    // ----- cloud JSON shapes -----------------------------------------------------------------------

    /// <summary>The single strip factor: 0/1 means none — never a factor.</summary>
    public static int? StripOf(MedicineForm f)
    {
        // Blank or non-numeric strip text gives null, the same result as no strip.
        if (!StripText().IsMatch(f.Strip.Trim())) return null;
        var n = int.Parse(f.Strip.Trim(), CultureInfo.InvariantCulture);
        // A strip size of 10 gives 10; 0 or 1 gives null, because a factor below 2 would mean no
        // strip at all.
        return n >= 2 ? n : null;
    }

    /// <summary>New medicine → the product request body (requires categoryId). The first stocked
    /// batch row rides along as the opening stock.</summary>
    public static JsonObject ProductBody(MedicineForm f, string categoryId)
    {
        // Salt, form and schedule go under details.custom rather than as top-level product fields.
        var custom = new JsonObject { ["salt"] = f.Salt.Trim(), ["form"] = f.Form };
        if (f.Schedule.Length > 0) custom["schedule"] = f.Schedule;
        var details = new JsonObject { ["custom"] = custom };
        // The manufacture month comes from the first row that has one, stocked or not, and is sent
        // in "MM/yyyy" order.
        var mfg = f.Batches.FirstOrDefault(b => b.Mfg.Length > 0);
        if (mfg is not null) details["mfg"] = mfg.Mfg[5..7] + "/" + mfg.Mfg[..4];
        // Blank optional text goes out as JSON null via TrimmedOrNull, not as an empty string.
        var body = new JsonObject
        {
            ["name"] = f.Name.Trim(),
            ["categoryId"] = categoryId,
            ["brand"] = f.Company.Trim(),
            ["hsnCode"] = TrimmedOrNull(f.Hsn),
            ["gstRateBp"] = f.GstBp,
            ["baseUnit"] = f.Unit,
            ["trackStock"] = true,
            ["lowStockQty"] = TrimmedOrNull(f.MinStock),
            ["rack"] = TrimmedOrNull(f.Rack),
            ["details"] = details,
            ["variants"] = new JsonArray
            {
                new JsonObject
                {
                    // Prices are sent as paise; these assume Check has already passed, since
                    // unreadable text would go out as null.
                    ["salePricePaise"] = ToPaise(f.Sale),
                    ["mrpPaise"] = ToPaise(f.Mrp),
                    ["purchasePricePaise"] = f.Purchase.Trim().Length > 0 ? ToPaise(f.Purchase) : null,
                    ["wholesalePricePaise"] = f.Wholesale.Trim().Length > 0 ? ToPaise(f.Wholesale) : null,
                    ["barcode"] = TrimmedOrNull(f.Barcode),
                },
            },
        };
        // A strip of n adds an alt unit of packs holding n base units, with the factor sent as
        // text.
        if (StripOf(f) is int n)
        {
            body["altUnit"] = "PAC";
            body["altUnitFactor"] = n.ToString(CultureInfo.InvariantCulture);
        }
        // Only the first stocked row becomes opening stock; any later stocked rows are not in this
        // body.
        var opening = StockBatches(f).FirstOrDefault();
        if (opening is not null)
        {
            // The quantity is sent as the trimmed text inside a one-element array.
            body["openingQty"] = new JsonArray(opening.Qty.Trim());
            // The expiry is sent as the month's last day; a stocked row is given a nonblank expiry
            // by Check.
            body["openingBatch"] = new JsonObject
            {
                ["batchNo"] = opening.BatchNo.Trim(),
                ["expiry"] = MonthEnd(opening.Expiry),
            };
        }
        // The body is complete for a create; EditBody adapts it for updates.
        return body;
    }

    /// <summary>server product → form (money in paise out as money).</summary>
    public static MedicineForm FormOf(JsonNode p)
    {
        // Missing nodes yield null all the way down, so every field below falls back to a default
        // instead of throwing.
        var custom = p["details"]?["custom"] as JsonObject;
        // Only the first variant feeds the form; EditBody carries the rest back unchanged.
        var variant = p["variants"]?[0];
        return new MedicineForm
        {
            Name = (string?)p["name"] ?? "",
            Form = (string?)custom?["form"] is { } f && Forms.Contains(f) ? f : "Tablet",
            Company = (string?)p["brand"] ?? "",
            Salt = (string?)custom?["salt"] ?? (string?)custom?["composition"] ?? "",
            Category = (string?)p["category"]?["name"] ?? "",
            Hsn = (string?)p["hsnCode"] ?? "",
            Barcode = (string?)variant?["barcode"] ?? "",
            Schedule = (string?)custom?["schedule"] ?? "",
            Unit = (string?)p["baseUnit"] ?? "TBS",
            GstBp = p["gstRateBp"] is { } g ? (int)Js.Whole(g) : 500,
            MinStock = (string?)p["lowStockQty"] is { } low ? MedicineRules.Qty(low) : "",
            Rack = (string?)p["rack"] ?? "",
            Mrp = MoneyOf(variant?["mrpPaise"]),
            Sale = MoneyOf(variant?["salePricePaise"]),
            Purchase = MoneyOf(variant?["purchasePricePaise"]),
            Wholesale = MoneyOf(variant?["wholesalePricePaise"]),
            Strip = (string?)p["altUnit"] == "PAC" && (string?)p["altUnitFactor"] is { } a ? MedicineRules.Qty(a) : "",
            Active = (bool?)p["active"] != false,
        };
    }

    /// <summary>Edit save → the update body: the opening stock keys drop out, the server's own
    /// details are kept with salt/form/schedule overlaid, a missing strip clears the alt unit,
    /// and the first variant is overlaid in place; extras ride back via the shared variant shape.</summary>
    public static JsonObject EditBody(MedicineForm f, string categoryId, JsonNode product)
    {
        // Starts from the create body so both requests share field names and price handling.
        var b = ProductBody(f, categoryId);
        // Opening stock is only for a create, so both keys are dropped.
        b.Remove("openingQty");
        b.Remove("openingBatch");
        // The server's details are cloned so keys the form does not edit survive; this also
        // replaces the mfg that ProductBody derived.
        var details = product["details"]?.DeepClone() as JsonObject ?? new JsonObject();
        // Cloning keeps the passed product unchanged, and lets the new nodes be attached to b,
        // since a JsonNode can have only one parent.
        var custom = details["custom"]?.DeepClone() as JsonObject ?? new JsonObject();
        custom["salt"] = f.Salt.Trim();
        custom["form"] = f.Form;
        if (f.Schedule.Length > 0) custom["schedule"] = f.Schedule;
        else custom.Remove("schedule");
        details["custom"] = custom;
        b["details"] = details;
        if (StripOf(f) is null)
        {
            // Explicit nulls, not missing keys, are sent so a removed strip clears the stored alt
            // unit.
            b["altUnit"] = null;
            b["altUnitFactor"] = null;
        }
        b["active"] = f.Active;
        // A product with no variants gets the form's variant on its own.
        var variants = product["variants"]?.AsArray() ?? new JsonArray();
        // Cloned below because this node already belongs to b's variants array.
        var first = (JsonObject)b["variants"]![0]!;
        // Otherwise the first server variant is overlaid with the form's prices and barcode, and
        // later variants pass through reshaped but not altered.
        b["variants"] = variants.Count == 0
            ? new JsonArray(first.DeepClone())
            : new JsonArray([Overlay(variants[0]!, first), ..variants.Skip(1).Select(v => Overlay(v!, null))]);
        return b;
    }

    /// <summary>server variant → the shared variant shape (money in paise, id/sku riding along).</summary>
    internal static JsonObject Overlay(JsonNode v, JsonObject? over)
    {
        // Every listed key is written even when absent on the server, as JSON null; attributes
        // default to an empty object and active defaults to true.
        var o = new JsonObject
        {
            ["id"] = v["id"]?.DeepClone(),
            ["sku"] = v["sku"]?.DeepClone(),
            ["barcode"] = v["barcode"]?.DeepClone(),
            ["attributes"] = v["attributes"]?.DeepClone() ?? new JsonObject(),
            ["mrpPaise"] = v["mrpPaise"]?.DeepClone(),
            ["salePricePaise"] = v["salePricePaise"]?.DeepClone(),
            ["wholesalePricePaise"] = v["wholesalePricePaise"]?.DeepClone(),
            ["wholesaleMinQty"] = v["wholesaleMinQty"]?.DeepClone(),
            ["purchasePricePaise"] = v["purchasePricePaise"]?.DeepClone(),
            ["active"] = v["active"]?.DeepClone() ?? (JsonNode)true,
        };
        // Override keys win, including nulls, so a price left blank on the form clears that price
        // on the first variant.
        if (over is not null) foreach (var (k, val) in over) o[k] = val?.DeepClone();
        return o;
    }

    /// <summary>
    /// Whitespace-only text becomes null so optional fields are left unset.
    /// </summary>
    internal static string? TrimmedOrNull(string s) => s.Trim().Length > 0 ? s.Trim() : null;
    /// <summary>
    /// 12345 paise becomes "123.45"; a missing value becomes empty text.
    /// </summary>
    internal static string MoneyOf(JsonNode? paise) => paise is null ? "" :
        ((decimal)Js.Whole(paise) / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    // ----- name matching ---------------------------------------------

    /// <summary>Whether the label holds any typed word of three or more letters,
    /// case-insensitive; true when no such word was typed.</summary>
    public static bool NamesMatch(string typed, string label)
    {
        // Anything outside a–z splits words, so digits and non-ASCII letters are dropped;
        // "Paracetamol 500mg" keeps only "paracetamol", since "mg" is too short.
        var words = NotLetters().Split(typed.ToLowerInvariant()).Where(w => w.Length >= 3).ToList();
        // With no usable word there is nothing to contradict the label, so it counts as a match.
        if (words.Count == 0) return true;
        var name = label.ToLowerInvariant();
        return words.Any(w => name.Contains(w, StringComparison.Ordinal));
    }

    /// <summary>
    /// Applied after lower-casing, so capital letters are already folded to a–z.
    /// </summary>
    [GeneratedRegex("[^a-z]+")] private static partial Regex NotLetters();

    /// <summary>server problem path → our field key (unlisted paths pass through).</summary>
    public static string FieldOf(string serverPath) => serverPath switch
    {
        "name" => "name",
        "brand" => "company",
        "hsnCode" => "hsn",
        "variants.0.barcode" => "barcode",
        "variants.0.salePricePaise" => "sale",
        "variants.0.mrpPaise" => "mrp",
        "variants.0.purchasePricePaise" => "purchase",
        "variants.0.wholesalePricePaise" => "wholesale",
        "altUnit" or "altUnitFactor" => "strip",
        "lowStockQty" => "minStock",
        "openingQty" or "openingQty.0" => "batches.0.qty",
        _ => serverPath,
    };
}
