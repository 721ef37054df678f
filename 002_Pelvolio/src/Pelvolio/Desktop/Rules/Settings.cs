/*
 * Builds the effective settings JSON by overlaying stored keys on a defaults object. The items
 * section is then replaced with merged item columns or a preset chosen from the business type,
 * serialized with web JSON naming so Items can read it back as ItemSettings. It also gives
 * financial-year labels and IST calendar days for a timestamp.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pelvolio.Desktop.Rules;

public static class Settings
{
    private static readonly JsonSerializerOptions Web =
        new(JsonSerializerDefaults.Web);

    /// Mirrors the web's default settings object (t.ts DEFAULTS).
    private static JsonObject Defaults() => new()
    {
        ["allowNegativeStock"] = false,
        ["roundOff"] = true,
        ["defaultPriceTier"] = "retail",
        ["cashierMaxDiscountBp"] = 1000,
        ["printFormat"] = "80mm",
        ["invoiceFooter"] = "Thank you! Visit again.",
        ["termsText"] = "",
        ["ownerName"] = "",
        ["pan"] = "",
        ["udyam"] = "",
        ["fssai"] = "",
        ["drugLicence20"] = "",
        ["drugLicence21"] = "",
        ["drugLicenceValidTill"] = "",
        ["upiId"] = "",
        ["bankAccountName"] = "",
        ["bankName"] = "",
        ["bankAccountNo"] = "",
        ["bankIfsc"] = "",
        ["bankBranch"] = "",
        ["invoiceStyle"] = "classic",
        ["invoiceAccent"] = "",
        ["invoiceInk"] = "color",
        ["invoicePaper"] = "a4",
        ["invoicePhone"] = "",
        ["showUpiQr"] = true,
        ["showBankOnInvoice"] = true,
        ["showSignature"] = true,
        ["scaleBarcode"] = null
    };

    /// Stored values over defaults, then the Items settings over the
    /// business-type defaults — the web's order (t.ts SettingsPage).
    public static JsonObject WithDefaults(JsonNode? stored, string? businessType)
    {
        var o = stored as JsonObject;
        var d = Defaults();
        // Each stored key overwrites its default, and unknown keys are kept as well. DeepClone is
        // needed because a JsonNode can belong to only one parent.
        foreach (var (key, v) in o ?? new JsonObject()) d[key] = v?.DeepClone();

        var items = o?["items"] as JsonObject;
        // When no items object is stored, a preset for the trade derived from the business type is
        // used, with "general" when the type is null.
        var merged = items is not null
            ? ItemColumns.WithDefaults(items)
            : ItemColumns.Preset(ItemColumns.TradeForBusinessType(businessType ?? "general"));
        d["items"] = JsonSerializer.SerializeToNode(merged, Web);

        return d;
    }

    /// <summary>
    /// Expects the output of WithDefaults, whose items node was written with these same options.
    /// </summary>
    public static ItemSettings Items(JsonObject withDefaults) =>
        withDefaults["items"].Deserialize<ItemSettings>(Web)!;

    /// "2025-26" style label for a start month (default Apr-1).
    public static string FinancialYear(DateTimeOffset at, int startMonth = 4,
        string timeZone = "Asia/Kolkata")
    {
        var d = TimeZoneInfo.ConvertTime(at, TimeZoneInfo.FindSystemTimeZoneById(timeZone));
        // Months before startMonth belong to the previous year; 10 Feb 2026 with startMonth 4
        // gives y = 2025 and "2025-26".
        var y = d.Month >= startMonth ? d.Year : d.Year - 1;
        return $"{y}-{((y + 1) % 100).ToString("00", CultureInfo.InvariantCulture)}";
    }

    /// Shift calendar day, yyyy-MM-dd in IST.
    public static string IstDay(DateTimeOffset at) =>
        TimeZoneInfo.ConvertTime(at, TimeZoneInfo.FindSystemTimeZoneById("Asia/Kolkata"))
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
}
