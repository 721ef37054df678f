/*
 * Builds the rules for customer and supplier parties, plus the rules for recording a payment. One
 * field list from Shape feeds both Create and Update. Create adds an optional id and defaults for
 * three fields, while Update makes every field optional and adds an active flag. Both end with the
 * same WithRules state-against-GSTIN check. Phone, GSTIN and Udyam inputs are normalized and
 * checked inside their own field lambdas, so blank input becomes null instead of an error.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Pelvolio.Desktop;
using Pelvolio.Desktop.Items;
using Pelvolio.Desktop.Rules;

namespace Pelvolio.Desktop.Offline;

public static class PartySchemas
{
    public static readonly string[] Kinds = { "customer", "supplier", "both" };
    /// <summary>
    /// Public because the expense rules reuse these modes.
    /// </summary>
    public static readonly string[] PaymentModes = { "cash", "upi", "card", "bank", "cheque" };
    private static readonly string[] StateCodes = India.States.Select(s => s.Item1).ToArray();
    private static readonly Regex Udyam = new(@"^UDYAM-[A-Z]{2}-[0-9]{2}-[0-9]{7}$");
    private static readonly Regex Pincode = new(@"^[1-9][0-9]{5}$");
    /// <summary>
    /// Matches runs of ASCII and Unicode whitespace, including no-break spaces, so all of them can
    /// be stripped from the Udyam number.
    /// </summary>
    private static readonly Regex Spaces = new(@"[\t\n\v\f\r \u00a0\u1680\u2000-\u200a\u2028\u2029\u202f\u205f\u3000\ufeff]+");

    private static string? Str(JsonNode? v) => v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;

    private static string JsTrim(string s) => ImportFile.JsTrim(s);

    private static Z OptText(int max) => Z.String(c => c.Trim().Max(max)).Nullish()
        .Transform((present, v) => present ? (true, string.IsNullOrEmpty(Str(v)) ? null : v) : (false, (JsonNode?)null));

    private static Z OptPhone => Z.String().Nullish().TransformOrRefuse((present, v) =>
    {
        if (!present) return (false, null, null);
        var t = Str(v);
        // Null or whitespace-only input means no phone and yields null. The business Phone rule
        // only skips null.
        if (t == null || ImportFile.JsTrim(t).Length == 0) return (true, null, null);
        var normalized = India.NormalizeIndianMobile(t);
        return normalized == null
            ? (true, null, "Enter a valid 10-digit Indian mobile number")
            : (true, (JsonNode?)JsonValue.Create(normalized), null);
    });

    private static Z OptGstin => Z.String().Nullish().TransformOrRefuse((present, v) =>
    {
        if (!present) return (false, null, null);
        var t = Str(v);
        if (t == null || ImportFile.JsTrim(t).Length == 0) return (true, null, null);
        var normalized = India.NormalizeGstin(t);
        // Unlike the business rules, an invalid GSTIN is refused here at field level, after
        // normalization.
        return !India.IsValidGstin(normalized)
            ? (true, null, "GSTIN is not valid (check digits)")
            : (true, (JsonNode?)JsonValue.Create(normalized), null);
    });

    private static Z OptUdyam => Z.String().Nullish().TransformOrRefuse((present, v) =>
    {
        if (!present) return (false, null, null);
        // The value goes through JsTrim and Js.Upper, then every whitespace run is removed. An
        // empty result means no value.
        var t = Spaces.Replace(Js.Upper(JsTrim(Str(v) ?? "")), "");
        if (t.Length == 0) return (true, null, null);
        // What remains must be exactly UDYAM, two letters, two digits and seven digits, joined by
        // hyphens.
        return !Udyam.IsMatch(t) ? (true, null, "Udyam number looks like UDYAM-MH-12-0012345") : (true, (JsonNode?)JsonValue.Create(t), null);
    });

    /// <summary>
    /// Whole paise from 0 to 100,000,000,000, which is 1,000,000,000 rupees.
    /// </summary>
    private static Z Paise => Z.Number(c => c.Int().Min(0).Max(100_000_000_000));

    /// <summary>
    /// The field list shared by Create and Update. Each call builds a fresh list.
    /// </summary>
    private static List<(string, Z)> Shape() => new()
    {
        ("kind", Z.Enum(Kinds)),
        ("name", Z.String(c => c.Trim().Min(2, "Name is too short").Max(120))),
        ("phone", OptPhone),
        ("email", Z.Email(120).Nullish().Or(Z.Literal("").Transform((_, _) => (true, (JsonNode?)null)))),
        ("gstin", OptGstin),
        ("stateCode", Z.Enum(StateCodes).Nullish()),
        ("billingAddress", OptText(250)),
        ("shippingAddress", OptText(250)),
        ("city", OptText(60)),
        ("pincode", Z.String(c => c.Trim().Regex(Pincode, "Pincode must be 6 digits")).Nullish().Or(Z.Literal("").Transform((_, _) => (true, (JsonNode?)null)))),
        ("priceTier", Z.Enum(new[] { "retail", "wholesale" })),
        ("creditLimitPaise", Paise.Nullish()),
        ("openingBalancePaise", Z.Number(c => c.Int().Min(-100_000_000_000).Max(100_000_000_000))),
        ("openingBalanceDate", Z.IsoDate().Nullish()),
        ("notes", OptText(500)),
        ("msmeUdyam", OptUdyam),
        ("msmeCategory", Z.Enum(new[] { "micro", "small", "medium" }).Nullish()),
        ("msmeActivity", Z.Enum(new[] { "manufacturing", "services", "trading" }).Nullish()),
        ("creditDays", Z.Number(c => c.Int().Min(0).Max(365)).Nullish()),
    };

    /// <summary>
    /// Flags stateCode only when both GSTIN and state are present and the GSTIN's first two
    /// characters differ. Math.Min keeps a one-character GSTIN from throwing on the slice.
    /// </summary>
    private static void WithRules(JsonNode? v, Action<string, string> add)
    {
        var gstin = Str(v?["gstin"]);
        var state = Str(v?["stateCode"]);
        if (!string.IsNullOrEmpty(gstin) && !string.IsNullOrEmpty(state) && gstin[..Math.Min(2, gstin.Length)] != state)
            add("stateCode", "State does not match the GSTIN");
    }

    /// <summary>
    /// The id comes first, then the fields in Shape order. Only kind, priceTier and
    /// openingBalancePaise get defaults, namely customer, retail and 0. Every other entry passes
    /// through unchanged.
    /// </summary>
    public static readonly Z Create = Z.Object(
        new List<(string, Z)> { ("id", Z.Uuid().Optional()) }.Concat(Shape().Select(s =>
            s.Item1 switch { "kind" => (s.Item1, s.Item2.Default(() => (JsonNode?)"customer")), "priceTier" => (s.Item1, s.Item2.Default(() => (JsonNode?)"retail")), "openingBalancePaise" => (s.Item1, s.Item2.Default(() => (JsonNode?)0)), _ => s })).ToList(), false)
        .SuperRefine(WithRules);

    /// <summary>
    /// Update passes true where Create passes false. WithRules still runs, so an update carrying
    /// both gstin and stateCode is cross-checked, while one carrying only one of them is not.
    /// </summary>
    public static readonly Z Update = Z.Object(
        new List<(string, Z)>(Shape().Select(s => (s.Item1, s.Item2.Optional()))) { ("active", Z.Bool().Optional()) }, true)
        .SuperRefine(WithRules);

    /// <summary>
    /// The amount must be at least 1 paise, unlike the 0 that Paise allows. The same upper limit of
    /// 100,000,000,000 applies.
    /// </summary>
    public static readonly Z RecordPayment = Z.Object(new (string, Z)[]
    {
        ("direction", Z.Enum(new[] { "in", "out" })),
        ("partyId", Z.Uuid()),
        ("branchId", Z.Uuid()),
        ("mode", Z.Enum(PaymentModes)),
        ("amountPaise", Z.Number(c => c.Int().Min(1, "Enter the amount").Max(100_000_000_000))),
        ("reference", Z.String(c => c.Trim().Max(60)).Optional()),
        ("notes", Z.String(c => c.Trim().Max(300)).Optional()),
        ("at", Z.IsoDateTime().Optional()),
    }, false);
}
