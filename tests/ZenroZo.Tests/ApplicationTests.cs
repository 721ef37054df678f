/*
 * These tests check the store form and ShopSession.Load against an in-memory IServer. FakeServer
 * answers GET from a map of paths and hands back a clone of each page. It records every Send with
 * a cloned body and leaves the reply to OnSend. The session tests follow Load's calls: it reads
 * "me", picks the pharmacy membership or creates one, and then reads that business.
 */
using System.Text.Json.Nodes;
using ZenroZo.Application;

namespace ZenroZo.Tests;

public class ApplicationTests
{
    /// <summary>Answers GET from a map of paths and records what was sent.</summary>
    private sealed class FakeServer(Dictionary<string, JsonNode> pages) : IServer
    {
        /// <summary>
        /// Bodies are stored as clones, so later changes to a body by the caller cannot alter what
        /// was recorded.
        /// </summary>
        public List<(string Method, string Path, JsonNode Body)> Sent { get; } = [];
        public Func<string, string, JsonNode, JsonNode>? OnSend { get; init; }

        public Task<JsonNode> Get(string path) => Task.FromResult(pages[path].DeepClone());

        public Task<JsonNode> Send(string method, string path, JsonNode body, string? idempotencyKey = null)
        {
            Sent.Add((method, path, body.DeepClone()));
            // OnSend is dereferenced without a check, so a test whose Load sends anything must set
            // it. With it unset, the call throws a NullReferenceException.
            return Task.FromResult(OnSend!(method, path, body));
        }
    }

    /// <summary>
    /// Writing JSON with single quotes keeps the test strings short. Every apostrophe is replaced,
    /// so no value here may contain one.
    /// </summary>
    private static JsonNode J(string json) => JsonNode.Parse(json.Replace('\'', '"'))!;

    /// <summary>
    /// The $$ raw string keeps single braces as literal JSON and fills in {{id}}. The permissions
    /// hold sales.finalize but not settings.edit, which the Can checks rely on.
    /// </summary>
    private static JsonNode Business(string id) => JsonNode.Parse($$"""
        { "business": { "id": "{{id}}", "name": "Shree Medicals", "businessType": "pharmacy" },
          "me": { "role": "owner", "permissions": ["sales.finalize", "stock.adjust"] } }
        """)!;

    [Fact]
    public void StoreForm_good_form_has_no_errors_and_sends_only_what_is_filled()
    {
        // The name has padding and the GSTIN is lowercase, so Body must trim the one and
        // upper-case the other. City is never given, and Body leaves it out rather than sending it
        // empty.
        var form = new StoreForm(" Shree Medicals ", "27", "regular", "27abcde1234f1z5",
            Phone: "+91 98765 43210", DrugLicence20: "MH-20-1234");
        Assert.Empty(form.Errors());
        var body = form.Body();
        Assert.Equal("Shree Medicals", (string?)body["name"]);
        Assert.Equal("27ABCDE1234F1Z5", (string?)body["gstin"]);
        // The drug licence goes under a nested settings object, not at the top level of the body.
        Assert.Equal("MH-20-1234", (string?)body["settings"]!["drugLicence20"]);
        Assert.False(body.ContainsKey("city"));

        // This form has an empty name, no state, and a six-digit pincode starting with 0. With
        // "regular" and no GSTIN, the GSTIN is refused too. Errors maps each field to a message
        // key.
        var bad = new StoreForm("", "", "regular", Pincode: "012345");
        Assert.Equal(new Dictionary<string, string>
        {
            ["name"] = "sh.nameShort", ["stateCode"] = "sh.chooseState",
            ["pincode"] = "sh.pincodeBad", ["gstin"] = "sh.gstinBad",
        }, bad.Errors());
    }

    [Fact]
    public async Task ShopSession_Load_reads_the_existing_pharmacy()
    {
        // A clinic membership comes first, so Load has to pick the pharmacy b1 by its business
        // type, not by its position.
        var server = new FakeServer(new()
        {
            ["me"] = J("{ 'user': { 'id': 'u1', 'name': 'Asha', 'phone': '9876543210', 'preferredLang': 'hi' }, 'memberships': [ { 'businessId': 'b0', 'businessType': 'clinic' }, { 'businessId': 'b1', 'businessType': 'pharmacy' } ] }"),
            ["businesses/b1"] = Business("b1"),
        });
        var session = await ShopSession.Load(server);
        Assert.NotNull(session);
        Assert.Equal("b1", session.BusinessId);
        Assert.Equal("Shree Medicals", session.ShopName);
        Assert.Equal("hi", session.PreferredLang);
        Assert.True(session.Can("sales.finalize"));
        Assert.False(session.Can("settings.edit"));
        // When a pharmacy already exists, loading sends nothing.
        Assert.Empty(server.Sent);
    }

    [Fact]
    public async Task ShopSession_Load_creates_a_pharmacy_when_the_account_has_none()
    {
        // With no memberships, Load must create the business. The creation POST answers with id
        // new1, and any other send gets an empty object.
        var server = new FakeServer(new()
        {
            ["me"] = J("{ 'user': { 'id': 'u1', 'name': 'Asha' }, 'memberships': [] }"),
            ["businesses/new1"] = Business("new1"),
        })
        { OnSend = (_, path, _) => path == "businesses/pharmacy" ? J("{ 'business': { 'id': 'new1' } }") : new JsonObject() };

        var session = await ShopSession.Load(server, new StoreForm("Shree Medicals", "27", DrugLicence20: "DL-1").Body());
        Assert.Equal("new1", session!.BusinessId);
        Assert.Equal(2, server.Sent.Count);
        Assert.Equal(("POST", "businesses/pharmacy"), (server.Sent[0].Method, server.Sent[0].Path));
        // The creating POST carries no settings. They follow in a PATCH to the new business, which
        // the next assertion checks.
        Assert.Null(server.Sent[0].Body["settings"]);
        Assert.Equal(("PATCH", "businesses/new1"), (server.Sent[1].Method, server.Sent[1].Path));
        Assert.Equal("DL-1", (string?)server.Sent[1].Body["settings"]!["drugLicence20"]);
    }

    [Fact]
    public async Task ShopSession_Load_without_a_store_gives_null_when_the_server_wants_a_name()
    {
        // Here "me" has no memberships key, and every send fails with a 422 naming the name field.
        // Without a store body, Load returns null instead of throwing.
        var server = new FakeServer(new()
        {
            ["me"] = J("{ 'user': { 'id': 'u1' } }"),
        })
        { OnSend = (_, _, _) => throw new ServerError(422, "VALIDATION_FAILED", "name") { Fields = new Dictionary<string, string> { ["name"] = "required" } } };
        Assert.Null(await ShopSession.Load(server));
    }
}
