/*
 * Builds the GST report pages, each a ReportHubView made of Report tabs whose columns are declared
 * through the small helpers at the top. Each tab's Load fetches a server report for the asked
 * from/to period and hands the JSON to a GstRules function that shapes the rows; the columns then
 * read keys from those rows and format them as money, text or dates. The in/out, GSTR-3B and
 * estimate pages all read /reports/gst/summary, the registers read /reports/gst/register with a
 * document kind, and GSTR-1 and GSTR-2 read their own endpoints. The GSTR-1 page can also save its
 * upload file through a save dialog. The rate and place masters build their rows on the client,
 * from GstRules lists plus the product catalog or the business's state code.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using Microsoft.Win32;
using ZenroZo.Application;
using ZenroZo.Desktop.Bills;
using ZenroZo.Desktop.Items;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Desktop.Reports;

/// <summary>GST report screens — one page per government form, each table made to look like
/// its form (GSTR-1 / GSTR-2 / GSTR-3B) so the page and the form can be read together.</summary>
public static class GstScreens
{
    // ---------- small format / cell helpers ----------------------------------------------

    private static readonly StatDef[] TaxStats =
    [
        new("gr.c.taxable", "taxablePaise", "money", "Icon.Layers"),
        new("gr.c.tax", "taxPaise", "money", "Icon.Landmark"),
    ];

    /// <summary>
    /// A shared serial-number column, bold, showing the row's "no" text, or a dash when it is
    /// missing or empty.
    /// </summary>
    private static readonly Col No = new("gr.c.no", 6, (JsonNode r) => Text(r, "no"), Bold: true);

    /// <summary>
    /// A shared date column for the GSTR-1 and GSTR-2 tables. Register declares its own date column
    /// at width 7 instead of using this one.
    /// </summary>
    private static readonly Col DateCol = new("gr.c.date", 8, (JsonNode r) => Day(r, "date"));

    /// <summary>
    /// A missing or JSON-null key gives an empty cell rather than the dash that Text and Day show.
    /// Blank money cells therefore stay blank instead of reading as zero.
    /// </summary>
    private static string Money(JsonNode r, string k) =>
        r[k] == null ? "" : MedicineRules.Rupees(Js.Whole(r[k]));

    /// <summary>
    /// The pattern fails when the value is null and when its text is empty, so both cases fall
    /// through to the em dash.
    /// </summary>
    private static string Text(JsonNode r, string k) =>
        r[k]?.ToString() is var t && t is { Length: > 0 } ? t : "—";

    /// <summary>
    /// Only the first ten characters go to InvoiceRules.Dmy, so any trailing time part is dropped.
    /// A value shorter than ten characters, or a missing one, shows a dash instead.
    /// </summary>
    private static string Day(JsonNode r, string k) =>
        r[k]?.ToString() is var t && t is { Length: >= 10 } ? InvoiceRules.Dmy(t[..10]) : "—";

    /// <summary>A tax-amount column that counts into its section total.</summary>
    private static Col M(string head, string key, double width, bool sum = true, bool bold = false) =>
        new(head, width, (JsonNode r) => Money(r, key), true, Bold: bold, Sum: sum ? (key, "money") : null);

    /// <summary>A words column (invoice no, GSTIN, state…).</summary>
    private static Col Tx(string head, string key, double width, bool bold = false) =>
        new(head, width, (JsonNode r) => Text(r, key), Bold: bold);

    /// <summary>Taxable value + the four duty heads (+ total) — the column set shared by
    /// every GST screen.</summary>
    private static Col[] TaxCols(bool taxable = true, bool total = true, bool sum = true,
                                 double width = 8) =>
    [
        .. taxable ? new[] { M("gr.c.taxable", "taxablePaise", width + 2, sum) } : [],
        M("gr.c.igst", "igstPaise", width, sum),
        M("gr.c.cgst", "cgstPaise", width, sum),
        M("gr.c.sgst", "sgstPaise", width, sum),
        M("gr.c.cess", "cessPaise", width - 2, sum),
        .. total ? new[] { M("gr.c.tax", "taxPaise", width + 1, sum, bold: true) } : [],
    ];

    /// <summary>The GST summary for the asked period — the source of the in/out and
    /// GSTR-3B screens.</summary>
    private static Task<JsonNode> Summary(ShopServer api, Ask a) =>
        api.Get("/reports/gst/summary", ("from", a.From), ("to", a.To));

    /// <summary>Document register — the same shape serves sent and received. <paramref name="which"/>
    /// picks the document kind, the title, the party column and whether viewing needs purchase rights.</summary>
    public static ReportHubView Register(ShellView shell, string which)
    {
        // Any value not listed, including "sales" itself, falls through to sales. For example,
        // "purchase-return" gives kind debitNotes, a supplier party column, credit true (note
        // columns) and received true (purchase rights needed).
        var (kind, noun, party, credit, received) = which switch
        {
            "purchase" => ("purchases", "gr.purchase", "gr.c.supplier", false, true),
            "sales-return" => ("creditNotes", "gr.salesReturn", "gr.c.customer", true, false),
            "purchase-return" => ("debitNotes", "gr.purchaseReturn", "gr.c.supplier", true, true),
            _ => ("sales", "gr.sales", "gr.c.customer", false, false),
        };
        // Received documents, meaning purchases and debit notes, need the purchase.view right.
        // Sales and credit notes pass null, which leaves the tabs without that requirement.
        string? view = received ? "purchase.view" : null;

        // This local function captures the kind from the switch, so both tabs below query the same
        // register. Each tab calls it separately on its own load.
        Task<JsonNode> Docs(ShopServer api, Ask a) =>
            api.Get("/reports/gst/register", ("kind", kind), ("from", a.From), ("to", a.To));

        // For notes, the "against" column takes the place column's slot; otherwise received
        // documents label it as supply and sent ones as place. TaxCols(width: 7) gives taxable at
        // 9, IGST, CGST and SGST at 7, cess at 5 and tax at 8, each summed.
        Col[] cols =
        [
            new("gr.c.date", 7, (JsonNode r) => Day(r, "date")),
            new(credit ? "gr.c.noteNo" : "gr.c.billNo", 9,
                (JsonNode r) => Text(r, "no"), Bold: true),
            Tx(party, "party", 13),
            Tx("gr.c.gstin", "gstin", 11),
            credit ? Tx("gr.c.against", "against", 8)
                   : Tx(received ? "gr.c.supply" : "gr.c.place", "place", 10),
            Tx("gr.c.rates", "rates", 7),
            .. TaxCols(width: 7),
            M("gr.c.value", "totalPaise", 8),
        ];
        // There are two views of the same register reply: one row per document, and rows grouped
        // by rate through GstRules.RegisterRates. Both open on this month's period.
        Report[] rs =
        [
            new Report("bills", credit ? "gr.t.notes" : "gr.t.bills", view, "period", "thisMonth",
                Load: async (api, a) => GstRules.RegisterDocs(await Docs(api, a)),
                Cols: cols,
                Stats: [.. TaxStats, new("gr.c.value", "totalPaise", "money", "Icon.IndianRupee")],
                Search: ["no", "party", "gstin", "against", "rates"],
                SearchHint: "gr.s.bills"),
            new Report("rates", "gr.t.rates", view, "period", "thisMonth",
                Load: async (api, a) => GstRules.RegisterRates(await Docs(api, a)),
                Cols:
                [
                    Tx("gr.c.rate", "rate", 12, bold: true),
                    new Col(credit ? "gr.c.notes" : "gr.c.bills", 10,
                        (JsonNode r) => GridKit.Count(Js.Whole(r["docs"])), true),
                    .. TaxCols(width: 12),
                ],
                Stats: TaxStats, Search: ["rate"], SearchHint: "gr.s.rate"),
        ];
        // The noun chosen by the switch becomes the page's title key.
        return new ReportHubView(shell, noun, rs);
    }

    /// <summary>Summary grouped per tax head (Output tax / Input tax) — the numbers
    /// that, with the credit split underneath, make up the GSTR-3B estimate.</summary>
    public static ReportHubView InOut(ShellView shell) =>
        new(shell, "gr.inOut",
        [
            new Report("summary", "gr.t.summary", "purchase.view", "return", "",
                Load: async (api, a) => GstRules.InOutRows(await Summary(api, a)),
                Cols: [Tx("gr.c.particulars", "what", 30), .. TaxCols(taxable: true, total: true, sum: false, width: 10)],
                Stats: [], Search: ["what"], SearchHint: "gr.s.any",
                NoIndex: true),
            new Report("rates", "gr.t.rates", "purchase.view", "return", "",
                Load: async (api, a) => GstRules.InOutRates(await Summary(api, a)),
                Cols:
                [
                    Tx("gr.c.rate", "rate", 10, bold: true),
                    M("gr.c.salesTaxable", "outTaxablePaise", 16),
                    M("gr.c.outputTax", "outTaxPaise", 16),
                    M("gr.c.purchaseTaxable", "inTaxablePaise", 16),
                    M("gr.c.inputTax", "inTaxPaise", 16),
                    M("gr.c.diff", "diffPaise", 16, bold: true),
                ],
                Stats:
                [
                    new StatDef("gr.c.outputTax", "outTaxPaise", "money", "Icon.ArrowUpRight"),
                    new StatDef("gr.c.inputTax", "inTaxPaise", "money", "Icon.ArrowDownLeft"),
                    new StatDef("gr.c.diff", "diffPaise", "money", "Icon.Wallet"),
                ],
                Search: ["rate"], SearchHint: "gr.s.rate"),
        ]);

    /// <summary>GSTR-3B — the monthly summary return, laid out like the government form.</summary>
    public static ReportHubView Gstr3b(ShellView shell) =>
        new(shell, "gr.gstr3b",
        [
            new Report("t31", "gr.t.31", "purchase.view", "return", "",
                Load: async (api, a) => GstRules.T31Rows(await Summary(api, a)),
                Cols: [No, Tx("gr.c.nature", "what", 38), .. TaxCols(taxable: true, total: false, sum: false, width: 11)],
                Stats: [], Search: ["what"], SearchHint: "gr.s.any",
                NoIndex: true),
            new Report("t32", "gr.t.32", "purchase.view", "return", "",
                Load: async (api, a) => GstRules.T32Rows(await Summary(api, a)),
                Cols: [Tx("gr.c.place", "place", 40, bold: true), M("gr.c.taxable", "taxablePaise", 30), M("gr.c.igst", "igstPaise", 30)],
                Stats: [], Search: ["place"], SearchHint: "gr.s.any"),
            new Report("t4", "gr.t.4", "purchase.view", "return", "",
                Load: async (api, a) => GstRules.T4Rows(await Summary(api, a)),
                Cols: [No, Tx("gr.c.details", "what", 50), .. TaxCols(taxable: false, total: false, sum: false, width: 11)],
                Stats: [], Search: ["what"], SearchHint: "gr.s.any",
                NoIndex: true),
            new Report("t5", "gr.t.5", "purchase.view", "return", "",
                Load: async (api, a) => GstRules.T5Rows(await Summary(api, a)),
                Cols: [Tx("gr.c.nature", "what", 60), M("gr.c.inter", "interPaise", 20, sum: false), M("gr.c.intra", "intraPaise", 20, sum: false)],
                Stats: [], Search: ["what"], SearchHint: "gr.s.any",
                NoIndex: true),
            new Report("t61", "gr.t.61", "purchase.view", "return", "",
                Load: async (api, a) => GstRules.T61Rows(await Summary(api, a)),
                Cols:
                [
                    Tx("gr.c.head", "head", 14, bold: true),
                    M("gr.c.payable", "payablePaise", 15),
                    M("gr.c.byIgst", "byIgstPaise", 14),
                    M("gr.c.byCgst", "byCgstPaise", 14),
                    M("gr.c.bySgst", "bySgstPaise", 14),
                    M("gr.c.byCess", "byCessPaise", 13),
                    M("gr.c.cash", "cashPaise", 16, bold: true),
                ],
                Stats: [], Search: ["head"], SearchHint: "gr.s.any",
                NoIndex: true),
        ]);

    /// <summary>Offset estimate — every output tax with the credit beside it, and what's left
    /// to pay: the GSTR-3B cash position on a month's tax collected here.</summary>
    public static ReportHubView Estimate(ShellView shell) =>
        new(shell, "gr.gstr3bEstimate",
        [
            new Report("pay", "gr.t.pay", "purchase.view", "return", "",
                Load: async (api, a) => GstRules.EstimateRows(await Summary(api, a)),
                Cols:
                [
                    Tx("gr.c.head", "head", 16, bold: true),
                    M("gr.c.outputTax", "outputPaise", 17, sum: false),
                    M("gr.c.inputCredit", "creditPaise", 17, sum: false),
                    M("gr.c.paidByCredit", "usedPaise", 17, sum: false),
                    M("gr.c.cash", "cashPaise", 17, sum: false, bold: true),
                    M("gr.c.left", "leftPaise", 16, sum: false),
                ],
                Stats: [], Search: ["head"], SearchHint: "gr.s.any",
                NoIndex: true),
            new Report("credit", "gr.t.creditUse", "purchase.view", "return", "",
                Load: async (api, a) => GstRules.CreditUseRows(await Summary(api, a)),
                Cols:
                [
                    Tx("gr.c.credit", "credit", 18, bold: true),
                    M("gr.c.available", "havePaise", 14),
                    M("gr.c.forIgst", "forIgstPaise", 14),
                    M("gr.c.forCgst", "forCgstPaise", 14),
                    M("gr.c.forSgst", "forSgstPaise", 14),
                    M("gr.c.forCess", "forCessPaise", 12),
                    M("gr.c.left", "leftPaise", 14, bold: true),
                ],
                Stats: [new StatDef("gr.c.available", "havePaise", "money", "Icon.Landmark"),
                        new StatDef("gr.c.left", "leftPaise", "money", "Icon.Wallet")],
                Search: ["credit"], SearchHint: "gr.s.any",
                NoIndex: true),
        ]);

    // ---------- GSTR-1 -------------------------------------------------------------------

    /// <summary>The GSTR-1 for a period — or, when the business is not registered, a message
    /// that says what to do instead of the server's English sentence. Every table and the
    /// export read this same build.</summary>
    public static async Task<JsonNode> Gstr1(ShopServer api, Ask a)
    {
        // Only the not-registered error is caught, because the when filter lets every other
        // ServerError and any other exception pass through unchanged.
        try
        {
            return await api.Get("/reports/gstr1", ("from", a.From), ("to", a.To));
        }
        catch (ServerError e) when (e.Code == "GSTR1_NOT_REGISTERED")
        {
            // The status and code stay the same, so callers can still match on
            // GSTR1_NOT_REGISTERED. Only the message is swapped for the translated text, which
            // Download later shows in its message box.
            throw new ServerError(e.Status, e.Code, GridKit.T("gr.g1.notRegistered"));
        }
    }

    /// <summary>The GSTR-1 upload as both exports save it: the server's file name (else
    /// GSTR1.json) and only its "file" node, indented. The null-forgiving operator means a reply
    /// without "file" throws a NullReferenceException, which the exports' filters do not catch.</summary>
    public static async Task<(string Name, string Text)> Gstr1File(ShopServer api, Ask a)
    {
        // This reuses the same build that every GSTR-1 table reads, including its not-registered
        // message.
        var r = await Gstr1(api, a);
        // A missing or null "fileName" falls back to GSTR1.json. Only the "file" node is written
        // out, so the rest of the reply, such as fileName itself, stays out of the saved file.
        return ((string?)r["fileName"] ?? "GSTR1.json", r["file"]!.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// The GSTR-1 page has six tabs, each loading the full GSTR-1 reply and letting
    /// GstRules.Gstr1Table pick one table by key. The tabs pass null as the view right, as Register
    /// does for sent documents.
    /// </summary>
    public static ReportHubView Gstr1(ShellView shell)
    {
        // The key serves as both the tab id and the table name passed to Gstr1Table, so the two
        // must match. The docs tab gets no stats because its columns are counts, not tax.
        Report Tab(string key, string label, Col[] cols, string[] search) =>
            new(key, label, null, "return", "",
                Load: async (api, a) => GstRules.Gstr1Table(await Gstr1(api, a), key),
                Cols: cols,
                Stats: key == "docs" ? [] : TaxStats,
                Search: search,
                SearchHint: "gr.s.any");

        // Each tax table spreads TaxCols with its own width, and value columns pass sum: false so
        // that only the tax heads total. The docs tab instead sums its three count columns.
        Report[] rs =
        [
            Tab("b2b", "gr.t.b2b",
            [
                Tx("gr.c.gstin", "gstin", 13, bold: true),
                Tx("gr.c.billNo", "no", 9),
                DateCol,
                M("gr.c.value", "valuePaise", 9, sum: false),
                Tx("gr.c.place", "place", 10),
                Tx("gr.c.rate", "rate", 5),
                .. TaxCols(width: 7),
            ], ["gstin", "no", "place", "rate"]),

            Tab("b2cl", "gr.t.b2cl",
            [
                Tx("gr.c.billNo", "no", 10, bold: true),
                DateCol,
                M("gr.c.value", "valuePaise", 10, sum: false),
                Tx("gr.c.place", "place", 14),
                Tx("gr.c.rate", "rate", 6),
                .. TaxCols(width: 8),
            ], ["no", "place", "rate"]),

            Tab("b2cs", "gr.t.b2cs",
            [
                Tx("gr.c.type", "kind", 10, bold: true),
                Tx("gr.c.place", "place", 18),
                Tx("gr.c.rate", "rate", 8),
                .. TaxCols(width: 10),
            ], ["kind", "place", "rate"]),

            Tab("cdn", "gr.t.cdn",
            [
                Tx("gr.c.type", "kind", 9, bold: true),
                Tx("gr.c.gstin", "gstin", 12),
                Tx("gr.c.noteNo", "no", 9),
                DateCol,
                M("gr.c.value", "valuePaise", 8, sum: false),
                Tx("gr.c.place", "place", 9),
                Tx("gr.c.rate", "rate", 5),
                .. TaxCols(width: 6),
            ], ["kind", "gstin", "no", "place"]),

            Tab("hsn", "gr.t.hsn",
            [
                Tx("gr.c.part", "part", 6, bold: true),
                Tx("gr.c.hsn", "hsn", 8, bold: true),
                Tx("gr.c.desc", "desc", 14),
                Tx("gr.c.uqc", "uqc", 5),
                new Col("gr.c.qty", 6, (JsonNode r) => Text(r, "qty"), true),
                Tx("gr.c.rate", "rate", 5),
                .. TaxCols(width: 8),
            ], ["part", "hsn", "desc", "uqc", "rate"]),

            Tab("docs", "gr.t.docs",
            [
                Tx("gr.c.docKind", "kind", 24, bold: true),
                Tx("gr.c.fromNo", "from", 18),
                Tx("gr.c.toNo", "to", 18),
                new Col("gr.c.totalNo", 13, (JsonNode r) => GridKit.Count(Js.Whole(r["total"])), true,
                    Sum: ("total", "count")),
                new Col("gr.c.cancelled", 13, (JsonNode r) => GridKit.Count(Js.Whole(r["cancelled"])), true,
                    Sum: ("cancelled", "count")),
                new Col("gr.c.netIssued", 14, (JsonNode r) => GridKit.Count(Js.Whole(r["net"])), true,
                    Bold: true, Sum: ("net", "count")),
            ], ["kind", "from", "to"]),
        ];

        // "Download data" saves the GSTR-1 file from the same build the tables read.
        ReportHubView hub = null!;
        // The action reads hub.Asked() inside the click handler, not when the page is built. By
        // click time hub holds this view, so the download uses whatever period is currently asked.
        hub = new ReportHubView(shell, "gr.gstr1", rs, actions: ask =>
            GridKit.Outline("Icon.Download", GridKit.T("gr.downloadJson"),
                () => Download(shell, hub.Asked()), height: 28));
        // This returns the same instance the click handler captured.
        return hub;
    }

    /// <summary>
    /// Fetches the file, asks where to save it, then writes it. Server, network, IO and access
    /// errors end in a warning box rather than an unhandled exception.
    /// </summary>
    private static async Task Download(ShellView shell, Ask a)
    {
        // Only the four exception types in the filter below are caught here. Any other exception
        // propagates out of this method.
        try
        {
            // The server is called before the dialog opens, so a server error such as
            // not-registered appears without first asking for a file name.
            var (name, text) = await Gstr1File(shell.Api, a);
            // The dialog starts with the server's suggested name, or GSTR1.json, and lists only
            // .json files.
            var dlg = new SaveFileDialog { FileName = name, Filter = "JSON|*.json" };
            // ShowDialog returns a nullable bool, so both cancel and null end the method silently
            // without writing anything.
            if (dlg.ShowDialog() != true) return;
            // File.WriteAllTextAsync creates the file or overwrites an existing one at the chosen
            // path.
            await File.WriteAllTextAsync(dlg.FileName, text);
        }
        catch (Exception e) when (e is ServerError or HttpRequestException or IOException or UnauthorizedAccessException)
        {
            // The message box uses the page title as its caption and shows the exception's own
            // message.
            MessageBox.Show(e.Message, GridKit.T("gr.gstr1"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ---------- GSTR-2 -------------------------------------------------------------------

    public static ReportHubView Gstr2(ShellView shell)
    {
        // Builds the column set shared by the three GSTR-2 document tabs. For example, Doc(gstin:
        // true, against: true) gives GSTIN, supplier, note no, against, date, value, type and
        // rate, followed by TaxCols(width: 6): taxable 8, the three duties 6, cess 4 and tax 7.
        Col[] Doc(bool gstin, bool against)
        {
            // A list allows the optional GSTIN and "against" columns to be spread in or left out
            // while keeping the other columns in order.
            List<Col> left =
            [
                .. gstin ? new[] { Tx("gr.c.gstin", "gstin", 12, bold: true) } : [],
                Tx("gr.c.supplier", "supplier", 12),
                Tx(against ? "gr.c.noteNo" : "gr.c.billNo", "no", 8),
                .. against ? new[] { Tx("gr.c.against", "against", 8) } : [],
                DateCol,
                M("gr.c.value", "valuePaise", 8, sum: false),
                Tx("gr.c.type", "kind", 7),
                Tx("gr.c.rate", "rate", 5),
            ];
            // The tax columns always come last, after the document columns.
            return [.. left, .. TaxCols(width: 6)];
        }

        // The GSTR-2 page has five tabs. The nil tab shows only inter/intra amounts and is not
        // numbered, and the hsn tab shows quantity as text.
        return new ReportHubView(shell, "gr.gstr2",
        [
            Gstr2Tab("b2b", "gr.t.b2b", Doc(gstin: true, against: false),
                ["gstin", "supplier", "no", "rate"]),
            Gstr2Tab("b2bur", "gr.t.b2bur", Doc(gstin: false, against: false),
                ["supplier", "no", "rate"]),
            Gstr2Tab("cdn", "gr.t.debitNotes", Doc(gstin: true, against: true),
                ["gstin", "supplier", "no", "against"]),
            Gstr2Tab("nil", "gr.t.nil",
            [
                Tx("gr.c.nature", "what", 60),
                M("gr.c.inter", "interPaise", 20, sum: false),
                M("gr.c.intra", "intraPaise", 20, sum: false),
            ], ["what"], noIndex: true),
            Gstr2Tab("hsn", "gr.t.hsn",
            [
                Tx("gr.c.hsn", "hsn", 9, bold: true),
                Tx("gr.c.desc", "desc", 16),
                Tx("gr.c.uqc", "uqc", 6),
                new Col("gr.c.qty", 7, (JsonNode r) => Text(r, "qty"), true),
                Tx("gr.c.rate", "rate", 6),
                .. TaxCols(width: 8),
            ], ["hsn", "desc", "uqc", "rate"]),
        ]);
    }

    /// <summary>
    /// Every tab fetches /reports/gstr2 for the period and lets GstRules.Gstr2Table pick its table
    /// by key, so a key must match a table name in that reply. All tabs need purchase.view, and
    /// only the nil tab has no stats.
    /// </summary>
    internal static Report Gstr2Tab(string key, string label, Col[] cols, string[] search, bool noIndex = false) =>
        new(key, label, "purchase.view", "return", "",
            Load: async (api, a) => GstRules.Gstr2Table(
                await api.Get("/reports/gstr2", ("from", a.From), ("to", a.To)), key),
            Cols: cols,
            Stats: key == "nil" ? [] : TaxStats,
            Search: search,
            SearchHint: "gr.s.any",
            NoIndex: noIndex);

    // ---------- master data --------------------------------------------------------------

    /// <summary>Every product, walking the catalog's cursor until there is no next page.</summary>
    public static async Task<List<JsonNode>> AllProducts(ShopServer api)
    {
        // Collects products across pages in the order the server returns them.
        var all = new List<JsonNode>();
        // Null asks for the first page. Each reply's nextCursor then drives the next request.
        string? cursor = null;
        // The loop is capped at 50 requests of 100 items each, so at most 5,000 products are read.
        // The walk stops early when there is no next page.
        for (int n = 0; n < 50; n++)
        {
            // Each request carries the previous page's cursor, or null on the first pass.
            JsonNode page = await api.Get("/products", ("limit", "100"), ("cursor", cursor));
            // A page without "items" adds nothing. The null-forgiving operator assumes the array
            // holds no null entries.
            all.AddRange(page["items"]?.AsArray().Select(n => n!) ?? []);
            // A missing or null nextCursor turns into null here, which ends the walk below.
            cursor = (string?)page["nextCursor"];
            // This stops as soon as the server reports no further page, even when the current page
            // was full.
            if (cursor == null) break;
        }
        // If the 50-page cap is reached, the list returned holds only what was read up to that
        // point.
        return all;
    }

    /// <summary>The GST rate master: every rate with its split and how many medicines
    /// sit at it.</summary>
    public static ReportHubView Master(ShellView shell) =>
        new(shell, "gr.master",
        [
            new Report("rates", "gr.t.gstRates", "product.view", "none", "",
                async (api, _) =>
                {
                    // The whole catalog is read every time this tab loads, because the rows below
                    // need every product's rate and active flag.
                    List<JsonNode> items = await AllProducts(api);
                    // The standard slabs, plus every other rate found in the catalog marked legacy.
                    var used = GstRules.Rates.ToList();
                    // Each distinct rate found in the catalog that is not among the standard rates
                    // is appended once, marked legacy. Standard rates therefore keep their listed
                    // order, and extra rates follow in the order they first appear among products.
                    foreach (int bp in items.Select(p => (int)Js.Whole(p["gstRateBp"])).Distinct())
                        if (!used.Any(r => r.Bp == bp)) used.Add((bp, true));
                    // Each rate becomes one row. A standard rate with no products still gets a
                    // row, with a medicine count of 0.
                    return used.Select(r => (JsonNode)new JsonObject
                    {
                        // The CGST and SGST shares are half the rate, divided as a decimal so that
                        // an odd value keeps its fraction; for example, 5 gives 2.5 rather than 2.
                        // The medicine count skips only products whose active flag is explicitly
                        // false, so products with no flag count. The legacy note takes precedence
                        // over the nil note.
                        ["rate"] = GstRules.RateWord(r.Bp),
                        ["cgst"] = GstRules.RateWord(r.Bp / 2m),
                        ["sgst"] = GstRules.RateWord(r.Bp / 2m),
                        ["igst"] = GstRules.RateWord(r.Bp),
                        ["medicines"] = items.Count(p => Js.Whole(p["gstRateBp"]) == r.Bp
                            && p["active"]?.GetValue<bool>() != false),
                        ["note"] = r.Legacy ? GridKit.T("gr.m.legacy")
                            : r.Bp == 0 ? GridKit.T("gr.m.nil") : "",
                    }).ToList();
                },
                Cols:
                [
                    Tx("gr.c.rate", "rate", 14, bold: true),
                    Tx("gr.c.cgstRate", "cgst", 14),
                    Tx("gr.c.sgstRate", "sgst", 14),
                    Tx("gr.c.igstRate", "igst", 14),
                    new Col("gr.c.medicines", 14, (JsonNode r) => GridKit.Count(Js.Whole(r["medicines"])), true,
                        Sum: ("medicines", "count")),
                    new Col("gr.c.note", 30, (JsonNode r) => r["note"]?.ToString() ?? ""),
                ],
                Stats: [new StatDef("gr.c.medicines", "medicines", "count", "Icon.Pill")],
                Search: ["rate", "note"], SearchHint: "gr.s.rate"),
        ]);

    /// <summary>The place register — all states & UTs, the tax a sale there carries and
    /// your own mark.</summary>
    public static ReportHubView Place(ShellView shell)
    {
        // This value is shared by the Load closure, which sets it, and the MarkBg closures, which
        // read it. Rows can only be highlighted after a load has filled it.
        string home = "";
        // The place register has a single tab, with no period picker and no right required.
        Report[] rs =
        [
            new Report("places", "gr.t.places", null, "none", "", // a master reference, open to everyone
                async (api, _) =>
                {
                    // This reads the reply only for business.stateCode. Nothing else from it is
                    // used here.
                    JsonNode s = await api.Get("");
                    // A missing business or state code leaves home empty. In that case every tax
                    // cell shows a dash, and no row is highlighted or marked as yours.
                    home = (string?)s["business"]?["stateCode"] ?? "";
                    // Every state in GstRules.States gets a row. Kind comes from the GstRules.Uts
                    // list, and tax comes from GstRules.TaxAt comparing the row's code with the
                    // home code; the home row is also flagged strong.
                    return GstRules.States.Select(x => (JsonNode)new JsonObject
                    {
                        // Codes are compared as plain strings against home, so the format of
                        // stateCode must match the codes in GstRules.States.
                        ["code"] = x.Code,
                        ["name"] = x.Name,
                        ["kind"] = GstRules.Uts.Contains(x.Code)
                            ? GridKit.T("gr.p.ut") : GridKit.T("gr.p.state"),
                        ["tax"] = home.Length > 0 ? GstRules.TaxAt(x.Code, home) : "—",
                        ["yours"] = x.Code == home ? GridKit.T("gr.p.yours") : "",
                        ["_strong"] = x.Code == home ? 1 : null,
                    }).ToList();
                },
                Cols:
                [
                    new Col("gr.c.code", 10, (JsonNode r) => Text(r, "code"), Bold: true,
                        MarkBg: r => (string)r["code"]! == home ? GridKit.B("MedStrong") : null),
                    new Col("gr.c.stateName", 36, (JsonNode r) => Text(r, "name"),
                        MarkBg: r => (string)r["code"]! == home ? GridKit.B("MedStrong") : null),
                    new Col("gr.c.kind", 16, (JsonNode r) => Text(r, "kind"),
                        MarkBg: r => (string)r["code"]! == home ? GridKit.B("MedStrong") : null),
                    new Col("gr.c.taxOnSale", 22, (JsonNode r) => Text(r, "tax"),
                        Bold: true,
                        MarkBg: r => (string)r["code"]! == home ? GridKit.B("MedStrong") : null),
                    new Col("gr.c.note", 16, (JsonNode r) => r["yours"]?.ToString() ?? "",
                        MarkBg: r => (string)r["code"]! == home ? GridKit.B("MedStrong") : null),
                ],
                Stats: [],
                Search: ["code", "name", "kind", "tax"], SearchHint: "gr.s.place",
                NoIndex: true),
        ];
        // The page title key is gr.place, and the page holds the single places tab.
        return new ReportHubView(shell, "gr.place", rs);
    }
}
