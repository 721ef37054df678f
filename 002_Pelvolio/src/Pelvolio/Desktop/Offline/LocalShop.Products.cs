/*
 * Creates and edits products offline against the locally held shop snapshot, and builds
 * per-variant stock rows from it. Create and update first give every variant an id, validate the
 * body with the product schemas and build the stored product document. Each then writes inside a
 * single Db.Write call and returns the product through Product(id). Update writes the document and
 * an outbox entry in that call, while create hands its storage to SaveProduct. StockRows joins
 * active, stock-tracked variants with quantities from StockMilli and grades each as out, low or
 * ok.
 */
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Rules;

namespace Pelvolio.Desktop.Offline;

public sealed partial class LocalShop
{
    public JsonObject CreateProductOffline(JsonObject body)
    {
        Require("product.manage");
        var cur = Need();
        var raw = (JsonObject)body.DeepClone();
        // The id comes from the body when one is given, otherwise a new one is generated. A
        // retried create that carries the same id therefore reaches the early return below instead
        // of adding a second product.
        raw["id"] = body["id"]?.DeepClone() ?? (JsonNode)_newId();
        // A missing or non-array "variants" becomes an empty array, and each entry passes through
        // VariantWithId before the schema parse.
        raw["variants"] = new JsonArray((body["variants"] as JsonArray ?? new JsonArray()).Select(VariantWithId).ToArray());
        var input = ProductSchemas.Create.Parse(raw).AsObject();
        var id = (string)input["id"]!;

        // An existing product with this id is returned as it stands, without comparing it to the
        // new body.
        if (cur.Products.Any(x => (string?)x["id"] == id)) return Product(id);

        var variants = input["variants"]!.AsArray().Select(v => v).ToList();
        // Every new variant is checked against every variant of every product in the snapshot.
        // Barcodes must match exactly, while SKUs match case-insensitively, so "ab-1" clashes with
        // "AB-1". An empty barcode or SKU is never checked. All clashes are gathered and thrown
        // together, keyed by paths such as "variants.2.sku".
        var clash = new List<(string, string)>();
        for (var i = 0; i < variants.Count; i++)
        {
            foreach (var p in cur.Products)
            foreach (var v in p["variants"]!.AsArray())
            {
                var barcode = (string?)variants[i]!["barcode"];
                var sku = (string?)variants[i]!["sku"];
                if (!string.IsNullOrEmpty(barcode) && (string?)v!["barcode"] == barcode)
                    clash.Add(($"variants.{i}.barcode", $"Barcode already used by \"{(string?)p["name"]}\""));
                if (!string.IsNullOrEmpty(sku) && ((string?)v!["sku"])?.ToLowerInvariant() == sku.ToLowerInvariant())
                    clash.Add(($"variants.{i}.sku", $"SKU already used by \"{(string?)p["name"]}\""));
            }
        }
        if (clash.Count > 0) throw Invalid(clash.ToArray());

        // Each opening quantity keeps its array index, which names the variant it belongs to. Only
        // values that parse above zero remain, so ["0", "", "5"] leaves ("5", 2). Parsing uses the
        // invariant culture, so "2.5" needs a dot.
        var opening = (input["openingQty"] as JsonArray ?? new JsonArray())
            .Select((q, i) => (qty: (string?)q, i))
            .Where(x => !string.IsNullOrEmpty(x.qty) && double.Parse(x.qty!, System.Globalization.CultureInfo.InvariantCulture) > 0)
            .ToList();
        var me = cur.Detail["me"]!;
        // Any positive opening stock needs the stock.adjust permission, and one error is raised
        // for each index that has such stock.
        if (opening.Count > 0 && !Can("stock.adjust"))
            throw Invalid(opening.Select(x => ($"openingQty.{x.i}", "Only owner or manager can enter stock")).ToArray());

        // The opening-stock branch is chosen from active branches the user can reach: all of them
        // when allBranches is set, otherwise those listed in branchIds. The default branch is
        // preferred, then the first one, and the result is null when none qualify.
        var all = (bool?)me["allBranches"] ?? false;
        var mine = me["branchIds"]?.AsArray().Select(b => (string)b!).ToHashSet() ?? new HashSet<string>();
        var active = cur.Detail["branches"]!.AsArray().Select(b => b).Where(b =>
            ((bool?)b!["active"] ?? false) && (all || mine.Contains((string)b["id"]!))).ToList();
        var branch = active.FirstOrDefault(b => (bool?)b!["isDefault"] == true) ?? active.FirstOrDefault();
        // An unknown or unkept category id still produces a category object, with an empty name.
        var cid = (string?)input["categoryId"];
        var category = cid is null ? null
            : KeptCategories()?.FirstOrDefault(x => (string?)x!["id"] == cid) as JsonNode;
        var business = cur.Detail["business"]!;
        // gstPriceBand takes the input value whenever the key is present, even when that value is
        // null. Otherwise it falls back to the business settings default.
        var settings = Settings.WithDefaults(business["settings"], (string?)business["businessType"]);
        // Without cost visibility the purchase price is stored as null on every variant.
        var showCost = Can("product.cost.view");
        var now = Iso(_now());
        JsonNode? Take(string key) => input[key]?.DeepClone();
        var product = new JsonObject
        {
            ["id"] = id,
            ["name"] = Take("name"),
            ["alias"] = Take("alias"),
            ["category"] = !string.IsNullOrEmpty((string?)input["categoryId"])
                ? new JsonObject { ["id"] = (string)input["categoryId"]!, ["name"] = (string?)category?["name"] ?? "" }
                : null,
            ["brand"] = Take("brand"),
            ["itemType"] = Take("itemType"),
            ["hsnCode"] = Take("hsnCode"),
            ["gstRateBp"] = Take("gstRateBp"),
            ["cessRateBp"] = Take("cessRateBp"),
            ["gstPriceBand"] = input.ContainsKey("gstPriceBand") ? Take("gstPriceBand") : settings["items"]?["gstPriceBand"]?.DeepClone(),
            ["priceIncludesTax"] = Take("priceIncludesTax"),
            ["baseUnit"] = Take("baseUnit"),
            ["altUnit"] = Take("altUnit"),
            ["altUnitFactor"] = Take("altUnitFactor"),
            ["hasVariants"] = Take("hasVariants"),
            ["trackStock"] = Take("trackStock"),
            ["lowStockQty"] = Take("lowStockQty"),
            ["rack"] = Take("rack"),
            ["variantAxes"] = Take("variantAxes"),
            ["details"] = Take("details"),
            ["imageUrl"] = null,
            ["active"] = true,
            ["createdAt"] = now,
            ["updatedAt"] = now,
            ["variants"] = new JsonArray(variants.Select((v, i) => (JsonNode)new JsonObject
            {
                ["id"] = v!["id"]!.DeepClone(),
                ["position"] = i,
                ["sku"] = v["sku"]?.DeepClone(),
                ["barcode"] = v["barcode"]?.DeepClone(),
                ["attributes"] = v["attributes"]?.DeepClone(),
                ["label"] = string.Join(" / ", new[] { (string?)v["attributes"]?["size"], (string?)v["attributes"]?["color"] }
                    .Where(x => !string.IsNullOrEmpty(x))),
                ["mrpPaise"] = v["mrpPaise"]?.DeepClone(),
                ["salePricePaise"] = v["salePricePaise"]?.DeepClone(),
                ["wholesalePricePaise"] = v["wholesalePricePaise"]?.DeepClone(),
                ["wholesaleMinQty"] = v["wholesaleMinQty"]?.DeepClone(),
                ["purchasePricePaise"] = showCost ? v["purchasePricePaise"]?.DeepClone() : null,
                ["active"] = v["active"]?.DeepClone(),
            }).ToArray()),
            ["pending"] = true,
        };
        Db.Write(t => SaveProduct(t, id, product, input, branch, opening.Select(x => (x.qty!, x.i)).ToList(), variants!, raw));
        // Each returned stock entry maps an opening-quantity index back to its variant id, with
        // the quantity as a number.
        return new JsonObject
        {
            ["product"] = WithStock(product),
            ["stock"] = new JsonArray(opening.Select(x => (JsonNode)new JsonObject
            {
                ["variantId"] = variants[x.i]!["id"]!.DeepClone(),
                ["qty"] = double.Parse(x.qty!, System.Globalization.CultureInfo.InvariantCulture),
            }).ToArray()),
        };
    }

    /// <summary>
    /// Builds a variant for update. When cost is hidden, purchasePricePaise is left out entirely
    /// rather than set to null. When cost is shown and the patch gives no price, the stored
    /// variant's price is kept. A missing active flag defaults to true.
    /// </summary>
    private static JsonObject VariantDoc(JsonNode v, int i, bool showCost, JsonNode? old)
    {
        var attributes = v["attributes"];
        var label = string.Join(" / ", new[] { (string?)attributes?["size"], (string?)attributes?["color"] }
            .Where(x => !string.IsNullOrEmpty(x)));
        var doc = new JsonObject
        {
            ["id"] = v["id"]?.DeepClone(),
            ["position"] = i,
            ["sku"] = v["sku"]?.DeepClone(),
            ["barcode"] = v["barcode"]?.DeepClone(),
            ["attributes"] = attributes?.DeepClone(),
            ["label"] = label,
            ["mrpPaise"] = v["mrpPaise"]?.DeepClone(),
            ["salePricePaise"] = v["salePricePaise"]?.DeepClone(),
            ["wholesalePricePaise"] = v["wholesalePricePaise"]?.DeepClone(),
            ["wholesaleMinQty"] = v["wholesaleMinQty"]?.DeepClone(),
        };
        if (showCost)
            doc["purchasePricePaise"] = v["purchasePricePaise"]?.DeepClone() ?? old?["purchasePricePaise"]?.DeepClone();
        doc["active"] = v["active"]?.DeepClone() ?? (JsonNode)true;
        return doc;
    }

    public JsonObject UpdateProductOffline(string id, JsonObject body)
    {
        Require("product.manage");
        var p = Need().Products.FirstOrDefault(x => (string?)x["id"] == id) ?? throw NotFound();
        var raw = (JsonObject)body.DeepClone();
        // Variants are rewritten only when the patch carries an array. A non-object entry becomes
        // an empty object, and an entry without an id gets a new id, so it counts as a new
        // variant.
        if (body["variants"] is JsonArray vs)
            raw["variants"] = new JsonArray(vs.Select(v =>
            {
                var n = v is JsonObject o ? (JsonObject)o.DeepClone() : new JsonObject();
                n["id"] = v?["id"]?.DeepClone() ?? (JsonNode)_newId();
                return (JsonNode)n;
            }).ToArray());
        var patch = ProductSchemas.Update.Parse(raw).AsObject();
        var showCost = Can("product.cost.view");
        var next = (JsonObject)p.DeepClone();
        // The merge is shallow: every patched key except variants replaces the stored value, and a
        // null in the patch writes null.
        foreach (var (k, v) in patch) if (k != "variants") next[k] = v?.DeepClone();
        next["updatedAt"] = Iso(_now());
        // categoryId is turned into a category object with the kept name, or null when empty. The
        // raw categoryId key copied in by the merge is then removed.
        if (patch.ContainsKey("categoryId"))
        {
            var cid = (string?)patch["categoryId"];
            var category = cid is null ? null
                : KeptCategories()?.FirstOrDefault(x => (string?)x!["id"] == cid) as JsonNode;
            next["category"] = !string.IsNullOrEmpty(cid)
                ? new JsonObject { ["id"] = cid, ["name"] = (string?)category?["name"] ?? "" }
                : null;
            next.Remove("categoryId");
        }
        // Patched variants take positions in their new order. Stored variants missing from the
        // patch are kept but deactivated and appended after them. Stored [a,b,c] patched with
        // [c,d] gives c at 0, d at 1, then a and b inactive.
        if (patch["variants"] is JsonArray variants)
        {
            var old = p["variants"]!.AsArray().ToDictionary(v => (string)v!["id"]!, v => v);
            // A variant new to the product finds no stored entry, so its old value is null.
            var kept = variants.Select((v, i) => (JsonNode)VariantDoc(v!, i, showCost, old.GetValueOrDefault((string)v!["id"]!))).ToList();
            var gone = p["variants"]!.AsArray().Where(v => !variants.Any(x => (string?)x!["id"] == (string?)v!["id"]))
                .Select(v =>
                {
                    var s = (JsonObject)v!.DeepClone();
                    s["active"] = false;
                    return (JsonNode)s;
                }).ToList();
            next["variants"] = new JsonArray(kept.Concat(gone).ToArray());
        }
        var work = _newId();
        // The document update and its outbox entry share one write. The outbox entry holds the raw
        // body, with its filled-in ids, as a pending PATCH to the product path, labelled with the
        // product name.
        Db.Write(t =>
        {
            t.Exec("UPDATE products SET doc = $2 WHERE id = $1", id, next);
            t.Exec("INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)\nVALUES ($1, 'edit', 'PATCH', $2, $3, $4, $5, 'pending', NULL, $6)",
                work, $"/businesses/{Copy.BusinessId}/products/{id}", raw, _newId(), (string?)next["name"] ?? "", Iso(_now()));
        });
        return Product(id);
    }

    private List<(JsonObject Row, string Label, string Severity, long? ValuePaise)> StockRows(string? branchId)
    {
        var cur = Need();
        // A given branch narrows the query to that branch, otherwise the Scope() set is used.
        var branches = branchId is not null ? new HashSet<string> { branchId } : Scope();
        var showCost = Can("product.cost.view");
        // Only active products that track stock, and only their active variants, are counted.
        // Variants are walked in stored position order.
        var products = cur.Products.Where(p => (bool?)p["active"] == true && (bool?)p["trackStock"] == true).ToList();
        var variants = products.SelectMany(p => p["variants"]!.AsArray()).Where(v => (bool?)v!["active"] == true)
            .Select(v => (string)v!["id"]!).ToList();
        var qty = StockMilli(branches, variants);
        var rows = new List<(JsonObject Row, string Label, string Severity, long? ValuePaise)>();
        foreach (var p in products)
        foreach (var v in p["variants"]!.AsArray().Select(v => v).OrderBy(v => Js.Whole(v!["position"])))
        {
            if ((bool?)v!["active"] != true) continue;
            // Quantities are in thousandths, and a variant with no stock entry counts as 0.
            var q = qty.GetValueOrDefault((string)v["id"]!);
            var low = (string?)p["lowStockQty"] is { } l ? Qty.ToMilli(l) : (long?)null;
            // Zero or negative stock is "out". Stock at or below the product's lowStockQty, on the
            // same scale, is "low". Without a threshold the status is only out or ok.
            var status = q <= 0 ? "out" : low is long lo && q <= lo ? "low" : "ok";
            var name = (string)p["name"]!;
            var vl = (string?)v["label"];
            // A variant label is appended to the product name, as in "Shirt · M / Red".
            var label = vl is { Length: > 0 } ? name + " · " + vl : name;
            var row = new JsonObject
            {
                ["variantId"] = v["id"]?.DeepClone(),
                ["productId"] = p["id"]?.DeepClone(),
                ["label"] = label,
            };
            // alias is copied only when the product document has that key.
            if (p.ContainsKey("alias"))
                row["alias"] = p["alias"]?.DeepClone();
            row["unit"] = p["baseUnit"]?.DeepClone();
            row["qty"] = Qty.FromMilli(q);
            row["lowStockQty"] = p["lowStockQty"]?.DeepClone();
            row["status"] = status;
            row["barcode"] = v["barcode"]?.DeepClone();
            row["sku"] = v["sku"]?.DeepClone();
            row["salePricePaise"] = v["salePricePaise"]?.DeepClone();
            row["mrpPaise"] = v["mrpPaise"]?.DeepClone();
            row["gstRateBp"] = p["gstRateBp"]?.DeepClone();
            long? value = null;
            if (showCost)
            {
                var cost = Js.WholeOrNull(v["purchasePricePaise"]);
                // Value is cost times whole units, with negative stock treated as zero. A cost of
                // 2000 paise at 1500 thousandths gives 2000 × 1500 / 1000 = 3000 paise. With no
                // cost, the value is null.
                value = cost is { } c ? Js.Round(c * (double)Math.Max(0, q) / 1000d) : null;
                row["purchasePricePaise"] = cost;
                row["valuePaise"] = value;
            }
            // The label, status and value travel beside the row so callers can use them without
            // reading the JSON.
            rows.Add((row, name, status, value));
        }
        return rows;
    }
}
