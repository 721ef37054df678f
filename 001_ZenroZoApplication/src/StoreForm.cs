using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZenroZo.Application;

/// <summary>
/// The pure shape of the store form — what the shopkeeper types, before it touches a screen or
/// a request. <see cref="Body"/> builds the <c>PATCH /v1/store</c> body; <see cref="Errors"/> is
/// the on-screen validation: a problem named per field, so a server 422 that ever escapes reads
/// as a bug rather than weather. The shapes mirror the services' contract checks.
/// </summary>
public sealed partial record StoreForm(
    string Name,
    string StateCode,
    string GstType = "unregistered",
    string? Gstin = null,
    string? LegalName = null,
    string? City = null,
    string? Pincode = null,
    string? Address = null,
    string? Phone = null,
    string? DrugLicence20 = null,
    string? DrugLicence21 = null)
{
    [GeneratedRegex(@"^\d{2}[A-Z]{5}\d{4}[A-Z][1-9A-Z]Z[0-9A-Z]$")] private static partial Regex GstinShape();
    [GeneratedRegex(@"^[1-9]\d{5}$")] private static partial Regex PincodeShape();
    [GeneratedRegex(@"^[6-9]\d{9}$")] private static partial Regex MobileShape();

    /// <summary>Registered = regular or composition — the two shapes that carry a GSTIN.</summary>
    public bool Registered => GstType is "regular" or "composition";

    /// <summary>The GSTIN trimmed and upper-cased, as Body() sends it.</summary>
    public string GstinText => (Gstin ?? "").Trim().ToUpperInvariant();

    /// <summary>The state code a GSTIN names (its first two digits) — "27" for 27ABCDE1234F1Z5.</summary>
    public static string? StateOf(string? gstin)
    {
        // Returns null for input shorter than two characters or not starting with two digits.
        var value = (gstin ?? "").Trim();
        return value.Length >= 2 && char.IsAsciiDigit(value[0]) && char.IsAsciiDigit(value[1])
            ? value[..2]
            : null;
    }

    /// <summary>field → message key, for one screen. Empty when the form is sendable.</summary>
    public Dictionary<string, string> Errors()
    {
        var problems = new Dictionary<string, string>();
        if (Name.Trim().Length < 2) { problems["name"] = "sh.nameShort"; }
        if (string.IsNullOrEmpty(StateCode)) { problems["stateCode"] = "sh.chooseState"; }
        var pincode = (Pincode ?? "").Trim();
        // An empty or blank PIN code is allowed, since the field is optional; only a non-empty
        // value must be six digits not starting with 0.
        if (pincode.Length > 0 && !PincodeShape().IsMatch(pincode)) { problems["pincode"] = "sh.pincodeBad"; }
        // Keeps only digits, so spaces, dashes and a plus sign never fail the check; Body() still
        // sends Phone as typed.
        var phone = new string((Phone ?? "").Where(char.IsAsciiDigit).ToArray());
        // Strips a typed +91 country prefix: "+91 98765 43210" becomes "919876543210" and then
        // "9876543210". Only a 12-digit run starting with 91 is cut, so a bare ten-digit number
        // beginning 91 is kept.
        if (phone.Length == 12 && phone.StartsWith("91")) { phone = phone[2..]; } // +91 typed out
        if (phone.Length > 0 && !MobileShape().IsMatch(phone)) { problems["phone"] = "sh.phoneBad"; }
        // Checked only for registered shapes, and an empty GSTIN fails too, because a registered
        // store must carry one.
        if (Registered && !GstinShape().IsMatch(GstinText)) { problems["gstin"] = "sh.gstinBad"; }
        return problems;
    }

    /// <summary>
    /// The PATCH /v1/store body: null – empty fields are dropped rather than sent as empties,
    /// because an empty address is not one. A registered shape always carries a GSTIN, so the
    /// two halves of the contract (gstType + gstin) never disagree on the wire.
    /// </summary>
    public JsonObject Body()
    {
        static string? Opt(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        var body = new JsonObject
        {
            ["name"] = Name.Trim(),
            ["stateCode"] = StateCode,
            ["gstType"] = Registered ? GstType : "unregistered",
        };
        // Sent only when registered, so an unregistered store never sends a stale GSTIN left in
        // the form.
        if (Registered) { body["gstin"] = GstinText; }
        foreach (var (key, value) in new[] { ("legalName", LegalName), ("addressLine1", Address), ("city", City), ("pincode", Pincode), ("phone", Phone) })
        {
            if (Opt(value) is { } clean) { body[key] = clean; }
        }
        var settings = new JsonObject();
        if (Opt(DrugLicence20) is { } dl20) { settings["drugLicence20"] = dl20; }
        if (Opt(DrugLicence21) is { } dl21) { settings["drugLicence21"] = dl21; }
        // The settings object is left out entirely when neither licence is filled, instead of
        // being sent as {}.
        if (settings.Count > 0) { body["settings"] = settings; }
        return body;
    }
}
