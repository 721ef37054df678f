namespace ZenroZo.Infrastructure;

/// <summary>
/// Where the login is kept between runs, so the app can open straight into
/// where the user left it. This is not the database this shop works from
/// offline: that holds the offline outbox,
/// and the login here is not part of it. The access token lives in memory
/// only and expires, so what is kept is the refresh token — best-effort at
/// best, because on machines without an OS credential vault the file is
/// readable by whoever sits at the PC.
/// </summary>
public interface ILoginStore
{
    /// <summary>
    /// Called when the app starts so it can open where the user left off.
    /// </summary>
    LoginTokens Load();

    /// <summary>
    /// Only the refresh token is worth keeping, because the access token lives in memory.
    /// </summary>
    void Save(LoginTokens tokens);

    void Clear();
}
