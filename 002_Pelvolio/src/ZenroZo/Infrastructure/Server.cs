namespace ZenroZo.Infrastructure;

/// <summary>
/// Finds the one server an office talks to. The default is the live service.
///
/// A command line beats a setting beats the default, so someone can point one run at a test server without
/// leaving a trace. Anything that is not an https address, or plain http to this very computer – a typo, an
/// empty flag – falls back to the live service rather than to a broken program.
/// </summary>
public static class Server
{
    public static readonly Uri Live = new("https://app.vendor.example/");

    public static Uri From(IEnumerable<string> args, string? setting = null)
    {
        // "--server=" is nine characters, so [9..] keeps just the address; the first such argument
        // wins over the setting.
        var given = args.FirstOrDefault(a => a.StartsWith("--server=", StringComparison.Ordinal))?[9..] ?? setting;
        // The trailing slash is added so that paths given later are appended to the address and do
        // not replace its last segment.
        return !string.IsNullOrWhiteSpace(given)
                && Uri.TryCreate(given.EndsWith('/') ? given : given + "/", UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
            ? uri
            : Live;
    }
}
