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
            var fresh = new Prefs(file);
            Assert.True(fresh.Sidebar);
            Assert.Null(fresh.Quick);
            Assert.Null(fresh.Lang);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, "{\"Sidebar\": fal");
            Assert.True(new Prefs(file).Sidebar);
        }
        finally { Directory.Delete(Path.GetDirectoryName(file)!, true); }
    }
}
