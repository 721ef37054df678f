namespace ZenroZo.Infrastructure;

/// <summary>
/// Whether the server is reachable at all – and nothing beyond that. It asks for the list of states, a page
/// that is fetched without a login, and takes only whether the answer was a success.
/// </summary>
public sealed class ServerCheck
{
    private readonly HttpClient _http;

    public ServerCheck(HttpClient http)
    {
        _http = http;
    }

    public async Task<bool> Reachable(Uri server, CancellationToken cancel = default)
    {
        try
        {
            // A non-success status counts as unreachable, just as a failed connection does.
            using var answer = await _http.GetAsync(new Uri(server, "api/v1/meta/states"), cancel);
            return answer.IsSuccessStatusCode;
        }
        catch (Exception failure) when (failure is HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }
}
