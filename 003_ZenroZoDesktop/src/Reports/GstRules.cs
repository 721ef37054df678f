using System.Globalization;
using System.Text.RegularExpressions;
using System.Text.Json.Nodes;
using IndiaRules = Pelvolio.Desktop.Rules.India;

namespace ZenroZo.Desktop.Reports;

/// <summary>
/// GST words and the rows of the GST screens, built from the server's answers. No WPF here:
/// the tests call it.
/// The answers read:
/// - /reports/gst/register: { items: [{ no, date, party, gstin, placeOfSupply, against, totalPaise,
///   taxSummary: [{ gstRateBp, taxablePaise, igstPaise, cgstPaise, sgstPaise, cessPaise }] }] }.
/// - /reports/gst/summary: { sales, creditNotes, purchases, debitNotes }, each a list of
///   { gstRateBp, placeOfSupply, isInterstate, supplyType, taxablePaise, igstPaise, cgstPaise,
///   sgstPaise, cessPaise }; notes count against the bills they adjust.
/// - /reports/gstr1: { fileName, file } where file is the GSTR-1 upload (rupees, dd-mm-yyyy).
/// - /reports/gstr2: { b2b, b2bur, cdn, hsn } lists of rows in paise with gstRateBp, and nil as
///   [{ nature, interPaise, intraPaise }].
/// </summary>
public static class GstRules
{
    /// <summary>Every state and UT, named in the app's language.</summary>
    public static (string Code, string Name)[] States =>
        [.. IndiaRules.States.Select(s => (s.Code, Texts.Hindi ? s.Hindi : s.Name))];

    public static string PlaceName(string? code) =>
        Texts.Hindi && IndiaRules.States.FirstOrDefault(s => s.Code == code).Hindi is { } hi
            ? hi : IndiaRules.StateName(code ?? "");

    /// <summary>The shape only; the check digit is India.IsValidGstin's business.</summary>
    public static readonly Regex GstinRe = new("^[0-9]{2}[A-Z]{5}[0-9]{4}[A-Z][1-9A-Z]Z[0-9A-Z]$");

    /// <summary>Same as the medicine form's HSN check: 4, 6 or 8 digits.</summary>
    public static readonly Regex HsnRe = new(@"^(\d{4}|\d{6}|\d{8})$");

    /// <summary>The union territories.</summary>
    public static readonly IReadOnlySet<string> Uts = new HashSet<string> { "01", "04", "07", "26", "31", "34", "35", "38", "97" };

    /// <summary>UTs without a legislature: UTGST stands where a state would charge SGST
    /// (Delhi, Puducherry and Jammu & Kashmir charge SGST).</summary>
    public static readonly IReadOnlySet<string> UtgstPlaces = new HashSet<string> { "04", "26", "31", "35", "38", "97" };

    /// <summary>The tax a sale from <paramref name="home"/> to <paramref name="code"/> carries.</summary>
    public static string TaxAt(string code, string home) =>
        code != home ? "IGST" : UtgstPlaces.Contains(home) ? "CGST + UTGST" : "CGST + SGST";

    /// <summary>1800 bp → "18%", 250 → "2.5%".</summary>
    public static string RateWord(decimal bp) => (bp / 100m).ToString("0.###", CultureInfo.InvariantCulture) + "%";

    /// <summary>The rates a medicine can be put at; 12% was folded into 5% and stays for old stock.</summary>
    public static readonly (int Bp, bool Legacy)[] Rates = [(0, false), (500, false), (1200, true), (1800, false)];

    /// <summary>The HSN headings medicines and chemists' goods fall under.</summary>
    public static readonly (string Prefix, string Why)[] PharmaHsn =
    [
        ("3004", "gr.hsn.3004"), ("3003", "gr.hsn.3003"), ("3002", "gr.hsn.3002"),
        ("3005", "gr.hsn.3005"), ("3006", "gr.hsn.3006"), ("9018", "gr.hsn.9018"), ("2106", "gr.hsn.2106"),
    ];

    /// <summary>Plain rupees for a CSV cell: no sign of ₹, no grouping, two places.</summary>
    public static string RupeesText(long paise) => (paise / 100m).ToString("0.00", CultureInfo.InvariantCulture);

    // ---------- registers ----------

    static readonly string[] Heads = ["taxablePaise", "igstPaise", "cgstPaise", "sgstPaise", "cessPaise"];
    static readonly string[] Tax4 = ["igstPaise", "cgstPaise", "sgstPaise", "cessPaise"];
    static readonly string[] HeadNames = ["IGST", "CGST", "SGST/UTGST", "Cess"];

    static IEnumerable<JsonNode> Arr(JsonNode? n, string k) => (n?[k] as JsonArray ?? []).Where(x => x != null)!;

    /// <summary>The five amounts summed (each times <paramref name="sign"/>), with their tax.</summary>
    static JsonObject Sum(IEnumerable<JsonNode> rows, int sign = 1)
    {
        var list = rows.ToList();
        var o = new JsonObject();
        foreach (var h in Heads) o[h] = sign * list.Sum(r => Js.Whole(r[h]));
        o["taxPaise"] = Tax4.Sum(h => Js.Whole(o[h]));
        return o;
    }

    static JsonObject With(JsonObject o, params (string Key, JsonNode? Value)[] more)
    {
        foreach (var (k, v) in more) o[k] = v;
        return o;
    }

    public static List<JsonNode> RegisterDocs(JsonNode answer) =>
        [.. Arr(answer, "items").Select(d => (JsonNode)With(Sum(Arr(d, "taxSummary")),
            ("no", (string?)d["no"]), ("date", (string?)d["date"]), ("party", (string?)d["party"]),
            ("gstin", (string?)d["gstin"]), ("against", (string?)d["against"]),
            ("place", d["placeOfSupply"] is { } p ? PlaceName((string?)p) : null),
            ("rates", string.Join(", ", Arr(d, "taxSummary").Select(r => Js.Whole(r["gstRateBp"])).Distinct().Order().Select(bp => RateWord(bp)))),
            ("totalPaise", Js.Whole(d["totalPaise"]))))];

    /// <summary>One row per rate: how many documents carry it and their amounts at it.</summary>
    public static List<JsonNode> RegisterRates(JsonNode answer) =>
        [.. Arr(answer, "items")
            .SelectMany(d => Arr(d, "taxSummary").Select(r => (Doc: d, Row: r)))
            .GroupBy(x => Js.Whole(x.Row["gstRateBp"])).OrderBy(g => g.Key)
            .Select(g => (JsonNode)With(Sum(g.Select(x => x.Row)),
                ("rate", RateWord(g.Key)), ("docs", g.Select(x => x.Doc).Distinct().Count())))];

    // ---------- summary: in/out, GSTR-3B, offset estimate ----------

    /// <summary>Rows of <paramref name="plus"/> less those of <paramref name="minus"/>, the
    /// amounts of the second turned negative.</summary>
    static List<JsonNode> Net(JsonNode s, string plus, string minus) =>
        [.. Arr(s, plus), .. Arr(s, minus).Select(r => (JsonNode)With(r.DeepClone().AsObject(),
            [.. Heads.Select(h => (h, (JsonNode?)(-Js.Whole(r[h]))))]))];

    static List<JsonNode> Out(JsonNode s) => Net(s, "sales", "creditNotes");
    static List<JsonNode> In(JsonNode s) => Net(s, "purchases", "debitNotes");
    static long Bp(JsonNode r) => Js.Whole(r["gstRateBp"]);
    static bool Inter(JsonNode r) => (bool?)r["isInterstate"] == true;

    static JsonObject Minus(JsonObject a, JsonObject b) =>
        With(new JsonObject(), [.. Heads.Append("taxPaise").Select(h => (h, (JsonNode?)(Js.Whole(a[h]) - Js.Whole(b[h]))))]);

    static JsonNode Line(string what, JsonObject amounts, string? no = null) =>
        With(amounts, ("what", Texts.T(what)), ("no", no));

    public static List<JsonNode> InOutRows(JsonNode s)
    {
        JsonObject o = Sum(Out(s)), i = Sum(In(s));
        return
        [
            Line("gr.io.sales", Sum(Arr(s, "sales"))), Line("gr.io.creditNotes", Sum(Arr(s, "creditNotes"), -1)),
            Line("gr.io.output", o),
            Line("gr.io.purchases", Sum(Arr(s, "purchases"))), Line("gr.io.debitNotes", Sum(Arr(s, "debitNotes"), -1)),
            Line("gr.io.input", i),
            Line("gr.io.diff", Minus(o, i)),
        ];
    }

    public static List<JsonNode> InOutRates(JsonNode s)
    {
        var o = Out(s).ToLookup(Bp);
        var i = In(s).ToLookup(Bp);
        return [.. o.Select(g => g.Key).Union(i.Select(g => g.Key)).Order().Select(bp =>
        {
            JsonObject so = Sum(o[bp]), si = Sum(i[bp]);
            return (JsonNode)new JsonObject
            {
                ["rate"] = RateWord(bp),
                ["outTaxablePaise"] = so["taxablePaise"]!.DeepClone(), ["outTaxPaise"] = so["taxPaise"]!.DeepClone(),
                ["inTaxablePaise"] = si["taxablePaise"]!.DeepClone(), ["inTaxPaise"] = si["taxPaise"]!.DeepClone(),
                ["diffPaise"] = Js.Whole(so["taxPaise"]) - Js.Whole(si["taxPaise"]),
            };
        })];
    }

    /// <summary>3.1: outward supplies. A chemist makes no exports, reverse-charge or non-GST
    /// sales, so (b), (d) and (e) stand at nothing, as the form still shows them.</summary>
    public static List<JsonNode> T31Rows(JsonNode s)
    {
        var o = Out(s);
        return
        [
            Line("gr.3b.31a", Sum(o.Where(r => Bp(r) > 0)), "(a)"),
            Line("gr.3b.31b", Sum([]), "(b)"),
            Line("gr.3b.31c", Sum(o.Where(r => Bp(r) == 0)), "(c)"),
            Line("gr.3b.31d", Sum([]), "(d)"),
            Line("gr.3b.31e", Sum([]), "(e)"),
        ];
    }

    /// <summary>3.2: inter-state supplies to unregistered persons, per place of supply.</summary>
    public static List<JsonNode> T32Rows(JsonNode s) =>
        [.. Out(s).Where(r => Inter(r) && (string?)r["supplyType"] != "b2b")
            .GroupBy(r => (string?)r["placeOfSupply"] ?? "").OrderBy(g => g.Key, StringComparer.Ordinal)
            .Select(g => (JsonNode)With(Sum(g), ("place", g.Key + "-" + PlaceName(g.Key))))
            .Where(r => Js.Whole(r["taxablePaise"]) != 0)];

    /// <summary>4: eligible credit. All of a chemist's credit is "all other ITC"; nothing is
    /// imported, reverse-charged or reversed here.</summary>
    public static List<JsonNode> T4Rows(JsonNode s)
    {
        var all = Sum(In(s));
        return
        [
            Line("gr.3b.4a1", Sum([]), "A(1)"), Line("gr.3b.4a2", Sum([]), "A(2)"),
            Line("gr.3b.4a3", Sum([]), "A(3)"), Line("gr.3b.4a4", Sum([]), "A(4)"),
            Line("gr.3b.4a5", all, "A(5)"),
            Line("gr.3b.4b1", Sum([]), "B(1)"), Line("gr.3b.4b2", Sum([]), "B(2)"),
            Line("gr.3b.4c", (JsonObject)all.DeepClone(), "C"),
        ];
    }

    /// <summary>5: exempt, nil-rated and non-GST purchases, inter- and intra-state.</summary>
    public static List<JsonNode> T5Rows(JsonNode s)
    {
        var nil = In(s).Where(r => Bp(r) == 0).ToList();
        return
        [
            new JsonObject
            {
                ["what"] = Texts.T("gr.3b.5a"),
                ["interPaise"] = nil.Where(Inter).Sum(r => Js.Whole(r["taxablePaise"])),
                ["intraPaise"] = nil.Where(r => !Inter(r)).Sum(r => Js.Whole(r["taxablePaise"])),
            },
            new JsonObject { ["what"] = Texts.T("gr.3b.5b"), ["interPaise"] = 0L, ["intraPaise"] = 0L },
        ];
    }

    /// <summary>Output tax, input credit, the credit set against each head, what is left to pay
    /// in cash and the credit carried forward; heads in IGST, CGST, SGST, cess order.</summary>
    static (long[] Owe, long[] Have, long[,] Use, long[] Cash, long[] Left) SetOff(JsonNode s)
    {
        JsonObject o = Sum(Out(s)), i = Sum(In(s));
        long[] owe = [.. Tax4.Select(h => Math.Max(0, Js.Whole(o[h])))], have = [.. Tax4.Select(h => Math.Max(0, Js.Whole(i[h])))];
        long[] due = [.. owe], left = [.. have];
        var use = new long[4, 4];
        void Use(int c, int h, long most = long.MaxValue)
        {
            long x = Math.Max(0, Math.Min(Math.Min(left[c], due[h]), most));
            use[c, h] += x; left[c] -= x; due[h] -= x;
        }
        // IGST credit goes first (rule 88A): on IGST, then on the CGST and SGST their own
        // credit can't cover, then on the rest of them.
        Use(0, 0);
        Use(0, 1, due[1] - left[1]); Use(0, 2, due[2] - left[2]);
        Use(0, 1); Use(0, 2);
        // CGST and SGST credit never cross to each other; both may pay IGST. Cess only cess.
        Use(1, 1); Use(1, 0); Use(2, 2); Use(2, 0); Use(3, 3);
        return (owe, have, use, due, left);
    }

    public static List<JsonNode> T61Rows(JsonNode s)
    {
        var (owe, _, use, cash, _) = SetOff(s);
        return [.. HeadNames.Select((name, h) => (JsonNode)new JsonObject
        {
            ["head"] = name, ["payablePaise"] = owe[h],
            ["byIgstPaise"] = use[0, h], ["byCgstPaise"] = use[1, h], ["bySgstPaise"] = use[2, h], ["byCessPaise"] = use[3, h],
            ["cashPaise"] = cash[h],
        })];
    }

    public static List<JsonNode> EstimateRows(JsonNode s)
    {
        var (owe, have, use, cash, left) = SetOff(s);
        return [.. HeadNames.Select((name, h) => (JsonNode)new JsonObject
        {
            ["head"] = name, ["outputPaise"] = owe[h], ["creditPaise"] = have[h],
            ["usedPaise"] = use[0, h] + use[1, h] + use[2, h] + use[3, h],
            ["cashPaise"] = cash[h], ["leftPaise"] = left[h],
        })];
    }

    public static List<JsonNode> CreditUseRows(JsonNode s)
    {
        var (_, have, use, _, left) = SetOff(s);
        return [.. HeadNames.Select((name, c) => (JsonNode)new JsonObject
        {
            ["credit"] = name, ["havePaise"] = have[c],
            ["forIgstPaise"] = use[c, 0], ["forCgstPaise"] = use[c, 1], ["forSgstPaise"] = use[c, 2], ["forCessPaise"] = use[c, 3],
            ["leftPaise"] = left[c],
        })];
    }

    // ---------- GSTR-1 (the upload file) and GSTR-2 ----------

    /// <summary>Amounts of a GSTR-1 item (rupees under the form's names) in paise, with rate and tax.</summary>
    static JsonObject Item(JsonNode? d)
    {
        var o = new JsonObject
        {
            ["taxablePaise"] = ReportRules.PaiseOf(d?["txval"]), ["igstPaise"] = ReportRules.PaiseOf(d?["iamt"]),
            ["cgstPaise"] = ReportRules.PaiseOf(d?["camt"]), ["sgstPaise"] = ReportRules.PaiseOf(d?["samt"]),
            ["cessPaise"] = ReportRules.PaiseOf(d?["csamt"]),
            // rt is a percentage: read like rupees, its hundredths are the basis points.
            ["rate"] = RateWord(ReportRules.PaiseOf(d?["rt"])),
        };
        o["taxPaise"] = Tax4.Sum(h => Js.Whole(o[h]));
        return o;
    }

    /// <summary>dd-mm-yyyy (the form's) → yyyy-mm-dd (the app's).</summary>
    static string? Iso(string? d) => d is { Length: 10 } && d[2] == '-' ? d[6..] + "-" + d[3..5] + "-" + d[..2] : d;

    /// <summary>One row per document and rate; <paramref name="head"/> adds the document's own words.</summary>
    static IEnumerable<JsonNode> Docs(IEnumerable<JsonNode> docs, Func<JsonNode, (string, JsonNode?)[]> head) =>
        docs.SelectMany(d => Arr(d, "itms").Select(i => (JsonNode)With(Item(i["itm_det"]),
        [
            ("date", Iso((string?)(d["idt"] ?? d["nt_dt"]))), ("valuePaise", ReportRules.PaiseOf(d["val"])),
            ("place", d["pos"] is { } p ? PlaceName((string?)p) : null), .. head(d),
        ])));

    public static List<JsonNode> Gstr1Table(JsonNode answer, string key)
    {
        var f = answer["file"];
        return key switch
        {
            "b2b" => [.. Arr(f, "b2b").SelectMany(c => Docs(Arr(c, "inv"), d => [("gstin", (string?)c["ctin"]), ("no", (string?)d["inum"])]))],
            "b2cl" => [.. Arr(f, "b2cl").SelectMany(c => Docs(Arr(c, "inv"), d => [("no", (string?)d["inum"]), ("place", PlaceName((string?)c["pos"]))]))],
            "b2cs" => [.. Arr(f, "b2cs").Select(r => (JsonNode)With(Item(r), ("kind", (string?)r["sply_ty"]), ("place", PlaceName((string?)r["pos"]))))],
            "cdn" =>
            [
                .. Arr(f, "cdnr").SelectMany(c => Docs(Arr(c, "nt"), d => [("gstin", (string?)c["ctin"]), .. Note(d)])),
                .. Docs(Arr(f, "cdnur"), Note),
            ],
            "hsn" =>
            [
                .. HsnRows(f?["hsn"], "hsn_b2b", "B2B"), .. HsnRows(f?["hsn"], "hsn_b2c", "B2C"), .. HsnRows(f?["hsn"], "data", ""),
            ],
            "docs" => [.. Arr(f?["doc_issue"], "doc_det").SelectMany(k => Arr(k, "docs").Select(d => (JsonNode)new JsonObject
            {
                ["kind"] = Texts.T("gr.doc." + Js.Whole(k["doc_num"])),
                ["from"] = (string?)d["from"], ["to"] = (string?)d["to"],
                ["total"] = Js.Whole(d["totnum"]), ["cancelled"] = Js.Whole(d["cancel"]), ["net"] = Js.Whole(d["net_issue"]),
            }))],
            _ => [],
        };
    }

    static (string, JsonNode?)[] Note(JsonNode d) =>
        [("no", (string?)d["nt_num"]), ("kind", Texts.T((string?)d["ntty"] == "D" ? "gr.note.debit" : "gr.note.credit"))];

    static IEnumerable<JsonNode> HsnRows(JsonNode? hsn, string part, string name) =>
        Arr(hsn, part).Select(r => (JsonNode)With(Item(r), ("part", name), ("hsn", (string?)r["hsn_sc"]),
            ("desc", (string?)r["desc"]), ("uqc", (string?)r["uqc"]), ("qty", r["qty"]?.ToString())));

    public static List<JsonNode> Gstr2Table(JsonNode answer, string key) => key switch
    {
        "nil" => [.. Arr(answer, "nil").Select(r => (JsonNode)With(r.DeepClone().AsObject(), ("what", Texts.T("gr.nil." + (string?)r["nature"]))))],
        _ => [.. Arr(answer, key).Select(r =>
        {
            var o = r.DeepClone().AsObject();
            o["taxPaise"] = Tax4.Sum(h => Js.Whole(r[h]));
            o["rate"] = RateWord(Bp(r));
            return (JsonNode)o;
        })],
    };
}
