/*
 * Builds one GST file for the period in _period and saves it where the user chooses. GSTR-1
 * arrives ready-made from GstScreens. The other files are fetched from the server's report
 * endpoints, turned into rows by GstRules through Register, Gstr3b or Gstr2, and joined by Csv.
 * Each of those three builders returns a header row followed by its data rows. Make reports
 * server, network and write failures on the _problem line, and returns false for those and for a
 * cancelled save.
 */
using System.Text.Json.Nodes;
using System.Windows;
using ZenroZo.Application;

namespace ZenroZo.Desktop.Reports;

/// <summary>The files themselves: registers, GSTR-3B and GSTR-2 as CSV, GSTR-1 as the portal's JSON.</summary>
public sealed partial class GstExportView
{
    /// <summary>Builds and saves one file for the chosen period; true once it is written.</summary>
    async Task<bool> Make(string key)
    {
        // Hides the previous attempt's error first, so an old message doesn't stay up beside a new
        // success.
        _problem.Visibility = Visibility.Collapsed;
        var (from, to) = ReportRules.ReturnDates(_period);
        // The from and to dates feed both the GSTR-1 request and the report queries below.
        var ask = new Ask(from, to, 0);
        try
        {
            // All data is fetched and the text built before the save dialog opens, so a failed
            // fetch never asks for a path.
            string name, text;
            if (key == "gstr1")
                (name, text) = await GstScreens.Gstr1File(_api, ask);
            else
            {
                name = $"{key}-{_period[2..]}.csv";
                // Any key other than gstr3b or gstr2 goes to the register endpoint as its kind.
                text = Csv(key switch
                {
                    "gstr3b" => Gstr3b(await _api.Get("/reports/gst/summary", ("from", from), ("to", to))),
                    "gstr2" => Gstr2(await _api.Get("/reports/gstr2", ("from", from), ("to", to))),
                    _ => Register(await _api.Get("/reports/gst/register", ("kind", key), ("from", from), ("to", to))),
                });
            }
            // A cancelled dialog writes nothing and marks nothing done.
            if (PickPath(name) is not { } path) return false;
            // Only a whole, finished text reaches the disk.
            await File.WriteAllTextAsync(path, text);
            return true;
        }
        catch (Exception e) when (e is ServerError or HttpRequestException or IOException or UnauthorizedAccessException)
        {
            // Only these four exception kinds are shown here; any other kind passes up to the
            // caller.
            _problem.Text = e.Message;
            _problem.Visibility = Visibility.Visible;
            return false;
        }
    }

    /// <summary>
    /// A header row, then one row per document from RegisterDocs. A missing text field becomes an
    /// empty cell.
    /// </summary>
    static IEnumerable<string[]> Register(JsonNode answer) =>
        [
            ["Date", "No", "Party", "GSTIN", "Place of supply", "Against", "Rates", .. TaxHeads, "Total"],
            .. GstRules.RegisterDocs(answer).Select(r => (string[])[(string?)r["date"] ?? "", (string?)r["no"] ?? "", (string?)r["party"] ?? "",
                (string?)r["gstin"] ?? "", (string?)r["place"] ?? "", (string?)r["against"] ?? "", (string?)r["rates"] ?? "",
                R(W(r, "taxablePaise")), .. Heads4(r), R(W(r, "totalPaise"))]),
        ];

    /// <summary>
    /// Rows of tables 3.1, 3.2, 4 and 5, then two 6.1 rows. Cells a table doesn't use are left as
    /// empty strings, so every row keeps the header's width.
    /// </summary>
    static IEnumerable<string[]> Gstr3b(JsonNode s)
    {
        // Built once and read by both 6.1 rows. Each row takes one amount from each of the four
        // head rows, in IGST, CGST, SGST/UTGST and cess order.
        var t61 = GstRules.T61Rows(s);
        return
        [
            ["Table", "No", "Details", .. TaxHeads],
            .. GstRules.T31Rows(s).Select(r => (string[])["3.1", (string?)r["no"] ?? "", (string?)r["what"] ?? "", R(W(r, "taxablePaise")), .. Heads4(r)]),
            .. GstRules.T32Rows(s).Select(r => (string[])["3.2", "", (string?)r["place"] ?? "", R(W(r, "taxablePaise")), R(W(r, "igstPaise")), "", "", ""]),
            .. GstRules.T4Rows(s).Select(r => (string[])["4", (string?)r["no"] ?? "", (string?)r["what"] ?? "", "", .. Heads4(r)]),
            // Table 5 has two columns of its own: inter-state, then intra-state.
            .. GstRules.T5Rows(s).Select(r => (string[])["5", "", (string?)r["what"] ?? "", R(W(r, "interPaise")), R(W(r, "intraPaise")), "", "", ""]),
            // 6.1 per head, the heads across as in the rows above.
            .. new[] { ("payablePaise", "Tax payable"), ("cashPaise", "Paid in cash") }
                .Select(k => (string[])["6.1", "", k.Item2, "", .. t61.Select(r => R(W(r, k.Item1)))]),
        ];
    }

    /// <summary>
    /// Only the b2b, b2bur and cdn tables, in that order. Each row names its table in the first
    /// column.
    /// </summary>
    static IEnumerable<string[]> Gstr2(JsonNode answer) =>
        [
            ["Table", "GSTIN", "Supplier", "No", "Against", "Date", "Value", "Type", "Rate", .. TaxHeads],
            .. new[] { "b2b", "b2bur", "cdn" }.SelectMany(k => GstRules.Gstr2Table(answer, k).Select(r => (string[])[k, (string?)r["gstin"] ?? "",
                (string?)r["supplier"] ?? "", (string?)r["no"] ?? "", (string?)r["against"] ?? "", (string?)r["date"] ?? "",
                R(W(r, "valuePaise")), (string?)r["kind"] ?? "", (string?)r["rate"] ?? "", R(W(r, "taxablePaise")), .. Heads4(r)])),
        ];

    /// <summary>Comma-separated, a cell with a comma, quote or line break quoted.</summary>
    static string Csv(IEnumerable<string[]> rows) =>
        string.Join("\r\n", rows.Select(r => string.Join(",", r.Select(c =>
            c.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + c.Replace("\"", "\"\"") + "\"" : c)))) + "\r\n";
}
