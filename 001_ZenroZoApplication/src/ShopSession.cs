using System.Text.Json.Nodes;

namespace ZenroZo.Application;

/// <summary>
/// Who is signed in and for which pharmacy, and what they may do. The permission
/// set is what answers "may they."
/// </summary>
/// <param name="BusinessId">The active business.</param>
/// <param name="ShopName">Shown in the header; not an identity.</param>
/// <param name="BusinessType">The business's type as the server reports it.</param>
/// <param name="Role">Display only. Grants nothing.</param>
public sealed record ShopSession(
    string BusinessId, string ShopName, string BusinessType, string Role,
    string UserName, string Phone, IReadOnlySet<string> Permissions)
{
    /// <summary>Checks the permission set the server granted, never the role.</summary>
    public bool Can(string permission) => Permissions.Contains(permission);

    public string UserId { get; init; } = "";
    /// <summary>"en" or "hi"; anything else reads as "en".</summary>
    public string PreferredLang { get; init; } = "en";

    /// <summary>
    /// /me, the pharmacy membership, and that business's effective permission set. Creates
    /// a pharmacy first when the account holds none. Null when nobody is signed in, or when
    /// the server refuses to create one without a name and no store was given.
    /// </summary>
    public static async Task<ShopSession?> Load(IServer server, JsonObject? store = null)
    {
        var me = await server.Get("me");
        if (me["user"] is null) return null;

        // Missing memberships count as none, which leads to creating a pharmacy.
        var memberships = me["memberships"]?.AsArray() ?? [];
        // The first pharmacy membership wins when there are several.
        var pharmacy = memberships.FirstOrDefault(m => (string?)m?["businessType"] == "pharmacy");
        string id;
        if (pharmacy is null)
        {
            // Cloned so removing settings never alters the caller's store; with no store an empty
            // body is sent.
            var create = store is null ? new JsonObject() : (JsonObject)store.DeepClone();
            // Settings are not sent with the create; they follow in a PATCH once the shop exists.
            var settings = create["settings"] as JsonObject;
            create.Remove("settings");
            try
            {
                var created = await server.Send("POST", "businesses/pharmacy", create);
                // The created body must carry business.id; if it doesn't, this throws rather than
                // continuing without an id.
                id = (string?)created["business"]!["id"]!;
                if (settings is { Count: > 0 })
                {
                    // A failed PATCH is swallowed because the pharmacy already exists and the
                    // session can still load.
                    try { await server.Send("PATCH", $"businesses/{id}",
                        new JsonObject { ["settings"] = settings.DeepClone() }); }
                    catch (ServerError) { }   // the shop exists; settings are not its lock
                }
            }
            // The server wants a name or state for the new pharmacy and none was given.
            // Any other refusal still travels to the caller.
            catch (ServerError e) when (e.Status == 422 && store is null
                && (e.Fields.ContainsKey("name") || e.Fields.ContainsKey("stateCode")))
            {
                // Only a 422 naming name or stateCode with no store given ends here; with a store
                // the error is rethrown.
                return null;
            }
        }
        else
        {
            id = (string?)pharmacy["businessId"]!;
        }

        // Read after any create so name, role and permissions come from the business itself.
        var detail = await server.Get($"businesses/{id}");

        // Missing fields fall back to "", "pharmacy" or an empty permission set, so Can returns
        // false rather than throwing.
        return new ShopSession(
            id,
            (string?)detail["business"]?["name"] ?? (string?)pharmacy?["name"] ?? "",
            (string?)detail["business"]?["businessType"] ?? "pharmacy",
            (string?)detail["me"]?["role"] ?? "",
            (string?)me["user"]!["name"] ?? "",
            (string?)me["user"]!["phone"] ?? "",
            (detail["me"]?["permissions"]?.AsArray().Select(p => (string?)p!).ToHashSet())
                ?? new HashSet<string>()
        )
        { UserId = (string?)me["user"]!["id"] ?? "",
          PreferredLang = (string?)me["user"]!["preferredLang"] == "hi" ? "hi" : "en" };
    }
}
