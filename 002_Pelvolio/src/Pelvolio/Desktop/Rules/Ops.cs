/*
 * Recognizes weighing-scale labels printed as EAN-13 barcodes and turns them into a quantity.
 * Parse checks that the check digit is right and that the two-digit prefix is one of the
 * configured prefixes. It then splits the digits that follow into a PLU and one variable field,
 * which holds price in paise or grams depending on the configuration that FromSettings builds from
 * settings JSON. SamePlu matches an item SKU to that PLU, and Qty converts the field into the
 * item's unit.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Pelvolio.Desktop.Rules;

public static partial class Scale
{
    [GeneratedRegex("^[0-9]{13}$")]
    private static partial Regex Thirteen();

    [GeneratedRegex("^[0-9]+$")]
    private static partial Regex Digits();

    public static string Ean13CheckDigit(string first12)
    {
        var sum = 0;
        // Even positions weigh 1 and odd positions weigh 3. For example, "000000000001" has its 1
        // at position 11, so sum = 3 and the check digit is (10 - 3) % 10 = 7. The outer % 10
        // turns a sum that is already a multiple of 10 into 0 instead of 10.
        for (var i = 0; i < 12; i++) sum += (first12[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return ((10 - sum % 10) % 10).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The regex guarantees exactly 13 ASCII digits before the slices and digit arithmetic run.
    /// </summary>
    public static bool IsValidEan13(string code) =>
        Thirteen().IsMatch(code) && Ean13CheckDigit(code[..12]) == code[12..];

    /// <summary>
    /// Null settings give a null config, and Parse then rejects every code.
    /// </summary>
    public static ScaleBarcode? FromSettings(JsonNode? n) =>
        n is null ? null : new ScaleBarcode(
            n["prefixes"]!.AsArray().Select(p => (string)p!).ToList(),
            (int)Js.Whole(n["codeDigits"]),
            (string)n["value"]!);

    /// A recognized label, with its one variable field, or null.
    public static ScaleLabel? Parse(string code, ScaleBarcode? cfg)
    {
        var c = code.Trim();
        if (cfg is null || !IsValidEan13(c) || !cfg.Prefixes.Contains(c[..2])) return null;
        // With CodeDigits 5, the PLU is c[2..7] and the field is c[7..12]; the check digit at
        // index 12 is left out.
        var plu = c.Substring(2, cfg.CodeDigits);
        var field = long.Parse(c[(2 + cfg.CodeDigits)..12], CultureInfo.InvariantCulture);
        // A PLU or field of all zeros is treated as no label.
        if (long.Parse(plu, CultureInfo.InvariantCulture) == 0 || field == 0) return null;
        // Only the exact value "price" marks the field as paise; any other value reads it as
        // grams.
        return cfg.Value == "price"
            ? new ScaleLabel(plu, PricePaise: field, Grams: null)
            : new ScaleLabel(plu, PricePaise: null, Grams: field);
    }

    public static bool SamePlu(string? sku, string plu)
    {
        // Allowing only digits means the numeric comparison below ignores leading zeros, so
        // "00123" matches "123".
        if (string.IsNullOrEmpty(sku) || !Digits().IsMatch(sku)) return false;
        return double.Parse(sku, CultureInfo.InvariantCulture)
            == double.Parse(plu, CultureInfo.InvariantCulture);
    }

    /// The quantity a scanned label means, in the item's unit - weight from
    /// the gram field, otherwise back-computed from the price at `rate`.
    public static string? Qty(ScaleLabel label, string unit, long ratePaise)
    {
        // For example, 250 grams gives "0.25" for KGS and "250" for GMS; any other unit gets null.
        if (label.Grams is { } g)
            return unit switch
            {
                "KGS" => (g / 1000.0).ToString(CultureInfo.InvariantCulture),
                "GMS" => g.ToString(CultureInfo.InvariantCulture),
                _ => null
            };
        if (label.PricePaise is { } p) return Pelvolio.Desktop.Rules.Qty.ForAmount(p, ratePaise, unit);
        return null;
    }

    public static readonly IReadOnlyDictionary<string, string[]> QuickQtys =
        new Dictionary<string, string[]>
        {
            ["KGS"] = ["0.25", "0.5", "1"],
            ["LTR"] = ["0.25", "0.5", "1"],
            ["GMS"] = ["100", "250", "500"],
            ["MLT"] = ["200", "500", "1000"]
        };
}

public sealed record ScaleBarcode(IReadOnlyList<string> Prefixes, int CodeDigits, string Value);
public sealed record ScaleLabel(string Plu, long? PricePaise, long? Grams);
