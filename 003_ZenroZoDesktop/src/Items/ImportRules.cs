using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZenroZo.Desktop.Items
{
    /// <summary>
    /// ZenroZo item-import column recognition. The server reads the CSV header row with exact string
    /// equality, so a field must arrive under its canonical key — headers are normalised against a
    /// curated alias table before the CSV is posted, to lift acceptance beyond exact-match hobbling.
    /// </summary>
    public static partial class ImportRules
    {
        /// <summary>
        /// Canonical columns the server's import understands. Label is what staff see.
        /// </summary>
        public static readonly (string Key, string Label, string Example)[] Columns =
        [
            ("name", "Medicine name*", "Dolo 650"), ("cf.salt", "Salt / composition", "Paracetamol (650 mg)"), ("cf.form", "Form", "Tablet"), ("cf.schedule", "Schedule", "H"),
            ("brand", "Company", "Micro Labs"), ("category", "Category", "Analgesic"), ("unit", "Unit*", "TBS"), ("hsn", "HSN", "3004"), ("gst", "GST %*", "5"),
            ("mrp", "MRP", "33.60"), ("sale_price", "Selling price*", "30"), ("purchase_price", "Purchase price", "22"), ("barcode", "Barcode", "8901234567890"),
            ("rack", "Rack", "A-01-03"), ("low_stock_qty", "Low stock alert qty", "50"),
            ("opening_stock", "Opening stock", "200"), ("batch_no", "Batch no.", "DOL2511"), ("expiry", "Expiry (MM/YYYY)", "09/2027"), ("mfg", "Mfg (MM/YYYY)", "10/2025"),
        ];

        /// <summary>
        /// Header synonyms -> canonical key (the common headers, widened for Tally/GoFrugal/Marg/RetailEasy).
        /// Matching is exact and case/space-insensitive: substring matching would read "MFG Company" as
        /// the date column "mfg", or "Stock Value" as "stock".
        /// </summary>
        static readonly Dictionary<string, string> Aliases = new() {
            ["medicine"] = "name", ["medicine name"] = "name", ["item"] = "name", ["item name"] = "name", ["product"] = "name", ["product name"] = "name",
            ["name"] = "name", ["brand name"] = "name", ["salt"] = "cf.salt", ["composition"] = "cf.salt", ["salt composition"] = "cf.salt", ["salt / composition"] = "cf.salt",
            ["generic"] = "cf.salt", ["generic name"] = "cf.salt", ["molecule"] = "cf.salt", ["dosage form"] = "cf.form", ["form"] = "cf.form", ["type"] = "cf.form",
            ["schedule"] = "cf.schedule", ["company"] = "brand", ["manufacturer"] = "brand", ["mfr"] = "brand", ["mfg company"] = "brand", ["brand"] = "brand", ["marketer"] = "brand",
            ["category"] = "category", ["group"] = "category", ["unit"] = "unit", ["uom"] = "unit", ["hsn"] = "hsn", ["hsn code"] = "hsn", ["hsn/sac"] = "hsn",
            ["gst"] = "gst", ["gst %"] = "gst", ["gst rate"] = "gst", ["tax"] = "gst", ["mrp"] = "mrp",
            ["sale price"] = "sale_price", ["selling price"] = "sale_price", ["rate"] = "sale_price", ["sale rate"] = "sale_price",
            ["purchase price"] = "purchase_price", ["purchase rate"] = "purchase_price", ["cost price"] = "purchase_price", ["ptr"] = "purchase_price",
            ["barcode"] = "barcode", ["ean"] = "barcode",
            ["rack"] = "rack", ["shelf"] = "rack", ["location"] = "rack",
            ["low stock"] = "low_stock_qty", ["low stock alert qty"] = "low_stock_qty", ["reorder level"] = "low_stock_qty", ["min qty"] = "low_stock_qty",
            ["opening stock"] = "opening_stock", ["stock"] = "opening_stock", ["qty"] = "opening_stock", ["quantity"] = "opening_stock", ["closing stock"] = "opening_stock",
            ["batch"] = "batch_no", ["batch no"] = "batch_no", ["batch number"] = "batch_no",
            ["expiry"] = "expiry", ["exp"] = "expiry", ["expiry date"] = "expiry", ["exp date"] = "expiry",
            ["mfg"] = "mfg", ["mfg date"] = "mfg", ["manufacturing date"] = "mfg",
            // Indian software vocabularies (RetailEasy, Marg, Tally, GoFrugal) that sit outside the common headers.
            ["s rate"] = "sale_price", ["sales rate"] = "sale_price", ["retail price"] = "sale_price",
            ["p rate"] = "purchase_price", ["pur rate"] = "purchase_price", ["pur price"] = "purchase_price", ["cost"] = "purchase_price",
            ["mfg by"] = "brand", ["company name"] = "brand", ["mfr name"] = "brand", ["manufacturer name"] = "brand", ["marketed by"] = "brand",
            ["cl stock"] = "opening_stock", ["closing qty"] = "opening_stock", ["stock qty"] = "opening_stock", ["current stock"] = "opening_stock", ["balance qty"] = "opening_stock", ["bal qty"] = "opening_stock", ["available qty"] = "opening_stock",
            ["salt name"] = "cf.salt", ["rack no"] = "rack", ["rack number"] = "rack", ["rack location"] = "rack",
            ["exp dt"] = "expiry", ["expiry dt"] = "expiry", ["hsn no"] = "hsn", ["barcode no"] = "barcode", ["gst percent"] = "gst",
        };

        /// <summary>
        /// The lookup is built once and holds normalised labels, keys and aliases.
        /// </summary>
        static readonly Dictionary<string, string> Keys = Build();

        static Dictionary<string, string> Build()
        {
            var lookup = new Dictionary<string, string>();
            foreach (var (key, label, _) in Columns)
            {
                lookup[Norm(label)] = key;
                lookup[Norm(key)] = key;
            }
            // Aliases are written after the labels and keys, so an alias wins whenever both
            // normalise to the same text.
            foreach (var (alias, key) in Aliases) lookup[Norm(alias)] = key;
            return lookup;
        }

        /// <summary>Bracketed side remarks ("(40 mg)"): composition noise in the product name.</summary>
        [GeneratedRegex(@"\(.*?\)")] private static partial Regex Brackets();
        /// <summary>Rupee sign and "Rs"/"Rs." cost prefixes (Marg exports): currency noise in price cells.</summary>
        [GeneratedRegex(@"₹|\brs\b\.?")] private static partial Regex Rupee();
        /// <summary>Anything but Latin lowercase letters, digits and Devanagari.</summary>
        [GeneratedRegex(@"[^a-z0-9\u0900-\u097F]")] private static partial Regex NotLetters();

        /// <summary>
        /// Steps run in a fixed order. Bracketed text goes first, then currency marks become
        /// spaces, then everything but letters and digits is stripped. So "MRP (Rs.)" becomes
        /// "mrp", "GST %" becomes "gst" and "Salt / composition" becomes "saltcomposition". The \b
        /// in the rupee pattern leaves "rs" inside words such as "cost rs" intact apart from the
        /// separate "rs" token.
        /// </summary>
        static string Norm(string s) => NotLetters().Replace(Rupee().Replace(Brackets().Replace(s.ToLowerInvariant(), ""), " "), "");

        /// <summary>
        /// The canonical column a header row cell means, or null if ZenroZo does not yet read it. Exact
        /// match only — a loose match would swap the stock column for the batch column.
        /// </summary>
        public static string? ColumnOf(string header) => Keys.TryGetValue(Norm(header ?? ""), out var key) ? key : null;

        /// <summary>What staff see for a canonical column key ("Medicine name*" without the star); an unknown key comes back as it is.</summary>
        public static string ColumnLabel(string key) =>
            Columns.FirstOrDefault((c) => c.Key == key).Label?.Replace("*", "") ?? key;

        /// <summary>
        /// A sheet, read table-aware: the first row carrying a name column is the header — Tally's sheets
        /// have a title block above it. Matched lists each header cell's canonical key for the column-fix
        /// screen; Ignored the cells left out; Lines maps each medicine's refs.total to the source
        /// spreadsheet row staff see in the editor.
        /// </summary>
        public sealed record Sheet(List<Dictionary<string, string>> Rows, List<(string Header, string Key)> Matched, List<string> Ignored, List<int> Lines)
        {
            /// <summary>The spreadsheet row of the medicine at server position serverRow (refs.total).</summary>
            public int LineOf(int serverRow) =>
                serverRow >= 2 && serverRow - 2 < Lines.Count ? Lines[serverRow - 2] : serverRow;
        }

        /// <summary>MM.YYYY in any common spelling (08/2027, 8-27, 08.2027, Aug 2027) normalised to MM/YYYY; the server enforces it.</summary>
        static readonly string[] MonthNames = ["jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"];

        [GeneratedRegex(@"^(\d{1,2})[/\-.](\d{2}|\d{4})$")] private static partial Regex MonthYear();

        [GeneratedRegex(@"^([a-z]{3})[a-z]*[\s\-/.]+(\d{2}|\d{4})$", RegexOptions.IgnoreCase)] private static partial Regex NamedMonth();

        [GeneratedRegex(@"^(\d{1,2})[/\-.](\d{1,2})[/\-.](\d{4})$")] private static partial Regex FullDate();

        [GeneratedRegex(@"^(\d{4})-(\d{1,2})-\d{1,2}$")] private static partial Regex IsoDate();

        /// <summary>
        /// A two-digit year is taken as 20xx, so "27" becomes "2027".
        /// </summary>
        static string Year(string y) => y.Length == 2 ? "20" + y : y;

        public static string MonthText(string raw)
        {
            var s = raw.Trim();
            // "8-27" becomes "08/2027" and "08.2027" becomes "08/2027".
            if (MonthYear().Match(s) is { Success: true } m)
                return m.Groups[1].Value.PadLeft(2, '0') + "/" + Year(m.Groups[2].Value);
            // Only the first three letters are compared, so "August 2027" and "Aug-27" both give
            // "08/2027". An unknown prefix falls through to the next pattern.
            if (NamedMonth().Match(s) is { Success: true } nm)
            {
                var at = System.Array.IndexOf(MonthNames, nm.Groups[1].Value.ToLowerInvariant());
                if (at >= 0) return (at + 1).ToString("00", System.Globalization.CultureInfo.InvariantCulture) + "/" + Year(nm.Groups[2].Value);
            }
            // A full date is read as day first, so "15/08/2027" gives "08/2027" and the day is
            // discarded.
            if (FullDate().Match(s) is { Success: true } f)
                return f.Groups[2].Value.PadLeft(2, '0') + "/" + f.Groups[3].Value;
            // "2027-08-15" gives "08/2027".
            if (IsoDate().Match(s) is { Success: true } i)
                return i.Groups[2].Value.PadLeft(2, '0') + "/" + i.Groups[1].Value;
            // Text matching no pattern is returned trimmed but otherwise unchanged.
            return s;
        }

        /// <summary>Cell-renamed arrays, empty cells dropped, day of month removed from month-year dates, and a row for each named medicine (refs.total counts these).</summary>
        public static Sheet ReadSheet(List<List<string>> table)
        {
            // The header is the first row with any cell that maps to "name", so title rows above
            // it are skipped. If no row has one, an empty sheet comes back.
            var header = table.FindIndex((r) => r.Any((c) => ColumnOf(c) == "name"));
            if (header < 0) return new([], [], [], []);
            // One entry per header column, null where the header is not recognised, so the body
            // rows can be read by column position.
            var mapped = table[header].Select(ColumnOf).ToList();
            var matched = new List<(string Header, string Key)>();
            var ignored = new List<string>();
            for (var i = 0; i < table[header].Count; i++)
            {
                var cell = table[header][i].Trim();
                if (cell.Length == 0) continue;
                // A canonical key is matched once, by its first header cell. Any later header with
                // the same key is listed as ignored, so the column-fix screen shows one source per
                // key.
                if (mapped[i] is { } key && matched.All((m) => m.Key != key)) matched.Add((cell, key));
                else ignored.Add(cell);
            }
            var rows = new List<Dictionary<string, string>>();
            var lines = new List<int>();
            for (var r = header + 1; r < table.Count; r++)
            {
                var row = new Dictionary<string, string>();
                for (var i = 0; i < mapped.Count && i < table[r].Count; i++)
                {
                    // When two columns share a key, the first non-empty cell from left to right
                    // wins for that row. An empty first column lets a later duplicate column fill
                    // the key.
                    if (mapped[i] is not { } key || row.ContainsKey(key)) continue;
                    var cell = table[r][i].Trim();
                    // Empty cells are never stored, so a missing key means the cell was blank.
                    // Only expiry and mfg are rewritten into MM/YYYY.
                    if (cell.Length > 0) row[key] = key is "expiry" or "mfg" ? MonthText(cell) : cell;
                }
                // Rows without a name are dropped, and lines keeps the 1-based sheet row so LineOf
                // can point back to it. For example, header at index 3 and first data at index 4
                // gives line 5.
                if (row.ContainsKey("name")) { rows.Add(row); lines.Add(r + 1); }
            }
            return new(rows, matched, ignored, lines);
        }

        /// <summary>A .csv template carrying every column under its label, followed by two example medicines.</summary>
        public static string TemplateCsv()
        {
            var example = new Dictionary<string, string>
            {
                ["name"] = "Pantoprazole 40", ["cf.salt"] = "Pantoprazole (40 mg)", ["cf.form"] = "Tablet", ["cf.schedule"] = "H",
                ["brand"] = "Torrent", ["category"] = "Antacid", ["unit"] = "TBS", ["hsn"] = "3004", ["gst"] = "5",
                ["mrp"] = "120", ["sale_price"] = "86", ["purchase_price"] = "64",
                ["rack"] = "B-01-03", ["low_stock_qty"] = "50", ["opening_stock"] = "100",
                ["batch_no"] = "PAN2402", ["expiry"] = "10/2027",
            };
            var rows = new[]
            {
                Columns.Select((c) => c.Label),
                Columns.Select((c) => c.Example),
                Columns.Select((c) => example.GetValueOrDefault(c.Key, "")),
            };
            // The leading BOM lets spreadsheet programs open the file as UTF-8. Rows are joined
            // with CRLF and there is no trailing line break.
            return '\uFEFF' + string.Join("\r\n", rows.Select((l) => string.Join(',', l.Select(Quote))));

            // Only cells containing a comma, quote or line feed are quoted, with inner quotes
            // doubled: He said "hi" becomes "He said ""hi""".
            static string Quote(string s) =>
                s.IndexOfAny(new[] { ',', '"', '\n' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
        }

        /// <summary>
        /// Parses CSV text honouring RFC 4180 quoting: embedded commas inside quoted fields, doubled
        /// quotes as escaped literals ("Paracetamol ""Extra"""), BOM and CRLF. Empty trailing lines drop.
        /// </summary>
        public static List<List<string>> ReadCsv(string text)
        {
            var rows = new List<List<string>>(); var row = new List<string>(); var cell = new System.Text.StringBuilder();
            // A leading BOM is removed so it does not become part of the first header cell.
            var quoted = false; text = text.TrimStart('\uFEFF');
            for (var i = 0; i < text.Length; i++)
            {
                var ch = text[i];
                // Inside quotes, a doubled quote is one literal quote and a single quote closes
                // the field. Commas and line breaks stay in the cell.
                if (quoted) { if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; } else if (ch == '"') quoted = false; else cell.Append(ch); continue; }
                switch (ch)
                {
                    // A quote outside a quoted field starts quoting. Any characters after the
                    // closing quote are appended to the same cell.
                    case '"': quoted = true; break;
                    case ',': row.Add(cell.ToString()); cell.Clear(); break;
                    case '\n': row.Add(cell.ToString()); cell.Clear(); rows.Add(row); row = new(); break;
                    // Carriage returns outside quotes are dropped, so CRLF and LF files give the
                    // same rows.
                    case '\r': break;
                    default: cell.Append(ch); break;
                }
            }
            // The last line is kept even without a final newline. A trailing newline adds no empty
            // row.
            if (cell.Length > 0 || row.Count > 0) { row.Add(cell.ToString()); rows.Add(row); }
            return rows;
        }

        /// <summary>
        /// Reads the first sheet of a .xlsx: shared strings, cell references (so empty middle cells keep
        /// their column), and date-styled cells rendered in dateFormat with the invariant culture.
        /// </summary>
        public static List<List<string>> ReadXlsx(System.IO.Stream file, string dateFormat = "MM/yyyy")
        {
            using var zip = new System.IO.Compression.ZipArchive(file, System.IO.Compression.ZipArchiveMode.Read);
            var shared = Xml(zip, "xl/sharedStrings.xml")?.Root?.Elements(Main + "si")
                .Select((si) => string.Concat(si.Descendants(Main + "t").Select((t) => t.Value))).ToList() ?? [];

            var styles = Xml(zip, "xl/styles.xml")?.Root;
            var dateStyles = new HashSet<int>();
            if (styles != null)
            {
                var custom = styles.Element(Main + "numFmts")?.Elements(Main + "numFmt")
                    .Where((f) => Regex.IsMatch(Regex.Replace((string?)f.Attribute("formatCode") ?? "", "\\[[^\\]]*\\]|\"[^\"]*\"", ""), "[dmy]", RegexOptions.IgnoreCase))
                    .Select((f) => (int?)f.Attribute("numFmtId") ?? -1).ToHashSet() ?? [];
                var xf = styles.Element(Main + "cellXfs")?.Elements(Main + "xf").ToList() ?? [];
                for (var i = 0; i < xf.Count; i++)
                {
                    var m = (int?)xf[i].Attribute("numFmtId");
                    // Built-in number formats 14 to 22 are the SpreadsheetML date and time
                    // formats. Custom formats count as dates when their code contains d, m or y
                    // outside bracketed sections and quoted text.
                    // The stored index i is the xf position a cell's "s" attribute refers to.
                    if (m.HasValue && ((m >= 14 && m <= 22) || custom.Contains(m.Value))) dateStyles.Add(i);
                }
            }

            // Worksheet parts are compared by ordinal name and the lowest one is read.
            var sheet = zip.Entries.Select((e) => e.FullName).Where((n) => n.StartsWith("xl/worksheets/sheet", StringComparison.Ordinal))
                .Order(StringComparer.Ordinal).FirstOrDefault();
            var rowElements = (sheet != null ? Xml(zip, sheet) : null)?.Root?.Element(Main + "sheetData")?.Elements(Main + "row")
                ?? System.Array.Empty<System.Xml.Linq.XElement>();
            var rows = new List<List<string>>();
            foreach (var r in rowElements)
            {
                // Row numbers are 1-based. Skipped rows are padded with empty lists, so list index
                // plus one stays equal to the sheet row that ReadSheet reports.
                var at = (int?)r.Attribute("r") ?? rows.Count + 1;
                while (rows.Count < at - 1) rows.Add([]);
                var cells = new List<string>();
                foreach (var c in r.Elements(Main + "c"))
                {
                    // Cells can be absent for blank columns. Padding with "" keeps each value at
                    // its column position.
                    var col = ColumnIndex((string?)c.Attribute("r") ?? "");
                    while (cells.Count < col) cells.Add("");
                    var type = (string?)c.Attribute("t"); var raw = c.Element(Main + "v")?.Value ?? "";
                    var value = type switch
                    {
                        "s" => int.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, out var si) && si < shared.Count ? shared[si] : "",
                        "inlineStr" => string.Concat(c.Descendants(Main + "t").Select((t) => t.Value)),
                        _ when (int?)c.Attribute("s") is { } style && dateStyles.Contains(style)
                            && double.TryParse(raw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var serial)
                            => System.DateTime.FromOADate(serial).ToString(dateFormat, System.Globalization.CultureInfo.InvariantCulture),
                        _ => raw,
                    };
                    cells.Add(value);
                }
                rows.Add(cells);
            }
            return rows;
        }

        static int ColumnIndex(string reference)
        {
            var index = 0;
            // Only the leading capital letters count, read as base 26: "AB12" gives 1×26+2 = 28,
            // which is index 27. An empty reference gives index 0.
            foreach (var ch in reference.TakeWhile(char.IsAsciiLetterUpper)) index = index * 26 + (ch - 'A' + 1);
            return System.Math.Max(0, index - 1);
        }

        static readonly System.Xml.Linq.XNamespace Main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

        static System.Xml.Linq.XDocument? Xml(System.IO.Compression.ZipArchive zip, string name)
        {
            var entry = zip.GetEntry(name);
            // A part that is absent from the package returns null, and callers treat that as
            // having no shared strings, no styles or no rows.
            return entry == null ? null : System.Xml.Linq.XDocument.Load(entry.Open());
        }
    }
}
