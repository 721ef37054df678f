/*
 * Lets the counter keep working without internet: it cancels bills, moves stock, saves offers,
 * edits parties and party rates, and records or reverses payments against this computer's SQLite
 * copy. Each public method first calls Require with a permission, then validates the input, then
 * changes the local rows. Most methods then insert a pending outbox row inside the same Db.Write,
 * so the local change and the queued request commit together. That row carries the method, the API
 * path and the body to replay. Balance and stock changes go through ShopCopy.AddDelta, tagged with
 * the id of the outbox row they belong to.
 */
using Pelvolio.Desktop.Api;
using Pelvolio.Desktop.Items;
using Pelvolio.Desktop.Rules;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Pelvolio.Desktop.Offline;

/// <summary>
/// This computer's own copy of your shop, and the write-ahead log that catches up with the server.
///
/// What was written offline is sent back — in the ORDER it was written — when there is internet.
/// </summary>
public sealed partial class LocalShop
    {
        /// <summary>Cancel a bill, here and now. Goods that came back on it are what the internet is for.</summary>
        public JsonObject CancelInvoiceOffline(string id, JsonObject body)
        {
            Require("sales.cancel");
            var l = Need();
            // A JSON string reason is taken as it is, any other JSON value is taken as its JSON
            // text, and a missing reason becomes empty. After trimming it must be at least 3
            // characters, so "  ok " becomes "ok" and is rejected.
            var reason = (body["reason"] as JsonValue)?.TryGetValue<string>(out var r) == true ? r : body["reason"]?.ToJsonString() ?? "";
            reason = reason.Trim();
            if (reason.Length < 3) throw Invalid(("reason", "Write why the bill is cancelled"));

            // FirstOrDefault gives null when no invoice row has this id, and the next line turns
            // that into NotFound.
            var inv = Db.Read(t => t.Rows("SELECT doc FROM invoices WHERE id = $1", r => JsonNode.Parse(r.GetString(0))!.AsObject(), id).FirstOrDefault());
            // An invoice without a branchId is also treated as not found, because the stock deltas
            // below need the branch.
            if (inv == null || (string?)inv["branchId"] is not { } bid) throw NotFound();
            if ((string?)inv["status"] == "cancelled") throw Invalid(("reason", "This bill is already cancelled"));
            // Any recorded return at all blocks the offline cancel, even one with a single line.
            if (inv["returns"] is JsonArray returns && returns.Count > 0)
                throw Invalid(("reason", "Goods came back on this bill — it needs the internet to cancel"));

            // the reverse of the sale: stock back on the shelf, the bill off the party's balance
            var deltas = new List<(string scope, string branch, string variantId, long delta)>();
            foreach (var line in inv["lines"]!.AsArray())
            {
                var variantId = (string?)line!["variantId"];
                // Only lines whose variant is in the local lookup and has trackStock true produce
                // a stock delta. Unknown or untracked variants are skipped silently.
                if (variantId == null || !l.ByVariant.TryGetValue(variantId, out var hit) || !((bool?)hit.Item1["trackStock"]).GetValueOrDefault()) continue;
                // The delta is positive because cancelling puts the sold base quantity back on the
                // shelf.
                deltas.Add(("stock", bid, variantId, Qty.ToMilli((string)line!["baseQty"]!)));
            }
            // The balance delta removes only the unpaid part of the bill: with totalPaise 50000
            // and paidPaise 20000 it adds -30000. A bill with no partyId gets no balance delta.
            if ((string?)inv["partyId"] is { } partyId)
                deltas.Add(("balance", partyId, "", -(Js.Whole(inv["totalPaise"]) - Js.Whole(inv["paidPaise"]))));

            var now = Iso(_now());
            // The work id is both the outbox row id and the tag passed to AddDelta, which ties the
            // deltas to the queued cancel.
            var work = _newId();
            inv["status"] = "cancelled";
            inv["cancelledAt"] = now;
            inv["cancelReason"] = reason;
            // Each payment is deep-cloned before it is marked reversed, because a JsonNode cannot
            // belong to two arrays at once.
            inv["payments"] = new JsonArray([.. inv["payments"]!.AsArray().Select(p =>
            {
                var q = (JsonObject)p!.DeepClone();
                q["status"] = "reversed";
                return q;
            })]);
            // The deltas, the invoice doc and the outbox row are written in one transaction, so a
            // failure leaves none of them behind.
            Db.Write(t =>
            {
                foreach (var k in deltas) ShopCopy.AddDelta(t, work, k.scope, k.branch, k.variantId, k.delta, false);
                t.Exec("UPDATE invoices SET doc = $2 WHERE id = $1", id, inv);
                // The outbox carries the caller's original body, a fresh id in the key column, and
                // the invoice number as its label.
                t.Exec("INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)\nVALUES ($1, 'cancel', 'POST', $2, $3, $4, $5, 'pending', NULL, $6)",
                    work, $"/businesses/{Copy.BusinessId}/sales/invoices/{id}/cancel", body, _newId(), (string?)inv["invoiceNo"], Iso(_now()));
            });
            return Invoice(id);
        }

        /// <summary>Adjust, open or transfer stock, here and now.</summary>
        public JsonObject StockOffline(string kind, JsonObject body)
        {
            Require("stock.adjust");
            var l = Need();
            var scope = Scope();
            var path = "/businesses/" + Copy.BusinessId + "/stock/" + kind;
            // A branch counts only if it is in the cached branch list and passes IsOpenBranch for
            // the user's scope. A null scope is passed as true with an empty list.
            bool Branch(string? b) => l.Detail["branches"]!.AsArray().Any(x => (string?)x!["id"] == b && IsOpenBranch(x, scope is null, scope ?? []));

            // local deltas only. The OUTBOX row always carries the ORIGINAL body.
            var deltas = new List<(string branch, string variantId, long delta)>();
            JsonArray lines;
            string label;

            if (kind == "transfers")
            {
                var parsed = StockSchemas.Transfer.Parse(body);
                var from = (string)parsed["fromBranchId"]!;
                var to = (string)parsed["toBranchId"]!;
                // Both the source and the target branch are checked, but either failure is
                // reported against toBranchId.
                if (!Branch(from) || !Branch(to)) throw Invalid(("toBranchId", "Unknown branch"));
                lines = parsed["lines"]!.AsArray();
                foreach (var line in lines)
                {
                    // Every transfer line yields two deltas of equal size: minus at the source
                    // branch and plus at the target, so the total stock is unchanged.
                    var q = Qty.ToMilli((string)line!["qty"]!);
                    deltas.Add((from, (string)line!["variantId"]!, -q));
                    deltas.Add((to, (string)line!["variantId"]!, q));
                }
                label = "Transfer";
            }
            else
            {
                var parsed = (kind == "opening" ? StockSchemas.Opening : StockSchemas.Adjustment).Parse(body);
                var branch = (string)parsed["branchId"]!;
                if (!Branch(branch)) throw Invalid(("branchId", "Unknown branch"));
                // Opening stock is never a count. In count mode the qty is the level found on the
                // shelf, not a change.
                var counted = kind != "opening" && (string?)parsed["mode"] == "count";
                lines = parsed["lines"]!.AsArray();
                // Current stock is read only for a count and only for the listed variants.
                // Otherwise an empty dictionary stands in and is never consulted.
                var current = counted ? StockMilli([branch], lines.Select(l => (string)l!["variantId"]!).ToHashSet()) : new Dictionary<string, long>();
                foreach (var line in lines)
                {
                    var variantId = (string)line!["variantId"]!;
                    var q = Qty.ToMilli((string)line!["qty"]!);
                    // For a count, the delta is counted minus current: current 5000 and counted
                    // 3000 give -2000. A variant with no current stock counts from 0.
                    var delta = counted ? q - current.GetValueOrDefault(variantId) : q;
                    // Zero deltas are dropped, so a count that matches the shelf writes nothing
                    // for that line.
                    if (delta != 0) deltas.Add((branch, variantId, delta));
                }
                label = kind == "opening" ? "Opening stock" : "Stock adjustment";
            }

            var work = _newId();
            Db.Write(t => SaveStockMove(t, work, deltas, path, body, label));
            // The reply counts the parsed lines, not the deltas, so a transfer of 2 lines reports
            // 2.
            return new JsonObject { ["documentId"] = work, ["lines"] = lines.Count };
        }

        /// <summary>A counter or bill offer, here and now.</summary>
        public JsonObject OfferOffline(string? id, JsonObject body)
        {
            Require("product.manage");
            var parsed = OfferSchemas.Offer.Parse(body).AsObject();
            // A null id means create, and the new offer gets a fresh id here.
            var offerId = id ?? _newId();
            var offer = (JsonObject)parsed.DeepClone();
            offer["id"] = offerId;
            // create sends no id — what it DID send is what replay must send
            var sent = (JsonObject)body.DeepClone();
            if (id == null) sent["id"] = offerId;
            var work = _newId();
            Db.Write(t =>
            {
                var list = (t.Kv("offers") as JsonArray) ?? [];
                // Any stored offer with the same id is dropped and the new one is appended, so an
                // edited offer moves to the end of the list. Nodes are cloned because the old
                // array still owns them.
                var all = list.Where(o => (string?)o?["id"] != offerId).Select(o => o!.DeepClone()).ToList();
                all.Add(offer.DeepClone());
                t.PutKv("offers", new JsonArray(all.ToArray()));
                // Create replays as POST to the collection and edit replays as PATCH to the
                // offer's own path. The offer name is used as the label.
                t.Exec("INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)\nVALUES ($1, 'offer', $2, $3, $4, $5, $6, 'pending', NULL, $7)",
                    work, id == null ? "POST" : "PATCH",
                    id == null ? $"/businesses/{Copy.BusinessId}/offers" : $"/businesses/{Copy.BusinessId}/offers/{id}",
                    sent, _newId(), (string)parsed["name"]!, Iso(_now()));
            });
            return new JsonObject { ["offer"] = offer };
        }

        /// <summary>A party as this computer has it — the cached row; offline changes go on it immediately.</summary>
        private JsonObject? StoredParty(string id)
        {
            // This returns null when the parties table has no row for the id.
            var raw = Db.Read(t => t.Scalar("SELECT doc FROM parties WHERE id = $1", id) as string);
            return raw == null ? null : JsonNode.Parse(raw)!.AsObject();
        }

        /// <summary>A party, here and now — the cache row takes the change, the outbox replays it.</summary>
        public JsonObject CreatePartyOffline(JsonObject body)
        {
            Require("party.manage");
            var raw = (JsonObject)body.DeepClone();
            // The id is chosen before parsing so the schema validates it: either the body's own id
            // or a new one.
            raw["id"] = body["id"]?.DeepClone() ?? _newId();
            var input = PartySchemas.Create.Parse(raw).AsObject();
            var id = (string)input["id"]!;
            // Only JSON string values come through Field. A missing or non-string field becomes
            // null.
            string? Field(string n) => input[n] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
            var gstin = Field("gstin");
            // The stateCode falls back to the first two characters of the gstin, and balancePaise
            // starts at the opening balance.
            var party = new JsonObject
            {
                ["id"] = id, ["kind"] = Field("kind"), ["name"] = Field("name"), ["phone"] = Field("phone"),
                ["email"] = Field("email"), ["gstin"] = gstin,
                ["stateCode"] = Field("stateCode") ?? (string.IsNullOrEmpty(gstin) ? null : gstin[..2]),
                ["billingAddress"] = Field("billingAddress"), ["shippingAddress"] = Field("shippingAddress"),
                ["city"] = Field("city"), ["pincode"] = Field("pincode"), ["priceTier"] = Field("priceTier"),
                ["creditLimitPaise"] = input["creditLimitPaise"]?.DeepClone(),
                ["openingBalancePaise"] = input["openingBalancePaise"]?.DeepClone(),
                ["openingBalanceDate"] = Field("openingBalanceDate"), ["notes"] = Field("notes"),
                ["msmeUdyam"] = Field("msmeUdyam"), ["msmeCategory"] = Field("msmeCategory"),
                ["msmeActivity"] = Field("msmeActivity"), ["creditDays"] = input["creditDays"]?.DeepClone(),
                ["active"] = true, ["balancePaise"] = input["openingBalancePaise"]?.DeepClone(),
                ["updatedAt"] = Iso(_now()), ["lastActivityDate"] = null,
            };
            // SaveParty receives the raw body with its id, so a replay creates the party under the
            // same id.
            Db.Write(t => SaveParty(t, id, party, raw));
            return new JsonObject { ["party"] = party };
        }

        public JsonObject UpdatePartyOffline(string id, JsonObject body)
        {
            Require("party.manage");
            var input = PartySchemas.Update.Parse(body).AsObject();
            var party = StoredParty(id) ?? throw NotFound();
            // Every key in the parsed update overwrites the cached party, including keys set to
            // null. Keys the update leaves out keep their old values.
            foreach (var (key, value) in input) party[key] = value?.DeepClone();
            party["updatedAt"] = Iso(_now());
            var work = _newId();
            Db.Write(t =>
            {
                // The outbox replays the caller's body, not the merged party, and is labelled with
                // the party name after the merge.
                t.Exec("INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)\nVALUES ($1, 'edit', 'PATCH', $2, $3, $4, $5, 'pending', NULL, $6)",
                    work, $"/businesses/{Copy.BusinessId}/parties/{id}", body, _newId(), (string?)party["name"], Iso(_now()));
                t.Exec("UPDATE parties SET doc = $2 WHERE id = $1", id, party);
            });
            return Party(id);
        }

        public JsonObject? SetRateOffline(string partyId, string variantId, bool put, double? rate)
        {
            Require("party.manage");
            // A put needs a finite, non-negative rate. A removal ignores the rate.
            if (put && (rate == null || !double.IsFinite(rate.Value) || rate < 0)) throw Invalid(("ratePaise", "Enter the rate"));
            // The cast truncates any fraction: a rate of 1250.7 is stored as 1250.
            var ratePaise = put ? (long?)rate!.Value : null;
            var party = StoredParty(partyId) ?? throw NotFound();
            var path = $"/businesses/{Copy.BusinessId}/parties/{partyId}/item-rates/{variantId}";
            var work = _newId();
            Db.Write(t =>
            {
                // A removal replays as DELETE with no body, and a put replays as PUT with the
                // rate.
                t.Exec("INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)\nVALUES ($1, 'rate', $2, $3, $4, $5, $6, 'pending', NULL, $7)",
                    work, ratePaise == null ? "DELETE" : "PUT", path,
                    ratePaise == null ? null : new JsonObject { ["ratePaise"] = ratePaise.Value }, _newId(),
                    (string?)party["name"], Iso(_now()));
                // The upsert keeps one rate per party and variant, overwriting an earlier one.
                if (ratePaise != null) t.Exec("INSERT INTO party_rates VALUES ($1, $2, $3) ON CONFLICT (party_id, variant_id) DO UPDATE SET rate_paise = excluded.rate_paise", partyId, variantId, ratePaise.Value);
                else t.Exec("DELETE FROM party_rates WHERE party_id = $1 AND variant_id = $2", partyId, variantId);
            });
            // A removal returns null, and a put returns the stored rate.
            return ratePaise == null ? null : new JsonObject { ["variantId"] = variantId, ["ratePaise"] = ratePaise.Value };
        }

        /// <summary>
        /// A payment, here and now — the counter can take it across a dead router. The party's balance
        /// moves on this computer at once, and the outbox replays it in ORDER, so a reversal can never
        /// reach the server before the payment it undoes.
        /// </summary>
        public JsonObject RecordPaymentOffline(string id, JsonObject body)
        {
            var at = Iso(_now());
            var raw = (JsonObject)body.DeepClone();
            // The time is stamped into the body before parsing, so the schema sees it and the
            // replay sends the same moment the counter recorded.
            raw["at"] = at;
            var input = PartySchemas.RecordPayment.Parse(raw).AsObject();
            var direction = (string)input["direction"]!;
            // The permission depends on direction, so it can only be checked after parsing.
            Require(direction == "in" ? "payment.create" : "purchase.manage");
            var partyId = (string)input["partyId"]!;
            var party = StoredParty(partyId) ?? throw Invalid(("partyId", "Unknown party"));
            // idempotent by construction: a retry after a dead connection must not count twice
            var queued = PendingList("payments").Any(x => (string?)x?["id"] == id);
            var amount = Js.Whole(input["amountPaise"]);
            // money received lowers the party's balance; money paid raises it
            var change = direction == "in" ? -amount : amount;
            // The base is the value from Balances() when it has this party, otherwise the party's
            // stored balancePaise. A balance of 10000 with 3000 received gives 7000.
            var next = (Balances().TryGetValue(partyId, out var was) ? was : Js.Whole(party["balancePaise"])) + (queued ? 0 : change);

            var operatorName = Db.Read(t => (string?)t.Kv("userName"));
            var row = new JsonObject
            {
                ["id"] = id, ["direction"] = direction, ["receiptNo"] = null, ["partyId"] = partyId,
                ["partyName"] = party["name"]?.DeepClone(), ["mode"] = input["mode"]?.DeepClone(),
                ["amountPaise"] = amount, ["reference"] = input["reference"]?.DeepClone(), ["status"] = "posted",
                ["createdAt"] = at, ["offline"] = true,
            };
            // NEITHER the replay NOR the cached balance on this computer, when a retry finds the id
            // queued already: the first attempt already queued the payment and moved the cache.
            if (!queued) Db.Write(t =>
            {
                // The pending list is read and written inside the transaction, so the new row is
                // appended to its latest contents.
                var pending = (t.Kv("pending:payments") as JsonArray) ?? [];
                pending.Add(row.DeepClone());
                t.PutKv("pending:payments", pending);
                // The balance delta and the outbox row both use the payment id as their work id.
                ShopCopy.AddDelta(t, id, "balance", partyId, "", change, false);
                t.Exec("INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)\nVALUES ($1, 'payment', 'POST', $2, $3, $4, $5, 'pending', NULL, $6)",
                    id, $"/businesses/{Copy.BusinessId}/payments/{id}",
                    raw, _newId(), (string?)party["name"] + " · ₹" + ImportFile.JsString(amount / 100.0), at);
            });
            var view = new JsonObject
            {
                ["id"] = id, ["branchId"] = input["branchId"]?.DeepClone(), ["direction"] = direction,
                ["partyId"] = partyId, ["mode"] = input["mode"]?.DeepClone(), ["amountPaise"] = amount,
                ["reference"] = input["reference"]?.DeepClone(), ["notes"] = input["notes"]?.DeepClone(),
                ["receiptNo"] = null, ["status"] = "posted", ["sourceType"] = "payment", ["createdAt"] = at,
                ["reversedAt"] = null, ["createdByName"] = operatorName,
                ["party"] = new JsonObject { ["id"] = partyId, ["name"] = party["name"]?.DeepClone(), ["phone"] = party["phone"]?.DeepClone(), ["gstin"] = party["gstin"]?.DeepClone() },
                ["balanceNowPaise"] = next,
            };
            // The shop is attached only when ShopOf finds one for the branch.
            if (ShopOf((string)input["branchId"]!) is { } theShop) view["shop"] = theShop;
            view["offline"] = true;
            return new JsonObject { ["payment"] = view };
        }

        /// <summary>
        /// Reverse a payment, here and now — one still waiting in the outbox, or one this computer has cached.
        /// </summary>
        public JsonObject ReversePaymentOffline(string id, JsonObject body)
        {
            Require("party.balance.manage");
            var reason = (body["reason"] as JsonValue)?.TryGetValue<string>(out var r) == true ? r : body["reason"]?.ToJsonString() ?? "";
            // The trimmed reason must be at least 3 characters, but the body is replayed as the
            // caller sent it.
            if (ImportFile.JsTrim(reason).Length < 3) throw Invalid(("reason", "Write why it is reversed"));
            // became real, or never left the counter — the row decides which, not the link
            var mine = PendingList("payments").FirstOrDefault(p => (string?)p?["id"] == id) as JsonObject;
            // and for one never opened here, the cached detail the screen is reversing from
            var key = $"/businesses/{Copy.BusinessId}/payments/{id}";
            // The cache is keyed by the payment's API path, so a payment opened online earlier is
            // found here.
            var cached = Db.Read(t => t.Scalar("SELECT value FROM cache WHERE key = $1", key) as string);
            var kept = cached == null ? null : JsonNode.Parse(cached);
            // A pending row wins over the cached detail. The clone keeps the status edits off both
            // sources, and with neither found the call fails as a network error.
            var pay = (mine ?? kept?["payment"] as JsonObject)?.DeepClone().AsObject()
                ?? throw new ApiException(0, "NETWORK", "No internet, and this payment is not on this computer yet.", "इंटरनेट नहीं है, और यह इस कंप्यूटर पर अभी नहीं है।", null, null);
            if ((string?)pay["status"] == "reversed") throw Invalid(("reason", "Already reversed"));
            var amount = Js.Whole(pay["amountPaise"]);
            var partyId = (string?)pay["partyId"];
            pay["status"] = "reversed";
            pay["reversedAt"] = Iso(_now());
            var work = _newId();
            Db.Write(t =>
            {
                if (!string.IsNullOrEmpty(partyId))
                    ShopCopy.AddDelta(t, work, "balance", partyId, "", (string?)pay["direction"] == "in" ? amount : -amount, false);
                if (mine != null)
                {
                    var pendingPayments = (t.Kv("pending:payments") as JsonArray) ?? [];
                    // Every pending entry with this id is marked reversed. It stays in the list
                    // instead of being removed.
                    foreach (var p in pendingPayments.OfType<JsonObject>().Where(p => (string?)p["id"] == id)) p["status"] = "reversed";
                    t.PutKv("pending:payments", pendingPayments);
                }
                // The cache is rewritten only when an entry existed, and it is wrapped the same
                // way it was read.
                if (kept != null) t.Exec("UPDATE cache SET value = $2 WHERE key = $1",
                    key, new JsonObject { ["payment"] = pay.DeepClone() }.ToJsonString());
                // A reversal is queued with kind 'cancel', the same as a bill cancel, and is
                // labelled with the amount in rupees.
                t.Exec("INSERT INTO outbox (id, kind, method, path, body, key, label, status, error, created_at)\nVALUES ($1, 'cancel', 'POST', $2, $3, $4, $5, 'pending', NULL, $6)",
                    work, $"/businesses/{Copy.BusinessId}/payments/{id}/reverse",
                    body, _newId(), "Payment ₹" + ImportFile.JsString(amount / 100.0), Iso(_now()));
            });
            return new JsonObject { ["payment"] = pay };
        }
    }
