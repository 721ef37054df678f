/*
 * Lets purchases be cancelled, expenses be entered or cancelled, and payments be read while
 * offline, using the copy on this computer. Each write runs in one Db.Write call that changes the
 * local copy (the pending lists kept under "pending:" keys, or stock and balance deltas) and adds
 * an outbox row holding the request body for later sending. The reads start from the kept server
 * response and put the matching pending rows in front, newest first. Need supplies the loaded shop
 * data used for variant and branch lookups.
 */
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Api;
using Pelvolio.Desktop.Items;
using Pelvolio.Desktop.Rules;

namespace Pelvolio.Desktop.Offline;

/// Actions that work while the shop is offline: each one changes the
/// copy on this computer and queues the same request for the server.
public sealed partial class LocalShop
{
    // ---------------------------------------------------------- //
    // Cancelling a purchase by hand.

    /// A cancellation takes the stock back and reverses the balance.
    /// It says why when the reason is too short or the purchase is
    /// already cancelled.
    public JsonObject CancelPurchaseOffline(string id, JsonObject body)
    {
        Require("purchase.manage");
        var s = Need();

        // A string reason is used as is, any other JSON value as its JSON text, and a missing one
        // as empty. After trimming, "  ok " becomes "ok", which is too short and is rejected.
        var reason = body["reason"] is JsonValue r && r.TryGetValue<string>(out var text) ? text : body["reason"]?.ToJsonString() ?? "";
        reason = ImportFile.JsTrim(reason);
        if (reason.Length < 3) throw Invalid(("reason", "Write why it is cancelled"));

        // The queued copy is looked up first and wins over the cached server copy. Either one is
        // deep-cloned, so the edits below change no list in storage until the write.
        var fromQueue = PendingList("purchases").FirstOrDefault(p => (string?)p?["id"] == id) as JsonObject;
        var cached = Db.Read(t => t.Scalar("SELECT value FROM cache WHERE key = $1",
            $"/businesses/{Copy.BusinessId}/purchases/{id}") as string) is { } raw
            ? JsonNode.Parse(raw) : null;
        var purchase = (fromQueue ?? cached?["purchase"] as JsonObject)?.DeepClone().AsObject()
            ?? throw new ApiException(0, "NETWORK", "No internet, and this purchase is not on this computer yet.", "इंटरनेट नहीं है, और यह इस कंप्यूटर पर अभी नहीं है।");

        if ((string?)purchase["status"] == "cancelled")
            throw Invalid(("reason", "This purchase is already cancelled"));

        var deltas = new List<(string Source, string Branch, string Ref, long Amount)>();
        // Only lines whose item is on this computer and tracks stock give a stock delta; the
        // quantity is turned to thousandths and negated, so 2.5 becomes -2500.
        foreach (var node in purchase["lines"]?.AsArray() ?? [])
            if (s.ByVariant.TryGetValue((string?)node?["variantId"] ?? "", out var hit) &&
                (bool?)hit.Product["trackStock"] == true)
                deltas.Add(("stock", (string)purchase["branchId"]!, (string)node!["variantId"]!,
                    -Qty.ToMilli((string?)node["baseQty"])));

        // The balance delta is the unpaid part of the purchase: a total of 10000 with 4000 paid
        // gives 6000.
        deltas.Add(("balance", (string)purchase["partyId"]!, "",
            purchase["totalPaise"].Whole() - purchase["paidPaise"].Whole()));

        purchase["status"] = "cancelled";
        purchase["cancelledAt"] = Iso(_now());
        purchase["cancelReason"] = reason;

        // The same work id goes to every delta and to the outbox row, which links them.
        var work = _newId();
        Db.Write(t =>
        {
            foreach (var item in deltas)
                ShopCopy.AddDelta(t, work, item.Source, item.Branch, item.Ref, item.Amount, false);

            // The pending list is only rewritten when the purchase came from the queue. It is read
            // again inside the write, and every entry is cloned because a JSON node can have only
            // one parent.
            if (fromQueue is not null)
            {
                var list = (t.Kv("pending:purchases") as JsonArray) ?? [];
                t.PutKv("pending:purchases", new JsonArray([.. list.Select(p =>
                    (string?)p?["id"] == id ? (JsonNode)purchase.DeepClone() : p?.DeepClone())]));
            }

            // The outbox keeps the original request body, a fresh key and the supplier invoice
            // number as its label.
            t.Exec("""
                INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)
                VALUES ($1, 'cancel', 'POST', $2, $3, $4, $5, 'pending', NULL, $6)
                """, work, $"/businesses/{Copy.BusinessId}/purchases/{id}/cancel", body, _newId(),
                (string?)purchase["supplierInvoiceNo"], Iso(_now()));
        });
        return new JsonObject { ["purchase"] = purchase };
    }

    // ---------------------------------------------------------- //
    // Expenses - plain enough to do by hand. One that is already
    // waiting with the same id is not entered twice.

    public JsonObject CreateExpenseOffline(string id, JsonObject body)
    {
        Require("expense.manage");
        // The parsed input fills the local row, while the outbox keeps the raw body.
        var input = ExpenseSchemas.Create.Parse(body).AsObject();

        // If an expense with this id is already pending, nothing is written and the same id is
        // returned, so calling again does nothing.
        if (!PendingList("expenses").Any(x => (string?)x?["id"] == id))
        {
            var amount = input["amountPaise"].Whole();
            var row = new JsonObject
            {
                ["id"] = id,
                ["expenseDate"] = input["expenseDate"]?.DeepClone(),
                ["category"] = input["category"]?.DeepClone(),
                ["amountPaise"] = amount,
                ["mode"] = input["mode"]?.DeepClone(),
                ["paidTo"] = input["paidTo"]?.DeepClone(),
                ["note"] = input["note"]?.DeepClone(),
                ["status"] = "final",
                ["cancelReason"] = null,
                ["createdBy"] = Db.Read(t => (string?)t.Kv("userName")),
                ["offline"] = true,
            };

            // The outbox id here is the expense id itself. The label divides the paise by 100, so
            // 150050 becomes 1500.5 after the category and the rupee sign.
            Db.Write(t =>
            {
                var list = (t.Kv("pending:expenses") as JsonArray) ?? [];
                list.Add(row);
                t.PutKv("pending:expenses", list);
                t.Exec("""
                    INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)
                    VALUES ($1, 'expense', 'POST', $2, $3, $4, $5, 'pending', NULL, $6)
                    """, id, $"/businesses/{Copy.BusinessId}/expenses/{id}", body, _newId(),
                    ((string?)input["category"]) + " · ₹" + ImportFile.JsString(amount / 100.0), Iso(_now()));
            });
        }
        return new JsonObject { ["id"] = id };
    }

    public JsonObject CancelExpenseOffline(string id, JsonObject body)
    {
        Require("expense.manage");
        var reason = ImportFile.JsTrim(body["reason"] is JsonValue r && r.TryGetValue<string>(out var text) ? text : body["reason"]?.ToJsonString() ?? "");
        if (reason.Length < 3) throw Invalid(("reason", "Write why it is cancelled"));

        var work = _newId();
        Db.Write(t =>
        {
            var list = (t.Kv("pending:expenses") as JsonArray) ?? [];
            // Only pending expenses are marked here. The list came from t.Kv, so the changes made
            // to it in place are saved by the PutKv below.
            foreach (var e in list.OfType<JsonObject>().Where(e => (string?)e["id"] == id))
            {
                e["status"] = "cancelled";
                e["cancelReason"] = reason;
            }
            t.PutKv("pending:expenses", list);
            // The outbox row is added even when no pending expense matched, so an expense the
            // server already has is cancelled when this request is sent.
            t.Exec("""
                INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)
                VALUES ($1, 'cancel', 'POST', $2, $3, $4, 'Expense', 'pending', NULL, $5)
                """, work, $"/businesses/{Copy.BusinessId}/expenses/{id}/cancel", body, _newId(), Iso(_now()));
        });
        return new JsonObject { ["ok"] = true };
    }

    /// The server's expense list, with what is still on this computer
    /// added in front - so a bill you just entered is the first row.
    public JsonObject ExpensesList(JsonNode? kept, IReadOnlyDictionary<string, string> q)
    {
        // The from and to bounds are compared to expenseDate as plain ordinal strings. When a
        // bound is set, rows without a date are left out.
        var from = q.GetValueOrDefault("from");
        var to = q.GetValueOrDefault("to");
        // Reverse puts the most recently added pending expense first.
        var pending = PendingList("expenses")
            .Where(e => string.IsNullOrEmpty(from) || (string?)e?["expenseDate"] is { } d && string.CompareOrdinal(d, from) >= 0)
            .Where(e => string.IsNullOrEmpty(to) || (string?)e?["expenseDate"] is { } d && string.CompareOrdinal(d, to) <= 0)
            .Reverse().Select(e => e!.DeepClone()).ToList();

        // The kept response's other fields are kept. With no kept response, an empty object is
        // used.
        var result = kept is JsonObject o ? o.DeepClone().AsObject() : new JsonObject();
        result["items"] = new JsonArray([.. pending, .. ((kept?["items"] as JsonArray) ?? []).Select(i => i!.DeepClone())]);
        // The total is the kept total, or 0 when missing, plus every filtered pending amount.
        result["totalPaise"] = (kept?["totalPaise"] is { } total ? total.Whole() : 0) + pending.Sum(e => e!["amountPaise"]!.Whole());
        return result;
    }

    // ---------------------------------------------------------- //
    // A payment the server has never seen.

    public JsonNode? Payment(string id, JsonNode? kept)
    {
        // Only a pending payment is built here. Otherwise the kept response is cloned, and
        // NotFound is thrown when there is none.
        var pending = PendingList("payments").FirstOrDefault(p => (string?)p?["id"] == id) as JsonObject;
        if (pending is not null)
        {
            var s = Need();

            // The default branch is used, or else the first branch.
            var branch = s.Detail["branches"]!.AsArray().FirstOrDefault(b => (bool?)b?["isDefault"] == true)
                      ?? s.Detail["branches"]!.AsArray().FirstOrDefault();

            var party = (string?)pending["partyId"];
            // The clone gets the fields a server payment has, set to null where nothing is known
            // on this computer.
            var node = (JsonObject)pending.DeepClone();
            if (branch?["id"] is { } branchId) node["branchId"] = branchId.DeepClone();
            node["notes"] = null;
            node["sourceType"] = "payment";
            node["reversedAt"] = null;
            node["createdByName"] = Db.Read(t => (string?)t.Kv("userName"));
            node["party"] = string.IsNullOrEmpty(party) ? null
                : new JsonObject
                {
                    ["id"] = party,
                    ["name"] = pending["partyName"]?.DeepClone(),
                    ["phone"] = null,
                    ["gstin"] = null,
                };
            // The current balance comes from Balances and is null when there is no party or the
            // party has no entry.
            node["balanceNowPaise"] = string.IsNullOrEmpty(party) ? null
                : Balances().TryGetValue(party, out var outstanding) ? (JsonNode)outstanding : null;

            // The shop is attached only when a branch exists and ShopOf returns something for it.
            if (branch is not null && ShopOf((string)branch["id"]!) is { } shop)
                node["shop"] = shop;

            return new JsonObject { ["payment"] = node };
        }

        return kept?.DeepClone() ?? throw NotFound();
    }

    public JsonObject PaymentsList(JsonNode? kept, IReadOnlyDictionary<string, string> q)
    {
        var partyId = q.GetValueOrDefault("partyId");
        var direction = q.GetValueOrDefault("direction");
        // Both filters are skipped when their query value is empty. Reverse then puts the newest
        // pending payment first.
        var pending = PendingList("payments")
            .Where(p => (string.IsNullOrEmpty(partyId) || (string?)p?["partyId"] == partyId)
                     && (string.IsNullOrEmpty(direction) || (string?)p?["direction"] == direction))
            .Reverse().Select(p => p!.DeepClone()).ToList();
        // A kept nextCursor is carried over. Without a kept response, nextCursor is null.
        var result = kept is JsonObject o ? o.DeepClone().AsObject() : new JsonObject { ["nextCursor"] = null };
        result["items"] = new JsonArray([.. pending, .. ((kept?["items"] as JsonArray) ?? []).Select(i => i!.DeepClone())]);
        return result;
    }

    /// <summary>
    /// Reads the cached categories response and returns its items, or null when nothing is cached
    /// or items is not an array.
    /// </summary>
    private JsonArray? KeptCategories()
    {
        var raw = Db.Read(t => t.Scalar("SELECT value FROM cache WHERE key = $1",
            $"/businesses/{Copy.BusinessId}/categories") as string);
        return raw is null ? null : JsonNode.Parse(raw)?["items"] as JsonArray;
    }
}
