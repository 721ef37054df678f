using System.Globalization;
using System.Text.Json.Nodes;

namespace ZenroZo.Desktop;

/// The digits out of a figure that the web sent as a number OR as a decimal string —
/// truncated. TryGetValue (not GetValue<decimal>) so a figure like "12abc" reads as 0
/// instead of throwing. 0 for a missing or unreadable figure.
public static class Js
{
    public static long Whole(this JsonNode? n)
    {
        if (n is null) return 0;
        // A string value is parsed as it is; a number is read back from its JSON text, e.g. 12.9
        // becomes 12.
        string s = n is JsonValue v && v.TryGetValue<string>(out var str) ? str : n.ToJsonString();
        // Truncates toward zero: "-3.7" gives -3. Values beyond the long range throw in the cast.
        return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? (long)decimal.Truncate(d) : 0;
    }
}
