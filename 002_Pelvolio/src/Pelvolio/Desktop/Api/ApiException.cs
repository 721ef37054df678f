using System.Text.Json;

namespace Pelvolio.Desktop.Api;

/// The web's one voice: { code, english, hindi, fields? } from every API
/// error, and a sentence for whatever went wrong on the wire.
public sealed class ApiException(int status, string code, string english, string hindi,
    IReadOnlyDictionary<string, string>? fields = null, object? details = null) : Exception(english)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
    public string English { get; } = english;
    public string Hindi { get; } = hindi;
    public IReadOnlyDictionary<string, string> Fields { get; } = fields ?? new Dictionary<string, string>();
    public object? Details { get; } = details;

    /// The exchange never produced an answer worth shaping — unreachable or
    /// too slow (stopped service, dead VPN). What the cashier sees is the
    /// sentence, always in both languages; the bare cause is detail.
    public const string Unreachable = "UNREACHABLE";
    public const string Slow = "NETWORK";

    public string Text(bool hindi) => hindi ? Hindi : English;

    /// The one test the apps use to say "retry later" instead of "fix it" —
    /// shared so web, tab and cashier never drift apart.
    public bool IsUnreachable => Code is Unreachable or Slow || Status is 502 or 503 or 504;

    /// Best message for a form: first invalid field, else the global line.
    public string Best(bool hindi) =>
        Fields.Count > 0 ? Fields.Values.First() : Text(hindi);
}

internal static class Json
{
    public static readonly JsonSerializerOptions Options =
        new(JsonSerializerDefaults.Web);
}
