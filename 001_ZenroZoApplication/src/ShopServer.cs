using System.Text.Json.Nodes;

namespace ZenroZo.Application;

/// <summary>
/// Scopes paths under the active business and forwards the optional idempotency
/// key. Every product and order route sits under /businesses/:businessId.
/// </summary>
// One per business, because the id is fixed at construction — a view model that learns its
// business later takes the IServer instead and scopes with Path() per call.
public sealed class ShopServer(IServer server, string businessId)
{
    /// <summary>The unscoped server underneath.</summary>
    public IServer Server => server;

    /// <summary>
    /// Empty query values are dropped by Path, e.g. ("q", "") adds nothing.
    /// </summary>
    public Task<JsonNode> Get(string rest, params (string Key, string? Value)[] query) =>
        server.Get(Path(businessId, rest, query));

    public Task<JsonNode> Post(string rest, JsonNode body, string? idempotencyKey = null) =>
        server.Send("POST", Path(businessId, rest), body, idempotencyKey);

    /// <param name="contentType">"image/jpeg" unless the caller says otherwise.</param>
    public Task<JsonNode> PutImage(string productId, byte[] bytes, string contentType = "image/jpeg") =>
        server.SendBytes("PUT", Path(businessId, $"/products/{productId}/image"), bytes, contentType);

    /// <summary>
    /// Raw bytes back as the imageUrl names them; a leading "/api/v1/" or "/" is dropped
    /// so the path is relative to the server's base.
    /// </summary>
    public Task<byte[]> Image(string imageUrl) =>
        server.GetBytes(imageUrl.StartsWith("/api/v1/", StringComparison.Ordinal) ? imageUrl["/api/v1/".Length..] : imageUrl.TrimStart('/'));

    /// <summary>
    /// Unlike Post, no idempotency key is forwarded.
    /// </summary>
    public Task<JsonNode> Patch(string rest, JsonNode body) =>
        server.Send("PATCH", Path(businessId, rest), body);

    /// <summary>
    /// Sent with an empty JSON object as the body, since Send always takes one.
    /// </summary>
    public Task<JsonNode> Delete(string rest) =>
        server.Send("DELETE", Path(businessId, rest), new JsonObject());

    // The business's own pictures. Same wire as PutImage, different
    // container: /businesses/:id/{kind} rather than .../products/:id/image.
    public Task<JsonNode> PutPicture(string kind, byte[] bytes, string contentType) =>
        server.SendBytes("PUT", Path(businessId, $"/{kind}"), bytes, contentType);

    public static string Path(string businessId, string rest,
        params (string Key, string? Value)[] query)
    {
        // Empty values are left out; keys and values are escaped as query components.
        var pairs = query.Where(q => !string.IsNullOrEmpty(q.Value))
                     .Select(q => $"{Uri.EscapeDataString(q.Key)}={Uri.EscapeDataString(q.Value!)}")
                     .ToList();
        // Rest is appended as-is, so it needs its own leading slash: Path("b1", "/products",
        // ("q","a b")) gives "businesses/b1/products?q=a%20b".
        return $"businesses/{businessId}{rest}" + (pairs.Count == 0 ? "" : "?" + string.Join('&', pairs));
    }
}
