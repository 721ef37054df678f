using System.Globalization;
using System.Numerics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZenroZo.Desktop.Items;

using static ZenroZo.Desktop.Items.GridKit;

namespace ZenroZo.Desktop.Bills;

/// <summary>
/// What return is allowed, and how much of it. All rupee maths comes from the
/// sale's own integer paise lines — never guessed from the picture on screen.
/// </summary>
public static partial class ReturnRules
{
    // Only units that really come in pieces make you type a whole number;
    // 2.5 kg of rice or 1.5 m of cloth is normal.
    static readonly HashSet<string> DecimalUnits = [
        "KGS", "GMS", "QTL", "TON", "LTR", "MLT", "KLR", "MTR", "KME", "YDS", "SQF", "SQM", "OTH"];

    public static string[] Reasons => [
        T("rr.expired"), T("rr.wrong"), T("rr.doctor"), T("rr.notNeeded"), T("rr.damaged")];

    // Up to three decimals.
    [GeneratedRegex(@"^[0-9]{1,11}(\.[0-9]{1,3})?$")]
    private static partial Regex QtyPattern();

    /// <summary>A quantity in thousandths — exact, so quarter kilos add up.</summary>
    public static long? Milli(string? text)
    {
        var t = (text ?? "").Trim();
        if (!QtyPattern().IsMatch(t)) return null;
        var p = t.Split('.');
        // Pad the fraction to thousandths, so "2.5" becomes 2500 and "0.25" becomes 250. With at
        // most 11 whole digits, the product fits in a long.
        return long.Parse(p[0], CultureInfo.InvariantCulture) * 1000
            + (p.Length > 1 ? long.Parse(p[1].PadRight(3, '0'), CultureInfo.InvariantCulture) : 0);
    }

    /// <summary>
    /// 2500 gives "2.5", and 1000 gives "1".
    /// </summary>
    public static string FromMilli(long m) =>
        (m / 1000m).ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>Why a return quantity can't be used, or null when it's fine.</summary>
    public static string? QtyError(string text, string unit)
    {
        var t = text.Trim();
        if (!QtyPattern().IsMatch(t)) return T("qt.decimals");
        // The pattern already matched, so Milli cannot return null here.
        var m = Milli(t)!.Value;
        if (m == 0) return T("qt.zero");
        // Piece units must be whole, so 2500 milli of a piece unit is refused.
        if (!DecimalUnits.Contains(unit) && m % 1000 != 0)
            return T("qt.whole", ("unit", unit));
        return null;
    }

    /// <summary>
    /// Rounds value × part ÷ whole to the nearest paisa, with halves going up. BigInteger keeps the
    /// product from overflowing a long. For example, 1001 paise × 1 ÷ 3 gives (2002 + 3) ÷ 6 = 334.
    /// When part equals whole, the exact value comes back unrounded.
    /// </summary>
    private static long Share(long value, long part, long whole) =>
        part == whole ? value
        : (long)(((BigInteger)2 * value * part + whole) / (2 * (BigInteger)whole));

    public record Money(long Taxable, long Cgst, long Sgst, long Igst, long Cess, long Total)
    {
        public long Tax => Cgst + Sgst + Igst + Cess;
    }

    /// <summary>Rupees for returning <paramref name="doneMilli"/>→<paramref name="nowMilli"/> of a line sold as <paramref name="soldMilli"/>.</summary>
    public static Money LineAmounts(JsonNode line, long soldMilli, long doneMilli, long nowMilli)
    {
        long M(string k) => Js.Whole(line[k]);
        // Taking the cumulative share after this return minus the share before it means successive
        // partial returns of a line add up to its full paise exactly. Rounding never drifts: 1001
        // over three returns of 1 gives 334, 333 and 334.
        long Part(long v) => Share(v, doneMilli + nowMilli, soldMilli)
                           - Share(v, doneMilli, soldMilli);
        // Share the whole line total first and subtract the tax shares after, so Taxable plus Tax
        // always equals Total for the returned part.
        var taxable = Part(M("taxablePaise") + M("cgstPaise") + M("sgstPaise") + M("igstPaise") + M("cessPaise"));
        var cgst = Part(M("cgstPaise"));
        var sgst = Part(M("sgstPaise"));
        var igst = Part(M("igstPaise"));
        var cess = Part(M("cessPaise"));
        return new(taxable - cgst - sgst - igst - cess, cgst, sgst, igst, cess, taxable);
    }

    /// <summary>
    /// Amount to give back. Completing the bill returns the bill's own parts now;
    /// otherwise round off moves only this part.
    /// </summary>
    public static (long Total, long RoundOff) Total(
        long linesTotal, bool roundOff, bool completesBill, long billLeft)
    {
        // The return that empties the bill gives back whatever the bill still holds. This settles
        // any paise left over from rounding on earlier returns and the bill's own round-off.
        var total = completesBill ? billLeft
                  : roundOff ? ((long)Math.Floor((linesTotal + 50) / 100.0) * 100)
                  : linesTotal;
        return (total, total - linesTotal);
    }

    public record Row(
        JsonNode Line, long Sold, long Done, long Left, long Now,
        /// <summary>The wrong word when this line's quantity is unusable.</summary>
        string? Problem,
        /// <summary>What the return shows — null when none goes on this one.</summary>
        Money? Money)
    {
        public string Id => (string?)Line["id"] ?? "";
    }

    public record Calc(IReadOnlyList<Row> Rows, long Total, long RoundOff, long Tax)
    {
        public IEnumerable<Row> Chosen => Rows.Where(r => r.Money is not null);
        public IEnumerable<Row> Open => Rows.Where(r => r.Left > 0);
        public bool NothingLeft => Rows.All(r => r.Left == 0);
        public string? Problem => Rows.FirstOrDefault(r => r.Problem is not null)?.Problem;
    }

    /// <summary>
    /// Rupees in one pass over the bill.
    /// </summary>
    public static Calc Work(JsonNode inv, IReadOnlyDictionary<string, string> qty, bool roundOff)
    {
        var rows = new List<Row>();
        foreach (var line in inv["lines"]?.AsArray() ?? [])
        {
            long sold = Milli((string?)line!["qty"]) ?? 0,
                 done = Milli((string?)line!["returnedQty"] ?? "0") ?? 0;
            var typed = qty.TryGetValue((string?)line["id"] ?? "", out var t) ? t.Trim() : "";
            string? problem = null;
            long wanted = 0;
            if (typed.Length > 0)
            {
                var m = Milli(typed);
                var why = QtyError(typed, (string?)line["unit"] ?? "");
                if (m is null || why is not null)
                    problem = why ?? T("qt.type");
                else if (m > sold - done)
                    problem = T("qt.left", ("n", FromMilli(sold - done)));
                else wanted = m.Value;
            }
            // Money stays null for untyped, zero or rejected quantities, and such rows stay out of
            // Chosen and Tax.
            rows.Add(new(line, sold, done, sold - done, wanted, problem,
                wanted > 0 ? LineAmounts(line, sold, done, wanted) : null));
        }
        long linesTotal = rows.Where(r => r.Money is not null).Sum(r => r.Money!.Total),
             backedUp = (inv["returns"]?.AsArray() ?? []).Sum(r => Js.Whole(r!["totalPaise"]));
        // The bill counts as complete only when every line, typed or not, is fully returned once
        // this return is added. Lines with a problem contribute 0 to this return.
        var (total, diff) = Total(linesTotal, roundOff, rows.All(r => r.Done + r.Now == r.Sold),
            Js.Whole(inv["totalPaise"]) - backedUp);
        return new(rows, total, diff,
            rows.Where(r => r.Money is not null).Sum(r => r.Money!.Tax));
    }

    /// <param name="mode">How to give the money back — "khata" credits them their own account.</param>
    public static JsonObject Body(JsonNode inv, Calc calc, IReadOnlyDictionary<string, string> qty,
        IReadOnlySet<string> damaged, string reason, string mode, long total)
    {
        var lines = new JsonArray();
        foreach (var r in calc.Chosen)
            lines.Add(new JsonObject
            {
                ["invoiceLineId"] = r.Id,
                ["qty"] = qty[r.Id].Trim(),
                ["disposition"] = damaged.Contains(r.Id) ? "damaged" : "restock",
            });
        var refunds = new JsonArray();
        // A khata return is credited to the party's account, so no cash, UPI or card refund line
        // is sent.
        if (mode != "khata" && total > 0) // khata returns carry no separate refund
            refunds.Add(new JsonObject { ["mode"] = mode, ["amountPaise"] = total });
        return new JsonObject
        {
            ["invoiceId"] = (string)inv["id"]!,
            ["reason"] = reason.Trim(),
            ["lines"] = lines,
            ["refunds"] = refunds,
            ["expectedTotalPaise"] = total,
        };
    }

    private static bool HasParty(JsonNode inv) =>
        (string?)inv["partyId"] is { Length: > 0 };

    /// <summary>
    /// Every way back, cash always; a bill to someone lets you credit their
    /// own khata too.
    /// </summary>
    public static string[] BackModes(JsonNode inv) => HasParty(inv)
        ? ["cash", "upi", "card", "khata"] : ["cash", "upi", "card"];

    /// <summary>The way the money came, used when nothing is chosen yet.</summary>
    public static string SameMode(JsonNode inv)
    {
        var m = (string?)inv["payments"]?.AsArray().FirstOrDefault()?["mode"];
        // An earlier payment in any other mode falls back to khata when the bill has a party,
        // otherwise to cash.
        return m is "cash" or "upi" or "card" ? m : (HasParty(inv) ? "khata" : "cash");
    }
}
