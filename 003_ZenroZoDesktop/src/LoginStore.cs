using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using ZenroZo.Infrastructure;

namespace ZenroZo.Desktop;

/// The desktop app's remembered-login file — the one place the token pair is written on this
/// machine. DPAPI-protected for the Windows user running the app. Anything that cannot read it
/// back simply is not signed in, which is the correct failure here.
public sealed class LoginStore : ILoginStore
{
    /// <summary>
    /// The same purpose bytes must be given to Unprotect, so changing this string makes every saved
    /// login unreadable.
    /// </summary>
    private static readonly byte[] Purpose = Encoding.UTF8.GetBytes("ZenroZo.Windows.Login.v1");

    private readonly string file;

    public LoginStore(string file) => this.file = file;

    /// One file per service kind, local or live — a stored token belongs to the service that
    /// issued it, and signing in to one never touches the other's file.
    public static LoginStore For(Uri server) => new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZenroZo", server.IsLoopback ? "local" : "live", "login.dat"));

    /// Where the remembered login lives on disk.
    public string File => file;

    public LoginTokens? Load()
    {
        // No file means no login, with no exception thrown.
        if (!System.IO.File.Exists(file)) return null;
        try
        {
            var tokens = JsonSerializer.Deserialize<LoginTokens>(ProtectedData.Unprotect(System.IO.File.ReadAllBytes(file), Purpose, DataProtectionScope.CurrentUser));
            // Tokens without an access token count as signed out.
            return tokens is { Access.Length: > 0 } ? tokens : null;
        }
        catch (Exception ex) when (ex is CryptographicException or JsonException or System.IO.IOException)
        { return null; }   // a torn or unreadable file is the same as there being no login
    }

    public void Save(LoginTokens tokens)
    {
        // GetDirectoryName never returns null here, because the path always has a folder.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var blob = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(tokens), Purpose, DataProtectionScope.CurrentUser);
        // Written beside the file and then moved over it, so a crash mid-write leaves the old
        // login intact instead of a torn file.
        var temp = file + ".new";
        System.IO.File.WriteAllBytes(temp, blob);
        System.IO.File.Move(temp, file, overwrite: true);
    }

    /// <summary>
    /// Clear is a no-op when there is nothing saved.
    /// </summary>
    public void Clear() { if (System.IO.File.Exists(file)) System.IO.File.Delete(file); }
}
