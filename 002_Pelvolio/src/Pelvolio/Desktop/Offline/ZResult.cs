using System.Text.Json.Nodes;

namespace Pelvolio.Desktop.Offline;

/// <summary>
/// The outcome of reading an optional text field. <see cref="Halted"/> means the form is valid
/// so far but the save must stop without writing.
/// </summary>
public record struct ZResult(
    bool Issues, bool Aborted, bool Present, JsonNode? Value, bool Halted = false)
{
    public static ZResult Good(JsonNode? value) => new(false, false, true, value);
    public static ZResult Missing => new(false, false, false, null);
    /// <summary>
    /// Bad marks the field as present with issues and aborted, carrying no value.
    /// </summary>
    public static ZResult Bad => new(true, true, true, null);
}
