using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

namespace Pelvolio.Desktop.Offline;

/// <summary>
/// Every command built here joins the one transaction passed in, so all statements commit or roll
/// back together.
/// </summary>
public sealed class ShopTx(SqliteConnection connection, SqliteTransaction transaction)
{
    private SqliteCommand Command(string sql, object?[] args)
    {
        var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = sql;
        for (int i = 0; i < args.Length; i++)
        {
            // Arguments bind positionally as $1, $2, ... so SQL text must number its placeholders
            // from 1 in argument order.
            command.Parameters.AddWithValue($"${i + 1}", args[i] switch
            {
                null => DBNull.Value,
                bool b => b ? 1 : 0,
                JsonNode j => j.ToJsonString(),
                var o => o,
            });
        }
        return command;
    }

    /// <summary>Run a statement; returns affected rows.</summary>
    public int Exec(string sql, params object?[] args)
    {
        using var command = Command(sql, args);
        return command.ExecuteNonQuery();
    }

    /// <summary>First column of the first row, null when the result is empty.</summary>
    public object? Scalar(string sql, params object?[] args)
    {
        using var command = Command(sql, args);
        var value = command.ExecuteScalar();
        // Both an empty result and a NULL column come back as null, so callers cannot tell them
        // apart.
        return value is DBNull ? null : value;
    }

    public List<T> Rows<T>(string sql, Func<SqliteDataReader, T> row, params object?[] args)
    {
        using var command = Command(sql, args);
        using var reader = command.ExecuteReader();
        var list = new List<T>();
        while (reader.Read()) list.Add(row(reader));
        return list;
    }

    /// <summary>A kv value as JSON, null when the key is absent.</summary>
    public JsonNode? Kv(string key)
    {
        var raw = Scalar("SELECT value FROM kv WHERE key = $1", key) as string;
        // A stored JSON "null" parses to a null node, which also looks like an absent key.
        return raw is null ? null : JsonNode.Parse(raw);
    }

    /// <summary>Set a kv value. A null value is stored as the JSON text "null".</summary>
    public void PutKv(string key, JsonNode? value) =>
        Exec(
            "INSERT INTO kv (key, value) VALUES ($1, $2) " +
            "ON CONFLICT (key) DO UPDATE SET value = excluded.value",
            key, value?.ToJsonString() ?? "null");
}
