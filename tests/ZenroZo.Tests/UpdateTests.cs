/*
 * Checks AppUpdater against a fake HTTP feed, signed with a new Ed25519 key in minisign's format.
 * The updater reads the feed's version and Windows entry, downloads the URL and checks the
 * signature against Key. The tests cover four cases: a newer version downloads and is kept, with
 * progress reaching 100; one changed byte is refused and nothing stays in the folder; a trusted
 * comment naming another file is refused; an older, equal or malformed version offers nothing.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using ZenroZo.Infrastructure.Update;

namespace ZenroZo.Tests;

public class UpdateTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "zz-update-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// A new key pair for each test instance, so only the public key built from it in Updater
    /// verifies.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _secret = new(new SecureRandom());
    /// <summary>
    /// The 8-byte key id written both into the signature and into the public key.
    /// </summary>
    private readonly byte[] _id = [1, 2, 3, 4, 5, 6, 7, 8];
    private readonly Dictionary<string, byte[]> _files = [];
    private static readonly byte[] Parcel = Encoding.ASCII.GetBytes("MZ the new ZenroZo setup");
    private static readonly string Url = AppUpdater.Downloads + "ZenroZo-Setup-2.1.0.exe";

    public void Dispose()
    {
        if (Directory.Exists(_folder)) Directory.Delete(_folder, true);
    }

    /// <summary>
    /// Answers 200 with the bytes stored under the exact URL and 404 otherwise; it holds the test's
    /// dictionary, so later changes to _files are served.
    /// </summary>
    private sealed class Serve(Dictionary<string, byte[]> files) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct) =>
            Task.FromResult(files.TryGetValue(r.RequestUri!.ToString(), out var b)
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(b) }
                : new HttpResponseMessage(HttpStatusCode.NotFound));
    }

    private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    private byte[] Sign(byte[] message)
    {
        var s = new Ed25519Signer();
        s.Init(true, _secret);
        s.BlockUpdate(message, 0, message.Length);
        return s.GenerateSignature();
    }

    /// <summary>A .minisig as minisign writes it ("ED": the BLAKE2b-512 hash is signed), as base64.</summary>
    private string Minisig(byte[] file, string comment)
    {
        // The file is hashed with BLAKE2b-512 and that 64-byte digest is what gets signed.
        var hash = new Blake2bDigest(512);
        hash.BlockUpdate(file, 0, file.Length);
        var digest = new byte[64];
        hash.DoFinal(digest, 0);
        var sig = Sign(digest);
        // Line two is "ED" + key id + signature; the last line signs that signature followed by
        // the trusted comment. The whole text is base64'd once more because the feed carries it as
        // one string.
        return B64($"untrusted comment: signature\n{Convert.ToBase64String([.. "ED"u8, .. _id, .. sig])}\n" +
            $"trusted comment: {comment}\n{Convert.ToBase64String(Sign([.. sig, .. Encoding.UTF8.GetBytes(comment)]))}\n");
    }

    /// <summary>
    /// By default the trusted comment names the same file that Url ends with.
    /// </summary>
    private AppUpdater Updater(string version, string comment = "timestamp:1\tfile:ZenroZo-Setup-2.1.0.exe")
    {
        _files[AppUpdater.Feed] = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["version"] = version,
            ["platforms"] = new JsonObject { ["windows-x86_64"] = new JsonObject { ["url"] = Url, ["signature"] = Minisig(Parcel, comment) } },
        }.ToJsonString());
        _files[Url] = Parcel;
        // The public key is "Ed" + key id + the 32-byte Ed25519 key, base64'd the same way.
        var pub = B64($"untrusted comment: minisign public key\n{Convert.ToBase64String([.. "Ed"u8, .. _id, .. _secret.GeneratePublicKey().GetEncoded()])}\n");
        // Key is set to this public key, so the updater accepts this test's signatures.
        return new AppUpdater(new Serve(_files), _folder) { Key = pub };
    }

    [Fact]
    public async Task A_newer_version_is_found_downloaded_and_kept()
    {
        var updater = Updater("2.1.0");
        var update = await updater.Check(new Version(2, 0, 0));
        Assert.Equal(new Version(2, 1, 0), update!.Version);
        var seen = new List<int>();
        var file = await updater.Download(update, seen.Add);
        Assert.Equal(Parcel, File.ReadAllBytes(file!));
        // The progress callback's last report is 100.
        Assert.Equal(100, seen.Last());
    }

    [Fact]
    public async Task A_parcel_changed_by_one_byte_is_refused_and_not_kept()
    {
        var updater = Updater("2.1.0");
        var update = await updater.Check(new Version(2, 0, 0));
        // Flips the lowest bit of the last byte after Check, so the served file no longer matches
        // the feed's signature.
        _files[Url] = [.. Parcel[..^1], (byte)(Parcel[^1] ^ 1)];
        Assert.Null(await updater.Download(update!));
        // A refused download leaves no file behind in the folder.
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Fact]
    public async Task A_signature_naming_another_file_is_refused()
    {
        // The signature itself is valid, but its trusted comment names the 2.0.0 setup file
        // instead of the downloaded one.
        var updater = Updater("2.1.0", "timestamp:1\tfile:ZenroZo-Setup-2.0.0.exe");
        Assert.Null(await updater.Download((await updater.Check(new Version(2, 0, 0)))!));
    }

    [Theory]
    [InlineData("1.9.9")]
    [InlineData("2.0.0")]
    [InlineData("2.1")]
    [InlineData("2.1.0-beta")]
    public async Task An_older_or_malformed_version_offers_nothing(string version)
    {
        Assert.Null(await Updater(version).Check(new Version(2, 0, 0)));
    }
}
