using System.Windows.Media;
using ZenroZo.Application;
namespace ZenroZo.Desktop.Reports;

/// <summary>One report column: header, width and the code that turns a row into cell text.
/// `Sum` is an optional footer total (title + format) under the column.
/// `Tone` styles a cell; `MarkBg` paints a marked row's cell.</summary>
public sealed record Col(
    string Head, double Width,
    Func<System.Text.Json.Nodes.JsonNode?, string> Show,
    bool Right = false, bool Bold = false,
    Func<System.Text.Json.Nodes.JsonNode?, Brush>? Tone = null,
    (string Title, string Fmt)? Sum = null,
    Func<System.Text.Json.Nodes.JsonNode?, Brush?>? MarkBg = null);

/// <summary>Summary-strip tile: title, row key, format and icon.</summary>
public sealed record StatDef(string Title, string Key, string Fmt, string Icon);

/// <summary>The date range and day count a report is loaded for.</summary>
public sealed record Ask(string From, string To, int Days);

/// <summary>What Load returns: rows + optional note lines. An implicit
/// conversion lets a plain row list be returned where a Loaded is expected.</summary>
public sealed record Loaded(
    List<System.Text.Json.Nodes.JsonNode> Rows,
    string[] Notes)
{
    /// <summary>
    /// Wraps the rows with an empty Notes array rather than null, so callers can read Notes without
    /// a null check even when Load returns a plain list.
    /// </summary>
    public static implicit operator Loaded(List<System.Text.Json.Nodes.JsonNode> rows) => new(rows, []);
}

/// <summary>
/// Dates and Period are plain strings whose allowed values are not checked here. Load receives the
/// shop server and the requested range, and Cols and Stats read fields of the rows it returns.
/// </summary>
public sealed record Report(string Key, string Label, string Permission, string Dates, string Period,
    Func<ShopServer, Ask, Task<Loaded>> Load, Col[] Cols, StatDef[] Stats,
    // Search: the row keys checked by the search box (any match);
    // SearchHint: the search box placeholder.
    string[] Search, string SearchHint,
    // Reports whose rows are left out of the global search index.
    bool NoIndex = false);
