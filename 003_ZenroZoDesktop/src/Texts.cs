using System.Text.Json;
using System.Collections.Generic;

namespace ZenroZo.Desktop;

public static class Texts
{
    /// <summary>
    /// A missing resource stops start-up outright; a file that parses to null gives an empty table.
    /// </summary>
    private static Dictionary<string, string> Load(string lang)
    {
        using var s = typeof(Texts).Assembly.GetManifestResourceStream($"ZenroZo.Texts.{lang}.json")
            ?? throw new InvalidOperationException($"The words (Texts/texts-{lang}.json) are not in the app.");
        return JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? [];
    }

    /// <summary>
    /// Both languages load once, on first use of Texts, so a bad file fails early rather than
    /// mid-screen.
    /// </summary>
    private static readonly Dictionary<string, string> En = Load("en");
    private static readonly Dictionary<string, string> Hi = Load("hi");

    /// The language every screen reads — one setting for the whole app.
    public static bool Hindi { get; set; }

    /// Pick a person's words SCREEN-FIRST, falling back to their own setting only
    /// when the screen has nothing of its own.
    public static bool HindiFor(string? pickedHere, string? theirs = null) => (pickedHere ?? theirs) == "hi";

    public static bool Has(string key) => En.ContainsKey(key);

    public static string T(string key, Dictionary<string, object?>? values = null)
    {
        // Lookup order is Hindi, then English, then the key itself, so a missing text shows its
        // key rather than blank.
        string s = Hindi ? Hi.GetValueOrDefault(key) ?? En.GetValueOrDefault(key, key) : En.GetValueOrDefault(key, key);
        // Values are formatted invariantly; a placeholder without a value stays as "{name}" in the
        // text.
        foreach (var (k, v) in values ?? new Dictionary<string, object?>())
            s = s.Replace("{" + k + "}", Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), StringComparison.Ordinal);
        return s;
    }
}
