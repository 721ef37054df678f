/*
 * Checks that ShopOnThisPc writes a ShopSession into a folder, that a second instance reads it
 * back with its permissions, and that Forget clears it. A session.json that is cut off, or that
 * names a shop but no user, reads back as no kept shop.
 */
using ZenroZo.Application;
using ZenroZo.Desktop;

namespace ZenroZo.Tests;

public class StartShopTests
{
    /// <summary>
    /// Each call gives a new folder, so tests never see each other's files.
    /// </summary>
    private static string Folder() => Path.Combine(Path.GetTempPath(), "zenrozo-shop-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// UserId and PreferredLang are set through the initializer, so the round trip covers them too.
    /// </summary>
    private static ShopSession Session() => new("biz-1", "Shree Medicals", "pharmacy", "owner", "Ravi", "+919876543210",
        new HashSet<string> { "sales.create", "stock.view" }) { UserId = "user-7", PreferredLang = "hi" };

    [Fact]
    public void ShopOnThisPc_keeps_the_shop_gives_it_back_and_forgets_it()
    {
        var folder = Folder();
        try
        {
            new ShopOnThisPc(folder).Keep(Session());
            // A second instance proves the shop is read back from disk and not held in memory.
            var here = new ShopOnThisPc(folder);
            var kept = here.Kept()!;
            Assert.Equal(("biz-1", "Shree Medicals", "owner", "Ravi", "+919876543210", "user-7", "hi"),
                (kept.BusinessId, kept.ShopName, kept.Role, kept.UserName, kept.Phone, kept.UserId, kept.PreferredLang));
            Assert.True(kept.Can("sales.create") && kept.Can("stock.view"));
            here.Forget(kept);
            Assert.Null(here.Kept());
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
    }

    [Theory]
    [InlineData("{\"businessId\": \"biz-1\", \"shopName\": \"Shree")]
    [InlineData("{\"businessId\": \"biz-1\", \"shopName\": \"Shree Medicals\"}")]
    public void ShopOnThisPc_torn_file_or_one_without_a_user_is_no_kept_shop(string json)
    {
        var folder = Folder();
        try
        {
            // session.json is the file name ShopOnThisPc reads from the folder.
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "session.json"), json);
            Assert.Null(new ShopOnThisPc(folder).Kept());
        }
        finally { Directory.Delete(folder, true); }
    }
}
