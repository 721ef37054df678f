using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Pelvolio.Desktop.Api;

namespace Pelvolio.Desktop.Offline;

/// One returned line.
public sealed record ReturnLineInput(string InvoiceLineId, string Qty, string Disposition);

/// One method of repaying the returned bill.
public sealed record RefundInput(string Mode, long AmountPaise, string? Reference);

/// A sale return as the desk sends it: the bill, the lines going back, how
/// the money is repaid, why, and the total the desk expects.
///
///   the line qty is a decimal string ("1.500") with up to 3 decimals.
public sealed partial record ReturnInput(
    string InvoiceId,
    IReadOnlyList<ReturnLineInput> Lines,
    IReadOnlyList<RefundInput> Refunds,
    string? Reason,
    long ExpectedTotalPaise)
{
    private static readonly string[] Dispositions = { "restock", "damaged" };
    private static readonly string[] Modes = { "cash", "upi", "card", "bank", "cheque" };

    /// Up to 11 digits, optionally followed by up to 3 decimals.
    [GeneratedRegex(@"^[0-9]{1,11}(\.[0-9]{1,3})?$")]
    private static partial Regex QtyPattern();

    /// A v1..v8 UUID in either case, or the nil or max UUID.
    [GeneratedRegex("^([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[1-8][0-9a-fA-F]{3}-" +
                    "[89abAB][0-9a-fA-F]{3}-[0-9a-fA-F]{12}" +
                    "|00000000-0000-0000-0000-000000000000" +
                    "|ffffffff-ffff-ffff-ffff-ffffffffffff)$")]
    private static partial Regex UuidPattern();

    /// Reads a sale return from a raw JSON body. Every problem found is kept,
    /// only the first message per path, and all of them are thrown together
    /// as a 422 VALIDATION_FAILED. `qty`, `reference` and `reason` are
    /// `.Trim()`ed; keys that are not part of a return are never looked up.
    public static ReturnInput Parse(JsonNode? body)
    {
        List<(string, string)> fields = new();

        if (body is not JsonObject o)
        {
            Add("", Expected("object", body));
            throw Refused(fields);
        }

        string? invoiceId = Uuid(o["invoiceId"], o.ContainsKey("invoiceId"), "invoiceId");

        // -- Lines: an array of objects, at most 300.
        List<ReturnLineInput> lines = new();
        if (o["lines"] is JsonArray lineNodes)
        {
            for (int i = 0; i < lineNodes.Count; i++)
            {
                string path = $"lines.{i}";
                if (lineNodes[i] is not JsonObject line)
                {
                    Add(path, Expected("object", lineNodes[i]));
                    continue;
                }

                string? id = Uuid(
                    line["invoiceLineId"], line.ContainsKey("invoiceLineId"),
                    path + ".invoiceLineId");

                // The string type is checked before trimming, so a qty of " 2 " passes. A qty of
                // 0, 0.0 or 0.000 passes the pattern and is caught by the > 0 check below.
                string? qty = Str(
                    line["qty"], line.ContainsKey("qty"),
                    path + ".qty")?.Trim();
                if (qty is not null)
                {
                    // The pattern allows at most 11 whole digits, so the double parse below never
                    // sees an exponent, a sign or a thousands separator.
                    if (!QtyPattern().IsMatch(qty))
                    {
                        Add(path + ".qty", "Up to 3 decimals, e.g. 1.250");
                    }
                    else if (!(double.Parse(qty,
                            System.Globalization.CultureInfo.InvariantCulture) > 0))
                    {
                        Add(path + ".qty", "Must be more than 0");
                    }
                }

                // A missing disposition means restock.
                string? disposition = line["disposition"] is null
                    && !line.ContainsKey("disposition")
                        ? Dispositions[0]
                        : Enum(line["disposition"], Dispositions,
                              path + ".disposition");

                // A line goes into the result only when all three parts are valid. If one is
                // invalid, fields is non-empty and Parse throws before the list is returned.
                if (id is not null && qty is not null && disposition is not null)
                {
                    lines.Add(new ReturnLineInput(id, qty, disposition));
                }
            }

            // The size limits are checked after the loop, so an array of 301 lines reports every
            // bad line as well as the size error.
            if (lineNodes.Count < 1)
            {
                Add("lines", "Choose at least one item to return");
            }
            else if (lineNodes.Count > 300)
            {
                Add("lines", "Too big: expected array to have <=300 items");
            }
        }
        else
        {
            Add("lines", Expected("array", o["lines"], o.ContainsKey("lines")));
        }

        // -- Refunds: optional, but an array when present, at most 5.
        List<RefundInput> refunds = new();
        bool hadRefunds = o.ContainsKey("refunds");
        if (o["refunds"] is JsonArray refundNodes)
        {
            for (int i = 0; i < refundNodes.Count; i++)
            {
                string path = $"refunds.{i}";
                if (refundNodes[i] is not JsonObject refund)
                {
                    Add(path, Expected("object", refundNodes[i]));
                    continue;
                }

                // Enum passes no presence flag, so a missing mode gets the option-list message,
                // not "received undefined".
                string? mode = Enum(refund["mode"], Modes, path + ".mode");

                long? amount = Bigint(
                    refund["amountPaise"], refund.ContainsKey("amountPaise"),
                    path + ".amountPaise", 1, 100_000_000_000);

                string? reference = null;
                // A reference given as null is reported as a type error. Only an absent key leaves
                // it null.
                if (refund.ContainsKey("reference"))
                {
                    reference = Str(refund["reference"], true,
                        path + ".reference")?.Trim();
                    // The 60-character limit applies after trimming, so surrounding spaces do not
                    // count toward it.
                    if (reference is not null && reference.Length > 60)
                    {
                        Add(path + ".reference", "Too big: expected string to have <=60 characters");
                    }
                }

                if (mode is not null && amount is not null)
                {
                    refunds.Add(new RefundInput(mode, amount.Value, reference));
                }
            }

            if (refundNodes.Count > 5)
            {
                Add("refunds", "Too big: expected array to have <=5 items");
            }
        }
        else if (hadRefunds)
        {
            // Present, but not an array.
            Add("refunds", Expected("array", o["refunds"], true));
        }

        // -- Reason: optional, but if given it has to be worth reading.
        string? reason = Str(o["reason"], o.ContainsKey("reason"), "reason")?.Trim();
        // The length checks apply to the trimmed text, so "  ok  " counts as 2 characters and is
        // refused.
        if (reason is not null && reason.Length < 3)
        {
            Add("reason", "Write why the items came back");
        }
        else if (reason is not null && reason.Length > 300)
        {
            Add("reason", "Too big: expected string to have <=300 characters");
        }

        // -- Expected total: always part of the body; never negative.
        long? expected = Bigint(
            o["expectedTotalPaise"], o.ContainsKey("expectedTotalPaise"),
            "expectedTotalPaise", 0, null);

        // Duplicate line ids are only checked once every field is well formed, so each id here is
        // a non-null string that matched the UUID pattern.
        if (fields.Count > 0)
        {
            // This first throw keeps the duplicate check below away from partial or invalid lines.
            throw Refused(fields);
        }

        // The same bill line may be returned only once.
        var seen = new HashSet<string>();
        for (int i = 0; i < lines.Count; i++)
        {
            // The check is ordinal and case-sensitive, so the same UUID written in upper and lower
            // case counts as two different lines.
            if (!seen.Add(lines[i].InvoiceLineId))
            {
                Add($"lines.{i}.invoiceLineId", "Same line twice");
            }
        }
        if (fields.Count > 0)
        {
            throw Refused(fields);
        }

        // invoiceId and expected are non-null here, because a null would have added a message and
        // thrown above.
        return new ReturnInput(
            invoiceId!, lines, refunds, reason, expected!.Value);

        void Add(string path, string message)
        {
            // An empty path (the body itself) is reported under "form". Only the first message per
            // key is kept, so a UUID that is missing never also reports "Invalid UUID".
            string key = path.Length == 0 ? "form" : path;
            if (!fields.Any(f => f.Item1 == key))
            {
                fields.Add((key, message));
            }
        }

        string? Str(JsonNode? v, bool present, string path)
        {
            if (v is JsonValue value && value.GetValueKind() == System.Text.Json.JsonValueKind.String)
            {
                return value.GetValue<string>();
            }
            Add(path, Expected("string", v, present));
            return null;
        }

        /// Same reading as `Str`, surfacing only a whole-number JSON number
        /// within [min, max].
        long? Bigint(JsonNode? v, bool present, string path,
            long min, long? max)
        {
            // A numeric string such as "100" is refused here. Only a JSON number is accepted.
            if (v is not JsonValue value || value.GetValueKind() != System.Text.Json.JsonValueKind.Number)
            {
                Add(path, Expected("number", v, present));
                return null;
            }
            // Integers are read as long first so values above 2^53 keep their digits. A fractional
            // value like 2.5 falls through to decimal or double and is then refused as not whole.
            double d = value.TryGetValue(out long l) ? l
                : value.TryGetValue(out int i) ? i
                : value.TryGetValue(out decimal m) ? (double)m
                : value.GetValue<double>();
            if (d != Math.Floor(d))
            {
                Add(path, "Invalid input: expected int, received number");
                return null;
            }
            if (d < min)
            {
                Add(path, $"Too small: expected number to be >={min}");
            }
            else if (max is not null && d > max.Value)
            {
                Add(path, $"Too big: expected number to be <={max}");
            }
            // A value below the minimum is still returned, but its message is already in fields,
            // so the second check at the end throws before it can be used.
            return (long)d;
        }

        /// A string that has to be a UUID.
        string? Uuid(JsonNode? v, bool present, string path)
        {
            string? s = Str(v, present, path);
            if (s is not null && !UuidPattern().IsMatch(s))
            {
                Add(path, "Invalid UUID");
            }
            return s;
        }

        string? Enum(JsonNode? v, string[] options, string path)
        {
            string? s = v is JsonValue value && value.GetValueKind() == System.Text.Json.JsonValueKind.String
                ? value.GetValue<string>() : null;
            if (s is not null && options.Contains(s))
            {
                return s;
            }
            Add(path, "Invalid option: expected one of "
                + string.Join('|', options.Select(x => "\"" + x + "\"")));
            return null;
        }
    }

    /// The `invalid_type` message for a value of the wrong type
    /// ("received undefined" only for a missing key).
    private static string Expected(string type, JsonNode? v, bool present = true)
    {
        // A key that is present with a JSON null reports "received null". Only an absent key
        // reports "received undefined".
        string actual = !present ? "undefined" : v switch
        {
            null => "null",
            JsonArray => "array",
            JsonObject => "object",
            JsonValue val => val.GetValueKind() switch
            {
                System.Text.Json.JsonValueKind.String => "string",
                System.Text.Json.JsonValueKind.Number => "number",
                System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False => "boolean",
                _ => "unknown",
            },
            _ => "unknown",
        };
        return $"Invalid input: expected {type}, received {actual}";
    }

    /// <summary>
    /// The first message collected becomes the top-level message, and every field's message goes in
    /// the dictionary, keyed by path.
    /// </summary>
    private static ApiException Refused(List<(string, string)> fields) =>
        new(422, "VALIDATION_FAILED", fields[0].Item2, fields[0].Item2,
            fields.ToDictionary(f => f.Item1, f => f.Item2));
}
