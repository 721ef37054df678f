/*
 * Checks that Prefs saves its sidebar, quick-list and language choices to a JSON file that a new
 * Prefs reads back, and that a missing or cut-off file gives the defaults. A third test walks the
 * desktop source and requires every resource key that the C# or XAML fetches to be defined in
 * App.xaml.
 */
using System.Text.RegularExpressions;
using ZenroZo.Desktop.Shell;

namespace ZenroZo.Tests;

public class StartTests
{
    private static string Folder() => Path.Combine(Path.GetTempPath(), "zenrozo-start-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public void Prefs_choices_are_read_back_by_the_next_window()
    {
        var file = Path.Combine(Folder(), "prefs.json");
        try
        {
            // The folder does not exist yet; setting the properties writes the file, as the next
            // instance shows.
            var prefs = new Prefs(file) { Sidebar = false, Quick = ["sale", "stock"], Lang = "hi" };
            var next = new Prefs(file);
            Assert.False(next.Sidebar);
            Assert.Equal(new[] { "sale", "stock" }, next.Quick);
            Assert.Equal("hi", next.Lang);
            // Cleared back to the default set, it reads back as none of its own.
            prefs.Quick = null;
            Assert.Null(new Prefs(file).Quick);
        }
        finally { Directory.Delete(Path.GetDirectoryName(file)!, true); }
    }

    [Fact]
    public void Prefs_missing_or_torn_file_gives_the_defaults()
    {
        var file = Path.Combine(Folder(), "prefs.json");
        try
        {
            // With no file the defaults are: sidebar shown, no quick list and no language.
            var fresh = new Prefs(file);
            Assert.True(fresh.Sidebar);
            Assert.Null(fresh.Quick);
            Assert.Null(fresh.Lang);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // A cut-off JSON text falls back to the defaults and does not throw.
            File.WriteAllText(file, "{\"Sidebar\": fal");
            Assert.True(new Prefs(file).Sidebar);
        }
        finally { Directory.Delete(Path.GetDirectoryName(file)!, true); }
    }

    /// <summary>A key the code fetches and the theme lacks ends the program where it is fetched.</summary>
    [Fact]
    public void Theme_holds_every_key_the_code_fetches()
    {
        // Climbs from the test output folder until it reaches the folder holding ZenroZo.sln.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "ZenroZo.sln"))) root = root.Parent!;
        var src = Path.Combine(root.FullName, "003_ZenroZoDesktop", "src");
        // The theme is every x:Key value declared in App.xaml.
        var theme = Regex.Matches(File.ReadAllText(Path.Combine(src, "App.xaml")), "x:Key=\"([^\"]+)\"")
            .Select(m => m.Groups[1].Value).ToHashSet();
        var code = string.Join("\n", Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories).Select(File.ReadAllText));
        var xaml = string.Join("\n", Directory.GetFiles(src, "*.xaml", SearchOption.AllDirectories).Select(File.ReadAllText));
        // Matches "Icon.X" strings and FindResource, B and Shape calls with a literal key in C#,
        // plus DynamicResource and StaticResource names in XAML; the Select keeps whichever group
        // matched.
        var fetched = Regex.Matches(code, "\"(Icon\\.[A-Za-z0-9]+)\"|(?:FindResource|\\bB|Shape)\\(\"([A-Za-z0-9]+)\"\\)")
            .Concat(Regex.Matches(xaml, "(?:Dynamic|Static)Resource ([A-Za-z0-9.]+)"))
            .Select(m => m.Groups.Values.Skip(1).First(g => g.Success).Value).ToHashSet();
        // An empty set would mean the patterns found nothing, so the check below would pass with
        // nothing tested.
        Assert.NotEmpty(fetched);
        Assert.Empty(fetched.Except(theme));
    }
}
