/*
 * Provides culture-independent rounding, reading of JSON nodes as numbers and instants, and lower-
 * and uppercasing. Lower and Upper walk a string one rune at a time. For each rune they look it up
 * in a fixed table and, when it is absent, fall back to the invariant conversion. Lower also sends
 * the capital sigma to FinalSigma, which uses CaseIgnorable and Cased to inspect the nearest runes
 * on each side. Unpaired surrogates pass through both casing methods unchanged, and Round uses
 * Floor so that exact halves move toward positive infinity.
 */
using System.Buffers;
using System.Globalization;
using System.Text;

namespace Pelvolio.Desktop.Rules;

/// <summary>
/// Number and casing helpers that behave the same regardless of the current culture.
/// </summary>
internal static class Js
{
    /// <summary>
    /// Rounds half up, toward <c>+∞</c>, like ECMAScript's <c>Math.round</c>.
    /// </summary>
    public static long Round(double x)
    {
        // Floor makes the fraction x - fl fall in [0, 1) for negative inputs too. For example,
        // -2.5 gives fl = -3 and a fraction of 0.5, so the result is -2. For 2.5 it gives 3.
        var fl = Math.Floor(x);
        return (long)(x - fl >= 0.5 ? fl + 1 : fl);
    }

    /// <summary>
    /// Integer division rounded half up — <c>Math.floor((2a+b)/2b)</c>.
    /// </summary>
    public static long Div(long a, long b) => (long)Math.Floor((2.0 * a + b) / (2.0 * b));

    /// <summary>
    /// The node's JSON text read as an integer; <c>0</c> when there is no node.
    /// </summary>
    public static long Whole(this System.Text.Json.Nodes.JsonNode? n)
        => n != null ? long.Parse(n.ToJsonString(), CultureInfo.InvariantCulture) : 0;

    /// <summary>
    /// The node's ISO text as an exact instant.
    /// </summary>
    public static DateTimeOffset DateTime(System.Text.Json.Nodes.JsonNode? n)
        => DateTimeOffset.Parse((string)n!, CultureInfo.InvariantCulture);

    /// <summary>
    /// <see cref="Whole"/>, or <c>null</c> when there is no node.
    /// </summary>
    public static long? WholeOrNull(System.Text.Json.Nodes.JsonNode? n)
        => n == null ? null : Whole(n);

    /// <summary>
    /// One rune per entry, hex source and dot-separated hex target.
    /// </summary>
    private static Dictionary<int, string> Table(string pairs)
        => pairs.Split(';', StringSplitOptions.RemoveEmptyEntries)
            .Select(e => e.Split(' '))
            .ToDictionary(
                e => int.Parse(e[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
                e => string.Concat(e[1].Split('.')
                    .Select(h => char.ConvertFromUtf32(int.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture)))));

    /// <summary>
    /// Each entry is a source code point in hex and a target of one or more hex code points joined
    /// by dots, and the entries are separated by semicolons. Table builds the map with
    /// ToDictionary, so a repeated source key throws while the type initializes.
    /// </summary>
    private static readonly Dictionary<int, string> LowerOtherwise = Table(
        "0130 0069.0307;1C89 1C8A;A7CB 0264;A7CC A7CD;A7CE A7CF;A7D2 A7D3;A7D4 A7D5;A7DA A7DB"
        + ";A7DC 019B;10D50 10D70;10D51 10D71;10D52 10D72;10D53 10D73;10D54 10D74;10D55 10D75"
        + ";10D56 10D76;10D57 10D77;10D58 10D78;10D59 10D79;10D5A 10D7A;10D5B 10D7B;10D5C 10D7C"
        + ";10D5D 10D7D;10D5E 10D7E;10D5F 10D7F;10D60 10D80;10D61 10D81;10D62 10D82;10D63 10D83"
        + ";10D64 10D84;10D65 10D85;16EA0 16EBB;16EA1 16EBC;16EA2 16EBD;16EA3 16EBE;16EA4 16EBF"
        + ";16EA5 16EC0;16EA6 16EC1;16EA7 16EC2;16EA8 16EC3;16EA9 16EC4;16EAA 16EC5;16EAB 16EC6"
        + ";16EAC 16EC7;16EAD 16EC8;16EAE 16EC9;16EAF 16ECA;16EB0 16ECB;16EB1 16ECC;16EB2 16ECD"
        + ";16EB3 16ECE;16EB4 16ECF;16EB5 16ED0;16EB6 16ED1;16EB7 16ED2;16EB8 16ED3");

    /// <summary>
    /// Lookups here take precedence over ToUpperInvariant, and many targets hold several code
    /// points, so the result can be longer than the input.
    /// </summary>
    private static readonly Dictionary<int, string> UpperOtherwise = Table(
        "00DF 0053.0053;0131 0049;0149 02BC.004E;019B A7DC;01F0 004A.030C;0264 A7CB;0390 0399.0308.0301"
        + ";03B0 03A5.0308.0301;0587 0535.0552;1C8A 1C89;1E96 0048.0331;1E97 0054.0308;1E98 0057.030A"
        + ";1E99 0059.030A;1E9A 0041.02BE;1F50 03A5.0313;1F52 03A5.0313.0300;1F54 03A5.0313.0301"
        + ";1F56 03A5.0313.0342;1F80 1F08.0399;1F81 1F09.0399;1F82 1F0A.0399;1F83 1F0B.0399"
        + ";1F84 1F0C.0399;1F85 1F0D.0399;1F86 1F0E.0399;1F87 1F0F.0399;1F88 1F08.0399;1F89 1F09.0399"
        + ";1F8A 1F0A.0399;1F8B 1F0B.0399;1F8C 1F0C.0399;1F8D 1F0D.0399;1F8E 1F0E.0399;1F8F 1F0F.0399"
        + ";1F90 1F28.0399;1F91 1F29.0399;1F92 1F2A.0399;1F93 1F2B.0399;1F94 1F2C.0399;1F95 1F2D.0399"
        + ";1F96 1F2E.0399;1F97 1F2F.0399;1F98 1F28.0399;1F99 1F29.0399;1F9A 1F2A.0399;1F9B 1F2B.0399"
        + ";1F9C 1F2C.0399;1F9D 1F2D.0399;1F9E 1F2E.0399;1F9F 1F2F.0399;1FA0 1F68.0399;1FA1 1F69.0399"
        + ";1FA2 1F6A.0399;1FA3 1F6B.0399;1FA4 1F6C.0399;1FA5 1F6D.0399;1FA6 1F6E.0399;1FA7 1F6F.0399"
        + ";1FA8 1F68.0399;1FA9 1F69.0399;1FAA 1F6A.0399;1FAB 1F6B.0399;1FAC 1F6C.0399;1FAD 1F6D.0399"
        + ";1FAE 1F6E.0399;1FAF 1F6F.0399;1FB2 1FBA.0399;1FB3 0391.0399;1FB4 0386.0399;1FB6 0391.0342"
        + ";1FB7 0391.0342.0399;1FBC 0391.0399;1FC2 1FCA.0399;1FC3 0397.0399;1FC4 0389.0399"
        + ";1FC6 0397.0342;1FC7 0397.0342.0399;1FCC 0397.0399;1FD2 0399.0308.0300;1FD3 0399.0308.0301"
        + ";1FD6 0399.0342;1FD7 0399.0308.0342;1FE2 03A5.0308.0300;1FE3 03A5.0308.0301;1FE4 03A1.0313"
        + ";1FE6 03A5.0342;1FE7 03A5.0308.0342;1FF2 1FFA.0399;1FF3 03A9.0399;1FF4 038F.0399"
        + ";1FF6 03A9.0342;1FF7 03A9.0342.0399;1FFC 03A9.0399;A7CD A7CC;A7CF A7CE;A7D3 A7D2;A7D5 A7D4"
        + ";A7DB A7DA;FB00 0046.0046;FB01 0046.0049;FB02 0046.004C;FB03 0046.0046.0049;FB04 0046.0046.004C"
        + ";FB05 0053.0054;FB06 0053.0054;FB13 0544.0546;FB14 0544.0535;FB15 0544.053B;FB16 054E.0546"
        + ";FB17 0544.053D;10D70 10D50;10D71 10D51;10D72 10D52;10D73 10D53;10D74 10D54;10D75 10D55"
        + ";10D76 10D56;10D77 10D57;10D78 10D58;10D79 10D59;10D7A 10D5A;10D7B 10D5B;10D7C 10D5C"
        + ";10D7D 10D5D;10D7E 10D5E;10D7F 10D5F;10D80 10D60;10D81 10D61;10D82 10D62;10D83 10D63"
        + ";10D84 10D64;10D85 10D65;16EBB 16EA0;16EBC 16EA1;16EBD 16EA2;16EBE 16EA3;16EBF 16EA4"
        + ";16EC0 16EA5;16EC1 16EA6;16EC2 16EA7;16EC3 16EA8;16EC4 16EA9;16EC5 16EAA;16EC6 16EAB"
        + ";16EC7 16EAC;16EC8 16EAD;16EC9 16EAE;16ECA 16EAF;16ECB 16EB0;16ECC 16EB1;16ECD 16EB2"
        + ";16ECE 16EB3;16ECF 16EB4;16ED0 16EB5;16ED1 16EB6;16ED2 16EB7;16ED3 16EB8");

    /// <summary>
    /// Culture-independent lowercase: final/medial sigma for <c>Σ</c>, the
    /// <see cref="LowerOtherwise"/> table, and <c>ToLowerInvariant</c> for everything else.
    /// </summary>
    public static string Lower(string s)
    {
        // The capacity is only a starting size, because table entries can expand one rune into
        // several.
        var sb = new StringBuilder(s.Length);
        var i = 0;

        while (i < s.Length)
        {
            Rune r;
            int len;
            // Anything other than Done means s[i] does not begin a valid scalar. This covers a
            // lone low surrogate and a high surrogate with no low surrogate after it.
            if (Rune.DecodeFromUtf16(s.AsSpan(i), out r, out len) != OperationStatus.Done)
            {
                // An unpaired surrogate is copied as it is.
                sb.Append(s[i]);
                i++;
                continue;
            }

            // The capital sigma is tested before the table, so its lowercase form depends on
            // context and is never looked up.
            if (r.Value == 0x03A3)
            {
                // For "ΟΔΟΣ", the last Σ has a cased rune before it and nothing after it, so it
                // becomes ς. A Σ in the middle of a word becomes σ.
                sb.Append(FinalSigma(s, i) ? 'ς' : 'σ');
            }
            else if (LowerOtherwise.TryGetValue(r.Value, out var t))
            {
                sb.Append(t);
            }
            else
            {
                sb.Append(Rune.ToLowerInvariant(r).ToString());
            }

            // len is 1 for a BMP rune and 2 for a surrogate pair, which keeps i on a rune
            // boundary.
            i += len;
        }

        return sb.ToString();
    }

    /// <remarks>
    /// A sigma is final when a cased rune comes before it and none after it,
    /// skipping case-ignorable runes on both sides.
    /// </remarks>
    private static bool FinalSigma(string s, int at)
    {
        bool Before()
        {
            var j = at;
            while (j > 0)
            {
                // The loop steps back two chars only when they form a valid surrogate pair and one
                // char otherwise. A lone surrogate makes TryGetRuneAt fail, which ends the search
                // with "not final".
                if (!Rune.TryGetRuneAt(s, j - (char.IsLowSurrogate(s[j - 1]) && j >= 2 && char.IsHighSurrogate(s[j - 2]) ? 2 : 1), out var r))
                    return false;
                j -= r.Utf16SequenceLength;
                // CaseIgnorable is checked first, so a rune that is both case-ignorable and cased
                // is skipped rather than counted.
                if (!CaseIgnorable(r))
                {
                    return Cased(r);
                }
            }

            // If only case-ignorable runes come before the sigma, nothing cased precedes it, so it
            // is not final.
            return false;
        }

        bool After()
        {
            // U+03A3 is a single UTF-16 unit, so at + 1 is the next char.
            int j = at + 1;
            while (j < s.Length)
            {
                Rune r;
                int len;
                if (Rune.DecodeFromUtf16(s.AsSpan(j), out r, out len) != OperationStatus.Done)
                {
                    // A malformed sequence after the sigma counts as "nothing cased after", so the
                    // sigma can still be final if Before holds.
                    return false;
                }
                j += len;
                if (!CaseIgnorable(r))
                {
                    return Cased(r);
                }
            }

            return false;
        }

        // Before runs first, and when it is false the && skips the scan after the sigma.
        return Before() && !After();
    }

    private static bool Cased(Rune r)
    {
        var c = Rune.GetUnicodeCategory(r);
        // Besides the Lu, Ll and Lt categories, any rune whose invariant lower or upper form
        // differs from itself counts as cased.
        return c is UnicodeCategory.LowercaseLetter or UnicodeCategory.UppercaseLetter or UnicodeCategory.TitlecaseLetter
            || (Rune.ToLowerInvariant(r) != r) || (Rune.ToUpperInvariant(r) != r);
    }

    private static bool CaseIgnorable(Rune r)
    {
        var c = Rune.GetUnicodeCategory(r);
        // Modifier letters, nonspacing and enclosing marks, format characters and modifier symbols
        // are ignorable, and so is a fixed list of individual code points.
        return c is UnicodeCategory.ModifierLetter
            or UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark
            or UnicodeCategory.Format or UnicodeCategory.ModifierSymbol
            || r.Value is 0x27 or 0x2E or 0x3A or 0xB7 or 0x387 or 0x5F4 or 0x2018 or 0x2019
                or 0x2024 or 0x2027 or 0xFE13 or 0xFE52 or 0xFE55 or 0xFF07 or 0xFF0E or 0xFF1A;
    }

    /// <summary>
    /// Culture-independent uppercase: the <see cref="UpperOtherwise"/> table for runes
    /// that expand or differ, and <c>ToUpperInvariant</c> for everything else.
    /// </summary>
    public static string Upper(string s)
    {
        var sb = new StringBuilder(s.Length);
        var i = 0;

        while (i < s.Length)
        {
            Rune r;
            // This decodes the same way as Lower, but Upper has no special case that depends on
            // context.
            if (Rune.DecodeFromUtf16(s.AsSpan(i), out r, out int len) != OperationStatus.Done)
            {
                // An unpaired surrogate is copied unchanged and the scan moves on by one char.
                sb.Append(s[i]);
                i++;
                continue;
            }

            // A table entry, which may be several runes long, replaces the invariant conversion
            // entirely for that rune.
            if (UpperOtherwise.TryGetValue(r.Value, out var t))
            {
                sb.Append(t);
            }
            else
            {
                sb.Append(Rune.ToUpperInvariant(r).ToString());
            }

            i += len;
        }

        return sb.ToString();
    }
}
