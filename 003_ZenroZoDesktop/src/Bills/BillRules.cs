using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZenroZo.Desktop.Bills;

/// A line on the bill being built: the picked variant's ids, label, stock and prices, plus the
/// strip/loose choice, quantity and discount the biller edits.
public sealed class BillLine
{
    public required string VariantId { get; init; }
    public required string ProductId { get; init; }
    public required string Label { get; init; }
    public JsonObject? Custom { get; init; }
    public required string Unit { get; init; }
    public string? Rack { get; init; }
    public string? BatchNo { get; init; }
    public string? Expiry { get; init; }
    public required string Stock { get; init; }   // base units, a decimal string
    public long? MrpPaise { get; init; }
    public long SalePricePaise { get; init; }
    public long? WholesalePricePaise { get; init; }
    public int? StripOf { get; init; }            // units per strip when sold by the pack, else null
    public bool ByStrip { get; set; }
    public string Qty { get; set; } = "1";        // unit quantity as typed (3 decimals max)
    public string Discount { get; set; } = "";    // percent or rupees, per InRupees
    public bool InRupees { get; set; }            // the box's mode
}

/// The biller's payment split in paise.
public sealed record Split(long Cash, long Upi, long Card);

/// Pure biller rules. Money is handled in paise; quantities and discounts stay strings as typed.
public static partial class BillRules
{
    private static string Text(JsonNode? n) => (string?)n ?? "";

    /// Units per pack when the product's alternate unit is a whole pack of 2 or more, else null.
    public static int? StripOf(JsonNode m) =>
        (string?)m["altUnit"] == "PAC"
        && decimal.TryParse((string?)m["altUnitFactor"], NumberStyles.Number, CultureInfo.InvariantCulture, out var f)
        && f >= 2 && f % 1 == 0 ? (int)f : null;

    /// The short word shown for a loose unit code.
    public static string LooseWord(string unit) => unit switch
    {
        "TBS" => "Tab",
        "BTL" => "Btl",
        "PCS" => "Pcs",
        "PAC" => "Pack",
        "MLT" => "ml",
        "GMS" => "g",
        _ => unit,
    };

    /// The quantity in base units: strips count as their units.
    public static decimal BaseQty(BillLine l) =>
        Num(l.Qty.Trim()) * (l.ByStrip && l.StripOf is { } n ? n : 1);

    /// The price of one sold unit (a whole strip when sold by strip); wholesale uses its own price when set.
    public static long UnitPrice(BillLine l, bool wholesale)
    {
        // A wholesale price of zero or null falls back to the sale price.
        var p = wholesale && l.WholesalePricePaise is > 0 ? l.WholesalePricePaise.Value : l.SalePricePaise;
        // The strip price is the per-unit price times units per strip, so qty stays a count of
        // strips.
        return l.ByStrip && l.StripOf is { } n ? p * n : p;
    }

    /// The MRP of one sold unit, or null when the line has none.
    public static long? UnitMrp(BillLine l) =>
        l.MrpPaise is not { } m ? null : l.ByStrip && l.StripOf is { } n ? m * n : m;

    /// Adds a picked product, or raises the quantity of the line already holding its variant by one.
    /// Returns the index of the line.
    public static int Add(List<BillLine> lines, JsonNode m)
    {
        var id = Text(m["variantId"]);
        // Lines are matched by variant id alone, so the same variant picked again raises the
        // existing line whatever its strip or loose mode.
        var i = lines.FindIndex(l => l.VariantId == id);
        if (i < 0)
        {
            lines.Add(LineFrom(m));
            return lines.Count - 1;
        }
        // decimal keeps the typed scale, so "1.500" becomes "2.500". That stays within
        // QtyPattern's 3 decimals. A quantity that cannot be parsed is reset to "1" rather than
        // incremented.
        lines[i].Qty = decimal.TryParse(lines[i].Qty, NumberStyles.Number, CultureInfo.InvariantCulture, out var q)
            ? (q + 1).ToString(CultureInfo.InvariantCulture)
            : "1";
        return i;
    }

    /// A new line from a stock search hit: stock from its qty, the batch from its first batch.
    /// A product packed in strips starts by the strip, the way the counter sells it.
    private static BillLine LineFrom(JsonNode m) => new()
    {
        VariantId = Text(m["variantId"]), ProductId = Text(m["productId"]),
        Label = Text(m["label"]), Unit = Text(m["unit"]),
        Custom = m["custom"] is JsonObject c ? (JsonObject)c.DeepClone() : null,
        Rack = (string?)m["rack"],
        BatchNo = (string?)m["firstBatch"]?["batchNo"], Expiry = (string?)m["firstBatch"]?["expiry"],
        Stock = (string?)m["qty"] ?? "0",
        MrpPaise = m["mrpPaise"] is { } mrp ? Js.Whole(mrp) : null,
        SalePricePaise = m["salePricePaise"] is { } sp ? Js.Whole(sp) : 0,
        WholesalePricePaise = m["wholesalePricePaise"] is { } wp ? Js.Whole(wp) : null,
        StripOf = StripOf(m),
        ByStrip = StripOf(m) is not null,
    };

    // Quantity: up to 3 decimals, no exponent; it must also be above zero.
    [GeneratedRegex(@"^[0-9]{1,11}(\.[0-9]{1,3})?$")]
    private static partial Regex QtyPattern();

    // Percent discount: up to 2 decimals; at most 100 is checked after parsing.
    [GeneratedRegex(@"^[0-9]{1,3}(\.[0-9]{1,2})?$")]
    private static partial Regex DiscountPattern();

    [GeneratedRegex(@"^[0-9]{1,9}(\.[0-9]{1,2})?$")]
    private static partial Regex MoneyPattern();

    /// <summary>
    /// This throws on malformed text. Callers pass it only strings already matched by a pattern.
    /// </summary>
    private static decimal Num(string s) => decimal.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>
    /// The pattern is checked first, so Num never sees input it cannot parse. "0" and "0.000" match
    /// the pattern but fail the above-zero test.
    /// </summary>
    public static bool QtyOk(string q) => QtyPattern().IsMatch(q.Trim()) && Num(q.Trim()) > 0;

    /// A percent box in basis points: "" → 0 (no discount); the percent is rounded half away from
    /// zero to whole basis points; above 100% or malformed → null.
    public static int? DiscountBp(string d)
    {
        var t = d.Trim();
        if (t.Length == 0) return 0;
        if (!DiscountPattern().IsMatch(t)) return null;
        // For example, "12.5" gives 1250 bp, and "100" gives 10000, the highest accepted. "100.01"
        // parses to 10001 and is rejected below.
        var v = (int)Math.Round(Num(t) * 100m, MidpointRounding.AwayFromZero);
        return v <= 10000 ? v : null;
    }

    /// A quantity over the line's on-hand stock. Stock that cannot be read never warns.
    public static bool OverStock(BillLine l) =>
        QtyOk(l.Qty) && decimal.TryParse(l.Stock, NumberStyles.Number, CultureInfo.InvariantCulture, out var s) && BaseQty(l) > s;

    /// The line's discount in basis points. A rupee box is converted to the basis points whose
    /// rounded amount on the line total comes closest to the rupees typed.
    /// null = not a valid discount.
    public static int? LineDiscountBp(BillLine l, bool wholesale)
    {
        if (!l.InRupees) return DiscountBp(l.Discount);
        if (Money(l.Discount) is not { } p) return null;
        // A zero rupee discount, or a quantity that does not parse, counts as no discount here.
        // LinesOk still rejects the bad quantity through QtyOk.
        if (p == 0 || !QtyOk(l.Qty)) return 0;
        // The line total is the unit price times the typed quantity, which may be fractional,
        // rounded half away from zero to paise. For example, 1050 paise × 1.5 = 1575.
        var total = (long)Math.Round(UnitPrice(l, wholesale) * Num(l.Qty.Trim()), MidpointRounding.AwayFromZero);
        if (total <= 0 || p > total) return null; // no discount on a zero line, nor above the line total
        // The nearest basis points, then a couple either side: keep the one whose rounded amount
        // lands closest to the rupees typed.
        var bp0 = (int)Math.Round((decimal)p * 10000m / total, MidpointRounding.AwayFromZero);
        var bp = bp0;
        var best = long.MaxValue;
        foreach (var b in new[] { bp0, bp0 - 1, bp0 + 1, bp0 - 2, bp0 + 2 })
        {
            // Candidates next to 0 or 10000 can fall outside the percent range, so they are
            // skipped rather than clamped.
            if (b is < 0 or > 10000) continue;
            // total * b is done in long before dividing, so the amount is rounded only once. This
            // matches how a basis-point discount turns into paise on the line total.
            var d = Math.Abs((long)Math.Round((decimal)(total * b) / 10000m, MidpointRounding.AwayFromZero) - p);
            if (d < best) { best = d; bp = b; }
        }
        return bp;
    }

    /// A bill can be sold when it has lines and each has a valid quantity and discount.
    public static bool LinesOk(IReadOnlyList<BillLine> lines, bool wholesale = false) =>
        lines.Count > 0 && lines.All(l => QtyOk(l.Qty) && LineDiscountBp(l, wholesale) is not null);

    // The bill note: the doctor and the optional prescription block (number and date), joined
    // with " · " and cut to 300 characters; null when empty.
    public static string? Note(string doctor, bool rx, string rxNo, string rxDate)
    {
        var parts = new List<string>();
        if (doctor.Trim().Length > 0) parts.Add("Doctor: " + doctor.Trim());
        if (rx)
        {
            var rxp = new List<string> { "Prescription" };
            if (rxNo.Trim().Length > 0) rxp.Add("No. " + rxNo.Trim());
            // Only a date of length 10 with dashes at positions 4 and 7 is reordered to
            // dd/mm/yyyy. Anything else is left out of the note silently.
            if (rxDate is { Length: 10 } d && d[4] == '-' && d[7] == '-')
                rxp.Add($"{d.Substring(8, 2)}/{d.Substring(5, 2)}/{d.Substring(0, 4)}"); // dd/mm/yyyy
            parts.Add(string.Join(' ', rxp));
        }
        var note = string.Join(" · ", parts);
        // The cut is by UTF-16 length, with a limit of 300.
        return note is { Length: > 0 } ? (note.Length > 300 ? note[..300] : note) : null;
    }

    /// The whole-bill discount in paise: "" = none (0); null when malformed.
    public static long? BillDiscPaise(string text) => Money(text);

    /// The payment split in paise; empty cash takes what UPI and card leave of the total.
    /// null when any side is not a valid amount.
    public static Split? SplitOf(string cash, string upi, string card, long total)
    {
        if (Money(upi) is not { } up) return null;
        if (Money(card) is not { } cd) return null;
        if (Money(cash) is not { } ca) return null;
        // Cash typed explicitly is kept as typed, even "0". Only an empty box fills in the rest.
        // For example, total 50000, UPI 20000 and card empty give cash 30000. If UPI and card
        // already exceed the total, cash is 0, never negative.
        return new Split(cash.Trim().Length > 0 ? ca : Math.Max(0, total - up - cd), up, cd);
    }

    /// The whole total on one payment mode.
    public static Split AllIn(string mode, long total) =>
        new(mode == "cash" ? total : 0, mode == "upi" ? total : 0, mode == "card" ? total : 0);

    /// What the sides entered pay over the total; negative when short.
    public static long PayGap(Split s, long total) => s.Cash + s.Upi + s.Card - total;

    /// The split as payment rows (zero sides dropped).
    public static IEnumerable<(string Mode, long Amt)> Payments(Split s) =>
        new[] { ("cash", s.Cash), ("upi", s.Upi), ("card", s.Card) }.Where(p => p.Item2 > 0);

    /// A money string (up to 9 digits, 2 decimals) → paise, exact. "" is 0; malformed is null.
    public static long? Money(string text)
    {
        var t = text.Trim();
        // An empty box counts as zero. The discount, split and change rules all rely on this.
        if (t.Length == 0) return 0;
        if (!MoneyPattern().IsMatch(t)) return null;
        // The pattern allows at most 2 decimals, so the rounding never changes the value. For
        // example, "12.5" gives 1250 paise.
        return (long)Math.Round(Num(t) * 100m, MidpointRounding.AwayFromZero);
    }

    /// The sale request body for the bill: branch, optional customer, price tier, lines with
    /// their discount in basis points, bill discount, payments, expected total and note.
    public static JsonObject SaleBody(string branchId, IEnumerable<BillLine> lines,
        string name, string phone, string note, Split paid, long expected, bool wholesale = false,
        long billDiscountPaise = 0)
    {
        var body = new JsonObject { ["branchId"] = branchId };
        name = name.Trim(); phone = phone.Trim();
        if (name.Length > 0 || phone.Length > 0)
        {
            var cust = new JsonObject();
            if (name.Length > 0) cust["name"] = name;
            if (phone.Length > 0) cust["phone"] = phone;
            body["customer"] = cust;
        }
        if (wholesale) body["priceTier"] = "wholesale";
        body["lines"] = new JsonArray(lines.Select(l =>
        {
            var line = new JsonObject { ["variantId"] = l.VariantId, ["qty"] = l.Qty.Trim() };
            if (l.ByStrip && l.StripOf is not null) line["unit"] = "alt"; // sold by the strip
            // A discount that is not valid is sent as 0, so only LinesOk keeps such a line out of
            // a sale.
            line["discountBp"] = LineDiscountBp(l, wholesale) ?? 0;
            return (JsonNode)line;
        }).ToArray());
        if (billDiscountPaise > 0)
        {
            body["billDiscountPaise"] = billDiscountPaise;
        }
        // On a zero or negative expected total no payment rows are sent, whatever was split.
        body["payments"] = expected > 0 && paid is not null
            ? new JsonArray(Payments(paid).Select(p => (JsonNode)new JsonObject { ["mode"] = p.Mode, ["amountPaise"] = p.Amt }).ToArray())
            : new JsonArray(); // nothing to pay on a zero total
        body["expectedTotalPaise"] = expected;
        if (note is { Length: > 0 }) body["notes"] = note;
        return body;
    }

    /// A bill line as stored, field for field, so LineOf reads back exactly what was saved.
    public static JsonObject LineJson(BillLine l)
    {
        return new JsonObject
        {
            ["variantId"] = l.VariantId, ["productId"] = l.ProductId, ["label"] = l.Label,
            ["unit"] = l.Unit, ["custom"] = l.Custom?.DeepClone(),
            ["rack"] = l.Rack, ["batchNo"] = l.BatchNo, ["expiry"] = l.Expiry,
            ["stock"] = l.Stock, ["mrpPaise"] = l.MrpPaise, ["salePricePaise"] = l.SalePricePaise,
            ["wholesalePricePaise"] = l.WholesalePricePaise, ["stripOf"] = l.StripOf,
            ["sellBy"] = l.ByStrip ? "strip" : "loose", ["qty"] = l.Qty, ["discount"] = l.Discount,
            ["discIn"] = l.InRupees ? "rs" : "pct",
        };
    }

    public static BillLine LineOf(JsonNode n) => new()
    {
        VariantId = Text(n["variantId"]), ProductId = Text(n["productId"]),
        Label = Text(n["label"]), Unit = Text(n["unit"]),
        Custom = n["custom"] is JsonObject c ? (JsonObject)c.DeepClone() : null,
        Rack = (string?)n["rack"], BatchNo = (string?)n["batchNo"], Expiry = (string?)n["expiry"],
        Stock = (string?)n["stock"] ?? "0",
        MrpPaise = n["mrpPaise"] is { } m ? Js.Whole(m) : null,
        SalePricePaise = n["salePricePaise"] is { } sp ? Js.Whole(sp) : 0,
        WholesalePricePaise = n["wholesalePricePaise"] is { } wp ? Js.Whole(wp) : null,
        StripOf = n["stripOf"] is { } so ? (int)Js.Whole(so) : null,
        ByStrip = (string?)n["sellBy"] == "strip" && n["stripOf"] is not null,
        Qty = (string?)n["qty"] ?? "1", Discount = (string?)n["discount"] ?? "",
        InRupees = (string?)n["discIn"] == "rs",
    };

    /// The change due from the cash received: "" gives 0; null when malformed or short of the cash part.
    public static long? Change(string received, long cashPaise) =>
        Money(received) is not { } g ? null
        : received.Trim().Length == 0 ? 0
        : g < cashPaise ? null : g - cashPaise;

    [GeneratedRegex(@"[\s\-/(]+")]
    private static partial Regex WordBreak();

    /// The product search ranked: label prefix, then a word of the label, then the salt, then
    /// the rest, keeping the given order within each tier.
    public static List<JsonNode> RankMatches(IEnumerable<JsonNode> items, string typed)
    {
        var q = typed.Trim().ToLowerInvariant();
        var all = items.ToList();
        // An empty search keeps the given order unchanged.
        if (q.Length == 0) return all;
        static string Text(JsonNode n) => (string?)n ?? "";
        int Tier(JsonNode m)
        {
            var label = Text(m["label"]).ToLowerInvariant();
            // Both sides are lowercased with the invariant culture and compared ordinally, so
            // culture settings do not change the ranking.
            if (label.StartsWith(q, StringComparison.Ordinal)) return 0;
            // Words are split on whitespace, hyphens, slashes and opening parentheses, so "(syrup"
            // still matches "syr".
            if (WordBreak().Split(label).Any(w => w.StartsWith(q, StringComparison.Ordinal))) return 1;
            return Text(m["custom"]?["salt"]).ToLowerInvariant().Contains(q, StringComparison.Ordinal) ? 2 : 3;
        }
        // The original index is kept as a tie-breaker, so the source order holds within each tier.
        return all.Select((m, i) => (m, i, t: Tier(m))).OrderBy(x => x.t).ThenBy(x => x.i).Select(x => x.m).ToList();
    }
}
