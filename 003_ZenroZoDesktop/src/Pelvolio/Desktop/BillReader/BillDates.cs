/*
 * Turns printed bill dates into ISO yyyy-MM-dd strings, and gives null for text that does not
 * parse or is not a real calendar day. IsoDate reads a day, a month given as a number or a name,
 * and a year. MonthEnd turns a two-digit month and a four-digit year into the last day of that
 * month. Both patterns are written in JavaScript RegExp syntax and compiled through JsRegex, which
 * rewrites \s, \d, \w, \b, . and $ so they keep their JavaScript meaning in .NET.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Pelvolio.Desktop.BillReader;

// ── Dates ───────────────────────────────────────────────────────────────────

/// <summary>
/// Bill dates, read into ISO form. A day is checked against the real length of its month with
/// <c>DateTime.DaysInMonth</c>.
/// </summary>
public static class BillDates
{
    public static string? IsoDate(string? s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        var m = Printed.Match(Pelvolio.Desktop.Items.ImportFile.JsTrim(s));
        if (!m.Success) return null;
        var day = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        var monthText = m.Groups[2].Value;
        // A month name is looked up by its first three letters, lowercased, so "Sept" and
        // "SEPTEMBER" both give 9; an unknown name gives 0, which the range check rejects.
        var month = HasDigit.IsMatch(monthText)
            ? int.Parse(monthText, CultureInfo.InvariantCulture)
            : MonthNo.GetValueOrDefault(monthText[..3].ToLowerInvariant());
        var year = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
        // A two-digit year is taken as 20xx; a three-digit year such as 199 stays below 2000 and
        // is rejected.
        if (year < 100) year += 2000;
        // This range check runs before DaysInMonth, so that call only sees a month of 1 to 12 and
        // a year of 2000 to 9999. After it, "31/04/24" fails on April's 30 days, while "29 Feb
        // 2024" gives 2024-02-29.
        if (month == 0 || month > 12 || day < 1 || day > 31 || year < 2000) return null;
        if (day > DateTime.DaysInMonth(year, month)) return null;
        return $"{year:0000}-{month:00}-{day:00}";
    }

    /// <summary>MM/YYYY → last day of that month (ISO).</summary>
    public static string? MonthEnd(string? s)
    {
        var m = MonthYear.Match(s ?? "");
        if (!m.Success) return null;
        long year = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        int month = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        // Years 0000 to 0099 are read as 1900 to 1999.
        if (year >= 0 && year <= 99) year += 1900;
        // A month past 12 carries into the year, so "14/2024" becomes February 2025 and ends on
        // 2025-02-28. A month that lands on 0 (from 00, 12, 24 and so on) means December of the
        // year before: "12/2024" gives 2024-12-31.
        year += month / 12;
        month %= 12;
        int y, mo;
        if (month == 0)
        {
            y = (int)(year - 1);
            mo = 12;
        }
        else
        {
            y = (int)year;
            mo = month;
        }
        bool Leap(long value) => value % 4 == 0 && value % 100 != 0 || value % 400 == 0;
        var days = new[] { 31, 0, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
        days[1] = Leap(y) ? 29 : 28;
        // A year above 9999 is written with a sign and six digits. It can come from a large month
        // carrying, as "99/9999" gives +010007.
        string ys = y is >= 0 and <= 9999
            ? y.ToString("0000", CultureInfo.InvariantCulture)
            : (y < 0 ? "-" : "+") + Math.Abs(y).ToString("000000", CultureInfo.InvariantCulture);
        return $"{ys}-{mo:00}-{days[mo - 1]:00}";
    }

    private static readonly Dictionary<string, int> MonthNo = new()
    {
        ["jan"] = 1, ["feb"] = 2, ["mar"] = 3, ["apr"] = 4, ["may"] = 5, ["jun"] = 6,
        ["jul"] = 7, ["aug"] = 8, ["sep"] = 9, ["oct"] = 10, ["nov"] = 11, ["dec"] = 12,
    };

    private static readonly Regex Printed =
        JsRegex.Make(@"^(\d{1,2})[\s/.-]*([A-Za-z]{3}[a-z]*|\d{1,2})[\s/.,-]*(\d{2,4})$");

    private static readonly Regex HasDigit = JsRegex.Make(@"\d");
    private static readonly Regex MonthYear = JsRegex.Make(@"^(\d{2})\/(\d{4})$");
}

/// <summary>
/// Builds .NET regexes from JavaScript RegExp patterns, keeping JavaScript's meaning of
/// \s, \d, \w, \b, . and $.
/// </summary>
public static class JsRegex
{
    // ECMAScript whitespace — the JS char class \s.
    public const string Space = @"\t\n\v\f\r \u00a0\u1680\u2000-\u200a\u2028\u2029\u202f\u205f\u3000\ufeff";

    private const string Word = "A-Za-z0-9_";

    private const string Boundary = "(?:(?<=[A-Za-z0-9_])(?![A-Za-z0-9_])|(?<![A-Za-z0-9_])(?=[A-Za-z0-9_]))";

    public static Regex Make(string js, bool ignoreCase = false)
    {
        var options = RegexOptions.CultureInvariant;
        if (ignoreCase) options |= RegexOptions.IgnoreCase;
        return new Regex(Translate(js), options);
    }

    /// <summary>Translates JS RegExp syntax into .NET's.</summary>
    public static string Translate(string js)
    {
        var b = new System.Text.StringBuilder();
        bool inClass = false;
        int classOpenedAt = -1;
        for (int i = 0; i < js.Length; i++)
        {
            char ch = js[i];
            if (ch == '\\' && i + 1 < js.Length)
            {
                char next = js[++i];
                // A negated shorthand has no range form that can sit inside another class, so \D,
                // \S or \W there throws; any other escape is copied unchanged.
                b.Append(next switch
                {
                    's' => inClass ? Space : @"[\t\n\v\f\r \u00a0\u1680\u2000-\u200a\u2028\u2029\u202f\u205f\u3000\ufeff]",
                    'S' when !inClass => @"[^\t\n\v\f\r \u00a0\u1680\u2000-\u200a\u2028\u2029\u202f\u205f\u3000\ufeff]",
                    'd' => inClass ? @"0-9" : "[0-9]",
                    'D' when !inClass => @"[^0-9]",
                    'w' => inClass ? Word : "[A-Za-z0-9_]",
                    'W' when !inClass => "[^A-Za-z0-9_]",
                    // A JS \b is a zero-width assertion between a word character and one that is not.
                    'b' when !inClass => Boundary,
                    'D' or 'S' or 'W' => throw new ArgumentException($@"\{next} inside a class: {js}"),
                    _ => $@"\{next}",
                });
            }
            else if (inClass)
            {
                // A ']' directly after '[' or '[^' is kept as a member and does not end the class.
                // Escapes are consumed in the branch above, so '\]' never ends it either.
                if (ch == ']' && i > classOpenedAt + 1 && !(i == classOpenedAt + 2 && js[classOpenedAt + 1] == '^'))
                    inClass = false;
                b.Append(ch);
            }
            else switch (ch)
            {
                // The JS . matches anything but a line terminator.
                case '.': b.Append(@"[^\n\r\u2028\u2029]"); break;
                // Outside a class, $ becomes \z because the .NET $ would also match before a final
                // newline.
                case '$': b.Append(@"\z"); break;
                case '[': inClass = true; classOpenedAt = i; b.Append(ch); break;
                default: b.Append(ch); break;
            }
        }
        return b.ToString();
    }
}

// ── OCR capture ─────────────────────────────────────────────────────────────

/// <summary>One rectangular area of a capture.</summary>
/// <param name="X">Left.</param>
/// <param name="Y">Top.</param>
/// <param name="W">Width.</param>
/// <param name="H">Height.</param>
public sealed record OcrArea(double X, double Y, double W, double H);
