/*
 * Reads invoice lines and the invoice head out of OCR text boxes, one page at a time. Of groups
 * each page's boxes into rows by vertical centre and looks for the first row that names enough
 * known column headers. The rows under that header become BillLine items until a totals-style row
 * ends the table. One BillHead is shared by all pages: invoice number and date keep the first
 * value found, and GSTIN and supplier come from the first page only. Taxable, tax and total
 * amounts read at or below the header are replaced by later readings. Money is carried as whole
 * paise and percentages as basis points.
 */
using Pelvolio.Desktop.Items;
using Pelvolio.Desktop.Rules;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Pelvolio.Desktop.BillReader;

/// <summary>Turns the words/boxes we found on each page into invoice lines and the invoice head.</summary>
/// <remarks>Two jobs, both small ones: <b>tables</b> — a header row books its columns
/// (Description, Qty, Rate, Amount, HSN, Batch, Exp …) by where each header box starts, and
/// every row under it lands each cell under its nearest header; lines with nothing but the
/// Description column fold into the line above (wrapped medicine names). <b>Head</b> — GSTIN is
/// a 15-character code with a checksum; an invoice number is what stands after "Invoice No";
/// the total has its own words; the seller is the first printed line (the page title skipped).</remarks>
public static class ReadBill
{
    /// <summary>
    /// Column kinds a header cell can name; a header's first line keeps at most one Column of each
    /// kind.
    /// </summary>
    private enum Col
    {
        Sr, Name, Hsn, Batch, Exp, Qty, Unit, Rate, Mrp, Disc, Gst, Cgst, Sgst, Igst, Taxable, Amount, Free,
    }

    /// <summary>
    /// Alphabet for the GSTIN checksum: a character's value is its index here, so digits are 0–9
    /// and A..Z are 10..35.
    /// </summary>
    private const string GstinChars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

    /// <summary>
    /// Allowed GST rates in basis points; a Gst reading, a doubled CGST/SGST rate or an IGST rate
    /// outside this set is dropped, e.g. "18%" gives 1800 and is kept, "17%" gives 1700 and is not.
    /// </summary>
    private static readonly HashSet<long> GstRates = [0, 10, 25, 100, 150, 300, 500, 600, 1200, 1400, 1800, 2800, 4000];

    private static double Right(TextBox b) { return b.X + b.W; }
    private static double Cx(TextBox b) { return b.X + b.W / 2; }
    private static double Cy(TextBox b) { return b.Y + b.H / 2; }

    /// <summary>
    /// Lines from all pages are appended in page order, and a page without a header row still feeds
    /// the head.
    /// </summary>
    public static (List<BillLine> lines, BillHead head) Of(IReadOnlyList<IReadOnlyList<TextBox>> pages)
    {
        var head = new BillHead();
        var lines = new List<BillLine>();
        for (var p = 0; p < pages.Count; p++)
        {
            var rows = ToRows(pages[p]);
            var table = TableHeader(rows);
            if (table is not null) { lines.AddRange(TableLines(rows, table)); }
            // p == 0 limits GSTIN and supplier reading to the first page; the header's row index
            // marks where the table starts, and null treats the whole page as above it.
            ReadHead(rows, head, p == 0, table?.Row);
        }
        return (lines, head);
    }

    private static List<List<TextBox>> ToRows(IReadOnlyList<TextBox> boxes)
    {
        var rows = new List<List<TextBox>>();
        // Boxes are taken top to bottom by centre; a box joins the last row when its centre is
        // close to that row's mean centre, otherwise it opens a new row.
        foreach (var b in boxes.OrderBy(Cy))
        {
            if (rows.Count > 0)
            {
                var last = rows[^1];
                // mid is the mean of the row's centres so far, so it moves as boxes join.
                var mid = last.Sum(Cy) / last.Count;
                var lineH = last.Min(e => e.H);
                // The tolerance is 0.55 of the smaller of the row's shortest box and this box;
                // with heights of 20 and a row mean of 100, a centre at 109 joins (9 < 11) while
                // one at 112 opens a new row.
                if (Math.Abs(Cy(b) - mid) < Math.Min(lineH, b.H) * 0.55) { last.Add(b); continue; }
            }
            rows.Add([b]);
        }
        // Each row is returned left to right, which Text, the header scan and cell joining depend
        // on.
        return rows.Select(r => r.OrderBy(b => b.X).ToList()).ToList();
    }

    private static string Text(List<TextBox> row) { return string.Join(" ", row.Select(b => b.Text)); }

    /// <summary>Drops a leading rupee sign ("₹", "Rs.", "INR" or its OCR look-alikes).</summary>
    private static string NoRupee(string s) { return RupeeSign.Replace(s, "", 1); }

    /// <summary>"1,234.56" / "1234.56" as paise, or null when it is not an amount (price, amount).</summary>
    public static long? PaiseOf(string s)
    {
        // A leading rupee sign goes first, then all whitespace, so "₹ 1, 234.50" is read as
        // "1,234.50"; the whole remainder must be one amount.
        var m = Paise.Match(AllSpace.Replace(ImportFile.JsTrim(NoRupee(s)), ""));
        if (!m.Success) { return null; }
        var rupees = double.Parse(m.Groups[1].Value.Replace(",", ""), CultureInfo.InvariantCulture);
        // The fraction is padded to two digits and cut to two, so ".5" counts 50 paise and ".345"
        // counts 34, with no rounding of the third digit.
        var frac = (m.Groups[2].Success ? m.Groups[2].Value : "").PadRight(2, '0')[..2];
        var paise = rupees * 100 + double.Parse(frac, CultureInfo.InvariantCulture);
        // Zero and anything of 1e9 paise or more is not an amount, e.g. "1,234.56" gives 123456
        // but "0.00" gives null.
        return paise > 0 && paise < 1e9 ? (long)paise : null;
    }

    /// <summary>A table cell: the same money, plus the cell's trailing note (" 277.64S", " 1,265.15H").</summary>
    public static long? CellPaise(string s)
    {
        // Only the first run that starts with a digit is read, so trailing notes like "S" or "H"
        // in "277.64S" fall outside it.
        var m = CellNumber.Match(NoRupee(s));
        if (!m.Success) { return null; }
        var n = TrailingMark.Replace(m.Value, "", 1);
        var dot = n.LastIndexOf('.');
        // A row of dots keeps only the last one as the decimal point: "1.234.56" becomes
        // "1,234.56", i.e. 123456 paise.
        if (dot > 0 && n.IndexOf('.') != dot) { n = n[..dot].Replace(".", ",") + n[dot..]; }
        return PaiseOf(n);
    }

    private static string? Number(string s)
    {
        // Commas go before matching, so "1,200 pcs" gives "1200"; a cell not starting with a digit
        // gives null.
        var m = Leading.Match(ImportFile.JsTrim(s).Replace(",", ""));
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>A table's percentage cell: basis points (10000 = 100%) — 0 when it says 0%.</summary>
    private static long? PercentBp(string s)
    {
        // Only the first '%' is removed, and the figure is scaled by 100 into basis points:
        // "12.5%" gives 1250, while anything over 10000 or below 0 is null.
        var pct = s.IndexOf('%');
        var n = Number(pct < 0 ? s : s.Remove(pct, 1));
        if (n is null) { return null; }
        var bp = Js.Round(double.Parse(n, CultureInfo.InvariantCulture) * 100);
        return bp is >= 0 and <= 10000 ? bp : null;
    }

    /// <summary>For the CGST/SGST/IGST columns: "6%" or just "6" — a bare figure with two decimals is money, not a rate, unless it is 2.50 or 1.50.</summary>
    private static long? TaxRateBp(string s)
    {
        var t = ImportFile.JsTrim(s);
        // "9" and "9%" give 900 and "2.50" gives 250, but "45.00" ends in two decimals and is
        // taken as money, giving null; any rate above 2800 is also null.
        return (t.Contains('%') || !TwoDecimals.IsMatch(t) || t == "2.50" || t == "1.50") ? PercentBp(t) is var r && r is not null && r <= 2800 ? r : null : null;
    }

    private static readonly Dictionary<string, int> Months = new(){
         {"jan",1},{"feb",2},{"mar",3},{"apr",4},{"may",5},{"jun",6},
         {"jul",7},{"aug",8},{"sep",9},{"oct",10},{"nov",11},{"dec",12},
    };

    /// <summary>First expiry shape in a line, as MM/YYYY.</summary>
    public static string? MonthYear(string s)
    {
        int? m = null;
        double? yRaw = null;
        Match hit;
        // Day/month/year is tried first, then month/year, then a month word; the first pattern
        // that matches decides even when its month is out of range.
        if ((hit = DayMonthYear.Match(s)).Success)
        {
            m = int.Parse(hit.Groups[2].Value, CultureInfo.InvariantCulture);
            yRaw = double.Parse(hit.Groups[3].Value, CultureInfo.InvariantCulture);
        }
        else if ((hit = MonthYearDigits.Match(s)).Success)
        {
            m = int.Parse(hit.Groups[1].Value, CultureInfo.InvariantCulture);
            yRaw = double.Parse(hit.Groups[2].Value, CultureInfo.InvariantCulture);
        }
        else if ((hit = MonthWordYear.Match(s)).Success)
        {
            // An unknown three-letter word leaves m null, so the line gives no expiry.
            m = Months.TryGetValue(hit.Groups[1].Value.ToLowerInvariant(), out var mn) ? mn : null;
            yRaw = double.Parse(hit.Groups[2].Value, CultureInfo.InvariantCulture);
        }
        if (m is null or 0 || yRaw is null || m < 1 || m > 12) { return null; }
        var year = yRaw.Value;
        // Two-digit years are read as 20xx: "12/05/26" gives "05/2026" and "Mar-27" gives
        // "03/2027"; years outside 2000–2100 give null.
        if (year < 100) { year += 2000; }
        return year < 2000 || year > 2100 ? null : $"{m.Value:00}/{year.ToString(CultureInfo.InvariantCulture)}";
    }

    /// <summary>A date anywhere in a line, as the invoice prints it: "16-05-2026", "16 may 2026", "16/May/26".</summary>
    private static string? DateText(string s)
    {
        var hit = FullDate.Match(s);
        // The date is kept as printed, not reformatted; only a zero right after the day and before
        // two letters becomes O, so "12-0ct-2026" becomes "12-Oct-2026".
        return hit.Success ? ZeroForO.Replace(hit.Groups[1].Value, "${1}O", 1) : null;
    }

    /// <summary>Formed like a GSTIN (15 characters) and the GSTIN checksum agrees — an OCR misread fails one of them.</summary>
    public static bool ValidGstin(string g)
    {
        // The shape check comes first, so the loop only sees characters that are in GstinChars.
        if (!GstinShape.IsMatch(g)) { return false; }
        var sum = 0;
        for (var i = 0; i < 14; i++)
        {
            // Characters at odd positions count double, and each product adds its quotient and
            // remainder by 36; e.g. 'Z' (35) at position 1 gives 70, adding 1 + 34 = 35.
            var v = GstinChars.IndexOf(g[i]) * (i % 2 == 0 ? 1 : 2);
            sum += v / 36 + v % 36;
        }
        // The fifteenth character must be the one whose value brings the sum up to a multiple of
        // 36.
        return GstinChars[(36 - sum % 36) % 36] == g[14];
    }

    /// <summary>GSTINs in a line, spaces ignored; a found one is skipped past whole.</summary>
    private static List<string> Gstins(string s)
    {
        var txt = AllSpace.Replace(Js.Upper(s), "");
        var found = new List<string>();
        // Every 15-character window is tried; after a hit the loop moves past all of it, so an
        // overlapping second match is never reported.
        for (var i = 0; i + 15 <= txt.Length; i++)
        {
            var g = txt.Substring(i, 15);
            if (ValidGstin(g)) { found.Add(g); i += 14; }
        }
        return found;
    }

    /// <summary>An HSN cell of 4, 6 or 8 digits, spaces dropped, kept as read.</summary>
    private static string? HsnOf(string s)
    {
        var n = AllSpace.Replace(s, "");
        return HsnShape.IsMatch(n) ? n : null;
    }

    /// <summary>Folded into the invoice's own units (dozen stays a dozen, box stays a box).</summary>
    private static readonly Dictionary<string, string> UnitWords = new(){
        {"pcs","PCS"},{"pc","PCS"},{"piece","PCS"},{"pieces","PCS"},{"nos","NOS"},{"no","NOS"},{"no.","NOS"},{"kg","KGS"},{"kgs","KGS"},
        {"ltr","LTR"},{"l","LTR"},{"lt","LTR"},{"litre","LTR"},{"liter","LTR"},{"mtr","MTR"},{"m","MTR"},{"box","BOX"},{"pac","PAC"},
        {"pack","PAC"},{"pkt","PAC"},{"packet","PAC"},{"doz","DOZ"},{"dozen","DOZ"},{"prs","PRS"},{"pair","PRS"},{"set","SET"},{"g","GMS"},
        {"gm","GMS"},{"gms","GMS"},{"ml","MLT"},{"bag","BAG"},{"btl","BTL"},{"bottle","BTL"},{"can","CAN"},{"ctn","CTN"},{"carton","CTN"},
        {"roll","ROL"},{"tab","TBS"},{"tabs","TBS"},{"strip","PAC"},{"unt","UNT"},{"unit","UNT"},
    };

    private static readonly HashSet<string> UnitCodes = [.. UnitWords.Values];

    private static string? UnitOf(string s)
    {
        // Characters other than a-z and dot are stripped, so "no." keeps its dot and still matches
        // the "no." word.
        var noSep = NotUnitChar.Replace(Js.Lower(ImportFile.JsTrim(s)), "");
        if (noSep.Length == 0) { return null; }
        // The stripped text is checked against the codes through Js.Upper first, so a code such as
        // "mlt" passes as MLT; otherwise the word table decides, and an unknown word gives null.
        return UnitCodes.Contains(Js.Upper(noSep)) ? Js.Upper(noSep) : UnitWords.GetValueOrDefault(noSep);
    }

    /// <summary>
    /// Order matters because HeaderCol returns the first kind that matches: "Rate of Tax" hits Gst
    /// before Rate's "rate " prefix can claim it, and "Taxable Value" hits Taxable before Amount's
    /// "value".
    /// </summary>
    private static readonly (Col Col, string[] Words)[] HeaderWords = [
        (Col.Sr, ["sr", "s.no", "sno", "sl", "sl.no", "sl no", "si", "si no", "si.no", "sino", "#"]),
        (Col.Hsn, ["hsn", "sac", "hsn/sac", "hsn code"]),
        (Col.Batch, ["batch", "batch no", "lot"]),
        (Col.Exp, ["exp", "expiry", "exp.", "exp date"]),
        (Col.Mrp, ["mrp"]),
        (Col.Free, ["free"]),
        (Col.Qty, ["qty", "quantity", "qnty", "qty.", "nos"]),
        (Col.Unit, ["unit", "uom", "per", "pack"]),
        (Col.Disc, ["disc", "disc%", "disc.", "discount", "dis%", "disc %"]),
        (Col.Cgst, ["cgst", "cgst%", "cgst amt", "cgst rate"]),
        (Col.Sgst, ["sgst", "sgst%", "sgst amt", "sgst rate", "utgst"]),
        (Col.Igst, ["igst", "igst%", "igst amt", "igst rate"]),
        (Col.Gst, ["gst", "gst%", "gst %", "tax%", "tax %", "gst rate", "tax rate", "rate of tax"]),
        (Col.Taxable, ["taxable", "taxable value", "taxable amt", "taxable amount", "assessable value"]),
        (Col.Amount, ["amount", "amt", "total", "net amount", "value", "net amt", "total amount"]),
        (Col.Rate, ["rate", "price", "unit price", "rate/unit", "p.rate", "pur rate", "purchase rate", "cost"]),
        (Col.Name, ["description", "description of goods", "item", "items", "item name", "particulars", "product", "product name", "goods", "name", "item description", "product description"]),
    ];

    /// <summary>Which column a header cell names, judged lowercased, spaces squeezed and trimmed.</summary>
    private static Col? HeaderCol(string s)
    {
        var t = ImportFile.JsTrim(Spaces.Replace(Js.Lower(s), " "));
        foreach (var (col, words) in HeaderWords)
        {
            foreach (var w in words)
            {
                // A cell matches a word exactly, by starting with it plus a space or dot, or, for
                // words of four or more characters, by containing it anywhere.
                if (t == w || t.StartsWith(w + " ", StringComparison.Ordinal) || t.StartsWith(w + ".", StringComparison.Ordinal)
                    || w.Length >= 4 && t.Contains(w, StringComparison.Ordinal)) { return col; }
            }
        }
        return null;
    }

    /// <summary>The first row that reads as a table header, or null.</summary>
    private static Table? TableHeader(List<List<TextBox>> rows)
    {
        for (var r = 0; r < rows.Count; r++)
        {
            var cols = new List<Column>();
            foreach (var b in rows[r])
            {
                // Only the first box of each kind counts, so two "Amount" boxes in one header give
                // one Amount column.
                if (HeaderCol(b.Text) is Col col && !cols.Any(c => c.Col == col)) { cols.Add(new Column(col, b.X, Right(b))); }
            }
            var kinds = cols.Select(c => c.Col).ToHashSet();
            var hasData = new[] { Col.Qty, Col.Rate, Col.Amount, Col.Taxable, Col.Mrp }.Any(kinds.Contains);
            // A header needs at least three kinds, one of them Name, one of them a money or
            // quantity kind, and at least 60% of the row's boxes recognised: 5 of 8 boxes passes
            // (5 ≥ 4.8), 4 of 8 does not.
            if (cols.Count >= 3 && kinds.Contains(Col.Name) && hasData && cols.Count >= rows[r].Count * 0.6)
            {
                // a header can wrap onto a second line that holds no amounts.
                if (r + 1 < rows.Count && rows[r + 1].All(x => PaiseOf(x.Text) is null))
                {
                    foreach (var b in rows[r + 1])
                    {
                        if (HeaderCol(b.Text) is Col col && !kinds.Contains(col)) { cols.Add(new Column(col, b.X, Right(b))); }
                    }
                }
                // Columns are kept sorted by left edge, which ColumnOf's band limits depend on.
                return new Table(r, [.. cols.OrderBy(c => c.Left)]);
            }
        }
        return null;
    }

    private static List<BillLine> TableLines(List<List<TextBox>> rows, Table t)
    {
        var cols = t.Cols;
        var nameCol = cols.First(c => c.Col == Col.Name);
        // nextLeft bounds the Name shortcut in ColumnOf; with Name as the last column it stays
        // open to the right.
        var nextLeft = cols.IndexOf(nameCol) + 1 < cols.Count ? cols[cols.IndexOf(nameCol) + 1].Left : double.PositiveInfinity;
        var lines = new List<BillLine>();
        for (var r = t.Row + 1; r < rows.Count; r++)
        {
            var row = rows[r];
            // A totals-style row is tested on the whole row text and on the last box alone; before
            // the first line such rows are skipped, after it they end the table.
            if (Stop.IsMatch(ImportFile.JsTrim(Text(row))) || Stop.IsMatch(row[^1].Text))
            {
                if (lines.Count > 0) { break; } else { continue; }
            }
            var cells = new List<(Col Col, string Text)>();
            foreach (var b in row)
            {
                var c = ColumnOf(b);
                var at = cells.FindIndex(x => x.Col == c);
                // Boxes in the same column are joined with spaces in left-to-right order, so a
                // split value such as "1,265" "15" reaches the parser as one cell.
                if (at >= 0) { cells[at] = (c, cells[at].Text + " " + b.Text); } else { cells.Add((c, b.Text)); }
            }
            var nameAt = cells.FindIndex(x => x.Col == Col.Name);
            var name = nameAt >= 0 ? ImportFile.JsTrim(cells[nameAt].Text) : null;
            var hasOther = cells.Any(x => x.Col != Col.Name);
            if (!hasOther)
            {
                // a wrapped name: the words sit in the Name column and the product is the line above.
                if (!string.IsNullOrEmpty(name) && lines.Count > 0 && TwoLetters.IsMatch(name) && cells.Count == 1)
                {
                    lines[^1].Name += " " + name;
                }
                continue;
            }
            // A row with other columns but no two-letter name is dropped, which skips blank and
            // purely numeric rows.
            if (string.IsNullOrEmpty(name) || !TwoLetters.IsMatch(name)) { continue; }
            var l = new BillLine { Name = Spaces.Replace(name, " ") };
            foreach (var cell in cells)
            {
                var c = cell.Col;
                var s = cell.Text;
                switch (c)
                {
                    case Col.Hsn: l.Hsn = HsnOf(s); break;
                    // A batch is kept only at 2–20 characters of letters, digits, '-' or '/',
                    // otherwise the line keeps no batch.
                    case Col.Batch: l.Batch = BatchShape.IsMatch(ImportFile.JsTrim(s)) ? ImportFile.JsTrim(s) : l.Batch; break;
                    case Col.Exp: l.Expiry = MonthYear(s); break;
                    // A quantity cell like "10 Pcs" gives both Qty "10" and, if no unit is set
                    // yet, a unit from the text after the number.
                    case Col.Qty: l.Qty = Number(s); l.Unit ??= UnitOf(LeadingNumber.Replace(s, "", 1)); break;
                    case Col.Free: l.Free = Number(s); break;
                    // A Unit column reading replaces a unit from the Qty cell only when it is
                    // recognised.
                    case Col.Unit: l.Unit = UnitOf(s) ?? l.Unit; break;
                    case Col.Rate: l.RatePaise = CellPaise(s); break;
                    case Col.Mrp: l.MrpPaise = CellPaise(s); break;
                    case Col.Disc: l.DiscountBp = PercentBp(s); break;
                    // A GST column value assigns outright, so it overrides a rate already taken
                    // from CGST/SGST/IGST cells.
                    case Col.Gst: { var g = PercentBp(s); if (g is { } gb && GstRates.Contains(gb)) { l.GstBp = gb; } break; }
                    case Col.Cgst: case Col.Sgst:
                        // The first usable CGST or SGST cell wins and is doubled: "9%" gives 900,
                        // then 1800, which is in GstRates.
                        l.GstBp ??= TaxRateBp(s) is { } ch && GstRates.Contains(ch * 2) ? ch * 2 : null; break;
                    case Col.Igst:
                        l.GstBp ??= TaxRateBp(s) is { } ig && ig <= 2800 && GstRates.Contains(ig) ? ig : null; break;
                    case Col.Taxable: case Col.Amount:
                        // Taxable and Amount share one field; whichever of them comes first in the
                        // row wins.
                        l.AmountPaise ??= CellPaise(s); break;
                }
            }
            var qty = l.Qty is null ? double.NaN : double.Parse(l.Qty, CultureInfo.InvariantCulture);
            // A missing rate is worked back from the amount: 50000 paise over qty "4" gives 12500;
            // with no qty, NaN fails the > 0 test.
            if (l.RatePaise is null && l.AmountPaise is { } lAmt && qty > 0) { l.RatePaise = Js.Round(lAmt / qty); }
            lines.Add(l);
        }
        return lines;

        // The closest column by overlap; a cell left of the first column's edge still lands there.
        Col ColumnOf(TextBox b)
        {
            // A wordy box that starts within 8 units left of the Name header and before the next
            // column belongs to Name, whatever its overlap.
            if (b.X >= nameCol.Left - 8 && b.X < nextLeft && TwoLetters.IsMatch(b.Text)) { return Col.Name; }
            var best = cols[0].Col;
            var most = double.NegativeInfinity;
            for (var i = 0; i < cols.Count; i++)
            {
                var c = cols[i];
                // Each column owns a band from the midpoint to its left neighbour to the midpoint
                // to its right neighbour, and the outermost bands are open-ended.
                var lo = i == 0 ? double.NegativeInfinity : (cols[i - 1].Right + c.Left) / 2;
                var hi = i == cols.Count - 1 ? double.PositiveInfinity : (c.Right + cols[i + 1].Left) / 2;
                var over = Math.Min(Right(b), hi) - Math.Max(b.X, lo);
                // Overlap width scores first; a box touching no band scores by negative centre
                // distance, so it still lands somewhere.
                var score = over > 0 ? over : -Math.Abs(Cx(b) - (c.Left + c.Right) / 2);
                // Strict > keeps the earlier column on a tie; with Qty's band ending at 355, a box
                // 350–375 overlaps Qty by 5 and Rate by 20, so it goes to Rate.
                if (score > most) { most = score; best = c.Col; }
            }
            return best;
        }
    }

    private static void ReadHead(List<List<TextBox>> rows, BillHead h, bool first, int? tableAt)
    {
        // Without a table header, top is past the last row, so the whole page is searched for
        // number and date but no row reaches the totals part.
        var top = tableAt ?? rows.Count;
        var buyerAt = rows.FindIndex(r => r.Any(b => Buyer.IsMatch(b.Text)));
        var buyerBox = buyerAt < 0 ? null : rows[buyerAt].First(b => Buyer.IsMatch(b.Text));
        // A box counts as the seller's side when it lies above the table and is above the buyer
        // row, ends more than 20 left of the buyer label, or starts more than 300 right of it.
        Boolean InTheirHalf(int i, TextBox b) { return i < top && (buyerBox is null || i < buyerAt || Right(b) < buyerBox.X - 20 || b.X > buyerBox.X + 300); }
        String? ValueBesideIt(int i, TextBox b)
        {
            // Only the next two rows are searched, for the first box horizontally overlapping the
            // label.
            for (var j = i + 1; j < Math.Min(rows.Count, i + 3); j++)
            {
                if (rows[j].FirstOrDefault(c => c.X < Right(b) && Right(c) > b.X) is { } v) { return v.Text; }
            }
            return null;
        }
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            foreach (var b in row)
            {
                // The first valid GSTIN on the seller's side of page one is kept; a buyer's GSTIN
                // beside the buyer label is passed over.
                if (first && h.Gstin is null && InTheirHalf(i, b))
                {
                    var found = Gstins(b.Text);
                    if (found.Count > 0) { h.Gstin = found[0]; }
                }
                if (i >= top) { continue; } // The totals line (TotalPaise) is read on every page
                var inv = InvoiceNo.Match(b.Text);
                if (h.InvoiceNo is null && inv.Success)
                {
                    // A number printed after the label is used, else the value under it; either
                    // must contain a digit.
                    var n = inv.Groups[1].Success ? inv.Groups[1].Value : ValueBesideIt(i, b);
                    if (n is not null && Digit.IsMatch(n)) { h.InvoiceNo = ImportFile.JsTrim(n); }
                }
                var d = DateWord.Match(b.Text);
                // The text after the date word is tried first, then the box under it.
                if (h.Date is null && d.Success) { h.Date = DateText(d.Groups[1].Value) ?? DateText(ValueBesideIt(i, b) ?? ""); }
            }
            // Rows at or below the header are scanned for summary amounts, including the table
            // rows themselves.
            if (i < top) { continue; }
            var line = Text(row);
            var lower = Js.Lower(line);
            // a later line that names an amount replaces what an earlier one gave.
            h.TaxablePaise = Amount("taxable\\s*(?:value|amount|amt)?") ?? h.TaxablePaise;
            // Each amount must end in exactly two decimals within 14 non-digit characters of its
            // word.
            h.CgstPaise = Amount("cgst") ?? h.CgstPaise;
            h.SgstPaise = Amount("(?:sgst|utgst)") ?? h.SgstPaise;
            h.IgstPaise = Amount("igst") ?? h.IgstPaise;
            // A total is taken only from rows without "taxable" or "words", from the amount ending
            // the row; the last such row on the last page wins.
            if (TotalWord.IsMatch(lower) && !lower.Contains("taxable", StringComparison.Ordinal) && !lower.Contains("words", StringComparison.Ordinal))
            {
                var m = EndAmount.Match(ImportFile.JsTrim(line));
                if (m.Success && CellPaise(m.Groups[1].Value) is {} l) { h.TotalPaise = l; }
            }
            continue;

            long? Amount(string word)
            {
                var a = Amounts[word].Match(line);
                return a.Success ? CellPaise(a.Groups[1].Value) : null;
            }
        }
        if (!first) { return; }
        TextBox? seller = null;
        var sellerAt = -1;
        // The seller is the first box, top down, on the seller's side with three letters that is
        // not an invoice title, contact/label text or buyer label.
        for (var i = 0; i < top && seller is null; i++)
        {
            foreach (var b in rows[i])
            {
                if (!InTheirHalf(i, b) || !Letters3.IsMatch(b.Text) || NotSupplier.IsMatch(ImportFile.JsTrim(b.Text)) || Skip.IsMatch(b.Text) || Buyer.IsMatch(b.Text)) { continue; }
                seller = b;
                sellerAt = i;
                break;
            }
        }
        if (seller is null) { return; }
        h.Supplier = ImportFile.JsTrim(seller.Text);
        Boolean InOurColumn(TextBox c) { return c.X < Right(seller) && Right(c) > seller.X; }
        var lines = new List<string>();
        // Up to four rows under the seller name are searched for address text in the seller's
        // horizontal span; rows with nothing there are passed over.
        for (var i = sellerAt + 1; i < Math.Min(top, sellerAt + 5); i++) {
            var part = rows[i].FirstOrDefault(InOurColumn);
            if (part is null) { continue; }
            // Label text, a buyer label or a line starting with "tax" ends the address.
            if (Skip.IsMatch(part.Text) || Buyer.IsMatch(part.Text) || TaxWord.IsMatch(part.Text)) { break; }
            lines.Add(ImportFile.JsTrim(part.Text));
        }
        if (lines.Count > 0) { h.Address = string.Join(", ", lines); }
        return;
    }

    /// <summary>
    /// Some single characters here stand for a rupee sign misread by OCR; only a leading one is
    /// matched.
    /// </summary>
    private static readonly Regex RupeeSign = JsRegex.Make(@"^\s*(?:₹|र|#|z|rs\.?|inr)\s*", ignoreCase: true);
    private static readonly Regex AllSpace = JsRegex.Make(@"\s");
    /// <summary>
    /// The integer part either has comma groups of two or three digits, as in "1,23,456", or no
    /// commas at all.
    /// </summary>
    private static readonly Regex Paise = JsRegex.Make(@"^(\d{1,3}(?:,\d{2,3})+|\d+)(?:\.(\d{1,3}))?$");
    /// <summary>
    /// Dots and commas are taken in any mix here; CellPaise sorts out which dot is the decimal
    /// point.
    /// </summary>
    private static readonly Regex CellNumber = JsRegex.Make(@"\d[\d,.]*");
    private static readonly Regex TrailingMark = JsRegex.Make(@"[.,]$");
    private static readonly Regex Leading = JsRegex.Make(@"^(\d+(?:\.\d+)?)");
    private static readonly Regex TwoDecimals = JsRegex.Make(@"\.\d{2}$");
    private static readonly Regex DayMonthYear = JsRegex.Make(@"\b(\d{1,2})[/.-](\d{1,2})[/.-](\d{2,4})\b");
    private static readonly Regex MonthYearDigits = JsRegex.Make(@"\b(\d{1,2})[/.-](\d{4}|\d{2})\b");
    private static readonly Regex MonthWordYear = JsRegex.Make(@"\b([A-Za-z]{3})[a-z]*[\s/.\-,]*(\d{4}|\d{2})\b");
    /// <summary>
    /// The month word's first letter may be a zero, so an OCR-misread month still matches and
    /// ZeroForO can restore it.
    /// </summary>
    private static readonly Regex FullDate = JsRegex.Make(@"\b(\d{1,2}[/.-]\d{1,2}[/.-]\d{2,4}|\d{1,2}[\s-]?[A-Za-z0][A-Za-z]{2}[a-z]*[\s\-,]*\d{2,4})\b");
    private static readonly Regex ZeroForO = JsRegex.Make(@"(\d[\s-]?)0(?=[A-Za-z]{2})"); // OCR reads a letter O as a zero; fixed only inside a month word
    private static readonly Regex GstinShape = JsRegex.Make(@"^\d{2}[A-Z]{5}\d{4}[A-Z][1-9A-Z]Z[0-9A-Z]$");
    private static readonly Regex HsnShape = JsRegex.Make(@"^(\d{4}|\d{6}|\d{8})$");
    private static readonly Regex NotUnitChar = JsRegex.Make(@"[^a-z.]");
    private static readonly Regex Spaces = JsRegex.Make(@"\s+");
    /// <summary>
    /// Matched at the start of the row text, ignoring case; "for " needs its space so a product
    /// name starting with "for" is not affected.
    /// </summary>
    private static readonly Regex Stop = JsRegex.Make(@"^(sub ?total|total|grand total|taxable|net amount|amount in words|rupees|round|cgst|sgst|igst|tax amount|less|add|freight|e\.?\s?&\s?o\.?e|bank|terms|declaration|for |authori[sz]ed)", ignoreCase: true);
    private static readonly Regex TwoLetters = JsRegex.Make(@"[A-Za-z]{2}");
    private static readonly Regex BatchShape = JsRegex.Make(@"^[A-Za-z0-9\-/]{2,20}$");
    private static readonly Regex LeadingNumber = JsRegex.Make(@"^[\d.,\s]+");
    private static readonly Regex NotSupplier = JsRegex.Make(@"^(tax invoice|invoice|bill of supply|retail invoice|original|duplicate|triplicate|cash memo|estimate|gst invoice|credit memo)", ignoreCase: true);
    private static readonly Regex Buyer = JsRegex.Make(@"\b(bill(ed)? to|buyer|ship(ped)? to|consignee|customer|party|m\/s|sold to)\b", ignoreCase: true);
    /// <summary>
    /// Matched anywhere in a box; used to keep labels out of the supplier name and to end the
    /// address.
    /// </summary>
    private static readonly Regex Skip = JsRegex.Make(@"gstin|phone|ph[:.]|mob|email|e-mail|www\.|invoice|\bdate|dated|state|code|\bpan\b|original|copy", ignoreCase: true);
    /// <summary>
    /// The number is optional so that a label alone lets ValueBesideIt read the value under it.
    /// </summary>
    private static readonly Regex InvoiceNo = JsRegex.Make(@"\b(?:invoice|inv|bill)\.?\s*(?:no|number|#)\.?\s*[:-]?\s*([A-Za-z0-9][A-Za-z0-9/-]{1,30})?", ignoreCase: true);
    /// <summary>
    /// Captures everything after the date word to the end of the box text.
    /// </summary>
    private static readonly Regex DateWord = JsRegex.Make(@"\b(?:date|dt|dated)\b\.?\s*[:-]?\s*(.*)$", ignoreCase: true);
    private static readonly Regex Digit = JsRegex.Make(@"\d");
    private static readonly Regex TotalWord = JsRegex.Make(@"(grand total|invoice total|net amount|total amount|net payable|bill amount|\btotal\b)", ignoreCase: true);
    /// <summary>
    /// The amount must close the row text and carry two decimals.
    /// </summary>
    private static readonly Regex EndAmount = JsRegex.Make(@"(\d[\d,.]*\.\d{2})\s*$");
    private static readonly Regex Letters3 = JsRegex.Make(@"[A-Za-z]{3}");
    private static readonly Regex TaxWord = JsRegex.Make(@"^\s*tax\b", ignoreCase: true);

    /// <summary>
    /// Keys are the exact pattern strings ReadHead's Amount calls pass, so a new word must be added
    /// here too.
    /// </summary>
    private static readonly Dictionary<string, Regex> Amounts = new[] { "taxable\\s*(?:value|amount|amt)?", "cgst", "(?:sgst|utgst)", "igst" }.ToDictionary(w => w, // Taxable Amt= etc. just read
        w => JsRegex.Make(w + @"[^\d\n]{0,14}?\s*(?:rs\.?|₹|र|#)?\s*(\d[\d,.]*\.\d{2})(?!\d)", ignoreCase: true));

    /// <summary>
    /// Left and Right are the header box's horizontal edges, used for ColumnOf's bands and
    /// distances.
    /// </summary>
    private sealed record Column(Col Col, double Left, double Right);

    /// <summary>
    /// Row is the header's index in the page's rows; table lines start on the row after it.
    /// </summary>
    private sealed record Table(int Row, List<Column> Cols);
}
