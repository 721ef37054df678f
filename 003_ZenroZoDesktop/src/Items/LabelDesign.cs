namespace ZenroZo.Desktop.Items;

/// <summary>The label design's own rules.</summary>
public static class LabelRules
{
    /// <summary>The sizes offered, as (width × height, width in mm, height in mm).</summary>
    public static readonly (string Name, double WidthMm, double HeightMm)[] Sizes = [("38x25", 38, 25), ("50x25", 50, 25), ("50x38", 50, 38)];

    /// <summary>The face's code, if it has one: the barcode, else the SKU.</summary>
    public static string? LabelCode(string? barcode, string? sku) =>
        string.IsNullOrWhiteSpace(barcode) ? (string.IsNullOrWhiteSpace(sku) ? null : sku.Trim()) : barcode.Trim();

    /// <summary>A "yyyy-MM-dd" date as "MM/yy"; the caller has already checked the length.</summary>
    public static string ExpiryShort(string day) => day[5..7] + "/" + day[2..4];

    /// <summary>
    /// The picks with multiplicity: a picked medicine once per copy, the copies clamped to 0..999.
    /// </summary>
    public static List<T> Expand<T>(IEnumerable<(T Item, int Copies)> picks) =>
        picks.SelectMany(p => Enumerable.Repeat(p.Item, Math.Clamp(p.Copies, 0, 999))).ToList();

    /// <summary>Millimetres as device-independent pixels, at 96 per inch.</summary>
    public static double Dip(double mm) => mm * 96.0 / 25.4;
}

/// <summary>One face's facts, from the medicine and its stock rows.</summary>
public sealed record LabelFace(
    string Name, string? Code, long? MrpPaise, long SalePricePaise, string BatchNo, string Expiry, string Rack);

/// <summary>What a face shows, switch by switch.</summary>
public sealed record LabelShow(bool Shop = false, bool Mrp = true, bool Batch = true, bool Sale = false, bool Rack = false);
