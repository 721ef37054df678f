using System.Text.Json;
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Offline;
using ZenroZo.Application;

namespace ZenroZo.Desktop;

/// <summary>
/// The shop this PC holds on to: the signed-in shop, kept in a file, and one
/// database copy per user and shop. A remembered shop can reopen even with
/// no network; the copy catches up with the server when it can.
/// </summary>
public sealed class ShopOnThisPc(string folder)
{
    /// <summary>
    /// Local and live servers get separate folders, so a development sign-in never touches the live
    /// shop's files.
    /// </summary>
    public static ShopOnThisPc For(Uri server) => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenroZo",
        server.IsLoopback ? "local" : "live"));

    public string Folder { get; } = folder;
    private string SessionFile => Path.Combine(folder, "session.json");

    /// <summary>
    /// One file per user and shop pair: another user on the same shop gets a separate copy.
    /// </summary>
    public string CopyFile(ShopSession s) =>
        Path.Combine(folder, "shops", $"{s.UserId}-{s.BusinessId}.db");

    public void Keep(ShopSession s)
    {
        Directory.CreateDirectory(folder);
        var json = new JsonObject
        {
            ["businessId"] = s.BusinessId,
            ["shopName"] = s.ShopName,
            ["businessType"] = s.BusinessType,
            ["role"] = s.Role,
            ["userName"] = s.UserName,
            ["phone"] = s.Phone,
            ["userId"] = s.UserId,
            ["preferredLang"] = s.PreferredLang,
            ["permissions"] = new JsonArray([.. s.Permissions.Order(StringComparer.Ordinal).Select(p => (JsonNode)p)]),
        };
        // Written beside the copy and moved over it, so a power cut never
        // leaves half a file behind.
        var temp = SessionFile + ".new";
        File.WriteAllText(temp, json.ToJsonString());
        File.Move(temp, SessionFile, overwrite: true);
    }

    public ShopSession? Kept()
    {
        try
        {
            if (!File.Exists(SessionFile))
            {
                return null;
            }

            var root = JsonNode.Parse(File.ReadAllText(SessionFile));
            var businessId = (string?)root?["businessId"];
            // Without a shop id or user id the file cannot name a copy, so it is treated as no
            // kept shop.
            if (string.IsNullOrEmpty(businessId) || string.IsNullOrEmpty((string?)root?["userId"]))
            {
                return null;
            }

            return new ShopSession(
                businessId,
                (string?)root?["shopName"] ?? "",
                (string?)root?["businessType"] ?? "pharmacy",
                (string?)root?["role"] ?? "",
                (string?)root?["userName"] ?? "",
                (string?)root?["phone"] ?? "",
                root?["permissions"]?.AsArray().Select(p => (string?)p).ToHashSet()
                    ?? new HashSet<string>())
            {
                UserId = (string?)root?["userId"],
                PreferredLang = (string?)root?["preferredLang"] == "hi" ? "hi" : "en",
            };
        }
        // A file that cannot be read counts as no kept shop.
        catch (Exception e) when (e is IOException or JsonException or InvalidOperationException
            or UnauthorizedAccessException) { return null; }
    }

    /// <summary>The copy the shop is trading on this sitting.</summary>
    public ShopCopy Copy(ShopSession s)
    {
        var copy = new ShopCopy(new ShopDb(CopyFile(s)), s.BusinessId);
        // The signed-in user's name is kept in the copy.
        copy.Db.Write(tx => tx.PutKv("userName", s.UserName));
        return copy;
    }

    /// <summary>
    /// Whether the shop can be opened from this PC alone: its copy is here
    /// and ready.
    /// </summary>
    public bool CanOpenOffline(ShopSession s)
    {
        return File.Exists(CopyFile(s)) && new ShopCopy(new ShopDb(CopyFile(s)), s.BusinessId).Ready;
    }

    /// <summary>Everything still to reach the server. Zero when there is no copy.</summary>
    public int Waiting(ShopSession s)
    {
        return File.Exists(CopyFile(s))
            ? new ShopCopy(new ShopDb(CopyFile(s)), s.BusinessId).Count().Item1 : 0;
    }

    public void Forget(ShopSession? s)
    {
        // The shop's own copy goes with it. Kept() can fail to parse while
        // the file is still there, so the file is checked directly.
        if (s is not null && File.Exists(CopyFile(s)))
        {
            ShopDb.Delete(CopyFile(s));
        }

        if (File.Exists(SessionFile))
        {
            // The session file goes even when there is no session or copy to remove.
            File.Delete(SessionFile);
        }
    }
}
