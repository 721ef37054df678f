using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Update;

namespace ZenroZo.Infrastructure.Update;

/// <summary>One copy that is newer than the one running, and where the new parcel is.</summary>
public sealed record AppUpdate(Version Version, string Url, string Signature);

/// <summary>
/// Finds and fetches updates from the published download list.
///
/// A public file is not good enough to install by, so the public key is built in, and nothing is handed on
/// before the parcel has been checked: it is fetched without being run, its signature is verified in full,
/// and only then is it put where the program can reach it.
/// </summary>
public sealed class AppUpdater
{
    /// <summary>The minisign public key the parcels are checked against.</summary>
    public const string PublicKey = "dW50cnVzdGVkIGNvbW1lbnQ6IG1pbmlzaWduIHB1YmxpYyBrZXk6IEFCOTg0OEVCRUU2OTI2MUEKUldRYUptbnU2MGlZcTZxcmNaeVJpWkFQZVZ1RnBEZmdSVzZyMU1RdFJaN3Q5cjZHMVFGNHpDbncK";

    public const string Downloads = "https://vendor.example/downloads/";

    /// <summary>The published list, and this program's entry in it.</summary>
    public const string Feed = Downloads + "zenrozo-latest.json";

    /// <summary>The most this program will download for one parcel.</summary>
    private const long MostBytes = 500 * 1024 * 1024;

    private readonly HttpClient _http;
    private readonly string? _folder;

    /// <param name="folder">Where the parcel is left. Defaults to a folder in TEMP.</param>
    /// <param name="handler">Defaults to a plain HTTP handler.</param>
    public AppUpdater(HttpMessageHandler? handler = null, string? folder = null)
    {
        _folder = folder;
        Key = PublicKey;
        // Fifteen minutes covers a download of up to MostBytes on a slow line; HttpClient's
        // default of 100 seconds would cut it short.
        _http = new HttpClient(handler ?? new HttpClientHandler()) { Timeout = TimeSpan.FromMinutes(15) };
    }

    /// <summary>The key a parcel is checked against; settable so a parcel signed with another key can be checked.</summary>
    public string Key { get; init; }

    private string Folder => _folder ?? Path.Combine(Path.GetTempPath(), "ZenroZo-update");

    /// <summary>Exactly three dot-separated numbers of up to six digits each; anything else is null.</summary>
    public static Version? ParseVersion(string? text)
    {
        var parts = (text ?? "").Split('.');
        return parts.Length != 3 || parts.Any(p => p.Length == 0 || p.Length > 6 || !p.All(c => c is >= '0' and <= '9'))
            ? null
            : new(int.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture),
                int.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture),
                int.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture));
    }

    public static string FileName(Version v) => $"ZenroZo-Setup-{v.Major}.{v.Minor}.{v.Build}.exe";

    /// <summary>What the published list decides – and the address it asks people to go to is checked, not
    /// trusted: it has to be where this program's own copies are, for that exact version, or nothing is offered
    /// at all. A list that says "update" and points elsewhere is not believed.</summary>
    public static AppUpdate? Read(JsonNode? list, Version current)
    {
        try
        {
            var version = ParseVersion((string?)list?["version"]);
            // A Version made from two parts has Build of -1, so it is clamped to 0 so that 1.2
            // compares the same as 1.2.0.
            if (version is null || version <= new Version(current.Major, current.Minor, Math.Max(current.Build, 0)))
            {
                return null;
            }
            var pack = list?["platforms"]?["windows-x86_64"];
            var url = (string?)pack?["url"];
            var signature = (string?)pack?["signature"];
            // The url must equal the exact address built from the version, e.g. Downloads +
            // "ZenroZo-Setup-2.1.0.exe" for 2.1.0, so a list cannot point at another host
            // or file.
            return url == Downloads + FileName(version) && !string.IsNullOrEmpty(signature)
                ? new(version, url, signature!) : null;
        }
        catch (Exception failure) when (failure is InvalidOperationException or FormatException)
        {
            return null;
        }
    }

    public async Task<AppUpdate?> Check(Version current, CancellationToken ct = default)
    {
        try
        {
            using var answer = await _http.GetAsync(Feed, ct);
            // An unparsable body throws JsonException, which is caught below and reported as no
            // update.
            return answer.IsSuccessStatusCode ? Read(JsonNode.Parse(await answer.Content.ReadAsStringAsync(ct)), current) : null;
        }
        catch (Exception failure) when (failure is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Fetches the installer into the update folder without running it, checks its signature and that
    /// the signature names this very file, and returns where it lies – or null when anything goes wrong.</summary>
    public async Task<string?> Download(AppUpdate update, Action<int>? percent = null, CancellationToken ct = default)
    {
        var name = FileName(update.Version);
        var part = Path.Combine(Folder, name + ".part");
        var done = Path.Combine(Folder, name);
        try
        {
            // The folder is emptied first, so a leftover or planted file never sits beside the new
            // download.
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, recursive: true);
            }
            Directory.CreateDirectory(Folder);
            // ResponseHeadersRead streams the body, so a large parcel is never held in memory
            // whole and the size limit applies as it arrives.
            using (var answer = await _http.GetAsync(update.Url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!answer.IsSuccessStatusCode)
                {
                    return null;
                }
                var total = answer.Content.Headers.ContentLength;
                // A declared length over the limit is refused before anything is read; a missing
                // length is caught by the running count.
                if (total is > MostBytes)
                {
                    return null;
                }
                await using var from = await answer.Content.ReadAsStreamAsync(ct);
                await using var to = File.Create(part);
                var buffer = new byte[64 * 1024];
                long got = 0;
                for (int d; (d = await from.ReadAsync(buffer, ct)) > 0;)
                {
                    // The count is checked before writing, so no more than MostBytes ever reach
                    // the disk, whatever the header claimed.
                    if ((got += d) > MostBytes)
                    {
                        return null;
                    }
                    await to.WriteAsync(buffer.AsMemory(0, d), ct);
                    if (total > 0)
                    {
                        // With a length of 209,715,200 bytes and 104,857,600 received, this
                        // reports 50.
                        percent?.Invoke((int)(got * 100 / total.Value));
                    }
                }
            }
            // The written file is read back from disk to be verified, so the bytes checked are the
            // bytes that will be kept.
            await using (var looked = File.OpenRead(part))
            {
                // The trusted comment must hold a tab-separated "file:" entry for this exact name,
                // so a validly signed older parcel cannot be served under a newer version.
                if (!Minisign.Verify(looked, update.Signature, Key, out var comment) || !comment.Split('\t').Contains("file:" + name))
                {
                    return null;
                }
            }
            // Only a verified file takes the final name; until then it exists only as ".part".
            File.Move(part, done);
            return done;
        }
        catch (Exception failure) when (failure is HttpRequestException or IOException or UnauthorizedAccessException or TaskCanceledException)
        {
            return null;
        }
        finally
        {
            // The finally block always removes the ".part" file, so a failed or cancelled download
            // leaves no unverified installer behind.
            try
            {
                if (File.Exists(part))
                {
                    File.Delete(part);
                }
            }
            catch (Exception gone) when (gone is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
