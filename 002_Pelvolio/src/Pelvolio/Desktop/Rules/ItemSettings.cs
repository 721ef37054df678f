namespace Pelvolio.Desktop.Rules;

using System.Collections.Generic;

/// <summary>Item settings: trade, stock, pricing and tax options, and the item fields.</summary>
public sealed record ItemSettings(string Trade, string Sells, bool KeepStock, bool LowStock, bool Rack, bool Packs, bool Variants, IReadOnlyList<string> VariantAxes, bool SaleFromMrp, bool PartyRate, bool ShowProfit, bool IncludeTax, bool Batches, GstPriceBand GstPriceBand, IReadOnlyDictionary<string, ItemFieldSetting> Fields, IReadOnlyList<CustomItemField> Custom);

/// <summary>An item field, displayed: whether it's on (<see cref="On"/>, <see cref="Always"/>), what it's called (<see cref="Label"/>, <see cref="DefaultLabel"/>), and whether it is custom, required or printed.</summary>
public sealed record ItemFieldView(string Key, bool On, bool Always, string Label, string DefaultLabel, bool Custom, bool Required, bool Print);

/// <summary>A product's details.</summary>
public sealed record ProductDetails(string? Model = null, string? Description = null, string? Expiry = null, string? Mfg = null, long? WarrantyMonths = null, IReadOnlyDictionary<string, string>? Custom = null);
