using System.Text.Json;
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Rules;
using Microsoft.Data.Sqlite;

namespace Pelvolio.Desktop.Offline;

/// <summary>What the dashboards and the outbox screen read without going to the server.</summary>
public sealed record OutboxRow(long Seq, string Id, string Kind, string Method, string Path,
  JsonNode? Body, string Key, string Label, string Status, string? Error, string CreatedAt);

/// <summary>
/// All reads and writes go through Db, each call in its own transaction, so values read in one call
/// may have changed by the next.
/// </summary>
public sealed class ShopCopy
{
  static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

  public ShopCopy(ShopDb db, string businessId) { Db = db; BusinessId = businessId; }
  public ShopDb Db { get; }
  public string BusinessId { get; }

  public bool Ready => Db.Read(t => t.Kv("detail") != null);
  public JsonNode? Detail => Db.Read(t => t.Kv("detail"));
  public Device? Device => Db.Read(t => t.Kv("device") is { } d ? d.Deserialize<Device>(Web) : null);

  public List<OutboxRow> Outbox() => Db.Read(t =>
    t.Rows("SELECT * FROM outbox ORDER BY seq DESC", Row));

  internal static OutboxRow Row(SqliteDataReader r) => new(
    r.GetInt64(r.GetOrdinal("seq")), r.GetString(r.GetOrdinal("id")), r.GetString(r.GetOrdinal("kind")),
    r.GetString(r.GetOrdinal("method")), r.GetString(r.GetOrdinal("path")),
    r.IsDBNull(r.GetOrdinal("body")) ? null : JsonNode.Parse(r.GetString(r.GetOrdinal("body"))),
    r.GetString(r.GetOrdinal("key")), r.GetString(r.GetOrdinal("label")), r.GetString(r.GetOrdinal("status")),
    r.IsDBNull(r.GetOrdinal("error")) ? null : r.GetString(r.GetOrdinal("error")),
    r.GetString(r.GetOrdinal("created_at")));

  /// <summary>Number of writes in the outbox, and how many of them failed.</summary>
  public (int pending, int failed) Count() => Db.Read(t => (
    (int)(long)(t.Scalar("SELECT count(*) FROM outbox") ?? 0L),
    (int)(long)(t.Scalar("SELECT count(*) FROM outbox WHERE status = 'failed'") ?? 0L)));

  /// <summary>A series' next number may only move forward: a higher number kept here stays.</summary>
  internal static void KeepSeries(ShopTx t, IReadOnlyList<DeviceSeries> series)
  {
    // The whole list is replaced, but each series' counter is only raised, so a number already
    // used on this computer is never handed out again.
    t.PutKv("series", JsonSerializer.SerializeToNode(series, Web));
    foreach (var s in series)
    {
      // A missing counter reads as null and takes the server's number; a lower stored one is
      // raised to it.
      var at = (int?)t.Kv("seq:" + s.Id);
      if (at == null || at < s.NextNumber) t.PutKv("seq:" + s.Id, (JsonNode)s.NextNumber);
    }
  }

  internal void KeepDevice(Device device, IReadOnlyList<DeviceSeries> series) => Db.Write(t =>
  {
    t.PutKv("device", JsonSerializer.SerializeToNode(device, Web));
    KeepSeries(t, series);
  });

  public void KeepServerProduct(JsonNode product) => Db.Write(t => t.Exec(
    "INSERT INTO products (id, doc, pending) VALUES ($1, $2, 0) ON CONFLICT (id) DO UPDATE SET doc = excluded.doc, pending = 0",
    (string)product["id"]!, product));

  public void KeepParty(JsonNode party) => Db.Write(t => t.Exec(
    "INSERT INTO parties (id, doc, pending) VALUES ($1, $2, 0) ON CONFLICT (id) DO UPDATE SET doc = excluded.doc, pending = 0",
    (string)party["id"]!, party));

  /// <summary>An outbox row as it is sent: the path without its leading '/', the body as
  /// ReturnForServer gives it (a DELETE keeps none), and the row's key as the Idempotency-Key.</summary>
  public (string Url, JsonNode Body, string Version) Path(OutboxRow r) =>
    (r.Path.TrimStart('/'), ReturnForServer(r.Body) ?? new JsonObject(), r.Key);

  public void DropPending(string list, string id) => Db.Write(t =>
  {
    if (t.Kv("pending:" + list) is not JsonArray all) return;
    // Keeps every entry whose id differs; entries are cloned because a node can belong to only one
    // parent array.
    t.PutKv("pending:" + list, new JsonArray([.. all.Where(x => (string?)x?["id"] != id).Select(x => x?.DeepClone())]));
  });

  /// <summary>Return lines carry the original bill's id per line (it counts returns against it),
  /// so a line remembers which bill line it is to and the sale still waiting in the outbox can
  /// show that id by the time a return that references it is sent.</summary>
  public JsonNode? ReturnForServer(JsonNode? body)
  {
    // Bodies without a return object pass through untouched.
    if (body?["return"] is not JsonObject ret) return body;
    var invoiceId = (string?)ret["invoiceId"];
    var invoice = invoiceId == null ? null : Db.Read(t =>
      t.Scalar("SELECT doc FROM invoices WHERE id = $1", invoiceId) is string d ? JsonNode.Parse(d) : null);
    // The caller's body is cloned and never changed; only the copy gets the rewritten lines.
    var copy = body.DeepClone();
    var lines = new JsonArray();
    foreach (var line in (ret["lines"]?.AsArray() ?? []))
    {
      var row = (JsonObject)line!.DeepClone();
      var lineNo = row["lineNo"];
      row.Remove("lineNo");
      // lineNo values are matched as JSON text, so 1 and "1" do not match.
      var invoiceLine = lineNo == null ? null : invoice?["lines"]?.AsArray().FirstOrDefault(x =>
        x?["lineNo"]?.ToJsonString() == lineNo.ToJsonString());
      // If the bill or its line is not in the local copy yet, the line goes out without
      // invoiceLineId.
      if ((string?)invoiceLine?["id"] is { } id) row["invoiceLineId"] = id;
      lines.Add(row);
    }
    copy["return"]!["lines"] = lines;
    return copy;
  }

  /// <summary>Keeps the server's bill; its stock and balance effect counts as sent.</summary>
  public void KeepServerInvoice(JsonNode invoice) => Db.Write(t =>
  {
    // shop and offline are stripped before storing, matching the bill form the invoices table
    // keeps.
    var doc = invoice.DeepClone().AsObject();
    doc.Remove("shop");
    doc.Remove("offline");
    var id = (string)doc["id"]!;
    t.Exec(
      "INSERT INTO invoices (id, doc, pending, created_at) VALUES ($1, $2, 0, $3)" +
      "\r\nON CONFLICT (id) DO UPDATE SET doc = excluded.doc, pending = 0, created_at = excluded.created_at",
      id, doc, (string?)doc["createdAt"] ?? "");
    // If this computer made the bill, its deltas already exist and only need marking sent; adding
    // them again would count the sale twice.
    if (t.Exec("UPDATE deltas SET sent = 1 WHERE op_id = $1", id) > 0) return;
    // not made here: its effect is already on the server
    var branchId = (string?)doc["branchId"];
    foreach (var row in doc["lines"]?.AsArray() ?? [])
    {
      var variantId = (string?)row?["variantId"];
      if (variantId != null && branchId != null && TracksStock(t, variantId))
        AddDelta(t, id, "stock", branchId, variantId, -Qty.ToMilli((string)row!["baseQty"]!), true);
    }
    if ((string?)doc["partyId"] is { } partyId)
      AddDelta(t, id, "balance", partyId, "", Js.Whole(doc["totalPaise"]) - Js.Whole(doc["paidPaise"]), true);
  });

  static bool TracksStock(ShopTx t, string variantId) =>
    t.Scalar("SELECT json_extract(p.doc, '$.trackStock') FROM products p, json_each(p.doc, '$.variants') v" +
      "\r\nWHERE json_extract(v.value, '$.id') = $1 LIMIT 1", variantId) is long on && on == 1;

  internal static void AddDelta(ShopTx t, string opId, string kind, string a, string b, long amount, bool sent) =>
    t.Exec("INSERT INTO deltas (op_id, kind, a, b, amount, sent) VALUES ($1, $2, $3, $4, $5, $6)",
      opId, kind, a, b, amount, sent);

  public void Discard(string id)
  {
    Db.Write(t =>
    {
      // All removals share one transaction, so the outbox entry and its stock and khata effect go
      // together.
      t.Exec("DELETE FROM outbox WHERE id = $1", id);
      t.Exec("DELETE FROM deltas WHERE op_id = $1", id);
      // Only rows made here are deleted; copies already confirmed by the server stay.
      t.Exec("DELETE FROM invoices WHERE id = $1 AND pending = 1", id);
      t.Exec("DELETE FROM parties WHERE id = $1 AND pending = 1", id);
      t.Exec("DELETE FROM products WHERE id = $1 AND pending = 1", id);
    });
    // Pending lists sit in kv and are cleared in separate writes after the transaction above.
    foreach (var list in new[] { "payments", "expenses", "purchases", "returns" })
      DropPending(list, id);
  }
}
