using Pelvolio.Desktop.Api;

namespace Pelvolio.Desktop.Offline;

/// <summary>
/// Collector for the Z domain. Every violation is collected, and the first message wins per
/// field. <see cref="Refusal"/> builds an ApiException with status 422, error code
/// VALIDATION_FAILED, message and reason both the first message, and a field -> first-message
/// map in insertion order.
/// </summary>
public sealed class ZIssues
{
    public List<(string Path, string Message)> List { get; } = [];

    public void Add(string path, string message) => List.Add((path, message));

    /// <summary>First message per field, in insertion order.</summary>
    public ApiException Refusal()
    {
        var fields = new List<(string Path, string Message)>();
        foreach (var issue in List)
        {
            // An empty path is reported under the field "form".
            var key = issue.Path.Length == 0 ? "form" : issue.Path;
            // Keeps only the first message per field; later duplicates are dropped.
            if (!fields.Any(f => f.Path == key)) fields.Add((key, issue.Message));
        }

        // Throws when no issue was added, so call only after at least one Add.
        var reason = fields[0].Message;
        return new ApiException(422, "VALIDATION_FAILED", reason, reason,
            fields.ToDictionary(f => f.Path, f => f.Message), null);
    }
}
