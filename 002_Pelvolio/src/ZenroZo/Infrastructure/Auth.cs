/*
 * Holds sign-in results: an access/refresh token pair and who signed in.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenroZo.Infrastructure;

public sealed record LoginTokens(string Access, string Refresh);
public sealed record SignedInAs(bool IsNewUser, string? Name);
