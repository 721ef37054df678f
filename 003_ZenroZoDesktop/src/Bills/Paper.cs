using System.Globalization;
using System.Text.Json.Nodes;
using ZenroZo.Infrastructure;

namespace ZenroZo.Desktop.Bills;

/// <summary>A print paper / layout.</summary>
public sealed record Paper(string Key, string Name, double WidthMm, double HeightMm, double MarginMm)
{
    /// <summary>
    /// A height of 0 means the page has no fixed length, as on a thermal roll; only the thermal
    /// templates use it.
    /// </summary>
    public bool Roll => HeightMm == 0;   // continuous thermal paper
}

/// <summary>Money, date and template helpers for printed bills. Pure: parsed
/// inputs in, text/numbers out.</summary>
public static class InvoiceRules
{
    /// <summary>
    /// Template falls back to the first entry, so A4 has to stay first to remain the default.
    /// </summary>
    public static readonly Paper[] Templates =
    [
        new("a4", "A4 Invoice", 210, 297, 0),
        new("a5", "A5 Half Page", 148, 210, 0),
        new("t80", "Thermal 80 mm", 80, 0, 3),
        new("t58", "Thermal 58 mm", 58, 0, 2),
    ];

    /// <summary>Shop drug licences for the printed bill — both licences,
    /// non-breaking.</summary>
    public static string? DrugLicence(JsonNode? shop)
    {
        // Both licence numbers print when present; empty or missing ones are skipped, and a shop
        // with neither gets no D.L. line at all.
        var licences = new[] { (string?)shop?["drugLicence20"], (string?)shop?["drugLicence21"] }
            .Where(x => !string.IsNullOrEmpty(x))
            .Select(x => x!.Replace(" ", "\u00A0", StringComparison.Ordinal)
            .Replace("/", "/\u2060", StringComparison.Ordinal)
            .Replace("-", "-\u2060", StringComparison.Ordinal))
            .ToList();
        return licences.Count > 0 ? "D.L.\u00A0No.:\u00A0" + string.Join(", ", licences) : null;
    }

    /// <summary>The template with the given key; the first template when none matches.</summary>
    public static Paper Template(string key)
        => Templates.FirstOrDefault(t => t.Key == key) ?? Templates[0];

    /// <summary>Millimetres → device-independent pixels (96 per inch).</summary>
    public static double Dip(double mm) => mm * 96 / 25.4;

    /// <summary>
    /// The shop's saved printFormat → template key.
    /// 58mm → t58, 80mm → t80, a5 → a5, anything else → a4.
    /// </summary>
    public static string FromShop(string printFormat) => printFormat switch
    {
        "58mm" => "t58",
        "80mm" => "t80",
        "a5" => "a5",
        _ => "a4",
    };

    /// The printed title for a document type.
    public static string DocTitle(string docType) => docType switch
    {
        "tax_invoice" => "Tax Invoice",
        "bill_of_supply" => "Bill of Supply",
        _ => "Bill",
    };

    /// shows the CGST/SGST block only for a tax invoice.
    public static bool ShowsGst(string docType) => docType == "tax_invoice";

    // ── Printed-only display conventions ─────────────────────────────────────
    /// UNITS — the given unit's word for printed display (PAC→Strip).
    public static string UnitWord(string unit) => unit switch
    {
        "PAC" => "Strip",
        "TBS" => "Tab",
        "BTL" => "Btl",
        "PCS" => "Pcs",
        "BOX" => "Box",
        "MLT" => "ml",
        "GMS" => "g",
        "UNT" => "Unit",
        _ => unit,
    };

    /// <summary>
    /// Anything that is missing or does not parse as an invariant-culture number counts as 0, so a
    /// bad quantity or factor prices at zero instead of throwing.
    /// </summary>
    static decimal Dec(JsonNode? n)
        => decimal.TryParse((string?)n, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;

    public static string QtyShort(string q)
        => Dec(q).ToString("0.###", CultureInfo.InvariantCulture);

    /// The line's MRP per sold unit: the item's MRP × the line's unit factor,
    /// rounded half away from zero; no MRP → null.
    public static long? LineMrp(JsonNode line)
    {
        var packMrp = line["item"]?["mrpPaise"];
        return packMrp == null
            ? null
            : (long)Math.Round(Js.Whole(packMrp) * Dec(line["unitFactor"]), MidpointRounding.AwayFromZero);
    }

    /// DD/MM/YYYY from a YYYY-MM-DD date, no timezone shift; shorter input as is.
    public static string Dmy(string day) => day.Length >= 10
        ? $"{day[8..10]}/{day[5..7]}/{day[..4]}"
        : day;

    /// EXPIRY — the compact MM/YY the printed Exp column shows; no date
    /// → blank. Pure.
    public static string ExpShort(string? day)
        => day is not null && day.Length >= 10 ? day[5..7] + "/" + day[2..4] : "";

    /// "hh:mm AM/PM" in IST (+5:30) on every machine; unparsable → blank.
    public static string TimeIst(string iso)
    {
        // The fixed +330-minute offset gives the same India time on any machine, whatever its
        // local zone.
        if (!DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)) return "";
        return at.ToOffset(TimeSpan.FromMinutes(330)).ToString("hh:mm tt", CultureInfo.InvariantCulture);
    }

    /// MODES — the translated label for a payment mode; unknown modes print
    /// as they are.
    public static string PayText(string? mode)
        => mode != null && mode.Length > 0 && Texts.Has("mode." + mode) ? Texts.T("mode." + mode) : mode ?? "";

    /// MODES — the report word for a payment mode: cash/upi/card/bank/cheque
    /// each get their label.
    public static string PayWord(string? mode) => mode switch
    {
        "cash" => "Cash",
        "upi" => "UPI",
        "card" => "Card",
        "bank" => "Bank",
        "cheque" => "Cheque",
        _ => mode ?? "",
    };
    /// The total with the in-India "1,23,456.50" grouping.
    public static string Amount(long paise)
        => ((decimal)paise / 100m).ToString("N2", CultureInfo.GetCultureInfo("en-IN"));

    /// "You save" — total MRP value − total bill value, floored at 0.
    /// Lines without an MRP count at their line total.
    public static long YouSave(JsonNode inv)
    {
        // Each line's MRP value is rounded on its own before summing, so the total can differ by a
        // paisa or so from rounding the whole sum once.
        var mrpValue = (inv["lines"]?.AsArray() ?? []).Sum(l =>
            LineMrp(l) is { } mrp ? (long)Math.Round(mrp * Dec(l["qty"]), MidpointRounding.AwayFromZero) : Js.Whole(l["lineTotalPaise"]));
        // The floor keeps a bill priced above MRP from printing a negative saving.
        return Math.Max(0, mrpValue - Js.Whole(inv["totalPaise"]));
    }
    // ── Indian number words — amount in words.
    static readonly string[] Ones =
    [
        "", "One", "Two", "Three", "Four", "Five", "Six", "Seven", "Eight", "Nine",
        "Ten", "Eleven", "Twelve", "Thirteen", "Fourteen", "Fifteen", "Sixteen", "Seventeen", "Eighteen", "Nineteen",
    ];
    static readonly string[] Tens = ["", "", "Twenty", "Thirty", "Forty", "Fifty", "Sixty", "Seventy", "Eighty", "Ninety"];

    static string BelowHundred(long n) => n < 20
        ? Ones[n]
        : Tens[n / 10] + (n % 10 > 0 ? " " + Ones[n % 10] : "");
    static string BelowThousand(long n) => string.Join(' ',
        new[] { n / 100 > 0 ? Ones[n / 100] + " Hundred" : "", n % 100 > 0 ? BelowHundred(n % 100) : "" }
            .Where(s => s.Length > 0));
    static string IndianWords(long n)
    {
        if (n == 0) return "Zero";
        var parts = new List<string>();
        // Recursing on the crore part lets amounts of a hundred crore or more read as "One Hundred
        // Crore" instead of needing a larger unit word.
        if (n / 10_000_000 > 0) parts.Add(IndianWords(n / 10_000_000) + " Crore");
        // Lakh and thousand each take two digits (n / 100_000 % 100, n / 1_000 % 100), so
        // 12,34,567 gives "Twelve Lakh Thirty Four Thousand Five Hundred Sixty Seven".
        if (n / 100_000 % 100 > 0) parts.Add(BelowHundred(n / 100_000 % 100) + " Lakh");
        if (n / 1_000 % 100 > 0) parts.Add(BelowHundred(n / 1_000 % 100) + " Thousand");
        if (n % 1_000 > 0) parts.Add(BelowThousand(n % 1_000));
        return string.Join(' ', parts);
    }
    /// The printed "Amount in words": Indian-number wording of the paise →
    /// rupees; "Rupees X and Y Paise Only".
    public static string AmountInWords(long paise)
    {
        var abs = Math.Abs(paise);
        // The sign is dropped, so a negative total reads the same as its positive amount; 123450
        // paise gives "Rupees One Thousand Two Hundred Thirty Four and Fifty Paise Only".
        long rupees = abs / 100, retained = abs % 100;
        return $"Rupees {IndianWords(rupees)}{(retained > 0 ? $" and {BelowHundred(retained)} Paise" : "")} Only";
    }

    /// REPRINT — the invoice's lines as an object keyed by variant id
    /// ({ batchNo, expiry, salt }) so a reprint can show batch, expiry and salt.
    public static JsonObject BatchesOf(IEnumerable<BillLine> lines)
    {
        var m = new JsonObject();
        foreach (var l in lines)
            m[l.VariantId] = new JsonObject { ["batchNo"] = l.BatchNo, ["expiry"] = l.Expiry, ["salt"] = (string?)l.Custom?["salt"] is { Length: > 0 } s ? s : null };
        return m;
    }
}
