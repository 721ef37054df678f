using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Offline;
using Pelvolio.Desktop.Rules;
using ZenroZo.Application;

namespace ZenroZo.Infrastructure.Offline;

/// <summary>
/// The loop keeping a shop's copy in
/// step. A round pushes what the shop kept while offline and, on its
/// own clock, pulls what changed on the server. Sales move first, because
/// nothing else is urgent.
///
/// Rounds run one at a time, and when the network returns the first
/// request doubles as the first attempt — reaching the server *is* the check.
/// </summary>
public sealed class OfflineSync : System.IDisposable
{
    public const string DeviceName = "ZenroZo PC";
    public static readonly System.TimeSpan PushEvery = System.TimeSpan.FromSeconds(30);
    public static readonly System.TimeSpan PullEvery = System.TimeSpan.FromMinutes(2);

    private readonly ShopCopy _shop;
    private readonly IServer _server;
    private readonly object _gate = new();
    private readonly object _state = new();
    private System.Threading.Timer? _timer;
    private System.Threading.Tasks.Task? _running;
    private System.DateTime _lastPull = System.DateTime.MinValue;

    public OfflineSync(ShopCopy shop, IServer server)
    {
        _shop = shop;
        _server = server;
        State = OfflineState.Start with { Ready = shop.Ready };
        Counted();
    }

    public OfflineState State { get; private set; }

    /// <summary>Raised when the state changes, on whichever thread made the
    /// change; the view marshals to its own thread.</summary>
    public event System.Action<OfflineState>? Changed;

    /// <summary>Raised when a round brought something in, for the screen to
    /// pick up.</summary>
    public event System.Action? Synced;

    public ShopCopy Shop => _shop;

    private string Root => "businesses/" + _shop.BusinessId;

    /// <summary>Begin the rounds: every 30 seconds, right away when the
    /// network returns, and one immediately. Stop with <see cref="Dispose"/>.</summary>
    public void Start()
    {
        _timer = new System.Threading.Timer(
            _ => Run(),
            null,
            PushEvery,
            PushEvery);
        NetworkChange.NetworkAvailabilityChanged += OnNetwork;
        Run(pull: true);
    }

    public System.Threading.Tasks.Task Current
    {
        get
        {
            lock (_gate)
            {
                return _running ?? System.Threading.Tasks.Task.CompletedTask;
            }
        }
    }

    public void Dispose()
    {
        NetworkChange.NetworkAvailabilityChanged -= OnNetwork;
        _timer?.Dispose();
        _timer = null;
    }

    private void OnNetwork(object? sender, NetworkAvailabilityEventArgs e)
    {
        if (e.IsAvailable)
        {
            Run(pull: true);
        }
    }

    /// <summary>
    /// The server could not be reached: the network is gone, or it is holding
    /// nothing for this service. Every other code means just that code.
    /// </summary>
    public static bool Unreachable(System.Exception e) =>
        e is HttpRequestException or System.Threading.Tasks.TaskCanceledException
            or ServerError { Status: 502 or 503 or 504 };

    /// <summary>Start a round unless one is running, and return the round
    /// that runs.</summary>
    public System.Threading.Tasks.Task Run(bool pull = false)
    {
        lock (_gate)
        {
            // A round that is still running absorbs every later call, and its pull flag wins. A
            // pull asked for mid-round waits for the next round or the pull clock.
            if (_running == null || _running.IsCompleted)
            {
                // Task.Run moves the round off the caller's thread, so Start, the timer and the
                // network event return at once; _running is set under the gate, so two triggers
                // share one round.
                _running = System.Threading.Tasks.Task.Run(() => Round(pull));
            }

            return _running;
        }
    }

    private async System.Threading.Tasks.Task Round(bool forcePull)
    {
        try
        {
            var device = await EnsureDevice();
            if (device == null)
            {
                Counted();
                return;
            }

            // A sale has been waiting its whole time offline: it goes first.
            var pushedAll = await Push();
            // The rest is everything the office did, pulled on its own clock.
            if (forcePull || !pushedAll || (System.DateTime.UtcNow - _lastPull) >= PullEvery)
            {
                await Pull(device);
                Synced?.Invoke();
            }

            Update(s => s with { Online = true, Error = null, LastSync = System.DateTimeOffset.Now });
        }
        catch (System.Exception e) when (Unreachable(e))
        {
            // This filter only catches unreachable errors, so Online is always false here and
            // Error is kept from the last round.
            Update(s => s with { Online = !Unreachable(e) });
        }
        catch (ServerError e)
        {
            // A non-gateway ServerError means the server answered, so the machine counts as online
            // while the message is shown.
            Update(s => s with { Online = true, Error = e.Message });
        }
        catch (System.Exception e)
        {
            Update(s => s with { Error = e.Message });
        }

        // Recounting after every outcome keeps Pending and Failed in step with whatever Push
        // deleted or marked failed before a throw.
        Counted();
    }

    /// <summary>The network answered, or did not.</summary>
    public void SetOnline(bool online) =>
        Update(s => s with { Online = online });

    /// <summary>A sale was just kept by hand: the header can say so without
    /// waiting for the next count.</summary>
    public void Recount() => Counted();

    private void Counted()
    {
        try
        {
            var (pending, failed) = _shop.Count();
            var ready = _shop.Ready;
            Update(s => s with
            {
                Pending = pending,
                Failed = failed,
                Ready = ready,
            });
        }
        catch (System.Exception reason) when (
            reason is Microsoft.Data.Sqlite.SqliteException
                or System.IO.IOException
                or System.ObjectDisposedException)
        {
            // Reading the count is pure bookkeeping: a failure here is the
            // database going away, and the user is signing out or has quit.
        }
    }

    private void Update(System.Func<OfflineState, OfflineState> change)
    {
        OfflineState latest;
        lock (_state)
        {
            latest = change(State);
            // Records compare by value, so an unchanged state raises no Changed event.
            if (latest == State)
            {
                return;
            }

            State = latest;
        }

        // The event fires outside the lock, so a handler that calls back into Update cannot
        // deadlock on _state.
        Changed?.Invoke(latest);
    }

    /// <summary>
    /// This install's machine for the shop, registered on demand. Null while
    /// the user holds no such capability or no branch to count in — a
    /// membership can change on the office's terms, mid-round.
    /// </summary>
    private async System.Threading.Tasks.Task<Device?> EnsureDevice()
    {
        // The detail is the one call that decides everything about this
        // round: the capability, the branch to count in, and whether what is
        // already held is still current.
        var detail = await _server.Get(Root);
        var me = detail["me"];
        // A user without sales.finalize gets no device and the round ends without pushing or
        // pulling.
        if (!me!["permissions"]!.AsArray().Any(p => (string)p! == "sales.finalize"))
        {
            return null;
        }

        var branchId = (string?)CounterBranch(detail)?["id"];
        if (branchId == null)
        {
            return null;
        }

        var held = _shop.Device;
        // A held device is reused only for the same branch; a branch change falls through to
        // register again under the same id.
        if (held != null && held.BranchId == branchId)
        {
            return held;
        }

        // Registration is keyed by the id, so a moved branch registers the
        // same machine again.
        var id = held?.Id ?? _shop.Db.Write(tx =>
        {
            // The stored id is read and written in one write transaction, so a fresh GUID is made
            // only when none is kept.
            if ((string?)tx.Kv("deviceId") is string stored)
            {
                return stored;
            }

            var fresh = System.Guid.NewGuid().ToString();
            tx.PutKv("deviceId", fresh);
            return fresh;
        });

        var registered = await _server.Send(
            "POST",
            Root + "/sync/devices/" + id,
            new JsonObject
            {
                ["name"] = DeviceName,
                ["branchId"] = branchId,
                // A desktop registers as a PC, not a till.
                ["kind"] = "pc",
            });
        var device = JsonSerializer.Deserialize<Device>(registered!["device"], Pelvolio.Desktop.Api.Json.Options)!;
        _shop.KeepDevice(
            device,
            JsonSerializer.Deserialize<System.Collections.Generic.List<DeviceSeries>>(
                registered["series"],
                Pelvolio.Desktop.Api.Json.Options)!);
        return device;
    }

    /// <summary>
    /// The branch to count in on `/sync` — the branch a user's badges exist
    /// for. An "all branches" user falls back to the business's default, then
    /// its first active branch.
    /// </summary>
    public static JsonNode? CounterBranch(JsonNode detail)
    {
        var me = detail["me"];
        var all = (bool?)me?["allBranches"] ?? false;
        // A missing branchIds list becomes an empty set, so a user who is not allBranches then
        // matches no branch and gets null.
        var mine = me?["branchIds"]?.AsArray().Select(b => (string?)b).ToHashSet()
            ?? [];
        var candidates = (detail["branches"]?.AsArray() ?? [])
            .Where(b => (bool?)b?["active"] ?? false)
            .Where(b => all || mine.Contains((string?)b?["id"]))
            .ToList();
        // A default branch wins only if it is active and allowed; otherwise the first allowed
        // active branch in server order is used.
        return candidates.FirstOrDefault(b => (bool?)b["isDefault"] ?? false)
            ?? candidates.FirstOrDefault();
    }

    /// <summary>
    /// Every queued row, in order. One failing for good does not hold back
    /// the rows behind it; see the body of the method for why a dependent
    /// behind a failed bill waits.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> Push()
    {
        // A failed bill leaves its adjustments behind in the queue; sending
        // one would get a rejection of its own, so they wait.
        var skip = new System.Collections.Generic.HashSet<long>();
        var billFailed = false;
        // The query runs once before the loop, so rows queued during this push wait for the next
        // round.
        foreach (var r in _shop.Db.Read(t => t.Rows<OutboxRow>(
                     "SELECT * FROM outbox WHERE status = 'pending' ORDER BY seq",
                     ShopCopy.Row)))
        {
            // After a failed bill, every later invoice row is skipped for the rest of this push,
            // not only the rows for the same bill.
            if (skip.Contains(r.Seq) || (billFailed && r.Kind == "invoice"))
            {
                continue;
            }

            string? reason;
            try
            {
                var path = _shop.Path(r);
                // Any exception not caught below escapes Push and ends the round; that row stays
                // pending.
                await _server.Send(r.Method, path.Url, path.Body, path.Version);
                reason = null;
            }
            catch (System.Exception e) when (
                Unreachable(e)
                    || e is ServerError { Status: >= 500 }
                    || e is System.Net.Http.HttpRequestException)
            {
                // Not the row's fault: keep it and try again at the next round.
                return false;
            }
            catch (ServerError e)
            {
                // A rejection is for good. Rows further down for the same
                // bill would be rejected too; they wait instead.
                reason = e.Message;
                // Rows without an invoice id in their body leave no dependents to skip.
                var changed = (string?)r.Body["invoice"]?["id"];
                if ((r.Kind == "invoice" || r.Kind == "adjust") && changed != null)
                {
                    // Following invoice and adjust rows are scanned in seq order and skipped until
                    // one names another invoice. Only a contiguous run for the same bill is held
                    // back.
                    foreach (var q in _shop.Db.Read(t => t.Rows<OutboxRow>(
                                 "SELECT * FROM outbox WHERE status = 'pending'" +
                                     " AND kind IN ('invoice', 'adjust') AND seq > $1 ORDER BY seq",
                                 ShopCopy.Row,
                                 r.Seq)))
                    {
                        if ((string?)q.Body["invoice"]?["id"] != changed)
                        {
                            // The scan stops at the first row for another bill, even if more rows
                            // for the failed one follow later.
                            break;
                        }

                        skip.Add(q.Seq);
                        billFailed |= q.Kind == "invoice";
                    }
                }
            }

            if (reason == null)
            {
                _shop.Db.Write(t =>
                {
                    // The outbox delete and the sent flag are written in one transaction, so a
                    // sent row is never left pending with unmarked deltas.
                    t.Exec("DELETE FROM outbox WHERE seq = $1", r.Seq);
                    // The row's deltas are sent; the next pull clears them.
                    t.Exec("UPDATE deltas SET sent = 1 WHERE op_id = $1", r.Id);
                });
            }
            else
            {
                _shop.Db.Write(t => t.Exec(
                    "UPDATE outbox SET status = 'failed', error = $2 WHERE seq = $1",
                    r.Seq,
                    reason));
            }
        }

        // True means the queue was walked to the end; false means the server dropped out partway
        // through.
        return true;
    }

    /// <summary>
    /// What the office changed since this copy was last asked: the business
    /// detail, the products and stock, the parties and their rates, the
    /// series the shop draws from, and the invoices.
    /// </summary>
    private async System.Threading.Tasks.Task Pull(Device device)
    {
        var since = _shop.Db.Read(t =>
            (bool?)t.Kv("pulled") == true ? (string?)t.Kv("serverTime") : null);
        var body = await _server.Get(ShopServer.Path(
            _shop.BusinessId,
            "/sync/pull",
            ("deviceId", device.Id),
            ("since", since)));

        // The whole pull is applied in one write transaction, so a bad field or failed insert
        // leaves the old copy whole.
        _shop.Db.Write(t =>
        {
            t.PutKv("detail", new JsonObject
            {
                ["business"] = body["business"]?.DeepClone(),
                ["branches"] = body["branches"]?.DeepClone(),
                ["me"] = body["me"]?.DeepClone(),
                ["plan"] = body["plan"]?.DeepClone(),
            });
            t.PutKv("shops", body["shops"]?.DeepClone());
            t.PutKv("offers", body["offers"]?.DeepClone() ?? new JsonArray());
            ShopCopy.KeepSeries(
                t,
                JsonSerializer.Deserialize<System.Collections.Generic.List<DeviceSeries>>(
                    body["series"],
                    Pelvolio.Desktop.Api.Json.Options)!);

            // A row with a change still pending is this user's own entry,
            // not yet echoed by the office: it stays.
            t.Exec("DELETE FROM products WHERE pending = 0");
            foreach (var p in body["products"]!.AsArray())
            {
                t.Exec(
                    "INSERT INTO products (id, doc, pending) VALUES ($1, $2, 0)" +
                        " ON CONFLICT (id) DO UPDATE SET doc = excluded.doc, pending = 0",
                    (string)p!["id"]!,
                    p);
            }

            // Stock and party rates have no pending column and are replaced outright on every
            // pull.
            t.Exec("DELETE FROM stock");
            foreach (var s in body["stock"]!.AsArray())
            {
                t.Exec(
                    "INSERT INTO stock (branch_id, variant_id, qty_milli) VALUES ($1, $2, $3)",
                    (string)s!["branchId"]!,
                    (string)s["variantId"]!,
                    Qty.ToMilli((string)s["qty"]!));
            }

            t.Exec("DELETE FROM parties WHERE pending = 0");
            foreach (var p in body["parties"]!.AsArray())
            {
                t.Exec(
                    "INSERT INTO parties (id, doc, pending) VALUES ($1, $2, 0)" +
                        " ON CONFLICT (id) DO UPDATE SET doc = excluded.doc, pending = 0",
                    (string)p!["id"]!,
                    p);
            }

            t.Exec("DELETE FROM party_rates");
            foreach (var r in body["partyRates"]!.AsArray())
            {
                t.Exec(
                    "INSERT INTO party_rates (party_id, variant_id, rate_paise) VALUES ($1, $2, $3)",
                    (string)r!["partyId"]!,
                    (string)r["variantId"]!,
                    Js.Whole(r["ratePaise"]!));
            }

            // A full pull rebuilds the history; an incremental one only adds.
            if ((bool?)body["full"] == true)
            {
                t.Exec("DELETE FROM invoices WHERE pending = 0");
            }

            foreach (var doc in body["invoices"]!.AsArray())
            {
                t.Exec(
                    "INSERT INTO invoices (id, doc, pending, created_at) VALUES ($1, $2, 0, $3)\n" +
                        "ON CONFLICT (id) DO UPDATE SET doc = excluded.doc, pending = 0," +
                        " created_at = excluded.created_at",
                    (string)doc!["id"]!,
                    doc,
                    (string?)doc["createdAt"] ?? "");
            }

            // Deltas already sent are covered by the office's own rows now.
            t.Exec("DELETE FROM deltas WHERE sent = 1");

            // serverTime and pulled are written last in the same transaction, so the next since
            // moves forward only when this pull has been applied.
            t.PutKv("serverTime", body["serverTime"]?.DeepClone());
            t.PutKv("pulled", true);
        });

        // This is set only after a successful write; a failed pull leaves the clock alone, so the
        // next round pulls again.
        _lastPull = System.DateTime.UtcNow;
    }

}
