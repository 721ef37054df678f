namespace Pelvolio.Desktop.Rules;

/// <summary>The four switches of one item field: shown, label, required, printed.</summary>
public sealed record ItemFieldSetting(bool On, string Label, bool Required, bool Print);

/// <summary>A user-defined item field.</summary>
public sealed record CustomItemField(string Key, string Name, string Type, bool Print);
