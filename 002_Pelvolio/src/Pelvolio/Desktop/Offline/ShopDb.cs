/*
 * Keeps one shop's offline SQLite file. The constructor creates the folder, switches the file to
 * WAL and creates or checks the schema through user_version. Every Read or Write after that opens
 * its own pooled connection through Open, runs the work in one transaction and disposes the
 * connection. Gone is static and keyed by the normalised path, so it is shared by every ShopDb in
 * the process. Once Delete marks a file there, each later Open on it throws LOGGED_OUT until a new
 * ShopDb is constructed for that file.
 */
using System.Collections.Concurrent;
using Pelvolio.Desktop.Api;
using Microsoft.Data.Sqlite;

namespace Pelvolio.Desktop.Offline;

/// <summary>The offline copy of one shop: the catalogue, stock, bills, the khata and the
/// outbox of work to send once the internet comes back.</summary>
public sealed class ShopDb
{
  const int Version = 1;

  const string Schema1 = """
    -- key / value: device, series, counters, shop detail, last pull time
    CREATE TABLE kv (key TEXT PRIMARY KEY, value TEXT NOT NULL);
    -- products as GET /products/:id sends them; pending = made here, not sent yet
    CREATE TABLE products (id TEXT PRIMARY KEY, doc TEXT NOT NULL, pending INTEGER NOT NULL DEFAULT 0);
    CREATE TABLE stock (branch_id TEXT NOT NULL, variant_id TEXT NOT NULL, qty_milli INTEGER NOT NULL,
                        PRIMARY KEY (branch_id, variant_id));
    -- parties with the server's balance; pending = made here, not sent yet
    CREATE TABLE parties (id TEXT PRIMARY KEY, doc TEXT NOT NULL, pending INTEGER NOT NULL DEFAULT 0);
    CREATE TABLE party_rates (party_id TEXT NOT NULL, variant_id TEXT NOT NULL, rate_paise INTEGER NOT NULL,
                              PRIMARY KEY (party_id, variant_id));
    -- bills (GET /sales/invoices/:id without the shop); pending = made offline
    CREATE TABLE invoices (id TEXT PRIMARY KEY, doc TEXT NOT NULL, pending INTEGER NOT NULL DEFAULT 0,
                           created_at TEXT NOT NULL DEFAULT '');
    CREATE INDEX invoices_created ON invoices (created_at);
    -- work done offline, sent to the server in this order
    CREATE TABLE outbox (seq INTEGER PRIMARY KEY AUTOINCREMENT, id TEXT NOT NULL UNIQUE, kind TEXT NOT NULL,
                         method TEXT NOT NULL, path TEXT NOT NULL, body TEXT, key TEXT NOT NULL,
                         label TEXT NOT NULL, status TEXT NOT NULL, error TEXT, created_at TEXT NOT NULL);
    -- the effect of that work on stock / khata until a pull brings the server's numbers
    CREATE TABLE deltas (seq INTEGER PRIMARY KEY AUTOINCREMENT, op_id TEXT NOT NULL, kind TEXT NOT NULL,
                         a TEXT NOT NULL, b TEXT NOT NULL, amount INTEGER NOT NULL, sent INTEGER NOT NULL);
    CREATE INDEX deltas_op ON deltas (op_id);
    -- the last server answer of other screens, shown without internet
    CREATE TABLE cache (key TEXT PRIMARY KEY, value TEXT NOT NULL, at TEXT NOT NULL);
    """;

  public string File { get; }
  /// <summary>
  /// Paths from Key that Delete has marked as logged out; only the constructor clears an entry.
  /// </summary>
  static readonly ConcurrentDictionary<string, bool> Gone = new();
  /// <summary>
  /// Counts successful commits only, because Write increments it after tx.Commit returns.
  /// </summary>
  long _writes;

  /// <summary>Where one person's database for one shop is.</summary>
  public static string PathFor(string userId, string businessId)
  {
    string[] parts = [Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
      "Pelvolio", "native", "shops", userId + "-" + businessId + ".db"];
    return System.IO.Path.Combine(parts);
  }

  public ShopDb(string file)
  {
    File = file;
    // Constructing a ShopDb again lifts a logout mark that Delete left for the same file.
    Gone.TryRemove(Key(file), out _);
    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
    using var c = Open();
    using (var pragma = c.CreateCommand())
    {
      pragma.CommandText = "PRAGMA journal_mode = WAL";
      pragma.ExecuteNonQuery();
    }
    Write(t =>
    {
      // A brand-new file reports user_version 0, so Schema1 runs once and the version is then
      // written as 1.
      var version = (long)(t.Scalar("PRAGMA user_version") ?? 0L);
      if (version > Version)
        throw new InvalidOperationException($"{file} was made by a newer Pelvolio (version {version}).");
      if (version < 1) t.Exec(Schema1);
      t.Exec($"PRAGMA user_version = {Version}");
    });
  }

  /// <summary>
  /// Full path upper-cased, so a relative and an absolute spelling, or paths differing only in
  /// letter case, share one Gone entry.
  /// </summary>
  static string Key(string file) => System.IO.Path.GetFullPath(file).ToUpperInvariant();

  SqliteConnection Open()
  {
    if (Gone.ContainsKey(Key(File)))
      throw new ApiException(401, "LOGGED_OUT", "Logged out on this computer.", "इस कंप्यूटर पर लॉग आउट हो गया।");
    var c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = File, Pooling = true }.ToString());
    // SQLite codes 5 (busy) and 14 (cannot open) are retried with waits of 100, 200, 300 and 400
    // ms; a fifth failure, or any other error, propagates.
    for (var tries = 1; ; tries++)
    {
      try { c.Open(); break; }
      catch (SqliteException e) when ((e.SqliteErrorCode == 5 || e.SqliteErrorCode == 14) && tries < 5)
      { Thread.Sleep(100 * tries); }
    }
    using var pragma = c.CreateCommand();
    // Set on every connection Open returns: full sync on each commit and up to 10 s of waiting on
    // a locked database.
    pragma.CommandText = "PRAGMA synchronous = FULL; PRAGMA busy_timeout = 10000";
    pragma.ExecuteNonQuery();
    return c;
  }

  public T Read<T>(Func<ShopTx, T> work)
  {
    using var c = Open();
    // The transaction is disposed without Commit, so Read never keeps changes; deferred means it
    // takes no lock until the first statement.
    using var tx = c.BeginTransaction(deferred: true);
    return work(new ShopTx(c, tx));
  }

  /// <summary>Runs inside one transaction; nothing half-finished is ever committed.</summary>
  public T Write<T>(Func<ShopTx, T> work)
  {
    using var c = Open();
    using var tx = c.BeginTransaction();
    // If work throws, Commit is skipped and disposing the transaction rolls everything back.
    var value = work(new ShopTx(c, tx));
    tx.Commit();
    Interlocked.Increment(ref _writes);
    return value;
  }

  /// <summary>Committed writes since this process started; the save indicator watches it.</summary>
  public long Writes => Interlocked.Read(ref _writes);

  public void Write(Action<ShopTx> work) => Write(t => { work(t); return 0; });

  /// <summary>Removing the shop's file from this computer is what logging out here does.</summary>
  public static void Delete(string file)
  {
    // Marked first so any Open that starts during the deletion fails instead of recreating the
    // file.
    Gone[Key(file)] = true;
    SqliteConnection.ClearAllPools(); // pooled connections would keep the file open
    // The WAL and shared-memory files go too; each path gets up to 20 tries 50 ms apart, and the
    // twentieth IOException propagates.
    foreach (var path in new[] { file, file + "-wal", file + "-shm" })
      for (var tries = 1; System.IO.File.Exists(path); tries++)
      {
        try { System.IO.File.Delete(path); }
        catch (IOException) when (tries < 20) { Thread.Sleep(50); SqliteConnection.ClearAllPools(); }
      }
  }
}
