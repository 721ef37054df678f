/*
 * Defines the validation rules for creating a shop record. Optional text, phone and GSTIN fields
 * turn blank input into null. A final cross-field check ties the GSTIN to the GST type and the
 * state. The SuperRefine lambda reads field values by name and reports each problem through add,
 * as a field key and a message.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Pelvolio.Desktop;
using Pelvolio.Desktop.Rules;

namespace Pelvolio.Desktop.Offline;

public static class BusinessSchemas
{
    /// <summary>
    /// Returns the text inside a JSON value node. A missing node, a non-string value or any other
    /// node kind gives null, so the checks below compare plain strings.
    /// </summary>
    private static string? Str(JsonNode? v) => v is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// When the field is present, the lambda turns an empty string into null and passes any other
    /// value through. When it is absent, the lambda reports it as absent.
    /// </summary>
    private static Z OptText(int max) => Z.String(c => c.Trim().Max(max)).Nullish()
        .Transform((p, v) => p ? (true, string.IsNullOrEmpty(Str(v)) ? null : v) : (false, (JsonNode?)null));

    /// <summary>
    /// The lambda returns presence, the replacement value and an error message. Present non-null
    /// input is normalized, and a null result becomes the mobile-number error.
    /// </summary>
    private static Z Phone => Z.String().Nullish().TransformOrRefuse((p, v) =>
    {
        if (!p) return (false, null, null);
        if (v is null) return (true, null, null);
        var n = India.NormalizeIndianMobile(Str(v));
        return n == null ? (true, null, "Enter a valid 10-digit Indian mobile number") : (true, (JsonNode?)JsonValue.Create(n), null);
    });

    /// <summary>
    /// Present blank input becomes null and anything else is normalized. Validity is not checked
    /// here but in SuperRefine below.
    /// </summary>
    private static Z Gstin => Z.String().Nullish().Transform((p, v) =>
        !p ? (false, null) : (true, string.IsNullOrEmpty(Str(v)) ? null : (JsonNode?)JsonValue.Create(India.NormalizeGstin(Str(v)))));

    private static readonly string[] ShopTypes = { "garments", "footwear", "kirana", "general", "electronics", "mobile", "hardware", "pharmacy", "cosmetics", "stationery", "jewellery", "restaurant", "wholesale", "services", "other" };
    private static readonly string[] GstTypes = { "regular", "composition", "unregistered" };
    private static readonly string[] StateCodes = India.States.Select(s => s.Item1).ToArray();
    /// <summary>
    /// Six digits with no leading zero, so 400001 passes and 012345 fails.
    /// </summary>
    private static readonly Regex Pincode = new(@"^[1-9][0-9]{5}$");

    public static Z Create { get; } = Z.Object(new (string, Z)[]
    {
        ("id", Z.Uuid().Optional()),
        ("name", Z.String(c => c.Trim().Max(80).Min(2, "Shop name is too short"))),
        ("legalName", OptText(120)),
        ("businessType", Z.EnumOr("Choose the kind of shop", ShopTypes).Default(() => (JsonNode?)"garments")),
        ("gstType", Z.Enum(GstTypes)),
        ("gstin", Gstin),
        ("stateCode", Z.EnumOr("Choose the state", StateCodes)),
        ("addressLine1", OptText(120)),
        ("addressLine2", OptText(120)),
        ("city", OptText(60)),
        ("pincode", Z.String(c => c.Trim().Regex(Pincode, "Pincode must be 6 digits")).Nullish().Or(Z.Literal("").Transform((_, _) => (true, (JsonNode?)null)))),
        ("phone", Phone),
        ("email", Z.Email(120).Nullish().Or(Z.Literal("").Transform((_, _) => (true, (JsonNode?)null)))),
    }, false).SuperRefine((v, add) =>
    {
        var gstType = Str(v?["gstType"]);
        var gstin = Str(v?["gstin"]);
        var state = Str(v?["stateCode"]);
        // Unregistered shops must leave the GSTIN empty, and no GSTIN or state check runs for
        // them.
        if (gstType == "unregistered")
        {
            if (!string.IsNullOrEmpty(gstin)) add("gstin", "Unregistered business cannot have a GSTIN");
            return;
        }
        // Each failure returns at once, so at most one GSTIN message is added. The state
        // comparison runs only on a GSTIN that passed IsValidGstin.
        if (string.IsNullOrEmpty(gstin)) { add("gstin", "GSTIN is required for GST-registered business"); return; }
        if (!India.IsValidGstin(gstin)) { add("gstin", "GSTIN is not valid (check digits)"); return; }
        // An empty state skips this check. A GSTIN starting 27 with stateCode 29 flags stateCode.
        if (!string.IsNullOrEmpty(state) && gstin[..2] != state) add("stateCode", "State does not match the GSTIN");
    });
}
