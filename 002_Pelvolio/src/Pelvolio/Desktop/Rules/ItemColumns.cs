using System.Text.Json.Nodes;

namespace Pelvolio.Desktop.Rules;

/// Which optional columns an item form, its list and its printed detail
/// line carry: a preset per trade, with the owner's stored choices over it.
public static class ItemColumns
{
    /// The item form's fields: key, default label, whether the field always
    /// shows, the setting that gates it, and whether it can print on the
    /// detail line.
    public static readonly IReadOnlyList<(string Key, string Label, bool Fixed, string? Gate, bool Catalogue)> Fields =
    [
        ("name", "Item name", true, null, false),
        ("itemType", "Type (Product / Service)", false, "both", false),
        ("category", "Category", false, null, false),
        ("unit", "Unit", true, null, false),
        ("pack", "Pack (12 Pc in 1 Box)", false, "packs", false),
        ("purchase", "Purchase ₹", false, null, false),
        ("sale", "Sale ₹", true, null, false),
        ("mrp", "MRP ₹", false, null, false),
        ("wholesale", "Wholesale ₹", false, null, false),
        ("gst", "GST %", true, null, false),
        ("incl", "GST in price", false, null, false),
        ("opening", "Opening stock", false, "keepStock", false),
        ("minStock", "Min stock", false, "lowStock", false),
        ("hsn", "HSN", false, null, false),
        ("barcode", "Barcode", false, null, false),
        ("sku", "Item code", false, null, true),
        ("brand", "Brand", false, null, true),
        ("model", "Model no.", false, null, true),
        ("size", "Size", false, null, false),
        ("color", "Colour", false, null, false),
        ("expiry", "Expiry", false, null, true),
        ("mfg", "Mfg", false, null, true),
        ("warranty", "Warranty", false, null, true),
        ("rack", "Rack", false, "rack", false),
        ("alias", "Local name", false, null, true),
        ("description", "Description", false, null, true)
    ];

    /// Fields every trade turns on before its own On and Off lists apply.
    private static readonly string[] BaseOn =
        ["itemType", "pack", "opening", "minStock", "rack", "category", "purchase", "mrp", "incl", "hsn", "barcode", "brand", "size"];

    /// <summary>
    /// Labels start empty, meaning the default label shows, and required starts false; Fixed fields
    /// are required by View regardless.
    /// </summary>
    private static ItemFieldSetting Field(bool on, bool print = false) => new(on, "", false, print);

    /// The shipped rule for <paramref name="trade"/>.
    public static ItemSettings Preset(string trade)
    {
        // Throws KeyNotFoundException for a trade with no preset; TradeForBusinessType only
        // returns keys present in Presets.
        var p = Presets[trade];
        // Order matters: BaseOn and the trade's On list are unioned first, then Off removes, so
        // Off also strikes base fields; pharmacy ends with size and brand off though both are in
        // BaseOn.
        var on = new HashSet<string>([.. BaseOn, .. p.On ?? []]);
        foreach (var k in p.Off ?? []) on.Remove(k);
        // The print set is not limited to fields that are on or printable; View later masks it
        // with Show and Catalogue.
        var print = new HashSet<string>(p.Print ?? []);
        return new ItemSettings(
            Trade: trade,
            Sells: p.Sells ?? "goods",
            KeepStock: p.KeepStock ?? true,
            LowStock: p.LowStock ?? true,
            Rack: p.Rack ?? false,
            Packs: p.Packs ?? false,
            Variants: p.Variants ?? false,
            VariantAxes: p.VariantAxes ?? ["Size", "Colour"],
            SaleFromMrp: false,
            PartyRate: true,
            ShowProfit: true,
            IncludeTax: p.IncludeTax ?? true,
            Batches: p.Batches ?? false,
            GstPriceBand: p.GstPriceBand,
            Fields: Fields.ToDictionary(
                f => f.Key,
                f => Field(on.Contains(f.Key), print.Contains(f.Key))),
            Custom: []);
    }

    /// The trade preset for a business type; an unknown type falls to
    /// General.
    public static string TradeForBusinessType(string businessType) => businessType switch
    {
        "garments" => "garments",
        "footwear" => "footwear",
        "kirana" => "grocery",
        "hardware" => "hardware",
        "mobile" or "electronics" => "electronics",
        "pharmacy" or "services" or "cosmetics" or "jewellery" or "stationery" or "restaurant"
            => businessType,
        _ => "general"
    };

    /// A stored value with this build's defaults filled in under it. A
    /// top-level key the build does not know is dropped instead of
    /// crashing on it. <paramref name="stored"/> is null when nothing was
    /// stored: then the defaults stand in full.
    public static ItemSettings WithDefaults(JsonNode? stored)
    {
        // A stored value that is not a JSON object is treated like nothing stored, so every
        // setting comes from Default.
        var d = stored as JsonObject ?? new JsonObject();
        var def = Default;
        // A copy, so writing stored fields never changes Default's shared dictionary.
        var f = new Dictionary<string, ItemFieldSetting>(def.Fields);
        if (d["fields"] is JsonObject ff)
            foreach (var (key, node) in ff)
                if (node is JsonObject o)
                {
                    // A stored field key this build does not list starts from an off, unlabeled,
                    // non-printing setting, so only the parts it stores take effect.
                    var cur = def.Fields.TryGetValue(key, out var c) ? c : Field(false);
                    // Each property of a stored field overrides on its own; an absent or null one
                    // keeps the default, so a stored {"label": "Pack"} leaves on, required and
                    // print as shipped.
                    var print = (bool?)o["print"] ?? cur.Print;
                    f[key] = new ItemFieldSetting(
                        (bool?)o["on"] ?? cur.On,
                        (string?)o["label"] ?? cur.Label,
                        (bool?)o["required"] ?? cur.Required,
                        print);
                }
        // The stored trade picks the band and batches defaults below.
        var trade = (string?)d["trade"] ?? def.Trade;
        // An explicit "gstPriceBand" key wins even when it holds null, which clears the band; only
        // a missing key falls back to the stored trade's preset band. Presets[trade] throws
        // KeyNotFoundException for a stored trade with no preset.
        var gstPriceBand = d.ContainsKey("gstPriceBand") ? Band(d["gstPriceBand"]) : Presets[trade].GstPriceBand;
        // Batches also fall back to the stored trade's preset, not to General, so a stored
        // pharmacy or grocery trade without a "batches" key still gets batches on.
        var batches = (bool?)d["batches"] ?? (Presets[trade].Batches ?? false);
        return new ItemSettings(
            Trade: trade,
            Sells: (string?)d["sells"] ?? def.Sells,
            KeepStock: (bool?)d["keepStock"] ?? def.KeepStock,
            LowStock: (bool?)d["lowStock"] ?? def.LowStock,
            Rack: (bool?)d["rack"] ?? def.Rack,
            Packs: (bool?)d["packs"] ?? def.Packs,
            Variants: (bool?)d["variants"] ?? def.Variants,
            VariantAxes: d["variantAxes"] is JsonArray axes
                ? axes.Select(a => (string)a!).ToList()
                : def.VariantAxes,
            SaleFromMrp: (bool?)d["saleFromMrp"] ?? def.SaleFromMrp,
            PartyRate: (bool?)d["partyRate"] ?? def.PartyRate,
            ShowProfit: (bool?)d["showProfit"] ?? def.ShowProfit,
            IncludeTax: (bool?)d["includeTax"] ?? def.IncludeTax,
            Batches: batches,
            GstPriceBand: gstPriceBand,
            Fields: f,
            Custom: d["custom"] is JsonArray cs
                ? cs.Select(c => new CustomItemField((string?)c!["key"], (string?)c!["name"], (string?)c!["type"], (bool)c["print"]!)).ToList()
                : []);
    }

    // A trade's overrides; null keeps the shared default.
    private sealed record TradePreset(
        string? Sells = null,
        bool? KeepStock = null,
        bool? LowStock = null,
        bool? Rack = null,
        bool? Packs = null,
        bool? Variants = null,
        string[]? VariantAxes = null,
        bool? IncludeTax = null,
        bool? Batches = null,
        GstPriceBand? GstPriceBand = null,
        string[]? On = null,
        string[]? Off = null,
        string[]? Print = null);

    /// The shipped presets, one per trade.
    private static readonly Dictionary<string, TradePreset> Presets = new()
    {
        ["general"] = new TradePreset(),
        ["garments"] = new TradePreset(
            Variants: true,
            VariantAxes: ["Size", "Colour"],
            GstPriceBand: Gst.ClothingPriceBand,
            On: ["color"]),
        ["footwear"] = new TradePreset(
            Variants: true,
            VariantAxes: ["Size", "Colour"],
            GstPriceBand: Gst.ClothingPriceBand,
            On: ["color"]),
        ["grocery"] = new TradePreset(
            Packs: true, Batches: true,
            On: ["alias", "wholesale", "sku"],
            Off: ["size"]),
        ["electronics"] = new TradePreset(
            On: ["model", "warranty", "sku"],
            Off: ["size"],
            Print: ["model", "warranty"]),
        ["hardware"] = new TradePreset(
            Rack: true, Packs: true,
            On: ["sku", "wholesale"],
            Off: ["size"]),
        ["cosmetics"] = new TradePreset(
            On: ["expiry"],
            Print: ["expiry"]),
        ["stationery"] = new TradePreset(
            Packs: true,
            On: ["wholesale"]),
        ["pharmacy"] = new TradePreset(
            Rack: true, Packs: true, Batches: true,
            On: ["expiry", "mfg"],
            Off: ["size", "brand"],
            Print: ["expiry", "mfg"]),
        ["jewellery"] = new TradePreset(
            IncludeTax: false,
            On: ["sku", "description"],
            Off: ["mrp", "size"],
            Print: ["sku"]),
        ["restaurant"] = new TradePreset(
            KeepStock: false, LowStock: false,
            On: ["alias"],
            Off: ["mrp", "barcode", "size", "brand"]),
        ["services"] = new TradePreset(
            Sells: "services",
            KeepStock: false, LowStock: false,
            On: ["description"],
            Off: ["mrp", "barcode", "brand", "size", "purchase"])
    };

    /// Nothing stored yet: the General preset in full.
    public static ItemSettings Default { get; } = Preset("general");

    /// <summary>
    /// A JSON null band yields null, i.e. no price band.
    /// </summary>
    private static GstPriceBand? Band(JsonNode? n) => n == null ? null
        : new GstPriceBand(Js.Whole(n["limitPaise"]), Js.Whole(n["aboveRateBp"]));

    /// Whether the setting that owns a field lets it show at all.
    private static bool GateOpen(ItemSettings s, string? gate) => gate switch
    {
        "both" => s.Sells == "both",
        "packs" => s.Packs,
        "keepStock" => s.KeepStock,
        "lowStock" => s.KeepStock && s.LowStock,
        "rack" => s.KeepStock && s.Rack,
        _ => true
    };

    /// One field, resolved for display: the owner's label or the default,
    /// and whether it shows, is required and prints. A key with no stored
    /// setting reads as off.
    public static ItemFieldView View(ItemSettings s, string key)
    {
        // First throws for a key not in Fields, so callers must pass one of the listed keys.
        var entry = Fields.First(f => f.Key == key);
        var row = s.Fields.TryGetValue(key, out var r) ? r : Field(false);
        // A gate that is closed hides even a Fixed field; with no gate, Fixed fields always show
        // and others follow the owner's On.
        var show = GateOpen(s, entry.Gate) && (entry.Fixed || row.On);
        return new ItemFieldView(
            Key: key,
            On: show,
            Always: entry.Fixed,
            Label: row.Label.Length > 0 ? row.Label : entry.Label,
            DefaultLabel: entry.Label,
            Custom: row.Label != "",
            Required: show && (entry.Fixed || row.Required),
            Print: show && entry.Catalogue && row.Print);
    }

    /// The item's printable detail fields as one line of at most 300
    /// characters; null when nothing prints. <paramref name="brand"/> and
    /// <paramref name="alias"/> print only while their fields are on.
    public static string? DetailsLine(
        ItemSettings s, string? brand, string? alias, string? sku, ProductDetails? details)
    {
        // A null details record acts as all details empty, so only sku, brand and alias can print.
        var d = details ?? new ProductDetails(null, null, null, null, null, null);
        var by = new Dictionary<string, string?>
        {
            ["sku"] = sku,
            ["brand"] = brand,
            ["alias"] = alias,
            ["model"] = d.Model,
            ["expiry"] = d.Expiry,
            ["mfg"] = d.Mfg,
            ["warranty"] = d.WarrantyMonths is {} w and not 0
                ? $"{w} {(w == 1 ? "month" : "months")}" : null,
            ["description"] = d.Description
        };
        var parts = new List<string>();
        // Walking Fields, not the dictionary, keeps the printed order the same as the form's
        // order.
        foreach (var (key, name, _, _, _) in Fields)
        {
            // Empty values are skipped before View is asked, so a field that is on but blank adds
            // no "Label: " fragment.
            if (!by.TryGetValue(key, out var v) || string.IsNullOrEmpty(v)) continue;
            var column = View(s, key);
            if (!column.Print) continue;
            // The description prints bare, without its label, unlike every other field.
            parts.Add(key == "description" ? v : $"{column.Label}: {v}");
        }
        foreach (var f in s.Custom)
        {
            // Custom fields print whenever their own Print flag is set; they have no on switch or
            // gate.
            if (!f.Print) continue;
            var v = d.Custom?.GetValueOrDefault(f.Key);
            if (v != null && v.Length > 0) parts.Add($"{f.Name}: {v}");
        }
        // Null rather than an empty string when nothing prints.
        if (parts.Count == 0) return null;
        var line = string.Join(" · ", parts);
        // The cut is by UTF-16 length, so it can end mid-word or mid-label; e.g. a 340-character
        // line keeps its first 300 characters.
        return line.Length <= 300 ? line : line[..300];
    }
}
