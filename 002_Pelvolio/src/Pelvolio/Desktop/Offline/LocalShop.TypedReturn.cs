using System.Text.Json;
using System.Text.Json.Nodes;
using Pelvolio.Desktop.Rules;

namespace Pelvolio.Desktop.Offline;

/// <summary>
/// The offline twin of the server's billing surface over the device's local SQLite. The outbox body is the
/// server's request shape, so the sync applier runs it unchanged; the document number is claimed on the
/// device from the series' counter, and the ledgers are moved by the server on apply.
/// </summary>
public sealed partial class LocalShop
{
    /// <summary>
    /// Records a customer return against a stored invoice inside one local transaction; any throw
    /// before the end leaves the invoice, pending list, counter and outbox untouched.
    /// </summary>
    public ReturnCreated CreateReturn(ReturnInput input) =>
        new((JsonObject)CreateReturnOffline(_newId(), JsonSerializer.SerializeToNode(input, Request)!.AsObject())["creditNote"]!);

    /// <summary>The input as the request body it was read from: absent fields stay absent.</summary>
    private static readonly JsonSerializerOptions Request = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
}

/// <summary>The credit note a return made on this computer, as the pending list holds it.</summary>
public sealed record ReturnCreated(JsonObject Doc);
