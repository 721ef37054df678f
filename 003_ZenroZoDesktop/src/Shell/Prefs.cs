using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json;

namespace ZenroZo.Desktop.Shell;

/// <summary>
/// The operator's own bench preferences — how the shell is dressed, and favourites —
/// written in LocalApplicationData. Small files, hand-editable,
/// ignored when unreadable: a bad read costs a kept preference, never the day's work.
/// </summary>
public sealed class Prefs
{
    private readonly string? _file;
    private bool _sidebar;
    private IReadOnlyList<string>? _quick;
    private string? _lang;

    /// <summary>Reads the saved choices; a missing or unreadable file gives the defaults, and a
    /// null file keeps nothing.</summary>
    public Prefs(string? file)
    {
        _file = file;
        var saved = new Saved();
        try
        {
            if (file is not null && File.Exists(file))
                saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(file)) ?? saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        (_sidebar, _quick, _lang) = (saved.Sidebar, saved.Quick, saved.Lang);
    }

    /// <summary>The interface language — a culture name, or null for the default.</summary>
    public string? Lang
    {
        get => _lang;
        set { _lang = value; Save(); }
    }

    private readonly Dictionary<string, string> _kept = [];

    /// <summary>The bucket's own file, beside <c>prefs.json</c>, named by the letters, digits
    /// and dashes of the bucket's name.</summary>
    private string? KeptFile(string name) =>
        _file is null ? null
                      : Path.Combine(Path.GetDirectoryName(_file)!,
                            new string(name.Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray()) + ".json");

    /// <summary>What an object last stored, or null if nothing could be read.</summary>
    public string? Kept(string name)
    {
        if (_kept.TryGetValue(name, out var memory)) return memory;
        try
        {
            // The cached text is returned as is on later calls, so a file edited on disk after the
            // first read is not seen until the process restarts.
            if (KeptFile(name) is { } file && File.Exists(file))
                return _kept[name] = File.ReadAllText(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // A missing file and an unreadable one both come back as null, and neither is cached, so
        // the next call tries the disk again.
        return null;
    }

    /// <summary>Memory first, then disk; a disk that will not take the bucket is passed over.</summary>
    public void Keep(string name, string json)
    {
        // Memory is updated before the disk write, so Kept returns the new value in this session
        // even when the write below fails.
        _kept[name] = json;
        // Two names that differ only in characters outside letters, digits and dashes reduce to
        // the same file and overwrite each other.
        if (KeptFile(name) is not { } file) return;
        try
        {
            // Creating the folder lets the first save work on a machine where it does not yet
            // exist.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, json);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The invoices held in the bench, per business.
    /// JSON is the caller's shape, not the shell's.</summary>
    public string Held(string businessId) => Kept("held-" + businessId) ?? "[]";
    public void SaveHeld(string businessId, string json) => Keep("held-" + businessId, json);

    public static string DefaultFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "ZenroZo", "prefs.json");

    /// <summary>Whether the side rail is open; written the moment it changes.</summary>
    public bool Sidebar
    {
        get => _sidebar;
        set { _sidebar = value; Save(); }
    }

    /// <summary>The operator's own doors first — written the moment they change; null for the
    /// default set.</summary>
    public IReadOnlyList<string>? Quick
    {
        get => _quick;
        set { _quick = value; Save(); }
    }

    private void Save()
    {
        // With no file, changes live only in the fields and are lost at exit.
        if (_file is null) return;   // without a file nothing is kept
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
            // The whole file is rewritten on every property change, so the three settings are
            // always saved together.
            File.WriteAllText(_file, JsonSerializer.Serialize(
                new Saved(_sidebar, _quick?.ToList(), _lang)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The fields are <c>init</c>, the record semantics the system serializer uses.</summary>
    private sealed record Saved(bool Sidebar = true, List<string>? Quick = null,
        string? Lang = null);
}
