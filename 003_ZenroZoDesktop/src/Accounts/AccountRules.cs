/*
 * Holds the cashbook's fixed key lists and pure helpers: display words, number masking, exact
 * rupee-to-paise parsing, note counting, signed and percentage formatting, and a bank-statement
 * import path. Import runs ReadStatement to turn a CSV/TXT or XLSX file into raw rows, then
 * ToTable finds the header row and GuessMapping assigns columns to StatementFields. ToLines takes
 * the mapping as a separate argument, so any mapping holding all eight field keys can be passed,
 * and it converts each row through ParseBankDate and ParseBankAmount. The only shared state is
 * static readonly arrays, sets and regexes, so no method keeps anything between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;

namespace ZenroZo.Desktop.Accounts;

/// <summary>The cashbook's pure rules — kinds, masking, the float, bank rows.</summary>
public static class AccountRules
{
    public static readonly string[] Heads =
        ["rent", "salary", "electricity", "transport", "tea_snacks", "repairs", "internet_phone", "packing", "other"];
    public static readonly string[] Modes = ["cash", "upi", "card", "bank", "cheque"];
    public static readonly string[] Kinds =
        ["deposit", "withdraw", "transfer", "charge", "interest", "other_in", "other_out"];
    /// <summary>
    /// A subset of Kinds; the remaining kinds (withdraw, transfer, charge, other_out) are not in
    /// it.
    /// </summary>
    public static readonly HashSet<string> InKinds = ["deposit", "interest", "other_in"];
    public static readonly HashSet<string> CashKinds = ["deposit", "withdraw"];
    /// <summary>
    /// Four capital letters, a literal zero, then six capitals or digits, eleven characters in all;
    /// matching is case-sensitive, so lowercase input fails unless it is upper-cased first.
    /// </summary>
    public static readonly Regex IfscRe = new("^[A-Z]{4}0[A-Z0-9]{6}$");
    /// <summary>
    /// Only 4 to 20 ASCII letters or digits; spaces and dashes fail.
    /// </summary>
    public static readonly Regex AccountNoRe = new("^[0-9A-Za-z]{4,20}$");
    public static readonly Regex UdyamRe = new("^UDYAM-[A-Z]{2}-\\d{2}-\\d{7}$");
    /// <summary>
    /// Ordered high to low; Counted sums only these keys, so a count stored under any other
    /// denomination is ignored.
    /// </summary>
    public static readonly int[] Notes = [500, 200, 100, 50, 20, 10];
    public static readonly string[] HandoverTo = ["owner", "bank", "locker", "other"];
    public static readonly string[] CashIn =
        ["cashSales", "cashReceipts", "otherCashIn", "cashFromBank"];
    public static readonly string[] CashOut =
        ["cashRefunds", "cashToSuppliers", "otherCashOut", "cashExpenses", "cashToBank"];

    /// <summary>
    /// A null head still yields the key "ac.head." with nothing after it.
    /// </summary>
    public static string HeadWord(string? h) => GridKit.T("ac.head." + h);

    public static string ModeWord(string? m) => m is null or "" ? "—" : InvoiceRules.PayText(m);

    public static string KindWord(string k) => GridKit.T("ac.kind." + k);

    /// <summary>
    /// Keeps at most the last four characters: "123456789" gives "•••• 6789" and "12" gives "••••
    /// 12".
    /// </summary>
    public static string MaskNo(string? no) =>
        string.IsNullOrEmpty(no) ? "—" : "•••• " + no[^Math.Min(4, no.Length)..];

    /// <summary>Decimal rupees → paise exactly, keyboard-proof. null means it isn't.</summary>
    public static long? PaiseOfText(string s)
    {
        // Null becomes empty, and commas and the rupee sign are stripped, so "₹1,575.50" reaches
        // the check as "1575.50".
        var t = (s ?? "").Replace(",", "", StringComparison.Ordinal)
            .Replace("₹", "", StringComparison.Ordinal).Trim();
        // Exactly one or two decimals; "1.", ".5", "1.234", "+5" and "1e3" all return null, and
        // only ASCII digits pass.
        if (!Regex.IsMatch(t, @"^-?[0-9]+(\.[0-9]{1,2})?$"))
        {
            return null;
        }
        var neg = t.StartsWith('-');
        var parts = t.TrimStart('-').Split('.');
        // The fraction is right-padded so "12.5" gives 1200 + 50 = 1250 and "12.05" gives 1205; a
        // digit run too long for a long makes long.Parse throw OverflowException rather than
        // return null.
        var paise = long.Parse(parts[0], CultureInfo.InvariantCulture) * 100
                    + (parts.Length > 1 ? long.Parse(parts[1].PadRight(2, '0'), CultureInfo.InvariantCulture) : 0);
        return neg ? -paise : paise;
    }

    /// <summary>Notes in denominations plus loose coins, as paise.</summary>
    public static long Counted(IReadOnlyDictionary<int, int> notes, long coinsPaise) =>
        Notes.Sum(n => (long)n * 100 * (notes.GetValueOrDefault(n))) + coinsPaise;

    /// <summary>+12,000.00 / −1,575.00 — the sign the money holds.</summary>
    public static string Signed(long paise) => paise switch
    {
        > 0 => "+" + MedicineRules.Rupees(paise),
        < 0 => "−" + MedicineRules.Rupees(-paise),
        _ => MedicineRules.Rupees(0)
    };

    /// <summary>Change against the prior period, rounded; null reads "new".</summary>
    public static long? ChangePct(long now, long before) =>
        before == 0 ? null : (long)Math.Round((now - before) * 100m / Math.Abs(before),
            MidpointRounding.AwayFromZero);

    // ---- statement import ------------------------------------------------

    /// <summary>One column per bank-statement fact, most wanted first.</summary>
    public static readonly string[] StatementFields =
        ["date", "description", "reference", "debit", "credit", "amount", "drcr", "balance"];

    /// <summary>
    /// Order matters, because GuessMapping gives a column to the first field that both matches and
    /// is still free. drcr sits before debit and credit so "Dr/Cr", normalized to "dr cr", is not
    /// taken as debit, and description sits before reference so "Cheque Details" becomes
    /// description.
    /// </summary>
    private static readonly (string Field, Regex Re)[] Guess =
    [
        ("date", new Regex(@"^(txn |tran |transaction |value |post |posting )?date$|^date of transaction$")),
        ("description", new Regex("narration|description|particulars|remarks|details")),
        ("reference", new Regex("ref|chq|cheque|utr|instrument")),
        ("drcr", new Regex(@"^(dr cr|cr dr|type|dr or cr|debit credit)$")),
        ("debit", new Regex("withdrawal|debit|^dr$|paid out|money out")),
        ("credit", new Regex("deposit|credit|^cr$|paid in|money in")),
        ("amount", new Regex(@"^(amount|txn amount|transaction amount|amount inr|amount rs)$")),
        ("balance", new Regex("balance"))
    ];

    /// <summary>
    /// Lowercases, turns each run of other characters into a space and collapses spaces, so "Txn.
    /// Date" becomes "txn date".
    /// </summary>
    private static string Norm(string s) =>
        Regex.Replace(Regex.Replace(s.ToLowerInvariant(), @"[^a-z0-9 ]+", " "), @"\s+", " ").Trim();

    /// <summary>
    /// Rows are the non-blank rows after the header; Mapping maps each field to a column index, or
    /// null when no column is assigned.
    /// </summary>
    public sealed record Table(List<string> Header, List<List<string>> Rows,
        Dictionary<string, int?> Mapping);

    /// <summary>Each column goes to the first still-unmapped field it matches.</summary>
    public static Dictionary<string, int?> GuessMapping(List<string> header)
    {
        // Every field starts null, so the map always holds all eight keys that ToLines looks up.
        var map = StatementFields.ToDictionary(f => f, _ => (int?)null);
        for (var c = 0; c < header.Count; c++)
        {
            var h = Norm(header[c]);
            if (h.Length == 0)
            {
                continue;
            }
            foreach (var (field, re) in Guess)
            {
                // A column whose best field is already taken falls through to later patterns; a
                // second "Value Date" column stays unmapped because no other pattern matches it.
                if (map[field] is null && re.IsMatch(h))
                {
                    map[field] = c;
                    break;
                }
            }
        }
        return map;
    }

    /// <summary>Raw rows to a header guess: first row carrying a date and a money column.</summary>
    public static Table ToTable(List<List<string>> table)
    {
        var at = 0;
        // Only the first 40 rows are searched; when none holds both a date cell and a money word,
        // row 0 is used as the header.
        for (var i = 0; i < Math.Min(table.Count, 40); i++)
        {
            var cells = table[i].Select(Norm).ToList();
            if (cells.Any(c => c.Contains("date", StringComparison.Ordinal)) && cells.Any(c =>
                Regex.IsMatch(c, "withdrawal|deposit|debit|credit|amount|balance")))
            {
                at = i;
                break;
            }
        }
        // An empty table yields an empty header and no rows, so every mapped field stays null.
        var header = table.Count > at
            ? table[at].Select(c => c.Trim()).ToList()
            : [];
        // Preamble rows above the header and fully blank rows are dropped, and cells are trimmed.
        var rows = table.Skip(at + 1)
            .Where(r => r.Any(c => c.Trim().Length > 0))
            .Select(r => r.Select(c => c.Trim()).ToList()).ToList();
        return new Table(header, rows, GuessMapping(header));
    }

    /// <summary>A .csv/.txt or .xlsx statement on disk, read — never sent anywhere.</summary>
    public static Table? ReadStatement(string path)
    {
        // The extension test ignores case; any extension other than xlsx, csv or txt returns null.
        var low = path.ToLowerInvariant();
        if (low.EndsWith(".xlsx", StringComparison.Ordinal))
        {
            using var f = File.OpenRead(path);
            return ToTable(ImportRules.ReadXlsx(f, "yyyy-MM-dd"));
        }
        // A leading byte-order mark is stripped so it does not stay in the first header cell's
        // text.
        return low.EndsWith(".csv", StringComparison.Ordinal) || low.EndsWith(".txt", StringComparison.Ordinal)
            ? ToTable(ImportRules.ReadCsv(File.ReadAllText(path).TrimStart('\uFEFF'))) : null;
    }

    private static readonly string[] Months =
        ["jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"];

    /// <summary>yyyy-mm-dd, dd/mm/yyyy, dd-Mon-yyyy... unambiguous only.</summary>
    public static string? ParseBankDate(string s)
    {
        var t = s.Trim();
        // Anchored only at the start, so anything after the day, such as a time, is ignored; this
        // branch pads month and day to two digits but does not range-check them.
        var m = Regex.Match(t, @"^(\d{4})-(\d{1,2})-(\d{1,2})");
        if (m.Success)
        {
            return $"{m.Groups[1].Value}-{int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture):00}-"
                   + $"{int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture):00}";
        }
        // Read day first: a first number of 13 or more is a valid day, but a second number above
        // 12 fails the month check and returns null. Two-digit years get 2000 added, while
        // three-digit years pass as given, and day 31 is accepted in every month.
        m = Regex.Match(t, @"^(\d{1,2})[/.\- ](\d{1,2})[/.\- ](\d{2,4})");
        if (m.Success)
        {
            var day = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            var month = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            var y = m.Groups[3].Value.Length == 2 ? 2000 + int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)
                : int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            return month is < 1 or > 12 || day is < 1 or > 31 ? null : $"{y}-{month:00}-{day:00}";
        }
        // Only the first three letters of the month name count, so "Sept" and "September" both
        // give month 9; this branch does no day range check.
        m = Regex.Match(t, @"^(\d{1,2})[/.\- ]?([a-z]{3})[a-z]*[/.\-, ]+(\d{2,4})", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            var mo = Array.IndexOf(Months, m.Groups[2].Value.ToLowerInvariant()) + 1;
            if (mo == 0)
            {
                return null;
            }
            var y = m.Groups[3].Value.Length == 2 ? 2000 + int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture)
                : int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            return $"{y}-{mo:00}-{int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture):00}";
        }
        return null;
    }

    /// <summary>"1,575.00", "1575", "(1,575.00)", "4,706.75 Dr".</summary>
    public static (long Paise, int Sign)? ParseBankAmount(string s)
    {
        var t = s.Trim();
        // Blank cells and the dash placeholders read as no amount.
        if (t.Length == 0 || t == "-" || t == "--")
        {
            return null;
        }
        var sign = 1;
        // A trailing "Dr" or "Dr." needs a word boundary, so "4706.75Dr" keeps Dr attached and
        // fails the number check below; a trailing "Cr" leaves the sign positive.
        if (Regex.IsMatch(t, @"\bdr\.?$", RegexOptions.IgnoreCase))
        {
            sign = -1;
        }
        if (Regex.IsMatch(t, @"^\(.*\)$") || t.StartsWith('-'))
        {
            sign = -1;
        }
        t = Regex.Replace(t, @"\b(cr|dr)\.?$", "", RegexOptions.IgnoreCase);
        // Rupee signs, commas, parentheses, whitespace and "rs"/"inr" are removed anywhere.
        // "(1,575.00)" becomes "1575.00" with sign −1, giving (157500, −1).
        t = Regex.Replace(t, @"[₹,()\s]|rs\.?|inr", "", RegexOptions.IgnoreCase);
        t = t.TrimStart('-');
        if (!Regex.IsMatch(t, @"^[0-9]+(\.[0-9]{1,2})?$"))
        {
            return null;
        }
        var paise = PaiseOfText(t) ?? 0;
        // Paise is always positive, with direction carried only by Sign; a zero amount returns
        // null, so a "0.00" cell counts as empty.
        return paise == 0 ? null : (paise, sign);
    }

    /// <summary>The bridge's wire shape, plus the row numbers that didn't read.</summary>
    public static (List<JsonObject> Lines, List<int> Skipped) ToLines(Table t, Dictionary<string, int?> mapping)
    {
        var lines = new List<JsonObject>();
        var bad = new List<int>();

        // Returns "" for an unmapped field or a row shorter than the mapped column.
        string At(List<string> r, string field)
        {
            var c = mapping[field];
            return c is not null && c < r.Count ? r[c.Value] : "";
        }

        for (var i = 0; i < t.Rows.Count; i++)
        {
            var r = t.Rows[i];
            var date = ParseBankDate(At(r, "date"));
            long debit = 0, credit = 0;
            // When either separate column is mapped, the amount and drcr columns are ignored,
            // along with signs inside the debit and credit cells.
            if (mapping["debit"] is not null || mapping["credit"] is not null)
            {
                debit = ParseBankAmount(At(r, "debit"))?.Paise ?? 0;
                credit = ParseBankAmount(At(r, "credit"))?.Paise ?? 0;
            }
            else if (ParseBankAmount(At(r, "amount")) is { } amt)
            {
                var drcr = At(r, "drcr").ToLowerInvariant();
                // A non-empty drcr cell decides: "DR" lowercases to "dr" and matches ^d, so it is
                // a debit. Without one, the amount's sign decides, so "-500" becomes a debit of
                // 50000 paise.
                if (drcr.Length > 0 ? Regex.IsMatch(drcr, "^d|debit|withdraw") : amt.Sign < 0)
                {
                    debit = amt.Paise;
                }
                else
                {
                    credit = amt.Paise;
                }
            }
            // A row needs a date and exactly one positive side; both or neither skips it, and its
            // 1-based index within Rows is reported unless every cell is empty.
            if (date is null || (debit > 0) == (credit > 0))
            {
                if (r.Any(c => c.Length > 0))
                {
                    bad.Add(i + 1);
                }
                continue;
            }
            // A balance that is blank, unreadable or zero becomes null; otherwise its sign is
            // applied.
            var bal = ParseBankAmount(At(r, "balance"));
            var refNo = At(r, "reference");
            lines.Add(new JsonObject
            {
                ["lineDate"] = date,
                ["description"] = Regex.Replace(At(r, "description"), @"\s+", " ") is { Length: > 300 } d
                    ? d[..300] : Regex.Replace(At(r, "description"), @"\s+", " "),
                ["reference"] = refNo.Length == 0 ? null : refNo.Length > 80 ? refNo[..80] : refNo,
                ["debitPaise"] = debit,
                ["creditPaise"] = credit,
                ["balancePaise"] = bal is { } b ? b.Paise * b.Sign : null
            });
        }
        return (lines, bad);
    }
}
