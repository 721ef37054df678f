using System.Text.Json.Nodes;

namespace ZenroZo.Application;

/// <summary>
/// What a view model needs from a server: reads, writes and raw bytes. Every member
/// past Get has a throwing default, so a server implements only what it serves.
/// </summary>
public interface IServer
{
    /// <summary>
    /// Only read is required; a server that overrides nothing else still serves every Get-based
    /// view.
    /// </summary>
    Task<JsonNode> Get(string path);

    /// <summary>
    /// The idempotency key is optional; a server that ignores it sends the request as-is.
    /// </summary>
    Task<JsonNode> Send(string method, string path, JsonNode body, string? idempotencyKey = null) =>
        throw new NotSupportedException("This server only reads.");

    // ---------- bytes (product images only) ----------

    /// Raw bytes up.
    Task<JsonNode> SendBytes(string method, string path, byte[] bytes, string contentType) =>
        throw new NotSupportedException("This server takes no files.");

    /// Raw bytes down. The path is relative to the server's base.
    Task<byte[]> GetBytes(string path) =>
        throw new NotSupportedException("This server gives no files.");
}

/// An Error that carries its stable ERROR_CODE (and server message),
/// so a view model can branch the same way on any client.
public sealed class ServerError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    /// <summary>
    /// Per-field messages keyed by field name; empty when the server named no fields, so lookups
    /// need no null check.
    /// </summary>
    public IReadOnlyDictionary<string, string> Fields { get; init; } = new Dictionary<string, string>();
}
