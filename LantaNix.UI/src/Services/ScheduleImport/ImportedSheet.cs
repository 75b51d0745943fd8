namespace LantaNix.UI.Services.ScheduleImport;

/// <summary>
/// A grid of cell text read from a schedule file. Empty columns are kept positional so
/// column indexes in a mapping refer to the same cells in every row.
/// </summary>
public sealed record ImportedSheet(
    string Name,
    IReadOnlyList<string> Headers,
    IReadOnlyList<IReadOnlyList<string>> Rows,
    bool MatchMediaByTitle = false)
{
    /// <summary>Column count of the widest row, whether or not a header exists.</summary>
    public int ColumnCount => Math.Max(Headers.Count, Rows.Count == 0 ? 0 : Rows.Max(row => row.Count));

    /// <summary>Cell text or an empty string for a missing/invalid column index.</summary>
    public string Cell(IReadOnlyList<string> row, int? column)
        => column is int index && index >= 0 && index < row.Count ? row[index] : string.Empty;

    /// <summary>Header text, or a "#1"-style placeholder when the file has no header.</summary>
    public string ColumnLabel(int index)
        => index >= 0 && index < Headers.Count && !string.IsNullOrWhiteSpace(Headers[index])
            ? Headers[index]
            : $"#{index + 1}";
}
