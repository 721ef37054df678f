// A plain stand-in for the pharmacy server, so the program's own code can run where the real one can't be
// reached. It serves only what the program's start, sign-in, session, sync and outbox send, under the same /api/v1/
// paths and in the server's error shape. Its state is in memory and goes when it stops. It runs on the
// framework's own web server, bound to this machine by --urls:
//   dotnet run --project stubs/ZenroZo.ServerStandIn -- --urls http://127.0.0.1:5080
// The sign-in code is printed on this console. No billing is rebuilt: the plan is always unpaid and paying
// is refused. Every other route answers 503, which the program reads as the server being out of reach.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Api;
using Pelvolio.Desktop.Offline;
using Pelvolio.Desktop.Rules;

var builder = WebApplication.CreateBuilder(args);
// Only the start and the sign-in codes on the console, not a line per request.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var gate = new object();
var codes = new Dictionary<string, string>();   // phone → the code sent to it
var users = new Dictionary<string, User>();     // phone → user
var logins = new Dictionary<string, User>();    // access token → user
var renewals = new Dictionary<string, User>();  // refresh token → user
var shops = new Dictionary<string, Shop>();
var singular = new Dictionary<string, string>
{
    ["parties"] = "party", ["products"] = "product", ["offers"] = "offer",
    ["payments"] = "payment", ["purchases"] = "purchase", ["expenses"] = "expense", ["categories"] = "category",
};

// Every served route: the body read, the login and the business checked, then one answer under the lock.
void On(string method, string route, Func<Call, IResult> answer, bool open = false) =>
    app.MapMethods("/api/v1/" + route, [method], async (HttpContext c) =>
    {
        var text = await new StreamReader(c.Request.Body).ReadToEndAsync();
        var body = text.Length > 0 ? JsonNode.Parse(text) as JsonObject : null;
        lock (gate)
        {
            var auth = (string?)c.Request.Headers.Authorization;
            var token = auth?.StartsWith("Bearer ", StringComparison.Ordinal) == true ? auth[7..] : "";
            var user = logins.GetValueOrDefault(token);
            if (!open && user is null) return Error(401, "UNAUTHENTICATED", "Please sign in again.");
            Shop? shop = null;
            if (c.Request.RouteValues["b"] is string b && !(shops.TryGetValue(b, out shop) && shop.Owner == user))
                return Error(404, "NOT_FOUND", "No such business.");
            return answer(new Call(c.Request, body ?? [], token, user!, shop!));
        }
    });

IResult SignIn(User user, bool isNew)
{
    var access = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    logins[access] = user;
    renewals[refresh] = user;
    return Results.Json(new JsonObject
    {
        ["accessToken"] = access, ["refreshToken"] = refresh, ["isNewUser"] = isNew, ["user"] = user.Json(),
    });
}

JsonObject Detail(Shop s) => new()
{
    ["business"] = s.Business.DeepClone(),
    ["me"] = new JsonObject
    {
        ["role"] = "owner",
        ["permissions"] = new JsonArray([.. Permissions.Of("owner").Select(p => (JsonNode?)p)]),
        ["allBranches"] = true,
        ["branchIds"] = new JsonArray((JsonNode)s.BranchId),
    },
    ["branches"] = new JsonArray(new JsonObject { ["id"] = s.BranchId, ["name"] = "Main", ["active"] = true, ["isDefault"] = true }),
    ["plan"] = Plan(),
};

// What a bill prints for the shop, per branch.
JsonObject ShopBlock(Shop s)
{
    string? Field(string key) => (string?)s.Business[key];
    return new()
    {
        ["name"] = Field("name"), ["legalName"] = Field("legalName"), ["phone"] = Field("phone"), ["gstin"] = Field("gstin"),
        ["stateCode"] = Field("stateCode"),
        ["address"] = string.Join(", ", new[] { Field("addressLine1"), Field("city"), Field("pincode") }.Where(x => !string.IsNullOrEmpty(x))),
    };
}

// A series per document type the program numbers by itself, for each device, branch and financial year;
// the device's code in the prefix keeps two computers' numbers apart.
JsonArray SeriesOf(Shop s, JsonObject device)
{
    var ist = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(5.5));
    var year = ist.Month >= 4 ? ist.Year : ist.Year - 1;
    var fy = $"{year}-{(year + 1) % 100:00}";
    var id = (string)device["id"]!;
    var branchId = (string)device["branchId"]!;
    var mine = new JsonArray();
    foreach (var (docType, prefix) in new[] { ("sales_invoice", "INV"), ("bill_of_supply", "BOS"), ("credit_note", "CN") })
    {
        var held = s.Series.FirstOrDefault(x => x.Device == id && (string?)x.Series["branchId"] == branchId
            && (string?)x.Series["financialYear"] == fy && (string?)x.Series["docType"] == docType).Series;
        if (held is null)
        {
            held = new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["branchId"] = branchId, ["docType"] = docType,
                ["financialYear"] = fy, ["prefix"] = $"{prefix}{device["code"]}-", ["nextNumber"] = 1,
            };
            s.Series.Add((id, held));
        }
        mine.Add(held.DeepClone());
    }
    return mine;
}

// A replay carries the number its device gave; the number stands and the series moves past it.
JsonObject? Numbered(Call c, string seqKey)
{
    var series = c.Shop.Series.FirstOrDefault(x =>
        x.Device == (string?)c.Body["deviceId"] && (string?)x.Series["id"] == (string?)c.Body["seriesId"]).Series;
    if (series is null || (int?)c.Body[seqKey] is not { } seq) return null;
    series["nextNumber"] = Math.Max((int)series["nextNumber"]!, seq + 1);
    return series;
}

On("GET", "meta/states", _ => Results.Json(new JsonObject
{
    ["states"] = new JsonArray([.. India.States.Select(s => (JsonNode?)new JsonObject { ["code"] = s.Code, ["name"] = s.Name })]),
}), open: true);

On("POST", "auth/otp/request", c =>
{
    if ((string?)c.Body["phone"] is not { Length: > 0 } phone)
        return Error(422, "VALIDATION", "Enter your mobile number.", new() { ["phone"] = "Enter your mobile number." });
    codes[phone] = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    Console.WriteLine($"Sign-in code for {phone}: {codes[phone]}");
    return Results.Json(new JsonObject { ["resendAfterSeconds"] = 30 });
}, open: true);

On("POST", "auth/otp/verify", c =>
{
    var phone = (string?)c.Body["phone"] ?? "";
    if (!codes.TryGetValue(phone, out var code) || code != (string?)c.Body["code"])
        return Error(422, "OTP_INVALID", "That code is not right.", new() { ["code"] = "That code is not right." });
    codes.Remove(phone);
    var isNew = !users.ContainsKey(phone);
    return SignIn(isNew ? users[phone] = new User(phone) : users[phone], isNew);
}, open: true);

// No passwords are held here: staff passwords are set on the server's staff pages, which are not served.
On("POST", "auth/password/login", _ => Error(401, "INVALID_CREDENTIALS", "Wrong mobile number or password."), open: true);

On("POST", "auth/refresh", c => renewals.Remove((string?)c.Body["refreshToken"] ?? "", out var user)
    ? SignIn(user, false)
    : Error(401, "UNAUTHENTICATED", "Please sign in again."), open: true);

On("POST", "auth/logout", c =>
{
    logins.Remove(c.Token);
    return Results.Json(new JsonObject());
});

On("GET", "me", c => Results.Json(new JsonObject
{
    ["user"] = c.User.Json(),
    ["memberships"] = new JsonArray([.. shops.Values.Where(s => s.Owner == c.User).Select(s => (JsonNode?)new JsonObject
    {
        ["businessId"] = s.Id, ["businessType"] = "pharmacy", ["name"] = s.Business["name"]?.DeepClone(), ["role"] = "owner",
    })]),
}));

On("PATCH", "me", c =>
{
    if ((string?)c.Body["name"] is { } name) c.User.Name = name;
    if ((string?)c.Body["preferredLang"] is { } lang) c.User.Lang = lang;
    return Results.Json(new JsonObject { ["user"] = c.User.Json() });
});

On("POST", "businesses/pharmacy", c =>
{
    // The store form's own checks: a name of two letters or more, and a state.
    var fields = new JsonObject();
    if (((string?)c.Body["name"] ?? "").Trim().Length < 2) fields["name"] = "Enter the shop's name.";
    if (string.IsNullOrEmpty((string?)c.Body["stateCode"])) fields["stateCode"] = "Choose the state.";
    if (fields.Count > 0) return Error(422, "VALIDATION", "Check the shop's details.", fields);
    var business = (JsonObject)c.Body.DeepClone();
    business["id"] = Guid.NewGuid().ToString();
    business["businessType"] = "pharmacy";
    business["gstType"] ??= "unregistered";
    business["settings"] ??= new JsonObject();
    business["fyStartMonth"] = 4;
    business["timezone"] = "Asia/Kolkata";
    var shop = new Shop(c.User, business);
    shops[shop.Id] = shop;
    return Results.Json(new JsonObject { ["business"] = business.DeepClone() });
});

On("GET", "businesses/{b}", c => Results.Json(Detail(c.Shop)));

On("PATCH", "businesses/{b}", c =>
{
    var business = c.Shop.Business;
    foreach (var (key, value) in c.Body)
    {
        // Settings are merged key by key, as a settings page sends only what it shows.
        if (key == "settings" && value is JsonObject given && business["settings"] is JsonObject held)
            foreach (var (k, v) in given) held[k] = v?.DeepClone();
        else if (key is not ("id" or "businessType")) business[key] = value?.DeepClone();
    }
    return Results.Json(Detail(c.Shop));
});

On("GET", "businesses/{b}/plan", _ => Results.Json(new JsonObject
{
    ["plan"] = Plan(), ["plans"] = new JsonArray(), ["onlinePay"] = false, ["gstPercent"] = 0,
}));

On("POST", "businesses/{b}/plan/pay", _ => Error(403, "PAYMENT_UNAVAILABLE", "Plans can't be paid for on this server."));

On("POST", "businesses/{b}/sync/devices/{d}", c =>
{
    var branchId = (string?)c.Body["branchId"];
    if (branchId != c.Shop.BranchId)
        return Error(422, "VALIDATION", "Unknown branch.", new() { ["branchId"] = "Unknown branch." });
    // Registered again under the same id, the device keeps its code and so its series' prefix.
    if (!c.Shop.Devices.TryGetValue(c["d"], out var device))
        c.Shop.Devices[c["d"]] = device = new JsonObject { ["id"] = c["d"], ["code"] = c.Shop.Devices.Count + 1 };
    device["kind"] = (string?)c.Body["kind"] ?? "pc";
    device["name"] = (string?)c.Body["name"];
    device["branchId"] = branchId;
    return Results.Json(new JsonObject { ["device"] = device.DeepClone(), ["series"] = SeriesOf(c.Shop, device) });
});

On("GET", "businesses/{b}/sync/pull", c =>
{
    var s = c.Shop;
    if (!s.Devices.TryGetValue(c.Request.Query["deviceId"].ToString(), out var device))
        return Error(404, "NOT_FOUND", "This device is not registered.");
    JsonArray All(string kind) => new([.. s.List(kind).Values.Select(d => (JsonNode?)d.DeepClone())]);
    var pull = Detail(s);
    pull["shops"] = new JsonObject { [s.BranchId] = ShopBlock(s) };
    pull["offers"] = All("offers");
    pull["series"] = SeriesOf(s, device);
    pull["products"] = All("products");
    pull["stock"] = new JsonArray([.. s.Stock.Select(x => (JsonNode?)new JsonObject
    {
        ["branchId"] = x.Key.Branch, ["variantId"] = x.Key.Variant, ["qty"] = Qty.FromMilli(x.Value),
    })]);
    pull["parties"] = All("parties");
    pull["partyRates"] = new JsonArray([.. s.Rates.Select(x => (JsonNode?)new JsonObject
    {
        ["partyId"] = x.Key.Party, ["variantId"] = x.Key.Variant, ["ratePaise"] = x.Value,
    })]);
    // Every pull is whole: nothing here keeps a log of changes to send only a part from.
    pull["full"] = true;
    pull["invoices"] = All("invoices");
    pull["serverTime"] = DateTimeOffset.UtcNow.ToString("o");
    return Results.Json(pull);
});

On("GET", "businesses/{b}/sync/devices", c => Results.Json(new JsonObject
{
    ["items"] = new JsonArray([.. c.Shop.Devices.Values.Select(d => (JsonNode?)d.DeepClone())]),
}));

On("POST", "businesses/{b}/sync/invoices/{id}", c =>
{
    var kept = c.Shop.List("invoices");
    if (kept.TryGetValue(c["id"], out var again)) return Results.Json(new JsonObject { ["invoice"] = again.DeepClone() });
    if (Numbered(c, "invoiceSeq") is not { } series)
        return Error(422, "VALIDATION", "Unknown series.", new() { ["seriesId"] = "Unknown series." });
    var bill = c.Body["invoice"]?.DeepClone() as JsonObject ?? [];
    bill["id"] = c["id"];
    bill["branchId"] = series["branchId"]!.DeepClone();
    bill["docType"] = (string?)series["docType"] == "sales_invoice" ? "tax_invoice" : "bill_of_supply";
    bill["invoiceNo"] = $"{series["prefix"]}{c.Body["invoiceSeq"]}";
    bill["invoiceDate"] = c.Body["invoiceDate"]?.DeepClone();
    bill["createdAt"] = c.Body["at"]?.DeepClone();
    bill["status"] = "final";
    // No pricing is rebuilt here: the total is the one the counter checked before saving.
    bill["totalPaise"] = bill["expectedTotalPaise"]?.DeepClone();
    bill["paidPaise"] = (bill["payments"] as JsonArray ?? []).Sum(p => (long?)p?["amountPaise"] ?? 0);
    bill["returns"] = new JsonArray();
    kept[c["id"]] = bill;
    return Results.Json(new JsonObject { ["invoice"] = bill.DeepClone() });
});

On("POST", "businesses/{b}/sync/returns/{id}", c =>
{
    var kept = c.Shop.List("returns");
    if (kept.TryGetValue(c["id"], out var again)) return Results.Json(new JsonObject { ["return"] = again.DeepClone() });
    if (Numbered(c, "returnSeq") is not { } series)
        return Error(422, "VALIDATION", "Unknown series.", new() { ["seriesId"] = "Unknown series." });
    var ret = c.Body["return"]?.DeepClone() as JsonObject ?? [];
    ret["id"] = c["id"];
    ret["returnNo"] = $"{series["prefix"]}{c.Body["returnSeq"]}";
    ret["returnDate"] = c.Body["returnDate"]?.DeepClone();
    ret["createdAt"] = c.Body["at"]?.DeepClone();
    kept[c["id"]] = ret;
    // The bill lists its returns, so the return comes back with the bill in the next pull.
    if (c.Shop.List("invoices").GetValueOrDefault((string?)ret["invoiceId"] ?? "") is { } bill && bill["returns"] is JsonArray returns)
        returns.Add(new JsonObject { ["id"] = c["id"], ["returnNo"] = ret["returnNo"]!.DeepClone(), ["returnDate"] = ret["returnDate"]?.DeepClone() });
    return Results.Json(new JsonObject { ["return"] = ret.DeepClone() });
});

On("POST", "businesses/{b}/sales/invoices/{id}/cancel", c =>
{
    if (c.Shop.List("invoices").GetValueOrDefault(c["id"]) is not { } bill) return Error(404, "NOT_FOUND", "No such bill.");
    bill["status"] = "cancelled";
    bill["cancelledAt"] = DateTimeOffset.UtcNow.ToString("o");
    bill["cancelReason"] = c.Body["reason"]?.DeepClone();
    return Results.Json(new JsonObject { ["invoice"] = bill.DeepClone() });
});

foreach (var kind in new[] { "transfers", "opening", "adjustments" })
    On("POST", $"businesses/{{b}}/stock/{kind}", c =>
    {
        var lines = c.Body["lines"] as JsonArray ?? [];
        foreach (var line in lines)
        {
            var variant = (string)line!["variantId"]!;
            var milli = Qty.ToMilli(line["qty"]!.ToString());
            if (kind == "transfers")
            {
                Move(c.Shop, (string)c.Body["fromBranchId"]!, variant, -milli);
                Move(c.Shop, (string)c.Body["toBranchId"]!, variant, milli);
            }
            // A count says what is on the shelf, not what changed.
            else if ((string?)c.Body["mode"] == "count") c.Shop.Stock[((string)c.Body["branchId"]!, variant)] = milli;
            else Move(c.Shop, (string)c.Body["branchId"]!, variant, milli);
        }
        return Results.Json(new JsonObject { ["documentId"] = Guid.NewGuid().ToString(), ["lines"] = lines.Count });
    });

foreach (var kind in new[] { "parties", "products", "offers", "categories" })
{
    On("POST", $"businesses/{{b}}/{kind}", c =>
    {
        var doc = (JsonObject)c.Body.DeepClone();
        var id = (string?)doc["id"] ?? Guid.NewGuid().ToString();
        // A replay of one already made is answered with what is held, so its opening stock counts once.
        if (c.Shop.List(kind).TryGetValue(id, out var held)) return Results.Json(new JsonObject { [singular[kind]] = held.DeepClone() });
        doc["id"] = id;
        // A new party owes what it opened with, as the copy makes it.
        if (kind == "parties") doc["balancePaise"] = (long?)doc["openingBalancePaise"] ?? 0;
        if (kind == "products")
        {
            // The program's own create rules: its defaults filled in, a refusal answered as their 422.
            try { doc = ProductSchemas.Create.Parse(doc)!.AsObject(); }
            catch (ApiException e) { return Error(422, e.Code, e.English, [.. e.Fields.Select(f => KeyValuePair.Create(f.Key, (JsonNode?)f.Value))]); }
            Category(c.Shop, doc);
            Variants(doc);
            Opening(c.Shop, doc);
        }
        doc["active"] ??= true;
        c.Shop.List(kind)[id] = doc;
        return Results.Json(new JsonObject { [singular[kind]] = doc.DeepClone() });
    });
    On("PATCH", $"businesses/{{b}}/{kind}/{{id}}", c =>
    {
        if (c.Shop.List(kind).GetValueOrDefault(c["id"]) is not { } doc) return Error(404, "NOT_FOUND", "Not found.");
        foreach (var (key, value) in c.Body) if (key != "id") doc[key] = value?.DeepClone();
        if (kind == "products") Variants(doc);
        if (kind == "products" && c.Body.ContainsKey("categoryId")) Category(c.Shop, doc);
        return Results.Json(new JsonObject { [singular[kind]] = doc.DeepClone() });
    });
}

On("GET", "businesses/{b}/categories", c => Results.Json(new JsonObject
{
    ["items"] = new JsonArray([.. c.Shop.List("categories").Values.Select(d => (JsonNode?)d.DeepClone())]),
}));

On("PUT", "businesses/{b}/parties/{p}/item-rates/{v}", c =>
{
    c.Shop.Rates[(c["p"], c["v"])] = (long)c.Body["ratePaise"]!;
    return Results.Json(new JsonObject { ["variantId"] = c["v"], ["ratePaise"] = c.Body["ratePaise"]!.DeepClone() });
});

On("DELETE", "businesses/{b}/parties/{p}/item-rates/{v}", c =>
{
    c.Shop.Rates.Remove((c["p"], c["v"]));
    return Results.Json(new JsonObject());
});

// Payments, purchases and expenses are kept as sent; the pull has no list to give them back in, but it
// gives the stock and balances they moved. A replay of one already kept moves nothing again.
foreach (var (kind, undo, undone) in new[] { ("payments", "reverse", "reversed"), ("purchases", "cancel", "cancelled"), ("expenses", "cancel", "cancelled") })
{
    On("POST", $"businesses/{{b}}/{kind}/{{id}}", c =>
    {
        // A preview is the server working the bill out, which is not rebuilt here.
        if (c["id"] == "preview") return NotServed();
        if (c.Shop.List(kind).TryGetValue(c["id"], out var held)) return Results.Json(new JsonObject { [singular[kind]] = held.DeepClone() });
        var doc = (JsonObject)c.Body.DeepClone();
        doc["id"] = c["id"];
        c.Shop.List(kind)[c["id"]] = doc;
        Moves(c.Shop, kind, doc, 1);
        return Results.Json(new JsonObject { [singular[kind]] = doc.DeepClone() });
    });
    On("POST", $"businesses/{{b}}/{kind}/{{id}}/{undo}", c =>
    {
        if (c.Shop.List(kind).GetValueOrDefault(c["id"]) is not { } doc) return Error(404, "NOT_FOUND", "Not found.");
        // Undone once: a repeat moves nothing back a second time.
        if ((string?)doc["status"] != undone) Moves(c.Shop, kind, doc, -1);
        doc["status"] = undone;
        return Results.Json(new JsonObject { [singular[kind]] = doc.DeepClone() });
    });
}

// Everything else: the program reads 503 as the server out of reach and works from its copy.
app.MapFallback("{*path}", NotServed);
app.Run();

static IResult NotServed() => Error(503, "NOT_SERVED", "This server does not serve that yet.");

static IResult Error(int status, string code, string message, JsonObject? fields = null) => Results.Json(new JsonObject
{
    ["error"] = new JsonObject
    {
        ["code"] = code, ["message"] = message, ["details"] = new JsonObject { ["fields"] = fields ?? [] },
    },
}, statusCode: status);

// Unpaid: "readonly" is a plan status the program takes as not paid for.
static JsonObject Plan() => new() { ["status"] = "readonly", ["name"] = "Unpaid" };

static void Move(Shop s, string branch, string variant, long milli) =>
    s.Stock[(branch, variant)] = s.Stock.GetValueOrDefault((branch, variant)) + milli;

// A new product's opening stock goes to the shop's one branch: a quantity per variant, in order.
static void Opening(Shop s, JsonObject product)
{
    if ((bool?)product["trackStock"] != true) return;
    var variants = product["variants"] as JsonArray ?? [];
    var opening = product["openingQty"] as JsonArray ?? [];
    for (var i = 0; i < Math.Min(variants.Count, opening.Count); i++)
        if (opening[i]?.ToString() is { Length: > 0 } qty && (string?)variants[i]?["id"] is { } variant)
            Move(s, s.BranchId, variant, Qty.ToMilli(qty));
}

// A product carries its category's id and name, as the copy builds it from the kept category.
static void Category(Shop s, JsonObject product) =>
    product["category"] = (string?)product["categoryId"] is { Length: > 0 } id
        ? new JsonObject { ["id"] = id, ["name"] = (string?)s.List("categories").GetValueOrDefault(id)?["name"] ?? "" }
        : null;

// Each variant gets an id, and is active unless sent otherwise, as the copy makes them: the copy keeps this answer.
static void Variants(JsonObject product)
{
    foreach (var variant in (product["variants"] as JsonArray ?? []).OfType<JsonObject>())
    {
        variant["id"] ??= Guid.NewGuid().ToString();
        variant["active"] ??= true;
    }
}

// What a purchase or a payment moves, by the rules the copy applies to its own (sign -1 undoes it).
// A purchase adds its base quantity, free units too, for products that track stock, and takes its
// unpaid part off the supplier's balance; money received lowers a party's balance, money paid raises it.
static void Moves(Shop s, string kind, JsonObject doc, int sign)
{
    if (kind == "payments")
    {
        var amount = (long)doc["amountPaise"]!;
        Owe(s, (string?)doc["partyId"], sign * ((string?)doc["direction"] == "in" ? -amount : amount));
    }
    if (kind != "purchases") return;
    foreach (var line in (doc["lines"] as JsonArray ?? []).OfType<JsonObject>())
    {
        var variant = (string?)line["variantId"] ?? "";
        var product = s.List("products").Values.FirstOrDefault(p =>
            (p["variants"] as JsonArray ?? []).Any(v => (string?)v?["id"] == variant));
        if ((bool?)product?["trackStock"] != true) continue;
        var factor = (string?)line["unit"] == "alt" ? Qty.ToMilli(product!["altUnitFactor"]!.ToString()) : 1000;
        var free = line["freeQty"]?.ToString() is { Length: > 0 } f ? Math.Max(0, Qty.ToMilli(f)) : 0;
        Move(s, (string)doc["branchId"]!, variant, sign * (Qty.ToMilli(line["qty"]!.ToString()) + free) * factor / 1000);
    }
    var paid = (doc["payments"] as JsonArray ?? []).Sum(p => (long?)p?["amountPaise"] ?? 0);
    Owe(s, (string?)doc["partyId"], sign * -((long)doc["expectedTotalPaise"]! - paid));
}

static void Owe(Shop s, string? party, long paise)
{
    if (s.List("parties").GetValueOrDefault(party ?? "") is { } doc)
        doc["balancePaise"] = ((long?)doc["balancePaise"] ?? 0) + paise;
}

sealed record Call(HttpRequest Request, JsonObject Body, string Token, User User, Shop Shop)
{
    public string this[string key] => (string)Request.RouteValues[key]!;
}

sealed class User(string phone)
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public string? Name { get; set; }
    public string Lang { get; set; } = "en";
    public JsonObject Json() => new() { ["id"] = Id, ["name"] = Name, ["phone"] = phone, ["preferredLang"] = Lang };
}

// One pharmacy with one branch, and what its devices and outbox have sent.
sealed class Shop(User owner, JsonObject business)
{
    public User Owner => owner;
    public JsonObject Business => business;
    public string Id => (string)business["id"]!;
    public string BranchId { get; } = Guid.NewGuid().ToString();
    public Dictionary<string, JsonObject> Devices { get; } = [];
    public List<(string Device, JsonObject Series)> Series { get; } = [];
    public Dictionary<(string Branch, string Variant), long> Stock { get; } = [];  // milli-units
    public Dictionary<(string Party, string Variant), long> Rates { get; } = [];   // paise
    readonly Dictionary<string, Dictionary<string, JsonObject>> _kept = [];
    public Dictionary<string, JsonObject> List(string kind) => _kept.TryGetValue(kind, out var l) ? l : _kept[kind] = [];
}
