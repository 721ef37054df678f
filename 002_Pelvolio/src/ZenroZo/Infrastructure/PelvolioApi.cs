using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using ZenroZo.Application;

namespace ZenroZo.Infrastructure;

/// <summary>
/// Talks to the server. The only thing it keeps is the pair of login tokens; everything else that comes back
/// passes straight through to whoever asked.
/// </summary>
public sealed class PelvolioApi : IServer
{
    private readonly HttpClient _http;
    private readonly Uri _server;
    private readonly ILoginStore? _store;

    public PelvolioApi(HttpClient http, Uri server, ILoginStore? store = null)
    {
        _http = http;
        _server = server;
        _store = store;
        _refreshing = new SemaphoreSlim(1, 1);
        _tokens = _store?.Load();
    }

    public const string DeviceName = "ZenroZo for Windows";

    /// <summary>Whether a login is held right now.</summary>
    public bool SignedIn => _tokens is not null;

    /// <summary>Fires when the login ends without our asking for it.</summary>
    public event Action? LoggedOut;

    /// <summary>The phone number exactly as the server wants it – `+91` and ten digits – whatever the owner
    /// typed. Anything that is not a real Indian mobile is `null`, and nothing is sent for it.</summary>
    public static string? Mobile(string text)
    {
        // Only the digits count, so spaces, dashes and brackets in what was typed make no
        // difference.
        var digits = new string(text.Where(char.IsDigit).ToArray());
        // "+91 98..." arrives here as twelve digits starting 91; the country code is dropped so
        // the length check below sees the ten-digit number.
        if (digits.Length == 12 && digits.StartsWith("91", StringComparison.Ordinal))
        {
            digits = digits[2..];
        }
        else if (digits.Length == 11 && digits.StartsWith('0'))
        {
            digits = digits[1..];
        }
        // A ten-digit number whose first digit is below 6 yields null, so "0123456789" is refused
        // while "9876543210" becomes "+919876543210".
        return digits.Length == 10 && digits[0] >= '6' ? "+91" + digits : null;
    }

    public async Task<int> RequestOtp(string phone)
    {
        var answer = await Plain("auth/otp/request", new JsonObject { ["phone"] = phone });
        // When the server names no wait, the resend wait is taken as 30 seconds.
        return (int?)answer["resendAfterSeconds"] ?? 30;
    }

    public async Task<SignedInAs> SignIn(string phone, string code)
    {
        var answer = await Plain("auth/otp/verify", new JsonObject
        {
            ["phone"] = phone, ["code"] = code, ["client"] = "mobile", ["deviceName"] = DeviceName,
        });
        return Keep(answer);
    }

    public async Task<SignedInAs> PasswordSignIn(string phone, string password)
    {
        var answer = await Plain("auth/password/login", new JsonObject
        {
            ["phone"] = phone, ["password"] = password, ["client"] = "mobile", ["deviceName"] = DeviceName,
        });
        return Keep(answer);
    }

    public Task SetName(string name) =>
        Send("PATCH", "me", new JsonObject { ["name"] = name });

    public async Task SignOut()
    {
        try
        {
            // With no login held there is nothing to end on the server, so only the local copy is
            // cleared.
            if (_tokens is not null)
            {
                await Send("POST", "auth/logout", new JsonObject());
            }
        }
        catch (Exception failure) when (failure is ServerError or HttpRequestException or TaskCanceledException)
        {
            // The login ends here even when the server never hears of it.
        }
        // Runs after the try, so the stored tokens are cleared whether or not the logout call
        // succeeded.
        Forget();
    }

    public Task<JsonNode> Get(string path) => Authorized(() => new HttpRequestMessage(HttpMethod.Get, Url(path)));

    public Task<JsonNode> Send(string method, string path, JsonNode body, string? idempotencyKey = null) =>
        Authorized(() =>
        {
            // The factory builds a new message each time it is called, because a sent
            // HttpRequestMessage cannot be sent again and Answer may send twice.
            var request = new HttpRequestMessage(new HttpMethod(method), Url(path)) { Content = JsonContent.Create(body) };
            if (idempotencyKey is not null)
            {
                request.Headers.Add("Idempotency-Key", idempotencyKey);
            }
            return request;
        });

    public Task<JsonNode> SendBytes(string method, string path, byte[] bytes, string contentType) =>
        Authorized(() =>
        {
            var request = new HttpRequestMessage(new HttpMethod(method), Url(path)) { Content = new ByteArrayContent(bytes) };
            request.Content.Headers.ContentType = new(contentType);
            return request;
        });

    public async Task<byte[]> GetBytes(string path)
    {
        using var answer = await Answer(() => new HttpRequestMessage(HttpMethod.Get, Url(path)));
        if (!answer.IsSuccessStatusCode)
        {
            // This body is not read as JSON, so the error carries only the status code and reason
            // phrase.
            throw new ServerError((int)answer.StatusCode, "HTTP", answer.ReasonPhrase ?? "No picture.");
        }
        return await answer.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// The server address ends in "/" (Server.From adds it), so the relative path is appended
    /// rather than replacing the last segment.
    /// </summary>
    private Uri Url(string path) => new(_server, "api/v1/" + path);

    /// <summary>Every ordinary request goes through here, and its answer is read as JSON.</summary>
    private async Task<JsonNode> Authorized(Func<HttpRequestMessage> make)
    {
        using var answer = await Answer(make);
        return await Read(answer);
    }

    /// <summary>Sends with the login. A request that comes back unauthorised while a login was held earns one
    /// new token and one more try; a request sent without a login is never retried.</summary>
    private async Task<HttpResponseMessage> Answer(Func<HttpRequestMessage> make)
    {
        // The tokens are captured before sending so Refresh can tell whether another request has
        // already replaced them.
        var sentWith = _tokens;
        var answer = await _http.SendAsync(WithLogin(make(), sentWith));
        // A 401 sent without a login, or one whose refresh failed, is returned as it came for the
        // caller to read.
        if (answer.StatusCode != HttpStatusCode.Unauthorized || sentWith is null || !await Refresh(sentWith))
        {
            return answer;
        }
        answer.Dispose();
        // The retry uses whatever tokens are current now; when a second 401 comes back it is
        // returned without another refresh.
        return await _http.SendAsync(WithLogin(make(), _tokens));
    }

    private static HttpRequestMessage WithLogin(HttpRequestMessage request, LoginTokens? tokens)
    {
        if (tokens is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.Access);
        }
        return request;
    }

    /// <summary>Gets one new login, once, for however many requests met the end of the old one at the same
    /// moment – the second request finds the first already done and simply asks again. Returns whether there
    /// is something new to ask with; a failed refresh has already ended the login.</summary>
    private async Task<bool> Refresh(LoginTokens stale)
    {
        // Checked before waiting so requests that arrive after a finished refresh skip the
        // semaphore entirely.
        if (!ReferenceEquals(_tokens, stale))
        {
            return _tokens is not null;
        }
        await _refreshing.WaitAsync();
        try
        {
            // Checked again under the lock: a request that waited here while another refreshed
            // must not spend the new refresh token a second time.
            if (!ReferenceEquals(_tokens, stale))
            {
                return _tokens is not null;
            }
            // Sent straight through _http instead of through Answer, so a 401 from the refresh
            // itself can never start another refresh.
            using var answer = await _http.PostAsync(Url("auth/refresh"), JsonContent.Create(new JsonObject { ["refreshToken"] = _tokens!.Refresh }));
            try
            {
                Keep(await Read(answer));
                return true;
            }
            catch (ServerError)
            {
                Forget();
                LoggedOut?.Invoke();
                return false;
            }
        }
        finally
        {
            _refreshing.Release();
        }
    }

    private readonly SemaphoreSlim _refreshing;

    private LoginTokens? _tokens;

    private SignedInAs Keep(JsonNode answer)
    {
        // An answer without an access token is treated as a server error, so no half login is ever
        // stored.
        var access = (string?)answer["accessToken"] ?? throw new ServerError(500, "NO_TOKEN", "The server gave no login.");
        // A missing refresh token is stored as an empty string, and the login is kept either way.
        Use(new LoginTokens(access, (string?)answer["refreshToken"] ?? ""));
        return new((bool?)answer["isNewUser"] ?? false, (string?)answer["user"]?["name"]);
    }

    private void Use(LoginTokens tokens)
    {
        // The new object replaces the old one, so the reference comparisons in Refresh see the
        // change.
        _tokens = tokens;
        _store?.Save(tokens);
    }

    private void Forget()
    {
        _tokens = null;
        _store?.Clear();
    }

    private async Task<JsonNode> Plain(string path, JsonObject body)
    {
        using var answer = await _http.PostAsJsonAsync(Url(path), body);
        return await Read(answer);
    }

    /// <summary>The server's way of saying no, in a shape the program can act on. A body that is not JSON at
    /// all is accepted as an empty answer with the right code rather than as a crash – the word still means
    /// what the status code means.</summary>
    private static async Task<JsonNode> Read(HttpResponseMessage answer)
    {
        var text = await answer.Content.ReadAsStringAsync();
        JsonNode? document = null;
        try
        {
            // An empty body is not parsed; on success it becomes an empty object below.
            document = text.Length > 0 ? JsonNode.Parse(text) : null;
        }
        catch (JsonException)
        {
            // A gateway that dies in a wall of HTML still gets reported as what the status code says.
        }
        if (!answer.IsSuccessStatusCode)
        {
            throw new ServerError(
                (int)answer.StatusCode,
                (string?)document?["error"]?["code"] ?? "HTTP",
                (string?)document?["error"]?["message"] ?? answer.ReasonPhrase ?? "The server said no.")
                { Fields = document?["error"]?["details"]?["fields"]?.AsObject().ToDictionary(p => p.Key, p => p.Value?.ToString() ?? "") ?? [] };
        }
        return document ?? new JsonObject();
    }
}
