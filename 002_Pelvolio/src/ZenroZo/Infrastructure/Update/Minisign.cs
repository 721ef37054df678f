using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Pelvolio.Desktop.Update;

/// <summary>Checks a file against a minisign signature. The signature and the public key are each handed over
/// as base64 of the text file minisign writes (.minisig, .pub).</summary>
public static class Minisign
{
    private const string Trusted = "trusted comment: ";

    public static bool Verify(Stream file, string signature, string publicKey, out string trustedComment)
    {
        trustedComment = "";
        try
        {
            // .pub: untrusted comment, then "Ed" ‖ key id ‖ key. .minisig: untrusted comment, then
            // algorithm ‖ key id ‖ signature, the trusted comment, and the global signature.
            var pub = Convert.FromBase64String(Lines(publicKey)[1]);
            var sig = Lines(signature);
            var head = Convert.FromBase64String(sig[1]);
            var global = Convert.FromBase64String(sig[3]);
            if (pub.Length != 42 || head.Length != 74 || global.Length != 64 || pub[0] != 'E' || pub[1] != 'd'
                || head[0] != 'E' || head[1] is not ((byte)'d' or (byte)'D')
                || !pub.AsSpan(2, 8).SequenceEqual(head.AsSpan(2, 8)) || !sig[2].StartsWith(Trusted, StringComparison.Ordinal))
            {
                return false;
            }
            var key = new Ed25519PublicKeyParameters(pub, 10);
            // "ED" signs the BLAKE2b-512 hash of the file; the older "Ed" signs the file itself.
            byte[] message;
            if (head[1] == 'D')
            {
                var hash = new Blake2bDigest(512);
                var buffer = new byte[64 * 1024];
                for (int n; (n = file.Read(buffer)) > 0;)
                {
                    hash.BlockUpdate(buffer, 0, n);
                }
                message = new byte[64];
                hash.DoFinal(message, 0);
            }
            else
            {
                using var all = new MemoryStream();
                file.CopyTo(all);
                message = all.ToArray();
            }
            var comment = sig[2][Trusted.Length..];
            // The global signature ties the trusted comment to this file's signature.
            if (!Signs(key, message, head[10..]) || !Signs(key, [.. head[10..], .. Encoding.UTF8.GetBytes(comment)], global))
            {
                return false;
            }
            trustedComment = comment;
            return true;
        }
        catch (Exception bad) when (bad is FormatException or IndexOutOfRangeException or ArgumentException)
        {
            return false;
        }
    }

    private static string[] Lines(string base64) =>
        Encoding.UTF8.GetString(Convert.FromBase64String(base64)).Replace("\r", "").Split('\n');

    private static bool Signs(Ed25519PublicKeyParameters key, byte[] message, byte[] signature)
    {
        var check = new Ed25519Signer();
        check.Init(false, key);
        check.BlockUpdate(message, 0, message.Length);
        return check.VerifySignature(signature);
    }
}
