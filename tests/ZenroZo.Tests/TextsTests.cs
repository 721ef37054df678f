/*
 * Checks the translation tables. The test scans the desktop source for keys passed to T and
 * requires each one in both the embedded English and Hindi JSON. It also checks that every Hindi
 * text keeps the placeholders of its English text, and that T falls back from Hindi to English to
 * the bare key while filling values.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZenroZo.Desktop;

namespace ZenroZo.Tests;

// Texts.Hindi is one switch for the whole app, so these tests run alone, not beside tests reading words.
[CollectionDefinition("Texts", DisableParallelization = true)]
public class TextsCollection;

[Collection("Texts")]
public class TextsTests
{
    /// <summary>
    /// A key starts with a lower-case letter and has at least one dotted part, e.g. "nav.bills".
    /// </summary>
    const string Key = @"[a-z][A-Za-z0-9]*(?:\.[A-Za-z0-9_]+)+";
    /// <summary>
    /// Three call shapes: T("key" …), "key".T(, and T(cond ? "a" : "b"), which yields both keys.
    /// </summary>
    static readonly Regex[] Calls =
    [
        new($@"\bT\(\s*""({Key})""\s*[,)]"),
        new($@"""({Key})""\.T\("),
        new($@"\bT\(\s*[^""();]+\?\s*""({Key})""\s*:\s*""({Key})"""),
    ];

    static Dictionary<string, string> Words(string lang)
    {
        // Reads the resource ZenroZo.Texts.en.json or ZenroZo.Texts.hi.json from the assembly that
        // holds Texts.
        using var s = typeof(Texts).Assembly.GetManifestResourceStream($"ZenroZo.Texts.{lang}.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(s)!;
    }

    static IEnumerable<string> KeysInCode()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ZenroZo.sln"))) dir = dir.Parent!;
        foreach (var f in Directory.EnumerateFiles(Path.Combine(dir.FullName, "003_ZenroZoDesktop", "src"), "*.cs", SearchOption.AllDirectories))
        {
            string code = File.ReadAllText(f);
            foreach (var re in Calls)
                foreach (Match m in re.Matches(code))
                    foreach (Group g in m.Groups.Values.Skip(1))
                        yield return g.Value;
        }
    }

    [Fact]
    public void EveryKeyTheScreensPassToTIsInBothLanguages()
    {
        var keys = KeysInCode().ToHashSet();
        // A floor of 1000 catches a scan that stopped finding calls, which would let the check
        // below pass.
        Assert.True(keys.Count > 1000, $"only {keys.Count} keys found in 003's code");
        foreach (var lang in new[] { "en", "hi" })
        {
            var words = Words(lang);
            Assert.Empty(keys.Where(k => !words.ContainsKey(k)).Order().Select(k => $"{lang}: {k}"));
        }
    }

    [Fact]
    public void AHindiTextKeepsEveryPlaceholderOfItsEnglish()
    {
        var hi = Words("hi");
        var ph = new Regex(@"\{\w+\}");
        // hi is indexed directly, so an English key with no Hindi entry fails with an exception
        // instead of a listed line.
        var lost = Words("en").Where(e => ph.Matches(e.Value).Any(p => !hi[e.Key].Contains(p.Value)))
            .Select(e => $"{e.Key}: {e.Value} / {hi[e.Key]}");
        Assert.Empty(lost);
    }

    [Fact]
    public void TFallsBackFromHindiToEnglishToTheKeyAndFillsValues()
    {
        // Reaches the private static English table by reflection to add a key that has no Hindi
        // text; the finally block removes it and resets Hindi.
        var en = (Dictionary<string, string>)typeof(Texts).GetField("En", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        en["test.englishOnly"] = "Only {n} in English";
        try
        {
            Texts.Hindi = true;
            Assert.Equal(Words("hi")["nav.bills"], Texts.T("nav.bills"));
            Assert.Equal("Only 3 in English", Texts.T("test.englishOnly", new Dictionary<string, object> { ["n"] = 3 }));
            // A key in neither table comes back as itself.
            Assert.Equal("no.such.key", Texts.T("no.such.key"));
            Texts.Hindi = false;
            Assert.Equal("Bill 1.5 saved", Texts.T("iv.saved", new Dictionary<string, object> { ["n"] = 1.5m }));
            // With no values passed, the placeholder is left as written.
            Assert.Equal("Only {n} in English", Texts.T("test.englishOnly"));
        }
        finally
        {
            Texts.Hindi = false;
            en.Remove("test.englishOnly");
        }
    }
}
