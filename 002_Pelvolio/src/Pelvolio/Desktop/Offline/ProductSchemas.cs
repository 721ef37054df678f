/*
 * Builds the validation shapes for creating and updating a product and its variants from Z field
 * builders, plus checks that span the whole request. Create and Update both reuse the field list
 * from Shape. Create supplies defaults for itemType, cessRateBp and the boolean flags, while
 * Update wraps every field in Optional. Both then run WithRules, which passes RuleErrors'
 * field-keyed messages to the add callback, so unit pairing, variant counts and repeated codes are
 * reported on the same keys as field errors. Detail objects and variant attributes are rebuilt by
 * transforms that drop blank entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Pelvolio.Desktop.Rules;

namespace Pelvolio.Desktop.Offline;

/// Product admin contracts for creating and updating items.
public static class ProductSchemas
{
    /// <summary>
    /// Holds the first item of each tuple in Rules.Qty.Units, so baseUnit and altUnit accept
    /// exactly those codes.
    /// </summary>
    static readonly string[] UnitCodes = Rules.Qty.Units.Select(u => u.Item1).ToArray();
    /// <summary>
    /// GST rates in basis points, so 1800 stands for 18%; GstRate accepts only values in this set.
    /// </summary>
    static readonly HashSet<long> GstBps = new() { 0, 25, 300, 500, 1800, 4000, 1200, 2800 };
    /// <summary>
    /// Up to 11 integer digits and an optional dot with 1 to 3 decimals: "1.250" passes, while
    /// "1.", "-1" and "1,5" fail.
    /// </summary>
    static readonly Regex QtyPattern = new(@"^[0-9]{1,11}(\.[0-9]{1,3})?$");
    static readonly Regex SkuPattern = new(@"^[A-Za-z0-9\-_/.]{1,40}$");
    internal static readonly Regex BarcodePattern = new(@"^[A-Za-z0-9\-.]{3,48}$");
    /// <summary>
    /// Exactly 4, 6 or 8 digits; a 5- or 7-digit code fails.
    /// </summary>
    internal static readonly Regex HsnPattern = new(@"^([0-9]{4}|[0-9]{6}|[0-9]{8})$");
    /// <summary>
    /// Two-digit month 01 to 12, a slash, then a year from 2000 to 2099; "5/2027" fails because the
    /// month needs two digits.
    /// </summary>
    internal static readonly Regex MonthYear = new(@"^(0[1-9]|1[0-2])/20[0-9]{2}$");
    /// <summary>
    /// Starts with a lowercase letter, followed by up to 23 lowercase letters, digits or
    /// underscores, so a key has at most 24 characters.
    /// </summary>
    static readonly Regex CustomKey = new(@"^[a-z][a-z0-9_]{0,23}$");

    static double? N(JsonNode? v) => Z.NumberOf(v);
    /// <summary>
    /// Gives the text only when the node is a JSON string value; numbers, booleans, objects, arrays
    /// and null all give null.
    /// </summary>
    static string? Str(JsonNode? v) => v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;

    // "" becomes null; an absent field stays absent.
    static Z OptText(int max) => Z.String(c => c.Trim().Max(max)).Nullish().Transform((present, v) =>
        present ? (true, string.IsNullOrEmpty(Str(v)) ? null : v) : (false, null));
    /// <summary>
    /// Requires a whole number from 0 to 1e11; intMessage lets a caller replace the default
    /// non-integer message.
    /// </summary>
    static Z Paise(string? intMessage = null) => Z.Number(c => c.Int(intMessage).Min(0).Max(1e11));
    static Z OptPaise => Paise("Use paise (whole number)").Nullish();
    static Z Qty() => Z.String(c => c.Trim().Regex(QtyPattern, "Up to 3 decimals, e.g. 1.250"));
    /// <summary>
    /// The extra parse under the invariant culture rejects zero: "0" and "0.000" match the pattern
    /// but fail with "Must be more than 0".
    /// </summary>
    static Z PositiveQty() => Z.String(c => c.Trim().Regex(QtyPattern, "Up to 3 decimals, e.g. 1.250")
        .Refine(s => double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && x > 0, "Must be more than 0"));
    /// <summary>
    /// As in OptText, a blank value becomes null before the pattern check, and the refinement lets
    /// null through, so an empty code is accepted and a non-empty one must match pattern.
    /// </summary>
    static Z CodeField(int max, Regex pattern, string message) =>
        Z.String(c => c.Trim().Max(max)).Nullish().Transform((present, v) =>
            present ? (true, string.IsNullOrEmpty(Str(v)) ? null : v) : (false, null))
         .Refine(v => v is null || pattern.IsMatch(Str(v)!), message);

    /// <summary>
    /// Casts to long for the set lookup, so 1800 passes and 1750 gets the list message.
    /// </summary>
    static Z GstRate() => Z.Number(c => c.Int().Refine(v => GstBps.Contains((long)v), "Choose a GST rate from the list"));

    /// <summary>
    /// Copies only the non-empty text fields, a warrantyMonths whose Js.Whole result isn't 0, and
    /// custom entries that aren't an empty string. It returns null when nothing is left, so an
    /// all-blank details object becomes null.
    /// </summary>
    static JsonObject? CleanDetails(JsonObject d)
    {
        var o = new JsonObject();
        foreach (var k in new[] { "model", "description", "expiry", "mfg" })
        {
            var s = Str(d[k]);
            if (s is { Length: > 0 }) o[k] = s;
        }
        var wm = d["warrantyMonths"];
        if (wm is not null && Js.Whole(wm) != 0) o["warrantyMonths"] = wm.DeepClone();
        if (d["custom"] is JsonObject c)
        {
            var co = new JsonObject();
            foreach (var (k, v) in c) if (Str(v) != "") co[k] = v?.DeepClone();
            if (co.Count > 0) o["custom"] = co;
        }
        return o.Count > 0 ? o : null;
    }

    /// <summary>
    /// create selects the defaulted form of itemType, cessRateBp and the flags; Update wraps every
    /// entry in Optional.
    /// </summary>
    static List<(string, Z)> Shape(bool create) => new()
    {
        ("name", Z.String(c => c.Trim().Min(2, "Item name is too short").Max(120))),
        ("alias", OptText(120)),
        ("categoryId", Z.Uuid().Nullish()),
        ("brand", OptText(60)),
        ("itemType", create
            ? Z.Enum("goods", "service").Default(() => "goods")
            : Z.Enum("goods", "service")),
        ("hsnCode", CodeField(8, HsnPattern, "HSN/SAC must be 4, 6 or 8 digits")),
        ("gstRateBp", GstRate()),
        ("cessRateBp", create ? Z.Number(c => c.Int().Min(0).Max(50000)).Default(() => 0)
                              : Z.Number(c => c.Int().Min(0).Max(50000))),
        ("gstPriceBand", Z.Object([
            ("limitPaise", Z.Number(c => c.Int().Min(100).Max(1e8))),
            ("aboveRateBp", GstRate())], true).Nullish()),
        ("priceIncludesTax", create ? Z.Bool().Default(() => true) : Z.Bool()),
        ("baseUnit", Z.Enum(UnitCodes)),
        ("altUnit", Z.Enum(UnitCodes).Nullish()),
        ("altUnitFactor", PositiveQty().Nullish()),
        ("hasVariants", create ? Z.Bool().Default(() => false) : Z.Bool()),
        ("trackStock", create ? Z.Bool().Default(() => true) : Z.Bool()),
        ("lowStockQty", Qty().Nullish()),
        ("rack", OptText(30)),
        ("variantAxes", Z.Array(Z.String(c => c.Trim().Min(1).Max(20)), max: 2).Nullish()),
        ("details", Details.Nullish()),
    };

    /// <summary>
    /// expiry and mfg accept "" as well as MM/YYYY, so a cleared date passes validation and is then
    /// dropped by CleanDetails in the transform.
    /// </summary>
    static readonly Z Details = Z.Object([
            ("model", Z.String(c => c.Trim().Max(60)).Optional()),
            ("description", Z.String(c => c.Trim().Max(300)).Optional()),
            ("expiry", Z.String(c => c.Trim().Refine(s => s == "" || MonthYear.IsMatch(s), "Expiry as MM/YYYY, e.g. 05/2027")).Optional()),
            ("mfg", Z.String(c => c.Trim().Refine(s => s == "" || MonthYear.IsMatch(s), "Mfg date as MM/YYYY, e.g. 01/2026")).Optional()),
            ("warrantyMonths", Z.Number(c => c.Int().Min(0).Max(240)).Nullable().Optional()),
            ("custom", Z.Record(CustomKey, Z.String(c => c.Trim().Max(100)))
                .Refine(c => ((JsonObject)c!).Count <= 10, "Too many own fields").Optional())],
            true)
        .Transform((_, d) => (true, CleanDetails((JsonObject)d!)));

    /// Within-request rules on units, variants and repeated codes.
    public static Dictionary<string, string> RuleErrors(JsonNode p)
    {
        var errs = new Dictionary<string, string>();
        var alt = Str(p["altUnit"]);
        var fac = Str(p["altUnitFactor"]);
        // altUnit and altUnitFactor must be given together; each missing half is reported under
        // its own key.
        if (!string.IsNullOrEmpty(alt) && string.IsNullOrEmpty(fac)) errs["altUnitFactor"] = "Enter how many base units are in one";
        if (string.IsNullOrEmpty(alt) && !string.IsNullOrEmpty(fac)) errs["altUnit"] = "Choose the second unit";
        // Compared case-sensitively with baseUnit as given.
        if (!string.IsNullOrEmpty(alt) && alt == Str(p["baseUnit"])) errs["altUnit"] = "Second unit must be different";
        var variants = p["variants"] as JsonArray;
        // A variant counts as active unless its active flag is false; a missing flag casts to null
        // and so counts as active.
        var active = variants?.Where(v => (bool?)v!["active"] != false).ToList();
        // The variant-count rules run only when both variants and hasVariants are in the payload,
        // so an update that omits either one skips them.
        if (active is not null && p["hasVariants"] is JsonNode hv)
        {
            var hasV = (bool)hv;
            if (active.Count == 0) errs["variants"] = "Keep at least one active variant";
            if (!hasV && active.Count > 1) errs["variants"] = "Turn on sizes/colours to add more than one variant";
            if (hasV)
            {
                var seen = new HashSet<string>();
                for (var i = 0; i < active.Count; i++)
                {
                    var attrs = active[i]!["attributes"];
                    // Joins the lower-cased size and colour: size "M" with colour "Red" gives
                    // "m|red", and "|" means both are blank.
                    var k = ((Str(attrs?["size"]) ?? "") + "|" + (Str(attrs?["color"]) ?? "")).ToLowerInvariant();
                    if (k == "|") errs[$"variants.{i}.attributes"] = "Enter a size or colour";
                    else if (seen.Contains(k)) errs[$"variants.{i}.attributes"] = "This size/colour is repeated";
                    seen.Add(k);
                }
            }
        }
        // Repeated-code checks cover every variant, inactive ones included. Keys carry the field
        // name, so a barcode equal to a SKU is not a clash, and the comparison ignores case.
        if (variants is not null)
        {
            var codes = new HashSet<string>();
            for (var i = 0; i < variants.Count; i++)
            {
                foreach (var f in new[] { "barcode", "sku" })
                {
                    var v = Str(variants[i]![f]);
                    if (v is { Length: > 0 })
                    {
                        var key = f + ":" + v.ToLowerInvariant();
                        // The first use of a code is never flagged; only later repeats get the
                        // message.
                        if (codes.Contains(key)) errs[$"variants.{i}.{f}"] = $"Same {f} used twice in this item";
                        codes.Add(key);
                    }
                }
            }
        }
        return errs;
    }

    /// Reports the within-request rule errors after the schema pass.
    static void WithRules(JsonNode v, Action<string, string> add)
    {
        foreach (var (k, m) in RuleErrors(v)) add(k, m);
    }

    /// <summary>
    /// Attributes default to an empty object and are rebuilt with only a non-empty size and colour,
    /// so blank attributes leave {}.
    /// </summary>
    public static readonly Z Variant = Z.Object([
            ("id", Z.Uuid().Optional()),
            ("sku", CodeField(40, SkuPattern, "SKU: letters, digits, - _ / . only")),
            ("barcode", CodeField(48, BarcodePattern, "Barcode: 3–48 letters/digits")),
            ("attributes", Z.Object([
                    ("size", Z.String(c => c.Trim().Max(20)).Optional()),
                    ("color", Z.String(c => c.Trim().Max(30)).Optional())], true)
                .Default(() => new JsonObject())
                .Transform((_, a) =>
                {
                    var o = new JsonObject();
                    var s = Str(a?["size"]); if (s is { Length: > 0 }) o["size"] = s;
                    var c = Str(a?["color"]); if (c is { Length: > 0 }) o["color"] = c;
                    return (true, (JsonNode)o);
                })),
            ("mrpPaise", OptPaise),
            ("salePricePaise", Paise("Use paise (whole number)")),
            ("wholesalePricePaise", OptPaise),
            ("wholesaleMinQty", PositiveQty().Nullish()),
            ("purchasePricePaise", OptPaise),
            ("active", Z.Bool().Default(() => true))],
            false)
    .SuperRefine((v, add) =>
    {
        // The price checks run only when MRP is set. For example, MRP 10000 with a sale price of
        // 12000 is flagged, and without an MRP any sale or wholesale price passes.
        var mrp = N(v["mrpPaise"]);
        if (mrp is { } m && N(v["salePricePaise"]) is { } s && s > m) add("salePricePaise", "Selling price cannot be more than MRP");
        if (N(v["wholesalePricePaise"]) is { } w && mrp is { } m2 && w > m2) add("wholesalePricePaise", "Wholesale price cannot be more than MRP");
    });

    /// <summary>
    /// Adds the opening-stock fields to the shared shape. openingQty entries may be null, so a
    /// variant's row can be left empty.
    /// </summary>
    public static readonly Z Create = Z.Object([
            ("id", Z.Uuid().Optional()),
            .. Shape(true),
            ("variants", Z.Array(Variant, min: 1, minMessage: "Add at least one variant", max: 200)),
            ("openingQty", Z.Array(PositiveQty().Nullable(), max: 200).Optional()),
            ("openingBatch", Z.Object([
                ("batchNo", Z.String(c => c.Trim().Max(30)).Optional()),
                ("expiry", Z.IsoDate().Optional())], false).Optional())],
            false)
        .SuperRefine(WithRules)
        .SuperRefine((v, add) =>
        {
            // For example, three openingQty rows for two variants get the "More stock rows than
            // variants" message.
            if (v["openingQty"] is JsonArray oq && oq.Count > ((JsonArray)v["variants"]!).Count)
                add("openingQty", "More stock rows than variants");
        });

    // Update: every field optional; an empty variants array is refused,
    // while an absent one means unchanged.
    public static readonly Z Update = Z.Object([
            .. Shape(false).Select(f => (f.Item1, f.Item2.Optional())),
            ("active", Z.Bool().Optional()),
            ("variants", Z.Array(Variant, min: 1, max: 200).Optional())],
        true)
        .SuperRefine(WithRules);
}
