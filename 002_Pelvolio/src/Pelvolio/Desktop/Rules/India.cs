/*
 * Validates and normalizes Indian identifiers. A GSTIN is stripped of whitespace, matched against
 * a fixed 15-character layout, checked for a state code from States and checked for a check
 * character that matches GstinCheckChar. Mobile numbers are reduced to ten digits and returned in
 * one canonical form, and StateName looks names up in the same States list.
 */
using System.Text.RegularExpressions;

namespace Pelvolio.Desktop.Rules;

/// <summary>Validation the app leans on: GSTIN, Indian mobiles, states.</summary>
public static class India
{
    // 0-9A-Z is 36 characters. Check character uses modulus 36.
    private const string GstinChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    /// <summary>
    /// The pattern fixes the length at 15, so the later substring and index calls in IsValidGstin
    /// stay in range.
    /// </summary>
    private static readonly Regex GstinPattern = new("^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][1-9A-Z]Z[0-9A-Z]$");

    /// <summary>
    /// Expects at least 14 characters drawn from GstinChars; IsValidGstin calls it only after the
    /// pattern has matched.
    /// </summary>
    public static char GstinCheckChar(string first14)
    {
        var acc = 0;
        for (var i = 0; i < 14; i++)
        {
            // Characters are weighted 1, 2, 1, 2 and so on by position, using their index in
            // GstinChars.
            var prod = GstinChars.IndexOf(first14[i]) * (i % 2 == 0 ? 1 : 2);
            // Each product is folded by adding its base-36 digits; for example, 'Z' (35) at an odd
            // position gives 70, which adds 1 + 34 = 35.
            acc += prod / 36 + prod % 36;
        }
        // The outer modulus maps a sum divisible by 36 to index 0 rather than 36; an acc of 40
        // gives 36 - 4 = 32, which is 'W'.
        return GstinChars[(36 - acc % 36) % 36];
    }

    /// <summary>Strips every whitespace variant (JS's `\s` is the broad one) and uppercases.</summary>
    public static string NormalizeGstin(string input)
    {
        // Runs of the listed whitespace, including no-break and zero-width no-break spaces, are
        // removed anywhere in the string, not just at the ends.
        var strippedRaw = System.Text.RegularExpressions.Regex.Replace(input,
            @"[\t\n\v\f\r \u00a0\u1680\u2000-\u200a\u2028\u2029\u202f\u205f\u3000\ufeff]+", "");
        return Js.Upper(strippedRaw);
    }

    public static bool IsValidGstin(string input)
    {
        var g = NormalizeGstin(input);
        if (!GstinPattern.IsMatch(g)) return false;
        // The first two characters must match one of the codes in States.
        if (!States.Any(s => s.Code == g.Substring(0, 2))) return false;
        return GstinCheckChar(g.Substring(0, 14)) == g[14];
    }

    /// <summary>
    /// Accepts formatted input ("+91 98 000 00000", strays included). Rejects landline ranges,
    /// whose first digit is 0-5. Returns canonical "+91XXXXXXXXXX" or null.
    /// </summary>
    public static string? NormalizeIndianMobile(string input)
    {
        // Every non-digit is dropped, so "+91 98 000 00000" becomes 919800000000, which is twelve
        // digits starting with 91 and yields the ten digits 9800000000.
        var digits = new string(input.Where(char.IsAsciiDigit).ToArray());
        string ten;
        // Eleven digits are accepted only with a leading 0 and twelve only with a leading 91, and
        // any other length returns null.
        if (digits.Length == 10) ten = digits;
        else if (digits.Length == 11 && digits.StartsWith('0')) ten = digits.Substring(1);
        else if (digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal)) ten = digits.Substring(2);
        else return null;
        var first = ten[0];
        // Only a first digit of 6 to 9 passes.
        if (first is < '6' or > '9') return null;
        return "+91" + ten;
    }

    /// <summary>Display name for a state code — code → name lookups always go through this list.</summary>
    public static string StateName(string code) => States.FirstOrDefault(s => s.Code == code).Name ?? code ?? "";

    /// <summary>The state & UT codes, in order.</summary>
    public static readonly IReadOnlyList<(string Code, string Name, string Hindi)> States =
    [
        ("01", "Jammu & Kashmir", "जम्मू और कश्मीर"), ("02", "Himachal Pradesh", "हिमाचल प्रदेश"),
        ("03", "Punjab", "पंजाब"), ("04", "Chandigarh", "चंडीगढ़"), ("05", "Uttarakhand", "उत्तराखंड"),
        ("06", "Haryana", "हरियाणा"), ("07", "Delhi", "दिल्ली"), ("08", "Rajasthan", "राजस्थान"),
        ("09", "Uttar Pradesh", "उत्तर प्रदेश"), ("10", "Bihar", "बिहार"), ("11", "Sikkim", "सिक्किम"),
        ("12", "Arunachal Pradesh", "अरुणाचल प्रदेश"), ("13", "Nagaland", "नागालैंड"), ("14", "Manipur", "मणिपुर"),
        ("15", "Mizoram", "मिज़ोरम"), ("16", "Tripura", "त्रिपुरा"), ("17", "Meghalaya", "मेघालय"),
        ("18", "Assam", "असम"), ("19", "West Bengal", "पश्चिम बंगाल"), ("20", "Jharkhand", "झारखंड"),
        ("21", "Odisha", "ओडिशा"), ("22", "Chhattisgarh", "छत्तीसगढ़"), ("23", "Madhya Pradesh", "मध्य प्रदेश"),
        ("24", "Gujarat", "गुजरात"), ("26", "Dadra & Nagar Haveli and Daman & Diu", "दादरा और नगर हवेली और दमन और दीव"),
        ("27", "Maharashtra", "महाराष्ट्र"), ("29", "Karnataka", "कर्नाटक"), ("30", "Goa", "गोवा"),
        ("31", "Lakshadweep", "लक्षद्वीप"), ("32", "Kerala", "केरल"), ("33", "Tamil Nadu", "तमिलनाडु"),
        ("34", "Puducherry", "पुडुचेरी"), ("35", "Andaman & Nicobar Islands", "अंडमान और निकोबार द्वीपसमूह"),
        ("36", "Telangana", "तेलंगाना"), ("37", "Andhra Pradesh", "आंध्र प्रदेश"),
        ("38", "Ladakh", "लद्दाख"), ("97", "Other Territory", "अन्य क्षेत्र"),
    ];
}
