/*
 * Builds composable validators for JSON bodies. Each Z wraps one delegate that takes a node,
 * whether its key was present, a dotted path and a shared ZIssues collector, and returns a ZResult
 * carrying the cleaned value plus flags for issues, abort and presence. Static factories make leaf
 * schemas for strings, numbers, booleans, literals and enums, and container schemas for arrays,
 * objects and records that run child schemas with extended paths into the same collector. Instance
 * wrappers such as Or, Optional, Default, Transform, Refine and SuperRefine run the inner schema
 * first and then adjust its result. Parse is the entry point: it runs from the root and throws the
 * collector's refusal when anything failed.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Pelvolio.Desktop.Offline;

/// <summary>Dynamic mini-zod for parsing open JSON bodies.</summary>
public sealed class Z
{
    /// <summary>
    /// The schema's whole behaviour lives in this delegate; every combinator builds a new Z around
    /// a closure instead of changing an existing one.
    /// </summary>
    private readonly Func<JsonNode?, bool, string?, ZIssues, ZResult> _run;
    public Z(Func<JsonNode?, bool, string?, ZIssues, ZResult> run) => _run = run;

    public ZResult Run(JsonNode? value, bool present, string? path,
        ZIssues issues) => _run(value, present, path, issues);

    public JsonNode? Parse(JsonNode? body)
    {
        var issues = new ZIssues();
        // The root counts as present and gets an empty path, so top-level keys are reported by
        // their bare names through At.
        var r = Run(body, true, "", issues);
        // Both signals are checked, so a result flagged with issues fails parsing even when the
        // collector list is empty.
        if (issues.List.Count > 0 || r.Issues) throw issues.Refusal();
        return r.Value;
    }

    /// <summary>
    /// Joins path segments with dots: path "items" and key "0" give "items.0", while a null or
    /// empty path gives just "0".
    /// </summary>
    static string At(string? path, string key) =>
        path is { Length: > 0 } ? $"{path}.{key}" : key;

    public static string Expected(string type,
        JsonNode? v, bool present) =>
        $"Invalid input: expected {type}, received {TypeOf(v, present)}";

    static string TypeOf(JsonNode? v, bool present)
    {
        // A missing key is named undefined, unlike an explicit JSON null, so the two cases produce
        // different messages.
        if (!present) return "undefined";
        return v switch
        {
            null => "null",
            JsonArray => "array",
            JsonObject => "object",
            JsonValue val => val.GetValueKind() switch
            {
                JsonValueKind.String => "string",
                JsonValueKind.Number => "number",
                JsonValueKind.True or JsonValueKind.False => "boolean",
                _ => "unknown"
            },
            _ => "unknown"
        };
    }

    static bool IsString(JsonNode? v, out string s)
    {
        s = "";
        if (v is not JsonValue val) return false;
        if (val.GetValueKind() != JsonValueKind.String) return false;
        s = val.GetValue<string>();
        return true;
    }
    static bool IsNumber(JsonNode? v, out double d)
    {
        d = 0;
        if (v is not JsonValue val) return false;
        if (val.GetValueKind() != JsonValueKind.Number) return false;
        // Integral reads are tried first, so a value that fits a long converts from the exact
        // integer; decimal and then double are fallbacks for fractional or very large numbers.
        if (val.TryGetValue<long>(out var l)) d = l;
        else if (val.TryGetValue<int>(out var i)) d = i;
        else if (val.TryGetValue<decimal>(out var m)) d = (double)m;
        else d = val.GetValue<double>();
        return true;
    }

    /// <summary>Numeric value of a JsonNode, or null.</summary>
    public static double? NumberOf(JsonNode? v) => IsNumber(v, out var d) ? d : null;

    /// <summary>
    /// Turns the double back into a node: a whole value below 9e15 in magnitude becomes a long, so
    /// 3.0 serializes as 3, while 2.5 or larger magnitudes stay double.
    /// </summary>
    static JsonNode? Num(double d) => d == Math.Floor(d) && Math.Abs(d) < 9e15
        ? JsonValue.Create((long)d) : JsonValue.Create(d);

    static readonly Regex UuidPattern = new(
        // Zod 4 `z.uuid()` (no version/variant specified): any version
        // nibble 1-8, RFC variant 8/9/a/b, PLUS the nil and max sentinels.
        "^([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[1-8][0-9a-fA-F]{3}-" +
        "[89abAB][0-9a-fA-F]{3}-[0-9a-fA-F]{12}|" +
        "00000000-0000-0000-0000-000000000000|" +
        "ffffffff-ffff-ffff-ffff-ffffffffffff)$");

    public static Z String(Action<StringChecks>? checks = null)
    {
        var c = new StringChecks();
        checks?.Invoke(c);
        return new Z((v, present, path, issues) =>
        {
            if (!IsString(v, out var s))
            {
                issues.Add(path, Expected("string", v, present));
                return ZResult.Bad;
            }
            var before = issues.List.Count;
            // Each step returns a replacement string or null to keep the current one, so checks
            // added after Trim see the trimmed text. No step stops the loop, so one string can
            // collect several messages.
            foreach (var step in c.Steps) s = step(s, path!, issues) ?? s;
            // Failure is judged by the issue count taken before the loop, so issues from sibling
            // fields already in the shared collector don't count; the possibly trimmed string is
            // returned either way.
            return new ZResult(issues.List.Count > before, false, true,
                JsonValue.Create(s));
        });
    }

    public static Z Uuid() => String(c => c.Regex(UuidPattern,
        "Invalid UUID"));

    // z.iso.date(): YYYY-MM-DD with real calendar validity.
    public static Z IsoDate() => String(c => c.Refine(s =>
        Regex.IsMatch(s, @"^\d{4}-\d{2}-\d{2}$") &&
        DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out _),
        "Invalid ISO date"));

    // z.email(): the Zod 4 regex + optional max length (cap message).
    static readonly Regex EmailPattern = new(
        @"^(?!\.)(?!.*\.\.)([A-Za-z0-9_'+\-\.]*)[A-Za-z0-9_+-]" +
        @"@([A-Za-z0-9][A-Za-z0-9\-]*\.)+[A-Za-z]{2,}$");
    public static Z Email(int? max = null) => String(c =>
    {
        c.Regex(EmailPattern, "Invalid email address");
        // The length cap comes after the pattern check, so an address that is both malformed and
        // too long reports both messages.
        if (max is int m) c.Max(m);
    });

    static readonly Regex DateTimePattern = new(
        // z.iso.datetime() default: date T HH:mm:ss(.fff) Z/±offset,
        // with month/day/leap calendar validity (2025-02-31 fails like zod).
        @"^(?:(?:[0-9][0-9][2468][048]|[0-9][0-9][13579][26]|[0-9][0-9]0[48]" +
        @"|[02468][048]00|[13579][26]00)-02-29|[0-9]{4}-(?:(?:0[13578]|1[02])" +
        @"-(?:0[1-9]|[12][0-9]|3[01])|(?:0[469]|11)-(?:0[1-9]|[12][0-9]|30)" +
        @"|(?:02)-(?:0[1-9]|1[0-9]|2[0-8])))T(?:[01][0-9]|2[0-3]):[0-5][0-9]" +
        @":[0-5][0-9](?:\.[0-9]+)?(?:Z|([+-](?:[01][0-9]|2[0-3]):[0-5][0-9]))$");
    public static Z IsoDateTime() => String(c => c.Regex(DateTimePattern,
        "Invalid ISO datetime"));

    public sealed class StringChecks
    {
        /// <summary>
        /// Ordered pipeline: each step receives the current string, the path and the collector, and
        /// returns a replacement or null.
        /// </summary>
        internal readonly List<Func<string, string, ZIssues, string?>> Steps = new();
        public StringChecks Trim()
        {
            Steps.Add((s, _, _) => s.Trim());
            return this;
        }
        public StringChecks Min(int n, string? message = null) =>
            Check(s => s.Length >= n,
                message ?? $"Too small: expected string to have >={n} characters");
        public StringChecks Max(int n, string? message = null) =>
            Check(s => s.Length <= n,
                message ?? $"Too big: expected string to have <={n} characters");
        public StringChecks Regex(Regex pattern, string message) =>
            Check(pattern.IsMatch, message);
        public StringChecks Refine(Func<string, bool> ok, string message) =>
            Check(ok, message);
        private StringChecks Check(Func<string, bool> ok, string message)
        {
            // Check steps only record an issue and return null, so they never change the string.
            Steps.Add((s, path, issues) =>
            {
                if (!ok(s)) issues.Add(path, message);
                return null;
            });
            return this;
        }
    }

    public static Z Literal(string text) => new((v, _, path, issues) =>
    {
        // Only a JSON string equal to text passes. Presence is ignored, so a missing key fails
        // here too.
        if (IsString(v, out var s) && s == text)
            return ZResult.Good(JsonValue.Create(s));
        // The expected text is JSON-serialized, so it appears quoted and any quotes or backslashes
        // in it are escaped.
        issues.Add(path, $"Invalid input: expected {JsonSerializer.Serialize(text)}");
        return ZResult.Bad;
    });

    /// <summary>z.union([this, other]): first success wins; on failure the
    /// foreign schema's issues are adopted (generic copy-mode message).</summary>
    public Z Or(Z other) => new((v, present, path, issues) =>
    {
        // Each branch runs against its own collector, so a failing left side leaves nothing in the
        // shared one.
        var leftIssues = new ZIssues();
        var leftResult = Run(v, present, path, leftIssues);
        if (leftIssues.List.Count == 0 && !leftResult.Issues) return leftResult;
        var rightIssues = new ZIssues();
        var rightResult = other.Run(v, present, path, rightIssues);
        if (rightIssues.List.Count == 0 && !rightResult.Issues) return rightResult;
        // Branches whose results are flagged Aborted are dropped. If exactly one branch remains,
        // its issues and result are copied through unchanged; if none or both remain, one generic
        // message is recorded at the union's path.
        var options = new List<(ZIssues, ZResult)>();
        if (!leftResult.Aborted) options.Add((leftIssues, leftResult));
        if (!rightResult.Aborted) options.Add((rightIssues, rightResult));
        if (options.Count == 1)
        {
            foreach (var (at, message) in options[0].Item1.List)
                issues.Add(at, message);
            return options[0].Item2;
        }
        issues.Add(path, "Invalid input");
        return ZResult.Bad;
    });

    /// <summary>z.transform(f): the inner schema's issues keep their path and
    /// abort further processing; f/message failures add the issue and stop.</summary>
    public Z TransformOrRefuse(Func<bool,
        JsonNode?, (bool Present, JsonNode? Value, string? Message)> f) =>
        new((v, present, path, issues) =>
        {
            var r = Run(v, present, path, issues);
            // Inner issues mark the result halted and return it as is, so f never sees an invalid
            // value, and later Refine or SuperRefine wrappers skip their checks.
            if (r.Issues) { r.Halted = true; return r; }
            var t = f(r.Present, r.Value);
            // A non-null message rejects the value: the issue is recorded at this schema's path
            // and a null value is returned with its flags set.
            if (t.Message is not null)
            {
                issues.Add(path, t.Message);
                return new ZResult(true, true, true, null);
            }
            // On success the flags are fresh and f also decides presence, so returning Present
            // false drops the key from an enclosing Object.
            return new ZResult(false, false, t.Present, t.Value);
        });

    public sealed class NumberChecks
    {
        /// <summary>
        /// A step returns false to stop the remaining checks; only Int does that, while Check-based
        /// steps always continue.
        /// </summary>
        internal readonly List<Func<double, string, ZIssues, bool>> Steps = new();
        public NumberChecks Int(string? message = null)
        {
            Steps.Add((d, path, issues) =>
            {
                // Accepts whole numbers within ±9007199254740991; for example 1.5 fails here, and
                // the following Min or Max steps don't run.
                if (d == Math.Floor(d) && Math.Abs(d) <= 9007199254740991) return true;
                issues.Add(path, message ?? "Invalid input: expected int, received number");
                return false;
            });
            return this;
        }
        public NumberChecks Min(double n, string? message = null) =>
            Check(d => d >= n, message ?? $"Too small: expected number to be >={n.ToString(CultureInfo.InvariantCulture)}");
        public NumberChecks Max(double n, string? message = null) =>
            Check(d => d <= n, message ?? $"Too big: expected number to be <={n.ToString(CultureInfo.InvariantCulture)}");
        public NumberChecks Refine(Func<double, bool> ok, string message) =>
            Check(ok, message);
        private NumberChecks Check(Func<double, bool> ok, string message)
        {
            Steps.Add((d, path, issues) =>
            {
                if (!ok(d)) issues.Add(path, message);
                return true;
            });
            return this;
        }
    }

    public static Z Number(Action<NumberChecks>? checks = null)
    {
        var c = new NumberChecks();
        checks?.Invoke(c);
        return new Z((v, present, path, issues) =>
        {
            if (!IsNumber(v, out var d))
            {
                issues.Add(path, Expected("number", v, present));
                return ZResult.Bad;
            }
            var before = issues.List.Count;
            var stop = false;
            // The loop breaks at the first step that returns false, and that stop flag goes into
            // the result beside the issue flag.
            foreach (var step in c.Steps) if (!step(d, path!, issues)) { stop = true; break; }
            return new ZResult(issues.List.Count > before, stop, true, Num(d));
        });
    }

    public static Z Bool() => new((v, present, path, issues) =>
    {
        // Only JSON true or false pass; the string "true" or the numbers 0 and 1 fail with the
        // type message.
        if (v is JsonValue val && val.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
            return ZResult.Good(JsonValue.Create(val.GetValue<bool>()));
        issues.Add(path, Expected("boolean", v, present));
        return ZResult.Bad;
    });

    /// <summary>
    /// Accepts canonical non-negative integer strings: ASCII digits only, no leading zero except
    /// "0", under 11 characters, and below 4294967295. "7" qualifies, but "07" and "-1" don't. The
    /// length test runs before long.Parse, so parsing can't overflow.
    /// </summary>
    internal static bool IsIndex(string k) =>
        k is { Length: > 0 } && k.All(char.IsAsciiDigit) &&
        (k == "0" || k[0] != '0') && k.Length < 11 &&
        long.Parse(k, CultureInfo.InvariantCulture) < 4294967295;

    private static IEnumerable<string> KeyOrder(string[] options)
    {
        // Orders options for the error message: index-like keys come first in numeric order, then
        // the others in their given order. For example, options "b", "10", "2" are listed as "2",
        // "10", "b".
        IEnumerable<string> ints = options.Where(IsIndex)
            .OrderBy(k => long.Parse(k, CultureInfo.InvariantCulture));
        return ints.Concat(options.Where(k => !IsIndex(k)));
    }

    public static Z Enum(params string[] options) => new((v, _, path, issues) =>
    {
        if (IsString(v, out var s) && options.Contains(s))
            return ZResult.Good(JsonValue.Create(s));
        // The message lists every allowed option quoted and joined by '|'; the raw options array,
        // not this order, decides acceptance.
        issues.Add(path,
            $"Invalid option: expected one of {string.Join('|', KeyOrder(options).Select(o => $"\"{o}\""))}");
        return ZResult.Bad;
    });

    /// <summary>Zod z.enum with a single custom message (z.enum([...], {message})).</summary>
    public static Z EnumOr(string message, params string[] options) => new((v, _, path, issues) =>
    {
        // Accepts the same values as Enum, but the caller's message replaces the generated option
        // list.
        if (IsString(v, out var s) && options.Contains(s))
            return ZResult.Good(JsonValue.Create(s));
        issues.Add(path, message);
        return ZResult.Bad;
    });

    public static Z Array(Z element, int? min = null, string? minMessage = null,
        int? max = null, string? maxMessage = null) => new((v, present, path, issues) =>
    {
        if (v is not JsonArray arr)
        {
            issues.Add(path, Expected("array", v, present));
            return ZResult.Bad;
        }
        // The max check runs before the elements: an over-long array records one issue and returns
        // a deep copy of the input without checking any element.
        if (max is int maxv && arr.Count > maxv)
        {
            issues.Add(path, maxMessage ?? $"Too big: expected array to have <={maxv} items");
            return new ZResult(true, false, true, arr.DeepClone());
        }
        var before = issues.List.Count;
        var outArr = new JsonArray();
        var aborted = false;
        for (var i = 0; i < arr.Count; i++)
        {
            // Each element counts as present and gets its index appended to the path. Failed
            // elements still add their value, possibly null, so output indices stay aligned with
            // the input.
            var r = element.Run(arr[i], true, At(path, i.ToString(CultureInfo.InvariantCulture)), issues);
            aborted |= r.Aborted;
            outArr.Add(r.Value);
        }
        // The min check runs after the elements, so a short array reports element issues first and
        // the size issue last.
        if (min is int minv && arr.Count < minv)
            issues.Add(path, minMessage ?? $"Too small: expected array to have >={minv} items");
        return new ZResult(issues.List.Count > before, aborted, true, outArr);
    });

    public static Z Object(IReadOnlyList<(string Key, Z Schema)> shape, bool strict = false) =>
        new((v, present, path, issues) =>
        {
            if (v is not JsonObject obj)
            {
                issues.Add(path, Expected("object", v, present));
                return ZResult.Bad;
            }
            var before = issues.List.Count;
            var outObj = new JsonObject();
            var aborted = false;
            foreach (var (key, schema) in shape)
            {
                // ContainsKey tells a missing key from an explicit null. Only results still marked
                // present are copied, so keys outside the shape never reach the output.
                var r = schema.Run(obj[key], obj.ContainsKey(key), At(path, key), issues);
                aborted |= r.Aborted;
                if (r.Present) outObj[key] = r.Value;
            }
            // Strict mode reports unknown keys in input order as one issue at the object's path,
            // with singular or plural wording by count; otherwise they are stripped silently.
            if (strict)
            {
                var unknown = obj.Select(p => p.Key)
                    .Where(k => !shape.Any(s => s.Key == k)).ToList();
                if (unknown.Count > 0)
                    issues.Add(path, unknown.Count == 1
                        ? $"Unrecognized key: \"{unknown[0]}\""
                        : $"Unrecognized keys: {string.Join(", ", unknown.Select(k => $"\"{k}\""))}");
            }
            return new ZResult(issues.List.Count > before, aborted, true, outObj);
        });

    public static Z Record(Regex key, Z value) => new((v, present, path, issues) =>
    {
        if (v is not JsonObject obj)
        {
            issues.Add(path, Expected("record", v, present));
            return ZResult.Bad;
        }
        var before = issues.List.Count;
        var outObj = new JsonObject();
        var aborted = false;
        foreach (var (k, node) in obj)
        {
            // A key that fails the pattern records an issue at that key's path, marks the whole
            // record aborted and leaves the entry out.
            if (!key.IsMatch(k)) { issues.Add(At(path, k), "Invalid key in record"); aborted = true; continue; }
            var r = value.Run(node, true, At(path, k), issues);
            aborted |= r.Aborted;
            outObj[k] = r.Value;
        }
        return new ZResult(issues.List.Count > before, aborted, true, outObj);
    });

    public Z Optional() => new((v, present, path, issues) =>
        !present ? ZResult.Missing : Run(v, present, path, issues));

    public Z Nullable() => new((v, present, path, issues) =>
        present && v is null ? ZResult.Good(null) : Run(v, present, path, issues));

    public Z Nullish() => new((v, present, path, issues) =>
        !present ? ZResult.Missing : v is null ? ZResult.Good(null) : Run(v, present, path, issues));

    public Z Default(Func<JsonNode?> value) => new((v, present, path, issues) =>
        !present ? ZResult.Good(value()) : Run(v, present, path, issues));

    public Z Transform(Func<bool, JsonNode?, (bool Present, JsonNode? Value)> f) =>
        new((v, present, path, issues) =>
        {
            var r = Run(v, present, path, issues);
            // As in TransformOrRefuse, any inner issue halts the result and f is skipped.
            if (r.Issues) { r.Halted = true; return r; }
            var t = f(r.Present, r.Value);
            // The mapped value comes back with cleared issue and abort flags and the presence f
            // chose.
            return new ZResult(false, false, t.Present, t.Value);
        });

    public Z Refine(Func<JsonNode?, bool> ok, string message) =>
        new((v, present, path, issues) =>
        {
            var r = Run(v, present, path, issues);
            // The predicate is skipped only for aborted or halted results. A value with
            // non-aborting issues, such as a failed Min, still reaches it, so both messages can
            // appear.
            if (r.Aborted || r.Halted || ok(r.Value)) return r;
            issues.Add(path, message);
            // On failure the original value is kept and only flagged, so an enclosing Object still
            // includes it.
            r.Issues = true;
            return r;
        });

    /// <summary>Zod .superRefine: after the schema (without its own aborts),
    /// the callback may add several issues under arbitrary sub-paths; any
    /// callback issue fails the value without replacing it.</summary>
    public Z SuperRefine(Action<JsonNode?, Action<string, string>> rules) =>
        new((v, present, path, issues) =>
        {
            var r = Run(v, present, path, issues);
            // Like Refine, an aborted or halted inner result skips the callback entirely.
            if (r.Aborted || r.Halted) return r;
            var before = issues.List.Count;
            rules(r.Value, (at, message) =>
                issues.Add(at.Length == 0 ? path : At(path, at), message));
            // The value fails only if the callback added issues, judged by the collector size
            // before and after.
            if (issues.List.Count <= before) return r;
            r.Issues = true;
            return r;
        });
}
