using System.Text.Json.Nodes;
using Pelvolio.Desktop.Api;
using Pelvolio.Desktop.Rules;

namespace Pelvolio.Desktop.Offline;

/// <summary>
/// The shop's core: the copy it reads, who the user is in it, and the errors every handler throws
/// in the server's shape.
/// </summary>
public sealed partial class LocalShop
{
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<string> _newId;
    private Loaded? _loaded;

    /// <summary>The clock and the id maker can be given, so a test can fix the day and the ids.</summary>
    public LocalShop(ShopCopy copy, Func<DateTimeOffset>? now = null, Func<string>? newId = null)
    {
        Copy = copy;
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _newId = newId ?? (() => Guid.NewGuid().ToString());
    }

    public ShopCopy Copy { get; }
    private ShopDb Db => Copy.Db;
    public bool Ready => Copy.Ready;

    /// <summary>GET businesses/{id} without internet: the detail kept at the last pull.</summary>
    public JsonObject Detail() => (JsonObject)Need().Detail.DeepClone();

    /// <summary>The pulled shop, read again only after a write to the copy.</summary>
    private Loaded Need()
    {
        var writes = Db.Writes;
        if (_loaded is { } l && l.Writes == writes) return l;
        return _loaded = Db.Read(t =>
        {
            var detail = t.Kv("detail") as JsonObject
                ?? throw new ApiException(503, "NETWORK", "This computer has no copy of the shop yet. Connect to the internet once.", "इस कंप्यूटर पर दुकान की कॉपी अभी नहीं है। एक बार इंटरनेट से जोड़ें।");
            var products = t.Rows("SELECT doc FROM products ORDER BY id", r => JsonNode.Parse(r.GetString(0))!.AsObject());
            var byVariant = new Dictionary<string, (JsonObject Product, JsonObject Variant)>();
            foreach (var p in products)
                foreach (var v in p["variants"]?.AsArray() ?? [])
                    byVariant[(string)v!["id"]!] = (p, v.AsObject());
            return new Loaded(writes, detail, t.Kv("shops") as JsonObject ?? [], t.Kv("offers") as JsonArray ?? [], products, byVariant);
        });
    }

    private bool Can(string permission) =>
        Need().Detail["me"]?["permissions"]?.AsArray().Any(p => (string?)p == permission) == true;

    private void Require(string permission)
    {
        if (!Can(permission))
            throw new ApiException(403, "FORBIDDEN", "You don't have permission for this.", "आपको इसकी अनुमति नहीं है।");
    }

    /// <summary>The branches the user may see; null when they may see all.</summary>
    private HashSet<string>? Scope()
    {
        var me = Need().Detail["me"];
        return (bool?)me?["allBranches"] == true ? null
            : me?["branchIds"]?.AsArray().Select(b => (string)b!).ToHashSet() ?? [];
    }

    /// <summary>422 with the first message per field, the first of all as the sentence.</summary>
    private static ApiException Invalid(params (string Field, string Message)[] fields) =>
        new(422, "VALIDATION_FAILED", fields[0].Message, fields[0].Message,
            fields.DistinctBy(f => f.Field).ToDictionary(f => f.Field, f => f.Message));

    private static ApiException NotFound() =>
        new(404, "NOT_FOUND", "Not found.", "नहीं मिला।");

    /// <summary>Each party's balance: the pulled one plus every khata change made here since.</summary>
    private Dictionary<string, long> Balances() => Db.Read(t =>
    {
        var output = t.Rows("SELECT id, json_extract(doc, '$.balancePaise') FROM parties",
            r => (Id: r.GetString(0), Paise: r.IsDBNull(1) ? 0 : r.GetInt64(1))).ToDictionary(x => x.Id, x => x.Paise);
        foreach (var (party, amount) in t.Rows("SELECT a, amount FROM deltas WHERE kind = 'balance' ORDER BY seq",
                     r => (r.GetString(0), r.GetInt64(1))))
            output[party] = output.GetValueOrDefault(party) + amount;
        return output;
    });

    private Dictionary<string, long> StockMilli(ICollection<string>? branchIds, ICollection<string>? variantIds) =>
        Db.Read(t => StockBalances(t, branchIds, variantIds));

    /// <summary>The shop block a bill prints for this branch, detached from the copy.</summary>
    private JsonObject? ShopOf(string branchId) => Need().Shops[branchId]?.DeepClone() as JsonObject;

    private static string Label(JsonObject product, JsonObject variant) =>
        (string?)variant["label"] is { Length: > 0 } v ? $"{(string)product["name"]!} · {v}" : (string)product["name"]!;

    /// <summary>GET products/:id as the copy has it.</summary>
    public JsonObject Product(string id) => new()
    {
        ["product"] = WithStock(Need().Products.FirstOrDefault(p => (string?)p["id"] == id) ?? throw NotFound()),
    };

    /// <summary>The product with each variant's stock on hand in the user's branches.</summary>
    private JsonObject WithStock(JsonObject product)
    {
        var doc = (JsonObject)product.DeepClone();
        var variants = doc["variants"]?.AsArray() ?? [];
        var qty = StockMilli(Scope(), variants.Select(v => (string)v!["id"]!).ToList());
        foreach (var v in variants) v!["stockQty"] = Qty.FromMilli(qty.GetValueOrDefault((string)v["id"]!));
        return doc;
    }
}
